/*
 * Models the HEADERS frame (type 1) as an opaque byte payload. SetData stores the given bytes and
 * GetData returns them. With no EncodePayload override, WriteTo sends the bytes unchanged, so any
 * field encoding has to happen before SetData.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧1
    /// </summary>
    internal class HeadersFrame : Http3Frame
    {

        /// <summary>
        /// 帧类型
        /// </summary>
        public HeadersFrame() {
            FrameType = 0x1;
        }

        /// <summary>
        /// 获取HTTP数据包数组
        /// </summary>
        public byte[] GetData() {
            return Payload2;
        }

        /// <summary>
        /// 将HTTP数据包数组赋给HEades
        /// </summary>
        /// <param name="bytes">HTTP数据包数组</param>
        public void SetData(byte[] bytes) {
            SetPayload(bytes);
        }

        /// <summary>
        /// 打印头
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.Headers] Length(" + Payload2.Length
                    + "), EncodedFieldSection(" + StringUtil.ToHexString(Payload2) + ")");
            return builder.ToString();
        }

    }
}
