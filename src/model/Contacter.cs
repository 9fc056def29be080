/*
 * Pairs a friend's user ID with the session ID of their chat. LocalData stores the pair in
 * T_CONTACTER and can look it up by either ID.
 */
namespace IMComm.model
{
    /// <summary>
    /// 好友及其会话
    /// </summary>
    public class Contacter
    {
        private long friendID;
        private long sessionID;

        public long getFriendID() { return friendID; }
        public void setFriendID(long friendID) { this.friendID = friendID; }
        public long getSessionID() { return sessionID; }
        public void setSessionID(long sessionID) { this.sessionID = sessionID; }
    }
}
