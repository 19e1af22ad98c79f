namespace PdfSigning2
{
    /// <summary>
    /// The random source the big-number, DSA, RSA and DRBG code draws from.
    /// </summary>
    internal class RandomSource : RandomSource2
    {
        public void NextBytes(byte[] buffer)
        {
            FillRandom(buffer);
        }
    }
}
