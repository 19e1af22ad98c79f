/*
 * Models a page content stream as a tree of elements, each of which renders itself back to
 * content-stream text, plus a font helper that reads a font dictionary's ToUnicode CMap, widths
 * and encoding. Containers own a list of children and set each child's Parent, so GetPage can walk
 * up to the enclosing PageRewriter, and every add, insert or remove marks that page dirty.
 * TextString links a raw string operand to readable text: Decode maps character codes to Unicode
 * through the font's map, and Render reverses that mapping when only the decoded form is held.
 * Setting either form clears the other, so the next Render or Decode rebuilds it. TextBlock
 * gathers operations, rectangles, fonts and colours from its children and hands nested
 * ContentContainer children to that class's own methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
namespace PdfSigning {
	/// <summary>
	/// Holds what text handling needs from one font dictionary. The constructor reads everything
	/// once, and the getters return those cached values.
	/// </summary>
	internal class PdfFont {
		/// <summary>
		/// Keys are uppercase hex source codes taken from the CMap, such as "0041". Values are
		/// uppercase hex Unicode strings. TextString reads the length of the first key to choose
		/// its code length.
		/// </summary>
		internal Dictionary<string, string> UnicodeMap = new Dictionary<string, string>();
		ConfigNode fontDictionary;
		string baseFont, encoding;
		int firstChar, lastChar;
		List<int> widths = new List<int>();

		/// <summary>
		/// With a null dictionary every field keeps its default. Each entry is read only when it
		/// has the expected type, and any other type is ignored.
		/// </summary>
		public PdfFont(ConfigNode dictionary) {
			fontDictionary = dictionary;
			if (dictionary != null) {
				PdfObject value = dictionary.FindValue("BaseFont");
				if ((value is RoutePath)) {
					baseFont = ((RoutePath)value).Path();
					// Drops a subset tag before '+', so "ABCDEF+Helvetica" becomes "Helvetica".
					// pos > 0 leaves a name that starts with '+' unchanged.
					int pos = baseFont.IndexOf('+');
					if (pos > 0) {
						baseFont = StringUtil.SubstringFrom(baseFont, pos + 1);
					}
				}
				encoding = "";
				value = dictionary.FindValue("Encoding");
				if ((value is RoutePath)) {
					encoding = ((RoutePath)value).Path();
				}
				value = dictionary.FindValue("ToUnicode");
				// An indirect entry is replaced by the object it resolves to, but only when
				// ResolveLink returns a non-null link.
				if (value is Tile && ((Tile)value).ResolveLink() != null) {
					value = ((Tile)value).ResolveLink().GetObject();
				}
				if (value is PdfStream2) {
					ByteBuffer2 buffer = new ByteBuffer2();
					buffer.Append(((PdfStream2)value).GetDecodedBytes());
					// Each CMap line goes through a small state machine. The inChars and inRanges
					// flags record whether the line lies inside a bfchar or a bfrange section.
					string[] lines = StringUtil.Split(buffer.GetString(), "\n");
					bool inChars = false, inRanges = false;
					foreach (string line in lines) {
						if (line.Contains("beginbfchar")) {
							inChars = true;
						} else if (line.Trim().Equals("endbfchar")) {
							inChars = false;
						} else if (inChars) {
							// Normalises a line to plain tokens: "<0003> <0020>" loses its spaces,
							// "><" becomes a space, and the brackets are stripped, giving "0003
							// 0020". A line holding several pairs yields more than two fields and
							// is skipped.
							string[] pair = StringUtil.Split(line.Trim().Replace(" ", "").Replace("><", " ").Replace("<", "").Replace(">", "").ToUpper(CultureInfo.InvariantCulture), " ");
							if (pair.Length == 2) {
								UnicodeMap[pair[0]] = pair[1];
							}
						} else if (line.Contains("beginbfrange")) {
							inRanges = true;
						} else if (line.Trim().Equals("endbfrange")) {
							inRanges = false;
						} else if (inRanges) {
							// ">[" is also split here, so "<0001> <0003> [<0041> <0042> <0043>]"
							// becomes the fields "0001", "0003", "[0041", "0042" and "0043]".
							string[] fields = StringUtil.Split(line.Trim().Replace(" ", "").Replace("><", " ").Replace(">[", " [").Replace("<", "").Replace(">", "").ToUpper(CultureInfo.InvariantCulture), " ");
							if (fields.Length >= 3) {
								string low = fields[0], high = fields[1];
								// Array form: the element at index k maps the code low + (k - 2).
								// In the example, 0001, 0002 and 0003 map to 0041, 0042 and 0043
								// once the brackets are stripped from the first and last fields.
								if (fields[2].StartsWith("[", StringComparison.Ordinal)) {
									for (int k = 2; k < fields.Length; ++k) {
										string entry = fields[k].Replace("[", "").Replace("]", "");
										if (entry.Length > 0) {
											int code = PdfUtil.ParseIntInBase(low, 16) + (k - 2);
											UnicodeMap[StringUtil.ToHex(code, low.Length / 2, true)] = entry;
										}
									}
								} else {
									// Contiguous form: each code in start..end maps to destination
									// + (code - start). For "0020 0022 0041", 0020 maps to 0041,
									// 0021 to 0042 and 0022 to 0043. The {0:X} result "41" is
									// padded to "0041" to match the destination's width.
									int start = PdfUtil.ParseIntInBase(low, 16), end = PdfUtil.ParseIntInBase(high, 16);
									string destination = fields[2];
									// Caps end at the largest code that fits in low's byte count.
									// A one-byte low such as "20" stops at 255 even when high has
									// more digits.
									int maxCode = MaxCodeForLength(low.Length);
									if (end > maxCode) {
										end = maxCode;
									}
									// The counter is a long because end can be int.MaxValue. An
									// int counter would wrap past that value and the loop would
									// never finish.
									for (long code = start; code <= end; ++code) {
										UnicodeMap[StringUtil.ToHex((int)code, low.Length / 2, true)] = string.Format("{0:X}", (Convert.ToInt64(destination, 16) + code - start)).ToUpper(CultureInfo.InvariantCulture).PadLeft(destination.Length, '0');
									}
								}
							}
						}
					}
				}
				// FirstChar and LastChar stay 0 when they are absent or not numeric. MeasureWidth
				// then expects exactly one width.
				value = dictionary.FindValue("FirstChar");
				if (value is NumericField) {
					firstChar = ((NumericField)value).AsInt();
				}
				value = dictionary.FindValue("LastChar");
				if (value is NumericField) {
					lastChar = ((NumericField)value).AsInt();
				}
				value = dictionary.FindValue("Widths");
				if (value is Tile && ((Tile)value).ResolveLink() != null) {
					value = ((Tile)value).ResolveLink().GetObject();
				}
				// Non-numeric items in the array are skipped, so the count can fall short of
				// LastChar - FirstChar + 1. MeasureWidth then returns 0.
				widths.Clear();
				if (value is PdfArray) {
					for (int i = 0; i < ((PdfArray)value).GetCount(); i++) {
						if (((PdfArray)value).GetItem(i) is NumericField) {
							widths.Add(((NumericField)((PdfArray)value).GetItem(i)).AsInt());
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts a hex digit count into the largest code it can hold: 2 digits give 255, 4 give
		/// 65535 and 6 give 16777215. Zero bytes, or four or more bytes, return int.MaxValue
		/// because 1 &lt;&lt; 32 does not fit in an int. An odd count rounds down, so 3 digits
		/// count as one byte.
		/// </summary>
		private static int MaxCodeForLength(int hexLength) {
			int bytes = hexLength / 2;
			if (bytes <= 0 || bytes >= 4) {
				return int.MaxValue;
			}
			return (1 << (8 * bytes)) - 1;
		}

		/// <summary>
		/// An empty map accepts any text. Otherwise each character, formatted as hex with ToHex(ch,
		/// 2, true), must equal some map value, which is the same match Render uses. The values are
		/// scanned linearly for every character.
		/// </summary>
		public bool CanEncode(string text) {
			if (UnicodeMap.Count == 0) {
				return true;
			}
			for (int i = 0; i < text.Length; i++) {
				string hex = StringUtil.ToHex((int)text[i], 2, true);
				bool found = false;
				foreach (string mapped in UnicodeMap.Values) {
					found = mapped.Equals(hex);
					if (found) {
						break;
					}
				}
				if (!found) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the widest line as a sum of Widths entries. Characters outside
		/// FirstChar..LastChar add nothing. Example: FirstChar 65 with widths 667 and 667 measures
		/// "AB\nA" as 1334 for the first line and 667 for the second, so 1334 is returned.
		/// </summary>
		public int MeasureWidth(string text) {
			int maxWidth = 0;
			if (widths.Count != lastChar - firstChar + 1) {
				return maxWidth;
			}
			int lineWidth = 0;
			for (int i = 0; i < text.Length; i++) {
				int ch = (int)text[i];
				// CR and LF both end a line. The empty line between the two characters of a CRLF
				// cannot raise the maximum.
				if (ch == 13 || ch == 10) {
					if (maxWidth < lineWidth) {
						maxWidth = lineWidth;
					}
					lineWidth = 0;
				} else if (ch >= firstChar && ch <= lastChar) {
					lineWidth += widths[ch - firstChar];
				}
			}
			if (maxWidth < lineWidth) {
				maxWidth = lineWidth;
			}
			return maxWidth;
		}

		/// <summary>
		/// Returns null for an unmapped code so that callers can fall back to the raw code.
		/// </summary>
		public string LookupUnicode(string code) {
			string unicode;
			if (UnicodeMap.TryGetValue(code, out unicode)) {
				return unicode;
			}
			return null;
		}

		public ConfigNode GetFontDictionary() {
			return fontDictionary;
		}

		public string GetBaseFont() {
			return baseFont;
		}

		/// <summary>
		/// Changes only the cached name. The font dictionary is left as it is.
		/// </summary>
		public void SetBaseFont(string name) {
			baseFont = name;
		}

		public string GetEncoding() {
			return encoding;
		}
	}

	/// <summary>
	/// Base of the content tree. ContentContainer2 sets Parent when it adds or inserts an element
	/// and clears it when it removes one.
	/// </summary>
	internal abstract class ContentElement {
		protected ContentElement() {
		}

		protected internal ContentContainer2 Parent;

		public abstract string Render();

		/// <summary>
		/// The element itself counts if it is a PageRewriter. If the Parent chain ends without
		/// reaching one, the result is null.
		/// </summary>
		public virtual PageRewriter GetPage() {
			ContentElement current = this;
			while (current != null && !(current is PageRewriter)) {
				current = current.Parent;
			}
			if (!(current is PageRewriter)) {
				return null;
			} else {
				return (PageRewriter)current;
			}
		}

		public ContentContainer2 GetParent() {
			return Parent;
		}

		public void SetParent(ContentContainer2 parent) {
			Parent = parent;
		}
	}

	/// <summary>
	/// Emits its token unchanged, followed by a space that separates it from the next token.
	/// </summary>
	internal class TokenElement : ContentElement {
		public TokenElement(string value) {
			token = value;
		}

		private string token;

		public override string Render() {
			return token + " ";
		}
	}

	/// <summary>
	/// A null properties string renders as "/Span &lt;&lt;&gt;&gt;", because C# concatenation
	/// treats null as empty.
	/// </summary>
	internal class SpanElement : ContentElement {
		private string properties;

		public override string Render() {
			return "/Span <<" + properties + ">>\r\n";
		}

		public string GetProperties() {
			return properties;
		}

		public void SetProperties(string value) {
			properties = value;
		}
	}

	/// <summary>
	/// One string operand of a text operator. At most one of its two forms is current, and an empty
	/// string marks the form that must be rebuilt.
	/// </summary>
	internal class TextString : ContentElement {
		/// <summary>
		/// Detects three-digit octal escapes. Only FormatException is caught, because a
		/// three-character string cannot overflow Int32.
		/// </summary>
		private bool IsInteger(string value) {
			try {
				Int32.Parse(value);
				return true;
			} catch (FormatException) {
				return false;
			}
		}

		/// <summary>
		/// encodedText holds the operand including its delimiters, such as "(Hi)" or
		/// "&lt;0048&gt;". decodedText caches the readable result.
		/// </summary>
		PageRewriter page;
		string encodedText, decodedText;
		FontOperator fontOperation;
		PdfFont font;

		/// <summary>
		/// The font is found through the owner's resources by the operator's font name. It stays
		/// null when either argument is null.
		/// </summary>
		public TextString(PageRewriter owner, string text, FontOperator fontOperator) {
			page = owner;
			encodedText = text;
			decodedText = "";
			fontOperation = fontOperator;
			if (fontOperator != null && owner != null) {
				font = owner.FindResource(fontOperator.GetFontName());
			}
		}

		/// <summary>
		/// A cached non-empty result is returned as it is. An empty decoded string is therefore
		/// recomputed on every call.
		/// </summary>
		public string Decode() {
			if (decodedText.Length > 0) {
				return decodedText;
			}
			bool inLiteral = false, inHex = false;
			// Default of 4 hex digits per code. With a map, the length of its first key decides,
			// so a key such as "41" gives one-byte codes.
			int codeLength = 4;
			string charset = "";
			if (font != null) {
				if (font.UnicodeMap != null && font.UnicodeMap.Count > 0) {
					IEnumerator keys = CoreUtilities.GetDictionaryKeyEnumerator(font.UnicodeMap);
					if (keys != null && keys.MoveNext()) {
						object firstKey = keys.Current;
						if (firstKey != null) {
							codeLength = firstKey.ToString().Length;
						}
					}
				}
				// Only these two encoding names select a charset. Any other name leaves the text
				// as given.
				string fontEncoding = font.GetEncoding();
				if (fontEncoding.Equals("WinAnsiEncoding")) {
					charset = "windows-1252";
				} else if (fontEncoding.Equals("MacRomanEncoding")) {
					charset = "macintosh";
				}
			}
			StringBuilder result = new StringBuilder();
			StringBuilder hexCode = new StringBuilder();
			StringBuilder literalCode = new StringBuilder();
			// With a charset, the whole operand, delimiters included, is turned into bytes and
			// decoded before the scan.
			if (!StringUtil.IsEmpty(charset)) {
				byte[] bytes = ContentStreamParser.StringToBytes(encodedText);
				decodedText = StringUtil.DecodeBytes(bytes, charset);
			} else {
				decodedText = (encodedText);
			}
			// index advances by hand because escapes consume up to four characters. Text outside
			// any literal or hex string, such as TJ spacing numbers, is dropped.
			for (int index = 0; index < decodedText.Length; ) {
				char current = decodedText[index];
				if (current == '(') {
					inLiteral = true;
					index++;
				} else if (current == ')' && inLiteral) {
					inLiteral = false;
					result.Append(literalCode);
					literalCode.Length = 0;
					index++;
				} else if (current == '<' && !inLiteral) {
					inHex = true;
					hexCode.Length = 0;
					index++;
				} else if (current == '>' && inHex) {
					inHex = false;
					index++;
				} else if (current == '\\' && index + 3 < decodedText.Length && IsInteger(StringUtil.SubstringRange(decodedText, index + 1, index + 4))
						&& !(inLiteral && font != null && font.UnicodeMap != null && font.UnicodeMap.Count > 0)) {
					// A backslash and three digits outside a mapped literal are read as octal.
					// "\101" gives 65, which is turned into a hex code, looked up in the map and
					// used as is when unmapped, producing 'A'. The escape consumes four
					// characters.
					string code = StringUtil.ToHex(PdfUtil.ParseIntInBase(StringUtil.SubstringRange(decodedText, index + 1, index + 4), 8), codeLength / 2, true);
					if (font != null) {
						string unicode = font.LookupUnicode(code);
						if (unicode != null) {
							code = unicode;
						}
					}
					result.Append((char)PdfUtil.ParseIntInBase(code, 16));
					index += 4;
				} else {
					// Other escapes: the backslash is consumed. If three digits follow, they are
					// read as octal, and index ends four places on after the final index++. n, r,
					// f, t and b become control characters. Any other character, such as '(' or
					// '\\', is taken literally.
					if (current == '\\' && index + 1 < decodedText.Length) {
						index++;
						current = decodedText[index];
						if (index + 2 < decodedText.Length && IsInteger(StringUtil.SubstringRange(decodedText, index, index + 3))) {
							current = (char)PdfUtil.ParseIntInBase(StringUtil.SubstringRange(decodedText, index, index + 3), 8);
							index += 2;
						} else switch (current) {
							case 'n':
								current = '\n';
								break;
							case 'r':
								current = '\r';
								break;
							case 'f':
								current = '\f'; break;
							case 't':
								current = '\t'; break;
							case 'b':
								current = '\b'; break;
						}
					}
					// Without a map, characters are appended directly. With a map, they collect
					// into groups of codeLength / 2 characters. Each group is joined as hex into a
					// key, looked up, and falls back to the key itself when unmapped.
					if (inLiteral) {
						if (font == null || font.UnicodeMap.Count == 0) {
							result.Append(current);
						} else {
							literalCode.Append(current);
							if (literalCode.Length == codeLength / 2) {
								StringBuilder code = new StringBuilder();
								for (int i = 0; i < literalCode.Length; i++) {
									code.Append(StringUtil.ToHex((int)literalCode[i], 1, true));
								}
								string unicode = font.LookupUnicode(code.ToString());
								if (unicode == null) {
									unicode = code.ToString();
								}
								result.Append((char)PdfUtil.ParseIntInBase(unicode, 16));
								literalCode.Length = 0;
							}
						}
					} else if (inHex) {
						// Hex digits are consumed in groups of codeLength. With length 4,
						// "<00410042>" yields 0041 and then 0042, each mapped before being parsed
						// as a character. Digits left over at '>' are cleared at the next '<'.
						hexCode.Append(current);
						if (hexCode.Length == codeLength) {
							string code = hexCode.ToString();
							if (font != null) {
								string unicode = font.LookupUnicode(code);
								if (unicode != null) {
									code = unicode;
								}
							}
							result.Append((char)PdfUtil.ParseIntInBase(code, 16));
							hexCode.Length = 0;
						}
					}
					index++;
				}
			}
			// Caches the result, so later calls return it until a setter clears it.
			decodedText = result.ToString();
			return decodedText;
		}

		/// <summary>
		/// A held operand is returned unchanged, so untouched text keeps its bytes. Otherwise the
		/// operand is rebuilt from decodedText, the page is marked dirty and the result is cached.
		/// Empty text rebuilds to "" and still marks the page dirty.
		/// </summary>
		public override string Render() {
			if (encodedText.Length > 0) {
				return encodedText;
			}
			StringBuilder output = new StringBuilder();
			bool inHex = false;
			for (int i = 0; i < decodedText.Length; i++) {
				char ch = decodedText[i];
				// The branch depends only on the font, so every character of one string takes the
				// same path. Without a map, "a(b" becomes "(a\(b)".
				if (font != null && font.UnicodeMap.Count > 0) {
					if (!inHex) {
						if (output.Length > 0) {
							output.Append(')');
						}
						output.Append('<');
						inHex = true;
					}
					var unicode = StringUtil.ToHex((int)ch, 2, true);
					string code = null;
					// Reverse lookup by value. When several codes share a value, the first one met
					// while enumerating the dictionary wins.
					foreach (var entry in font.UnicodeMap) {
						if (entry.Value.Equals(unicode)) {
							code = entry.Key;
							break;
						}
					}
					// Throws when any character has no code in the map. CanEncode can check the
					// text first.
					if (code == null) {
						throw new Exception("Text cannot be encoded");
					}
					output.Append(code);
				} else {
					if (inHex) {
						output.Append(">(");
						inHex = false;
					} else if (output.Length == 0) {
						output.Append('(');
					}
					if (ch == '(' || ch == ')' || ch == '\\') {
						output.Append('\\').Append(ch);
					} else {
						output.Append(ch);
					}
				}
			}
			if (output.Length > 0) {
				if (inHex) {
					output.Append('>');
				} else {
					output.Append(')');
				}
			}
			// Tells the page that its content stream has to be rewritten.
			if (page != null) {
				page.SetDirty(true);
			}
			encodedText = output.ToString();
			return encodedText;
		}

		/// <summary>
		/// Setting text equal to the current value does nothing and leaves the page clean. A
		/// different value clears the encoded form so that Render rebuilds it.
		/// </summary>
		public void SetDecodedText(string text) {
			if (!decodedText.Equals(text)) {
				decodedText = text;
				encodedText = "";
				if (page != null) {
					page.SetDirty(true);
				}
			}
		}

		/// <summary>
		/// Clears the decoded form so that the next Decode reads the new operand.
		/// </summary>
		public void SetEncodedText(string text) {
			if (!encodedText.Equals(text)) {
				encodedText = text;
				decodedText = "";
				if (page != null) {
					page.SetDirty(true);
				}
			}
		}

		/// <summary>
		/// Returns the owner given to the constructor, not a page found through the Parent chain.
		/// </summary>
		public override PageRewriter GetPage() {
			return page;
		}

		public FontOperator GetFontOperation() {
			return fontOperation;
		}

		public PdfFont GetFontInfo() {
			return font;
		}

		public void SetFontInfo(PdfFont value) {
			font = value;
		}
	}

	/// <summary>
	/// A generic operator. The TextString operand, if any, renders between the plain operands and
	/// the operator name. The dirty flag belongs to this operation alone and is separate from the
	/// page's flag.
	/// </summary>
	internal class Operation : ContentElement {
		protected internal string Operator;
		protected internal string[] Operands;
		protected internal bool dirty;
		protected internal TextString Text;

		public Operation(string op, string[] operands, TextString text) {
			Operator = op;
			Operands = operands;
			Text = text;
			dirty = false;
		}

		/// <summary>
		/// Example: operator TJ with null operands and text "(Hi)" renders "[(Hi)] TJ\r\n".
		/// </summary>
		public override string Render() {
			StringBuilder output = new StringBuilder();
			if (Operands != null) {
				for (int i = 0; i < Operands.Length; i++) {
					output.Append(Operands[i]).Append(" ");
				}
			}
			if (Text != null) {
				if (Operator.Equals("TJ")) {
					output.Append('[').Append(Text.Render()).Append("] ");
				} else {
					output.Append(Text.Render()).Append(" ");
				}
			}
			// Tf, matched case-insensitively, ends with a space instead of a line break, so the
			// next element continues on the same line.
			if (StringUtil.EqualsIgnoreCase(Operator, "Tf")) {
				output.Append(Operator).Append(" ");
			} else {
				output.Append(Operator).Append("\r\n");
			}
			return output.ToString();
		}

		public TextString GetText() {
			return Text;
		}

		public void SetText(TextString text) {
			Text = text;
		}

		public string GetOperator() {
			return Operator;
		}

		public string[] GetOperands() {
			return Operands;
		}

		/// <summary>
		/// Indexes outside the operand array are ignored.
		/// </summary>
		public void SetOperand(int index, string value) {
			if (index >= 0 && index < Operands.Length) {
				Operands[index] = value;
			}
		}

		public bool IsDirty() {
			return dirty;
		}

		public void SetDirty(bool value) {
			dirty = value;
		}
	}

	/// <summary>
	/// Emits the Tm operator.
	/// </summary>
	internal class TextMatrix : Operation {
		public TextMatrix(string[] operands)
			: base("Tm", operands, null) {
		}

		/// <summary>
		/// A null array leaves Operands null, and the element then renders only "Tm".
		/// </summary>
		public TextMatrix(double[] values)
			: base("Tm", null, null) {
			if (values != null) {
				Operands = new string[values.Length];
				for (int i = 0; i < values.Length; i++) {
					Operands[i] = PdfUtil.DoubleToText(values[i]);
				}
			}
		}
	}

	/// <summary>
	/// Renders its six numbers followed by "cm".
	/// </summary>
	internal class TransformMatrix : ContentElement {
		protected internal double[] Values;

		/// <summary>
		/// Parsing uses the invariant culture, so "0.5" reads the same under every locale.
		/// Non-numeric operands throw FormatException.
		/// </summary>
		public TransformMatrix(string[] operands) {
			if (operands != null) {
				Values = new double[operands.Length];
				for (int i = 0; i < operands.Length; i++) {
					Values[i] = Double.Parse(operands[i], CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>
		/// Keeps the caller's array without copying it, so later edits to that array change what
		/// renders.
		/// </summary>
		public TransformMatrix(double[] values) {
			Values = values;
		}

		public override string Render() {
			StringBuilder output = new StringBuilder();
			if (Values != null) {
				for (int i = 0; i < Values.Length; i++) {
					output.Append(PdfUtil.DoubleToText(Values[i])).Append(" ");
				}
			}
			output.Append("cm").Append("\r\n");
			return output.ToString();
		}
	}

	/// <summary>
	/// Operator followed by numeric operands, each written with DoubleToText.
	/// </summary>
	internal class NumericOperation : ContentElement {
		protected internal string Operator;
		protected internal double[] Values;

		public NumericOperation(string op, string[] operands) {
			Operator = op;
			if (operands != null) {
				Values = new double[operands.Length];
				for (int i = 0; i < operands.Length; i++) {
					Values[i] = double.Parse(operands[i], CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>
		/// values must be non-null because it is cloned. The copy keeps later edits by the caller
		/// from reaching this element.
		/// </summary>
		public NumericOperation(string op, double[] values) {
			Operator = op;
			Values = (double[])values.Clone();
		}

		public string GetOperator() {
			return Operator;
		}

		public override string Render() {
			StringBuilder output = new StringBuilder();
			if (Values != null) {
				for (int i = 0; i < Values.Length; i++) {
					output.Append(PdfUtil.DoubleToText(Values[i])).Append(" ");
				}
			}
			output.Append(Operator).Append("\r\n");
			return output.ToString();
		}
	}

	/// <summary>
	/// A path rectangle, rendered as "x y width height re".
	/// </summary>
	internal class Rectangle : NumericOperation {
		public Rectangle(string[] operands)
			: base("re", operands) {
		}

		public Rectangle(double x, double y, double width, double height)
			: base("re", new double[] { x, y, width, height }) {
		}

		/// <summary>
		/// Compares the values element by element. Two null arrays count as equal.
		/// </summary>
		public bool SameValues(Rectangle other) {
			return StructuralComparisons.StructuralEqualityComparer.Equals(Values, other.Values);
		}

		/// <summary>
		/// Indexes outside 0..3 read as 0, and SetValue ignores them.
		/// </summary>
		public double GetValue(int index) {
			if (index >= 0 && index < 4) {
				return Values[index];
			}
			return 0;
		}

		public void SetValue(int index, double value) {
			if (index >= 0 && index < 4) {
				Values[index] = value;
			}
		}

		/// <summary>
		/// Requires the rectangle to sit under a PageRewriter. Text is extracted from the page
		/// within this rectangle's bounds.
		/// </summary>
		public async Task<string> GetTextAsync() {
			return await GetPage().ExtractTextInRect((GetX()), (GetY()), (GetWidth()), (GetHeight()));
		}

		public double GetX() {
			return GetValue(0);
		}

		public double GetY() {
			return GetValue(1);
		}

		public double GetWidth() {
			return GetValue(2);
		}

		public double GetHeight() {
			return GetValue(3);
		}
	}

	/// <summary>
	/// Renders its children in order with no wrapper of its own. Each Add or Insert helper creates
	/// an element, attaches it through AddElement or InsertElement and returns it for further
	/// editing.
	/// </summary>
	internal class ContentContainer2 : ContentElement {
		protected internal List<ContentElement> Children = new List<ContentElement>();

		public override string Render() {
			StringBuilder output = new StringBuilder();
			foreach (ContentElement child in Children) {
				output.Append(child.Render());
			}
			return output.ToString();
		}

		public List<ContentElement> GetChildren() {
			return Children;
		}

		/// <summary>
		/// Does nothing while the container is not attached to a page.
		/// </summary>
		protected internal void MarkPageDirty() {
			PageRewriter page = GetPage();
			if (page != null) {
				page.SetDirty(true);
			}
		}

		/// <summary>
		/// Sets the child's Parent so that the child's GetPage and this container's dirty marking
		/// both reach the page.
		/// </summary>
		public void AddElement(ContentElement element) {
			Children.Add(element);
			element.SetParent(this);
			MarkPageDirty();
		}

		public void InsertElement(int index, ContentElement element) {
			Children.Insert(index, element);
			element.SetParent(this);
			MarkPageDirty();
		}

		/// <summary>
		/// Clears Parent, so the detached element's GetPage returns null afterwards.
		/// </summary>
		public void RemoveElement(int index) {
			ContentElement element = Children[index];
			Children.RemoveAt(index);
			element.SetParent(null);
			MarkPageDirty();
		}

		public TokenElement AddToken(string value) {
			TokenElement result = new TokenElement(value);
			AddElement(result);
			return result;
		}

		public SpanElement AddSpan() {
			SpanElement result = new SpanElement();
			AddElement(result);
			return result;
		}

		public TextMatrix AddTextMatrix(string[] operands) {
			TextMatrix result = new TextMatrix(operands);
			AddElement(result);
			return result;
		}

		public TextMatrix AddTextMatrixValues(double[] values) {
			TextMatrix result = new TextMatrix(values);
			AddElement(result);
			return result;
		}

		public TransformMatrix AddTransform(string[] operands) {
			TransformMatrix result = new TransformMatrix(operands);
			AddElement(result);
			return result;
		}

		public TransformMatrix InsertTransform(int index, string[] operands) {
			TransformMatrix result = new TransformMatrix(operands);
			InsertElement(index, result);
			return result;
		}

		public TransformMatrix AddTransformValues(double[] values) {
			TransformMatrix result = new TransformMatrix(values);
			AddElement(result);
			return result;
		}

		public TransformMatrix AddTransformAt(int index, double[] values) {
			TransformMatrix result = new TransformMatrix(values);
			InsertElement(index, result);
			return result;
		}

		public NumericOperation AddNumericOperation(string op, string[] operands) {
			NumericOperation result = new NumericOperation(op, operands);
			AddElement(result);
			return result;
		}

		public NumericOperation InsertNumericOperation(string op, int index, string[] operands) {
			NumericOperation result = new NumericOperation(op, operands);
			InsertElement(index, result);
			return result;
		}

		public NumericOperation AddNumericValues(string op, double[] values) {
			NumericOperation result = new NumericOperation(op, values);
			AddElement(result);
			return result;
		}

		public NumericOperation InsertNumericValues(string op, int index, double[] values) {
			NumericOperation result = new NumericOperation(op, values);
			InsertElement(index, result);
			return result;
		}

		public Rectangle AddRectangle(string[] operands) {
			Rectangle result = new Rectangle(operands);
			AddElement(result);
			return result;
		}

		public Rectangle InsertRectangle(int index, string[] operands) {
			Rectangle result = new Rectangle(operands);
			InsertElement(index, result);
			return result;
		}

		public Rectangle AddRectangleValues(double x, double y, double width, double height) {
			Rectangle result = new Rectangle(x, y, width, height);
			AddElement(result);
			return result;
		}

		public Rectangle InsertRectangleValues(int index, double x, double y, double width, double height) {
			Rectangle rectangle = new Rectangle(x, y, width, height);
			InsertElement(index, rectangle);
			return rectangle;
		}

		public Operation AddOperation(string op, string[] operands, TextString text) {
			Operation result = new Operation(op, operands, text);
			AddElement(result);
			return result;
		}

		public ContentContainer2 AddContainer() {
			ContentContainer2 result = new ContentContainer2();
			AddElement(result);
			return result;
		}

		public TextBlock AddTextBlock() {
			TextBlock result = new TextBlock();
			AddElement(result);
			return result;
		}

		public ContentContainer AddFormXObject() {
			ContentContainer result = new ContentContainer();
			AddElement(result);
			return result;
		}

		public MarkedContentBlock AddMarkedContent() {
			MarkedContentBlock result = new MarkedContentBlock();
			AddElement(result);
			return result;
		}

		public MarkedContentBlock AddMarkedContentTag(string tag) {
			MarkedContentBlock result = new MarkedContentBlock(tag);
			AddElement(result);
			return result;
		}

		public MarkedContentBlock AddMarkedContentWithProperties(string tag, string properties) {
			MarkedContentBlock result = new MarkedContentBlock(tag, properties);
			AddElement(result);
			return result;
		}

		public FontOperator AddFont(string name, double size, string text) {
			FontOperator result = new FontOperator(name, size, text);
			AddElement(result);
			return result;
		}

		public XObjectOperator AddRawContent(string content) {
			XObjectOperator result = new XObjectOperator(content);
			AddElement(result);
			return result;
		}
	}

	/// <summary>
	/// Wraps its children in BT and ET.
	/// </summary>
	internal class TextBlock : ContentContainer2 {
		public override string Render() {
			return "BT\r\n" + base.Render() + "ET\r\n";
		}

		/// <summary>
		/// Joins decoded Tj and TJ text in child order with no separators, along with text from
		/// nested ContentContainer children. Other child types add nothing.
		/// </summary>
		public async Task<string> GetTextAsync() {
			StringBuilder text = new StringBuilder();
			foreach (ContentElement element in Children) {
				if (element is Operation) {
					if (((Operation)element).GetOperator().Equals("TJ") || ((Operation)element).GetOperator().Equals("Tj")) {
						text.Append(((Operation)element).GetText().Decode());
					}
				}
				if ((element is ContentContainer)) {
					text.Append(await ((ContentContainer)element).ExtractTextAsync());
				}
			}
			return (text.ToString());
		}

		/// <summary>
		/// Operator names are compared exactly and case-sensitively. Matches are appended to the
		/// caller's list in document order.
		/// </summary>
		public void CollectOperations(string op, List<Operation> operations) {
			foreach (ContentElement element in Children) {
				if (element is Operation && ((Operation)element).GetOperator().Equals(op)) {
					operations.Add((Operation)element);
				} else if (element is ContentContainer) {
					((ContentContainer)element).CollectOperators(op, operations);
				}
			}
		}

		public void CollectRectangles(List<Rectangle> rectangles) {
			foreach (ContentElement element in Children) {
				if (element is Rectangle) {
					rectangles.Add((Rectangle)element);
				} else if (element is ContentContainer) {
					((ContentContainer)element).CollectPaths(rectangles);
				}
			}
		}

		public void CollectFonts(List<FontOperator> fonts) {
			foreach (ContentElement element in Children) {
				if (element is FontOperator) {
					fonts.Add((FontOperator)element);
				} else if (element is ContentContainer) {
					((ContentContainer)element).CollectImages(fonts);
				}
			}
		}

		/// <summary>
		/// rg and k are matched case-insensitively, so RG and K are collected too.
		/// </summary>
		public void CollectColors(List<NumericOperation> colors) {
			foreach (ContentElement element in Children) {
				if (element is NumericOperation) {
					if (StringUtil.EqualsIgnoreCase(((NumericOperation)element).GetOperator(), "rg") || StringUtil.EqualsIgnoreCase(((NumericOperation)element).GetOperator(), "k")) {
						colors.Add((NumericOperation)element);
					}
				} else if (element is ContentContainer) {
					((ContentContainer)element).CollectColorOperators(colors);
				}
			}
		}

		/// <summary>
		/// Looks for the rectangle by reference, searching nested containers as well. Returns false
		/// when it is not found.
		/// </summary>
		public bool RemoveRectangle(Rectangle rectangle) {
			foreach (ContentElement element in Children) {
				if (element is Rectangle) {
					// Returns right after Remove, so the foreach never resumes over the changed
					// list.
					if ((object)(element) == (object)(rectangle)) {
						Children.Remove(element);
						return true;
					}
				} else if (element is ContentContainer) {
					if (((ContentContainer)element).RemovePath(rectangle)) {
						return true;
					}
				}
			}
			return false;
		}
	}
}
