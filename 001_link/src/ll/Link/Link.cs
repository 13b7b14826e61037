/*
 * Builds HTML fragments from Link_table rows that it fetches through LinkLogic. It can produce a
 * single linked image, a list of text or image links, or a slideshow block. Each method joins the
 * markup into one string and returns it. Image, script and stylesheet paths all start with the
 * caller's url base.
 */
using System.Data;
using ll.link;

namespace ll.Link
{
    public class Link
    {
        public Link()
        { }

        /// <summary>
        /// Calls GetMessages(int), which matches the typeid column, so linkid picks the first row
        /// of that type. The row's uploaded image is wrapped in a link that opens a new window,
        /// sized w by h. int.Parse throws if linkid is not numeric. When no row matches, it returns
        /// a fixed 198x91 placeholder image.
        /// </summary>
        public static string indexGetad(string url, string linkid, string w, string h)
        {
            string strshow = string.Empty;
            LinkLogic logic = new LinkLogic();
            LinkInfo model = new LinkInfo();
            model = logic.GetMessages(int.Parse(linkid));
            if (model == null)
            {
                return "<img src='" + url + "images/crazycilp.gif' width='198' height='91' />";
            }
            strshow = strshow + "<a href=\"" + model.LinkUrl + "\" title=\"" + model.LinkName + "\" target=\"_blank\"><img src=\"" + url + "uploadfile/" + model.LinkEname + "\" width=\"" + w + "\" height=\"" + h + "\" /></a>";
            return strshow;
        }
        /// <summary>
        /// 友情链接列表
        /// </summary>
        public static string ShowLinkList(string top, int typeid, string type, string url)
        {
            LinkLogic bll = new LinkLogic();
            LinkInfo model = new LinkInfo();
            DataTable myTable = new DataTable();
            string strshow = "";
            // An empty top fetches every row of the type. Otherwise top is parsed as a row limit,
            // so "5" gives at most five rows. Either way the rows are ordered by LinkOrder.
            if (top == "")
            {
                myTable = bll.GetLists(" typeid=" + typeid + "").Tables[0];
            }
            else
            {

                myTable = bll.GetLists(int.Parse(top), " typeid=" + typeid + "").Tables[0];
            }
            //根据条件取得数据集
            foreach (DataRowView dr in myTable.DefaultView)
            {
                // The type argument picks the markup: "txt" gives bare anchors separated by
                // spaces, and "img" gives list items with 91x24 images. Any other value adds
                // nothing, so the result is an empty string.
                if (type == "txt")
                {
                    strshow = strshow + "<a href='" + dr["LinkUrl"] + "' target='_blank'>" + dr["linkName"] + "</a>               ";

                }
                if (type == "img")
                {
                    strshow = strshow + "<li><a href='" + dr["LinkUrl"] + "' target='_blank'><img src='" + url + "uploadFile/" + dr["LinkEname"] + "' width='91' height='24' /></a></li>";

                }
            }
            return strshow;
        }
        //幻灯片
        public static string ShowAdList(string typeid,string cssname,string width,string height,string url)
        {
            LinkLogic bll = new LinkLogic();
            LinkInfo model = new LinkInfo();
            DataTable myTable = new DataTable();
            // typeid must be numeric, because int.Parse throws on anything else. The parsed value
            // is put back into the where text as a plain number.
            myTable = bll.GetLists(" typeid=" + int.Parse(typeid) + "").Tables[0];
            string strshow = string.Empty;
            // Emits the focus.js script and the type01.css stylesheet first, then an outer div
            // with the given class, width and height. Inside that div sits the fade_focus
            // container with a loading image.
            strshow += "<script src='" + url + "JS/focus.js' type='text/javascript'></script>\r\n";
            strshow += "<link href='" + url + "style/type01.css' rel='stylesheet' type='text/css' />\r\n";
            strshow += "<div class='" + cssname + "' width='" + width + "' height='" + height + "' >\r\n";
            //图片展示				
            strshow += "<div id='fade_focus'>\r\n";
            strshow += "    <div class='loading'>\r\n";
            strshow += "        <img src='" + url + "images/loading1.gif' width='79' height='55' alt='loading...' /></div>\r\n";
            strshow += "        <ul>\r\n";
            // Adds one list item per row in LinkOrder order, each image sized to the same width
            // and height as the outer div. With no rows the ul is emitted empty.
            foreach (DataRowView dr in myTable.DefaultView)
            {
                strshow += "            <li><a href='" + dr["LinkUrl"] + "' target='_blank'><img src='" + url + "uploadFile/" + dr["LinkEname"] + "'  width='" + width + "' height='" + height + "'/></a></li>\r\n";
            }
            strshow += "        </ul>\r\n";
            strshow += "    </div>\r\n";
            strshow += "</div>\r\n";
            return strshow;
        }
    }
}
