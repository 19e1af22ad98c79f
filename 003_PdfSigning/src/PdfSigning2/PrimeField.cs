/*
 * Describes a prime field by its prime, which must be non-null and positive. EcCurve uses it to
 * bound coefficients. Two fields are equal when their primes are equal, and the hash comes from
 * the prime alone to match.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// Represents a Fp galois field.
    /// </summary>
    internal class PrimeField : ILengthProvider
    {
        public PrimeField(BigNumber fieldQ)
        {
            if (fieldQ == null)
            {
                throw new NullReferenceException("P is null");
            }
            if (fieldQ.Signum() != 1)
            {
                throw new ArgumentException("P is not positive");
            }

            _prime = fieldQ;
        }

        /// <summary>
        /// Returns the bit length of the prime. For example, 23 is binary 10111, which gives 5.
        /// </summary>
        public int GetCount()
        {
            return _prime.BitLength();
        }

        public BigNumber GetPrime()
        {
            return _prime;
        }

        #region Object overrides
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
            return _prime.Equals(((PrimeField)obj)._prime);
        }

        public override int GetHashCode()
        {
            return _prime.GetHashCode();
        }
        #endregion

        private BigNumber _prime;
    }
}
