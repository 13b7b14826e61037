/*
 * Models an OXML object file. ParserOXML.load reads the DATA section as ETIQUETTE/BINAIRE pairs
 * that become data labels, and the TEXT section as a sequence of INSTRUCTION and ETIQUETTE
 * elements. An instruction's codage is a bit string in which each label reference appears as
 * [name]. Taille measures its size in bits by substituting the coder's output for address 0, and
 * Termine later replaces each reference with the encoded address of the named label.
 */
using System;
using System.Xml;
using System.Collections;
namespace Ocarina.Link
{
	public abstract class GiveMeInfo
	{
		public abstract int Taille(Ocarina.Plugin.ScriptCoder script,string nom);
		
		/// <summary>
		/// -1 marks an element not yet placed, and the linker tests for it.
		/// </summary>
		public int adresse=-1;
		public string codage=null;
		
	}

	public class Etiquette : GiveMeInfo
	{
		public string nom;
		
		public Etiquette()
		{
		}

		public Etiquette(XmlElement eti, XmlElement valeur)
		{
			if(eti.Name!="ETIQUETTE")
			{
				throw new Exception("Erreur dans un fichier oxml<ETIQUETTE ...> attendu.");
			}
			nom = eti.Attributes["nom"].Value;
			if(valeur!= null)
			{
				codage=valeur.Attributes["code"].Value;
			}
		}

		public override bool Equals(object obj)
		{
			// Labels are equal when their names match; duplicate detection through
			// ArrayList.Contains relies on this.
			return (((Etiquette)obj).nom == nom);
		}
		
		public override string ToString()
		{
			return nom+": ";
		}
		
		public override int Taille(Ocarina.Plugin.ScriptCoder script,string nom)
		{
			string code=codage;
			if(codage==null)
			{
				// etiquette externe ne comptant pas dans le code
				return 0;
			}
			// recherche du nom du script
			while(code.IndexOf("[") >= 0)
			{
				// Here nom is the parameter, which hides the field. Each [..] is sized as the
				// coder's output for address 0.
				code=code.Substring(0,code.IndexOf('['))+script.GiveMeCode(nom,"0","0")+code.Substring(code.IndexOf(']')+1);
			}
			// caclul de la taille
			return code.Length;
		}
	}


	public class Instruction : GiveMeInfo
	{
		public bool Binaire
		{
			get
			{
				return codage.IndexOf('|') <= 0;
			}
		}
		public string comment= "";
		
		public Instruction()
		{
			codage="";
		}
		
		public Instruction(XmlElement ele)
		{
			if(ele.Name!="INSTRUCTION")
			{
				throw new Exception("Erreur dans un fichier oxml<INSTRUCTION ...> attendu.");
			}
			comment = ele.Attributes["comment"].Value;
			// Children are concatenated in order: BINAIRE appends its bits and NONBINAIRE appends
			// a [nom] placeholder, so 0001 followed by loop yields 0001[loop]. Any other child
			// throws.
			foreach(XmlElement e in ele.ChildNodes)
			{
				switch(e.Name)
				{
						case "BINAIRE":
						codage = codage+e.Attributes["code"].Value;
						continue;
						case "NONBINAIRE":
						codage=codage+"["+e.Attributes["nom"].Value+"]";
						continue;
				}
				throw new Exception("non respect de la spécification oxml");
			}
		}
		
		public override int Taille(Ocarina.Plugin.ScriptCoder script,string nom)
		{
			string code=codage;
			// recherche du nom du script
			while(code.IndexOf("[") >= 0)
			{
				// E.g. 0001[loop], with a coder that returns 8 bits for address 0, measures 12
				// bits.
				code=code.Substring(0,code.IndexOf('['))+script.GiveMeCode(nom,"0","0")+code.Substring(code.IndexOf(']')+1);
			}
			// caclul de la taille
			return code.Length;
		}

