/*
 * Drives DispatchPushMessage with push batches and checks the database rows, session versions and
 * notifications each push code produces: friend verification, approval and chat; group creation,
 * rename, avatar, notice and member nick; members added, joined, removed, kicked and leaving. The
 * exact-list checks on notified after successive pushes treat it as the notifications of the
 * latest push alone.
 */
using System.IO;
using System.Linq;
using IMComm.client;
using IMComm.receiver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IMComm.Tests
{
    public class PushJobs : Pushes
    {
        [Fact]
        public void AcknowledgesTheBatchWithTheMappedType()
        {
            // The acknowledgement is encoded with the test key and read back through
            // DataPacketDecoder after skipping the first four bytes of getBytes, so its type, mi
            // and ak are checked as decoded.
            DataPacketEncoder ack = Push(Msg(306, 200, 0, new { nm = "Bobby" }));
            ack.encode(Key, IV, IV);
            DataPacketDecoder reply = new DataPacketDecoder(ack.getBytes().Skip(4).ToArray(), Key, IV);
            Assert.Same(MessageType.PUBACK, reply.getMessageType());
            Assert.Equal("7", reply.getJObject()["mi"].ToString());
            Assert.Equal(0, (int)reply.getJObject()["ak"]);
            Assert.Equal("Bobby", Scalar("SELECT REMARK FROM T_USER WHERE UID = 200"));
        }

        [Fact]
        public void RefusesAnUnencryptedPacket()
        {
            JObject publish = new JObject { ["mi"] = 1, ["ms"] = new JArray(Msg(306, 200, 0, new { nm = "x" })) };
            // The batch goes out unencrypted; dispatch must throw IOException and write nothing,
            // so user 200 still has no REMARK.
            Assert.Throws<IOException>(() => DispatchPushMessage.dispatchMessage(session, Packet(MessageType.PUBLISH, publish, false)));
            Assert.Null(Scalar("SELECT REMARK FROM T_USER WHERE UID = 200"));
        }

        [Fact]
        public void FriendRequestApprovalAndChat()
        {
            // Code 14 stores the requester's account, adds a verification row with STATUS 2 and
            // raises CONTACTER_VERIFY.
            Push(Msg(14, 200, 0, new { nm = "bob", acc = "bob@im", vfd = "hi" }));
            Assert.Equal(new[] { ActionMessage.ACTION_CONTACTER_VERIFY }, notified);
            Assert.Equal("bob@im", Scalar("SELECT ACCOUNT FROM T_USER WHERE UID = 200"));
            Assert.Equal(2L, Scalar("SELECT STATUS FROM T_CONTACTERVERIFY WHERE FROMUID = 200"));

            // A code-2 chat on session 5000 before approval raises no notification, yet it is
            // stored: the count after the later chat is 2.
            Push(Msg(2, 200, 5000, new { tx = "before" }));
            Assert.Empty(notified);

            // Approval (code 16, ac 0) ties session 5000 to friend 200, sets the verification
            // STATUS to 0 and raises the friend version from 0 to 1.
            Push(Msg(16, Me, 5000, new { rui = 200, ac = 0 }));
            Assert.Equal(new[] { ActionMessage.ACTION_ADD_CONTACTER_OK }, notified);
            Assert.Equal(200L, Scalar("SELECT FRIENDID FROM T_CONTACTER WHERE SESSIONID = 5000"));
            Assert.Equal(0L, Scalar("SELECT STATUS FROM T_CONTACTERVERIFY WHERE FROMUID = 200"));
            Assert.Equal(1, session.getFriendVer());

            Push(Msg(2, 200, 5000, new { tx = "hello" }));
            Assert.Equal(new[] { ActionMessage.ACTION_FRIENDCHAT_MESSAGE }, notified);
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_FRIENDMSG WHERE SESSIONID = 5000"));
            // UNREADCN is 1 although two messages are stored, so the chat sent before approval was
            // not counted as unread.
            Assert.Equal(1L, Scalar("SELECT UNREADCN FROM T_SESSION WHERE SESSIONID = 5000"));

            // With rui set to Me, the approval raises ADD_CONTACTER_BRO after ADD_CONTACTER_OK;
            // with ac 1 below, nothing is raised and no contact is made.
            Push(Msg(16, 300, 6000, new { rui = Me, ac = 0 }));
            Assert.Equal(new[] { ActionMessage.ACTION_ADD_CONTACTER_OK, ActionMessage.ACTION_ADD_CONTACTER_BRO }, notified);
            Assert.Equal(300L, Scalar("SELECT FRIENDID FROM T_CONTACTER WHERE SESSIONID = 6000"));

            Push(Msg(16, 400, 7000, new { rui = Me, ac = 1 }));
            Assert.Empty(notified);
            Assert.Null(Scalar("SELECT FRIENDID FROM T_CONTACTER WHERE SESSIONID = 7000"));
        }

        [Fact]
        public void GroupCreatedChatAndChanges()
        {
            // Creating group 9000 with Me and 200 raises a chat message and a group-list change,
            // stores 200's avatar as a200 and sets the group version to 1.
            CreateGroup(9000, Me, 200);
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE, ActionMessage.ACTION_GROUPLIST_CHANGED }, notified);
            Assert.Equal("team", Scalar("SELECT GNAME FROM T_GROUPS WHERE GID = 9000"));
            Assert.Equal(Me, Scalar("SELECT MANAGERID FROM T_GROUPS WHERE GID = 9000"));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_GROUPMEMBER WHERE GID = 9000"));
            Assert.Equal("a200", Scalar("SELECT AVATAR FROM T_USER WHERE UID = 200"));
            Assert.Equal(1, session.getGroupVer());

            Push(Msg(52, 200, 9000, new { tx = "hi all" }));
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE }, notified);
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_GMGID WHERE GID = 9000"));
            // UNREADCN is 2 after one chat, matching the 2 rows in T_GMGID: the creation push also
            // counted as an unread group message.
            Assert.Equal(2L, Scalar("SELECT UNREADCN FROM T_SESSION WHERE SESSIONID = 9000 AND STYPE = 2"));

            // Codes 56, 58, 84 and 82 change name, avatar, notice and member nick in turn; only
            // the first two are checked against notifications, and only with Contains.
            Push(Msg(56, 200, 9000, new { nm = "renamed" }));
            Assert.Contains(ActionMessage.ACTION_GROUPNAME_CHANGED, notified);
            Assert.Equal("renamed", Scalar("SELECT GNAME FROM T_GROUPS WHERE GID = 9000"));

            Push(Msg(58, 200, 9000, new { avu = "g.png" }));
            Assert.Contains(ActionMessage.ACTION_GROUPAVATAR_CHANGED, notified);
            Assert.Equal("g.png", Scalar("SELECT AVATAR FROM T_GROUPS WHERE GID = 9000"));

            Push(Msg(84, 200, 9000, new { nt = "read me" }));
            Assert.Equal("read me", Scalar("SELECT NOTICE FROM T_GROUPS WHERE GID = 9000"));

            Push(Msg(82, 200, 9000, new { nm = "boss" }));
            Assert.Equal("boss", Scalar("SELECT NICK FROM T_GROUPMEMBER WHERE GID = 9000 AND UID = 200"));

            // A rename for unknown group 9999 is ignored: no notification and no group row
            // created.
            Push(Msg(56, 200, 9999, new { nm = "unknown" }));
            Assert.Empty(notified);
            Assert.Null(Scalar("SELECT GNAME FROM T_GROUPS WHERE GID = 9999"));
        }

        [Fact]
        public void MembersAddedAndJoined()
        {
            CreateGroup(9000, Me, 200);
            // Code 60 adding user 300 to group 9000 raises GROUPCHAT_MESSAGE then
            // GROUPNUMBER_CHANGED and moves MEMBERVER from 1 to 2.
            Push(Msg(60, 200, 9000, new { ls = new[] { new { uid = 300, nm = "carol", au = "c" } } }));
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE, ActionMessage.ACTION_GROUPNUMBER_CHANGED }, notified);
            Assert.Equal("carol", Scalar("SELECT NICK FROM T_GROUPMEMBER WHERE GID = 9000 AND UID = 300"));
            Assert.Equal(2L, Scalar("SELECT MEMBERVER FROM T_GROUPS WHERE GID = 9000"));

            // When the added list holds Me for a group not stored yet, the second notification is
            // NEWGROUP_DOWNLOAD with gid 9100 as a long in its table, and the group row is made
            // with STATUS 2.
            Push(Msg(60, 200, 9100, new { ls = new[] { new { uid = Me, nm = "me", au = "m" } } }));
            Assert.Equal(ActionMessage.ACTION_NEWGROUP_DOWNLOAD, notified[1]);
            Assert.Equal(9100L, tables[1]["gid"]);
            Assert.Equal(2L, Scalar("SELECT STATUS FROM T_GROUPS WHERE GID = 9100"));

            // Code 70 for user 400 joining changes the member list; for Me joining unknown group
            // 9200 it asks for the group download instead.
            Push(Msg(70, 400, 9000, new { uid = 400, nm = "dave", au = "d" }));
            Assert.Equal(ActionMessage.ACTION_GROUPNUMBER_CHANGED, notified[1]);
            Assert.Equal("dave", Scalar("SELECT NICK FROM T_GROUPMEMBER WHERE GID = 9000 AND UID = 400"));

            Push(Msg(70, Me, 9200, new { uid = Me, nm = "me", au = "m" }));
            Assert.Equal(ActionMessage.ACTION_NEWGROUP_DOWNLOAD, notified[1]);
            Assert.Equal(9200L, tables[1]["gid"]);
        }

        [Fact]
        public void MembersRemovedKickedAndLeft()
        {
            CreateGroup(9000, Me, 200, 300, 400);
            // Codes 62 and 64 both drop the member row for another user; only 64 is checked to
            // raise GROUPCHAT_MESSAGE first.
            Push(Msg(62, Me, 9000, new { ls = new[] { new { uid = 200 } } }));
            Assert.Equal(ActionMessage.ACTION_GROUPNUMBER_CHANGED, notified[1]);
            Assert.Null(Scalar("SELECT NICK FROM T_GROUPMEMBER WHERE GID = 9000 AND UID = 200"));

            Push(Msg(64, 300, 9000, new { ls = new[] { new { uid = 300 } } }));
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE, ActionMessage.ACTION_GROUPNUMBER_CHANGED }, notified);
            Assert.Null(Scalar("SELECT NICK FROM T_GROUPMEMBER WHERE GID = 9000 AND UID = 300"));

            // Removed by code 62, Me gets KICKOUT then GROUPLIST_CHANGED and the group row stays
            // with STATUS 1; leaving by code 64 raises EXITGROUP and deletes the group and session
            // rows.
            Push(Msg(62, 400, 9000, new { ls = new[] { new { uid = Me } } }));
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE, ActionMessage.ACTION_GROUPNUMBER_KICKOUT, ActionMessage.ACTION_GROUPLIST_CHANGED }, notified);
            Assert.Equal(1L, Scalar("SELECT STATUS FROM T_GROUPS WHERE GID = 9000"));

            Push(Msg(64, Me, 9000, new { ls = new[] { new { uid = Me } } }));
            Assert.Equal(new[] { ActionMessage.ACTION_GROUPCHAT_MESSAGE, ActionMessage.ACTION_EXITGROUP, ActionMessage.ACTION_GROUPLIST_CHANGED }, notified);
            Assert.Null(Scalar("SELECT GID FROM T_GROUPS WHERE GID = 9000"));
            Assert.Null(Scalar("SELECT SESSIONID FROM T_SESSION WHERE SESSIONID = 9000"));
        }
    }
}
