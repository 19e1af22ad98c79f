/*
 * Represents QUIC CONNECTION_CLOSE frames in both forms. Type 28 carries a transport error code
 * plus the type of the frame that triggered it; type 29 carries an application error code only;
 * both end with a length-prefixed reason phrase. Frame.Create picks the form from the type byte
 * and Read parses the fields for that form. GetErrorDescription and ToString turn the code into
 * readable text, using the reason phrase first when one was sent. The constants name the transport
 * codes that GetErrorDescription recognises.
 */
namespace PdfSigning
{
    internal class ConnectionCloseFrame : Frame
    {
        public const long NoError = 0L;
        public const long InternalError = 1L;
        public const long ConnectionRefused = 2L;
        public const long FlowControlError = 3L;
        public const long StreamLimitError = 4L;
        public const long StreamStateError = 5L;
        public const long FinalSizeError = 6L;
        public const long FrameEncodingError = 7L;
        public const long TransportParameterError = 8L;
        public const long ConnectionIdLimitError = 9L;
        public const long ProtocolViolation = 10L;
        public const long InvalidToken = 11L;
        public const long ApplicationError = 12L;
        public const long CryptoBufferExceeded = 13L;
        public const long KeyUpdateError = 14L;
        public const long AeadLimitReached = 15L;
        public const long NoViablePath = 16L;
        /// <summary>
        /// Codes from 256 to 511 carry a TLS alert number offset by this base.
        /// </summary>
        public const long CryptoErrorBase = 256L;
        public const long CryptoErrorMax = 511L;
        public long ErrorCode;
        public int TriggeringFrameType;
        public byte[] ReasonPhrase;

        public ConnectionCloseFrame(int frameType)
        {
            FrameType = frameType;
        }

        /// <summary>
        /// Constructor for sending. The reason is turned into bytes by StringUtil._G8c, and a
        /// triggering type of 0 makes Write use type 29.
        /// </summary>
        public ConnectionCloseFrame(int frameType, long errorCode, string reason, int triggeringFrameType)
        {
            FrameType = frameType;
            ErrorCode = errorCode;
            TriggeringFrameType = triggeringFrameType;
            ReasonPhrase = StringUtil._G8c(reason);
        }

        public override void Read(PacketBuffer buffer)
        {
            ErrorCode = buffer.ReadVarInt();
            // Only the transport form has the triggering frame type field.
            if (FrameType == 28)
            {
                TriggeringFrameType = (int)buffer.ReadVarInt();
            }
            long length = buffer.ReadVarInt();
            // The length varint is narrowed to int before the bytes are read.
            ReasonPhrase = buffer.ReadBytes((int)length);
        }

        public override void Write(PacketBuffer buffer)
        {
            // The wire type comes from TriggeringFrameType, not FrameType. A value of 0 writes
            // type 29 without that field; any other value writes type 28 with it.
            if (TriggeringFrameType == 0)
            {
                buffer.WriteByte(29);
                buffer.WriteVarInt(ErrorCode);
                buffer.WriteLengthPrefixedBytes(ReasonPhrase);
                return;
            }
            buffer.WriteByte(28);
            buffer.WriteVarInt(ErrorCode);
            buffer.WriteVarInt((long)TriggeringFrameType);
            buffer.WriteLengthPrefixedBytes(ReasonPhrase);
        }

        public override bool IsAckEliciting()
        {
            return false;
        }

        public string GetErrorDescription()
        {
            // A non-empty reason phrase takes priority over any code-based text and is decoded as
            // Latin-1.
            if (ReasonPhrase != null && ReasonPhrase.Length != 0)
            {
                return StringUtil.Latin1Text(ReasonPhrase);
            }
            // Only type 28 maps codes to text; application codes get the generic message.
            if (FrameType != 28)
            {
                return "No error description";
            }
            if (ErrorCode >= 256L && ErrorCode <= 511L)
            {
                // Example: code 296 gives alert number 40, whose name comes from
                // TlsConstants.GetAlertName.
                return TlsConstants.GetAlertName((int)(ErrorCode - 256L));
            }
            if (ErrorCode == 0L)
            {
                return "No error";
            }
            if (ErrorCode == 1L)
            {
                return "Implementation error";
            }
            if (ErrorCode == 2L)
            {
                return "Server refuses a connection";
            }
            if (ErrorCode == 3L)
            {
                return "Flow control error";
            }
            if (ErrorCode == 4L)
            {
                return "Too many streams opened";
            }
            if (ErrorCode == 5L)
            {
                return "Frame received in invalid stream state";
            }
            if (ErrorCode == 6L)
            {
                return "Change to final size";
            }
            if (ErrorCode == 7L)
            {
                return "Frame encoding error";
            }
            if (ErrorCode == 8L)
            {
                return "Error in transport parameters";
            }
            if (ErrorCode == 9L)
            {
                return "Too many connection IDs received";
            }
            if (ErrorCode == 10L)
            {
                return "Generic protocol violation";
            }
            if (ErrorCode == 11L)
            {
                return "Invalid Token received";
            }
            if (ErrorCode == 12L)
            {
                return "Application error";
            }
            if (ErrorCode == 13L)
            {
                return "CRYPTO data buffer overflowed";
            }
            if (ErrorCode == 14L)
            {
                return "Invalid packet protection update";
            }
            if (ErrorCode == 15L)
            {
                return "Excessive use of packet protection keys";
            }
            if (ErrorCode == 16L)
            {
                return "No viable network path exists";
            }
            // Codes above 16 that are outside the TLS alert range end up here.
            return "Unknown QUIC error";
        }

        public override string ToString()
        {
            string text = string.Concat(new object[]
            {
                "CONN_CLOSE(",
                (FrameType == 28) ? "QUIC" : "Application",
                "): (ErrCode: ",
                ErrorCode
            });
            // A triggering type of 0 is left out of the text.
            if (TriggeringFrameType > 0)
            {
                text = text + ", FrameType: " + TriggeringFrameType.ToString();
            }
            if (ReasonPhrase != null && ReasonPhrase.Length != 0)
            {
                text = text + ", Reason: " + StringUtil.Latin1Text(ReasonPhrase);
            }
            else
            {
                // Without a reason phrase, the text uses the code-based description.
                text = text + " Description: " + this.GetErrorDescription();
            }
            return text + ")";
        }
    }
}
