/*
 * Field and curve arithmetic over little-endian uint limbs. It covers modular reduction,
 * multiplication and byte conversion against a SeedParams modulus, point checks for the curve x² +
 * y² = 1 − 39081·x²·y² and its projective forms, and several scalar-multiplication routines.
 * ModularMultiply, ReduceBytesIntoWords and NormalizeModulus all reduce through
 * ReduceBelowModulus, and the Default/WithDefault wrappers first build SharedTables.Parameters
 * when it is still null. The scalar routines walk bits directly, use signed 5-bit windows over a
 * halved scalar, comb over SharedTables.TrioTable, or interleave signed digits from RecodeNaf.
 * Checks join IsZeroMask flags with bitwise AND, and bad states throw CryptographicException.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal partial class CurveMath
	{
		#region Public functions

		/// <summary>
		/// The output is a masked flag from IsZeroMask on Stage4. Stage4 and Stage5 are overwritten at
		/// the end with Stage1 and Stage2.
		/// </summary>
		public static int EncodePoint(ref BlockGroup point, UIntRecord baseValue, UIntRecord value)
		{
			// Scratch elements; every Stage field of point is also used as scratch before its
			// final value is set.
			UIntRecord temp = new UIntRecord();
			UIntRecord other = new UIntRecord();

 			// Stage3 = value². It is reused below both as value² and, after AddWord, as value² +
 			// 1.
 			SquareElement(ref point.Stage3, value);

			// Stage1 becomes (value² + 1)²; Stage2 holds value² + 1 until it is overwritten.
			CopyElement(ref point.Stage2, point.Stage3);
			AddWord(ref point.Stage2, 0x1);
			SquareElement(ref point.Stage1, point.Stage2);

			// Stage1 = −39082·(value² + 1)², built as a word multiply followed by a negation.
			MultiplyByWord(ref point.Stage2, point.Stage1, 39082);
			NegateElement(ref point.Stage1, point.Stage2);
			// Stage2 = 2·value², Stage5 = 4·value², then Stage2 = 4·value² − 39082·(value² + 1)².
			AddElements(ref point.Stage2, point.Stage3, point.Stage3);
			AddElements(ref point.Stage5, point.Stage2, point.Stage2);
			AddElements(ref point.Stage2, point.Stage5, point.Stage1);
			// Stage5 = 1 − value⁴, computed as the negation of value⁴ − 1.
			SquareElement(ref point.Stage1, point.Stage3);
			SubtractWord(ref point.Stage1, 0x1);
			NegateElement(ref point.Stage5, point.Stage1);

			// From here a chain of products feeds the method's single InverseSquareRoot call, and
			// its result is combined with the same earlier products through the reused temp,
			// Stage4 and Stage5.
			MultiplyElements(ref point.Stage1, baseValue, point.Stage5);
			MultiplyElements(ref temp, point.Stage1, point.Stage2);
			MultiplyElements(ref point.Stage4, temp, point.Stage2);
			MultiplyElements(ref point.Stage5, point.Stage1, point.Stage4);
			MultiplyElements(ref point.Stage4, point.Stage5, temp);
			MultiplyElements(ref point.Stage2, point.Stage1, point.Stage4);
			InverseSquareRoot(ref temp, point.Stage2);
			MultiplyElements(ref point.Stage2, point.Stage5, temp);
			SquareElement(ref other, temp);
			MultiplyElements(ref point.Stage5, point.Stage4, other);
			MultiplyElements(ref point.Stage4, point.Stage1, point.Stage5);
			// Stage1 = 2·value, a factor applied to the square-root result.
			AddElements(ref point.Stage1, value, value);
			MultiplyElements(ref temp, point.Stage5, point.Stage1);
			// other = 1 − value², built from Stage3, which still holds value².
			CopyElement(ref point.Stage1, point.Stage3);
			SubtractWord(ref point.Stage1, 0x1);
			NegateElement(ref other, point.Stage1);

			MultiplyElements(ref point.Stage1, other, temp);
			MultiplyElements(ref temp, point.Stage5, point.Stage2);
			// Stage3 turns from value² into value² + 1 here, and that is the value later passed to
			// CarryLimbsInPlace.
			AddWord(ref point.Stage3, 0x1);
			MultiplyElements(ref point.Stage2, point.Stage3, temp);
			
			// Subtracting 1 makes the IsZeroMask test below report whether Stage4 equalled 1.
			SubtractWord(ref point.Stage4, 0x1);

			int result = IsZeroMask(point.Stage4);

			CarryLimbsInPlace(point.Stage3);

			CopyElement(ref point.Stage4, point.Stage1);
			CopyElement(ref point.Stage5, point.Stage2);

			return result;
		}

		/// <summary>
		/// Passes the SqrtTwistD constant as baseValue; the returned flag and the Stage4/Stage5
		/// overwrite are those of EncodePoint.
		/// </summary>
		public static int EncodePointWithBase(ref BlockGroup point, UIntRecord value)
		{
			return EncodePoint(ref point, SqrtTwistD, value);
		}

		/// <summary>
		/// Each coordinate difference is checked by IsZeroMask. Both results are combined with a bitwise
		/// AND, so both checks always run.
		/// </summary>
		public static  bool AreAffineEqual(BlockPair left,  BlockPair right)
		{
			UIntRecord difference = new UIntRecord();

			// One scratch element is reused for both differences, because IsZeroMask only tests an
			// element against zero.
			SubtractElements(ref difference, left.Low, right.Low);
			int lowEqual = IsZeroMask(difference);

			SubtractElements(ref difference, left.High, right.High);
			int highEqual = IsZeroMask(difference);
				
			return (lowEqual & highEqual) != 0;
		}

		/// <summary>
		/// Compares the Block1/Block3 and Block2/Block3 ratios by cross multiplication, so no
		/// inversion is needed; Block4 and Block5 take no part. Example: (2, 4, 1) and (4, 8, 2)
		/// match, because 2·2 = 1·4 and 2·4 = 1·8.
		/// </summary>
		public static  bool ArePrecomputedEqual(BlockFive left,  BlockFive right)
		{
			UIntRecord difference = new UIntRecord();
			UIntRecord crossRight = new UIntRecord();
			UIntRecord crossLeft = new UIntRecord();
			
			MultiplyElements(ref crossLeft, right.Block3, left.Block1);
			MultiplyElements(ref crossRight, left.Block3, right.Block1);
			SubtractElements(ref difference, crossLeft, crossRight);
			int firstEqual = IsZeroMask(difference);

			MultiplyElements(ref crossLeft, right.Block3, left.Block2);
			MultiplyElements(ref crossRight, left.Block3, right.Block2);
			SubtractElements(ref difference, crossLeft, crossRight);
			int secondEqual = IsZeroMask(difference);
			
			// Bitwise AND keeps both checks running, as in AreAffineEqual.
			return (firstEqual & secondEqual) != 0;
		}

 

		/// <summary>
		/// Uses the same cross-multiplied test as ArePrecomputedEqual, on Stage1/Stage3 and
		/// Stage2/Stage3. Stage4 and Stage5 are ignored, so points that differ only there compare
		/// equal.
		/// </summary>
		public static  bool AreProjectiveEqual(BlockGroup left,  BlockGroup right)
		{
			UIntRecord difference = new UIntRecord();
			UIntRecord crossRight = new UIntRecord();
			UIntRecord crossLeft = new UIntRecord();
			
			MultiplyElements(ref crossLeft, right.Stage3, left.Stage1);
			MultiplyElements(ref crossRight, left.Stage3, right.Stage1);
			SubtractElements(ref difference, crossLeft, crossRight);
			int firstEqual = IsZeroMask(difference);

			MultiplyElements(ref crossLeft, right.Stage3, left.Stage2);
			MultiplyElements(ref crossRight, left.Stage3, right.Stage2);
			SubtractElements(ref difference, crossLeft, crossRight);
			int secondEqual = IsZeroMask(difference);
			
			return (firstEqual & secondEqual) != 0;
		}

		/// <summary>
		/// Fills point from value. Low starts as value² and High as value⁴ − 1, and both are then
		/// rebuilt through word-constant products and one InverseSquareRoot call whose result is
		/// reused for several quotients.
		/// </summary>
		public static void RecoverAffinePoint(ref BlockPair point, UIntRecord value)
		{
			UIntRecord copy = new UIntRecord(); 
			UIntRecord input = new UIntRecord(); 
			UIntRecord inverse = new UIntRecord(); 
			UIntRecord product = new UIntRecord(); 
			UIntRecord factor = new UIntRecord(); 
			UIntRecord numerator = new UIntRecord(); 
			UIntRecord denominator = new UIntRecord(); 
			
			int sign;

			SquareElement(ref point.Low, value);
			SquareElement(ref input, point.Low);
			CopyElement(ref point.High, input);
			SubtractWord(ref point.High, 1);

			// inverse here is just 1 − value⁴; the name is reused scratch.
			NegateElement(ref inverse, point.High);

			SquareElement(ref copy, inverse);
			MultiplyByWord(ref numerator, copy, 0x5b0a50e4);
			MultiplyByWord(ref denominator, input, 0x16c1fb900);
			AddElements(ref point.High, denominator, numerator);
			// High is a sum of two word-scaled products, so its limbs are carried before it is
			// multiplied further.
			CarryLimbs(ref point.High);
			MultiplyByWord(ref denominator, copy, 0x16c26e0e8);
			SubtractElements(ref numerator, point.High, denominator);
			MultiplyByWord(ref factor, point.High, 0x13150);
			MultiplyElements(ref product, numerator, factor);
			MultiplyElements(ref denominator, product, inverse);
			MultiplyElements(ref inverse, product, factor);
			MultiplyElements(ref product, numerator, denominator);
			MultiplyElements(ref denominator, product, inverse);
			MultiplyElements(ref inverse, numerator, denominator);
			// The only InverseSquareRoot call. The products before it fold numerator and factor
			// into one input, and the products after it combine its output with those same values
			// again.
			InverseSquareRoot(ref factor, inverse);
			MultiplyElements(ref inverse, product, factor);
			SquareElement(ref product, factor);
			MultiplyElements(ref factor, denominator, product);
			MultiplyElements(ref denominator, numerator, factor);
			MultiplyElements(ref numerator, denominator, factor);
			
			// factor = value² − 1 and Low = value² + 1, both taken from the value² still held in
			// Low.
			CopyElement(ref factor, point.Low);
			SubtractWord(ref factor, 0x1);
			AddWord(ref point.Low, 0x1);
			MultiplyElements(ref product, point.Low, denominator);

			// Low ends as the negated 0x13150 multiple of inverse·(value² − 1 − (value² +
			// 1)·denominator).
			SubtractElements(ref point.Low, factor, product);
			MultiplyElements(ref product, inverse, point.Low);
			MultiplyByWord(ref inverse, product, 0x13150);
			NegateElement(ref point.Low, inverse);

			// input becomes 2·value⁴ + copy − 2, where copy still holds (1 − value⁴)².
			AddElements(ref inverse, input, input);
			AddElements(ref input, inverse, copy);
			SubtractWord(ref input, 0x2);
			MultiplyElements(ref copy, input, denominator);
			MultiplyByWord(ref input, copy, 0xb6123f20);
			AddElements(ref copy, input, point.High);
			MultiplyElements(ref point.High, numerator, copy);

			// IsZeroMask is 0 for a nonzero denominator, so High changes only when denominator is
			// zero.
			sign = -IsZeroMask(denominator);
			AddWord(ref point.High, (uint)sign);
		}


		/// <summary>
		/// Returns the IsZeroMask of x² + y² − 1 + 39081·x²·y², with x = Low and y = High. The flag
		/// is nonzero when x² + y² = 1 − 39081·x²·y². Example: (0, 1) gives 0 + 1 − 1 + 0 = 0 and
		/// passes.
		/// </summary>
		public static int EvaluateCurveEquation(BlockPair point)
		{	
			UIntRecord y = new UIntRecord(); 
			UIntRecord temp = new UIntRecord(); 
			UIntRecord x = new UIntRecord(); 
			UIntRecord sum = new UIntRecord(); 
			
			SquareElement(ref y, point.High);
			SquareElement(ref x, point.Low);
			
			AddElements(ref sum, x, y);
			SubtractWord(ref sum, 0x1);
			
			// x is overwritten with −39081·x², so the next product is the scaled cross term.
			MultiplyByWord(ref temp, x, 39081);
			NegateElement(ref x, temp);

			MultiplyElements(ref temp, y, x);
			SubtractElements(ref y, sum, temp);

			return IsZeroMask(y);
		}

		/// <summary>
		/// First check: Stage3·Stage4·Stage5 − Stage1·Stage2 = 0. Second check: Stage3² + Stage1² −
		/// Stage2² − 39082·(Stage4·Stage5)² = 0. Returns the AND of both IsZeroMask flags.
		/// </summary>
		public static int CheckProjectiveFlags(BlockGroup point)
		{
			UIntRecord sum = new UIntRecord(); 
			UIntRecord product = new UIntRecord(); 
			UIntRecord scaled = new UIntRecord(); 
			UIntRecord stage = new UIntRecord(); 

			MultiplyElements(ref product, point.Stage4, point.Stage5);
			MultiplyElements(ref scaled, point.Stage3, product);
			AddWord(ref scaled, 0x0);

			MultiplyElements(ref sum, point.Stage1, point.Stage2);
			NegateElement(ref product, sum);
			AddElements(ref sum, product, scaled);

			int firstCheck = IsZeroMask(sum);

			SquareElement(ref scaled, point.Stage2);
			NegateElement(ref product, scaled);
			AddWord(ref product, 0x0);
			SquareElement(ref sum, point.Stage1);
			AddElements(ref scaled, sum, product);

			// stage and sum hold the squares of Stage5 and Stage4, so product is (Stage4·Stage5)².
			// Both the 39081 term and the extra subtraction below use this value.
			SquareElement(ref stage, point.Stage5);
			SquareElement(ref sum, point.Stage4);
			MultiplyElements(ref product, sum, stage);
			MultiplyByWord(ref sum, product, 39081);
			NegateElement(ref stage, sum);
			AddElements(ref sum, stage, scaled);

			NegateElement(ref stage, product);
			AddElements(ref scaled, stage, sum);

			SquareElement(ref product, point.Stage3);
			AddElements(ref sum, product, scaled);
			int secondCheck = IsZeroMask(sum);

			return firstCheck & secondCheck;
		}

		/// <summary>
		/// First check: Block3² − Block1² − Block2² − 39081·(Block4·Block5)² = 0. Second check:
		/// Block3·Block4·Block5 = Block1·Block2. Together they are the EvaluateCurveEquation curve
		/// in projective form.
		/// </summary>
		public static int CheckPrecomputedFlags(BlockFive point)
		{
			UIntRecord sum = new UIntRecord(); 
			UIntRecord product = new UIntRecord(); 
			UIntRecord scaled = new UIntRecord(); 
			UIntRecord stage = new UIntRecord(); 

			SquareElement(ref scaled, point.Block2);
			NegateElement(ref product, scaled);
			AddWord(ref product, 0x0);

			SquareElement(ref sum, point.Block3);
			AddElements(ref scaled, sum, product);

			SquareElement(ref stage, point.Block5);
			SquareElement(ref sum, point.Block4);
			
			MultiplyElements(ref product, sum, stage);
			MultiplyByWord(ref stage, product, 39081);
			NegateElement(ref sum, stage);
			AddElements(ref product, sum, scaled);

			SquareElement(ref sum, point.Block1);
			NegateElement(ref scaled, sum);

			AddElements(ref sum, scaled, product);

			int firstCheck = IsZeroMask(sum);

			MultiplyElements(ref product, point.Block4, point.Block5);
			MultiplyElements(ref scaled, point.Block3, product);
			AddWord(ref scaled, 0x0);
			MultiplyElements(ref sum, point.Block1, point.Block2);
			NegateElement(ref product, sum);

			AddElements(ref sum, product, scaled);

			int secondCheck = IsZeroMask(sum);

			return firstCheck & secondCheck;
		}

		/// <summary>
		/// Loads BasePointX and BasePointY, and throws CryptographicException if
		/// EvaluateCurveEquation reports them off the curve.
		/// </summary>
		public static void SetBasePointChecked(BlockPair point)
		{
			CopyElement(ref point.Low, BasePointX);
			CopyElement(ref point.High, BasePointY);
               
			if (EvaluateCurveEquation(point) == 0)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
		}

		/// <summary>
		/// Works like SetBasePointChecked, but High is set from the small word 0x13 instead of a
		/// stored constant.
		/// </summary>
		public static void SetSpecialPointChecked(BlockPair point)
		{
			CopyElement(ref point.Low, SpecialPointX);
			SetWord(point.High, 0x13);
               
			if (EvaluateCurveEquation(point) == 0)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
		}
		
		#region Run and check functions
		
		/// <summary>
		/// Computes result = source + (addend[offset..offset+addendLength) &amp; mask) over
		/// addendLength words, then runs the carry through source up to length and returns it (0 or
		/// 1). Mask −1 adds the addend and mask 0 adds nothing. Example: source {0xFFFFFFFF, 0},
		/// addend {1}, mask −1 gives {0, 1} with carry 0. result may be source itself, since each
		/// word is read before it is written.
		/// </summary>
		public static int AddMaskedWords(ref uint[] result,   uint[] source,   int length,   uint[] addend,   int offset,   int addendLength,   int mask)
		{
			int index = 0;

			ulong carry = 0;

			while (index < addendLength)
			{
				carry += (ulong)source[index] + (ulong)((addend[(index + offset)] & mask));
				result[index++] = (uint)carry;
				carry >>= 32;
			}

			while (index < length)
			{
				carry += source[index];
				result[index++] = (uint)carry;
				carry >>= 32;
			}

			return (int)carry;
		}

		/// <summary>
		/// Adds addend into target in place over length words and returns the carry out (0 or 1);
		/// both arrays need at least length words.
		/// </summary>
		public static uint AddWords(ref uint[] target,   uint[] addend,   int length)
		{
			ulong carry = 0;

			for (int index = 0; index < length; index++)
			{
				carry += (ulong)target[index] + (ulong)addend[index];
				target[index] = (uint)carry;
				carry >>= 32;
			}
			return (uint)carry;
		}

		/// <summary>
		/// Writes source − (subtrahend &amp; mask) into result from offset on. borrow is a signed
		/// long, so the arithmetic shift leaves −1 after an underflow. Returns 0 when no borrow
		/// remains and 0xFFFFFFFF when the value went negative.
		/// </summary>
		public static uint SubtractMaskedWords(ref uint[] result,   int offset,   uint[] source,   int length,   uint[] subtrahend,   int subtrahendLength,   int mask)
		{
			int index = 0;
			long borrow = 0;

			while (index < subtrahendLength)
			{
				borrow += (long)source[index] - (subtrahend[index] & mask);
				result[(offset + index)] = (uint)borrow;
				borrow >>= 32;
				
				index++;
			}

			while (index < length)
			{
				borrow += source[index];
				result[(offset + index)] = (uint)borrow;
				borrow >>= 32;
				
				index++;
			}

			return (uint)borrow;
		}

		/// <summary>
		/// Adds factor·source into target[offset..offset+length) and returns the carry out of the
		/// top word. No step can overflow a ulong: (2³²−1)² + 2·(2³²−1) = 2⁶⁴ − 1. Throws if source
		/// is longer than the target span.
		/// </summary>
		public static uint MultiplyAddWords(ref uint[] target,   int offset,   int length,   uint[] source,   int sourceLength,   uint factor,   uint carry)
		{	
			int index = 0;

			if (sourceLength > length)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			while (index < sourceLength)
			{
				ulong product = (ulong)factor * (ulong)source[index];

				product += (ulong)target[(index + offset)] & (ulong)0xFFFFFFFF;

				product += (ulong)carry & (ulong)0xFFFFFFFF;

				target[(index + offset)] = (uint)product;
				carry = (uint)(product >> 32);

				index++;
			}

			// Past the end of source only the carry moves on, so a zero carry leaves the rest of
			// target unchanged.
			while (index < length)
			{
				ulong  product = (ulong)carry;

				product = product + ((ulong)target[(index + offset)] & (ulong)0xFFFFFFFF);
				target[(index + offset)] = (uint)product;
				carry = (uint)(product >> 32);

				index++;
			}
			
			return carry;
		}


		/// <summary>
		/// Reduces words in place modulo 2^(32·(Degree−1)+TopBit) − C, where C is
		/// parameters.Coefficients. Bits at or above that width are cut off and added back
		/// multiplied by C, since 2^width ≡ C. overflow acts as an extra word above
		/// words[length−1]. Folding runs from the top word down until Degree words remain, and the
		/// tail then brings the value fully below the modulus.
		/// </summary>
		public static void ReduceBelowModulus(ref uint[] words,   int length,   uint overflow,   SeedParams parameters)
		{
			int position = length;

			// overflow must fit in the bits it is shifted into; with TopBit 0, only 0 is accepted.
			if (overflow >= (uint)(1 << (int)parameters.TopBit))
			{
				throw new CryptographicException(CurveErrorMessage);
			}
			if (length < parameters.Degree)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
			if (parameters.Degree <= 0)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			while (position >= parameters.Degree)
			{
				// Pass 0 folds the bits of words[position−1] above TopBit. Pass 1 also takes in
				// the word above it (or overflow at the top), which pass 0 left in place, and
				// clears that word so it is not counted twice.
				for (int pass = 0; pass <= 1; pass++)
				{
					uint high = words[position - 1] >> (int)parameters.TopBit;

					words[position - 1] = words[position - 1] & ((1u << (int)parameters.TopBit) - 1);
					
					if (parameters.TopBit > 0 && pass > 0)
					{
						if (position < length)
						{
							high |= words[position] << (32 - (int)parameters.TopBit);
							words[position] = 0;
						}
						else
						{
							high |= overflow << (32 - (int)parameters.TopBit);
						}
					}

					// The fold lands Degree words lower, at bit 32·(position−Degree). A carry out
					// of that span would lose bits, so it throws.
					if (MultiplyAddWords(ref words, position - parameters.Degree, parameters.Degree, parameters.Coefficients, parameters.Length, high, 0) != 0)
					{
						throw new CryptographicException(CurveErrorMessage);
					}
				}
				position--;
			}

			// The loop must stop with exactly Degree words left.
			if (position + 1 != parameters.Degree)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			int carry;

			// Adds C once. If value + C reaches 2^width, the value was at least the modulus, and
			// the bits above TopBit (or the carry when TopBit is 0) become a flag of 1.
			carry = AddMaskedWords(ref words, words, parameters.Degree, parameters.Coefficients, 0, parameters.Length, -1);

			if (parameters.TopBit > 0)
			{
				carry = (int)(((carry << (32 - (int)parameters.TopBit)) & 0xffffffff) + ((words[parameters.Degree - 1] >> (int)parameters.TopBit) & 0xffffffff));
				words[parameters.Degree - 1] = words[parameters.Degree - 1] & ((1u << (int)parameters.TopBit) - 1);
			}

			// carry − 1 is 0 when the value was at least the modulus, so C stays added and the cut
			// top bit leaves value − modulus. Otherwise the mask is −1, C is taken back off, and
			// the value is unchanged.
			SubtractMaskedWords(ref words, 0, words, parameters.Degree, parameters.Coefficients, parameters.Length, carry - 1);
		}

		/// <summary>
		/// SharedTables.Parameters is created on first use; the other Default/WithDefault wrappers
		/// do the same before delegating.
		/// </summary>
		public static void ReduceWithDefaultModulus(ref uint[] words,   int length,   uint overflow)
		{
			if (SharedTables.Parameters == null)
			{
				SharedTables.InitializeParameters();
			}
			
			ReduceBelowModulus(ref words, length, overflow, SharedTables.Parameters);
		}

		/// <summary>
		/// After a full reduction, overwrites words with modulus − value. The first loop subtracts
		/// C + value word by word, the second carries the borrow through the high words, and adding
		/// 2^TopBit to the top word supplies the 2^width term. A value of 0 therefore yields the
		/// modulus itself, not 0.
		/// </summary>
		public static void NormalizeModulus(ref uint[] words,   int length,   SeedParams parameters)
		{
			long index = 0, borrow = 0;

			ReduceBelowModulus(ref words, length, 0, parameters);

			while (index < parameters.Length)
			{
				borrow = borrow - parameters.Coefficients[index] - (words[index] & 4294967295);
				words[index] = (uint)borrow;
				borrow >>= 32;
				index++;
			}

			while (index < parameters.Degree)
			{
				borrow -= (words[index] & 4294967295);
				words[index] = (uint)borrow;
				if (index < (parameters.Degree - 1))
				{
					borrow >>= 32;
				}
				index++;
			}

			borrow = (borrow + ((1 << (int)parameters.TopBit) & 4294967295));
			words[(parameters.Degree-1)] = (uint)borrow;

			// Words above Degree must already be zero after the reduction; any leftover throws.
			while (index < length)
			{
				if ((words[index]) != 0)
				{
					throw new CryptographicException(CurveErrorMessage);
				}
				index++;
			}

			// The total of the top word must fit in 32 bits and must not be negative.
			if (borrow >> 32 != 0)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
		}

		public static void NormalizeWithDefaultModulus(ref uint[] words,   int length)
		{
			if (SharedTables.Parameters == null)
			{
				SharedTables.InitializeParameters();
			}
			NormalizeModulus(ref words, length, SharedTables.Parameters);
		}

		/// <summary>
		/// Horner-style product. For each multiplier word, from the most significant down, the
		/// buffer is shifted up one word (×2³²), multiplicand·word is added, and the result is
		/// reduced. Example: for multiplier {m0, m1} the buffer holds a·m1, then a·m1·2³² + a·m0,
		/// each step reduced. With accumulate nonzero, the old result is added before the final
		/// copy.
		/// </summary>
		public static void ModularMultiply(ref uint[] result,   int resultLength,   uint[] multiplicand,   int multiplicandLength,   uint[] multiplier,   int multiplierLength,  SeedParams parameters,   int accumulate)
		{
			if (resultLength < parameters.Degree)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			int index, size;

			if (multiplicandLength > parameters.Degree)
			{
				size = multiplicandLength;
			}
			else
			{
				size = parameters.Degree;
			}
			// One spare word above max(multiplicandLength, Degree) receives each shift.
			size++;

			if (size <= 0)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			if (size < resultLength && accumulate != 0)
			{
				size = resultLength;
			}

			int wordIndex, position;

			uint overflow, carry;
			uint[] buffer = new uint[size];

			index = 0;
			while (index < size)
			{
				buffer[index] = 0;
				index++;
			}

			for (wordIndex = multiplierLength - 1; wordIndex >= 0; wordIndex--)
			{
				// The shift would drop the top word, so that word must be empty.
				if (buffer[size - 1] != 0)
				{
					throw new CryptographicException(CurveErrorMessage);
				}

				position = size - 2; 
				while (position >= 0)
				{
					buffer[position + 1] = buffer[position];
					position--;
				}
				buffer[0] = 0;
				overflow = MultiplyAddWords(ref buffer, 0, size, multiplicand, multiplicandLength, multiplier[wordIndex], 0);

				if (overflow != 0)
				{
					throw new CryptographicException(CurveErrorMessage);
				}

				ReduceBelowModulus(ref buffer, size, overflow, parameters);
			}

			// result is read as an addend here, so it must already hold a valid value when
			// accumulate is set.
			if (accumulate != 0)
			{
				 carry = AddWords(ref buffer, result, resultLength);
				ReduceBelowModulus(ref buffer, size, carry, parameters);
			}

			for (index = 0; index < size && index < resultLength; index++)
			{
				result[index] = buffer[index];
			}

			// Buffer words beyond resultLength must be zero, or the product would not fit in
			// result.
			while (index < size)
			{
				if (buffer[index] != 0)
				{
					throw new CryptographicException(CurveErrorMessage);
				}
				index++;
			}

			// The remaining result words are zeroed so stale limbs do not survive.
			for (; index < resultLength; index++)
			{
				result[index] = 0;
			}
		}

		public static void ModularMultiplyDefault(ref uint[] result,   int resultLength,   uint[] multiplicand,   int multiplicandLength,   uint[] multiplier,   int multiplierLength,   int accumulate)
		{
			if (SharedTables.Parameters == null)
			{
				SharedTables.InitializeParameters();
			}
			ModularMultiply(ref result, resultLength, multiplicand, multiplicandLength, multiplier, multiplierLength, SharedTables.Parameters, accumulate);
		}

		/// <summary>
		/// Reads little-endian bytes into words and returns 0xFFFFFFFF when the value is below the
		/// modulus, 0 otherwise. sum carries word + C from word to word, so after the final shift a
		/// nonzero sum means value + C reached 2^width.
		/// </summary>
		public static uint ParseBytesToWords(ref uint[] words,   byte[] bytes,  SeedParams parameters)
		{
			ulong sum;
			uint word;

			int wordIndex, byteIndex, byteCount;
			const int wordSize = 4;

			// Bytes beyond the modulus width are dropped: (32 − TopBit)/8 whole bytes come off the
			// top word.
			byteCount = (parameters.Degree * wordSize);

			if (parameters.TopBit != 0)
			{
				byteCount -= ((int)(32 - parameters.TopBit) / 8);
			}

			sum = 0;
			// Only byteCount/4 whole words are read.
			for (wordIndex = 0; wordIndex <= (byteCount >> 2) - 1; wordIndex++)
			{
				sum >>= 32;
				word = 0;
				for (byteIndex = 0; byteIndex < wordSize && (((wordSize * wordIndex) + byteIndex) < byteCount); byteIndex++)
				{
					word |= ((uint)(bytes[wordSize * wordIndex + byteIndex] & 0x000000ff) << (byteIndex * 8));
				}
				words[wordIndex] = word;
				sum += word;
				if (wordIndex < parameters.Length)
				{
					sum += parameters.Coefficients[wordIndex];
				}
			}

			if (parameters.TopBit != 0)
			{
				sum >>= (int)parameters.TopBit;
			}
			else
			{
				sum >>= 32;
			}

			// Shifting −sum right by 64 gives −1 for a nonzero sum and 0 for zero. The shift is
			// split into two 32-bit steps because C# masks a long shift count to six bits, so >>
			// 64 would not shift at all. The final ~ flips this into the returned mask.
			return ~(uint)((-(long)sum) >> 32 >> 32);
		}

		public static uint ParseBytesWithDefault(ref uint[] words,   byte[] bytes)
		{
			if (SharedTables.Parameters == null)
			{
				SharedTables.InitializeParameters();
			}
			return (ParseBytesToWords(ref words, bytes, SharedTables.Parameters));
		}

		/// <summary>
		/// Loads byteCount little-endian bytes into a buffer of at least Degree words, reduces it,
		/// and copies the low Degree words out. Example: 10 bytes fill 3 words, with the top 2
		/// bytes of the third word left zero, and the buffer is then padded to Degree words.
		/// </summary>
		public static void ReduceBytesIntoWords(ref uint[] words,   byte[] bytes,   int byteCount,  SeedParams parameters)
		{

			uint word = 0;
			int wordIndex, byteIndex, wordCount;
			const int wordSize = 4;

			wordCount = ((byteCount + wordSize - 1) / wordSize);
			if (wordCount < parameters.Degree)
			{
				wordCount = parameters.Degree;
			}

			uint[] buffer = new uint[wordCount];

			for (wordIndex = 0; wordIndex <= wordCount - 1; wordIndex++)
			{
				word = 0;
				for (byteIndex = 0; byteIndex < wordSize && ((wordSize * wordIndex + byteIndex) < byteCount); byteIndex++)
				{
					word |= ((uint)((bytes[wordSize * wordIndex + byteIndex]) & 0x000000ff) << (byteIndex * 8));
				}
				buffer[wordIndex] = word;
			}
			ReduceBelowModulus(ref buffer, wordCount, 0, parameters);

			for (wordIndex = 0; wordIndex < parameters.Degree; wordIndex++)
			{
				words[wordIndex] = buffer[wordIndex];
			}

			// The reduction must leave every word above Degree zero; otherwise this throws.
			while (wordIndex < wordCount)
			{
				if (buffer[wordIndex] != 0)
				{
					throw new CryptographicException(CurveErrorMessage);
				}
				wordIndex++;
			}
		}
		public static void ReduceBytesWithDefault(ref uint[] words,   byte[] bytes,   int byteCount)
		{
			if (SharedTables.Parameters == null)
			{
				SharedTables.InitializeParameters();
			}
			
			ReduceBytesIntoWords(ref words, bytes, byteCount, SharedTables.Parameters);
		}

		/// <summary>
		/// Writes byteCount/4 whole words in little-endian order; any remainder bytes in bytes are
		/// left untouched.
		/// </summary>
		public static void WriteWordsAsBytes(ref byte[] bytes,   uint[] words,   int byteCount)
		{
			int wordIndex, byteIndex;
			const int wordSize = 4;

			for (wordIndex = 0; wordIndex <= (byteCount >> 2) - 1; wordIndex++)
			{
				for (byteIndex = 0; byteIndex <= wordSize - 1; byteIndex++)
				{
					bytes[wordSize * wordIndex + byteIndex] = (byte)(words[wordIndex] >> (8 * byteIndex));
				}
			}
		}

		#endregion
		
		#endregion

		#region Structure handling

		/// <summary>
		/// sign is 0 or −1. With −1 the entry's XPart and YPart are swapped and ZPart is negated;
		/// with 0 the entry is unchanged. −sign and (uint)sign turn it into 1/0 and 0xFFFFFFFF/0
		/// for the two helpers.
		/// </summary>
		public static void ApplyDigitSign(BlockTrio entry,  int sign)
		{
			ConditionalSwap(ref entry.XPart, ref entry.YPart, -sign);
			ConditionalNegate(ref entry.ZPart, (uint)sign);
		}

		public static void ApplyEntrySign(TrioWithBlock entry,  int sign)
		{
			ApplyDigitSign(entry.Trio, sign);
		}

		/// <summary>
		/// Copies table[index] when index is in range; any index of count or more yields the
		/// projective Niels neutral element.
		/// </summary>
		public static void SelectWindowEntry(TrioWithBlock target,  TrioWithBlock[] table,  int count,  int index)
		{
			if (index < count)
			{
				CopyTrioWithBlock(ref target, table[index]);
			}
			else
			{
				SetProjectiveNielsNeutral(target);
			}
		}

		/// <summary>
		/// Works like SelectWindowEntry but reads table[offset + index], so one flat table can hold
		/// several blocks of count entries.
		/// </summary>
		public static  void SelectTableEntry(BlockTrio target,   BlockTrio[] table,   int offset,   int count,   int index)
		{	
			if (index < count)
			{
				CopyTrio(ref target, table[offset + index]);
			}
			else
			{
				SetAffineNielsNeutral(target);
			}
		}

		#endregion

		#region Verify basics
		
		/// <summary>
		/// Right-to-left double-and-add over all WordCount·32 bits. addend starts as the input
		/// point and doubles after every bit, while point collects the addend for each set bit.
		/// Example: scalar 5 (binary 101) adds P at bit 0, skips bit 1 and adds 4P at bit 2,
		/// leaving 5P.
		/// </summary>
		public static  void MultiplyByScalar(ref BlockFive point,  uint[] scalar)
		{
			BlockFive addend = new BlockFive();

			if (scalar.Length != WordCount)
			{
				throw new CryptographicException(InvalidScalarLengthMessage);
			}

			CopyBlockFive(ref addend, point);
			SetBlockFiveNeutral(point);
                              
			for (int wordIndex = 0; wordIndex <= (scalar.Length - 1); wordIndex++)
			{
				uint word = scalar[wordIndex];

				for (int bit = 0; bit <= 31; bit++)
				{
					if ((word & 1) != 0)
					{
						AddBlockFive(ref point,addend);
					}
					DoubleBlockFive(addend);

					word >>= 1;
				}
			}
		}

		/// <summary>
		/// Uses the same bit walk as MultiplyByScalar but with no doublings. For each set bit i it
		/// adds SharedTables.BlockCache[i], so the cache must hold WordCount·32 entries;
		/// InitializeSeed and EnsureBlockCache run first.
		/// </summary>
		public static  void MultiplyByFixedBase(BlockFive point,   uint[] scalar)
		{
			if (scalar.Length != WordCount)
			{
				throw new CryptographicException(InvalidScalarLengthMessage);
			}

			SharedTables.InitializeSeed();
			SharedTables.EnsureBlockCache();
			
			SetBlockFiveNeutral(point);

			int bitIndex = 0;
			for (int wordIndex = 0; wordIndex <= (scalar.Length - 1); wordIndex++)
			{
				uint word = scalar[wordIndex];
				for (int bit = 0; bit <= 31; bit++)
				{
					if ((word & 1) != 0)
					{
                         AddBlockFive(ref point, SharedTables.BlockCache[bitIndex]);
					}
					word >>= 1; bitIndex++;
				}
			}
		}


		#endregion

		/// <summary>
		/// Adds one of two modulus blocks, chosen by value's low bit, then shifts right one bit.
		/// modulus must hold 2·modulusLength words. Even values get modulus[0..modulusLength)
		/// added, odd values get modulus[modulusLength..2·modulusLength). The two carries are
		/// summed and shifted into the top bit of the last word.
		/// </summary>
		public static void HalveModulo(ref uint[] result,   uint[] value,   int length,   uint[] modulus,   int modulusLength)
		{

			if (modulusLength > length)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
			
			int mask = -((int)(value[0]) & 1);
			uint carry = (uint)AddMaskedWords(ref result, value, length, modulus, 0, modulusLength, ~mask);

			carry += (uint)AddMaskedWords(ref result, result, length, modulus, modulusLength, modulusLength, mask);

			for (int index = 0; index <= (length - 1); index++)
			{
				result[index] = (result[index] >> 1);
				if (index < length - 1)
				{
					result[index] = result[index] | (result[index + 1] << 31);
				}
				else
				{
					result[index] = (result[index] | (carry << 31));
				}
			}
		}

		#region Verify signature

		/// <summary>
		/// Replaces point with scalar·point using signed 5-bit windows over the halved scalar.
		/// table[i] holds (2i+1)·point for i = 0..15, built by adding 2·point repeatedly, so the
		/// input point is overwritten during setup. Each window w stands for the odd digit 2w − 31.
		/// Example: w = 19 selects table[3] = 7P, and w = 3 inverts to 12 and selects −table[12] =
		/// −25P.
		/// </summary>
		public static void MultiplyWindowedScalar(ref BlockGroup point,   uint[] scalar)
		{
			BlockGroup doubled = new BlockGroup();
 
			TrioWithBlock entry = new TrioWithBlock();
			
			TrioWithBlock[] table;
			
			int digit, sign, index, step;

			uint[] halved = new uint[WordCount];
			// 28 words are copied, and HalveModulo reads 2·WordCount of them as two blocks.
			uint[] modulus = new uint[28];

			Array.Copy(ScalarHalvingModulus, 0, modulus, 0, 28);

			HalveModulo(ref halved, scalar, WordCount, modulus, WordCount);

			CopyGroup(ref doubled,point);
			DoubleGroup(doubled);
			
			table = new TrioWithBlock[16];
			
			index = 0;
			while (index < 16)
			{
				table[index] = new TrioWithBlock();
				index++;
			}

			ToProjectiveNiels(ref entry,doubled);
			ToProjectiveNiels(ref table[0],point);
			
			for (index = 1; index <= 15; index++)
			{
				AddProjectiveNiels(ref point,entry);
				ToProjectiveNiels(ref table[index],point);
			}

			// The top window starts at bit 445 and the windows step down by 5 to bit 0, giving 90
			// windows. Each window except the first is preceded by five doublings.
			index = 445;
			digit = (int)(halved[index / 32] >> (index % 32)) & 0x1F;
			// If bit 4 is set, sign is 0. Otherwise sign is −1, and XOR inverts the window so its
			// low bits index the entry to be negated.
			sign = (digit >> 4) - 1;
			digit ^= sign;

			SelectWindowEntry(entry, table, 16, (digit & 0xF));
			ApplyEntrySign(entry, sign);
			GroupFromProjectiveNiels(ref point, entry);
			
			for ((index) = (index - 5); (index) >= 0; (index) = (index) - 5)
			{
				for (step = 0; step <= 4; step++)
				{
					DoubleGroup(point);
				}
				
				digit = (int)(halved[index / 32] >> index % 32);

				// A window starting in the top five bits of a word may need bits from the next
				// word, read only when index/32 < 13.
				if ((index / 32 < 13) && (index % 32 >= (32 - 5)))
				{
					digit ^= (int)(halved[index / 32 + 1] << (32 - index % 32));
				}

				digit &= 0x1f;

				sign = (digit >> 4) - 1;
				digit ^= sign;
				
				SelectWindowEntry(entry, table, 16, (digit & 0xF));
				ApplyEntrySign(entry, sign);
				AddProjectiveNiels(ref point, entry);
			}
		}

		/// <summary>
		/// Checks that the comb's Width·Height·Layers bits cover bitCount and returns false
		/// otherwise. It then copies the used words, clears the bits at and above bitCount,
		/// zero-pads to at least WordCount words and halves the result with
		/// SharedTables.OutputWords.
		/// </summary>
		private static  bool PrepareScalarWords(ref uint[] result,  uint[] scalar,  int bitCount)
		{
			int index;

			int width = SharedTables.Width,  height = SharedTables.Height,  layers = SharedTables.Layers;

			if ((width * height * layers) < bitCount || width < 1 || height < 1 || layers < 1)
			{
				return false;
			}

			int usedWords = ( (   bitCount + 32 - 1)   / 32);
			int bufferLength = usedWords;

			if (bufferLength < WordCount)
			{
				bufferLength = WordCount;
			}

			uint[] buffer = new uint[bufferLength];
			
			index = 0;
			while (index < usedWords)
			{
				buffer[index] = scalar[index];
				index++;
			}

			if (index > 0 && bitCount % 32 > 0)
			{
				// Example: bitCount 446 uses 14 words, and 446 % 32 = 30 keeps bits 0–29 of the
				// last word.
				buffer[index - 1] = buffer[index - 1] & ((uint)(1 << bitCount % 32) - 1);
			}

			while (index < bufferLength)
			{
				buffer[index] = 0;
				index++;
			}
			
			HalveModulo(ref result, buffer, bufferLength, SharedTables.OutputWords, WordCount);
			return true;
		}

		/// <summary>
		/// Comb multiplication over SharedTables.TrioTable, with a doubling between layers. For
		/// each layer and column, one bit per row forms a Height-bit digit: its top bit gives the
		/// sign and its low Height−1 bits pick one of 2^(Height−1) entries in that column's block.
		/// The first entry sets point and later ones are added.
		/// </summary>
		public static bool TryMultiplyRecodedScalar(ref BlockGroup point, uint[] scalar, int bitCount)
		{
			int layer, column, row, width, height, layers, bufferLength, sign, digit, bitIndex;
			BlockTrio entry = new BlockTrio();

			SharedTables.InitializeSeed();
			SharedTables.EnsureTrioTable();
			
			width = SharedTables.Width;
			height = SharedTables.Height;
			layers = SharedTables.Layers;

			bufferLength = ( (   bitCount + 32 - 1)   / 32);

			if (bufferLength < WordCount)
			{
				bufferLength = WordCount;
			}

			uint[] recoded = new uint[bufferLength];

			if (PrepareScalarWords(ref recoded, scalar, bitCount) == false)
			{
				return false;
			}

			if (height < 1)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			for (layer = 0; layer <= (layers - 1); layer++)
			{
				if (layer > 0)
				{
					DoubleGroup(point);
				}

				for (column = 0; column <= (width - 1); column++)
				{
					digit = 0;

					for (row = 0; row <= (height - 1); row++)
					{
						// Example: with Layers 2 and Height 3, column 0 reads bits 1, 3, 5 in
						// layer 0 and bits 0, 2, 4 in layer 1. Bits beyond the recoded buffer
						// count as 0.
						bitIndex = layers - 1 - layer + row * layers + column * layers * height;
						if (bitIndex < (bufferLength << 5))
						{
							digit |= (int)((recoded[bitIndex >> 5] >> bitIndex % 32) & 1) << row;
						}
					}

					// Same sign trick as the 5-bit windows: a clear top bit gives sign −1 and
					// inverts the remaining bits before indexing.
					sign = (digit >> (height - 1)) - 1;
					digit ^= sign; digit &= ((1 << (height - 1)) - 1);

					SelectTableEntry(entry, SharedTables.TrioTable, column << (height - 1), 1 << (height - 1), digit);
					ApplyDigitSign(entry, sign);
					
					if (layer > 0 || column > 0)
					{
						AddAffineNiels(ref point,entry);
					}
					else
					{
						GroupFromAffineNiels(ref point,entry);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Turns the scalar into signed odd digits, most significant first. Each entry means
		/// Fill·2^Depth, and a Depth −1, Fill 0 sentinel ends the list. Bits shift into value from
		/// the top; once value reaches 2^(windowBits+1) or drops to −1 − 2^(windowBits+1), half of
		/// it becomes a digit and value keeps −1 or 0. Example: scalar 7 with bitCount 3 and
		/// windowBits 0 gives 1·2³ and −1·2⁰.
		/// </summary>
		public static int RecodeNaf(IntPair[] digits,   uint[] scalar,   int bitCount,   int windowBits)
		{
			int bitIndex, position;

			int value = 0;

			int bit, digit;

			int count = 0;

			for (bitIndex = (bitCount - 1); bitIndex >= 0; bitIndex--)
			{
				bit = (int)(scalar[bitIndex >> 5] >> bitIndex % 32) & 1;

				value = 2 * value + bit;
				if (value >= (2 << windowBits) || value <= (-1 - (2 << windowBits)))
				{
                    digit = (value + 1) >> 1;
					value = -(value & 1);
					position = bitIndex;

					// Trailing zero bits move into Depth, so every stored Fill is odd. Since
					// |Fill| < 2^(windowBits+1), Fill >> 1 indexes a table of 2^windowBits odd
					// multiples.
					while ((digit & 1) == 0)
					{
						digit >>= 1;
						position = position + 1;
					}

					digits[count].Depth = position + 1;
					digits[count].Fill = digit;
					count++;

					// The digit count may not exceed bitCount/(windowBits+1) + 2, which with the
					// sentinel fits arrays of bitCount/(windowBits+1) + 3 entries.
					if (count > (bitCount / (windowBits + 1) + 2))
					{
						throw new CryptographicException(CurveErrorMessage);
					}
				}
			}

			// Any leftover value becomes a last digit whose weight is 2 to the power of its
			// trailing zero count.
			if (value != 0)
			{
				position = 0;
				while ((value & 1) == 0)
				{
					value >>= 1;
					position = position + 1;
				}

				digits[count].Depth = position;
				digits[count].Fill = value;
				count++;

				if (count > (bitCount / (windowBits + 1) + 2))
				{
					throw new CryptographicException(CurveErrorMessage);
				}
			}
			
			digits[count].Depth = -1;
			digits[count].Fill = 0;
			return count;
		}


		/// <summary>
		/// Fills table[i] with (2i+1)·point for i &lt; 2^windowBits by adding 2·point repeatedly,
		/// leaving point as the last multiple computed. With windowBits 0 only point is stored, and
		/// point is unchanged.
		/// </summary>
		public static void PrecomputeOddMultiples(TrioWithBlock[] table,   ref BlockGroup point,   int windowBits)
		{
			TrioWithBlock doubled = new TrioWithBlock();

			ToProjectiveNiels(ref table[0],point);
			
			if (windowBits == 0)
			{
				return;
			}
			
			DoubleGroup(point);
			ToProjectiveNiels(ref doubled,point);
			AddProjectiveNiels(ref point,table[0]);
			ToProjectiveNiels(ref table[1],point);

			for (int index = 2; index <= ((1 << windowBits) - 1); index++)
			{
				AddProjectiveNiels(ref point,doubled);
				ToProjectiveNiels(ref table[index],point);
			}
		}

		/// <summary>
		/// Interleaves two RecodeNaf digit lists with one shared doubling per bit position.
		/// firstScalar uses a window of 4 over a 16-entry table of odd multiples of point, and
		/// secondScalar's digits take entries from SmallTables.SmallTrioTable with a window of
		/// TableBits.
		/// </summary>
		public static void DoubleScalarMultiply(BlockGroup point,   uint[] firstScalar,   int firstBits,   uint[] secondScalar,   int secondBits)
		{
			SmallTables.InitializeSeedOnce();
			SmallTables.EnsureSmallTable();

			IntPair[] firstDigits, secondDigits;
			TrioWithBlock[] table;
			int firstCount, secondCount, secondIndex, firstIndex, position;

			int tableBits = SmallTables.TableBits;

			firstDigits = new IntPair[(firstBits / 5) + 3];
			secondDigits = new IntPair[(secondBits / (tableBits + 1) + 3)];

			firstCount = RecodeNaf(firstDigits, firstScalar, firstBits, 4);
			secondCount = RecodeNaf(secondDigits, secondScalar, secondBits, tableBits);

			table = new TrioWithBlock[16];
			PrecomputeOddMultiples(table, ref point, 4);

			secondIndex = 0;
			firstIndex = 0;
			// Each list's first digit is non-negative, since RecodeNaf's value only grows from 0
			// until its first emission, so the start needs no sign handling.
			position = firstDigits[0].Depth;

			// The list with the higher Depth starts the sum; equal depths start with both digits.
			if (position > secondDigits[0].Depth)
			{
				 GroupFromProjectiveNiels(ref point,table[firstDigits[0].Fill >> 1]);
				 firstIndex++;
			}
			else if (position == secondDigits[0].Depth && position >= 0)
			{
				 GroupFromProjectiveNiels(ref point,table[firstDigits[0].Fill >> 1]);
				 AddAffineNiels(ref point,SmallTables.SmallTrioTable[secondDigits[0].Fill >> 1]);
				 firstIndex++;
				 secondIndex++;
			}
			else
			{
				position = secondDigits[0].Depth;
				 GroupFromAffineNiels(ref point,SmallTables.SmallTrioTable[secondDigits[0].Fill >> 1]);
				 secondIndex++;
			}

			// When both lists are empty, as for zero scalars, Depth is −1 and point becomes
			// neutral.
			if (position < 0)
			{
				SetGroupNeutral(point);
				return;
			}

			position--;

			while (position >= 0)
			{
				 DoubleGroup(point);

				// The −1 sentinel never matches a non-negative position, so an exhausted list is
				// simply skipped.
				if (position == firstDigits[firstIndex].Depth)
				{
					if (firstDigits[firstIndex].Fill == 0)
					{
						throw new CryptographicException(CurveErrorMessage);
					}
					if (firstDigits[firstIndex].Fill > 0)
					{
						 AddProjectiveNiels(ref point,table[firstDigits[firstIndex].Fill >> 1]);
					}
					else
					{
						 SubtractProjectiveNiels(ref point, table[(-firstDigits[firstIndex].Fill) >> 1]);
					}
					firstIndex++;
				}

				if (position == secondDigits[secondIndex].Depth)
				{
					if (secondDigits[secondIndex].Fill == 0)
					{
						throw new CryptographicException(CurveErrorMessage);
					}
					if (secondDigits[secondIndex].Fill > 0)
					{
						 AddAffineNiels(ref point,SmallTables.SmallTrioTable[secondDigits[secondIndex].Fill >> 1]);
					}
					else
					{
						 SubtractAffineNiels(ref point,SmallTables.SmallTrioTable[(-secondDigits[secondIndex].Fill >> 1)]);
					}
					secondIndex++;
				}

				position--;
			}

			// Every digit must have been consumed; a leftover means the two lists and positions
			// fell out of step.
			if (firstIndex != firstCount)
			{
				throw new CryptographicException(CurveErrorMessage);
			}

			if (secondIndex != secondCount)
			{
				throw new CryptographicException(CurveErrorMessage);
			}
		}

		#endregion
	}
}
