/*
 * Loads a TrueType font into a session, then measures and encodes text against it. LayoutSession
 * parses the font file and exposes its names. TextMeasurer is bound to one session and gathers
 * text with Append. From that text it builds a table of distinct code points, which the font
 * resolves to glyphs. The table then drives CID font shaping, hex string output and width
 * measurement. Append and Reset mark the table stale, and each operation rebuilds it when needed,
 * so InitializeAsync must run first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PdfSigning {
	internal class LayoutSession : DocumentBase {
		public TrueTypeSubsetter Font; public bool IsFontLoaded() { 
			return !Font.
			IsEmpty (
			); } public string GetFamilyName() { 
			return Font.
			FamilyNameBuilder.
			BuildString (
			); } public string GetStyleName() { 
			return Font.
			FamilyNameBuilder.
			BuildString (
			); } public string GetFullName() { 
			return Font.
			FullNameBuilder.
			BuildString (
			); } public async Task InitializeAsync (string fontPath) {
			// Each call replaces the previous font. The reader is flushed in the finally block
			// even when parsing throws.
			Font = new TrueTypeSubsetter( );
			LineReader reader = LineReader.FromFile( fontPath, "r");
			try {
				await Font.ParseFontAsync (reader, fontPath);
			} finally {
				reader.Flush ();
			}
		}
	}
	internal class Box {
		public int Left; public int Top; public int Right; public int Bottom; public int Depth; public Box( ){
		}
	}
	/// <summary>
	/// One row of the character table. MappedCode starts equal to CodePoint, and the other fields
	/// are left for the font's ResolveGlyphs to fill.
	/// </summary>
	internal class CharEntry {
		public int CodePoint; public int MappedCode; public int Available; public int GlyphId; public int Reserved; public bool Flagged;
		public byte[] Buffer = SecurityProviderBase.EmptyBytes;
		public CharEntry (int codePoint) {
			CodePoint = codePoint;
			MappedCode = codePoint; 
		}
	}
	internal class TextMeasurer : DocumentBase {
		private LayoutSession session; public string Text = "";
		private List<CharEntry> charEntries = new List<CharEntry>  ();
		private System.Text.StringBuilder textBuffer = new System.Text.StringBuilder ();
		private bool charMapBuilt;
		public TextMeasurer (LayoutSession owner) {
			session = owner;
		}
		/// <summary>
		/// Replaces the buffer rather than clearing it and marks the table stale, so the next
		/// operation rebuilds from empty text.
		/// </summary>
		public void Reset () {
			Text = "";
			charEntries.Clear (
			);
			textBuffer = new System.Text.StringBuilder (
			);
			charMapBuilt = false;
		}
		public void Append (string text) {
			textBuffer.Append (text
			);
			// Any new text makes the table stale; it is rebuilt on next use.
			charMapBuilt = false;
		}
		public void BuildCharMap () {
			if ((session == null) || (session.Font == null)) {
				throw new PdfException (826, "Font information object is not initialized.");
			}
			charEntries.Clear (
			);
			string collected = PdfUtil.ReturnSame (textBuffer.ToString (
			));
			IList<int> codePoints =  new List<int> ();
			PdfUtil.CollectDistinctCodePoints (collected, collected.Length, codePoints);
			// Index 0 always holds a placeholder for code point 0, followed by one entry per
			// distinct code point. So "abca" yields four entries: 0, a, b, c.
			CharEntry placeholder = new CharEntry (0);
			charEntries.Add (placeholder);
			int count = codePoints. Count;
			for (int i = 0; i < count; i++) {
				// Code points above 65535 throw PdfException 826 before the font is consulted,
				// leaving the table partly filled and marked unbuilt.
				if (codePoints [i] > 65535) {
					throw new PdfException (826, "Non-BMP Unicode character.");
				}
				CharEntry entry = new CharEntry (codePoints [i]);
				charEntries.Add (entry);
			} 
			session.Font.ResolveGlyphs (charEntries);
			charMapBuilt = true;
		}
		public async Task ShapeAsync (IList<FontDictionary> items, IList<TransformBase> fallbacks, int offset, bool flag, int limit) {
			if ((session == null) || (session.Font == null)) { throw new PdfException(826, "Font information object is not initialized."); }
			if (!charMapBuilt) { BuildCharMap(); }
			TrueTypeSubsetter font = session.Font;
			LineReader reader = LineReader.FromFile(font.FontName, "r");
			try {
				// The Text field, not the appended buffer, is passed along with the table.
				await font.BuildCidFontAsync (reader, items, fallbacks, Text, offset, charEntries, true, flag, limit);
			} finally { 
				reader.Flush();
			}
		}
		public void WriteEncoded (string text, TextBuilder output) {
			if ((session == null) || (session.Font == null)) {
				throw new PdfException (826, "Font information object is not initialized.");
			}
			if (!charMapBuilt) { 
				BuildCharMap ();
			}
			string source = PdfUtil. ReturnSame (text
			);
			int[] position =  new int[1];
			int mappedCode = 0;
			int codePoint = 0;
			byte[] bytes = new byte[4];
			output. Reset ();
			output. AppendChar ('<');
			// Output is wrapped in angle brackets, with two bytes per code point taken from offset
			// 2 of a four-byte encoding. A read result of 65535 emits nothing.
			while (position[0] < source. Length) {
				codePoint = PdfUtil.ReadUtf16CodePoint(source, position, source.Length);
				if (codePoint != 65535) {
					if (codePoint < 65535) {
						PdfUtil.WriteInt32Ordered (codePoint, false, bytes, 0);
						output. AppendBytes (bytes, 2, 2);
					} else {
						// Above 65535, the value written is the MappedCode of the matching table
						// entry, or 0 when none matches. The placeholder at index 0 is skipped.
						mappedCode = 0;
						for (int i = 1; i < charEntries.Count; i++) { 
							CharEntry entry = charEntries[i];
							if (entry.CodePoint == codePoint) {
								mappedCode = entry.MappedCode;
								break;
							}
						}
						PdfUtil.WriteInt32Ordered (mappedCode, false, bytes, 0);
						output. AppendBytes (bytes, 2, 2);
					}
				}
			}
			output. AppendChar ('>');
		}
		public bool HasAllGlyphs () {
			if (!charMapBuilt) { BuildCharMap (); }
			int count = charEntries.Count;
			// Index 0 is the placeholder and is not checked, so an empty buffer yields true.
			for (int i = 1; i < count; i++) {
				if (charEntries[i].Available == 0) { return false; }
			}
			return true;
		}
		public int MeasureWidth (string text) {
			if ((session == null) || (session.Font == null)) { throw new PdfException(826, "Font information object is not initialized.");}
			if (!charMapBuilt) { BuildCharMap (); }
			TrueTypeSubsetter font = session.Font;
			string source = PdfUtil.ReturnSame(text);
			int lineWidth = 0;
			int[] position = new int[1];
			int codePoint = 0;
			int maxWidth = 0;
			int count = charEntries.Count;
			while (position[0] < source.Length) {
				codePoint = PdfUtil.ReadUtf16CodePoint (source, position, source.Length);
				if (codePoint != 65535) {
					// CR and LF each end a line, and the widest line is returned. For "ab\ncde"
					// with every glyph at 500 units, the lines are 1000 and 1500, so 1500 is
					// returned. "\r\n" counts as two breaks, the second closing an empty line.
					if ((codePoint == 13) || (codePoint == 10)) {
						if (maxWidth < lineWidth) { maxWidth = lineWidth; }
						lineWidth = 0;
					} else {
						int glyphWidth = 0;
						for (int i = 0; i < count; i++) {
							CharEntry entry = charEntries[i];
							if (entry.CodePoint == codePoint) {
								glyphWidth = font.ToThousandUnits(entry.GlyphId);
								break;
							}
						}
						// A zero result, or a code point missing from the table, falls back to the
						// font's DefaultWidth.
						if (glyphWidth > 0) {
							lineWidth += glyphWidth;
						} else { 
							lineWidth += font.ToThousandUnits(font.DefaultWidth);
						}
					}
				}
			}
			if (maxWidth < lineWidth) {
				maxWidth = lineWidth;
			}
			return maxWidth;
		}
		public double MeasureWidthAtSize (string text, double fontSize) {
			// Widths are in thousandths of the font size, so 1500 units at 12 points gives 18.0.
			return (MeasureWidth (text) / 1000.0) * fontSize;
		}
	}
}
