/*
 * Tests DownFileTask's download path through the Files fixture: each test queues a table of fu,
 * usertype and optional msgid, acc or filetype, then checks the raised event, the file saved in
 * HeaderImagePath and the database row it updates. Files are put on the server with ServerFile;
 * the last test swaps the server for a raw listener so it can feed error replies.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IMComm.client;
using IMComm.remotecall;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IMComm.Tests
{
    public class Downloads : Files
    {
        [Fact]
        public void MultiChunkFileArrivesWholeAndUpdatesTheFriendMessage()
        {
            byte[] content = new byte[250000];
            // Seed 1 gives the same 250000 bytes on every run, so a failure reproduces exactly.
            new Random(1).NextBytes(content);
            // ServerFile stores name.bin but returns only name, so the request names no extension;
            // the server's find locates name.* and reports ft bin, which is why the local copy and
            // the CONTENT column are expected to end in .bin.
            string name = ServerFile(".bin", content);
            Push(Msg(16, Me, 5000, new { rui = 200, ac = 0 }));
            JObject chat = Msg(2, 200, 5000, new { fu = "/files/" + name });
            Push(chat);
            // The chat's oi value is what the download passes as msgid, and it is the key of the
            // row checked below.
            string msgid = (string)chat["oi"];

            object[] downEvent = Download("fu", "/files/" + name, "usertype", "12", "msgid", msgid);

            // Element 0 is the event's filetype argument, here the usertype 12 that was passed in,
            // and element 1 its Hashtable, as Files.collect stores them.
            Assert.Equal(12, downEvent[0]);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(IMSys.FileHandler.HeaderImagePath, name + ".bin")));
            Assert.Equal(name + ".bin", Scalar("SELECT CONTENT FROM T_FRIENDMSG WHERE MSGID = @p0", msgid));
            Assert.Equal(2L, Scalar("SELECT MSGTYPE FROM T_FRIENDMSG WHERE MSGID = @p0", msgid));
            Assert.Equal(1L, Scalar("SELECT ISDOWN FROM T_FRIENDMSG WHERE MSGID = @p0", msgid));
        }

        [Fact]
        public void EachUsertypeUpdatesItsRowAndRaisesItsEvent()
        {
            CreateGroup(9000, Me, 200);
            Push(Msg(14, 300, 0, new { nm = "carol", acc = "carol", vfd = "hi" }));
            JObject chat = Msg(52, 200, 9000, new { tx = "pic" });
            Push(chat);
            string msgid = (string)chat["oi"];

            // Each tuple is the usertype, the acc sent with it and the query of the column it
            // should fill: 7 finds user 300 by account carol, 8 group 9000 by id, 9 user 200 by
            // id.
            foreach (var (usertype, acc, sql) in new[] { ("7", "carol", "SELECT AVATARD FROM T_USER WHERE UID = 300"),
                ("8", "9000", "SELECT AVATARD FROM T_GROUPS WHERE GID = 9000"), ("9", "200", "SELECT AVATARD FROM T_USER WHERE UID = 200") })
            {
                // A new file each round, so each AVATARD value can only have come from that
                // round's download.
                string name = ServerFile(".jpg", new byte[] { 1, 2, 3 });
                object[] downEvent = Download("fu", "/files/" + name, "usertype", usertype, "acc", acc);
                Assert.Equal(int.Parse(usertype), downEvent[0]);
                Assert.True(((Hashtable)downEvent[1]).ContainsKey("user"));
                Assert.Equal(name + ".jpg", Scalar(sql));
            }

            string friendsPic = ServerFile(".jpg", new byte[] { 4 });
            object[] picEvent = Download("fu", "/files/" + friendsPic, "usertype", "11");
            Assert.Equal(11, picEvent[0]);
            Assert.Equal(friendsPic + ".jpg", ((Hashtable)picEvent[1])["varpath"]);

            string onlyPath = ServerFile(".jpg", new byte[] { 5 });
            // With filetype 14 added, usertype 13 is expected to report the path under filepath
            // while MSGTYPE of the group message reads 1; the next download, without filetype, is
            // the one that sets CONTENT and ISDOWN.
            object[] pathEvent = Download("fu", "/files/" + onlyPath, "usertype", "13", "msgid", msgid, "filetype", "14");
            Assert.Equal(onlyPath + ".jpg", ((Hashtable)pathEvent[1])["filepath"]);
            Assert.Equal(1L, Scalar("SELECT MSGTYPE FROM T_GMGID WHERE MSGID = @p0", msgid));

            string groupPic = ServerFile(".jpg", new byte[] { 6 });
            object[] groupEvent = Download("fu", "/files/" + groupPic, "usertype", "13", "msgid", msgid);
            Assert.Equal(13, groupEvent[0]);
            Assert.Equal(groupPic + ".jpg", Scalar("SELECT CONTENT FROM T_GMGID WHERE MSGID = @p0", msgid));
            Assert.Equal(1L, Scalar("SELECT ISDOWN FROM T_GMGID WHERE MSGID = @p0", msgid));
        }

        [Fact]
        public void CachedImageIsAnsweredWithoutTheServer()
        {
            // The name already includes .png and the image is written straight into
            // HeaderImagePath, never into the server folder.
            string name = Guid.NewGuid().ToString("N") + ".png";
            using (Bitmap image = new Bitmap(2, 2))
            {
                image.Save(Path.Combine(IMSys.FileHandler.HeaderImagePath, name), ImageFormat.Png);
            }
            // The server folder lacks this file, so its find would answer ak 1; an event naming
            // the file under varpath therefore shows the local copy answered.
            object[] picEvent = Download("fu", "/files/" + name, "usertype", "11");
            Assert.Equal(name, ((Hashtable)picEvent[1])["varpath"]);
            Assert.False(File.Exists(Path.Combine(ServerFiles, name)));
        }

        [Fact]
        public void AMissingFileFreesItsSlotsAndDownloadsOnceThere()
        {
            string name = Guid.NewGuid().ToString("N");
            Hashtable table = new Hashtable { ["fu"] = "/files/" + name, ["usertype"] = "11" };
            // The same missing name is queued twice, the second as a clone so the queue holds two
            // distinct tables; the server answers ak 1 for each, and downcount must return to 0,
            // meaning both slots were freed.
            DownFileTask.downfileQueue.Enqueue(table);
            DownFileTask.downfileQueue.Enqueue(table.Clone());
            DownFileTask.downfileEvent.Set();
            // downcount is also 0 before work starts, so the pause lets the thread take the tables
            // before the poll below can pass too early.
            Thread.Sleep(1000);
            Assert.True(SpinWait.SpinUntil(() => DownFileTask.downcount == 0, 5000));

            // Only now does name.jpg exist; the earlier failures must not keep this name from
            // downloading, and the event reports name.jpg.
            File.WriteAllBytes(Path.Combine(ServerFiles, name + ".jpg"), new byte[] { 1 });
            Assert.Equal(name + ".jpg", ((Hashtable)Download("fu", "/files/" + name, "usertype", "11")[1])["varpath"]);
        }

        [Fact]
        public void OverloadAndChunkErrorsFailTheDownloadAndCloseTheFile()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Repoints MessageDispatcher from the IMServer to this listener so the test writes
            // each file-operation reply itself.
            MessageDispatcher.connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using (TcpClient server = listener.AcceptTcpClient())
            {
                NetworkStream stream = server.GetStream();
                stream.ReadTimeout = 10000;
                string name = Guid.NewGuid().ToString("N") + ".bin";
                // Two rounds: a lone reply with ak 6100 to the request for busy; then a reply
                // announcing a 10-byte bin file, followed by ak 3 to the first chunk request.
                foreach (JObject[] replies in new[] { new[] { new JObject { ["ak"] = 6100 } }, new[] {
                    new JObject { ["ak"] = 0, ["ct"] = new JObject { ["ft"] = "bin", ["fs"] = 10, ["m5"] = "" } },
                    new JObject { ["ak"] = 3, ["ct"] = new JObject { ["ss"] = 0 } } } })
                {
                    DownFileTask.downfileQueue.Enqueue(new Hashtable { ["fu"] = "/files/" + (replies.Length == 1 ? "busy" : name), ["usertype"] = "11" });
                    DownFileTask.downfileEvent.Set();
                    foreach (JObject reply in replies) Reply(stream, reply);
                }
                Assert.True(SpinWait.SpinUntil(() => DownFileTask.downcount == 0, 5000));
                // FileMode.Open fails if the file is missing and FileShare.None while a handle on
                // it is open, so this checks the partial file was created and then closed.
                File.Open(Path.Combine(IMSys.FileHandler.HeaderImagePath, name), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                // Neither failure may raise any of the collected DownFileTask events.
                Assert.Empty(events);
            }
            listener.Stop();
        }

        private static void Reply(NetworkStream stream, JObject reply)
        {
            // Reads the next request and answers it encrypted as FILEOPERRESP under the request's
            // own message id, as the IMServer in Files does.
            DataPacketDecoder request = new DataPacketDecoder(DataPacketDecoder.readPacket(stream), Key, IV);
            DataPacketEncoder encoder = new DataPacketEncoder(MessageType.FILEOPERRESP, true, reply, null);
            encoder.encode(Key, IV, IV);
            encoder.setMessageID(request.getMessageID());
            byte[] packet = encoder.getBytes();
            stream.Write(packet, 0, packet.Length);
        }
    }
}
