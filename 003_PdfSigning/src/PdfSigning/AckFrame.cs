/*
 * Encodes and decodes QUIC ACK frames. The acknowledged packet numbers are kept as a flat array of
 * [smallest, largest] pairs, ordered from the highest range down. Read turns the wire form
 * (largest, delay, range count, first range, then gap/length pairs) into absolute bounds, and
 * Write turns them back, so both depend on the ranges being descending and not overlapping. The
 * static helpers measure how many ranges fit in a byte budget and scale delay values by a
 * power-of-two exponent.
 */
namespace PdfSigning
{
    internal class AckFrame : Frame
    {
        public AckFrame()
        {
            FrameType = 2;
        }

        public override bool IsAckEliciting()
        {
            // Returns false, so receiving an ACK on its own never calls for an acknowledgement in
            // return.
            return false;
        }

        public override void Read(PacketBuffer buffer)
        {
            long largest = buffer.ReadVarInt();
            AckDelay = (int)buffer.ReadVarInt();
            long rangeCountValue = buffer.ReadVarInt();
            // Each further range needs at least two varint bytes (a gap and a length). A count
            // above half of the remaining bytes can't be real and is rejected before it sizes the
            // array.
            if (rangeCountValue < 0L || rangeCountValue > (long)(buffer.GetRemaining() / 2))
            {
                throw new PdfException(-1, "Invalid ACK range count: " + rangeCountValue.ToString());
            }
            int rangeCount = (int)rangeCountValue;
            int firstRange = (int)buffer.ReadVarInt();
            // Two slots per extra range, plus two for the first range.
            AckRanges = new long[2 + rangeCount * 2];
            long smallest = largest - firstRange;
            AckRanges[0] = smallest;
            AckRanges[1] = largest;
            for (int i = 1; i <= rangeCount; i++)
            {
                int gap = (int)buffer.ReadVarInt();
                int rangeLength = (int)buffer.ReadVarInt();
                // A gap counts the skipped packets below the previous smallest, so the next
                // largest is previous smallest minus gap minus 2. Example: largest 100 with first
                // range 5 gives [95,100]; then gap 3 and length 2 give largest 95-3-2=90, hence
                // [88,90].
                largest = smallest - gap - 2;
                smallest = largest - rangeLength;
                AckRanges[i * 2] = smallest;
                AckRanges[i * 2 + 1] = largest;
            }
        }

        public override void Write(PacketBuffer buffer)
        {
            // Always writes type 2, whatever FrameType holds.
            buffer.WriteByte(2);
            buffer.WriteVarInt(AckRanges[1]);
            buffer.WriteVarInt((long)AckDelay);
            // The count leaves out the first range: an array of 6 entries writes 2.
            buffer.WriteVarInt((long)(AckRanges.Length / 2 - 1));
            buffer.WriteVarInt((long)(int)(AckRanges[1] - AckRanges[0]));
            for (int i = 2; i < AckRanges.Length; i += 2)
            {
                // Reverses the Read arithmetic: for [95,100] followed by [88,90], gap = 95-90-2 =
                // 3 and length = 90-88 = 2.
                long gap = AckRanges[i - 2] - AckRanges[i + 1] - 2;
                long rangeLength = AckRanges[i + 1] - AckRanges[i];
                buffer.WriteVarInt(gap);
                buffer.WriteVarInt(rangeLength);
            }
        }

        public string ToString2()
        {
            string text = "";
            if (AckRanges.Length != 0)
            {
                for (int i = 0; i < AckRanges.Length; i += 2)
                {
                    text = string.Concat(new string[]
                    {
                        text,
                        "[",
                        AckRanges[i].ToString(),
                        ",",
                        AckRanges[i + 1].ToString(),
                        "] "
                    });
                }
            }
            return string.Concat(new string[]
            {
                "ACK: (AckDelay: ",
                AckDelay.ToString(),
                ", AckRangeCount:",
                (AckRanges.Length / 2).ToString(),
                ", AckRanges:",
                text,
                ")"
            });
        }

        public static int CountRangesThatFit(long[] ranges, long ackDelay)
        {
            // The size starts with the type byte, the largest number, the delay, a fixed 8 and the
            // first range length, then adds each gap/length pair. Counting stops at the first pair
            // that brings the total to 1200 or more, so the result is how many leading ranges fit,
            // the first one included.
            int size = 1 + PacketBuffer.VarIntLength(ranges[1]) + PacketBuffer.VarIntLength(ackDelay) + 8 + PacketBuffer.VarIntLength((long)((int)(ranges[1] - ranges[0])));
            int count = 1;
            for (int i = 2; i < ranges.Length; i += 2)
            {
                long gap = ranges[i - 2] - ranges[i + 1] - 2L;
                long rangeLength = ranges[i + 1] - ranges[i];
                size += PacketBuffer.VarIntLength(gap);
                size += PacketBuffer.VarIntLength(rangeLength);
                if (size >= 1200)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        public long GetLargestAcked()
        {
            return AckRanges[1];
        }

        public long GetSmallestAcked()
        {
            // The last pair holds the lowest range, so its first entry is the smallest
            // acknowledged number.
            return AckRanges[AckRanges.Length - 2];
        }

        public static long ToAckDelayUnits(long value, int exponent)
        {
            // Integer scaling that truncates: value 3 with exponent 3 gives 3000/8 = 375, and
            // FromAckDelayUnits(375, 3) gives 375*8/1000 = 3.
            return value * 1000L / (long)(1 << exponent);
        }

        public static long FromAckDelayUnits(long value, int exponent)
        {
            return value * (long)(1 << exponent) / 1000L;
        }

        public bool ContainsPacket(long packetNumber)
        {
            // Ranges run from highest to lowest. Once the number is above a range's largest, no
            // later range can hold it, so the search stops early.
            for (int i = 0; i < AckRanges.Length; i += 2)
            {
                long smallest = AckRanges[i];
                long largest = AckRanges[i + 1];
                if (packetNumber >= smallest && packetNumber <= largest)
                {
                    return true;
                }
                if (packetNumber > largest)
                {
                    return false;
                }
            }
            return false;
        }

        public int AckDelay;

        public long[] AckRanges;
    }
}
