/*
 * Carries one friend request into LocalData.saveContacterVerify, which writes every field except
 * user to T_CONTACTERVERIFY and saves user to T_USER. Fields left unset stay null or 0. status is
 * later changed for each requesting user through updateContacterVerifyStatus, which matches on
 * FROMUID.
 */
namespace IMComm.model
{
    /// <summary>
    /// 好友请求
    /// </summary>
    public class ContacterVerify
    {
        private int tradeCode;
        private string messageID;
        private string occurTime;
        private long fromUserID;
        private string verifyData;
        /// <summary>
        /// Must be set before the request is saved, because saveUser reads it without a null check.
        /// </summary>
        private User user;
        private int status;

        public int getTradeCode() { return tradeCode; }
        public void setTradeCode(int tradeCode) { this.tradeCode = tradeCode; }
        public string getMessageID() { return messageID; }
        public void setMessageID(string messageID) { this.messageID = messageID; }
        public string getOccurTime() { return occurTime; }
        public void setOccurTime(string occurTime) { this.occurTime = occurTime; }
        public long getFromUserID() { return fromUserID; }
        public void setFromUserID(long fromUserID) { this.fromUserID = fromUserID; }
        public string getVerifyData() { return verifyData; }
        public void setVerifyData(string verifyData) { this.verifyData = verifyData; }
        public User getUser() { return user; }
        public void setUser(User user) { this.user = user; }
        public int getStatus() { return status; }
        public void setStatus(int status) { this.status = status; }
    }
}
