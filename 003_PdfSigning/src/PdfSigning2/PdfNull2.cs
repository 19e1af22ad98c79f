namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Describes a PDF object of type 5.
    /// </summary>
    internal class PdfNull2 : PdfObject
    {
        /// <summary class="internalapi">
        /// Creates the object for the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfNull2(PdfDocument doc)
            : base(doc, 5)
        {

        }

        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfNull2 class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfNull2 object.</returns>
        public static PdfNull2 Create(PdfDocument doc)
        {
            PdfNull2 obj = new PdfNull2(doc);
            return (PdfNull2)doc.RegisterParsedObject(obj);
        }
    }
}
