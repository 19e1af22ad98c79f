/*
 * Represents a curve point by its affine x and y, with one shared instance, PointInfinity,
 * standing for the point at infinity. That instance is created by the private constructor with
 * both coordinates null. The public constructor refuses null, so no other point has null
 * coordinates. Equals and GetHashCode test for PointInfinity before touching the coordinates, so
 * its null x is never called on.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// An immmutable point with affine coordinates <c>x</c> and <c>y</c> on a curve defined over a prime or binary galois field.
    /// </summary>
    internal class EcPoint
    {
        public static readonly EcPoint PointInfinity = new EcPoint();

        private EcPoint()
        {
            _affineX = _affineY = null;
        }

        public EcPoint(BigNumber x, BigNumber y)
        {
            if (x == null || y == null)
            {
                throw new NullReferenceException("Affine coordinate x or y is null");
            }

            _affineX = x;
            _affineY = y;
        }

        public BigNumber GetAffineXCoord()
        {
            return _affineX;
        }
        public BigNumber GetAffineYCoord()
        {
            return _affineY;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (this == obj)
            {
                return true;
            }
            // Reaching this line means obj is a different object, so PointInfinity can only equal
            // itself. Returning here keeps the comparison from calling Equals on its null x.
            if (this == PointInfinity)
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return _affineX.Equals(((EcPoint)obj)._affineX) &&
                _affineY.Equals(((EcPoint)obj)._affineY);
        }

        public override int GetHashCode()
        {
            // PointInfinity hashes to 0, which avoids reading its null coordinates.
            if (this.Equals(PointInfinity))
            {
                return 0;
            }
            return _affineX.GetHashCode() << (5 + _affineY.GetHashCode());

        }


        private BigNumber _affineX;
        private BigNumber _affineY;
    }
}
