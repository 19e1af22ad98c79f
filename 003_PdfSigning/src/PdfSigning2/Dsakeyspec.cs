namespace PdfSigning2
{
    /// <summary>
    /// A key specification for a DSA public key.
    /// </summary>
    internal class DsaPublicKeySpec : AsymmetricKeyParameter
    {
        private BigNumber2 _publicValue;
        private BigNumber2 _prime;
        private BigNumber2 _subprime;
        private BigNumber2 _generator;

        public BigNumber2 GetPublicValue()
        {
            return _publicValue;
        }

        public BigNumber2 GetPrime()
        {
            return _prime;
        }

        public BigNumber2 GetSubprime()
        {
            return _subprime;
        }

        public BigNumber2 GetGenerator()
        {
            return _generator;
        }

        /// <summary>
        /// Arguments follow DSA naming: y public value, p prime, q subprime, g generator; none is
        /// checked for null.
        /// </summary>
        public DsaPublicKeySpec(BigNumber2 y, BigNumber2 p, BigNumber2 q, BigNumber2 g)
        {
            _publicValue = y;
            _prime = p;
            _subprime = q;
            _generator = g;
        }
    }

    /// <summary>
    /// A key specification for a DSA private key.
    /// </summary>
    internal class DsaPrivateKeySpec : AsymmetricKeyParameter
    {
        private BigNumber2 _privateValue;
        private BigNumber2 _prime;
        private BigNumber2 _subprime;
        private BigNumber2 _generator;

        public BigNumber2 GetPrivateValue()
        {
            return _privateValue;
        }

        public BigNumber2 GetPrime()
        {
            return _prime;
        }

        public BigNumber2 GetSubprime()
        {
            return _subprime;
        }

        public BigNumber2 GetGenerator()
        {
            return _generator;
        }

        /// <summary>
        /// The first argument is the private value x despite its name; no values are validated.
        /// </summary>
        public DsaPrivateKeySpec(BigNumber2 Y, BigNumber2 p, BigNumber2 q, BigNumber2 g)
        {
            _privateValue = Y;
            _prime = p;
            _subprime = q;
            _generator = g;
        }
    }
}
