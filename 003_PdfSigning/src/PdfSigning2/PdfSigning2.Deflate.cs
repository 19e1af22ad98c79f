/*
 * Compresses data into deflate blocks with dynamic Huffman codes. It also supplies a circular
 * history window, a byte-source wrapper, a three-key byte mixer and a table of status numbers.
 * DeflateCompressor copies input into its window, finds back-references through hash chains and
 * hands literals and matches to BlockEncoder. When BlockEncoder's 16384-entry symbol buffer fills
 * or input ends, it builds literal, distance and code-length trees from the counted frequencies
 * and writes the header, trees and symbols into the shared BitBuffer. HuffmanTree turns
 * frequencies into length-limited canonical codes with NodeHeap and HuffmanNode, and RunLengthTree
 * compresses the code lengths themselves. Process is called repeatedly and drains pending bits
 * first, so one block's output may span several calls.
 */
using System;

namespace PdfSigning2
{
	/// <summary>
	/// Keeps recent bytes in a ring; windowSize must be a power of two because every index wraps
	/// with mask = size - 1. Bytes are added by WriteByte, CopyMatch and FillFrom and removed
	/// oldest first by ReadOut, with filled counting the bytes in between.
	/// </summary>
	internal class SlidingWindow
	{
		private int size;
		private int mask;
		private byte[] buffer;
		private int filled;
		private int position;

		public SlidingWindow(int windowSize)
		{
			size = windowSize;
			mask = windowSize - 1;
			buffer = new byte[windowSize];
		}

		public void WriteByte(int value)
		{
			filled++;
			buffer[position++] = (byte)value;
			position &= mask;
		}

		private void CopyWrapped(int source, int length, int distance)
		{
			for (int i = 0; i < length; i++)
			{
				buffer[position++] = buffer[source++];
				position &= mask;
				source &= mask;
			}
		}

		/// <summary>
		/// Repeats length bytes found distance bytes back. It uses one of three paths: a masked
		/// byte loop when either range comes within length of the buffer end, one Array.Copy when
		/// the copy never needs a byte it writes itself, and otherwise a forward byte loop.
		/// </summary>
		public void CopyMatch(int length, int distance)
		{
			filled += length;
			// Subtraction binds before &, so this is (position - distance) & mask; e.g. size
			// 32768, position 10 and distance 20 give source 32758.
			int source = position - distance & mask;
			int limit = size - length;
			// Either range may cross the buffer end here, so the loop that masks both indexes
			// after each byte is used.
			if (source > limit || position >= limit)
			{
				CopyWrapped(source, length, distance);
				return;
			}
			if (length <= distance)
			{
				Array.Copy(buffer, source, buffer, position, length);
				position += length;
				return;
			}
			// Distance shorter than length: copying forward rereads freshly written bytes, so
			// distance 1 and length 4 repeat the previous byte four times. No mask is needed
			// because both ranges end before size here.
			for (int i = 0; i < length; i++)
			{
				buffer[position++] = buffer[source + i];
			}
		}

		/// <summary>
		/// Copies raw bytes from input, clipped to the free room and to input.AvailableBytes(), and
		/// splits the copy in two when it runs past the buffer end. The second part is tried only
		/// if the first was copied in full. Example: size 32768, position 32760, length 20 copies 8
		/// bytes at the top and 12 at index 0, leaving position 12.
		/// </summary>
		public int FillFrom(InflaterInput input, int length)
		{
			if (size - filled < length)
			{
				length = size - filled;
			}
			if (input.AvailableBytes() < length)
			{
				length = input.AvailableBytes();
			}
			int copied;
			int tail = size - position;
			if (length > tail)
			{
				if ((copied = input.CopyBytes(buffer, position, tail)) == tail)
				{
					copied += input.CopyBytes(buffer, 0, length - tail);
				}
			}
			else
			{
				copied = input.CopyBytes(buffer, position, length);
			}
			position = (position + copied & mask);
			filled += copied;
			return copied;
		}

		public int FreeSpace()
		{
			return size - filled;
		}

		public int AvailableBytes()
		{
			return filled;
		}

		/// <summary>
		/// Removes the oldest min(length, filled) bytes into output and returns that count; end is
		/// the index just past the last byte taken. Example: size 16, position 3, filled 6, length
		/// 5 gives end = (3 - 6 + 5) &amp; 15 = 2 and wrapped = 3, so buffer[13..15] is copied and
		/// then buffer[0..1].
		/// </summary>
		public int ReadOut(byte[] output, int offset, int length)
		{
			int end = position;
			if (length > filled)
			{
				length = filled;
			}
			else
			{
				end = (position - filled + length & mask);
			}
			int count = length;
			int wrapped = length - end;
			if (wrapped > 0)
			{
				Array.Copy(buffer, size - wrapped, output, offset, wrapped);
				offset += wrapped;
				length = end;
			}
			Array.Copy(buffer, end - length, output, offset, length);
			filled -= count;
			if (filled < 0)
			{
				throw new EngineException(199, "window not filled");
			}
			return count;
		}
	}
	/// <summary>
	/// flags is the next window index to encode and level the number of valid bytes in window, both
	/// from CodecBase. hashHead maps a 14-bit hash of three bytes to the newest index with that
	/// hash. hashPrev links each index to the previous one with the same hash, so chains are
	/// searched newest first.
	/// </summary>
	internal class DeflateCompressor : CodecBase
	{
		/// <summary>
		/// Used as the number of hashHead buckets; every hash is masked with 16383, which must stay
		/// WindowSize - 1.
		/// </summary>
		public static int WindowSize = 16384;
		// Window length: 32K of history plus room to read ahead. As a mask it also turns the empty
		// chain marker NoValue into WindowLimit, which ends a hash chain.
		internal const int WindowLimit = 0xFFFF;
		// Bytes kept ahead of the match position: the longest match (258) plus a 3-byte hash and one.
		internal const int Lookahead = 262;
		// Hash-chain limit of the highest level (6).
		internal const int MaxChainLimit = 4096;
		internal BlockEncoder blockEncoder;

		/// <summary>
		/// Longest match FindLongestMatch may report: 258 while a full Lookahead remains, and fewer
		/// near the end of input so compares never pass level.
		/// </summary>
		internal int maxMatch;

		internal short[] hashHead;

		internal short[] hashPrev;

		/// <summary>
		/// Also the length to beat during a search, so callers zero it before a fresh search.
		/// </summary>
		internal int matchLength;

		internal int matchStart;

