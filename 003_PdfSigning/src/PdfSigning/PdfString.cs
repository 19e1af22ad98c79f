/*
 * Models a PDF string object and converts between raw bytes and the delimited literal or hex form
 * kept in the PdfObject base data. EncodeBytes builds either form from a format code, and
 * WriteEncoded stores that output. DecodeValue parses the stored form back to bytes. It keeps
 * flagged set until a parse succeeds and switches format to hex when it reads a hex string.
 */
using System;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PdfSigning {
	internal class PdfString : PdfObject {
		public const int FormatLiteral = 0;
		public const int FormatHex = 1;
		public const int FormatEscaped = 2;
		/// <summary>
		/// Picks the output form for WriteEncoded; any value other than FormatHex gives a literal
		/// string, and FormatEscaped also escapes non-printable bytes.
		/// </summary>
		private int format = 0;

		/// <summary>
		/// Creates a new PdfString object.
		/// </summary>
		public static PdfString Read(PdfDocument a)	{
			PdfString b;

			b = new PdfString(a);
			return (PdfString)a.AddIndirectObject(b);
		}

		protected internal byte[] EncodedBytes = SecurityProviderBase.EmptyBytes;

		private PdfString(PdfDocument a) : base(a, 14) {
		}

		public override void SetData(byte[] a)	{ // OVERRIDE FROM PdfObject
			base.SetData(a);

			// The decoded bytes are dropped; the call runs only for DecodeValue's effect on format
			// and flagged.
			ByteBuffer2 b = new ByteBuffer2();

			this.AppendDecodedTo(b);
		}

		public override async Task SetDataAsync(byte[] a) { // OVERRIDE FROM PdfObject
			await base.SetDataAsync(a);

			ByteBuffer2 b = new ByteBuffer2();

			this.AppendDecodedTo(b);
		}

		/// <summary>
		/// type = 0: Literal; 1: Hex; 2: Escaped
		/// </summary>
		public int GetFormat() {
			return format;
		}

		/// <summary>
		/// type = 0: Literal; 1: Hex; 2: Escaped
		/// </summary>
		public void SetFormat(int a) {
			format = a;
		}

		public void SetEncodedBytes(byte[] a, int b)	{
			EncodedBytes = StringUtil.CopyRange(a, 0, b);
		}

		public byte[] GetEncodedBytes()	{
			return EncodedBytes;
		}

		public void WriteEncoded(byte[] a) {
			byte[] b = EncodeBytes(a, format);
			base.SetData(b);
		}

		public async Task WriteEncodedAsync(byte[] a) {
			byte[] b = EncodeBytes(a, format);

			await base.SetDataAsync(b);
		}


		public static byte[] EncodeBytes(byte[] a, int b) {
			ByteBuffer2 c = new ByteBuffer2();

			if (b == 1)	{ // hex string
				// Each byte becomes two hex digits, high nibble first, so bytes 0x41 0x28 give
				// <4128>.
				c.WriteChar('<');
				for (int i = 0; i < a.Length; i++) {
					c.AppendByte(Oids.HexDigits[(a[i] & 0xFF) >> 4]);
					c.AppendByte(Oids.HexDigits[a[i] & 0x0F]);
				}
				c.WriteChar('>');
			}
			else	{ // literal string
				c.WriteChar('(');
				for (int i = 0; i < a.Length; i++) {
					int ch = (int)a[i];

					// Control characters get named escapes, and parentheses and backslash get a
					// leading backslash, so the bytes A ( produce (A\(); all other bytes go on to
					// the format check.
					switch (ch) {
						case '\n': c.AppendString("\\n"); continue;
						case '\r': c.AppendString("\\r"); continue;
						case '\t': c.AppendString("\\t"); continue;
						case '\b': c.AppendString("\\b"); continue;
						case '\f': c.AppendString("\\f"); continue;
						case '(': case ')': case '\\': c.WriteChar('\\'); c.AppendByte(a[i]); continue;
					}

					if (b == 2) { // escape non-printable chars as octal
						if (a[i] >= 32 && a[i] <= 126) {
							c.AppendByte(a[i]);
						}
						else {
							c.WriteChar('\\');
							PdfUtil.WriteOctalByte(a[i], c);
						}
					}
					else {
						// Format 0 copies the byte raw, including bytes above 126.
						c.AppendByte(a[i]);
					}
				}
				c.WriteChar(')');
			}
			return c.ToByteArray();
		}


		public byte[] DecodeValue() {
			// flagged stays true unless parsing reaches the closing delimiter, so every early
			// return leaves it set.
			flagged = true;

			if (data.Length < 2) return SecurityProviderBase.EmptyBytes;

			int r = 0, i = 1, l = data.Length;

			ByteBuffer2 b = new ByteBuffer2();

			if (data[0] == (byte)'(') {
				// r counts open nested parentheses; a ) ends the string when r is zero, or when it
				// is the last byte even if unbalanced.
				for (; i < l; i++) {
					if (data[i] == ')') {
						if (r < 1 || l == i + 1) {
							break;
						}

						r--;
						b.AppendByte(data[i]);
					}
					else if (data[i] == '(') {
						r++;
						b.AppendByte(data[i]);
					}
					else if (data[i] == '\\') {
						i++;
						if (i >= l) return SecurityProviderBase.EmptyBytes;

						switch (data[i]) {
							case 'n': b.WriteChar('\n'); break;
							case 'r': b.WriteChar('\r'); break;
							case 't': b.WriteChar('\t'); break;
							case 'b': b.WriteChar('\b'); break;
							case 'f': b.WriteChar('\f'); break;

							// A backslash before CR, LF or CRLF is a line continuation and writes
							// nothing.
							case '\r': case '\n':
								if (i + 1 < l && data[i] == '\r' && data[i + 1] == '\n') {
									i++;
								}
								break;

							default:
								// Reads up to three digits, so \101 gives 65; the i-- leaves i on
								// the last digit for the outer loop's increment.
								if (PdfUtil.IsOctalChar(data[i])) {
									int count = 3, v = 0;

									for (; i < l && PdfUtil.IsDigitChar(data[i]) && count > 0; i++, count--) {
										v <<= 3;
										v += (data[i] & 0xFF) - '0';
									}

									b.WriteChar((char)v);
									i--;
								}
								else {
									b.AppendByte(data[i]);
								}
								break;
						}
					}
					else if (data[i] == '\n' || data[i] == '\r') {
						// A bare CR, LF or CRLF each become a single LF.
						b.WriteChar('\n');
						if (i + 1 < l && data[i] == '\r' && data[i + 1] == '\n') {
							i++;
						}
					}
					else {
						b.AppendByte(data[i]);
					}
				}

				if (i >= l || data[i] != ')') return SecurityProviderBase.EmptyBytes;

				this.flagged = false;
			}
			else if (data[0] == '<') {
				// << opens a dictionary, not a hex string.
				if (data[1] == '<') return SecurityProviderBase.EmptyBytes;

				int b1 = 1, b2 = 0;

				for (; i < l && PdfUtil.IsRegularChar(data[i]); i++) {
					if (b1 == 1) {
						// The sum (c & 15) + 9 * (c >> 6) maps '0'-'9' to 0-9, and both 'A' and
						// 'a' to 1 + 9 = 10.
						b2 = ((data[i] & 15) + (data[i] >> 6) + ((data[i] >> 6) << 3));
						b1--;
					}
					else {
						b2 = (b2 << 4) + ((data[i] & 15) + (data[i] >> 6) + ((data[i] >> 6) << 3));
						b.WriteChar((char)b2);
						b1++;
					}
				}

				if (i >= l || data[i] != '>') return SecurityProviderBase.EmptyBytes;

				// An odd digit count pads the last digit with zero, so <A> gives 0xA0.
				if (b1 != 1) { // This means it wasn't an even # in the hex string before the termination
					b2 <<= 4;
					b.WriteChar((char)b2);
				}

				this.format = 1;
				this.flagged = false;
			}
			else return SecurityProviderBase.EmptyBytes;

			return b.ToByteArray();
		}

		public void AppendDecodedTo(ByteBuffer2 a)	{
			byte[] b = DecodeValue();

			a.Assign(b);
		}

		public async Task WriteTextAsync(string a)	{
			byte[] b = StringUtil.ToBytes(a);

			await this.WriteEncodedAsync(b);
		}
	}
}
