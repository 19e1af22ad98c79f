/*
 * Holds the field and the two coefficients a and b of an elliptic curve, plus an optional seed,
 * and validates them when the curve is built. The constructor rejects a null field or coefficient.
 * For a PrimeField only, it also requires each coefficient to lie between 0 and one less than the
 * prime; other ILengthProvider fields get no range check. Equals and GetHashCode both use the
 * field, a, b and the seed, so separate curve objects with the same values compare equal.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// A curve over a finite field. This class is a subset of ECParameterSpec, and intended as an immutable structure to be used as a part of the domain parameters for an elliptic curve scheme.
    /// </summary>
    internal class EcCurve
    {
        public ILengthProvider GetField()
        {
            return _field;
        }

        public BigNumber GetCoefficientA()
        {
            return _coefficientA;
        }

        public BigNumber GetCoefficientB()
        {
            return _coefficientB;
        }

        /// <summary>
        /// A curve built without a seed returns null. Otherwise the stored seed is returned through
        /// StringHelper.CopyBytes.
        /// </summary>
        public byte[] GetSeed()
        {
            if (_seed != null)
            {
                return StringHelper.CopyBytes(_seed);
            }
            return null;
        }

        public EcCurve(ILengthProvider field, BigNumber a, BigNumber b, byte[] seed)
        {
            if (field == null)
            {
                throw new NullReferenceException("field is null");
            }
            if (a == null)
            {
                throw new NullReferenceException("first coefficient is null");
            }
            if (b == null)
            {
                throw new NullReferenceException("second coefficient is null");
            }
            CheckCoefficient(field, a, "first coefficient");
            CheckCoefficient(field, b, "second coefficient");
            _field = field;
            _coefficientA = a;
            _coefficientB = b;
            // The seed is optional. A null seed leaves _seed null, which Equals treats as matching
            // only another null seed.
            if (seed != null)
            {
                _seed = StringHelper.CopyBytes(seed);
            }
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
            if (obj.GetType() != GetType())
            {
                return false;
            }
            EcCurve curve = (EcCurve)obj;
            // The seed arrays are compared element by element with the structural comparer, so two
            // distinct arrays holding the same bytes count as equal.
            return (_field.Equals(curve._field) && _coefficientA.Equals(curve._coefficientA) && _coefficientB.Equals(curve._coefficientB) && (System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(_seed, curve._seed)));
        }

        public override int GetHashCode()
        {
            // Each part is shifted before adding. The seed contributes only its length, or 0 when
            // there is no seed.
            return (_field.GetHashCode() << 6) + (_coefficientA.GetHashCode() << 4)
                    + (_coefficientB.GetHashCode() << 2) + ((_seed == null) ? 0 : _seed.Length);
        }



        /// <summary>
        /// Example with prime 23: a coefficient of 22 passes. A coefficient of 23 throws "too
        /// large" because the prime does not compare as greater. A coefficient of -1 throws
        /// "negative". Non-prime fields skip both checks.
        /// </summary>
        private static void CheckCoefficient(ILengthProvider field, BigNumber coefficient, string label)
        {
            if (field is PrimeField)
            {
                if (((PrimeField)field).GetPrime().CompareTo(coefficient) != 1)
                {
                    throw new ArgumentException(label + " is too large");
                }
                if (coefficient.Signum() < 0)
                {
                    throw new ArgumentException(label + " is negative");
                }
            }
        }


        private ILengthProvider _field;
        private BigNumber _coefficientA;
        private BigNumber _coefficientB;
        private byte[] _seed;
    }
}
