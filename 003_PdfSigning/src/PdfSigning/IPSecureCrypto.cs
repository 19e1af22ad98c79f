/*
 * Holds hash implementations for the .NET HashAlgorithm model. Sha512Digest gathers input into
 * 128-byte blocks and compresses each full block into eight 64-bit state words with an 80-round
 * schedule. To finish, it pads with a marker byte and a 128-bit bit count, then writes the state
 * out big-endian. The Keccak classes leave buffering and absorbing to PermutationHashBase; they
 * choose the rate and output size, pad the last partial block and squeeze output lanes
 * little-endian. The subclasses differ only in the values their constructors set.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning {

	internal class Sha512Digest : HashAlgorithm
	{
		/// <summary>
		/// Counts the bytes waiting in buffer. ProcessBlock resets it to 0, so between calls it
		/// stays in 0..127.
		/// </summary>
		private int bufferOffset;
		private const int BlockBytes = 128;
		/// <summary>
		/// Together with bitCountLow this forms a 128-bit count of message bits. The low word gains
		/// 8 per byte, and a wrap to 0 carries into the high word.
		/// </summary>
		private ulong bitCountHigh;
		private ulong bitCountLow;
		private bool finalized;
		/// <summary>
		/// Set once the 128-bit count wraps, after which HashCore takes no more bytes.
		/// </summary>
		private bool lengthOverflow;
		protected ulong[] State = new ulong[8];
		private byte[] buffer = new byte[128];

		public Sha512Digest()
		{
			HashSizeValue = 512;
			Initialize();
		}

		/// <summary>
		/// Copies everything that a later HashCore or HashFinal reads, so the target carries on
		/// hashing from the same point. The target's arrays are overwritten element by element, not
		/// replaced.
		/// </summary>
		protected void CopyStateTo(Sha512Digest target)
		{
			for (int i = 0; i < State.Length; i++)
			{
				target.State[i] = State[i];
			}

			target.bufferOffset = bufferOffset;

			for (int j = 0; j < buffer.Length; j++)
			{
				target.buffer[j] = buffer[j];
			}

			target.bitCountHigh = bitCountHigh;
			target.bitCountLow = bitCountLow;
			target.finalized = finalized;
			target.lengthOverflow = lengthOverflow;
		}

		public virtual object CreateCopy()
		{
			// The copy is always a plain Sha512Digest, so a subclass yields a base-type copy
			// unless it overrides CreateCopy.
			Sha512Digest copy = new Sha512Digest();
			CopyStateTo(copy);
			return copy;
		}

		public override void Initialize()
		{
			bitCountLow = 0;
			bitCountHigh = 0;
			bufferOffset = 0;
			State[0] = 0x6A09E667F3BCC908;
			State[1] = 0xBB67AE8584CAA73B;
			State[2] = 0x3C6EF372FE94F82B;
			State[3] = 0xA54FF53A5F1D36F1;
			State[4] = 0x510E527FADE682D1;
			State[5] = 0x9B05688C2B3E6C1F;
			State[6] = 0x1F83D9ABFB41BD6B;
			State[7] = 0x5BE0CD19137E2179;
			finalized = false;
			lengthOverflow = false;
		}

		private ulong RotateRight(ulong value, int bits)
		{
			return (value >> bits) | (value << (64 - bits));
		}

		protected override byte[] HashFinal()
		{
			// Padding runs once only. Afterwards the buffer and counts are cleared, and later
			// calls just reread State, giving the same digest until Initialize runs.
			if (!finalized)
			{
				PadMessage();

				for (int i = 0; i < buffer.Length; i++)
				{
					buffer[i] = 0;
				}

				bitCountLow = 0;
				bitCountHigh = 0;
				finalized = true;
			}

			HashValue = new byte[HashSizeValue / 8];

			for (int i = 0; i < HashValue.Length; i++)
			{
				// Writes each state word big-endian: i >> 3 picks the word and (7 - i mod 8) * 8
				// picks the shift. For example, i = 9 takes State[1] >> 48, the second-highest
				// byte of word 1.
				HashValue[i] = (byte)(State[i >> 3] >> ((7 - (i & 7)) << 3));
			}

			return HashValue;
		}

		protected override void HashCore(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// Each copied byte raises the bit count by 8. ProcessBlock runs as soon as 128 bytes
			// are waiting, and it also resets bufferOffset. A null array throws, but offset and
			// count are not range-checked here.
			while (count-- > 0 && !lengthOverflow)
			{
				buffer[bufferOffset++] = data[offset++];
				bitCountLow += 8;
				if (bitCountLow == 0)
				{
					bitCountHigh++;
					if (bitCountHigh == 0)
					{
						lengthOverflow = true;
					}
				}
				if (bufferOffset == BlockBytes)
				{
					ProcessBlock();
				}
			}
		}

		private void ProcessBlock()
		{
			ulong[] schedule = new ulong[80];
			ulong stateA, stateB, stateC, stateD, stateE, stateF, stateG, stateH, temp2, temp1, sigma0, maj, sigma1, choice;

			// Loads the 128-byte block as 16 big-endian 64-bit words. The masks keep only the byte
			// that each shift placed.
			for (int i = 0; i < 16; i++)
			{
				schedule[i] = (((ulong)buffer[(i * 8)]) << 56) & 0xFF00000000000000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 1]) << 48) & 0xFF000000000000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 2]) << 40) & 0xFF0000000000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 3]) << 32) & 0xFF00000000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 4]) << 24) & 0xFF000000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 5]) << 16) & 0xFF0000;
				schedule[i] |= (((ulong)buffer[(i * 8) + 6]) << 8) & 0xFF00;
				schedule[i] |= (ulong)(buffer[(i * 8) + 7] & 0xFF);
			}

			// Extends the schedule to 80 words, each built from the words 16, 15, 7 and 2 places
			// back; ulong additions wrap modulo 2^64.
			for (int i = 16; i < 80; i++)
			{
				sigma0 = RotateRight(schedule[i - 15], 1) ^ RotateRight(schedule[i - 15], 8) ^ (schedule[i - 15] >> 7);
				sigma1 = RotateRight(schedule[i - 2], 19) ^ RotateRight(schedule[i - 2], 61) ^ (schedule[i - 2] >> 6);
				schedule[i] = schedule[i - 16] + sigma0 + schedule[i - 7] + sigma1;
			}

			stateA = State[0];
			stateB = State[1];
			stateC = State[2];
			stateD = State[3];
			stateE = State[4];
			stateF = State[5];
			stateG = State[6];
			stateH = State[7];

			// Each round mixes the eight working variables with one schedule word and one
			// RoundConstants entry. The variables then shift down one place, with new values
			// entering at A and E.
			for (int j = 0; j < 80; j++)
			{
				sigma0 = RotateRight(stateA, 28) ^ RotateRight(stateA, 34) ^ RotateRight(stateA, 39);
				maj = (stateA & stateB) ^ (stateA & stateC) ^ (stateB & stateC);
				temp2 = sigma0 + maj;
				sigma1 = RotateRight(stateE, 14) ^ RotateRight(stateE, 18) ^ RotateRight(stateE, 41);
				choice = (stateE & stateF) ^ (~stateE & stateG);
				temp1 = stateH + sigma1 + choice + RoundConstants[j] + schedule[j];
				stateH = stateG;
				stateG = stateF;
				stateF = stateE;
				stateE = stateD + temp1;
				stateD = stateC;
				stateC = stateB;
				stateB = stateA;
				stateA = temp1 + temp2;
			}

			// Folds the working variables back into the chaining state. Clearing bufferOffset
			// makes HashCore refill the buffer from the start.
			State[0] += stateA;
			State[1] += stateB;
			State[2] += stateC;
			State[3] += stateD;
			State[4] += stateE;
			State[5] += stateF;
			State[6] += stateG;
			State[7] += stateH;
			bufferOffset = 0;
		}

		private void PadMessage()
		{
			// The marker byte plus 16 length bytes need 17 bytes, so data ending past offset 111
			// forces an extra block. For example, at offset 115 the marker goes at 115 and bytes
			// 116..127 become zeros. That block is compressed, then a fresh block is zeroed up to
			// 112.
			if (bufferOffset > 111)
			{
				// BlockBytes is 128, that is 0x80, written here as the single marker byte after
				// the data.
				buffer[bufferOffset++] = BlockBytes;
				while (bufferOffset < BlockBytes)
				{
					buffer[bufferOffset++] = 0;
				}

				ProcessBlock();
				while (bufferOffset < 112)
				{
					buffer[bufferOffset++] = 0;
				}
			}
			else
			{
				buffer[bufferOffset++] = BlockBytes;
				while (bufferOffset < 112)
				{
					buffer[bufferOffset++] = 0;
				}
			}

			// Stores the 128-bit bit count big-endian in the last 16 bytes. A 3-byte message
			// leaves bytes 112..126 zero and sets byte 127 to 24.
			buffer[112] = (byte)(bitCountHigh >> 56);
			buffer[113] = (byte)(bitCountHigh >> 48);
			buffer[114] = (byte)(bitCountHigh >> 40);
			buffer[115] = (byte)(bitCountHigh >> 32);
			buffer[116] = (byte)(bitCountHigh >> 24);
			buffer[117] = (byte)(bitCountHigh >> 16);
			buffer[118] = (byte)(bitCountHigh >> 8);
			buffer[119] = (byte)(bitCountHigh);
			buffer[120] = (byte)(bitCountLow >> 56);
			buffer[121] = (byte)(bitCountLow >> 48);
			buffer[122] = (byte)(bitCountLow >> 40);
			buffer[123] = (byte)(bitCountLow >> 32);
			buffer[124] = (byte)(bitCountLow >> 24);
			buffer[125] = (byte)(bitCountLow >> 16);
			buffer[126] = (byte)(bitCountLow >> 8);
			buffer[127] = (byte)(bitCountLow);
			ProcessBlock();
		}

		/// <summary>
		/// One 64-bit constant per round, indexed by the round number in ProcessBlock.
		/// </summary>
		public static ulong[] RoundConstants = new ulong[]
		{
			0x428A2F98D728AE22, 0x7137449123EF65CD, 0xB5C0FBCFEC4D3B2F, 0xE9B5DBA58189DBBC, 
			0x3956C25BF348B538, 0x59F111F1B605D019, 0x923F82A4AF194F9B, 0xAB1C5ED5DA6D8118,
			0xD807AA98A3030242, 0x12835B0145706FBE, 0x243185BE4EE4B28C, 0x550C7DC3D5FFB4E2,
			0x72BE5D74F27B896F, 0x80DEB1FE3B1696B1, 0x9BDC06A725C71235, 0xC19BF174CF692694,
			0xE49B69C19EF14AD2, 0xEFBE4786384F25E3, 0x0FC19DC68B8CD5B5, 0x240CA1CC77AC9C65,
			0x2DE92C6F592B0275, 0x4A7484AA6EA6E483, 0x5CB0A9DCBD41FBD4, 0x76F988DA831153B5,
			0x983E5152EE66DFAB, 0xA831C66D2DB43210, 0xB00327C898FB213F, 0xBF597FC7BEEF0EE4,
			0xC6E00BF33DA88FC2, 0xD5A79147930AA725, 0x06CA6351E003826F, 0x142929670A0E6E70,
			0x27B70A8546D22FFC, 0x2E1B21385C26C926, 0x4D2C6DFC5AC42AED, 0x53380D139D95B3DF,
			0x650A73548BAF63DE, 0x766A0ABB3C77B2A8, 0x81C2C92E47EDAEE6, 0x92722C851482353B,
			0xA2BFE8A14CF10364, 0xA81A664BBC423001, 0xC24B8B70D0F89791, 0xC76C51A30654BE30,
			0xD192E819D6EF5218, 0xD69906245565A910, 0xF40E35855771202A, 0x106AA07032BBD1B8,
			0x19A4C116B8D2D0C8, 0x1E376C085141AB53, 0x2748774CDF8EEB99, 0x34B0BCB5E19B48A8,
			0x391C0CB3C5C95A63, 0x4ED8AA4AE3418ACB, 0x5B9CCA4F7763E373, 0x682E6FF3D6B2B8A3,
			0x748F82EE5DEFB2FC, 0x78A5636F43172F60, 0x84C87814A1F0AB72, 0x8CC702081A6439EC,
			0x90BEFFFA23631E28, 0xA4506CEBDE82BDE9, 0xBEF9A3F7B2C67915, 0xC67178F2E372532B,
			0xCA273ECEEA26619C, 0xD186B8C721C0C207, 0xEADA7DD6CDE0EB1E, 0xF57D4F7FEE6ED178,
			0x06F067AA72176FBA, 0x0A637DC5A2C898A6, 0x113F9804BEF90DAE, 0x1B710B35131C471B,
			0x28DB77F523047D84, 0x32CAAB7B40C72493, 0x3C9EBE0A15C9BEBC, 0x431D67C49C100D4C,
			0x4CC5D4BECB3E42B6, 0x597F299CFC657E2A, 0x5FCB6FAB3AD6FAEC, 0x6C44198C4A475817
		};
	}

	/// <summary>
	/// Sets a 256-bit output and a 168-byte rate, so HashFinal takes the digest from the first four
	/// 8-byte lanes.
	/// </summary>
	class KeccakHash256 : KeccakBase
	{
		public KeccakHash256()
		{
			HashSizeValue = 256;
			RateBytes = 168;
			SecurityBits = 128;
		}
	}

	/// <summary>
	/// Shared finalization for the Keccak-style hashes; buffering, absorbing and State come from
	/// PermutationHashBase. The defaults are a 512-bit output and a 136-byte rate.
	/// </summary>
	internal class KeccakBase : PermutationHashBase
	{
		protected int SecurityBits = 256;

		public KeccakBase()
		{
			HashSizeValue = 512;
			RateBytes = 136;
		}

		/// <summary>
		/// Changes only the output length. HashFinal keeps squeezing rate blocks until
		/// HashSizeValue / 8 bytes are written, so a size that is not a multiple of 8 rounds down.
		/// </summary>
		public void SetHashSize(int hashSize)
		{
			HashSizeValue = hashSize;
		}

		protected override byte[] HashFinal()
		{
			// Pads whatever PermutationHashBase has buffered into the final block before any
			// output is taken.
			byte[] block = PadBlock(Block, BufferedBytes);
			HashValue = new byte[HashSizeValue / 8];
			int outputOffset = 0;

			// Each squeeze pass absorbs a block, first the padded one and then an all-zero one,
			// and copies readable lanes out until HashValue is full.
			while (outputOffset < HashSizeValue / 8)
			{
				AbsorbBlocks(block, RateBytes);

				for (int i = 0; i < 5; i++)
				{
					for (int j = 0; j < 5; j++)
					{
						// Only the first RateBytes / 8 lanes are output, counted with j fastest (j
						// + 5 * i). With a 136-byte rate that is 17 lanes, and a 64-byte digest
						// stops after 8.
						if ((j + 5 * i) < RateBytes / 8)
						{
							ulong lane = State[j][i];
							for (int k = 0; (k < 8) && (outputOffset < HashSizeValue / 8); k++)
							{
								// Takes each lane's bytes lowest first, so the output is
								// little-endian within a lane.
								HashValue[outputOffset] = (byte)lane;
								outputOffset++;
								lane >>= 8;
							}

						}
					}
				}

				block = new byte[RateBytes];
			}

			return HashValue;
		}

		private byte[] PadBlock(byte[] data, int length)
		{
			// For a length below RateBytes this is exactly one rate block. With length 0 and rate
			// 136 it is 136 bytes, with byte 0 = 0x1F and byte 135 = 0x80.
			byte[] padded = new byte[length + RateBytes - (length % RateBytes)];
			Array.Copy(data, 0, padded, 0, length);
			padded[length] = 0x1F;
			// This uses XOR rather than assignment, so when length is RateBytes - 1 both marks
			// share one byte and give 0x9F.
			padded[RateBytes - 1] ^= 0x80;
			return padded;
		}
	}

	/// <summary>
	/// Repeats the KeccakBase defaults, a 512-bit output and a 136-byte rate, with SecurityBits set
	/// to 256.
	/// </summary>
	class KeccakHash512 : KeccakBase
	{
		public KeccakHash512()
		{
			HashSizeValue = 512;
			RateBytes = 136;
			SecurityBits = 256;
		}
	}
}
