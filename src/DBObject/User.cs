/*
 * Row class that UserDAO fills by property name, so each property needs a same-named T_USER
 * column.
 */
using TMA.DBComm.DBObject;

namespace IMTalkDB.DBObject
{
    /// <summary>
    /// T_USER的行
    /// </summary>
    public class User : BaseDBObject
    {
        public long UID { get; set; }
        public string ACCOUNT { get; set; }
        public string PHONE { get; set; }
        public string AVATARD { get; set; }
    }
}
