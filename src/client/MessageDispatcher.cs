/*
 * Keeps one static TCP connection and matches replies to requests by message ID. transMessage
 * registers a Waiter under the encoder's ID, writes the packet, and blocks until the receive
 * thread fills in the reply or replyTimeout runs out. The receive thread decodes every incoming
 * packet with imSession's key. Packets with no waiting caller go to DispatchPushMessage, and the
 * ack it returns is sent back under the same ID. imSession must be set before connect, because the
 * receive thread reads it for each packet.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using IMLog;

namespace IMComm.client
{
    /// <summary>
    /// 与IM服务器的TCP连接：发送请求并等待同一消息ID的应答，接收线程把推送交给DispatchPushMessage并回复
    /// </summary>
    public class MessageDispatcher
    {
        public static IMSession imSession;
        //等待应答的超时(毫秒)
        public static int replyTimeout = 30000;

        private static NetworkStream stream;
        /// <summary>
        /// Caller threads and the receive thread both send; this lock keeps the bytes of two
        /// packets from interleaving on the stream.
        /// </summary>
        private static readonly object sendLock = new object();
        /// <summary>
        /// Shared by the calling threads and the receive thread, and guarded by locking the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Waiter> waiters = new Dictionary<string, Waiter>();

        private class Waiter
        {
            public readonly ManualResetEvent arrived = new ManualResetEvent(false);
            /// <summary>
            /// The receive thread stores the reply before calling Set, so the woken caller reads a
            /// filled value.
            /// </summary>
            public DataPacketDecoder reply;
        }

        /// <summary>
        /// 连接服务器并启动接收线程
        /// </summary>
        public static void connect(string host, int port)
        {
            TcpClient client = new TcpClient(host, port);
            stream = client.GetStream();
            Thread receiver = new Thread(receive);
            // As a background thread, the receiver does not keep the process alive after Main
            // returns.
            receiver.IsBackground = true;
            receiver.Start(stream);
        }

        /// <summary>
        /// 发送数据包并返回同一消息ID的应答；超时或连接断开时返回null
        /// </summary>
        public static DataPacketDecoder transMessage(DataPacketEncoder encoder)
        {
            // The message ID must already be set, and it must be unique among requests in flight,
            // because the dictionary holds one Waiter per ID.
            string id = encoder.getMessageID();
            Waiter waiter = new Waiter();
            lock (waiters)
            {
                // The Waiter is registered before sending, so a reply that arrives quickly still
                // finds it.
                waiters[id] = waiter;
            }
            try
            {
                send(encoder);
                // The result of WaitOne is ignored; after a timeout reply is still null, and null
                // is returned.
                waiter.arrived.WaitOne(replyTimeout);
                return waiter.reply;
            }
            catch (Exception e)
            {
                Log.Error("发送失败", e);
                return null;
            }
            finally
            {
                // The entry is removed on every path, so a reply arriving after this point is
                // handled as a push.
                lock (waiters)
                {
                    waiters.Remove(id);
                }
            }
        }

        private static void send(DataPacketEncoder encoder)
        {
            byte[] packet = encoder.getBytes();
            lock (sendLock)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }

        private static void receive(object state)
        {
            NetworkStream input = (NetworkStream)state;
            try
            {
                byte[] packet;
                while ((packet = DataPacketDecoder.readPacket(input)) != null)
                {
                    DataPacketDecoder decoder = new DataPacketDecoder(packet, imSession.getAesKey(), imSession.getAesIV());
                    Waiter waiter;
                    lock (waiters)
                    {
                        waiters.TryGetValue(decoder.getMessageID(), out waiter);
                    }
                    if (waiter != null)
                    {
                        waiter.reply = decoder;
                        waiter.arrived.Set();
                        // Replies get no push handling and no ack.
                        continue;
                    }
                    try
                    {
                        // A failure in dispatching, encoding or sending is logged, and the loop
                        // continues with the next packet.
                        DataPacketEncoder ack = DispatchPushMessage.dispatchMessage(imSession, decoder);
                        // The body and the attachment are both encrypted with the session IV.
                        ack.encode(imSession.getAesKey(), imSession.getAesIV(), imSession.getAesIV());
                        // The ack reuses the push's ID, so the sender can match it.
                        ack.setMessageID(decoder.getMessageID());
                        send(ack);
                    }
                    catch (Exception e)
                    {
                        Log.Error("推送消息处理失败", e);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("连接断开", e);
            }
            input.Close();
            //唤醒这个连接上所有等待应答的线程，它们得到null
            lock (waiters)
            {
                // If connect has since replaced stream, the current waiters belong to the new
                // connection and are left waiting.
                if (input != stream) return;
                foreach (Waiter waiter in waiters.Values)
                {
                    // Set without a reply makes each transMessage return null at once instead of
                    // after the timeout.
                    waiter.arrived.Set();
                }
            }
        }
    }
}
