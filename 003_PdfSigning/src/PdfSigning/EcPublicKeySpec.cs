using System;
namespace PdfSigning {

	/// <summary>
	/// ECDSA public key, a point on an elliptic curve along with parameters which specify the
	/// elliptic curve.
	/// </summary>
	internal class EcPublicKeySpec : KeyParameters {

        /// <summary>
        /// The point on an elliptic curve.
        /// </summary>
        private EcPoint publicPoint;

        /// <summary>
        /// Parameters which specify the elliptic curve, base point on the curve, order of the curve,
        /// and co-factor.
        /// </summary>
        private EcDomainParameters domainParameters;

        /// <summary>
        /// Create a new EC public key spec with the specified point on the elliptic curve and
        /// the specified elliptic curve.
        /// </summary>
        /// <param name="w">The point on an elliptic curve specifying the public key.</param>
        /// <param name="parameters">Parameters which specify the elliptic curve, base point on the
        /// curve, order of the curve, and co-factor.</param>
        /// <seealso cref="EcCurve">EcCurve</seealso>
        public EcPublicKeySpec(EcPoint w, EcDomainParameters parameters) {
            if (w == null) {
                throw new System.NullReferenceException("W is null");
            }
            if (parameters == null) {
                throw new System.NullReferenceException("Params is null");
            }
            // The point at infinity cannot be a public key, so it is rejected.
            if (w.Equals(EcPoint.Infinity)) {
                throw new System.ArgumentException("W is ECPoint.POINT_INFINITY");
            }

            publicPoint = w;
            domainParameters = parameters;
        }

        /// <summary>
        /// Returns the point on the elliptic curve of this key.
        /// </summary>
        /// <returns>The point on the elliptic curve of this key.</returns>
        public EcPoint GetPublicPoint() {
            return publicPoint;
        }

        /// <summary>
        /// Returns the ECDSA parameters for this key.
        /// </summary>
        /// <returns>The ECDSA parameters for this key.</returns>
        public EcDomainParameters GetDomainParameters() {
            return domainParameters;
        }
    }
}
