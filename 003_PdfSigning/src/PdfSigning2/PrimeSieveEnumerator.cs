/*
 * Walks the sequence start, start + step, … up to a limit and returns only the values that no
 * prime in a small table divides. BuildSieve marks the divisible positions in a window of up to
 * 32768 terms. NextCandidate returns the unmarked terms in order, moves the window forward by its
 * length when it runs out, and returns null once the window passes the limit.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PdfSigning2 {
	internal class PrimeSieveEnumerator {
		private BigNumber current;
		private BigNumber limit;
		private BigNumber step;
		private int position;
		private int[] primes;
		private bool[] sieve;

		private const int PrimeCount = 3511;
		private const int MaxPrime = 32719;
		private const int MaxSieveSize = 32768;

		public PrimeSieveEnumerator(BigNumber start, BigNumber end, BigNumber increment) {
			primes = new int[PrimeCount];
			current = start;
			limit = end;
			step = increment;
			position = 0;
			GeneratePrimes();
			BuildSieve();
		}
		private void GeneratePrimes() {
			int i = 1, j = 0, k = 0;
			// Entry 0 holds 1, and trial division only tests indexes from 1 onward, capped at the
			// first 53 odd primes.
			primes[j++] = 1;
			for (int p = 3; p <= MaxPrime; p += 2) {
				k = 1;
				while (k < i && p % primes[k] != 0) k++;
				if (k == i) {
					primes[j] = p;
					i = (54 < j ? 54 : j);
					j++;
				}
			}
		}
		public BigNumber NextCandidate() {
			for (int i = position; i < sieve.Length; i++) {
				if (!sieve[i]) { position = i; break; }
			}
			if (position == sieve.Length) {
				current = current.Sum(step.Times(BigNumber.FromInt64(sieve.Length)));
				if (current.CompareWith(limit) > 0) return null;
				position = 0; BuildSieve(); return NextCandidate();
			}
			position++;
			return current.Sum(step.Times(BigNumber.FromInt64(position - 1)));
		}
		private void BuildSieve() {
			if (step.Equals(BigNumber.ZeroNumber)) {
				throw new CryptographicException("m_Step should not be ZERO.");
			}
			// Calculate the bit count, using only the lower 32 bits
			int _bit_cnt = limit.Minus(current).DividedBy(step).Sum(BigNumber.OneNumber).LowInt32();
			_bit_cnt = (_bit_cnt < MaxSieveSize) ? _bit_cnt : MaxSieveSize;
			sieve = new bool[_bit_cnt];
			for (int i = 0; i < PrimeCount; i++) {
				BigNumber stepInverse = step.ModInverseOrZero(BigNumber.FromInt64(primes[i]));
				MarkMultiples(sieve, primes[i], current, step, stepInverse.LowInt32());
			}
		}
		private void MarkMultiples(bool[] sieveBits, int prime, BigNumber start, BigNumber increment, int inverse) {
			if (inverse > 0) {
				BigNumber modBN = start.Reduce(BigNumber.FromInt64(prime));
				// j is the first index where current + j·step is a multiple of prime. For prime 3,
				// start 10, step 1 and inverse 1: (3 − 1)·1 % 3 = 2, which is value 12.
				int j = ((prime - modBN.LowInt32()) * inverse) % prime;
				// When start fits in one word and that first hit equals the prime itself, marking
				// begins one prime later, so the prime stays unmarked.
				if ((start.SizeInBits() + 31) / 32 <= 1 && start.Sum(increment.Times(BigNumber.FromInt64(j))).LowInt32() == prime)
					j += prime;
				while (j < sieve.Length) {
					sieveBits[j] = true;
					j += prime;
				}
			}
		}
	}
}
