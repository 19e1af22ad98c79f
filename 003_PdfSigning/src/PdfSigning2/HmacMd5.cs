namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacMd5 : HmacBase {
        /// <summary>
        /// Keyed hash over MD5; the default key is empty.
        /// </summary>
        public HmacMd5() : this(null) {}
        public HmacMd5(byte[]key) : base("MD5", key) {}
    }
}
