namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacSha256 : HmacBase {
        /// <summary>
        /// Keyed hash over SHA256; the default key is empty.
        /// </summary>
        public HmacSha256() : this(null) {}
        public HmacSha256(byte[] key) : base("SHA256", key) {}
    }
}
