/*
 * Holds one message of a session as plain fields behind get/set pairs; it has no behaviour of its
 * own, and every setter stores its argument unchecked, null strings and negative numbers included.
 */
namespace IMComm.model
{
    /// <summary>
    /// 会话消息(好友或群)
    /// </summary>
    public class SessionMessage
    {
        private int tradeCode;
        private string messageID;
        private long sessionID;
        private string occurTime;
        private long fromUserID;
        private int messageType;
        private string content;
        /// <summary>
        /// Nothing here limits stype to a range; SessionStat declares 1 for friend sessions and 2
        /// for group sessions as the kinds of session.
        /// </summary>
        private int stype;
        /// <summary>
        /// The setter replaces the count outright, so raising it means reading with getUnreadCN and
        /// writing back the sum.
        /// </summary>
        private int unreadCN;

        public int getTradeCode() { return tradeCode; }
        public void setTradeCode(int tradeCode) { this.tradeCode = tradeCode; }
        public string getMessageID() { return messageID; }
        public void setMessageID(string messageID) { this.messageID = messageID; }
        public long getSessionID() { return sessionID; }
        public void setSessionID(long sessionID) { this.sessionID = sessionID; }
        public string getOccurTime() { return occurTime; }
        public void setOccurTime(string occurTime) { this.occurTime = occurTime; }
        public long getFromUserID() { return fromUserID; }
        public void setFromUserID(long fromUserID) { this.fromUserID = fromUserID; }
        public int getMessageType() { return messageType; }
        public void setMessageType(int messageType) { this.messageType = messageType; }
        public string getContent() { return content; }
        public void setContent(string content) { this.content = content; }
        public int getStype() { return stype; }
        public void setStype(int stype) { this.stype = stype; }
        public int getUnreadCN() { return unreadCN; }
        public void setUnreadCN(int unreadCN) { this.unreadCN = unreadCN; }
    }
}
