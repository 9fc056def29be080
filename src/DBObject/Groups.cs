/*
 * Row class that GroupsDAO fills and updates by matching property names to columns.
 */
using TMA.DBComm.DBObject;

namespace IMTalkDB.DBObject
{
    /// <summary>
    /// T_GROUPS的行
    /// </summary>
    public class Groups : BaseDBObject
    {
        public long GID { get; set; }
        public string AVATARD { get; set; }
    }
}
