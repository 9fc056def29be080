/*
 * Splits a received frame into its fields and decrypts them on demand. readPacket reads the
 * four-byte length prefix written by DataPacketEncoder.getBytes, then exactly that many bytes, and
 * the constructor parses those bytes in the encoder's field order. getJObject and getAttachment
 * decrypt with the session key and IV only when the encrypt flag is set.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace IMComm.client
{
    /// <summary>
    /// 解包：读出DataPacketEncoder组的包，用会话的AES密钥解密json和附件
    /// </summary>
    public class DataPacketDecoder
    {
        private MessageType messageType;
        private byte flags;
        private string messageID;
        private byte[] body;
        private byte[] attachment;
        private string key;
        private string iv;

        /// <param name="packet">去掉长度前缀的数据包</param>
        public DataPacketDecoder(byte[] packet, string key, string iv)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
            messageType = MessageType.valueOf(reader.ReadByte());
            flags = reader.ReadByte();
            // ReadString reads the length-prefixed UTF-8 string that BinaryWriter.Write(string)
            // produces on the encoder side.
            messageID = reader.ReadString();
            body = reader.ReadBytes(reader.ReadInt32());
            attachment = reader.ReadBytes(reader.ReadInt32());
            this.key = key;
            this.iv = iv;
        }

        /// <summary>
        /// 从流中读一个数据包，连接关闭时返回null
        /// </summary>
        public static byte[] readPacket(Stream stream)
        {
            byte[] head = readFully(stream, 4);
            // The prefix counts the bytes after itself, so a prefix of 40 makes the next 40 bytes
            // one packet.
            return head == null ? null : readFully(stream, System.BitConverter.ToInt32(head, 0));
        }

        private static byte[] readFully(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            // Stream.Read can return fewer bytes than asked for, so the loop repeats until the
            // buffer is full. A return of zero means the peer closed, and a partly read packet is
            // then dropped as null.
            for (int read = 0, n; read < length; read += n)
            {
                n = stream.Read(buffer, read, length - read);
                if (n <= 0) return null;
            }
            return buffer;
        }

        public MessageType getMessageType() { return messageType; }
        public string getMessageID() { return messageID; }
        public bool isEncrypt() { return (flags & DataPacketEncoder.FLAG_ENCRYPT) != 0; }

        public JObject getJObject()
        {
            // Decryption uses the same key and IV pair the sender used to encrypt.
            byte[] json = isEncrypt() ? DataPacketEncoder.crypt(body, key, iv, false) : body;
            return JObject.Parse(Encoding.UTF8.GetString(json));
        }

        public byte[] getAttachment()
        {
            return isEncrypt() ? DataPacketEncoder.crypt(attachment, key, iv, false) : attachment;
        }
    }
}
