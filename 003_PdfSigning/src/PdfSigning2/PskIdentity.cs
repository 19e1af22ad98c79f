namespace PdfSigning2
{
    /// <summary>
    /// A pre-shared key identity together with its obfuscated ticket age.
    /// </summary>
    internal class PskIdentity
    {
        /// <summary>
        /// -1 marks an entry whose first field has not been read; GetKeyShareEntry reuses this
        /// field for a key share group.
        /// </summary>
        public int obfuscatedTicketAge = -1;
        public byte[] identity = PdfConstants.EmptyBytes;
    }
}
