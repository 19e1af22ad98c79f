// Stand-in for iText.IO.Font.FontProgram, written for this project from its callers: the base of the
// font programs that a PdfFont carries (here TrueTypeFont only).
namespace iText.IO.Font;

/// <summary>
/// A font program with the metrics and names every kind of font has.
/// </summary>
public abstract class FontProgram
{
    protected FontMetrics fontMetrics;
    protected FontNames fontNames;

    public FontMetrics GetFontMetrics() => fontMetrics;

    public FontNames GetFontNames() => fontNames;
}
