/*
 * Holds one group's record as plain fields (id, name, manager's user id, member version, update
 * time, status, avatar and notice), each read and written through a Java-style get/set pair
 * instead of C# properties.
 */
namespace IMComm.model
{
    public class Group
    {
        private long groupID;
        private string groupName;
        private long managerID;
        private int memberVersion;
        /// <summary>
        /// The update time is kept as a string: nothing here parses or checks it, so whatever text
        /// a caller sets comes back unchanged.
        /// </summary>
        private string updateTime;
        private int status;
        private string avatar;
        private string notice;

        public long getGroupID() { return groupID; }
        public void setGroupID(long groupID) { this.groupID = groupID; }
        public string getGroupName() { return groupName; }
        public void setGroupName(string groupName) { this.groupName = groupName; }
        public long getManagerID() { return managerID; }
        public void setManagerID(long managerID) { this.managerID = managerID; }
        public int getMemberVersion() { return memberVersion; }
        public void setMemberVersion(int memberVersion) { this.memberVersion = memberVersion; }
        public string getUpdateTime() { return updateTime; }
        public void setUpdateTime(string updateTime) { this.updateTime = updateTime; }
        public int getStatus() { return status; }
        public void setStatus(int status) { this.status = status; }
        public string getAvatar() { return avatar; }
        public void setAvatar(string avatar) { this.avatar = avatar; }
        public string getNotice() { return notice; }
        public void setNotice(string notice) { this.notice = notice; }
    }
}
