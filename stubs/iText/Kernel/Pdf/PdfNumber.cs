// Stand-in for iText.Kernel.Pdf.PdfNumber, written for this project from its callers: a PDF integer
// or real number.
using System.Globalization;

namespace iText.Kernel.Pdf;

public class PdfNumber : PdfObject
{
    private readonly double value;

    public PdfNumber(double value)
    {
        this.value = value;
    }

    public double GetValue() => value;

    public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
}
