/*
 * Models the GOAWAY frame (type 7), whose payload is one variable-length integer holding a stream
 * or push ID. WriteTo rebuilds the payload from streamId through EncodePayload, and LoadPayload
 * reads streamId back through DecodePayload.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧7
    /// </summary>
    internal class GoAwayFrame2 : Http3Frame
    {
        //帧信息
        private long streamId = -1L;  //取消的推送ID或流ID

        /// <summary>
        /// 构造函数
        /// </summary>
        public GoAwayFrame2() {
            FrameType = 0x7;
        }

        /// <summary>
        /// 获取取消的推送ID或流ID
        /// </summary>
        public long GetStreamId() {
            return streamId;
        }

        /// <summary>
        /// 设置取消的推送ID或流ID
        /// </summary>
        /// <param name="id">取消的推送ID或流ID</param>
        public void SetStreamId(long id) {
            streamId = id;
        }

        /// <summary>
        /// 序列化该帧
        /// </summary>
        protected internal override void EncodePayload() {
            PacketBuffer buffer = new PacketBuffer();
            // The varint is written with no extra length field; WriteTo adds the frame length
            // around the whole payload.
            buffer.WriteVarInt(streamId);
            SetPayload(buffer.ToArray());
        }

        /// <summary>
        /// 反序列化该帧
        /// </summary>
        protected internal override void DecodePayload() {
            PacketBuffer buffer = new PacketBuffer(Payload2);
            // Runs only for a non-empty payload, so streamId stays -1 when the frame carried none;
            // any bytes after the first varint are ignored.
            streamId = buffer.ReadVarInt();
        }

        /// <summary>
        /// 输出取消的推送ID或流ID
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.Goaway] Length(" + Payload2.Length
                    + "), PushId/StreamId(" + streamId + ")");
            return builder.ToString();
        }
    }
}
