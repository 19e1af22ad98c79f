namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HmacBlake2s : HmacBase {
        /// <summary>
        /// Keyed hash over BLAKE2S; the default key is empty.
        /// </summary>
        public HmacBlake2s() : this(null) {}
        public HmacBlake2s(byte[] key) : base("BLAKE2S", key) {}
    }
}
