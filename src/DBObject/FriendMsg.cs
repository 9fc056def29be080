/*
 * Row class that FriendMsgDAO fills by property name, so each property needs a same-named
 * T_FRIENDMSG column.
 */
using TMA.DBComm.DBObject;

namespace IMTalkDB.DBObject
{
    /// <summary>
    /// T_FRIENDMSG的行
    /// </summary>
    public class FriendMsg : BaseDBObject
    {
        public string MSGID { get; set; }
        public string CONTENT { get; set; }
        public int MSGTYPE { get; set; }
        public int ISDOWN { get; set; }
    }
}
