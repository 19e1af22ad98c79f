/*
 * Holds one character's glyph data. Both codes start equal and are changed later by the font face.
 */
namespace PdfSigning2 {
// For internal use
internal class GlyphEntry {

    // fields
    public int CharCode;
    public int GlyphId;
    public int Status;
    public int WidthIndex;
    public int Offset;
    public bool IsSubstituted;
    public byte[] Payload = PdfConstants.EmptyBytes;

    // construct
    public GlyphEntry(int code) {
        CharCode = code;
        GlyphId = code;
    }
}
}
