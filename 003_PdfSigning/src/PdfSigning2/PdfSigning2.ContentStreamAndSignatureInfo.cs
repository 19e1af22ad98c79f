/*
 * Parses the text of a PDF page content stream into a tree of content nodes, and keeps a "current"
 * container that moves down into marked-content sections and text objects and back up again. Small
 * scanners read numbers, letter words, matching array brackets and strings. Text-showing operators
 * become text runs built with the most recent font selection. Other nodes are kept as raw text so
 * they can be written back out. Further helpers gather a page's decoded content bytes, wrap
 * top-level graphics-state changes in q/Q, and map font names. The remaining types hold image,
 * font-style, OCSP, timestamp and signature-field data; the signature field copies its changes
 * into a bound record and marks that record dirty.
 */
namespace PdfSigning2 {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using App.CertificateStorage;
	internal class ContentStreamUtil {
		/// <summary>
		/// Skips leading characters with codes up to 32, which covers the space and control
		/// characters. It then reads one optional minus sign and a run of digits and dots, and
		/// returns a success flag, the parsed value and the index just past the run. For example, "
		/// 12.5 Tf" from 0 gives 12.5 with end index 6. Bad or missing input gives failure, and the
		/// returned index still lets the caller resume.
		/// </summary>
		public static SensorReading ParseNumber(string text, int start) {
			if (text == null || (start < 0 || start >= text.Length)) {
				return new SensorReading(false, 0.0, start);
			}
			int pos = start;
			while ((pos < text.Length && text[pos] <= 32) != false) {
				pos = pos + 1;
			}
			if (pos >= text.Length) {
				return new SensorReading(false, 0.0, pos);
			}
			int numberStart = pos;
			// Code 45 is '-'. Only a single leading sign is taken; a '+' sign is not accepted.
			if ((text[pos] == 45) != false) {
				pos = pos + 1;
			}
			// Code 46 is '.', so "1.2.3" is collected as one run and then rejected by the parse
			// below.
			while ((pos < text.Length && (text[pos] == 46 || Char.IsDigit(text[pos]))) != false) {
				pos = pos + 1;
			}
			// An empty run, a lone "-" or several dots make Double.Parse throw FormatException.
			// That case is reported as failure with pos past the scanned run. The invariant
			// culture keeps '.' as the decimal separator.
			try {
				double value = Double.Parse(StringHelper.Slice(text, numberStart, pos), CultureInfo.InvariantCulture);
				return new SensorReading(true, value, pos);
			}
			catch(System.FormatException ) {
				return new SensorReading(false, 0.0, pos);
			}
		}
		/// <summary>
		/// Uses the same whitespace skip as ParseNumber, then collects Char.IsLetter characters. If
		/// no letter follows, it reports not found with the index of the first non-blank character.
		/// For example, "  Tf 1" gives "Tf" with end index 4, while "*" gives not found at 0.
		/// </summary>
		public static ParsedPart ParseLetters(string text, int start) {
			if (text == null || (start < 0 || start >= text.Length)) {
				return new ParsedPart(false, "", start);
			}
			int pos = start;
			while ((pos < text.Length && text[pos] <= 32) != false) {
				pos = pos + 1;
			}
			if (pos >= text.Length) {
				return new ParsedPart(false, "", pos);
			}
			int wordStart = pos;
			while ((pos < text.Length && Char.IsLetter(text[pos])) != false) {
				pos = pos + 1;
			}
			bool found = (pos - wordStart) > 0;
			string word = (found) != false ? StringHelper.Slice(text, wordStart, pos) : "";
			return new ParsedPart(found, word, pos);
		}
		/// <summary>
		/// start must point at the opening '['. depth counts open brackets and starts at 1 for that
		/// one. It returns the index of the matching ']', or -1 if the text ends first. Brackets
		/// inside literal strings, which are (…) with a backslash-escaped ')' not closing them, and
		/// inside hex strings &lt;…&gt; are ignored. For example, "[(a]b) 3]" returns 8, not 3.
		/// </summary>
		private static int FindArrayEnd(string text, int start) {
			int depth = 1;
			bool inString = false;
			bool inHex = false;
			for (int i = start + 1; i < text.Length; i = i + 1) {
				char ch = text[i];
				if ((inHex == false && ch == 40 && inString == false) != false) {
					inString = true;
				} else if ((((((inHex == false && ch == 41) != false) && inString == true) != false && i > 0 && text[i - 1] != 92) != false)) {
					inString = false;
				} else if ((((((inString == false && ch == 60) != false) && inHex == false) != false)) != false) {
					inHex = true;
				} else if ((((((inString == false && ch == 62) != false) && inHex == true) != false)) != false) {
					inHex = false;
				} else if ((inString == false && inHex == false) != false) {
					if ((ch == 91) != false) {
						depth = depth + 1;
					} else if ((ch == 93) != false) {
						depth = depth - 1;
						if ((depth == 0) != false) {
							return i;
						}
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Each pass trims the text and consumes one token or operator from its front, then adds a
		/// node to current. BDC/BMC push a new marked-content container and EMC pops back to its
		/// parent. BT makes a new text object current and ET returns to that object's parent.
		/// rectangles, if given, receives the last "re" rectangle seen before each BT. builder
		/// creates the text runs for Tj, TJ and '. processor only enables the Do and Tf recognition
		/// for names.
		/// </summary>
		public static void ParseContentStream(string content, System.Collections.Generic.List<RectangleOperator> rectangles, ContentContainer root, PageContentBuilder builder, PageContentProcessor processor) {
			ContentContainer current = root;
			TextObject textObject = null;
			RectangleOperator lastRect = null;
			SetFontOperator currentFont = null;
			// Every branch below must shorten content or set it to "", or the while loop never
			// ends.
			content = content.Trim();
			while ((content.Equals("") == false)) {
				// A name runs up to LF (10), CR (13), space (32) or '<' (60). Because '<' ends it,
				// "/P<<…>>" splits into the name and its dictionary.
				if ((content.StartsWith("/", StringComparison.Ordinal) != false)) {
					int nameEnd = 1;
					while ((nameEnd < content.Length && (content[nameEnd] != 10 && content[nameEnd] != 13 && content[nameEnd] != 32 && content[nameEnd] != 60)) != false) {
						nameEnd = nameEnd + 1;
					}
					string name = StringHelper.Slice(content, 1, nameEnd);
					content = StringHelper.SliceFrom(content, nameEnd).Trim();
					// Names of one character are never treated as an XObject or a font, so they
					// fall through and are stored as text or with a dictionary.
					if (processor != null && name.Length > 1) {
						ParsedPart word = ParseLetters(content, 0);
						if (word.isValid && word.text.Equals("Do")) {
							current.AddXObjectInvoke(name);
							content = StringHelper.SliceFrom(content, word.index).Trim();
							continue;
						}
						// Handles "/F1 12 Tf": the number is read right after the name, then the
						// operator word is read from where the number ended. The SetFontOperator
						// that is returned becomes the font for later text runs.
						SensorReading number = ParseNumber(content, 0);
						if (number.IsEnabled) {
							word = ParseLetters(content, number.Priority);
							if (word.isValid && word.text.Equals("Tf")) {
								currentFont = current.AddFontSelector(name, number.Threshold, word.text);
								content = StringHelper.SliceFrom(content, word.index).Trim();
								continue;
							}
						}
					}
					if ((content.StartsWith("<<", StringComparison.Ordinal) != false)) {
						// When the found ">>" is followed by a third '>', the end moves by one.
						// This covers a hex string that closes just before the dictionary does.
						// For example, "<</A <00>>>" first finds ">>" at index 8, which then
						// becomes 9, so the whole 11 characters are consumed.
						int dictEnd = content.IndexOf(">>", StringComparison.Ordinal);
						if ((dictEnd != -1) != false) {
							if (((dictEnd + 2) < content.Length) && content[dictEnd + 2] == 62) {
								dictEnd = dictEnd + 1;
							}
							// For /Span only the inner dictionary text, without "<<" and ">>",
							// goes to the span properties. Any other name is kept as raw text
							// together with its dictionary.
							if ((name.Equals("Span")) != false) {
								current.AddSpanProperties().SetProperties(StringHelper.Slice(content, 2, dictEnd));
							} else {
								current.AddText("/" + name + " " + StringHelper.Slice(content, 0, dictEnd + 2));
							}
							content = StringHelper.SliceFrom(content, dictEnd + 2).Trim();
						}
					} else {
						// A name with no dictionary and no recognized operator is kept verbatim as
						// text, with its leading '/' restored.
						current.AddText("/" + name);
					}
				} else if (((content.StartsWith("BDC", StringComparison.Ordinal) != false)) || content.StartsWith("BMC", StringComparison.Ordinal) != false) {
					// The tag and property operands came earlier and were already stored. The
					// container returned here receives every node up to the matching EMC.
					current = current.AddMarkedContent(StringHelper.Slice(content, 0, 3));
					content = StringHelper.SliceFrom(content, 3).Trim();
				} else if ((content.StartsWith("EMC", StringComparison.Ordinal) != false)) {
					// Moves back to the enclosing container. Balanced BDC/BMC…EMC pairs keep
					// current in line with the stream's nesting.
					current = current.GetParent();
					content = StringHelper.SliceFrom(content, 3).Trim();
				} else if ((content.StartsWith("q", StringComparison.Ordinal) != false)) {
					// q and Q become named operators with no operands. WrapWithGraphicsState later
					// counts these to track nesting.
					current.AddNamedOperator("q", new string[] {
					});
					content = StringHelper.SliceFrom(content, 1).Trim();
				} else if ((content.StartsWith("Q", StringComparison.Ordinal) != false)) {
					current.AddNamedOperator("Q", new string[] {
					});
					content = StringHelper.SliceFrom(content, 1).Trim();
				} else if ((content.StartsWith("BT", StringComparison.Ordinal) != false)) {
					textObject = current.AddTextObject();
					current = textObject;
					content = StringHelper.SliceFrom(content, 2).Trim();
					// The rectangle is recorded when text starts, not when "re" is parsed. It is
					// skipped when IsSameAs reports it equal to the last stored entry, so repeated
					// BTs after one rectangle add it once.
					if ((rectangles != null && lastRect != null && (rectangles.Count == 0 || (rectangles[rectangles.Count - 1].IsSameAs(lastRect) == false))) != false) {
						rectangles.Add(lastRect);
					}
				} else if ((content.StartsWith("ET", StringComparison.Ordinal) != false)) {
					// An ET with no earlier BT stops parsing, and the rest of the content is not
					// added.
					if ((textObject == null) != false) {
						return;
					}
					// Returns to the parent of the most recent text object, even if current has
					// since moved into a marked-content section opened inside the text.
					current = textObject.GetParent();
					content = StringHelper.SliceFrom(content, 2).Trim();
				} else {
					// Handles operands that begin with a digit, '-' or '.'. The run of digits,
					// spaces, signs and dots is scanned, and the following letters are the
					// operator. For example, in "1 0 0 1 50 700 cm" the scan stops at 'c', the
					// operator is "cm", and the operands come from the text before it.
					if ((((content.Length > 3 && (Char.IsDigit(content[0]) || content[0] == 45 || content[0] == 46)))) != false) {
						int pos = 1;
						while ((pos < content.Length && (Char.IsDigit(content[pos]) || content[pos] == 32 || content[pos] == 45 || content[pos] == 46)) != false) {
							pos = pos + 1;
						}
						if ((pos < content.Length) != false) {
							ParsedPart op = ParseLetters(content, pos);
							string opName = op.text;
							pos = op.index;
							string[] operands = StringHelper.Split(StringHelper.Slice(content, 0, pos - opName.Length), " ");
							// Code 84 is 'T'. Two-letter text operators such as Td, Tm or TL keep
							// their numeric operands and get no text run.
							if ((opName.Length == 2 && opName[0] == 84) != false) {
								current.AddOperator(opName, operands, null);
							} else if ((StringHelper.EqualsIgnoreCase(opName, "rg")) != false) {
								string[] rgb = new string[3];
								ArrayUtil.Copy(operands, 0, rgb, 0, 3);
								current.AddNamedOperator(opName, rgb);
							} else if ((StringHelper.EqualsIgnoreCase(opName, "k")) != false) {
								string[] cmyk = new string[4];
								ArrayUtil.Copy(operands, 0, cmyk, 0, 4);
								current.AddNamedOperator(opName, cmyk);
							} else if ((opName.Equals("re")) != false) {
								string[] rect = new string[4];
								ArrayUtil.Copy(operands, 0, rect, 0, 4);
								// The rectangle node is remembered as lastRect so that the next BT
								// can push it into rectangles.
								lastRect = current.AddRectangle(rect);
							} else if ((opName.Equals("cm")) != false) {
								string[] matrix = new string[6];
								ArrayUtil.Copy(operands, 0, matrix, 0, 6);
								current.AddConcatMatrix(matrix);
							} else {
								// An unrecognized operator is kept as raw text covering both its
								// operands and the operator word.
								current.AddText(StringHelper.Slice(content, 0, pos));
							}
							content = StringHelper.SliceFrom(content, pos).Trim();
							continue;
						}
						// The operands reach the end of the content with no operator after them,
						// so the rest is stored as text and parsing ends.
						current.AddText(content);
						content = "";
						continue;
					}
					if ((content.StartsWith("[", StringComparison.Ordinal) != false)) {
						int arrayEnd = FindArrayEnd(content, 0);
						if ((arrayEnd > 0) != false) {
							// The array body between the brackets is passed to CreateTextRun when
							// the operator is TJ. It is kept as bracketed raw text otherwise.
							string arrayText = StringHelper.Slice(content, 1, arrayEnd);
							content = StringHelper.SliceFrom(content, arrayEnd + 1).Trim();
							if ((content.StartsWith("TJ", StringComparison.Ordinal) != false)) {
								current.AddOperator("TJ", null, builder.CreateTextRun(arrayText, currentFont));
								content = StringHelper.SliceFrom(content, 2).Trim();
							} else {
								current.AddText("[" + arrayText + "]");
							}
						} else {
							// The array is unterminated, so everything left becomes one text node.
							current.AddText(content);
							content = "";
						}
					} else if ((content.StartsWith("(", StringComparison.Ordinal) != false)) {
						int closeIndex = content.IndexOf(")", StringComparison.Ordinal);
						// Skips any ')' directly preceded by a backslash, because that character
						// is escaped inside the literal. If no unescaped ')' remains, IndexOf
						// returns -1 and the loop stops.
						while ((((closeIndex > 0) && content[closeIndex - 1] == 92)) != false) {
							closeIndex = content.IndexOf(")", closeIndex + 1, StringComparison.Ordinal);
						}
						if ((closeIndex > 0) != false) {
							// The literal keeps its parentheses when it becomes a text run.
							string literal = StringHelper.Slice(content, 0, closeIndex + 1);
							content = StringHelper.SliceFrom(content, closeIndex + 1).Trim();
							if ((content.StartsWith("Tj", StringComparison.Ordinal) != false)) {
								current.AddOperator("Tj", null, builder.CreateTextRun(literal, currentFont));
								content = StringHelper.SliceFrom(content, 2).Trim();
							} else if ((content.StartsWith("'", StringComparison.Ordinal) != false)) {
								// The ' operator means move to the next line and then show the
								// string, so it is stored as T* followed by Tj.
								current.AddOperator("T*", null, null);
								current.AddOperator("Tj", null, builder.CreateTextRun(literal, currentFont));
								content = StringHelper.SliceFrom(content, 1).Trim();
							} else {
								current.AddText(literal);
							}
						} else {
							current.AddText(content);
							content = "";
						}
					} else if ((content.StartsWith("<", StringComparison.Ordinal) != false)) {
						// The hex string ends at the first '>'. Index 0 is the opening '<', so any
						// match is greater than 0.
						int hexEnd = content.IndexOf(">", StringComparison.Ordinal);
						if ((hexEnd > 0) != false) {
							string hexText = StringHelper.Slice(content, 0, hexEnd + 1);
							content = StringHelper.SliceFrom(content, hexEnd + 1).Trim();
							if ((content.StartsWith("Tj", StringComparison.Ordinal) != false)) {
								current.AddOperator("Tj", null, builder.CreateTextRun(hexText, currentFont));
								content = StringHelper.SliceFrom(content, 2).Trim();
							} else {
								current.AddText(hexText);
							}
						} else {
							// No closing '>' exists, so the remainder is dropped without adding a
							// node.
							content = "";
						}
					} else {
						// Any other token, for example a bare operator such as "gs", "f" or "W n",
						// ends at the first newline, CR, space or '[' after its first character.
						// Starting at index 1 ensures at least one character is consumed.
						int breakIndex = -1;
						for (int i = 1; i < content.Length; i = i + 1) {
							char ch = content[i];
							switch (ch) {
							case '\n':
							case '\r':
							case ' ':
							case '[':
								breakIndex = i;
								break;
							default:
								continue;
							}
							break;
						}
						if ((breakIndex >= 0) != false) {
							current.AddText(StringHelper.Slice(content, 0, breakIndex));
							content = StringHelper.SliceFrom(content, breakIndex).Trim();
						} else {
							current.AddText(content);
							content = "";
						}
					}
				}
			}
		}
		/// <summary>
		/// Walks only the builder's top-level children and tracks q/Q nesting in depth. A cm, a
		/// marked-content section or a raw text ending in " gs" outside any q…Q pair (depth ≤ 0)
		/// sets a flag and stops the scan. If a flag is set, the whole page is enclosed in q … Q,
		/// so those graphics-state changes are undone at the end of the existing content.
		/// </summary>
		public static void WrapWithGraphicsState(PageContentBuilder builder) {
			bool hasMatrix = false;
			bool hasMarkedContent = false;
			bool hasGraphicsState = false;
			int depth = 0;
			for (int i = 0; i < builder.GetChildren().Count; i = i + 1) {
				ContentNode node = builder.GetChildren()[i];
				if ((node is NamedOperator) != false) {
					if ((((NamedOperator)node).GetOperatorName().Equals("q")) != false) {
						depth = depth + 1;
					} else if ((((NamedOperator)node).GetOperatorName().Equals("Q")) != false) {
						depth = depth - 1;
					}
				} else if ((node is ConcatMatrix) != false) {
					if ((depth > 0) != false) {
						continue;
					}
					hasMatrix = true;
					break;
				} else if ((node is MarkedContentSection) != false) {
					if ((depth > 0) != false) {
						continue;
					}
					hasMarkedContent = true;
					break;
				} else if ((node is RawContent && depth <= 0 && ((RawContent)node).Serialize().Trim().EndsWith(" gs", StringComparison.Ordinal) != false)) {
					hasGraphicsState = true;
					break;
				}
			}
			if (((hasMatrix || hasGraphicsState || hasMarkedContent)) != false) {
				// Inserted at index 0 so that the save comes before every existing node. The
				// matching Q is appended after all of them.
				builder.InsertNamedOperator("q", 0, new string[] {
				});
				builder.AddNamedOperator("Q", new string[] {
				});
			}
		}
		/// <summary>
		/// Maps each byte to the char with the same code 0–255, one to one. This lets binary data,
		/// such as a raw filter name, be searched as text. Null or empty input gives "".
		/// </summary>
		public static string BytesToString(byte[] bytes) {
			if ((bytes == null || bytes.Length == 0) != false) {
				return "";
			}
			char[] chars = new char[bytes.Length];
			for (int i = 0; i < bytes.Length; i = i + 1) {
				chars[i] = (char)((int)bytes[i] & 255);
			}
			return new string(chars);
		}
		/// <summary>
		/// Reverses BytesToString one character per byte. The cast keeps only the low 8 bits in the
		/// default unchecked context, so characters above 255 do not round-trip.
		/// </summary>
		public static byte[] StringToBytes(string text) {
			if ((text == null || text.Length == 0) != false) {
				return new byte[] {
				};
			}
			byte[] bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i = i + 1) {
				bytes[i] = (byte)text[i];
			}
			return bytes;
		}
		/// <summary>
		/// A Contents entry may be a single stream or an array of streams, and either may sit
		/// behind an indirect reference. The decoded data of each stream is appended in array order
		/// with nothing inserted between them. Array items that do not resolve to a stream are
		/// skipped. A missing entry or any other type leaves the buffer as it was after Reset.
		/// </summary>
		public static byte[] GetPageContent(PdfDictionary page) {
			ByteBuffer buffer = new ByteBuffer();
			buffer.Reset();
			PdfObject contents = page.GetValue("Contents");
			if ((contents is PdfReference && ((PdfReference)contents).ResolveTarget() != null) != false) {
				contents = ((PdfReference)contents).ResolveTarget().GetValue();
			}
			if ((contents is PdfStream) != false) {
				buffer.Append(((PdfStream)contents).GetDecodedData());
			} else if ((contents is PdfArray) != false) {
				PdfArray array = (PdfArray)contents;
				for (int i = 0; i < array.GetCount(); i = i + 1) {
					PdfObject item = array.Get(i);
					if ((item is PdfReference && ((PdfReference)item).ResolveTarget() != null) != false) {
						item = ((PdfReference)item).ResolveTarget().GetValue();
					}
					if ((item is PdfStream) != false) {
						buffer.Append(((PdfStream)item).GetDecodedData());
					}
				}
			}
			return buffer.ToArray();
		}
		public static string MapStandardFontName(string fontName, FontStyle style) {
			if ((fontName == null || fontName.Length == 0) != false) {
				return fontName;
			}
			// "Times" is first renamed to "Times-Roman" so that it then takes the Times branch
			// below.
			if ((fontName.Equals("Times")) != false) {
				fontName = "Times-Roman";
			}
			// Combines the family with the bold and italic flags into a standard Type 1 font name.
			// For example, Helvetica with both flags gives "Helvetica-BoldOblique". Courier and
			// Helvetica use "Oblique" and Times uses "Italic". Any other name, including one
			// already carrying a style suffix, is returned unchanged.
			if ((fontName.Equals("Courier")) != false) {
				if ((style.IsBold) != false) {
					if ((style.IsItalic) != false) {
						fontName = "Courier-BoldOblique";
					} else {
						fontName = "Courier-Bold";
					}
				} else if ((style.IsItalic) != false) {
					fontName = "Courier-Oblique";
				}
			} else if ((fontName.Equals("Helvetica")) != false) {
				if ((style.IsBold) != false) {
					if ((style.IsItalic) != false) {
						fontName = "Helvetica-BoldOblique";
					} else {
						fontName = "Helvetica-Bold";
					}
				} else if ((style.IsItalic) != false) {
					fontName = "Helvetica-Oblique";
				}
			} else if ((fontName.Equals("Times-Roman")) != false) {
				if ((style.IsBold) != false) {
					if ((style.IsItalic) != false) {
						fontName = "Times-BoldItalic";
					} else {
						fontName = "Times-Bold";
					}
				} else if ((style.IsItalic) != false) {
					fontName = "Times-Italic";
				}
			}
			return fontName;
		}
	}
	/// <summary>
	/// Groups positioned boxes into lines for one page builder. Boxes made through CreateBox hold a
	/// reference back to this collector, which is how a box reaches the page text.
	/// </summary>
	internal class BoxCollector {
		private PageContentBuilder page;
		/// <summary>
		/// Each added line is stored as the same list object the caller passed in.
		/// </summary>
		private System.Collections.Generic.List<System.Collections.Generic.List<PositionedBox>> lines = new System.Collections.Generic.List<System.Collections.Generic.List<PositionedBox>>();
		public BoxCollector(PageContentBuilder page) {
			this.page = page;
		}
		public void AddLine(System.Collections.Generic.List<PositionedBox> line) {
			lines.Add(line);
		}
		public System.Collections.Generic.List<System.Collections.Generic.List<PositionedBox>> GetLines() {
			return this.lines;
		}
		public PageContentBuilder GetPage() {
			return this.page;
		}
		public PositionedBox CreateBox() {
			return new PositionedBox(this);
		}
	}
	internal class PositionedBox {
		private BoxCollector collector;
		public double X1;
		public double Y1;
		public double X2;
		public double Y2;
		public PositionedBox(BoxCollector collector) {
			this.collector = collector;
		}
		/// <summary>
		/// Returns whatever the page's GetTextInRegion yields for this box's corner coordinates
		/// (X1, Y1) and (X2, Y2).
		/// </summary>
		public string FormatBounds() {
			return this.collector.GetPage().GetTextInRegion(this.X1, this.Y1, this.X2, this.Y2);
		}
	}
	internal class SetFontOperator: ContentNode {
		private string fontName;
		private double fontSize;
		private string operatorName;
		public SetFontOperator(string fontName, double fontSize, string operatorName) {
			this.fontName = fontName;
			this.fontSize = fontSize;
			this.operatorName = operatorName;
		}
		public override string Serialize() {
			// Writes the operator back as "/name size op " with invariant formatting. For example,
			// F1, 12.5 and "Tf" give "/F1 12.5 Tf ". The trailing space separates it from the next
			// serialized node.
			return "/" + this.fontName + " " + Convert.ToString(this.fontSize, CultureInfo.InvariantCulture) + " " + this.operatorName + " ";
		}
		public string GetFontName() {
			return this.fontName;
		}
		public void SetFontName(string fontName) {
			this.fontName = fontName;
		}
		public double GetFontSize() {
			return this.fontSize;
		}
	}
	internal class XObjectOperator: ContentNode {
		private string resourceName;
		private PdfImage image;
		public XObjectOperator(string resourceName) {
			this.resourceName = resourceName;
		}
		public string GetResourceName() {
			return this.resourceName;
		}
		public void SetResourceName(string resourceName) {
			this.resourceName = resourceName;
		}
		public override string Serialize() {
			return "/" + this.resourceName + " Do ";
		}
		/// <summary>
		/// Looks the image up in the owning block's XObject entries on first use and caches it. A
		/// null result is looked up again on the next call, and SetImage replaces the cached value.
		/// </summary>
		public PdfImage GetImage() {
			if ((this.image == null && !StringHelper.IsNullOrEmpty(this.resourceName)) != false) {
				this.image = this.GetOwnerBlock().GetXObjectEntry(this.resourceName);
			}
			return this.image;
		}
		public void SetImage(PdfImage image) {
			this.image = image;
		}
	}
	internal class PdfImage: ImageXObject {
		private PdfStream stream;
		public PdfImage(PdfStream stream) {
			// Width, Height and BitsPerComponent are read only when stored directly as numbers
			// (PdfReal). Values of other types, such as references, leave the base defaults in
			// place.
			this.stream = stream;
			if ((stream != null) != false) {
				PdfObject value = stream.GetDictionary().GetValue("Width");
				if ((value is PdfReal) != false) {
					this.Width = ((PdfReal)value).GetInt();
				}
				value = stream.GetDictionary().GetValue("Height");
				if ((value is PdfReal) != false) {
					this.Height = ((PdfReal)value).GetInt();
				}
				string filter = "";
				value = stream.GetDictionary().GetValue("Filter");
				if (value != null) {
					// The filter's raw bytes are searched as text, so a single filter name and an
					// array of filters both match. JPXDecode is tested before DCTDecode.
					filter = ContentStreamUtil.BytesToString(value.RawBytes);
				}
				if ((filter.IndexOf("JPXDecode", StringComparison.Ordinal) >= 0) != false) {
					this.SetImageType(PdfImageType.pitJPEG2000);
				} else if ((filter.IndexOf("DCTDecode", StringComparison.Ordinal) >= 0) != false) {
					this.SetImageType(PdfImageType.pitJPEG);
				}
				value = stream.GetDictionary().GetValue("BitsPerComponent");
				if ((value is PdfReal) != false) {
					this.BitsPerComponent = ((PdfReal)value).GetInt();
				}
				value = stream.GetDictionary().GetValue("ColorSpace");
				if ((value is PdfName) != false) {
					this.SetColorSpace(((PdfName)value).GetName());
				}
				value = stream.GetDictionary().GetValue("Interpolate");
				if ((value is PdfBoolean) != false) {
					this.Interpolate = ((PdfBoolean)value).IsTrue();
				}
				value = stream.GetDictionary().GetValue("ImageMask");
				// For an image mask, a missing Decode array or a two-entry array starting with 0
				// gives a normal mask. Any other Decode value gives the inverted mask.
				if ((value is PdfBoolean && ((PdfBoolean)value).IsTrue()) != false) {
					value = stream.GetDictionary().GetValue("Decode");
					if ((value == null || (value is PdfArray && ((PdfArray)value).GetCount() == 2 && ((PdfArray)value).Get(0) is PdfReal && ((PdfReal)((PdfArray)value).Get(0)).GetInt() == 0)) != false) {
						this.SetImageType(PdfImageType.pitMask);
						return;
					}
					this.SetImageType(PdfImageType.pitMaskInverted);
				}
			}
		}
		/// <summary>
		/// Only the size is taken here. stream stays null, so WriteDataTo writes nothing for such
		/// an image.
		/// </summary>
		public PdfImage(EmbeddedImage image) {
			this.Width = image.GetWidth();
			this.Height = image.GetHeight();
		}
		public PdfStream GetStream() {
			return stream;
		}
		public void WriteDataTo(ByteStreamAdapter output) {
			if ((this.stream != null) != false) {
				byte[] data;
				// Custom and mask images are written as flate-decoded data using the stream's
				// dictionary. JPEG and JPEG 2000 data is passed through undecoded.
				if ((this.GetImageType() == PdfImageType.pitCustom || this.GetImageType() == PdfImageType.pitMask || this.GetImageType() == PdfImageType.pitMaskInverted) != false) {
					data = PdfHelper.DecodeFlateStream(this.stream.ExtractData(), this.stream.GetDictionary());
				} else {
					data = this.stream.ExtractData();
				}
				output.Write(data, 0, data.Length);
			}
		}
	}
	internal class SpanInfo {
		public int Index;
		public int Length;
		public int Offset;
		public int Level;
		public string Text = "";
	}
	internal class FontStyle {
		public bool IsBold;
		public bool IsItalic;
		public bool IsUnderline;
		public double PrimaryValue;
		public double SecondaryValue;
		public FontStyle() {
			this.Reset();
		}
		/// <summary>
		/// Lowercases the style and shortens the words italic, bold and underline to i, b and u.
		/// Any b, i or u character then sets the matching flag. Digits and dots build numbers, and
		/// any other character ends one. For example, "Bold 12.5% 3" sets bold and gives 0.125 and
		/// 3. One number fills both values, and at least two fill them in order. Always returns
		/// true.
		/// </summary>
		public bool ParseStyle(string style) {
			this.Reset();
			if ((style == null || style.Length == 0) != false) {
				return true;
			}
			style = style.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			style = style.Replace("italic", "i");
			style = style.Replace("bold", "b");
			style = style.Replace("underline", "u");
			FontStyle.ParseState state = FontStyle.ParseState.Ready;
			int pos = 0;
			string number = "";
			System.Collections.Generic.List<double> values = new System.Collections.Generic.List<double>();
			while ((pos < style.Length) != false) {
				if (((style[pos] >= 48 && style[pos] <= 57) || style[pos] == 46) != false) {
					if ((state != FontStyle.ParseState.Number) != false) {
						state = FontStyle.ParseState.Number;
						number = "";
					}
					// style[pos] is a single digit or dot; ToString makes it a string so it can be
					// appended to the number being built.
					number = number + style[pos].ToString();
				} else {
					if ((state == FontStyle.ParseState.Number) != false) {
						// The character that ends the number is passed as its suffix, so a '%'
						// directly after the digits scales the value.
						this.TryAddNumber(number, style[pos], values);
						number = "";
						state = FontStyle.ParseState.Ready;
					}
					if ((style[pos] == 98) != false) {
						this.IsBold = true;
					} else if ((style[pos] == 105) != false) {
						this.IsItalic = true;
					} else if ((style[pos] == 117) != false) {
						this.IsUnderline = true;
					}
				}
				pos = pos + 1;
			}
			// A number that runs to the end of the style has no suffix character, so it is flushed
			// with '\0'.
			if ((number != null && number.Length > 0) != false) {
				this.TryAddNumber(number, '\0', values);
			}
			if ((values.Count == 1) != false) {
				this.PrimaryValue = values[0];
				this.SecondaryValue = this.PrimaryValue;
			} else if ((values.Count >= 2) != false) {
				this.PrimaryValue = values[0];
				this.SecondaryValue=values[1];
			}
			return true;
		}
		/// <summary>
		/// A leading dot gets a "0" prefix, so ".5" parses as 0.5. A '%' (37) suffix divides by
		/// 100. Double.Parse is called without a culture, so it follows the current culture. A
		/// parse failure such as "1.2.3" adds nothing and returns false.
		/// </summary>
		protected internal bool TryAddNumber(string number, char suffix, System.Collections.Generic.List<double> values) {
			if ((number.Length > 0 && number[0] == 46) != false) {
				number = "0" + number;
			}
			try {
				double value = Double.Parse(number);
				if ((suffix == 37) != false) {
					value = value / 100.0;
				}
				values.Add(value);
			}
			catch(System.Exception ) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Runs from the constructor and at the start of every ParseStyle call, so a null or empty
		/// style leaves all flags false and both values 0.
		/// </summary>
		protected internal void Reset() {
			this.IsBold = false;
			this.IsItalic = false;
			this.IsUnderline = false;
			this.PrimaryValue = 0.0;
			this.SecondaryValue = 0.0;
		}
		internal enum ParseState {
			Ready = 0,
			Number = 1,
		}
	}
	/// <summary>
	/// Holds display strings taken from one of two OCSP sources. kind is 0 after LoadFromSource and
	/// 1 after LoadFromAnnotation. Each load clears the other source. subject and thumbprint
	/// actually receive formatted update dates, not certificate fields.
	/// </summary>
	internal class SignatureInfo2: CloneableBase {
		private int kind;
		private OcspCertId certId;
		private OcspSingleResponse ocspResponse;
		private byte[] contents = PdfConstants.EmptyBytes;
		private string issuer = "";
		private string thumbprint = "";
		private string subject = "";
		public SignatureInfo2() {
			this.kind = 0;
		}
		/// <summary>
		/// The issuer is the normalized IssuerName reached through source.hashAlgorithm. subject
		/// gets ThisUpdate and thumbprint gets NextUpdate, both formatted as dates.
		/// </summary>
		public void LoadFromSource(OcspCertId source) {
			this.certId = source;
			this.ocspResponse = null;
			this.kind = 0;
			this.contents = StringHelper.CloneBytes(source.rawBytes);
			this.issuer = CertificateHelper.NormalizeDn(source.hashAlgorithm.IssuerName.Format(false, false));
			this.subject = PdfHelper.FormatDate(source.hashAlgorithm.ThisUpdate);
			this.thumbprint = PdfHelper.FormatDate(source.hashAlgorithm.NextUpdate);
		}
		/// <summary>
		/// All three strings start empty and stay empty when ResponseBytes is null. The issuer is
		/// the responder name, or the hex of the responder key hash when no name is present. The
		/// dates come from the first single response only. With no single responses, subject holds
		/// the ProducedAt value as given.
		/// </summary>
		public void LoadFromAnnotation(OcspSingleResponse response) {
			this.ocspResponse = response;
			this.certId = null;
			this.kind = 1;
			this.contents = StringHelper.CloneBytes(response.rawEncoding);
			this.issuer = "";
			this.subject = "";
			this.thumbprint = "";
			if ((response.ResponseBytes != null) != false) {
				if ((response.ResponseBytes.BasicResponse.ResponseContent.ResponderName != null) != false) {
					this.issuer = CertificateHelper.NormalizeDn(response.ResponseBytes.BasicResponse.ResponseContent.ResponderName.Format(false, false));
				} else {
					this.issuer = StringHelper.ToHex(response.ResponseBytes.BasicResponse.ResponseContent.ResponderKeyHash);
				}
				System.Collections.Generic.List<SingleResponse> responses = response.ResponseBytes.BasicResponse.ResponseContent.Responses;
				if ((responses.Count > 0) != false) {
					SingleResponse first = responses[0];
					this.subject = PdfHelper.FormatDate(PdfHelper.ParseAsn1Time(first.ThisUpdate, false));
					if ((first.NextUpdate != null && first.NextUpdate.Length > 0) != false) {
						this.thumbprint = PdfHelper.FormatDate(PdfHelper.ParseAsn1Time(first.NextUpdate, false));
					}
				} else {
					this.subject = response.ResponseBytes.BasicResponse.ResponseContent.ProducedAt;
				}
			}
		}
		public byte[] GetContents() {
			return this.contents;
		}
		public void SetContents(byte[] contents) {
			// Stores the array itself. The three-argument overload instead takes a range through
			// StringHelper.CopyBytes.
			this.contents = contents;
		}
		public void SetContents(byte[] buffer, int offset, int count) {
			this.contents = StringHelper.CopyBytes(buffer, offset, count);
		}
		public string GetIssuer() {
			return this.issuer;
		}
		public void SetIssuer(string issuer) {
			this.issuer = issuer;
		}
		public string GetThumbprint() {
			return this.thumbprint;
		}
		public void SetThumbprint(string thumbprint) {
			this.thumbprint = thumbprint;
		}
		public string GetSubject() {
			return this.subject;
		}
		public void SetSubject(string subject) {
			this.subject = subject;
		}
		public int GetKind() {
			return this.kind;
		}
		public void SetKind(int kind) {
			this.kind = kind;
		}
		public OcspCertId GetSource() {
			return this.certId;
		}
		public OcspSingleResponse GetAnnotation() {
			return this.ocspResponse;
		}
	}
	/// <summary>
	/// Wraps a timestamp reply. ParseResponse fills it, and the getters read the token's inner
	/// fields, returning empty or zero values when no token is present. Reset sets suppressErrors
	/// to true, so a failed signature check is normally recorded in errorCode and errorMessage
	/// instead of thrown.
	/// </summary>
	internal class TimeStampResponse: CloneableBase {
		private TimeStampRequest tstInfo;
		private Certificate2 signerCertificate;
		private bool suppressErrors;
		private int errorCode;
		private System.Collections.Generic.IList<Certificate2> certificates=new System.Collections.Generic.List<Certificate2>();
		private string errorMessage = "";
		private byte[] responseBytes = PdfConstants.EmptyBytes;
		public TimeStampResponse() {
			this.Reset();
		}
		public bool IsEmpty() {
			return (this.responseBytes.Length == 0);
		}
		public bool HasToken() {
			return (this.tstInfo != null);
		}
		public int GetErrorCode() {
			return this.errorCode;
		}
		public string GetErrorMessage() {
			return this.errorMessage;
		}
		/// <summary>
		/// The previous results are cleared first. The CMS signature is then checked with no
		/// detached content. Signer and resolved certificates are taken from the handler even after
		/// a suppressed failure. The content is then parsed again on its own. Structural errors, or
		/// a token whose version is not 1 or whose policy id is empty, throw code 827.
		/// </summary>
		public void ParseResponse(byte[] response) {
			this.tstInfo = null;
			this.errorCode = 0;
			this.errorMessage = "";
			this.signerCertificate = null;
			this.certificates.Clear();
			this.responseBytes = StringHelper.CloneBytes(response);
			CmsMessageHandler handler = new CmsMessageHandler();
			handler.SetEventSink(null);
			try {
				handler.VerifyCmsSignature(PdfConstants.EmptyBytes, response, false, false, false);
			}
			catch(EngineException ex) {
				this.errorCode = ex.GetCode();
				this.errorMessage = EngineException.DescribeError(ex);
				if (this.suppressErrors == false) {
					throw ex;
				}
			}
			Certificate2 signer = handler.GetSignerCertificate();
			if ((signer != null) != false) {
				this.signerCertificate = signer;
			}
			System.Collections.Generic.IList<Certificate2> resolved = handler.GetResolvedCertificates();
			foreach(Certificate2 certificate in resolved) {
				this.certificates.Add(certificate);
			}
			AsnParser parser = new AsnParser(response);
			RawContentInfo contentInfo = new RawContentInfo();
			try {
				contentInfo.ReadContentInfo(parser);
			}
			catch(EngineException ex) {
				throw new EngineException(ex, 827, "Invalid timestamp data. " + ex.GetMessageText());
			}
			if ((contentInfo.SignedDataValue != null) != false) {
				SignedData signedData = contentInfo.SignedDataValue;
				if ((signedData.EncapsulatedContent.InnerContainer != null) != false) {
					// tstInfo is assigned before the version and policy checks, so HasToken is
					// already true if one of those checks throws.
					this.tstInfo = signedData.EncapsulatedContent.InnerContainer;
					if (this.tstInfo.Version != 1) {
						throw new EngineException(827, "Invalid timestamp version.");
					}
					if ((this.tstInfo.PolicyId.Length == 0) != false) {
						throw new EngineException(827, "Invalid timestamp Policy Id.");
					}
				}
			}
		}
		/// <summary>
		/// Despite its name, returns the hash algorithm name of the message imprint, found from its
		/// digest algorithm OID.
		/// </summary>
		public string GetPolicyId() {
			if ((this.tstInfo != null) != false) {
				return ObjectIdentifiers.HashNameFromOid(this.tstInfo.MessageImprint.DigestAlgorithm.Algorithm);
			}
			return "";
		}
		public Certificate2 GetCertificate() {
			return this.signerCertificate;
		}
		public System.Collections.Generic.IList<Certificate2> GetCertificates() {
			return this.certificates;
		}
		public byte[] GetResponseBytes() {
			return this.responseBytes;
		}
		public byte[] GetMessageImprint() {
			if ((this.tstInfo == null) != false) {
				return PdfConstants.EmptyBytes;
			}
			return this.tstInfo.MessageImprint.Digest;
		}
		public byte[] GetSignatureBytes() {
			if ((this.tstInfo == null) != false) {
				return PdfConstants.EmptyBytes;
			}
			// Returns the token's nonce bytes.
			return this.tstInfo.Nonce;
		}
		public DateTimeValue GetSigningTime() {
			if ((this.tstInfo == null) != false) {
				return null;
			}
			return PdfHelper.ParseAsn1Time(this.tstInfo.RequestTime, false);
		}
		public string GetSignerName() {
			if ((this.tstInfo == null || this.tstInfo.Requestor == null) != false) {
				return "";
			}
			return this.tstInfo.Requestor.DirectoryName == null ? "" : this.tstInfo.Requestor.DirectoryName.ToString();
		}
		/// <summary>
		/// Adds the positive parts in microseconds: Primary counts seconds, Secondary milliseconds
		/// and Tertiary microseconds. For example, 1, 500 and 0 give 1,500,000. Parts of zero or
		/// below are skipped.
		/// </summary>
		public long GetAccuracyMicros() {
			if ((this.tstInfo == null || this.tstInfo.Options == null) != false) {
				return 0;
			}
			long total = 0;
			if ((this.tstInfo.Options.Primary > 0) != false) {
				total += this.tstInfo.Options.Primary * 1000000L;
			}
			if ((this.tstInfo.Options.Secondary > 0) != false) {
				total += this.tstInfo.Options.Secondary * 1000L;
			}
			if ((this.tstInfo.Options.Tertiary > 0) != false) {
				total += this.tstInfo.Options.Tertiary;
			}
			return total;
		}
		public void Reset() {
			this.tstInfo = null;
			this.errorCode = 0;
			this.errorMessage = "";
			this.signerCertificate = null;
			this.suppressErrors = true;
			this.certificates.Clear();
			this.responseBytes = PdfConstants.EmptyBytes;
		}
	}
	/// <summary>
	/// Holds signature field values. Once BindRecord attaches a PdfStream2, most setters copy their
	/// value into it and mark it dirty when the value changes. The mapping is reason to Keywords,
	/// signer to Author/Subject, location to Creator, contact to Producer, signing time to Timeout
	/// and timestamp to Clock. NeedsUpdate reports whether the record must be written.
	/// </summary>
	internal class SignatureFieldInfo: CloneableBase {
		private long flags;
		private StreamAdapter certificate;
		private StreamAdapter issuerCertificate;
		private PdfStream2 record;
		private byte[] data = PdfConstants.EmptyBytes;
		private string reason = "";
		private string fileName = "";
		private string signerName = "";
		private string signingTime = "";
		private string timestamp = "";
		private string location = "";
		private string contactInfo = "";
		// Charset of the text view of the data (PDFAttachment.Data).
		private string encoding = "UTF-8";
		public SignatureFieldInfo() {
			this.flags = 0;
			this.record = null;
		}
		public SignatureFieldInfo(string fileName) {
			this.fileName = fileName;
			this.flags = 0;
			this.record = null;
		}
		public SignatureFieldInfo(string fileName, string reason) {
			this.fileName = fileName;
			this.reason = reason;
			this.flags = 0;
			this.record = null;
		}
		public SignatureFieldInfo(byte[] data, string signerName, string reason) {
			this.data = StringHelper.CloneBytes(data);
			this.signerName=signerName;
			this.reason=reason;
			this.flags = 0;
			this.record = null;
		}
		public SignatureFieldInfo(StreamAdapter certificate, string signerName, string reason) {
			this.certificate=certificate;
			this.signerName=signerName;
			this.reason=reason;
			this.flags = 0;
			this.record = null;
		}
		public string GetEncoding() {
			return encoding;
		}
		public byte[] GetData() {
			return this.data;
		}
		public void SetData(byte[] data) {
			// data must not be null, because its Length is read before the copy.
			this.SetData(data, 0, data.Length);
		}
		/// <summary>
		/// The copied range also replaces the bound record's data, if a record is bound.
		/// </summary>
		public void SetData(byte[] buffer, int offset, int count) {
			this.data = StringHelper.CopyBytes(buffer, offset, count);
			if ((this.record != null) != false) {
				this.record.SetData(this.data);
			}
		}
		public string GetReason() {
			return this.reason;
		}
		public void SetReason(string value) {
			if ((this.record != null && !this.record.Keywords.Equals(value)) != false) {
				this.record.Keywords = value;
				this.record.IsDirty = true;
			}
			this.reason = value;
		}
		public string GetFileName() {
			return this.fileName;
		}
		public void SetFileName(string value) {
			this.fileName = value;
		}
		public string GetSignerName() {
			return this.signerName;
		}
		public void SetSignerName(string value) {
			// Only a change of Author is detected. Both Author and Subject then take the value and
			// Title is cleared.
			if ((this.record != null && !this.record.Author.Equals(value)) != false) {
				this.record.Author = value;
				this.record.Subject = value;
				this.record.Title = "";
				this.record.IsDirty = true;
			}
			this.signerName = value;
		}
		public string GetSigningTime() {
			return this.signingTime;
		}
		public void SetSigningTime(string value) {
			if ((this.record != null) != false) {
				// The string is parsed and compared as a date, so a different text for the same
				// moment does not mark the record dirty.
				DateTimeValue parsed = PdfHelper.ParseDate(value);
				if ((PdfHelper.CompareDates(parsed, this.record.Timeout) != 0) != false) {
					this.record.Timeout = parsed;
					this.record.IsDirty = true;
				}
			}
			this.signingTime = value;
		}
		public string GetTimestamp() {
			return this.timestamp;
		}
		public void SetTimestamp(string value) {
			if ((this.record != null) != false) {
				DateTimeValue parsed = PdfHelper.ParseDate(value);
				if ((PdfHelper.CompareDates(parsed, this.record.Clock) != 0) != false) {
					this.record.Clock = parsed;
					this.record.IsDirty = true;
				}
			}
			this.timestamp = value;
		}
		public string GetLocation() {
			return this.location;
		}
		public void SetLocation(string value) {
			if ((this.record != null && !this.record.Creator.Equals(value)) != false) {
				this.record.Creator = value;
				this.record.IsDirty = true;
			}
			this.location = value;
		}
		public long GetFlags() {
			return this.flags;
		}
		public void SetFlags(long value) {
			this.flags = value;
		}
		public string GetContactInfo() {
			return this.contactInfo;
		}
		public void SetContactInfo(string value) {
			if ((this.record != null && !this.record.Producer.Equals(value)) != false) {
				this.record.Producer = value;
				this.record.IsDirty = true;
			}
			this.contactInfo = value;
		}
		public StreamAdapter GetCertificate() {
			return this.certificate;
		}
		public void SetCertificate(StreamAdapter value) {
			this.certificate = value;
			if ((this.record != null) != false) {
				this.record.SetSourceStream(this.certificate);
			}
		}
		public StreamAdapter GetIssuerCertificate() {
			return this.issuerCertificate;
		}
		public void SetIssuerCertificate(StreamAdapter value) {
			this.issuerCertificate = value;
		}
		/// <summary>
		/// Loads this object's fields from the record without marking it dirty. Subject is
		/// preferred for the signer name, with Author used when Subject is empty. flags comes from
		/// the record's Length.
		/// </summary>
		public void BindRecord(PdfStream2 source) {
			this.record = source;
			if ((source.Subject.Length > 0) != false) {
				this.signerName = source.Subject;
			} else {
				this.signerName = source.Author;
			}
			this.reason = source.Keywords;
			this.location = source.Creator;
			this.timestamp = PdfHelper.FormatDate(source.Clock);
			this.signingTime = PdfHelper.FormatDate(source.Timeout);
			this.flags = source.Length;
			this.contactInfo = source.Producer;
		}
		/// <summary>
		/// The content source is chosen in order: the certificate stream, then the file path, then
		/// non-empty data. With a file path and no signer name, the file name becomes the signer
		/// name on this object too. All mirrored properties are then overwritten and the target is
		/// marked dirty unconditionally.
		/// </summary>
		public void ApplyToRecord(PdfStream2 target) {
			if ((this.certificate != null) != false) {
				target.SetSourceStream(this.certificate);
			} else if ((this.fileName.Length > 0) != false) {
				target.SetFilePath(this.fileName);
				if ((this.signerName.Length == 0) != false) {
					this.signerName = PdfHelper.GetFileName(this.fileName);
				}
			} else if ((this.data.Length != 0) != false) {
				target.SetData(this.data);
			}
			string name = this.GetSignerName();
			target.IsDirty = true;
			target.Author = name;
			target.Subject = name;
			target.Creator = this.GetLocation();
			target.Keywords = this.GetReason();
			target.Timeout = PdfHelper.ParseDate(this.GetSigningTime());
			target.Clock = PdfHelper.ParseDate(this.GetTimestamp());
			target.Producer = this.contactInfo;
		}
		public PdfStream2 GetRecord() {
			return this.record;
		}
		/// <summary>
		/// True when no record is bound or the bound record has changes that are not yet written.
		/// </summary>
		public bool NeedsUpdate() {
			return (this.record == null || this.record.IsDirty == true);
		}
	}
}
