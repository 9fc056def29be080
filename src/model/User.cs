/*
 * Holds one user's id, nick, account, avatar and version as plain fields with get/set pairs and no
 * checks; GroupMember can carry one of these next to its own per-group nick.
 */
namespace IMComm.model
{
    public class User
    {
        private long userID;
        private string nick;
        private string account;
        private string avatar;
        private int userVersion;

        public long getUserID() { return userID; }
        public void setUserID(long userID) { this.userID = userID; }
        public string getNick() { return nick; }
        public void setNick(string nick) { this.nick = nick; }
        public string getAccount() { return account; }
        public void setAccount(string account) { this.account = account; }
        public string getAvatar() { return avatar; }
        public void setAvatar(string avatar) { this.avatar = avatar; }
        public int getUserVersion() { return userVersion; }
        public void setUserVersion(int userVersion) { this.userVersion = userVersion; }
    }
}
