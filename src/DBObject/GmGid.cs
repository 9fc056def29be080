/*
 * Row class that GmGidDAO fills by property name, so each property needs a same-named T_GMGID
 * column.
 */
using TMA.DBComm.DBObject;

namespace IMTalkDB.DBObject
{
    /// <summary>
    /// T_GMGID(群消息)的行
    /// </summary>
    public class GmGid : BaseDBObject
    {
        public string MSGID { get; set; }
        public string CONTENT { get; set; }
        public int MSGTYPE { get; set; }
        public int ISDOWN { get; set; }
    }
}
