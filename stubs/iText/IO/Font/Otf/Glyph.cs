// Stand-in for iText.IO.Font.Otf.Glyph, written for this project from its callers: one glyph of a
// font as reached from a character.
namespace iText.IO.Font.Otf;

public class Glyph
{
    private readonly int code;
    private readonly int width;
    private readonly int unicode;

    public Glyph(int code, int width, int unicode)
    {
        this.code = code;
        this.width = width;
        this.unicode = unicode;
    }

    /// <summary>
    /// The glyph id in the font.
    /// </summary>
    public int GetCode() => code;

    /// <summary>
    /// The advance width in glyph space (1000 units per em).
    /// </summary>
    public int GetWidth() => width;

    public int GetUnicode() => unicode;

    /// <summary>
    /// The UTF-16 chars of the code point: one, or a surrogate pair above U+FFFF.
    /// </summary>
    public char[] GetUnicodeChars() =>
        unicode is >= 0xD800 and <= 0xDFFF ? new[] { (char)unicode } : char.ConvertFromUtf32(unicode).ToCharArray();
}
