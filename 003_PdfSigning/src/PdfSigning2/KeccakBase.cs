/*
 * Implements a sponge hash over a 5-by-5 array of 64-bit lanes and exposes it through
 * HashAlgorithm. HashCore buffers input until a full rate-sized block exists, then passes whole
 * blocks to AbsorbBlocks. AbsorbBlocks XORs each block into the lanes and runs the 24-round
 * permutation after every block. HashFinal pads the leftover bytes to one block, absorbs it, and
 * reads the digest from the first lanes of the state. Subclasses set rateBytes and HashSizeValue
 * in their constructors and then call Initialize again; CopyStateTo and CloneState carry the
 * lanes, buffer and settings over to a fresh instance.
 */
namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    internal class KeccakBase : HashAlgorithm
    {
        protected const byte StateSetup = 1;
        protected const byte StateAbsorb = 2;
        protected const byte StateSqueeze = 4;
        protected const byte StateFinal = 5;
        protected const byte StateError = 6;
        protected const byte StateClosed = 7;
        protected const int SingleByteMode = 1;
        protected const int DoubleByteMode = 2;
        public const int WordBits = 0x40;
        /// <summary>
        /// Indexed as keccakState[x][y]. Lane x + 5*y receives the block bytes that start at offset
        /// (x + 5*y)*8.
        /// </summary>
        protected ulong[][] keccakState;
        /// <summary>
        /// Holds the bytes of a partial block. Initialize sizes it to 144 bytes, the largest
        /// rateBytes set in this document, and bufferedBytes stays below rateBytes between calls.
        /// </summary>
        protected byte[] blockBuffer;
        protected int bufferedBytes;
        /// <summary>
        /// Bytes XORed into the state per permutation. Every value set in this document is a
        /// multiple of 8, so each block covers whole lanes.
        /// </summary>
        protected int rateBytes;
        /// <summary>
        /// Selects the first padding byte in PadFinalBlock: 1 when true, 6 when false.
        /// </summary>
        protected bool useSha3Suffix;
        /// <summary>
        /// One constant per round, XORed into lane (0,0) at the end of that round; Permute uses all
        /// 24 in order.
        /// </summary>
        public static ulong[] RoundConstants = new ulong[] { 
            1L, 0x8082L, 0x800000000000808aL, 0x8000000080008000L, 0x808bL, 0x80000001L, 0x8000000080008081L, 0x8000000000008009L, 0x8aL, 0x88L, 0x80008009L, 0x8000000aL, 0x8000808bL, 0x800000000000008bL, 0x8000000000008089L, 0x8000000000008003L, 
            0x8000000000008002L, 0x8000000000000080L, 0x800aL, 0x800000008000000aL, 0x8000000080008081L, 0x8000000000008080L, 0x80000001L, 0x8000000080008008L
         };
        /// <summary>
        /// Left-rotation amounts, looked up as RotationOffsets[x][y] for lane (x, y) in Round.
        /// </summary>
        public static ulong[][] RotationOffsets = new ulong[][] { new ulong[] { 0L, 0x24L, 3L, 0x29L, 0x12L }, new ulong[] { 1L, 0x2cL, 10L, 0x2dL, 2L }, new ulong[] { 0x3eL, 6L, 0x2bL, 15L, 0x3dL }, new ulong[] { 0x1cL, 0x37L, 0x19L, 0x15L, 0x38L }, new ulong[] { 0x1bL, 20L, 0x27L, 8L, 14L } };

        /// <summary>
        /// Defaults to a 512-bit digest with a 72-byte rate. Initialize runs here so the arrays
        /// exist before a subclass constructor changes these settings and calls Initialize again.
        /// </summary>
        public KeccakBase()
        {
            this.HashSizeValue = 0x200;
            this.rateBytes = 0x48;
            this.useSha3Suffix = false;
            this.Initialize();
        }

        public void SetSha3Suffix(bool value)
        {
            this.useSha3Suffix = value;
        }

        /// <summary>
        /// Writes into a target that is already constructed, whose lane arrays and 144-byte buffer
        /// Initialize has allocated. The settings are copied as well, so the target matches even
        /// when its own constructor chose other values.
        /// </summary>
        protected void CopyStateTo(KeccakBase target)
        {
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    target.keccakState[i][j] = this.keccakState[i][j];
                }
            }
            Array.Copy(this.blockBuffer, 0, target.blockBuffer, 0, this.blockBuffer.Length);
            target.bufferedBytes = this.bufferedBytes;
            target.rateBytes = this.rateBytes;
            target.HashSizeValue = this.HashSizeValue;
            target.useSha3Suffix = this.useSha3Suffix;
        }

        /// <summary>
        /// Subclasses override this to create their own type; here a plain KeccakBase receives the
        /// copied state.
        /// </summary>
        public virtual object CloneState()
        {
            KeccakBase clone = new KeccakBase();
            this.CopyStateTo(clone);
            return clone;
        }

        protected override byte[] HashFinal()
        {
            // bufferedBytes is always below rateBytes at this point, so padding yields exactly one
            // block.
            byte[] padded = this.PadFinalBlock(this.blockBuffer, this.bufferedBytes);
            this.AbsorbBlocks(padded, this.rateBytes);
            this.HashValue = new byte[this.HashSizeValue / 8];
            int outIndex = 0;
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    // Only lanes inside the rate are read. With a rate of 136 that is lanes 0 to
                    // 16, and a 32-byte digest stops after the first four (x = 0..3, y = 0).
                    if ((j + (5 * i)) < (this.rateBytes / 8))
                    {
                        ulong lane = this.keccakState[j][i];
                        for (int k = 0; (k < 8) && (outIndex < (this.HashSizeValue / 8)); k++)
                        {
                            // Each lane is emitted least significant byte first.
                            this.HashValue[outIndex++] = (byte) lane;
                            lane = lane >> 8;
                        }
                    }
                }
            }
            return this.HashValue;
        }

        protected override void HashCore(byte[] input, int offset, int length)
        {
            if (input == null)
            {
                throw new ArgumentNullException("data");
            }
            // Input that does not complete the current block is only appended to the buffer.
            if (length < (this.rateBytes - this.bufferedBytes))
            {
                Array.Copy(input, offset, this.blockBuffer, this.bufferedBytes, length);
                this.bufferedBytes += length;
            }
            else
            {
                // The buffered block is completed first so that block boundaries stay aligned with
                // the total input. Example with rate 136, 100 bytes buffered and 200 new bytes:
                // fill is 36 and the buffer is absorbed. That leaves 164 bytes, of which one
                // 136-byte block is absorbed directly and the last 28 bytes are buffered.
                int fill = 0;
                if (this.bufferedBytes > 0)
                {
                    fill = this.rateBytes - this.bufferedBytes;
                    Array.Copy(input, offset, this.blockBuffer, this.bufferedBytes, fill);
                    this.AbsorbBlocks(this.blockBuffer, this.rateBytes);
                }
                if ((length - fill) >= this.rateBytes)
                {
                    // Takes the largest whole-block prefix of the remaining input, so AbsorbBlocks
                    // receives a multiple of rateBytes.
                    byte[] blocks = new byte[(length - fill) - ((length - fill) % this.rateBytes)];
                    Array.Copy(input, offset + fill, blocks, 0, blocks.Length);
                    this.AbsorbBlocks(blocks, blocks.Length);
                }
                this.bufferedBytes = (length - fill) % this.rateBytes;
                if (this.bufferedBytes > 0)
                {
                    // The tail is the last bufferedBytes bytes of the input, stored at the start
                    // of the buffer.
                    Array.Copy(input, offset + length - this.bufferedBytes, this.blockBuffer, 0, this.bufferedBytes);
                }
            }
        }

        public override void Initialize()
        {
            this.bufferedBytes = 0;
            // The lanes are reallocated as zeros, so a reused instance starts from an empty state.
            this.keccakState = new ulong[5][];
            for (int i = 0; i < this.keccakState.Length; i++)
            {
                this.keccakState[i] = new ulong[5];
            }
            this.blockBuffer = new byte[0x90];
        }

        private byte[] PadFinalBlock(byte[] data, int length)
        {
            // Rounds up to the next multiple of rateBytes. Because length is below rateBytes here,
            // the result is exactly one block.
            int paddedLength = length + (this.rateBytes - (length % this.rateBytes));
            byte[] padded = new byte[paddedLength];
            Array.Copy(data, 0, padded, 0, length);
            // This is true only when length is rateBytes - 1. The single remaining byte must then
            // carry both the first marker bits and the closing 0x80 bit, which gives 0x81 or 0x86.
            if ((length % this.rateBytes) > (this.rateBytes - 2))
            {
                padded[length] = this.useSha3Suffix ? (byte) 0x81 : (byte) 0x86;
            }
            else
            {
                if (this.useSha3Suffix)
                {
                    padded[length] = 1;
                }
                else
                {
                    padded[length] = 6;
                }
                // The last byte of the block gets the closing high bit; the bytes in between stay
                // zero from allocation.
                padded[paddedLength - 1] = 0x80;
            }
            return padded;
        }

        protected void AbsorbBlocks(byte[] data, int length)
        {
            // HashCore and HashFinal pass only whole blocks to this method.
            if ((length % this.rateBytes) != 0)
            {
                throw new EngineException("The message size must be an integral multiple of the block size.");
            }
            int laneCount = this.rateBytes / 8;
            for (int i = 0; i < (length / this.rateBytes); i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    for (int k = 0; k < 5; k++)
                    {
                        if ((k + (5 * j)) < laneCount)
                        {
                            // Reads lane x + 5*y of block i as a little-endian word at byte offset
                            // (i*laneCount + x + 5*y)*8.
                            this.keccakState[k][j] ^= ReadUInt64(data, (((k + (i * laneCount)) + (5 * j)) * 8));
                        }
                    }
                }
                Permute(this.keccakState);
            }
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            // Assembles eight bytes in little-endian order: data[offset] becomes the lowest byte.
            return (((ulong) (data[offset + 7] & 0xff)) << 0x38) | (((ulong) (data[offset + 6] & 0xff)) << 0x30) | (((ulong) (data[offset + 5] & 0xff)) << 40) | (((ulong) (data[offset + 4] & 0xff)) << 0x20) | (((ulong) (data[offset + 3] & 0xff)) << 0x18) | (((ulong) (data[offset + 2] & 0xff)) << 0x10) | (((ulong) (data[offset + 1] & 0xff)) << 8) | ((ulong) (data[offset] & 0xff));
        }

        private static void Permute(ulong[][] state)
        {
            for (int i = 0; i < 0x18; i++)
            {
                Round(state, RoundConstants[i]);
            }
        }

        private static void Round(ulong[][] state, ulong roundConstant)
        {
            ulong[] parity = new ulong[5];
            ulong[] theta = new ulong[5];
            ulong[][] rotated = new ulong[5][];
            for (int j = 0; j < 5; j++)
            {
                rotated[j] = new ulong[5];
            }
            for (int k = 0; k < 5; k++)
            {
                // Column parity: the XOR of the five lanes that share the same x.
                parity[k] = ((state[k][0] ^ state[k][1]) ^ state[k][2]) ^ (state[k][3] ^ state[k][4]);
            }
            for (int m = 0; m < 5; m++)
            {
                // Combines the left neighbour column with the right neighbour column rotated left
                // by one bit. Using (m + 4) % 5 avoids a negative index when m is 0.
                theta[m] = parity[(m + 4) % 5] ^ ((parity[(m + 1) % 5] << 1) | (parity[(m + 1) % 5] >> 0x3f));
            }
            for (int n = 0; n < 5; n++)
            {
                for (int i = 0; i < 5; i++)
                {
                    state[n][i] = state[n][i] ^ theta[n];
                }
            }
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    // Rotates each lane by its offset and moves lane (x, y) to (y, 2x + 3y mod 5).
                    // When the offset is 0, C# masks the right-shift count of 64 down to 0, so the
                    // OR returns the lane unchanged.
                    rotated[y][Mod(((2 * x) + (3 * y)), 5)] = (state[x][y] << (int) RotationOffsets[x][y]) | (state[x][y] >> (WordBits - ((int) RotationOffsets[x][y])));
                }
            }
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    // Each lane is combined with the next two lanes in its row. The inputs come
                    // only from rotated, so no lane that was already updated is read back.
                    state[x][y] = rotated[x][y] ^ (~rotated[Mod(x + 1, 5)][y] & rotated[Mod(x + 2, 5)][y]);
                }
            }
            // The round constant changes only lane (0,0).
            state[0][0] = state[0][0] ^ roundConstant;
        }

        /// <summary>
        /// Returns a remainder in 0..modulus-1 for a positive modulus; for example, Mod(-1, 5) is
        /// 4. A negative modulus flips both signs first. Callers here pass only non-negative
        /// values.
        /// </summary>
        private static int Mod(int value, int modulus)
        {
            if (modulus < 0)
            {
                return Mod(-value, -modulus);
            }
            int result = value % modulus;
            if (result < 0)
            {
                result += modulus;
            }
            return result;
        }
    }
}
