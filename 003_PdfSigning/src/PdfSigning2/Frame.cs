using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class Frame
	{
		public const int PaddingFrameType = 0;

		public const int PingFrameType = 1;

		public const int AckFrameType = 2;

		public const int AckEcnFrameType = 3;

		public const int ResetStreamFrameType = 4;

		public const int StopSendingFrameType = 5;

		public const int CryptoFrameType = 6;

		public const int NewTokenFrameType = 7;

		public const int StreamFrameType = 8;

		public const int MaxDataFrameType = 16;

		public const int MaxStreamDataFrameType = 17;

		public const int MaxStreamsBidiFrameType = 18;

		public const int MaxStreamsUniFrameType = 19;

		public const int DataBlockedFrameType = 20;

		public const int StreamDataBlockedFrameType = 21;

		public const int StreamsBlockedBidiFrameType = 22;

		public const int StreamsBlockedUniFrameType = 23;

		public const int NewConnectionIdFrameType = 24;

		public const int RetireConnectionIdFrameType = 25;

		public const int PathChallengeFrameType = 26;

		public const int PathResponseFrameType = 27;

		public const int QuicConnectionCloseFrameType = 28;

		public const int AppConnectionCloseFrameType = 29;

		public const int HandshakeDoneFrameType = 30;

		protected internal int FrameType = -1;

		public int GetFrameType()
		{
			return FrameType;
		}

		public virtual bool IsAckEliciting()
		{
			return true;
		}

		public virtual void Read(VarIntBuffer buffer)
		{
		}

		public virtual void Write(VarIntBuffer buffer)
		{
		}

		public virtual int GetWireLength()
		{
			VarIntBuffer buffer = new VarIntBuffer();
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
			default:
				frame = new Frame();
				break;
			}
			frame.FrameType = type;
			return frame;
		}

		public static ObjectList ParseFrames(byte[] data)
		{
			ObjectList frames = new ObjectList();
			VarIntBuffer buffer = new VarIntBuffer(data);
			while (buffer.GetRemainingLength() > 0)
			{
				Frame frame = Create(buffer.ReadByte());
				frame.Read(buffer);
				frames.Add(frame);
			}
			return frames;
		}
	}
}
