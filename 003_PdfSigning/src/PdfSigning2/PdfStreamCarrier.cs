namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Holds a stream, a dictionary and a flag.
    /// </summary>
    internal class PdfStreamCarrier : PdfObject
    {
        /// <summary class="internalapi">
        /// Creates the object for the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfStreamCarrier(PdfDocument doc)
            : base(doc, 15)
        {
            Flagged = false;
        }

        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfStreamCarrier class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfStreamCarrier object.</returns>
        public static PdfStreamCarrier Create(PdfDocument doc)
        {
            PdfStreamCarrier carrier = new PdfStreamCarrier(doc);
            return (PdfStreamCarrier)doc.RegisterParsedObject(carrier);
        }
        /// <summary class="internalapi">
        /// Flag value.
        /// </summary>
        protected internal bool Flagged;
        /// <summary class="internalapi">
        /// Attached stream.
        /// </summary>
        protected internal PdfStream Stream;

        /// <summary class="internalapi">
        /// Attached dictionary.
        /// </summary>
        protected internal PdfDictionary Dictionary;
        /// <summary class="internalapi">
        /// Attaches a dictionary and makes this object its parent.
        /// </summary>
        public void SetDictionary(PdfDictionary dict)
        {
            Dictionary = dict;
            // Null is allowed here and clears the dictionary without a parent update, unlike
            // PdfStream.SetDictionary.
            if (dict != null)
            {
                dict.SetParent(this);
            }
        }

        /// <summary class="internalapi">
        /// Retrieves the attached dictionary.
        /// </summary>
        /// <returns>Attached dictionary.</returns>
        public PdfDictionary GetDictionary()
        {
            return Dictionary;
        }

        /// <summary class="internalapi">
        /// Sets the flag value.
        /// </summary>
        /// <param name="flagged">New flag value.</param>
        public void SetFlagged(bool flagged)
        {
            Flagged = flagged;
        }

        /// <summary class="internalapi">
        /// Returns the flag value.
        /// </summary>
        /// <returns>The flag value.</returns>
        public bool IsFlagged()
        {
            return Flagged;
        }
        /// <summary class="internalapi">
        /// Attaches a stream.
        /// </summary>
        /// <param name="stream">Stream to attach.</param>
        public void SetStream(PdfStream stream)
        {
            // The stream is not reparented to this carrier.
            Stream = stream;
        }

    }
}
