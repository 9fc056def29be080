/*
 * Tests MessageDispatcher against a bare TcpListener driven by hand: one test writes PUBLISH
 * packets and reads the reply, the other drops the connection while a request waits. Accept sets
 * the dispatcher's session, connects it to the listener's port, which the OS picks through port 0,
 * and returns the accepted server end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IMComm.client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IMComm.Tests
{
    public class Connection : Pushes
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        //MessageDispatcher connected to this test's own listener
        private TcpClient Accept()
        {
            listener.Start();
            MessageDispatcher.imSession = session;
            MessageDispatcher.connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            return listener.AcceptTcpClient();
        }

        public override void Dispose()
        {
            listener.Stop();
            base.Dispose();
        }

        [Fact]
        public void PushOverLoopbackIsStoredAndAcknowledgedAfterARefusedOne()
        {
            using (TcpClient client = Accept())
            {
                NetworkStream stream = client.GetStream();
                // A missing acknowledgement then fails the read after 10 seconds instead of
                // hanging the test.
                stream.ReadTimeout = 10000;
                // The plain packet goes first, so if it were acknowledged its PUBACK would be the
                // first packet read below; reading p3's acknowledgement first shows the
                // unencrypted one got no reply.
                foreach (bool encrypt in new[] { false, true })
                {
                    JObject body = new JObject { ["mi"] = encrypt ? 3 : 2, ["ms"] = new JArray(Msg(306, 200, 0, new { nm = "Bobby" })) };
                    DataPacketEncoder push = new DataPacketEncoder(MessageType.PUBLISH, false, body, null);
                    if (encrypt) push.encode(Key, IV, IV);
                    push.setMessageID("p" + body["mi"]);
                    byte[] packet = push.getBytes();
                    stream.Write(packet, 0, packet.Length);
                }
                DataPacketDecoder ack = new DataPacketDecoder(DataPacketDecoder.readPacket(stream), Key, IV);
                Assert.Equal("p3", ack.getMessageID());
                Assert.Same(MessageType.PUBACK, ack.getMessageType());
                Assert.Equal("3", (string)ack.getJObject()["mi"]);
                Assert.Equal(0, (int)ack.getJObject()["ak"]);
                Assert.Equal("Bobby", Scalar("SELECT REMARK FROM T_USER WHERE UID = 200"));
            }
        }

        [Fact]
        public void AWaitingRequestGetsNullWhenTheConnectionIsGone()
        {
            TcpClient client = Accept();
            Stopwatch watch = Stopwatch.StartNew();
            // Closes the server end half a second into the blocking call; the 10-second bound
            // below shows the wait ends on the lost connection and not on some long timeout.
            new System.Threading.Timer(_ => client.Close(), null, 500, -1);
            DataPacketEncoder request = new DataPacketEncoder(MessageType.FILEOPERREQ, false, new JObject { ["cd"] = 1911 }, null);
            request.setMessageID("r1");
            Assert.Null(MessageDispatcher.transMessage(request));
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }
    }
}
