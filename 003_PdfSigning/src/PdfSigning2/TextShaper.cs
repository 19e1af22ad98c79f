/*
 * Collects text, builds from its distinct characters a glyph list with metrics from the loaded
 * face, and uses that list to write PDF font objects, hex glyph strings and text widths. Layout,
 * WriteGlyphString, AllGlyphsDefined and MeasureAdvance call Prepare first if text was appended
 * since the last build.
 */
using System.Collections.Generic;
using System.Text;

namespace PdfSigning2 {
// For internal use
internal class TextShaper : CloneableBase {

    private FontLoader _loader;
    /// <summary>
    /// Passed unchanged to BuildPdfFontObjects in Layout; Reset empties it.
    /// </summary>
    public string Features = "";
    private List<GlyphEntry> _glyphs = new List<GlyphEntry>();
    private StringBuilder _text = new StringBuilder();
    /// <summary>
    /// False after construction, Reset or AppendText, so the next dependent call rebuilds the list
    /// from all text appended so far.
    /// </summary>
    private bool _prepared;

    // construct
    public TextShaper(FontLoader loader) {
        _loader = loader;
    }

    // methods
    public void Reset() {
        Features = "";
        _glyphs.Clear();
        _text = new StringBuilder();
        _prepared = false;
    }

    public void AppendText(string text) {
        _text.Append(text);
        _prepared = false;
    }

    public void Prepare() {
        if (_loader == null || _loader.Face == null) {
            throw new EngineException(826, "Font information object is not initialized.");
        }
        _glyphs.Clear();
        string text = PdfHelper.IdentityString(_text.ToString());
        IList<int> codePoints = new List<int>();
        // Each distinct code point gets one entry, so repeated characters share metrics.
        PdfHelper.CollectUniqueCodePoints(text, text.Length, codePoints);
        // Index 0 always holds a code-0 entry; WriteGlyphString and AllGlyphsDefined start their
        // loops at 1 to skip it, while MeasureAdvance also searches it.
        GlyphEntry entry = new GlyphEntry(0);
        _glyphs.Add(entry);
        int count = codePoints.Count;
        for (int i = 0; i < count; i++) {
            // A code above 0xFFFF aborts the build, leaving the list partly filled and _prepared
            // false.
            if (codePoints[i] > 0xFFFF) {
                throw new EngineException(826, "Non-BMP Unicode character.");
            }
            entry = new GlyphEntry(codePoints[i]);
            _glyphs.Add(entry);
        }
        // Later code reads GlyphId, WidthIndex and Status from these same entries.
        _loader.Face.FillGlyphMetrics(_glyphs);
        _prepared = true;
    }

    public void Layout(IList<FontDictionary> dictionaries, IList<ObjectWriterBase> writers, int objectNumber,
            bool embed, int flags) {
        if (_loader == null || _loader.Face == null) {
            throw new EngineException(826, "Font information object is not initialized.");
        }
        if (!_prepared) {
            Prepare();
        }
        FontSubsetter face = _loader.Face;
        // The face's source file is reopened for the build, and the finally block flushes the
        // reader even if building throws.
        ByteStreamReader reader = ByteStreamReader.FromFile(face.SourcePath, "r");
        try {
            face.BuildPdfFontObjects(reader, dictionaries, writers, Features, objectNumber, _glyphs, true, embed, flags);
        } finally {
            reader.Flush();
        }
    }

    public void WriteGlyphString(string text, TextBuilder output) {
        if (_loader == null || _loader.Face == null) {
            throw new EngineException(826, "Font information object is not initialized.");
        }
        if (!_prepared) {
            Prepare();
        }
        string value = PdfHelper.IdentityString(text);
        int[] position = new int[1];
        int glyphId = 0;
        int codePoint = 0;
        byte[] buffer = new byte[4];
        output.Clear();
        output.Append('<');
        while (position[0] < value.Length) {
            codePoint = PdfHelper.ReadCodePoint(value, position, value.Length);
            // A value of 65535 writes nothing; any other value is written as a 32-bit integer into
            // buffer, and bytes 2 and 3 are emitted as four hex digits.
            if (codePoint != 65535) {
                if (codePoint < 65535) {
                    PdfHelper.WriteInt32WithEndian(codePoint, false, buffer, 0);
                    output.AppendHex(buffer, 2, 2);
                } else {
                    // Codes above 65535 are written as the GlyphId of the matching entry, or 0
                    // when no entry from index 1 on matches.
                    glyphId = 0;
                    for (int i = 1; i < _glyphs.Count; i++) {
                        GlyphEntry entry = _glyphs[i];
                        if (entry.CharCode == codePoint) {
                            glyphId = entry.GlyphId;
                            break;
                        }
                    }
                    PdfHelper.WriteInt32WithEndian(glyphId, false, buffer, 0);
                    output.AppendHex(buffer, 2, 2);
                }
            }
        }
        output.Append('>');
    }

    public bool AllGlyphsDefined() {
        if (!_prepared) {
            Prepare();
        }
        for (int i = 1; i < _glyphs.Count; i++) {
            // A Status of 0 on any entry after index 0 makes the result false.
            if (_glyphs[i].Status == 0) {
                return false;
            }
        }
        return true;
    }

    public int MeasureAdvance(string text) {
        if (_loader == null || _loader.Face == null) {
            throw new EngineException(826, "Font information object is not initialized.");
        }
        if (!_prepared) {
            Prepare();
        }
        FontSubsetter face = _loader.Face;
        string value = PdfHelper.IdentityString(text);
        int lineWidth = 0;
        int[] position = new int[1];
        int codePoint = 0;
        int maxWidth = 0;
        int count = _glyphs.Count;
        // Lines split at each carriage return or line feed and the widest line wins: "ab",
        // newline, "c" with widths a=500, b=600 and c=300 gives lines of 1100 and 300, so 1100 is
        // returned.
        while (position[0] < value.Length) {
            codePoint = PdfHelper.ReadCodePoint(value, position, value.Length);
            if (codePoint != 65535) {
                if (codePoint == '\r' || codePoint == '\n') {
                    if (maxWidth < lineWidth) {
                        maxWidth = lineWidth;
                    }
                    lineWidth = 0;
                } else {
                    int width = 0;
                    for (int i = 0; i < count; i++) {
                        GlyphEntry entry = _glyphs[i];
                        if (entry.CharCode == codePoint) {
                            width = face.ToPdfUnits(entry.WidthIndex);
                            break;
                        }
                    }
                    // A zero width, or no matching entry, falls back to the face's missing-glyph
                    // width.
                    if (width > 0) {
                        lineWidth += width;
                    } else {
                        lineWidth += face.ToPdfUnits(face.MissingGlyphWidth);
                    }
                }
            }
        }
        if (maxWidth < lineWidth) {
            maxWidth = lineWidth;
        }
        return maxWidth;
    }

    public double MeasureWidth(string text, double fontSize) {
        // Advance is in thousandths of the font size: 1100 at size 12 gives 1100 / 1000 * 12 =
        // 13.2.
        return ((double)MeasureAdvance(text)) / 1000.0 * fontSize;
    }
}
}
