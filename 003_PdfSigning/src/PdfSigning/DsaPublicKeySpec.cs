namespace PdfSigning {
	/// <summary>
	/// Specification for a DSA public key.
	/// </summary>
	internal class DsaPublicKeySpec : KeyParameters {

        /// <summary>
        /// Y.
        /// </summary>
        private BigNumber publicValue;

        /// <summary>
        /// P.
        /// </summary>
        private BigNumber prime;

        /// <summary>
        /// Q.
        /// </summary>
        private BigNumber subPrime;

        /// <summary>
        /// G.
        /// </summary>
        private BigNumber baseValue;

        /// <summary>
        /// Create a new <code>DsaPublicKeySpec</code> with the specified parameter values.
        /// </summary>
        /// <param name="y">The public key.</param>
        /// <param name="p">The prime.</param>
        /// <param name="q">The sub-prime.</param>
        /// <param name="g">The base.</param>
        public DsaPublicKeySpec(BigNumber y, BigNumber p, BigNumber q, BigNumber g) {
            publicValue = y;
            prime = p;
            subPrime = q;
            baseValue = g;
        }

        /// <summary>
        /// Returns the public key <code>y</code>.
        /// </summary>
        /// <returns>Returns the public key.</returns>
        public BigNumber GetY() {
            return publicValue;
        }

        /// <summary>
        /// Returns the prime <code>p</code>.
        /// </summary>
        /// <returns>Returns the prime.</returns>
        public BigNumber GetP() {
            return prime;
        }

        /// <summary>
        /// Returns the sub-prime <code>q</code>.
        /// </summary>
        /// <returns>Returns the sub-prime.</returns>
        public BigNumber GetQ() {
            return subPrime;
        }

        /// <summary>
        /// Returns the base <code>g</code>.
        /// </summary>
        /// <returns>Returns the base.</returns>
        public BigNumber GetG() {
            return baseValue;
        }
    }
}
