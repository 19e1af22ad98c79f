/*
 * Represents signed integers as little-endian arrays of 32-bit words in a fixed 768-word buffer,
 * with Length counting the words in use and a separate Positive flag, and supplies static
 * arithmetic that writes each result into a destination object the caller provides. Values come in
 * from big-endian bytes or from BigNumber. Shifts, magnitude add and subtract, schoolbook multiply
 * and square, and bit-serial Modulo build up to ModPow. ModPow derives its Montgomery constant
 * through ExtendedGcd on the modulus's low word and 2^32, converts the base with Modulo and
 * Multiply, then runs MontgomeryMultiply in a square-and-multiply loop. Add and Subtract flip
 * their operands' sign flags during the call, and one-element arrays let helpers swap temporaries
 * by reference.
 */
using System;

namespace PdfSigning
{
    /// <summary>
    /// A mutable value. Every instance owns its own MaxWords-long Words array, and the words at
    /// index Length and above act as scratch space that several methods write or zero.
    /// </summary>
    internal class BigNumber2
    {
        /// <summary>
        /// Masking a uint with this long constant widens it to its unsigned value, so word products
        /// and sums can be formed in 64-bit signed arithmetic without sign extension.
        /// </summary>
        public const long UintMask = 0xFFFFFFFFL;

        /// <summary>
        /// Number of significant words. Most operations trim it so the top word is nonzero, keeping
        /// one word for zero.
        /// </summary>
        public int Length;
        public uint[] Words;
        public bool Positive;

        /// <summary>
        /// Capacity of every Words array. 768 words is 24576 bits, and operations that would go
        /// past it throw CryptographicException.
        /// </summary>
        public static short MaxWords = 768;
        /// <summary>
        /// Shared instances. Zero's all-zero Words serve as the copy source for clearing other
        /// buffers, and One is the addend for Increment.
        /// </summary>
        public static BigNumber2 Zero = new BigNumber2((uint)0);
        public static BigNumber2 One = new BigNumber2((uint)1);


        public const string NumberTooLargeMessage = "Number too large";
        public const string DivideByZeroMessage = "Division by zero";

        /// <summary>
        /// The parameterless constructor yields one, not zero; ExtendedGcd relies on this for the
        /// starting value of its x coefficient.
        /// </summary>
        public BigNumber2() : this((uint)1) { }

        /// <summary>
        /// Allocates the full buffer up front, so each instance costs MaxWords words whatever its
        /// value. The new array is zeroed, so only word 0 needs setting.
        /// </summary>
        public BigNumber2(uint a)
        {
            Words = new uint[MaxWords];
            Words[0] = a;
            Length = 1;
            Positive = true;
        }

        public void Reset()
        {
            SetToOne(this);
        }

        /// <summary>
        /// Word 0 becomes 1 and words 1 onward are overwritten with zeros copied from Zero, so
        /// stale high words cannot reappear if Length later grows.
        /// </summary>
        public static void SetToOne(BigNumber2 a)
        {
            a.Length = 1;
            a.Words[0] = 1;
            System.Array.Copy(
                Zero.Words,
                1,
                a.Words,
                1,
                MaxWords - 1);
            a.Positive = true;
        }

