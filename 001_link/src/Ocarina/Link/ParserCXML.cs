/*
 * Reads the CPU description: CPUINFOS gives the word size nbrbit, and its SCRIPT child gives the
 * coder assembly path (nom) and the name passed to the coder when encoding addresses
 * (stripadress).
 */
using System;
using System.Xml;
namespace Ocarina.Link
{

	public class ParserCXML
	{
		private XmlDocument doc = null;
		public int nbrbit=8;
		public string filescript=null;
		public string striptadress="";
		
		
		public ParserCXML()
		{
		}
		
		
		public bool LoadConfig(string filename)
		{
			doc = new System.Xml.XmlDocument();
			doc.Load(filename);
			XmlElement racine = doc.DocumentElement;
			if(racine.Name != "ROOTCXML")
			{
				throw new Exception("Erreur dans le fichier de configuration, <ROOTCXML ...> attendu.");
			}
			
			XmlElement cpuinfo = (XmlElement)racine["CPUINFOS"];
			nbrbit = Convert.ToInt32(cpuinfo.Attributes["nbrbit"].Value);
			XmlElement scpt = (XmlElement)cpuinfo["SCRIPT"];
			striptadress=scpt.Attributes["stripadress"].Value;
			filescript = (scpt.Attributes["nom"].Value);
			
			return true;
		}
	}
}
