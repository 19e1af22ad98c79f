using System;

namespace PdfSigning {

	/// <summary>
	/// ECDSA private key, a big integer along with parameters which specify the elliptic curve.
	/// </summary>
	internal class EcPrivateKeySpec : KeyParameters {

        /// <summary>
        /// The private value.
        /// </summary>
        private BigNumber privateValue;

        /// <summary>
        /// Parameters which specify the elliptic curve, base point on the curve, order of the curve,
        /// and co-factor.
        /// </summary>
        private EcDomainParameters domainParameters;

        /// <summary>
        /// Create a new ECDSA private key spec with the specified private value and the
        /// specified elliptic curve parameters.
        /// </summary>
        /// <param name="s">The value to use for the private key.</param>
        /// <param name="parameters">Parameters which specify the elliptic curve, base point on the
        /// curve, order of the curve, and co-factor.</param>
        public EcPrivateKeySpec(BigNumber s, EcDomainParameters parameters) {
            if (s == null) {
                throw new System.NullReferenceException("S is null");
            }
            if (parameters == null) {
                throw new System.NullReferenceException("Params is null");
            }

            privateValue = s;
            domainParameters = parameters;
        }

        /// <summary>
        /// Returns the private key.
        /// </summary>
        /// <returns>The private key.</returns>
        public BigNumber GetPrivateValue() {
            return privateValue;
        }

        /// <summary>
        /// Returns the parameters for this private key.
        /// </summary>
        /// <returns>The parameters for this private key.</returns>
        public EcDomainParameters GetDomainParameters() {
            return domainParameters;
        }
    }
}
