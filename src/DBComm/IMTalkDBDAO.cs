/*
 * Opens a SQLite file, runs the embedded schema script on it, and attaches one DAO per table to
 * the instance. open keeps that instance in the static BizDb, which LocalData reads, so open must
 * run before any LocalData call.
 */
using System.IO;
using System.Reflection;
using Watertek.EAP.DB.SQLite;

namespace TMA.DBComm
{
    /// <summary>
    /// 本地数据库：打开时按schema.sql建表，LocalData和各DAO共用
    /// </summary>
    public class IMTalkDBDAO : SQLiteDB
    {
        public static IMTalkDBDAO BizDb;

        public UserDAO DaoUser;
        public GroupsDAO DaoGroups;
        public FriendMsgDAO DaoFriendsMsg;
        public GmGidDAO DaoGmGid;

        public IMTalkDBDAO(string file) : base(file)
        {
            // If no resource of this name is embedded, GetManifestResourceStream returns null and
            // the StreamReader constructor throws.
            using (Stream schema = Assembly.GetExecutingAssembly().GetManifestResourceStream("IMComm.schema.sql"))
            {
                ExecuteNonQuery(new StreamReader(schema).ReadToEnd());
            }
            DaoUser = new UserDAO(this);
            DaoGroups = new GroupsDAO(this);
            DaoFriendsMsg = new FriendMsgDAO(this);
            DaoGmGid = new GmGidDAO(this);
        }

        /// <summary>
        /// 打开数据库文件，作为BizDb
        /// </summary>
        public static void open(string file)
        {
            BizDb = new IMTalkDBDAO(file);
        }
    }
}
