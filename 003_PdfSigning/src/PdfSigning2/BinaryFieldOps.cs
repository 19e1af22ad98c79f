/*
 * Elliptic-curve point arithmetic on BigNumber word arrays, over two kinds of field: integers
 * modulo an odd modulus, and binary polynomials reduced by a polynomial modulus. Every element is
 * padded to modulus.WordCount words. A curve identifier picks either a fixed word-folding
 * reduction or a generic one, through ReduceByDegree on the integer side and ReduceByForm on the
 * polynomial side. Field helpers for adding, subtracting, halving, dividing and square roots feed
 * point doubling and addition, and four scalar routines combine these into left-to-right
 * double-and-add. An X with WordCount zero marks the point at infinity, and scratch BigNumbers
 * passed in by callers are overwritten.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {
    /// <summary>
    /// Holds only static methods and one static table, SpreadTable, so every piece of state passed
    /// between calls lives in the BigNumber arguments and scratch values the caller supplies.
    /// </summary>
    internal class BinaryFieldOps {
        /// <summary>
        /// Reduces a product of up to 12 words to 6 words without division. The low six words start
        /// the sum, and words 6..11 are added back in three fixed arrangements. Only the closing
        /// loop reads modulus, subtracting it while sum exceeds it, and the result then replaces
        /// value. sum and term are scratch and are overwritten.
        /// </summary>
        public static void MulFixed6(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term)
        {
            // Words between value.WordCount and index 11 may hold leftovers, and the fixed
            // indexing below reads all twelve, so they are cleared first.
            int bits = value.WordCount;
            for (; bits < 12; bits++) {
                value.Words[bits] = 0;
            }
            sum.Words[0] = value.Words[ 0];
            sum.Words[1] = value.Words[ 1];
            sum.Words[2] = value.Words[ 2];
            sum.Words[3] = value.Words[ 3];
            sum.Words[4] = value.Words[ 4];
            sum.Words[5] = value.Words[ 5];
            sum.WordCount = 6;
            // The first folded term repeats words 6 and 7 at positions 0-1 and 2-3. WordCount 4
            // tells Add that only these four words count.
            term.Words[0] = value.Words[ 6];
            term.Words[1] = value.Words[ 7];
            term.Words[2] = value.Words[ 6];
            term.Words[3] = value.Words[ 7];
            term.WordCount = 4;
            BigNumber.Add(sum,term,sum);
            // Positions 0 and 1 must be cleared here because they still hold words 6 and 7 from
            // the previous term.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = value.Words[ 8];
            term.Words[3] = value.Words[ 9];
            term.Words[4] = value.Words[ 8];
            term.Words[5] = value.Words[ 9];
            term.WordCount = 6;
            BigNumber.Add(sum,term,sum);
            // This third term writes all six positions, so nothing from the previous term survives
            // into it.
            term.Words[0] = value.Words[10];
            term.Words[1] = value.Words[11];
            term.Words[2] = value.Words[10];
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[10];
            term.Words[5] = value.Words[11];
            term.WordCount = 6;
            BigNumber.Add(sum,term,sum);
            // Trims leading zero words so IsGreaterThan compares by real length. The scan stops at
            // index 0, so a zero sum keeps WordCount 1.
            bits = sum.WordCount - 1;
            for (; bits > 0 && sum.Words[bits] == 0; bits--) {}
            sum.WordCount = bits + 1;
            while (BigNumber.IsGreaterThan(sum,modulus)) BigNumber.Subtract(sum,modulus,sum);
            // value is both input and output, so the reduced sum is copied back into it.
            BigNumber.CopyFrom(ref value,sum);
        }

        /// <summary>
        /// Same scheme for a 14-word input and a 7-word result, but with two added terms and two
        /// subtracted ones. Before each subtraction, sum is lifted by one modulus when term is
        /// larger, so the unsigned difference does not wrap.
        /// </summary>
        public static void MulFixed7(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term)
        {
            int bits = value.WordCount;
            for (; bits < 14; bits++) {
                value.Words[bits] = 0;
            }
            /* Calculate T1 */
            sum.WordCount = 7; term.WordCount = 7;
            sum.Words[0] = value.Words[ 0];
            sum.Words[1] = value.Words[ 1];
            sum.Words[2] = value.Words[ 2];
            sum.Words[3] = value.Words[ 3];
            sum.Words[4] = value.Words[ 4];
            sum.Words[5] = value.Words[ 5];
            sum.Words[6] = value.Words[ 6];
            /* Calculate T2 */
            term.Words[0] = 0;
            // Words 7..10 are placed three words up. Positions 0-2 stay zero for this term and the
            // next, which rewrites only positions 3-6.
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[ 7];
            term.Words[4] = value.Words[ 8];
            term.Words[5] = value.Words[ 9];
            term.Words[6] = value.Words[10];
            BigNumber.Add(sum,term,sum);
            // The second half of T2 relies on positions 0-2 still being zero, and clears position
            // 6, which held word 10.
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = 0;
            BigNumber.Add(sum,term,sum);
            /* Calculate T3 */
            term.Words[0] = value.Words[ 7];
            term.Words[1] = value.Words[ 8];
            term.Words[2] = value.Words[ 9];
            term.Words[3] = value.Words[10];
            term.Words[4] = value.Words[11];
            term.Words[5] = value.Words[12];
            term.Words[6] = value.Words[13];
            // term is trimmed before the comparison, since WordCount 7 with zero top words would
            // make it compare as a longer number.
            bits = term.WordCount - 1;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            // Adding a whole modulus does not change the residue class, and it keeps the
            // subtraction from wrapping when term is larger than sum by no more than one modulus.
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T4 */
            term.Words[0] = value.Words[11];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = 0;
            // Only positions 0-2 can be nonzero for T4, so the trim starts at index 2.
            bits = 2;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if(BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Result */
            bits = sum.WordCount - 1;
            for(; bits > 0 && sum.Words[bits] == 0; bits--) {}
            sum.WordCount = bits + 1;
            while (BigNumber.IsGreaterThan(sum,modulus)) BigNumber.Subtract(sum,modulus,sum);
            BigNumber.CopyFrom(ref value,sum);
        }

        /// <summary>
        /// Folds a 16-word input into 8 words. Four terms are added, with T3 and T4 each passed
        /// through Add twice so they count double, and four are subtracted, each behind the
        /// lift-by-modulus guard. Every term is built in place in term, and any position a term
        /// does not use is explicitly zeroed.
        /// </summary>
        public static void MulFixed8(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term)
        {
            int bits = value.WordCount;
            for (; bits < 16; bits++) {
                value.Words[bits] = 0;
            }
            /* Calculate T1 */
            sum.WordCount = 8; term.WordCount = 8;
            sum.Words[0] = value.Words[ 0];
            sum.Words[1] = value.Words[ 1];
            sum.Words[2] = value.Words[ 2];
            sum.Words[3] = value.Words[ 3];
            sum.Words[4] = value.Words[ 4];
            sum.Words[5] = value.Words[ 5];
            sum.Words[6] = value.Words[ 6];
            sum.Words[7] = value.Words[ 7];
            /* Calculate T3 */
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            // Adding the same term twice doubles its weight without needing a shift.
            BigNumber.Add(sum,term,sum);
            BigNumber.Add(sum,term,sum);
            /* Calculate T4 */
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[12];
            term.Words[4] = value.Words[13];
            term.Words[5] = value.Words[14];
            term.Words[6] = value.Words[15];
            term.Words[7] = 0;
            BigNumber.Add(sum,term,sum);
            BigNumber.Add(sum,term,sum);
            /* Calculate T5 */
            term.Words[0] = value.Words[ 8];
            term.Words[1] = value.Words[ 9];
            term.Words[2] = value.Words[10];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            BigNumber.Add(sum,term,sum);
            /* Calculate T6 */
            term.Words[0] = value.Words[ 9];
            term.Words[1] = value.Words[10];
            term.Words[2] = value.Words[11];
            term.Words[3] = value.Words[13];
            term.Words[4] = value.Words[14];
            term.Words[5] = value.Words[15];
            term.Words[6] = value.Words[13];
            term.Words[7] = value.Words[ 8];
            BigNumber.Add(sum,term,sum);
            /* Calculate T7 */
            term.Words[0] = value.Words[11];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[ 8];
            term.Words[7] = value.Words[10];
            // term.WordCount is still 8 from the start of the method. The trim from index 7 sets
            // the real length before the comparison.
            bits = 7;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T8 */
            term.Words[0] = value.Words[12];
            term.Words[1] = value.Words[13];
            term.Words[2] = value.Words[14];
            term.Words[3] = value.Words[15];
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[ 9];
            term.Words[7] = value.Words[11];
            bits = 7;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T9 */
            term.Words[0] = value.Words[13];
            term.Words[1] = value.Words[14];
            term.Words[2] = value.Words[15];
            term.Words[3] = value.Words[ 8];
            term.Words[4] = value.Words[ 9];
            term.Words[5] = value.Words[10];
            term.Words[6] = 0;
            term.Words[7] = value.Words[12];
            bits = 7;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T10 */
            term.Words[0] = value.Words[14];
            term.Words[1] = value.Words[15];
            term.Words[2] = 0;
            term.Words[3] = value.Words[ 9];
            term.Words[4] = value.Words[10];
            term.Words[5] = value.Words[11];
            term.Words[6] = 0;
            term.Words[7] = value.Words[13];
            bits = 7;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Result */
            bits = sum.WordCount - 1;
            for(; bits > 0 && sum.Words[bits] == 0; bits--) {}
            sum.WordCount = bits + 1;
            while (BigNumber.IsGreaterThan(sum,modulus)) BigNumber.Subtract(sum,modulus,sum);
            BigNumber.CopyFrom(ref value,sum);
        }

        /// <summary>
        /// Folds a 24-word input into 12 words with the same add-then-subtract pattern as
        /// MulFixed8. Some later terms (T7, T8, T11) rewrite only part of term and rely on the
        /// zeros that the previous term left in the other positions, so the order of the term
        /// blocks matters.
        /// </summary>
        public static void MulFixed12(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term)
        {
            int bits = value.WordCount;
            for (; bits < 24; bits++) {
                value.Words[bits] = 0;
            }
            /* Calculate T1 */
            sum.WordCount = 12; term.WordCount = 12;
            sum.Words[ 0] = value.Words[ 0];
            sum.Words[ 1] = value.Words[ 1];
            sum.Words[ 2] = value.Words[ 2];
            sum.Words[ 3] = value.Words[ 3];
            sum.Words[ 4] = value.Words[ 4];
            sum.Words[ 5] = value.Words[ 5];
            sum.Words[ 6] = value.Words[ 6];
            sum.Words[ 7] = value.Words[ 7];
            sum.Words[ 8] = value.Words[ 8];
            sum.Words[ 9] = value.Words[ 9];
            sum.Words[10] = value.Words[10];
            sum.Words[11] = value.Words[11];
            /* Calculate T3 */
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = 0;
            term.Words[4] = value.Words[21];
            term.Words[5] = value.Words[22];
            term.Words[6] = value.Words[23];
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            // T3 is added twice, which gives it double weight.
            BigNumber.Add(sum,term,sum);
            BigNumber.Add(sum,term,sum);
            /* Calculate T4 */
            term.Words[0] = value.Words[12];
            term.Words[1] = value.Words[13];
            term.Words[2] = value.Words[14];
            term.Words[3] = value.Words[15];
            term.Words[4] = value.Words[16];
            term.Words[5] = value.Words[17];
            term.Words[6] = value.Words[18];
            term.Words[7] = value.Words[19];
            term.Words[8] = value.Words[20];
            term.Words[9] = value.Words[21];
            term.Words[10] = value.Words[22];
            term.Words[11] = value.Words[23];
            BigNumber.Add(sum,term,sum);
            /* Calculate T5 */
            term.Words[0] = value.Words[21];
            term.Words[1] = value.Words[22];
            term.Words[2] = value.Words[23];
            term.Words[3] = value.Words[12];
            term.Words[4] = value.Words[13];
            term.Words[5] = value.Words[14];
            term.Words[6] = value.Words[15];
            term.Words[7] = value.Words[16];
            term.Words[8] = value.Words[17];
            term.Words[9] = value.Words[18];
            term.Words[10] = value.Words[19];
            term.Words[11] = value.Words[20];
            BigNumber.Add(sum,term,sum);
            /* Calculate T6 */
            term.Words[0] = 0;
            term.Words[1] = value.Words[23];
            term.Words[2] = 0;
            term.Words[3] = value.Words[20];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            term.Words[8] = value.Words[16];
            term.Words[9] = value.Words[17];
            term.Words[10] = value.Words[18];
            term.Words[11] = value.Words[19];
            BigNumber.Add(sum,term,sum);
            /* Calculate T7 */
            term.Words[1] = 0;
            term.Words[3] = 0;
            term.Words[4] = value.Words[20];
            term.Words[5] = value.Words[21];
            term.Words[6] = value.Words[22];
            term.Words[7] = value.Words[23];
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            BigNumber.Add(sum,term,sum);
            /* Calculate T8 */
            term.Words[0] = value.Words[20];
            term.Words[3] = value.Words[21];
            term.Words[4] = value.Words[22];
            term.Words[5] = value.Words[23];
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            BigNumber.Add(sum,term,sum);
            /* Calculate T9 */
            term.Words[0] = value.Words[23];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = value.Words[14];
            term.Words[4] = value.Words[15];
            term.Words[5] = value.Words[16];
            term.Words[6] = value.Words[17];
            term.Words[7] = value.Words[18];
            term.Words[8] = value.Words[19];
            term.Words[9] = value.Words[20];
            term.Words[10] = value.Words[21];
            term.Words[11] = value.Words[22];
            bits = 11;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T10 */
            term.Words[0] = 0;
            term.Words[1] = value.Words[20];
            term.Words[2] = value.Words[21];
            term.Words[3] = value.Words[22];
            term.Words[4] = value.Words[23];
            term.Words[5] = 0;
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            bits = 11;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if (BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Calculate T11 */
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[23];
            term.Words[4] = value.Words[23];
            term.Words[5] = 0;
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            bits = 11;
            for(; bits > 0 && term.Words[bits] == 0; bits--) {}
            term.WordCount = bits + 1;
            if(BigNumber.IsGreaterThan(term,sum)) BigNumber.Add(sum,modulus,sum);
            BigNumber.Subtract(sum,term,sum);
            /* Result */
            bits = sum.WordCount - 1;
            for(; bits > 0 && sum.Words[bits] == 0; bits--) {}
            sum.WordCount = bits + 1;
            while (BigNumber.IsGreaterThan(sum,modulus)) BigNumber.Subtract(sum,modulus,sum);
            BigNumber.CopyFrom(ref value,sum);
        }

        /// <summary>
        /// Splits a value of up to 34 words at bit 521 (word 16, bit 9, since 16·32+9 = 521) and
        /// adds the high part to the low part. For a modulus of 2^521 − 1 this is a reduction step,
        /// because 2^521 leaves remainder 1. modulus is read only by the closing subtract loop, and
        /// high is scratch.
        /// </summary>
        public static void ReduceWords17(BigNumber value, BigNumber modulus, BigNumber high)
        {
            int bits = value.WordCount;
            // The shift loop below reads value.Words[bits+17] up to index 33, so everything above
            // the real length is cleared first.
            for (; bits < 35; bits++) {
                value.Words[bits] = 0;
            }
            /* Calculate T1 */
            high.WordCount = 17;
            for (bits = 0; bits < 17; bits++) {
                // Each high word joins the top 23 bits of one word with the low 9 bits of the
                // next, which is value shifted right by 521 bits. For example, bits = 0 combines
                // word 16 >> 9 with word 17 << 23.
                high.Words[bits] = value.Words[bits+16] >> 9 | value.Words[bits+17] << 23;
            }
            /* Calculate T2 */
            value.Words[16] &= 511;
            // Together with the 9-bit mask on word 16 just above, this leaves value holding only
            // its low 521 bits in 17 words.
            for (bits = 17; bits < 34; bits++) {
                value.Words[bits] = 0;
            }
            value.WordCount = 17;
            // The sum of two 521-bit parts can carry one bit further, and the trim and subtract
            // loop below absorb that carry.
            BigNumber.Add(value,high,value);
            bits = value.WordCount-1;
            for (; bits > 0 && value.Words[bits] == 0; bits--) {}
            value.WordCount = bits+1;
            while (BigNumber.IsGreaterThan(value,modulus)) BigNumber.Subtract(value,modulus,value);
        }

        /// <summary>
        /// Reduces a binary polynomial of up to 11 words in place so it fits in 163 bits: word 5
        /// keeps its low 3 bits, and 5·32+3 = 163. Words 10 down to 6 are XORed back into lower
        /// words at fixed shifts. Because the loop runs from the top down, bits pushed into word 6
        /// or above by an earlier step are folded again by a later one. modulus is not read here.
        /// </summary>
        public static void ReduceField163(BigNumber value)
        {
            int bits = 10;
            uint t1;
            for (; bits >= 6; bits--) {
                t1 = value.Words[bits];
                // Word bits starts 32·bits − 163 = 32·(bits−6) + 29 bits above the cut. Its copies
                // therefore begin at bit 29 of word bits−6 and spill into the next two words.
                value.Words[bits-6] ^= t1 << 29;
                value.Words[bits-5] ^= t1 <<  4 ^ t1 << 3 ^ t1 ^ t1 >> 3;
                value.Words[bits-4] ^= t1 >> 28 ^ t1 >> 29;
            }
            // After the loop, bits 163 and up sit in word 5 above bit 2. t1 takes them, folds them
            // from bit 0 upward, and the mask then clears them.
            t1 = value.Words[5] >> 3;
            value.Words[ 0] ^= t1 << 7 ^ t1 << 6 ^ t1 << 3 ^ t1;
            value.Words[ 1] ^= t1 >> 25 ^ t1 >> 26;
            value.Words[ 5] &= 7;
            // Words 6 and up have already been folded, so zeroing them and setting WordCount 6
            // leaves a plain 6-word element.
            bits = 6;
            for (; bits < value.WordCount; bits++) {
                value.Words[bits] = 0;
            }
            value.WordCount = 6;
        }

        /// <summary>
        /// Same in-place folding for inputs of up to 16 words, cut at 7·32+9 = 233 bits. Words 15
        /// down to 8 are each XORed into four lower words. Then the part of word 7 above bit 8 is
        /// folded and masked away.
        /// </summary>
        public static void ReduceField233(BigNumber value)
        {
            int bits = 15;
            uint t1;
            for (; bits >= 8; bits--) {
                t1 = value.Words[bits];
                // Word bits lies 32·(bits−8) + 23 bits above the cut, hence the copy at bit 23 of
                // word bits−8 with its spill into bits−7. A second copy, shifted one bit left,
                // lands in words bits−5 and bits−4.
                value.Words[bits-8] ^= t1 << 23;
                value.Words[bits-7] ^= t1 >>  9;
                value.Words[bits-5] ^= t1 <<  1;
                value.Words[bits-4] ^= t1 >> 31;
            }
            // The nine-bit mask leaves word 7 with bits up to 232, and t1 carries the higher bits
            // down before they are cleared.
            t1 = value.Words[7] >> 9;
            value.Words[ 0] ^= t1;
            value.Words[ 2] ^= t1 << 10;
            value.Words[ 3] ^= t1 >> 22;
            value.Words[ 7] &= 511;
            bits = 8;
            for (; bits < value.WordCount; bits++) { value.Words[bits] = 0; }
            value.WordCount = 8;
        }

        /// <summary>
        /// Cut at 8·32+27 = 283 bits, for inputs of up to 18 words. Word bits sits 32·(bits−9) + 5
        /// bits above the cut (288 − 283 = 5), so four shifted copies start from bit 5 of word
        /// bits−9, with spill into bits−8.
        /// </summary>
        public static void ReduceField283(BigNumber value)
        {
            int bits = 17;
            uint t1;
            for (; bits >= 9; bits--) {
                t1 = value.Words[bits];
                value.Words[bits-9] ^= t1 << 5 ^ t1 << 10 ^ t1 << 12 ^ t1 << 17;
                value.Words[bits-8] ^= t1 >> 27 ^ t1 >> 22 ^ t1 >> 20 ^ t1 >> 15;
            }
            // Bits 27..31 of word 8 lie above the cut. They fold into word 0 alone, because the
            // largest shift, 12, keeps five bits within one word.
            t1 = value.Words[8] >> 27;
            value.Words[0] ^= t1 ^ t1 << 5 ^ t1 << 7 ^ t1 << 12;
            value.Words[8] &= 134217727;
            bits = 9;
            for (; bits < value.WordCount; bits++) { value.Words[bits] = 0; }
            value.WordCount = 9;
        }

        /// <summary>
        /// Cut at 12·32+25 = 409 bits, for inputs of up to 26 words. Since 416 − 409 = 7, the first
        /// copy of word bits starts at bit 7 of word bits−13 with spill into bits−12. The second
        /// copy starts at bit 30 of word bits−11 and spills into bits−10.
        /// </summary>
        public static void ReduceField409(BigNumber value)
        {
            int bits = 25;
            uint t1;
            for (; bits >= 13; bits--) {
                t1 = value.Words[bits];
                value.Words[bits-13] ^= t1 << 7;
                value.Words[bits-12] ^= t1 >> 25;
                value.Words[bits-11] ^= t1 << 30;
                value.Words[bits-10] ^= t1 >> 2;
            }
            // The seven bits of word 12 above bit 24 fold into word 0 and, shifted by 23, into
            // word 2, where they still fit.
            t1 = value.Words[12] >> 25;
            value.Words[ 0] ^= t1;
            value.Words[ 2] ^= t1 << 23;
            value.Words[12] &= 33554431;
            bits = 13;
            for (; bits < value.WordCount; bits++) { value.Words[bits] = 0; }
            value.WordCount = 13;
        }

        /// <summary>
        /// Cut at 17·32+27 = 571 bits, for inputs of up to 36 words. Since 576 − 571 = 5, the
        /// copies of word bits start at bit 5 of word bits−18 and spill into bits−17.
        /// </summary>
        public static void ReduceField571(BigNumber value)
        {
            int bits = 35;
            uint t1;
            for (; bits >= 18; bits--) {
                t1 = value.Words[bits];
                value.Words[bits-18] ^= t1 << 5 ^ t1 << 7 ^ t1 << 10 ^ t1 << 15;
                value.Words[bits-17] ^= t1 >> 27 ^ t1 >> 25 ^ t1 >> 22 ^ t1 >> 17;
            }
            // Only five bits sit above the cut in word 17, and the largest shift, 10, keeps them
            // inside word 0.
            t1 = value.Words[17] >> 27;
            value.Words[ 0] ^= t1 ^ t1 << 2 ^ t1 << 5 ^ t1 << 10;
            value.Words[17] &= 134217727;
            bits = 18;
            for (; bits < value.WordCount; bits++) { value.Words[bits] = 0; }
            value.WordCount = 18;
        }


        /// <summary>
        /// Makes target the zero element at field size. Words above modulus.WordCount are left
        /// untouched.
        /// </summary>
        public static void CopyZeroLength( ref BigNumber target, BigNumber modulus )
        {
            target.WordCount = modulus.WordCount;
            for (int i = 0; i < target.WordCount; i++) { target.Words[i] = 0; }
        }

        /// <summary>
        /// Makes target the element 1 at field size. As in CopyZeroLength, words above WordCount
        /// are untouched.
        /// </summary>
        public static void SetOneValue( ref BigNumber target, BigNumber modulus )
        {
            target.WordCount = modulus.WordCount;
            target.Words[0] = 1;
            for(int i = 1; i < target.WordCount; i++) { target.Words[i] = 0; }
        }

        /// <summary>
        /// Loads a one-word constant at field length, with the upper positions copied from
        /// BigNumber.ZeroValue. LadderMultiply uses it to load 3.
        /// </summary>
        public static void AssignShiftedWord( ref BigNumber target, BigNumber modulus, UInt32 word )
        {
            target.WordCount = modulus.WordCount;
            Array.Copy(BigNumber.ZeroValue.Words, 0, target.Words, 1, target.WordCount-1);
            target.Words[0] = word;
        }

        /// <summary>
        /// Compares only the first modulus.WordCount words and ignores value.WordCount. Callers
        /// must therefore pad value to field size with clean upper words. It serves as the stop
        /// test of the integer inversion loops.
        /// </summary>
        public static Boolean IsOneWords( BigNumber value, BigNumber modulus )
        {
            if (value.Words[0] != 1) return false;
            for (int i = 1; i < modulus.WordCount; i++) {
                if (value.Words[i] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads words up to modulus.WordCount even when value.WordCount is smaller, so a shorter
        /// value counts as zero only if its stale upper words are zero as well.
        /// </summary>
        public static Boolean IsZeroWords( BigNumber value, BigNumber modulus )
        {
            for(int i = 0; i < modulus.WordCount; i++) {
                if (value.Words[i] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Field square on the integer side: value times itself, reduced by the curve's routine.
        /// </summary>
        public static void SquareAndReduce( BigNumber value, BigNumber modulus, BigNumber temp1, BigNumber temp2, Int32 curve, ref BigNumber result )
        {
            MultiplyAndReduce(value, value, modulus, temp1, temp2, curve, ref result);
        }

        /// <summary>
        /// Full BigNumber product followed by ReduceByDegree. temp1 and temp2 are overwritten by
        /// the reduction.
        /// </summary>
        public static void MultiplyAndReduce( BigNumber left, BigNumber right, BigNumber modulus, BigNumber temp1, BigNumber temp2, Int32 curve, ref BigNumber result ) {
            BigNumber.Multiply(left, right, ref result);
            ReduceByDegree(ref result, modulus, temp1, temp2, curve);
        }

        /// <summary>
        /// Chooses the reduction by curve. Five identifiers pick a fixed folding routine for 6, 7,
        /// 8, 12 or 17 words, and any other value falls back to BigNumber.Modulo. In every case the
        /// result is then padded to field length.
        /// </summary>
        public static void ReduceByDegree( ref BigNumber value, BigNumber modulus, BigNumber temp1, BigNumber temp2, Int32 curve )
        {
            switch (curve) {
            case 24833:
                MulFixed6(value,modulus,temp1,temp2);
                break;
            case 24834:
                MulFixed7(value,modulus,temp1,temp2);
                break;
            case 24835:
                MulFixed8(value,modulus,temp1,temp2);
                break;
            case 24836:
                MulFixed12(value,modulus,temp1,temp2);
                break;
            case 24837:
                ReduceWords17(value,modulus,temp1);
                break;
            default:
				// The generic path writes the remainder into temp1 and copies it back, so temp1 is
				// overwritten here just as in the fixed routines.
				BigNumber.Modulo(value, modulus, ref temp1);
				BigNumber.CopyFrom(ref value, temp1);
                break;
            }
            // Pads with zero words up to modulus.WordCount so the word-wise helpers, which read
            // that many words, see a clean element.
            for(int i = value.WordCount; i < modulus.WordCount; i++) { value.Words[i] = 0; }
            value.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Returns 1, −1 or 0 by comparing words from the top index modulus.WordCount−1 downward.
        /// WordCount is not consulted, so both operands must be padded to field length.
        /// </summary>
        public static Int32 CompareMagnitude( BigNumber left, BigNumber right, BigNumber modulus )
        {
            for (int i = modulus.WordCount-1; i >= 0; i--) {
                if (left.Words[i] != right.Words[i]) {
                    if (left.Words[i] > right.Words[i]) return 1;
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Computes value to the power exponent modulo modulus with BigNumber.ModPow, then pads the
        /// result to field length. SolveQuadratic uses it for its fixed-exponent powers.
        /// </summary>
        public static void MultiplyWide( BigNumber value, BigNumber exponent, BigNumber modulus, ref BigNumber result )
        {
            BigNumber.ModPow(value, exponent, modulus, ref result);
            for(int i = result.WordCount; i < modulus.WordCount; i++) { result.Words[i] = 0; }
            result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Adds two field elements word by word, then subtracts modulus once if the top word
        /// carried out or the sum is not below modulus. With both inputs below modulus the sum is
        /// below twice the modulus, so one subtraction is enough. result may be the same object as
        /// left or right, because each word is read before it is written.
        /// </summary>
        public static void AddModulo( BigNumber left, BigNumber right, BigNumber modulus, ref BigNumber result )
        {
			UInt32 carry = 0, sum;
			int i = 0;
			for(; i < modulus.WordCount; i++) {
				// Adding only the low 31 bits of each word keeps the partial sum within 32 bits.
				// The two top bits plus bit 31 of that sum form a count from 0 to 3: its low bit
				// becomes bit 31 of the word and its high bit is the carry out. For example,
				// 0x80000000 + 0x80000000 gives partial sum 0 and count 2, so the word is 0 and
				// the carry is 1.
				sum = (left.Words[i]&0x7FFFFFFF) + (right.Words[i]&0x7FFFFFFF) + carry;
				carry = (left.Words[i]>>31) + (right.Words[i]>>31) + (sum>>31);
				result.Words[i] = (sum&0x7FFFFFFF) | (carry<<31);
				carry >>= 1;
			}
			// carry now holds the carry out of the top word. Either that carry or a result at
			// least equal to modulus triggers the subtraction.
			if (carry != 0 || CompareMagnitude(result, modulus, modulus) >= 0) {
				carry = 0;
				i = 0;
				for(; i < modulus.WordCount; i++) {
					sum = modulus.Words[i];
					// This is a borrow chain. With a borrow pending, the word minus the modulus
					// word minus 1 borrows again unless the word is strictly larger; with none
					// pending, a borrow starts when the word is smaller. ~carry turns 0 into a
					// nonzero flag.
					if (carry != 0) {
						if (result.Words[i] > sum) carry = 0;
						result.Words[i] = result.Words[i] - sum - 1;
					} else {
						if (result.Words[i] < sum) carry = ~carry;
						result.Words[i] -= sum;
					}
				}
			}
			result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Returns left − right in the field, choosing the branch with CompareMagnitude so the raw
        /// difference is never negative. For example, with one-word values and modulus 7, left 2
        /// and right 5 go through the first branch and give 2 + 7 − 5 = 4. result may alias either
        /// input.
        /// </summary>
        public static void SubtractModulo( BigNumber left, BigNumber right, BigNumber modulus, ref BigNumber result )
        {
			UInt32 carry, borrow, sum, word;
			Int32 i;
			if (CompareMagnitude(left, right, modulus) < 0) {
				carry = 0; borrow = 0;
				i = 0;
				for(; i < modulus.WordCount; i++) {
					// left + modulus is built with the same 31-bit carry trick as AddModulo, and
					// right is subtracted from each sum word with its own borrow flag in the same
					// pass. The final carry and borrow cancel because the true result lies between
					// 0 and modulus.
					sum = (left.Words[i]&0x7FFFFFFF) + (modulus.Words[i]&0x7FFFFFFF) + carry;
					carry = (left.Words[i]>>31) + (modulus.Words[i]>>31) + (sum>>31);
					sum = (sum&0x7FFFFFFF) | (carry<<31);
					carry >>= 1;
					word = right.Words[i];
					if (borrow != 0) {
						if (sum > word) borrow = 0;
						result.Words[i] = sum - word - 1;
					} else {
						if (sum < word) borrow = ~borrow;
						result.Words[i] = sum - word;
					}
				}
			} else {
				carry = 0;
				i = 0;
				for(; i < modulus.WordCount; i++) {
					word = right.Words[i];
					if (carry != 0) {
						if (left.Words[i] > word) carry = 0;
						result.Words[i] = left.Words[i] - word - 1;
					} else {
						if (left.Words[i] < word) carry = ~carry;
						result.Words[i] = left.Words[i] - word;
					}
				}
			}
			result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Divides a field element by 2. An even value is shifted right one bit. An odd one first
        /// gets modulus added, which makes it even when modulus is odd, and the sum, up to one bit
        /// longer, is then shifted. For example, with modulus 7: 3 is odd, 3 + 7 = 10, and 10 / 2 =
        /// 5, which doubled is 10 ≡ 3.
        /// </summary>
        public static void HalveModulo( BigNumber value, BigNumber modulus, ref BigNumber result)
        {
            Int32 i;
            if ((value.Words[0]&0x01) != 0) {
				UInt32 carry = 0, sum;
				i = 0;
				for (; i < modulus.WordCount; i++) {
					sum = (value.Words[i]&0x7FFFFFFF) + (modulus.Words[i]&0x7FFFFFFF) + carry;
					carry = (value.Words[i]>>31) + (modulus.Words[i]>>31) + (sum>>31);
					result.Words[i] = (sum&0x7FFFFFFF) | (carry<<31);
					carry >>= 1;
				}
                // The carry out of the top word goes one word above field length so the shift loop
                // can pull it into bit 31 of the top word. result.Words needs room at index
                // modulus.WordCount.
                result.Words[modulus.WordCount] = carry;
				i = 0;
				for (; i < modulus.WordCount; i++) {
					// Each result word takes its own bits shifted down one place, with bit 0 of
					// the next word as its new bit 31.
					result.Words[i] = (result.Words[i]>>1) | (result.Words[i+1]<<31);
				}
            } else {
				i = 0;
				for(; i < modulus.WordCount-1; i++) {
					result.Words[i] = (value.Words[i]>>1) | (value.Words[i+1]<<31);
				}
                result.Words[modulus.WordCount-1] = value.Words[modulus.WordCount-1]>>1;
			}
			result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Computes numerator / denominator modulo modulus with a binary extended Euclid loop. u
        /// starts as denominator and v as modulus, paired with x1 = numerator and x2 = 0. Every
        /// halving and subtraction keeps x1·denominator ≡ u·numerator and x2·denominator ≡
        /// v·numerator, so when u or v reaches 1 its partner is the quotient. For example, with
        /// modulus 7, numerator 3 and denominator 2, u halves to 1 while x1 halves to 5, and 5·2 =
        /// 10 ≡ 3.
        /// </summary>
        public static void InvertModulo( BigNumber numerator, BigNumber denominator, BigNumber modulus, ref BigNumber result )
        {
			BigNumber u = new BigNumber(), v = new BigNumber(), x1 = new BigNumber(), x2 = new BigNumber();
            BigNumber.CopyFrom(ref u, denominator);
            BigNumber.CopyFrom(ref v,modulus);
            BigNumber.CopyFrom(ref x1,numerator);
            CopyZeroLength(ref x2, modulus);
            // denominator must be nonzero and share no factor with modulus, otherwise neither u
            // nor v reaches 1. The check after the loop picks whichever partner got there.
            while (!IsOneWords(u, modulus) && !IsOneWords(v, modulus)) {
                while ((u.Words[0]&0x01) == 0) {
                    HalveModulo(u, modulus, ref u);
                    HalveModulo(x1, modulus, ref x1);
                }
                while ((v.Words[0]&0x01) == 0) {
                    HalveModulo(v,modulus,ref v);
                    HalveModulo(x2,modulus,ref x2);
                }
                // After the halving loops both u and v are odd, so subtracting the smaller from
                // the larger leaves an even number for the next pass. x1 and x2 take the same step
                // so the congruences keep holding.
                if (CompareMagnitude(u, v, modulus) >= 0) {
                    SubtractModulo(u,v,modulus,ref u);
                    SubtractModulo(x1,x2,modulus,ref x1);
                } else {
                    SubtractModulo(v,u,modulus,ref v);
                    SubtractModulo(x2,x1,modulus,ref x2);
                }
            }
            if(IsOneWords(u, modulus)) {
                BigNumber.CopyFrom(ref result, x1);
            }else{
                BigNumber.CopyFrom(ref result, x2);
            }
            result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Finds a square root of value modulo modulus, choosing the method from the low bits of
        /// modulus. Modulus ≡ 3 mod 4 uses one power, ≡ 5 mod 8 uses a short fixed formula, and the
        /// remaining ≡ 1 mod 8 case uses a randomized Lucas-sequence search. Each branch squares
        /// its candidate and compares it with value. An even modulus matches no branch and returns
        /// false, and root is written only on success.
        /// </summary>
        public static Boolean SolveQuadratic( BigNumber value, BigNumber modulus, Int32 curve, ref BigNumber root)
        {
            Boolean found = false;
            if ((modulus.Words[0] & (3)) == (3)) {
                BigNumber candidate = new BigNumber(), exponent = new BigNumber();
                BigNumber temp1 = new BigNumber();
                BigNumber temp2 = new BigNumber();
                BigNumber check = new BigNumber();
                BigNumber.CopyFrom(ref exponent, modulus);
				// For modulus ≡ 3 mod 4, shifting right by 2 gives (modulus − 3)/4, and the
				// increment makes it (modulus + 1)/4. For example, modulus 7 gives exponent 2; for
				// value 2, 2² = 4 and 4² = 16 ≡ 2, so 4 is the root.
				BigNumber.ShiftRight(exponent, 2);
                /* p+1/4 */
                BigNumber.Increment(exponent);
                MultiplyWide(value, exponent, modulus, ref candidate);
                SquareAndReduce(candidate, modulus, temp1, temp2, curve, ref check);
                // A value with no square root still produces a candidate, so only this check
                // decides found.
                found = CompareMagnitude(value, check, modulus) == 0;
                if (found) {
                    BigNumber.CopyFrom(ref root, candidate);
                }
            } else if ((modulus.Words[0] & (7)) == (5)) {
                BigNumber power = new BigNumber(), temp1 = new BigNumber(), temp2 = new BigNumber();
                BigNumber candidate = new BigNumber(), twice = new BigNumber(), factor = new BigNumber();
                BigNumber.CopyFrom(ref power, modulus);
				// Shifting right by 3 gives (modulus − 5)/8 for modulus ≡ 5 mod 8; for example,
				// modulus 13 gives 1.
				BigNumber.ShiftRight(power, 3);
                /* p-5/8 */
                AddModulo(value, value, modulus, ref twice);
                /* 2a */
                MultiplyWide(twice, power, modulus, ref candidate);
                // With v = (2·value)^((modulus−5)/8) now in candidate, the next steps form i =
                // 2·value·v², then i − 1, then the root value·v·(i − 1). power and factor are
                // reused as scratch, so power no longer holds the exponent after this line.
                SquareAndReduce(candidate, modulus, temp1, temp2, curve, ref power);
                MultiplyAndReduce(twice, power, modulus, temp1, temp2, curve, ref factor);
                SetOneValue(ref temp1,modulus);
                SubtractModulo(factor, temp1, modulus, ref factor);
                MultiplyAndReduce(factor, candidate, modulus, temp1, temp2, curve, ref power);
                MultiplyAndReduce(power, value, modulus, temp1, temp2, curve, ref candidate);
                SquareAndReduce(candidate, modulus, temp1, temp2, curve, ref power);
                found = CompareMagnitude(power, value, modulus) == 0;
                if (found) {
                    BigNumber.CopyFrom(ref root, candidate);
                }
            } else if ((modulus.Words[0] & (3)) == (1)) {
                BigNumber square = new BigNumber(), temp1 = new BigNumber(), temp2 = new BigNumber();
                BigNumber lucasU = new BigNumber(), fourValue = new BigNumber(), seed = new BigNumber();
                BigNumber valueCopy = new BigNumber(), exponent = new BigNumber(), lucasV = new BigNumber();
                // Each pass draws a random seed, reduces it into the field, and runs the Lucas
                // sequences with exponent (modulus + 1)/2. A pass with a zero discriminant, or one
                // ending in U = ±1, is retried with a new seed.
                for (;;) {
                    BigNumber.Randomize(seed, modulus.WordCount);
                    ReduceByDegree(ref seed, modulus, temp1, temp2, curve);
                    BigNumber.CopyFrom(ref valueCopy, value);
                    BigNumber.CopyFrom(ref exponent, modulus);
                    // For odd modulus, (modulus >> 1) + 1 equals (modulus + 1)/2; for example, 17
                    // gives 9.
                    BigNumber.ShiftRightOne(exponent);
                    BigNumber.Increment(exponent);
                    if (InversionLoop(exponent, seed, valueCopy, modulus, curve, ref lucasU, ref lucasV)) {
                        SquareAndReduce(lucasV, modulus, temp1, temp2, curve, ref square);
                        AddModulo(valueCopy,valueCopy,modulus, ref fourValue);
                        AddModulo(fourValue,fourValue,modulus, ref fourValue);
                        // If V² equals 4·value, then (V/2)² equals value, so halving V gives the
                        // root.
                        if (CompareMagnitude(square,fourValue,modulus) == 0) {
                            HalveModulo(lucasV, modulus, ref root);
                            return true;
                        }
                        // When U is neither 1 nor −1 (U + 1 nonzero), the search stops and reports
                        // no root. U = ±1 only sends the loop round again with another seed.
                        if (!IsOneWords(lucasU, modulus)) {
                            SetOneValue(ref temp1,modulus);
                            AddModulo(lucasU,temp1,modulus, ref fourValue);
                            if(!IsZeroWords(fourValue,modulus)) break;
                        }
                    }
                }
                return false;
            }
            return found;
        }

        /// <summary>
        /// Runs the same binary Euclid loop as InvertModulo with the numerator fixed at 1, so the
        /// result is value⁻¹ modulo modulus. value must be nonzero and coprime to modulus for u or
        /// v to reach 1.
        /// </summary>
        public static void InvertModuloOdd( BigNumber value, BigNumber modulus, ref BigNumber result )
        {
			BigNumber u = new BigNumber();
			BigNumber v = new BigNumber();
			BigNumber x1 = new BigNumber();
			BigNumber x2 = new BigNumber();
			BigNumber.CopyFrom(ref u, value);
			BigNumber.CopyFrom(ref v, modulus);
			SetOneValue(ref x1, modulus);
			CopyZeroLength(ref x2, modulus);
			while (!IsOneWords(u,modulus) && !IsOneWords(v,modulus)) {
				while ((u.Words[0]&0x01)==0) {
					HalveModulo(u, modulus, ref u);
					HalveModulo(x1, modulus, ref x1);
				}
				while ((v.Words[0]&0x01)==0) {
					HalveModulo(v,modulus,ref v);
					HalveModulo(x2,modulus,ref x2);
				}
				if (CompareMagnitude(u, v, modulus) >= 0) {
					SubtractModulo(u,v,modulus,ref u);
					SubtractModulo(x1,x2,modulus,ref x1);
				} else {
					SubtractModulo(v,u,modulus,ref v);
					SubtractModulo(x2,x1,modulus,ref x2);
				}
			}
			if(IsOneWords(u, modulus)) {
                BigNumber.CopyFrom(ref result, x1);
            } else {
                BigNumber.CopyFrom(ref result, x2);
            }
			result.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Computes the Lucas sequences U_k and V_k for P = seed and Q = value at k = exponent,
        /// modulo modulus. It walks the exponent's bits from the top, starting from U_1 = 1 and V_1
        /// = P. It returns false with no result when the discriminant P² − 4Q is zero, which
        /// SolveQuadratic answers by trying another seed.
        /// </summary>
        public static Boolean InversionLoop( BigNumber exponent, BigNumber seed, BigNumber value, BigNumber modulus, Int32 curve, ref BigNumber lucasU, ref BigNumber lucasV )
        {
            BigNumber square = new BigNumber(), temp1 = new BigNumber(), temp2 = new BigNumber(), product = new BigNumber(), discriminant = new BigNumber();

            SetOneValue(ref lucasU, modulus);
            BigNumber.CopyFrom(ref lucasV, seed);
            // The discriminant is seed² − 4·value, with 4·value built by doubling twice.
            SquareAndReduce(seed, modulus, temp1, temp2, curve, ref discriminant);
            AddModulo(value, value, modulus, ref temp1);
            AddModulo(temp1, temp1, modulus, ref temp1);
            SubtractModulo(discriminant, temp1, modulus, ref discriminant);
            if(IsZeroWords(discriminant, modulus)) {
                return false;
            }
            // The top bit is already covered by U_1 and V_1, so the loop starts one bit lower.
            // Each step doubles k: U_2k = U_k·V_k and V_2k = (V_k² + D·U_k²)/2, with the halving
            // done by HalveModulo.
            for(int bit = BigNumber.BitLength(exponent)-2; bit>=0; bit--) {
                SquareAndReduce(lucasU, modulus, temp1, temp2, curve, ref square);
                MultiplyAndReduce(square, discriminant, modulus, temp1, temp2, curve, ref product);
                SquareAndReduce(lucasV, modulus, temp1, temp2, curve, ref square);
                AddModulo(square, product, modulus, ref temp1);
                HalveModulo(temp1, modulus, ref square);
                // lucasU is replaced only after old U and V have both been used. square holds the
                // new V until lucasV takes it on the next line.
                MultiplyAndReduce(lucasU, lucasV, modulus, temp1, temp2, curve, ref product); BigNumber.CopyFrom(ref lucasU,product);
                BigNumber.CopyFrom(ref lucasV,square);
                // A set bit adds one to k: U_k+1 = (P·U_k + V_k)/2 and V_k+1 = (D·U_k + P·V_k)/2.
                // Both are computed from the old U and V before either is replaced.
                if(BigNumber.TestBit(exponent, bit)){
                    MultiplyAndReduce(discriminant, lucasU, modulus, temp1, temp2, curve, ref square);
                    MultiplyAndReduce(seed, lucasV, modulus, temp1, temp2, curve, ref product);
                    AddModulo(product, square, modulus, ref temp1);
                    HalveModulo(temp1, modulus, ref product);
                    MultiplyAndReduce(seed, lucasU, modulus, temp1, temp2, curve, ref square);
                    AddModulo(square, lucasV, modulus, ref temp1);
                    HalveModulo(temp1, modulus, ref square);
                    BigNumber.CopyFrom(ref lucasU,square);
                    BigNumber.CopyFrom(ref lucasV,product);
                }
            }
            return true;
        }

        /// <summary>
        /// Doubles a point in Jacobian coordinates (x = X/Z², y = Y/Z³) for any coefficient a. It
        /// uses M = 3X² + a·Z⁴ and S = 4X·Y², giving X' = M² − 2S, Y' = M·(S − X') − 8Y⁴ and Z' =
        /// 2Y·Z. An input with X.WordCount 0 gives infinity. temps[4] and temps[5] are reduction
        /// scratch and temps[0..3] hold intermediates, so inputs and outputs must be separate from
        /// temps.
        /// </summary>
        public static void ScalarStepA( BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, BigNumber curveA, Int32 curve, BigNumber[] temps, ref BigNumber resultX, ref BigNumber resultY, ref BigNumber resultZ )
        {
            if(x.WordCount == 0) {
                resultX.WordCount = 0;
                return;
            }
            BigNumber tn0 = temps[0], tn1 = temps[1], tn2 = temps[2], tn3 = temps[3], tn4 = temps[4], tn5 = temps[5];
            // When a is zero the a·Z⁴ term is skipped and tn0 is simply set to zero.
            if(!IsZeroWords(curveA, modulus)) {
                SquareAndReduce(z, modulus, tn4, tn5, curve, ref tn0);
                SquareAndReduce(tn0, modulus, tn4, tn5, curve, ref tn2);
                MultiplyAndReduce(curveA, tn2, modulus, tn4, tn5, curve, ref tn0);
            }else{
                CopyZeroLength(ref tn0, modulus);
            }
            SquareAndReduce(x, modulus, tn4, tn5, curve, ref tn1);
            AddModulo(tn1, tn1, modulus, ref tn2);
            AddModulo(tn2, tn1, modulus, ref tn1);
            AddModulo(tn0, tn1, modulus, ref tn2);
            // tn0 = 2Y, from which come Z' = 2Y·Z, (2Y)² = 4Y² and S = 4Y²·X.
            AddModulo(y, y, modulus, ref tn0);
            MultiplyAndReduce(tn0, z, modulus, tn4, tn5, curve, ref resultZ);
            SquareAndReduce(tn0, modulus, tn4, tn5, curve, ref resultY);
            MultiplyAndReduce(resultY, x, modulus, tn4, tn5, curve, ref tn3);
            // (4Y²)² = 16Y⁴ is halved to 8Y⁴ in resultY, which is subtracted at the end.
            SquareAndReduce(resultY, modulus, tn4, tn5, curve, ref tn0);
            HalveModulo(tn0, modulus, ref resultY);
            SquareAndReduce(tn2, modulus, tn4, tn5, curve, ref tn0);
            AddModulo(tn3,tn3, modulus, ref tn1);
            SubtractModulo(tn0, tn1, modulus, ref resultX);
            SubtractModulo(tn3, resultX, modulus, ref tn0);
            MultiplyAndReduce(tn0, tn2, modulus, tn4, tn5, curve, ref tn1);
            SubtractModulo(tn1, resultY, modulus, ref tn0);
            // The final Y goes through tn0 because the subtraction reads resultY, which still
            // holds 8Y⁴.
            BigNumber.CopyFrom(ref resultY, tn0);
        }

        /// <summary>
        /// Jacobian doubling as in ScalarStepA, except that M is 3·(X − Z²)·(X + Z²). That equals
        /// 3X² − 3Z⁴, the a = −3 case, with fewer squarings. LadderMultiply selects it when curveA
        /// ≡ −3.
        /// </summary>
        public static void ScalarStepB( BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, Int32 curve, BigNumber[] temps, ref BigNumber resultX, ref BigNumber resultY, ref BigNumber resultZ )
        {
            if(x.WordCount == 0) {
                resultX.WordCount = 0;
                return ;
            }
            BigNumber tn0 = temps[0], tn1 = temps[1], tn2 = temps[2], tn3 = temps[3], tn4 = temps[4], tn5 = temps[5];
            SquareAndReduce(z, modulus, tn4, tn5, curve, ref tn0);
            SubtractModulo(x, tn0, modulus, ref tn2);
            AddModulo(x, tn0, modulus, ref tn1);
            MultiplyAndReduce(tn1, tn2, modulus, tn4, tn5, curve, ref tn0);
            // tn4 briefly holds 2·M here. It is consumed by the next addition before any reduction
            // uses it as scratch again.
            AddModulo(tn0, tn0, modulus, ref tn4);
            AddModulo(tn4, tn0, modulus, ref tn2);
            AddModulo(y, y, modulus, ref tn0);
            MultiplyAndReduce(tn0, z, modulus, tn4, tn5, curve, ref resultZ);
            SquareAndReduce(tn0, modulus, tn4, tn5, curve, ref resultY);
            MultiplyAndReduce(resultY, x, modulus, tn4, tn5, curve, ref tn3);
            SquareAndReduce(resultY, modulus, tn4, tn5, curve, ref tn0);
            HalveModulo(tn0, modulus, ref resultY);
            SquareAndReduce(tn2, modulus, tn4, tn5, curve, ref tn0);
            AddModulo(tn3,tn3, modulus, ref tn1);
            SubtractModulo(tn0, tn1, modulus, ref resultX);
            SubtractModulo(tn3, resultX, modulus, ref tn0);
            MultiplyAndReduce(tn0, tn2, modulus, tn4, tn5, curve, ref tn1);
            SubtractModulo(tn1, resultY, modulus, ref tn0);
            BigNumber.CopyFrom(ref resultY, tn0);
        }

        /// <summary>
        /// Adds an affine point (x2, y2) to a Jacobian point (X1, Y1, Z1). With H = x2·Z1² − X1 and
        /// r = y2·Z1³ − Y1, it sets Z' = Z1·H, X' = r² − H³ − 2·X1·H² and Y' = r·(X1·H² − X') −
        /// Y1·H³. If either point is infinity the other is returned, the affine one with Z = 1. It
        /// uses temps[0..6], with temps[5] and temps[6] as reduction scratch.
        /// </summary>
        public static void PointAddStep( BigNumber x1, BigNumber y1, BigNumber z1, BigNumber x2, BigNumber y2, BigNumber modulus, Int32 curve, BigNumber[] temps, ref BigNumber resultX, ref BigNumber resultY, ref BigNumber resultZ )
        {
            if(x2.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x1);
                BigNumber.CopyFrom(ref resultY, y1);
                BigNumber.CopyFrom(ref resultZ,z1);
                return;
            }
            if(x1.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x2);
                BigNumber.CopyFrom(ref resultY, y2);
                SetOneValue(ref resultZ,modulus);
                return;
            }
            BigNumber tn1 = temps[0], tn2 = temps[1], tn3 = temps[2], tn4 = temps[3], tn5 = temps[4], tn6 = temps[5], tn7=temps[6];
            SquareAndReduce(z1,modulus, tn6, tn7, curve, ref tn2);
            MultiplyAndReduce(tn2, z1, modulus, tn6, tn7, curve, ref tn3);
            MultiplyAndReduce(tn2, x2, modulus, tn6, tn7, curve, ref tn1);
            SubtractModulo(tn1, x1, modulus, ref tn2);
            MultiplyAndReduce(tn3, y2, modulus, tn6, tn7, curve, ref tn1);
            SubtractModulo(tn1, y1, modulus, ref tn3);
            // H = 0 means equal x. If r = 0 as well, the points are the same, and the affine point
            // is doubled through ScalarStepB with Z = 1; otherwise they are opposite and the sum
            // is infinity.
            if(IsZeroWords(tn2, modulus)) {
                if(IsZeroWords(tn3,modulus)) {
                    BigNumber tn8 = new BigNumber();
                    SetOneValue(ref tn8,modulus);
                    ScalarStepB(x2, y2, tn8, modulus, curve, temps, ref resultX, ref resultY, ref resultZ);
                }else{
                    resultX.WordCount = 0;
                }
            }else{
                MultiplyAndReduce(z1, tn2, modulus, tn6, tn7 ,curve, ref resultZ);
                SquareAndReduce(tn2, modulus, tn6, tn7, curve, ref tn4);
                MultiplyAndReduce(tn4, tn2, modulus, tn6, tn7, curve, ref tn5);
                // tn4 becomes X1·H² by way of tn1, so the product is never written into its own
                // operand.
                MultiplyAndReduce(tn4, x1, modulus, tn6, tn7, curve, ref tn1); BigNumber.CopyFrom(ref tn4, tn1);
                AddModulo(tn4, tn4, modulus, ref tn2);
                SquareAndReduce(tn3,modulus,tn6,tn7,curve, ref resultX);
                SubtractModulo(resultX, tn2, modulus, ref tn1);
                SubtractModulo(tn1, tn5, modulus, ref resultX);
                SubtractModulo(tn4, resultX, modulus, ref tn1);
                MultiplyAndReduce(tn1, tn3,modulus,tn6,tn7,curve, ref tn4);
                MultiplyAndReduce(tn5, y1,modulus,tn6,tn7,curve, ref tn1);
                SubtractModulo(tn4, tn1, modulus, ref resultY);
            }
        }

        /// <summary>
        /// Doubles an affine point on the integer-side curve. λ = (3x² + a)/(2y) comes from
        /// InvertModulo, then x' = λ² − 2x and y' = λ·(x − x') − y. An infinite input, or y = 0 (a
        /// vertical tangent), gives infinity.
        /// </summary>
        public static void InverseMultiply( BigNumber x, BigNumber y, BigNumber modulus, BigNumber curveA, Int32 curve, ref BigNumber resultX, ref BigNumber resultY)
        {
            if (x.WordCount == 0 || IsZeroWords(y,modulus)) {
                resultX.WordCount = 0;
                return;
            }
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber(), tn4 = new BigNumber();
            SquareAndReduce(x, modulus, tn3, tn4, curve, ref tn0);
            AddModulo(tn0, tn0, modulus, ref tn1);
            AddModulo(tn1, tn0, modulus, ref tn2);
            AddModulo(tn2, curveA, modulus, ref tn1);
            AddModulo(y, y, modulus, ref tn0);
            // InvertModulo divides tn1 by tn0 directly, so no separate inverse and multiply is
            // needed.
            InvertModulo(tn1, tn0, modulus, ref tn2);
            SquareAndReduce(tn2, modulus, tn3, tn4, curve, ref tn0);
            AddModulo(x, x, modulus, ref tn1);
            SubtractModulo(tn0, tn1, modulus, ref resultX);
            SubtractModulo(x, resultX, modulus, ref tn0);
            MultiplyAndReduce(tn2, tn0, modulus, tn3, tn4, curve, ref tn1);
            SubtractModulo(tn1, y, modulus, ref resultY);
        }

        /// <summary>
        /// Adds two affine points on the integer-side curve: λ = (y2 − y1)/(x2 − x1), x' = λ² − x1
        /// − x2 and y' = λ·(x1 − x') − y1. If either point is infinity the other is returned. Equal
        /// x with equal y goes to InverseMultiply for doubling, and equal x with different y gives
        /// infinity.
        /// </summary>
        public static void ProjectiveAdd( BigNumber x1, BigNumber y1, BigNumber x2, BigNumber y2, BigNumber modulus, BigNumber curveA, Int32 curve, ref BigNumber resultX, ref BigNumber resultY)
        {
            if (x1.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x2);
                BigNumber.CopyFrom(ref resultY, y2);
                return;
            }
            if (x2.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x1);
                BigNumber.CopyFrom(ref resultY, y1);
                return;
            }
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber(), tn4 = new BigNumber(), tn5 = new BigNumber();
            // tn1 = x2 − x1 and tn2 = y2 − y1; their quotient is the slope.
            SubtractModulo(x2, x1, modulus, ref tn1);
            SubtractModulo(y2, y1, modulus, ref tn2);
            if (IsZeroWords(tn1, modulus)) {
                if (IsZeroWords(tn2,modulus)) {
                    InverseMultiply(x1,y1,modulus,curveA,curve, ref resultX, ref resultY);
                } else {
                    resultX.WordCount = 0;
                }
            } else {
                InvertModulo(tn2, tn1, modulus, ref tn3);
                SquareAndReduce(tn3, modulus, tn4, tn5, curve, ref tn1);
                SubtractModulo(tn1, x1, modulus, ref tn0);
                SubtractModulo(tn0,x2,modulus, ref resultX);
                SubtractModulo(x1,resultX,modulus, ref tn1);
                MultiplyAndReduce(tn3, tn1, modulus, tn4, tn5, curve, ref tn0);
                SubtractModulo(tn0,y1,modulus, ref resultY);
            }
        }

        /// <summary>
        /// Converts a Jacobian point to affine. With w = z⁻¹ from InvertModuloOdd, x = X·w² and y =
        /// Y·w³. resultX first holds w³ and is overwritten with x only after y has used it, so the
        /// order of the last three lines must stay. z must be nonzero.
        /// </summary>
        public static void HalfDouble(BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3= new BigNumber();
            InvertModuloOdd(z, modulus, ref tn0);
            SquareAndReduce(tn0, modulus, tn2, tn3, curve, ref tn1);
            MultiplyAndReduce(tn0, tn1,modulus, tn2, tn3, curve, ref resultX);
            MultiplyAndReduce(y, resultX,modulus, tn2, tn3, curve, ref resultY);
            MultiplyAndReduce(x, tn1, modulus, tn2, tn3, curve, ref resultX);
        }

        /// <summary>
        /// Multiplies an affine point by scalar on the integer side, using left-to-right
        /// double-and-add in Jacobian coordinates and converting back to affine at the end. For
        /// each bit from the top down to bit 1, the point is added if the bit is set and the
        /// accumulator is then doubled; bit 0 only adds. For example, scalar 5 (101): bit 2 gives P
        /// then 2P, bit 1 doubles to 4P, and bit 0 adds to 5P.
        /// </summary>
        public static void LadderMultiply( BigNumber pointX, BigNumber pointY, BigNumber modulus, BigNumber curveA, BigNumber scalar, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            BigNumber accX = new BigNumber(), accY = new BigNumber(), accZ = new BigNumber();
            BigNumber nextX = new BigNumber(), nextY = new BigNumber(), nextZ = new BigNumber();
            // PointAddStep uses all seven scratch values, the doubling steps only the first six.
            BigNumber[] temps = new BigNumber[7];
            for (Int32 i = 0; i < temps.Length; i++) { temps[i] = new BigNumber(); }
            // 3 is loaded into accX and curveA is added to it. A zero sum means curveA ≡ −3, which
            // selects ScalarStepB. accX is then reset to WordCount 0 so the accumulator starts as
            // infinity.
            AssignShiftedWord(ref accX, modulus, 3u);
            AddModulo(curveA, accX, modulus, ref accX);
            Boolean isMinusThree = IsZeroWords(accX, modulus);
            accX.WordCount=0;
            for (Int32 i = BigNumber.BitLength(scalar)-1; i >= 1; i--) {
                if (BigNumber.TestBit(scalar, i)) {
                    PointAddStep(accX, accY, accZ, pointX, pointY, modulus, curve, temps, ref nextX, ref nextY, ref nextZ);
                }else{
                    BigNumber.CopyFrom(ref nextX, accX);
                    BigNumber.CopyFrom(ref nextY, accY);
                    BigNumber.CopyFrom(ref nextZ,accZ);
                }
                if(isMinusThree) {
                    ScalarStepB(nextX, nextY, nextZ, modulus, curve, temps, ref accX, ref accY, ref accZ);
                }else{
                    ScalarStepA(nextX, nextY, nextZ, modulus, curveA, curve, temps, ref accX, ref accY, ref accZ);
                }
            }
            if (BigNumber.TestBit(scalar, 0)) {
                PointAddStep(accX, accY, accZ, pointX, pointY, modulus, curve, temps, ref nextX, ref nextY, ref nextZ);
                BigNumber.CopyFrom(ref accX, nextX);
                BigNumber.CopyFrom(ref accY, nextY);
                BigNumber.CopyFrom(ref accZ,nextZ);
            }
            // An infinite result or Z = 0 comes back as resultX with WordCount 0 and a zeroed
            // resultY, since HalfDouble needs to invert Z.
            if(accX.WordCount==0||IsZeroWords(accZ,modulus)){
                resultX.WordCount = 0;
                CopyZeroLength(ref resultY, modulus);
                return;
            }
			HalfDouble(accX, accY, accZ, modulus, curve, ref resultX, ref resultY);
        }

        /// <summary>
        /// Uses the same bit schedule as LadderMultiply but stays entirely in affine coordinates,
        /// with ProjectiveAdd for additions and InverseMultiply for doublings. Each step pays for a
        /// field division instead of one conversion at the end.
        /// </summary>
        public static void LadderMultiplyAlt( BigNumber pointX, BigNumber pointY, BigNumber modulus, BigNumber curveA, BigNumber scalar, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            BigNumber accX = new BigNumber(), accY = new BigNumber(), nextX = new BigNumber();
            BigNumber nextY = new BigNumber();
            accX.WordCount = 0;
            for (Int32 i = BigNumber.BitLength(scalar)-1; i >= 1; i--) {
                if (BigNumber.TestBit(scalar, i)) {
                    ProjectiveAdd(accX, accY, pointX, pointY,  modulus, curveA, curve, ref nextX, ref nextY);
                }else{
                    BigNumber.CopyFrom(ref nextX,accX);
                    BigNumber.CopyFrom(ref nextY,accY);
                }
                InverseMultiply(nextX,nextY,modulus,curveA,curve, ref accX, ref accY);
            }
            if (BigNumber.TestBit(scalar, 0)) {
                ProjectiveAdd(accX, accY, pointX, pointY, modulus, curveA, curve, ref nextX, ref nextY);
                BigNumber.CopyFrom(ref accX, nextX);
                BigNumber.CopyFrom(ref accY, nextY);
            }
            BigNumber.CopyFrom(ref resultX, accX);
            BigNumber.CopyFrom(ref resultY, accY);
        }

        /// <summary>
        /// Recovers y from x on the curve y² = x³ + a·x + b. It builds the right-hand side, takes a
        /// square root with SolveQuadratic, and picks the root whose low bit matches parity, using
        /// modulus − root for the other one. When the right-hand side has no root it returns false
        /// and leaves y unchanged.
        /// </summary>
        public static Boolean SolveHalfTrace( Int32 parity, BigNumber x, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve, ref BigNumber y)
        {
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber();
            MultiplyAndReduce(x, x, modulus, tn1, tn2, curve, ref tn0);
            MultiplyAndReduce(tn0,x,modulus, tn1, tn2, curve, ref tn3);
            MultiplyAndReduce(curveA,x, modulus, tn1, tn2, curve, ref tn0);
            AddModulo(tn3, tn0, modulus, ref tn3);
            AddModulo(tn3, curveB, modulus, ref tn3);
            Boolean found = SolveQuadratic(tn3, modulus, curve, ref tn0);
            if(found) {
                // For odd modulus and a nonzero root r, r and modulus − r have opposite low bits,
                // so the subtraction flips parity.
                if((tn0.Words[0] & 1u)!=parity) {
                    SubtractModulo(modulus, tn0, modulus, ref y);
                    return found;
                }else{
                    BigNumber.CopyFrom(ref y, tn0);
                }
            }
            return found;
        }

        /// <summary>
        /// Returns true when y² ≡ x³ + a·x + b modulo modulus, comparing the values at field
        /// length.
        /// </summary>
        public static Boolean CheckPointEquation(BigNumber x, BigNumber y, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve )
        {
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber();
            SquareAndReduce(x, modulus, tn1, tn2, curve, ref tn0);
            MultiplyAndReduce(tn0, x, modulus, tn1, tn2, curve, ref tn3);
            MultiplyAndReduce(x,curveA, modulus, tn1, tn2, curve, ref tn0);
            AddModulo(tn0, tn3, modulus,ref tn0);
            AddModulo(tn0, curveB, modulus, ref tn0);
            SquareAndReduce(y, modulus, tn1, tn2, curve, ref tn3);
            return CompareMagnitude(tn0, tn3, modulus) == 0;
        }

        /// <summary>
        /// This method and the four after it give polynomial-side names to the integer-side
        /// helpers. Zero, one, the zero and one tests, and comparison are the same word operations
        /// in both fields.
        /// </summary>
        public static void CopyLength( ref BigNumber target, BigNumber modulus )
        {
            CopyZeroLength(ref target, modulus);
        }

        public static void SetOneLength( ref BigNumber target, BigNumber modulus )
        {
            SetOneValue(ref target, modulus);
        }

        /// <summary>
        /// Like IsZeroWords, it reads modulus.WordCount words whatever value.WordCount is.
        /// </summary>
        public static Boolean IsZero( BigNumber value, BigNumber modulus )
        {
            return IsZeroWords(value,modulus);
        }

        public static Boolean IsOneValue( BigNumber value, BigNumber modulus )
		{
			return IsOneWords(value,modulus);
        }

        public static Int32 CompareValues( BigNumber left, BigNumber right, BigNumber modulus )
		{
			return CompareMagnitude(left,right,modulus);
        }

        /// <summary>
        /// Adds two binary-field elements. Polynomial addition is bitwise XOR, so no carry or
        /// reduction is needed. result may alias either input, because word i is read before it is
        /// written.
        /// </summary>
        public static void XorModulo( BigNumber left, BigNumber right, BigNumber modulus, ref BigNumber result )
        {
            result.WordCount = modulus.WordCount;
            for (int i = 0; i < result.WordCount; i++) {
                result.Words[i] = left.Words[i] ^ right.Words[i];
            }
        }

        /// <summary>
        /// Binary-field counterpart of ReduceByDegree. Five form identifiers pick the fixed folding
        /// routines for 163, 233, 283, 409 and 571 bits, and any other value uses ReduceGeneric
        /// with the modulus polynomial.
        /// </summary>
        public static void ReduceByForm( ref BigNumber value, BigNumber modulus, Int32 form)
        {
            switch(form) {
            case 24838:
                ReduceField163(value);
                break;
            case 24839:
                ReduceField233(value);
                break;
            case 24840:
                ReduceField283(value);
                break;
            case 24841:
                ReduceField409(value);
                break;
            case 24842:
                ReduceField571(value);
                break;
            default:
                ReduceGeneric(value, modulus);
                break;
            }
        }

        /// <summary>
        /// Reduces a binary polynomial by modulus through long division with XOR. degree is the bit
        /// length of modulus. For each set bit of value from the top down to bit degree − 1, a copy
        /// of modulus with its top bit at that position is XORed in, which clears the bit. For
        /// example, modulus 111 and value 1000: shift is 1, bit 3 is set so 1110 is XORed (giving
        /// 0110), then bit 2 is set so 111 is XORed, leaving 1.
        /// </summary>
        public static void ReduceGeneric( BigNumber value, BigNumber modulus )
        {
			BigNumber shifted = new BigNumber();
			Int32 i, j, degree = BigNumber.BitLength(modulus), shift = BigNumber.BitLength(value)-degree;
			// A value with fewer bits than modulus is already reduced, so only WordCount is set.
			if (shift < 0) {
				value.WordCount = modulus.WordCount;
				return;
			}
			// The loop reads shifted as modulus raised by shift bits and lowers it one bit per
			// pass, so that at step i its top bit lines up with bit i + degree − 1.
			BigNumber.SpreadBitsInto(modulus, shift, shifted);
			for (i = shift; i >= 1; i--) {
				if (BigNumber.TestBit(value, i+degree-1)) {
					for (j = 0; j < shifted.WordCount; j++)
						value.Words[j] ^= shifted.Words[j];
				}
				BigNumber.ShiftRight(shifted, 1);
			}
			if (BigNumber.TestBit(value, degree-1)) {
				for (j = 0; j < shifted.WordCount; j++)
					value.Words[j] ^= shifted.Words[j];
			}
            value.WordCount = modulus.WordCount;
        }

        /// <summary>
        /// Multiplies two binary polynomials without carries, then reduces with ReduceByForm. For
        /// each bit position b, shifted holds left raised by b bits, and every word w of right with
        /// bit b set XORs shifted into result from word w onward, adding left·x^(32w+b). For
        /// example, right = 0b10 in word 0 adds left shifted one bit at word 0. result is cleared
        /// before the inputs are read, so it must differ from both; shifted is scratch.
        /// </summary>
        public static void CarrylessMultiply( BigNumber left, BigNumber right, BigNumber modulus, Int32 curve, ref BigNumber shifted, ref BigNumber result)
        {
            CopyLength(ref result, modulus);
            // The unreduced product needs twice the length of left plus one extra word.
            result.WordCount = (left.WordCount<<1)+1;
			Int32 bit;
			for (bit = 0; bit < result.WordCount; bit++) { result.Words[bit] = 0; }
			BigNumber.CopyFrom(ref shifted, left);
			UInt32 mask = 1; Int32 word, k;
			for (bit = 0; bit < 32; bit++) {
				for (word = 0; word < right.WordCount; word++) {
					if ((right.Words[word] & mask) != 0) {
						for(k = 0; k < shifted.WordCount; k++) {
							result.Words[k+word] = result.Words[k+word]^shifted.Words[k];
						}
					}
				}
				BigNumber.ShiftLeftOne(shifted);
				mask <<= 1;
			}
			ReduceByForm(ref result, modulus, curve);
        }

        /// <summary>
        /// Builds a result twice as long as value from SpreadTable, then reduces it with
        /// ReduceByForm. Each source word gives two result words, made from the table entries for
        /// its four bytes taken low byte first, with the second entry of each pair placed 16 bits
        /// up. The binary-field formulas in this class use its output as the square of value.
        /// </summary>
        public static void SpreadSquare( BigNumber value, BigNumber modulus, Int32 curve, ref BigNumber result )
        {
            result.WordCount = value.WordCount<<1;
			for (Int32 i = 0; i < value.WordCount; i++) {
				result.Words[i<<1] =     SpreadTable[value.Words[i]&0xFF     ] |
							SpreadTable[(value.Words[i]>>8)&0xFF] << 16;
				result.Words[(i<<1)+1] = SpreadTable[(value.Words[i]>>16)&0xFF] |
							SpreadTable[(value.Words[i]>>24)&0xFF] << 16;
			}
			ReduceByForm(ref result, modulus, curve);
        }

        /// <summary>
        /// Divides a binary-field element by x. An even value is simply shifted right. An odd one
        /// is first XORed with modulus, whose bit 0 must be set so that this clears the low bit,
        /// and then shifted. It works in place because word i is written only after words i and i +
        /// 1 have been read.
        /// </summary>
        public static void ShiftRightOne( BigNumber value, BigNumber modulus, ref BigNumber result )
        {
			int i;
			if ((value.Words[0]&0x01) == 0) {
                for (i = 0; i < modulus.WordCount-1; i++) {
                    result.Words[i] = value.Words[i]>>1 | value.Words[i+1]<<31;
                }
				result.Words[modulus.WordCount-1] = value.Words[modulus.WordCount-1]>>1;
			} else {
				for (i = 0; i < modulus.WordCount-1; i++) {
					result.Words[i] = (value.Words[i]^modulus.Words[i])>>1 | (value.Words[i+1]^modulus.Words[i+1])<<31;
				}
				result.Words[modulus.WordCount-1] = (value.Words[modulus.WordCount-1]^modulus.Words[modulus.WordCount-1])>>1;
			}
        }

        /// <summary>
        /// Binary-field version of InvertModulo, giving numerator / denominator modulo the
        /// polynomial, with XOR in place of subtraction and ShiftRightOne in place of halving. When
        /// u &gt; v as integers, u's degree is at least v's, so u XOR v never has a higher degree
        /// than u. denominator must be nonzero for the loop to reach 1.
        /// </summary>
        public static void InvertBinaryPoly( BigNumber numerator, BigNumber denominator, BigNumber modulus, ref BigNumber result )
        {
			BigNumber u = new BigNumber(), v = new BigNumber(), x1 = new BigNumber(), x2 = new BigNumber();
            BigNumber.CopyFrom(ref u, denominator);
            BigNumber.CopyFrom(ref v, modulus);
            BigNumber.CopyFrom(ref x1, numerator);
            // x1's WordCount is raised to field length because ShiftRightOne and XorModulo work
            // over modulus.WordCount words.
            x1.WordCount = modulus.WordCount;
            CopyLength(ref x2, modulus);
            while (!IsOneValue(u, modulus) && !IsOneValue(v, modulus)) {
                while ((u.Words[0]&0x01) == 0) {
                    ShiftRightOne(u, modulus, ref u);
                    ShiftRightOne(x1, modulus, ref x1);
                }
                while ((v.Words[0]&0x01) == 0) {
                    ShiftRightOne(v,modulus,ref v);
                    ShiftRightOne(x2,modulus,ref x2);
                }
                // CompareValues returns 1 only when u > v, so equal u and v go to the else branch.
                if (CompareValues(u, v, modulus) == 1) {
                    XorModulo(u,v,modulus,ref u);
                    XorModulo(x1,x2,modulus,ref x1);
                } else {
                    XorModulo(v, u, modulus, ref v);
                    XorModulo(x2, x1, modulus, ref x2);
                }
            }
            if(IsOneValue(u, modulus)) {
                BigNumber.CopyFrom(ref result, x1);
            }else{
                BigNumber.CopyFrom(ref result, x2);
            }
        }

        /// <summary>
        /// Runs the same loop with the numerator fixed at 1, giving value⁻¹ in the binary field.
        /// TraceOfElement, SolveQuadraticEquation and ScalarBitsCombine rely on it.
        /// </summary>
        public static void InvertPolynomial( BigNumber value, BigNumber modulus, ref BigNumber result )
        {
			BigNumber u = new BigNumber(), v = new BigNumber(), x1 = new BigNumber(), x2 = new BigNumber();
            BigNumber.CopyFrom(ref u,value);
            BigNumber.CopyFrom(ref v,modulus);
            SetOneLength(ref x1,modulus);
            CopyLength(ref x2, modulus);
			while (!IsOneValue(u,modulus) && !IsOneValue(v,modulus)) {
				while ((u.Words[0]&0x01) == 0) {
					ShiftRightOne(u, modulus, ref u);
					ShiftRightOne(x1, modulus, ref x1);
				}
				while ((v.Words[0]&0x01) == 0) {
					ShiftRightOne(v, modulus, ref v);
					ShiftRightOne(x2, modulus, ref x2);
				}
				if (CompareValues(u, v, modulus) == 1) {
					XorModulo(u, v, modulus, ref u);
					XorModulo(x1, x2, modulus, ref x1);
				} else {
					XorModulo(v, u, modulus, ref v);
					XorModulo(x2, x1, modulus, ref x2);
				}
			}
            if(IsOneValue(u, modulus)) {
                BigNumber.CopyFrom(ref result, x1);
            } else {
                BigNumber.CopyFrom(ref result, x2);
            }
        }

        /// <summary>
        /// Computes value + value^4 + value^16 + … over (m − 1)/2 rounds, where m =
        /// BitLength(modulus) − 1 is the field degree. Each round squares twice and XORs value back
        /// in. For example, m = 163 gives BitLength 164 and count 81. For odd m the sum z satisfies
        /// z² + z = value whenever a solution exists, and TestIrreducible checks this.
        /// </summary>
        public static void ExpSquareRepeat( BigNumber value, BigNumber modulus, Int32 curve, ref BigNumber result )
        {
            Int32 i, count;
            BigNumber square = new BigNumber();
            count = BigNumber.BitLength(modulus);
            count = (count-1)>>1;
            BigNumber.CopyFrom(ref result, value);
            for (i = 0; i < count; i++) {
                SpreadSquare(result, modulus, curve, ref square);
                SpreadSquare(square, modulus, curve, ref result);
                XorModulo(result, value, modulus, ref result);
            }
        }

        /// <summary>
        /// Raises value to exponent in the binary field by left-to-right square-and-multiply.
        /// result starts as value to cover the top bit, and each lower bit squares and then, if
        /// set, multiplies by value. For example, exponent 6 (110): start with value, bit 1 gives
        /// value³, bit 0 gives value⁶.
        /// </summary>
        public static void ExpByBits( BigNumber value, BigNumber exponent, BigNumber modulus, Int32 curve, ref BigNumber result )
        {
            BigNumber square = new BigNumber();
            BigNumber scratch = new BigNumber();
            BigNumber.CopyFrom(ref result, value);
            for (Int32 bit = BigNumber.BitLength(exponent) - 2; bit>=0; bit--) {
                SpreadSquare(result, modulus, curve, ref square);
                if (BigNumber.TestBit(exponent, bit)) {
                    CarrylessMultiply(square, value, modulus, curve, ref scratch, ref result);
                } else {
                    BigNumber.CopyFrom(ref result,square);
                }
            }
        }

        /// <summary>
        /// Searches for z with z² + z = value in the binary field and writes it to root on success.
        /// For odd degree it tries the sum from ExpSquareRepeat and checks it directly. For even
        /// degree a random τ drives m − 1 rounds that build a candidate alongside the trace of
        /// value. A nonzero trace returns false, and a candidate with z² + z = 0 (z is 0 or 1) is
        /// dropped and the search retries with a new τ.
        /// </summary>
        public static Boolean TestIrreducible( BigNumber value, BigNumber modulus, Int32 curve, ref BigNumber root )
        {
            Int32 i, degree = BigNumber.BitLength(modulus)-1;
            BigNumber candidate = new BigNumber();
            BigNumber temp = new BigNumber();
            if ((degree&1) == 1) {
                ExpSquareRepeat(value, modulus, curve, ref candidate);
                SpreadSquare(candidate, modulus, curve, ref temp);
                XorModulo(temp, candidate, modulus, ref temp);
                if (CompareValues(value, temp, modulus) == 0) {
                    BigNumber.CopyFrom(ref root, candidate);
                    return true;
                }
            } else {
                BigNumber scratch = new BigNumber();
                BigNumber square = new BigNumber();
                BigNumber product = new BigNumber();
                BigNumber trace = new BigNumber();
                do{
                    BigNumber.Randomize(temp, modulus.WordCount);
                    ReduceByForm(ref temp, modulus, curve);
                    CopyLength(ref candidate, modulus);
                    BigNumber.CopyFrom(ref trace, value);
                    // In each round, candidate becomes candidate² + τ·trace² and trace becomes
                    // trace² + value. After m − 1 rounds, trace holds value + value² + … +
                    // value^(2^(m−1)).
                    for(i = 1; i <= degree-1; i++) {
                        SpreadSquare(trace, modulus, curve, ref square);
                        CarrylessMultiply(temp, square, modulus, curve, ref scratch, ref product);
                        SpreadSquare(candidate, modulus, curve, ref scratch);
                        XorModulo(product, scratch, modulus, ref candidate);
                        XorModulo(square, value, modulus, ref trace);
                    }
                    // A nonzero trace means z² + z = value has no solution, whichever τ was drawn.
                    if (!IsZero(trace, modulus)){
                        return false;
                    }
                    SpreadSquare(candidate, modulus, curve, ref scratch);
                    XorModulo(scratch, candidate, modulus, ref scratch);
                }while (IsZero(scratch, modulus));
                BigNumber.CopyFrom(ref root, candidate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds two affine points on the binary curve y² + xy = x³ + a·x² + b, with + meaning XOR.
        /// λ = (y1 + y2)/(x1 + x2), x' = λ² + λ + x1 + x2 + a and y' = λ·(x1 + x') + x' + y1. Equal
        /// x with equal y doubles through MultiplyInverseMod; equal x with different y means the
        /// points are negatives of each other, so the sum is infinity.
        /// </summary>
        public static void AddMixedProjective( BigNumber x1, BigNumber y1, BigNumber x2, BigNumber y2, BigNumber curveA, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            if(x2.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x1);
                BigNumber.CopyFrom(ref resultY, y1);
                return;
            }
            if(x1.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x2);
                BigNumber.CopyFrom(ref resultY, y2);
                return;
            }
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber();
            if (CompareValues(x1, x2, modulus) == 0) {
                if (CompareValues(y1, y2, modulus) == 0) {
                    MultiplyInverseMod(x1, y1, curveA, modulus, curve, ref resultX, ref resultY);
                }else{
                    resultX.WordCount = 0;
                }
            } else {
                XorModulo(x1, x2, modulus, ref tn0);
                XorModulo(y1, y2, modulus, ref tn1);
                InvertBinaryPoly(tn1, tn0, modulus, ref tn2);
                SpreadSquare(tn2, modulus, curve, ref resultX);
                XorModulo(resultX, tn2, modulus, ref resultX);
                XorModulo(resultX, tn0, modulus, ref resultX);
                XorModulo(resultX, curveA, modulus, ref resultX);
                XorModulo(x1, resultX, modulus, ref tn0);
                CarrylessMultiply(tn2, tn0, modulus, curve, ref tn3, ref resultY);
                XorModulo(resultY, resultX, modulus, ref resultY);
                XorModulo(resultY, y1, modulus, ref resultY);
            }
        }

        /// <summary>
        /// Doubles an affine point on the binary curve: λ = x + y/x, x' = λ² + λ + a and y' = x² +
        /// λ·x' + x'. An infinite input or x = 0 gives infinity.
        /// </summary>
        public static void MultiplyInverseMod( BigNumber x, BigNumber y, BigNumber curveA, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            if (x.WordCount == 0 || IsZero(x, modulus)) {
                resultX.WordCount = 0;
            } else {
                BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber();
                InvertBinaryPoly(y, x, modulus, ref tn0);
                XorModulo(x, tn0, modulus, ref tn0);
                SpreadSquare(tn0, modulus, curve, ref tn1);
                XorModulo(tn0, tn1, modulus, ref resultX);
                XorModulo(resultX, curveA, modulus, ref resultX);
                SpreadSquare(x, modulus, curve, ref resultY);
                // tn0 still holds λ here, and the product λ·x' is XORed with x² and x'.
                CarrylessMultiply(tn0, resultX, modulus, curve, ref tn2, ref tn1);
                XorModulo(resultY, tn1, modulus, ref resultY);
                XorModulo(resultY, resultX, modulus, ref resultY);
            }
        }

        /// <summary>
        /// Affine double-and-add on the binary curve with the same bit schedule as LadderMultiply.
        /// It adds the point for each set bit and doubles after every bit above bit 0. Every step
        /// divides, so no conversion is needed at the end, and an infinite result has
        /// resultX.WordCount 0.
        /// </summary>
        public static void ScalarMultiplyWindow( BigNumber pointX, BigNumber pointY, BigNumber curveA, BigNumber modulus, BigNumber scalar, Int32 curve, ref BigNumber resultX, ref BigNumber resultY)
        {
            BigNumber accX = new BigNumber(), accY = new BigNumber(), nextX = new BigNumber(), nextY = new BigNumber();
            accX.WordCount = 0;
            for (Int32 i = BigNumber.BitLength(scalar)-1; i >= 1; i--) {
                if (BigNumber.TestBit(scalar, i)) {
                    AddMixedProjective(accX, accY, pointX, pointY, curveA, modulus, curve, ref nextX, ref nextY);
                }else{
                    BigNumber.CopyFrom(ref nextX, accX);
                    BigNumber.CopyFrom(ref nextY, accY);
                }
                MultiplyInverseMod(nextX, nextY, curveA, modulus, curve, ref accX, ref accY);
            }
            if (BigNumber.TestBit(scalar, 0)) {
                AddMixedProjective(accX, accY, pointX, pointY, curveA, modulus, curve, ref nextX, ref nextY);
                BigNumber.CopyFrom(ref accX, nextX);
                BigNumber.CopyFrom(ref accY, nextY);
            }
            BigNumber.CopyFrom(ref resultX, accX);
            BigNumber.CopyFrom(ref resultY, accY);
        }

        /// <summary>
        /// Returns true when y² + x·y equals x³ + a·x² + b in the binary field. left collects a·x²
        /// + x³ + b and right collects y² + x·y.
        /// </summary>
        public static Boolean TraceCompare( BigNumber x, BigNumber y, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve)
        {
            BigNumber left = new BigNumber(), scratch = new BigNumber(), product = new BigNumber(), right = new BigNumber();
            SpreadSquare(x, modulus, curve, ref left);
            CarrylessMultiply(left, curveA, modulus, curve, ref scratch, ref product);
            CarrylessMultiply(left, x, modulus, curve, ref scratch, ref right);
            XorModulo(product, right, modulus, ref left);
            XorModulo(left, curveB, modulus, ref left);
            SpreadSquare(y, modulus, curve, ref right);
            CarrylessMultiply(y, x, modulus, curve, ref scratch, ref product);
            XorModulo(product, right, modulus, ref right);
            return CompareValues(left, right, modulus) == 0;
        }

        /// <summary>
        /// Returns bit 0 of numerator / value in the binary field, or 0 when value is zero. The
        /// quotient is formed by inverting value and multiplying.
        /// </summary>
        public static Int32 TraceOfElement( BigNumber value, BigNumber numerator, BigNumber modulus, Int32 curve)
        {
            BigNumber inverse = new BigNumber(), scratch = new BigNumber(), product = new BigNumber();
            if (IsZero(value, modulus)) {
                return 0;
            }
            InvertPolynomial(value, modulus, ref inverse);
            CarrylessMultiply(numerator, inverse, modulus, curve, ref scratch, ref product);
            return (Int32) product.Words[0] & 1;
        }

        /// <summary>
        /// Recovers y from x on the binary curve. Substituting y = x·z turns the curve equation
        /// into z² + z = β with β = x + a + b/x². Of the two solutions z and z + 1, the one whose
        /// bit 0 equals parity is used. It returns false when TestIrreducible finds no z.
        /// </summary>
        public static Boolean SolveQuadraticEquation( Int32 parity, BigNumber x, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve, ref BigNumber y )
        {
            BigNumber tn0 = new BigNumber();
            // With x = 0 the equation becomes y² = b, so y comes from raising curveB with
            // ExpByBits to an exponent built by BigNumber.ShiftLeft.
            if (IsZero(x, modulus)) {
                BigNumber.ShiftLeft(tn0, BigNumber.BitLength(modulus)-1);
                ExpByBits(curveB, tn0, modulus, curve, ref y);
                return true;
            }
            BigNumber tn1 = new BigNumber(), tn2 = new BigNumber();
            InvertPolynomial(x, modulus, ref tn0);
            SpreadSquare(tn0, modulus, curve, ref tn1);
            CarrylessMultiply(tn1, curveB, modulus, curve, ref tn2, ref tn0);
            XorModulo(tn0, curveA, modulus, ref tn0);
            XorModulo(tn0, x, modulus, ref tn0);
            // tn1 receives z, and when its bit 0 disagrees with parity, XOR with 1 turns it into z
            // + 1.
            if (TestIrreducible(tn0, modulus, curve, ref tn1)) {
                if ((tn1.Words[0] & 1u) == parity) {
                    CarrylessMultiply(tn1, x, modulus, curve, ref tn2, ref y);
                } else {
                    SetOneLength(ref tn0, modulus);
                    XorModulo(tn1, tn0, modulus, ref tn1);
                    CarrylessMultiply(tn1, x, modulus, curve, ref tn2, ref y);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles a point on the binary curve in coordinates where x = X/Z and y = Y/Z², the form
        /// ScalarBitsCombine converts back. Z' = X²·Z², X' = X⁴ + b·Z⁴ and Y' = b·Z⁴·Z' + X'·(a·Z'
        /// + Y² + b·Z⁴). When a = 1 an XOR replaces the multiply, and when a = 0 the term is
        /// dropped.
        /// </summary>
        public static void ProjectiveDouble( BigNumber x, BigNumber y, BigNumber z, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY, ref BigNumber resultZ )
        {
            if(x.WordCount==0) {
                resultX.WordCount=0;
                return;
            }
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber(), tn3 = new BigNumber();
            SpreadSquare(z,modulus,curve, ref tn1);
            SpreadSquare(x, modulus, curve, ref tn2);
            CarrylessMultiply(tn1, tn2, modulus, curve, ref tn3, ref resultZ);
            SpreadSquare(tn2,modulus,curve, ref resultX);
            SpreadSquare(tn1, modulus, curve, ref tn0);
            CarrylessMultiply(curveB, tn0, modulus, curve, ref tn3, ref tn2);
            XorModulo(resultX, tn2, modulus, ref resultX);
            SpreadSquare(y,modulus,curve, ref tn1);
            if (IsOneValue(curveA, modulus)) {
                XorModulo(tn1, resultZ, modulus, ref tn1);
            } else if (!IsZero(curveA, modulus)) {
                CarrylessMultiply(curveA, resultZ, modulus, curve, ref tn3, ref tn0);
                XorModulo(tn1, tn0, modulus, ref tn1);
            }
            // tn2 still holds b·Z⁴ from earlier, and it is reused in both parts of Y'.
            XorModulo(tn1, tn2, modulus, ref tn1);
            CarrylessMultiply(resultX, tn1, modulus, curve, ref tn3, ref resultY);
            CarrylessMultiply(tn2, resultZ, modulus, curve, ref tn3, ref tn1);
            XorModulo(resultY, tn1, modulus, ref resultY);
        }

        /// <summary>
        /// Adds an affine point (x2, y2) to a point (X1, Y1, Z1) in X/Z, Y/Z² coordinates. With B =
        /// x2·Z1 + X1, A = y2·Z1² + Y1 and C = Z1·B: Z' = C², X' = A² + A·C + B²·(C + a·Z1²), and
        /// Y' = (X' + x2·Z')·(A·C + Z') + (x2 + y2)·Z'².
        /// </summary>
        public static void ProjectiveAddFull(BigNumber x1, BigNumber y1, BigNumber z1, BigNumber x2, BigNumber y2, BigNumber curveA, BigNumber curveB, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY, ref BigNumber resultZ)
        {
            if(x2.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX,x1);
                BigNumber.CopyFrom(ref resultY, y1);
                BigNumber.CopyFrom(ref resultZ, z1);
                return ;
            }
            if(x1.WordCount == 0) {
                BigNumber.CopyFrom(ref resultX, x2);
                BigNumber.CopyFrom(ref resultY, y2);
                SetOneLength(ref resultZ, modulus);
                return;
            }
            BigNumber tn2 = new BigNumber(), tn3 = new BigNumber(), tn4 = new BigNumber(), tn5 = new BigNumber(), tn6 = new BigNumber();
            CarrylessMultiply(x2, z1, modulus, curve, ref tn6, ref tn2);
            SpreadSquare(z1, modulus, curve, ref tn3);
            XorModulo(tn2, x1, modulus, ref resultX);
            CarrylessMultiply(z1, resultX, modulus, curve, ref tn6, ref tn2);
            CarrylessMultiply(tn3, y2, modulus, curve, ref tn6, ref tn4);
            XorModulo(y1, tn4, modulus, ref resultY);
            // resultX and resultY hold B and A here. B = 0 with A = 0 means the same point, so it
            // is doubled; B = 0 alone means opposite points and gives infinity.
            if (IsZero(resultX, modulus)) {
                if(IsZero(resultY, modulus)) {
                    SetOneLength(ref tn2, modulus);
                    ProjectiveDouble(x2, y2, tn2, curveA,curveB,modulus,curve, ref resultX, ref resultY, ref resultZ);
                }else{
                    resultX.WordCount = 0;
                }
            } else {
                SpreadSquare(tn2,modulus,curve, ref resultZ);
                CarrylessMultiply(tn2, resultY, modulus, curve, ref tn6, ref tn4);
                if (IsOneValue(curveA, modulus)) {
                    XorModulo(tn2,tn3,modulus, ref tn2);
                } else if (!IsZero(curveA, modulus)) {
                    CarrylessMultiply(tn3, curveA, modulus, curve, ref tn6, ref tn5);
                    XorModulo(tn2, tn5, modulus, ref tn2);
                }
                SpreadSquare(resultX,modulus,curve, ref tn3);
                CarrylessMultiply(tn2, tn3, modulus, curve, ref tn6, ref resultX);
                SpreadSquare(resultY, modulus, curve, ref tn3);
                XorModulo(resultX, tn3, modulus, ref resultX);
                XorModulo(resultX, tn4, modulus, ref resultX);
                CarrylessMultiply(x2, resultZ, modulus, curve, ref tn6, ref tn3);
                XorModulo(tn3, resultX, modulus, ref tn3);
                SpreadSquare(resultZ, modulus, curve, ref tn2);
                XorModulo(tn4, resultZ, modulus, ref tn4);
                CarrylessMultiply(tn3, tn4, modulus, curve, ref tn6, ref resultY);
                XorModulo(x2, y2, modulus, ref tn3);
                CarrylessMultiply(tn2, tn3, modulus, curve, ref tn6, ref tn4);
                XorModulo(resultY, tn4, modulus, ref resultY);
            }
        }

        /// <summary>
        /// Applies the same affine binary-curve formulas as MultiplyInverseMod: λ = x + y/x, x' =
        /// λ² + λ + a and y' = x² + λ·x' + x'. An infinite input or x = 0 gives infinity.
        /// </summary>
        public static void PointHalve( BigNumber x, BigNumber y, BigNumber curveA, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            if(x.WordCount==0||IsZero(x,modulus)) {
                resultX.WordCount = 0;
                return;
            }
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber();
            InvertBinaryPoly(y, x, modulus, ref tn0);
            XorModulo( x, tn0, modulus, ref tn0);
            SpreadSquare(tn0, modulus, curve, ref tn1);
            XorModulo(tn0, tn1, modulus, ref resultX);
            XorModulo(resultX, curveA, modulus, ref resultX);
            SpreadSquare(x, modulus, curve, ref resultY);
            CarrylessMultiply(tn0, resultX, modulus, curve, ref tn2, ref tn1);
            XorModulo(resultY, tn1, modulus, ref resultY);
            XorModulo(resultY, resultX, modulus, ref resultY);
        }

        /// <summary>
        /// Converts a point from X/Z, Y/Z² coordinates to affine with a single inversion: w = z⁻¹,
        /// x = X·w, y = Y·w². z must be nonzero, which ScalarMultiplyLadder checks first.
        /// </summary>
        public static void ScalarBitsCombine( BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            BigNumber tn0 = new BigNumber(), tn1 = new BigNumber(), tn2 = new BigNumber();
            InvertPolynomial(z, modulus, ref tn0);
            SpreadSquare(tn0, modulus, curve, ref tn1);
            CarrylessMultiply(x, tn0, modulus, curve, ref tn2, ref resultX);
            CarrylessMultiply(y, tn1, modulus, curve, ref tn2, ref resultY);
        }

        /// <summary>
        /// Binary-curve scalar multiplication: double-and-add from the top bit in X/Z, Y/Z²
        /// coordinates using ProjectiveAddFull and ProjectiveDouble, followed by one conversion to
        /// affine. An infinite result, or one with Z = 0, comes back as resultX with WordCount 0
        /// and a zero resultY.
        /// </summary>
        public static void ScalarMultiplyLadder( BigNumber pointX, BigNumber pointY, BigNumber curveA, BigNumber curveB, BigNumber modulus, BigNumber scalar, Int32 curve, ref BigNumber resultX, ref BigNumber resultY )
        {
            BigNumber accX = new BigNumber(), accY = new BigNumber(), accZ = new BigNumber();
            BigNumber nextX = new BigNumber(), nextY = new BigNumber(), nextZ = new BigNumber();
            accX.WordCount = 0;
            for (Int32 i = BigNumber.BitLength(scalar)-1; i > 0; i--) {
                if (BigNumber.TestBit(scalar, i)) {
                    ProjectiveAddFull(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, curve, ref nextX, ref nextY, ref nextZ);
                } else {
                    BigNumber.CopyFrom(ref nextX, accX);
                    BigNumber.CopyFrom(ref nextY,accY);
                    BigNumber.CopyFrom(ref nextZ,accZ);
                }
                ProjectiveDouble(nextX, nextY, nextZ, curveA, curveB, modulus, curve, ref accX, ref accY, ref accZ);
            }
            if (BigNumber.TestBit(scalar, 0)) {
                ProjectiveAddFull(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, curve, ref nextX, ref nextY, ref nextZ);
                BigNumber.CopyFrom(ref accX, nextX);
                BigNumber.CopyFrom(ref accY, nextY);
                BigNumber.CopyFrom(ref accZ, nextZ);
            }
            if (accX.WordCount == 0 || IsZeroWords(accZ, modulus)) {
                resultX.WordCount = 0;
                CopyLength(ref resultY, modulus);
            } else {
                ScalarBitsCombine(accX, accY, accZ, modulus, curve, ref resultX, ref resultY);
			}
        }

        /// <summary>
        /// Writes all WordCount words, most significant word first and each word high byte first,
        /// so the output is 4·WordCount bytes with any leading zero words kept. For example, a
        /// single word 0x01020304 gives 01 02 03 04.
        /// </summary>
        public static Byte[] WordsToBytesBigEndian( BigNumber value )
        {
			Byte[] bytes = new byte[value.WordCount<<2];
            for (Int32 i = value.WordCount-1, offset = 0; i >= 0; i--) {
                bytes[offset] = (Byte)(value.Words[i]>>24 & 0xFF);
                bytes[offset+1] = (Byte)(value.Words[i]>>16 & 0xFF);
                bytes[offset+2] = (Byte)(value.Words[i]>>8 & 0xFF);
                bytes[offset+3] = (Byte)(value.Words[i] & 0xFF);
                offset += 4;
            }
            return bytes;
        }

        /// <summary>
        /// Strips leading zero bytes from the big-endian form and right-aligns what remains in an
        /// array of exactly length bytes, zero-padded in front. For example, 00 00 12 34 with
        /// length 3 gives 00 12 34, while length 1 throws. A zero value gives length zero bytes.
        /// </summary>
        public static Byte[] ToFixedLengthBytes( BigNumber value, Int32 length)
        {
			Byte[] result;
            Byte[] bytes = WordsToBytesBigEndian(value);
            Int32 start, total = bytes.Length;
			for (start = 0; start < total && bytes[start] == 0;)start++;
            if (start <= total) {
                Int32 used = total - start;
                if (length < used) {
                    throw new CryptographicException("Size too small");
                }
                result = new byte[length];
                Array.Copy(bytes, start, result, length-used, used);
            } else {
                result = new byte[0];
            }
            return result;
        }

        /// <summary>
        /// Builds the polynomial x^degree + x^k1 + x^k2 + x^k3 + 1 as a bit pattern. Exponents of
        /// zero or less are skipped, so k2 = k3 = 0 gives three terms. (degree + 32) &gt;&gt; 5
        /// words hold bits 0..degree; for example, degree 163 needs 6 words.
        /// </summary>
        public static void SetTrinomialBits( BigNumber value, Int32 degree, Int32 k1, Int32 k2, Int32 k3)
        {
            value.WordCount = (degree+32)>>5;
            for (Int32 i = 0; i < value.WordCount; i++) {
                value.Words[i] = 0;
            }
            BigNumber.SetBit(value, degree, true);
            BigNumber.SetBit(value, 0, true);
            if (k1 > 0) {
                BigNumber.SetBit(value, k1, true);
            }
            if(k2 > 0) {
                BigNumber.SetBit(value, k2, true);
            }
            if(k3 > 0) {
                BigNumber.SetBit(value, k3, true);
            }
        }

        /// <summary>
        /// Reverse of SetTrinomialBits. degree gets the top set bit, and k1, k2, k3 get the lowest
        /// three set bits strictly between bit 0 and the top, in rising order, with 0 for any that
        /// is missing. Each result goes out through element 0 of its array. For example, x^10 + x^3
        /// + 1 gives degree 10, k1 = 3, k2 = k3 = 0.
        /// </summary>
        public static void ExtractExponents( BigNumber poly, Int32[] degree, Int32[] k1, Int32[] k2, Int32[] k3 )
        {
			Int32 first = 0, second = 0, third = 0, top = BigNumber.BitLength(poly)-1;


			Int32 i;
			for (i = 1; i < top; i++) {
				if (BigNumber.TestBit(poly, i)) { first = i; break; }
			}
			// i continues from the bit found by the previous loop. If that loop found nothing, i
			// already equals top and the later loops do not run.
			for (i++; i < top; i++) {
				if (BigNumber.TestBit(poly, i)) { second = i; break; }
			}
			for (i++; i < top; i++) {
				if (BigNumber.TestBit(poly, i)) { third = i; break; }
			}
			degree[0] = top;
			k1[0] = first;
			k2[0] = second;
			k3[0] = third;
        }

        /// <summary>
        /// Holds one entry for each of the 256 byte values. SpreadSquare indexes it with bytes
        /// masked by 0xFF and packs two entries into each result word, so this packing relies on
        /// every entry staying below 2^16.
        /// </summary>
        private static uint[] SpreadTable = {0, 1, 4, 5, 16, 17, 20, 21, 64, 65, 68, 69, 80, 81, 84, 85, 256, 257, 260, 261, 272, 273, 276, 277, 320, 321, 324, 325, 336, 337, 340, 341, 1024, 1025, 1028, 1029, 1040, 1041, 1044, 1045, 1088, 1089, 1092, 1093, 1104, 1105, 1108, 1109, 1280, 1281, 1284, 1285, 1296, 1297, 1300, 1301, 1344, 1345, 1348, 1349, 1360, 1361, 1364, 1365, 4096, 4097, 4100, 4101, 4112, 4113, 4116, 4117, 4160, 4161, 4164, 4165, 4176, 4177, 4180, 4181, 4352, 4353, 4356, 4357, 4368, 4369, 4372, 4373, 4416, 4417, 4420, 4421, 4432, 4433, 4436, 4437, 5120, 5121, 5124, 5125, 5136, 5137, 5140, 5141, 5184, 5185, 5188, 5189, 5200, 5201, 5204, 5205, 5376, 5377, 5380, 5381, 5392, 5393, 5396, 5397, 5440, 5441, 5444, 5445, 5456, 5457, 5460, 5461, 16384, 16385, 16388, 16389, 16400, 16401, 16404, 16405, 16448, 16449, 16452, 16453, 16464, 16465, 16468, 16469, 16640, 16641, 16644, 16645, 16656, 16657, 16660, 16661, 16704, 16705, 16708, 16709, 16720, 16721, 16724, 16725, 17408, 17409, 17412, 17413, 17424, 17425, 17428, 17429, 17472, 17473, 17476, 17477, 17488, 17489, 17492, 17493, 17664, 17665, 17668, 17669, 17680, 17681, 17684, 17685, 17728, 17729, 17732, 17733, 17744, 17745, 17748, 17749, 20480, 20481, 20484, 20485, 20496, 20497, 20500, 20501, 20544, 20545, 20548, 20549, 20560, 20561, 20564, 20565, 20736, 20737, 20740, 20741, 20752, 20753, 20756, 20757, 20800, 20801, 20804, 20805, 20816, 20817, 20820, 20821, 21504, 21505, 21508, 21509, 21520, 21521, 21524, 21525, 21568, 21569, 21572, 21573, 21584, 21585, 21588, 21589, 21760, 21761, 21764, 21765, 21776, 21777, 21780, 21781, 21824, 21825, 21828, 21829, 21840, 21841, 21844, 21845};
    }
}
