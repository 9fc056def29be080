using System.Collections;

namespace IMComm.receiver
{
    //更新通知监听器
    public delegate void updateNotify(string msgType, Hashtable hashtable);

    //好友聊天监听器
    public delegate void friendchat(string msgType, Hashtable hashtable);
}
