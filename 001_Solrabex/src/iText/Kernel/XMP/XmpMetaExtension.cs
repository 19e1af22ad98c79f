/*
 * Writes the PDF/A part and conformance properties into XMP metadata. It maps this library's
 * PdfAConformanceLevel onto iText's PdfAConformance, whose part and level become two properties in
 * the PDF/A identification namespace.
 */
using Solrabex.Hsm.Core.Pdf;
using iText.Kernel.Pdf;

namespace iText.Kernel.XMP;

public static class XmpMetaExtension
{
    public static void SetPdfAConformanceLevel(this XMPMeta xmpMeta,
            PdfAConformanceLevel pdfAConformanceLevel)
    {
        // NONE leaves the metadata untouched, while an unmapped level throws below.
        if (pdfAConformanceLevel == PdfAConformanceLevel.NONE) return;

        PdfAConformance pdfAConformance;
        // For example, PDF_A_2B maps to iText's PDF_A_2B, which is written below as part 2 and
        // conformance level B.
        switch (pdfAConformanceLevel)
        {
            case PdfAConformanceLevel.PDF_A_1A: pdfAConformance = PdfAConformance.PDF_A_1A; break;
            case PdfAConformanceLevel.PDF_A_1B: pdfAConformance = PdfAConformance.PDF_A_1B; break;
            case PdfAConformanceLevel.PDF_A_2A: pdfAConformance = PdfAConformance.PDF_A_2A; break;
            case PdfAConformanceLevel.PDF_A_2B: pdfAConformance = PdfAConformance.PDF_A_2B; break;
            case PdfAConformanceLevel.PDF_A_2U: pdfAConformance = PdfAConformance.PDF_A_2U; break;
            case PdfAConformanceLevel.PDF_A_3A: pdfAConformance = PdfAConformance.PDF_A_3A; break;
            case PdfAConformanceLevel.PDF_A_3B: pdfAConformance = PdfAConformance.PDF_A_3B; break;
            case PdfAConformanceLevel.PDF_A_3U: pdfAConformance = PdfAConformance.PDF_A_3U; break;
            default: throw new NotSupportedException();
        }

        // SetProperty replaces any part and conformance values already present in the metadata.
        xmpMeta.SetProperty(XMPConst.NS_PDFA_ID, XMPConst.PART, pdfAConformance.GetPart());
        xmpMeta.SetProperty(XMPConst.NS_PDFA_ID, XMPConst.CONFORMANCE, pdfAConformance.GetLevel());

    }
}
