namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// Unkeyed BLAKE2s with a 256-bit digest.
    /// </summary>
    internal class Blake2sHash : HashAlgorithm
    {
        private readonly Blake2Provider core = new Blake2Provider();

        public Blake2sHash()
        {
            HashSizeValue = 256;
            Initialize();
        }

        public override void Initialize() => core.Initialize("blake2s", null, HashSizeValue);
        protected override void HashCore(byte[] data, int offset, int count) => core.Update(data, offset, count, false);

        protected override byte[] HashFinal()
        {
            byte[] result = core.Finish();
            core.Reset();
            return result;
        }
    }
}
