/*
 * Walks the sequence start, start + increment, and so on up to end, returning only terms with no
 * small odd prime factor. It sieves a window of at most 32768 terms at a time: BuildSieve marks
 * the multiples of each small prime, and NextCandidate hands out the unmarked terms in order. When
 * a window is used up, it moves current past it and sieves again. It returns null once current
 * passes end.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class PrimeCandidateGenerator {
			//
			// private constants
			//
		private const int SmallPrimeCount = 3511;
		private const int MaxSmallPrime = 32719;
		private const int MaxSieveSize = 32768;

			//
			// private variables
			//
		private BigNumber current;
		private BigNumber limit;
		private BigNumber step;
		private int sieveIndex;
		private int[] smallPrimes;
		private bool[] sieveTable;

			//
			// public constructors
			//
		public PrimeCandidateGenerator(BigNumber start, BigNumber end, BigNumber increment)
		{
			smallPrimes = new int[SmallPrimeCount];
			current = start;
			limit = end;
			step = increment;
			sieveIndex = 0;
			GenerateSmallPrimes();
			BuildSieve();
		}

			//
			// private methods
			//
		private void GenerateSmallPrimes()
		{   // Generate small primes up to 32719, except 2
			int divisorCount = 1;
			int count = 0;
			int divisor = 0;
			// Index 0 holds 1 rather than a prime, and trial division starts at index 1 so the 1
			// never acts as a divisor.
			smallPrimes[count++] = 1;

			for (int i = 3; i <= MaxSmallPrime; i += 2)
			{
				divisor = 1;
				while (divisor < divisorCount)
				{
					if ((i % smallPrimes[divisor]) == 0)
					{
						break;
					}
					divisor++;
				}

				if (divisor == divisorCount)
				{
					smallPrimes[count] = i;
					// Once enough primes exist, this caps trial division at smallPrimes[1..53].
					// Before that the cap trails the count by one, so 5 is stored with no divisor
					// tested.
					divisorCount = (54 < count) ? 54 : count;
					count++;
				}
			}
		}

		public BigNumber NextCandidate()
		{
			int i;
			for (i = sieveIndex; i < sieveTable.Length; i++)
			{
				if (!sieveTable[i])
				{
					sieveIndex = i;
					break;
				}
			}

			if (i == sieveTable.Length)
			{
				// When the window is exhausted, current jumps ahead by step times the window size.
				// For example, start 101, step 2 and a window of 51 move current to 203, which is
				// past a limit of 201, so the call returns null.
				current = current.Sum(step.Times(BigNumber.FromInt64(sieveTable.Length)));
				if (current.CompareTo(limit) > 0)
				{
					return null;
				}
				else
				{
					sieveIndex = 0;
					BuildSieve();
					return NextCandidate();
				}
			}
			else
			{
				sieveIndex++;
				// Returns the term at the unmarked index. sieveIndex already points past it, so
				// the next call resumes after it.
				return current.Sum(step.Times(BigNumber.FromInt64(sieveIndex - 1)));
			}
		}

		private void BuildSieve()
		{
			if (step.Equals(BigNumber.ZeroNumber))
			{
				throw new CryptographicException("m_Step should not be ZERO.");
			}

			// The window holds the terms from current to limit inclusive, capped at MaxSieveSize.
			// For example, current 101, limit 201 and step 2 give 51 terms.
			int size = limit.Subtract(current).DividedBy(step).Sum(BigNumber.OneNumber).LowInt32();
			size = size < MaxSieveSize ? size : MaxSieveSize;
			sieveTable = new bool[size];
			BigNumber inverse;

			for (int i = 0; i < SmallPrimeCount; i++)
			{
				inverse = step.ModInverseOrZero(BigNumber.FromInt64(smallPrimes[i]));
				SieveWithPrime(sieveTable, smallPrimes[i], current, step, inverse.LowInt32());
			}

		}

		private void SieveWithPrime(bool[] sieve, int p, BigNumber start, BigNumber increment, int stepInverse)
		{
			if (stepInverse > 0)
			{
				BigNumber remainder = start.Mod(BigNumber.FromInt64(p));
				// Finds the first k with current + k * step ≡ 0 (mod p). For start 10, step 2 and
				// p 3, the remainder is 1 and the inverse of 2 is 2, so k = 2 * 2 % 3 = 1 and the
				// term 12 is struck first.
				int index = (p - remainder.LowInt32()) * stepInverse % p;

				// When start fits in one 32-bit word and the first struck term equals p itself,
				// striking begins one period later so p is not discarded. For example, start 3,
				// step 2 and p 3 move k from 0 to 3.
				if ((((start.BitLength() + 31) / 32) <= 1) && start.Sum(increment.Times(BigNumber.FromInt64(index))).LowInt32() == p)
				{
					index += p;
				}

				while (index < sieveTable.Length)
				{
					// true marks a term with a small factor, and NextCandidate returns only the
					// false entries.
					sieve[index] = true;
					index += p;
				}
			}
		}
    }
}
