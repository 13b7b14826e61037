/*
 * Writes words into a Memoire past its current size and checks that the memory grows. It also
 * checks that ToBXML emits one MOTMEMOIRE per word, with zero-filled "vide" entries, and that the
 * image loads back. Label sizing is checked too.
 */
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
		mem.write(3, new MemoryWord("[a&b.oxml] (0)  x: if a<b \"ok\"", "0110"));
		Assert.Equal(120, mem.TailleMemoire);
		var lignes = mem.ToBXML().Split('\n').Where(l => l.Contains("<MOTMEMOIRE")).ToArray();
		Assert.Equal(120, lignes.Length);
		Assert.Contains("valeur=\"1010\" comment=\"ici\"", lignes[100]);
		Assert.Contains("valeur=\"0000\" comment=\"vide\"", lignes[99]);

		// A comment with XML's own characters still gives an image that loads back.
		var fichier = Path.GetTempFileName();
		File.WriteAllText(fichier, mem.ToBXML());
		var relue = new Memoire();
		relue.LoadFromFile(fichier);
		File.Delete(fichier);
		Assert.Equal("[a&b.oxml] (0)  x: if a<b \"ok\"", relue.read(3).comment);
	}

	[Fact]
	public void A_reference_in_a_label_s_code_is_sized_as_one_encoded_address()
	{
		var etiquette = new Etiquette { codage = "0101[x]0000" };
		// 4 bits, then one 8-bit address for [x], then 4 bits, gives 4 + 8 + 4 = 16.
		Assert.Equal(16, etiquette.Taille(new OcarinaCoder.Codeur(), "adresse8"));
	}
}
