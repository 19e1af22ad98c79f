using System;
using System.IO;
using System.Text;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Transfer-encoding codec: encodes or decodes a byte buffer (SetInput, then Encode or Decode)
	/// or a whole stream (Input to Output, DecodeStream) in one of the formats 0 uuencode,
	/// 1 base64, 2 quoted-printable, 8 hex, 15 base64url.
	/// </summary>
	internal class CopyContext
	{
		internal const int FormatUUEncode = 0;
		internal const int FormatBase64 = 1;
		internal const int FormatQuotedPrintable = 2;
		internal const int FormatHex = 8;
		internal const int FormatBase64Url = 15;

		private int format = FormatBase64;
		private byte[] input = new byte[0];
		private byte[] output = new byte[0];
		// Encoded lines are broken after this many characters (0: no breaks).
		private int lineLength = 0;
		// Line break written between encoded lines: 1 LF, 2 CRLF.
		private int lineBreak = 2;
		private bool ignoreInvalidQuotedPrintable;

		/// <summary>Stream read by DecodeStream.</summary>
		internal StreamAdapter Input;

		/// <summary>Stream DecodeStream writes to.</summary>
		internal StreamAdapter Output;

		internal CopyContext(object owner, object syncRoot)
		{
		}

		internal void SetFormat(int value)
		{
			if (value != FormatUUEncode && value != FormatBase64 && value != FormatQuotedPrintable && value != FormatHex && value != FormatBase64Url)
			{
				throw new EngineException(202, "Unsupported encoding format " + value + ".");
			}
			format = value;
		}

		internal void SetInput(byte[] data)
		{
			input = data ?? new byte[0];
		}

		internal void SetInput(byte[] data, int offset, int count)
		{
			input = new byte[count];
			Array.Copy(data, offset, input, 0, count);
		}

		internal void SetLineLength(int value)
		{
			lineLength = value;
		}

		internal void SetLineBreak(int value)
		{
			lineBreak = value;
		}

		/// <summary>With quoted-printable, keep malformed "=" escapes as they are instead of failing.</summary>
		internal void SetIgnoreInvalidQuotedPrintable(bool value)
		{
			ignoreInvalidQuotedPrintable = value;
		}

		/// <summary>The result of the last Encode or Decode.</summary>
		internal byte[] GetOutput()
		{
			return output;
		}

		internal byte[] Encode()
		{
			switch (format)
			{
				case FormatBase64:
					output = Ascii(Wrap(Convert.ToBase64String(input)));
					break;
				case FormatBase64Url:
					output = Ascii(Convert.ToBase64String(input).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
					break;
				case FormatHex:
					output = HexDigitBytes(input, true);
					break;
				case FormatQuotedPrintable:
					output = EncodeQuotedPrintable(input);
					break;
				default:
					output = EncodeUU(input);
					break;
			}
			return output;
		}

		internal byte[] Decode()
		{
			switch (format)
			{
				case FormatBase64:
					output = Convert.FromBase64String(Latin1(input).Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("\t", ""));
					break;
				case FormatBase64Url:
					string text = Latin1(input).Trim().Replace('-', '+').Replace('_', '/');
					output = Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
					break;
				case FormatHex:
					output = DecodeHex(input);
					break;
				case FormatQuotedPrintable:
					output = DecodeQuotedPrintable(input, ignoreInvalidQuotedPrintable);
					break;
				default:
					output = DecodeUU(input);
					break;
			}
			return output;
		}

		/// <summary>Reads Input to its end, decodes it and writes the result to Output.</summary>
		internal void DecodeStream()
		{
			SetInput(ReadAllInput());
			byte[] decoded = Decode();
			Output.Write(decoded, 0, decoded.Length);
		}

		/// <summary>Reads Input to its end, encodes it and writes the result to Output.</summary>
		internal void EncodeStream()
		{
			SetInput(ReadAllInput());
			byte[] encoded = Encode();
			Output.Write(encoded, 0, encoded.Length);
		}

		private byte[] ReadAllInput()
		{
			MemoryStream collected = new MemoryStream();
			byte[] buffer = new byte[65536];
			int count;
			while ((count = Input.Read(buffer)) > 0)
			{
				collected.Write(buffer, 0, count);
			}
			return collected.ToArray();
		}

		/// <summary>Hex digits of data as ASCII bytes, upper or lower case.</summary>
		internal static byte[] HexDigitBytes(byte[] data, bool upperCase)
		{
			string hex = Convert.ToHexString(data);
			return Ascii(upperCase ? hex : hex.ToLowerInvariant());
		}

		/// <summary>The byte written as two hex digits at data[offset] (as in a "%41" escape).</summary>
		internal static byte ReadHexByte(byte[] data, int offset)
		{
			if (offset + 1 >= data.Length)
			{
				throw new EngineException(202, "Truncated hex escape.");
			}
			return (byte)((HexValue(data[offset]) << 4) | HexValue(data[offset + 1]));
		}

		private static int HexValue(byte digit)
		{
			if (digit >= '0' && digit <= '9') return digit - '0';
			if (digit >= 'a' && digit <= 'f') return digit - 'a' + 10;
			if (digit >= 'A' && digit <= 'F') return digit - 'A' + 10;
			throw new EngineException(202, "Invalid hex digit '" + (char)digit + "'.");
		}

		private static byte[] DecodeHex(byte[] data)
		{
			StringBuilder digits = new StringBuilder();
			foreach (byte b in data)
			{
				if (!char.IsWhiteSpace((char)b))
				{
					digits.Append((char)b);
				}
			}
			byte[] digitBytes = Ascii(digits.ToString());
			byte[] result = new byte[digitBytes.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = ReadHexByte(digitBytes, i * 2);
			}
			return result;
		}

		private string Wrap(string text)
		{
			if (lineLength <= 0 || text.Length <= lineLength)
			{
				return text;
			}
			StringBuilder wrapped = new StringBuilder();
			for (int i = 0; i < text.Length; i += lineLength)
			{
				wrapped.Append(text, i, Math.Min(lineLength, text.Length - i)).Append(Break());
			}
			return wrapped.ToString();
		}

		private string Break()
		{
			return lineBreak == 1 ? "\n" : "\r\n";
		}

		// RFC 2045 6.7: printable ASCII except '=' literal, line ends kept as CRLF, soft breaks
		// keep lines within 76 characters, trailing spaces and tabs escaped.
		private static byte[] EncodeQuotedPrintable(byte[] data)
		{
			StringBuilder text = new StringBuilder();
			int column = 0;
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				if (b == '\r' && i + 1 < data.Length && data[i + 1] == '\n')
				{
					text.Append("\r\n");
					column = 0;
					i++;
					continue;
				}
				bool lineEndFollows = i + 1 >= data.Length || data[i + 1] == '\r';
				string piece = (b >= 33 && b <= 126 && b != '=') || ((b == ' ' || b == '\t') && !lineEndFollows)
					? ((char)b).ToString()
					: "=" + b.ToString("X2");
				if (column + piece.Length > 75)
				{
					text.Append("=\r\n");
					column = 0;
				}
				text.Append(piece);
				column += piece.Length;
			}
			return Ascii(text.ToString());
		}

		private static byte[] DecodeQuotedPrintable(byte[] data, bool ignoreInvalid)
		{
			MemoryStream result = new MemoryStream(data.Length);
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				if (b != '=')
				{
					result.WriteByte(b);
					continue;
				}
				// Soft line break: "=" then optional spaces/tabs, then CRLF or LF.
				int j = i + 1;
				while (j < data.Length && (data[j] == ' ' || data[j] == '\t'))
				{
					j++;
				}
				if (j < data.Length && (data[j] == '\r' || data[j] == '\n'))
				{
					i = (data[j] == '\r' && j + 1 < data.Length && data[j + 1] == '\n') ? j + 1 : j;
					continue;
				}
				if (j >= data.Length && j > i + 1)
				{
					i = j - 1;
					continue;
				}
				if (i + 2 < data.Length && IsHex(data[i + 1]) && IsHex(data[i + 2]))
				{
					result.WriteByte(ReadHexByte(data, i + 1));
					i += 2;
					continue;
				}
				if (!ignoreInvalid)
				{
					throw new EngineException(202, "Invalid quoted-printable encoding.");
				}
				result.WriteByte(b);
			}
			return result.ToArray();
		}

		private static bool IsHex(byte b)
		{
			return (b >= '0' && b <= '9') || (b >= 'a' && b <= 'f') || (b >= 'A' && b <= 'F');
		}

		// uuencode body: "begin" line, lines of a length character and 4-character groups,
		// a "`" line and "end".
		private byte[] EncodeUU(byte[] data)
		{
			StringBuilder text = new StringBuilder("begin 644 data").Append(Break());
			for (int offset = 0; offset < data.Length; offset += 45)
			{
				int count = Math.Min(45, data.Length - offset);
				text.Append(UUChar(count));
				for (int i = 0; i < count; i += 3)
				{
					int b0 = data[offset + i];
					int b1 = i + 1 < count ? data[offset + i + 1] : 0;
					int b2 = i + 2 < count ? data[offset + i + 2] : 0;
					text.Append(UUChar(b0 >> 2)).Append(UUChar(((b0 << 4) | (b1 >> 4)) & 0x3F))
						.Append(UUChar(((b1 << 2) | (b2 >> 6)) & 0x3F)).Append(UUChar(b2 & 0x3F));
				}
				text.Append(Break());
			}
			text.Append('`').Append(Break()).Append("end").Append(Break());
			return Ascii(text.ToString());
		}

		private static char UUChar(int value)
		{
			return value == 0 ? '`' : (char)(value + 32);
		}

		private static byte[] DecodeUU(byte[] data)
		{
			MemoryStream result = new MemoryStream();
			string[] lines = Latin1(data).Replace("\r", "").Split('\n');
			bool inBody = false;
			foreach (string line in lines)
			{
				if (!inBody)
				{
					// Data without a "begin" line is decoded from its first line.
					inBody = true;
					if (line.StartsWith("begin", StringComparison.Ordinal))
					{
						continue;
					}
				}
				if (line.StartsWith("end", StringComparison.Ordinal))
				{
					break;
				}
				if (line.Length == 0)
				{
					continue;
				}
				int count = (line[0] - 32) & 0x3F;
				for (int i = 1, written = 0; written < count && i + 3 < line.Length + 1; i += 4)
				{
					int c0 = UUValue(line, i), c1 = UUValue(line, i + 1), c2 = UUValue(line, i + 2), c3 = UUValue(line, i + 3);
					int[] bytes = { (c0 << 2) | (c1 >> 4), ((c1 << 4) | (c2 >> 2)) & 0xFF, ((c2 << 6) | c3) & 0xFF };
					for (int k = 0; k < 3 && written < count; k++, written++)
					{
						result.WriteByte((byte)bytes[k]);
					}
				}
			}
			return result.ToArray();
		}

		private static int UUValue(string line, int index)
		{
			return index < line.Length ? (line[index] - 32) & 0x3F : 0;
		}

		private static byte[] Ascii(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		private static string Latin1(byte[] data)
		{
			return Encoding.Latin1.GetString(data);
		}
	}
}
