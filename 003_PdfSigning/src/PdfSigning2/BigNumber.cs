/*
 * Arbitrary-precision integers kept in two forms within one class. The word form holds a fixed
 * MaxWords-long buffer of 32-bit words, least significant first, plus a used-word count and a sign
 * flag. Its static methods mostly write into caller-supplied objects and build up to ModPow:
 * ModPow gets the Montgomery factor from the binary extended GCD in ModInverse, puts the base into
 * Montgomery form with Multiply and Modulo, then squares and multiplies once per exponent bit
 * through MontgomeryMultiply. The magnitude form holds most-significant-first words and a -1/0/1
 * sign; its instance operations go through System.Numerics.BigInteger via Value() and SetValue,
 * return new objects, and include random and probable-prime generation. A separate abstract
 * BlockTransform type declares a single Transform method.
 */
namespace PdfSigning2 {
using System;
using System.Security.Cryptography;

/// <summary>
/// Big integer arithmetic on 32-bit words.
/// </summary>
internal class BigNumber
{
    /// <summary>
    /// Widens a uint into a long without sign extension, so word sums and products can be formed in
    /// 64 bits. After a right shift by 32 it also keeps only the carry word.
    /// </summary>
    public const long UInt32Mask = 0xffffffff;
    public const string NumberTooLargeMessage = "Number too large";
    public const string DivideByZeroMessage = "Division by zero";

    /// <summary>
    /// Capacity of every word-form buffer: 768 words, or 24576 bits. It sets the length of each new
    /// Words array and is the copy length in SetOne, SetZero and CopyFrom. It must therefore stay
    /// unchanged once numbers exist, or those copies between buffers of different lengths would
    /// fail.
    /// </summary>
    public static short        MaxWords = 768;
    /// <summary>
    /// Static initializers run in textual order, so MaxWords is already set when these are built.
    /// ZeroValue's buffer is the all-zero source that SetOne, Randomize and SetZero copy from, and
    /// OneValue is the addend of Increment. Passing either one as a result argument would change it
    /// for every later caller.
    /// </summary>
    public static BigNumber
        ZeroValue = new BigNumber(0), OneValue = new BigNumber(1);


    // fields - Note uint is 32 bits
    public int          WordCount;           // words in use
    /// <summary>
    /// Only the low WordCount words form the value. Words at or above the count are not always
    /// zero, because several methods leave old words there. ModPow and MontgomeryMultiply read
    /// fixed word ranges, which is why ModPow pads with zeros first.
    /// </summary>
    public uint[]       Words;               // number, least significant word first
    /// <summary>
    /// IsZero ignores this flag, and SetZero leaves it as it was, so a zero may carry either
    /// setting.
    /// </summary>
    public bool         Positive;            // true when not negative


    // constructors -----
    public BigNumber()
        : this(1) {}

    /// <summary>
    /// The parameterless constructor chains here with one, so new BigNumber() holds the value one,
    /// not zero, and ModInverse relies on this for its first coefficient. Magnitude stays null,
    /// which makes Value() read this word form.
    /// </summary>
    public BigNumber(uint value)
    {
        Words = new uint[MaxWords];
        Words[0] = value;
        WordCount = 1;
        Positive = true;
    }

    public void ResetToOne()
    {
        SetOne(this);
    }

