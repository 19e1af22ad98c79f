using System;
namespace PdfSigning {

	/// <summary>
	/// <code>EcCurve</code> holds the parameters of a particular elliptic curve.
	/// </summary>
	internal class EcCurve {
        private ICounted finiteField;
        private BigNumber firstCoefficient, secondCoefficient;
        private byte[] seedBytes;

        /// <summary>
        /// Creates a new <code>EcCurve</code> that specifies the given field, coefficients, and seed.
        /// </summary>
        /// <param name="field">The finite field to use.</param>
        /// <param name="coeffA">The first coefficient of the elliptic curve.</param>
        /// <param name="coeffB">The second coefficient of the elliptic curve.</param>
        /// <param name="seed">The seed.</param>
        public EcCurve(ICounted field, BigNumber coeffA, BigNumber coeffB, byte[] seed) {
            if (field == null) {
                throw new System.NullReferenceException("field is null");
            }
            if (coeffA == null) {
                throw new System.NullReferenceException("first coefficient is null");
            }
            if (coeffB == null) {
                throw new System.NullReferenceException("second coefficient is null");
            }
            // Coefficients are range-checked only over a PrimeField; other field types accept any
            // value.
            CheckCoefficient(field, coeffA, "first coefficient");
            CheckCoefficient(field, coeffB, "second coefficient");

            finiteField = field;
            firstCoefficient = coeffA;
            secondCoefficient = coeffB;
            // The seed is stored through StringUtil._ecb; a null seed stays null.
            if (seed != null) {
                seedBytes = StringUtil._ecb(seed);
            }
        }

        /// <summary>
        /// Returns the field for this curve.
        /// </summary>
        /// <returns>The field for this curve.</returns>
        public ICounted GetField() {
            return finiteField;
        }

        /// <summary>
        /// Returns the first coefficient for this curve.
        /// </summary>
        /// <returns>The first coefficient for this curve.</returns>
        public BigNumber GetCoefficientA() {
            return firstCoefficient;
        }

        /// <summary>
        /// Returns the second coefficient for this curve.
        /// </summary>
        /// <returns>The second coefficient for this curve.</returns>
        public BigNumber GetCoefficientB() {
            return secondCoefficient;
        }

        /// <summary>
        /// Returns the seed for this curve.
        /// </summary>
        /// <returns>The seed for this curve.</returns>
        public byte[] GetSeed() {
            // The seed is returned through StringUtil._ecb as well; a curve without a seed returns
            // null.
            if (seedBytes != null) {
                return StringUtil._ecb(seedBytes);
            }
            return null;
        }

        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            if (this == obj) {
                return true;
            }
            if (obj.GetType() != this.GetType()) {
                return false;
            }
            EcCurve otherCurve = (EcCurve)obj;
            return finiteField.Equals(otherCurve.finiteField) &&
                firstCoefficient.Equals(otherCurve.firstCoefficient) &&
                secondCoefficient.Equals(otherCurve.secondCoefficient) &&
                System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(seedBytes, otherCurve.seedBytes);
        }

        /// <summary>
        /// The shifts weight the field and coefficients differently. The seed adds only its length,
        /// or 0 when it is absent.
        /// </summary>
        public override int GetHashCode() {
            return (finiteField.GetHashCode() << 6) +
                (firstCoefficient.GetHashCode() << 4) +
                (secondCoefficient.GetHashCode() << 2) +
                (seedBytes == null ? 0 : seedBytes.Length);
        }

        /// <summary>
        /// Checks whether the given coefficient is reduced by the given field.
        /// </summary>
        /// <parameter name="field">The field to reduce by.</parameter>
        /// <parameter name="coefficient">The coefficient to check.</parameter>
        /// <parameter name="name">Indicates which coefficient (first or second) this is.</parameter>
        /// <exception cref="System.ArgumentException">If the coefficient was not reduced by the field.</exception>
        private static void CheckCoefficient(ICounted field, BigNumber coefficient, string name) {
            // Over GF(p), each coefficient must satisfy 0 <= c < p; the comparison must return 1,
            // meaning p is greater.
            if (field is PrimeField) {
                if (((PrimeField)field).GetPrime().CompareTo(coefficient) != 1) {
                    throw new System.ArgumentException(name + " is too large");
                }
                if (coefficient.Signum() < 0) {
                    throw new System.ArgumentException(name + " is negative");
                }
            }
        }
    }
}
