namespace PdfSigning2
{
    /// <summary>
    /// An RSA private key specification with the CRT values (PKCS #1 RSAPrivateKey order).
    /// </summary>
    internal class RsaKeyParameters2 : RsaPrivateKeySpec
    {
        private readonly BigNumber publicExponent;
        private readonly BigNumber primeP;
        private readonly BigNumber primeQ;
        private readonly BigNumber primeExponentP;
        private readonly BigNumber primeExponentQ;
        private readonly BigNumber crtCoefficient;

        public RsaKeyParameters2(BigNumber modulus, BigNumber publicExponent, BigNumber privateExponent, BigNumber primeP, BigNumber primeQ, BigNumber primeExponentP, BigNumber primeExponentQ, BigNumber crtCoefficient)
            : base(modulus, privateExponent)
        {
            this.publicExponent = publicExponent;
            this.primeP = primeP;
            this.primeQ = primeQ;
            this.primeExponentP = primeExponentP;
            this.primeExponentQ = primeExponentQ;
            this.crtCoefficient = crtCoefficient;
        }

        public BigNumber GetPublicExponent() => publicExponent;
        public BigNumber GetPrimeP() => primeP;
        public BigNumber GetPrimeQ() => primeQ;
        public BigNumber GetPrimeExponentP() => primeExponentP;
        public BigNumber GetPrimeExponentQ() => primeExponentQ;
        public BigNumber GetCrtCoefficient() => crtCoefficient;
    }
}
