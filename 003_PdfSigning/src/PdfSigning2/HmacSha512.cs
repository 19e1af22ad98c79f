namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacSha512 : HmacBase {
        /// <summary>
        /// Keyed hash over SHA512; the default key is empty.
        /// </summary>
        public HmacSha512() : this(null) {}
        public HmacSha512(byte[] key) : base("SHA512", key) {}
    }
}
