/*
 * Links a user id to a group id with the member's nick in that group and an optional User object;
 * setUserID and setUser are independent, so nothing keeps the two ids equal.
 */
namespace IMComm.model
{
    public class GroupMember
    {
        private long groupID;
        private long userID;
        private string nick;
        private User user;

        public long getGroupID() { return groupID; }
        public void setGroupID(long groupID) { this.groupID = groupID; }
        public long getUserID() { return userID; }
        public void setUserID(long userID) { this.userID = userID; }
        public string getNick() { return nick; }
        public void setNick(string nick) { this.nick = nick; }
        public User getUser() { return user; }
        public void setUser(User user) { this.user = user; }
    }
}
