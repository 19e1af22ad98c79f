using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class VarIntBuffer : PacketBuffer
	{
		public VarIntBuffer()
		{
		}

		public VarIntBuffer(byte[] data)
			: base(data)
		{
		}

		public static int GetVarIntLength(long value)
		{
			if (value < 0)
			{
				throw new EngineException(-1, "Failed to write variable length integer: " + value.ToString());
			}
			if (value <= 63)
			{
				return 1;
			}
			if (value <= 16383)
			{
				return 2;
			}
			if (value <= 1073741823)
			{
				return 4;
			}
			if (value <= 4611686018427387903L)
			{
				return 8;
			}
			return -1;
		}

		public void WriteVarInt(long value)
		{
			if (value >= 0 && value <= 63)
			{
				AppendByte((byte)value);
				return;
			}
			if (value >= 0 && value <= 16383)
			{
				WriteByte((int)value >> 8 | 0x40);
				WriteByte((int)value & 0xFF);
				return;
			}
			if (value >= 0 && value <= 1073741823)
			{
				WriteByte((int)((value >> 24) & 0xFF) | 0x80);
				WriteByte((int)((value >> 16) & 0xFF));
				WriteByte((int)((value >> 8) & 0xFF));
				WriteByte((int)(value & 0xFF));
				return;
			}
			if (value >= 0 && value <= 4611686018427387903L)
			{
				WriteByte((int)((value >> 56) & 0xFF) | 0xC0);
				WriteByte((int)((value >> 48) & 0xFF));
				WriteByte((int)((value >> 40) & 0xFF));
				WriteByte((int)((value >> 32) & 0xFF));
				WriteByte((int)((value >> 24) & 0xFF));
				WriteByte((int)((value >> 16) & 0xFF));
				WriteByte((int)((value >> 8) & 0xFF));
				WriteByte((int)(value & 0xFF));
				return;
			}
			throw new EngineException(-1, "Failed to write variable length integer.");
		}

		public void WriteSizedVarInt(long value)
		{
			int size = 8;
			size = ((value >= 0 && value <= 63) ? 1 : ((value >= 0 && value <= 16383) ? 2 : ((value >= 0 && value <= 1073741823) ? 4 : ((value < 0 || value > 4611686018427387903L) ? (-1) : 8))));
			if (size == -1)
			{
				throw new EngineException(-1, "Invalid variable length integer.");
			}
			WriteVarInt(size);
			WriteVarInt(value);
		}

		public long ReadVarIntWithSize(int[] sizeOut)
		{
			long value = ReadByte() & 0xFF;
			int size = 1 << ((int)(value & 0xC0) >> 6);
			value &= 0x3F;
			if (sizeOut != null && sizeOut.Length != 0)
			{
				sizeOut[0] = size;
			}
			if (size == 1)
			{
				return value;
			}
			if (size == 2)
			{
				return (value << 8) | (ReadByte() & 0xFF);
			}
			if (size == 4)
			{
				return (value << 24) | ReadInt24();
			}
			if (size == 8)
			{
				return (value << 56) | ReadSized(7);
			}
			throw new EngineException(-1, "Failed to decode variable length integer.");
		}

		public long ReadVarInt()
		{
			return ReadVarIntWithSize(null);
		}

		public long ReadLengthPrefixedVarInt()
		{
			int expectedSize = (int)ReadVarInt();
			int[] actualSize = new int[1];
			long result = ReadVarIntWithSize(actualSize);
			if (expectedSize != actualSize[0])
			{
				throw new EngineException(-1, "Failed to decode length and variable length integer.");
			}
			return result;
		}

		public void WriteVarIntPair(long first, long second)
		{
			WriteVarInt(first);
			WriteSizedVarInt(second);
		}

		public void WriteByteArray(byte[] data)
		{
			WriteVarInt(data.Length);
			if (data.Length != 0)
			{
				WriteBytes(data);
			}
		}

		public void WriteString2(string text)
		{
			if (StringHelper.IsNullOrEmptyText(text))
			{
				WriteVarInt(0L);
				return;
			}
			WriteVarInt(text.Length);
			WriteBytes(StringHelper.Latin1Bytes(text));
		}

		public void TrimTrailingZeros()
		{
			int index = DataLength - 1;
			for (; index >= 0 && Data[index] == 0; index--)
			{
			}
			if (index >= 0 && index < DataLength - 1)
			{
				DataLength = index + 1;
			}
		}

		public override void Clear()
		{
			Position = 0;
			DataLength = 0;
		}
	}
}
