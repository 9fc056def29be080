/*
 * Static helpers that write incoming push data into, and read it back from, the database behind
 * IMTalkDBDAO.BizDb, so IMTalkDBDAO.open must run first. Saves use SQLite upserts, either INSERT
 * ... ON CONFLICT DO UPDATE or INSERT OR REPLACE, so that repeated pushes update one row instead
 * of adding another. The conflict targets need matching unique constraints in the schema. Reads
 * copy the first matching row into a model object by column name and return null when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IMComm.model;
using IMSys;
using TMA.DBComm;

namespace IMComm.database
{
    /// <summary>
    /// 推送消息的本地存储，与IMTalkDBDAO.BizDb同一个数据库；查不到时返回null
    /// </summary>
    public class LocalData
    {
        private static int execute(string sql, params object[] args)
        {
            return IMTalkDBDAO.BizDb.ExecuteNonQuery(sql, args);
        }

        private static Dictionary<string, object> queryOne(string sql, params object[] args)
        {
            return IMTalkDBDAO.BizDb.ExecuteQuery(sql, args).FirstOrDefault();
        }

        private static long toLong(object value)
        {
            // A null column becomes 0; otherwise Convert.ToInt64 accepts SQLite's long or a
            // numeric string.
            return value == null ? 0 : Convert.ToInt64(value);
        }

        //用户备注，用户不存在时新建
        public static void saveUserRemark(long uid, string nick)
        {
            // A fresh UUID is generated on every call, but on conflict only REMARK changes, so an
            // existing row keeps its UUID.
            execute("INSERT INTO T_USER (UUID, UID, REMARK) VALUES (@p0, @p1, @p2) " +
                "ON CONFLICT(UID) DO UPDATE SET REMARK = excluded.REMARK", LYUUID.randomUUID(), uid, nick);
        }

        private static void saveUser(User user)
        {
            // ifnull keeps the stored ACCOUNT when the incoming account is null. NICK, AVATAR and
            // USERVER are overwritten even with null.
            execute("INSERT INTO T_USER (UUID, UID, NICK, ACCOUNT, AVATAR, USERVER) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) " +
                "ON CONFLICT(UID) DO UPDATE SET NICK = excluded.NICK, ACCOUNT = ifnull(excluded.ACCOUNT, ACCOUNT), " +
                "AVATAR = excluded.AVATAR, USERVER = excluded.USERVER",
                LYUUID.randomUUID(), user.getUserID(), user.getNick(), user.getAccount(), user.getAvatar(), user.getUserVersion());
        }

        public static User queryUserFromUserID(long uid)
        {
            Dictionary<string, object> row = queryOne("SELECT * FROM T_USER WHERE UID = @p0", uid);
            if (row == null) return null;
            User user = new User();
            user.setUserID(uid);
            // The (string) casts pass a null column through as null, but throw if a column holds a
            // non-text value.
            user.setNick((string)row["NICK"]);
            user.setAccount((string)row["ACCOUNT"]);
            user.setAvatar((string)row["AVATAR"]);
            // A null USERVER becomes version 0.
            user.setUserVersion((int)toLong(row["USERVER"]));
            return user;
        }

        private static Contacter toContacter(Dictionary<string, object> row)
        {
            // This null check is what makes both contact queries return null when nothing matches.
            if (row == null) return null;
            Contacter contacter = new Contacter();
            contacter.setFriendID(toLong(row["FRIENDID"]));
            contacter.setSessionID(toLong(row["SESSIONID"]));
            return contacter;
        }

        public static Contacter queryContacterWithSessionID(long sessionID)
        {
            return toContacter(queryOne("SELECT * FROM T_CONTACTER WHERE SESSIONID = @p0", sessionID));
        }

        public static Contacter queryContacterWithUserID(long uid)
        {
            return toContacter(queryOne("SELECT * FROM T_CONTACTER WHERE FRIENDID = @p0", uid));
        }

        public static void saveContacter(Contacter contacter)
        {
            // A row conflicting on any unique column is deleted and replaced as a whole.
            execute("INSERT OR REPLACE INTO T_CONTACTER (FRIENDID, SESSIONID) VALUES (@p0, @p1)",
                contacter.getFriendID(), contacter.getSessionID());
        }

        public static void saveFriendMessage(SessionMessage smsg)
        {
            // Friend messages are keyed by SESSIONID in T_FRIENDMSG; in T_SESSION they are tagged
            // with the friend session type.
            saveMessage("T_FRIENDMSG", "SESSIONID", smsg, SessionStat.SESSIONOFFRIEND);
        }

        public static void saveGroupMessage(SessionMessage smsg)
        {
            // For group messages the message's session ID is written into the GID column of
            // T_GMGID.
            saveMessage("T_GMGID", "GID", smsg, SessionStat.SESSIONOFGROUP);
        }

        //消息存入消息表，未读数加到会话列表
        private static void saveMessage(string table, string sessionColumn, SessionMessage smsg, int stype)
        {
            // The table and column names come only from the two fixed callers; every value is
            // bound as a parameter.
            execute("INSERT INTO " + table + " (UUID, MSGID, TRADECODE, " + sessionColumn + ", FROMUID, MSGTYPE, CONTENT, OCCURTIME) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", LYUUID.randomUUID(), smsg.getMessageID(), smsg.getTradeCode(),
                smsg.getSessionID(), smsg.getFromUserID(), smsg.getMessageType(), smsg.getContent(), smsg.getOccurTime());
            // The unread count accumulates. A session holding 2 that receives a message with an
            // unread count of 1 ends up with 3, and OCCURTIME becomes the newest message's time.
            execute("INSERT INTO T_SESSION (SESSIONID, STYPE, UNREADCN, OCCURTIME) VALUES (@p0, @p1, @p2, @p3) " +
                "ON CONFLICT(SESSIONID, STYPE) DO UPDATE SET UNREADCN = UNREADCN + excluded.UNREADCN, OCCURTIME = excluded.OCCURTIME",
                smsg.getSessionID(), stype, smsg.getUnreadCN(), smsg.getOccurTime());
        }

        public static void deleteSession(long sessionID, int stype)
        {
            // Only the session list entry is removed; the session's messages stay in their tables.
            execute("DELETE FROM T_SESSION WHERE SESSIONID = @p0 AND STYPE = @p1", sessionID, stype);
        }

        //好友请求和请求者
        public static void saveContacterVerify(ContacterVerify cv)
        {
            // A repeated request that conflicts on a unique column replaces the old row, status
            // included.
            execute("INSERT OR REPLACE INTO T_CONTACTERVERIFY (MSGID, TRADECODE, OCCURTIME, FROMUID, VERIFYDATA, STATUS) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", cv.getMessageID(), cv.getTradeCode(), cv.getOccurTime(),
                cv.getFromUserID(), cv.getVerifyData(), cv.getStatus());
            // cv must carry a User, because saveUser reads its fields without a null check.
            saveUser(cv.getUser());
        }

        public static void updateContacterVerifyStatus(long uid, int status)
        {
            // Every stored request from this user gets the new status, whatever its MSGID.
            execute("UPDATE T_CONTACTERVERIFY SET STATUS = @p0 WHERE FROMUID = @p1", status, uid);
        }

        public static Group queryGroupWithGroupID(long gid)
        {
            Dictionary<string, object> row = queryOne("SELECT * FROM T_GROUPS WHERE GID = @p0", gid);
            if (row == null) return null;
            Group group = new Group();
            group.setGroupID(gid);
            group.setGroupName((string)row["GNAME"]);
            group.setManagerID(toLong(row["MANAGERID"]));
            group.setMemberVersion((int)toLong(row["MEMBERVER"]));
            group.setUpdateTime((string)row["UPDATETIME"]);
            group.setStatus((int)toLong(row["STATUS"]));
            group.setAvatar((string)row["AVATAR"]);
            group.setNotice((string)row["NOTICE"]);
            return group;
        }

        /// <summary>
        /// 保存群：isNew为true时新建一行，否则按GID新建或更新
        /// </summary>
        public static void saveGroup(Group group, bool isNew = false)
        {
            // With isNew set there is no ON CONFLICT clause, so a GID that collides with a unique
            // constraint makes the insert fail instead of updating. On an update the existing UUID
            // is kept.
            execute("INSERT INTO T_GROUPS (UUID, GID, GNAME, MANAGERID, MEMBERVER, UPDATETIME, STATUS, AVATAR, NOTICE) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)" + (isNew ? "" :
                " ON CONFLICT(GID) DO UPDATE SET GNAME = excluded.GNAME, MANAGERID = excluded.MANAGERID, " +
                "MEMBERVER = excluded.MEMBERVER, UPDATETIME = excluded.UPDATETIME, STATUS = excluded.STATUS, " +
                "AVATAR = excluded.AVATAR, NOTICE = excluded.NOTICE"),
                LYUUID.randomUUID(), group.getGroupID(), group.getGroupName(), group.getManagerID(), group.getMemberVersion(),
                group.getUpdateTime(), group.getStatus(), group.getAvatar(), group.getNotice());
        }

        public static void saveGroupStat(long gid, int status)
        {
            // If no row has this GID, nothing changes and nothing is inserted.
            execute("UPDATE T_GROUPS SET STATUS = @p0 WHERE GID = @p1", status, gid);
        }

        //删除群和群成员
        public static void deleteGroup(long gid)
        {
            execute("DELETE FROM T_GROUPS WHERE GID = @p0", gid);
            // The members' T_USER rows are kept.
            execute("DELETE FROM T_GROUPMEMBER WHERE GID = @p0", gid);
        }

        //替换群的成员列表
        public static void saveGroupMemberList(long gid, List<GroupMember> members)
        {
            // Delete runs before add, so an empty list leaves the group with no members.
            execute("DELETE FROM T_GROUPMEMBER WHERE GID = @p0", gid);
            addGroupMemberList(members);
        }

        //新增或更新群成员，带用户时同时保存用户
        public static void addGroupMemberList(List<GroupMember> members)
        {
            foreach (GroupMember member in members)
            {
                // Each row takes its GID from the member itself, not from the gid argument of
                // saveGroupMemberList.
                execute("INSERT OR REPLACE INTO T_GROUPMEMBER (GID, UID, NICK) VALUES (@p0, @p1, @p2)",
                    member.getGroupID(), member.getUserID(), member.getNick());
                if (member.getUser() != null)
                {
                    saveUser(member.getUser());
                }
            }
        }

        public static void deleteGroupMember(long gid, long[] uids)
        {
            foreach (long uid in uids)
            {
                // One DELETE per uid: an empty array changes nothing, and a uid with no row is
                // skipped without error.
                execute("DELETE FROM T_GROUPMEMBER WHERE GID = @p0 AND UID = @p1", gid, uid);
            }
        }

        public static GroupMember queryGroupMember(long gid, long uid)
        {
            Dictionary<string, object> row = queryOne("SELECT * FROM T_GROUPMEMBER WHERE GID = @p0 AND UID = @p1", gid, uid);
            if (row == null) return null;
            GroupMember member = new GroupMember();
            member.setGroupID(gid);
            member.setUserID(uid);
            // NICK here is the member's nickname in T_GROUPMEMBER, not the NICK stored in T_USER.
            member.setNick((string)row["NICK"]);
            return member;
        }
    }
}
