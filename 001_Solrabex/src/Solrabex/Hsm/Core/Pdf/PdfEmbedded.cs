/*
 * Subclasses the library's file-attachment type to expose its attachment dictionary and stream
 * dictionary to this assembly through internal getters.
 */
using SBPDF;
using SBPDFCore;

namespace Solrabex.Hsm.Core.Pdf
{
    public class PdfEmbedded : TElPDFFileAttachment
    {
        internal TElPDFDictionary GetFileSpec()
        {
            return FAttObj;
        }

        internal TElPDFDictionary GetStreamDict()
        {
            return FStreamObj.Dict;
        }
    }
}
