/*
 * Callback shapes for file transfer: the two upload delegates pass a message and a server address,
 * the other three a numeric type and a Hashtable.
 */
using System.Collections;

namespace IMComm.remotecall
{
    //带图片类型的上传：文件路径和服务器地址
    public delegate void UpLoadAbEvent(string msg, string url);

    //上传结束：错误信息(成功时为空)和服务器地址
    public delegate void UpLoadEvent(string msg, string url);

    public delegate void DownEvent(int filetype, Hashtable hashtable);

    public delegate void QueryFriendsPic(int filetype, Hashtable hashtable);

    public delegate void GroupChatPic(int filetype, Hashtable hashtable);
}