        /// <summary>
        /// Fills the low b words with random values from CryptoHelper2's generator, four bytes per
        /// word, and zeroes the rest. b must be below MaxWords. Length is set to b without
        /// trimming, so a zero top word still counts.
        /// </summary>
        public static void FillRandom(BigNumber2 a, int b)
        {
            if (b >= MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            System.Security.Cryptography.RandomNumberGenerator d = CryptoHelper2.CreateRandomGenerator();
            byte[] e = new byte[4];
            for (int c = 0; c < b; c++)
            {
                CryptoHelper2.FillRandomBytesFrom(d, e);
                a.Words[c] = (uint)StringUtil.ToInt32(e);
            }
            a.Length = b;
            a.Positive = true;

            System.Array.Copy(
                Zero.Words,
                0,
                a.Words,
                a.Length,
                MaxWords - a.Length);
        }

        /// <summary>
        /// Converts to BigNumber by reversing the word order so Magnitude[0] holds the most
        /// significant word; SignValue becomes 1 for positive and 0 otherwise.
        /// </summary>
        public static BigNumber ToParts(BigNumber2 a)
        {
            int b = a.Length;
            int[] c = new int[b];

            for (int d = 0; d < b; d++)
            {
                c[d] = (int)a.Words[b - 1 - d];
            }

            return new BigNumber(new byte[] { 0 })
            {
                Magnitude = c,
                SignValue = a.Positive ? 1 : 0
            };
        }

        /// <summary>
        /// Reverse of ToParts: Magnitude's words are written back in reverse order, and any
        /// SignValue of zero or more reads as positive. Words above the new Length are not cleared.
        /// </summary>
        public static void FromParts(BigNumber a, BigNumber2 b)
        {
            int c = a.Magnitude.Length;
            b.Length = c;
            for (int d = 0; d < c; d++)
            {
                b.Words[c - 1 - d] = (uint)a.Magnitude[d];
            }
            b.Positive = a.SignValue >= 0;
        }

        public static void FromBytes(byte[] a, BigNumber2 b)
        {
            FromBytesRange(a, 0, a.Length, b);
        }


        /// <summary>
        /// Reads c big-endian bytes starting at offset b. Whole 4-byte groups are taken from the
        /// end, so the last four bytes form Words[0], and 1 to 3 leftover leading bytes form one
        /// extra top word. Example: bytes 01 02 03 04 05 give Words[0] = 0x02030405 and Words[1] =
        /// 0x01, Length 2.
        /// </summary>
        public static void FromBytesRange(byte[] a, int b, int c, BigNumber2 d)
        {
            if (c >> 2 > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            d.Length = c >> 2;
            int e = c;
            int j = 0;
            for (; j < d.Length; j++)
            {
                d.Words[j] = (a[b + e - 4] & (uint)0xff) << 24 |
                    (a[b + e - 3] & (uint)0xff) << 16 |
                    (a[b + e - 2] & (uint)0xff) << 8 |
                    (a[b + e - 1] & (uint)0xff);
                e -= 4;
            }
            if (e > 0)
            {
                d.Length++;
                d.Words[d.Length - 1] = 0;
                j = 0;
                while (e > 0)
                {
                    // Each leftover byte is ORed in at bit offset j, which grows by 8, so the byte
                    // just before the whole groups lands in the lowest 8 bits.
                    d.Words[d.Length - 1] |= d.Words[d.Length - 1] |
                        (a[b + e - 1] & (uint)0xff) << j;
                    e -= 1;
                    j += 8;
                }
            }
            // Leading zero bytes in the input produce zero top words, which are trimmed here down
            // to at least one word.
            while (d.Words[d.Length - 1] == 0 && d.Length > 1)
            {
                d.Length -= 1;
            }
        }

        /// <summary>
        /// Bit positions here are one-based: b = 1 reads bit 0 of Words[0], and b = 33 reads bit 0
        /// of Words[1]. Modulo and ModPow count their loops down to 1 to match.
        /// </summary>
        public static int GetBit(BigNumber2 a, int b)
        {
            return (int)(((uint)a.Words[b - 1 >> 5]) >> ((b - 1 & 31))) & 1;
        }

        /// <summary>
        /// Sets or clears the zero-based bit b. Any index falling in a word at or above Length
        /// raises Length to include that word, even when clearing.
        /// </summary>
        public static void SetBit(BigNumber2 a, int b, bool c)
        {
            if (a.Length > MaxWords || (b >> 5) >= MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            if (c == true)
            {
                a.Words[b >> 5] |= (uint)1 << (b & 31);
            }
            else
            {
                a.Words[b >> 5] &= ~((uint)1 << (b & 31));
            }
            if (b >> 5 >= a.Length)
            {
                a.Length = (b >> 5) + 1;
            }
        }

        public static void Increment(BigNumber2 a)
        {
            // In-place add of the shared One, with a serving as both operand and destination.
            Add(a, One, a);
        }

        /// <summary>
        /// Doubles the magnitude in place. Words[Length] is zeroed first to catch the bit shifted
        /// out of the top word, which is why Length must stay below MaxWords. The loop runs from
        /// the top down so each word is read before it is overwritten.
        /// </summary>
        public static void ShiftLeftOne(BigNumber2 a)
        {
            if (a.Length >= MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            a.Words[a.Length] = 0;
            for (int b = a.Length; b >= 1; b--)
            {
                a.Words[b] = (a.Words[b] << 1) | (a.Words[b - 1] >> 31);
            }
            a.Words[0] = a.Words[0] << 1;
            if (a.Words[a.Length] != 0)
            {
                a.Length += 1;
            }
        }

        /// <summary>
        /// Shifts left by b bits, split into can whole words plus c bits within a word. Example: b
        /// = 40 gives can = 1 and c = 8, so each word moves up one place and gains the top 8 bits
        /// of the word below it.
        /// </summary>
        public static void ShiftLeft(BigNumber2 a, int b)
        {
            if (b == 0)
            {
                return;
            }
            int can = b >> 5;
            int c = b & 31;
            // The top word can spill into index Length + can, so that index must exist.
            if (a.Length + can >= MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            int i;
            // With no bit offset the words are simply moved up, highest first so nothing is
            // overwritten before it is read, and the vacated low words are zeroed.
            if (c == 0)
            {
                for (i = a.Length - 1; i >= 0; i--)
                {
                    a.Words[i + can] = a.Words[i];
                }
                for (i = can - 1; i >= 0; i--)
                {
                    a.Words[i] = 0;
                }
                a.Length += can;
            }
            else
            {
                // Bits pushed out of the old top word go to a new word one place higher, and
                // Length counts that word only if it is nonzero.
                a.Words[a.Length + can] = a.Words[a.Length - 1] >> (32 - c);
                for (i = a.Length - 1; i >= 1; i--)
                {
                    a.Words[i + can] = (a.Words[i] << c) | a.Words[i - 1] >> (32 - c);
                }
                a.Words[can] = a.Words[0] << c;
                for (i = can - 1; i >= 0; i--)
                {
                    a.Words[i] = 0;
                }
                if (a.Words[a.Length + can] > 0)
                {
                    a.Length += (can + 1);
                }
                else
                {
                    a.Length += can;
                }
            }
        }

        /// <summary>
        /// Writes into c the value of a shifted left by b bits, one bit at a time. Bit uc of the
        /// copy goes to word (uc &gt;&gt; 5) + bq at bit (uc % 32) + br, moving into the next word
        /// when that position exceeds 31. Example: b = 35 sends bit 30 to bit 65. a is left
        /// unchanged because the copy bu is consumed instead.
        /// </summary>
        public static void ReverseBitsInto(BigNumber2 a, int b, BigNumber2 c)
        {
            uint uc, ud, by, bp;
            int bq = b >> 5;
            int br = b % 32;
            if (bq + a.Length + 1 > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            int bs, bt;

            BigNumber2 bu = new BigNumber2();
            CopyFrom(ref bu, a);

            // Clears exactly the words the result can occupy, bq + a.Length + 1 of them, before
            // bits are ORed in.
            for (uc = 0; uc < bq + a.Length + 1; uc++)
            {
                c.Words[uc] = 0;
            }

            uc = 0;
            while (!IsZero(bu))
            {
                bs = (int)(bu.Words[0] & 1);
                ud = (uint)(uc >> 5) + (uint)bq + 1;
                bt = (int)(uc % 32) + br;
                if (bt >= 32)
                {
                    bt -= 32;
                    ud++;
                }
                c.Words[ud - 1] = c.Words[ud - 1] | (uint)(bs << bt);
                ShiftRightOne(bu);
                uc++;
            }
            // Length is set to the largest possible size and then trimmed by Normalize; c's sign
            // flag is not touched.
            c.Length = a.Length + bq + 1;
            Normalize(c);
        }

        /// <summary>
        /// Halves the magnitude in place: each word takes the low bit of the word above into its
        /// top bit. Words[Length] is zeroed first so the top word receives a zero, and Length drops
        /// by one when the top word empties.
        /// </summary>
        public static void ShiftRightOne(BigNumber2 a)
        {
            if (a.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            a.Words[a.Length] = 0;
            for (int b = 0; b < a.Length; b++)
            {
                a.Words[b] = (a.Words[b] >> 1) | (a.Words[b + 1] << 31);
            }
            if (a.Words[a.Length - 1] == 0 && a.Length > 1)
            {
                a.Length--;
            }
        }

        /// <summary>
        /// Shifts right by b bits; when the whole-word part reaches Length the result is zero.
        /// Words above the new Length keep their old contents.
        /// </summary>
        public static void ShiftRight(BigNumber2 a, int b)
        {
            if (b == 0)
            {
                return;
            }
            if (a.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            int can = b >> 5;
            int c = b & 31;
            if (can >= a.Length)
            {
                a.Length = 1;
                a.Words[0] = 0;
                return;
            }
            int i;
            if (c == 0)
            {
                for (i = 0; i < a.Length - can; i++)
                {
                    a.Words[i] = a.Words[i + can];
                }
                a.Length = a.Length - can;
            }
            else
            {
                // Example with Length 3 and b = 40 (can = 1, c = 8): Words[0] becomes Words[1] >>
                // 8 with the low 8 bits of Words[2] above it, and Words[1] becomes Words[2] >> 8.
                for (i = 0; i < a.Length - can - 1; i++)
                {
                    a.Words[i] = (a.Words[i + can + 1] << (32 - c)) | (a.Words[i + can] >> c);
                }
                a.Words[a.Length - can - 1] = a.Words[a.Length - 1] >> c;
                // Length drops one further only when the shifted top word is zero.
                if (a.Words[a.Length - can - 1] == 0 && a.Length - can > 1)
                {
                    a.Length = a.Length - can - 1;
                }
                else
                {
                    a.Length -= can;
                }
            }
        }

        /// <summary>
        /// Adds the single word b to a's magnitude and writes the sum to c without setting c's sign
        /// flag. Example: a = [0xFFFFFFFF, 0xFFFFFFFF] and b = 1 ripple through both words and give
        /// c = [0, 0, 1] with Length 3.
        /// </summary>
        public static void AddWord(BigNumber2 a, uint b, BigNumber2 c)
        {
            if (a.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            c.Length = a.Length;

            if (a.Length == 0)
            {
                return;
            }
            // a0 > 2^32 - 1 - b holds exactly when a0 + b wraps past 32 bits, so this branch must
            // carry into higher words.
            if ((a.Words[0] & UintMask) > (UintMask - (b & UintMask)))
            {
                c.Words[0] = a.Words[0] + b;
                int i = 1;
                while (i < a.Length && a.Words[i] == 0xFFFFFFFF)
                {
                    c.Words[i] = 0;
                    i++;
                }
                if (i < a.Length)
                {
                    c.Words[i] = a.Words[i] + 1;
                    i++;
                    while (i < a.Length)
                    {
                        c.Words[i] = a.Words[i];
                        i++;
                    }
                }
                else if (c.Length < MaxWords)
                {
                    // Every word was 0xFFFFFFFF, so the carry becomes a new top word.
                    c.Words[i] = 1;
                    c.Length += 1;
                }
                else
                {
                    throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
                }
            }
            else
            {
                c.Words[0] = a.Words[0] + b;
                for (int i = 1; i < a.Length; i++)
                {
                    c.Words[i] = a.Words[i];
                }
            }
        }

        /// <summary>
        /// Adds signed values into c. With mixed signs, the negative operand's flag is flipped to
        /// positive and the sum is done as a subtraction. The flag is restored afterwards unless
        /// that operand is also c, since c's flag then holds the result's sign. With equal signs
        /// the magnitudes are added, the longer operand passed first as AddMagnitudes requires.
        /// </summary>
        public static void Add(BigNumber2 a, BigNumber2 b, BigNumber2 c)
        {
            if (a.Length > MaxWords || b.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            if (a.Positive == true && b.Positive == false)
            {
                b.Positive = true;
                Subtract(a, b, c);
                if (b != c)
                {
                    b.Positive = false;
                }
            }
            else if (a.Positive == false && b.Positive == true)
            {
                a.Positive = true;
                Subtract(b, a, c);
                if (a != c)
                {
                    a.Positive = false;
                }
            }
            else
            {
                BigNumber2 t;
                if (a.Length < b.Length)
                {
                    t = c;
                    AddMagnitudes(b, a, t);
                }
                else
                {
                    t = c;
                    AddMagnitudes(a, b, t);
                }
            }
        }


        /// <summary>
        /// Adds magnitudes where a has at least as many words as b. The sum of two words and a
        /// carry stays below 2^33, so num &gt;&gt; 32 is a carry of 0 or 1. Example: 0xFFFFFFFF + 1
        /// stores 0 and carries 1, and a carry out of the top word becomes a new word at index na.
        /// </summary>
        private static void AddMagnitudes(BigNumber2 a, BigNumber2 b, BigNumber2 c)
        {
            c.Positive = true;

            uint[] a_oYF = a.Words;
            uint[] b_oYF = b.Words;
            uint[] c_oYF = c.Words;
            int na = a.Length;
            int nb = b.Length;

            long num = 0;
            int i;

            for (i = 0; i < nb; ++i)
            {
                num = (a_oYF[i] & UintMask) + (b_oYF[i] & UintMask) + (num >> 32);
                c_oYF[i] = (uint)num;
            }

            bool carry = ((num >> 32) != 0);
            // A carry out of b's words ripples through a's remaining words for as long as they
            // wrap to zero.
            while (i < na && carry)
            {
                carry = ((c_oYF[i] = a_oYF[i] + 1) == 0);
                ++i;
            }

            while (i < na)
            {
                c_oYF[i] = a_oYF[i];
                ++i;
            }

            if (carry)
            {
                c.Words[na] = 1;
                c.Length = na + 1;
            }
            else
            {
                c.Length = na;
            }

            c.Positive = a.Positive == false && b.Positive == false ? false : true;
        }

        /// <summary>
        /// Subtracts b from a into c, case by case on sign. a negative and b positive gives -(|a| +
        /// |b|); a positive and b negative gives |a| + |b|; two negatives become |b| - |a|. As in
        /// Add, operand flags are flipped for the inner call and restored afterwards.
        /// </summary>
        public static void Subtract(BigNumber2 a, BigNumber2 b, BigNumber2 c)
        {

            if (a.Positive == false && b.Positive == true)
            {
                a.Positive = true;
                Add(a, b, c);
                a.Positive = false;
                c.Positive = false;
            }
            else if (a.Positive == true && b.Positive == false)
            {
                b.Positive = true;
                Add(a, b, c);
                b.Positive = false;
                c.Positive = true;
            }
            else if (a.Positive == false && b.Positive == false)
            {
                a.Positive = true;
                b.Positive = true;
                Subtract(b, a, c); // switched
                if (b != c)
                {
                    b.Positive = false;
                }
                if (a != c)
                {
                    a.Positive = false;
                }
            }
            else
            {

                // Both positive: the smaller magnitude is taken from the larger, and the result is
                // flagged negative when b was larger. Example: 3 - 5 computes 5 - 3 = 2 and marks
                // it negative.
                if (IsGreater(b, a))
                {
                    SubtractMagnitudes(b, a, c);
                    c.Positive = false;
                }
                else
                {
                    SubtractMagnitudes(a, b, c);
                }

                if (a.Positive == false && b.Positive == false)
                {
                    c.Positive = !c.Positive;
                }
            }
        }

        /// <summary>
        /// Requires a's magnitude to be at least b's. Borrows travel in the signed long: a negative
        /// word difference leaves num negative, so num &gt;&gt; 32 is -1 and is added to the next
        /// difference. Example: 0 - 1 stores 0xFFFFFFFF and borrows 1.
        /// </summary>
        private static void SubtractMagnitudes(BigNumber2 a, BigNumber2 b, BigNumber2 c)
        {
            // a must be greater than or equal to b
            // o    = a - b
            if (IsEqual(a, b))
            {
                SetToZero(c);
                return;
            }

            int na = a.Length;
            int nb = b.Length;

            uint[] o = c.Words;
            uint[] ua = a.Words;
            uint[] ub = b.Words;

            long num = 0;

            int i;

            for (i = 0; i < nb; ++i)
            {
                num = (ua[i] & UintMask) - (ub[i] & UintMask) + (num >> 32);
                o[i] = (uint)num;
            }

            // A remaining borrow decrements a's next words, continuing only while a word wraps
            // from 0 to 0xFFFFFFFF.
            bool r = ((num >> 32) != 0);
            while (i < na && r)
            {
                r = ((o[i] = ua[i] - 1) == 0xFFFFFFFF);
                i++;
            }

            while (i < na)
            {
                o[i] = ua[i];
                i++;
            }

            c.Length = na;

            while (c.Words[c.Length - 1] == 0 && c.Length > 1)
            {
                c.Length -= 1;
            }
            c.Positive = true;
        }

        /// <summary>
        /// Multiplies the top d words of b by the word e and adds the products into a starting at
        /// index c, then returns the final carry word. A step's total can reach 2^64 - 1, past
        /// long's positive range, yet the cast still keeps the correct low word and the masked
        /// shift the correct high word.
        /// </summary>
        private static uint MultiplyAccumulate(uint[] a, BigNumber2 b, int c, int d, uint e)
        {
            long f = e & UintMask;
            long g = 0, t = 0;
            uint[] bur = b.Words;

            int j = b.Length;
            int k = j - d;

            while (k < j)
            {
                t = (bur[k] & UintMask) * f + (a[c] & UintMask) + g;
                a[c++] = (uint)t;
                g = (t >> 32) & UintMask;
                ++k;
            }

            return (uint)g;
        }

        /// <summary>
        /// Adds d at index b + c of a. On overflow it adds 1 to up to c following words, stopping
        /// once one does not wrap, and returns 1 only if the carry passed all of them.
        /// </summary>
        private static int PropagateCarry(uint[] a, int b, int c, uint d)
        {
            b = c + b;
            long e = (a[b] & UintMask) + (d & UintMask);
            a[b] = (uint)e;
            if ((e >> 32) == 0)
            {
                return 0;
            }
            while ((c = c - 1) >= 0)
            {
                b++;
                a[b]++;
                if (a[b] != 0)
                {
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Shifts all Length words left by b bits, 1 to 31, working from the top down. Bits pushed
        /// out of the top word are dropped, so callers must leave room there.
        /// </summary>
        private static void ShiftBitsLeft(BigNumber2 a, int b)
        {
            if (a.Length == 0 || b == 0)
            {
                return;
            }

            int c = (32 - b);
            uint d;
            uint e = a.Words[a.Length - 1];
            for (int i = a.Length - 1; i >= 1; --i)
            {
                d = e;
                e = a.Words[i - 1];
                a.Words[i] = (d << b) | (e >> c);
            }
            a.Words[0] <<= b;
        }

        /// <summary>
        /// Squares a into b using a^2 = sum of ai^2 * 2^(64i) plus twice the sum of ai*ak *
        /// 2^(32(i+k)) for i &lt; k. The diagonal squares are stored already halved, each cross
        /// product is added once, and a final one-bit left shift doubles the total. The low bit
        /// lost by halving is restored from a's low bit, since a word and its square share parity.
        /// </summary>
        public static void Square(BigNumber2 a, ref BigNumber2 b)
        {
            int n = a.Length << 1;
            if (n > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            b.Length = n;

            uint[] ua = a.Words;
            uint[] ub = b.Words;

            int carry = 0;
            int na = a.Length;

            ulong utot;
            int j = n - 1, tm = na - 1;
            // Walks from the top word down, writing each square's two words shifted right by one
            // bit. carry holds the previous square's low word, and only its lowest bit survives
            // the shift by 31, becoming the top bit of the next word written below.
            while (tm >= 0)
            {
                ulong tua = ua[tm] & 0xffffffffUL;
                utot = tua * tua;
                ub[j--] = (uint)((int)(carry << 31) | (int)(utot >> 33));
                ub[j--] = (uint)(utot >> 1);
                carry = (int)utot;
                tm--;
            }

            int i = 0;
            j = 1;
            // Row i multiplies words i+1 to na-1 by word i and lands at index 2i+1, since word i
            // times word k belongs at i + k; the row's carry enters at index i + na. Example with
            // a = [3]: the diagonal pass stores 9 >> 1 = 4, there are no cross products, the shift
            // gives 8, and restoring the low bit gives 9.
            while (i < na)
            {
                uint tu = ua[i];
                tu = MultiplyAccumulate(ub, a, j, (na - i - 1), tu);
                PropagateCarry(ub, j - 1, na - i, tu);
                i++;
                j += 2;
            }

            ShiftBitsLeft(b, 1);
            ub[0] |= ua[0] & 1;
            Normalize(b);
        }

        /// <summary>
        /// Schoolbook product. Row 0 writes a's word 0 times b directly into c, so c needs no
        /// clearing first. Each later row i adds a's word i times b at offset i and stores its
        /// final carry at nb + i. c's words are overwritten while a's and b's are still being read,
        /// so c must be a different object from both.
        /// </summary>
        public static void Multiply(BigNumber2 a, BigNumber2 b, ref BigNumber2 c)
        {
            if (a.Length > MaxWords || b.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            if (IsZero(a) || IsZero(b))
            {
                SetToZero(c);
                return;
            }
            
            long t = 0;
            long p;
            int na = a.Length;
            int nb = b.Length;
            uint[] ua = a.Words;
            uint[] ub = b.Words;
            uint[] o = c.Words;
            int m = 0, n = 0;
            while (m < nb)
            {
                p = (ub[m] & UintMask) * (ua[0] & UintMask) + t;
                o[n++] = (uint)p;
                t = (p >> 32) & UintMask;
                m++;
            }
            o[n++] = (uint)t;

            for (int i = 1; i < na; ++i)
            {
                t = 0;
                n = i;
                m = 0;
                while (m < nb)
                {
                    // A word product plus an existing word plus a carry is at most 2^64 - 1; the
                    // masked shift recovers its high word even when the long reads as negative.
                    p = (ub[m] & UintMask) * (ua[i] & UintMask) + (o[n] & UintMask) + t;
                    o[n++] = (uint)p;
                    t = (p >> 32) & UintMask;
                    m++;
                }
                o[nb + i] = (uint)t;
            }
            c.Length = na + nb;
            c.Positive = ((a.Positive ^ b.Positive) == true) ? false : true;
            Normalize(c);
        }

        /// <summary>
        /// Drops zero top words, keeping at least one so zero has Length 1.
        /// </summary>
        public static void Normalize(BigNumber2 a)
        {
            if (a.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            int t = a.Length - 1;
            while (t > 0 && a.Words[t] == (uint)0)
            {
                --t;
            }
            a.Length = t + 1;
        }

        /// <summary>
        /// The one-element arrays act as swappable references: exchanging their elements trades
        /// buffers between two variables without copying MaxWords words, and the caller sees the
        /// swap.
        /// </summary>
        public static void SwapFirst(BigNumber2[] a, BigNumber2[] b)
        {
            BigNumber2 t = a[0];
            a[0] = b[0];
            b[0] = t;
        }

        /// <summary>
        /// Zero means Length below 1 or every word within Length zero. The sign flag is ignored, so
        /// a zero flagged negative also counts.
        /// </summary>
        public static bool IsZero(BigNumber2 a)
        {
            if (a.Length < 1 || (a.Length == 1 && a.Words[0] == 0))
            {
                return true;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a.Words[i] != (uint)0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Zero-based, unlike GetBit, and a negative index returns false. The mask is built as a
        /// long so that bit 31 gives a positive mask.
        /// </summary>
        public static bool TestBit(BigNumber2 a, int b)
        {
            if (b < 0)
            {
                return false;
            }
            return (a.Words[b >> 5] & ((long)1 << (b & 31))) != 0;
        }

        /// <summary>
        /// Compares magnitudes only, ignoring signs, and assumes both are trimmed so that more
        /// words means a larger value. Equal lengths are compared from the top word down. Example:
        /// [5, 2] is greater than [9, 1], decided at the top word.
        /// </summary>
        public static bool IsGreater(BigNumber2 a, BigNumber2 b)
        {
            int na = a.Length, nb = b.Length;
            if (na == nb)
            {
                int t = na - 1;
                while (t > 0 && a.Words[t] == b.Words[t])
                {
                    t--;
                }
                return a.Words[t] > b.Words[t];
            }
            return na > nb ? true : false;
        }

        /// <summary>
        /// Equality requires the same Length and the same words. Differing sign flags are accepted
        /// only when both values are zero, so +0 and -0 compare equal.
        /// </summary>
        public static bool IsEqual(BigNumber2 a, BigNumber2 b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            if ((a.Positive ^ b.Positive) == true)
            {
                if (IsZero(a) == false || IsZero(b) == false)
                {
                    return false;
                }
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a.Words[i] != b.Words[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parity comes from bit 0 of Words[0] alone; the sign is ignored.
        /// </summary>
        public static bool IsEven(BigNumber2 a)
        {
            if ((a.Words[0] & 1) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Zeroes every word, not just those within Length, and sets Length to 1; the Positive flag
        /// is left as it was.
        /// </summary>
        public static void SetToZero(BigNumber2 a)
        {
            System.Array.Copy(
                Zero.Words,
                0,
                a.Words,
                0,
                MaxWords);
            a.Length = 1;
        }

        /// <summary>
        /// Copies all MaxWords words, scratch words above Length included, plus Length and sign, so
        /// a becomes an independent duplicate of b.
        /// </summary>
        public static void CopyFrom(ref BigNumber2 a, BigNumber2 b)
        {
            System.Array.Copy(
                b.Words,
                0,
                a.Words,
                0,
                MaxWords);
            a.Length = b.Length;
            a.Positive = b.Positive;
        }

        /// <summary>
        /// Counts bits: the index of the top nonzero word (not searched below index 1) times 32,
        /// plus the bit count of that word. Example: Words = [5, 1] with Length 2 gives 32 + 1 =
        /// 33; a zero of Length 1 gives 0.
        /// </summary>
        public static int BitLength(BigNumber2 a)
        {
            int i = a.Length - 1;

            while (i > 1 && a.Words[i] == 0)
            {
                --i;
            }

            uint k = a.Words[i];
            i <<= 5;

            while (k > (uint)0)
            {
                k >>= 1;
                ++i;
            }
            return i;
        }

        /// <summary>
        /// Multiplies by 2^(32b) by moving every word up b places, highest first, then zeroing the
        /// b vacated low words.
        /// </summary>
        public static void PrependZeroWords(BigNumber2 a, int b)
        {
            if (a.Length + b > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            if (b == 0)
            {
                return;
            }
            int i = a.Length - 1;
            while (i >= 0)
            {
                a.Words[b + i] = a.Words[i];
                i--;
            }
            i = 0;
            while (i < b)
            {
                a.Words[i] = 0;
                i++;
            }
            a.Length += b;
        }


        /// <summary>
        /// Bit-serial remainder. c starts at zero, and for each bit of a from the top it becomes 2c
        /// plus that bit, then drops below b by one subtraction, or is zeroed when it equals b.
        /// Since c &lt; b beforehand, 2c + 1 &lt; 2b, so one subtraction is enough. Example: 13 mod
        /// 5 reads bits 1, 1, 0, 1, and c goes 1, 3, 6 then 1, then 3. Only magnitudes are
        /// compared.
        /// </summary>
        public static void Modulo(BigNumber2 a, BigNumber2 b, ref BigNumber2 c)
        {
            if ((a.Length > MaxWords) || (b.Length > MaxWords) || (b.Length > MaxWords))
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            if (IsZero(b) == true)
            {
                throw new System.Security.Cryptography.CryptographicException(DivideByZeroMessage);
            }

            // tb receives each difference, which is then copied back into c.
            BigNumber2 tb = new BigNumber2();
            SetToZero(c);

            int i, t = BitLength(a);
            for (i = t; i >= 1; i--)
            {
                ShiftLeftOne(c);
                c.Words[0] = c.Words[0] | (uint)GetBit(a, i);

                if (IsGreater(c, b))
                {
                    Subtract(c, b, tb);
                    CopyFrom(ref c, tb);
                }
                else if (IsEqual(c, b))
                {
                    SetToZero(c);
                }
            }
        }

        /// <summary>
        /// Multiplies a's magnitude by one word into c. A nonzero final carry becomes an extra top
        /// word, and zero top words are then trimmed; c's sign flag is not set. Example:
        /// [0x80000000] times 2 gives [0, 1].
        /// </summary>
        public static void MultiplyByWord(BigNumber2 a, uint b, BigNumber2 c)
        {
            if (a.Length > MaxWords)
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }
            int i, n = a.Length;
            uint[] ua = a.Words;
            uint[] uc = c.Words;
            long wt = b & UintMask;
            long carry = 0;
            for (i = 0; i < n; i++)
            {
                long product = (ua[i] & UintMask) * wt + carry;
                uc[i] = (uint)product;
                carry = (product >> 32) & (long)0x00000000FFFFFFFF;
            }
            if (carry != 0)
            {
                if (n >= MaxWords)
                {
                    throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
                }
                uc[n] = (uint)carry;
                c.Length = n + 1;
            }
            else
            {
                c.Length = n;
            }
            i = c.Length - 1;
            while (i > 0 && uc[i] == (uint)0)
            {
                i--;
            }
            c.Length = i + 1;
        }

        /// <summary>
        /// Computes a^b mod c through Montgomery arithmetic with R = 2^(32n), where n is c's word
        /// count. Montgomery reduction needs an odd modulus, so an even c returns without writing
        /// d. a's words from its Length up to n are zeroed in place, so a's buffer changes.
        /// </summary>
        public static void ModPow(BigNumber2 a, BigNumber2 b, BigNumber2 c, ref BigNumber2 d)
        {
            if ((a.Length > MaxWords) || (b.Length > MaxWords) || (c.Length > MaxWords))
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            if (IsZero(c))
            {
                throw new System.Security.Cryptography.CryptographicException(DivideByZeroMessage);
            }

            if (IsEven(c))
            {
                return;
            }

            BigNumber2[] m1 = { new BigNumber2() }, m3 = { new BigNumber2() };
            BigNumber2 two = new BigNumber2();
            BigNumber2 rrmodn = new BigNumber2();

            two.Length = 2;
            two.Words[0] = 0;
            two.Words[1] = 1;

            // m1 holds just the low word of c, and two is 2^32. ExtendedGcd returns in m3 the
            // inverse of that odd word modulo 2^32, and k = 2^32 minus it is the negated inverse
            // MontgomeryMultiply needs. Example: low word 3 has inverse 0xAAAAAAAB, so k =
            // 0x55555555 and 3*k = -1 mod 2^32.
            m1[0].Words[0] = c.Words[0];
            ExtendedGcd(m1[0], two, ref rrmodn, ref m3[0]);
            uint k = (uint)(UintMask - m3[0].Words[0] + 1);

            int i;
            int n = c.Length;

            // two is reused as R = 2^(32n): n zero words under a top word of 1.
            two.Length = n + 1;
            two.Words[two.Length - 1] = 1;
            i = 0;
            while (i < n)
            {
                two.Words[i] = 0;
                i++;
            }

            i = a.Length;
            while (i < n)
            {
                a.Words[i] = 0;
                i++;
            }

            // R mod c times a, reduced mod c, gives a*R mod c, the base in Montgomery form. It is
            // padded with zeros to exactly n words because MontgomeryMultiply reads n words of
            // each operand whatever their Length.
            Modulo(two, c, ref m1[0]);
            Multiply(m1[0], a, ref m3[0]);
            Modulo(m3[0], c, ref rrmodn);
            i = rrmodn.Length;
            while (i < n)
            {
                rrmodn.Words[i] = 0;
                i++;
            }
            rrmodn.Length = n;
            CopyFrom(ref m1[0], rrmodn);

            // Left-to-right square-and-multiply. m1 starts at the base, which covers b's top bit,
            // and GetBit's one-based index makes i = BitLength - 1 down to 1 visit the remaining
            // bits from high to low. Each step squares into m3, then either multiplies by the base
            // back into m1 or swaps so that m1 holds the square.
            i = BitLength(b) - 1;
            while (i >= 1)
            {
                MontgomeryMultiply(m1[0], m1[0], c, k, n, ref m3[0]);
                if (GetBit(b, i) == 1)
                {
                    MontgomeryMultiply(m3[0], rrmodn, c, k, n, ref m1[0]);
                }
                else
                {
                    SwapFirst(m1, m3);
                }
                i--;
            }

            // Montgomery-multiplying by a plain 1, padded to n words, removes the factor R and
            // leaves a^b mod c.
            m3[0].Length = 1;
            m3[0].Words[0] = 1;
            i = 1;
            while (i < n)
            {
                m3[0].Words[i] = 0;
                i++;
            }

            MontgomeryMultiply(m1[0], m3[0], c, k, n, ref d);
            Normalize(d);
        }

        /// <summary>
        /// Binary extended Euclid on a and b. Factors of two common to both are removed first and
        /// collected in A. With g and i the reduced b and a, the loop keeps g*x + i*u = dx and g*y
        /// + i*v = dy, halving whichever of dx and dy is even and subtracting the smaller from the
        /// larger until dx is zero. c receives the gcd, A times dy; d receives v, raised by adding
        /// b until non-negative, so that a*d = gcd mod b.
        /// </summary>
        public static void ExtendedGcd(BigNumber2 a, BigNumber2 b, ref BigNumber2 c, ref BigNumber2 d)
        {
            if ((b.Length > MaxWords) || (a.Length > MaxWords))
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            if (IsZero(b) || IsZero(a))
            {
                throw new System.Security.Cryptography.CryptographicException(DivideByZeroMessage);
            }
            BigNumber2 g = new BigNumber2();
            BigNumber2 i = new BigNumber2();
            BigNumber2 dx = new BigNumber2();
            BigNumber2 dy = new BigNumber2();
            BigNumber2 dv = new BigNumber2();
            BigNumber2 temp = new BigNumber2();
            BigNumber2[] x = { new BigNumber2() };
            BigNumber2[] y = { new BigNumber2() };
            BigNumber2[] u = { new BigNumber2() };
            BigNumber2[] v = { temp };
            BigNumber2[] A = new BigNumber2[1];
            BigNumber2[] t = { new BigNumber2() };


            CopyFrom(ref g, b);
            CopyFrom(ref i, a);
            A[0] = dv;
            A[0].Length = 1;
            A[0].Words[0] = 1;

            // A doubles each time a factor of two common to both inputs is shifted out, so it ends
            // as that power of two.
            while (IsEven(g) && IsEven(i))
            {
                ShiftRightOne(g);
                ShiftRightOne(i);
                ShiftLeftOne(A[0]);
            }

            CopyFrom(ref dx, g);
            CopyFrom(ref dy, i);
            SetToZero(u[0]);
            SetToZero(y[0]);
            v[0].Length = 1;
            v[0].Words[0] = 1;

            do
            {
                while (IsEven(dx))
                {
                    ShiftRightOne(dx);

                    // Halving dx must keep the first identity exact. x and u are halved when both
                    // are even; otherwise x + i and u - g are halved, which leaves g*x + i*u
                    // unchanged before the halving because g*i - i*g = 0.
                    if (IsEven(x[0]) && IsEven(u[0]))
                    {
                        ShiftRightOne(x[0]);
                        ShiftRightOne(u[0]);
                    }
                    else
                    {
                        Add(x[0], i, t[0]);
                        SwapFirst(x, t);
                        ShiftRightOne(x[0]);
                        Subtract(u[0], g, t[0]);
                        SwapFirst(u, t);
                        ShiftRightOne(u[0]);
                    }
                }

                while (IsEven(dy))
                {
                    ShiftRightOne(dy);
                    if (IsEven(y[0]) && IsEven(v[0]))
                    {
                        ShiftRightOne(y[0]);
                        ShiftRightOne(v[0]);
                    }
                    else
                    {
                        Add(y[0], i, t[0]);
                        SwapFirst(y, t);
                        ShiftRightOne(y[0]);
                        Subtract(v[0], g, t[0]);
                        SwapFirst(v, t);
                        ShiftRightOne(v[0]);
                    }
                }

                // Both dx and dy are odd here, so their difference is even and the next pass
                // halves it; the matching coefficient pair is subtracted so the identities still
                // hold.
                if (IsGreater(dx, dy) || IsEqual(dx, dy))
                {
                    Subtract(dx, dy, dx);
                    Subtract(x[0], y[0], t[0]);
                    SwapFirst(x, t);
                    Subtract(u[0], v[0], t[0]);
                    SwapFirst(u, t);
                }
                else
                {
                    Subtract(dy, dx, dy);
                    Subtract(y[0], x[0], t[0]);
                    SwapFirst(y, t);
                    Subtract(v[0], u[0], t[0]);
                    SwapFirst(v, t);
                }
            } while (IsZero(dx) == false);

            // The gcd is A times dy. After the swaps the arrays may hold different objects than
            // the locals dv and temp, so those locals are re-pointed before the results are copied
            // out.
            Multiply(A[0], dy, ref t[0]);
            SwapFirst(A, t);

            if (A[0] != dv)
            {
                dv = A[0];
            }

            // Each Add writes into t, and the swap moves the sum into v.
            while (v[0].Positive == false)
            {
                Add(v[0], b, t[0]);
                SwapFirst(t, v);
            }

            if (temp != v[0])
            {
                temp = v[0];
            }

            CopyFrom(ref c, dv);
            CopyFrom(ref d, temp);
            return;
        }

        /// <summary>
        /// Montgomery product o = a*b*2^(-32e) mod c, processing one word of a per pass. d must be
        /// the negated inverse of c's low word mod 2^32, and a, b and c must each supply e valid
        /// words, zero-padded past Length. o needs e + 1 words of room and must be distinct from a
        /// and b, since it is cleared first.
        /// </summary>
        public static void MontgomeryMultiply(BigNumber2 a, BigNumber2 b, BigNumber2 c, uint d, int e, ref BigNumber2 o)
        {
            if ((a.Length > MaxWords) || (b.Length > MaxWords) || (c.Length > MaxWords) || (e >= MaxWords))
            {
                throw new System.Security.Cryptography.CryptographicException(NumberTooLargeMessage);
            }

            if (IsZero(c))
            {
                throw new System.Security.Cryptography.CryptographicException(DivideByZeroMessage);
            }

            uint y, t, s, b0, z;
            int j;
            int i;

            for (i = 0; i < (e + 1); i++)
            {
                o.Words[i] = 0;
            }

            b0 = b.Words[0];

            i = 0;
            while (i < e)
            {
                z = a.Words[i];
                // y is chosen so that o[0] + z*b[0] + y*c[0] is a multiple of 2^32. Adding y*c
                // therefore empties the low word, and writing every word one place lower performs
                // the division by 2^32.
                y = (o.Words[0] + z * b0) * d;
                t = 0;
                s = 0;

                // Word 0 is handled on its own because its low word is known to be zero and is
                // discarded; only its carry is kept.
                ulong q1 = (z & 0x00000000FFFFFFFFUL) * (b.Words[0] & 0x00000000FFFFFFFFUL);
                ulong q2 = (y & 0x00000000FFFFFFFFUL) * (c.Words[0] & 0x00000000FFFFFFFFUL);
                // The four low halves each fit in 32 bits, so their sum fits in a ulong. The high
                // halves and the previous high carry s then form the next two-word carry, t low
                // and s high.
                ulong sl = ((q1 & 0x00000000FFFFFFFFUL) + (q2 & 0x00000000FFFFFFFFUL) + (o.Words[0] & 0x00000000FFFFFFFFUL) +
                    (t & 0x00000000FFFFFFFFUL));
                sl = (sl >> 32) + (q1 >> 32) + (q2 >> 32) + (s & 0x00000000FFFFFFFFUL);
                t = (uint)sl;
                s = (uint)(sl >> 32);

                for (j = 1; j < e; j++)
                {
                    q1 = (z & 0x00000000FFFFFFFFUL) * (b.Words[j] & 0x00000000FFFFFFFFUL);
                    q2 = (y & 0x00000000FFFFFFFFUL) * (c.Words[j] & 0x00000000FFFFFFFFUL);
                    sl = (((q1 & 0x00000000FFFFFFFFUL) + (q2 & 0x00000000FFFFFFFFUL)) +
                    (o.Words[j] & 0x00000000FFFFFFFFUL) + (t & 0x00000000FFFFFFFFUL));
                    o.Words[j - 1] = (uint)sl;
                    sl = (sl >> 32) + (q1 >> 32) + (q2 >> 32) + (s & 0x00000000FFFFFFFFUL);
                    t = (uint)sl;
                    s = (uint)(sl >> 32);
                }
                // The carry joins o's top word, which holds the previous pass's overflow, and the
                // sum fills o[e - 1] and o[e].
                sl = (((o.Words[e]) & 0x00000000FFFFFFFFUL) + (t & 0x00000000FFFFFFFFUL));
                o.Words[e - 1] = (uint)sl;
                sl = (sl >> 32) + (s & 0x00000000FFFFFFFFUL);
                o.Words[e] = (uint)sl;

                i++;
            }
            // The result is trimmed for the comparison and reduced once by c when larger. Length
            // is then set back to e so the result can feed the next call as an e-word operand;
            // ModPow trims the final result itself.
            o.Length = e + 1;

            Normalize(o);
            if (IsGreater(o, c))
            {
                Subtract(o, c, o);
            }

            o.Length = e;
        }
    }

    /// <summary>
    /// Abstract byte transform: implementations map an input array and a count to an output array.
    /// </summary>
    internal abstract class ByteTransform
    {
        public abstract byte[] Transform(byte[] data, int count);
    }
}