		/// <summary>
		/// Chain budgets for levels 1 to 6, chosen by SetLevel; maxChain starts at 80, the level-4
		/// entry.
		/// </summary>
		private int[] chainLimits = new int[6];

		internal int maxChain = 80;

		public DeflateCompressor()
		{
			chainLimits[0] = 6;
			chainLimits[1] = 20;
			chainLimits[2] = 45;
			chainLimits[3] = 80;
			chainLimits[4] = 200;
			chainLimits[5] = MaxChainLimit;
			blockEncoder = new BlockEncoder();
			Bits = new BitBuffer();
			State = 0;
			TotalBytes = 0L;
			window = new byte[WindowLimit];
			flags = 0;
			level = 0;
			hashHead = new short[WindowSize];
			for (int i = 0; i < WindowSize; i++)
			{
				hashHead[i] = NoValue;
			}
			hashPrev = new short[WindowLimit];
			for (int j = 0; j < WindowLimit; j++)
			{
				hashPrev[j] = NoValue;
			}
			Reset();
		}

		/// <summary>
		/// Levels outside 1..6 are clamped, so 0 acts as 1 and 9 as 6; only the chain budget
		/// changes.
		/// </summary>
		public void SetLevel(int compressionLevel)
		{
			if (compressionLevel < 1)
			{
				compressionLevel = 1;
			}
			if (compressionLevel > 6)
			{
				compressionLevel = 6;
			}
			maxChain = chainLimits[compressionLevel - 1];
		}

		/// <summary>
		/// Empties every hash chain as well as the base state and buffered symbols, so no match can
		/// point into data from before the reset.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			blockEncoder.Reset();
			for (int i = 0; i < WindowSize; i++)
			{
				hashHead[i] = NoValue;
			}
			for (int j = 0; j < WindowLimit; j++)
			{
				hashPrev[j] = NoValue;
			}
		}

		/// <summary>
		/// Example: bytes 0x41, 0x42, 0x43 give (4160 ^ 528 ^ 67) &amp; 16383 = 4627. The same
		/// formula is written out in InsertHash and CompressBlock, so a change must be made in all
		/// three.
		/// </summary>
		private int Hash(int first, int second, int third)
		{
			return (first << 6 ^ second << 3 ^ third) & 16383;
		}

		/// <summary>
		/// Puts index at the head of its chain, linking it to the former head; index must be below
		/// WindowLimit, the length of hashPrev.
		/// </summary>
		private void InsertHash(int first, int second, int third, int index)
		{
			int hash = (first << 6 ^ second << 3 ^ third) & 16383;
			short previous = hashHead[hash];
			hashHead[hash] = (short)index;
			hashPrev[index] = previous;
		}

		/// <summary>
		/// Walks the chain for hash, comparing window data at each candidate with data at flags +
		/// offset. It keeps the best result in matchLength and matchStart, replacing only a
		/// strictly longer match. It stops at the chain end, at candidates more than 32768 bytes
		/// back, when the budget runs out, or on a maxMatch-long match.
		/// </summary>
		private void FindLongestMatch(int hash, int offset)
		{
			int chain = maxChain;
			int candidate = hashHead[hash] & WindowLimit;
			int current = flags + offset;
			while (candidate != WindowLimit && candidate >= current - 32768 && chain-- > 0)
			{
				// A candidate can only beat the current best if the byte at index matchLength
				// matches, so most candidates fail on one comparison.
				if (window[candidate + matchLength] == window[current + matchLength])
				{
					int length = 0;
					for (; length < maxMatch && window[candidate + length] == window[current + length]; length++)
					{
					}
					if (length > matchLength)
					{
						matchLength = length;
						matchStart = candidate;
						if (length == maxMatch)
						{
							break;
						}
					}
				}
				// The budget drops here as well as in the loop test, so each candidate uses two.
				// When it ends at zero the chain is cut at this candidate, so later walks of this
				// chain stop here too.
				if (--chain == 0)
				{
					hashPrev[candidate] = NoValue;
					break;
				}
				candidate = hashPrev[candidate] & WindowLimit;
			}
		}

