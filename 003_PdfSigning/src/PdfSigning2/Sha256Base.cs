/*
 * Computes SHA-256 through HashAlgorithm and serves as the base for Sha224Hash. HashCore feeds
 * bytes one at a time into a 64-byte buffer, keeps a 64-bit bit count in two words, and calls
 * ProcessBlock whenever the buffer fills. HashFinal pads once through PadMessage, clears the
 * buffer and count, and writes HashSizeValue/8 bytes of hashState in big-endian order. CopyStateTo
 * copies all running state except HashSizeValue, which comes from the constructor of the new
 * instance.
 */
namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    internal class Sha256Base : HashAlgorithm
    {
        private int bufferOffset;
        /// <summary>
        /// Bytes per block; it also serves as the number of schedule words and compression steps,
        /// since both are 64.
        /// </summary>
        private const int BlockSize = 0x40;
        private uint bitCountHigh;
        private uint bitCountLow;
        private bool finalized;
        /// <summary>
        /// Set when the high word of the bit count wraps to zero; HashCore then ignores further
        /// input until Initialize clears it.
        /// </summary>
        private bool lengthOverflow;
        protected uint[] hashState = new uint[8];
        private byte[] buffer = new byte[0x40];
        /// <summary>
        /// One constant per compression step, indexed by step number.
        /// </summary>
        public static uint[] RoundConstants = new uint[] { 
            0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5, 0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174, 
            0xe49b69c1, 0xefbe4786, 0xfc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da, 0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x6ca6351, 0x14292967, 
            0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85, 0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070, 
            0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3, 0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
         };

        public Sha256Base()
        {
            this.HashSizeValue = 0x100;
            this.Initialize();
        }

        /// <summary>
        /// The target's arrays must already exist. Values are copied element by element, so the two
        /// instances share no arrays.
        /// </summary>
        protected void CopyStateTo(Sha256Base target)
        {
            for (int i = 0; i < this.hashState.Length; i++)
            {
                target.hashState[i] = this.hashState[i];
            }
            target.bufferOffset = this.bufferOffset;
            for (int j = 0; j < this.buffer.Length; j++)
            {
                target.buffer[j] = this.buffer[j];
            }
            target.bitCountHigh = this.bitCountHigh;
            target.bitCountLow = this.bitCountLow;
            target.finalized = this.finalized;
            target.lengthOverflow = this.lengthOverflow;
        }

        public virtual object CloneState()
        {
            Sha256Base clone = new Sha256Base();
            this.CopyStateTo(clone);
            return clone;
        }

        public override void Initialize()
        {
            this.bitCountLow = 0;
            this.bitCountHigh = 0;
            this.bufferOffset = 0;
            this.hashState[0] = 0x6a09e667;
            this.hashState[1] = 0xbb67ae85;
            this.hashState[2] = 0x3c6ef372;
            this.hashState[3] = 0xa54ff53a;
            this.hashState[4] = 0x510e527f;
            this.hashState[5] = 0x9b05688c;
            this.hashState[6] = 0x1f83d9ab;
            this.hashState[7] = 0x5be0cd19;
            this.finalized = false;
            this.lengthOverflow = false;
        }

        private uint RotateRight(uint value, int bits)
        {
            // Callers pass rotation amounts from 2 to 25, so neither shift count is 0 or 32.
            return ((value >> bits) | (value << (0x20 - bits)));
        }

        protected override byte[] HashFinal()
        {
            // Padding runs only once; further HashFinal calls before Initialize return the same
            // digest.
            if (!this.finalized)
            {
                this.PadMessage();
                for (int k = 0; k < this.buffer.Length; k++)
                {
                    this.buffer[k] = 0;
                }
                this.bitCountLow = 0;
                this.bitCountHigh = 0;
                this.finalized = true;
            }
            this.HashValue = new byte[this.HashSizeValue / 8];
            for (int j = 0; j < this.HashValue.Length; j++)
            {
                // Big-endian within each word: (3 - j) & 3 gives shifts of 24, 16, 8 and 0 as j
                // moves through a word. For example, j = 5 gives (-2) & 3 = 2, which is a shift of
                // 16.
                this.HashValue[j] = (byte) (this.hashState[j >> 2] >> (((3 - j) & 3) << 3));
            }
            return this.HashValue;
        }

        protected override void HashCore(byte[] rgb, int ib, int cb)
        {
            if (rgb == null)
            {
                throw new ArgumentNullException("data");
            }
            // Stops as soon as lengthOverflow is set, dropping the rest of the input.
            while ((cb > 0) && !this.lengthOverflow)
            {
                cb--;
                this.buffer[this.bufferOffset++] = rgb[ib++];
                // Adding 8 wraps the low word to zero once every 2^29 bytes, and the carry then
                // goes to the high word.
                this.bitCountLow += 8;
                if (this.bitCountLow == 0)
                {
                    this.bitCountHigh++;
                    if (this.bitCountHigh == 0)
                    {
                        this.lengthOverflow = true;
                    }
                }
                if (this.bufferOffset == BlockSize)
                {
                    this.ProcessBlock();
                }
            }
        }

        private void ProcessBlock()
        {
            // Allocated for each block; only the buffer and hashState persist between blocks.
            uint[] schedule = new uint[BlockSize];
            for (int i = 0; i < 0x10; i++)
            {
                schedule[i] = (uint) ((this.buffer[i * 4] << 0x18) & -16777216);
                schedule[i] |= (uint) ((this.buffer[(i * 4) + 1] << 0x10) & 0xff0000);
                schedule[i] |= (uint) ((this.buffer[(i * 4) + 2] << 8) & 0xff00);
                schedule[i] |= (uint) (this.buffer[(i * 4) + 3] & 0xff);
            }
            for (int j = 0x10; j < BlockSize; j++)
            {
                // Schedule expansion: sigma1 is built from the word two back and sigma0 from the
                // word fifteen back, with all additions wrapping modulo 2^32.
                uint sigma1 = (this.RotateRight(schedule[j - 2], 0x11) ^ this.RotateRight(schedule[j - 2], 0x13)) ^ (schedule[j - 2] >> 10);
                uint sigma0 = (this.RotateRight(schedule[j - 15], 7) ^ this.RotateRight(schedule[j - 15], 0x12)) ^ (schedule[j - 15] >> 3);
                schedule[j] = ((schedule[j - 0x10] + sigma0) + schedule[j - 7]) + sigma1;
            }
            uint a = this.hashState[0];
            uint b = this.hashState[1];
            uint c = this.hashState[2];
            uint d = this.hashState[3];
            uint e = this.hashState[4];
            uint f = this.hashState[5];
            uint g = this.hashState[6];
            uint h = this.hashState[7];
            for (int k = 0; k < BlockSize; k++)
            {
                // Rotations of a by 2, 13 and 22, plus the bitwise majority of a, b and c.
                uint t2 = ((this.RotateRight(a, 2) ^ this.RotateRight(a, 13)) ^ this.RotateRight(a, 0x16)) + ((a & b) ^ ((a & c) ^ (b & c)));
                // Rotations of e by 6, 11 and 25, plus the choice function: bits of f where e is
                // 1, and bits of g where e is 0.
                uint sum1Choice = ((this.RotateRight(e, 6) ^ this.RotateRight(e, 11)) ^ this.RotateRight(e, 0x19)) + ((e & f) ^ (~e & g));
                uint t1 = h + sum1Choice + RoundConstants[k] + schedule[k];
                h = g;
                g = f;
                f = e;
                e = d + t1;
                d = c;
                c = b;
                b = a;
                a = t1 + t2;
            }
            // Adds the working values back into hashState, wrapping modulo 2^32.
            this.hashState[0] += a;
            this.hashState[1] += b;
            this.hashState[2] += c;
            this.hashState[3] += d;
            this.hashState[4] += e;
            this.hashState[5] += f;
            this.hashState[6] += g;
            this.hashState[7] += h;
            // Lets HashCore and PadMessage restart at byte 0 of the next block.
            this.bufferOffset = 0;
        }

        private void PadMessage()
        {
            // More than 55 bytes leaves no room for the marker byte and the 8-byte length, so an
            // extra block is processed. Example with 56 bytes buffered: 0x80 goes at 56 and zeros
            // fill 57 to 63. That block is processed, and then bytes 0 to 55 of a new block are
            // zeroed.
            if (this.bufferOffset > 0x37)
            {
                this.buffer[this.bufferOffset++] = 0x80;
                while (this.bufferOffset < BlockSize)
                {
                    this.buffer[this.bufferOffset++] = 0;
                }
                this.ProcessBlock();
                while (this.bufferOffset < 0x38)
                {
                    this.buffer[this.bufferOffset++] = 0;
                }
            }
            else
            {
                this.buffer[this.bufferOffset++] = 0x80;
                while (this.bufferOffset < 0x38)
                {
                    this.buffer[this.bufferOffset++] = 0;
                }
            }
            // Writes the 64-bit bit count big-endian into the last 8 bytes, high word first.
            this.buffer[0x38] = (byte) (this.bitCountHigh >> 0x18);
            this.buffer[0x39] = (byte) (this.bitCountHigh >> 0x10);
            this.buffer[0x3a] = (byte) (this.bitCountHigh >> 8);
            this.buffer[0x3b] = (byte) this.bitCountHigh;
            this.buffer[60] = (byte) (this.bitCountLow >> 0x18);
            this.buffer[0x3d] = (byte) (this.bitCountLow >> 0x10);
            this.buffer[0x3e] = (byte) (this.bitCountLow >> 8);
            this.buffer[0x3f] = (byte) this.bitCountLow;
            this.ProcessBlock();
        }
    }
}
