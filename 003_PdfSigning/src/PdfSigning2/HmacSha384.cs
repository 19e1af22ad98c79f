namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacSha384 : HmacBase {
        /// <summary>
        /// Keyed hash over SHA384; the default key is empty.
        /// </summary>
        public HmacSha384() : this(null) {}
        public HmacSha384(byte[] key) : base("SHA384", key) {}
    }
}
