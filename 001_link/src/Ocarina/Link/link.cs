/*
 * Links OXML object files into one BXML memory image. Main parses the arguments, loads the
 * mapping, object and CXML files plus the coder assembly, and rejects duplicate label names. It
 * then places sections with a mapped address, gives first-fit reservations to the rest, resolves
 * label placeholders, and splits every code into nbrbit-wide words written to Memoire. All state
 * lives in static fields, and the index of a path in entrees is the index of its parser in
 * parseroxml.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using Ocarina.Plugin;


namespace Ocarina.Link
{
	public class link
	{
		/// <summary>
		/// Source paths in command-line order. AnalyseFichier appends parsers in the same order and
		/// stops at the first failure, so the indices line up.
		/// </summary>
		static ArrayList entrees = new ArrayList();
		static string mapping = null;
		static string codage = null;
		static string destination = "program.bxml";
		static ParserMXML P_MXML = new ParserMXML();
		static ParserCXML P_CXML = new ParserCXML();
		static ArrayList parseroxml = new ArrayList();
		/// <summary>
		/// Filled during duplicate detection. Contains relies on Etiquette.Equals, which compares
		/// names, and Termine later searches this list for placeholder names.
		/// </summary>
		static ArrayList alletiquette = new ArrayList();
		static ScriptCoder Script = null;
		static string scriptadress = "";
		static Memoire mem = new Memoire();

		public static void Main(string[] args)
		{
			ParserOXML xml;
			int adr;
			Segment seg;
			int size;
			bool exist;
			
			try
			{
				if(ParseArgument(args)==false)
				{
					ShowMan();
					return ;
				}
				if(AnalyseFichier()==false)return ;
				mem.taillemot = P_CXML.nbrbit;

				// detection des etiquettes doublons
				bool erreur = false;
				foreach(ParserOXML xml1 in parseroxml)
				{
					foreach(Etiquette eti in xml1.etiquettes)
					{
						if(alletiquette.Contains(eti))
						{
							erreur = true;
							Console.WriteLine("Erreur : l'etiquette " + eti.nom + " est définie à deux endroits différents.");
						}
						else
						{
							alletiquette.Add(eti);
						}
					} // fin parser xml
				} // fin boucle
				if(erreur)return ;
				
				// placement selon mapping
				foreach(InfoMapping map in P_MXML.filemaped)
				{
					// recherche de l'ojet parser XML associer
					if(entrees.IndexOf(map.file)<0)
					{
						Console.WriteLine("Erreur dans le fichier de mapping, "+map.file+" ne fait pas partie des fichiers en entrées.");
						return ;
					}
					// The mapping path must equal a command-line path exactly as typed for its
					// parser to be found.
					xml = (ParserOXML)parseroxml[entrees.IndexOf(map.file)];
					
					// placement du data selon mapping
					if(map.adress_data!= -1)
					{
						adr  = map.adress_data;;
						foreach(GiveMeInfo giv in xml.datas)
						{
							giv.adresse = adr;
							// Taille returns bits, so dividing by nbrbit gives words; e.g. a
							// 16-bit value with nbrbit 8 advances adr by 2.
							adr += giv.Taille(Script,scriptadress) / P_CXML.nbrbit;
						}
						// reservation de la zone
						seg = new Segment(map.adress_data, map.adress_data + (adr - map.adress_data)-1);
						if(mem.reserve(seg) == false)
						{
							Console.WriteLine("Erreur de segment: les segments se chevauchent.");
							return ;
						}
					}
					
					// placement du text selon mapping
					if(map.adress_text != -1)
					{
						adr  = map.adress_text;;
						foreach(GiveMeInfo giv in xml.texts)
						{
							giv.adresse = adr;
							adr += giv.Taille(Script,scriptadress) / P_CXML.nbrbit;
						}
						// reservation de la zone
						seg = new Segment(map.adress_text, map.adress_text + (adr - map.adress_text)-1);
						if(mem.reserve(seg) == false)
						{
							Console.WriteLine("Erreur de segment: les segments se chevauchent.");
							return ;
						}
					}
				} // fin mapping boucle
				
				
				// Placement des parties sans info de mapping
				foreach(ParserOXML parser in parseroxml)
				{
					// case for dedicated to text
					adr = 0;
					size = 0;
					exist = false;
					// Offsets are first computed from 0. A text label has no codage and so size 0,
					// which gives it the offset of the next instruction. Finding an address
					// already set means the mapping placed this section, so nothing is reserved.
					foreach(GiveMeInfo gi in parser.texts)
					{
						if(gi.adresse != -1)
						{
							exist = true;
							break;
						}
						gi.adresse = size;
						size += gi.Taille(Script,scriptadress) / P_CXML.nbrbit;
					}				
					// reservation de la zone
					if(exist == false)
					{
						// reserve returns the start of the first free gap, and every offset is
						// shifted by it; e.g. sizes 2 and 3 give offsets 0 and 2, and a start of
						// 10 makes them 10 and 12.
						size = mem.reserve(size);
						foreach(GiveMeInfo gi in parser.texts)
						{
							gi.adresse = gi.adresse + size;
						}
					}
					// case for dedicated to data
					adr = 0;
					size = 0;
					exist = false;
					foreach(GiveMeInfo gi in parser.datas)
					{
						if(gi.adresse != -1)
						{
							exist = true;
							break;
						}
						gi.adresse = size;
						size += gi.Taille(Script,scriptadress) / P_CXML.nbrbit;
					}				
					// reservation de la zone
					if(exist == false)
					{
						size = mem.reserve(size);
						foreach(GiveMeInfo gi in parser.datas)
						{
							gi.adresse = gi.adresse + size;
						}
					}
				}// fin du parcour des parser xml
				
				
				
				
				
				// ecriture en mémoire + ecriture du code dans le fichier
				int numero=0;
				foreach(ParserOXML p in parseroxml)
				{
					foreach(GiveMeInfo giv in p.datas)
					{
						// This local hides the static field codage, which holds the CXML path.
						string codage = giv.codage;
						int i=0;
						if(codage.Length % P_CXML.nbrbit!=0)
						{
							Console.WriteLine("Erreur de codage, le codage n'est pas un multiple de "+P_CXML.nbrbit+" ("+giv.codage.Length+" bits)");
							return ;
						}
						for(;i<codage.Length/P_CXML.nbrbit;i++)
						{
							// Keeps only the file name for the word comment, leading backslash
							// included; e.g. src/a.oxml becomes \a.oxml.
							string nom = ((string)entrees[numero]).Replace('/','\\');
							nom = nom.Substring(Math.Max(0, nom.LastIndexOf('\\')));
							// Word i takes bits i*nbrbit through (i+1)*nbrbit-1 of the code and is
							// stored at the element's address plus i.
							MemoryWord word = new MemoryWord("["+nom+"] ("+i+")  " + giv.ToString(),codage.Substring(i*P_CXML.nbrbit,P_CXML.nbrbit));
							mem.write(giv.adresse+i,word);
						}
					}// data
					
					// Collects the names of labels that precede an instruction. They prefix the
					// comment of its first word and are then cleared.
					string etiquette="";
					foreach(object o in p.texts)
					{
						if(o.GetType()==typeof(Etiquette))
						{
							etiquette=etiquette+((Etiquette)o).nom+": ";
							continue;
						}
						Instruction ins = (Instruction)o;
						// Must run after both placement passes, because it encodes the labels'
						// final addresses into the instruction.
						if(ins.Termine(alletiquette,Script,scriptadress) == false)
						{
							Console.WriteLine("Erreur");
							return ;
						}
						string codage = ins.codage;
						if(codage.Length % P_CXML.nbrbit!=0)
						{
							Console.WriteLine("Erreur de codage, le codage n'est pas un multiple de "+P_CXML.nbrbit+" ("+codage.Length+" bits) "+codage+ins.comment);
							return ;
						}
						for(int i=0;i<codage.Length/P_CXML.nbrbit;i++)
						{
							string nom = ((string)entrees[numero]).Replace('/','\\');
							nom = nom.Substring(Math.Max(0, nom.LastIndexOf('\\')));
							MemoryWord word = new MemoryWord("["+nom+"] ("+i+")  " + etiquette + ins.comment,codage.Substring(i*P_CXML.nbrbit,P_CXML.nbrbit));
							etiquette="";
							mem.write(ins.adresse+i,word);
						}
					}
					numero++;
				} // boucle p
				// Reached only when every earlier step succeeded. Earlier errors return without
				// writing, and exceptions land in the catch below.
				StreamWriter output = new StreamWriter(destination);
				output.Write(mem.ToBXML());
				output.Close();
			}
			catch(Exception e)
			{
				Console.WriteLine("Une exeption non prévu est arrivée.");
				Console.WriteLine(e.Message);
			}
		}
		
		/// <summary>
		/// The mapping file is optional. OXML files are parsed in order, and the method returns
		/// false at the first load that reports false. Exceptions from loading OXML or the CXML
		/// file propagate to the catch in Main. The coder is the first type of the assembly named
		/// in the CXML file, created with its parameterless constructor; any failure there returns
		/// false.
		/// </summary>
		private static bool AnalyseFichier()
		{
			if(mapping == null)
			{
				Console.WriteLine("Pas de fichier de mapping");
			}
			else
			{
				Console.Write("Analyse du fichier de mapping.");
				try
				{
					if(P_MXML.LoadConfig(mapping)==false)
					{
						Console.WriteLine("Erreur : impossible d'analyser le fichier "+mapping);
						return false;
					}
				}
				catch(Exception e)
				{
					Console.WriteLine("Erreur : impossible d'analyser le fichier "+mapping);
					Console.WriteLine("Détails :");
					Console.WriteLine(e.Message);
					return false;
				}
				Console.WriteLine(" Ok");
				Console.WriteLine("Analyse des fichiers oxml.");
			}
			foreach(string file in entrees)
			{
				Console.Write("Analyse de "+file);
				ParserOXML oxml = new ParserOXML();
				if(oxml.load(file)==true)
				{
					Console.WriteLine(" Ok");
					parseroxml.Add(oxml);
				}
				else
				{
					Console.WriteLine(" Erreur");
					return false;
				}
			}
			Console.Write("Analyse du fichier de codage cxml.");
			P_CXML.LoadConfig(codage);
			scriptadress = P_CXML.striptadress;
			// recupération de la dll du script de codage 
			try
			{
				Assembly asb = Assembly.LoadFrom(P_CXML.filescript);
				Type[] liste = asb.GetTypes();
				Script = (ScriptCoder)Activator.CreateInstance(liste[0]);
			}
			catch(Exception)
			{
				Console.WriteLine(" Erreur");
				Console.WriteLine(" La dll du fichier de codage n'est pas valide");
				return false;
			}
			Console.WriteLine(" Ok");
			return true;
		}

		private static void ShowMan()
		{
			Console.WriteLine("Link.exe fichiersource1 ... fichiersource2 -c fichiercodage [-m fichiermapping] fichierdestination");
			Console.WriteLine("\tfichiersource : liste des fichiers sources oxml.");
			Console.WriteLine("\t-c fichiercodage : le fichier de codage cxml.");
			Console.WriteLine("\t-m fichiermapping : fichier de mapping utilisé par l'editeur de lien.");
			Console.WriteLine("\tfichierdestination : le resultat de l'edition de lien sous format bxml.");
		}

		/// <summary>
		/// The last argument is always the destination and is never scanned. Other arguments become
		/// sources, except that -c consumes the next one. -m is rejected unless -c came earlier,
		/// and after -m at most one argument, the mapping, may come before the destination.
		/// Example: a.oxml b.oxml -c cpu.cxml -m map.mxml out.bxml gives two sources, codage
		/// cpu.cxml, mapping map.mxml and destination out.bxml.
		/// </summary>
		public static bool ParseArgument(string[] args)
		{
			bool param=false;
			bool c = false;
			int i = 0;
			int max = args.Length-1;
			if(max < 0)
			{
				return false;
			}
			destination=args[max];
			for(i=0; i<max;i++)
			{
				if(param==false)
				{
					switch(args[i])
					{
						case "-c":
							c=true;
							i=i+1;
							codage=args[i];
							continue;
						case "-m":
							if(!c)
							{
								// c n'est pas encore definit
								return false;
							}
							param=true;
							continue;
						default:
							entrees.Add(args[i]);
							break;
					}
				}
				else
				{
					if(mapping == null)
					{
						mapping=args[i];
						continue;
					}
					return false;
				}
			}
			if(codage==null)
			{
				return false;
			}
			return true;
		}



	}

}
