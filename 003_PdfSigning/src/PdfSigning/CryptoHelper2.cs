/*
 * Static cryptographic helpers for the signing code. They stream data through an ICryptoTransform
 * and read and write DER-encoded (r, s) signature pairs. They also search for random probable
 * primes in a residue class and resize DSA and RSA key parameters to fixed widths. The rest are
 * thin wrappers that get symmetric, hash, HMAC, asymmetric and random-number algorithms from
 * CryptoProviderBase. Signing, verification and public-key encryption first branch on the runtime
 * type of the key object (RSAParameters, DSAParameters or EccCurveParams), then on which concrete
 * algorithm class the provider returned. Apart from the static AlgorithmPattern, the methods share
 * no state.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal partial class CryptoHelper2
	{
		public const int ChoiceOne = 1;

		public const int PhaseTwo = 2;

		public const int PhaseThree = 3;

		public const int LevelZero = 0;

		public const int LevelOne = 1;

		public const int LevelTwo = 2;

		public const int LevelThree = 3;

		public const int StepZero = 0;

		public const int StepOne = 1;

		public const int StepTwo = 2;

		public const int StepThree = 3;

		public const int StepFour = 4;

		public const int FlagZero = 0;

		public const int FlagOne = 1;

		private const int DesBlockSize = 8;

		public const int PhaseZero = 0;

		public const int PhaseOne = 1;

		public const int ChoiceTwo = 2;

		public const int ChoiceThree = 3;

		public const int ChoiceFour = 4;

		public const int LevelFour = 4;

		public const int StepFive = 5;

		/// <summary>
		/// Regular expression for symmetric cipher names. Group 1 captures the base cipher: an
		/// optional 3 or triple before des, an optional xx or x before tea, or one of the listed
		/// names. A 128, 192 or 256 key-size suffix is accepted only right after aes, "-ede" only
		/// after the des forms, and "-cbc" or "-ecb" may end the name. Only group 1 is passed on
		/// when an algorithm is created.
		/// </summary>
		private static PatternMatcher AlgorithmPattern = new PatternMatcher("((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?", 4);

		/// <summary>
		/// Streams all of input through transform into output and returns the number of bytes
		/// written. The last bytes seen are always held back in inblock so that they can be
		/// finished with TransformFinalBlock at end of stream. Everything before them goes through
		/// TransformBlock in whole blocks.
		/// </summary>
		public static async Task<int> ProcessTransformAsync(ICryptoTransform transform, ByteStream input, ByteStream output)
		{
			int blockSize = GetInputBlockSize(transform);
			byte[] inbuf = new byte[blockSize * 1000];
			byte[] inblock = new byte[blockSize];
			bool havedata = false;
			int count;
			int readcount;
			int cachePos = 0;
			int outoff;
			int outbytes = 0;
			int outlen;
			int ousize = 0;
			byte[] final = null;
			outoff = inblock.Length;

			// Reading starts at cachePos, which each round leaves at the front of inbuf.
			while ((count = await input.ReadAsync(inbuf, cachePos, inbuf.Length - cachePos)) > 0)
			{
				readcount = cachePos + count;
				cachePos = 0;
				// A block held back from the previous read is completed from the front of the new
				// data before anything newer is transformed, so output order matches input order.
				if (havedata)
				{
					if (outoff < blockSize)
					{
						outlen = Math.Min(readcount, blockSize - outoff);
						Array.Copy(inbuf, 0, inblock, outoff, outlen);
						readcount -= outlen;
						outoff += outlen;
						// All the new bytes fit into the held block, which is still the newest
						// data, so it stays held and the next read starts again at the front of
						// inbuf.
						if (readcount == 0)
						{
							continue;
						}
						// The rest of the new data now begins after the bytes that were moved into
						// inblock.
						cachePos = outlen;
					}
					// The held block is no longer the last one, so it is transformed in place and
					// written out.
					outbytes = transform.TransformBlock(inblock, 0, outoff, inblock, 0);
					await output.WriteAsync(inblock, 0, outbytes);
					ousize += outbytes;
					havedata = false;
				}
				// Holds back the tail: the bytes past the last whole block, or one whole block
				// when the data ends on a block boundary. With an 8-byte block, 20 bytes hold back
				// 4 and transform 16; 16 bytes hold back 8 and transform 8.
				outoff = readcount % blockSize;
				if (outoff == 0)
				{
					outoff = Math.Min(readcount, inblock.Length);
				}
				Array.Copy(inbuf, cachePos + readcount - outoff, inblock, 0, outoff);
				// What remains is a whole number of blocks, so TransformBlock gets only multiples
				// of the block size.
				readcount -= outoff;
				havedata = true;
				outbytes = (readcount > 0) ? transform.TransformBlock(inbuf, cachePos, readcount, inbuf, 0) : 0;
				await output.WriteAsync(inbuf, 0, outbytes);
				ousize += outbytes;
				// TransformBlock consumes all of its input, so the next read starts at the front
				// of inbuf.
				cachePos = 0;
			}
			// At end of input the held bytes, 1 up to blockSize of them, are finished here. Empty
			// input never sets havedata, so nothing is written and 0 is returned.
			if (havedata)
			{
				final = transform.TransformFinalBlock(inblock, 0, outoff);
				await output.WriteAsync(final, 0, final.Length);
				ousize += final.Length;
				final = null;
			}
			return ousize;
		}

		/// <summary>
		/// Returns a probable prime in [min, max] that is congruent to residue modulo modulus, or
		/// null. It picks a random start, scans a bounded window above it with FindPrimeInRange,
		/// and repeats until a window contains a prime.
		/// </summary>
		public static BigNumber ComputeModularRootRandom(BigNumber min, BigNumber max, BigNumber residue, BigNumber modulus, RandomSource random)
		{
			BigNumber candidate;
			int attempts = 0;
			do
			{
				// Runs once, on the sixteenth attempt. A full search from min that finds nothing
				// means no such value exists, so null is returned. Otherwise a second search from
				// that candidate decides whether to return it or to go on drawing random starts.
				if (++attempts == 16)
				{
					candidate = FindPrimeInRange(min, max, residue, modulus);
					if (candidate != null)
					{
						if (FindPrimeInRange(candidate, max, residue, modulus) == null)
						{
							return candidate;
						}
					}
					else
					{
						return null;
					}
				}
				BigNumber range = max.Subtract(min);
				do
				{
					// Rejection sampling: numbers with as many bits as the range are drawn until
					// one is not above it, giving an offset from 0 to max - min.
					candidate = new BigNumber(range.BitLength(), random);
				}
				while (candidate.CompareTo(range) > 0);
				candidate = candidate.Add(min);
				// The window spans modulus times the bit length of max, capped at max. For
				// example, modulus 6 and a 512-bit max give a window of 3072 above the start.
				BigNumber upper = candidate.Add(modulus.Multiply(BigNumber.ValueOf(max.BitLength())));
				if (upper.CompareTo(max) > 0)
				{
					upper = max;
				}
				candidate = FindPrimeInRange(candidate, upper, residue, modulus);
			} while (candidate == null);
			return candidate;
		}

		/// <summary>
		/// Parses a DER SEQUENCE of two INTEGERs into signature.R and signature.S and returns false
		/// on any mismatch in tags or bounds. Integer bytes are copied as they are, including any
		/// leading zero sign byte.
		/// </summary>
		public static bool TryParseDsaSignature(byte[] data, DsaSignature signature)
		{
			int length = (data != null) ? data.Length : 0;
			if (length < 6)
			{
				return false;
			}
			int pos = 0;
			int fieldLength;
			int sequenceLength = 0;
			// 48 (0x30) is the DER SEQUENCE tag.
			if (data[pos++] != 48)
			{
				return false;
			}
			fieldLength = (data[pos++] & 255);
			// With the high bit set, the low seven bits give how many big-endian length bytes
			// follow, at most four. For example, 30 81 88 gives a sequence length of 136.
			if ((fieldLength & 128) > 0)
			{
				fieldLength &= -129;
				if (fieldLength > 4)
				{
					return false;
				}
				for (int i = 0; i < fieldLength; i++)
				{
					if (pos >= length)
					{
						return false;
					}
					sequenceLength = (sequenceLength << 8 | (data[pos++] & 255));
				}
			}
			else
			{
				sequenceLength = fieldLength;
			}
			// The declared sequence length must fit in the bytes that remain.
			if (pos + sequenceLength > length)
			{
				return false;
			}
			// 2 is the DER INTEGER tag, and the INTEGER lengths here are read as a single byte.
			if (data[pos++] != 2)
			{
				return false;
			}
			fieldLength = (data[pos++] & 255);
			if (pos + fieldLength > length)
			{
				return false;
			}
			signature.R = new byte[fieldLength];
			Array.Copy(data, pos, signature.R, 0, fieldLength);
			pos += fieldLength;
			// If parsing fails after this point, signature.R keeps the bytes already copied.
			if (pos >= length)
			{
				return false;
			}
			if (data[pos++] != 2)
			{
				return false;
			}
			fieldLength = (data[pos++] & 255);
			if (pos + fieldLength > length)
			{
				return false;
			}
			signature.S = new byte[fieldLength];
			Array.Copy(data, pos, signature.S, 0, fieldLength);
			// Bytes after S are not examined.
			return true;
		}

		/// <summary>
		/// Brings a big-endian byte array to the form of a positive DER INTEGER. If there is more
		/// than one byte and the high bit of the first is set, a zero byte is added in front.
		/// Otherwise leading zeros are removed while the next byte's high bit is clear, keeping at
		/// least two bytes. For example, 00 00 7F 01 becomes 7F 01. The input array is returned
		/// when nothing changes.
		/// </summary>
		public static byte[] TrimSignedInteger(byte[] value)
		{
			byte[] result = value;
			int length = value.Length;
			if (((length > 1) && ((value[0] & 255) >= 128)))
			{
				result = new byte[length + 1];
				Array.Copy(value, 0, result, 1, length);
				return result;
			}
			int skip = 0;
			while ((((length - skip) > 2) && ((value[skip] == 0) && ((value[skip + 1] & 255) < 128))))
			{
				skip++;
			}
			if (skip > 0)
			{
				result = new byte[(length - skip)];
				Array.Copy(value, skip, result, 0, result.Length);
			}
			return result;
		}

		/// <summary>
		/// Builds the DER SEQUENCE { INTEGER r, INTEGER s } after trimming both values with
		/// TrimSignedInteger. This is the inverse of TryParseDsaSignature.
		/// </summary>
		public static byte[] EncodeDsaSignature(byte[] r, byte[] s)
		{
			int pos = 0;
			byte[] result;
			r = TrimSignedInteger(r);
			s = TrimSignedInteger(s);
			// The four extra bytes are the tag and one-byte length of each INTEGER.
			int contentLength = r.Length + s.Length + 4;
			// A content length with bit 7 set needs the long form, 0x81 followed by one length
			// byte. For example, two 64-byte integers give 132, encoded as 30 81 84 in a 135-byte
			// result.
			if ((contentLength & 128) > 0)
			{
				result = new byte[contentLength + 3];
				result[pos++] = 48;
				result[pos++] = 129;
			}
			else
			{
				result = new byte[contentLength + 2];
				result[pos++] = 48;
			}
			result[pos++] = (byte)(contentLength & 255);
			result[pos++] = (byte)2;
			result[pos++] = (byte)(r.Length & 255);
			Array.Copy(r, 0, result, pos, r.Length);
			pos += r.Length;
			result[pos++] = (byte)2;
			result[pos++] = (byte)(s.Length & 255);
			Array.Copy(s, 0, result, pos, s.Length);
			return result;
		}

		public static bool IsWeakDesKey(byte[] key)
		{
			return IsWeakDesKeyAt(key, 0);
		}

		/// <summary>
		/// Returns true when the 8 bytes at key[offset] equal any of the 12 table rows exactly. The
		/// key must have at least offset + 8 bytes.
		/// </summary>
		public static bool IsWeakDesKeyAt(byte[] key, int offset)
		{
			byte[][] weakKeys = new byte[][]
			{
				new byte[8]
				{
					1,
					254,
					1,
					254,
					1,
					254,
					1,
					254
				},
				new byte[8]
				{
					254,
					1,
					254,
					1,
					254,
					1,
					254,
					1
				},
				new byte[8]
				{
					31,
					224,
					31,
					224,
					14,
					241,
					14,
					241
				},
				new byte[8]
				{
					224,
					31,
					224,
					31,
					241,
					14,
					241,
					14
				},
				new byte[8]
				{
					1,
					224,
					1,
					224,
					1,
					241,
					1,
					241
				},
				new byte[8]
				{
					224,
					1,
					224,
					1,
					241,
					1,
					241,
					1
				},
				new byte[8]
				{
					31,
					254,
					31,
					254,
					14,
					254,
					14,
					254
				},
				new byte[8]
				{
					254,
					31,
					254,
					31,
					254,
					14,
					254,
					14
				},
				new byte[8]
				{
					1,
					31,
					1,
					31,
					1,
					14,
					1,
					14
				},
				new byte[8]
				{
					31,
					1,
					31,
					1,
					14,
					1,
					14,
					1
				},
				new byte[8]
				{
					224,
					254,
					224,
					254,
					241,
					254,
					241,
					254
				},
				new byte[8]
				{
					254,
					224,
					254,
					224,
					254,
					241,
					254,
					241
				}
			};
			int row = 0;
			int col = 0;
			for (; row < weakKeys.Length; row++)
			{
				col = 0;
				for (; col < 8; col++)
				{
					if (weakKeys[row][col] != key[col + offset])
					{
						break;
					}
				}
				// col reaches 8 only when no byte of this row differed.
				if (col == 8)
				{
					return true;
				}
			}
			return false;
		}

		public static bool IsSemiWeakDesKey(byte[] key)
		{
			return IsSemiWeakDesKeyAt(key, 0);
		}

		/// <summary>
		/// Same exact 8-byte comparison as IsWeakDesKeyAt, against a 4-row table.
		/// </summary>
		public static bool IsSemiWeakDesKeyAt(byte[] key, int offset)
		{
			byte[][] semiWeakKeys = new byte[][]
			{
				new byte[8]
				{
					1,
					1,
					1,
					1,
					1,
					1,
					1,
					1
				},
				new byte[8]
				{
					254,
					254,
					254,
					254,
					254,
					254,
					254,
					254
				},
				new byte[8]
				{
					31,
					31,
					31,
					31,
					14,
					14,
					14,
					14
				},
				new byte[8]
				{
					224,
					224,
					224,
					224,
					241,
					241,
					241,
					241
				}
			};
			int row = 0;
			int col = 0;
			for (; row < semiWeakKeys.Length; row++)
			{
				col = 0;
				for (; col < 8; col++)
				{
					if (semiWeakKeys[row][col] != key[col + offset])
					{
						break;
					}
				}
				if (col == 8)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finds the first value that the generator yields in [min, max], congruent to residue
		/// modulo modulus, that passes IsProbablePrime(20). Returns null if there is none.
		/// </summary>
		private static BigNumber FindPrimeInRange(BigNumber min, BigNumber max, BigNumber residue, BigNumber modulus)
		{
			BigNumber gcd = residue.Gcd(modulus), two = BigNumber.ValueOf(2);
			// Every number in the class is a multiple of the gcd, so when it is not 1 the gcd
			// itself is returned if it lies in range, and null otherwise.
			if (!gcd.Equals(BigNumber.One))
			{
				if (((min.CompareTo(gcd) <= 0) && (gcd.CompareTo(max) <= 0)))
				{
					return gcd;
				}
				return null;
			}
			// An odd modulus is doubled so that only odd members are searched. For residue 5 and
			// modulus 9, (1 - 5) mod 2 is 0, so the call recurses with residue 5 and modulus 18.
			if (modulus.TestBit(0))
			{
				return FindPrimeInRange(min, max, BigNumber.One.Subtract(residue).Mod(two).Multiply(modulus).Add(residue), modulus.Multiply(two));
			}
			// Raises min to the first value at or above it in the residue class. For min 100,
			// residue 13 and modulus 18, (13 - 100) mod 18 is 3, giving 103.
			min = residue.Subtract(min).Mod(modulus).Add(min);
			if (min.CompareTo(max) == 1)
			{
				return null;
			}
			PrimeCandidateGenerator generator = new PrimeCandidateGenerator(min, max, modulus);
			BigNumber candidate = generator.NextCandidate();
			while (candidate != null)
			{
				if (candidate.IsProbablePrime(20))
				{
					return candidate;
				}
				candidate = generator.NextCandidate();
			}
			return null;
		}

		/// <summary>
		/// Resizes the DSA fields to fixed widths derived from P, before they are imported into
		/// DSACryptoServiceProvider. For example, a 129-byte P with a leading zero gives (1032 + 8)
		/// / 64 * 64 = 1024 bits, so P, G and Y become 128 bytes.
		/// </summary>
		public static void NormalizeDsaParameters(ref DSAParameters parameters)
		{
			int keyBits = ((parameters.P.Length * 8 + 8) / 64) * 64;
			parameters.Y = ResizeBytes(keyBits / 8, parameters.Y);
			parameters.G = ResizeBytes(keyBits / 8, parameters.G);
			parameters.P = ResizeBytes(keyBits / 8, parameters.P);
			int qBits;
			// Q and X width: 160 bits below 2048-bit keys, 256 bits from 3072 bits up. In between
			// it is 256 when Q already has 31 to 33 bytes and 224 otherwise.
			if (keyBits < 2048)
			{
				qBits = 160;
			}
			else if (keyBits < 3072)
			{
				if (parameters.Q.Length <= 33 && parameters.Q.Length >= 31)
				{
					qBits = 256;
				}
				else
				{
					qBits = 224;
				}
			}
			else
			{
				qBits = 256;
			}
			parameters.Q = ResizeBytes(qBits / 8, parameters.Q);
			parameters.X = ResizeBytes(qBits / 8, parameters.X);
		}

		/// <summary>
		/// Resizes the RSA fields to the key size from CryptoEngine.GetRsaKeySizeBits: Modulus and
		/// D to the full width, the prime and CRT values to half. A 2048-bit key gives 256 and 128
		/// bytes. Parameters without a modulus are left alone.
		/// </summary>
		public static void NormalizeRsaParameters(ref RSAParameters parameters)
		{
			if (parameters.Modulus == null)
			{
				return;
			}
			int keyBits = CryptoEngine.GetRsaKeySizeBits(parameters);
			parameters.Modulus = ResizeBytes(keyBits / 8, parameters.Modulus);
			parameters.D = ResizeBytes(keyBits / 8, parameters.D);
			parameters.P = ResizeBytes(keyBits / 16, parameters.P);
			parameters.Q = ResizeBytes(keyBits / 16, parameters.Q);
			parameters.DQ = ResizeBytes(keyBits / 16, parameters.DQ);
			parameters.InverseQ = ResizeBytes(keyBits / 16, parameters.InverseQ);
			parameters.DP = ResizeBytes(keyBits / 16, parameters.DP);
		}

		/// <summary>
		/// Left-pads data with zero bytes, or drops leading bytes, until it is size bytes long. For
		/// example, size 4 with 01 02 gives 00 00 01 02, and size 2 with 00 01 02 gives 01 02. Null
		/// passes through, and the same array is returned when the length already matches.
		/// </summary>
		public static byte[] ResizeBytes(int size, byte[] data)
		{
			if (data == null)
			{
				return null;
			}
			int difference = size - data.Length;
			if (difference != 0)
			{
				byte[] result = new byte[data.Length + difference];
				if (difference > 0)
				{
					Array.Copy(data, 0, result, difference, data.Length);
				}
				else
				{
					Array.Copy(data, -(difference), result, 0, result.Length);
				}
				return result;
			}
			return data;
		}

		public static int GetMinSize(KeySizes sizes)
		{
			return sizes.MinSize;
		}

		public static int GetMaxSize(KeySizes sizes)
		{
			return sizes.MaxSize;
		}

		public static int GetSkipSize(KeySizes sizes)
		{
			return sizes.SkipSize;
		}

		/// <summary>
		/// True when any entry admits keySize. An empty array gives false.
		/// </summary>
		public static bool IsValidKeySize(KeySizes[] legalSizes, int keySize)
		{
			for (int i = 0; i < legalSizes.Length; i++)
			{
				KeySizes sizes = legalSizes[i];
				// The size must lie in [min, max] and sit a whole number of steps above min. A
				// step of 0 allows only min itself. With min 128, max 256 and step 64, 192 passes
				// and 160 fails.
				if (keySize >= GetMinSize(sizes) && keySize <= GetMaxSize(sizes) && (GetSkipSize(sizes) == 0 ? keySize == GetMinSize(sizes) : (keySize - GetMinSize(sizes)) % GetSkipSize(sizes) == 0))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Always throws. The message shows the smallest MinSize, the largest MaxSize and the first
		/// nonzero SkipSize across all entries, with 0 meaning not yet set.
		/// </summary>
		public static void ThrowInvalidKeySize(KeySizes[] legalSizes)
		{
			int minSize = 0, maxSize = 0, skipSize = 0;
			for (int i = 0; i < legalSizes.Length; i++)
			{
				KeySizes sizes = legalSizes[i];
				if ((minSize == 0) || (GetMinSize(sizes) < minSize))
				{
					minSize = GetMinSize(sizes);
				}
				if ((maxSize == 0) || (GetMaxSize(sizes) > maxSize))
				{
					maxSize = GetMaxSize(sizes);
				}
				if (skipSize == 0)
				{
					skipSize = GetSkipSize(sizes);
				}
			}
			throw new CryptographicException("Invalid key size: must be a multiple of " + skipSize.ToString() + " bits between " + minSize.ToString() + " and " + maxSize.ToString() + ".");
		}

		/// <summary>
		/// Logical right shift that fills with zeros. For example, -16 shifted by 28 gives 15. C#
		/// masks the shift count to 5 bits here and to 6 bits for long.
		/// </summary>
		public static int UnsignedShiftInt(int value, int shift)
		{
			return (int)((uint)value >> shift);
		}

		public static long UnsignedShiftLong(long value, int shift)
		{
			return (long)((ulong)value >> shift);
		}

		public static void SetCipherMode(SymmetricAlgorithm algorithm, CipherMode mode)
		{
			algorithm.Mode = mode;
		}

		public static CipherMode GetCipherMode(SymmetricAlgorithm algorithm)
		{
			return algorithm.Mode;
		}

		public static void SetPaddingMode(SymmetricAlgorithm algorithm, PaddingMode padding)
		{
			algorithm.Padding = padding;
		}

		public static PaddingMode GetPaddingMode(SymmetricAlgorithm algorithm)
		{
			return algorithm.Padding;
		}

		/// <summary>
		/// An ExtendedSymmetricAlgorithm takes the IV through its own SetIV. Other algorithms take
		/// it through the IV property, as SetKey does for keys.
		/// </summary>
		public static void SetIv(SymmetricAlgorithm algorithm, byte[] iv)
		{
			if (algorithm is ExtendedSymmetricAlgorithm)
			{
				((ExtendedSymmetricAlgorithm)algorithm).SetIV(iv);
			}
			else
			{
				algorithm.IV = iv;
			}
		}

		public static byte[] GetIv(SymmetricAlgorithm algorithm)
		{
			return algorithm.IV;
		}

		public static void SetKey(SymmetricAlgorithm algorithm, byte[] key)
		{
			if (algorithm is ExtendedSymmetricAlgorithm)
			{
				((ExtendedSymmetricAlgorithm)algorithm).SetKey(key);
			}
			else
			{
				algorithm.Key = key;
			}
		}

		public static byte[] GetKey(SymmetricAlgorithm algorithm)
		{
			return algorithm.Key;
		}

		public static void SetKeySize(SymmetricAlgorithm algorithm, int keySize)
		{
			algorithm.KeySize = keySize;
		}

		public static int GetKeySize(SymmetricAlgorithm algorithm)
		{
			return algorithm.KeySize;
		}

		public static int GetBlockSize(SymmetricAlgorithm algorithm)
		{
			return algorithm.BlockSize;
		}

		public static int GetFeedbackSize(SymmetricAlgorithm algorithm)
		{
			return algorithm.FeedbackSize;
		}

		/// <summary>
		/// Crypto service providers are replaced by a new instance of the requested size, which is
		/// why the argument is passed by ref. Any key held by the old instance is not carried over.
		/// Other algorithms just get their KeySize set.
		/// </summary>
		public static void SetAsymmetricKeySize(ref AsymmetricAlgorithm algorithm, int keySize)
		{
			if (algorithm is RSACryptoServiceProvider)
			{
				algorithm = new RSACryptoServiceProvider(keySize);
			}
			else if (algorithm is DSACryptoServiceProvider)
			{
				algorithm = new DSACryptoServiceProvider(keySize);
			}
			else
			{
				algorithm.KeySize = keySize;
			}
		}

		public static int GetAsymmetricKeySize(AsymmetricAlgorithm algorithm)
		{
			return algorithm.KeySize;
		}

		/// <summary>
		/// Casts parameters to the type that matches the concrete algorithm, so a wrong type throws
		/// InvalidCastException. An unknown algorithm class throws CryptographicException.
		/// </summary>
		public static void ImportAsymmetricKey(AsymmetricAlgorithm algorithm, object parameters)
		{
			if (algorithm is RSACryptoServiceProvider)
			{
				((RSACryptoServiceProvider)algorithm).ImportParameters((RSAParameters)parameters);
			}
			else if (algorithm is DSACryptoServiceProvider)
			{
				((DSACryptoServiceProvider)algorithm).ImportParameters((DSAParameters)parameters);
			}
			else if (algorithm is EcDsaCng)
			{
				((EcDsaCng)algorithm).ImportEccParameters((EccCurveParams)parameters);
			}
			else if (algorithm is RsaManaged)
			{
				((RsaManaged)algorithm).ImportParameters((RSAParameters)parameters);
			}
			else if (algorithm is ManagedDsa)
			{
				((ManagedDsa)algorithm).ImportParameters((DSAParameters)parameters);
			}
			else if (algorithm is ElGamalCore)
			{
				((ElGamalCore)algorithm).ImportParameters((ElGamalKeyParameters)parameters);
			}
			else if (algorithm is EdDsaAlgorithm2)
			{
				((EdDsaAlgorithm2)algorithm).ImportParameters((EccCurveParams)parameters);
			}
			else
			{
				throw new CryptographicException("Invalid asymmetric algorithm");
			}
		}

		/// <summary>
		/// Mirrors ImportAsymmetricKey. The returned object's type depends on the algorithm class
		/// and can be passed back to ImportAsymmetricKey.
		/// </summary>
		public static object ExportAsymmetricKey(AsymmetricAlgorithm algorithm, bool includePrivate)
		{
			if (algorithm is RSACryptoServiceProvider)
			{
				return ((RSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
			}
			else if (algorithm is DSACryptoServiceProvider)
			{
				return ((DSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
			}
			else if (algorithm is EcDsaCng)
			{
				return ((EcDsaCng)algorithm).CloneKeyParameters(includePrivate);
			}
			else if (algorithm is RsaManaged)
			{
				return ((RsaManaged)algorithm).ExportParameters(includePrivate);
			}
			else if (algorithm is ManagedDsa)
			{
				return ((ManagedDsa)algorithm).ExportParameters(includePrivate);
			}
			else if (algorithm is ElGamalCore)
			{
				return ((ElGamalCore)algorithm).ExportParameters(includePrivate);
			}
			else if (algorithm is EdDsaAlgorithm2)
			{
				return ((EdDsaAlgorithm2)algorithm).ExportCopy(includePrivate);
			}
			else
			{
				throw new CryptographicException("Invalid asymmetric algorithm");
			}
		}

		public static int GetOutputBlockSize(ICryptoTransform transform)
		{
			return transform.OutputBlockSize;
		}

		public static int GetInputBlockSize(ICryptoTransform transform)
		{
			return transform.InputBlockSize;
		}

		public static int GetHashSize(HashAlgorithm algorithm)
		{
			return algorithm.HashSize;
		}

		/// <summary>
		/// Digest length in bits for a hash or HMAC name, compared after invariant lower-casing. It
		/// returns -1 for unknown names; md5sha1 is 128 + 160 = 288.
		/// </summary>
		public static int GetHashDigestBits(string name)
		{
			name = name.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("sha1"))
			{
				return 160;
			}
			else if (name.Equals("sha256") || name.Equals("sha-256"))
			{
				return 256;
			}
			else if (name.Equals("sha224") || name.Equals("sha-224"))
			{
				return 224;
			}
			else if (name.Equals("sha384") || name.Equals("sha-384"))
			{
				return 384;
			}
			else if (name.Equals("sha512") || name.Equals("sha-512"))
			{
				return 512;
			}
			else if (name.Equals("sha512_224"))
			{
				return 224;
			}
			else if (name.Equals("sha512_256"))
			{
				return 256;
			}
			else if (name.Equals("md2") || name.Equals("md4") || name.Equals("md5"))
			{
				return 128;
			}
			else if (name.Equals("ripemd160") || name.Equals("hmacripemd160"))
			{
				return 160;
			}
			else if (name.Equals("md5sha1"))
			{
				return 288;
			}
			else if (name.Equals("hmacmd5"))
			{
				return 128;
			}
			else if (name.Equals("hmacsha1"))
			{
				return 160;
			}
			else if (name.Equals("hmacsha256"))
			{
				return 256;
			}
			else if (name.Equals("hmacsha384"))
			{
				return 384;
			}
			else if (name.Equals("hmacsha512"))
			{
				return 512;
			}
			else if (name.Equals("hmacsha224"))
			{
				return 224;
			}
			else if (name.Equals("sha3_224"))
			{
				return 224;
			}
			else if (name.Equals("sha3_256"))
			{
				return 256;
			}
			else if (name.Equals("sha3_384"))
			{
				return 384;
			}
			else if (name.Equals("sha3_512"))
			{
				return 512;
			}
			else
			{
				return -1;
			}
		}

		public static byte[] GetHashValue(HashAlgorithm algorithm)
		{
			return algorithm.Hash;
		}

		public static void SetHmacKey(KeyedHashAlgorithm algorithm, byte[] key)
		{
			algorithm.Key = key;
		}

		public static byte[] GetHmacKey(KeyedHashAlgorithm algorithm)
		{
			return algorithm.Key;
		}

		/// <summary>
		/// curveId is given to EcDsaCng when the FIPS provider is active and to EdDsaAlgorithm2
		/// otherwise. An algorithm of any other class throws InvalidCastException.
		/// </summary>
		public static void SetKeySizeWithProvider(AsymmetricAlgorithm algorithm, int curveId)
		{
			if (CryptoProviderBase.IsFipsProviderActive())
			{
				((EcDsaCng)algorithm).SetCurveId(curveId);
			}
			else
			{
				((EdDsaAlgorithm2)algorithm).SetCurveId(curveId);
			}
		}

		/// <summary>
		/// Ordinal comparison, so the result does not depend on the current culture.
		/// </summary>
		public static bool EqualsIgnoreCase(string first, string second)
		{
			return String.Compare(first, second, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// Type.GetType without throwOnError returns null when the type cannot be loaded.
		/// </summary>
		public static Type GetAesProviderType()
		{
			return Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		}

		/// <summary>
		/// Only the base cipher name in group 1 reaches the provider, so key-size and mode suffixes
		/// in name do not affect the result. Names that do not match throw CryptographicException.
		/// </summary>
		public static SymmetricAlgorithm CreateSymmetricAlgorithm(string name)
		{
			CipherSpec spec = AlgorithmPattern.Match(name);
			if (spec.Success())
			{
				return CryptoProviderBase.GetDefaultProvider().CreateSymmetricAlgorithm(spec.Group(1));
			}
			else
			{
				throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
			}
		}

		/// <summary>
		/// Same as CreateSymmetricAlgorithm, but the provider comes from
		/// CryptoProviderBase.CreateProvider(providerType) instead of the default one.
		/// </summary>
		public static SymmetricAlgorithm CreateSymmetricAlgorithmWithFeedback(string name, int providerType)
		{
			CipherSpec spec = AlgorithmPattern.Match(name);
			if (spec.Success())
			{
				return CryptoProviderBase.CreateProvider(providerType).CreateSymmetricAlgorithm(spec.Group(1));
			}
			else
			{
				throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
			}
		}

		/// <summary>
		/// Creates a keyed encryptor or decryptor. The key and IV are set first, then FeedbackSize
		/// only when feedbackSize is positive (otherwise the algorithm's default stays), then mode
		/// and padding.
		/// </summary>
		public static ICryptoTransform CreateSymmetricTransform(string name, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize, bool encrypt)
		{
			SymmetricAlgorithm algorithm = CreateSymmetricAlgorithm(name);
			SetKey(algorithm, key);
			SetIv(algorithm, iv);
			if (feedbackSize > 0)
			{
				algorithm.FeedbackSize = feedbackSize;
			}
			SetCipherMode(algorithm, mode);
			SetPaddingMode(algorithm, padding);
			if (encrypt)
			{
				return algorithm.CreateEncryptor();
			}
			return algorithm.CreateDecryptor();
		}

		public static RandomNumberGenerator CreateRandomGenerator()
		{
			// An RngAlgorithm setting of 2 asks the provider for "hash_drbg"; any other value asks
			// for "RNG".
			return CryptoProviderBase.GetDefaultProvider().CreateRandomGenerator(SecurityProviderBase.RngAlgorithm == 2 ? "hash_drbg" : "RNG");
		}

		/// <summary>
		/// A CryptographicException while creating the generator is swallowed and null is returned.
		/// </summary>
		public static RandomNumberGenerator GetDefaultRandomGenerator()
		{
			RandomNumberGenerator generator = null;
			try
			{
				generator = CreateRandomGenerator();
			}
			catch (CryptographicException)
			{
			}
			return generator;
		}

		public static RandomSource CreateRandomSource(string name)
		{
			return new RandomSource();
		}

		public static HashAlgorithm CreateHashAlgorithm(string name)
		{
			return CryptoProviderBase.GetDefaultProvider().CreateHashAlgorithm(name);
		}

		public static HashAlgorithm CreateHashAlgorithmWithSize(string name, int providerType)
		{
			return CryptoProviderBase.CreateProvider(providerType).CreateHashAlgorithm(name);
		}

		public static HashAlgorithm CreateHashAlgorithmByName(string name)
		{
			return CryptoProviderBase.GetDefaultProvider().CreateTlsHashAlgorithm(name);
		}

		public static byte[] ComputeHashSegment(string name, byte[] data, int offset, int count)
		{
			return CreateHashAlgorithm(name).ComputeHash(data, offset, count);
		}

		public static byte[] ComputeHash2(string name, byte[] data)
		{
			return ComputeHashSegment(name, data, 0, data.Length);
		}

		public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name)
		{
			return CryptoProviderBase.GetDefaultProvider().CreateKeyedHashAlgorithm(name);
		}

		public static KeyedHashAlgorithm CreateKeyedHashAlgorithmByFlag(string name, bool flag)
		{
			return CryptoProviderBase.CreateProvider(flag ? 2 : 1).CreateKeyedHashAlgorithm(name);
		}

		public static byte[] ComputeHmac(string name, byte[] key, byte[] data)
		{
			return ComputeHmacSegment(name, key, data, 0, data.Length);
		}

		public static byte[] ComputeHmacSegment(string name, byte[] key, byte[] data, int offset, int count)
		{
			KeyedHashAlgorithm hmac = CreateKeyedHashAlgorithm(name);
			SetHmacKey(hmac, key);
			return ((HashAlgorithm)hmac).ComputeHash(data, offset, count);
		}

		public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name)
		{
			return CryptoProviderBase.GetDefaultProvider().CreateAsymmetricAlgorithm(name);
		}

		public static AsymmetricAlgorithm CreateAsymmetricAlgorithmWithSize(string name, int providerType)
		{
			return CryptoProviderBase.CreateProvider(providerType).CreateAsymmetricAlgorithm(name);
		}

		public static byte[] GenerateRandomBytes(int count)
		{
			byte[] result = new byte[count];
			FillRandomBytesDefault(result, 0, count);
			return result;
		}

		public static byte[] GenerateRandomBytesFrom(RandomNumberGenerator generator, int count)
		{
			byte[] result = new byte[count];
			FillRandomBytesCore(generator, result, 0, count);
			return result;
		}

		public static void FillRandomBytes(byte[] buffer)
		{
			FillRandomBytesDefault(buffer, 0, buffer.Length);
		}

		public static void FillRandomBytesFrom(RandomNumberGenerator generator, byte[] buffer)
		{
			FillRandomBytesCore(generator, buffer, 0, buffer.Length);
		}

		/// <summary>
		/// A new default generator is created on every call.
		/// </summary>
		public static void FillRandomBytesDefault(byte[] buffer, int offset, int count)
		{
			var generator = GetDefaultRandomGenerator();
			FillRandomBytesCore(generator, buffer, offset, count);
		}

		/// <summary>
		/// count is clamped to the room left after offset.
		/// </summary>
		public static void FillRandomBytesCore(RandomNumberGenerator generator, byte[] buffer, int offset, int count)
		{
			// Only buffer[offset, offset + count) is overwritten. An offset past the end makes
			// count negative, and the allocation throws.
			count = Math.Min(count, buffer.Length - offset);
			byte[] random = new byte[count];
			generator.GetBytes(random);
			Array.Copy(random, 0, buffer, offset, count);
		}

		public static byte[] SignData(object key, byte[] data, string hashAlgorithm)
		{
			return SignDataCore(key, data, hashAlgorithm, false);
		}

		/// <summary>
		/// An Edwards-curve key with no hash name is signed as pure EdDSA over the whole message.
		/// Every other key has data hashed with hashAlgorithm first and the hash passed to
		/// SignHashCore. A provider that returns the CNG class for EdDSA causes a PdfException.
		/// </summary>
		public static byte[] SignDataCore(object key, byte[] data, string hashAlgorithm, bool usePss)
		{
			byte[] hash;
			if (key is EccCurveParams)
			{
				EccCurveParams eccKey = (EccCurveParams)key;
				if ((eccKey.IsEdwardsCurve() && StringUtil.IsNullOrEmpty(hashAlgorithm)))
				{
					AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
					if ((algorithm is EcDsaCng))
					{
						throw new PdfException("EdDSA is not available in CNG.");
					}
					EdDsaAlgorithm2 edDsa = (EdDsaAlgorithm2)algorithm;
					edDsa.ImportParameters(eccKey);
					return edDsa.SignData(data);
				}
			}
			hash = CreateHashAlgorithm(hashAlgorithm).ComputeHash(data);
			return SignHashCore(key, hash, hashAlgorithm, usePss);
		}

		public static byte[] SignHash(object key, byte[] hash, string hashAlgorithm)
		{
			return SignHashCore(key, hash, hashAlgorithm, false);
		}

		/// <summary>
		/// Uses hashAlgorithm as the MGF hash too and passes -1 as the salt length.
		/// </summary>
		public static byte[] SignHashCore(object key, byte[] hash, string hashAlgorithm, bool usePss)
		{
			return SignHashInternal(key, hash, hashAlgorithm, usePss, hashAlgorithm, -1, false, true);
		}

		public static byte[] SignHashWithOptions(object key, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool flag)
		{
			return SignHashInternal(key, hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, flag, true);
		}

		public static bool VerifyData(object key, byte[] signature, byte[] data, string hashAlgorithm)
		{
			return VerifyDataCore(key, signature, data, hashAlgorithm, false);
		}

		/// <summary>
		/// Mirrors SignDataCore for verification. A CryptographicException anywhere inside yields
		/// false, and other exception types propagate.
		/// </summary>
		public static bool VerifyDataCore(object key, byte[] signature, byte[] data, string hashAlgorithm, bool usePss)
		{
			byte[] hash;
			try
			{
				if (key is EccCurveParams)
				{
					EccCurveParams eccKey = (EccCurveParams)key;
					if ((eccKey.IsEdwardsCurve() && StringUtil.IsNullOrEmpty(hashAlgorithm)))
					{
						AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
						if ((algorithm is EcDsaCng))
						{
							throw new PdfException("EdDSA is not available in CNG.");
						}
						EdDsaAlgorithm2 edDsa = (EdDsaAlgorithm2)algorithm;
						edDsa.ImportParameters(eccKey);
						return edDsa.VerifyData(data, signature);
					}
				}
				hash = CreateHashAlgorithm(hashAlgorithm).ComputeHash(data);
				return VerifyHashWithOptions(key, signature, hash, hashAlgorithm, usePss, hashAlgorithm, -1);
			}
			catch (CryptographicException)
			{
			}
			return false;
		}

		public static bool VerifyHash(object key, byte[] signature, byte[] hash, string hashAlgorithm)
		{
			return VerifyHashCore(key, signature, hash, hashAlgorithm, false, hashAlgorithm, -1, true);
		}

		public static bool VerifyHashWithOptions(object key, byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength)
		{
			return VerifyHashCore(key, signature, hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, true);
		}

		/// <summary>
		/// Chooses the verifier by key type. RSAParameters go to RSA, EccCurveParams to ECDSA, and
		/// any other key is cast to DSAParameters, which throws InvalidCastException if it is not
		/// one. The RSA and DSA provider classes receive only the hash and its name; the managed
		/// classes also receive the PSS, MGF and salt options.
		/// </summary>
		public static bool VerifyHashCore(object key, byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool strict)
		{
			try
			{
				if (key is RSAParameters)
				{
					AsymmetricAlgorithm rsaAlgorithm = CreateAsymmetricAlgorithm("RSA");
					if ((rsaAlgorithm is RSACryptoServiceProvider))
					{
						RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)rsaAlgorithm;
						RSAParameters rsaParameters = (RSAParameters)key;
						NormalizeRsaParameters(ref rsaParameters);
						rsaProvider.ImportParameters(rsaParameters);
						// Left-pads the signature to the modulus length, so a signature with its
						// leading zero bytes stripped still has the full width.
						byte[] paddedSignature = ResizeBytes(rsaParameters.Modulus.Length, signature);
						return rsaProvider.VerifyHash(hash, hashAlgorithm, paddedSignature);
					}
					else
					{
						RsaManaged rsaManaged = ((RsaManaged)rsaAlgorithm);
						rsaManaged.ImportParameters((RSAParameters)key);
						return rsaManaged.VerifyHashCore(hash, hashAlgorithm, signature, usePss, mgfHashAlgorithm, saltLength, strict);
					}
				}
				if (key is EccCurveParams)
				{
					AsymmetricAlgorithm ecAlgorithm = CreateAsymmetricAlgorithm("ECDSA");
					if ((ecAlgorithm is EcDsaCng))
					{
						EcDsaCng ecDsaCng = (EcDsaCng)ecAlgorithm;
						ecDsaCng.ImportEccParameters((EccCurveParams)key);
						return ecDsaCng.VerifyHashCore(hash, signature);
					}
					else
					{
						EdDsaAlgorithm2 ecManaged = (EdDsaAlgorithm2)ecAlgorithm;
						ecManaged.ImportParameters((EccCurveParams)key);
						return ecManaged.VerifyHash(hash, signature);
					}
				}
				AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm("DSA");
				if ((dsaAlgorithm is DSACryptoServiceProvider))
				{
					DSACryptoServiceProvider dsaProvider = (DSACryptoServiceProvider)dsaAlgorithm;
					DSAParameters dsaParameters = (DSAParameters)key;
					NormalizeDsaParameters(ref dsaParameters);
					dsaProvider.ImportParameters(dsaParameters);
					// The DSA provider expects r and s each at Q's width, side by side; with a
					// 20-byte Q the signature is padded to 40 bytes.
					byte[] paddedSignature = ResizeBytes(dsaParameters.Q.Length * 2, signature);
					return dsaProvider.VerifyHash(hash, hashAlgorithm, paddedSignature);
				}
				else
				{
					ManagedDsa dsaManaged = (ManagedDsa)dsaAlgorithm;
					dsaManaged.ImportParameters((DSAParameters)key);
					return dsaManaged.VerifyHashNamed(hash, hashAlgorithm, signature);
				}
			}
			catch (CryptographicException)
			{
			}
			return false;
		}

		public static byte[] EncryptPublic(object key, byte[] data, bool useOaep)
		{
			return EncryptPublicCore(key, data, useOaep, null, null, null);
		}

		/// <summary>
		/// Only RSA keys can encrypt. A provider-class RSA uses only the OAEP flag, and the managed
		/// class also receives label, options and hash name. DSA and EC keys throw, with the
		/// algorithm name in the message.
		/// </summary>
		public static byte[] EncryptPublicCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashAlgorithm)
		{
			string algorithmName = "UNKNOWN";
			if (key is RSAParameters)
			{
				algorithmName = "RSA";
				AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
				if ((algorithm is RSACryptoServiceProvider))
				{
					RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)algorithm;
					RSAParameters rsaParameters = (RSAParameters)key;
					NormalizeRsaParameters(ref rsaParameters);
					rsaProvider.ImportParameters(rsaParameters);
					return rsaProvider.Encrypt(data, useOaep);
				}
				else
				{
					RsaManaged rsaManaged = (RsaManaged)algorithm;
					rsaManaged.ImportParameters((RSAParameters)key);
					return rsaManaged.EncryptCore(data, useOaep, label, options, hashAlgorithm);
				}
			}
			else if (key is DSAParameters)
			{
				algorithmName = "DSA";
			}
			else if ((key is EccCurveParams))
			{
				// Ed25519 and Ed448 keys are reported as EdDSA, other curves as ECDSA.
				algorithmName = ((EccCurveParams)key).IsEd25519() ? "EdDSA" : ((EccCurveParams)key).IsEd448() ? "EdDSA" : "ECDSA";
			}
			throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data encryption.");
		}

		public static byte[] DecryptPublic(object key, byte[] data, bool useOaep)
		{
			return DecryptPublicCore(key, data, useOaep, null, null, null);
		}

		/// <summary>
		/// Mirrors EncryptPublicCore for decryption, except that EC keys are reported as UNKNOWN.
		/// </summary>
		public static byte[] DecryptPublicCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashAlgorithm)
		{
			string algorithmName = "UNKNOWN";
			if (key is RSAParameters)
			{
				algorithmName = "RSA";
				AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
				if ((algorithm is RSACryptoServiceProvider))
				{
					RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)algorithm;
					RSAParameters rsaParameters = (RSAParameters)key;
					NormalizeRsaParameters(ref rsaParameters);
					rsaProvider.ImportParameters(rsaParameters);
					return rsaProvider.Decrypt(data, useOaep);
				}
				else
				{
					RsaManaged rsaManaged = (RsaManaged)algorithm;
					rsaManaged.ImportParameters((RSAParameters)key);
					return rsaManaged.DecryptCore(data, useOaep, label, options, hashAlgorithm);
				}
			}
			else if (key is DSAParameters)
			{
				algorithmName = "DSA";
			}
			throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data decryption.");
		}

		/// <summary>
		/// keyLength is in bytes. The managed derivation takes bits, so 32 bytes are requested as
		/// 256.
		/// </summary>
		public static byte[] DeriveKeyPbkdf2(int iterations, string hashAlgorithm, byte[] password, byte[] salt, int keyLength)
		{
			if (CryptoProviderBase.IsFipsProviderActive())
			{
				return DeriveKeyPbkdf2Fips(iterations, hashAlgorithm, password, salt, keyLength);
			}
			else
			{
				Pbkdf2KeyDerivation derivation = new Pbkdf2KeyDerivation();
				derivation.SetHashAlgorithmName(hashAlgorithm);
				derivation.SetKeyLength(keyLength * 8);
				derivation.SetPassword(password);
				derivation.SetIterationCount(iterations);
				derivation.SetSalt(salt);
				return derivation.DeriveKey();
			}
		}

		/// <summary>
		/// In FIPS mode the salt must be at least 16 bytes and the platform must be Windows;
		/// otherwise CryptographicException is thrown.
		/// </summary>
		private static byte[] DeriveKeyPbkdf2Fips(int iterations, string hashAlgorithm, byte[] password, byte[] salt, int keyLength)
		{
			if (salt.Length < 16)
			{
				throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length.ToString() + " bytes.");
			}
			if (SecurityProviderBase.IsWindows())
			{
				return Pbkdf2Derivation.DerivePbkdf2Key(iterations, hashAlgorithm, password, salt, keyLength);
			}
			else
			{
				throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
			}
		}

		/// <summary>
		/// Hashes first, second and last in that order with the algorithm chosen by index. Indexes
		/// 0 to 6 are plain hashes and 7 to 11 are HMACs keyed with key; unknown indexes fall back
		/// to SHA1. For example, index 8 returns HMACSHA256 over first, second and last
		/// concatenated, keyed with key.
		/// </summary>
		public static byte[] ComputeHashByIndex(int index, byte[] first, byte[] second, byte[] last, byte[] key)
		{
			HashAlgorithm algorithm;
			switch (index)
			{
				case 0:
					algorithm = CreateHashAlgorithm("SHA1");
					break;
				case 7:
					algorithm = CreateKeyedHashAlgorithm("HMACSHA1");
					break;
				case 1:
					algorithm = CreateHashAlgorithm("SHA256");
					break;
				case 8:
					algorithm = CreateKeyedHashAlgorithm("HMACSHA256");
					break;
				case 2:
					algorithm = CreateHashAlgorithm("SHA384");
					break;
				case 9:
					algorithm = CreateKeyedHashAlgorithm("HMACSHA384");
					break;
				case 3:
					algorithm = CreateHashAlgorithm("SHA512");
					break;
				case 10:
					algorithm = CreateKeyedHashAlgorithm("HMACSHA512");
					break;
				case 4:
					algorithm = CreateHashAlgorithm("MD2");
					break;
				case 5:
					algorithm = CreateHashAlgorithm("MD4");
					break;
				case 6:
					algorithm = CreateHashAlgorithm("MD5");
					break;
				case 11:
					algorithm = CreateKeyedHashAlgorithm("HMACMD5");
					break;
				default:
					algorithm = CreateHashAlgorithm("SHA1");
					break;
			}
			if (index >= 7 && index <= 11)
			{
				((KeyedHashAlgorithm)algorithm).Key = key;
			}
			// Hash is read only after TransformFinalBlock has finished the computation.
			algorithm.TransformBlock(first, 0, first.Length, first, 0);
			algorithm.TransformBlock(second, 0, second.Length, second, 0);
			algorithm.TransformFinalBlock(last, 0, last.Length);
			return GetHashValue(algorithm);
		}

		/// <summary>
		/// Both keys must be on the same curve. With the FIPS-compliant API the secret comes from
		/// EcDsaCng.DeriveKey; otherwise it comes from the managed scalar computation on the
		/// private key.
		/// </summary>
		public static byte[] ComputeSharedSecret(EccCurveParams privateKey, EccCurveParams publicKey)
		{
			if (privateKey == null)
			{
				throw new CryptographicException("Private key is missing. Should not happen.");
			}
			if (privateKey.CurveId != publicKey.CurveId)
			{
				throw new CryptographicException("Not on the same curve. Should not happen.");
			}
			if (SecurityProviderBase.UseFipsCompliantApi)
			{
				EcDsaCng ecdh = new EcDsaCng();
				ecdh.ImportEccParameters(privateKey);
				return ecdh.DeriveKey(publicKey, 99, null, null, null);
			}
			else
			{
				return EdDsaAlgorithm2.ComputeSecretScalar(privateKey.GetPrivateKey(), publicKey, false);
			}
		}

		/// <summary>
		/// Creates a key pair on curveId and returns a copy of its parameters that includes the
		/// private part.
		/// </summary>
		public static object GenerateEcdhKey(int curveId)
		{
			AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("ecdh");
			if ((algorithm is EcDsaCng))
			{
				EcDsaCng ecDsaCng = (EcDsaCng)algorithm;
				ecDsaCng.SetCurveId(curveId);
				return ecDsaCng.CloneKeyParameters(true);
			}
			else
			{
				EdDsaAlgorithm2 ecManaged = (EdDsaAlgorithm2)algorithm;
				ecManaged.SetCurveId(curveId);
				return ecManaged.ExportCopy(true);
			}
		}

		public static byte[] ExportTrimmedBytes(BigNumber value)
		{
			return TrimLeadingZero(value.ToByteArray());
		}

		/// <summary>
		/// Removes at most one leading zero byte. For example, 00 FF 01 becomes FF 01, and an empty
		/// array throws.
		/// </summary>
		public static byte[] TrimLeadingZero(byte[] data)
		{
			if (data[0] == 0)
			{
				byte[] result = new byte[data.Length - 1];
				Array.Copy(data, 1, result, 0, result.Length);
				data = result;
			}
			return data;
		}

		public static byte[] ExportPaddedBytes(BigNumber value)
		{
			return PadSignByte(value.ToByteArray());
		}

		/// <summary>
		/// Adds a zero byte in front when the first byte's high bit is set, so the value reads as
		/// positive. For example, 80 01 becomes 00 80 01; unlike TrimSignedInteger this also
		/// applies to a single byte.
		/// </summary>
		public static byte[] PadSignByte(byte[] data)
		{
			if (data[0] > 127)
			{
				byte[] result = new byte[data.Length + 1];
				Array.Copy(data, 0, result, 1, data.Length);
				result[0] = 0;
				data = result;
			}
			return data;
		}
	}
}
