/*
 * Elliptic-curve arithmetic on multiword BigNumber2 values, in two families. The first works
 * modulo a number n: word-folding reductions chosen by the integer e, modular add, subtract,
 * halve, inverse and square root, and point doubling, addition and double-and-add scalar
 * multiplication in two-coordinate and three-coordinate form. The second works in binary
 * polynomial fields: XOR addition, shift-and-XOR multiplication, table-based spreading,
 * fixed-shape reductions, inversion, quadratic solving and the matching point and scalar routines.
 * Routines write results into ref or output arguments and overwrite any extra BigNumber2 arguments
 * as scratch, so a live value must never be passed in a scratch slot. Most point routines mark the
 * point at infinity with Length 0 in the first coordinate and test that first. Helpers at the end
 * turn values into fixed-width big-endian bytes and build or read back reduction polynomials.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	/// <summary>
	/// Math
	/// </summary>
	internal class BinaryFieldOps
	{
		#region sec modular operatoin'step pack

		/// <summary>
		/// Reduces the double-length value in a modulo b without division. Words 6 to 11 are folded
		/// back onto the low six words by three additions in the fixed pattern below, b is then
		/// subtracted while the sum is greater than b, and the method ends by calling CopyFrom from
		/// r into a. r and u are scratch and are overwritten. a.Words must have room for 12 words;
		/// words from a.Length up are zeroed so stale data above the value cannot enter the sums.
		/// </summary>
		public static void MultiplyWords6(BigNumber2 a, BigNumber2 b, BigNumber2 r, BigNumber2 u)
		{
			int i = a.Length;
			// clear the unused high words
			for (; i < 12; i++)
			{
				a.Words[i] = 0;
			}

			// r starts as the low six words, and its Length is fixed at 6 so that BigNumber2.Add
			// sees the full block even when its top words are zero.
			r.Words[0] = a.Words[0];
			r.Words[1] = a.Words[1];
			r.Words[2] = a.Words[2];
			r.Words[3] = a.Words[3];
			r.Words[4] = a.Words[4];
			r.Words[5] = a.Words[5];
			r.Length = 6;

			// First fold: words 6 and 7 appear twice, at word offsets 0 and 2, and u's length is 4
			// so only those four words take part in the add.
			u.Words[0] = a.Words[6];
			u.Words[1] = a.Words[7];
			u.Words[2] = a.Words[6];
			u.Words[3] = a.Words[7];
			u.Length = 4;
			BigNumber2.Add(r, u, r);

			// Second fold: words 8 and 9 at offsets 2 and 4. Words 0 and 1 of u must be cleared,
			// because the previous fold left data there.
			u.Words[0] = 0;
			u.Words[1] = 0;
			u.Words[2] = a.Words[8];
			u.Words[3] = a.Words[9];
			u.Words[4] = a.Words[8];
			u.Words[5] = a.Words[9];
			u.Length = 6;
			BigNumber2.Add(r, u, r);

			// Third fold: words 10 and 11 repeated at offsets 0, 2 and 4.
			u.Words[0] = a.Words[10];
			u.Words[1] = a.Words[11];
			u.Words[2] = a.Words[10];
			u.Words[3] = a.Words[11];
			u.Words[4] = a.Words[10];
			u.Words[5] = a.Words[11];
			u.Length = 6;
			BigNumber2.Add(r, u, r);

			// adj if needed
			i = r.Length - 1;;
			// Drops leading zero words from r, keeping at least one, so that the comparison with b
			// sees r's real size whatever length the additions left.
			for (; i > 0 && r.Words[i] == 0; i--)
			{
			}
			r.Length = i + 1;

			while (BigNumber2.IsGreater(r, b))
			{
				BigNumber2.Subtract(r, b, r); // subtract m if necessary
			}

			BigNumber2.CopyFrom(ref a, r);
			return;
		}

		/// <summary>
		/// Same fold-and-reduce scheme over 14 input words with a seven-word result. Two folds are
		/// added and two are subtracted, then b is subtracted while r exceeds it. Before each
		/// subtraction u's leading zero words are trimmed, and when u is larger than r, b is first
		/// added to r. This keeps the word-level subtraction from going below zero and leaves the
		/// value unchanged modulo b. a needs room for 14 words.
		/// </summary>
		public static void MultiplyWords7(BigNumber2 a, BigNumber2 b, BigNumber2 r, BigNumber2 u)
		{
			int i = a.Length;
			// clear the unused high words
			for (; i < 14; i++)
			{
				a.Words[i] = 0;
			}

			// Both lengths are fixed at 7 so the two additions act on full seven-word blocks.
			r.Length = 7;
			u.Length = 7;

			r.Words[0] = a.Words[0];
			r.Words[1] = a.Words[1];
			r.Words[2] = a.Words[2];
			r.Words[3] = a.Words[3];
			r.Words[4] = a.Words[4];
			r.Words[5] = a.Words[5];
			r.Words[6] = a.Words[6];

			// Added fold: words 7 to 10 at offsets 3 to 6, with the low three words of u zero.
			u.Words[0] = 0;
			u.Words[1] = 0;
			u.Words[2] = 0;
			u.Words[3] = a.Words[7];
			u.Words[4] = a.Words[8];
			u.Words[5] = a.Words[9];
			u.Words[6] = a.Words[10];
			BigNumber2.Add(r, u, r);

			// Words 0 to 2 of u are still zero from the block above; only offsets 3 to 6 are
			// rewritten, giving words 11 to 13 at offsets 3 to 5.
			u.Words[3] = a.Words[11];
			u.Words[4] = a.Words[12];
			u.Words[5] = a.Words[13];
			u.Words[6] = 0;
			BigNumber2.Add(r, u, r);

			// First subtracted fold: words 7 to 13 in place order at offsets 0 to 6.
			u.Words[0] = a.Words[7];
			u.Words[1] = a.Words[8];
			u.Words[2] = a.Words[9];
			u.Words[3] = a.Words[10];
			u.Words[4] = a.Words[11];
			u.Words[5] = a.Words[12];
			u.Words[6] = a.Words[13];

			// adj if needed
			i = u.Length - 1;;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			// If u exceeds r, adding b first keeps r − u non-negative. Example: r = 3, u = 5, b =
			// 11 gives 14 − 5 = 9, which is 3 − 5 modulo 11.
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r); // r -= u

			// Second subtracted fold: words 11 to 13 at offsets 0 to 2. The trim starts at index 2
			// because words 3 to 6 were just set to zero.
			u.Words[0] = a.Words[11];
			u.Words[1] = a.Words[12];
			u.Words[2] = a.Words[13];
			u.Words[3] = 0;
			u.Words[4] = 0;
			u.Words[5] = 0;
			u.Words[6] = 0;

			// adj if needed
			i = 2;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// do while r >= p
			i = r.Length - 1;;
			for (; i > 0 && r.Words[i] == 0; i--)
			{
			}
			// Final trim so the loop below compares r with b at its real length.
			r.Length = i + 1;
			while (BigNumber2.IsGreater(r, b))
			{
				BigNumber2.Subtract(r, b, r); // r -= p
			}

			BigNumber2.CopyFrom(ref a, r);
		}

		/// <summary>
		/// Same fold-and-reduce scheme over 16 input words with an eight-word result. Four folds
		/// are added, two of them twice, which doubles those terms. Four folds are subtracted, each
		/// with the add-b guard before it, and finally b is subtracted while r exceeds it. r and u
		/// are scratch, and a needs room for 16 words.
		/// </summary>
		public static void MultiplyWords8(BigNumber2 a, BigNumber2 b, BigNumber2 r, BigNumber2 u)
		{
			int i = a.Length;
			// clear the unused high words
			for (; i < 16; i++)
			{
				a.Words[i] = 0;
			}

			r.Length = 8;
			u.Length = 8;

			r.Words[0] = a.Words[0];
			r.Words[1] = a.Words[1];
			r.Words[2] = a.Words[2];
			r.Words[3] = a.Words[3];
			r.Words[4] = a.Words[4];
			r.Words[5] = a.Words[5];
			r.Words[6] = a.Words[6];
			r.Words[7] = a.Words[7];

			// This fold is added twice. u's length stays 8 from the setting above through all six
			// additions.
			u.Words[0] = 0;
			u.Words[1] = 0;
			u.Words[2] = 0;
			u.Words[3] = a.Words[11];
			u.Words[4] = a.Words[12];
			u.Words[5] = a.Words[13];
			u.Words[6] = a.Words[14];
			u.Words[7] = a.Words[15];
			BigNumber2.Add(r, u, r);
			BigNumber2.Add(r, u, r);

			// Second doubled fold: words 12 to 15 at offsets 3 to 6.
			u.Words[0] = 0;
			u.Words[1] = 0;
			u.Words[2] = 0;
			u.Words[3] = a.Words[12];
			u.Words[4] = a.Words[13];
			u.Words[5] = a.Words[14];
			u.Words[6] = a.Words[15];
			u.Words[7] = 0;
			BigNumber2.Add(r, u, r);
			BigNumber2.Add(r, u, r);

			// Single-weight added folds; the next one also places word 13 at offset 6 and word 8
			// at offset 7.
			u.Words[0] = a.Words[8];
			u.Words[1] = a.Words[9];
			u.Words[2] = a.Words[10];
			u.Words[3] = 0;
			u.Words[4] = 0;
			u.Words[5] = 0;
			u.Words[6] = a.Words[14];
			u.Words[7] = a.Words[15];
			BigNumber2.Add(r, u, r);

			u.Words[0] = a.Words[9];
			u.Words[1] = a.Words[10];
			u.Words[2] = a.Words[11];
			u.Words[3] = a.Words[13];
			u.Words[4] = a.Words[14];
			u.Words[5] = a.Words[15];
			u.Words[6] = a.Words[13];
			u.Words[7] = a.Words[8];
			BigNumber2.Add(r, u, r);

			// From here each fold is subtracted: trim u, add b to r if u is larger, then subtract.
			u.Words[0] = a.Words[11];
			u.Words[1] = a.Words[12];
			u.Words[2] = a.Words[13];
			u.Words[3] = 0;
			u.Words[4] = 0;
			u.Words[5] = 0;
			u.Words[6] = a.Words[8];
			u.Words[7] = a.Words[10];

			// adj if needed
			i = 7;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// Fold words 12 to 15 at offsets 0 to 3, with words 9 and 11 at offsets 6 and 7.
			u.Words[0] = a.Words[12];
			u.Words[1] = a.Words[13];
			u.Words[2] = a.Words[14];
			u.Words[3] = a.Words[15];
			u.Words[4] = 0;
			u.Words[5] = 0;
			u.Words[6] = a.Words[9];
			u.Words[7] = a.Words[11];

			// adj if needed
			i = 7;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// Fold words 13 to 15, then 8 to 10, with word 12 at the top.
			u.Words[0] = a.Words[13];
			u.Words[1] = a.Words[14];
			u.Words[2] = a.Words[15];
			u.Words[3] = a.Words[8];
			u.Words[4] = a.Words[9];
			u.Words[5] = a.Words[10];
			u.Words[6] = 0;
			u.Words[7] = a.Words[12];

			// adj if needed
			i = 7;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// Fold words 14 and 15, words 9 to 11 at offsets 3 to 5, and word 13 at the top.
			u.Words[0] = a.Words[14];
			u.Words[1] = a.Words[15];
			u.Words[2] = 0;
			u.Words[3] = a.Words[9];
			u.Words[4] = a.Words[10];
			u.Words[5] = a.Words[11];
			u.Words[6] = 0;
			u.Words[7] = a.Words[13];

			// adj if needed
			i = 7;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// reduce r < p
			i = r.Length - 1;;
			for (; i > 0 && r.Words[i] == 0; i--)
			{
			}
			r.Length = i + 1;
			while (BigNumber2.IsGreater(r, b))
			{
				BigNumber2.Subtract(r, b, r);	// r -= p
			}

			BigNumber2.CopyFrom(ref a, r);
		}

		/// <summary>
		/// Fold-and-reduce over 24 input words with a twelve-word result. The first fold is added
		/// twice, five more are added once, and three are subtracted with the same add-b guard;
		/// then b is subtracted while r exceeds it. Several blocks rewrite only some words of u and
		/// rely on the values the previous block left there, so the order of the blocks matters
		/// when any of them is edited.
		/// </summary>
		public static void MultiplyWords12(BigNumber2 a, BigNumber2 b, BigNumber2 r, BigNumber2 u)
		{
			int i = a.Length;
			// clear the unused high words
			for (; i < 24; i++)
			{
				a.Words[i] = 0;
			}

			r.Length = 12;
			u.Length = 12;

			r.Words[0] = a.Words[0];
			r.Words[1] = a.Words[1];
			r.Words[2] = a.Words[2];
			r.Words[3] = a.Words[3];
			r.Words[4] = a.Words[4];
			r.Words[5] = a.Words[5];
			r.Words[6] = a.Words[6];
			r.Words[7] = a.Words[7];
			r.Words[8] = a.Words[8];
			r.Words[9] = a.Words[9];
			r.Words[10] = a.Words[10];
			r.Words[11] = a.Words[11];

			// Doubled fold: words 21 to 23 at offsets 4 to 6, zero elsewhere.
			u.Words[0] = 0;
			u.Words[1] = 0;
			u.Words[2] = 0;
			u.Words[3] = 0;
			u.Words[4] = a.Words[21];
			u.Words[5] = a.Words[22];
			u.Words[6] = a.Words[23];
			u.Words[7] = 0;
			u.Words[8] = 0;
			u.Words[9] = 0;
			u.Words[10] = 0;
			u.Words[11] = 0;
			BigNumber2.Add(r, u, r);
			BigNumber2.Add(r, u, r);

			// Words 12 to 23 added in place order.
			u.Words[0] = a.Words[12];
			u.Words[1] = a.Words[13];
			u.Words[2] = a.Words[14];
			u.Words[3] = a.Words[15];
			u.Words[4] = a.Words[16];
			u.Words[5] = a.Words[17];
			u.Words[6] = a.Words[18];
			u.Words[7] = a.Words[19];
			u.Words[8] = a.Words[20];
			u.Words[9] = a.Words[21];
			u.Words[10] = a.Words[22];
			u.Words[11] = a.Words[23];
			BigNumber2.Add(r, u, r);			// r += u

			// Rotated copy: words 21 to 23 at offsets 0 to 2, followed by words 12 to 20.
			u.Words[0] = a.Words[21];
			u.Words[1] = a.Words[22];
			u.Words[2] = a.Words[23];
			u.Words[3] = a.Words[12];
			u.Words[4] = a.Words[13];
			u.Words[5] = a.Words[14];
			u.Words[6] = a.Words[15];
			u.Words[7] = a.Words[16];
			u.Words[8] = a.Words[17];
			u.Words[9] = a.Words[18];
			u.Words[10] = a.Words[19];
			u.Words[11] = a.Words[20];
			BigNumber2.Add(r, u, r);

			// Word 23 at offset 1, word 20 at offset 3, then words 12 to 19 at offsets 4 to 11.
			u.Words[0] = 0;
			u.Words[1] = a.Words[23];
			u.Words[2] = 0;
			u.Words[3] = a.Words[20];
			u.Words[4] = a.Words[12];
			u.Words[5] = a.Words[13];
			u.Words[6] = a.Words[14];
			u.Words[7] = a.Words[15];
			u.Words[8] = a.Words[16];
			u.Words[9] = a.Words[17];
			u.Words[10] = a.Words[18];
			u.Words[11] = a.Words[19];
			BigNumber2.Add(r, u, r);

			// Words 0 and 2 are not written and keep the zeros from the previous block, so u is
			// words 20 to 23 at offsets 4 to 7 and zero elsewhere.
			u.Words[1] = 0;
			u.Words[3] = 0;
			u.Words[4] = a.Words[20];
			u.Words[5] = a.Words[21];
			u.Words[6] = a.Words[22];
			u.Words[7] = a.Words[23];
			u.Words[8] = 0;
			u.Words[9] = 0;
			u.Words[10] = 0;
			u.Words[11] = 0;
			BigNumber2.Add(r, u, r);

			// Words 1 and 2 keep the zeros written above, so u is word 20 at offset 0 and words 21
			// to 23 at offsets 3 to 5.
			u.Words[0] = a.Words[20];
			u.Words[3] = a.Words[21];
			u.Words[4] = a.Words[22];
			u.Words[5] = a.Words[23];
			u.Words[6] = 0;
			u.Words[7] = 0;
			u.Words[8] = 0;
			u.Words[9] = 0;
			u.Words[10] = 0;
			u.Words[11] = 0;
			BigNumber2.Add(r, u, r);

			// First subtracted fold: word 23 at offset 0, then words 12 to 22.
			u.Words[0] = a.Words[23];
			u.Words[1] = a.Words[12];
			u.Words[2] = a.Words[13];
			u.Words[3] = a.Words[14];
			u.Words[4] = a.Words[15];
			u.Words[5] = a.Words[16];
			u.Words[6] = a.Words[17];
			u.Words[7] = a.Words[18];
			u.Words[8] = a.Words[19];
			u.Words[9] = a.Words[20];
			u.Words[10] = a.Words[21];
			u.Words[11] = a.Words[22];

			// adj if needed
			i = 11;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// Second subtracted fold: words 20 to 23 at offsets 1 to 4.
			u.Words[0] = 0;
			u.Words[1] = a.Words[20];
			u.Words[2] = a.Words[21];
			u.Words[3] = a.Words[22];
			u.Words[4] = a.Words[23];
			u.Words[5] = 0;
			u.Words[6] = 0;
			u.Words[7] = 0;
			u.Words[8] = 0;
			u.Words[9] = 0;
			u.Words[10] = 0;
			u.Words[11] = 0;

			// adj if needed
			i = 11;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// Word 0 keeps the zero written in the previous block, so this fold is word 23 at
			// offsets 3 and 4.
			u.Words[1] = 0;
			u.Words[2] = 0;
			u.Words[3] = a.Words[23];
			u.Words[4] = a.Words[23];
			u.Words[5] = 0;
			u.Words[6] = 0;
			u.Words[7] = 0;
			u.Words[8] = 0;
			u.Words[9] = 0;
			u.Words[10] = 0;
			u.Words[11] = 0;

			// adj if needed
			i = 11;
			for (; i > 0 && u.Words[i] == 0; i--)
			{
			}
			u.Length = i + 1;
			if (BigNumber2.IsGreater(u, r))
			{
				BigNumber2.Add(r, b, r);
			}
			BigNumber2.Subtract(r, u, r);

			// do while r >= p
			i = r.Length - 1;;
			for (; i > 0 && r.Words[i] == 0; i--)
			{
			}
			r.Length = i + 1;
			while (BigNumber2.IsGreater(r, b))
			{
				BigNumber2.Subtract(r, b, r); // r -= p
			}

			BigNumber2.CopyFrom(ref a, r);
		}

		/// <summary>
		/// Reduces x modulo b by splitting it at bit 521, which is 16 whole words plus 9 bits. The
		/// part from bit 521 up is moved into r, x keeps its low 521 bits, the two are added, and b
		/// is subtracted while x exceeds it. Unlike the other folds it works in place on x, and r
		/// is its only scratch; x.Words needs room for 35 words.
		/// </summary>
		public static void MultiplyWords17(BigNumber2 x, BigNumber2 b, BigNumber2 r)
		{
			int i = x.Length;
			// clear the unused high words
			for (; i < 35; i++)
			{
				x.Words[i] = 0;
			}

			r.Length = 17;
			for (i = 0; i < 17; i++)
			{
				// Word i of r takes bits 9 to 31 of word i+16 as its low 23 bits and bits 0 to 8
				// of word i+17 as its top 9 bits, so r is x shifted right by 521 bits. For
				// example, i = 0 reads words 16 and 17.
				r.Words[i] = (x.Words[i + 16] >> 9) | (x.Words[i + 17] << 23);
			}

			// Keeps only the low 9 bits of word 16 and clears words 17 to 33, leaving the low 521
			// bits of x.
			x.Words[16] = x.Words[16] & 0x01ff;
			for (i = 17; i < 34; i++)
			{
				x.Words[i] = 0;
			}

			x.Length = 17;
			// The sum can carry past word 16, so the trim below sets the length from whatever Add
			// left.
			BigNumber2.Add(x, r, x);

			// adj if needed
			i = x.Length - 1;;
			for (; i > 0 && x.Words[i] == 0; i--)
			{
			}
			x.Length = i + 1;
			while (BigNumber2.IsGreater(x, b))
			{
				BigNumber2.Subtract(x, b, x); // do subtraction while not less than p
			}

		}

		#endregion

		#region shift modula

		/// <summary>
		/// Reduces a binary polynomial of up to 11 words to 163 bits (words 0 to 4 plus the low 3
		/// bits of word 5) by XOR-folding shifted copies of each high word into lower words; the
		/// result has Length 6. Words 6 to 10 are read whatever r.Length says, so they must hold
		/// product bits or zero.
		/// </summary>
		public static void ReduceGf2m163(BigNumber2 r)
		{
			int i;
			uint z;
			// do top word
			for (i = 10; i >= 6; i--)
			{
				z = r.Words[i];
				r.Words[i - 6] = r.Words[i - 6] ^ (z << 29);
				r.Words[i - 5] = r.Words[i - 5] ^ (z << 4) ^ (z << 3) ^ z ^ (z >> 3);
				r.Words[i - 4] = r.Words[i - 4] ^ (z >> 28) ^ (z >> 29);
			}

			// do word boundary word
			z = r.Words[5] >> 3;
			r.Words[0] = r.Words[0] ^ (z << 7) ^ (z << 6) ^ (z << 3) ^ z;
			r.Words[1] = r.Words[1] ^ (z >> 25) ^ (z >> 26);
			r.Words[5] = r.Words[5] & 0x00000007;

			// set unused to 0
			for (i = 6; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = 6;
		}

		/// <summary>
		/// Same folding for 233 bits: words 8 to 15 fold into words i−8, i−7, i−5 and i−4. Then the
		/// bits of word 7 above its low 9 (7·32 + 9 = 233) fold into words 0, 2 and 3, giving an
		/// eight-word result.
		/// </summary>
		public static void ReduceGf2m233(BigNumber2 r)
		{
			int i;
			uint z;
			// do top word
			for (i = 15; i >= 8; i--)
			{
				z = r.Words[i];
				r.Words[i - 8] = r.Words[i - 8] ^ (z << 23);
				r.Words[i - 7] = r.Words[i - 7] ^ (z >> 9);
				r.Words[i - 5] = r.Words[i - 5] ^ (z << 1);
				r.Words[i - 4] = r.Words[i - 4] ^ (z >> 31);
			}

			// do word boundary word
			z = r.Words[7] >> 9;
			r.Words[0] = r.Words[0] ^ z;
			r.Words[2] = r.Words[2] ^ (z << 10);
			r.Words[3] = r.Words[3] ^ (z >> 22);
			r.Words[7] = r.Words[7] & 0x000001ff;

			// set unused to 0
			for (i = 8; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = 8;
		}

		/// <summary>
		/// Same folding for 283 bits: words 9 to 17 fold into words i−9 and i−8, and word 8 keeps
		/// 27 bits (8·32 + 27 = 283), giving a nine-word result. Folding word 17 writes word 9,
		/// which is handled later in the loop.
		/// </summary>
		public static void ReduceGf2m283(BigNumber2 r)
		{
			int i;
			uint z;
			// do top word
			for (i = 17; i >= 9; i--)
			{
				z = r.Words[i];
				r.Words[i - 9] = r.Words[i - 9] ^ (z << 5) ^ (z << 10) ^ (z << 12) ^ (z << 17);
				r.Words[i - 8] = r.Words[i - 8] ^ (z >> 27) ^ (z >> 22) ^ (z >> 20) ^ (z >> 15);
			}

			// do word boundary word
			z = r.Words[8] >> 27;
			r.Words[0] = r.Words[0] ^ z ^ (z << 5) ^ (z << 7) ^ (z << 12);
			r.Words[8] = r.Words[8] & 0x07ffffff;

			// set unused to 0
			for (i = 9; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = 9;
		}

		/// <summary>
		/// Same folding for 409 bits: words 13 to 25 fold into words i−13 to i−10, and word 12
		/// keeps 25 bits (12·32 + 25 = 409), giving a thirteen-word result.
		/// </summary>
		public static void ReduceGf2m409(BigNumber2 r)
		{
			int i;
			uint z;

			// do top word
			for (i = 25; i >= 13; i--)
			{
				z = r.Words[i];
				r.Words[i - 13] = r.Words[i - 13] ^ (z << 7);
				r.Words[i - 12] = r.Words[i - 12] ^ (z >> 25);
				r.Words[i - 11] = r.Words[i - 11] ^ (z << 30);
				r.Words[i - 10] = r.Words[i - 10] ^ (z >> 2);
			}

			// do word boundary word
			z = r.Words[12] >> 25;
			r.Words[0] = r.Words[0] ^ z;
			r.Words[2] = r.Words[2] ^ (z << 23);
			r.Words[12] = r.Words[12] & 0x01ffffff;

			// set unused to 0
			for (i = 13; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = 13;
		}

		/// <summary>
		/// Same folding for 571 bits: words 18 to 35 fold into words i−18 and i−17, and word 17
		/// keeps 27 bits (17·32 + 27 = 571), giving an eighteen-word result.
		/// </summary>
		public static void ReduceGf2m571(BigNumber2 r)
		{
			int i;
			uint z;

			// do top word
			for (i = 35; i >= 18; i--)
			{
				z = r.Words[i];
				r.Words[i - 18] = r.Words[i - 18] ^ (z << 5) ^ (z << 7) ^ (z << 10) ^ (z << 15);
				r.Words[i - 17] = r.Words[i - 17] ^ (z >> 27) ^ (z >> 25) ^ (z >> 22) ^ (z >> 17);
			}

			// do word boundary word
			z = r.Words[17] >> 27;
			r.Words[0] = r.Words[0] ^ z ^ (z << 2) ^ (z << 5) ^ (z << 10);
			r.Words[17] = r.Words[17] & 0x07ffffff;

			// set unused to 0
			for (i = 18; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = 18;
		}
		#endregion

		#region add,subtract,multiply and compare

		/// <summary>
		/// Sets r to zero at b's length; only words below b.Length are cleared, which is enough for
		/// the loops here that are bounded by the modulus length.
		/// </summary>
		public static void SetZero(ref BigNumber2 r, BigNumber2 b)
		{
			r.Length = b.Length;
			for (int i = 0; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
		}

		/// <summary>
		/// set r as the base of multiplicative operation,base = 1;
		/// </summary>
		/// <param name="r"></param>
		/// <param name="b"></param>
		public static void SetOne(ref BigNumber2 r, BigNumber2 b)
		{
			// Word 0 is written even when b.Length is zero; in that case r.Length stays 0.
			r.Length = b.Length;
			r.Words[0] = 1;
			for (int i = 1; i < r.Length; i++)
			{
				r.Words[i] = 0;
			}
		}

		/// <summary>
		/// Sets r to the single-word value b at a's length, with word 0 set to b and words 1 to
		/// Length−1 copied from BigNumber2.Zero. ScalarLadder uses it to build the constant 3.
		/// </summary>
		public static void SetWordAndShift(ref BigNumber2 r, BigNumber2 a, uint b)
		{
			r.Length = a.Length;
			Array.Copy(BigNumber2.Zero.Words, 0, r.Words, 1, r.Length - 1);
			r.Words[0] = b;
		}

		/// <summary>
		/// test whether a == 1 over the length of b
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool IsOne(BigNumber2 a, BigNumber2 b)
		{
			// Word 0 is checked even when b.Length is zero. Words at and above b.Length are
			// ignored, so stale high words do not affect the answer.
			if (a.Words[0] != 1)
				return false;
			for (int i = 1; i < b.Length; i++)
			{
				if (a.Words[i] != 0)
					return false;
			}
			return true;
		}

		public static bool IsZero(BigNumber2 a, BigNumber2 b)
		{
			// With b.Length of zero the loop does not run and any value counts as zero.
			for (int i = 0; i < b.Length; i++)
			{
				if (a.Words[i] != 0)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Squares a modulo b by passing a as both factors. n and np are overwritten as scratch,
		/// and e picks the reduction. Example with b = 7: a = 5 gives 25, which reduces to 4.
		/// </summary>
		public static void MultiplyMod(BigNumber2 a, BigNumber2 b, BigNumber2 n, BigNumber2 np, int e, ref BigNumber2 c)
		{
			MultiplyModCore(a, a, b, n, np, e, ref c);
		}

		/// <summary>
		/// Forms the full product a·b in c and reduces it modulo n through MultiplyByDegree, with
		/// np and w as scratch. The fast reductions clear c up to index 11, 13, 15, 23 or 34
		/// depending on e, so c's word array must reach that far.
		/// </summary>
		public static void MultiplyModCore(BigNumber2 a, BigNumber2 b, BigNumber2 n, BigNumber2 np, BigNumber2 w, int e, ref BigNumber2 c)
		{
			BigNumber2.Multiply(a, b, ref c);
			MultiplyByDegree(ref c, n, np, w, e);
		}

		/// <summary>
		/// Reduces r modulo b. e selects one of five fixed word-folding reductions; any other value
		/// falls back to BigNumber2.Modulo with n as output, which is then copied back into r. n
		/// and np are scratch for the fast paths, and the last one uses only n. Afterwards r is
		/// zero-padded to exactly b.Length words, which the word-wise add, subtract and compare
		/// routines assume.
		/// </summary>
		public static void MultiplyByDegree(ref BigNumber2 r, BigNumber2 b, BigNumber2 n, BigNumber2 np, int e)
		{
			switch (e)
			{
				case (24833):
					MultiplyWords6(r, b, n, np);
					break;
				case (24834):
					MultiplyWords7(r, b, n, np);
					break;
				case (24835):
					MultiplyWords8(r, b, n, np);
					break;
				case (24836):
					MultiplyWords12(r, b, n, np);
					break;
				case (24837):
					MultiplyWords17(r, b, n);
					break;
				default:
					BigNumber2.Modulo(r, b, ref n);
					BigNumber2.CopyFrom(ref r, n);
					break;
			}

			// The fast paths trim leading zero words, so the words between r's trimmed length and
			// b.Length are zeroed here.
			for (int i = r.Length; i < b.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = b.Length;
		}

		/// <summary>
		/// Compares a and b as unsigned numbers over r's word count only, from the top word down,
		/// returning 1, −1 or 0. Both values must be padded to that length. Example with r.Length
		/// 2: a = [5, 1] and b = [9, 1] (word 0 first) differ first at word 0, giving −1.
		/// </summary>
		public static int CompareMagnitude(BigNumber2 a, BigNumber2 b, BigNumber2 r)
		{
			for (int i = r.Length - 1; i >= 0; i--)
			{
				if (a.Words[i] != b.Words[i])
				{
					if (a.Words[i] > b.Words[i])
					{
						return 1;
					}
					return -1;
				}
			}
			return 0;
		}


		/// <summary>
		///exponentiate r = a**b mod n
		/// </summary>
		/// <param name="a">base</param>
		/// <param name="b">exponent</param>
		/// <param name="n">modulo</param>
		/// <param name="r">result</param>
		public static void RemainderModulo(BigNumber2 a, BigNumber2 b, BigNumber2 n, ref BigNumber2 r)
		{
			// ModPow may return fewer words than n, so the loop pads with zeros until the result
			// has n.Length words like every other result here.
			BigNumber2.ModPow(a, b, n, ref r);

			// clear top words
			for (int i = r.Length; i < n.Length; i++)
			{
				r.Words[i] = 0;
			}
			r.Length = n.Length;
		}

		public static void AddModulo(BigNumber2 a, BigNumber2 b, BigNumber2 n, ref BigNumber2 r)
		{
			// Adds a and b modulo n. Both must already be below n, so that one subtraction of n is
			// enough. Words are added in 31-bit halves so the carry out of each 32-bit word can be
			// recovered without a wider type.
			uint x = 0;
			uint y;
			int i;
			// 31 bit algorithm
			for (i = 0; i < n.Length; i++)
			{
				// Example: a word 0xFFFFFFFF plus 1 with no carry gives y = 0x7FFFFFFF + 1 =
				// 0x80000000 and x = 1 + 0 + 1 = 2. The stored word is 0, because bit 0 of x lands
				// in bit 31 and bit 1 falls off, and x >> 1 carries 1 into the next word.
				y = (a.Words[i] & 0x7fffffff) + (b.Words[i] & 0x7fffffff) + x;
				x = (a.Words[i] >> 31) + (b.Words[i] >> 31) + (y >> 31);
				r.Words[i] = (y & 0x7fffffff) | (x << 31);
				x >>= 1;
			}

			// n is subtracted when the sum overflowed the top word or is at least n, which brings
			// it back into 0 to n−1.
			if (x != 0 || (CompareMagnitude(r, n, n) >= 0)) // compare the final overflow
			{
				// now sub m=n
				x = 0;
				// Borrow loop with x as 0 or all ones: with a borrow pending, equal words keep it
				// and a larger word clears it; without one, a smaller word sets it. The final
				// borrow is dropped because it cancels any overflow carry from the addition.
				for (i = 0; i < n.Length; i++)
				{
					y = n.Words[i];
					if (x != 0)
					{

						// m sub ov
						if (r.Words[i] > y)
						{
							x = 0;
						}
						r.Words[i] = r.Words[i] - y - 1;
					}
					else
					{
						// m sub 0
						if (r.Words[i] < y)
						{
							x = ~x;
						}
						r.Words[i] = r.Words[i] - y;
					}

				}
			}

			r.Length = n.Length;
		}

		/// <summary>
		/// Computes a − b modulo n for a and b below n. When a &lt; b it forms a + n and subtracts
		/// b in the same pass, so the result a + n − b lands in 1 to n−1; otherwise it does a plain
		/// subtraction. Example with n = 7: a = 2, b = 5 gives 2 + 7 − 5 = 4.
		/// </summary>
		public static void SubtractModulo(BigNumber2 a, BigNumber2 b, BigNumber2 n, ref BigNumber2 r)
		{

			uint x, y, z, w;
			if (CompareMagnitude(a, b, n) < 0)
			{
				// 31 bit algorithm
				x = 0;
				y = 0;
				for (int i = 0; i < n.Length; i++)
				{
					// The carry of a + n (x, in 31-bit halves as in AddModulo) and the borrow of
					// subtracting b (y, 0 or all ones) both run per word. The true result fits in
					// n's words, so the final carry and borrow cancel and are discarded.
					z = (a.Words[i] & 0x7fffffff) + (n.Words[i] & 0x7fffffff) + x;
					x = (a.Words[i] >> 31) + (n.Words[i] >> 31) + (z >> 31);
					z = ((z & 0x7fffffff) | (x << 31));
					x >>= 1;

					w = b.Words[i];
					if (y != 0)
					{
						// sub ov
						if (z > w)
						{
							y = 0;
						}
						r.Words[i] = z - w - 1;
					}
					else
					{
						// sub 0
						if (z < w)
						{
							y = ~y;
						}
						r.Words[i] = z - w;
					}
				}
			}
			else
			{
				// 31 bit algorithm
				x = 0;
				for (int i = 0; i < n.Length; i++)
				{
					w = b.Words[i];
					if (x != 0)
					{

						// sub ov
						if (a.Words[i] > w)
						{
							x = 0;
						}
						r.Words[i] = a.Words[i] - w - 1;
					}
					else
					{
						// sub 0
						if (a.Words[i] < w)
						{
							x = ~x;
						}
						r.Words[i] = a.Words[i] - w;
					}

				}

			}

			r.Length = n.Length;
		}

		/// <summary>
		///modular right-shift by 1, b is unchanged
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <param name="r"></param>
		public static void HalveModulo(BigNumber2 a, BigNumber2 b, ref BigNumber2 r)
		{
			// Gives a/2 modulo b, which needs b odd: an odd a plus an odd b is even, so the shift
			// loses no bit. Example with b = 7: a = 3 becomes (3 + 7)/2 = 5, and 2·5 = 10 ≡ 3.
			// In-place use (r the same as a) is fine, because each word is written only after it
			// and the word above it have been read.
			int i;

			// if odd, add the modulus before shifting right
			if ((a.Words[0] & 0x1) != 0)
			{
				uint x = 0;
				for (i = 0; i < b.Length; i++)
				{
					uint y = (a.Words[i] & 0x7fffffff) + (b.Words[i] & 0x7fffffff) + x;
					x = (a.Words[i] >> 31) + (b.Words[i] >> 31) + (y >> 31);
					r.Words[i] = (y & 0x7fffffff) | (x << 31);
					x >>= 1;
				}

				// The carry out of the top word goes one word above b's length, so r.Words needs
				// room for b.Length + 1 words. The shift pulls that carry into bit 31 of the top
				// word, and the extra word stays outside r.Length.
				r.Words[b.Length] = x;
				for (i = 0; i < b.Length; i++)
				{
					r.Words[i] = (r.Words[i] >> 1) | (r.Words[i + 1]) << 31;
				}
			}
			else
			{
				for (i = 0; i < (b.Length - 1); i++)
				{
					r.Words[i] = (a.Words[i] >> 1) | (a.Words[i + 1] << 31);
				}
				r.Words[b.Length - 1] = a.Words[b.Length - 1] >> 1;
			}

			r.Length = b.Length;


		}

		/// <summary>
		/// Computes z = x/y modulo n (x times the inverse of y) by a binary extended GCD that uses
		/// only halving and subtraction. Throughout, u·y ≡ x·p and a·y ≡ x·v modulo n; halving or
		/// subtracting both members of a pair keeps this true, so when p or v reaches 1 its partner
		/// holds x/y. n must be odd for HalveModulo, and y nonzero and coprime to n; both callers
		/// here test the denominator's coordinate for zero first.
		/// </summary>
		public static void InvertField(BigNumber2 x, BigNumber2 y, BigNumber2 n, ref BigNumber2 z)
		{
			BigNumber2 p = new BigNumber2();
			BigNumber2 v = new BigNumber2();
			BigNumber2 u = new BigNumber2();
			BigNumber2 a = new BigNumber2();

			BigNumber2.CopyFrom(ref p, y); // p = y
			BigNumber2.CopyFrom(ref v, n); // v = n
			BigNumber2.CopyFrom(ref u, x); // u = x
			SetZero(ref a, n); // a = 0

			// Example with n = 7, x = 1, y = 3: p < v gives v = 4 and a ≡ 6; halving then takes v
			// to 2 and 1 while a goes to 3 and 5. The loop ends with z = a = 5, and 3·5 = 15 ≡ 1.
			while (!IsOne(p, n) && !IsOne(v, n))
			{
				while ((p.Words[0] & 1) == 0)
				{
					HalveModulo(p, n, ref p);
					HalveModulo(u, n, ref u);
				}

				while ((v.Words[0] & 1) == 0)
				{
					HalveModulo(v, n, ref v);
					HalveModulo(a, n, ref a);
				}

				// Both are odd at this point, so subtracting the smaller from the larger gives an
				// even value that the next pass halves.
				if (CompareMagnitude(p, v, n) >= 0)
				{
					SubtractModulo(p, v, n, ref p);
					SubtractModulo(u, a, n, ref u);
				}
				else
				{
					SubtractModulo(v, p, n, ref v);
					SubtractModulo(a, u, n, ref a);
				}
			}

			if (IsOne(p, n))
			{
				BigNumber2.CopyFrom(ref z, u);
			}
			else
			{
				BigNumber2.CopyFrom(ref z, a);
			}

			z.Length = n.Length;
		}

		/// <summary>
		/// square root of a mod n, stored in b on success
		/// </summary>
		/// <param name="a"></param>
		/// <param name="n"></param>
		/// <param name="e"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool SolveQuadratic(BigNumber2 a, BigNumber2 n, int e, ref BigNumber2 b)
		{
			// Picks a method from n's low bits: n ≡ 3 mod 4 uses one exponentiation, n ≡ 5 mod 8 a
			// fixed chain of multiplies, and n ≡ 1 mod 8 a randomised search through
			// SolveTraceLoop. Each branch checks its candidate against a before writing b. For
			// even n no branch runs, and false is returned with b untouched.
			BigNumber2 j, r, b1, c, b2;
			bool ret = false;

			if ((n.Words[0] & 3) == 3)
			{
				j = new BigNumber2();
				r = new BigNumber2();
				b1 = new BigNumber2();
				c = new BigNumber2();
				b2 = new BigNumber2();

				// r = (n >> 2) + 1, which is (n + 1)/4 for n ≡ 3 mod 4. Example: n = 7, a = 2
				// gives r = 2 and j = 4; 4² = 16 ≡ 2, so b = 4.
				BigNumber2.CopyFrom(ref r, n);
				BigNumber2.ShiftRight(r, 2);    /* (n+1)/4 = (n-3)/4+1		*/
				BigNumber2.Increment(r);
				RemainderModulo(a, r, n, ref j);
				// Squares j, with b1 and c as scratch, to confirm j is really a root; if a has no
				// square root the comparison fails and false is returned.
				MultiplyMod(j, n, b1, c, e, ref b2);

				ret = CompareMagnitude(a, b2, n) == 0;
				if (ret)
				{
					BigNumber2.CopyFrom(ref b, j);
				}
			}
			else if ((n.Words[0] & 7) == 5)
			{
				// n==5 mod 8

				r = new BigNumber2();
				b1 = new BigNumber2();
				c = new BigNumber2();
				b2 = new BigNumber2();
				BigNumber2 t1 = new BigNumber2();
				BigNumber2 y = new BigNumber2();

				// Example with n = 13, a = 10: r = 1, t1 = 20 ≡ 7, c = 7, r = 49 ≡ 10, y = 7·10 −
				// 1 ≡ 4, r = 7·4 ≡ 2, c = 2·10 ≡ 7. The check gives 7² = 49 ≡ 10 = a, so b = 7.
				BigNumber2.CopyFrom(ref r, n);    /* r = n>>3  */
				BigNumber2.ShiftRight(r, 3);
				AddModulo(a, a, n, ref t1);   /* a * 2 */

				RemainderModulo(t1, r, n, ref c);   /* c = (a * 2)^r */

				MultiplyMod(c, n, b1, b2, e, ref r);  /* r = c^2       */

				MultiplyModCore(t1, r, n, b1, b2, e, ref y);  /* t1 is a*2     */
				SetOne(ref b1, n);
				SubtractModulo(y, b1, n, ref y);

				MultiplyModCore(y, c, n, b1, b2, e, ref r);   /* r = c * y */

				MultiplyModCore(r, a, n, b1, b2, e, ref c);   /* c = r * a */

				MultiplyMod(c, n, b1, b2, e, ref r);   /* r = c^2       */

				/* Now check r is a */
				ret = CompareMagnitude(r, a, n) == 0;

				if (ret)
				{
					BigNumber2.CopyFrom(ref b, c);
				}
			}
			else if ((n.Words[0] & 3) == 1)
			{
				// n==1 mod 4

				j = new BigNumber2();
				r = new BigNumber2();
				b1 = new BigNumber2();
				c = new BigNumber2();
				BigNumber2 b3 = new BigNumber2();
				BigNumber2 y1 = new BigNumber2();
				BigNumber2 w = new BigNumber2();
				BigNumber2 c1 = new BigNumber2();
				BigNumber2 px = new BigNumber2();

				// Reached only for n ≡ 1 mod 8, since n ≡ 5 mod 8 is taken above. A fresh random
				// px is drawn each pass, and the loop has no exit other than the two returns
				// inside it.
				while (true)
				{
					// The random px is reduced modulo n before use; b1 and c are scratch.
					BigNumber2.FillRandom(px, n.Length);
					MultiplyByDegree(ref px, n, b1, c, e);

					BigNumber2.CopyFrom(ref w, a);
					BigNumber2.CopyFrom(ref c1, n);
					// c1 = (n >> 1) + 1, which is (n + 1)/2 for odd n.
					BigNumber2.ShiftRightOne(c1);    /* c1=(n+1)/2 */

					BigNumber2.Increment(c1);

					if (SolveTraceLoop(c1, px, w, n, e, ref r, ref j))
					{
						// If j² equals 4a, then (j/2)² equals a, so half of j is the root.
						MultiplyMod(j, n, b1, c, e, ref y1);
						AddModulo(w, w, n, ref b3);
						AddModulo(b3, b3, n, ref b3);
						if (CompareMagnitude(y1, b3, n) == 0)
						{
							HalveModulo(j, n, ref b);
							return true;
						}
						// When r is neither 1 nor −1 (r + 1 nonzero), a has no root and false is
						// returned. When r is ±1 the attempt settles nothing, and another px is
						// tried.
						if (!IsOne(r, n))
						{
							SetOne(ref b1, n);
							AddModulo(r, b1, n, ref b3);

							if (!IsZero(b3, n))
							{

								return false;
							}
						}

					}
				}
			}

			return ret;
		}
		

		/// <summary>
		/// r = 1/a mod b
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <param name="r"></param>
		public static void InvertFieldAlt(BigNumber2 a, BigNumber2 b, ref BigNumber2 r)
		{
			// GCD method
			BigNumber2 a1 = new BigNumber2();
			// Same halving-and-subtracting scheme as InvertField with the numerator fixed at 1:
			// c1·a ≡ a1 and c·a ≡ b1 modulo b hold throughout, so the partner of whichever value
			// reaches 1 is the inverse. b must be odd and a nonzero and coprime to b.
			BigNumber2 b1 = new BigNumber2();
			BigNumber2 c1 = new BigNumber2();
			BigNumber2 c = new BigNumber2();

			BigNumber2.CopyFrom(ref a1, a); // 	a1=a 
			BigNumber2.CopyFrom(ref b1, b); // b1 = b
			SetOne(ref c1, b); // c1 = 1
			SetZero(ref c, b); // c = 0;
			while (!IsOne(a1, b) && !IsOne(b1, b))
			{

				while ((a1.Words[0] & 1) == 0)
				{
					HalveModulo(a1, b, ref a1);
					HalveModulo(c1, b, ref c1);
				}

				while ((b1.Words[0] & 1) == 0)
				{
					HalveModulo(b1, b, ref b1);
					HalveModulo(c, b, ref c);
				}

				if (CompareMagnitude(a1, b1, b) >= 0)
				{
					SubtractModulo(a1, b1, b, ref a1);
					SubtractModulo(c1, c, b, ref c1);
				}
				else
				{
					SubtractModulo(b1, a1, b, ref b1);
					SubtractModulo(c, c1, b, ref c);
				}
			}

			if (IsOne(a1, b))
			{
				BigNumber2.CopyFrom(ref r, c1);
			}
			else
			{
				BigNumber2.CopyFrom(ref r, c);
			}
			r.Length = b.Length;
		}

		/// <summary>
		/// Helper for the n ≡ 1 mod 8 square root. With D = k² − 4a, it runs a left-to-right ladder
		/// over the bits of x on the pair (p, b), starting from (k, 1). Each bit applies p ← (p² +
		/// D·b²)/2, b ← b·p; a set bit also applies p ← (k·p + D·b)/2, b ← (k·b + p)/2, all modulo
		/// n using the old pair. If D is zero it returns false without running, so the caller draws
		/// another k.
		/// </summary>
		public static bool SolveTraceLoop(BigNumber2 x, BigNumber2 k, BigNumber2 a, BigNumber2 n, int e, ref BigNumber2 b, ref BigNumber2 p)
		{
			BigNumber2 t = new BigNumber2();
			BigNumber2 np1 = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();
			BigNumber2 r = new BigNumber2();
			BigNumber2 px = new BigNumber2();

			SetOne(ref b, n);  // b = 1
			BigNumber2.CopyFrom(ref p, k);   // p = k


			// px = k² here. np1 and np2 are scratch for the square, and np1 is then reused to
			// build 4a.
			MultiplyMod(k, n, np1, np2, e, ref px);
			AddModulo(a, a, n, ref np1); // a*2
			AddModulo(np1, np1, n, ref np1);  // a*4
			SubtractModulo(px, np1, n, ref px);    // px = k^2 - a*4
			if (IsZero(px, n))
			{
				return false;
			}
			// The loop starts one below x's top bit, because the starting pair (k, 1) stands for
			// that top bit.
			for (int i = BigNumber2.BitLength(x) - 2; i >= 0; i--)
			{
				MultiplyMod(b, n, np1, np2, e, ref t);
				MultiplyModCore(t, px, n, np1, np2, e, ref r);
				MultiplyMod(p, n, np1, np2, e, ref t);
				AddModulo(t, r, n, ref np1);  // r + t
				// np1 must be read here, before the next multiply reuses it as scratch; reordering
				// these calls would corrupt the sum.
				HalveModulo(np1, n, ref t);
				MultiplyModCore(b, p, n, np1, np2, e, ref r);
				// b and p are replaced only after both new values exist, because each update reads
				// the old pair.
				BigNumber2.CopyFrom(ref b, r);
				BigNumber2.CopyFrom(ref p, t);

				if (BigNumber2.TestBit(x, i))
				{
					MultiplyModCore(px, b, n, np1, np2, e, ref t);
					MultiplyModCore(k, p, n, np1, np2, e, ref r);
					AddModulo(r, t, n, ref np1);
					HalveModulo(np1, n, ref r);
					MultiplyModCore(k, b, n, np1, np2, e, ref t);
					AddModulo(t, p, n, ref np1);
					HalveModulo(np1, n, ref t);
					BigNumber2.CopyFrom(ref b, t);
					BigNumber2.CopyFrom(ref p, r);
				}
			}
			return true;
		}

		/// <summary>
		/// Doubles the three-coordinate point (a, b, c) modulo n for a general curve coefficient w,
		/// writing the new coordinates to re, re2 and ce. With M = 3a² + w·c⁴ and S = 4a·b², it
		/// gives re = M² − 2S, re2 = M·(S − re) − 8b⁴ and ce = 2b·c. tx slots 0 to 5 are scratch,
		/// with t3 and t4 used by every multiply, so no input or output may share an object with
		/// them.
		/// </summary>
		public static void LadderStepAdd(BigNumber2 a, BigNumber2 b, BigNumber2 c, BigNumber2 n, BigNumber2 w, int e, BigNumber2[] tx, ref BigNumber2 re, ref BigNumber2 re2, ref BigNumber2 ce)
		{
			// Doubling infinity gives infinity: re.Length = 0, and the other outputs are left
			// untouched.
			if (a.Length == 0)
			{
				re.Length = 0;
				return;
			}

			BigNumber2 c1 = tx[0];
			BigNumber2 a1 = tx[1];
			BigNumber2 t1 = tx[2];
			BigNumber2 t2 = tx[3];
			BigNumber2 t3 = tx[4];
			BigNumber2 t4 = tx[5];

			// When w is zero the w·c⁴ term is skipped and c1 is set to zero.
			if (!IsZero(w, n))
			{
				// c1 = w*c^4
				MultiplyMod(c, n, t3, t4, e, ref c1);
				MultiplyMod(c1, n, t3, t4, e, ref t1);
				MultiplyModCore(w, t1, n, t3, t4, e, ref c1);
			}
			else
			{
				SetZero(ref c1, n);
			}

			// t1 = 3*a^2 + c1
			MultiplyMod(a, n, t3, t4, e, ref a1);
			AddModulo(a1, a1, n, ref t1);
			AddModulo(t1, a1, n, ref a1);
			AddModulo(c1, a1, n, ref t1);

			// c1 = 2b, and ce = 2b·c is formed before c1 is reused.
			AddModulo(b, b, n, ref c1);
			MultiplyModCore(c1, c, n, t3, t4, e, ref ce);
			// re2 = 4b², then t2 = 4a·b² = S, c1 = 16b⁴, and halving gives re2 = 8b⁴.
			MultiplyMod(c1, n, t3, t4, e, ref re2);
			MultiplyModCore(re2, a, n, t3, t4, e, ref t2);
			MultiplyMod(re2, n, t3, t4, e, ref c1);
			HalveModulo(c1, n, ref re2);
			MultiplyMod(t1, n, t3, t4, e, ref c1);
			AddModulo(t2, t2, n, ref a1);
			// re = M² − 2S is the new first coordinate; it must exist before S − re is formed
			// below.
			SubtractModulo(c1, a1, n, ref re);
			SubtractModulo(t2, re, n, ref c1);
			MultiplyModCore(c1, t1, n, t3, t4, e, ref a1);
			SubtractModulo(a1, re2, n, ref c1);
			BigNumber2.CopyFrom(ref re2, c1);		// copy c1 to re2
		}

		/// <summary>
		/// Same doubling as LadderStepAdd, but M is computed as 3·(a − c²)·(a + c²) = 3a² − 3c⁴,
		/// which equals 3a² + w·c⁴ when w ≡ −3. ScalarLadder picks this version only in that case,
		/// and LadderCombine calls it for equal points; w is not passed.
		/// </summary>
		public static void LadderStepDouble(BigNumber2 a, BigNumber2 b, BigNumber2 c, BigNumber2 n, int e, BigNumber2[] tx, ref BigNumber2 re, ref BigNumber2 re2, ref BigNumber2 ce)
		{
			if (a.Length == 0)
			{
				re.Length = 0;
				return;
			}

			BigNumber2 u = tx[0];
			BigNumber2 v = tx[1];
			BigNumber2 t1 = tx[2];
			BigNumber2 t2 = tx[3];
			BigNumber2 t3 = tx[4];
			BigNumber2 t4 = tx[5];


			// u = c², t1 = a − c², v = a + c², then u = a² − c⁴ and t1 = 3u = M. t3 briefly holds
			// 2u before it goes back to scratch use.
			MultiplyMod(c, n, t3, t4, e, ref u);
			SubtractModulo(a, u, n, ref t1);
			AddModulo(a, u, n, ref v);
			MultiplyModCore(v, t1, n, t3, t4, e, ref u);
			AddModulo(u, u, n, ref t3);
			AddModulo(t3, u, n, ref t1);
			AddModulo(b, b, n, ref u);
			// From here the steps match LadderStepAdd: ce = 2b·c, re2 = 8b⁴, t2 = S, re = M² − 2S
			// and re2 = M·(S − re) − 8b⁴.
			MultiplyModCore(u, c, n, t3, t4, e, ref ce);

			MultiplyMod(u, n, t3, t4, e, ref re2);
			MultiplyModCore(re2, a, n, t3, t4, e, ref t2);
			MultiplyMod(re2, n, t3, t4, e, ref u);
			HalveModulo(u, n, ref re2);
			MultiplyMod(t1, n, t3, t4, e, ref u);
			AddModulo(t2, t2, n, ref v);
			SubtractModulo(u, v, n, ref re);
			SubtractModulo(t2, re, n, ref u);
			MultiplyModCore(u, t1, n, t3, t4, e, ref v);
			SubtractModulo(v, re2, n, ref u);
			BigNumber2.CopyFrom(ref re2, u);		// copy u to re2
		}

		/// <summary>
		/// Adds the three-coordinate point (a, a2, xa) and the two-coordinate point (b, b2) modulo
		/// xb into (an, an2, xn). With H = b·xa² − a and R = b2·xa³ − a2, it gives xn = xa·H, an =
		/// R² − H³ − 2a·H² and an2 = R·(a·H² − an) − a2·H³. Equal points go to LadderStepDouble
		/// with a third coordinate of 1, and opposite points give an.Length = 0. t4 and t5 from tx
		/// serve as scratch for every multiply.
		/// </summary>
		public static void LadderCombine(BigNumber2 a, BigNumber2 a2, BigNumber2 xa, BigNumber2 b, BigNumber2 b2, BigNumber2 xb, int e, BigNumber2[] tx, ref BigNumber2 an, ref BigNumber2 an2, ref BigNumber2 xn)
		{
			// If the second point is infinity the first is copied through. If the first is
			// infinity the second becomes the result, with a third coordinate of 1 at xb's length.
			if (b.Length == 0)
			{
				BigNumber2.CopyFrom(ref an, a);
				BigNumber2.CopyFrom(ref an2, a2);
				BigNumber2.CopyFrom(ref xn, xa);
				return;
			}

			if (a.Length == 0)
			{
				BigNumber2.CopyFrom(ref an, b);
				BigNumber2.CopyFrom(ref an2, b2);
				SetOne(ref xn, xb);
				return;
			}

			BigNumber2 x1 = tx[0];
			BigNumber2 x2 = tx[1];
			BigNumber2 t1 = tx[2];
			BigNumber2 t2 = tx[3];
			BigNumber2 t3 = tx[4];
			BigNumber2 t4 = tx[5];
			BigNumber2 t5 = tx[6];

			MultiplyMod(xa, xb, t4, t5, e, ref x1);
			MultiplyModCore(x1, xa, xb, t4, t5, e, ref t2);
			MultiplyModCore(x1, b, xb, t4, t5, e, ref x2);
			SubtractModulo(x2, a, xb, ref x1);

			MultiplyModCore(t2, b2, xb, t4, t5, e, ref x2);
			SubtractModulo(x2, a2, xb, ref t2);

			// H zero means the first coordinates match. If R is zero too the points are the same;
			// otherwise they are negatives of each other and the sum is infinity.
			if (IsZero(x1, xb))
			{
				if (IsZero(t2, xb))
				{
					BigNumber2 bf = new BigNumber2();
					SetOne(ref bf, xb);
					LadderStepDouble(b, b2, bf, xb, e, tx, ref an, ref an2, ref xn);
					return;
				}
				else
				{
					an.Length = 0;
				}
			}
			else
			{
				MultiplyModCore(xa, x1, xb, t4, t5, e, ref xn);

				MultiplyMod(x1, xb, t4, t5, e, ref t3);

				MultiplyModCore(t3, x1, xb, t4, t5, e, ref t1);
				MultiplyModCore(t3, a, xb, t4, t5, e, ref x2);

				// t3 keeps a·H² for the last step, because x2 is reused at once.
				BigNumber2.CopyFrom(ref t3, x2); //copy x2 to t3

				AddModulo(t3, t3, xb, ref x1);

				MultiplyMod(t2, xb, t4, t5, e, ref an);

				SubtractModulo(an, x1, xb, ref x2);
				SubtractModulo(x2, t1, xb, ref an);
				SubtractModulo(t3, an, xb, ref x2);
				MultiplyModCore(x2, t2, xb, t4, t5, e, ref t3);
				MultiplyModCore(t1, a2, xb, t4, t5, e, ref x2);
				SubtractModulo(t3, x2, xb, ref an2);
			}
		}
		/// <summary>
		/// Doubles the two-coordinate point (a, m2) modulo m on the curve with coefficient w. λ =
		/// (3a² + w)/(2·m2) is found through InvertField, then an = λ² − 2a and an2 = λ·(a − an) −
		/// m2. Infinity or a zero m2 gives an.Length = 0, which also keeps InvertField from
		/// receiving a zero divisor.
		/// </summary>
		public static void DivideAffinePoints(BigNumber2 a, BigNumber2 m2, BigNumber2 m, BigNumber2 w, int e, ref BigNumber2 an, ref BigNumber2 an2)
		{
			if ((a.Length == 0) || IsZero(m2, m))
			{
				an.Length = 0;
				return;
			}
			BigNumber2 c = new BigNumber2();
			BigNumber2 c1 = new BigNumber2();
			BigNumber2 c2 = new BigNumber2();
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();

			// c1 = 3*a^2 + w
			MultiplyMod(a, m, t1, t2, e, ref c);
			AddModulo(c, c, m, ref c1);
			AddModulo(c1, c, m, ref c2);
			AddModulo(c2, w, m, ref c1);

			// c2 = c1 / (2*m2);
			AddModulo(m2, m2, m, ref c);
			InvertField(c1, c, m, ref c2);

			MultiplyMod(c2, m, t1, t2, e, ref c);
			AddModulo(a, a, m, ref c1);
			SubtractModulo(c, c1, m, ref an);
			SubtractModulo(a, an, m, ref c);
			MultiplyModCore(c2, c, m, t1, t2, e, ref c1);
			SubtractModulo(c1, m2, m, ref an2);

		}

		/// <summary>
		/// Adds the two-coordinate points (z1, z2) and (x, y) modulo xp using the slope λ = (y −
		/// z2)/(x − z1), which takes one InvertField. An input with Length 0 is infinity, and the
		/// other point is returned. Equal points are doubled through DivideAffinePoints, and equal
		/// first coordinates with different second coordinates give infinity.
		/// </summary>
		public static void AddProjectivePoints(BigNumber2 z1, BigNumber2 z2, BigNumber2 x, BigNumber2 y, BigNumber2 xp, BigNumber2 w, int e, ref BigNumber2 an, ref BigNumber2 an2)
		{
			if (z1.Length == 0)
			{
				BigNumber2.CopyFrom(ref an, x);
				BigNumber2.CopyFrom(ref an2, y);
				return;
			}
			if (x.Length == 0)
			{
				BigNumber2.CopyFrom(ref an, z1);
				BigNumber2.CopyFrom(ref an2, z2);
				return;
			}

			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			BigNumber2 t4 = new BigNumber2();
			BigNumber2 t5 = new BigNumber2();
			BigNumber2 t6 = new BigNumber2();

			SubtractModulo(x, z1, xp, ref t2);// t2=X1-Z1
			SubtractModulo(y, z2, xp, ref t3);// t3=Y1-Z2

			// Testing x − z1 for zero here also guarantees InvertField below gets a nonzero
			// divisor.
			if (IsZero(t2, xp))
			{
				if (IsZero(t3, xp))
				{
					DivideAffinePoints(z1, z2, xp, w, e, ref an, ref an2);
					return;
				}
				an.Length = 0;
				return;
			}

			InvertField(t3, t2, xp, ref t4);	// c = (y1-z2)/(x1-z1)
			MultiplyMod(t4, xp, t5, t6, e, ref t2);// c2
			SubtractModulo(t2, z1, xp, ref t1);     // c2-z1
			SubtractModulo(t1, x, xp, ref an);    // x3=c2-z1-x1

			SubtractModulo(z1, an, xp, ref t2); // t2=Z1-X3
			MultiplyModCore(t4, t2, xp, t5, t6, e, ref t1); // t1=c*t2
			SubtractModulo(t1, z2, xp, ref an2);     // y3=t1-z2

		}

		/// <summary>
		/// Converts the three coordinates (a, x, p) to two by dividing by powers of p modulo q with
		/// one InvertFieldAlt: the outputs are y = a/p² and z = x/p³. y holds w³ first and is
		/// overwritten last, so z must be computed before that final step.
		/// </summary>
		public static void ComputeDivisionPair(BigNumber2 a, BigNumber2 x, BigNumber2 p, BigNumber2 q, int e, ref BigNumber2 y, ref BigNumber2 z)
		{
			BigNumber2 w = new BigNumber2();
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();

			InvertFieldAlt(p, q, ref w); // w=1/p

			MultiplyMod(w, q, t2, t3, e, ref t1);	// t1=w^2

			// y coordinate
			MultiplyModCore(w, t1, q, t2, t3, e, ref y); // y=w*w^2
			MultiplyModCore(x, y, q, t2, t3, e, ref z); // z=x*w^3
			// x coordinate
			MultiplyModCore(a, t1, q, t2, t3, e, ref y); // y=a*w^2
		}

		#endregion

		#region expo and multiply encrypt and decrypt

		/// <summary>
		/// Computes k times the point (x, y) modulo n by scanning k's bits from the top. A set bit
		/// adds the base point through LadderCombine, then the running point is doubled; bit 0 adds
		/// without doubling. The running point stays in three coordinates (t1, t2, t3), so the only
		/// inversion is one conversion at the end. For k = 5 (binary 101): bit 2 adds P and doubles
		/// to 2P, bit 1 doubles to 4P, and bit 0 adds P for 5P.
		/// </summary>
		public static void ScalarLadder(BigNumber2 x, BigNumber2 y, BigNumber2 n, BigNumber2 w, BigNumber2 k, int e, ref BigNumber2 xi, ref BigNumber2 yi)
		{
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			BigNumber2 t4 = new BigNumber2();
			BigNumber2 t5 = new BigNumber2();
			BigNumber2 t6 = new BigNumber2();
			// Shared scratch: LadderCombine uses all seven slots and the doubling routines use
			// six.
			BigNumber2[] tx = new BigNumber2[7];   // workspace
			bool ld;
			for (int i = 0; i < tx.Length; i++)
			{
				tx[i] = new BigNumber2();
			}

			// ld: w == -3 mod n
			SetWordAndShift(ref t1, n, 3);
			AddModulo(w, t1, n, ref t1);
			ld = IsZero(t1, n);
			// Length 0 starts the running point at infinity.
			t1.Length = 0;

			int j;

			for (j = BigNumber2.BitLength(k) - 1; j >= 1; j--)
			{
				if (BigNumber2.TestBit(k, j))
				{
					LadderCombine(t1, t2, t3, x, y, n, e, tx, ref t4, ref t5, ref t6);
				}
				else
				{
					// Without an addition the running point is copied to (t4, t5, t6), so the
					// doubling always reads from there and writes back into (t1, t2, t3).
					BigNumber2.CopyFrom(ref t4, t1); //copy t1 to t4
					BigNumber2.CopyFrom(ref t5, t2); //copy t2 to t5
					BigNumber2.CopyFrom(ref t6, t3); //copy t3 to t6
				}


				if (ld)
				{
					LadderStepDouble(t4, t5, t6, n, e, tx, ref t1, ref t2, ref t3);
				}
				else
				{
					LadderStepAdd(t4, t5, t6, n, w, e, tx, ref t1, ref t2, ref t3);
				}
			}

			if (BigNumber2.TestBit(k, 0))
			{
				LadderCombine(t1, t2, t3, x, y, n, e, tx, ref t4, ref t5, ref t6);
				BigNumber2.CopyFrom(ref t1, t4);
				BigNumber2.CopyFrom(ref t2, t5);
				BigNumber2.CopyFrom(ref t3, t6);
			}

			// Infinity or a zero third coordinate yields xi.Length = 0 and yi = 0; otherwise the
			// coordinates are divided back to two.
			if ((t1.Length == 0) || IsZero(t3, n))
			{
				xi.Length = 0;
				SetZero(ref yi, n);
				return;
			}
			else
			{
				ComputeDivisionPair(t1, t2, t3, n, e, ref xi, ref yi);
				return;
			}
		}

		/// <summary>
		/// Same top-down double-and-add as ScalarLadder, but the running point stays in two
		/// coordinates: AddProjectivePoints adds and DivideAffinePoints doubles, each with its own
		/// inversion. t1.Length = 0 starts at infinity, so the first addition just takes (x, y).
		/// </summary>
		public static void ScalarLadderAffine(BigNumber2 x, BigNumber2 y, BigNumber2 n, BigNumber2 w, BigNumber2 k, int e, ref BigNumber2 xi, ref BigNumber2 yi)
		{
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			BigNumber2 t4 = new BigNumber2();

			t1.Length = 0;
			for (int j = BigNumber2.BitLength(k) - 1; j >= 1; j--)
			{
				if (BigNumber2.TestBit(k, j))
				{
					AddProjectivePoints(t1, t2, x, y, n, w, e, ref t3, ref t4);
				}
				else
				{
					BigNumber2.CopyFrom(ref t3, t1);
					BigNumber2.CopyFrom(ref t4, t2);
				}
				DivideAffinePoints(t3, t4, n, w, e, ref t1, ref t2);
			}
			if (BigNumber2.TestBit(k, 0))
			{
				AddProjectivePoints(t1, t2, x, y, n, w, e, ref t3, ref t4);
				BigNumber2.CopyFrom(ref t1, t3);
				BigNumber2.CopyFrom(ref t2, t4);
			}
			BigNumber2.CopyFrom(ref xi, t1);// x = t1
			BigNumber2.CopyFrom(ref yi, t2);// y = t2

		}

		public static bool SolveQuadraticRoot(int z, BigNumber2 x, BigNumber2 a, BigNumber2 b, BigNumber2 n, int e, ref BigNumber2 v)
		{
			/* calculate sqrt(x*x*x+a*x+b) mod n, return the root with sign z in v, x=x-coordinate, a,b are curve param, n=modulus*/
			BigNumber2 t = new BigNumber2();
			BigNumber2 np = new BigNumber2();
			BigNumber2 np1 = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();

			MultiplyModCore(x, x, n, np1, np2, e, ref t); //t = x*x
			MultiplyModCore(t, x, n, np1, np2, e, ref np); //np = x*x*x
			MultiplyModCore(a, x, n, np1, np2, e, ref t); // t = a*x
			AddModulo(np, t, n, ref np); //np = x*x*x+a*x
			AddModulo(np, b, n, ref np); // np = x*x*x+a*x+b



			// Returns false when the right-hand side has no square root. Otherwise, of the roots t
			// and n − t, the one whose low bit equals z is kept. Example: n = 7, t = 4 and z = 1:
			// the low bit 0 differs, so v = 7 − 4 = 3.
			if (SolveQuadratic(np, n, e, ref t)) // t = sqrt(np)
			{
				if ((t.Words[0] & 1) != z) // sign differs from z, negate
				{
					SubtractModulo(n, t, n, ref v);

					return true;
				}
				/* root has the desired sign, no need to negate */
				BigNumber2.CopyFrom(ref v, t);

				return true;
			}
			return false;
		}

		/// <summary>
		///Test P to see if on ec curve.  return true if on curve, otherwise false
		/// </summary>
		public static bool CheckCurvePoint(BigNumber2 xa, BigNumber2 xb, BigNumber2 x, BigNumber2 npoint, BigNumber2 n, int e)
		{
			// Checks xb² ≡ xa³ + x·xa + npoint modulo n, so xa and xb play the point's coordinates
			// and x and npoint the curve's coefficients. np and np2 are scratch for every
			// multiply, and rightSide is reused for the partial sums.
			BigNumber2 rightSide = new BigNumber2();
			BigNumber2 np = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();
			BigNumber2 xx = new BigNumber2();
			MultiplyMod(xa, n, np, np2, e, ref rightSide);
			MultiplyModCore(rightSide, xa, n, np, np2, e, ref xx);
			MultiplyModCore(xa, x, n, np, np2, e, ref rightSide);
			AddModulo(rightSide, xx, n, ref rightSide);
			AddModulo(rightSide, npoint, n, ref rightSide);
			MultiplyMod(xb, n, np, np2, e, ref xx);

			return CompareMagnitude(rightSide, xx, n) == 0;
		}

		/// <summary>
		/// Sets r to zero at b's length through SetZero, reading only b.Length; the binary-field
		/// code below uses it wherever a zero element is needed.
		/// </summary>
		public static void CopyElement(ref BigNumber2 r, BigNumber2 b)
		{
			SetZero(ref r, b);
		}

		/// <summary>
		/// This and the next three methods only forward to SetOne, IsZero, IsOne and
		/// CompareMagnitude, giving the binary-field code its own names.
		/// </summary>
		public static void AssignOne(ref BigNumber2 r, BigNumber2 b)
		{
			SetOne(ref r, b);
		}
		public static bool ElementIsZero(BigNumber2 a, BigNumber2 b)
		{
			return IsZero(a, b);
		}

		public static bool ElementIsOne(BigNumber2 a, BigNumber2 b)
		{
			return IsOne(a, b);
		}
		public static int Compare(BigNumber2 a, BigNumber2 b, BigNumber2 c)
		{
			return CompareMagnitude(a, b, c);
		}


		/// <summary>
		/// Addition and subtraction in the binary field: word-wise XOR over n's length. In-place
		/// use works, because each word is read before it is written.
		/// </summary>
		public static void XorElements(BigNumber2 a, BigNumber2 b, BigNumber2 n, ref BigNumber2 r)
		{
			r.Length = n.Length;
			for (int i = 0; i < r.Length; i++)
			{
				r.Words[i] = a.Words[i] ^ b.Words[i];
			}
		}

		/// <summary>
		/// Reduces a binary-field product in r. e picks one of the fixed-shape reductions, which
		/// ignore b; any other value uses the bit-by-bit ReduceGeneric with b as the polynomial.
		/// </summary>
		public static void ReduceDispatch(ref BigNumber2 r, BigNumber2 b, int e)
		{
			switch (e)
			{
				case (24838):
					ReduceGf2m163(r);
					break;
				case (24839):
					ReduceGf2m233(r);
					break;
				case (24840):
					ReduceGf2m283(r);
					break;
				case (24841):
					ReduceGf2m409(r);
					break;
				case (24842):
					ReduceGf2m571(r);
					break;

				default:
					ReduceGeneric(r, b);
					break;
			}
		}

		/// <summary>
		/// Reduces polynomial a modulo polynomial b by long division over GF(2). With m as b's bit
		/// length, each bit from the top of a down to bit m − 1 is cleared in turn by XORing in a
		/// shifted copy of b. If a is already shorter than b, nothing is XORed and only the length
		/// is set.
		/// </summary>
		public static void ReduceGeneric(BigNumber2 a, BigNumber2 b)
		{
			BigNumber2 md = new BigNumber2();
			int k, i, lw;
			int m = BigNumber2.BitLength(b);

			lw = BigNumber2.BitLength(a) - m;
			if (lw < 0)
			{
				a.Length = b.Length;
				return;
			}

			// Each pass k tests bit k + m − 1 and XORs md in to clear it, so md's top bit must sit
			// there; md is shifted down one place after every pass.
			BigNumber2.ReverseBitsInto(b, lw, md);
			for (k = lw; k >= 1; k--)
			{
				if (BigNumber2.TestBit(a, k + m - 1))
				{
					for (i = 0; i < md.Length; i++)
					{
						a.Words[i] = a.Words[i] ^ md.Words[i];
					}
				}
				BigNumber2.ShiftRight(md, 1);
			}
			// The last step clears bit m − 1. Example, with md starting as b shifted up lw places:
			// for b = x³ + x + 1 (1011, m = 4) and a = x⁴ (10000), lw = 1. Bit 4 is set, so a ^=
			// 10110 gives 00110; bit 3 is then clear, leaving x² + x.
			if (BigNumber2.TestBit(a, m - 1))
			{
				for (i = 0; i < md.Length; i++)
				{
					a.Words[i] = a.Words[i] ^ md.Words[i];
				}
			}
			a.Length = b.Length;
		}


		//d = xr * xa in GF(2^m) 
		public static void MultiplyPolynomial(BigNumber2 xr, BigNumber2 xa, BigNumber2 b, int e, ref BigNumber2 c, ref BigNumber2 d)
		{

			// Carry-less product d = xr·xa, followed by ReduceDispatch. d is cleared to
			// 2·xr.Length + 1 words, and c starts as xr and shifts left one bit per outer pass, so
			// on pass i it is xr times 2^i. For each word j of xa with bit i set, c is XORed into
			// d at word offset j. d must not be xr or xa, since it is cleared first. Example: xr =
			// 11, xa = 10 (binary) gives d = 110 before reduction.
			CopyElement(ref d, b);
			d.Length = (xr.Length << 1) + 1;
			int i;
			for (i = 0; i < d.Length; i++)
			{
				d.Words[i] = 0;
			}

			BigNumber2.CopyFrom(ref c, xr);

			int j, ij;
			uint bit = 1;
			for (i = 0; i < 32; i++)
			{
				for (j = 0; j < xa.Length; j++)
				{
					if ((xa.Words[j] & bit) != 0)
					{
						for (ij = 0; ij < c.Length; ij++)
						{
							d.Words[ij + j] = d.Words[ij + j] ^ c.Words[ij];
						}
					}
				}
				BigNumber2.ShiftLeftOne(c);

				bit <<= 1;
			}

			ReduceDispatch(ref d, b, e);
		}

		public static void SpreadBits(BigNumber2 a, BigNumber2 b, int e, ref BigNumber2 c)
		{
			// Each 32-bit word of a becomes two words of c. Its four bytes are looked up in
			// BitSpreadTable: bytes 0 and 1 fill the low and high halves of word 2i, and bytes 2
			// and 3 those of word 2i + 1. The double-length result is then reduced through
			// ReduceDispatch; callers use it where their comments name a square. c must be a
			// different object from a, because c's length and upper words change before a is fully
			// read.
			c.Length = a.Length << 1;
			for (int i = 0; i < a.Length; i++)
			{
				c.Words[i << 1] = BitSpreadTable[((int)a.Words[i] & 0xff)] | BitSpreadTable[(int)(a.Words[i] >> 8) & 0xff] << 16;
				c.Words[(i << 1) + 1] = BitSpreadTable[(int)(a.Words[i] >> 16) & 0xff] | BitSpreadTable[(int)(a.Words[i] >> 24) & 0xff] << 16;
			}

			ReduceDispatch(ref c, b, e);
		}

		public static void HalveBinary(BigNumber2 a, BigNumber2 m, ref BigNumber2 r)
		{
			// r = x/2 in GF(2^m)
			int i;

			// Divides a by the polynomial variable modulo m. An even a is shifted right one bit;
			// an odd a is first XORed with m, which clears bit 0 when m has bit 0 set, as every
			// polynomial built by SetTrinomialPolynomial does. r.Length is not changed, so r must
			// already have m's length.
			if ((a.Words[0] & 1) == 0)
			{
				for (i = 0; i < (m.Length - 1); i++)
				{
					r.Words[i] = (a.Words[i] >> 1) | (a.Words[i + 1] << 31);
				}
				r.Words[m.Length - 1] = a.Words[m.Length - 1] >> 1;
			}
			else
			{
				for (i = 0; i < (m.Length - 1); i++)
				{
					r.Words[i] = ((a.Words[i] ^ m.Words[i]) >> 1) | ((a.Words[i + 1] ^ m.Words[i + 1]) << 31);
				}
				r.Words[m.Length - 1] = (a.Words[m.Length - 1] ^ m.Words[m.Length - 1]) >> 1;
			}
		}

		public static void InvertBinary(BigNumber2 x, BigNumber2 b, BigNumber2 n, ref BigNumber2 y)
		{
			/* calculate y=x/b in GF(2^m), n is in binary form
				This is binary Euclidean GCD algorithm .Implemented with
				shifts only, but might not run in constant time	*/

			BigNumber2 u = new BigNumber2();
			// Keeps g·b ≡ x·u and z·b ≡ x·v modulo n, so the partner of whichever of u and v
			// reaches 1 is x/b. b must be nonzero; PointDouble, ScalarAddStep and DivideByElement
			// test for that first.
			BigNumber2 v = new BigNumber2();
			BigNumber2 g = new BigNumber2();
			BigNumber2 z = new BigNumber2();

			BigNumber2.CopyFrom(ref u, b);  // u = b
			BigNumber2.CopyFrom(ref v, n);  // v = n
			BigNumber2.CopyFrom(ref g, x);

			// g.Length is forced to n's length so the XOR and halving cover the same span as z.
			g.Length = n.Length;
			CopyElement(ref z, n);

			while (!ElementIsOne(u, n) && !ElementIsOne(v, n))
			{
				while ((u.Words[0] & 1) == 0)
				{
					HalveBinary(u, n, ref u);
					HalveBinary(g, n, ref g);
				}

				while ((v.Words[0] & 1) == 0)
				{
					HalveBinary(v, n, ref v);
					HalveBinary(z, n, ref z);
				}

				// u and v are both odd here, so their XOR is even and the next pass halves it.
				if (Compare(u, v, n) == 1)
				{
					XorElements(u, v, n, ref u);
					XorElements(g, z, n, ref g);
				}
				else
				{
					XorElements(v, u, n, ref v);
					XorElements(z, g, n, ref z);
				}
			}

			if (ElementIsOne(u, n))
			{
				BigNumber2.CopyFrom(ref y, g);
			}
			else
			{
				BigNumber2.CopyFrom(ref y, z);
			}
		}

		public static void InvertBinaryAlt(BigNumber2 x, BigNumber2 n, ref BigNumber2 y)
		{
			/* calculate y=x**-1 in GF(2^m)
				This is binary Euclidean GCD algorithm. Implemented with
				shifts only, but might not run in constant time.	*/

			BigNumber2 u = new BigNumber2();
			// Keeps w·x ≡ u and z·x ≡ v modulo n. x must be nonzero, which ComputeTraceBit,
			// SolveQuadraticPair and ScalarLadderMixed check before calling.
			BigNumber2 v = new BigNumber2();
			BigNumber2 w = new BigNumber2();
			BigNumber2 z = new BigNumber2();

			BigNumber2.CopyFrom(ref u, x);  // u = x
			BigNumber2.CopyFrom(ref v, n);  // v = n
			AssignOne(ref w, n);  // w = 1
			CopyElement(ref z, n); // z=0

			while (!ElementIsOne(u, n) && !ElementIsOne(v, n))
			{
				while ((u.Words[0] & 1) == 0)
				{
					HalveBinary(u, n, ref u);
					HalveBinary(w, n, ref w);
				}

				while ((v.Words[0] & 1) == 0)
				{
					HalveBinary(v, n, ref v);
					HalveBinary(z, n, ref z);
				}

				if (Compare(u, v, n) == 1)
				{
					XorElements(u, v, n, ref u);
					XorElements(w, z, n, ref w);
				}
				else
				{
					XorElements(v, u, n, ref v);
					XorElements(z, w, n, ref z);
				}
			}

			if (ElementIsOne(u, n))
			{
				BigNumber2.CopyFrom(ref y, w);
			}
			else
			{
				BigNumber2.CopyFrom(ref y, z);
			}
		}

		public static void SquareRepeated(BigNumber2 x, BigNumber2 b, int e, ref BigNumber2 r)
		{
			// Replaces r by r⁴ + x, with two SpreadBits calls as the fourth power, (bit length of
			// b − 1)/2 times starting from r = x. This gives r = x + x⁴ + x¹⁶ + … up to that
			// count. Example: b of bit length 6 gives n = 2 and r = x¹⁶ + x⁴ + x.
			// SolveQuadraticTraceCheck uses it only when the degree is odd.
			int s, n;
			BigNumber2 t = new BigNumber2();

			n = BigNumber2.BitLength(b);
			n = (n - 1) / 2;

			BigNumber2.CopyFrom(ref r, x);


			for (s = 0; s < n; s++)
			{
				SpreadBits(r, b, e, ref t);
				SpreadBits(t, b, e, ref r);

				XorElements(r, x, b, ref r);
			}
		}

		/// <summary>
		/// Raises xr to the power a in the binary field by left-to-right square-and-multiply. c
		/// starts as xr for a's top bit, and each lower bit squares c, then multiplies by xr if the
		/// bit is set. Example: a = 6 (110) gives c = xr, then xr³ at bit 1, then xr⁶ at bit 0. c
		/// must not be xr, because xr is read on every set bit.
		/// </summary>
		public static void ExponentiateTrace(BigNumber2 xr, BigNumber2 a, BigNumber2 b, int e, ref BigNumber2 c)
		{

			BigNumber2 t = new BigNumber2();
			BigNumber2 d = new BigNumber2();

			BigNumber2.CopyFrom(ref c, xr);    /* preserve x! */

			for (int i = BigNumber2.BitLength(a) - 2; i >= 0; i--)
			{
				SpreadBits(c, b, e, ref t);

				if (BigNumber2.TestBit(a, i))
				{
					MultiplyPolynomial(t, xr, b, e, ref d, ref c);
				}
				else
				{
					BigNumber2.CopyFrom(ref c, t);
				}
			}
		}

		/// <summary>
		/// Finds z with z² + z = x in the field defined by b. For odd degree, the candidate from
		/// SquareRepeated is checked directly. For even degree, a randomised method builds t1 from
		/// a random t2 and retries until t1² + t1 is nonzero. Returns false, leaving z unchanged,
		/// when no solution exists.
		/// </summary>
		public static bool SolveQuadraticTraceCheck(BigNumber2 x, BigNumber2 b, int e, ref BigNumber2 z)
		{
			int n = BigNumber2.BitLength(b) - 1;
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();

			if ((n & 1) == 1)
			{
				SquareRepeated(x, b, e, ref t1);

				SpreadBits(t1, b, e, ref t2);
				// t2 = t1² + t1, which must equal x for t1 to be a solution; otherwise false is
				// returned.
				XorElements(t2, t1, b, ref t2);
				if (Compare(x, t2, b) == 0)
				{
					BigNumber2.CopyFrom(ref z, t1);
					return true;
				}
			}
			else
			{
				BigNumber2 t3 = new BigNumber2();
				BigNumber2 t4 = new BigNumber2();
				BigNumber2 t5 = new BigNumber2();
				BigNumber2 t6 = new BigNumber2();

				do
				{
					// t2 is random, reduced modulo b.
					BigNumber2.FillRandom(t2, b.Length);
					ReduceDispatch(ref t2, b, e);

					/*t2 = a random value */
					CopyElement(ref t1, b);  /* t1=0 */
					BigNumber2.CopyFrom(ref t6, x);

					/* process bits from top-1 down to 1 */
					for (int i = 1; i <= n - 1; i++)
					{
						SpreadBits(t6, b, e, ref t3);
						MultiplyPolynomial(t2, t3, b, e, ref t4, ref t5);
						SpreadBits(t1, b, e, ref t4);
						XorElements(t5, t4, b, ref t1);
						XorElements(t3, x, b, ref t6);
					}
					// A nonzero trace means z² + z = x has no solution.
					if (!ElementIsZero(t6, b))
					{
						return false;
					}
					// t1² + t1 being zero means t1 came out as 0 or 1, which is of no use, so
					// another random t2 is drawn.
					SpreadBits(t1, b, e, ref t4);
					XorElements(t4, t1, b, ref t4);
				} while (ElementIsZero(t4, b));

				BigNumber2.CopyFrom(ref z, t1);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Adds the two-coordinate binary-curve points (r, ra) and (a, b), with m as the curve
		/// coefficient and w as the field polynomial. With λ = (ra + b)/(r + a), it gives rn = λ² +
		/// λ + r + a + m and rn2 = λ·(r + rn) + rn + ra. An input with Length 0 is infinity and
		/// returns the other point. Equal points are doubled by PointDouble, and equal first
		/// coordinates with different second ones give rn.Length = 0.
		/// </summary>
		public static void ScalarAddStep(BigNumber2 r, BigNumber2 ra, BigNumber2 a, BigNumber2 b, BigNumber2 m, BigNumber2 w, int e, ref BigNumber2 rn, ref BigNumber2 rn2)
		{
			if (a.Length == 0)
			{
				BigNumber2.CopyFrom(ref rn, r);
				BigNumber2.CopyFrom(ref rn2, ra);
				return;
			}

			if (r.Length == 0)
			{
				BigNumber2.CopyFrom(ref rn, a);
				BigNumber2.CopyFrom(ref rn2, b);
				return;
			}

			BigNumber2 x1 = new BigNumber2();
			BigNumber2 x2 = new BigNumber2();
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();

			// Comparing the first coordinates first also guarantees r + a is nonzero before
			// InvertBinary divides by it.
			if (Compare(r, a, w) == 0)
			{
				if (Compare(ra, b, w) == 0)
				{
					PointDouble(r, ra, m, w, e, ref rn, ref rn2);
					return;
				}
				else
				{
					rn.Length = 0;
					return;
				}
			}

			XorElements(r, a, w, ref x1);
			XorElements(ra, b, w, ref x2);
			InvertBinary(x2, x1, w, ref t1);  //t1 = x2/x1

			SpreadBits(t1, w, e, ref rn);
			XorElements(rn, t1, w, ref rn);
			XorElements(rn, x1, w, ref rn);
			XorElements(rn, m, w, ref rn);
			XorElements(r, rn, w, ref x1);

			MultiplyPolynomial(t1, x1, w, e, ref t2, ref rn2);
			XorElements(rn2, rn, w, ref rn2);
			XorElements(rn2, ra, w, ref rn2);

		}

		/// <summary>
		/// Doubles (x, y) on the binary curve with coefficient a modulo n, finishing with yt = x² +
		/// λ·xt + xt, where λ is t1. A zero x, or one with Length 0, gives infinity (xt.Length = 0)
		/// and keeps InvertBinary off a zero divisor.
		/// </summary>
		public static void PointDouble(BigNumber2 x, BigNumber2 y, BigNumber2 a, BigNumber2 n, int e, ref BigNumber2 xt, ref BigNumber2 yt)
		{
			if (x.Length == 0 || ElementIsZero(x, n))
			{
				xt.Length = 0;
				return;
			}

			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();

			InvertBinary(y, x, n, ref t1);  // t1 = y/x
			XorElements(x, t1, n, ref t1);  /* t1 = x + y/x */
			SpreadBits(t1, n, e, ref t2);
			XorElements(t1, t2, n, ref xt);     /* xt = t1^2 + t1 */

			XorElements(xt, a, n, ref xt);
			/* xt+=a	*/
			SpreadBits(x, n, e, ref yt);
			/* yt=x^2		*/
			MultiplyPolynomial(t1, xt, n, e, ref t3, ref t2);
			XorElements(yt, t2, n, ref yt);

			XorElements(yt, xt, n, ref yt);
		}


		/// <summary>
		/// Top-down double-and-add over the bits of m on the binary curve with coefficient a and
		/// field polynomial b. A set bit adds (r, ra) through ScalarAddStep, every bit above 0 then
		/// doubles through PointDouble, and bit 0 adds without doubling. Each step does its own
		/// inversion; t1.Length = 0 starts the running point at infinity.
		/// </summary>
		public static void ScalarMultiplyProjective(BigNumber2 r, BigNumber2 ra, BigNumber2 a, BigNumber2 b, BigNumber2 m, int e, ref BigNumber2 x, ref BigNumber2 y)
		{
			/* (x,y) = m*(r,ra) */
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 md = new BigNumber2();
			BigNumber2 am = new BigNumber2();

			t1.Length = 0;
			for (int i = BigNumber2.BitLength(m) - 1; i >= 1; i--)
			{
				if (BigNumber2.TestBit(m, i))
				{
					ScalarAddStep(t1, t2, r, ra, a, b, e, ref md, ref am);
				}
				else
				{
					BigNumber2.CopyFrom(ref md, t1);
					BigNumber2.CopyFrom(ref am, t2);
				}

				PointDouble(md, am, a, b, e, ref t1, ref t2);
			}
			if (BigNumber2.TestBit(m, 0))
			{
				ScalarAddStep(t1, t2, r, ra, a, b, e, ref md, ref am);
				BigNumber2.CopyFrom(ref t1, md);
				BigNumber2.CopyFrom(ref t2, am);
			}

			BigNumber2.CopyFrom(ref x, t1);
			BigNumber2.CopyFrom(ref y, t2);

		}

		public static bool CheckPointEquation(BigNumber2 n, BigNumber2 point, BigNumber2 a, BigNumber2 b, BigNumber2 m, int e)
		{
			/* checks y^2 + x*y == x^3 + a*x^2 + b */
			BigNumber2 px = new BigNumber2();
			// n is the first coordinate, point the second and m the field polynomial. np1 is
			// scratch for each multiply, and px and t2 are reused for partial sums, so the order
			// of calls matters.
			BigNumber2 np1 = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();

			SpreadBits(n, m, e, ref px);   // px = x^2
			MultiplyPolynomial(px, a, m, e, ref np1, ref np2); // np2 = a*x^2
			MultiplyPolynomial(px, n, m, e, ref np1, ref t2); // t2 = x^3
			XorElements(np2, t2, m, ref px);
			XorElements(px, b, m, ref px); //px += b
			SpreadBits(point, m, e, ref t2); // t2 = y^2
			MultiplyPolynomial(point, n, m, e, ref np1, ref np2);     //np2 = x*y
			XorElements(np2, t2, m, ref t2);

			return Compare(px, t2, m) == 0;
		}

		/// <summary>
		/// Returns the low bit of x times the inverse of p in the field defined by pr. When p is
		/// zero it returns 0, which also keeps InvertBinaryAlt off a zero input.
		/// </summary>
		public static int ComputeTraceBit(BigNumber2 p, BigNumber2 x, BigNumber2 pr, int e)
		{
			/* returns bit 0 of p/x */
			BigNumber2 t = new BigNumber2();
			BigNumber2 np1 = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();

			if (ElementIsZero(p, pr))
			{
				return 0;
			}

			InvertBinaryAlt(p, pr, ref t);              /* 1/p */
			MultiplyPolynomial(x, t, pr, e, ref np1, ref np2);
			return (int)(np2.Words[0]) & 1;
		}
		/// <summary>
		/// Recovers the second coordinate from x on the binary curve with coefficients a and b. It
		/// solves t² + t = x + a + b/x² and returns y = t·x or (t + 1)·x, whichever has t's low bit
		/// matching z; it returns false when that equation has no solution. When x is zero, y is
		/// instead b raised to the exponent that ShiftLeft builds in t1.
		/// </summary>
		public static bool SolveQuadraticPair(int z, BigNumber2 x, BigNumber2 a, BigNumber2 b, BigNumber2 p, int e, ref BigNumber2 y)
		{
			/* recover y from x and the sign bit z */

			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			if (ElementIsZero(x, p))
			{
				BigNumber2.ShiftLeft(t1, BigNumber2.BitLength(p) - 1);
				ExponentiateTrace(b, t1, p, e, ref y);
				return true;
			}

			InvertBinaryAlt(x, p, ref t1);  // t1 = 1/x
			SpreadBits(t1, p, e, ref t2);
			MultiplyPolynomial(t2, b, p, e, ref t3, ref t1);   // t1 = b/x^2
			XorElements(t1, a, p, ref t1);
			XorElements(t1, x, p, ref t1);

			if (SolveQuadraticTraceCheck(t1, p, e, ref t2))  // t2^2 + t2 = x + a + b/x^2
			{
				// Adding 1 flips only bit 0, and (t + 1)² + (t + 1) = t² + t, so both are
				// solutions. Example: z = 1 with t's low bit 0 selects t + 1.
				if ((t2.Words[0] & 1) == z)
				{
					MultiplyPolynomial(t2, x, p, e, ref t3, ref y);
				}
				else
				{
					AssignOne(ref t1, p);	// 1
					XorElements(t2, t1, p, ref t2);
					MultiplyPolynomial(t2, x, p, e, ref t3, ref y);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Doubles the three-coordinate point (x, y, z) on the binary curve with coefficients a and
		/// b modulo m, without an inversion. It gives zn = x²·z², xn = x⁴ + b·z⁴ and yn = b·z⁴·zn +
		/// xn·(y² + a·zn + b·z⁴). The a·zn term is skipped when a is zero and becomes a plain XOR
		/// when a is one. An x with Length 0 gives xn.Length = 0.
		/// </summary>
		public static void AddAffineStep(BigNumber2 x, BigNumber2 y, BigNumber2 z, BigNumber2 a, BigNumber2 b, BigNumber2 m, int e, ref BigNumber2 xn, ref BigNumber2 yn, ref BigNumber2 zn)
		{
			if (x.Length == 0)
			{
				xn.Length = 0;
				return;
			}

			BigNumber2 ra = new BigNumber2();
			BigNumber2 rb = new BigNumber2();

			BigNumber2 t3 = new BigNumber2();
			BigNumber2 t4 = new BigNumber2();

			SpreadBits(z, m, e, ref ra); // ra = z^2
			SpreadBits(x, m, e, ref rb); // rb = x^2
			// zn = z²·x², formed while rb still holds x²; rb is read again for x⁴ before it
			// becomes b·z⁴.
			MultiplyPolynomial(ra, rb, m, e, ref t3, ref zn);

			SpreadBits(rb, m, e, ref xn);
			SpreadBits(ra, m, e, ref t4);
			MultiplyPolynomial(b, t4, m, e, ref t3, ref rb);
			XorElements(xn, rb, m, ref xn);

			SpreadBits(y, m, e, ref ra);
			if (ElementIsOne(a, m))
			{
				XorElements(ra, zn, m, ref ra);
			}
			else
			{
				if (!ElementIsZero(a, m))
				{
					MultiplyPolynomial(a, zn, m, e, ref t3, ref t4);
					XorElements(ra, t4, m, ref ra);
				}
			}

			XorElements(ra, rb, m, ref ra);
			MultiplyPolynomial(xn, ra, m, e, ref t3, ref yn);
			MultiplyPolynomial(rb, zn, m, e, ref t3, ref ra);
			XorElements(yn, ra, m, ref yn);
		}
		/// <summary>
		/// Adds the three-coordinate point (a, a2, xa) and the two-coordinate point (b, b2) on the
		/// binary curve, with xb and p as curve coefficients and p2 as field polynomial. With B =
		/// b·xa + a, A = b2·xa² + a2 and C = xa·B: xc = C², c = A² + (C + xb·xa²)·B² + A·C, and c2
		/// = (A·C + xc)·(c + b·xc) + (b + b2)·xc². Equal points are doubled by AddAffineStep with a
		/// third coordinate of 1; opposite points give c.Length = 0.
		/// </summary>
		public static void MultiplyMixed(BigNumber2 a, BigNumber2 a2, BigNumber2 xa, BigNumber2 b, BigNumber2 b2, BigNumber2 xb, BigNumber2 p, BigNumber2 p2, int e, ref BigNumber2 c, ref BigNumber2 c2, ref BigNumber2 xc)
		{

			// Infinity on either side passes the other point through. When the first point is
			// infinity, the third coordinate is set to 1 at p2's length.
			if (b.Length == 0)
			{
				BigNumber2.CopyFrom(ref c, a);
				BigNumber2.CopyFrom(ref c2, a2);
				BigNumber2.CopyFrom(ref xc, xa);
				return;
			}

			if (a.Length == 0)
			{
				BigNumber2.CopyFrom(ref c, b);
				BigNumber2.CopyFrom(ref c2, b2);
				AssignOne(ref xc, p2);
				return;
			}

			BigNumber2 x1 = new BigNumber2();
			BigNumber2 x2 = new BigNumber2();
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();

			MultiplyPolynomial(b, xa, p2, e, ref t3, ref x1);
			SpreadBits(xa, p2, e, ref x2);
			XorElements(x1, a, p2, ref c);
			MultiplyPolynomial(xa, c, p2, e, ref t3, ref x1);
			MultiplyPolynomial(x2, b2, p2, e, ref t3, ref t1);
			XorElements(a2, t1, p2, ref c2);

			// B zero means the first coordinates coincide. A zero as well means equal points;
			// otherwise they are opposite.
			if (ElementIsZero(c, p2))
			{           /* no update of z */
				if (ElementIsZero(c2, p2))
				{
					AssignOne(ref x1, p2);
					AddAffineStep(b, b2, x1, xb, p, p2, e, ref c, ref c2, ref xc);
					return;
				}
				else
				{
					c.Length = 0;
					return;
				}
			}
			SpreadBits(x1, p2, e, ref xc);
			MultiplyPolynomial(x1, c2, p2, e, ref t3, ref t1);

			if (ElementIsOne(xb, p2))
			{
				XorElements(x1, x2, p2, ref x1);
			}
			else
			{
				if (!ElementIsZero(xb, p2))
				{
					MultiplyPolynomial(x2, xb, p2, e, ref t3, ref t2);
					XorElements(x1, t2, p2, ref x1);
				}
			}

			// x2 held xa² up to here and is now reused for B².
			SpreadBits(c, p2, e, ref x2);
			MultiplyPolynomial(x1, x2, p2, e, ref t3, ref c);

			SpreadBits(c2, p2, e, ref x2);
			XorElements(c, x2, p2, ref c);

			XorElements(c, t1, p2, ref c);

			MultiplyPolynomial(b, xc, p2, e, ref t3, ref x2);
			XorElements(x2, c, p2, ref x2);
			SpreadBits(xc, p2, e, ref x1);
			XorElements(t1, xc, p2, ref t1);
			MultiplyPolynomial(x2, t1, p2, e, ref t3, ref c2);
			XorElements(b, b2, p2, ref x2);
			MultiplyPolynomial(x1, x2, p2, e, ref t3, ref t1);
			XorElements(c2, t1, p2, ref c2);
		}

		/// <summary>
		/// Does the same doubling as PointDouble with (y2, a) as the point and a2 as the curve
		/// coefficient, ending with y1 = y2² + t1·y + y. A zero y2, or one with Length 0, gives
		/// y.Length = 0 with no division.
		/// </summary>
		public static void DivideByElement(BigNumber2 y2, BigNumber2 a, BigNumber2 a2, BigNumber2 p, int e, ref BigNumber2 y, ref BigNumber2 y1)
		{
			if (y2.Length == 0 || ElementIsZero(y2, p))
			{
				y.Length = 0;
				return;
			}
			BigNumber2 t1 = new BigNumber2();
			BigNumber2 t2 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();

			InvertBinary(a, y2, p, ref t1);  // t1 = a/y2
			XorElements(y2, t1, p, ref t1);  /* t1 = y2 + a/y2 */
			SpreadBits(t1, p, e, ref t2);
			XorElements(t1, t2, p, ref y);     /* y = t1^2 + t1 */

			XorElements(y, a2, p, ref y);
			/* y+=a2	*/
			SpreadBits(y2, p, e, ref y1);
			/* y1=y2^2		*/
			MultiplyPolynomial(t1, y, p, e, ref t3, ref t2);
			XorElements(y1, t2, p, ref y1);

			XorElements(y1, y, p, ref y1);
		}

		public static void InvertTwoElements(BigNumber2 an, BigNumber2 an2, BigNumber2 xa, BigNumber2 p, int e, ref BigNumber2 xn, ref BigNumber2 xn2)
		{

			// Converts three coordinates back to two with one inversion: xn = an/xa and xn2 =
			// an2/xa². xa must be nonzero, which ScalarLadderMixed checks before calling.
			BigNumber2 an3 = new BigNumber2();
			BigNumber2 an4 = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			InvertBinaryAlt(xa, p, ref an3);  /* 1/z */
			SpreadBits(an3, p, e, ref an4);  // 1/z^2
			MultiplyPolynomial(an, an3, p, e, ref t3, ref xn);
			MultiplyPolynomial(an2, an4, p, e, ref t3, ref xn2);
		}

		public static void ScalarLadderMixed(BigNumber2 r, BigNumber2 ra, BigNumber2 a, BigNumber2 b, BigNumber2 m, BigNumber2 k, int e, ref BigNumber2 x, ref BigNumber2 y)
		{
			// Top-down double-and-add of k times (r, ra) on the binary curve with coefficients a
			// and b and field polynomial m. The running point (md, am, mdx) stays in three
			// coordinates, so the loop does no inversion; MultiplyMixed adds on a set bit and
			// AddAffineStep doubles. md.Length = 0 starts at infinity, and mdx needs no starting
			// value because MultiplyMixed sets the third coordinate to 1 when its first point is
			// infinity.
			BigNumber2 md = new BigNumber2();
			BigNumber2 am = new BigNumber2();
			BigNumber2 mdx = new BigNumber2();
			BigNumber2 amy = new BigNumber2();
			BigNumber2 t3 = new BigNumber2();
			BigNumber2 np2 = new BigNumber2();

			md.Length = 0;
			for (int i = BigNumber2.BitLength(k) - 1; i > 0; i--)
			{
				if (BigNumber2.TestBit(k, i))
				{
					MultiplyMixed(md, am, mdx, r, ra, a, b, m, e, ref t3, ref amy, ref np2);
				}
				else
				{
					BigNumber2.CopyFrom(ref t3, md);
					BigNumber2.CopyFrom(ref amy, am);
					BigNumber2.CopyFrom(ref np2, mdx);
				}

				AddAffineStep(t3, amy, np2, a, b, m, e, ref md, ref am, ref mdx);
			}
			if (BigNumber2.TestBit(k, 0))
			{
				MultiplyMixed(md, am, mdx, r, ra, a, b, m, e, ref t3, ref amy, ref np2);
				BigNumber2.CopyFrom(ref md, t3);
				BigNumber2.CopyFrom(ref am, amy);

				BigNumber2.CopyFrom(ref mdx, np2);
			}

			// Infinity or a zero third coordinate gives x.Length = 0 and y = 0; otherwise
			// InvertTwoElements converts back to two coordinates.
			if (md.Length == 0 || IsZero(mdx, m))
			{
				x.Length = 0;
				CopyElement(ref y, m);
				return;
			}
			else
			{
				InvertTwoElements(md, am, mdx, m, e, ref x, ref y);
				return;
			}
		}

		/* octet encode functions */
		public static byte[] ToBigEndianBytes(BigNumber2 x)
		{
			// Writes x as 4·Length bytes, most significant word first and each word big-endian;
			// leading zero words are kept. Example: words [0x01020304, 0x0A0B0C0D] (word 0 first)
			// give 0A 0B 0C 0D 01 02 03 04.
			byte[] output = new byte[x.Length << 2];
			int p = 0;
			for (int i = x.Length - 1; i >= 0; i--)
			{
				output[p] = (byte)((x.Words[i] >> 24) & 0xFF);
				output[p + 1] = (byte)((x.Words[i] >> 16) & 0xFF);
				output[p + 2] = (byte)((x.Words[i] >> 8) & 0xFF);
				output[p + 3] = (byte)((x.Words[i]) & 0xFF);

				p += 4;
			}
			return output;
		}

		/// <summary>
		///  
		///takes an input of length b which could be less than the length of the  
		///return array r
		///returns a byte array r padded to the front if necessary
		///with zeros to the full length b
		///r: byte array output result
		///b: length of expected bytes, padded at the front
		/// </summary>
		/// <param name="x"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static byte[] ToByteArrayPadded(BigNumber2 x, int b)
		{
			byte[] r;
			byte[] input = ToBigEndianBytes(x);
			int i, n, s = input.Length;
			// Leading zero bytes are skipped, so only the significant bytes count against b.
			// Example: x = 0x00001234 in one word gives 00 00 12 34, so i = 2 and n = 2; b = 4
			// returns 00 00 12 34, and b = 1 throws. A zero x has n = 0 and returns b zero bytes.
			for (i = 0; i < s && input[i] == 0; i++)
			{
			}

			n = s - i;
			if (b < n)
			{
				throw new System.Security.Cryptography.CryptographicException("Size too small");
			}

			r = new byte[b];
			System.Array.Copy(input, i, r, b - n, n);

			return r;
		}

		/// <summary>
		/// Builds the field polynomial with bits b and 0 set, plus bits c, d and e when they are
		/// positive: d = e = 0 gives three terms, and all positive gives five. (b + 32) &gt;&gt; 5
		/// is the number of words needed to hold bit b; for example, b = 163 gives 6 words, with
		/// bit 163 in word 5.
		/// </summary>
		public static void SetTrinomialPolynomial(BigNumber2 x, int b, int c, int d, int e)
		{
			// build the reduction polynomial

			x.Length = (b + 32) >> 5;
			int i;
			for (i = 0; i < x.Length; i++)
			{
				x.Words[i] = 0;
			}

			// set bit b
			BigNumber2.SetBit(x, b, true);
			// set bit 0
			BigNumber2.SetBit(x, 0, true);

			if (c > 0)
			{
				BigNumber2.SetBit(x, c, true);
			}

			if (d > 0)
			{
				BigNumber2.SetBit(x, d, true);
			}
			if (e > 0)
			{
				BigNumber2.SetBit(x, e, true);
			}
		}

		/// <summary>
		/// Reads a polynomial back. a[0] gets the degree (bit length minus 1), and b[0], c[0] and
		/// d[0] the first three set bits strictly between 0 and the degree in ascending order, or 0
		/// when fewer exist. Only element 0 of each array is written. Example: bits 0, 7 and 163
		/// set give 163, 7, 0, 0.
		/// </summary>
		public static void ExtractExponents(BigNumber2 x, int[] a, int[] b, int[] c, int[] d)
		{
			int b1 = 0;
			int b2 = 0;
			int b3 = 0;
			int top = BigNumber2.BitLength(x) - 1;
			int j, t;

			t = 0;
			for (j = 1; j < top; j++)
			{
				if (BigNumber2.TestBit(x, j))
				{
					b1 = j;
					t = j + 1;
					break;
				}
			}
			for (j = t; j < top; j++)
			{
				if (BigNumber2.TestBit(x, j))
				{
					b2 = j;
					t = j + 1;
					break;
				}
			}
			for (j = t; j < top; j++)
			{
				if (BigNumber2.TestBit(x, j))
				{
					b3 = j;
					break;
				}
			}
			a[0] = top;
			b[0] = b1;
			c[0] = b2;
			d[0] = b3;
		}

		#endregion


		/// <summary>
		/// 256-entry lookup table indexed by one byte. SpreadBits ORs two lookups into each output
		/// word, the second shifted up 16 bits.
		/// </summary>
		private static uint[] BitSpreadTable = {
			0x0, 0x1, 0x4, 0x5, 0x10, 0x11, 0x14, 0x15, 0x40, 0x41, 0x44, 0x45, 0x50, 0x51, 0x54, 0x55, 0x100, 0x101, 0x104, 0x105, 0x110, 
			0x111, 0x114, 0x115, 0x140, 0x141, 0x144, 0x145, 0x150, 0x151, 0x154, 0x155, 0x400, 0x401, 0x404, 0x405, 0x410, 0x411, 0x414, 0x415, 0x440, 0x441, 
			0x444, 0x445, 0x450, 0x451, 0x454, 0x455, 0x500, 0x501, 0x504, 0x505, 0x510, 0x511, 0x514, 0x515, 0x540, 0x541, 0x544, 0x545, 0x550, 0x551, 0x554, 
			0x555, 0x1000, 0x1001, 0x1004, 0x1005, 0x1010, 0x1011, 0x1014, 0x1015, 0x1040, 0x1041, 0x1044, 0x1045, 0x1050, 0x1051, 0x1054, 0x1055, 0x1100, 0x1101, 0x1104, 0x1105, 
			0x1110, 0x1111, 0x1114, 0x1115, 0x1140, 0x1141, 0x1144, 0x1145, 0x1150, 0x1151, 0x1154, 0x1155, 0x1400, 0x1401, 0x1404, 0x1405, 0x1410, 0x1411, 0x1414, 0x1415, 0x1440, 0x1441, 
			0x1444, 0x1445, 0x1450, 0x1451, 0x1454, 0x1455, 0x1500, 0x1501, 0x1504, 0x1505, 0x1510, 0x1511, 0x1514, 0x1515, 0x1540, 0x1541, 0x1544, 0x1545, 0x1550, 0x1551, 0x1554, 0x1555, 
			0x4000, 0x4001, 0x4004, 0x4005, 0x4010, 0x4011, 0x4014, 0x4015, 0x4040, 0x4041, 0x4044, 0x4045, 0x4050, 0x4051, 0x4054, 0x4055, 0x4100, 0x4101, 0x4104, 0x4105, 0x4110, 
			0x4111, 0x4114, 0x4115, 0x4140, 0x4141, 0x4144, 0x4145, 0x4150, 0x4151, 0x4154, 0x4155, 0x4400, 0x4401, 0x4404, 0x4405, 0x4410, 0x4411, 0x4414, 0x4415, 0x4440, 0x4441, 
			0x4444, 0x4445, 0x4450, 0x4451, 0x4454, 0x4455, 0x4500, 0x4501, 0x4504, 0x4505, 0x4510, 0x4511, 0x4514, 0x4515, 0x4540, 0x4541, 0x4544, 0x4545, 0x4550, 0x4551, 0x4554, 
			0x4555, 0x5000, 0x5001, 0x5004, 0x5005, 0x5010, 0x5011, 0x5014, 0x5015, 0x5040, 0x5041, 0x5044, 0x5045, 0x5050, 0x5051, 0x5054, 0x5055, 0x5100, 0x5101, 0x5104, 0x5105, 
			0x5110, 0x5111, 0x5114, 0x5115, 0x5140, 0x5141, 0x5144, 0x5145, 0x5150, 0x5151, 0x5154, 0x5155, 0x5400, 0x5401, 0x5404, 0x5405, 0x5410, 0x5411, 0x5414, 0x5415, 0x5440, 0x5441, 
			0x5444, 0x5445, 0x5450, 0x5451, 0x5454, 0x5455, 0x5500, 0x5501, 0x5504, 0x5505, 0x5510, 0x5511, 0x5514, 0x5515, 0x5540, 0x5541, 0x5544, 0x5545, 0x5550, 0x5551, 0x5554, 
			0x5555 };
	}
}
