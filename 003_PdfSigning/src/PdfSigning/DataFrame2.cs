/*
 * Models the DATA frame (type 0), whose payload is the raw body bytes. It has no EncodePayload
 * override, so Http3Frame.WriteTo writes the bytes given to SetData unchanged.
 */
using System.Text;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// 该类对应HTTP帧0
    /// </summary>
    internal class DataFrame2 : Http3Frame
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public DataFrame2() {
            FrameType = 0x0;
        }

        /// <summary>
        /// 返回帧数据
        /// </summary>
        public byte[] GetData() {
            return Payload2;
        }

        public void SetData(byte[] bytes) {
            SetPayload(bytes);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[Http3.Data] Length(" + Payload2.Length + "), Payload("
                    + StringUtil.ToHexString(Payload2) + ")");
            return builder.ToString();
        }

    }
}
