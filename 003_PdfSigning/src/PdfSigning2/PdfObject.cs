/*
 * Defines the PDF value types used by the signing engine. Every object keeps its serialized bytes
 * in RawBytes, along with a Suffix written after them, a Separator used between array items, a
 * parent link and the offsets recorded when it was last serialized. Most subclasses are built
 * through static Create methods that register them with the owning PdfDocument and return the
 * registered instance. The name, comment, number, string and boolean types parse RawBytes on
 * demand and write PDF syntax back when a value is set. PdfArray keeps a list of children and sets
 * their Parent. When it is formatted, it rebuilds its own bytes whenever its items change or a
 * number inside it is set.
 */
namespace PdfSigning2 {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using App.CertificateStorage;
#pragma warning disable 649
#pragma warning disable 1591

	/// <summary>
	/// The type codes below are what GetTypeCode returns and what IsType and GetTypeName compare
	/// against; each subclass passes its own code to the constructor.
	/// </summary>
	internal class PdfObject : CloneableBase {
	public const int TypeArray = 1;
	public const int TypeBool = 2;
	public const int TypeComment = 3;
	public const int TypeDictionary = 4;
	public const int TypeEndArray = 5;
	public const int TypeEndDictionary = 6;
	public const int TypeEndObj = 7;
	public const int TypeIndirect = 8;
	public const int TypeName = 9;
	public const int TypeNull = 10;
	public const int TypeReal = 11;
	public const int TypeRef = 12;
	public const int TypeStream = 13;
	public const int TypeString = 14;
	public const int TypeXRef = 15;
	public const int TypeOpaque = 16;
	/// <summary>
	/// When the document has a non-empty line ending, it becomes both the Suffix written after this
	/// object and the Separator; with a null document both stay empty.
	/// </summary>
	protected internal PdfObject(PdfDocument a,int b) {
		Document = a;
		if (a != null) {
			byte[] c = a.GetLineEnding();
			if (c.Length != 0) {
				SetPrefix(c);
				SetSeparatorData(c);
			}
		}
		_typeCode = b;
	}
	public int GetTypeCode() { return _typeCode; }
	public void SetDocument(PdfDocument a) { Document = a; }
	public PdfDocument GetDocument() { return Document; }
	public virtual void WriteBody(ByteBuffer a) { a.WriteBytes(GetBytes()); }
	protected internal byte[] GetBytes() { return RawBytes; }
	public virtual void SetBytes(byte[] a) { RawBytes = StringHelper.CloneBytes(a); }
	public byte[] GetSuffix() { return Suffix; }
	public void WriteSuffix(ByteBuffer a) { a.WriteBytes(Suffix); }
	public int GetSuffixLength() { return Suffix.Length; }
	/// <summary>
	/// Copies a into Suffix, the bytes Serialize writes after RawBytes; ClearPrefix empties that
	/// same field.
	/// </summary>
	public void SetPrefix(byte[] a) { Suffix = StringHelper.CloneBytes(a); }
	public void ClearPrefix() { Suffix = PdfConstants.EmptyBytes; }
	public byte[] GetSeparator() { return Separator; }
	public void SetSeparator(char a) { Separator = new byte[1]; Separator[0] = (byte)a; }
	public void SetSeparatorData(byte[] a) { Separator = StringHelper.CloneBytes(a); }
	/// <summary>
	/// Returns IsWellFormed as the subclass parsers left it: they set it to true when parsing stops
	/// early and to false once the whole value was read.
	/// </summary>
	public bool CheckValid() { return IsWellFormed; }
	public PdfObject GetParent() { return Parent; }
	public void SetParent(PdfObject a) { Parent = a; }
	public long GetStartOffset() { return StartOffset; }
	public long GetDataLength() { return DataLength; }
	public long GetEndOffset() { return EndOffset; }
	public byte[] GetExtraData() { return _extraData; }
	public void SetExtraData(byte[] a) { _extraData = StringHelper.CloneBytes(a); }
	/// <summary>
	/// Copies the formatting state (Suffix, Separator, IsWellFormed, extra data) into a, while
	/// clearing a's parent, raw bytes and all offsets, so the copy must be refilled and serialized
	/// again before its offsets mean anything.
	/// </summary>
	protected internal void CopyTo(PdfObject a) {
		a.Parent = null;
		a.RawBytes = PdfConstants.EmptyBytes;
		a.Suffix = StringHelper.CopyBytes(Suffix, 0, Suffix.Length);
		a.Separator = StringHelper.CopyBytes(Separator, 0, Separator.Length);
		a.IsWellFormed = IsWellFormed;
		a.StartOffset = 0L;
		a.DataLength = 0L;
		a.EndOffset = 0L;
		a._extraData = StringHelper.CloneBytes(_extraData);
	}
	public virtual void NotifyChanged() { }
	/// <summary>
	/// NotifyChanged runs first so that a formatted array rebuilds RawBytes before it is written.
	/// StartOffset is the buffer length before writing, and DataLength counts RawBytes only. For
	/// example, a 3-byte number written at length 100 with a 2-byte suffix gets StartOffset 100 and
	/// DataLength 3, and leaves the buffer at 105.
	/// </summary>
	public virtual void Serialize(ByteBuffer a) {
		NotifyChanged();
		StartOffset = a.GetLength();
		DataLength = RawBytes.Length;
		a.WriteBytes(RawBytes);
		if (Suffix.Length != 0) {
			a.WriteBytes(Suffix);
		}
	}
	/// <summary>
	/// Printable data is shown as text and other data as hex of at most its first 100 bytes. The
	/// Offset shown is EndOffset, which Serialize does not set.
	/// </summary>
	public override string ToString() {
		TextBuilder a = new TextBuilder();
		a.Append("\"");
		a.Append("Type: ");
		a.Append(GetTypeName(_typeCode));
		a.Append(", Size: ");
		a.AppendNumber(GetDataLength());
		a.Append(", Offset: ");
		a.AppendNumber(GetEndOffset());
		if (StringHelper.IsPrintable(RawBytes)) {
			a.Append(", Data: ");
			a.Append(StringHelper.GetPrintableString(RawBytes));
		} else {
			a.Append(", Raw data: ");
			byte[] b = RawBytes;
			if (RawBytes.Length > 100) {
				b = StringHelper.CopyBytes(RawBytes, 0, 100);
			}
			a.Append(StringHelper.ToHex(b));
		}
		a.Append("\"");
		return a.GetText();
	}
	/// <summary>
	/// Gives false for null, so callers can test and cast a possibly missing value in one step.
	/// </summary>
	public static bool IsType(PdfObject a, int b) { return a != null && a.GetTypeCode() == b; }
	public static string GetTypeName(int a) {
		switch (a) {
		case TypeArray : return "Array";
		case TypeBool : return "Bool";
		case TypeComment : return "Comment";
		case TypeDictionary : return "Dictionary";
		case TypeEndArray : return "End array";
		case TypeEndDictionary : return "End dictionary";
		case TypeEndObj : return "End obj";
		case TypeIndirect : return "Indirect";
		case TypeName : return "Name";
		case TypeNull : return "Null";
		case TypeReal : return "Real";
		case TypeRef : return "Ref";
		case TypeStream : return "Stream";
		case TypeString : return "String";
		case TypeXRef : return "XRef";
		case TypeOpaque : return "Opaque";
		default: return "Unknown (" + a + ")";
		}
	}
	/// <summary>
	/// Bytes PdfArray writes between items; when this is empty, WriteItems decides for each pair of
	/// items whether a space is needed.
	/// </summary>
	protected internal byte[] Separator = PdfConstants.EmptyBytes;
	private byte[] _extraData = PdfConstants.EmptyBytes;
	public byte[] RawBytes = PdfConstants.EmptyBytes;
	/// <summary>
	/// Bytes Serialize writes after RawBytes; the constructor sets them to the document line
	/// ending.
	/// </summary>
	public byte[] Suffix = PdfConstants.EmptyBytes;
	public bool IsWellFormed = false;
	public PdfDocument Document = default(PdfDocument);
	public PdfObject Parent = null;
	/// <summary>
	/// Set by Serialize; CopyTo resets them to zero.
	/// </summary>
	public long StartOffset = 0L;
	public long DataLength = 0L;
	public long EndOffset = 0L;
	private int _typeCode = 0;
}
/// <summary>Represents an opaque PDF object.</summary>
internal class OpaquePdfObject : PdfObject {
	public static OpaquePdfObject Create(PdfDocument a) {
		OpaquePdfObject b = new OpaquePdfObject(a);
		// The cast is applied to the object RegisterParsedObject returns, so the caller gets
		// whatever instance the document keeps for b.
		return (OpaquePdfObject)a.RegisterParsedObject(b);
	}
	private OpaquePdfObject(PdfDocument a) : base(a,TypeOpaque){}
} //End of OpaquePdfObject
/// <summary>Represents a PDF object of type "Name".</summary>
internal class PdfName : PdfObject {
	public static PdfName Create(PdfDocument a) {
		PdfName b = new PdfName(a);
		return (PdfName)a.RegisterParsedObject(b);
	}
	private string _value = "";
	private PdfName(PdfDocument a) : base (a, TypeName)  { }
	/// <summary>Returns the value of this object as a string, or an empty string if there is a problem parsing this object's data.</summary>
	public string GetName() { if (_value.Length == 0) { _value = ParseName(); } return _value; }
	/// <summary>
	/// Reads RawBytes after a leading '/', e.g. "/Type" gives "Type", and stops at the first byte
	/// whose CharClassTable.Flags entry has either low bit set, returning the text so far. A '#'
	/// turns the next two bytes into one character through PdfHelper.ParseIntOrDefault. Fewer than
	/// two bytes left, or a negative result, gives an empty name.
	/// </summary>
	private string ParseName() {
		// IsWellFormed stays true on every early return and is cleared only when the loop consumes
		// all the bytes.
		IsWellFormed = true;
		if (RawBytes.Length < 2) {
			return "";
		}
		if (RawBytes[0] != '/') {
			return "";
		}
		TextBuilder a = new TextBuilder();
		for (int b = 1; b < RawBytes.Length; b++) {
			byte c = RawBytes[b];
			if ((CharClassTable.Flags[c] & 3) != 0) {
				return a.GetText();
			}
			if (c == '#') {
				if ((b + 2) >= RawBytes.Length) {
					return "";
				}
				int d = PdfHelper.ParseIntOrDefault(StringHelper.GetAsciiSubstring(RawBytes, b + 1, 2), -1);
				if (d < 0) {
					return "";
				}
				a.AppendChar((char)d);
				// Skips the two escape bytes; the loop's own increment then moves past the last
				// one.
				b += 2;
			} else {
				a.AppendByte(c);
			}
		}
		IsWellFormed = false;
		return a.GetText();
	}
	/// <summary>Sets the value of this object.</summary>
	public void SetName(string a) {
		// Clearing the cache makes the next GetName parse the new bytes; the name is written after
		// the '/' through PdfHelper.WriteEscapedName.
		_value = "";
		ByteBuffer b = new ByteBuffer();
		b.WriteChar('/');
		PdfHelper.WriteEscapedName(a, b);
		RawBytes = b.ToArray();
	}
	/// <summary>
	/// Parses at once so that the cached value and IsWellFormed match the new bytes; an empty
	/// result is not cached, so GetName parses again on each call.
	/// </summary>
	public override void SetBytes (byte[] a) {
		base.SetBytes (a);
		_value = ParseName();
	}
} //End of PdfName
/// <summary>Represents a PDF object of type "Comment".</summary>
internal class PdfComment : PdfObject {
	public static PdfComment Create(PdfDocument a) {
		PdfComment b = new PdfComment(a);
		return (PdfComment)a.RegisterParsedObject(b);
	}
	/// <summary>
	/// Clears the line-ending Suffix set by the base constructor; SetComment puts the line ending
	/// inside RawBytes instead.
	/// </summary>
	private PdfComment(PdfDocument a) : base (a, TypeComment) { Suffix = PdfConstants.EmptyBytes; }
	/// <summary>
	/// Puts the bytes after the leading '%' into a, e.g. "%abc\n" gives "abc\n" with its line
	/// ending kept. A missing '%' leaves a empty and IsWellFormed true.
	/// </summary>
	public void ReadCommentText(TextBuilder a) {
		a.Clear();
		IsWellFormed = true;
		if (RawBytes.Length < 1) {
			return;
		}
		if (RawBytes[0] != '%') {
			return;
		}
		a.AppendBytes(RawBytes, 1, RawBytes.Length - 1);
		IsWellFormed = false;
	}
	public void SetComment(string a) {
		ByteBuffer b = new ByteBuffer();
		b.WriteChar('%');
		b.WriteString(a);
		b.WriteBytes(Document.LineEnding);
		// Calls the base SetBytes, so the parse in this class's override is skipped.
		base.SetBytes(b.ToArray());
	}
	public override void SetBytes (byte[] a) {
		base.SetBytes (a);
		TextBuilder b = new TextBuilder();
		// The text is read into a throwaway builder only to set IsWellFormed.
		ReadCommentText(b);
	}
} //End of PdfComment
/// <summary>Represents a PDF object of type "Real".</summary>
internal class PdfReal : PdfObject {
	public static PdfReal Create(PdfDocument a) {
		PdfReal b = new PdfReal(a);
		// Adds b to the document's ParsedObjects directly and returns the entry at the index where
		// it was added.
		int c = a.ParsedObjects.Count;
		a.ParsedObjects.Add(b);
		return (PdfReal)a.ParsedObjects[c];
	}
	private PdfReal(PdfDocument a) : base (a, TypeReal) { }
	/// <summary>
	/// Rounds the parsed value with PdfHelper.RoundToLong and then casts it to int; text that does
	/// not parse reads as 0.
	/// </summary>
	public int GetInt() { return (int)PdfHelper.RoundToLong(GetDouble()); }
	public void SetInt(int a) { SetDouble(a); }
	public double GetDouble() { return PdfHelper.ParseDoubleOrDefault(GetText(), 0); }
	/// <summary>
	/// Notifying the parent lets a formatted PdfArray rebuild its bytes with the new number.
	/// </summary>
	public void SetDouble(double a) {
		byte[] b = StringHelper.GetAsciiBytes(PdfHelper.FormatNumber(a));
		base.SetBytes(b);
		if (Parent != null) {
			Parent.NotifyChanged();
		}
	}
	public override void SetBytes (byte[] a) {
		base.SetBytes (a);
		IsWellFormed = false;
		try {
			GetDouble();
		} catch (Exception ) {
			IsWellFormed = true;
		}
	}
	/// <summary>
	/// Accepts whitespace and at most one '+' or '-' before the digits, then 1 to 20 digits and
	/// only whitespace after them. For example, " -42 " is numeric, while "1.5" and "+-3" are not.
	/// A 10-digit value above Int32.MaxValue, such as 3000000000, is rejected.
	/// </summary>
	public bool IsNumeric() {
		bool a = false;
		int b = 0;
		int c = RawBytes.Length;
		for (; b < c; b++) {
			byte k = RawBytes[b];
			if (!PdfHelper.IsWhiteSpaceCode(k)) {
				if (k != '+' && k != '-') {
					break;
				} else {
					if (a) {
						return false;
					} else {
						a = true;
					}
				}
			}
		}
		int d = 0;
		while (b < c && PdfHelper.IsDigitByte(RawBytes[b])) {
			d++;
			b++;
		}
		for (; b < c && PdfHelper.IsWhiteSpaceCode(RawBytes[b]); b++) {}
		if (b < c || d <= 0 || d > 20) {
			return false;
		}
		if (d == 10 && StringHelper.ParseLong(GetText()) > Int32.MaxValue) {
			return false;
		}
		return true;
	}
	private string GetText() {
		return StringHelper.GetAsciiString(GetBytes());
	}
} //End of PdfReal
/// <summary>Represents a PDF object of type "String".</summary>
internal class PdfString : PdfObject {
	/// <summary>
	/// Set by SetContent from the first b bytes of its argument; RawBytes is not touched.
	/// </summary>
	protected internal byte[] ContentBytes = PdfConstants.EmptyBytes;
	public const int StringFormatLiteral = 0;
	public const int StringFormatHex = 1;
	public const int StringFormatAscii = 2;
	private int _format;
	public static PdfString Create(PdfDocument a) {
		PdfString b = new PdfString(a);
		return (PdfString)a.RegisterParsedObject(b);
	}
	private PdfString(PdfDocument a) : base (a, TypeString) { _format = 0; }
	/// <summary>
	/// Decodes into a scratch buffer so that IsWellFormed and, for hex input, the format match the
	/// new bytes; the decoded value itself is discarded.
	/// </summary>
	public override void SetBytes (byte[] a) {
		base.SetBytes (a);
		ByteBuffer b = new ByteBuffer();
		WriteString(b);
	}
	/// <summary>Returns how this object's value is encoded: PdfString.StringFormatLiteral - literal, PdfString.StringFormatHex - hex bytes, PdfString.StringFormatAscii - literal with octal escapes for non-printable bytes</summary>
	public int GetFormat() { return _format; }
	/// <summary>Sets how this object's value is encoded: PdfString.StringFormatLiteral - literal, PdfString.StringFormatHex - hex bytes, PdfString.StringFormatAscii - literal with octal escapes for non-printable bytes</summary>
	public void SetFormat(int a) { _format = a; }
	public void SetContent(byte[] a, int b) { ContentBytes = StringHelper.CopyBytes(a, 0, b); }
	public byte[] GetContent() { return ContentBytes; }
	/// <summary>
	/// Encodes with the current format, so SetFormat must come before SetValue for its choice to
	/// take effect.
	/// </summary>
	public void SetValue(byte[] a) { byte[] b = EncodeString(a, _format); base.SetBytes(b); }
	/// <summary>
	/// Hex format writes two hex digits per byte between '&lt;' and '&gt;', high nibble first, e.g.
	/// byte 0x1F as HexDigits[1] then HexDigits[15]. Any other format writes a literal in
	/// parentheses, escaping \n, \r, \t, \b and \f and putting a backslash before '(', ')' and '\'.
	/// The ASCII format also writes bytes outside 32 to 126 as a backslash and an octal code.
	/// </summary>
	public static byte[] EncodeString(byte[] a, int b) {
		ByteBuffer c = new ByteBuffer();
		if (b == StringFormatHex) {
			c.WriteChar('<');
			for (int d = 0; d < a.Length; d++) {
				c.WriteByte(CharClassTable.HexDigits[(a[d] & 255) >> 4]);
				c.WriteByte(CharClassTable.HexDigits[a[d] & 15]);
			}
			c.WriteChar('>');
		} else {
			c.WriteChar('(');
			for (int e = 0; e < a.Length; e++) {
				switch (a[e]) {
				case (byte)'\n':
					c.WriteString("\\n");
					continue;
				case (byte)'\r':
					c.WriteString("\\r");
					continue;
				case (byte)'\t':
					c.WriteString("\\t");
					continue;
				case (byte)'\b':
					c.WriteString("\\b");
					continue;
				case (byte)'\f':
					c.WriteString("\\f");
					continue;
				case (byte)'(':
				case (byte)')':
				case (byte)'\\':
					c.WriteChar('\\');
					c.WriteByte(a[e]);
					continue;
				}
				if (b == StringFormatAscii) {
					if (a[e] >= 32 && a[e] <= 126) {
						c.WriteByte(a[e]);
					} else {
						c.WriteChar('\\');
						PdfHelper.WriteOctalByte(a[e], c);
					}
				} else {
					c.WriteByte(a[e]);
				}
			}
			c.WriteChar(')');
		}
		return c.ToArray();
	}
	/// <summary>
	/// Reads a literal "(...)" or hex "&lt;...&gt;" string from RawBytes and returns its bytes.
	/// Input shorter than two bytes, a "&lt;&lt;" start, any other first byte or a missing closing
	/// byte gives an empty array and leaves IsWellFormed true. Hex input also switches the format
	/// to hex.
	/// </summary>
	public byte[] DecodeString() {
		IsWellFormed = true;
		if (RawBytes.Length < 2) {
			return PdfConstants.EmptyBytes;
		}
		// a counts the unescaped '(' still open, so balanced inner parentheses stay part of the
		// value.
		int a = 0;
		int b = 1;
		int c = RawBytes.Length;
		ByteBuffer d = new ByteBuffer();
		if (RawBytes[0] == '(') {
			while (b < c) {
				if (RawBytes[b] == ')') {
					// An unmatched ')' ends the string, and so does a ')' that is the final byte,
					// even if inner parentheses are still open.
					if (a < 1 || c == (b + 1)) {
						break;
					}
					a--;
					d.WriteByte(RawBytes[b]);
				} else if (RawBytes[b] == '(') {
					a++;
					d.WriteByte(RawBytes[b]);
				} else if (RawBytes[b] == '\\') {
					b++;
					if (b >= c) {
						return PdfConstants.EmptyBytes;
					}
					switch (RawBytes[b]) {
					case (byte)'n':
						d.WriteChar('\n');
						break;
					case (byte)'r':
						d.WriteChar('\r');
						break;
					case (byte)'t':
						d.WriteChar('\t');
						break;
					case (byte)'b':
						d.WriteChar('\b');
						break;
					case (byte)'f':
						d.WriteChar('\f');
						break;
					// A backslash before a line end is a continuation and adds nothing; "\r\n" is
					// consumed as one line end.
					case (byte)'\r':
					case (byte)'\n':
						if ((b + 1) < c && RawBytes[b] == '\r' && RawBytes[b + 1] == '\n') {
							b++;
						}
						break;
					default:
						// Reads up to three digits as octal, e.g. "\101" gives 1*64 + 0*8 + 1 =
						// 65; b steps back one because the outer loop advances it again.
						if (PdfHelper.IsOctalByte(RawBytes[b])) {
							int e = 3;
							int f = 0;
							for (; b < c && (PdfHelper.IsDigitByte(RawBytes[b]) && e > 0); b++, e--) {
								f = (f << 3) + (RawBytes[b] & 255) - 48;
							}
							d.WriteChar((char)f);
							b--;
						} else {
							d.WriteByte(RawBytes[b]);
						}
						break;
					}
				} else {
					// An unescaped line end in the text is stored as a single '\n', with "\r\n"
					// counted once.
					if (RawBytes[b] == '\n' || RawBytes[b] == '\r') {
						d.WriteChar('\n');
						if ((b + 1) < c && RawBytes[b] == '\r' && RawBytes[b + 1] == '\n') {
							b++;
						}
					} else {
						d.WriteByte(RawBytes[b]);
					}
				}
				b++;
			}
			if (b >= c || RawBytes[b] != ')') {
				return PdfConstants.EmptyBytes;
			}
			IsWellFormed = false;
		} else if (RawBytes[0] == '<') {
			if (RawBytes[1] == '<') {
				return PdfConstants.EmptyBytes;
			}
			int g = 1;
			int o = 0;
			for (; b < c && PdfHelper.IsHexDigitCode(RawBytes[b]); b++) {
				if (g == 1) {
					byte k = RawBytes[b];
					// Turns a hex digit into its value. For '0' to '9', k>>6 is 0, so only the low
					// nibble counts, while 'A' (0x41) or 'a' (0x61) gives 1 + 1 + 8 = 10. g is 1
					// while the first digit of a pair is awaited.
					o = (k & 15) + (k >> 6) + (k >> 6 << 3);
					g--;
					continue;
				}
				byte i = RawBytes[b];
				o = (o << 4) + (i & 15) + (i >> 6) + (i >> 6 << 3);
				d.WriteChar((char)o);
				g++;
			}
			if (b >= c || RawBytes[b] != '>') {
				return PdfConstants.EmptyBytes;
			}
			// An odd number of digits pads the last one with a zero nibble, e.g. "<4A5>" gives
			// 0x4A, 0x50.
			if (g != 1) {
				o = o << 4;
				d.WriteChar((char)o);
			}
			_format = StringFormatHex;
			IsWellFormed = false;
		} else {
			return PdfConstants.EmptyBytes;
		}
		return d.ToArray();
	}
	public void WriteString(ByteBuffer a) {
		a.Assign(DecodeString());
	}
	public void SetText(string a) {
		byte[] b = StringHelper.GetTextBytes(a);
		SetValue(b);
	}
} //End of PdfString
/// <summary>Represents a PDF object of type "Boolean".</summary>
internal class PdfBoolean : PdfObject {
	public static PdfBoolean Create(PdfDocument a) {
		PdfBoolean b = new PdfBoolean(a);
		return (PdfBoolean)a.RegisterParsedObject(b);
	}
	private PdfBoolean(PdfDocument a) : base (a, TypeBool)  { }
	/// <summary>
	/// True only for exactly the four bytes "true"; "false", empty or any other bytes give false.
	/// </summary>
	public bool IsTrue() {
		return RawBytes.Length == 4 && RawBytes[0] == 't' && RawBytes[1] == 'r' && RawBytes[2] == 'u' && RawBytes[3] == 'e';
	}
	public void SetValue(bool a) {
		byte[] b = StringHelper.GetAsciiBytes(a ? "true" : "false");
		base.SetBytes(b);
	}
} //End of PdfBoolean
/// <summary>Represents a PDF object of type "Null".</summary>
internal class PdfNull : PdfObject {
	public static PdfNull Create(PdfDocument a) {
		PdfNull b = new PdfNull(a);
		return (PdfNull)a.RegisterParsedObject(b);
	}
	private PdfNull(PdfDocument a) : base (a, TypeNull) {}
} //End of PdfNull
/// <summary>Represents a PDF object that carries additional value bytes.</summary>
internal class PdfValueObject : PdfObject {
	/// <summary>
	/// Bytes written right after the opening '[' of a formatted array; they default to a copy of
	/// the document's line ending.
	/// </summary>
	protected internal byte[] ValueBytes = PdfConstants.EmptyBytes;
	/// <summary>Creates a new instance of this object.</summary>
	public PdfValueObject (PdfDocument a, int b) : base (a, b) {
		if (a != null && a.LineEnding.Length != 0) {
			ValueBytes = StringHelper.CopyBytes(a.LineEnding, 0, a.LineEnding.Length);
		}
	}
	/// <summary>Sets the value bytes.</summary>
	public void SetValueBytes(byte[] a) { ValueBytes = StringHelper.CloneBytes(a); }
	/// <summary>Returns the value bytes.</summary>
	public byte[] GetValueBytes() { return ValueBytes; }
	public void ClearValueBytes() { ValueBytes = PdfConstants.EmptyBytes; }
} //End of PdfValueObject
/// <summary>Represents a PDF object of type "Array".</summary>
internal class PdfArray : PdfValueObject {
	/// <summary>
	/// While this is false, changes to the items leave RawBytes as it is; SetFormatted(true)
	/// rebuilds it at once.
	/// </summary>
	protected internal bool IsFormatted;
	private List<PdfObject> _items = new List<PdfObject>();
	public static PdfArray Create(PdfDocument a) {
		PdfArray b = new PdfArray(a);
		return (PdfArray)a.RegisterParsedObject(b);
	}
	public PdfArray (PdfDocument a) : base (a, TypeArray) {
		Suffix = PdfConstants.EmptyBytes;
		Separator = PdfConstants.EmptyBytes;
		IsFormatted = false;
	}
	/// <summary>Copies the specified object over all of this object's member variables.</summary>
	public void CopyFrom(PdfArray a) {
		// The items are shared with a, not copied, and their Parent is left unchanged; this
		// array's own Parent and offsets are reset by CopyTo.
		a.CopyTo(this);
		IsFormatted = a.IsFormatted;
		ValueBytes = StringHelper.CopyBytes(a.ValueBytes, 0, a.ValueBytes.Length);
		_items.Clear();
		for (int b = 0; b < a._items.Count; b++) {
			_items.Add(a._items[b]);
		}
	}
	/// <summary>Sets whether this object rebuilds its data whenever it changes.</summary>
	public void SetFormatted(bool a) {
		IsFormatted = a;
		if (a) {
			NotifyChanged();
		}
	}
	public bool GetFormatted() { return IsFormatted; }
	/// <summary>
	/// Wraps the bytes in a new PdfString encoded in format b, e.g. StringFormatHex, and appends
	/// it.
	/// </summary>
	public virtual void AddRaw(byte[] a, int b) {
		PdfString c = PdfString.Create(Document);
		c.SetFormat(b);
		c.SetValue(a);
		Add(c);
	}
	/// <summary>
	/// The mutators below each set or clear the item's Parent and call NotifyChanged, which keeps a
	/// formatted array's RawBytes in step with its item list.
	/// </summary>
	public virtual void Add(PdfObject a) {
		_items.Add(a);
		a.Parent = this;
		NotifyChanged();
	}
	public virtual void Insert(PdfObject a, int b) {
		_items.Insert(b, a);
		a.Parent = this;
		NotifyChanged();
	}
	public void RemoveAt(int a) {
		_items[a].Parent = null;
		_items.RemoveAt(a);
		NotifyChanged();
	}
	/// <summary>
	/// Removing an object that is not in the list still clears its Parent.
	/// </summary>
	public virtual void Remove(PdfObject a) {
		_items.Remove(a);
		a.Parent = null;
		NotifyChanged();
	}
	/// <summary>Returns the index'th value of this object, or null if a problem occurs.</summary>
	public virtual PdfObject Get(int a) {
		if (a < 0 || a >= _items.Count) {
			return null;
		}
		return _items[a];
	}
	/// <summary>Returns the index'th value of this object, or null if a problem occurs.</summary>
	public PdfObject GetResolved(int a, bool b) {
		if (a < 0 || a >= _items.Count) {
			return null;
		}
		PdfObject c = _items[a];
		// With b true, a reference item is replaced by what PdfReference.GetResolvedValue returns;
		// other items come back as stored.
		if (b && PdfObject.IsType(c,TypeRef)) {
			c = ((PdfReference)c).GetResolvedValue();
		}
		return c;
	}
	/// <summary>Sets the index'th value of this object, or throws an exception if a problem occurs.</summary>
	public virtual void Set(int a, PdfObject b) {
		// An index outside the list makes the List indexer throw, unlike Get, which returns null.
		_items[a] = b;
		b.Parent = this;
		NotifyChanged();
	}
	/// <summary>Returns the number of values in this object.</summary>
	public virtual int GetCount() { return _items.Count; }
	/// <summary>Clears/resets this object.</summary>
	public virtual void Clear() {
		for (int a = _items.Count, b = 0; b < a; b++) {
			_items[b].Parent = null;
		}
		_items.Clear();
		NotifyChanged();
	}
	public void AddInt(int a) {
		PdfReal b = PdfReal.Create(Document);
		b.SetInt(a);
		Add(b);
	}
	public void AddDouble(double a) {
		AddDoubleValue(a, false);
	}
	/// <summary>
	/// b true clears the new number's suffix, so nothing follows it before the next item unless
	/// WriteItems adds a space.
	/// </summary>
	public void AddDoubleValue(double a, bool b) {
		PdfReal c = PdfReal.Create(Document);
		if (b) {
			c.Suffix = PdfConstants.EmptyBytes;
		}
		c.SetDouble(a);
		Add(c);
	}
	public void AddName(string a) {
		PdfName b = PdfName.Create(Document);
		b.SetName(a);
		Add(b);
	}
	/// <summary>
	/// Rebuilds RawBytes as '[', ValueBytes, the serialized items and ']'; serializing the items
	/// also rewrites each item's offsets.
	/// </summary>
	public override void NotifyChanged() {
		if (!IsFormatted) {
			return;
		}
		ByteBuffer a = new ByteBuffer();
		a.WriteChar('[');
		a.WriteBytes(ValueBytes);
		int b = _items.Count;
		int c = a.GetLength();
		for (int d = 0; d < b; d++) {
			_items[d].StartOffset += c;
		}
		WriteItems(a);
		a.WriteChar(']');
		base.SetBytes(a.ToArray());
	}
	/// <summary>
	/// With a Separator, it goes between items but not after the last one. Without one, a space is
	/// added only to keep tokens apart: when the previous item has no suffix, the current one is
	/// not a Name, and neither is a hex string, array or dictionary. For example, numbers 1 and 2
	/// give "1 2", while 1 followed by /Type gives "1/Type".
	/// </summary>
	private void WriteItems(ByteBuffer a) {
		for (int b = _items.Count, c = 0; c < b; c++) {
			PdfObject d = _items[c];
			if (c > 0 && Separator.Length == 0) {
				PdfObject e = _items[c - 1];
				if (e.GetSuffixLength() == 0 && !PdfObject.IsType(d,TypeName)) {
					if ((!PdfObject.IsType(e, TypeString) || ((PdfString)e).GetFormat() != PdfString.StringFormatHex)) {
						if (!PdfObject.IsType(d, TypeString) || ((PdfString)d).GetFormat() != PdfString.StringFormatHex) {
							if (!PdfObject.IsType(e, TypeArray) && !PdfObject.IsType(e, TypeDictionary) && !PdfObject.IsType(d,TypeArray) && !PdfObject.IsType(d,TypeDictionary)) {
								a.WriteChar(' ');
							}
						}
					}
				}
			}
			d.Serialize(a);
			if (Separator.Length != 0 && c < (b - 1)) {
				a.WriteBytes(Separator);
			}
		}
	}
	/// <summary>
	/// Joins the items' ToString results with spaces; this is not the serialized form.
	/// </summary>
	public override string ToString() {
		StringBuilder a = new StringBuilder();
		a.Append('[');
		for (int b = _items.Count, c = 0; c < b; c++) {
			if (c > 0) {
				a.Append(" ");
			}
			a.Append(_items[c].ToString());
		}
		a.Append(']');
		return a.ToString();
	}
} //End of PdfArray
/// <summary>Represents a PDF internal error in the form of a PDF object.</summary>
internal class PdfKeyValue : CloneableBase {
	private PdfObject _value = default(PdfObject);
	public PdfObject GetValue() { return _value; }
	public void SetValue(PdfObject a) { _value = a; }
	public string Key = "";
	/// <summary>
	/// Gives "Key: " followed by the value's ToString.
	/// </summary>
	public override string ToString() { return Key + ": " + _value; }
}
#pragma warning restore 649
} //End of namespace
