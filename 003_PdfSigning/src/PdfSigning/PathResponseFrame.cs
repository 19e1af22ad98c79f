/*
 * Holds a PATH_RESPONSE frame (type 27), whose payload is a fixed 8 bytes with no length prefix.
 * Read always takes 8 bytes, while Write emits ResponseData as given.
 */
namespace PdfSigning
{
    internal class PathResponseFrame : Frame
    {
        public PathResponseFrame()
        {
            FrameType = 27;
        }

        public PathResponseFrame(byte[] responseData)
        {
            FrameType = 27;
            ResponseData = responseData;
        }

        public override void Read(PacketBuffer buffer)
        {
            ResponseData = buffer.ReadBytes(8);
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(27);
            buffer.WriteBytes(ResponseData);
        }

        public override string ToString()
        {
            return string.Concat("PATH_RESPONSE: (Data: ", ProtocolUtil.ToHex(ResponseData), ")");
        }

        public byte[] ResponseData;
    }
}
