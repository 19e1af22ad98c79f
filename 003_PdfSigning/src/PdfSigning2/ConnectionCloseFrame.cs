using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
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

		public const long CryptoErrorBase = 256L;

		public const long CryptoErrorMax = 511L;

		public long ErrorCode;

		public int TriggeringFrameType;

		public byte[] ReasonPhrase;

		public ConnectionCloseFrame(int frameType)
		{
			FrameType = frameType;
		}

		public ConnectionCloseFrame(int frameType, long errorCode, string reason, int triggeringFrameType)
		{
			FrameType = frameType;
			ErrorCode = errorCode;
			TriggeringFrameType = triggeringFrameType;
			ReasonPhrase = StringHelper.Latin1Bytes(reason);
		}

		public override void Read(VarIntBuffer buffer)
		{
			ErrorCode = buffer.ReadVarInt();
			if (FrameType == 28)
			{
				TriggeringFrameType = (int)buffer.ReadVarInt();
			}
			long length = buffer.ReadVarInt();
			ReasonPhrase = buffer.ReadBytes((int)length);
		}

		public override void Write(VarIntBuffer buffer)
		{
			if (TriggeringFrameType == 0)
			{
				buffer.WriteByte(29);
				buffer.WriteVarInt(ErrorCode);
				buffer.WriteByteArray(ReasonPhrase);
			}
			else
			{
				buffer.WriteByte(28);
				buffer.WriteVarInt(ErrorCode);
				buffer.WriteVarInt(TriggeringFrameType);
				buffer.WriteByteArray(ReasonPhrase);
			}
		}

		public override bool IsAckEliciting()
		{
			return false;
		}

		public string GetErrorDescription()
		{
			if (ReasonPhrase != null && ReasonPhrase.Length != 0)
			{
				return StringHelper.Latin1Text(ReasonPhrase);
			}
			if (FrameType != 28)
			{
				return "No error description";
			}
			if (ErrorCode >= 256 && ErrorCode <= 511)
			{
				return TlsConstants.GetAlertDescription((int)(ErrorCode - 256));
			}
			if (ErrorCode == 0)
			{
				return "No error";
			}
			if (ErrorCode == 1)
			{
				return "Implementation error";
			}
			if (ErrorCode == 2)
			{
				return "Server refuses a connection";
			}
			if (ErrorCode == 3)
			{
				return "Flow control error";
			}
			if (ErrorCode == 4)
			{
				return "Too many streams opened";
			}
			if (ErrorCode == 5)
			{
				return "Frame received in invalid stream state";
			}
			if (ErrorCode == 6)
			{
				return "Change to final size";
			}
			if (ErrorCode == 7)
			{
				return "Frame encoding error";
			}
			if (ErrorCode == 8)
			{
				return "Error in transport parameters";
			}
			if (ErrorCode == 9)
			{
				return "Too many connection IDs received";
			}
			if (ErrorCode == 10)
			{
				return "Generic protocol violation";
			}
			if (ErrorCode == 11)
			{
				return "Invalid Token received";
			}
			if (ErrorCode == 12)
			{
				return "Application error";
			}
			if (ErrorCode == 13)
			{
				return "CRYPTO data buffer overflowed";
			}
			if (ErrorCode == 14)
			{
				return "Invalid packet protection update";
			}
			if (ErrorCode == 15)
			{
				return "Excessive use of packet protection keys";
			}
			if (ErrorCode == 16)
			{
				return "No viable network path exists";
			}
			return "Unknown QUIC error";
		}

		public override string ToString()
		{
			string text = "CONN_CLOSE(" + ((FrameType == 28) ? "QUIC" : "Application") + "): (ErrCode: " + ErrorCode.ToString();
			if (TriggeringFrameType > 0)
			{
				text = text + ", FrameType: " + TriggeringFrameType.ToString();
			}
			if (ReasonPhrase != null && ReasonPhrase.Length != 0)
			{
				text = text + ", Reason: " + StringHelper.Latin1Text(ReasonPhrase);
			}
			else
			{
				text = text + " Description: " + GetErrorDescription();
			}
			text += ")";
			return text;
		}
	}
}
