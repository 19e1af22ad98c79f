/*
 * Three indirect-object kinds, each built only through a static factory that creates it, registers
 * it with document.AddIndirectObject and casts the returned object back to its own class.
 */
namespace PdfSigning
{
    internal class PdfPagesObject : PdfObject
    {
        public static PdfPagesObject CreatePages(PdfDocument document)
        {
            PdfPagesObject obj = new PdfPagesObject(document);
            return (PdfPagesObject)document.AddIndirectObject(obj);
        }

        /// <summary>
        /// Each private constructor passes its own constant to PdfObject, so the three classes
        /// differ only in that value.
        /// </summary>
        private PdfPagesObject(PdfDocument document) : base(document, 5)
        {
        }
    }

    internal class PdfResourcesObject : PdfObject
    {
        public static PdfResourcesObject CreateResources(PdfDocument document)
        {
            PdfResourcesObject obj = new PdfResourcesObject(document);
            return (PdfResourcesObject)document.AddIndirectObject(obj);
        }

        private PdfResourcesObject(PdfDocument document) : base(document, 6)
        {
        }
    }

    internal class PdfInfoObject : PdfObject
    {
        public static PdfInfoObject CreateInfo(PdfDocument document)
        {
            PdfInfoObject obj = new PdfInfoObject(document);
            return (PdfInfoObject)document.AddIndirectObject(obj);
        }

        private PdfInfoObject(PdfDocument document) : base(document, 7)
        {
        }
    }
}
