/*
 * Models target memory as a growable array of MemoryWord cells, plus a linked list of reserved
 * Segment ranges that is kept sorted by start address and used to hand out addresses. The linker
 * first reserves ranges with the two reserve overloads, then fills cells with write, and finally
 * serializes every cell with ToBXML. LoadFromFile rebuilds the cells from such XML. A Segment is
 * an inclusive address range [start,end], and a MemoryWord pairs a bit string with a comment.
 */
using System;
using System.Xml;


namespace Ocarina.Link
{
	public class Memoire
	{
		private MemoryWord[] mem=new MemoryWord[30];
		/// <summary>
		/// Head of the reserved list. Its range ends at -1, so the first allocation linked after it
		/// begins at address 0.
		/// </summary>
		private Segment reserved = new Segment(-2,-1);
		public int taillemot=8;
		public int TailleMemoire
		{
			get{return mem.Length;}
		}
		public Memoire()
		{
		}
		
		public MemoryWord read(int adress)
		{
			return mem[adress];
		}
		
		public void write(int adress, MemoryWord mot)
		{
			// Doubles the capacity until the address fits, copying existing cells; e.g. writing at
			// 70 with 30 cells grows to 60, then to 120.
			while(adress > mem.Length-1)
			{
				MemoryWord[] tmp = new MemoryWord[mem.Length*2];
				for(int i=0;i<mem.Length;i++)
				{
					tmp[i] = mem[i];
				}
				mem=tmp;
			}
			mem[adress]=mot;
		}

		/// <summary>
		/// First-fit allocation of taille consecutive words. Each gap between neighbouring segments
		/// is tested from its lowest address, and the new segment is linked into the first gap that
		/// fits; otherwise it is appended after the last segment. Returns the start address.
		/// Example: with [-2,-1][0,9][20,29], reserve(5) finds the gap [10,19], links [10,14] and
		/// returns 10.
		/// </summary>
		public int reserve(int taille)
		{
			Segment seg = reserved;
			int seg_deb = 0;
			int taill= taille;
			
			// reservation en dehors du segment
			if(reserved == null)
			{
				// pas de zone réservé;
				reserved = new Segment(seg_deb, taill);
				return seg_deb;
			}
			// recherche d'un emplacement interne
			while(seg.next != null)
			{
				Segment space = new Segment(seg.end+1 , seg.next.start -1);
				if(space.IsTotallyIn(seg.end+1,taille))
				{
					// il existe un espaçe qui correspond
					Segment s = new Segment(seg.end+1,seg.end+taille);
					s.next = seg.next;
					seg.next = s;
					return s.start;
				}
				seg=seg.next;
			}
			Segment sege = new Segment(seg.end+1,seg.end+taille);
			sege.next = seg.next;
			seg.next = sege;
			return sege.start;
		}
		
		/// <summary>
		/// Links the caller's Segment object itself into the list, overwriting its next field, so
		/// it must not be reused. Returns false on overlap: with [-2,-1][0,9], reserving [5,12]
		/// fails the gap test and then fails because 5 is below the last end, 9.
		/// </summary>
		public bool reserve(Segment seg)
		{
			Segment s = reserved;
			
			// reservation en dehors du segment
			if(reserved == null)
			{
				// pas de zone réservé;
				reserved = seg;
				return true;
			}
			// recherche d'un emplacement interne
			while(s.next != null)
			{
				// The list is sorted, so once the range ends before the current segment, no later
				// gap can hold it.
				if(seg.end < s.start)
				{
					return false;
				}
				Segment space = new Segment(s.end+1 , s.next.start -1);
				if(space.IsTotallyIn(seg.start,seg.end - seg.start+1))
				{
					// il existe un espaçe qui correspond
					Segment sege = seg;
					sege.next = s.next;
					s.next = sege;
					return true;
				}
				s=s.next;
			}
			Segment ss = new Segment(s.end+1,Int32.MaxValue);
			if(seg.start < s.end)
			{
				return false;
			}
			if(ss.IsTotallyIn(seg.start,seg.end - seg.start+1))
			{
				// il existe un espaçe qui correspond
				Segment sege = seg;
				sege.next = s.next;
				s.next = sege;
				return true;
			}
			return false;
		}
		
		public string AfficheSegment()
		{
			Segment zone = reserved;
			string result="";
			while(zone != null)
			{
				result = result + zone.ToString();
				zone = zone.next;
			}
			return result;
		}
		
		
		public override string ToString()
		{
			string mot="Contenu Mémoire\n";
			for(int i=0;i<mem.Length;i++)
			{
				if(mem[i]!=null)
				{
					mot = mot + i.ToString() +": " + mem[i].ToString()+"\n";
				}
			}
			return mot;
		}
	
		private string motzero()
		{
			string zero="";
			for(int i=0;i<taillemot;i++)
			{
				zero=zero+"0";
			}
			return zero;
		}
		
		public string ToBXML()
		{
			string mot="<ROOTBXML nbrbit=\""+taillemot.ToString()+"\">\n";
			// Emits one MOTMEMOIRE per cell up to the current capacity. Empty cells, including
			// those added by doubling, appear as taillemot zeros with the comment vide.
			for(int i=0;i<mem.Length;i++)
			{
				if(mem[i]!=null)
				{
					mot = mot + "\t<MOTMEMOIRE valeur=\""+mem[i].code+"\" comment=\""+System.Security.SecurityElement.Escape(mem[i].comment)+"\" />\n";
				}
				else 
				{
					mot = mot + "\t<MOTMEMOIRE valeur=\""+motzero()+"\" comment=\"vide\" />\n";
				}
			}
			mot = mot + "</ROOTBXML>\n";
			return mot;
		}
		public bool LoadFromFile(string name)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(name);
			XmlElement racine = doc.DocumentElement;
			if(racine.Name != "ROOTBXML")
			{
				throw new Exception("Erreur dans le fichier de configuration, <ROOTBXML ...> attendu.");
			}
			// excepte que nbrbit soit définit
			taillemot = Convert.ToInt32(racine.Attributes["nbrbit"].Value);
			int i=0;
			foreach(XmlElement ele in racine.ChildNodes)
			{
				write(i,new MemoryWord(ele.Attributes["comment"].Value,ele.Attributes["valeur"].Value));
				i++;
			}
			return true;
		}
	}
}


////////////////////////////// Segment Declarations ////////////////////////////
namespace Ocarina.Link
{

	public class Segment
	{
		public int start=0;
		public int end=0;
		public Segment next = null;
		
		public Segment(int deb, int fin)
		{
			start = deb;
			end = fin;
		}
		
		public bool IsIn(int deb,int taille)
		{
			if(deb < start && deb+taille < end)
			{
				return false;
			}
			if(deb > end)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// True when [deb, deb+taille-1] lies inside [start,end]; e.g. [10,19] holds (10,10) but
		/// not (15,6), whose last word, 20, is past end.
		/// </summary>
		public bool IsTotallyIn(int deb,int taille)
		{
			if(start > deb || deb+taille-1 > end)
			{
				return false;
			}
			return true;
		}
		
		public override string ToString()
		{
			return "["+start.ToString()+","+end.ToString()+"]";
		}
	}
}

////////////////////////////// MemoryWord Declarations ////////////////////////////
namespace Ocarina.Link
{

	public class MemoryWord
	{
		public string comment = "";
		public string code = "";
		
		public MemoryWord(string commen, string cod)
		{
			comment = commen;
			code = cod;
		}
		
		public override string ToString()
		{
			return "["+code + "]  --" + comment;
		}
	}
}
