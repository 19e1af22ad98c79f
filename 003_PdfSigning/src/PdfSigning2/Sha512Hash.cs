/*
 * Computes a SHA-512 digest through the HashAlgorithm hooks. HashCore copies input into a 128-byte
 * buffer, counts the length in bits across two 64-bit words, and compresses each full block with
 * ProcessBlock. HashFinal pads through PadMessage, appends the length and emits the eight state
 * words big-endian. Initialize resets the state and the counters. Clone copies all of it, so one
 * partly hashed message can be continued in two ways.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

/// <summary>
/// Summary description for SHA512A.
/// </summary>
namespace PdfSigning2 {
	internal class Sha512Hash : HashAlgorithm {
		/// <summary>
		/// These are the eight chaining words; ProcessBlock adds each block's round result into
		/// them.
		/// </summary>
		protected ulong[] hashState = new ulong[8];
		private int bufferOffset;
		private const int BlockLength = 128;
		private byte[] buffer = new byte[BlockLength];
		private ulong bitCountHigh;
		private ulong bitCountLow;
		/// <summary>
		/// finalized lets HashFinal run again without padding a second time. lengthOverflow stops
		/// HashCore once the 128-bit bit count wraps.
		/// </summary>
		private bool finalized;
		private bool lengthOverflow;

		public Sha512Hash() {
			HashSizeValue = 512;
			Initialize();
		}

		/// <summary>
		/// Copies into the target's existing arrays, so the target must already hold arrays of the
		/// same lengths, as the constructor provides.
		/// </summary>
		protected void CopyStateTo(Sha512Hash target) {
			for (int i = 0; i < hashState.Length; i++) {
				target.hashState[i] = this.hashState[i];
			}
			target.bufferOffset = this.bufferOffset;
			for (int i2 = 0; i2 < buffer.Length; i2++) {
				target.buffer[i2] = this.buffer[i2];
			}
			target.bitCountHigh = this.bitCountHigh;
			target.bitCountLow = this.bitCountLow;
			target.finalized = this.finalized;
			target.lengthOverflow = this.lengthOverflow;
		}

		public virtual object Clone() {
			Sha512Hash obj = new Sha512Hash();
			CopyStateTo(obj);
			return obj;
		}

		public override void Initialize() {
			bitCountLow = 0;
			bitCountHigh = 0;
			bufferOffset = 0;
			// HashCore and HashFinal change hashState, so Initialize must reload these starting
			// values before a new message.
			hashState[0] = 7640891576956012808;
			hashState[1] = 13503953896175478587;
			hashState[2] = 4354685564936845355;
			hashState[3] = 11912009170470909681;
			hashState[4] = 5840696475078001361;
			hashState[5] = 11170449401992604703;
			hashState[6] = 2270897969802886507;
			hashState[7] = 6620516959819538809;
			finalized = false;
			lengthOverflow = false;
		}

		private ulong RotateRight(ulong value, int bits) {
			// The two shifts together form a 64-bit right rotation for bits from 1 to 63.
			return (value >> bits) | (value << (64 - bits));
		}

		protected override byte[] HashFinal() {
			if (!finalized) {
				PadMessage();
				// After padding, the buffer and counters are cleared and the result stays in
				// hashState, so a second call returns the same bytes.
				for (int i = 0; i < BlockLength; i++) {
					buffer[i] = 0;
				}
				bitCountLow = 0;
				bitCountHigh = 0;
				finalized = true;
			}
			HashValue = new byte[HashSizeValue / 8];
			for (int i = 0; i < HashValue.Length; i++) {
				// Byte i comes from word i / 8, highest byte first; for example, i = 9 reads word
				// 1 shifted right by 48 bits.
				HashValue[i] = (byte)(hashState[i >> 3] >> (((7 - (i & 7)) << 3)));
			}
			return HashValue;
		}

		protected override void HashCore(byte[] data, int offset, int count) {
			if (data == null) throw new ArgumentNullException("data");
			while (count-- > 0 && !lengthOverflow) {
				buffer[bufferOffset++] = data[offset++];
				bitCountLow += 8;
				// bitCountLow wraps to zero after 2^64 bits, and the carry then goes into
				// bitCountHigh.
				if (bitCountLow == 0) {
					bitCountHigh++;
					if (bitCountHigh == 0) lengthOverflow = true;
				}
				if (bufferOffset == BlockLength) {
					ProcessBlock();
				}
			}
		}

		public static ulong[] RoundConstants = {
				4794697086780616226, 8158064640168781261, 13096744586834688815, 16840607885511220156,
				4131703408338449720,  6480981068601479193, 10538285296894168987, 12329834152419229976, 
				15566598209576043074,  1334009975649890238,  2608012711638119052,  6128411473006802146, 
				8268148722764581231,  9286055187155687089, 11230858885718282805, 13951009754708518548, 
				16472876342353939154, 17275323862435702243,  1135362057144423861,  2597628984639134821, 
				3308224258029322869,  5365058923640841347,  6679025012923562964,  8573033837759648693, 
				10970295158949994411, 12119686244451234320, 12683024718118986047, 13788192230050041572, 
				14330467153632333762, 15395433587784984357,   489312712824947311,  1452737877330783856, 
				2861767655752347644,  3322285676063803686,  5560940570517711597,  5996557281743188959, 
				7280758554555802590,  8532644243296465576,  9350256976987008742, 10552545826968843579, 
				11727347734174303076, 12113106623233404929, 14000437183269869457, 14369950271660146224, 
				15101387698204529176, 15463397548674623760, 17586052441742319658,  1182934255886127544, 
				1847814050463011016,  2177327727835720531,  2830643537854262169,  3796741975233480872, 
				4115178125766777443,  5681478168544905931,  6601373596472566643,  7507060721942968483, 
				8399075790359081724,  8693463985226723168,  9568029438360202098, 10144078919501101548, 
				10430055236837252648, 11840083180663258601, 13761210420658862357, 14299343276471374635, 
				14566680578165727644, 15097957966210449927, 16922976911328602910, 17689382322260857208, 
				500013540394364858,   748580250866718886,  1242879168328830382,  1977374033974150939, 
				2944078676154940804,  3659926193048069267,  4368137639120453308,  4836135668995329356, 
				5532061633213252278,  6448918945643986474,  6902733635092675308,  7801388544844847127 };

		private void PadMessage() {
			// The marker byte and the 16-byte length need 17 free bytes. With more than 111 bytes
			// buffered they do not fit, so the block is filled, compressed and followed by a fresh
			// one. For example, 115 buffered bytes put the marker at 115 and the length into the
			// next block.
			if (bufferOffset > 111) {
				// BlockLength is 128, so this writes the 0x80 end-of-message marker.
				buffer[bufferOffset++] = BlockLength;
				while (bufferOffset < BlockLength) {
					buffer[bufferOffset++] = 0;
				}
				ProcessBlock();
				// ProcessBlock reset bufferOffset to 0, so this zeros bytes 0 to 111 of the new
				// block.
				while (bufferOffset < 112) {
					buffer[bufferOffset++] = 0;
				}
			}
			else {
				buffer[bufferOffset++] = BlockLength;
				while (bufferOffset < 112) {
					buffer[bufferOffset++] = 0;
				}
			}
			// The bit length is stored big-endian, with the high word at 112..119 and the low word
			// at 120..127.
			buffer[112] = (byte)(bitCountHigh >> 56);
			buffer[113] = (byte)(bitCountHigh >> 48);
			buffer[114] = (byte)(bitCountHigh >> 40);
			buffer[115] = (byte)(bitCountHigh >> 32);
			buffer[116] = (byte)(bitCountHigh >> 24);
			buffer[117] = (byte)(bitCountHigh >> 16);
			buffer[118] = (byte)(bitCountHigh >> 8);
			buffer[119] = (byte)(bitCountHigh >> 0);
			buffer[120] = (byte)(bitCountLow >> 56);
			buffer[121] = (byte)(bitCountLow >> 48);
			buffer[122] = (byte)(bitCountLow >> 40);
			buffer[123] = (byte)(bitCountLow >> 32);
			buffer[124] = (byte)(bitCountLow >> 24);
			buffer[125] = (byte)(bitCountLow >> 16);
			buffer[126] = (byte)(bitCountLow >> 8);
			buffer[127] = (byte)(bitCountLow >> 0);
			ProcessBlock();
		}

		private void ProcessBlock() {
			ulong[] s = new ulong[80];
			for (int j = 0; j < 16; j++) {
				s[j] = ((ulong)buffer[j * 8] << 56) & 0xFF00000000000000L; s[j] |= ((ulong)buffer[j * 8 + 1] << 48) & 0x00FF000000000000L;
				s[j] |= ((ulong)buffer[j * 8 + 2] << 40) & 0x0000FF0000000000L; s[j] |= ((ulong)buffer[j * 8 + 3] << 32) & 0x000000FF00000000;
				// byte << 24 is computed as an int and can turn negative, so the masks remove the
				// sign bits added when it widens to ulong.
				s[j] |= ((ulong)(buffer[j * 8 + 4] << 24)) & 0x00000000FF000000; s[j] |= ((ulong)(buffer[j * 8 + 5] << 16)) & 0x0000000000FF0000;
				s[j] |= ((ulong)(buffer[j * 8 + 6] << 8)) & 0x000000000000FF00; s[j] |= ((ulong)(buffer[j * 8 + 7])) & 0x00000000000000FF;
			}
			for (int j = 16; j < 80; j++) {
				// The first 16 words come from the block; each later word mixes four earlier words
				// using rotations and shifts.
				ulong s0 = RotateRight(s[j - 15], 1) ^ RotateRight(s[j - 15], 8) ^ (s[j - 15] >> 7);
				ulong s1 = RotateRight(s[j - 2], 19) ^ RotateRight(s[j - 2], 61) ^ (s[j - 2] >> 6);
				s[j] = s[j - 16] + s0 + s[j - 7] + s1;
			}
			ulong a = hashState[0], b = hashState[1], c = hashState[2], d = hashState[3], e = hashState[4], f = hashState[5], g = hashState[6], h = hashState[7];
			// There are 80 rounds, one for each expanded word and RoundConstants entry.
			for (int j = 0; j < 80; j++) {
				ulong S0 = RotateRight(a, 28) ^ RotateRight(a, 34) ^ RotateRight(a, 39);
				ulong maj = (a & b) ^ (a & c) ^ (b & c);
				ulong temp2 = S0 + maj;
				ulong S1 = RotateRight(e, 14) ^ RotateRight(e, 18) ^ RotateRight(e, 41);
				ulong ch = (e & f) ^ (~e & g);
				ulong temp1 = h + S1 + ch + RoundConstants[j] + s[j];
				h = g;
				g = f;
				f = e;
				e = d + temp1;
				d = c;
				c = b;
				b = a;
				a = temp1 + temp2;
			}
			hashState[0] += a;
			hashState[1] += b;
			hashState[2] += c;
			hashState[3] += d;
			hashState[4] += e;
			hashState[5] += f;
			hashState[6] += g;
			hashState[7] += h;
			// Resetting bufferOffset here lets HashCore and PadMessage refill the buffer from its
			// start.
			bufferOffset = 0;
		}
	}
}
