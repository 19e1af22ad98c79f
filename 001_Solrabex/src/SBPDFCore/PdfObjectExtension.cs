/*
 * Stores iText name keys and object values into TElPDF stream and dictionary entries, converting
 * each value through ToSsb for the given owning file.
 */
using iText.Kernel.Pdf;
using SBPDFCore;

namespace SBPDFCore;

public static class PdfObjectExtension
{
    public static void Put(this TElPDFStream obj, PdfName key, PdfName name, TElPDFFile owner)
    {
        // A stream has no entries of its own, so the entry goes into its dictionary.
        obj.Dict.Put(key, name, owner);
    }
    
    public static void Put(this TElPDFDictionary dict, PdfName key, PdfObject name, TElPDFFile owner)
    {
        dict.SetItemByName(key.GetValue(), name.ToSsb(owner));
    }
}
