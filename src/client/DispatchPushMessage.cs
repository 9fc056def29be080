/*
 * Turns an encrypted server push packet into local data changes and UI notifications, then builds
 * the acknowledgement packet. dispatchMessage reads the packet's JSON, walks its "ms" array and
 * routes each entry by its "cd" trade code to one process handler. The handlers read the entry's
 * fields, write through LocalData, raise the session's friend or group version counters when those
 * lists change, and raise the static OnUpdateNotify event with an action name and a Hashtable of
 * details. Most group handlers also pass the entry to processChatMessage so it is kept as a group
 * message. Both events are static, so every subscriber in the process receives every notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using IMComm.database;
using IMComm.model;
using IMComm.receiver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IMComm.client
{
    /// <summary>
    /// IMClient调度类
    /// </summary>
    public class DispatchPushMessage
    {
        //监听器，提供给界面调用的监听器
        public static event updateNotify OnUpdateNotify;

        //更新通知，如好友列表更新，聊天信息更新等
        private static void onUpdateNotify(string msgType, Hashtable hashtable)
        {
            // Raising an event that has no subscribers would throw NullReferenceException, so the
            // call is skipped when nobody is listening.
            if (OnUpdateNotify != null)
            {
                OnUpdateNotify(msgType, hashtable);
            }
        }

        /// <summary>
        /// Second listener with the same (message type, Hashtable) shape as OnUpdateNotify. It is
        /// raised only through OnFriendchat below.
        /// </summary>
        public static event friendchat onFriendchat;

        private static void OnFriendchat(String msgType, Hashtable hashtable)
        {
            if (onFriendchat != null)
            {
                onFriendchat(msgType, hashtable);
            }
        }

        /// <summary>
        /// 推送消息分发
        /// 将服务器发送过来的消息分配到client
        /// 比如好友请求等
        /// </summary>
        /// <param name="session">当前服务器session</param>
        /// <param name="decoder">数据包</param>
        public static DataPacketEncoder dispatchMessage(IMSession session, DataPacketDecoder decoder)
        {
            // Any failure inside, whether a thrown IOException, a missing JSON key or a bad
            // number, ends up in the catch below. The whole batch is then abandoned and no
            // acknowledgement encoder is returned.
            try
            {
                //只处理加密的消息
                if (!decoder.isEncrypt())
                {
                    // Plain packets are refused outright rather than skipped, so the caller sees
                    // an IOException.
                    throw new IOException("It's not encrypt packet data!");
                }
                //获取json包
                JObject jsonData = decoder.getJObject();
                if (jsonData == null)
                {
                    throw new IOException("no json data!");
                }
                //消息索引
                string messageIndex = jsonData["mi"].ToString();
                if (messageIndex == null)
                {
                    throw new IOException("no property 'mi'!");
                }
                //消息列表
                JArray msgList = (JArray)JsonConvert.DeserializeObject(jsonData["ms"].ToString());
                if (msgList == null || msgList.Count < 1)
                {
                    throw new IOException("no property 'ms' or 'ms' is empty!");
                }

                /* 取出消息列表 */
                int tradeCode = 0;
                // Entries are handled in array order, and each handler's boolean result is
                // ignored. An entry that returns false does not stop the loop, and the batch is
                // still acknowledged.
                for (int i = 0; i < msgList.Count; i++)
                {
                    Object message = msgList[i];
                    if (!(message is JObject))
                    {
                        // One non-object entry aborts the whole batch, including entries after it.
                        // Handlers that already ran have already written their changes.
                        throw new IOException("不是json对象！");
                    }
                    JObject bjmessage = (JObject)message;
                    // Convert.ToInt32 throws on non-numeric text, for example "cd":"x". A value of
                    // 0 or below reaches the check after it and aborts the batch.
                    tradeCode = Convert.ToInt32(bjmessage["cd"].ToString());
                    if (tradeCode < 1)
                    {
                        throw new IOException("no property 'cd' or 'cd' is empty!");
                    }
                    switch (tradeCode)
                    {
                        // Friend chat is stored with trade code 1, not the received 2. Group chat
                        // (52) keeps its own code. The if/break inside has the same effect
                        // whichever way the result goes.
                        case 2:
                            {
                                if (!processChatMessage(session, bjmessage, 1,
                                    SessionStat.SESSIONOFFRIEND))
                                {
                                    break;
                                }
                                break;
                            }
                        case 14:
                            {
                                processAddFriend(session, bjmessage, tradeCode);
                                break;
                            }
                        case 16:
                            {
                                processApproveAddFriend(session, bjmessage, tradeCode);
                                break;
                            }
                        case 52:
                            {
                                if (!processChatMessage(session, bjmessage, 52,
                                    SessionStat.SESSIONOFGROUP))
                                {
                                    break;
                                }
                                break;
                            }
                        case 54:
                            {
                                processCreateGroupNotify(session, bjmessage, tradeCode);
                                break;
                            }
                        case 56:
                            {
                                processChangeGroupNameNotify(session, bjmessage, tradeCode);
                                break;
                            }
                        case 58:
                            {
                                processChangeGroupAvatarNotify(session, bjmessage, tradeCode);
                                break;
                            }
                        case 60:
                            {
                                processAddGroupMember(session, bjmessage, tradeCode);
                                break;
                            }
                        case 62:
                            {
                                processDeleteGroupMember(session, bjmessage, tradeCode);
                                break;
                            }
                        case 64:
                            {
                                processGroupMemberExit(session, bjmessage, tradeCode);
                                break;
                            }
                        case 306:
                            {
                                processNickChange(session, bjmessage, tradeCode);
                                break;
                            }
                        case 70:
                            {
                                processUserJoinGroup(session, bjmessage, tradeCode);
                                break;
                            }
                        case 82:
                            {
                                processGroupUserNickChanged(session, bjmessage, tradeCode);
                                break;
                            }
                        case 84:
                            {
                                processGroupNoticeChanged(session, bjmessage, tradeCode);
                                break;
                            }
                        // Unknown trade codes are ignored silently but still count as acknowledged
                        // by the "mi" reply below.
                        default:
                            {
                                break;
                            }
                    }
                }

                //下发回复指令
                JObject msg = new JObject();
                // The reply echoes the batch's "mi" index with "ak" 0. For example, a batch with
                // "mi":"17" yields {"mi":"17","ak":0}.
                msg.Add("mi", messageIndex);
                msg.Add("ak", 0);
                // The reply's message type is derived from the incoming packet's type through
                // getMapMessageType.
                DataPacketEncoder encoder = new DataPacketEncoder(decoder.getMessageType().getMapMessageType(), true,
                    msg, null);
                return encoder;
            }
            catch (Exception e)
            {
                // Only the message text survives the rewrap. The original exception type and stack
                // trace are not carried into the new IOException.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Handles trade code 306: stores the "nm" text from the content object as the local remark
        /// for the sender "pi". It raises no UI notification.
        /// </summary>
        private static bool processNickChange(IMSession session, JObject jm, int tradeCode)
        {
            // Re-parsing "ms" as text requires it to be a JSON object; JObject.Parse throws on
            // anything else.
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            string nickName = msg["nm"].ToString();
            if (string.IsNullOrEmpty(nickName))
            {
                return false;
            }

            // The sender id is read only after the nickname check, so an empty "nm" returns false
            // without touching "pi".
            int targetUid = Convert.ToInt32(jm["pi"].ToString());
            LocalData.saveUserRemark(targetUid, nickName);

            return true;
        }

        /// <summary>
        /// 处理聊天内容
        /// </summary>
        /// <param name="session"></param>
        /// <param name="jm">聊天json对象</param>
        /// <param name="tradeCode">交易代码</param>
        /// <param name="stype">1：好友聊天，2：群聊天</param>
        /// <returns>是否成功</returns>
        public static bool processChatMessage(IMSession session, JObject jm, int tradeCode, int stype)
        {
            // Builds the stored message from the entry's envelope: "oi" id, "si" session id, "st"
            // time, "pi" sender, "mt" type and the "ms" object. Every handler that forwards an
            // entry here depends on these keys. A missing key throws, and an "si" of 0 returns
            // false.
            SessionMessage smsg = new SessionMessage();
            smsg.setTradeCode(tradeCode);     //交易代码
            smsg.setMessageID(jm["oi"].ToString());  //消息ID
            // ToString on a present token does not return null, so in practice these null checks
            // do not reject anything. Absent keys fail earlier with an exception.
            if (smsg.getMessageID() == null)
            {
                return false;
            }
            smsg.setSessionID(Int64.Parse(jm["si"].ToString())); //会话ID
            // A session id of 0 rejects the message. For group chat, this session id is also the
            // group id looked up below.
            if (smsg.getSessionID() == 0)
            {
                return false;
            }
            smsg.setOccurTime(jm["st"].ToString());  //消息时间
            if (smsg.getOccurTime() == null)
            {
                return false;
            }
            long frmUID = Int64.Parse(jm["pi"].ToString()); //消息用户ID
            smsg.setFromUserID(frmUID);
            int msgType = Convert.ToInt32(jm["mt"].ToString());  //消息类型
            smsg.setMessageType(msgType);
            var contentObj = jm["ms"];
            // Only an object body is accepted. A string or array in "ms" returns false, so nothing
            // is stored or notified.
            if (contentObj == null || !(contentObj is JObject)) //消息体
            {
                return false;
            }
            smsg.setContent(jm["ms"].ToString());  //消息体
            smsg.setStype(stype); //会话对象类型
            // Every incoming message counts as one unread item when saved.
            smsg.setUnreadCN(1);  //未读消息数量

            // stype picks the storage path. Any value other than the friend or group constant
            // falls through both branches and still returns true, with nothing saved.
            if (stype == SessionStat.SESSIONOFFRIEND)    //个人聊天
            {
                //处理好友会话
                Contacter contacter = LocalData.queryContacterWithSessionID(smsg.getSessionID());
                // A friend message for a session that has no local contact is dropped, with no
                // save and no notification.
                if (contacter == null)
                {
                    return false;
                }

                //存储信息到本地数据库
                LocalData.saveFriendMessage(smsg);

                //通知更新
                Hashtable hashtable = new Hashtable();
                // Listeners get the SessionMessage itself under "ms" and the session kind under
                // "st".
                hashtable.Add("ms", smsg);
                hashtable.Add("st", SessionStat.SESSIONOFFRIEND);
                onUpdateNotify(ActionMessage.ACTION_FRIENDCHAT_MESSAGE, hashtable);
            }
            else if (stype == SessionStat.SESSIONOFGROUP)      //群组聊天
            {
                // The session id doubles as the group id. Messages for a group unknown locally are
                // dropped; callers such as processCreateGroupNotify save the group first so this
                // lookup succeeds.
                Group group = LocalData.queryGroupWithGroupID(smsg.getSessionID());
                if (group == null)
                {
                    return false;
                }

                JObject msgContent = JObject.Parse(smsg.getContent());
                // Trade codes 62 (member removed) and 64 (member left) are not saved as messages.
                // Instead, every "uid" in the content's "ls" array is removed from the group. Each
                // list entry must be an object with a numeric "uid" or parsing throws.
                if (smsg.getTradeCode() == 62)
                {
                    JArray remArray = (JArray)JsonConvert.DeserializeObject(msgContent["ls"].ToString());
                    long[] remLongArr = new long[remArray.Count];
                    for (int j = 0; j < remArray.Count; j++)
                    {
                        JObject remObj = JObject.Parse(remArray[j].ToString());
                        remLongArr[j] = Int64.Parse(remObj["uid"].ToString());
                    }
                    LocalData.deleteGroupMember(smsg.getSessionID(), remLongArr);
                }
                else if (smsg.getTradeCode() == 64)
                {
                    JArray remArray = (JArray)JsonConvert.DeserializeObject(msgContent["ls"].ToString());
                    long[] remLongArr = new long[remArray.Count];
                    for (int j = 0; j < remArray.Count; j++)
                    {
                        JObject remObj = JObject.Parse(remArray[j].ToString());
                        remLongArr[j] = Int64.Parse(remObj["uid"].ToString());
                    }
                    LocalData.deleteGroupMember(smsg.getSessionID(), remLongArr);
                }
                else
                {
                    // All other group trade codes are kept as group messages, including the
                    // create, rename, avatar, add, join and notice events forwarded here.
                    LocalData.saveGroupMessage(smsg);
                }
                
                //通知更新
                Hashtable hashtable = new Hashtable();
                hashtable.Add("ms", smsg);
                hashtable.Add("st", SessionStat.SESSIONOFGROUP);
                onUpdateNotify(ActionMessage.ACTION_GROUPCHAT_MESSAGE, hashtable);
            }

            return true;
        }

        /// <summary>
        /// 处理请求添加好友
        /// </summary>
        /// <param name="session"></param>
        /// <param name="jm"></param>
        /// <param name="tradeCode"></param>
        /// <returns></returns>
        public static bool processAddFriend(IMSession session, JObject jm, int tradeCode)
        {
            // Handles trade code 14, an incoming friend request. It stores a verification record
            // with the sender's profile and raises ACTION_CONTACTER_VERIFY so the UI can show it.
            ContacterVerify cv = new ContacterVerify();
            cv.setTradeCode(tradeCode); //交易代码
            cv.setMessageID(jm["oi"].ToString()); //消息ID
            if (cv.getMessageID() == null)
            {
                return false;
            }
            cv.setOccurTime(jm["st"].ToString()); //验证时间
            if (cv.getOccurTime() == null)
            {
                return false;
            }
            long frmUID = Int64.Parse(jm["pi"].ToString()); //发送者
            cv.setFromUserID(frmUID);
            var jsobj = jm["ms"];
            // The request content must be an object. It supplies "nm" nickname, "acc" account, an
            // optional "au" avatar and "vfd" request text.
            if (jsobj == null || !(jsobj is JObject))
            {
                return false;
            }
            JObject contentObj = (JObject)jsobj;
            User user = new User();
            user.setUserID(cv.getFromUserID());
            user.setNick(contentObj["nm"].ToString()); //用户名称
            if (user.getNick() == null)
            {
                return false;
            }
            user.setAccount(contentObj["acc"].ToString()); //用户账户
            if (user.getAccount() == null)
            {
                return false;
            }
            // "au" is the only content field tested for presence. A missing "nm", "acc" or "vfd"
            // throws rather than returning false.
            if (contentObj["au"] != null)
            {
                user.setAvatar(contentObj["au"].ToString()); //用户头像
            }
            cv.setVerifyData(contentObj["vfd"].ToString()); //请求消息
            // A null request text would be replaced by a single space. In practice ToString does
            // not yield null, so the received text is kept.
            if (cv.getVerifyData() == null)
            {
                cv.setVerifyData(" ");
            }
            cv.setUser(user);
            // Status 2 is what new requests are stored with. processApproveAddFriend later changes
            // the record to 0 once the request is accepted.
            cv.setStatus(2);
            //存储到本地数据库
            LocalData.saveContacterVerify(cv);

            //通知更新
            Hashtable hashtable = new Hashtable();
            // Listeners get only the requester's nickname and id, not the stored record.
            hashtable.Add("user_name", user.getNick());
            hashtable.Add("user_id", user.getUserID());
            onUpdateNotify(ActionMessage.ACTION_CONTACTER_VERIFY, hashtable);
            
            return true;
        }

        /// <summary>
        /// 处理批准添加好友
        /// </summary>
        /// <param name="session"></param>
        /// <param name="jm"></param>
        /// <param name="tradeCode"></param>
        /// <returns></returns>
        public static bool processApproveAddFriend(IMSession session, JObject jm, int tradeCode)
        {
            // Handles trade code 16, a friend-request answer. On approval it links the friend's
            // contact to the new chat session, stores the answer as a friend message and bumps the
            // friend list version. A refusal returns false before anything is written.
            SessionMessage smsg = new SessionMessage();
            smsg.setTradeCode(tradeCode);   //交易代码
            smsg.setMessageID(jm["oi"].ToString());  //消息ID
            if (smsg.getMessageID() == null)
            {
                return false;
            }
            smsg.setSessionID(Int64.Parse(jm["si"].ToString())); //会话ID
            if (smsg.getSessionID() == 0)
            {
                return false;
            }
            smsg.setOccurTime(jm["st"].ToString());  //消息时间
            if (smsg.getOccurTime() == null)
            {
                return false;
            }
            long frmUID = Int64.Parse(jm["pi"].ToString());   //消息发送者
            smsg.setFromUserID(frmUID);
            // Message type 0 is stored because only the approval itself matters here.
            smsg.setMessageType(0);   //默认文本格式,这里不关心消息类型
            var jsobj = jm["ms"];
            // The body is read from "ms" and falls back to "ct" when "ms" is absent.
            if (jsobj == null) {
                jsobj = jm["ct"];
            }
            if (jsobj == null || !(jsobj is JObject)) //消息体
            {
                return false;
            }
            JObject contentBody = (JObject)jsobj;
            smsg.setContent(contentBody.ToString());  //消息体
            long rui = Int64.Parse(contentBody["rui"].ToString());   //对方ID
            // "ac" 0 means approved; any other code means refused and stops here. For example,
            // "ac":1 leaves the contacts, messages and version untouched.
            int approveCode = Convert.ToInt32(contentBody["ac"].ToString());    //批准码，0：批准，其它：拒绝
            if (approveCode != 0)       //如果批准码不为0则返回
            {
                return false;
            }

            //更新contacter表
            Contacter contacter = null;
            // "rui" names the other party of the request. If it is not the local user, that id
            // becomes the friend; otherwise the sender "pi" is the friend. For example, local id
            // 100, "pi" 200 and "rui" 100 store friend 200.
            if (rui != session.getUserID())
            { 
                contacter = LocalData.queryContacterWithUserID(rui);
                // A contact is created when none exists yet. Either way its session id is
                // overwritten with the one from this message.
                if (contacter == null)
                {
                    contacter = new Contacter();
                    contacter.setFriendID(rui);
                }
                contacter.setSessionID(smsg.getSessionID()); //好友会话ID
                LocalData.saveContacter(contacter);
            }
            else
            {
                contacter = LocalData.queryContacterWithUserID(smsg.getFromUserID());
                if (contacter == null)
                {
                    contacter = new Contacter();
                    contacter.setFriendID(smsg.getFromUserID());
                }
                contacter.setSessionID(smsg.getSessionID()); //好友会话ID
                LocalData.saveContacter(contacter);
            }

            //更新message表
            LocalData.saveFriendMessage(smsg);

            //更新会话列表的版本
            session.setFriendVer(session.getFriendVer() + 1);

            //通知更新
            if (smsg.getFromUserID() != session.getUserID()) //如果是被批准方收到的响应
            {
                Hashtable hashtable = new Hashtable();
                onUpdateNotify(ActionMessage.ACTION_ADD_CONTACTER_OK, hashtable);

                onUpdateNotify(ActionMessage.ACTION_ADD_CONTACTER_BRO, hashtable);
            } else
            {
                //将该条请求信息标记为已经同意
                LocalData.updateContacterVerifyStatus(rui, 0);

                Hashtable hashtable = new Hashtable();
                onUpdateNotify(ActionMessage.ACTION_ADD_CONTACTER_OK, hashtable);
            }

            return true;
        }

        /// <summary>
        /// Handles trade code 54, a new group. It builds the group from "si", "nm" and the sender
        /// as manager, stores its member list from "ls", records the event as a group message,
        /// bumps the group version and raises ACTION_GROUPLIST_CHANGED.
        /// </summary>
        public static bool processCreateGroupNotify(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            JArray memArray = (JArray)JsonConvert.DeserializeObject(msg["ls"].ToString());
            // An empty or absent member list rejects the whole notice before anything is stored.
            if (memArray == null || memArray.Count < 1) return false;
            string gname = msg["nm"].ToString();
            if (string.IsNullOrEmpty(gname))
            {
                return false;
            }

            Group group = new Group();
            List<GroupMember> gms = new List<GroupMember>();
            long createrUid = Int64.Parse(jm["pi"].ToString());
            group.setManagerID(createrUid);
            group.setGroupName(gname);
            // A new group starts at member version 1. The add and remove handlers raise it from
            // there.
            group.setMemberVersion(1);
            group.setGroupID(Int64.Parse(jm["si"].ToString()));
            if (group.getGroupID() == 0)
            {
                return false;
            }
            group.setUpdateTime(jm["st"].ToString());
            if (group.getUpdateTime() == null)
            {
                return false;
            }
            
            // Non-object list entries are skipped, as are members with uid 0 or an empty nickname,
            // so the stored list can be shorter than "ls".
            for (int j = 0; j < memArray.Count; j++)
            {
                Object memQObj = memArray[j];
                if (memQObj is JObject)
                {
                    JObject memObj = (JObject)memQObj;
                    GroupMember gm = new GroupMember();
                    gm.setGroupID(group.getGroupID());
                    gm.setUserID(Int64.Parse(memObj["uid"].ToString()));
                    if (gm.getUserID() == 0)
                    {
                        continue;
                    }
                    gm.setNick(memObj["nm"].ToString());
                    if (string.IsNullOrEmpty(gm.getNick()))
                    {
                        continue;
                    }

                    // An existing local user keeps their stored nickname. Only unknown users take
                    // the nickname from the list. In both cases the avatar comes from "au", which
                    // must be present, and the user version is reset to 0.
                    User mem = LocalData.queryUserFromUserID(gm.getUserID());
                    if (mem == null)
                    {
                        mem = new User();
                        mem.setNick(gm.getNick());
                    }
                    mem.setAvatar(memObj["au"].ToString());
                    mem.setUserID(gm.getUserID());
                    mem.setUserVersion(0);
                    gm.setUser(mem);
                    gms.Add(gm);
                }
            }
            // Members and the group are saved before processChatMessage, which drops messages for
            // groups it cannot find locally.
            LocalData.saveGroupMemberList(group.getGroupID(), gms);
            LocalData.saveGroup(group);
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);
            session.setGroupVer(session.getGroupVer() + 1);
            onUpdateNotify(ActionMessage.ACTION_GROUPLIST_CHANGED, new Hashtable());
            return true;
        }

        public static bool processChangeGroupNameNotify(IMSession session, JObject jm, int tradeCode)
        {
            // Handles trade code 56, a group rename. It updates the stored name, records the event
            // as a group message and raises ACTION_GROUPNAME_CHANGED with "gid" and "gnm".
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            string gname = msg["nm"].ToString();
            if (string.IsNullOrEmpty(gname))
            {
                return false;
            }
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            Group group = LocalData.queryGroupWithGroupID(gid);
            // A rename for a group not stored locally returns false, with no message saved and no
            // notification.
            if (group == null) return false;
            group.setGroupName(gname);
            LocalData.saveGroup(group);
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            Hashtable hashtable = new Hashtable();
            hashtable.Add("gid", gid);
            hashtable.Add("gnm", gname);
            onUpdateNotify(ActionMessage.ACTION_GROUPNAME_CHANGED, hashtable);
            return true;
        }

        public static bool processChangeGroupAvatarNotify(IMSession session, JObject jm, int tradeCode)
        {
            // Handles trade code 58, a new group avatar from "avu". It follows the same steps as
            // the rename handler and raises ACTION_GROUPAVATAR_CHANGED with "gid" and "gav".
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            string avatar = msg["avu"].ToString();
            if (string.IsNullOrEmpty(avatar))
            {
                return false;
            }
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            Group group = LocalData.queryGroupWithGroupID(gid);
            if (group == null) return false;
            group.setAvatar(avatar);
            LocalData.saveGroup(group);
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            Hashtable hashtable = new Hashtable();
            hashtable.Add("gid", gid);
            hashtable.Add("gav", avatar);
            onUpdateNotify(ActionMessage.ACTION_GROUPAVATAR_CHANGED, hashtable);
            return true;
        }

        public static bool processAddGroupMember(IMSession session, JObject jm, int tradeCode)
        {
            // Handles trade code 60, members added to a group. It stores the listed members,
            // creates or versions the group, records the event, and then raises one of two
            // notifications depending on whether the local user was among those added.
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            JArray memArray = (JArray)JsonConvert.DeserializeObject(msg["ls"].ToString());
            if (memArray == null || memArray.Count < 1) return false;
            List<GroupMember> gms = new List<GroupMember>();
            long addUid = Int64.Parse(jm["pi"].ToString());
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            bool show = false;
            for (int j = 0; j < memArray.Count; j++)
            {
                // Each list entry is parsed again from its text, so a non-object entry throws
                // here. processCreateGroupNotify skips such entries instead.
                JObject memObj = JObject.Parse(memArray[j].ToString());
                GroupMember gm = new GroupMember();
                gm.setGroupID(gid);
                gm.setUserID(Int64.Parse(memObj["uid"].ToString()));
                if (gm.getUserID() == 0)
                {
                    continue;
                }
                // show is set before the nickname check, so the local user being listed still
                // triggers the download path even if their entry is skipped for an empty nickname.
                if (gm.getUserID() == session.getUserID())
                {
                    show = true;
                }
                gm.setNick(memObj["nm"].ToString());
                if (string.IsNullOrEmpty(gm.getNick()))
                {
                    continue;
                }

                User mem = LocalData.queryUserFromUserID(gm.getUserID());
                if (mem == null)
                {
                    mem = new User();
                    mem.setNick(gm.getNick());
                }
                mem.setAvatar(memObj["au"].ToString());
                mem.setUserID(gm.getUserID());
                mem.setUserVersion(0);
                gm.setUser(mem);
                gms.Add(gm);
            }
            // Members are added to any existing ones rather than replacing the list, as
            // saveGroupMemberList does for a new group.
            LocalData.addGroupMemberList(gms);
            Group group = LocalData.queryGroupWithGroupID(gid);
            // A group unknown locally gets a placeholder named "新群" with member version 0, manager
            // -1 and status 2, saved with the extra true argument. Its real details are expected
            // to come from the download notification below.
            if (group == null)
            {
                group = new Group();
                group.setGroupName("新群");
                group.setGroupID(gid);
                group.setMemberVersion(0);
                group.setManagerID(-1);
                group.setStatus(2);
                LocalData.saveGroup(group, true);
            }
            else
            {
                group.setMemberVersion(group.getMemberVersion() + 1);
                LocalData.saveGroup(group);
            }
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            // When the local user was added, the group list version is bumped and
            // ACTION_NEWGROUP_DOWNLOAD is raised. Otherwise only ACTION_GROUPNUMBER_CHANGED is
            // raised for that group.
            if (show)
            {
                session.setGroupVer(session.getGroupVer() + 1);

                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_NEWGROUP_DOWNLOAD, hashtable);
            }
            else
            {
                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_GROUPNUMBER_CHANGED, hashtable);
            }
            
            return true;
        }
        
        /// <summary>
        /// Handles trade code 62, members removed from a group. If the local user is among them,
        /// the group is marked with stat 1 and the UI is told it was kicked out. Otherwise the
        /// members are deleted and the group's member version is bumped.
        /// </summary>
        public static bool processDeleteGroupMember(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            JArray memArray = (JArray)JsonConvert.DeserializeObject(msg["ls"].ToString());
            if (memArray == null || memArray.Count < 1) return false;
            // The uid array is sized to the whole list. A non-object entry leaves 0 in its slot;
            // for example, a list of [{"uid":5},"x"] produces [5, 0].
            long[] remLongArr = new long[memArray.Count];
            if (jm["pi"] == null)
            {
                return false;
            }
            long delUid = Int64.Parse(jm["pi"].ToString());
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            
            bool isExitSelf = false;
            for (int j = 0; j < memArray.Count; j++)
            {
                Object memQObj = memArray[j];
                if (memQObj is JObject)
                {
                    JObject memObj = (JObject)memQObj;
                    long uid = Int64.Parse(memObj["uid"].ToString());
                    if (uid == session.getUserID())
                    {
                        isExitSelf = true;
                    }
                    remLongArr[j] = uid;
                }
            }
            // This runs before the branch below. With code 62 it already removes the "ls" members,
            // as long as the group is stored locally.
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            if (isExitSelf)
            {
                // The group is kept but marked with stat 1 instead of being deleted, unlike
                // processGroupMemberExit, which deletes the group when the local user leaves.
                LocalData.saveGroupStat(gid, 1);
                session.setGroupVer(session.getGroupVer() + 1);
                
                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_GROUPNUMBER_KICKOUT, hashtable);
                onUpdateNotify(ActionMessage.ACTION_GROUPLIST_CHANGED, new Hashtable());
            }
            else
            {
                LocalData.deleteGroupMember(gid, remLongArr);
                Group group = LocalData.queryGroupWithGroupID(gid);
                if (group != null)
                {
                    group.setMemberVersion(group.getMemberVersion() + 1);
                    LocalData.saveGroup(group);
                }
                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_GROUPNUMBER_CHANGED, hashtable);
            }

            return true;
        }
        
        /// <summary>
        /// Handles trade code 64, a member leaving a group. If the leaver is the local user, the
        /// group and its chat session are deleted locally. Otherwise that member is removed and the
        /// group's member version is bumped.
        /// </summary>
        public static bool processGroupMemberExit(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            // The leaving user is taken from the sender "pi"; the content's "ls" is read by
            // processChatMessage below, which deletes the members listed there.
            long uid = Int64.Parse(jm["pi"].ToString());
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            // The event is recorded while the group still exists locally, since processChatMessage
            // drops group messages it cannot match to a stored group.
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            bool isExitSelf = uid == session.getUserID();
            if (isExitSelf)
            {
                // ACTION_EXITGROUP is raised between the group deletion and the session deletion,
                // so listeners run after the group is removed but while its session still exists.
                LocalData.deleteGroup(gid);
                session.setGroupVer(session.getGroupVer() + 1);

                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_EXITGROUP, hashtable);

                LocalData.deleteSession(gid, SessionStat.SESSIONOFGROUP);
                onUpdateNotify(ActionMessage.ACTION_GROUPLIST_CHANGED, new Hashtable());
            }
            else
            {
                LocalData.deleteGroupMember(gid, new[] {uid});
                Group group = LocalData.queryGroupWithGroupID(gid);
                if (group != null)
                {
                    group.setMemberVersion(group.getMemberVersion() + 1);
                    LocalData.saveGroup(group);
                }
                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_GROUPNUMBER_CHANGED, hashtable);
            }
            
            return true;
        }

        /// <summary>
        /// Handles trade code 70, one user joining a group. It takes the member directly from the
        /// content's "uid", "nm" and "au" instead of a list, then follows the same store, version
        /// and notify steps as processAddGroupMember.
        /// </summary>
        public static bool processUserJoinGroup(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            // The list holds one member so the shared addGroupMemberList call can be reused.
            List<GroupMember> gms = new List<GroupMember>(1);
            long addUid = Int64.Parse(jm["pi"].ToString());
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            bool show = false;
            GroupMember gm = new GroupMember();
            gm.setGroupID(gid);
            gm.setUserID(Int64.Parse(msg["uid"].ToString()));
            // Unlike the list handlers, a uid of 0 or an empty nickname rejects the whole notice,
            // since there is only one member.
            if (gm.getUserID() == 0)
            {
                return false;
            }
            if (gm.getUserID() == session.getUserID())
            {
                show = true;
            }
            gm.setNick(msg["nm"].ToString());
            if (string.IsNullOrEmpty(gm.getNick()))
            {
                return false;
            }

            User mem = LocalData.queryUserFromUserID(gm.getUserID());
            if (mem == null)
            {
                mem = new User();
                mem.setNick(gm.getNick());
            }
            mem.setAvatar(msg["au"].ToString());
            mem.setUserID(gm.getUserID());
            mem.setUserVersion(0);
            gm.setUser(mem);
            gms.Add(gm);

            LocalData.addGroupMemberList(gms);
            Group group = LocalData.queryGroupWithGroupID(gid);
            // Same placeholder group as in processAddGroupMember, for a join into a group not yet
            // stored locally.
            if (group == null)
            {
                group = new Group();
                group.setGroupName("新群");
                group.setGroupID(gid);
                group.setMemberVersion(0);
                group.setManagerID(-1);
                group.setStatus(2);
                LocalData.saveGroup(group, true);
            }
            else
            {
                group.setMemberVersion(group.getMemberVersion() + 1);
                LocalData.saveGroup(group);
            }
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            if (show)
            {
                session.setGroupVer(session.getGroupVer() + 1);

                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_NEWGROUP_DOWNLOAD, hashtable);
            }
            else
            {
                Hashtable hashtable = new Hashtable();
                hashtable.Add("gid", gid);
                onUpdateNotify(ActionMessage.ACTION_GROUPNUMBER_CHANGED, hashtable);
            }

            return true;
        }

        /// <summary>
        /// Handles trade code 82: sets the sender's nickname within group "si". The member is
        /// created when missing. No message is recorded and no notification is raised.
        /// </summary>
        public static bool processGroupUserNickChanged(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;
            string nickName = msg["nm"].ToString();
            long uid = Int64.Parse(jm["pi"].ToString());
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            GroupMember gm = LocalData.queryGroupMember(gid, uid);
            if (gm == null)
            {
                gm = new GroupMember();
                gm.setGroupID(gid);
                gm.setUserID(uid);
            }
            gm.setNick(nickName);
            // The member is saved without a linked User, so only the group-member row is written,
            // not a user profile.
            gm.setUser(null);
            LocalData.addGroupMemberList(new List<GroupMember> { gm });   
            
            return true;
        }

        /// <summary>
        /// Handles trade code 84, a new group notice from "nt". It stores it on the group and
        /// records the event as a group message, but raises no dedicated notification beyond the
        /// one processChatMessage sends.
        /// </summary>
        public static bool processGroupNoticeChanged(IMSession session, JObject jm, int tradeCode)
        {
            JObject msg = JObject.Parse(jm["ms"].ToString());
            if (msg == null) return false;

            string notice = msg["nt"].ToString();
            if (string.IsNullOrEmpty(notice))
            {
                return false;
            }
            long gid = Int64.Parse(jm["si"].ToString());
            if (gid == 0)
            {
                return false;
            }
            Group group = LocalData.queryGroupWithGroupID(gid);
            // A notice for a group not stored locally returns false and nothing is saved.
            if (group == null) return false;
            group.setNotice(notice);
            LocalData.saveGroup(group);
            processChatMessage(session, jm, tradeCode, SessionStat.SESSIONOFGROUP);

            return true;
        }
    }
}
