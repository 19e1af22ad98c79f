using System;
namespace PdfSigning {

	/// <summary>
	/// Parameters which specify the elliptic curve, base point on the curve, order of the curve, and
	/// the co-factor.
	/// </summary>
	internal class EcDomainParameters {

        /// <summary>
        /// The elliptic curve.
        /// </summary>
        private EcCurve ellipticCurve;
        /// <summary>
        /// The base point on the elliptic curve.
        /// </summary>
        private EcPoint basePoint;

        /// <summary>
        /// The order of the elliptic curve.
        /// </summary>
        private BigNumber curveOrder;
        /// <summary>
        /// The co-factor of the elliptic curve.
        /// </summary>
        private int coFactor;

        /// <summary>
        /// Creates new domain parameters that specify the given elliptic curve, base point,
        /// order and co-factor.
        /// </summary>
        /// <param name="curve">The elliptic curve.</param>
        /// <param name="g">The base point on the elliptic curve.</param>
        /// <param name="n">The order of the elliptic curve.</param>
        /// <param name="h">The co-factor.</param>
        public EcDomainParameters(EcCurve curve, EcPoint g, BigNumber n, int h) {
            if (curve == null) {
                throw (new NullReferenceException("Curve is null"));
            }
            if (g == null) {
                throw (new NullReferenceException("G is null"));
            }
            if (n == null) {
                throw (new NullReferenceException("N is null"));
            }
            // A Signum result of 1 is taken to mean the value is positive; zero and negative values
            // are rejected.
            if (n.Signum() != 1) {
                throw (new System.ArgumentException("N is not positive"));
            }
            if (h <= 0) {
                throw (new System.ArgumentException("H is not positive"));
            }

            ellipticCurve = curve;
            basePoint = g;
            curveOrder = n;
            coFactor = h;
        }

        /// <summary>
        /// Returns the elliptic curve for these parameters.
        /// </summary>
        /// <returns>The elliptic curve for these parameters.</returns>
        public EcCurve GetCurve() {
            return ellipticCurve;
        }

        /// <summary>
        /// Returns the base point on the elliptic curve for these parameters.
        /// </summary>
        /// <returns>The base point on the elliptic curve for these parameters.</returns>
        public EcPoint GetGenerator() {
            return basePoint;
        }

        /// <summary>
        /// Returns the order of the elliptical curve for these parameters.
        /// </summary>
        /// <returns>The order of the elliptical curve for these parameters.</returns>
        public BigNumber GetOrder() {
            return curveOrder;
        }

        /// <summary>
        /// Returns the co-factor of the elliptical curve for these parameters.
        /// </summary>
        /// <returns>The co-factor of the elliptical curve for these parameters.</returns>
        public int GetCofactor() {
            return coFactor;
        }
    }
}
