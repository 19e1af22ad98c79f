namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacSha1 : HmacBase {
        /// <summary>
        /// Keyed hash over SHA1; the default key is empty.
        /// </summary>
        public HmacSha1() : this(null) {}
        public HmacSha1(byte[] key) : base("SHA1", key) {}
    }
}