    /// <summary>
    /// Clears the buffer from word 1 to its end by copying from ZeroValue, so no stale word remains
    /// above the count of one.
    /// </summary>
    public static void SetOne(BigNumber number)
    {
        number.WordCount = 1;
        number.Words[0] = 1;
        Array.Copy(ZeroValue.Words, 1, number.Words, 1, MaxWords - 1);
        number.Positive = true;
    }


//***************************************************************************
// Fills the number with the given count of random words
//***************************************************************************
    public static void Randomize(BigNumber number, int wordCount)
    {
        // The word count must be strictly below MaxWords.
        if (wordCount >= MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        var generator = CryptoHelpers.CreateRandomGenerator();
        var buffer = new byte[4];
        // The four-byte buffer is refilled from the generator for each word before that word is
        // built from it.
        for (int i=0; i<wordCount; i++)
        {
            CryptoHelpers.FillRandomBytesFrom(generator, buffer);
            number.Words[i] = (uint)StringHelper.ReadBigEndianWord(buffer);
        }
        // The top random word may be zero, so the count is not trimmed and can exceed the
        // significant length. The words above it are then cleared.
        number.WordCount = wordCount;
        number.Positive = true;
        Array.Copy(ZeroValue.Words, 0, number.Words, number.WordCount, MaxWords - number.WordCount);
    }

    /// <summary>
    /// BigNumber holds the magnitude most significant word first, so the words are reversed here.
    /// </summary>
    public static BigNumber ToSignedMagnitude(BigNumber number)
    {
        // Example: Words {5, 7} with count 2, meaning 7·2^32 + 5, give Magnitude {7, 5}.
        int len = number.WordCount;    
        int[] magnitude = new int[len];
        for (int i = 0; i < len; i++)
            magnitude[i] = (int) number.Words[len - 1 - i];

        // A one-byte zero array yields a zero magnitude-form object whose Words stay null, and the
        // initializer then replaces its magnitude and sign. The result therefore works with the
        // instance operations only, not with the word-form static methods. SignValue follows
        // Positive alone: it is 1 when the flag is set and 0 otherwise, even for a zero value.
        return new BigNumber(new byte[1])
        {
            Magnitude = magnitude,
            SignValue = number.Positive ? 1 : 0
        };
    }

    /// <summary>
    /// Writes into an existing word-form target, whose Words must already be allocated with room
    /// for Magnitude.Length words. Words above the new count keep their old content. An empty
    /// magnitude gives WordCount 0, which IsZero counts as zero.
    /// </summary>
    public static void FromSignedMagnitude(BigNumber source, BigNumber target)
    {
        int len = source.Magnitude.Length;
        target.WordCount = len;

        for (int i = 0; i < len; i++)
            target.Words[len - 1 - i] = (uint) source.Magnitude[i];

        // A SignValue of 0 or 1 sets Positive; only a negative SignValue clears it.
        target.Positive = source.SignValue >= 0;
    }

//***************************************************************************
// Convert from a byte array to a big number
//***************************************************************************
    public static void FromBytes(byte[] data, BigNumber target)
    {
        FromBytesRange(data, 0, data.Length, target);
    }

//***************************************************************************
// Convert a byte array to a big number -
// Does not support negative numbers
//***************************************************************************
    public static void FromBytesRange(byte[] data, int offset, int length, BigNumber target)
    {
        // Rejects input holding more than MaxWords whole four-byte groups.
        if (length >> 2 > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        // Words are filled from the end of the range, so the last four bytes become Words[0] and
        // the bytes are read most significant first. Example: bytes 01 02 03 04 05 give Words[0] =
        // 0x02030405 here. The leftover first byte 01 then goes into Words[1] below, for the value
        // 0x0102030405.
        target.WordCount = length >> 2;
        int i = length;
        int position;

        for (position = 0; position < target.WordCount; position++)
        {
            target.Words[position] =
                (0xff & (uint)data[offset + i - 4]) << 24 |
                (0xff & (uint)data[offset + i - 3]) << 16 |
                (0xff & (uint)data[offset + i - 2]) << 8 |
                (0xff & (uint)data[offset + i - 1]);
            i -= 4;
        }

        // The 1 to 3 bytes left at the start of the range form one short top word. They are placed
        // from bit 0 upward as i counts down toward the start of the range.
        if (i > 0)
        {
            target.WordCount++;
            target.Words[target.WordCount - 1] = 0;
            position = 0;
            while (i > 0)
            {
                target.Words[target.WordCount - 1] |= (target.Words[target.WordCount - 1] | (0xff & (uint)data[offset + i - 1]) << position);
                i--;
                position += 8;
            }
        }

        // Drops zero top words but keeps at least one. The target's sign flag is not touched. The
        // range must hold at least one byte, because this loop reads the top word before it tests
        // the count.
        while (target.Words[target.WordCount - 1] == 0 && target.WordCount > 1) 
            target.WordCount--;
    }

    /// <summary>
    /// The position is one-based: position 1 is bit 0 of Words[0], and position 33 is bit 0 of
    /// Words[1]. Modulo and ModPow count their loops down to 1 to match. SetBit and TestBit take
    /// zero-based bit numbers instead.
    /// </summary>
    public static int GetBit(BigNumber number, int position)
    {
        return (int)(number.Words[(position - 1) >> 5] >> ((position - 1) & 31)) & 1;
    }

    /// <summary>
    /// Takes a zero-based bit number. Writing a bit above the count raises WordCount to cover that
    /// word, and clearing a bit never lowers it. Example: bit 40 on a one-word number sets bit 8 of
    /// Words[1] and makes WordCount 2.
    /// </summary>
    public static void SetBit(BigNumber number, int bit, bool value)
    {
        if (number.WordCount > MaxWords || bit >> 5 >= MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (value)
        {
            number.Words[bit >> 5] = (number.Words[bit >> 5] | (1U << (bit & 31)));
        }
        else
        {
            number.Words[bit >> 5] = (uint)(number.Words[bit >> 5] & ~(1 << (bit & 31)));
        }
        if (bit >> 5 >= number.WordCount)
        {
            number.WordCount = (bit >> 5) + 1;
        }
    }

    public static void Increment(BigNumber number)
    {
        // Goes through Add with the shared OneValue, so Add's sign rules apply. For a negative
        // number the magnitude shrinks by one, for example -5 becomes -4.
        Add(number, OneValue, number);
    }

    public static void ShiftLeftOne(BigNumber number)
    {
        // The bit shifted out of the top word lands in Words[WordCount], so a free word must exist
        // above the count.
        if (number.WordCount >= MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        // Clearing that word first means only the carried bit can make it nonzero, and the count
        // grows only then. Example: {0x80000000} becomes {0, 1} with count 2.
        number.Words[number.WordCount] = 0;
        for (int i = number.WordCount; i >= 1; i--)
        {
            number.Words[i] = (number.Words[i] << 1) | (number.Words[i - 1] >> 31);
        }
        number.Words[0] <<= 1;
        if (number.Words[number.WordCount] != 0)
        {
            number.WordCount++;
        }
    }

    public static void ShiftLeft(BigNumber number, int bits)
    {
        if (bits == 0)
        {
            return;
        }
        // Example: a shift of 40 bits is wordShift 1 and bitShift 8.
        int wordShift = bits >> 5;
        int bitShift = bits & 31;
        // The highest word written is WordCount + wordShift, so that index must lie inside the
        // buffer.
        if (number.WordCount + wordShift >= MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        int i;
        // A zero bit shift needs its own branch. C# masks a uint shift count to its low five bits,
        // so x >> (32 - 0) would yield x instead of zero and corrupt every word.
        if (bitShift == 0)
        {
            // Words move from the top down so that, working in place, no source word is
            // overwritten before it is read.
            for (i = number.WordCount - 1; i >= 0; i--)
            {
                number.Words[i + wordShift] = number.Words[i];
            }
            for (i = wordShift - 1; i >= 0; i--)
            {
                number.Words[i] = 0;
            }
            number.WordCount += wordShift;
        }
        else
        {
            // The bits pushed out of the top word form a possible new top word, and the count
            // grows by that extra word only when it is nonzero. Example: {0x80000001} shifted by 1
            // gives {2, 1} with count 2.
            number.Words[number.WordCount + wordShift] = number.Words[number.WordCount - 1] >> (32 - bitShift);
            for (i = number.WordCount - 1; i >= 1; i--)
            {
                number.Words[i + wordShift] = (number.Words[i] << bitShift) | (number.Words[i - 1] >> (32 - bitShift));
            }
            number.Words[wordShift] = number.Words[0] << bitShift;
            for (i = wordShift - 1; i >= 0; i--)
            {
                number.Words[i] = 0;
            }
            if (number.Words[number.WordCount + wordShift] > 0)
            {
                number.WordCount = number.WordCount + wordShift + 1;
            }
            else
            {
                number.WordCount += wordShift;
            }
        }
    }

    /// <summary>
    /// Puts source shifted left by bits into target one bit at a time. It walks a copy of source
    /// from bit 0 by repeated ShiftRightOne and ORs each set bit into target at that bit's index
    /// plus bits. Source is unchanged and its sign is ignored; target keeps its own sign flag.
    /// </summary>
    public static void SpreadBitsInto(BigNumber source, int bits, BigNumber target)
    {
        int wordShift = bits >> 5;
        int bitShift = bits % 32;
        // The target needs wordShift + source.WordCount + 1 words, which is also how many of its
        // low words are cleared below. Target words above those keep their old content.
        if ((wordShift + source.WordCount + 1) > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        var remaining = new BigNumber();
        CopyFrom(ref remaining, source);
        for (int i = 0; i < wordShift + source.WordCount + 1; i++) target.Words[i] = 0;

        for (uint bitIndex = 0; !IsZero(remaining); bitIndex++)
        {
            int bit = (int)remaining.Words[0] & 1;
            // wordIndex is one past the destination word. The shift is the bit's place in its word
            // plus bitShift, and it moves into the next word when it reaches 32. Example: source 3
            // with bits 33 (wordShift 1, bitShift 1) sets positions 33 and 34, so Words[1] becomes
            // 6 and the trimmed count is 2.
            uint wordIndex = (uint)((bitIndex >> 5) + wordShift + 1);
            int shift = (int)(bitIndex % 32) + bitShift;
            if (shift >= 32)
            {
                shift -= 32;
                wordIndex++;
            }
            target.Words[wordIndex - 1] = target.Words[wordIndex - 1] | ((uint)(bit << shift));
            ShiftRightOne(remaining);
        }

        target.WordCount = (source.WordCount + wordShift) + 1;
        TrimLeadingZeros(target);
    }

    /// <summary>
    /// Halves the magnitude and keeps the sign. For an even negative number this is exact division
    /// by two, which is how ModInverse uses it.
    /// </summary>
    public static void ShiftRightOne(BigNumber number)
    {
        if (number.WordCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        // Zeroing the word above the count lets the top word take in a zero bit. This writes
        // Words[WordCount], so the count must be below MaxWords, and that word above the count is
        // changed.
        number.Words[number.WordCount] = 0U;
        for (int i = 0; i < number.WordCount; i++)
        {
            number.Words[i] = (number.Words[i] >> 1) | (number.Words[i + 1] << 31);
        }
        // A one-bit shift can empty at most the top word, so dropping at most one word keeps a
        // trimmed input trimmed.
        if (number.Words[number.WordCount - 1] == 0 && number.WordCount > 1)
        {
            number.WordCount--;
        }
    }

    public static void ShiftRight(BigNumber number, int bits)
    {
        if (bits == 0)
        {
            return;
        }
        if (number.WordCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        int wordShift = bits >> 5;
        int bitShift = bits & 31;
        // When every word is shifted out, the result is a one-word zero and the sign flag is kept.
        if (wordShift >= number.WordCount)
        {
            number.WordCount = 1;
            number.Words[0] = 0;
        }
        else
        {
            int i;
            // As in ShiftLeft, the zero bit shift is separate because a shift by 32 - 0 would be
            // masked to no shift at all.
            if (bitShift == 0)
            {
                for (i = 0; i < number.WordCount - wordShift; i++)
                {
                    number.Words[i] = number.Words[i + wordShift];
                }
                number.WordCount = number.WordCount - wordShift;
            }
            else
            {
                // Each low word combines the low bits of the word above with the high bits of its
                // own source word. Example: {0, 1}, which is 2^32, shifted by 1 gives top word 0,
                // so the count drops to 1 and leaves {0x80000000}. Words above the new count keep
                // their old content.
                for (i = 0; i < number.WordCount - wordShift - 1; i++)
                {
                    number.Words[i] = (number.Words[i + wordShift + 1] << (32 - bitShift)) | (number.Words[i + wordShift] >> bitShift);
                }
                number.Words[number.WordCount - wordShift - 1] = number.Words[number.WordCount - 1] >> bitShift;
                if (number.Words[number.WordCount - wordShift - 1] == 0 && number.WordCount - wordShift > 1)
                {
                    number.WordCount = number.WordCount - wordShift - 1;
                }
                else
                {
                    number.WordCount -= wordShift;
                }
            }
        }
    }

    /// <summary>
    /// Adds one unsigned word to the magnitude of source. result.Positive is not set, so the result
    /// keeps its own sign flag. The method works in place, because each source word is read before
    /// the result word at the same index is written.
    /// </summary>
    public static void AddWord(BigNumber source, uint value, BigNumber result)
    {
        if (source.WordCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        result.WordCount = source.WordCount;
        // A count of zero copies nothing and leaves the result with count zero.
        if (source.WordCount == 0)
        {
            return;
        }
        // Detects overflow without wider arithmetic: the low word overflows exactly when it
        // exceeds the headroom UInt32Mask minus value.
        if ((source.Words[0] & UInt32Mask) > (UInt32Mask - (value & UInt32Mask)))
        {
            result.Words[0] = source.Words[0] + value;
            int i = 1;
            // The carry turns each all-ones word into zero and stops at the first word that can
            // absorb +1. The words after it are copied unchanged.
            while ((i < source.WordCount) && (source.Words[i] == 0xffffffff))
            {
                result.Words[i] = 0;
                i++;
            }
            if (i < source.WordCount)
            {
                result.Words[i] = source.Words[i] + 1;
                i++;
                while (i < source.WordCount)
                {
                    result.Words[i] = source.Words[i];
                    i++;
                }
            }
            else
            {
                // When the carry leaves the top word, a new top word 1 is appended, which needs
                // room below MaxWords. Example: {0xffffffff, 0xffffffff} plus 1 gives {0, 0, 1}
                // with count 3.
                if (result.WordCount >= MaxWords)
                {
                    throw new CryptographicException(NumberTooLargeMessage);
                }
                result.Words[i] = 1;
                result.WordCount++;
            }
        }
        else
        {
            result.Words[0] = source.Words[0] + value;
            for (int j = 1; j < source.WordCount; j++)
            {
                result.Words[j] = source.Words[j];
            }
        }
    }

    /// <summary>
    /// Mixed signs become a magnitude subtraction and equal signs a magnitude addition. The
    /// negative operand's flag is set positive for the call and restored afterwards, unless that
    /// operand is also the result, whose sign Subtract has just decided. The inputs are therefore
    /// modified during the call.
    /// </summary>
    public static void Add(BigNumber left, BigNumber right, BigNumber result)
    {
        if ((left.WordCount > MaxWords) || (right.WordCount > MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }

        // Computes a + (-b) as a - b.
        if ((left.Positive) && !(right.Positive))
        {
            right.Positive = true;
            Subtract(left, right, result);
            if (!ReferenceEquals(right, result))
            {
                right.Positive = false;
            }
        }
        else if (!(left.Positive) && (right.Positive))
        {
            // Computes (-a) + b as b - a.
            left.Positive = true;
            Subtract(right, left, result);
            if (!ReferenceEquals(left, result)) 
                left.Positive = false;
        }
        else
        {
            BigNumber target = result;
            // AddMagnitudes expects the operand with more words first. Its loops cover the shorter
            // operand, then finish the longer one.
            if (left.WordCount < right.WordCount)
            {
                AddMagnitudes(right, left, target);
            }
            else
            {
                AddMagnitudes(left, right, target);
            }
        }
    }

    /// <summary>
    /// Adds the magnitudes word by word in 64 bits, where sum &gt;&gt; 32 is the carry of 0 or 1.
    /// Example: {0xffffffff, 0xffffffff} plus {1}: word 0 becomes 0 with a carry, word 1 wraps to 0
    /// with a carry, and a new word 1 gives {0, 0, 1} with count 3.
    /// </summary>
    private static void AddMagnitudes(BigNumber longer, BigNumber shorter, BigNumber result)
    {
        result.Positive = true;
        uint[] longerWords = longer.Words;
        uint[] shorterWords = shorter.Words;
        uint[] resultWords = result.Words;
        int longerCount = longer.WordCount;
        int shorterCount = shorter.WordCount;
        long sum = 0L;
        int index;
        for (index = 0; index < shorterCount; ++index)
        {
            sum = (long)((ulong)longerWords[index] & (ulong)uint.MaxValue) + (long)((ulong)shorterWords[index] & (ulong)uint.MaxValue) + (sum >> 32);
            resultWords[index] = (uint)sum;
        }
        bool carry = sum >> 32 != 0L;
        // After the shorter operand ends, the carry ripples through the longer one only while +1
        // wraps a word to zero. The rest of the longer operand is copied.
        for (; index < longerCount && carry; ++index)
        {
            carry = ((resultWords[index] = longerWords[index] + 1U) == 0U);
        }
        for (; index < longerCount; ++index)
        {
            resultWords[index] = longerWords[index];
        }
        if (carry)
        {
            // A carry out of the top is written to Words[longerCount], so longerCount must be
            // below MaxWords.
            result.Words[longerCount] = 1U;
            result.WordCount = longerCount + 1;
        }
        else
        {
            result.WordCount = longerCount;
        }
        // With equal signs, the result is marked negative only when neither operand's flag is
        // positive.
        if (longer.Positive || shorter.Positive)
        {
            return;
        }
        result.Positive = false;
    }

    public static void Subtract(BigNumber left, BigNumber right, BigNumber result)
    {
        // Computes (-a) - b as -(a + b).
        if (!(left.Positive) && (right.Positive))
        {
            left.Positive = true;
            Add(left, right, result);
            left.Positive = false;
            result.Positive = false;
        }
        else if ((left.Positive) && !(right.Positive))
        {
            // Computes a - (-b) as a + b, which is always marked positive.
            right.Positive = true;
            Add(left, right, result);
            right.Positive = false;
            result.Positive = true;
        }
        else if (!(left.Positive) && !(right.Positive))
        {
            // Computes (-a) - (-b) as b - a with both flags set positive. Each flag is restored
            // afterwards unless that operand is the result.
            left.Positive = true;
            right.Positive = true;
            Subtract(right, left, result);
            if (!ReferenceEquals(right, result))
            {
                right.Positive = false;
            }
            if (!ReferenceEquals(left, result))
            {
                left.Positive = false;
            }
        }
        else if (IsGreaterThan(right, left))
        {
            // With both operands positive and right the larger, the magnitude difference is taken
            // the other way round and marked negative. IsGreaterThan compares magnitudes and needs
            // trimmed counts.
            SubtractMagnitudes(right, left, result);
            result.Positive = false;
        }
        else
        {
            SubtractMagnitudes(left, right, result);
        }
        // No sign flip after the branches: the both-negative branch already computes
        // (-a) - (-b) as b - a with the right sign, and flipping it again negated the result
        // (this broke ModInverse and so every Montgomery ModPow).
    }

    /// <summary>
    /// Requires |larger| ≥ |smaller| and trimmed counts. Equal inputs go straight to zero.
    /// </summary>
    private static void SubtractMagnitudes(BigNumber larger, BigNumber smaller, BigNumber result)
    {
        if (IsEqualTo(larger, smaller))
        {
            SetZero(result);
        }
        else
        {
            int largerCount = larger.WordCount;
            int smallerCount = smaller.WordCount;
            uint[] resultWords = result.Words;
            uint[] largerWords = larger.Words;
            uint[] smallerWords = smaller.Words;
            long difference = 0L;
            int index;
            for (index = 0; index < smallerCount; index++)
            {
                // The difference is signed: a borrow makes it negative, so difference >> 32 is -1
                // and is added into the next word's difference; otherwise it is 0.
                difference = (long)((ulong)largerWords[index] & uint.MaxValue) - (long)((ulong)smallerWords[index] & uint.MaxValue) + (difference >> 32);
                resultWords[index] = (uint)difference;
            }
            // The borrow ripples through the rest of larger only while decrementing a word wraps
            // it to all ones. Example: {0, 1}, which is 2^32, minus {1}: word 0 becomes 0xffffffff
            // with a borrow, word 1 becomes 0 and stops it, and trimming leaves {0xffffffff}.
            for (bool borrow = difference >> 32 != 0L; index < largerCount & borrow; index++)
            {
                borrow = (resultWords[index] = largerWords[index] - 1U) == uint.MaxValue;
            }
            for (; index < largerCount; index++)
            {
                resultWords[index] = largerWords[index];
            }
            result.WordCount = largerCount;
            while (result.Words[result.WordCount - 1] == 0 && result.WordCount > 1)
            {
                result.WordCount--;
            }
            result.Positive = true;
        }
    }

    /// <summary>
    /// Adds factor times the top count words of source (indices WordCount - count to WordCount - 1)
    /// into target, from offset upward. It returns the final carry word for the caller to place.
    /// </summary>
    private static uint MultiplyAccumulate(uint[] target, BigNumber source, int offset, int count, uint factor)
    {
        long multiplier = factor & 0xffffffff;
        long carry = 0L;
        uint[] sourceWords = source.Words;
        int sourceCount = source.WordCount;
        for (int i = sourceCount - count; i < sourceCount; i++)
        {
            // The sum can reach 2^64 - 1, which is past long.MaxValue, so the long may be
            // negative. The (uint) cast still keeps the low word, and masking after the arithmetic
            // shift by 32 removes the sign extension to leave the correct high word.
            long product = ((sourceWords[i] & UInt32Mask) * multiplier) + (target[offset] & UInt32Mask) + carry;
            target[offset] = (uint)product;
            offset++;
            carry = ((product >> 32)) & UInt32Mask;
        }
        return (uint)carry;
    }

    /// <summary>
    /// Adds value at target[offset + count]. On overflow it increments up to count further words
    /// above that position, stopping at the first word that does not wrap to zero. It returns 1 if
    /// the carry is still pending after those words, and 0 otherwise.
    /// </summary>
    private static int PropagateCarry(uint[] target, int offset, int count, uint value)
    {
        offset = count + offset;
        long sum = (target[offset] & UInt32Mask) + (value & UInt32Mask);
        target[offset] = (uint)sum;
        if (((sum >> 32)) != 0)
        {
            while (true)
            {
                count--;
                if (count < 0)
                {
                    return 1;
                }
                offset++;
                target[offset]++;
                if (target[offset] != 0)
                {
                    break;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Shifts left by 1 to 31 bits within the existing count, and drops the bits pushed out of the
    /// top word. The caller must leave enough headroom. Zero bits returns early, because 32 - 0
    /// would be masked to no shift.
    /// </summary>
    private static void ShiftBitsLeft(BigNumber number, int bits)
    {
        if (number.WordCount == 0 || bits == 0)
        {
            return;
        }
        int backShift = 32 - bits;
        uint lower = number.Words[number.WordCount - 1];
        for (int i = number.WordCount - 1; i >= 1; i--)
        {
            uint upper = lower;
            lower = number.Words[i - 1];
            number.Words[i] = (upper << bits) | (lower >> backShift);
        }
        number.Words[0] = number.Words[0] << bits;
    }

    /// <summary>
    /// The result must be a different object from number, because result words are written while
    /// number's words are still to be read. The square is the sum of the word squares plus twice
    /// the cross products. The squares are stored halved, the cross products are added once, then
    /// everything is doubled by a one-bit left shift.
    /// </summary>
    public static void Square(BigNumber number, ref BigNumber result)
    {
        // Twice the word count is enough to hold any square.
        int resultCount = number.WordCount << 1;
        if (resultCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        result.WordCount = resultCount;
        uint[] sourceWords = number.Words;
        uint[] resultWords = result.Words;
        int lastLow = 0;
        int index = resultCount - 1;
        // Writes all word squares, from the top down, as one number shifted right by one bit. The
        // bit dropped from the bottom of a square is kept in lastLow and becomes the top bit of
        // the next lower word.
        for (int i = number.WordCount - 1; i >= 0; i--)
        {
            ulong word = sourceWords[i] & 0xffffffffUL;
            ulong squared = word * word;
            resultWords[index--] = (uint)((lastLow << 31) | (int)(squared >> 33));
            resultWords[index--] = (uint)((squared) >> 1);
            lastLow = (int)squared;
        }
        index = 0;
        // Adds each cross product w_i·w_k with k > i once. For word i, MultiplyAccumulate adds w_i
        // times the words above it from position 2i+1, and PropagateCarry adds the carry word at
        // position WordCount + i and above.
        for (int j = 1; index < number.WordCount; j += 2)
        {
            uint carry = sourceWords[index];
            carry = MultiplyAccumulate(resultWords, number, j, (number.WordCount - index) - 1, carry);
            PropagateCarry(resultWords, j - 1, number.WordCount - index, carry);
            index++;
        }
        // Doubling restores the halved squares and doubles the cross products. The one bit lost in
        // the halving is bit 0 of w0², which equals bit 0 of w0, so it is ORed back. Example with
        // the single word 3: the stored half of 9 is 4, shifting gives 8, and the low bit 1 gives
        // 9.
        ShiftBitsLeft(result, 1);
        resultWords[0] |= sourceWords[0] & 1;
        TrimLeadingZeros(result);
    }

    /// <summary>
    /// Schoolbook multiplication of the magnitudes, with the sign as the XOR of the flags. The
    /// result must be a different object from both inputs, because the first row writes result
    /// words that the later rows would otherwise read as operand words.
    /// </summary>
    public static void Multiply(BigNumber left, BigNumber right, ref BigNumber result)
    {
        if ((left.WordCount > MaxWords) || (right.WordCount > MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        // A zero operand gives zero through SetZero, and the result keeps its sign flag.
        if (IsZero(left) || IsZero(right))
        {
            SetZero(result);
        }
        else
        {
            long carry = 0L;
            int leftCount = left.WordCount;
            int rightCount = right.WordCount;
            uint[] leftWords = left.Words;
            uint[] rightWords = right.Words;
            uint[] resultWords = result.Words;
            int rightIndex = 0;
            int resultIndex = 0;
            // The first row, left word 0 times each right word, overwrites result words instead of
            // adding to them, so the result needs no clearing. Each later row i adds into words
            // from i upward and sets word rightCount + i to its carry.
            while (rightIndex < rightCount)
            {
                long product = ((rightWords[rightIndex] & 0xffffffffL) * (leftWords[0] & 0xffffffffL)) + carry;
                resultWords[resultIndex++] = (uint)product;
                // As in MultiplyAccumulate, the mask removes the sign extension when the 64-bit
                // sum passes long.MaxValue. Example: 0xffffffff times 0xffffffff is
                // 0xfffffffe00000001, giving words {1, 0xfffffffe}.
                carry = ((product >> 32)) & 0xffffffffL;
                rightIndex++;
            }
            resultWords[resultIndex++] = (uint)carry;
            for (int i = 1; i < leftCount; i++)
            {
                carry = 0L;
                resultIndex = i;
                for (rightIndex = 0; rightIndex < rightCount; rightIndex++)
                {
                    long product = (((rightWords[rightIndex] & 0xffffffffL) * (leftWords[i] & 0xffffffffL)) + (resultWords[resultIndex] & 0xffffffffL)) + carry;
                    resultWords[resultIndex++] = (uint)product;
                    carry = ((product >> 32)) & 0xffffffffL;
                }
                resultWords[rightCount + i] = (uint)carry;
            }
            // The top word may be zero, so the count of leftCount + rightCount is trimmed below.
            result.WordCount = leftCount + rightCount;
            if (left.Positive ^ right.Positive)
            {
                result.Positive = false;
            }
            else
            {
                result.Positive = true;
            }
            TrimLeadingZeros(result);
        }
    }

    /// <summary>
    /// Keeps at least one word, so a zero becomes a single zero word.
    /// </summary>
    public static void TrimLeadingZeros(BigNumber number)
    {
        if (number.WordCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        int index = number.WordCount - 1;
        while (index > 0 && number.Words[index] == 0)
        {
            index--;
        }
        number.WordCount = index + 1;
    }

    /// <summary>
    /// Exchanges the objects held in two one-element arrays, which act as swappable references.
    /// This lets ModPow and ModInverse make a freshly computed number current without copying its
    /// words, and keeps results and operands in separate objects.
    /// </summary>
    public static void SwapFirst(BigNumber[] first, BigNumber[] second)
    {
        BigNumber temp;
        temp = first[0];
        first[0] = second[0];
        second[0] = temp;
    }

    /// <summary>
    /// Counts as zero regardless of sign. This includes a count of zero and untrimmed numbers whose
    /// words are all zero.
    /// </summary>
    public static bool IsZero( BigNumber number)
    {
        if ((number.WordCount < 1) || (number.WordCount == 1 && number.Words[0] == 0))
        {
            return true;
        }
        for (int i = 0; i < number.WordCount; i++)
        {
            if (number.Words[i] != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Takes a zero-based bit number, unlike GetBit, and a negative bit reads as false. Words above
    /// the count are read as stored.
    /// </summary>
    public static bool TestBit(BigNumber number, int bit)
    {
        if (bit < 0)
        {
            return false;
        }
        return (number.Words[bit >> 5] & (1 << (bit & 31))) != 0;
    }

    /// <summary>
    /// Compares magnitudes only, ignoring signs, and treats a higher count as larger, so both
    /// counts must be trimmed. Equal magnitudes return false.
    /// </summary>
    public static bool IsGreaterThan(BigNumber left, BigNumber right)
    {
        int leftCount = left.WordCount;
        int rightCount = right.WordCount;
        if (leftCount == rightCount)
        {
            int index = leftCount - 1;
            while (index > 0 && left.Words[index] == right.Words[index])
            {
                index--;
            }
            return left.Words[index] > right.Words[index];
        }
        return leftCount > rightCount;
    }

    /// <summary>
    /// Different counts mean unequal. Differing signs mean unequal unless both values are zero.
    /// </summary>
    public static bool IsEqualTo(BigNumber left, BigNumber right)
    {
        if (left.WordCount != right.WordCount)
        {
            return false;
        }
        if ((left.Positive) ^ (right.Positive))
        {
            if (!(IsZero(left) && IsZero(right)))
            {
                return false;
            }
        }
        for (int i = 0; i < left.WordCount; i++)
        {
            if (left.Words[i] != right.Words[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tests bit 0 only, so zero counts as even.
    /// </summary>
    public static bool IsEven(BigNumber number)
    {
        if ((number.Words[0] & 0x1L) == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the whole buffer and sets the count to 1, keeping Positive as it was.
    /// </summary>
    public static void SetZero(BigNumber number)
    {
        Array.Copy(ZeroValue.Words, 0, number.Words, 0, MaxWords);
        number.WordCount = 1;
    }

    /// <summary>
    /// Copies the whole buffer, so words above the count come across too. The target must be a
    /// separate word-form object with its own Words.
    /// </summary>
    public static void CopyFrom(ref BigNumber target, BigNumber source)
    {
        Array.Copy(source.Words, 0, target.Words, 0, MaxWords);
        target.WordCount = source.WordCount;
        target.Positive = source.Positive;
    }

    /// <summary>
    /// The result is 32 times the index of the top nonzero word, plus the bit length of that word.
    /// Example: {x, 5} with count 2 gives 32 + 3 = 35, and a one-word zero gives 0.
    /// </summary>
    public static int BitLength(BigNumber number)
    {
        int index = number.WordCount - 1;
        while (index > 1 && number.Words[index] == 0)
            index--;

        uint value = number.Words[index];
        for (index <<= 5; value > 0; value >>= 1)
            index++;

        return index;
    }

    /// <summary>
    /// Multiplies the magnitude by 2^(32·count). Words move up count places, top first so none is
    /// overwritten before it is read, and then the low words are zero-filled.
    /// </summary>
    public static void ShiftWords(BigNumber number, int count)
    {
        if ((count + number.WordCount) > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (count == 0)
        {
            return;
        }
        int index = number.WordCount - 1;
        while (index >= 0)
        {
            number.Words[count + index] = number.Words[index];
            index--;
        }
        index = 0;
        while (index < count)
        {
            number.Words[index] = 0;
            index++;
        }
        number.WordCount += count;
    }

    /// <summary>
    /// Computes the remainder by binary long division. Each dividend bit, from the top, is shifted
    /// into remainder, and divisor is subtracted once whenever the remainder reaches it. Because
    /// remainder is below divisor before each step, after doubling and adding a bit it is below
    /// twice divisor, so one subtraction is enough. Example: 13 mod 5 passes 1, 3, 6 reduced to 1,
    /// then 3.
    /// </summary>
    public static void Modulo(BigNumber dividend, BigNumber divisor, ref BigNumber remainder)
    {
        if ((dividend.WordCount > MaxWords) || (divisor.WordCount > MaxWords) || (divisor.WordCount > MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (IsZero(divisor))
        {
            throw new CryptographicException(DivideByZeroMessage);
        }
        int bitCount = BitLength(dividend);
        var value = new BigNumber();
        // The remainder is cleared first, so it must be a different object from dividend and
        // divisor.
        SetZero(remainder);
        for (int j = bitCount; j >= 1; j--)
        {
            ShiftLeftOne(remainder);
            remainder.Words[0] |= (uint)GetBit(dividend, j);
            if (IsGreaterThan(remainder, divisor))
            {
                // The difference goes into scratch and is copied back, so Subtract never writes
                // into its own operand.
                Subtract(remainder, divisor, value);
                CopyFrom(ref remainder, value);
            }
            else if (IsEqualTo(remainder, divisor))
            {
                SetZero(remainder);
            }
        }
    }


    /// <summary>
    /// Multiplies the magnitude by one word; result.Positive is not set. The method can run in
    /// place, because each source word is read before its result word is written. Example:
    /// {0x80000000} times 2 gives {0, 1} with count 2.
    /// </summary>
    public static void MultiplyByWord(BigNumber source, uint factor, BigNumber result)
    {
        if (source.WordCount > MaxWords)
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        int index;
        int digit = source.WordCount;
        uint[] ad = source.Words;
        uint[] rd = result.Words;
        long mult = factor & 0xffffffffL;
        long carry = 0;

        for (index = 0; index < digit; ++index)
        {
            long lo = ((ad[index] & 0xffffffffL) * mult) + carry;
            rd[index] = (uint)lo;
            // The mask removes the sign extension when the long sum exceeds long.MaxValue, leaving
            // the true carry word.
            carry = (lo >> 32) & 0xffffffffL;
        }

        if (carry != 0)
        {
            if (digit >= MaxWords)
            {
                throw new CryptographicException(NumberTooLargeMessage);
            }

            rd[digit] = (uint)carry;
            result.WordCount = digit + 1;
        }
        else
        {
            result.WordCount = digit;
        }

        // Trims the result, so a factor of 0 leaves a count of 1.
        index = result.WordCount - 1;
        while (index > 0 && rd[index] == 0)
            index--;

        result.WordCount = index + 1;
    }

    /// <summary>
    /// Left-to-right Montgomery exponentiation with R = 2^(32·length), where length is the modulus
    /// word count. result is written only at the end. The caller's base buffer is changed: its
    /// words from its count up to length are zeroed.
    /// </summary>
    public static void ModPow(BigNumber baseValue, BigNumber exponent, BigNumber modulus, ref BigNumber result)
    {
        if ((baseValue.WordCount > MaxWords) || (exponent.WordCount > MaxWords) || (modulus.WordCount > MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (IsZero(modulus))
        {
            throw new CryptographicException(DivideByZeroMessage);
        }
        // Montgomery reduction needs an odd modulus, so that the low word has an inverse modulo
        // 2^32. An even modulus returns at once and leaves result untouched.
        if (IsEven(modulus))
        {
            return;
        }
        var current = new BigNumber[1];
        var other = new BigNumber[1];
        var power = new BigNumber();
        current[0] = new BigNumber();
        other[0] = new BigNumber();
        var reduced = new BigNumber();
        // Builds 2^32 as words {0, 1}.
        power.WordCount = 2;
        power.Words[0] = 0;
        power.Words[1] = 1;
        // current[0] came from the parameterless constructor as one, so replacing word 0 gives the
        // low modulus word m0. ModInverse then puts m0's inverse modulo 2^32 into other[0].
        current[0].Words[0] = modulus.Words[0];
        ModInverse(current[0], power, ref reduced, ref other[0]);
        // factor is -m0^-1 mod 2^32, which cancels the low word in each Montgomery step. Example:
        // m0 = 3 has inverse 0xAAAAAAAB (3 × 0xAAAAAAAB = 0x200000001), so factor = 0x55555555,
        // and 3 × 0x55555555 = 0xFFFFFFFF ≡ -1.
        uint factor = uint.MaxValue - other[0].Words[0] + 1;
        int length = modulus.WordCount;
        // power becomes R: a word 1 above length zero words.
        power.WordCount = length + 1;
        power.Words[power.WordCount - 1] = 1;
        for (int i = 0; i < length; i++)
        {
            power.Words[i] = 0;
        }
        for (int i = baseValue.WordCount; i < length; i++)
        {
            baseValue.Words[i] = 0;
        }
        // current becomes R mod m, and reduced becomes base·R mod m, the base in Montgomery form.
        // reduced was the gcd output of ModInverse and is reused here.
        Modulo(power, modulus, ref current[0]);
        Multiply(current[0], baseValue, ref other[0]);
        Modulo(other[0], modulus, ref reduced);
        // MontgomeryMultiply reads its operands as exactly length words, so reduced is zero-padded
        // and its count set to length. current starts as a copy of it, standing for the exponent's
        // top bit.
        for (int i = reduced.WordCount; i < length; i++)
        {
            reduced.Words[i] = 0;
        }
        reduced.WordCount = length;
        CopyFrom(ref current[0], reduced);
        // For each remaining exponent bit, top down, current is squared into other. On a 1 bit it
        // is then multiplied by the Montgomery base back into current; on a 0 bit a swap makes the
        // square current. GetBit is one-based, so i reads bit i - 1. Example: exponent 5 (101b)
        // has bit length 3: i = 2 squares and swaps, then i = 1 squares and multiplies, giving
        // base^5 in Montgomery form.
        for (int i = BitLength(exponent) - 1; i >= 1; i--)
        {
            MontgomeryMultiply(current[0], current[0], modulus, factor, length, ref other[0]);
            if (GetBit(exponent, i) == 1)
            {
                MontgomeryMultiply(other[0], reduced, modulus, factor, length, ref current[0]);
            }
            else
            {
                SwapFirst(current, other);
            }
        }
        // Montgomery multiplication by a plain one divides by R once, taking current out of
        // Montgomery form and leaving the ordinary residue.
        other[0].WordCount = 1;
        other[0].Words[0] = 1;
        for (int i = 1; i < length; i++)
        {
            other[0].Words[i] = 0;
        }
        MontgomeryMultiply(current[0], other[0], modulus, factor, length, ref result);
        TrimLeadingZeros(result);
    }

    /// <summary>
    /// Binary extended GCD on x = modulus and y = value, keeping A·x + B·y = u and C·x + D·y = v.
    /// When u reaches zero, v times the removed power of two is the gcd, and D·value ≡ gcd (mod
    /// modulus). D is therefore the inverse when the gcd is 1. gcd and inverse receive copies of
    /// the final objects.
    /// </summary>
    public static void ModInverse(BigNumber value, BigNumber modulus, ref BigNumber gcd, ref BigNumber inverse)
    {
        if ((modulus.WordCount > MaxWords) || (value.WordCount > MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (IsZero(modulus) || IsZero(value))
        {
            throw new CryptographicException(DivideByZeroMessage);
        }
        var modulusCopy = new BigNumber();
        var valueCopy = new BigNumber();
        var u = new BigNumber();
        var v = new BigNumber();
        var gcdValue = new BigNumber();
        var inverseValue = new BigNumber();
        var temp = new BigNumber[1];
        var coefA = new BigNumber[1];
        var coefB = new BigNumber[1];
        var coefC = new BigNumber[1];
        var coefD = new BigNumber[1];
        var scale = new BigNumber[1];
        temp[0] = new BigNumber();
        coefA[0] = new BigNumber();
        coefB[0] = new BigNumber();
        coefC[0] = new BigNumber();
        // coefD starts as the inverseValue object and scale as the gcdValue object. Swaps later
        // move other objects into those slots, so the final values are read back from the slots.
        coefD[0] = inverseValue;
        CopyFrom(ref modulusCopy, modulus);
        CopyFrom(ref valueCopy, value);
        scale[0] = gcdValue;
        scale[0].WordCount = 1;
        scale[0].Words[0] = 1;
        // Common factors of two are divided out of both numbers and counted in scale. If both
        // start even, the gcd exceeds one and no inverse exists.
        while (IsEven(modulusCopy) && IsEven(valueCopy))
        {
            ShiftRightOne(modulusCopy);
            ShiftRightOne(valueCopy);
            ShiftLeftOne(scale[0]);
        }
        CopyFrom(ref u, modulusCopy);
        CopyFrom(ref v, valueCopy);
        SetZero(coefB[0]);
        SetZero(coefC[0]);
        // coefA is one from the parameterless constructor, so the coefficients start at A = 1, B =
        // 0, C = 0, D = 1. With u = x and v = y, the invariants then hold from the start.
        coefD[0].WordCount = 1;
        coefD[0].Words[0] = 1;
        do
        {
            while (IsEven(u))
            {
                ShiftRightOne(u);
                // Halving u: if A and B are both even they are halved too. Otherwise y is first
                // added to A and x subtracted from B, which keeps A·x + B·y unchanged and makes
                // both even. ShiftRightOne then halves the magnitude, which is exact even for a
                // negative value.
                if (IsEven(coefA[0]) && IsEven(coefB[0]))
                {
                    ShiftRightOne(coefA[0]);
                    ShiftRightOne(coefB[0]);
                }
                else
                {
                    // Each new value is computed into temp and swapped in, so Add and Subtract
                    // never write into one of their own operands.
                    Add(coefA[0], valueCopy, temp[0]);
                    SwapFirst(coefA, temp);
                    ShiftRightOne(coefA[0]);
                    Subtract(coefB[0], modulusCopy, temp[0]);
                    SwapFirst(coefB, temp);
                    ShiftRightOne(coefB[0]);
                }
            }
            while (IsEven(v))
            {
                // Same halving step for v with C and D, keeping C·x + D·y = v.
                ShiftRightOne(v);
                if (IsEven(coefC[0]) && IsEven(coefD[0]))
                {
                    ShiftRightOne(coefC[0]);
                    ShiftRightOne(coefD[0]);
                }
                else
                {
                    Add(coefC[0], valueCopy, temp[0]);
                    SwapFirst(coefC, temp);
                    ShiftRightOne(coefC[0]);
                    Subtract(coefD[0], modulusCopy, temp[0]);
                    SwapFirst(coefD, temp);
                    ShiftRightOne(coefD[0]);
                }
            }
            // The smaller of u and v is subtracted from the larger, with the matching coefficient
            // rows, so the invariants keep holding. The u ≥ v case includes equality, which makes
            // u zero and ends the loop with v as the odd part of the gcd.
            if (IsGreaterThan(u, v) || IsEqualTo(u, v))
            {
                Subtract(u, v, u);
                Subtract(coefA[0], coefC[0], temp[0]);
                SwapFirst(coefA, temp);
                Subtract(coefB[0], coefD[0], temp[0]);
                SwapFirst(coefB, temp);
            }
            else
            {
                Subtract(v, u, v);
                Subtract(coefC[0], coefA[0], temp[0]);
                SwapFirst(coefC, temp);
                Subtract(coefD[0], coefB[0], temp[0]);
                SwapFirst(coefD, temp);
            }
        } while (!IsZero(u));
        // The gcd is scale times v.
        Multiply(scale[0], v, ref temp[0]);
        SwapFirst(scale, temp);
        gcdValue = scale[0];
        // D may be negative, so the original modulus is added until it is not. Example: D = -2
        // with modulus 7 becomes 5.
        while (!coefD[0].Positive)
        {
            Add(coefD[0], modulus, temp[0]);
            SwapFirst(temp, coefD);
        }
        inverseValue = coefD[0];
        CopyFrom(ref gcd, gcdValue);
        CopyFrom(ref inverse, inverseValue);
    }

    /// <summary>
    /// Computes left·right·R^-1 mod modulus with R = 2^(32·length), one left word per outer step.
    /// Each step adds left[i]·right and quotient·modulus to the running total, then drops the low
    /// word, which quotient makes zero. left, right and modulus are read as exactly length words,
    /// so those words must be valid even above their counts. result must be a different object,
    /// because it is cleared first.
    /// </summary>
    public static void MontgomeryMultiply(BigNumber left, BigNumber right, BigNumber modulus, uint factor, int length, ref BigNumber result)
    {
        if ((left.WordCount > MaxWords) || (right.WordCount > MaxWords) || (modulus.WordCount > MaxWords) || (length >= MaxWords))
        {
            throw new CryptographicException(NumberTooLargeMessage);
        }
        if (IsZero(modulus))
        {
            throw new CryptographicException(DivideByZeroMessage);
        }

        for (int i = 0; i < length + 1; i++)
        {
            result.Words[i] = 0;
        }

        uint rightLow = right.Words[0];
        for(int i=0; i<length; i++)
        {
        uint leftWord = left.Words[i];
        // quotient = (t0 + a_i·b0)·factor mod 2^32, so t0 + a_i·b0 + quotient·m0 ≡ 0 mod 2^32,
        // since factor ≡ -m0^-1. The uint products wrap, which gives exactly this value mod 2^32.
        uint quotient = (result.Words[0] + (leftWord * rightLow)) * factor;
        uint carryHigh = 0;
        uint carryLow = 0;
        // Word 0 is worked out only for its carry. Its low 32 bits are zero and are discarded,
        // which is this step's division by 2^32.
        ulong product1 = (leftWord & 0xffffffffUL) * (right.Words[0] & 0xffffffffUL);
        ulong product2 = (quotient & 0xffffffffUL) * (modulus.Words[0] & 0xffffffffUL);
        ulong sum = (((product1 & 0xffffffffUL) + (product2 & 0xffffffffUL)) + (result.Words[0] & 0xffffffffUL)) + carryLow;
        // The two low product halves plus a word plus a carry fit in 64 bits. The high halves plus
        // the carry can exceed 32 bits, so the carry is kept as carryLow (its low 32 bits) and
        // carryHigh (the bits above).
        sum = ((sum >> 32) + (product1 >> 32)) + (product2 >> 32) + carryHigh;
        carryLow = (uint) sum;
        carryHigh = (uint) (sum >> 32);
        for (int j = 1; j < length; j++)
        {
            product1 = (leftWord & 0xffffffffUL) * (right.Words[j] & 0xffffffffUL);
            product2 = (quotient & 0xffffffffUL) * (modulus.Words[j] & 0xffffffffUL);
            sum = (((product1 & 0xffffffffUL) + (product2 & 0xffffffffUL)) + (result.Words[j] & 0xffffffffUL)) + carryLow;
            // Storing word j at j - 1 shifts the total down one word as it goes.
            result.Words[j - 1] = (uint) sum;
            sum = ((sum >> 32) + (product1 >> 32)) + (product2 >> 32) + carryHigh;
            carryLow = (uint) sum;
            carryHigh = (uint) (sum >> 32);
        }
        // The pending top word plus carryLow goes to word length - 1. Its overflow plus carryHigh
        // becomes the new word at length.
        sum = (result.Words[length] & 0xffffffffUL) + (carryLow & 0xffffffffUL);
        result.Words[length - 1] = (uint) sum;
        sum = (sum >> 32) + (carryHigh & 0xffffffffUL);
        result.Words[length] = (uint) sum;
        }
        // The count is set to the full width and trimmed, so the comparison with the modulus sees
        // the true size.
        result.WordCount = length + 1;
        TrimLeadingZeros(result);
        // When both inputs are below the modulus, the total is below twice the modulus, so one
        // subtraction brings it into range.
        if (IsGreaterThan(result, modulus))
        {
            Subtract(result, modulus, result);
        }
        // The count is reset to length, untrimmed, so the next call reads a full-width operand.
        result.WordCount = length;
    }

    // ---- Value operations ------------------------------------------------------------------
    // A number made by the constructors and operations below holds its value as a magnitude
    // (Magnitude, most significant word first) and a sign (SignValue: -1, 0 or 1); the word form above
    // (Words, WordCount, Positive) is left unallocated. ToSignedMagnitude and FromSignedMagnitude
    // move a value between the two forms. The operations read either form.

    public int[] Magnitude;                  // magnitude, most significant word first
    /// <summary>
    /// A zero value has SignValue 0 and an empty Magnitude, as SetValue stores it.
    /// </summary>
    public int   SignValue;                  // sign: -1, 0 or 1

    /// <summary>
    /// These magnitude-form constants have null Words, unlike ZeroValue and OneValue. They work
    /// with the instance operations but not with the word-form static methods. ZeroNumber and
    /// OneNumber are the same objects as Zero and One.
    /// </summary>
    public static readonly BigNumber Zero = FromValue(System.Numerics.BigInteger.Zero);
    public static readonly BigNumber One = FromValue(System.Numerics.BigInteger.One);
    public static readonly BigNumber Two = FromValue(2);
    public static readonly BigNumber ZeroNumber = Zero;      // zero
    public static readonly BigNumber OneNumber = One;       // one

    /// <summary>
    /// Odd primes below 100, used for trial division; 2 is handled by the even test. Every odd
    /// number below 101 is settled by this list alone, since each odd composite below 101 has 3, 5
    /// or 7 as a factor. Miller-Rabin therefore only sees n ≥ 101.
    /// </summary>
    private static readonly int[] SmallPrimes = { 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97 };

    /// <summary>
    /// sign is -1, 0 or 1; magnitude is unsigned, most significant byte first.
    /// </summary>
    public BigNumber(int sign, byte[] magnitude)
    {
        // A sign outside -1..1 is rejected, and sign 0 is allowed only with a zero magnitude. A
        // sign of ±1 with a zero magnitude yields zero, and SetValue then stores SignValue 0.
        if (sign < -1 || sign > 1)
            throw new FormatException("Invalid sign value");
        System.Numerics.BigInteger value = new System.Numerics.BigInteger(magnitude, true, true);
        if (sign == 0 && !value.IsZero)
            throw new FormatException("Invalid sign value");
        SetValue(sign < 0 ? -value : value);
    }

    /// <summary>
    /// Two's complement, most significant byte first (the content of a DER INTEGER).
    /// </summary>
    public BigNumber(byte[] twosComplement)
    {
        // Example: {0xff} is -1 and {0x00, 0xff} is 255. An empty array is taken as zero.
        SetValue(twosComplement.Length == 0 ? System.Numerics.BigInteger.Zero : new System.Numerics.BigInteger(twosComplement, false, true));
    }

    /// <summary>
    /// Parses a decimal number.
    /// </summary>
    public BigNumber(string value)
    {
        // Uses BigInteger.Parse with the invariant culture, so malformed text throws the
        // FormatException from Parse.
        SetValue(System.Numerics.BigInteger.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A uniformly random value in [0, 2^bits).
    /// </summary>
    public BigNumber(int bits, RandomSource random)
    {
        // Zero bits gives zero, and negative bits throw from RandomBits.
        SetValue(RandomBits(bits, random));
    }

    /// <summary>
    /// A random probable prime of exactly bits bits; certainty sets the Miller-Rabin rounds.
    /// </summary>
    public BigNumber(int bits, int certainty, RandomSource random)
    {
        if (bits < 2)
            throw new ArithmeticException("bitLength < 2");
        while (true)
        {
            // Setting the top bit fixes the length at exactly bits, and setting bit 0 makes every
            // candidate odd. The loop draws until one passes the test.
            System.Numerics.BigInteger candidate = RandomBits(bits, random) | (System.Numerics.BigInteger.One << (bits - 1)) | System.Numerics.BigInteger.One;
            // With two bits the OR has already set bit 0, so the candidate is always 3.
            if (bits == 2)
                candidate = System.Numerics.BigInteger.One << 1 | (candidate & 1);
            if (IsProbablePrime(candidate, certainty))
            {
                SetValue(candidate);
                return;
            }
        }
    }

    private static System.Numerics.BigInteger RandomBits(int bits, RandomSource random)
    {
        if (bits < 0)
            throw new ArgumentException("bits must be non-negative");
        if (bits == 0)
            return System.Numerics.BigInteger.Zero;
        // Takes ceil(bits/8) bytes. Example: 12 bits use two bytes, and the first byte is masked
        // with 0xff >> 4 = 0x0f, so the value is below 2^12.
        byte[] bytes = new byte[(bits + 7) / 8];
        random.NextBytes(bytes);
        // The excess top bits of the first byte are cleared.
        bytes[0] &= (byte)(0xff >> (8 * bytes.Length - bits));
        return new System.Numerics.BigInteger(bytes, true, true);
    }

    /// <summary>
    /// Converts a BigInteger into most-significant-first int words and a sign. Zero is handled
    /// before conversion, because the byte array of zero is one zero byte, which would otherwise
    /// become a one-word magnitude.
    /// </summary>
    private void SetValue(System.Numerics.BigInteger value)
    {
        SignValue = value.Sign;
        byte[] bytes = System.Numerics.BigInteger.Abs(value).ToByteArray(true, true);
        if (value.IsZero)
        {
            Magnitude = new int[0];
            return;
        }
        // Words are filled from the last byte backward, so the first word takes the leftover high
        // bytes. Example: bytes 01 02 03 04 05 give {0x01, 0x02030405}.
        int count = (bytes.Length + 3) / 4;
        Magnitude = new int[count];
        int pos = bytes.Length;
        for (int i = count - 1; i >= 0; i--)
        {
            uint word = 0;
            for (int shift = 0; shift < 32 && pos > 0; shift += 8)
                word |= (uint)bytes[--pos] << shift;
            Magnitude[i] = (int)word;
        }
    }

    private BigNumber(System.Numerics.BigInteger value)
    {
        SetValue(value);
    }

    private static BigNumber FromValue(System.Numerics.BigInteger value) => new BigNumber(value);

    /// <summary>
    /// The value of either form.
    /// </summary>
    private System.Numerics.BigInteger Value()
    {
        // Reads Magnitude when it is non-null and the word form otherwise. It builds little-endian
        // bytes, converts them as unsigned, then applies the sign. A word-form number contributes
        // only its low WordCount words, and a negative flag on a zero still gives zero.
        uint[] words;
        int count;
        bool negative;
        bool mostSignificantFirst;
        if (Magnitude != null)
        {
            words = null;
            count = Magnitude.Length;
            negative = SignValue < 0;
            mostSignificantFirst = true;
        }
        else
        {
            words = Words;
            count = WordCount;
            negative = !Positive;
            mostSignificantFirst = false;
        }
        byte[] bytes = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            uint word = mostSignificantFirst ? (uint)Magnitude[count - 1 - i] : words[i];
            bytes[4 * i] = (byte)word;
            bytes[4 * i + 1] = (byte)(word >> 8);
            bytes[4 * i + 2] = (byte)(word >> 16);
            bytes[4 * i + 3] = (byte)(word >> 24);
        }
        System.Numerics.BigInteger value = new System.Numerics.BigInteger(bytes, true, false);
        return negative ? -value : value;
    }

    /// <summary>
    /// The long is converted implicitly to BigInteger.
    /// </summary>
    public static BigNumber ValueOf(long value) => FromValue(value);
    public static BigNumber FromLong(long value) => FromValue(value);
    public static BigNumber FromInt64(long value) => FromValue(value);   // ValueOf

    /// <summary>
    /// Instance operations convert both operands through Value(), so the two forms may be mixed.
    /// Each returns a new magnitude-form number and leaves both operands unchanged.
    /// </summary>
    public BigNumber Add(BigNumber other) => FromValue(Value() + other.Value());
    public BigNumber Sum(BigNumber other) => Add(other);
    public BigNumber Subtract(BigNumber other) => FromValue(Value() - other.Value());
    public BigNumber Minus(BigNumber other) => Subtract(other);
    public BigNumber Multiply(BigNumber other) => FromValue(Value() * other.Value());
    public BigNumber Times(BigNumber other) => Multiply(other);

    /// <summary>
    /// Quotient truncated toward zero.
    /// </summary>
    public BigNumber Divide(BigNumber other) => FromValue(System.Numerics.BigInteger.Divide(Value(), other.Value()));
    public BigNumber DividedBy(BigNumber other) => Divide(other);

    /// <summary>
    /// Remainder with the sign of this number.
    /// </summary>
    public BigNumber Remainder(BigNumber other) => FromValue(System.Numerics.BigInteger.Remainder(Value(), other.Value()));

    /// <summary>
    /// The least non-negative residue; the modulus must be positive.
    /// </summary>
    public BigNumber Mod(BigNumber modulus) => FromValue(Residue(Value(), modulus.Value()));
    public BigNumber Reduce(BigNumber modulus) => Mod(modulus);

    /// <summary>
    /// Example: -3 with modulus 7 has Remainder -3, which is lifted to 4.
    /// </summary>
    private static System.Numerics.BigInteger Residue(System.Numerics.BigInteger value, System.Numerics.BigInteger modulus)
    {
        if (modulus.Sign <= 0)
            throw new ArithmeticException("Modulus must be positive");
        System.Numerics.BigInteger r = System.Numerics.BigInteger.Remainder(value, modulus);
        return r.Sign < 0 ? r + modulus : r;
    }

    public BigNumber Pow(int exponent)
    {
        // BigInteger.Pow takes a non-negative int exponent, so a negative one is rejected here
        // first.
        if (exponent < 0)
            throw new ArithmeticException("Negative exponent");
        return FromValue(System.Numerics.BigInteger.Pow(Value(), exponent));
    }

    /// <summary>
    /// this^exponent mod modulus; a negative exponent uses the inverse.
    /// </summary>
    public BigNumber ModPow(BigNumber exponent, BigNumber modulus)
    {
        // The base is reduced into [0, m) first. For a negative exponent the base is replaced by
        // its inverse and the exponent negated, so 3^-1 mod 7 becomes 5^1 = 5. Residue throws on a
        // modulus that is not positive.
        System.Numerics.BigInteger m = modulus.Value();
        System.Numerics.BigInteger e = exponent.Value();
        System.Numerics.BigInteger b = Residue(Value(), m);
        if (e.Sign < 0)
        {
            b = Inverse(b, m);
            e = -e;
        }
        return FromValue(System.Numerics.BigInteger.ModPow(b, e, m));
    }
    public BigNumber PowMod(BigNumber exponent, BigNumber modulus) => ModPow(exponent, modulus);

    /// <summary>
    /// The inverse modulo modulus; throws when none exists.
    /// </summary>
    public BigNumber ModInverse(BigNumber modulus) => FromValue(Inverse(Value(), modulus.Value()));

    /// <summary>
    /// The inverse modulo modulus, or zero when none exists.
    /// </summary>
    public BigNumber ModInverseOrZero(BigNumber modulus)
    {
        // The gcd is checked first, so Inverse is reached only when it can succeed. A modulus that
        // is not positive still throws in Residue.
        System.Numerics.BigInteger m = modulus.Value();
        System.Numerics.BigInteger v = Residue(Value(), m);
        return System.Numerics.BigInteger.GreatestCommonDivisor(v, m).IsOne ? FromValue(Inverse(v, m)) : Zero;
    }

    /// <summary>
    /// Extended Euclid, tracking only the coefficient of value: x0·value ≡ a and x1·value ≡ b (mod
    /// modulus) hold at every step. When b reaches zero, a is the gcd and must be 1. Example: value
    /// 3, modulus 7: a goes 3, 7, 3, 1 while x0 goes 1, 0, 1, -2. The final -2 is reduced to 5, and
    /// 3·5 = 15 ≡ 1.
    /// </summary>
    private static System.Numerics.BigInteger Inverse(System.Numerics.BigInteger value, System.Numerics.BigInteger modulus)
    {
        System.Numerics.BigInteger a = Residue(value, modulus), b = modulus;
        System.Numerics.BigInteger x0 = System.Numerics.BigInteger.One, x1 = System.Numerics.BigInteger.Zero;
        while (!b.IsZero)
        {
            System.Numerics.BigInteger q = System.Numerics.BigInteger.DivRem(a, b, out System.Numerics.BigInteger r);
            a = b;
            b = r;
            System.Numerics.BigInteger t = x0 - q * x1;
            x0 = x1;
            x1 = t;
        }
        if (!a.IsOne)
            throw new ArithmeticException("Numbers not relatively prime");
        return Residue(x0, modulus);
    }

    public BigNumber Gcd(BigNumber other) => FromValue(System.Numerics.BigInteger.GreatestCommonDivisor(Value(), other.Value()));
    public BigNumber Negate() => FromValue(-Value());
    public BigNumber Abs() => FromValue(System.Numerics.BigInteger.Abs(Value()));
    public BigNumber ShiftLeft(int bits) => FromValue(Value() << bits);
    /// <summary>
    /// BigInteger right shift is arithmetic, so a negative value rounds toward negative infinity:
    /// -3 &gt;&gt; 1 is -2.
    /// </summary>
    public BigNumber ShiftRight(int bits) => FromValue(Value() >> bits);

    public int Signum() => Value().Sign;
    public int Sign() => Signum();

    public int CompareTo(BigNumber other) => Value().CompareTo(other.Value());
    public int CompareWith(BigNumber other) => CompareTo(other);

    /// <summary>
    /// Bits in the minimal two's complement form, sign bit excluded.
    /// </summary>
    public int BitLength()
    {
        System.Numerics.BigInteger v = Value();
        return (int)(v.Sign < 0 ? (-v - 1).GetBitLength() : v.GetBitLength());
    }
    public int SizeInBits() => BitLength();

    /// <summary>
    /// BigInteger shifts and AND use two's complement with sign extension, so a negative value
    /// reads as having every high bit set. Example: -2 has bit 0 clear and bit 100 set.
    /// </summary>
    public bool TestBit(int bit) => !((Value() >> bit) & 1).IsZero;

    /// <summary>
    /// The low 32 bits.
    /// </summary>
    public int IntValue() => (int)(uint)(Value() & uint.MaxValue);
    public int LowInt32() => IntValue();

    /// <summary>
    /// A certainty of zero or less counts any number as a probable prime. The sign is dropped, so
    /// -7 tests like 7.
    /// </summary>
    public bool IsProbablePrime(int certainty) => certainty <= 0 || IsProbablePrime(System.Numerics.BigInteger.Abs(Value()), certainty);

    /// <summary>
    /// Trial division by small primes, then Miller-Rabin with random bases; the chance that a
    /// composite passes is below 2^-certainty.
    /// </summary>
    private static bool IsProbablePrime(System.Numerics.BigInteger n, int certainty)
    {
        if (n < 2)
            return false;
        if (n.IsEven)
            return n == 2;
        foreach (int p in SmallPrimes)
        {
            if (n == p)
                return true;
            if ((n % p).IsZero)
                return false;
        }
        // Writes n - 1 as d·2^s with d odd. Example: 101 gives 100 = 25·2^2.
        System.Numerics.BigInteger nMinusOne = n - 1;
        System.Numerics.BigInteger d = nMinusOne;
        int s = 0;
        while (d.IsEven)
        {
            d >>= 1;
            s++;
        }
        int bits = (int)n.GetBitLength();
        RandomSource random = new RandomSource();
        // Each round counts for two bits of certainty: certainty 5 gives 3 rounds.
        for (int round = 0, rounds = (certainty + 1) / 2; round < rounds; round++)
        {
            System.Numerics.BigInteger a;
            // Bases are drawn from [2, n - 2] by rejection over n's bit length. Because n ≥ 101
            // here, that range is never empty.
            do
            {
                a = RandomBits(bits, random);
            } while (a < 2 || a >= nMinusOne);
            System.Numerics.BigInteger x = System.Numerics.BigInteger.ModPow(a, d, n);
            // If a^d is 1 or n - 1, the round passes. Otherwise up to s - 1 squarings must reach n
            // - 1, or a proves n composite.
            if (x.IsOne || x == nMinusOne)
                continue;
            bool witness = true;
            for (int i = 1; i < s && witness; i++)
            {
                x = System.Numerics.BigInteger.ModPow(x, 2, n);
                if (x == nMinusOne)
                    witness = false;
            }
            if (witness)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Two's complement, most significant byte first, with a sign byte where the top bit needs one.
    /// </summary>
    public byte[] ToByteArray() => Value().ToByteArray(false, true);

    /// <summary>
    /// The magnitude, most significant byte first, with no sign byte (zero gives one zero byte).
    /// </summary>
    public byte[] ToByteArrayUnsigned()
    {
        // A negative value gives its magnitude, so -5 gives {0x05}.
        return System.Numerics.BigInteger.Abs(Value()).ToByteArray(true, true);
    }
    public byte[] GetBytes() => ToByteArrayUnsigned();
    public byte[] ToUnsignedBytes() => ToByteArrayUnsigned();

    /// <summary>
    /// Equality and hashing both go through Value(), so numbers of either form with equal values
    /// compare equal and hash alike.
    /// </summary>
    public override bool Equals(object obj) => obj is BigNumber other && Value().Equals(other.Value());
    public override int GetHashCode() => Value().GetHashCode();
    public override string ToString() => Value().ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The value in the given radix (2 to 36), lower-case digits, a '-' before a negative value.
    /// </summary>
    public string ToRadixString(int radix)
    {
        if (radix < 2 || radix > 36)
            throw new ArgumentException("Radix out of range");
        // Digits come from repeated DivRem of the absolute value, each remainder prepended.
        // Example: 255 in radix 16 gives remainders 15 and 15, so "ff".
        System.Numerics.BigInteger v = System.Numerics.BigInteger.Abs(Value());
        if (v.IsZero)
            return "0";
        System.Text.StringBuilder digits = new System.Text.StringBuilder();
        while (!v.IsZero)
        {
            v = System.Numerics.BigInteger.DivRem(v, radix, out System.Numerics.BigInteger digit);
            digits.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)digit]);
        }
        if (Signum() < 0)
            digits.Insert(0, '-');
        return digits.ToString();
    }
}

/// <summary>
/// An abstract base with no state, whose subclasses implement Transform over a byte array and an
/// int size. The protected constructor allows only derived instances.
/// </summary>
abstract class BlockTransform
{
    protected BlockTransform() {}
    public abstract byte[] Transform(byte[] data, int size);
}
} // PdfSigning2
