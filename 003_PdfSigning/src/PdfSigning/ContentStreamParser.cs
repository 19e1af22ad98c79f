/*
 * Builds a tree of content elements from a raw page content stream, plus helpers for working with
 * raw page bytes. ParseContentStream repeatedly removes one operator or token from the front of
 * the trimmed text. It uses ParseNumber, ParseKeyword and FindClosingBracket to measure operands,
 * and adds each piece to the current ContentContainer2. The current container moves down on BT,
 * BDC or BMC and back up on ET or EMC. The font from the most recent Tf is passed to
 * PageRewriter.CreateContentStream for each text-showing operator. WrapInGraphicsState checks a
 * page's parsed top level and brackets it in q/Q when needed.
 */
namespace PdfSigning {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Threading.Tasks;
	/// <summary>
	/// Class to contain methods that deal with page content strings. Parsing, tokenizing,
	/// conversion, etc.
	/// </summary>
	internal class ContentStreamParser {
		/// <summary>
		/// Reads an optional minus sign and a run of digits and dots after leading whitespace; the
		/// returned MaxRetries is the index just past that run. Example: " -12.5 Tf" gives a value
		/// of -12.5 with the position at 6.
		/// </summary>
		public static TimestampPolicy ParseNumber(string text, int start) {
			if (text == null || start < 0 || start >= text.Length) {
				return new TimestampPolicy(false, 0.0, start);
			}
			int pos = start;
			// Every char at or below space counts as whitespace, including tabs and line breaks.
			while (pos < text.Length && text[pos] <= ' ') {
				++pos;
			}
			if (pos >= text.Length) {
				return new TimestampPolicy(false, 0.0, pos);
			}
			int begin = pos;
			if (text[pos] == '-') {
				++pos;
			}
			while (pos < text.Length && (text[pos] == '.' || Char.IsDigit(text[pos]))) {
				++pos;
			}
			// Input such as "-" alone or "1.2.3" throws FormatException and is reported as a
			// failure, with the position still past the scanned run.
			try {
				var number = double.Parse(StringUtil.SubstringBetween(text, begin, pos), NumberStyles.Float, CultureInfo.InvariantCulture);
				return new TimestampPolicy(true, number, pos);
			} catch (FormatException) {
				return new TimestampPolicy(false, 0.0, pos);
			}
		}

		/// <summary>
		/// Returns the run of letters after leading whitespace, with ErrorCode holding the index
		/// after it. When the run is empty, Succeeded is false and ErrorCode points at the first
		/// non-letter, so callers can still move on.
		/// </summary>
		public static ErrorResult ParseKeyword(string text, int start) {
			if (text == null || start < 0 || start >= text.Length) {
				return new ErrorResult(false, "", start);
			}
			int pos = start;
			while (pos < text.Length && text[pos] <= ' ') {
				++pos;
			}
			if (pos >= text.Length) {
				return new ErrorResult(false, "", pos);
			}
			int begin = pos;
			while (pos < text.Length && Char.IsLetter(text[pos])) {
				++pos;
			}
			bool found = (pos - begin) > 0;
			var keyword = found ? StringUtil.SubstringBetween(text, begin, pos) : "";
			return new ErrorResult(found, keyword, pos);
		}

