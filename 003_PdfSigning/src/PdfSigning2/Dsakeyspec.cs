/*
 * Holds the four numbers that describe a DSA key: the key's own value plus the domain parameters
 * p, q and g, which DsaKeyFactory reads through the getters. Neither class checks its arguments,
 * so null values are stored as given and only surface when a key is built or encoded.
 */
namespace PdfSigning2
{
    /// <summary>
    /// A key specification for a DSA public key.
    /// </summary>
    internal class DsaPublicKeySpec : AsymmetricKeyParameter
    {
        private BigNumber _publicValue;
        private BigNumber _prime;
        private BigNumber _subprime;
        private BigNumber _generator;

        public BigNumber GetPublicValue()
        {
            return _publicValue;
        }

        public BigNumber GetPrime()
        {
            return _prime;
        }

        public BigNumber GetSubprime()
        {
            return _subprime;
        }

        public BigNumber GetGenerator()
        {
            return _generator;
        }

        /// <summary>
        /// Arguments come in the order y, p, q, g. The factory's key classes read them back through
        /// the four getters.
        /// </summary>
        public DsaPublicKeySpec(BigNumber y, BigNumber p, BigNumber q, BigNumber g)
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
        private BigNumber _privateValue;
        private BigNumber _prime;
        private BigNumber _subprime;
        private BigNumber _generator;

        public BigNumber GetPrivateValue()
        {
            return _privateValue;
        }

        public BigNumber GetPrime()
        {
            return _prime;
        }

        public BigNumber GetSubprime()
        {
            return _subprime;
        }

        public BigNumber GetGenerator()
        {
            return _generator;
        }

        /// <summary>
        /// The first parameter is named Y, but it is stored and returned as the private value. The
        /// order is value, p, q, g.
        /// </summary>
        public DsaPrivateKeySpec(BigNumber Y, BigNumber p, BigNumber q, BigNumber g)
        {
            _privateValue = Y;
            _prime = p;
            _subprime = q;
            _generator = g;
        }
    }
}
