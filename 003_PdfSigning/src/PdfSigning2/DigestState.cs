namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class DigestState {
        public byte[] iv, key, message, digest;
        public uint length;
        public int rounds;
        public ulong bitCount, byteCount;
        public ulong[] stateWords, chainWords;
        public byte[] block;
        public uint[] schedule;
        public int position;
        public bool enabled = true;
        public int index = -1;
    }
}
