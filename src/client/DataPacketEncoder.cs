/*
 * Builds one outgoing frame. The constructor serialises the JSON compactly to UTF-8 and keeps the
 * attachment. encode, when called, replaces both with AES ciphertext and sets the encrypt flag.
 * getBytes then writes every field with BinaryWriter and fills in the leading length. The calls go
 * constructor, optional encode, setMessageID, getBytes, because getBytes writes whatever state is
 * present at that point.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IMComm.client
{
    /// <summary>
    /// 组包：类型、标志、消息ID、json和附件，encode之后json和附件用AES加密。
    /// 包格式：长度(int) 类型(byte) 标志(byte) 消息ID(string) json长度(int) json 附件长度(int) 附件
    /// </summary>
    public class DataPacketEncoder
    {
        /// <summary>
        /// The flags are bits ORed into one byte, so an encrypted reply carries 3.
        /// </summary>
        internal const byte FLAG_ENCRYPT = 1;
        internal const byte FLAG_REPLY = 2;

        private MessageType messageType;
        private bool reply;
        private bool encrypt;
        private string messageID = "";
        private byte[] body;
        private byte[] attachment;

        public DataPacketEncoder(MessageType messageType, bool reply, JObject json, byte[] attachment)
        {
            this.messageType = messageType;
            this.reply = reply;
            this.body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            // A null attachment becomes an empty array, so getBytes writes a length of 0 for it.
            this.attachment = attachment ?? new byte[0];
        }

        /// <summary>
        /// AES加密json(key, iv)和附件(key, iv2)
        /// </summary>
        public void encode(string key, string iv, string iv2)
        {
            body = crypt(body, key, iv, true);
            // An empty attachment still encrypts; with the default PKCS7 padding it becomes one
            // 16-byte block.
            attachment = crypt(attachment, key, iv2, true);
            encrypt = true;
        }

        public void setMessageID(string messageID) { this.messageID = messageID; }
        public string getMessageID() { return messageID; }

        /// <summary>
        /// 发送用的完整数据包，消息ID在此时写入
        /// </summary>
        public byte[] getBytes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
            // A zero placeholder reserves the length slot, which is overwritten once the total
            // size is known.
            writer.Write(0);
            writer.Write(messageType.getCode());
            writer.Write((byte)((encrypt ? FLAG_ENCRYPT : 0) | (reply ? FLAG_REPLY : 0)));
            writer.Write(messageID);
            writer.Write(body.Length);
            writer.Write(body);
            writer.Write(attachment.Length);
            writer.Write(attachment);
            writer.Seek(0, SeekOrigin.Begin);
            // The length excludes its own four bytes, so a 36-byte stream gets the value 32.
            writer.Write((int)stream.Length - 4);
            writer.Flush();
            return stream.ToArray();
        }

        internal static byte[] crypt(byte[] data, string key, string iv, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                // The UTF-8 key must be 16, 24 or 32 bytes and the IV must be 16 bytes, or the
                // setters throw. Aes defaults to CBC mode with PKCS7 padding.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);
                ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
