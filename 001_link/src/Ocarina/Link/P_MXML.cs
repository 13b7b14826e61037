/*
 * Reads a mapping file whose ROOTMXML children each name an input file and, optionally, fixed text
 * and data addresses. One InfoMapping per child is collected into filemaped for the linker's
 * placement step.
 */
using System;
using System.Xml;
using System.Collections;
namespace Ocarina.Link
{


	public class InfoMapping 
	{
		public string file = null;
		/// <summary>
		/// -1 means the attribute was absent, and the section is then placed automatically.
		/// </summary>
		public int adress_text=-1;
		public int adress_data=-1;
	}

	public class ParserMXML
	{
		private XmlDocument doc = null;
		
		public ArrayList filemaped = new ArrayList();
		
		public ParserMXML()
		{
		}
		
		public bool LoadConfig(string filename)
		{
			doc = new System.Xml.XmlDocument();
			doc.Load(filename);
			XmlElement racine = doc.DocumentElement;
			if(racine.Name != "ROOTMXML")
			{
				throw new Exception("Erreur dans le fichier de configuration, <ROOTMXML ...> attendu.");
			}
			foreach(XmlElement ele in racine)
			{
				InfoMapping info = new InfoMapping();
				info.file=ele.Attributes["file"].Value;
				if(ele.Attributes["address_text"]!=null)
				{
					info.adress_text=Convert.ToInt32(ele.Attributes["address_text"].Value);
				}
				if(ele.Attributes["address_data"]!=null)
				{
					info.adress_data=Convert.ToInt32(ele.Attributes["address_data"].Value);
				}
				filemaped.Add(info);
			}
			return true;
		}
		
	}
}
