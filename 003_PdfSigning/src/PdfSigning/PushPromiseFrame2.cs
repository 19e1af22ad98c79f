/*
 * Models the PUSH_PROMISE frame (type 5), whose payload is a variable-length push ID followed
 * directly by an encoded field section. EncodePayload joins the two into one array before WriteTo
 * sends it, and DecodePayload splits a received payload back into pushId and the section.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧5
    /// </summary>
    internal class PushPromiseFrame2 : Http3Frame
    {
        //帧信息
        private long pushId = -1L;  //推送ID
        /// <summary>
        /// The empty-array default lets EncodePayload and ToString read Length directly; both rely
        /// on this field never being null.
        /// </summary>
        private byte[] encodedFieldSection = SecurityProviderBase.EmptyBytes;  //编码后的字段段

        /// <summary>
        /// 构造函数
        /// </summary>
        public PushPromiseFrame2() {
            FrameType = 5L;
        }

        /// <summary>
        /// 获取推送ID
        /// </summary>
        public long GetPushId() {
            return pushId;
        }

        /// <summary>
        /// 设置推送ID
        /// </summary>
        /// <param name="id">推送ID</param>
        public void SetPushId(long id) {
            pushId = id;
        }

        /// <summary>
        /// 获取编码后的字段段
        /// </summary>
        public byte[] GetEncodedFieldSection() {
            return encodedFieldSection;
        }

        /// <summary>
        /// 设置编码后的字段段
        /// </summary>
        /// <param name="fieldSection">编码后的字段段</param>
        public void SetEncodedFieldSection(byte[] fieldSection) {
            encodedFieldSection = fieldSection;
        }

        /// <summary>
        /// 序列化该帧
        /// </summary>
        protected internal override void EncodePayload() {
            PacketBuffer buffer = new PacketBuffer();
            buffer.WriteVarInt(pushId);
            // The section gets no length of its own and runs to the end of the payload, so it has
            // to come last. A push ID varint of n bytes and a 10-byte section give an (n +
            // 10)-byte payload.
            byte[] head = buffer.ToArray();
            byte[] payload = new byte[head.Length + encodedFieldSection.Length];
            Buffer.BlockCopy(head, 0, payload, 0, head.Length);
            Buffer.BlockCopy(encodedFieldSection, 0, payload, head.Length, encodedFieldSection.Length);
            SetPayload(payload);
        }

        /// <summary>
        /// 反序列化该帧
        /// </summary>
        protected internal override void DecodePayload() {
            PacketBuffer buffer = new PacketBuffer(Payload2);
            pushId = buffer.ReadVarInt();
            // Everything after the push ID varint is taken as the field section, which may be
            // empty.
            encodedFieldSection = buffer.ReadBytes(buffer.GetRemaining());
        }

        /// <summary>
        /// 输出推送ID和编码后的字段段
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.PushPromiseFrame] Length(" + Payload2.Length + "), PushId("
                    + pushId + "), EncodedFieldSection(" + StringUtil.ToHexString(encodedFieldSection) + ")");
            return builder.ToString();
        }
    }
}