		public bool Termine(ArrayList etiquettes,Ocarina.Plugin.ScriptCoder script,string scriptadress)
		{
			bool succes=true;
			// Each pass resolves the leftmost placeholder by name, replacing it with the coder's
			// encoding of that label's address. A coder exception is reported as an address too
			// wide for the word, and an unknown name fails the link. Because codage itself is
			// rewritten, a second call finds nothing left to resolve.
			while(codage.IndexOf("[") >= 0)
			{
				string str=codage.Substring(codage.IndexOf('[')+1,codage.IndexOf(']')-codage.IndexOf('[')-1);
				bool trouve=false;
				foreach(Etiquette etiquette in etiquettes)
				{
					if(etiquette.nom == str)
					{
						trouve=true;
						try
						{
						codage=codage.Substring(0,codage.IndexOf('['))+script.GiveMeCode(scriptadress,etiquette.adresse.ToString(),etiquette.adresse.ToString())+codage.Substring(codage.IndexOf(']')+1);
						}catch(Exception)
						{
							Console.WriteLine("Erreur mémoire, l'adresse "+etiquette.adresse.ToString()+ " ne tient pas sur le nombre de bit spécifié.");
							return false;
						}
						break;
					}
				}
				if(!trouve)
				{
					Console.WriteLine("Erreur de lien , l'etiquette suivante "+str+" n'est définie dans aucun fichier ");
					return false;
				}
			}

			return succes;
		}
		
		public override string ToString()
		{
			return comment;
		}
		
	}
	
	public class ParserOXML
	{
		public ArrayList datas = new ArrayList();
		public ArrayList texts = new ArrayList();
		public ArrayList etiquettes = new ArrayList();
		
		public ParserOXML()
		{
		}
		
		public bool load(string filename)
		{
			XmlDocument doc = new System.Xml.XmlDocument();
			doc.Load(filename);
			XmlElement racine = doc.DocumentElement;
			if(racine.Name != "ROOTOXML")
			{
				throw new Exception("Erreur dans le fichier"+filename+" <ROOTOXML ...> attendu.");
			}
			XmlElement data=racine["DATA"];
			XmlElement text=racine["TEXT"];
			// Analyse du Data
			bool nouveau=true;
			XmlElement nom=null;
			XmlElement valeur=null;
			// nouveau is true while an ETIQUETTE is expected and false while its BINAIRE value is
			// expected. Finishing with it false means a trailing label without a value.
			foreach(XmlElement e in data.ChildNodes)
			{
				if(nouveau == true)
				{
					nouveau=false;
					if(e.Name=="ETIQUETTE")
					{
						nom=e;
					}
					else
					{
						throw new Exception("Erreur dans le fichier"+filename+" <ETIQUETTE ...> attendu.");
					}
				}
				else
				{
					nouveau = true;
					if(e.Name=="BINAIRE")
					{
						valeur=e;
						Etiquette eti = new Etiquette(nom,valeur);
						datas.Add(eti);
						etiquettes.Add(eti);
					}
					else
					{
						throw new Exception("Erreur dans le fichier"+filename+" <BINAIRE ...> attendu.");
					}
				}
					
			}
			if(nouveau == false)
			{
				return false;
			}
			
			// analyse du text
			foreach(XmlElement e in text.ChildNodes)
			{
				switch(e.Name)
				{
						case "INSTRUCTION":
						texts.Add(new Instruction(e));
						continue;
						case "ETIQUETTE":
						// Text labels go into both lists: etiquettes for duplicate checks and
						// lookup, and texts so the placement pass gives them the address of the
						// next instruction.
						Etiquette eti = new Etiquette(e,null);
						etiquettes.Add(eti);
						texts.Add(eti);
						continue;
				}
				return false;
			}
			return true;
		}
		
		public override string ToString()
		{
			string etiq="";
			etiq+="Liste des variables ---------------\n";
			foreach(object etiquette in datas)
			{
				etiq = etiq + etiquette.ToString()+"\n";
			}
			etiq+="Liste des Instructions ------------\n";
			foreach(object etiquette in texts)
			{
				etiq = etiq + etiquette.ToString()+"\n";
			}
			return etiq;
		}
	}
}
