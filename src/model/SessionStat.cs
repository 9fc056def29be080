namespace IMComm.model
{
    /// <summary>
    /// 会话对象类型
    /// </summary>
    public class SessionStat
    {
        //好友聊天
        public const int SESSIONOFFRIEND = 1;
        //群聊天
        public const int SESSIONOFGROUP = 2;
    }
}
