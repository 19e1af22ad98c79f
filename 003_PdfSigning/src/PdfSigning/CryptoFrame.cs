/*
 * Holds a CRYPTO frame (type 6): a chunk of handshake bytes at a given offset, read and written as
 * an offset varint followed by a length-prefixed byte array.
 */
namespace PdfSigning
{
    internal class CryptoFrame : Frame
    {
        public CryptoFrame()
        {
            FrameType = 6;
        }

        public CryptoFrame(long offset, byte[] data)
        {
            FrameType = 6;
            Offset = offset;
            Data = data;
        }

        public override void Read(PacketBuffer buffer)
        {
            Offset = buffer.ReadVarInt();
            long length = buffer.ReadVarInt();
            // The length is narrowed to int, and Data holds exactly that many bytes.
            Data = buffer.ReadBytes((int)length);
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(6);
            buffer.WriteVarInt(Offset);
            buffer.WriteLengthPrefixedBytes(Data);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "CRYPTO: (Offset: ",
                Offset.ToString(),
                ", Length: ",
                Data.Length.ToString(),
                ")"
            });
        }

        public long Offset;

        public byte[] Data;
    }
}
