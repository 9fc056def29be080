/*
 * Gives each push test its own temporary database and a session for user Me, then runs JSON
 * messages through the encoder and decoder into dispatchMessage as one encrypted PUBLISH packet.
 * Notifications from the static OnUpdateNotify event are collected for the tests to check. Tests
 * run one at a time because the database and the event are static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IMComm.client;
using IMComm.receiver;
using Newtonsoft.Json.Linq;
using TMA.DBComm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IMComm.Tests
{
    /// <summary>
    /// A fresh database file and session; pushes go through the encoder, the decoder and dispatchMessage.
    /// </summary>
    public class Pushes : IDisposable
    {
        public const string Key = "0123456789abcdef", IV = "fedcba9876543210";
        public const long Me = 100;
        protected readonly IMSession session = new IMSession(Me, Key, IV);
        protected readonly List<string> notified = new List<string>();
        protected readonly List<Hashtable> tables = new List<Hashtable>();

        public Pushes()
        {
            // A new GUID-named file for each instance keeps each test's rows apart from every
            // other test's.
            IMTalkDBDAO.open(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            DispatchPushMessage.OnUpdateNotify += notify;
        }

        public virtual void Dispose()
        {
            // The event is static, so without this a finished test's handler would keep collecting
            // notifications.
            DispatchPushMessage.OnUpdateNotify -= notify;
        }

        private void notify(string msgType, Hashtable hashtable)
        {
            // notified and tables grow together, so index i in both lists belongs to the same
            // notification.
            notified.Add(msgType);
            tables.Add(hashtable);
        }

        public static JObject Msg(int cd, long pi, long si, object ms)
        {
            return new JObject { ["cd"] = cd, ["oi"] = Guid.NewGuid().ToString(), ["si"] = si, ["st"] = "2026-12-13 10:00:00",
                ["pi"] = pi, ["mt"] = 1, ["ms"] = JObject.FromObject(ms) };
        }

        public static DataPacketDecoder Packet(MessageType type, JObject json, bool encrypt)
        {
            DataPacketEncoder encoder = new DataPacketEncoder(type, false, json, null);
            if (encrypt) encoder.encode(Key, IV, IV);
            encoder.setMessageID("m1");
            // The decoder gets the same Key and IV the encoder used, so an encrypted packet can be
            // decoded again.
            return new DataPacketDecoder(encoder.getBytes().Skip(4).ToArray(), Key, IV);
        }

        protected DataPacketEncoder Push(params JObject[] messages)
        {
            // Clearing first leaves only this push's notifications for the test to check.
            notified.Clear();
            tables.Clear();
            JObject publish = new JObject { ["mi"] = 7, ["ms"] = new JArray(messages) };
            return DispatchPushMessage.dispatchMessage(session, Packet(MessageType.PUBLISH, publish, true));
        }

        public static object Scalar(string sql, params object[] args)
        {
            Dictionary<string, object> row = IMTalkDBDAO.BizDb.ExecuteQuery(sql, args).FirstOrDefault();
            // Returns null when the query finds no rows, and otherwise the first value of the
            // first row.
            return row == null ? null : row.Values.First();
        }

        protected void CreateGroup(long gid, params long[] uids)
        {
            // Each member id u becomes an entry with nm "u"+u and au "a"+u, so uid 5 gives u5 and
            // a5.
            Push(Msg(54, Me, gid, new { nm = "team", ls = uids.Select(u => new { uid = u, nm = "u" + u, au = "a" + u }) }));
        }
    }
}
