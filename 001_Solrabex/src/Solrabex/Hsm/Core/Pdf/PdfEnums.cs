/*
 * Defines PDF/A conformance levels, two permission flag sets and XMP template choices.
 * PdfPermission and SecurePdfPermission name the same eight rights but give them different bits,
 * so casting a value from one enum to the other changes what it means.
 */
namespace Solrabex.Hsm.Core.Pdf
{
    public enum PdfAConformanceLevel
    {
        NONE = 0,
        PDF_A_1A  =  1,
        PDF_A_1B  =  2,
        PDF_A_2A  =  3,
        PDF_A_2B  =  4,
        PDF_A_2U  =  5,
        PDF_A_3A  =  6,
        PDF_A_3B  =  7, 
        PDF_A_3U  =  8
    }

    [Flags]
    public enum PdfPermission
    {
        None = 0,
        /// <summary>
        /// Shares the value 0 with None, so both names stand for an empty permission set.
        /// </summary>
        DisableAll = 0,
        AllowModify = 1 << 0,
        AllowExtract = 1 << 1,
        AllowAnnotations = 1 << 2,
        AllowFillInForms = 1 << 3,
        AllowExtractAcc = 1 << 4,
        AllowAssemble = 1 << 5,
        AllowLowQualityPrint = 1 << 6,
        AllowHighQualityPrint = 1 << 7,
        Print = AllowLowQualityPrint | AllowHighQualityPrint,
        /// <summary>
        /// Sets all eight bits, so the value is 255.
        /// </summary>
        EnableAll = Print | AllowModify | AllowExtract | AllowAnnotations | AllowFillInForms | AllowExtractAcc | AllowAssemble,
        /// <summary>
        /// Combines both print qualities with extraction: 64 | 128 | 2 = 194 (0xC2).
        /// </summary>
        DefaultSign = Print | AllowExtract
    }
    
    [Flags]
    public enum SecurePdfPermission
    {
        None = 0,
        AllowAnnotations = 1 << 0,
        AllowAssemble = 1 << 1,
        AllowExtract = 1 << 2,
        AllowExtractAcc = 1 << 3,
        AllowFillInForms = 1 << 4,
        AllowHighQualityPrint = 1 << 5,
        AllowLowQualityPrint = 1 << 6,
        AllowModify = 1 << 7,
        EnableAll = AllowAnnotations | AllowAssemble | AllowExtract | AllowExtractAcc
                    | AllowFillInForms | AllowHighQualityPrint | AllowLowQualityPrint
                    | AllowModify
    }

    public enum XmpTemplate
    {
        Default = 0,
        Custom = 1
    }
}
