/*
 * Computes SHA-1 digests through HashAlgorithm. HashCore copies input into the buffer and calls
 * ProcessBlock each time 64 bytes accumulate. ProcessBlock expands the block to 80 words and folds
 * it into the five chaining words. HashFinal pads once through PadMessage, clears the buffer and
 * counters, and writes the chaining words in big-endian order. The finalized flag stays set until
 * Initialize clears it.
 */
namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Streaming SHA-1 with a 64-byte block buffer and a 64-bit bit count split into two words.
    /// Both updating and finishing throw while PdfConstants.AllowWeakAlgorithms is false.
    /// </summary>
    internal class Sha1Hash : HashAlgorithm
    {
        private const int DigestLength = 20;
        /// <summary>
        /// Only entries 0 to 4 hold the chaining value; CloneState copies the first 20 entries.
        /// </summary>
        private uint[] state = new uint[20];
        private int bufferOffset;
        private byte[] buffer = new byte[0x40];
        private uint bitCountHigh;
        private uint bitCountLow;
        private bool finalized;
        /// <summary>
        /// Message schedule for the current block, rebuilt by each ProcessBlock call; because it is
        /// a field, CloneState copies it too.
        /// </summary>
        private uint[] schedule = new uint[80];
        /// <summary>
        /// One additive constant for each group of 20 steps.
        /// </summary>
        private static uint[] RoundConstants = new uint[] { 0x5a827999, 0x6ed9eba1, 0x8f1bbcdc, 0xca62c1d6 };

        public Sha1Hash()
        {
            this.HashSizeValue = 160;
            this.Initialize();
        }

        public virtual object CloneState()
        {
            Sha1Hash clone = new Sha1Hash();
            for (int i = 0; i < DigestLength; i++)
            {
                clone.state[i] = this.state[i];
            }
            clone.bufferOffset = this.bufferOffset;
            for (int j = 0; j < this.buffer.Length; j++)
            {
                clone.buffer[j] = this.buffer[j];
            }
            clone.bitCountHigh = this.bitCountHigh;
            clone.bitCountLow = this.bitCountLow;
            clone.finalized = this.finalized;
            for (int k = 0; k < this.schedule.Length; k++)
            {
                clone.schedule[k] = this.schedule[k];
            }
            return clone;
        }

        public override void Initialize()
        {
            this.bitCountLow = 0;
            this.bitCountHigh = 0;
            this.bufferOffset = 0;
            this.state[0] = 0x67452301;
            this.state[1] = 0xefcdab89;
            this.state[2] = 0x98badcfe;
            this.state[3] = 0x10325476;
            this.state[4] = 0xc3d2e1f0;
            this.finalized = false;
        }

        protected override byte[] HashFinal()
        {
            if (!PdfConstants.AllowWeakAlgorithms)
            {
                throw new EngineException(0x2be, "SHA1 is deprecated.");
            }
            // Padding runs only on the first call; later calls return the same digest from the
            // unchanged state.
            if (!this.finalized)
            {
                this.PadMessage();
                // Clears the buffered message bytes and the bit count once padding has consumed
                // them.
                for (int k = 0; k < 0x40; k++)
                {
                    this.buffer[k] = 0;
                }
                this.bitCountLow = 0;
                this.bitCountHigh = 0;
                this.finalized = true;
            }
            this.HashValue = new byte[DigestLength];
            for (int j = 0; j < DigestLength; j++)
            {
                // Output is big-endian, with byte j taken from word j/4. For example, j = 5 shifts
                // state[1] right by 16, which yields its second-highest byte.
                this.HashValue[j] = (byte) (this.state[j >> 2] >> (8 * (3 - (j & 3))));
            }
            return this.HashValue;
        }

        protected override void HashCore(byte[] rgb, int ib, int cb)
        {
            if (!PdfConstants.AllowWeakAlgorithms)
            {
                throw new EngineException(0x2be, "SHA1 is deprecated.");
            }
            if (rgb == null)
            {
                throw new ArgumentNullException("data");
            }
            while (cb > 0)
            {
                // Takes no more than the free space left in the buffer, so a block is processed as
                // soon as it is full.
                int count = Math.Min(cb, 0x40 - this.bufferOffset);
                SystemUtilities.CopyBytes(rgb, ib, this.buffer, this.bufferOffset, count);
                ib += count;
                cb -= count;
                this.bufferOffset += count;
                // count is at most 64, so count * 8 fits. A sum smaller than the old low word
                // means the low word wrapped, and the carry goes into the high word; for example,
                // 0xFFFFFF00 + 512 wraps to 0x100.
                uint newBitCount = this.bitCountLow + ((uint) (count * 8));
                if (newBitCount < this.bitCountLow)
                {
                    this.bitCountHigh += (uint) 1;
                    // If the high word also wraps, the method returns at once: the low word keeps
                    // its old value and the rest of the input is left unread.
                    if (this.bitCountHigh == 0)
                    {
                        return;
                    }
                }
                this.bitCountLow = newBitCount;
                if (this.bufferOffset == 0x40)
                {
                    this.ProcessBlock();
                }
            }
        }

        private void ProcessBlock()
        {
            for (int i = 0; i < 0x10; i++)
            {
                // Loads 16 big-endian words; -16777216 is the mask 0xFF000000 written as an int.
                this.schedule[i] = (uint) ((this.buffer[i * 4] << 0x18) & -16777216);
                this.schedule[i] |= (uint) ((this.buffer[(i * 4) + 1] << 0x10) & 0xff0000);
                this.schedule[i] |= (uint) ((this.buffer[(i * 4) + 2] << 8) & 0xff00);
                this.schedule[i] |= (uint) (this.buffer[(i * 4) + 3] & 0xff);
            }
            for (int i = 0x10; i < 80; i++)
            {
                // Words 16 to 79 are the XOR of four earlier words, rotated left by one bit.
                uint mixed = ((this.schedule[i - 3] ^ this.schedule[i - 8]) ^ this.schedule[i - 14]) ^ this.schedule[i - 16];
                this.schedule[i] = (mixed << 1) | (mixed >> 0x1f);
            }
            uint a = this.state[0];
            uint b = this.state[1];
            uint c = this.state[2];
            uint d = this.state[3];
            uint e = this.state[4];
            // Steps 0 to 19 use the choice function: bits of c where b is 1, and bits of d where b
            // is 0.
            for (int j = 0; j < 20; j++)
            {
                uint temp = ((((a << 5) | (a >> 0x1b)) + ((b & c) | (~b & d))) + e) + this.schedule[j] + RoundConstants[0];
                e = d;
                d = c;
                // c takes b rotated left by 30, which is the same as rotating right by 2.
                c = (b << 30) | (b >> 2);
                b = a;
                a = temp;
            }
            // Steps 20 to 39, like steps 60 to 79, use the parity b ^ c ^ d.
            for (int k = 20; k < 40; k++)
            {
                uint temp = ((((a << 5) | (a >> 0x1b)) + ((b ^ c) ^ d)) + e) + this.schedule[k] + RoundConstants[1];
                e = d;
                d = c;
                c = (b << 30) | (b >> 2);
                b = a;
                a = temp;
            }
            // Steps 40 to 59 use the bitwise majority of b, c and d.
            for (int m = 40; m < 60; m++)
            {
                uint temp = ((((a << 5) | (a >> 0x1b)) + (((b & c) | (b & d)) | (c & d))) + e) + this.schedule[m] + RoundConstants[2];
                e = d;
                d = c;
                c = (b << 30) | (b >> 2);
                b = a;
                a = temp;
            }
            for (int n = 60; n < 80; n++)
            {
                uint temp = ((((a << 5) | (a >> 0x1b)) + ((b ^ c) ^ d)) + e) + this.schedule[n] + RoundConstants[3];
                e = d;
                d = c;
                c = (b << 30) | (b >> 2);
                b = a;
                a = temp;
            }
            // Adds the working words back into the chaining value, wrapping modulo 2^32.
            this.state[0] += a;
            this.state[1] += b;
            this.state[2] += c;
            this.state[3] += d;
            this.state[4] += e;
            // Resetting the offset lets HashCore and PadMessage start the next block at byte 0.
            this.bufferOffset = 0;
        }

        private void PadMessage()
        {
            // Above 55 bytes there is no room for the 0x80 marker plus the 8-byte length. Example
            // with 60 bytes: 0x80 goes at 60 and zeros fill 61 to 63. That block is processed, and
            // then bytes 0 to 55 of a new block are zeroed.
            if (this.bufferOffset > 0x37)
            {
                this.buffer[this.bufferOffset++] = 0x80;
                while (this.bufferOffset < 0x40)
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
            // Writes the 64-bit message length in bits to bytes 56 to 63, big-endian, high word
            // first.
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
