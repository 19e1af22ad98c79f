/*
 * Base class and factory for QUIC frames. ParseFrames walks a payload one type byte at a time and
 * asks Create for the matching subclass. That subclass's Read then takes the frame's fields from
 * the shared PacketBuffer, so each Read must leave the position exactly at the start of the next
 * frame. Subclasses override Write to emit their own type byte and fields. GetEncodedLength
 * measures a frame by writing it into a scratch buffer.
 */
namespace PdfSigning
{
    internal class Frame
    {
        public const int Padding = 0;

        public const int Ping = 1;

        public const int Ack = 2;

        public const int AckEcn = 3;

        public const int ResetStream = 4;

        public const int StopSending = 5;

        public const int Crypto = 6;

        public const int NewToken = 7;

        public const int Stream = 8;

        public const int MaxData = 16;

        public const int MaxStreamData = 17;

        public const int MaxStreamsBidi = 18;

        public const int MaxStreamsUni = 19;

        public const int DataBlocked = 20;

        public const int StreamDataBlocked = 21;

        public const int StreamsBlockedBidi = 22;

        public const int StreamsBlockedUni = 23;

        public const int NewConnectionId = 24;

        public const int RetireConnectionId = 25;

        public const int PathChallenge = 26;

        public const int PathResponse = 27;

        public const int ConnectionCloseQuic = 28;

        public const int ConnectionCloseApp = 29;

        public const int HandshakeDone = 30;

        public int GetFrameType()
        {
            return FrameType;
        }

        /// <summary>
        /// Frames elicit an acknowledgement unless a subclass says otherwise; ACK, PADDING and
        /// CONNECTION_CLOSE override this to return false.
        /// </summary>
        public virtual bool IsAckEliciting()
        {
            return true;
        }

        /// <summary>
        /// The base Read consumes nothing. Frames with no fields beyond the type byte, and unknown
        /// types, leave the position unchanged.
        /// </summary>
        public virtual void Read(PacketBuffer buffer)
        {
        }

        public virtual void Write(PacketBuffer buffer)
        {
        }

        /// <summary>
        /// Each call costs a full encode into a new buffer.
        /// </summary>
        public virtual int GetEncodedLength()
        {
            PacketBuffer buffer = new PacketBuffer();
            Write(buffer);
            return buffer.GetDataLength();
        }

        public static Frame Create(int type)
        {
            Frame frame = null;
            switch (type)
            {
                case 0:
                    frame = new PaddingFrame();
                    break;
                case 1:
                    frame = new PingFrame();
                    break;
                // ACK frames with and without ECN share AckFrame.
                case 2:
                case 3:
                    frame = new AckFrame();
                    break;
                case 4:
                    frame = new ResetStreamFrame();
                    break;
                case 5:
                    frame = new StopSendingFrame();
                    break;
                case 6:
                    frame = new CryptoFrame();
                    break;
                case 7:
                    frame = new NewTokenFrame();
                    break;
                // Types 8 to 15 are STREAM frames; the low three bits are flags that StreamFrame
                // reads back from FrameType.
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    frame = new StreamFrame();
                    break;
                case 16:
                    frame = new MaxDataFrame();
                    break;
                case 17:
                    frame = new MaxStreamDataFrame();
                    break;
                case 18:
                case 19:
                    frame = new MaxStreamsFrame();
                    break;
                case 20:
                    frame = new DataBlockedFrame();
                    break;
                case 21:
                    frame = new StreamDataBlockedFrame();
                    break;
                case 22:
                case 23:
                    frame = new StreamsBlockedFrame();
                    break;
                case 24:
                    frame = new NewConnectionIdFrame();
                    break;
                case 25:
                    frame = new RetireConnectionIdFrame();
                    break;
                case 26:
                    frame = new PathChallengeFrame();
                    break;
                case 27:
                    frame = new PathResponseFrame();
                    break;
                case 29:
                    frame = new ConnectionCloseFrame(29);
                    break;
                case 28:
                    frame = new ConnectionCloseFrame(28);
                    break;
                case 30:
                    frame = new HandshakeDoneFrame();
                    break;
                // An unknown type produces a plain Frame whose Read reads nothing, so parsing
                // carries on at the next byte.
                default:
                    frame = new Frame();
                    break;
            }
            // Replaces the constructor's default with the byte actually read. This keeps the
            // STREAM flags, the direction of MAX_STREAMS and STREAMS_BLOCKED, and ACK type 3.
            frame.FrameType = type;
            return frame;
        }

        public static Utilities.ByteArrayList ParseFrames(byte[] data)
        {
            Utilities.ByteArrayList frames = new Utilities.ByteArrayList();
            PacketBuffer buffer = new PacketBuffer(data);
            // Loops until no bytes remain, adding frames in the order they appear on the wire.
            while (buffer.GetRemaining() > 0)
            {
                int type = (int)buffer.ReadByte();
                Frame frame = Create(type);
                frame.Read(buffer);
                frames.Add(frame);
            }
            return frames;
        }

        /// <summary>
        /// Stays -1 until a constructor or Create sets the type.
        /// </summary>
        protected internal int FrameType = -1;
    }
}
