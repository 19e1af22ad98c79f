/*
 * Models the CANCEL_PUSH frame (type 3), whose payload is a single variable-length integer holding
 * a push ID. Http3Frame.WriteTo calls EncodePayload to rebuild the payload from pushId before
 * writing, and LoadPayload calls DecodePayload to read pushId back from received bytes.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧3
    /// </summary>
    internal class CancelPushFrame : Http3Frame
    {
        //帧信息
        private long pushId = -1L;  //将要取消的推送的ID

        /// <summary>
        /// 构造函数
        /// </summary>
        public CancelPushFrame() {
            FrameType = 0x3;
        }

        /// <summary>
        /// 获取将要取消的推送的ID
        /// </summary>
        public long GetPushId() {
            return pushId;
        }

        /// <summary>
        /// 设置将要取消的推送的ID
        /// </summary>
        /// <param name="id">将要取消的推送的ID</param>
        public void SetPushId(long id) {
            pushId = id;
        }

        /// <summary>
        /// 序列化该帧
        /// </summary>
        protected internal override void EncodePayload() {
            PacketBuffer buffer = new PacketBuffer();
            // The varint is the whole payload, with no length of its own; WriteTo adds the frame
            // length around it.
            buffer.WriteVarInt(pushId);  //将要取消的推送的ID
            base.SetPayload(buffer.ToArray());
        }



        /// <summary>
        /// 反序列化该帧
        /// </summary>
        protected internal override void DecodePayload() {
            PacketBuffer buffer = new PacketBuffer(Payload2);
            // Runs only for a non-empty payload, so an empty frame leaves pushId at -1; any bytes
            // after the first varint are ignored.
            pushId = buffer.ReadVarInt();  //将要取消的推送的ID
        }

        /// <summary>
        /// 输出取消的推送的ID
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.CancelPush] Length(" + Payload2.Length + "), PushId("
                    + pushId + ")");
            return builder.ToString();
        }
    }
}
