/*
 * Holds a PATH_CHALLENGE frame (type 26), whose payload is a fixed 8 bytes with no length prefix.
 * Read always takes 8 bytes, while Write emits ChallengeData as given.
 */
namespace PdfSigning
{
    internal class PathChallengeFrame : Frame
    {
        public PathChallengeFrame()
        {
            FrameType = 26;
        }

        public PathChallengeFrame(byte[] challengeData)
        {
            FrameType = 26;
            ChallengeData = challengeData;
        }

        public override void Read(PacketBuffer buffer)
        {
            ChallengeData = buffer.ReadBytes(8);
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(26);
            buffer.WriteBytes(ChallengeData);
        }

        public override string ToString()
        {
            return string.Concat("PATH_CHALLENGE: (Data: ", ProtocolUtil.ToHex(ChallengeData), ")");
        }

        public byte[] ChallengeData;
    }
}
