using System;
namespace PdfSigning {

	/// <summary>
	/// Finite prime field.
	/// </summary>
	internal class PrimeField : ICounted {

        private BigNumber prime;

        /// <summary>
        /// Creates a new finite prime field over the given modulus.
        /// </summary>
        /// <param name="p">The prime modulus.</param>
        public PrimeField(BigNumber p) {
            if (p == null) {
                throw new System.NullReferenceException("P is null");
            }
            if (p.Signum() != 1) {
                throw new System.ArgumentException("P is not positive");
            }
            prime = p;
        }

        /// <summary>
        /// Returns the size of this field.
        /// </summary>
        /// <returns>The size of this field.</returns>
        public int GetCount() {
            // The size returned is whatever BitLength reports for p.
            return prime.BitLength();
        }

        /// <summary>
        /// Returns the prime P representing this field.
        /// </summary>
        /// <returns>The representation of this field.</returns>
        public BigNumber GetPrime() {
            return prime;
        }

        /// <summary>
        /// Returns true if this field is identical to another field.
        /// </summary>
        /// <param name="obj">The object to check this field against.</param>
        /// <returns>True if the given object is identical to this field.</returns>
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
            // Fields are equal when their moduli are equal.
            return prime.Equals(((PrimeField)obj).prime);
        }

        /// <summary>
        /// Returns the hash code for this field.
        /// </summary>
        /// <returns>The hash code for this field.</returns>
        public override int GetHashCode() {
            return prime.GetHashCode();
        }
    }
}
