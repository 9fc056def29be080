/*
 * Holds the logged-in user's ID and the AES key and IV strings, all fixed at construction. It also
 * holds friend and group list versions, which start at 0 and change only through their setters.
 * MessageDispatcher reads the key and IV from its static instance for every packet it decodes and
 * every ack it encodes.
 */
namespace IMComm.client
{
    /// <summary>
    /// 当前登录用户与服务器之间的会话：用户ID、AES密钥和好友/群列表版本
    /// </summary>
    public class IMSession
    {
        private long userID;
        private string aesKey;
        private string aesIV;
        private int friendVer;
        private int groupVer;

        public IMSession(long userID, string aesKey, string aesIV)
        {
            this.userID = userID;
            this.aesKey = aesKey;
            this.aesIV = aesIV;
        }

        public long getUserID() { return userID; }
        public string getAesKey() { return aesKey; }
        public string getAesIV() { return aesIV; }
        public int getFriendVer() { return friendVer; }
        public void setFriendVer(int friendVer) { this.friendVer = friendVer; }
        public int getGroupVer() { return groupVer; }
        public void setGroupVer(int groupVer) { this.groupVer = groupVer; }
    }
}
