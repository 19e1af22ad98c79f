namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacRipemd160 : HmacBase {
        /// <summary>
        /// Keyed hash over RIPEMD160; the default key is empty.
        /// </summary>
        public HmacRipemd160() : this(null) {}
        public HmacRipemd160(byte[] key) : base("RIPEMD160", key) {}
    }
}
