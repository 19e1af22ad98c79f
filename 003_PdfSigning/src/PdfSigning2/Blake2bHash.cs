namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// Unkeyed BLAKE2b with a 512-bit digest.
    /// </summary>
    internal class Blake2bHash : HashAlgorithm
    {
        private readonly Blake2Provider core = new Blake2Provider();

        public Blake2bHash()
        {
            HashSizeValue = 512;
            Initialize();
        }

        public override void Initialize() => core.Initialize("blake2b", null, HashSizeValue);
        protected override void HashCore(byte[] data, int offset, int count) => core.Update(data, offset, count, false);

        protected override byte[] HashFinal()
        {
            byte[] result = core.Finish();
            core.Reset();
            return result;
        }
    }
}
