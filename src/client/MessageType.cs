/*
 * Closed set of packet types. Each type is a static instance holding its one-byte wire code and
 * the code of the type that answers it. valueOf searches the all array and returns null for an
 * unknown code, so mapCode 0, which no type has, means there is no answer type.
 */
namespace IMComm.client
{
    /// <summary>
    /// 数据包类型：每种类型一个静态实例，带线路代码和应答类型
    /// </summary>
    public class MessageType
    {
        public static readonly MessageType PUBLISH = new MessageType(3, 4);
        public static readonly MessageType PUBACK = new MessageType(4, 0);
        public static readonly MessageType FILEOPERREQ = new MessageType(9, 10);
        public static readonly MessageType FILEOPERRESP = new MessageType(10, 0);
        /// <summary>
        /// Static fields initialise in textual order, so this array must come after the instances
        /// it lists, or it would hold nulls. It must also list every instance for valueOf to find
        /// it.
        /// </summary>
        private static readonly MessageType[] all = { PUBLISH, PUBACK, FILEOPERREQ, FILEOPERRESP };

        private readonly byte code;
        private readonly byte mapCode;

        private MessageType(byte code, byte mapCode)
        {
            this.code = code;
            this.mapCode = mapCode;
        }

        public byte getCode() { return code; }

        /// <summary>
        /// 应答包的类型，没有应答时为null
        /// </summary>
        public MessageType getMapMessageType()
        {
            // For PUBLISH, mapCode 4 resolves to PUBACK.
            return valueOf(mapCode);
        }

        public static MessageType valueOf(byte code)
        {
            foreach (MessageType type in all)
            {
                if (type.code == code) return type;
            }
            return null;
        }
    }
}
