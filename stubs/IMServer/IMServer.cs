// Stand-in for the IM server, which can't be had. It listens on 127.0.0.1, speaks the library's
// packets, keeps files for the file protocol (1901/1902 upload, 1911/1912 download) in a folder,
// and sends each line typed on its standard input as a push, printing the acknowledgement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IMComm.client;
using IMSys;
using Newtonsoft.Json.Linq;

namespace IMServer
{
    public class IMServer
    {
        private readonly string key;
        private readonly string iv;
        private readonly string folder;
        private readonly TcpListener listener;
        private readonly List<NetworkStream> clients = new List<NetworkStream>();
        //上传中的文件地址和它应有的MD5
        private readonly Dictionary<string, string> uploads = new Dictionary<string, string>();
        private int pushCounter;

        public IMServer(int port, string key, string iv, string folder)
        {
            this.key = key;
            this.iv = iv;
            this.folder = Directory.CreateDirectory(folder).FullName;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Usage: IMServer.exe PORT KEY IV FILES_FOLDER. Each input line is a JSON array of push
        /// messages (sent as {"mi": counter, "ms": array}) or a whole JSON object to send as the
        /// push; "plain " before the line sends it unencrypted.
        /// </summary>
        public static void Main(string[] args)
        {
            IMServer server = new IMServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                bool plain = line.StartsWith("plain ");
                try
                {
                    JToken input = JToken.Parse(plain ? line.Substring(6) : line);
                    server.publish(input as JObject ?? new JObject { ["mi"] = ++server.pushCounter, ["ms"] = input }, !plain);
                }
                catch (Exception e)
                {
                    Console.WriteLine("not sent: " + e.Message);
                }
            }
        }

        public void start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client.GetStream());
                    new Thread(() => serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends a PUBLISH to every connected client.
        /// </summary>
        public void publish(JObject body, bool encrypt)
        {
            DataPacketEncoder encoder = new DataPacketEncoder(MessageType.PUBLISH, false, body, null);
            if (encrypt) encoder.encode(key, iv, iv);
            encoder.setMessageID(LYUUID.randomUUID());
            lock (clients) clients.ForEach(client => send(client, encoder));
        }

        private static void send(NetworkStream client, DataPacketEncoder encoder)
        {
            byte[] packet = encoder.getBytes();
            lock (client) client.Write(packet, 0, packet.Length);
        }

        private void serve(NetworkStream client)
        {
            try
            {
                byte[] packet;
                while ((packet = DataPacketDecoder.readPacket(client)) != null)
                {
                    DataPacketDecoder request = new DataPacketDecoder(packet, key, iv);
                    if (request.getMessageType() == MessageType.PUBACK)
                    {
                        Console.WriteLine("PUBACK " + request.getJObject().ToString(Newtonsoft.Json.Formatting.None));
                        continue;
                    }
                    byte[] attachment = null;
                    JObject reply = fileOperation(request.getJObject(), request.getAttachment(), ref attachment);
                    DataPacketEncoder encoder = new DataPacketEncoder(request.getMessageType().getMapMessageType(), true, reply, attachment);
                    encoder.encode(key, iv, iv);
                    encoder.setMessageID(request.getMessageID());
                    send(client, encoder);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection ended: " + e.Message);
            }
            lock (clients) clients.Remove(client);
        }

        private JObject fileOperation(JObject request, byte[] data, ref byte[] attachment)
        {
            JObject ct = (JObject)request["ct"];
            switch ((int)request["cd"])
            {
                case 1901:
                    {
                        string uri = "/files/" + Guid.NewGuid().ToString("N") + "." + ct["ft"];
                        File.WriteAllBytes(pathOf(uri), new byte[0]);
                        lock (uploads) uploads[uri] = (string)ct["m5"];
                        return new JObject { ["ak"] = 0, ["ct"] = new JObject { ["fu"] = uri } };
                    }
                case 1902:
                    {
                        string path = pathOf((string)ct["fu"]);
                        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Write))
                        {
                            file.Position = (long)ct["fo"];
                            file.Write(data, 0, data.Length);
                        }
                        string m5 = null;
                        lock (uploads) uploads.TryGetValue((string)ct["fu"], out m5);
                        bool wrong = (int?)ct["ed"] == 1 && SysHandler.getMD5Fileinfo(File.ReadAllBytes(path)) != m5;
                        return new JObject { ["ak"] = wrong ? 1 : 0 };
                    }
                case 1911:
                    {
                        string path = find((string)ct["fu"]);
                        if (path == null) return new JObject { ["ak"] = 1 };
                        byte[] content = File.ReadAllBytes(path);
                        return new JObject { ["ak"] = 0, ["ct"] = new JObject { ["ft"] = Path.GetExtension(path).TrimStart('.'),
                            ["fs"] = content.Length, ["m5"] = SysHandler.getMD5Fileinfo(content) } };
                    }
                case 1912:
                    {
                        string path = find((string)ct["fu"]);
                        if (path == null) return new JObject { ["ak"] = 1 };
                        using (FileStream file = File.OpenRead(path))
                        {
                            file.Position = (long)ct["fo"];
                            attachment = new byte[Math.Max(0, Math.Min((long)ct["ss"], file.Length - file.Position))];
                            file.Read(attachment, 0, attachment.Length);
                        }
                        return new JObject { ["ak"] = 0, ["ct"] = new JObject { ["ss"] = attachment.Length } };
                    }
                default:
                    return new JObject { ["ak"] = 1 };
            }
        }

        private string pathOf(string uri)
        {
            return Path.Combine(folder, uri.Split('/').Last());
        }

        //地址最后一段的文件，或再加一个扩展名的文件
        private string find(string uri)
        {
            string path = pathOf(uri);
            if (File.Exists(path)) return path;
            return Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault();
        }
    }
}
