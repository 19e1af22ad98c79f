// Stand-in for iText.Kernel.Pdf.PdfName, written for this project from its callers: a PDF name such
// as /Type, held without its slash.
namespace iText.Kernel.Pdf;

public class PdfName : PdfObject
{
    private readonly string value;

    public PdfName(string value)
    {
        this.value = value;
    }

    public string GetValue() => value;

    public override string ToString() => "/" + value;
}
