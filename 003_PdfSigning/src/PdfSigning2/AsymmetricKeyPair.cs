namespace PdfSigning2
{
    /// <summary>
    /// An RSA public key specification: modulus and public exponent.
    /// </summary>
    internal class AsymmetricKeyPair : AsymmetricKeyParameter
    {
        private readonly BigNumber modulus;
        private readonly BigNumber publicExponent;

        public AsymmetricKeyPair(BigNumber modulus, BigNumber publicExponent)
        {
            this.modulus = modulus;
            this.publicExponent = publicExponent;
        }

        public BigNumber GetModulus()
        {
            return modulus;
        }

        public BigNumber GetPublicExponent()
        {
            return publicExponent;
        }
    }
}
