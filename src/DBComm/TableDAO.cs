/*
 * Maps one table to a row class by reflection, treating T's public property names as the column
 * names. queryOne appends the caller's WHERE clause with @p0-style parameters and copies the first
 * row into a new T. updateForUUid writes every property except UUID back to the row. Each subclass
 * fixes the table name and row type and adds one lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMA.DBComm.DBObject;
using Watertek.EAP.DB.SQLite;

namespace TMA.DBComm
{
    /// <summary>
    /// 一张表的读写：列名与行对象的属性名相同
    /// </summary>
    public class TableDAO<T> where T : BaseDBObject, new()
    {
        private readonly SQLiteDB db;
        private readonly string table;

        public TableDAO(SQLiteDB db, string table)
        {
            this.db = db;
            this.table = table;
        }

        /// <summary>
        /// 符合条件的第一行，没有时为null
        /// </summary>
        protected T queryOne(string where, params object[] args)
        {
            // LIMIT 1 together with FirstOrDefault makes a query with no match return null instead
            // of throwing.
            Dictionary<string, object> row = db.ExecuteQuery("SELECT * FROM " + table + " WHERE " + where + " LIMIT 1", args).FirstOrDefault();
            if (row == null) return null;
            T obj = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                // The dictionary indexer throws when a property has no same-named column, so every
                // property of T, inherited UUID included, needs a column.
                object value = row[property.Name];
                if (value != null)
                {
                    // ChangeType narrows SQLite's storage types, for example a long 5 into an int
                    // property such as MSGTYPE. Null columns leave the property at its default.
                    property.SetValue(obj, Convert.ChangeType(value, property.PropertyType));
                }
            }
            return obj;
        }

        /// <summary>
        /// 按UUID更新行对象的全部列
        /// </summary>
        public void updateForUUid(T obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            List<PropertyInfo> columns = typeof(T).GetProperties().Where(p => p.Name != "UUID").ToList();
            // With three non-UUID properties A, B and C, the SET text becomes "A = @p0, B = @p1, C
            // = @p2", and UUID binds to @p3.
            string set = string.Join(", ", columns.Select((p, i) => p.Name + " = @p" + i));
            // Values are taken from the same columns list as the names, so each @pN stays paired
            // with its value whatever order GetProperties returns.
            List<object> args = columns.Select(p => p.GetValue(obj)).ToList();
            args.Add(obj.UUID);
            db.ExecuteNonQuery("UPDATE " + table + " SET " + set + " WHERE UUID = @p" + columns.Count, args.ToArray());
        }
    }

    public class UserDAO : TableDAO<IMTalkDB.DBObject.User>
    {
        public UserDAO(SQLiteDB db) : base(db, "T_USER") { }

        //按账号或手机号
        public IMTalkDB.DBObject.User getUserforAccAndPhone(string acc)
        {
            // The single argument binds to @p0 in both places, so one value is matched against
            // either column.
            return queryOne("ACCOUNT = @p0 OR PHONE = @p0", acc);
        }

        public IMTalkDB.DBObject.User getUserforUid(int uid)
        {
            return queryOne("UID = @p0", uid);
        }
    }

    public class GroupsDAO : TableDAO<IMTalkDB.DBObject.Groups>
    {
        public GroupsDAO(SQLiteDB db) : base(db, "T_GROUPS") { }

        public IMTalkDB.DBObject.Groups getGroupId(int gid)
        {
            return queryOne("GID = @p0", gid);
        }
    }

    public class FriendMsgDAO : TableDAO<IMTalkDB.DBObject.FriendMsg>
    {
        public FriendMsgDAO(SQLiteDB db) : base(db, "T_FRIENDMSG") { }

        public IMTalkDB.DBObject.FriendMsg getMsgObj(string msgid)
        {
            return queryOne("MSGID = @p0", msgid);
        }
    }

    public class GmGidDAO : TableDAO<IMTalkDB.DBObject.GmGid>
    {
        public GmGidDAO(SQLiteDB db) : base(db, "T_GMGID") { }

        public IMTalkDB.DBObject.GmGid getMsgId(string msgid)
        {
            return queryOne("MSGID = @p0", msgid);
        }
    }
}
