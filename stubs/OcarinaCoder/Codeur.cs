// Stand-in for the Ocarina encoder plug-in: the DLL a .cxml names in <SCRIPT nom="....dll" stripadress="..."/>,
// whose first type the linker instantiates as Ocarina.Plugin.ScriptCoder. It runs one kind of script,
// "adresse<N>" (the cxml's stripadress, e.g. "adresse8"): the value as an unsigned binary number of N bits.
using Ocarina.Plugin;

namespace OcarinaCoder;

public class Codeur : ScriptCoder
{
	public string GiveMeCode(string nom, string valeur, string adresse)
	{
		if (!nom.StartsWith("adresse") || !int.TryParse(nom.Substring(7), out int nbrbit) || nbrbit < 1 || nbrbit > 30)
			throw new ArgumentException("script inconnu : " + nom);
		int v = int.Parse(valeur);
		if (v < 0 || v >= 1 << nbrbit) throw new OverflowException(valeur + " ne tient pas sur " + nbrbit + " bits");
		return Convert.ToString(v, 2).PadLeft(nbrbit, '0');
	}
}
