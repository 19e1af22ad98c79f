/*
 * Converts iText name, string and numeric objects into the matching TElPDF objects bound to an
 * owner file; any other object type throws NotSupportedException.
 */
using SBPDFCore;

namespace iText.Kernel.Pdf;

public static class PdfObjectExtension
{
    public static TElPDFName ToSsb(this PdfName pdfName, TElPDFFile owner)
    {
        return new TElPDFName(owner) { Name = pdfName.GetValue() };
    }
    public static TElPDFObject ToSsb(this PdfObject obj, TElPDFFile owner)
    {
        if (obj.IsName()) return new TElPDFName(owner) { Name = ((PdfName)obj).GetValue() };
        if (obj.IsString()) return new TElPDFString(owner) { Str = ((PdfString)obj).GetValue() };
        // Every number, whole or not, becomes a real value.
        if (obj.IsNumber()) return new TElPDFReal(owner) { RealValue = ((PdfNumber)obj).GetValue() };

        throw new NotSupportedException();
    }
}
