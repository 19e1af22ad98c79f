namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Describes PDF keyword object.
    /// </summary>
    internal class PdfKeyword : PdfObject
    {
        /// <summary class="internalapi">
        /// Creates the object for the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfKeyword(PdfDocument doc)
            : base(doc, 6)
        {

        }

        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfKeyword class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfKeyword object.</returns>
        public static PdfKeyword Create(PdfDocument doc)
        {
            PdfKeyword obj = new PdfKeyword(doc);
            return (PdfKeyword)doc.RegisterParsedObject(obj);
        }
    }
}