		/// <summary>
		/// Encodes from flags with one-step lazy matching: after a match at flags it also searches
		/// at flags + 1, and if that match is longer it emits window[flags] as a literal and takes
		/// the later one. Returns true as soon as the symbol buffer is full. With keepTail set it
		/// then stops and leaves the last bytes for more input; otherwise CompressRemaining encodes
		/// them.
		/// </summary>
		private bool CompressBlock(bool keepTail)
		{
			bool full = false;
			// Stops Lookahead + 2 bytes before level, so every 258-byte compare and three-byte
			// hash stays inside the data read so far.
			int limit = level - Lookahead - 2;
			maxMatch = 258;
			while (flags < limit)
			{
				int hash = Hash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]));
				matchLength = 0;
				if (hashHead[hash] != NoValue)
				{
					FindLongestMatch(hash, 0);
				}
				if (matchLength > 2)
				{
					// matchLength is not cleared before the second search, so it only reports a
					// match longer than previousLength, and matchStart then belongs to flags + 1.
					int previousLength = matchLength;
					hash = Hash(((int)window[flags + 1]), ((int)window[flags + 2]), ((int)window[flags + 3]));
					if (hashHead[hash] != NoValue)
					{
						FindLongestMatch(hash, 1);
						if (previousLength < matchLength)
						{
							// Example: a 4-byte match at flags and a 6-byte match at flags + 1
							// become the literal window[flags], then a 6-byte match whose distance
							// is taken after flags has moved on.
							InsertHash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]), flags);
							full = blockEncoder.AddLiteral(window[flags++] & 255);
							if (full)
							{
								return true;
							}
						}
					}
					InsertHash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]), flags);
					// The distance is between 1 and 32768, because candidates are older than flags
					// and the search looks back at most 32768 bytes.
					full = blockEncoder.AddMatch(matchLength, flags - matchStart);
					int matchEnd = flags + matchLength;
					flags++;
					if (full)
					{
						// On a full buffer the rest of the match is skipped without hashing those
						// positions, so later searches cannot find them.
						flags = matchEnd;
						return true;
					}
					// Every position inside the match joins the chains, so later data can refer
					// back into it.
					while (flags < matchEnd)
					{
						hash = (window[flags] << 6 ^ window[flags + 1] << 3 ^ window[flags + 2]) & 16383;
						int previous = hashHead[hash];
						hashHead[hash] = (short)flags;
						hashPrev[flags] = (short)previous;
						flags++;
					}
				}
				else
				{
					hash = (window[flags] << 6 ^ window[flags + 1] << 3 ^ window[flags + 2]) & 16383;
					int previous = hashHead[hash];
					hashHead[hash] = (short)flags;
					hashPrev[flags] = (short)previous;
					full = blockEncoder.AddLiteral(window[flags++] & 255);
				}
				if (full)
				{
					return true;
				}
			}
			if (keepTail)
			{
				return false;
			}
			CompressRemaining();
			return true;
		}

		/// <summary>
		/// Encodes the tail without lazy matching, shrinking maxMatch to level - flags so compares
		/// stay inside the data. Bytes not covered by a match once fewer than three remain are
		/// written as literals. It returns early when the buffer fills, leaving flags below level,
		/// which Process checks.
		/// </summary>
		private void CompressRemaining()
		{
			bool full = true;
			while (flags < level - 2)
			{
				int hash = Hash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]));
				matchLength = 0;
				if (hashHead[hash] != NoValue)
				{
					maxMatch = ((level - flags < 258) ? (level - flags) : 258);
					FindLongestMatch(hash, 0);
				}
				InsertHash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]), flags);
				if (matchLength >= 3)
				{
					full = blockEncoder.AddMatch(matchLength, flags - matchStart);
					int matchEnd = flags + matchLength;
					flags++;
					while (flags < matchEnd)
					{
						// Hashing positions within the last two bytes would use bytes past level.
						if (flags < level - 2)
						{
							InsertHash(((int)window[flags]), ((int)window[flags + 1]), ((int)window[flags + 2]), flags);
						}
						flags++;
					}
				}
				else
				{
					full = blockEncoder.AddLiteral(window[flags++] & 255);
				}
				if (full)
				{
					return;
				}
			}
			while (flags < level)
			{
				full = blockEncoder.AddLiteral(window[flags++] & 255);
				if (full)
				{
					break;
				}
			}
		}

		/// <summary>
		/// When the window plus pending input would reach WindowLimit and more than 32768 bytes lie
		/// behind flags, the window slides to keep exactly 32768 bytes of history. Example: flags
		/// 40000 and level 50000 give shift 7232, leaving flags 32768 and level 42768. Then as much
		/// input as fits is copied; the rest waits.
		/// </summary>
		private void FillWindow()
		{
			if (level + InputEnd - InputOffset >= WindowLimit && flags > 32768)
			{
				int shift = flags - 32768;
				Array.Copy(window, shift, window, 0, level - shift);
				SlideHashes(shift);
				flags -= shift;
				level -= shift;
			}
			int count = System.Math.Min(WindowLimit - level, InputEnd - InputOffset);
			Array.Copy(InputBuffer, InputOffset, window, level, count);
			level += count;
			InputOffset += count;
		}

		/// <summary>
		/// Rebases the chains after the window moves by shift: heads below shift are emptied and
		/// the others are reduced. Only hashPrev entries below flags are rebuilt, since later
		/// positions get their links from InsertHash. Short arithmetic wraps modulo 65536 and
		/// values are read through WindowLimit, so a head of 40000 correctly becomes 32768.
		/// </summary>
		private void SlideHashes(int shift)
		{
			for (int i = 0; i < WindowSize; i++)
			{
				int head = hashHead[i] & WindowLimit;
				if (head != WindowLimit)
				{
					if (head < shift)
					{
						hashHead[i] = NoValue;
					}
					else
					{
						hashHead[i] -= (short)shift;
					}
				}
			}
			for (int j = shift; j < flags; j++)
			{
				int previous = hashPrev[j] & WindowLimit;
				if (previous == WindowLimit || previous < shift)
				{
					hashPrev[j - shift] = NoValue;
				}
				else
				{
					hashPrev[j - shift] = (short)(previous - shift);
				}
			}
		}

		/// <summary>
		/// Each call does one step and returns the bytes that DrainOutput places in output, or 0
		/// when more input is needed. Pending bits are drained first, so no block is encoded while
		/// the previous one is still being emptied. A block is flushed whenever the symbol buffer
		/// fills; otherwise State 1 or 3 forces the rest of the window out.
		/// </summary>
		public override int Process(byte[] output, int offset, int length)
		{
			if (!Bits.IsEmpty())
			{
				return DrainOutput(output, offset, length);
			}
			if (InputOffset < InputEnd)
			{
				FillWindow();
			}
			if (flags + Lookahead <= level && CompressBlock(true))
			{
				blockEncoder.FlushBlock(Bits, false);
				blockEncoder.Reset();
				return DrainOutput(output, offset, length);
			}
			if (State != 1 && State != 3)
			{
				if (State == 2)
				{
					return DrainOutput(output, offset, length);
				}
				return 0;
			}
			else
			{
				CompressBlock(false);
				// The symbol buffer filled before every byte was encoded: a non-final block is
				// flushed and State is kept, so the next call continues.
				if (flags != level)
				{
					blockEncoder.FlushBlock(Bits, false);
					blockEncoder.Reset();
					return DrainOutput(output, offset, length);
				}
				// In State 1 this is the last block, the bits are flushed and State becomes 2, so
				// later calls only drain; State 3 ends with a non-final block and returns to 0.
				blockEncoder.FlushBlock(Bits, State == 1);
				blockEncoder.Reset();
				if (State == 1)
				{
					Bits.FlushBits();
				}
				State = ((State == 1) ? 2 : 0);
				return DrainOutput(output, offset, length);
			}
		}
	}
	/// <summary>
	/// A leaf carries a symbol; an inner node has symbol -1, the sum of its children's weights and
	/// always two children.
	/// </summary>
	internal class HuffmanNode
	{
		public int weight;

		public int symbol;

		public HuffmanNode left;

		public HuffmanNode right;

		public HuffmanNode(int nodeWeight, int nodeSymbol)
		{
			weight = nodeWeight;
			symbol = nodeSymbol;
			left = null;
			right = null;
		}

		public HuffmanNode(HuffmanNode leftNode, HuffmanNode rightNode)
		{
			left = leftNode;
			right = rightNode;
			weight = leftNode.weight + rightNode.weight;
			symbol = -1;
		}

		/// <summary>
		/// Writes each leaf's depth into depths[symbol]; this unlimited depth may exceed the
		/// maximum code length, which CountLengths deals with.
		/// </summary>
		public void AssignDepths(byte[] depths, int depth)
		{
			if (left == null)
			{
				depths[symbol] = (byte)depth;
				return;
			}
			left.AssignDepths(depths, depth + 1);
			right.AssignDepths(depths, depth + 1);
		}
	}
	/// <summary>
	/// Array min-heap on weight, with the children of slot i at 2i + 1 and 2i + 2. Ties are not
	/// ordered, so equal weights come out in heap order.
	/// </summary>
	internal class NodeHeap
	{
		/// <summary>
		/// Weight given to missing children in Heapify so they never win; it must exceed any node
		/// weight.
		/// </summary>
		public static int SentinelWeight = 50000000;

		internal HuffmanNode[] nodes;

		public int count;

		private void Heapify(int index)
		{
			int leftWeight = 2 * index + 1 < count ? nodes[2 * index + 1].weight : SentinelWeight;
			int rightWeight = 2 * index + 2 < count ? nodes[2 * index + 2].weight : SentinelWeight;
			int smallest = index;
			if (leftWeight < nodes[index].weight)
			{
				smallest = 2 * index + 1;
			}
			if (rightWeight < nodes[smallest].weight)
			{
				smallest = 2 * index + 2;
			}
			if (smallest != index)
			{
				HuffmanNode swap = nodes[index];
				nodes[index] = nodes[smallest];
				nodes[smallest] = swap;
				Heapify(smallest);
			}
		}

		/// <summary>
		/// Only nonzero weights become leaves. With fewer than two there is no tree, and code 132
		/// makes HuffmanTree.Build use AssignSingleCode. The loop from count / 2 - 1 down builds
		/// the heap bottom-up.
		/// </summary>
		public NodeHeap(short[] weights, int capacity)
		{
			nodes = new HuffmanNode[capacity];
			count = 0;
			for (int i = 0; i < weights.Length; i++)
			{
				if (weights[i] != 0)
				{
					nodes[count++] = new HuffmanNode(weights[i], i);
				}
			}
			if (count < 2)
			{
				throw new EngineException(132, "Trivial heap exception.");
			}
			for (int j = count / 2 - 1; j >= 0; j--)
			{
				Heapify(j);
			}
		}

		/// <summary>
		/// Takes the root, moves the last node into its place and sifts it down.
		/// </summary>
		public HuffmanNode Pop()
		{
			if (count < 1)
			{
				throw new EngineException(199, "extract attempted of empty heap");
			}
			HuffmanNode result = nodes[0];
			nodes[0] = nodes[count - 1];
			count--;
			Heapify(0);
			return result;
		}

		/// <summary>
		/// Moves parents down until the new node's slot is found; capacity suffices in BuildTree
		/// because each round removes two nodes and adds one.
		/// </summary>
		public void Push(HuffmanNode node)
		{
			if (count == nodes.Length)
			{
				throw new EngineException(199, "heap too large");
			}
			count++;
			int index = count - 1;
			while (index > 0 && nodes[(index - 1) / 2].weight > node.weight)
			{
				nodes[index] = nodes[(index - 1) / 2];
				index = (index - 1) / 2;
			}
			nodes[index] = node;
		}
	}
	/// <summary>
	/// Turns frequencies into codeLengths no longer than maxLength and into canonical codes stored
	/// bit-reversed. Build must run before WriteCode, and SetWriter must name the target BitBuffer.
	/// </summary>
	internal class HuffmanTree
	{
		/// <summary>
		/// Number of depth slots above maxLength that CountLengths can record.
		/// </summary>
		private const int OverflowRange = 100;

		public short[] frequencies;

		public short[] codes;

		public byte[] codeLengths;

		private BitBuffer writer;

		private static byte[] reversedNibbles;

		/// <summary>
		/// Fills the 16-entry table from its first four entries, each later group of four adding 2,
		/// 1 or 3 to them modulo 16.
		/// </summary>
		static HuffmanTree()
		{
			reversedNibbles = new byte[16];
			reversedNibbles[0] = 0;
			reversedNibbles[1] = 8;
			reversedNibbles[2] = 4;
			reversedNibbles[3] = 12;
			for (int i = 0; i < 4; i++)
			{
				reversedNibbles[4 + i] = (byte)(reversedNibbles[i] + 2 & 15);
				reversedNibbles[8 + i] = (byte)(reversedNibbles[i] + 1 & 15);
				reversedNibbles[12 + i] = (byte)(reversedNibbles[i] + 3 & 15);
			}
		}

		/// <summary>
		/// Reverses the 16 bits of value by taking its nibbles in reverse order, each mapped
		/// through reversedNibbles; e.g. 0x0001 becomes 0x8000 and 0xC000 becomes 0x0003.
		/// </summary>
		public static short ReverseBits(int value)
		{
			return (short)(reversedNibbles[value & 15] << 12 | reversedNibbles[value >> 4 & 15] << 8 | reversedNibbles[value >> 8 & 15] << 4 | reversedNibbles[value >> 12] & 15);
		}

		public byte maxLength = 15;

		public HuffmanTree(int symbols, int maxBits)
		{
			maxLength = (byte)maxBits;
			frequencies = new short[symbols];
			codes = new short[symbols];
			codeLengths = new byte[symbols];
			for (int i = 0; i < symbols; i++)
			{
				frequencies[i] = 0;
				codes[i] = 0;
				codeLengths[i] = 0;
			}
		}

		/// <summary>
		/// Order matters: depths come from the tree, CountLengths caps them at maxLength, and only
		/// then are codes assigned. Fewer than two used symbols (code 132) give one 1-bit code
		/// instead; other EngineExceptions are rethrown.
		/// </summary>
		public void Build()
		{
			try
			{
				HuffmanNode treeRoot = BuildTree(frequencies);
				treeRoot.AssignDepths(codeLengths, 0);
				short[] numBits = CountLengths(codeLengths);
				AssignCodes(codeLengths, numBits);
			}
			catch (EngineException ex)
			{
				if (ex.GetCode() == 132)
				{
					AssignSingleCode();
				}
				else
				{
					throw ex;
				}
			}
		}

		public void SetWriter(BitBuffer bitWriter)
		{
			writer = bitWriter;
		}

		public void WriteCode(int symbol)
		{
			writer.WriteBits(codes[symbol], codeLengths[symbol]);
		}

		/// <summary>
		/// Number of lengths up to the last nonzero one, at least 1; e.g. lengths 3, 0, 2, 0, 0
		/// give 3.
		/// </summary>
		public int GetCodeCount()
		{
			int last;
			for (last = codeLengths.Length - 1; codeLengths[last] == 0 && last > 0; last--)
			{
			}
			return last + 1;
		}

		/// <summary>
		/// Huffman merging: the two lightest nodes become children of a new node until one node,
		/// the root, remains.
		/// </summary>
		private HuffmanNode BuildTree(short[] weights)
		{
			NodeHeap heap = new NodeHeap(weights, weights.Length);
			while (heap.count > 1)
			{
				HuffmanNode first = heap.Pop();
				HuffmanNode second = heap.Pop();
				HuffmanNode item = new HuffmanNode(first, second);
				heap.Push(item);
			}
			return heap.Pop();
		}

		/// <summary>
		/// Runs after depths above maxLength were cut to maxLength. It moves counts from shorter
		/// lengths toward maxLength, subtracting each move from overflow until it is used up, then
		/// hands back any overshoot. Finally it reassigns lengths: the heap pops the rarest symbols
		/// first, and they take the longest lengths.
		/// </summary>
		private void LimitLengths(byte[] lengths, short[] lengthCounts, int overflow)
		{
			int bits = this.maxLength;
			while (true)
			{
				if (lengthCounts[--bits] != 0)
				{
					while (true)
					{
						lengthCounts[bits]--;
						lengthCounts[bits + 1]++;
						overflow -= 1 << this.maxLength - bits;
						bits++;
						if (overflow <= 0 || bits >= maxLength)
						{
							break;
						}
					}
					if (overflow <= 0)
					{
						break;
					}
				}
			}
			// A negative overflow means too many codes were lengthened, so overflow / 2 codes move
			// from maxLength back to maxLength - 1.
			if (overflow < 0)
			{
				lengthCounts[maxLength] += (short)(overflow / 2);
				lengthCounts[maxLength - 1] -= (short)(overflow / 2);
			}
			try
			{
				// Overflow needs at least two used symbols, so a trivial heap here is reported as
				// the internal error 199.
				NodeHeap heap = new NodeHeap(frequencies, frequencies.Length);
				for (int length = this.maxLength; length >= 1; length--)
				{
					for (int i = 0; i < lengthCounts[length]; i++)
					{
						lengths[heap.Pop().symbol] = (byte)length;
					}
				}
			}
			catch (EngineException ex)
			{
				if (ex.GetCode() == 132)
				{
					throw new EngineException(199, "Unexpected trivial heap.");
				}
				throw ex;
			}
		}

		/// <summary>
		/// Walks the depths beyond maxLength from deepest up. carry is the node count at the
		/// current depth, leaves plus parents of pairs one level down, so the count carried up must
		/// be even; total sums these counts. Example with maxLength 15: two leaves at depth 17 and
		/// one at 16 give 2, then 1 + 1, so total 4.
		/// </summary>
		private int CountOverflow(byte[] overflowCounts)
		{
			int length = this.maxLength + OverflowRange - 1;
			int total = 0;
			int carry = 0;
			while (length >= maxLength + 1)
			{
				if (carry % 2 != 0)
				{
					throw new EngineException(199, "Uneven overflow.");
				}
				carry /= 2;
				total += (int)overflowCounts[length] + carry;
				carry += overflowCounts[length];
				length--;
			}
			return total;
		}

		/// <summary>
		/// Counts codes per length, with index 0 counting unused symbols. Depths above maxLength
		/// are cut to it and recorded per depth, and if any were cut LimitLengths repairs the
		/// counts and lengths.
		/// </summary>
		private short[] CountLengths(byte[] lengths)
		{
			byte[] overflowCounts = new byte[maxLength + OverflowRange];
			for (int i = 0; i < maxLength + OverflowRange; i++)
			{
				overflowCounts[i] = 0;
			}
			bool overflowed = false;
			short[] lengthCounts = new short[maxLength + 1];
			for (int j = 0; j <= maxLength; j++)
			{
				lengthCounts[j] = 0;
			}
			for (int k = 0; k < lengths.Length; k++)
			{
				if (lengths[k] > maxLength)
				{
					overflowCounts[(int)lengths[k]]++;
					lengths[k] = maxLength;
					overflowed = true;
				}
				lengthCounts[(int)lengths[k]]++;
			}
			if (overflowed)
			{
				LimitLengths(lengths, lengthCounts, CountOverflow(overflowCounts));
			}
			return lengthCounts;
		}

		/// <summary>
		/// Canonical codes on 16-bit left-aligned values: a code of length i takes 1 &lt;&lt; (16 -
		/// i) of the 65536 space, shorter lengths come first and equal lengths follow symbol order.
		/// The sum must be exactly 65536. Example: lengths 1, 2, 2 give 0x0000, 0x8000 and 0xC000,
		/// stored as 0, 1 and 3.
		/// </summary>
		private void AssignCodes(byte[] lengths, short[] lengthCounts)
		{
			int code = 0;
			lengthCounts[0] = 0;
			int[] nextCodes = new int[maxLength + 1];
			for (int i = 1; i <= maxLength; i++)
			{
				nextCodes[i] = code;
				code += lengthCounts[i] << 16 - i;
			}
			if (code != 65536)
			{
				throw new EngineException(199, "Codes do not add up");
			}
			for (int j = 0; j < lengths.Length; j++)
			{
				if (lengths[j] != 0)
				{
					codes[j] = ReverseBits(nextCodes[(int)lengths[j]]);
					nextCodes[(int)lengths[j]] += 1 << 16 - lengths[j];
				}
			}
		}

		/// <summary>
		/// Gives the first used symbol, or symbol 0 if none is used, length 1 with code 0;
		/// AssignCodes' sum check does not apply here.
		/// </summary>
		private void AssignSingleCode()
		{
			int i;
			for (i = 0; i < frequencies.Length && frequencies[i] == 0; i++)
			{
			}
			if (i != frequencies.Length)
			{
				codeLengths[i] = 1;
				return;
			}
			codeLengths[0] = 1;
		}
	}
	/// <summary>
	/// Adds a run-length form of codeLengths in deflate's code-length alphabet: 0-15 are lengths,
	/// 16 repeats the previous length 3-6 times, and 17 and 18 give runs of 3-10 and 11-138 zeros.
	/// RunLengthEncode allocates new arrays but continues from symbolCount, which only the
	/// constructor zeroes.
	/// </summary>
	internal class RunLengthTree : HuffmanTree
	{
		internal byte[] encodedSymbols;

		internal int[] extraValues;

		internal int[] extraBits;

		internal int symbolCount;

		public RunLengthTree(int symbols, int maxBits)
			: base(symbols, maxBits)
		{
			symbolCount = 0;
		}

		/// <summary>
		/// Counts entries from start equal to value, at most maxRun.
		/// </summary>
		private int CountRun(int value, int start, int maxRun)
		{
			int run = 0;
			while (start < codeLengths.Length && run < maxRun && codeLengths[start++] == value)
			{
				run++;
			}
			return run;
		}

		public void RunLengthEncode()
		{
			int i = 0;
			encodedSymbols = new byte[codeLengths.Length];
			extraValues = new int[codeLengths.Length];
			extraBits = new int[codeLengths.Length];
			while (i < codeLengths.Length)
			{
				if (codeLengths[i] == 0)
				{
					// run includes codeLengths[i]; the 137 further entries cap it at 138, the
					// longest run an 18 can give.
					int run = 1 + CountRun(0, i + 1, 137);
					// Zeros reaching the end are not sent, matching GetCodeCount, but an all-zero
					// table still sends one 0.
					if (i + run == codeLengths.Length)
					{
						if (symbolCount == 0)
						{
							encodedSymbols[symbolCount++] = 0;
						}
						break;
					}
					// Example: 20 zeros give symbol 18 with the 7-bit value 9; a run of 1 or 2
					// sends a single 0 and the next pass handles the rest.
					if (run >= 11)
					{
						extraBits[symbolCount] = 7;
						extraValues[symbolCount] = run - 11;
						encodedSymbols[symbolCount++] = 18;
						i += run;
					}
					else if (run >= 3)
					{
						extraBits[symbolCount] = 3;
						extraValues[symbolCount] = run - 3;
						encodedSymbols[symbolCount++] = 17;
						i += run;
					}
					else
					{
						encodedSymbols[symbolCount++] = 0;
						i++;
					}
				}
				else
				{
					// The length itself is always sent; if three to six copies follow (run 4 to
					// 7), one 16 with the 2-bit value run - 4 covers them. Example: five 8s give
					// 8, then 16 with value 1.
					int run = 1 + CountRun(codeLengths[i], i + 1, 6);
					encodedSymbols[symbolCount++] = codeLengths[i];
					i++;
					if (run >= 4)
					{
						extraValues[symbolCount] = (byte)(run - 4);
						extraBits[symbolCount] = 2;
						encodedSymbols[symbolCount++] = 16;
						i += run - 1;
					}
				}
			}
		}

		/// <summary>
		/// lengthTree must already be built from the CountSymbols totals; symbols 16-18 are
		/// followed by their extra bits.
		/// </summary>
		public void WriteTree(BitBuffer output, HuffmanTree lengthTree)
		{
			lengthTree.SetWriter(output);
			for (int i = 0; i < symbolCount; i++)
			{
				lengthTree.WriteCode(encodedSymbols[i]);
				if (encodedSymbols[i] > 15)
				{
					output.WriteBits(extraValues[i], extraBits[i]);
				}
			}
		}

		/// <summary>
		/// The literal and distance trees both feed the same lengthTree, which FlushBlock builds
		/// only after both calls.
		/// </summary>
		public void CountSymbols(HuffmanTree lengthTree)
		{
			for (int i = 0; i < symbolCount; i++)
			{
				lengthTree.frequencies[(int)encodedSymbols[i]]++;
			}
		}
	}
	/// <summary>
	/// Buffers up to BufferSize symbols: a literal is stored with distance 0, a match as length - 3
	/// with its distance, and frequencies are counted as symbols arrive. FlushBlock writes one
	/// dynamic-code block and leaves counts, trees and symbolCount in place, so Reset must follow
	/// it.
	/// </summary>
	internal class BlockEncoder
	{
		public const int BufferSize = 16384;

		internal RunLengthTree literalTree;

		internal RunLengthTree distanceTree;

		internal HuffmanTree codeLengthTree;

		internal byte[] literals;

		internal short[] distances;

		/// <summary>
		/// The deflate order in which the 19 code-length lengths are written; trailing zeros in
		/// this order are left out.
		/// </summary>
		internal byte[] codeLengthOrder = new byte[19];

		internal int symbolCount;

		public BlockEncoder()
		{
			codeLengthOrder[0] = 16;
			codeLengthOrder[1] = 17;
			codeLengthOrder[2] = 18;
			codeLengthOrder[3] = 0;
			codeLengthOrder[4] = 8;
			codeLengthOrder[5] = 7;
			codeLengthOrder[6] = 9;
			codeLengthOrder[7] = 6;
			codeLengthOrder[8] = 10;
			codeLengthOrder[9] = 5;
			codeLengthOrder[10] = 11;
			codeLengthOrder[11] = 4;
			codeLengthOrder[12] = 12;
			codeLengthOrder[13] = 3;
			codeLengthOrder[14] = 13;
			codeLengthOrder[15] = 2;
			codeLengthOrder[16] = 14;
			codeLengthOrder[17] = 1;
			codeLengthOrder[18] = 15;
			literalTree = new RunLengthTree(286, 15);
			distanceTree = new RunLengthTree(30, 15);
			codeLengthTree = new HuffmanTree(19, 7);
			literals = new byte[BufferSize];
			distances = new short[BufferSize];
			symbolCount = 0;
		}

		public void Reset()
		{
			literalTree = new RunLengthTree(286, 15);
			distanceTree = new RunLengthTree(30, 15);
			codeLengthTree = new HuffmanTree(19, 7);
			for (int i = 0; i < BufferSize; i++)
			{
				literals[i] = 0;
				distances[i] = 0;
			}
			symbolCount = 0;
		}

		/// <summary>
		/// Takes match length minus 3 (0..255); each halving while the value is at least 8 adds 4
		/// to the code. Example: match 23 gives 20, 10, 5, so 257 + 4 + 4 + 5 = 270. 255 (match
		/// 258) is mapped to 285.
		/// </summary>
		private int LengthCode(int length)
		{
			if (length == 255)
			{
				return 285;
			}
			int code = 257;
			for (; length >= 8; length >>= 1)
			{
				code += 4;
			}
			return code + length;
		}

		/// <summary>
		/// Maps a distance of 1..32768 to symbol 0..29 by halving steps on distance - 1. Example:
		/// 100 gives 99, over 31 adds 8 and leaves 6, over 3 adds 2 and leaves 3, result 13.
		/// </summary>
		private int DistanceCode(int distance)
		{
			distance--;
			int code = 0;
			if (distance > 511)
			{
				code += 16;
				distance >>= 8;
			}
			if (distance > 31)
			{
				code += 8;
				distance >>= 4;
			}
			if (distance > 7)
			{
				code += 4;
				distance >>= 2;
			}
			if (distance > 3)
			{
				code += 2;
				distance >>= 1;
			}
			return code + distance;
		}

		/// <summary>
		/// Returns true when the buffer is full; the caller must flush before the next add, which
		/// would run past the arrays.
		/// </summary>
		public bool AddLiteral(int value)
		{
			literals[symbolCount] = (byte)value;
			distances[symbolCount] = 0;
			symbolCount++;
			literalTree.frequencies[value]++;
			return symbolCount == BufferSize;
		}

		/// <summary>
		/// length must be 3..258 and distance 1..32768: length - 3 fits a byte, and a nonzero
		/// distance lets FlushBlock tell matches from literals.
		/// </summary>
		public bool AddMatch(int length, int distance)
		{
			literals[symbolCount] = (byte)(length - 3);
			distances[symbolCount] = (short)distance;
			symbolCount++;
			literalTree.frequencies[LengthCode(length - 3)]++;
			distanceTree.frequencies[DistanceCode(distance)]++;
			return symbolCount == BufferSize;
		}

		/// <summary>
		/// Fixed order: count one end-of-block symbol, build both trees, run-length encode their
		/// lengths, count those into codeLengthTree and build it, then write the header,
		/// code-length lengths, both tables and the symbols, ending with code 256.
		/// </summary>
		public void FlushBlock(BitBuffer output, bool lastBlock)
		{
			literalTree.frequencies[256]++;
			literalTree.Build();
			distanceTree.Build();
			literalTree.RunLengthEncode();
			distanceTree.RunLengthEncode();
			literalTree.CountSymbols(codeLengthTree);
			distanceTree.CountSymbols(codeLengthTree);
			codeLengthTree.Build();
			// Smallest count, at least 4, covering the last used entry in codeLengthOrder; after a
			// hit the loop ends because i no longer exceeds lengthCodes.
			int lengthCodes = 4;
			for (int i = 18; i > lengthCodes; i--)
			{
				if (codeLengthTree.codeLengths[(int)codeLengthOrder[i]] != 0)
				{
					lengthCodes = i + 1;
				}
			}
			// Header: final-block bit, block type 2 (dynamic codes), then HLIT - 257, HDIST - 1
			// and HCLEN - 4.
			output.WriteBits(lastBlock ? 1 : 0, 1);
			output.WriteBits(2, 2);
			output.WriteBits(literalTree.GetCodeCount() - 257, 5);
			output.WriteBits(distanceTree.GetCodeCount() - 1, 5);
			output.WriteBits(lengthCodes - 4, 4);
			for (int j = 0; j < lengthCodes; j++)
			{
				output.WriteBits(codeLengthTree.codeLengths[(int)codeLengthOrder[j]], 3);
			}
			literalTree.WriteTree(output, codeLengthTree);
			distanceTree.WriteTree(output, codeLengthTree);
			literalTree.SetWriter(output);
			distanceTree.SetWriter(output);
			for (int k = 0; k < symbolCount; k++)
			{
				if (distances[k] == 0)
				{
					literalTree.WriteCode(literals[k] & 255);
				}
				else
				{
					int length = literals[k] & 255;
					int distance = distances[k] & 65535;
					int lengthCode = LengthCode(length);
					int distanceCode = DistanceCode(distance);
					literalTree.WriteCode(lengthCode);
					// Codes 257-264 and 285 carry no extra bits; the rest take (code - 261) / 4
					// bits, e.g. 270 takes 2 bits with value 20 & 3 = 0.
					if (lengthCode >= 261 && lengthCode <= 284)
					{
						int lengthExtra = (lengthCode - 261) / 4;
						output.WriteBits(length & (1 << lengthExtra) - 1, lengthExtra);
					}
					distanceTree.WriteCode(distanceCode);
					// Codes 0-3 carry no extra bits; code 13 takes (13 - 2) / 2 = 5 bits, so
					// distance 100 writes 99 & 31 = 3.
					if (distanceCode >= 4)
					{
						int distanceExtra = (distanceCode - 2) / 2;
						output.WriteBits(distance - 1 & (1 << distanceExtra) - 1, distanceExtra);
					}
				}
			}
			literalTree.WriteCode(256);
		}
	}
	/// <summary>
	/// Reads from whichever backend the constructor set, checked in the order file, stream, byte
	/// array. Writing, resizing and GetFile need the file backend and throw IOException otherwise.
	/// For a stream, streamPosition counts bytes read or skipped and backs GetPosition, Seek and
	/// Length.
	/// </summary>
	internal class InputSource
	{
		private App.CertificateStorage.FileWriter file;

		private byte[] data;

		private int position;

		private App.CertificateStorage.StreamAdapter stream;

		private long streamPosition;

		public InputSource(string path, string mode)
		{
			file = new App.CertificateStorage.FileWriter(path, mode);
		}

		public InputSource(App.CertificateStorage.TempFile tempFile, string mode)
		{
			file = new App.CertificateStorage.FileWriter(tempFile, mode);
		}

		public InputSource(byte[] bytes)
		{
			data = StringHelper.Clone(bytes);
		}

		public InputSource(byte[] bytes, int offset, int length)
		{
			data = StringHelper.CopyRange(bytes, offset, length);
		}

		public InputSource(App.CertificateStorage.StreamAdapter source)
		{
			stream = source;
		}

		public InputSource(App.CertificateStorage.FileWriter source)
		{
			file = source;
		}

		public bool IsFile()
		{
			return file != null;
		}

		public App.CertificateStorage.FileWriter GetFile()
		{
			if (file == null)
			{
				throw new System.IO.IOException("Not a RandomAccessFile.");
			}
			return file;
		}

		/// <summary>
		/// Returns 0..255, or -1 at the end of the array; the stream position advances only on a
		/// real byte.
		/// </summary>
		public int ReadByte()
		{
			if (file != null)
			{
				return file.ReadByte();
			}
			if (stream != null)
			{
				int value = stream.ReadByte();
				if (value > -1)
				{
					streamPosition++;
				}
				return value;
			}
			if (position >= data.Length)
			{
				return -1;
			}
			return data[position++] & 255;
		}

		/// <summary>
		/// The array backend returns -1 when already at the end and otherwise clamps count to the
		/// bytes left.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			if (file != null)
			{
				return file.Read(buffer, offset, count);
			}
			if (stream != null)
			{
				int read = stream.Read(buffer, offset, count);
				if (read > 0)
				{
					streamPosition += read;
				}
				return read;
			}
			if (position >= data.Length)
			{
				return -1;
			}
			if (count > data.Length - position)
			{
				count = data.Length - position;
			}
			Array.Copy(data, position, buffer, offset, count);
			position += count;
			return count;
		}

		public int ReadAll(byte[] buffer)
		{
			return Read(buffer, 0, buffer.Length);
		}

		public int Skip(int count)
		{
			if (file != null)
			{
				return file.SkipBytes(count);
			}
			if (stream != null)
			{
				streamPosition += count;
				return (int)stream.Skip(count);
			}
			if (position >= data.Length)
			{
				return -1;
			}
			if (count > data.Length - position)
			{
				count = data.Length - position;
			}
			position += count;
			return count;
		}

		public void WriteByte(int value)
		{
			if (file == null)
			{
				throw new System.IO.IOException();
			}
			file.WriteByte(value);
		}

		public void WriteAll(byte[] buffer)
		{
			if (file == null)
			{
				throw new System.IO.IOException();
			}
			file.Write(buffer);
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			if (file == null)
			{
				throw new System.IO.IOException();
			}
			file.Write(buffer, offset, count);
		}

		public long GetPosition()
		{
			if (file != null)
			{
				return file.GetPosition();
			}
			if (stream != null)
			{
				return streamPosition;
			}
			return position;
		}

		/// <summary>
		/// A stream is skipped back by the counted position and then forward by offset, so offset
		/// is measured from where counting began.
		/// </summary>
		public void Seek(long offset)
		{
			if (file != null)
			{
				file.Seek(offset);
				return;
			}
			if (stream != null)
			{
				stream.Skip(-streamPosition);
				stream.Skip(offset);
				streamPosition = offset;
				return;
			}
			if (offset < 0L || offset > data.Length)
			{
				throw new System.IO.IOException("Array index out of bounds.");
			}
			position = (int)offset;
		}

		/// <summary>
		/// For a stream this is the counted position plus what Available reports.
		/// </summary>
		public long Length
		{
			get
			{
				if (file != null)
				{
					return file.Length;
				}
				if (stream != null)
				{
					return streamPosition + stream.Available();
				}
				return data.Length;
			}
		}

		public void SetLength(long length)
		{
			if (file != null)
			{
				file.SetLength(length);
				return;
			}
			throw new System.IO.IOException();
		}

		/// <summary>
		/// A file input is closed here, so its handle is released; a second call does nothing.
		/// </summary>
		public void Flush()
		{
			if (file != null)
			{
				file.Flush();
				file.Close();
				file = null;
			}
		}

		/// <summary>
		/// The array backend throws IOException at the end instead of returning -1.
		/// </summary>
		public byte ReadRequiredByte()
		{
			if (file != null)
			{
				return file.ReadRequiredByte();
			}
			if (stream != null)
			{
				int value = stream.ReadByte();
				if (value > -1)
				{
					streamPosition++;
				}
				return (byte)value;
			}
			if (position == data.Length)
			{
				throw new System.IO.IOException("End of input reached.");
			}
			return data[position++];
		}
	}
	/// <summary>
	/// Three 32-bit keys start from fixed values and are then mixed with every password byte.
	/// GetKeyByte derives one byte from key2 without changing state, and UpdateKeys advances all
	/// three keys with one byte.
	/// </summary>
	internal class EncryptionKeys
	{
		private uint key0;

		private uint key1;

		private uint key2;

		public EncryptionKeys()
		{
		}

		public EncryptionKeys(byte[] password)
		{
			InitKeys(password);
		}

		public void InitKeys(byte[] password)
		{
			key0 = 305419896u;
			key1 = 591751049u;
			key2 = 878082192u;
			UpdateKeysFromBytes(password);
		}

		public byte GetKeyByte()
		{
			// Takes the low 16 bits of key2 with bit 1 forced on; the byte returned is bits 8-15
			// of temp * (temp ^ 1).
			uint temp = (key2 & 65535u) | 2u;
			return (byte)(temp * (temp ^ 1u) >> 8);
		}

		public void UpdateKeys(byte value)
		{
			// key0 feeds key1 and key1's top byte feeds key2, so these steps must run in this
			// order; uint arithmetic wraps modulo 2^32.
			key0 = Crc32.Update(key0, value);
			key1 += (key0 & 255u);
			key1 = key1 * 134775813u + 1u;
			key2 = Crc32.Update(key2, (byte)(key1 >> 24));
		}

		public void UpdateKeysFromBytes(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				UpdateKeys(bytes[i]);
			}
		}
	}
	/// <summary>
	/// Numbers for EngineException: 132 is the value NodeHeap throws for fewer than two leaves and
	/// HuffmanTree.Build catches, and 199 marks the internal errors raised in this file. Those
	/// throws use literal numbers, so editing a constant here does not change them.
	/// </summary>
	internal class StatusCodes
	{
		internal const int Code100 = 100;

		internal const int Code101 = 101;

		internal const int Code102 = 102;

		internal const int Code103 = 103;

		internal const int Code104 = 104;

		internal const int Code105 = 105;

		internal const int Code106 = 106;

		internal const int Code111 = 111;

		internal const int Code112 = 112;

		internal const int Code113 = 113;

		internal const int Code114 = 114;

		internal const int Code115 = 115;

		internal const int Code116 = 116;

		internal const int Code117 = 117;

		internal const int Code118 = 118;

		internal const int Code119 = 119;

		internal const int Code120 = 120;

		internal const int Code121 = 121;

		internal const int Code122 = 122;

		internal const int Code124 = 124;

		internal const int Code125 = 125;

		internal const int Code126 = 126;

		internal const int Code127 = 127;

		internal const int Code128 = 128;

		internal const int Code129 = 129;

		internal const int Code130 = 130;

		internal const int Code131 = 131;

		internal const int Code132 = 132;

		internal const int Code133 = 133;

		internal const int Code134 = 134;

		internal const int Code135 = 135;

		internal const int Code136 = 136;

		internal const int Code150 = 150;

		internal const int Code151 = 151;

		internal const int Code152 = 152;

		internal const int Code153 = 153;

		internal const int Code154 = 154;

		internal const int Code155 = 155;

		internal const int Code156 = 156;

		internal const int Code199 = 199;

		internal const int Code250 = 250;

		internal const int Code253 = 253;

		internal const int Code300 = 300;

		internal const int Code301 = 301;

		internal const int Code310 = 310;
	}
}
