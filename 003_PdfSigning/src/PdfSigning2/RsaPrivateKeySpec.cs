namespace PdfSigning2
{
    /// <summary>
    /// An RSA private key specification: modulus and private exponent.
    /// </summary>
    internal class RsaPrivateKeySpec : AsymmetricKeyParameter
    {
        private readonly BigNumber modulus;
        private readonly BigNumber privateExponent;

        public RsaPrivateKeySpec(BigNumber modulus, BigNumber privateExponent)
        {
            this.modulus = modulus;
            this.privateExponent = privateExponent;
        }

        public BigNumber GetModulus()
        {
            return modulus;
        }

        public BigNumber GetPrivateExponent()
        {
            return privateExponent;
        }
    }
}
