// Stand-in for iText.Kernel.Pdf.PdfString, written for this project from its callers: a PDF text
// string.
namespace iText.Kernel.Pdf;

public class PdfString : PdfObject
{
    private readonly string value;

    public PdfString(string value)
    {
        this.value = value;
    }

    public string GetValue() => value;

    public override string ToString() => value;
}