		/// <summary>
		/// Expects text[start] to be '[' and returns the index of its matching ']', or -1 if it is
		/// never closed. Brackets inside (...) or &lt;...&gt; are ignored. For "[(a]b) 3]" the
		/// result is 8, not 3.
		/// </summary>
		private static int FindClosingBracket(string text, int start) {
			int depth = 1;
			bool inString = false;
			bool inHex = false;
			for (int idx = start + 1; idx < text.Length; ++idx) {
				char c = text[idx];
				if (!inHex && c == '(' && !inString) {
					inString = true;
				} else if (!inHex && c == ')' && inString) {
					// A ')' directly after a backslash is treated as escaped and keeps the string
					// open.
					if (idx > 0 && text[idx - 1] != '\\') {
						inString = false;
					}
				} else if (!inString && c == '<' && !inHex) {
					inHex = true;
				} else if (!inString && c == '>' && inHex) {
					inHex = false;
				} else if (!inString && !inHex) {
					if (c == '[') {
						++depth;
					} else if (c == ']') {
						--depth;
						if (depth == 0) {
							return idx;
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// The rectangles list, when given, collects the most recent "re" rectangle each time a BT
		/// starts. The loop ends when content is empty or when an ET arrives with no text block
		/// open.
		/// </summary>
		public static void ParseContentStream(string content, List<Rectangle> rectangles, ContentContainer2 root, PageRewriter page, PdfDocument5 document) {
			ContentContainer2 current = root;
			TextBlock textBlock = null;
			Rectangle rectangle = null;
			FontOperator font = null;
			content = content.Trim();
			while (!content.Equals("")) {
				if (content.StartsWith("/", StringComparison.Ordinal)) {
					int end = 1;
					// A name ends at whitespace or '<', so "/Span<</MCID 0>>" splits into the name
					// and its dictionary.
					while (end < content.Length && content[end] != '\n' && content[end] != '\r' && content[end] != ' ' && content[end] != '<') {
						++end;
					}
					var someName = StringUtil.SubstringBetween(content, 1, end);
					content = StringUtil.SubstringFrom(content, end).Trim();
					// Names of one character, or a null document, skip the Do and Tf checks and
					// are kept as plain tokens.
					if (document != null && someName.Length > 1) {
						var keyword = ParseKeyword(content, 0);
						if (keyword.Succeeded && keyword.Detail.Equals("Do")) {
							current.AddRawContent(someName);
							content = StringUtil.SubstringFrom(content, keyword.ErrorCode).Trim();
							continue;
						}
						// Example: "/F1 12 Tf" adds a font of size 12, which later Tj and TJ
						// operators receive.
						var number = ParseNumber(content, 0);
						if (number.Enabled) {
							keyword = ParseKeyword(content, number.MaxRetries);
							if (keyword.Succeeded && keyword.Detail.Equals("Tf")) {
								font = current.AddFont(someName, number.Tolerance, keyword.Detail);
								content = StringUtil.SubstringFrom(content, keyword.ErrorCode).Trim();
								continue;
							}
						}
					}
					if (content.StartsWith("<<", StringComparison.Ordinal)) {
						var close = content.IndexOf(">>", StringComparison.Ordinal);
						if (close != -1) {
							// Handles ">>>", as in "<</Alt<41>>>", where a hex string ends right
							// before the dictionary does: the first ">>" found is off by one, so
							// the end moves forward.
							if (close + 2 < content.Length && content[close + 2] == '>') {
								++close;
							}
							if (someName.Equals("Span")) {//Out of document tags stuff for tagged pdf support.
								current.AddSpan().SetProperties(StringUtil.SubstringBetween(content, 2, close));
							} else {
								current.AddToken("/" + someName + " " + StringUtil.SubstringBetween(content, 0, close + 2));
							}
							content = StringUtil.SubstringFrom(content, close + 2).Trim();
						}
					} else {
						current.AddToken("/" + someName);
					}
				} else if (content.StartsWith("BDC", StringComparison.Ordinal) || content.StartsWith("BMC", StringComparison.Ordinal)) {
					// BDC and BMC open a nested container that stays current until the matching
					// EMC.
					current = current.AddMarkedContentTag(StringUtil.SubstringBetween(content, 0, 3));
					content = StringUtil.SubstringFrom(content, 3).Trim();
				} else if (content.StartsWith("EMC", StringComparison.Ordinal)) {
					current = current.GetParent();
					content = StringUtil.SubstringFrom(content, 3).Trim();
				} else if (content.StartsWith("q", StringComparison.Ordinal)) {
					current.AddNumericOperation("q", new string[0]);
					content = StringUtil.SubstringFrom(content, 1).Trim();
				} else if (content.StartsWith("Q", StringComparison.Ordinal)) {
					current.AddNumericOperation("Q", new string[0]);
					content = StringUtil.SubstringFrom(content, 1).Trim();
				} else if (content.StartsWith("BT", StringComparison.Ordinal)) {
					// The text block becomes the current container, so operators up to ET are
					// added inside it.
					textBlock = current.AddTextBlock();
					current = textBlock;
					content = StringUtil.SubstringFrom(content, 2).Trim();
					// A rectangle equal to the last stored one is not added again, so repeated BTs
					// after one "re" store it once.
					if (rectangles != null && rectangle != null) {
						if (rectangles.Count == 0 || !rectangles[rectangles.Count - 1].SameValues(rectangle)) {
							rectangles.Add(rectangle);
						}
					}
				} else if (content.StartsWith("ET", StringComparison.Ordinal)) {
					// Without an open text block there is no parent to return to, so parsing stops
					// here and the rest of content is dropped.
					if (textBlock == null) {
						return;
					}

					current = textBlock.GetParent();
					content = StringUtil.SubstringFrom(content, 2).Trim();
				} else {
					// Handles text that starts with a number. It scans all numeric operands,
					// separated by spaces, then reads the operator that follows them.
					if (content.Length > 3) {
						if (Char.IsDigit(content[0]) || content[0] == '-' || content[0] == '.') {
							int pos = 1;
							while (pos < content.Length && (Char.IsDigit(content[pos]) || content[pos] == ' ' || content[pos] == '-' || content[pos] == '.')) {
								++pos;
							}
							if (pos < content.Length) {
								// If a non-letter follows the numbers, operatorName is empty and
								// the numbers alone fall through to the raw-token branch below.
								var op = ParseKeyword(content, pos);
								var operatorName = op.Detail;
								pos = op.ErrorCode;
								var operands = StringUtil.Split(StringUtil.SubstringBetween(content, 0, pos - operatorName.Length), " ");
								// Any two-letter operator starting with T, such as Td, Tf or TL,
								// is stored as a text operation with its operands.
								if (operatorName.Length == 2 && operatorName[0] == 'T') {
									current.AddOperation(operatorName, operands, null);
								} else if (StringUtil.EqualsIgnoreCase(operatorName, "rg")) {
									var rgbArgs = new string[3];
									Array.Copy(operands, 0, rgbArgs, 0, 3);
									current.AddNumericOperation(operatorName, rgbArgs);
								} else if (StringUtil.EqualsIgnoreCase(operatorName, "k")) {
									var cmykArgs = new string[4];
									Array.Copy(operands, 0, cmykArgs, 0, 4);
									current.AddNumericOperation(operatorName, cmykArgs);
								} else if (operatorName.Equals("re")) {
									var rectArgs = new string[4];
									Array.Copy(operands, 0, rectArgs, 0, 4);
									rectangle = current.AddRectangle(rectArgs);
								} else if (operatorName.Equals("cm")) {
									var matrixArgs = new string[6];
									Array.Copy(operands, 0, matrixArgs, 0, 6);
									current.AddTransform(matrixArgs);
								} else {
									// Other operators, for example "2 w" or "10 20 m", are stored
									// whole as raw text.
									current.AddToken(StringUtil.SubstringBetween(content, 0, pos));
								}
								content = StringUtil.SubstringFrom(content, pos).Trim();
								continue;
							}
							// Only numbers remain, so they become the final token.
							current.AddToken(content);
							content = "";
							continue;
						}
					}
					if (content.StartsWith("[", StringComparison.Ordinal)) {
						// Example: "[(A) -120 (B)] TJ" passes "(A) -120 (B)" to
						// CreateContentStream. Without TJ, the bracketed text is kept as a token.
						int bracketEnd = FindClosingBracket(content, 0);
						if (bracketEnd > 0) {
							var inner = StringUtil.SubstringBetween(content, 1, bracketEnd);
							content = StringUtil.SubstringFrom(content, bracketEnd + 1).Trim();
							if (content.StartsWith("TJ", StringComparison.Ordinal)) {
								current.AddOperation("TJ", null, page.CreateContentStream(inner, font));
								content = StringUtil.SubstringFrom(content, 2).Trim();
							} else {
								current.AddToken("[" + inner + "]");
							}
						} else {
							current.AddToken(content);
							content = "";
						}
					} else if (content.StartsWith("(", StringComparison.Ordinal)) {
						// The first ')' not preceded by a backslash ends the literal; nested
						// parentheses are not counted.
						int stringEnd = content.IndexOf(")", StringComparison.Ordinal);
						while (stringEnd > 0 && content[stringEnd - 1] == '\\') {
							stringEnd = content.IndexOf(")", stringEnd + 1, StringComparison.Ordinal);
						}
						if (stringEnd > 0) {
							var literal = StringUtil.SubstringBetween(content, 0, stringEnd + 1);
							content = StringUtil.SubstringFrom(content, stringEnd + 1).Trim();
							if (content.StartsWith("Tj", StringComparison.Ordinal)) {
								current.AddOperation("Tj", null, page.CreateContentStream(literal, font));
								content = StringUtil.SubstringFrom(content, 2).Trim();
							} else if (content.StartsWith("'", StringComparison.Ordinal)) {
								current.AddOperation("T*", null, null);
								current.AddOperation("Tj", null, page.CreateContentStream(literal, font));
								content = StringUtil.SubstringFrom(content, 1).Trim();
							} else {
								current.AddToken(literal);
							}
						} else {
							current.AddToken(content);
							content = "";
						}
					} else if (content.StartsWith("<", StringComparison.Ordinal)) {
						int hexEnd = content.IndexOf(">", StringComparison.Ordinal);
						if (hexEnd > 0) {
							var hexString = StringUtil.SubstringBetween(content, 0, hexEnd + 1);
							content = StringUtil.SubstringFrom(content, hexEnd + 1).Trim();
							if (content.StartsWith("Tj", StringComparison.Ordinal)) {
								current.AddOperation("Tj", null, page.CreateContentStream(hexString, font));
								content = StringUtil.SubstringFrom(content, 2).Trim();
							} else {
								current.AddToken(hexString);
							}
						} else {
							// An unterminated hex string drops the rest of the content without
							// adding a token.
							content = "";
						}
					} else {
						// Falls back to splitting at the first whitespace or '[' after the first
						// char. Starting the scan at 1 means text such as "[" always makes
						// progress.
						int split = -1;
						for (int idx = 1; idx < content.Length; ++idx) {
							switch (content[idx]) {
								case '\n':
								case '\r':
								case ' ':
								case '[':
									split = idx;
									break;
							}
							if (split >= 0) {
								break;
							}
						}
						if (split >= 0) {
							current.AddToken(StringUtil.SubstringBetween(content, 0, split));
							content = StringUtil.SubstringFrom(content, split).Trim();
						} else {
							current.AddToken(content);
							content = "";
						}
					}
				}
			}
		}

		/// <summary>
		/// Scans the page's top-level children, counting q/Q nesting. If a transform, a
		/// marked-content block, or a token ending in " gs" appears outside every q...Q pair, the
		/// whole page is wrapped in a new q...Q. The scan stops at the first such element.
		/// </summary>
		public static void WrapInGraphicsState(PageRewriter page) {
			bool hasTransform = false;
			bool hasMarkedContent = false;
			bool hasGraphicsState = false;
			int depth = 0;
			for (int i = 0; i < page.GetChildren().Count; i++) {
				ContentElement element = page.GetChildren()[i];
				if (element is NumericOperation) {
					if (((NumericOperation)element).GetOperator().Equals("q")) {
						depth++;
					} else if (((NumericOperation)element).GetOperator().Equals("Q")) {
						depth--;
					}
				} else if (element is TransformMatrix) {
					if (depth > 0) {
						continue;
					}

					hasTransform = true;
					break;
				} else if (element is MarkedContentBlock) {
					if (depth > 0) {
						continue;
					}

					hasMarkedContent = true;
					break;
				} else if (element is TokenElement) {
					// Elements inside a q...Q pair are skipped, because their effect ends at the
					// matching Q.
					if (depth <= 0) {
						if (((TokenElement)element).Render().Trim().EndsWith(" gs", StringComparison.Ordinal)) {
							hasGraphicsState = true;
							break;
						}
					}
				}
			}
			if (hasTransform || hasGraphicsState || hasMarkedContent) {
				page.InsertNumericOperation("q", 0, new string[0]);
				page.AddNumericOperation("Q", new string[0]);
			}
		}

#pragma warning disable 1591

		/// <summary>
		/// Maps each byte to the char with the same code (0 to 255), one char per byte.
		/// </summary>
		public static string BytesToString(byte[] bytes) {
			if (bytes == null || bytes.Length == 0) {
				return "";
			}
			var chars = new char[bytes.Length];
			for (int i = 0; i < bytes.Length; i++) {
				chars[i] = (char)(bytes[i] & 255);
			}
			return new string(chars);
		}

		/// <summary>
		/// Keeps only the low eight bits of each char, so text from BytesToString converts back
		/// exactly, but chars above 255 do not.
		/// </summary>
		public static byte[] StringToBytes(string text) {
			if (text == null || text.Length == 0) {
				return new byte[0];
			}
			var bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++) {
				bytes[i] = (byte)text[i];
			}
			return bytes;
		}

		/// <summary>
		/// Returns the decoded bytes of the page's Contents entry. This is either one stream or,
		/// for an array, every stream in it joined in order with nothing between them. Parts that
		/// are not streams add nothing, and a missing entry gives an empty array.
		/// </summary>
		public static async Task<byte[]> ReadPageContentAsync(ConfigNode pageNode) {
			var buffer = new ByteBuffer2();
			buffer.Reset();
			var contents = await pageNode.FindValueAsync("Contents");
			// When ResolveLinkAsync returns non-null, the value is replaced by GetLength() of the
			// result, and that is checked for a stream below.
			if (contents is Tile && (await (contents as Tile).ResolveLinkAsync()) != null) {
				contents = (await (contents as Tile).ResolveLinkAsync()).GetLength();
			}
			if (contents is PdfStream2) {
				buffer.Append(await ((PdfStream2)contents).GetDecodedBytesAsync());
			} else if (contents is PdfArray) {
				var parts = (PdfArray)contents;
				for (int i = 0; i < parts.GetCount(); i++) {
					var part = parts.GetItem(i);
					if (part is Tile && ((await ((Tile)part).ResolveLinkAsync()) != null)) {
						part = (await ((Tile)part).ResolveLinkAsync()).GetLength();
					}
					if (part is PdfStream2) {
						buffer.Append(await ((PdfStream2)part).GetDecodedBytesAsync());
					}
				}
			}
			var result = buffer.ToArray();
			return result;
		}

		/// <summary>
		/// Only Courier, Helvetica and Times-Roman get bold or italic variants, and only for those
		/// three is style read. Example: Helvetica that is bold and italic becomes
		/// "Helvetica-BoldOblique". Other names come back unchanged.
		/// </summary>
		public static string ResolveStandardFontName(string name, TextStyleParser style) {
			if (name == null || name.Length == 0) {
				return name;
			}
			// Plain "Times" is first renamed so it goes through the Times-Roman case below.
			if (name.Equals("Times")) {
				name = "Times-Roman";
			}
			if (name.Equals("Courier")) {
				if (style.IsBold) {
					if (style.IsItalic) {
						name = "Courier-BoldOblique";
					} else {
						name = "Courier-Bold";
					}
				} else if (style.IsItalic) {
					name = "Courier-Oblique";
				}
			} else if (name.Equals("Helvetica")) {
				if (style.IsBold) {
					if (style.IsItalic) {
						name = "Helvetica-BoldOblique";
					} else {
						name = "Helvetica-Bold";
					}
				} else if (style.IsItalic) {
					name = "Helvetica-Oblique";
				}
			} else if (name.Equals("Times-Roman")) {
				if (style.IsBold) {
					if (style.IsItalic) {
						name = "Times-BoldItalic";
					} else {
						name = "Times-Bold";
					}
				} else if (style.IsItalic) {
					name = "Times-Italic";
				}
			}
			return name;
		}

#pragma warning restore 1591
	}
}
