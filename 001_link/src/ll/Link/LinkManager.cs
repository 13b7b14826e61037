/*
 * Builds SQL text for Link_table and runs it through DbHelperSQL. List queries return DataSets,
 * and single-row lookups map the first row onto a LinkInfo. Insert, update and delete return
 * whether the helper's result was above zero. The list methods append caller text directly into
 * the statement, while lookups and writes bind their values as SqlParameters. Every method starts
 * from a fresh builder, either by reassigning the shared field or by declaring a local one.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;

namespace ll.link
{
    public class LinkManager
    {
        /// <summary>
        /// Shared builder. GetMessages(), both GetLists overloads, GetMessagesTop and MoveMessage
        /// replace it with a new instance first, so text from an earlier call never carries over.
        /// </summary>
        private StringBuilder strSql = new StringBuilder();

        public LinkManager()
        { }

        public DataSet GetMessages()
        {
            strSql = new StringBuilder();
            strSql.Append("select * from Link_table order by LinkOrder asc");

            return DbHelperSQL.Query(strSql.ToString());

        }
        /// <summary>
        /// 获得数据列表
        /// </summary>
        public DataSet GetLists(string strWhere)
        {
            strSql = new StringBuilder();
            strSql.Append("select * from Link_table ");
            // An empty strWhere leaves out the WHERE clause, and any other text is appended as raw
            // SQL. For example, " typeid=3" yields "select * from Link_table  where  typeid=3
            // order by LinkOrder asc". A null strWhere is not equal to "", so it still appends the
            // where keyword.
            if (strWhere != "")
                strSql.Append(" where " + strWhere);
            strSql.Append(" order by LinkOrder asc");

            return DbHelperSQL.Query(strSql.ToString());

        }

        public DataSet GetLists(int top, string strWhere)
        {
            strSql = new StringBuilder();
            // top is written into the text as a number, so 5 gives "select top 5 * from Link_table
            // ". The row limit applies after the LinkOrder sort.
            strSql.Append("select top " + top + " * from Link_table ");
            if (strWhere != "")
                strSql.Append(" where " + strWhere);
            strSql.Append(" order by LinkOrder asc");

            return DbHelperSQL.Query(strSql.ToString());

        }

        /// <summary>
        /// Reads model.id as the key and writes the result into the same instance it was given,
        /// which it then returns. If no row matches, it returns null and leaves the model
        /// untouched.
        /// </summary>
        public LinkInfo GetMessages(LinkInfo model)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select  top 1 id,typeid,parent_id,LinkName,LinkEname,LinkPic,LinkUrl,LinkOrder,addtime,istop from Link_table ");
            strSql.Append(" where id=@id ");
            SqlParameter[] parameters ={
					new SqlParameter("@id", SqlDbType.Int,4)};
            parameters[0].Value = model.id;

            DataSet ds = DbHelperSQL.Query(strSql.ToString(), parameters);


            if (ds.Tables[0].Rows.Count > 0)
            {
                // DBNull.ToString() gives "", so the empty check skips null columns. Those
                // properties keep whatever value the passed-in model already had. String columns
                // are assigned directly, so a null becomes "".
                if (ds.Tables[0].Rows[0]["id"].ToString() != "")
                {
                    model.id = int.Parse(ds.Tables[0].Rows[0]["id"].ToString());
                }
                if (ds.Tables[0].Rows[0]["typeid"].ToString() != "")
                {
                    model.typeid = int.Parse(ds.Tables[0].Rows[0]["typeid"].ToString());
                }
                if (ds.Tables[0].Rows[0]["parent_id"].ToString() != "")
                {
                    model.parent_id = int.Parse(ds.Tables[0].Rows[0]["parent_id"].ToString());
                }
                model.LinkName = ds.Tables[0].Rows[0]["LinkName"].ToString();
                model.LinkEname = ds.Tables[0].Rows[0]["LinkEname"].ToString();
                model.LinkPic = ds.Tables[0].Rows[0]["LinkPic"].ToString();
                model.LinkUrl = ds.Tables[0].Rows[0]["LinkUrl"].ToString();
                if (ds.Tables[0].Rows[0]["LinkOrder"].ToString() != "")
                {
                    model.LinkOrder = int.Parse(ds.Tables[0].Rows[0]["LinkOrder"].ToString());
                }
                if (ds.Tables[0].Rows[0]["addtime"].ToString() != "")
                {
                    // The date column is turned into text and read back with DateTime.Parse. Both
                    // steps use the current culture.
                    model.addtime = DateTime.Parse(ds.Tables[0].Rows[0]["addtime"].ToString());
                }
                if (ds.Tables[0].Rows[0]["istop"].ToString() != "")
                {
                    model.istop = int.Parse(ds.Tables[0].Rows[0]["istop"].ToString());
                }


                return model;
            }
            else
            {
                return null;
            }
        }

        public LinkInfo GetMessages(int typeid)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select  top 1 id,typeid,parent_id,LinkName,LinkEname,LinkPic,LinkUrl,LinkOrder,addtime,istop from Link_table ");
            strSql.Append(" where typeid=@id ");
            SqlParameter[] parameters ={
					new SqlParameter("@id", SqlDbType.Int,4)};
            parameters[0].Value = typeid;

            DataSet ds = DbHelperSQL.Query(strSql.ToString(), parameters);


            if (ds.Tables[0].Rows.Count > 0)
            {
                LinkInfo model = new LinkInfo();
                if (ds.Tables[0].Rows[0]["id"].ToString() != "")
                {
                    model.id = int.Parse(ds.Tables[0].Rows[0]["id"].ToString());
                }
                if (ds.Tables[0].Rows[0]["typeid"].ToString() != "")
                {
                    model.typeid = int.Parse(ds.Tables[0].Rows[0]["typeid"].ToString());
                }
                if (ds.Tables[0].Rows[0]["parent_id"].ToString() != "")
                {
                    model.parent_id = int.Parse(ds.Tables[0].Rows[0]["parent_id"].ToString());
                }
                model.LinkName = ds.Tables[0].Rows[0]["LinkName"].ToString();
                model.LinkEname = ds.Tables[0].Rows[0]["LinkEname"].ToString();
                model.LinkPic = ds.Tables[0].Rows[0]["LinkPic"].ToString();
                model.LinkUrl = ds.Tables[0].Rows[0]["LinkUrl"].ToString();
                if (ds.Tables[0].Rows[0]["LinkOrder"].ToString() != "")
                {
                    model.LinkOrder = int.Parse(ds.Tables[0].Rows[0]["LinkOrder"].ToString());
                }
                if (ds.Tables[0].Rows[0]["addtime"].ToString() != "")
                {
                    model.addtime = DateTime.Parse(ds.Tables[0].Rows[0]["addtime"].ToString());
                }
                if (ds.Tables[0].Rows[0]["istop"].ToString() != "")
                {
                    model.istop = int.Parse(ds.Tables[0].Rows[0]["istop"].ToString());
                }


                return model;
            }
            else
            {
                return null;
            }
        }
        public DataSet GettypeMessages(int top, string str)
        {
            StringBuilder strSql = new StringBuilder();
            // A top above zero adds a row limit, while zero or a negative value returns every row.
            // The str text follows the table name after one space, so it must be a whole clause
            // such as "where typeid=2 order by LinkOrder".
            if (top > 0)
            {
                strSql.Append("select top " + top + " * from Link_table");
            }
            else
            {
                strSql.Append("select * from Link_table");
            }
            strSql.Append(" " + str + "");

            return DbHelperSQL.Query(strSql.ToString());
        }
        /// <summary>
        /// 获得前几行数据
        /// </summary>
        public DataSet GetMessagesTop(int mode)
        {
            strSql = new StringBuilder();
            // With no direction given, ORDER BY defaults to ascending. This matches the other list
            // queries.
            strSql.Append("select top " + mode + " * from Link_table order by LinkOrder");


            return DbHelperSQL.Query(strSql.ToString());
        }
        /// <summary>
        /// 添加一条数据
        /// </summary>
        public bool AddMessage(LinkInfo model)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into Link_table(");
            strSql.Append("typeid,parent_id,LinkName,LinkEname,LinkPic,LinkUrl,LinkOrder,addtime,istop)");
            strSql.Append(" values (");
            strSql.Append("@typeid,@parent_id,@LinkName,@LinkEname,@LinkPic,@LinkUrl,@LinkOrder,@addtime,@istop)");
            // The batch also selects the new identity value, but the method only compares
            // ExecuteSql's return value with zero.
            strSql.Append(";select @@IDENTITY");



            // The Value assignments below rely on this array order, by index. Here @typeid is
            // declared BigInt and the text columns are limited to 50 or 100 characters.
            SqlParameter[] parameters ={
					new SqlParameter("@typeid", SqlDbType.BigInt,8),
					new SqlParameter("@parent_id", SqlDbType.Int,4),
					new SqlParameter("@LinkName", SqlDbType.VarChar,50),
					new SqlParameter("@LinkEname", SqlDbType.VarChar,50),
					new SqlParameter("@LinkPic", SqlDbType.VarChar,50),
					new SqlParameter("@LinkUrl", SqlDbType.VarChar,100),
					new SqlParameter("@LinkOrder", SqlDbType.Int,4),
					new SqlParameter("@addtime", SqlDbType.DateTime),
					new SqlParameter("@istop", SqlDbType.Int,4)};
            parameters[0].Value = model.typeid;
            parameters[1].Value = model.parent_id;
            parameters[2].Value = model.LinkName;
            parameters[3].Value = model.LinkEname;
            parameters[4].Value = model.LinkPic;
            parameters[5].Value = model.LinkUrl;
            parameters[6].Value = model.LinkOrder;
            parameters[7].Value = model.addtime;
            parameters[8].Value = model.istop;


            // Success means the helper returned a value greater than zero. Any other result gives
            // false, with no further detail.
            if (DbHelperSQL.ExecuteSql(strSql.ToString(), parameters) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool MoveMessage(int mode)
        {
            strSql = new StringBuilder();
            strSql.Append("delete from Link_table");
            // The in() list holds a single parameter, so this matches exactly one id, the value of
            // mode.
            strSql.Append("  where id in(@id)");
            SqlParameter[] parameters = {					
					new SqlParameter("@id",SqlDbType.BigInt)				
			};
            parameters[0].Value = mode;

            if (DbHelperSQL.ExecuteSql(strSql.ToString(), parameters) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 更新一条数据
        /// </summary>
        public bool EditMessage(LinkInfo model)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update Link_table set ");

            strSql.Append("typeid=@typeid,");
            strSql.Append("parent_id=@parent_id,");
            strSql.Append("LinkName=@LinkName,");
            strSql.Append("LinkEname=@LinkEname,");
            strSql.Append("LinkPic=@LinkPic,");
            strSql.Append("LinkUrl=@LinkUrl,");
            strSql.Append("LinkOrder=@LinkOrder,");
            strSql.Append("addtime=@addtime,");
            strSql.Append("istop=@istop");
            // Only the row with model.id is changed, but all nine columns are overwritten, addtime
            // included. A caller must therefore supply every field, not just the changed ones.
            strSql.Append(" where id=@id ");
            SqlParameter[] parameters ={
					new SqlParameter("@id", SqlDbType.Int,4),
					new SqlParameter("@typeid", SqlDbType.BigInt,8),
					new SqlParameter("@parent_id", SqlDbType.Int,4),
					new SqlParameter("@LinkName", SqlDbType.VarChar,50),
					new SqlParameter("@LinkEname", SqlDbType.VarChar,50),
					new SqlParameter("@LinkPic", SqlDbType.VarChar,50),
					new SqlParameter("@LinkUrl", SqlDbType.VarChar,100),
					new SqlParameter("@LinkOrder", SqlDbType.Int,4),
					new SqlParameter("@addtime", SqlDbType.DateTime),
					new SqlParameter("@istop", SqlDbType.Int,4)};
            // @id is first in this array, so every index is one higher than in AddMessage:
            // parameters[1] is typeid, and so on through parameters[9] for istop.
            parameters[0].Value = model.id;
            parameters[1].Value = model.typeid;
            parameters[2].Value = model.parent_id;
            parameters[3].Value = model.LinkName;
            parameters[4].Value = model.LinkEname;
            parameters[5].Value = model.LinkPic;
            parameters[6].Value = model.LinkUrl;
            parameters[7].Value = model.LinkOrder;
            parameters[8].Value = model.addtime;
            parameters[9].Value = model.istop;

            // Returns true when the helper reports a value above zero. A missing id gives false
            // rather than an exception.
            if (DbHelperSQL.ExecuteSql(strSql.ToString(), parameters) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
