/*
 * Models the SETTINGS frame (type 4), whose payload is a run of identifier/value pairs, each a
 * variable-length integer. Three settings are known: maximum field section size (0x6), QPACK
 * maximum table capacity (0x1) and QPACK blocked streams (0x7). EncodePayload writes a pair only
 * when its value is in use, and DecodePayload overwrites a field only for a pair it finds, so
 * absent settings keep their defaults.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧4
    /// </summary>
    internal class SettingsFrame2 : Http3Frame
    {
        /// <summary>
        /// 标识符：发送端支持的字段段最大长度
        /// </summary>
        private const int MaxFieldSectionSizeId = 0x6;

        /// <summary>
        /// 标识符：QPACK最大动态表容量
        /// </summary>
        private const int QpackMaxTableCapacityId = 0x1;

        /// <summary>
        /// 标注符：QPACK阻塞最大流数量
        /// </summary>
        private const int QpackBlockedStreamsId = 0x7;

        //帧信息
        private long maxFieldSectionSize = -1L;  //MAX_FIELD_SECTION_SIZE
        /// <summary>
        /// A value of 0 means no dynamic table; because EncodePayload skips 0, the setting is then
        /// left out of the frame.
        /// </summary>
        private long qpackMaxTableCapacity = 0L;  //QPACK_MAX_TABLE_CAPACITY
        /// <summary>
        /// Starts at 10, so a received frame without this setting still reports 10 rather than 0.
        /// </summary>
        private long qpackBlockedStreams = 10L;  //QPACK_BLOCKED_STREAMS

        /// <summary>
        /// 构造函数
        /// </summary>
        public SettingsFrame2() {
            FrameType = 0x4;
        }

        /// <summary>
        /// 获取发送端支持的字段段最大长度
        /// </summary>
        public long GetMaxFieldSectionSize() {
            return maxFieldSectionSize;
        }

        /// <summary>
        /// 设置发送端支持的字段段最大长度
        /// </summary>
        /// <param name="size">发送端支持的字段段最大长度</param>
        public void SetMaxFieldSectionSize(long size) {
            maxFieldSectionSize = size;
        }

        /// <summary>
        /// 获取QPACK最大动态表容量
        /// </summary>
        public long GetQpackMaxTableCapacity() {
            return qpackMaxTableCapacity;
        }

        /// <summary>
        /// 设置QPACK最大动态表容量
        /// </summary>
        /// <param name="capacity">QPACK最大动态表容量</param>
        public void SetQpackMaxTableCapacity(long capacity) {
            qpackMaxTableCapacity = capacity;
        }

        /// <summary>
        /// 获取QPACK阻塞最大流数量
        /// </summary>
        public long GetQpackMaxBlockedStreams() {
            return qpackBlockedStreams;
        }

        /// <summary>
        /// 设置QPACK阻塞最大流数量
        /// </summary>
        /// <param name="streams">QPACK阻塞最大流数量</param>
        public void SetQpackMaxBlockedStreams(long streams) {
            qpackBlockedStreams = streams;
        }

        /// <summary>
        /// 序列化该帧
        /// </summary>
        protected internal override void EncodePayload() {
            PacketBuffer buffer = new PacketBuffer();
            // The default -1 leaves this setting out; 0 and above are sent.
            if (maxFieldSectionSize >= 0) {
                buffer.WriteVarInt(MaxFieldSectionSizeId);  //发送端支持的字段段最大长度
                buffer.WriteVarInt(maxFieldSectionSize);
            }
            // Example: capacity 4096 and blocked streams 16, with no field section size, give the
            // pairs (1, 4096) and (7, 16), in this fixed order.
            if (qpackMaxTableCapacity > 0) {
                buffer.WriteVarInt(QpackMaxTableCapacityId);  //QPACK最大动态表容量
                buffer.WriteVarInt(qpackMaxTableCapacity);
            }
            // The default of 10 is written unless it has been set to 0 or below.
            if (qpackBlockedStreams > 0) {
                buffer.WriteVarInt(QpackBlockedStreamsId);  //QPACK阻塞最大流数量
                buffer.WriteVarInt(qpackBlockedStreams);
            }
            // With every setting left out the payload is empty, and WriteTo still sends the frame
            // with length 0.
            SetPayload(buffer.ToArray());
        }

        /// <summary>
        /// 反序列化该帧
        /// </summary>
        protected internal override void DecodePayload() {
            PacketBuffer buffer = new PacketBuffer(Payload2);
            while (buffer.GetRemaining() > 0) {
                // Identifier and value are always read together, so an unknown identifier's value
                // is consumed and dropped and the loop stays aligned on pairs.
                long identifier = buffer.ReadVarInt();
                long value = buffer.ReadVarInt();
                // A repeated identifier overwrites the earlier value, so the last pair wins.
                if (identifier == MaxFieldSectionSizeId) {
                    maxFieldSectionSize = value;
                } else if (identifier == QpackMaxTableCapacityId) {
                    qpackMaxTableCapacity = value;
                } else if (identifier == QpackBlockedStreamsId) {
                    qpackBlockedStreams = value;
                }
            }
        }

        /// <summary>
        /// 输出三个帧参数
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.Settings] Length(" + Payload2.Length + "), MaxFieldSectionSize("
                    + maxFieldSectionSize + "), ");
            builder.Append("QPackMaxTableCapacity(" + qpackMaxTableCapacity + "), QPackMaxBlockedStreams("
                    + qpackBlockedStreams + ")");
            return builder.ToString();
        }
    }
}
