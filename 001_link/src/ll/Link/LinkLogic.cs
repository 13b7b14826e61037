/*
 * Forwards each call unchanged to a LinkManager and returns its result as is. No method here adds
 * validation or caching, so the behaviour of every call is that of the matching LinkManager
 * method.
 */
using System.Data;
using System.Data.SqlClient;

namespace ll.link
{
    public class LinkLogic
    {
        /// <summary>
        /// Each LinkLogic owns one LinkManager, created with the instance and reused by every call
        /// made through it.
        /// </summary>
        private LinkManager linkmanager = new LinkManager();
        public LinkLogic()
        { }

        public DataSet GetMessages()
        {
            return linkmanager.GetMessages();
        }
        /// <summary>
        /// 获得数据列表
        /// </summary>
        public DataSet GetLists(string strWhere)
        {
            return linkmanager.GetLists(strWhere);
        }

        public DataSet GetLists(int top, string strWhere)
        {
            return linkmanager.GetLists(top, strWhere);
        }
        public DataSet GettypeMessages(int top, string str)
        {
            return linkmanager.GettypeMessages(top, str);
        }
        public LinkInfo GetMessages(LinkInfo mode)
        {
            return linkmanager.GetMessages(mode);
        }
        /// <summary>
        /// Despite the overload, this matches the typeid column, not id. It returns the first
        /// matching row as a new LinkInfo, or null if none matches.
        /// </summary>
        public LinkInfo GetMessages(int typeid)
        {
            return linkmanager.GetMessages(typeid);
        }
        public DataSet GetMessagesTop(int mode)
        {
            return linkmanager.GetMessagesTop(mode);
        }
        /// <summary>
        /// Deletes the row whose id equals mode. It returns true only when the delete reports a
        /// count above zero.
        /// </summary>
        public bool MoveMessage(int mode)
        {
            return linkmanager.MoveMessage(mode);
        }
        public bool AddMessage(LinkInfo mode)
        {
            return linkmanager.AddMessage(mode);
        }
        /// <summary>
        /// 更新一条数据
        /// </summary>
        public bool EditMessage(LinkInfo mode)
        {
            return linkmanager.EditMessage(mode);
        }
    }
}
