/*
 * Compresses bytes with LZ77 matching and hands literals and matches to a HuffmanEncoder, whose
 * blocks Read drains through bitBuffer. Input from inputData is copied into the codeLengths array,
 * which serves as the window: headerState marks the next byte to encode and blockState the end of
 * copied data. Three-byte hashes index HashHead, and HashPrev chains earlier positions with the
 * same hash; both store window positions as shorts. FillWindow slides the window and rebases both
 * tables, CompressBlock and CompressRemaining choose matches, and the state field decides whether
 * Read waits, flushes or writes the final block.
 */
namespace PdfSigning {
	using System.Threading.Tasks;

	using nsoftware.SecurePDFInternals;

	internal class LzCompressor: BitCodecBase {
		public static int HashSize = 16384;

		internal HuffmanEncoder Encoder;
		internal int MatchLimit;
		internal short[] HashHead;
		internal short[] HashPrev;
		internal int BestLength;
		internal int BestDistance;

		/// <summary>
		/// Clamps to 1..6, so level 0 uses chainLengths[0] (6 probes) and level 9 uses
		/// chainLengths[5].
		/// </summary>
		public void SetLevel(int a) {
			if (a < 1) {
				a = 1;
			}
			if (a > 6) {
				a = 6;
			}
			MaxChainLength = chainLengths[a - 1];
		}

		/// <summary>
		/// Mixes three bytes into 14 bits, matching the 16384-slot HashHead; bytes 1, 2, 3 give (64
		/// ^ 16) ^ 3 = 83.
		/// </summary>
		private int ComputeHash(int a, int b, int c) {
			return (((a << 6) ^ (b << 3)) ^ c) & 0x3fff;
		}

		private void InsertHash(int a, int b, int c, int d) {
			int e = (((a << 6) ^ (b << 3)) ^ c) & 0x3fff;
			short o = HashHead[e];
			HashHead[e] = (short) d;
			HashPrev[d] = o;
		}

		/// <summary>
		/// Rebases positions after the window moved left by a. A masked value equal to
		/// MaxStoredLength marks an empty slot and is left alone, positions below a become
		/// SentinelValue, and the rest drop by a; with a = 7232, position 10000 becomes 2768.
		/// </summary>
		private void ShiftHashTables(int a)
		{
			for (int b = 0; b < HashSize; b++)
			{
				int c = HashHead[b] & MaxStoredLength;
				if (c != MaxStoredLength)
				{
					if (c < a)
					{
						HashHead[b] = SentinelValue;
					}
					else
					{
						HashHead[b] -= (short)a;
					}
				}
			}
			for (int d = a; d < headerState; d++)
			{
				int e = HashPrev[d] & MaxStoredLength;
				if (e == MaxStoredLength || e < a)
				{
					HashPrev[d - a] = SentinelValue;
				}
				else
				{
					HashPrev[d - a] = (short)(e - a);
				}
			}
		}

		private int[] chainLengths = new int[6];

		internal int MaxChainLength = 80;

		public LzCompressor():base() {
			chainLengths[0] = 6;
			chainLengths[1] = 20;
			chainLengths[2] = 45;
			chainLengths[3] = 80;
			chainLengths[4] = 200;
			chainLengths[5] = DefaultChunkSize;
			Encoder = new HuffmanEncoder();
			bitBuffer = new BitBuffer();
			state = 0;
			totalBytesRead = 0L;
			codeLengths = new byte[MaxStoredLength];
			headerState = 0;
			blockState = 0;
			HashHead = new short[HashSize];
			for (int a = 0; a < HashSize; a++) {
				HashHead[a] = SentinelValue;
			}
			HashPrev = new short[MaxStoredLength];
			for (int b = 0; b < MaxStoredLength; b++) {
				HashPrev[b] = SentinelValue;
			}
			Reset();
		}

		public override void Reset() {
			base.Reset();
			Encoder.Reset();
			for (int a = 0; a < HashSize; a++) {
				HashHead[a] = SentinelValue;
			}
			for (int b = 0; b < MaxStoredLength; b++) {
				HashPrev[b] = SentinelValue;
			}
		}

