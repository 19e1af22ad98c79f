// Stand-in for iText.IO.Font.FontMetrics, written for this project from its callers: the font-wide
// values a PDF font descriptor takes, in glyph space (1000 units per em).
namespace iText.IO.Font;

public class FontMetrics
{
    private readonly int[] bbox;
    private readonly int ascender;
    private readonly int descender;
    private readonly int capHeight;
    private readonly float italicAngle;
    private readonly int stemV;

    internal FontMetrics(int[] bbox, int ascender, int descender, int capHeight, float italicAngle, int stemV)
    {
        this.bbox = bbox;
        this.ascender = ascender;
        this.descender = descender;
        this.capHeight = capHeight;
        this.italicAngle = italicAngle;
        this.stemV = stemV;
    }

    /// <summary>
    /// xMin, yMin, xMax, yMax of all glyphs.
    /// </summary>
    public int[] GetBbox() => (int[])bbox.Clone();

    public int GetAscender() => ascender;

    public int GetDescender() => descender;

    public int GetCapHeight() => capHeight;

    /// <summary>
    /// Degrees counter-clockwise from the vertical; negative for fonts that lean to the right.
    /// </summary>
    public float GetItalicAngle() => italicAngle;

    public int GetStemV() => stemV;
}
