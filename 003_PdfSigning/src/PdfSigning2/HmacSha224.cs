namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacSha224 : HmacBase {
        /// <summary>
        /// Keyed hash over SHA224; the default key is empty.
        /// </summary>
        public HmacSha224() : this(null) {}
        public HmacSha224(byte[] key) : base("SHA224", key) {}
    }
}