		/// <summary>
		/// Walks the chain for hash a, stopping at an empty link, at a candidate more than 32768
		/// bytes behind the position b bytes past headerState, or when the MaxChainLength budget
		/// runs out, which also cuts the chain at that node. Comparing the byte at BestLength first
		/// rejects candidates that cannot beat the current best. BestDistance keeps the candidate
		/// position, not the distance.
		/// </summary>
		private void FindLongestMatch(int a, int b) {
			int c = MaxChainLength;
			int d = HashHead[a] & MaxStoredLength;
			int e = headerState + b;

			while (d != MaxStoredLength && d >= (e - 32768) && c-- > 0) {
				if (codeLengths[d + BestLength] == codeLengths[e + BestLength]) {
					int o = 0;
					while (o < MatchLimit && codeLengths[d + o] == codeLengths[e + o])
					{
						++o;
					}
					if (o > BestLength) {
						BestLength = o;
						BestDistance = d;
						if (o == MatchLimit) {
							break;
						}
					}
				}
				if ((--c) == 0) {
					HashPrev[d] = SentinelValue;
					break;
				}
				d = HashPrev[d] & MaxStoredLength;
			}
		}

		/// <summary>
		/// Lazy matching: after a match of three or more, the next position is searched too, and a
		/// longer match there sends the current byte out as a literal and uses that match instead.
		/// The loop keeps EndOfBlockCode plus two bytes of lookahead, and a true encoder result
		/// ends the call so Read can write the block. With a false, CompressRemaining handles the
		/// tail.
		/// </summary>
		private bool CompressBlock(bool a) {
			int b, c;
			bool d = false;
			int e;
			int o = blockState - EndOfBlockCode - 2;
			MatchLimit = 258;
			while (headerState < o) {
				e = ComputeHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2]);
				BestLength = 0;
				if (HashHead[e] != SentinelValue) {
					FindLongestMatch(e, 0);
				}
				if (BestLength > 2) {
					int p = BestLength;
					e = ComputeHash(codeLengths[headerState + 1], codeLengths[headerState + 2], codeLengths[headerState + 3]);
					if (HashHead[e] != SentinelValue) {
						FindLongestMatch(e, 1);
						if (p < BestLength) {
							InsertHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2], headerState);
							d = Encoder.WriteLiteral(codeLengths[headerState++] & 0xff);
							if (d) { return true; }
						}
					}
					InsertHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2], headerState);
					d = Encoder.WriteMatch(BestLength, headerState - BestDistance);
					int q = headerState + BestLength;
					headerState++;
					if (d) {
						headerState = q;
						return true;
					}
					// Every position covered by the match is hashed so later matches can start
					// inside it.
					for (; headerState < q; headerState++) {
						b = (((codeLengths[headerState] << 6) ^ (codeLengths[(headerState + 1)] << 3)) ^ codeLengths[(headerState + 2)]) & 0x3fff;
						c = HashHead[b];
						HashHead[b] = (short) headerState;
						HashPrev[headerState] = (short) c;
					}
				} else {
					b = (((codeLengths[headerState] << 6) ^ (codeLengths[(headerState + 1)] << 3)) ^ codeLengths[(headerState + 2)]) & 0x3fff;
					c = HashHead[b];
					HashHead[b] = (short) headerState;
					HashPrev[headerState] = (short) c;
					d = Encoder.WriteLiteral(codeLengths[headerState++] & 0xff);
				}
				if (d) { return true; }
			}
			if (a) { return false; }
			CompressRemaining();
			return true;
		}

		private void CompressRemaining() {
			bool a = true;
			while (headerState < blockState - 2) {
				int b = ComputeHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2]);
				BestLength = 0;
				if (HashHead[b] != SentinelValue) {
					// Near the end of data a match may not run past blockState; with 10 bytes left
					// the limit is 10 instead of 258.
					MatchLimit = ((blockState - headerState) < 258) ? (blockState - headerState) : 258;
					FindLongestMatch(b, 0);
				}
				InsertHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2], headerState);
				if (BestLength >= 3) {
					a = Encoder.WriteMatch(BestLength, headerState - BestDistance);
					int c = headerState + BestLength;
					for (headerState++; headerState < c; headerState++) {
						if (headerState < blockState - 2) {
							InsertHash(codeLengths[headerState], codeLengths[headerState + 1], codeLengths[headerState + 2], headerState);
						}
					}
				} else {
					a = Encoder.WriteLiteral(codeLengths[headerState++] & 0xff);
				}
				if (a) { return; }
			}
			// The last two bytes cannot form a three-byte hash, so they go out as literals.
			while (headerState < blockState) {
				a = Encoder.WriteLiteral(codeLengths[headerState++] & 0xff);
				if (a) { return; }
			}
		}

		/// <summary>
		/// When pending input would reach the window size and more than 32768 bytes lie behind
		/// headerState, the oldest bytes are dropped so exactly 32768 of history remain;
		/// headerState 40000 shifts everything left by 7232. Then as much input as fits is appended
		/// after blockState.
		/// </summary>
		private void FillWindow() {
			int a;
			if (((blockState + inputEnd) - inputPosition) >= MaxStoredLength && headerState > 32768) {
				int b = headerState - 32768;
				System.Array.Copy(codeLengths, b, codeLengths, 0, blockState - b);
				ShiftHashTables(b);
				headerState -= b;
				blockState -= b;
			}
			a = System.Math.Min(MaxStoredLength - blockState, inputEnd - inputPosition);
			System.Array.Copy(inputData, inputPosition, codeLengths, blockState, a);
			blockState += a;
			inputPosition += a;
		}

		/// <summary>
		/// Buffered output is drained before any new compression, so each call either returns
		/// pending bits or writes at most one block. State 3 writes a non-final block and returns
		/// to 0; state 0 with too little lookahead yields 0.
		/// </summary>
		public override int Read(byte[] a, int b, int c) {
			if (!bitBuffer.IsEmpty()) {
				return ReadOutput(a, b, c);
			}
			if (inputPosition < inputEnd) { FillWindow(); }
			// A full block is emitted only when enough lookahead is buffered; otherwise the code
			// waits for more input unless state asks for a flush or finish.
			if ((headerState + EndOfBlockCode) <= blockState && CompressBlock(true)) {
				Encoder.WriteBlock(bitBuffer, false);
				Encoder.Reset();
				return ReadOutput(a, b, c);
			}
			if (state == 1 || state == 3) {
				CompressBlock(false);
				if (headerState != blockState) {
					Encoder.WriteBlock(bitBuffer, false);
					Encoder.Reset();
					return ReadOutput(a, b, c);
				}
				// The block is marked final only when state is 1; state then becomes 2 so
				// later reads only drain buffered output.
				Encoder.WriteBlock(bitBuffer, state == 1);
				Encoder.Reset();
				if (state == 1) { bitBuffer.Flush(); }
				state = ((state == 1) ? 2 : 0);
				return ReadOutput(a, b, c);
			}
			if (state == 2) {
				return ReadOutput(a, b, c);
			}
			return 0;
		}

		/// <summary>
		/// Same steps as Read, run synchronously inside the task, with the lookahead threshold
		/// written as 257.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] a, int b, int c) {
			if (!bitBuffer.IsEmpty()) {
				return ReadOutput(a, b, c);
			}
			if (inputPosition < inputEnd) { FillWindow(); }
			if ((headerState + 257) <= blockState && CompressBlock(true)) {
				Encoder.WriteBlock(bitBuffer, false);
				Encoder.Reset();
				return ReadOutput(a, b, c);
			}
			if (state == 1 || state == 3) {
				CompressBlock(false);
				if (headerState != blockState) {
					Encoder.WriteBlock(bitBuffer, false);
					Encoder.Reset();
					return ReadOutput(a, b, c);
				}
				Encoder.WriteBlock(bitBuffer, state == 1);
				Encoder.Reset();
				if (state == 1) { bitBuffer.Flush(); }
				state = ((state == 1) ? 2 : 0);
				return ReadOutput(a, b, c);
			}
			if (state == 2) {
				return ReadOutput(a, b, c);
			}
			return 0;
		}
	}
}
