// Stand-in for iText.Kernel.Font.PdfFont, written for this project from its callers: a font made by
// PdfFontFactory, carrying the font program it was read from.
using iText.IO.Font;

namespace iText.Kernel.Font;

public class PdfFont
{
    private readonly FontProgram fontProgram;

    internal PdfFont(FontProgram fontProgram)
    {
        this.fontProgram = fontProgram;
    }

    public FontProgram GetFontProgram() => fontProgram;
}
