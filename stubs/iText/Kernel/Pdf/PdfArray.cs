// Stand-in for iText.Kernel.Pdf.PdfArray, written for this project from its callers: a PDF array,
// one of the values that PdfObjectExtension.ToSsb has no conversion for.
namespace iText.Kernel.Pdf;

public class PdfArray : PdfObject
{
    private readonly List<PdfObject> items = new();

    public void Add(PdfObject item) => items.Add(item);

    public int Size() => items.Count;
}
