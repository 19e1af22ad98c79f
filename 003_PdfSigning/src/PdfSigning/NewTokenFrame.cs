/*
 * Holds a NEW_TOKEN frame (type 7), which carries an opaque token as a varint length followed by
 * that many bytes.
 */
namespace PdfSigning
{
    internal class NewTokenFrame : Frame
    {
        public NewTokenFrame()
        {
            FrameType = 7;
        }

        public NewTokenFrame(byte[] token)
        {
            FrameType = 7;
            Token = token;
        }

        public override void Read(PacketBuffer buffer)
        {
            // The varint length is narrowed to int before the bytes are read.
            int length = (int)buffer.ReadVarInt();
            Token = buffer.ReadBytes(length);
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(7);
            buffer.WriteLengthPrefixedBytes(Token);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "NEW_TOKEN: (TokenLen: ",
                Token.Length.ToString(),
                ", Token: ",
                ProtocolUtil.ToHex(Token),
                ")"
            });
        }

        public byte[] Token;
    }
}
