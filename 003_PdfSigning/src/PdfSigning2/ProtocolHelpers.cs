/*
 * Small shared helpers: random connection ids and integers, BER encoding of resumable session
 * state, console logging, and text formatting of byte and long arrays.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class ProtocolHelpers
	{
		private static char[] HexDigits = new char[16]
		{
			'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
			'A', 'B', 'C', 'D', 'E', 'F'
		};

		private const int MinConnectionIdLength = 8;

		private const int MaxConnectionIdLength = 18;

		public static byte[] GenerateConnectionId()
		{
			// One random byte picks the length: value % 10 + 8 gives 8 to 17 bytes. For example, a
			// byte of 203 yields 11 random bytes.
			return CryptoProvider.GenerateRandomBytes(CryptoProvider.GenerateRandomBytes(1)[0] % 10 + 8);
		}

		public static byte[] SerializeSessionState(bool isClient, string hostName, byte[] ticket, byte[] secret)
		{
			// Fields are written in a fixed order that DeserializeSessionState reads back: client
			// flag as an integer, host name, ticket, secret, then the save time in milliseconds.
			BerCodec codec = new BerCodec();
			codec.WriteIntegerValue(isClient ? 1 : 0);
			codec.WriteOctets(StringHelper.GetBytes(hostName));
			codec.WriteOctets(ticket);
			codec.WriteOctets(secret);
			codec.WriteLong(ArrayUtil.CurrentTimeMillis());
			return codec.EncodeToBytes();
		}

		public static void DeserializeSessionState(byte[] data, ObjectList values)
		{
			BerCodec codec = new BerCodec(data);
			bool isClient = codec.ReadInteger() > 0;
			string hostName = StringHelper.GetString(codec.ReadContent());
			byte[] ticket = codec.ReadContent();
			byte[] secret = codec.ReadContent();
			long timestamp = codec.ReadInt64At(0);
			// Appends five entries to the caller's list in this order: bool, string, byte array,
			// byte array, long.
			values.Add(isClient);
			values.Add(hostName);
			values.Add(ticket);
			values.Add(secret);
			values.Add(timestamp);
		}

		public static int GenerateRandomInt(int bound)
		{
			return CryptoProvider.NextRandomBounded(bound);
		}

		public static void LogLine(string message)
		{
			System.Console.WriteLine(message);
		}

		public static string FormatBytes(byte[] data)
		{
			string text = "";
			for (int i = 0; i < data.Length; i++)
			{
				if (text.Length > 0)
				{
					text += ", ";
				}
				text += (data[i] & 0xFF);
			}
			return "[" + text + "]";
		}

		public static string FormatLongs(long[] values)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			for (int i = 0; i < values.Length; i++)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(", ");
				}
				stringBuilder.Append(values[i]);
			}
			return "[" + stringBuilder.ToString() + "]";
		}

		public static string ToHexString(byte[] data)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				// High nibble first, upper-case digits, no separators: a byte 0x3C becomes "3C".
				stringBuilder.Append(HexDigits[(data[i] & 0xFF) >> 4]);
				stringBuilder.Append(HexDigits[data[i] & 0xF]);
			}
			return stringBuilder.ToString();
		}
	}
}
