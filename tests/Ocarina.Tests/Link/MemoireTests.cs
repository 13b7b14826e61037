using Ocarina.Link;
using Xunit;

namespace Ocarina.Tests.Link;

public class MemoireTests
{
	[Fact]
	public void Memory_grows_by_doubling_and_the_image_fills_empty_words_with_zeros()
	{
		var mem = new Memoire { taillemot = 4 };
		mem.write(100, new MemoryWord("ici", "1010"));
		Assert.Equal(120, mem.TailleMemoire);
		var lignes = mem.ToBXML().Split('\n').Where(l => l.Contains("<MOTMEMOIRE")).ToArray();
		Assert.Equal(120, lignes.Length);
		Assert.Contains("valeur=\"1010\" comment=\"ici\"", lignes[100]);
		Assert.Contains("valeur=\"0000\" comment=\"vide\"", lignes[99]);
	}
}
