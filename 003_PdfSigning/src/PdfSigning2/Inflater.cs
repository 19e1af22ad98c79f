namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Raw deflate decoder (RFC 1951) fed in pieces: SetInput hands it compressed bytes, Inflate
    /// takes out what they decode to. It reads no zlib or gzip framing; GetRemaining and
    /// TakeRemaining give the input left after the final block, where such a trailer starts.
    /// Decoded bytes pass through a SlidingWindow, which also serves the back references.
    /// </summary>
    internal class Inflater
    {
        private const int StateHeader = 0, StateStoredLength = 1, StateStored = 2, StateDynamic = 3, StateCodes = 4, StateDone = 5;
        private const int MaxMatch = 258;

        private static readonly int[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
        private static readonly int[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
        private static readonly int[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
        private static readonly int[] DistanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
        private static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        private static readonly HuffmanCode FixedLiterals = BuildFixedLiterals();
        private static readonly HuffmanCode FixedDistances = BuildFixedDistances();

        private readonly InflaterInput input = new InflaterInput();
        private readonly SlidingWindow window = new SlidingWindow(32768);
        private int state = StateHeader;
        private bool finalBlock;
        private bool needsInput = true;
        private int storedRemaining;
        private long totalOut;
        private HuffmanCode literals;
        private HuffmanCode distances;

        /// <summary>Adds compressed bytes after those not yet decoded.</summary>
        public void SetInput(byte[] data, int offset, int count)
        {
            input.SetInput(data, offset, count);
            needsInput = false;
        }

        /// <summary>True when decoding cannot go on until more input is set.</summary>
        public bool NeedsInput() { return needsInput && state != StateDone; }

        /// <summary>True once the final block is decoded and all its output taken.</summary>
        public bool IsFinished() { return state == StateDone && window.AvailableBytes() == 0; }

        /// <summary>Input bytes not used by the deflate data (after the end: the trailer that follows it).</summary>
        public int GetRemaining() { return input.AvailableBytes(); }

        /// <summary>Takes up to count of the bytes GetRemaining counts.</summary>
        public byte[] TakeRemaining(int count)
        {
            byte[] result = new byte[Math.Min(count, input.AvailableBytes())];
            input.CopyBytes(result, 0, result.Length);
            return result;
        }

        /// <summary>Decodes into the buffer; returns how many bytes it gave, 0 when it needs input or is finished.</summary>
        public int Inflate(byte[] buffer, int offset, int count)
        {
            int produced = 0;
            while (produced < count) {
                if (window.AvailableBytes() > 0) {
                    produced += window.ReadOut(buffer, offset + produced, Math.Min(count - produced, window.AvailableBytes()));
                    continue;
                }
                if (state == StateDone || !Decode()) break;
            }
            return produced;
        }

        /// <summary>Decodes as far as the window and input allow; false when nothing could be done.</summary>
        private bool Decode()
        {
            switch (state) {
                case StateHeader: {
                    int header = input.PeekBits(3);
                    if (header < 0) return Starved();
                    input.DropBits(3);
                    finalBlock = (header & 1) != 0;
                    switch (header >> 1) {
                        case 0: input.SkipToByteBoundary(); state = StateStoredLength; break;
                        case 1: literals = FixedLiterals; distances = FixedDistances; state = StateCodes; break;
                        case 2: state = StateDynamic; break;
                        default: throw new EngineException(102, "Invalid deflate block type.");
                    }
                    return true;
                }
                case StateStoredLength: {
                    if (input.AvailableBytes() < 4) return Starved();
                    byte[] lengths = new byte[4];
                    input.CopyBytes(lengths, 0, 4);
                    int length = lengths[0] | (lengths[1] << 8);
                    int complement = lengths[2] | (lengths[3] << 8);
                    if ((length ^ 0xFFFF) != complement) throw new EngineException(102, "Invalid stored block length.");
                    storedRemaining = length;
                    state = StateStored;
                    return true;
                }
                case StateStored: {
                    if (storedRemaining == 0) {
                        EndBlock();
                        return true;
                    }
                    int copied = window.FillFrom(input, storedRemaining);
                    if (copied == 0) return Starved();
                    storedRemaining -= copied;
                    totalOut += copied;
                    return true;
                }
                case StateDynamic: {
                    input.Mark();
                    if (!ReadDynamicTrees()) {
                        input.Reset();
                        return Starved();
                    }
                    state = StateCodes;
                    return true;
                }
                case StateCodes:
                    return DecodeCodes();
            }
            return false;
        }

        private bool Starved()
        {
            needsInput = true;
            return false;
        }

        private void EndBlock()
        {
            if (!finalBlock) {
                state = StateHeader;
                return;
            }
            // What follows the deflate data starts at the next byte.
            input.SkipToByteBoundary();
            state = StateDone;
        }

        /// <summary>Decodes literal and match codes until the window is nearly full, the block ends or the input runs short.</summary>
        private bool DecodeCodes()
        {
            bool progress = false;
            while (window.FreeSpace() >= MaxMatch) {
                input.Mark();
                int symbol = literals.Decode(input);
                if (symbol < 0) return Restore(progress);
                if (symbol < 256) {
                    input.Commit();
                    window.WriteByte(symbol);
                    totalOut++;
                    progress = true;
                    continue;
                }
                if (symbol == 256) {
                    input.Commit();
                    EndBlock();
                    return true;
                }
                symbol -= 257;
                if (symbol >= LengthBase.Length) throw new EngineException(102, "Invalid deflate length code.");
                int extra = input.ReadBits(LengthExtra[symbol]);
                if (extra < 0) return Restore(progress);
                int length = LengthBase[symbol] + extra;
                int code = distances.Decode(input);
                if (code < 0) return Restore(progress);
                if (code >= DistanceBase.Length) throw new EngineException(102, "Invalid deflate distance code.");
                extra = input.ReadBits(DistanceExtra[code]);
                if (extra < 0) return Restore(progress);
                int distance = DistanceBase[code] + extra;
                if (distance > totalOut) throw new EngineException(102, "Invalid deflate distance.");
                input.Commit();
                window.CopyMatch(length, distance);
                totalOut += length;
                progress = true;
            }
            return true;
        }

        private bool Restore(bool progress)
        {
            input.Reset();
            needsInput = true;
            return progress;
        }

        /// <summary>Reads the code lengths of a dynamic block and builds its codes; false when the input ends first.</summary>
        private bool ReadDynamicTrees()
        {
            int head = input.ReadBits(14);
            if (head < 0) return false;
            int literalCount = (head & 31) + 257;
            int distanceCount = ((head >> 5) & 31) + 1;
            int lengthCodeCount = (head >> 10) + 4;
            byte[] lengthLengths = new byte[19];
            for (int i = 0; i < lengthCodeCount; i++) {
                int bits = input.ReadBits(3);
                if (bits < 0) return false;
                lengthLengths[CodeLengthOrder[i]] = (byte)bits;
            }
            HuffmanCode lengthCode = new HuffmanCode(lengthLengths, 0, 19);
            byte[] lengths = new byte[literalCount + distanceCount];
            int index = 0;
            while (index < lengths.Length) {
                int symbol = lengthCode.Decode(input);
                if (symbol < 0) return false;
                if (symbol < 16) {
                    lengths[index++] = (byte)symbol;
                    continue;
                }
                int repeat;
                byte value = 0;
                if (symbol == 16) {
                    if (index == 0) throw new EngineException(102, "Invalid deflate code lengths.");
                    value = lengths[index - 1];
                    repeat = input.ReadBits(2);
                    if (repeat < 0) return false;
                    repeat += 3;
                } else if (symbol == 17) {
                    repeat = input.ReadBits(3);
                    if (repeat < 0) return false;
                    repeat += 3;
                } else {
                    repeat = input.ReadBits(7);
                    if (repeat < 0) return false;
                    repeat += 11;
                }
                if (index + repeat > lengths.Length) throw new EngineException(102, "Invalid deflate code lengths.");
                while (repeat-- > 0) lengths[index++] = value;
            }
            literals = new HuffmanCode(lengths, 0, literalCount);
            distances = new HuffmanCode(lengths, literalCount, distanceCount);
            input.Commit();
            return true;
        }

        private static HuffmanCode BuildFixedLiterals()
        {
            byte[] lengths = new byte[288];
            for (int i = 0; i < 288; i++) lengths[i] = (byte)(i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8);
            return new HuffmanCode(lengths, 0, 288);
        }

        private static HuffmanCode BuildFixedDistances()
        {
            byte[] lengths = new byte[30];
            for (int i = 0; i < 30; i++) lengths[i] = 5;
            return new HuffmanCode(lengths, 0, 30);
        }

        /// <summary>A canonical Huffman code, decoded one bit at a time.</summary>
        private sealed class HuffmanCode
        {
            private readonly int[] counts = new int[16];
            private readonly int[] symbols;

            internal HuffmanCode(byte[] lengths, int start, int count)
            {
                symbols = new int[count];
                for (int i = 0; i < count; i++) counts[lengths[start + i]]++;
                counts[0] = 0;
                int[] offsets = new int[16];
                for (int len = 1; len < 16; len++) offsets[len] = offsets[len - 1] + counts[len - 1];
                for (int i = 0; i < count; i++) {
                    if (lengths[start + i] != 0) symbols[offsets[lengths[start + i]]++] = i;
                }
            }

            /// <summary>The next symbol, or -1 when the input holds too few bits for it.</summary>
            internal int Decode(InflaterInput input)
            {
                int code = 0, first = 0, index = 0;
                for (int len = 1; len < 16; len++) {
                    int bits = input.PeekBits(len);
                    if (bits < 0) return -1;
                    code |= (bits >> (len - 1)) & 1;
                    int count = counts[len];
                    if (code - first < count) {
                        input.DropBits(len);
                        return symbols[index + code - first];
                    }
                    index += count;
                    first = (first + count) << 1;
                    code <<= 1;
                }
                throw new EngineException(102, "Invalid deflate code.");
            }
        }
    }

    /// <summary>
    /// The compressed input of an Inflater: a queue of bytes read bit by bit, least significant
    /// bit first. Mark/Reset/Commit let a decoder take back a step that ran out of input.
    /// </summary>
    internal class InflaterInput
    {
        private byte[] data = new byte[0];
        private int start;
        private int end;
        private uint bits;
        private int bitCount;
        private int markStart = -1;
        private uint markBits;
        private int markBitCount;

        public void SetInput(byte[] buffer, int offset, int count)
        {
            int keep = markStart >= 0 ? markStart : start;
            int pending = end - keep;
            byte[] next = new byte[pending + count];
            Buffer.BlockCopy(data, keep, next, 0, pending);
            Buffer.BlockCopy(buffer, offset, next, pending, count);
            data = next;
            start -= keep;
            if (markStart >= 0) markStart -= keep;
            end = pending + count;
        }

        public void Mark()
        {
            markStart = start;
            markBits = bits;
            markBitCount = bitCount;
        }

        public void Reset()
        {
            if (markStart < 0) return;
            start = markStart;
            bits = markBits;
            bitCount = markBitCount;
            markStart = -1;
        }

        public void Commit() { markStart = -1; }

        /// <summary>The next count bits (up to 24) without taking them; -1 when there are fewer.</summary>
        public int PeekBits(int count)
        {
            while (bitCount < count) {
                if (start >= end) return -1;
                bits |= (uint)data[start++] << bitCount;
                bitCount += 8;
            }
            return (int)(bits & ((1u << count) - 1));
        }

        public void DropBits(int count)
        {
            bits >>= count;
            bitCount -= count;
        }

        /// <summary>Takes count bits; -1 (and nothing taken) when there are fewer.</summary>
        public int ReadBits(int count)
        {
            if (count == 0) return 0;
            int value = PeekBits(count);
            if (value >= 0) DropBits(count);
            return value;
        }

        public void SkipToByteBoundary() { DropBits(bitCount & 7); }

        /// <summary>Whole bytes still to be read, counting those already in the bit buffer.</summary>
        public int AvailableBytes() { return end - start + (bitCount >> 3); }

        /// <summary>Copies up to count whole bytes (the input must be at a byte boundary); returns how many.</summary>
        public int CopyBytes(byte[] target, int offset, int count)
        {
            int copied = 0;
            while (bitCount >= 8 && copied < count) {
                target[offset + copied++] = (byte)bits;
                DropBits(8);
            }
            int n = Math.Min(count - copied, end - start);
            Buffer.BlockCopy(data, start, target, offset + copied, n);
            start += n;
            return copied + n;
        }
    }
}
