/*
 * Holds one Link_table row with one property per column. Each property reads and writes its own
 * backing field with no checks. LinkManager leaves the nullable members null when their column is
 * empty, and it binds them as parameters on insert and update.
 */
using System;
using System.Data.SqlClient;

namespace ll.link
{
	public class LinkInfo
	{ 
		/// <summary>
		/// Unlike the other numbers, id is not nullable, so it is 0 in a fresh instance. It is the
		/// key read by GetMessages(LinkInfo) and EditMessage.
		/// </summary>
		private int _id;
		private int? _typeid;
		private int? _parent_id;
		private string _linkname;
		private string _linkename;
		private string _linkpic;
		private string _linkurl;
		private int? _linkorder;
		private DateTime? _addtime;
		private int? _istop;
		public int id
		{
			set{ _id=value;}
			get{return _id;}
		}
		public int? typeid
		{
			set{ _typeid=value;}
			get{return _typeid;}
		}
		public int? parent_id
		{
			set{ _parent_id=value;}
			get{return _parent_id;}
		}
		public string LinkName
		{
			set{ _linkname=value;}
			get{return _linkname;}
		}
		public string LinkEname
		{
			set{ _linkename=value;}
			get{return _linkename;}
		}
		public string LinkPic
		{
			set{ _linkpic=value;}
			get{return _linkpic;}
		}
		public string LinkUrl
		{
			set{ _linkurl=value;}
			get{return _linkurl;}
		}
		public int? LinkOrder
		{
			set{ _linkorder=value;}
			get{return _linkorder;}
		}
		public DateTime? addtime
		{
			set{ _addtime=value;}
			get{return _addtime;}
		}
		public int? istop
		{
			set{ _istop=value;}
			get{return _istop;}
		}
	}
}
