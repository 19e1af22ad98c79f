namespace PdfSigning2
{
    /// <summary>CRC-32 (polynomial 0xEDB88320) one byte at a time, without pre- or post-inversion.</summary>
    internal static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>The register after taking in one more byte.</summary>
        public static uint Update(uint crc, byte value)
        {
            return Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }
    }
}
