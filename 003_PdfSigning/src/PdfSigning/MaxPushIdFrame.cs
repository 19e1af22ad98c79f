/*
 * Models the MAX_PUSH_ID frame (type 13), whose payload is one variable-length integer.
 * EncodePayload and DecodePayload convert between maxPushId and the payload when WriteTo and
 * LoadPayload call them.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧13
    /// </summary>
    internal class MaxPushIdFrame : Http3Frame
    {
        //帧信息
        private long maxPushId = -1L;  //MAX_PUSH_ID

        /// <summary>
        /// 构造函数
        /// </summary>
        public MaxPushIdFrame() {
            // The frame type is set from the shared constant, the same value ReadFrame switches on
            // to create this class.
            FrameType = MaxPushIdFrameType;
        }

        /// <summary>
        /// 获取MAX_PUSH_ID
        /// </summary>
        public long GetMaxPushId() {
            return maxPushId;
        }

        /// <summary>
        /// 设置MAX_PUSH_ID
        /// </summary>
        /// <param name="id">MAX_PUSH_ID</param>
        public void SetMaxPushId(long id) {
            maxPushId = id;
        }

        /// <summary>
        /// 序列化该帧
        /// </summary>
        protected internal override void EncodePayload() {
            PacketBuffer buffer = new PacketBuffer();
            // The varint is the whole payload, with no length of its own.
            buffer.WriteVarInt(maxPushId);  //MAX_PUSH_ID
            SetPayload(buffer.ToArray());
        }

        /// <summary>
        /// 反序列化该帧
        /// </summary>
        protected internal override void DecodePayload() {
            PacketBuffer buffer = new PacketBuffer(Payload2);
            // Called only for a non-empty payload, so an empty one leaves maxPushId at -1; any
            // bytes after the varint are ignored.
            maxPushId = buffer.ReadVarInt();  //MAX_PUSH_ID
        }

        /// <summary>
        /// 输出自身信息
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.MaxPushId] Length(" + Payload2.Length
                    + "), PushId(" + maxPushId + ")");
            return builder.ToString();
        }
    }
}
