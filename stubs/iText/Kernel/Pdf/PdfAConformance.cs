// Stand-in for iText.Kernel.Pdf.PdfAConformance, written for this project from its callers: the
// PDF/A levels, each split into the part and conformance letter the pdfaid XMP schema records.
namespace iText.Kernel.Pdf;

public sealed class PdfAConformance
{
    public static readonly PdfAConformance PDF_A_1A = new("1", "A");
    public static readonly PdfAConformance PDF_A_1B = new("1", "B");
    public static readonly PdfAConformance PDF_A_2A = new("2", "A");
    public static readonly PdfAConformance PDF_A_2B = new("2", "B");
    public static readonly PdfAConformance PDF_A_2U = new("2", "U");
    public static readonly PdfAConformance PDF_A_3A = new("3", "A");
    public static readonly PdfAConformance PDF_A_3B = new("3", "B");
    public static readonly PdfAConformance PDF_A_3U = new("3", "U");

    private readonly string part;
    private readonly string level;

    private PdfAConformance(string part, string level)
    {
        this.part = part;
        this.level = level;
    }

    /// <summary>
    /// The part of ISO 19005, "1" to "3".
    /// </summary>
    public string GetPart() => part;

    /// <summary>
    /// The conformance letter: "A", "B" or "U".
    /// </summary>
    public string GetLevel() => level;
}
