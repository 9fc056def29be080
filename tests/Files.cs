using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IMComm.client;
using IMComm.remotecall;
using IMSys;
using Xunit;

namespace IMComm.Tests
{
    /// <summary>
    /// The stand-in server in this process, a connection to it, both DownFileTask threads and a
    /// fresh image folder; the events of DownFileTask are collected.
    /// </summary>
    public class Files : Pushes
    {
        public static readonly string ServerFiles = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private static readonly int port = freePort();
        protected readonly BlockingCollection<object[]> events = new BlockingCollection<object[]>();

        static Files()
        {
            new IMServer.IMServer(port, Key, IV, ServerFiles).start();
            DownFileTask.startdownfile();
            DownFileTask.updateLoadFile();
        }

        private static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        public Files()
        {
            FileHandler.HeaderImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            MessageDispatcher.imSession = session;
            MessageDispatcher.connect("127.0.0.1", port);
            DownFileTask.OnDownEvent += collect;
            DownFileTask.OnQueryFriendsPic += collect;
            DownFileTask.OnGroupChatPic += collect;
            DownFileTask.OnUpLoadEvent += collect;
            DownFileTask.OnUpLoadAbEvent += collect;
        }

        public override void Dispose()
        {
            DownFileTask.OnDownEvent -= collect;
            DownFileTask.OnQueryFriendsPic -= collect;
            DownFileTask.OnGroupChatPic -= collect;
            DownFileTask.OnUpLoadEvent -= collect;
            DownFileTask.OnUpLoadAbEvent -= collect;
            base.Dispose();
        }

        private void collect(int filetype, Hashtable hashtable) { events.Add(new object[] { filetype, hashtable }); }
        private void collect(string msg, string url) { events.Add(new object[] { msg, url }); }

        /// <summary>
        /// The next event. A queue thread resets its event just before it waits, so a Set that
        /// falls in between is lost: both events are set again while this waits.
        /// </summary>
        protected object[] NextEvent()
        {
            object[] next = null;
            bool taken = SpinWait.SpinUntil(() =>
            {
                DownFileTask.downfileEvent.Set();
                DownFileTask.uploadfileEvent.Set();
                return events.TryTake(out next, 200);
            }, 20000);
            Assert.True(taken, "no event; slots " + DownFileTask.downcount + ", queued " + DownFileTask.downfileQueue.Count + ", names " + string.Join(" ", DownFileTask.filenameLst));
            return next;
        }

        /// <summary>
        /// Puts the table on the download queue and returns the event it raises.
        /// </summary>
        protected object[] Download(params string[] keysAndValues)
        {
            Hashtable table = new Hashtable();
            for (int i = 0; i < keysAndValues.Length; i += 2) table[keysAndValues[i]] = keysAndValues[i + 1];
            DownFileTask.downfileQueue.Enqueue(table);
            DownFileTask.downfileEvent.Set();
            return NextEvent();
        }

        /// <summary>
        /// A new file on the stand-in; returns its name without the extension.
        /// </summary>
        protected static string ServerFile(string extension, byte[] content)
        {
            string name = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(ServerFiles, name + extension), content);
            return name;
        }
    }
}
