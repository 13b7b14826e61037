/*
 * Builds small linker inputs as XML strings and writes them, with a CPU description, into a fresh
 * temp directory. It then runs link.dll through the dotnet host and captures its standard output.
 * Each test checks either the words of the memory image the linker writes, or the messages it
 * prints. Every failing case also expects no image at all.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace Ocarina.Tests.Link;

/// <summary>Runs the linker program (link.dll) on oxml/cxml/mxml files written to a temp dir, with the stand-in encoder.</summary>
public class LinkTests
{
	/// <summary>
	/// The data section comes before the text section, and labels and code are placed inside each
	/// one.
	/// </summary>
	static string Oxml(string data, string text) => $"<ROOTOXML><DATA>{data}</DATA><TEXT>{text}</TEXT></ROOTOXML>";
	/// <summary>
	/// A data variable is a label followed at once by its binary word, so the label's address is
	/// the word's address.
	/// </summary>
	static string Var(string nom, string code) => $"<ETIQUETTE nom=\"{nom}\"/><BINAIRE code=\"{code}\"/>";
	static string Eti(string nom) => $"<ETIQUETTE nom=\"{nom}\"/>";
	/// <summary>
	/// An instruction holds a literal code and, when vers is given, a NONBINAIRE naming the label
	/// whose address the linker writes after the code.
	/// </summary>
	static string Ins(string code, string vers = null) =>
		$"<INSTRUCTION comment=\"i\"><BINAIRE code=\"{code}\"/>{(vers == null ? "" : $"<NONBINAIRE nom=\"{vers}\"/>")}</INSTRUCTION>";
	static string Map(params string[] fichiers) => "<ROOTMXML>" + string.Concat(fichiers.Select(f => $"<FICHIER {f}/>")) + "</ROOTMXML>";

	/// <summary>Links a.oxml and b.oxml (with map.mxml when given) into out.bxml; returns the output and the words, null when no image was written.</summary>
	static (string sortie, string[] mots) Lier(string a, string b, string mxml = null, bool sansArguments = false)
	{
		var dir = Directory.CreateTempSubdirectory("ocarina").FullName;
		var coder = Path.Combine(AppContext.BaseDirectory, "OcarinaCoder.dll");
		// Words are 8 bits wide, so every address must fit in 8 bits. The encoder is given by full
		// path because the linker runs in the temp directory.
		File.WriteAllText(Path.Combine(dir, "cpu.cxml"), $"<ROOTCXML><CPUINFOS nbrbit=\"8\"><SCRIPT nom=\"{coder}\" stripadress=\"adresse8\"/></CPUINFOS></ROOTCXML>");
		File.WriteAllText(Path.Combine(dir, "a.oxml"), a);
		File.WriteAllText(Path.Combine(dir, "b.oxml"), b);
		// The linker dll is the first argument to dotnet. With sansArguments it gets nothing more,
		// which makes it print its usage.
		var args = new List<string> { Path.Combine(AppContext.BaseDirectory, "link.dll") };
		if (!sansArguments)
		{
			args.AddRange(["a.oxml", "b.oxml", "-c", "cpu.cxml"]);
			if (mxml != null) { File.WriteAllText(Path.Combine(dir, "map.mxml"), mxml); args.AddRange(["-m", "map.mxml"]); }
			args.Add("out.bxml");
		}
		// Running inside the temp directory lets the relative file names below resolve there.
		var psi = new ProcessStartInfo("dotnet", args) { WorkingDirectory = dir, RedirectStandardOutput = true };
		using var p = Process.Start(psi);
		// Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
		// block the child process.
		var sortie = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		var bxml = Path.Combine(dir, "out.bxml");
		// A missing out.bxml gives null, which the failure tests assert.
		var mots = File.Exists(bxml) ? XDocument.Load(bxml).Root.Elements("MOTMEMOIRE").Select(m => (string)m.Attribute("valeur")).ToArray() : null;
		Directory.Delete(dir, true);
		return (sortie, mots);
	}

	[Fact]
	public void Links_two_files_resolving_each_others_labels()
	{
		var (_, mots) = Lier(
			Oxml(Var("x", "00000101"), Eti("debut") + Ins("00010000", "f")),
			Oxml("", Eti("f") + Ins("00100000", "x") + Ins("00110000", "debut")));
		// a: text 0-1, data 2; b: text 3-6; f=3, x=2, debut=0; the image is the memory's 30 words
		Assert.Equal(["00010000", "00000011", "00000101", "00100000", "00000010", "00110000", "00000000"], mots.Take(7));
		Assert.Equal(30, mots.Length);
		Assert.All(mots.Skip(7), m => Assert.Equal("00000000", m));
	}

	[Fact]
	public void Label_defined_twice_is_reported_and_stops_the_link()
	{
		// Both files define x and y, and both messages are expected from one run. The linker
		// therefore reports every duplicate before stopping.
		var (sortie, mots) = Lier(Oxml(Var("x", "00000001"), Eti("y")), Oxml(Var("x", "00000010"), Eti("y")));
		Assert.Contains("l'etiquette x est définie à deux endroits différents", sortie);
		Assert.Contains("l'etiquette y est définie à deux endroits différents", sortie);
		Assert.Null(mots);
	}

	[Fact]
	public void No_arguments_prints_the_usage()
	{
		var (sortie, mots) = Lier("", "", sansArguments: true);
		Assert.StartsWith("Link.exe fichiersource1 ... fichiersource2 -c fichiercodage [-m fichiermapping] fichierdestination", sortie);
		Assert.Null(mots);
	}

	[Fact]
	public void Mapped_sections_are_placed_first_and_the_rest_fills_the_gaps()
	{
		var (_, mots) = Lier(
			Oxml(Var("u", "11110000"), Ins("00010000", "v")),
			Oxml(Var("v", "00001111"), Ins("00100000", "u")),
			Map("file=\"a.oxml\" address_text=\"3\"", "file=\"b.oxml\" address_data=\"5\""));
		// a text 3-4 and b data 5 as mapped; a data takes the gap at 0, b text the 2-word gap 1-2 exactly
		Assert.Equal(["11110000", "00100000", "00000000", "00010000", "00000101", "00001111"], mots.Take(6));
	}

	[Theory]
	[InlineData("<INSTRUCTION comment=\"i\"><BINAIRE code=\"0001000000000000\"/></INSTRUCTION>", "<F file=\"a.oxml\" address_text=\"0\"/><F file=\"b.oxml\" address_text=\"1\"/>", "Erreur de segment: les segments se chevauchent.")]
	[InlineData("<INSTRUCTION comment=\"i\"><BINAIRE code=\"00010000\"/></INSTRUCTION>", "<F file=\"c.oxml\" address_text=\"9\"/>", "c.oxml ne fait pas partie des fichiers en entrées")]
	[InlineData("<INSTRUCTION comment=\"i\"><BINAIRE code=\"00010000\"/><NONBINAIRE nom=\"nulle\"/></INSTRUCTION>", null, "l'etiquette suivante nulle n'est définie dans aucun fichier")]
	[InlineData("<INSTRUCTION comment=\"i\"><BINAIRE code=\"0001\"/></INSTRUCTION>", null, "le codage n'est pas un multiple de 8 (4 bits)")]
	[InlineData("<ETIQUETTE nom=\"loin\"/><INSTRUCTION comment=\"i\"><BINAIRE code=\"00010000\"/><NONBINAIRE nom=\"loin\"/></INSTRUCTION>", "<F file=\"a.oxml\" address_text=\"300\"/>", "l'adresse 300 ne tient pas sur le nombre de bit spécifié")]
	public void Faults_are_reported_and_write_no_image(string texteA, string placement, string attendu)
	{
		// b is a single instruction with no reference, so each fault comes from a's text or from
		// the placement.
		var (sortie, mots) = Lier(Oxml("", texteA), Oxml("", Ins("00100000")), placement == null ? null : "<ROOTMXML>" + placement + "</ROOTMXML>");
		Assert.Contains(attendu, sortie);
		Assert.Null(mots);
	}
}
