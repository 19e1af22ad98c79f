namespace PdfSigning {
	/// <summary>
	/// Specification for a DSA private key.
	/// </summary>
	internal class DsaPrivateKeySpec : KeyParameters {

        /// <summary>
        /// X.
        /// </summary>
        private BigNumber privateValue;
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
        /// Create a new <code>DsaPrivateKeySpec</code> with the specified parameter values.
        /// </summary>
        /// <param name="x">The private key.</param>
        /// <param name="p">The prime.</param>
        /// <param name="q">The sub-prime.</param>
        /// <param name="g">The base.</param>
        public DsaPrivateKeySpec(BigNumber x, BigNumber p, BigNumber q, BigNumber g) {
            privateValue = x;
            prime = p;
            subPrime = q;
            baseValue = g;
        }

        /// <summary>
        /// Returns the private key <code>x</code>.
        /// </summary>
        /// <returns>Returns the private key.</returns>
        public BigNumber GetX() {
            return privateValue;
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
