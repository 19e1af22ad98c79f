using System;
namespace PdfSigning {

	/// <summary>
	/// Point on an elliptic curve.
	/// </summary>
	internal class EcPoint {
        /// <summary>
        /// Infinity must be recognised by reference, because its null coordinates cannot be
        /// compared by value.
        /// </summary>
        public static readonly EcPoint Infinity = new EcPoint();

        private BigNumber affineX, affineY;

        private EcPoint() {
            affineX = affineY = null;
        }

        /// <summary>
        /// Create a new EcPoint with the specified affine x and y coordinates.
        /// </summary>
        /// <param name="x">The affine x coordinate.</param>
        /// <param name="y">The affine y coordinate.</param>
        public EcPoint(BigNumber x, BigNumber y) {
            if (x == null || y == null) {
                throw new System.NullReferenceException("Affine coordinate x or y is null");
            }
            affineX = x;
            affineY = y;
        }

        /// <summary>
        /// Returns the affine x coordinate.
        /// </summary>
        /// <returns>The affine x coordinate.</returns>
        public BigNumber GetXCoord() {
            return affineX;
        }

        /// <summary>
        /// Returns the affine y coordinate.
        /// </summary>
        /// <returns>The affine y coordinate.</returns>
        public BigNumber GetYCoord() {
            return affineY;
        }

        /// <summary>
        /// Returns true is this object is equal to the given object, false otherwise.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        /// <returns>True if this object is equal to the given object, false otherwise.</returns>
        public override bool Equals(object obj) {
            // Reference equality is tested before the Infinity check, so Infinity equals only
            // itself.
            if (obj == null) {
                return false;
            }
            if (this == obj) {
                return true;
            }
            // Past this point, if this is Infinity then obj is a different object, so the points
            // are not equal.
            if (this == Infinity) {
                return false;
            }
            if (obj.GetType() != this.GetType()) {
                return false;
            }

            return (affineX.Equals(((EcPoint)obj).affineX) &&
                    affineY.Equals(((EcPoint)obj).affineY));
        }

        /// <summary>
        /// Returns the hash code of this object.
        /// </summary>
        /// <returns>The hash code of this object.</returns>
        public override int GetHashCode() {
            // Infinity hashes to 0 before its null coordinates are touched.
            if (this.Equals(Infinity)) {
                return (0);
            }
            return (affineX.GetHashCode() << 5 +
                affineY.GetHashCode());
        }
    }
}
