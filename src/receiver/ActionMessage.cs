/*
 * Each constant's value is the same text as its name, so a listener can compare the msgType string
 * it receives against these constants and also log it readably.
 */
namespace IMComm.receiver
{
    /// <summary>
    /// 通知界面的消息类型，作为OnUpdateNotify的msgType
    /// </summary>
    public class ActionMessage
    {
        public const string ACTION_FRIENDCHAT_MESSAGE = "ACTION_FRIENDCHAT_MESSAGE";
        public const string ACTION_GROUPCHAT_MESSAGE = "ACTION_GROUPCHAT_MESSAGE";
        public const string ACTION_CONTACTER_VERIFY = "ACTION_CONTACTER_VERIFY";
        public const string ACTION_ADD_CONTACTER_OK = "ACTION_ADD_CONTACTER_OK";
        /// <summary>
        /// The PushJobs tests expect ADD_CONTACTER_OK alone for a code-16 push whose rui is another
        /// user, and OK followed by this one when rui is the current user.
        /// </summary>
        public const string ACTION_ADD_CONTACTER_BRO = "ACTION_ADD_CONTACTER_BRO";
        public const string ACTION_GROUPLIST_CHANGED = "ACTION_GROUPLIST_CHANGED";
        public const string ACTION_GROUPNAME_CHANGED = "ACTION_GROUPNAME_CHANGED";
        public const string ACTION_GROUPAVATAR_CHANGED = "ACTION_GROUPAVATAR_CHANGED";
        public const string ACTION_NEWGROUP_DOWNLOAD = "ACTION_NEWGROUP_DOWNLOAD";
        public const string ACTION_GROUPNUMBER_CHANGED = "ACTION_GROUPNUMBER_CHANGED";
        public const string ACTION_GROUPNUMBER_KICKOUT = "ACTION_GROUPNUMBER_KICKOUT";
        public const string ACTION_EXITGROUP = "ACTION_EXITGROUP";
    }
}
