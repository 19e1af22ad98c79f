// Stand-in for iText.Kernel.Pdf.PdfObject, written for this project from its callers: the base of
// the PDF object values (name, string, number, array).
namespace iText.Kernel.Pdf;

public abstract class PdfObject
{
    public bool IsName() => this is PdfName;

    public bool IsString() => this is PdfString;

    public bool IsNumber() => this is PdfNumber;
}
