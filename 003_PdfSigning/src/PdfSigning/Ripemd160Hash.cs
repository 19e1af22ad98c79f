/*
 * Computes a RIPEMD-160 digest as a HashAlgorithm, so callers drive it through the base class
 * methods, which feed bytes to HashCore and ask HashFinal for the 20-byte result. HashCore gathers
 * input in a 64-byte buffer and passes each full block to ProcessBuffer. ProcessBuffer reads
 * sixteen little-endian words and runs the compression in ProcessBlock on the five-word chaining
 * state. HashFinal pads what remains with a 0x80 byte, zeros and the bit length, compresses once
 * or twice more and writes the state out little-endian. The buffer, offset, byte counters and
 * state persist between calls, so Initialize must run before the instance starts another message.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class Ripemd160Hash : HashAlgorithm
    {
        /// <summary>
        /// Holds input bytes that have not yet made up a full 64-byte block; between calls only the
        /// first bufferOffset bytes mean anything.
        /// </summary>
        private byte[] buffer = new byte[64];
        /// <summary>
        /// Number of bytes waiting in buffer, from 0 to 63 once HashCore returns.
        /// </summary>
        private int bufferOffset;
        /// <summary>
        /// Counts how many times byteCount has wrapped past 2^32 bytes, giving the upper part of
        /// the message length that HashFinal writes into the padding.
        /// </summary>
        private int byteCountHigh;
        /// <summary>
        /// Low part of the message length in bytes, kept below 2^32 by HashCore. Each wrap removes
        /// a multiple of 64, so its low six bits always equal bufferOffset, and HashFinal relies on
        /// that to find the tail.
        /// </summary>
        private long byteCount;
        /// <summary>
        /// Five 32-bit chaining words, updated by every compressed block and written out as the
        /// digest at the end.
        /// </summary>
        private uint[] state = new uint[5];

        public Ripemd160Hash()
        {
            // Sets the size reported by the base class in bits; HashFinal divides it by 8 to size
            // the 20-byte result.
            HashSizeValue = 160;
            // Loads the starting chaining values, so a freshly built instance can hash at once.
            Initialize();
        }

        /// <summary>
        /// Returns an independent copy of the running hash. The constructor gives the copy its own
        /// buffer and state arrays, and they are filled element by element, so feeding or finishing
        /// the copy leaves this instance unchanged, for example to take an intermediate digest and
        /// keep hashing.
        /// </summary>
        public virtual object Clone()
        {
            Ripemd160Hash copy = new Ripemd160Hash();
            copy.byteCountHigh = this.byteCountHigh;
            copy.byteCount = this.byteCount;
            copy.bufferOffset = this.bufferOffset;
            for (int i = 0; i < this.buffer.Length; i++)
            {
                copy.buffer[i] = this.buffer[i];
            }
            for (int j = 0; j < this.state.Length; j++)
            {
                copy.state[j] = this.state[j];
            }
            return copy;
        }

        /// <summary>
        /// Resets the length counters and the buffered count, and loads the algorithm's fixed
        /// initial chaining values. Old buffer bytes are not cleared, because bufferOffset 0
        /// already marks them as unused.
        /// </summary>
        public override void Initialize() {
            this.bufferOffset = 0;
            this.byteCountHigh = 0;
            this.byteCount = 0L;
            this.state[0] = 0x67452301;
            this.state[1] = 0xefcdab89;
            this.state[2] = 0x98badcfe;
            this.state[3] = 0x10325476;
            this.state[4] = 0xc3d2e1f0;
        }

        protected override byte[] HashFinal()
        {
            uint[] block = new uint[16];
            // Copies the tail bytes (byteCount mod 64) into words little-endian, byte i going to
            // bits 8*(i mod 4) of word i/4. A 3-byte tail fills the low 24 bits of word 0; all
            // other words stay zero.
            for (int i = 0; i < (((int)this.byteCount) & 0x3f); i++)
            {
                block[i >> 2] |= (uint)((this.buffer[i] & 0xff) << (8 * (i & 3)));
            }
            // Appends the single 0x80 padding byte right after the tail. With 3 tail bytes it sets
            // bit 31 of word 0; with an empty tail it sets bit 7 of word 0; with 55 tail bytes it
            // sets bit 31 of word 13.
            block[(((int)this.byteCount) >> 2) & 15] |= (uint)(1 << ((8 * (((int)this.byteCount) & 3)) + 7));
            // Words 14 and 15 must hold the length, so a tail of 56 to 63 bytes leaves no room.
            // That block is compressed as it is and a fresh zero block carries the length; a
            // 60-byte tail therefore ends in two compressions, a 20-byte tail in one.
            if ((((int)this.byteCount) & 0x3f) > 0x37)
            {
                this.ProcessBlock(block);
                block = new uint[0x10];
            }
            // Writes the message length in bits as a 64-bit little-endian value. Word 14 takes the
            // low 32 bits of byteCount*8, with the int shift wrapping. Word 15 takes the top three
            // bits of byteCount plus byteCountHigh*8. For byteCount 0x20000000 (2^32 bits), word
            // 14 is 0 and word 15 is 1.
            block[14] = (uint)(((int)this.byteCount) << 3);
            block[15] = (uint)((((int)(this.byteCount >> 0x1d)) | (this.byteCountHigh << 3)));
            this.ProcessBlock(block);
            // Emits the five state words low byte first into a 20-byte array. The array is also
            // stored in HashValue, which the base class exposes as the computed hash.
            this.HashValue = new byte[this.HashSizeValue / 8];
            WriteUInt32(this.state[0], this.HashValue, 0);
            WriteUInt32(this.state[1], this.HashValue, 4);
            WriteUInt32(this.state[2], this.HashValue, 8);
            WriteUInt32(this.state[3], this.HashValue, 12);
            WriteUInt32(this.state[4], this.HashValue, 0x10);
            return this.HashValue;
        }

        /// <summary>
        /// Absorbs count bytes starting at offset. It first updates the length counters, then
        /// compresses each time the buffer reaches 64 bytes, and finally keeps any remainder
        /// buffered for the next call or for HashFinal.
        /// </summary>
        protected override void HashCore(byte[] data, int offset, int count)
        {
            // A null array is rejected before any counter changes, so a failed call leaves the
            // running hash intact.
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            // Keeps byteCount below 2^32 by carrying into byteCountHigh. If byteCount is
            // 0xFFFFFFF0 and 32 bytes arrive, byteCountHigh rises by one and byteCount becomes
            // 0x10. One carry is enough because count is an int below 2^31.
            if ((this.byteCount + count) > uint.MaxValue)
            {
                this.byteCountHigh++;
                this.byteCount += count - uint.MaxValue - 1L;
            }
            else
            {
                this.byteCount += count;
            }
            // Each pass tops the buffer up to 64 bytes and compresses it. The subtractions still
            // use the old bufferOffset, so count and offset advance by exactly the bytes copied
            // before the offset resets. With 10 bytes buffered and 100 arriving, the first pass
            // copies 54 and leaves 46; the second test needs 64, so the loop stops.
            while (count >= (this.buffer.Length - this.bufferOffset))
            {
                Array.Copy(data, offset, this.buffer, this.bufferOffset, this.buffer.Length - this.bufferOffset);
                this.ProcessBuffer();
                count -= this.buffer.Length - this.bufferOffset;
                offset += this.buffer.Length - this.bufferOffset;
                this.bufferOffset = 0;
            }
            // Bytes fewer than a full block wait in the buffer. In the example above, 46 bytes are
            // stored and bufferOffset becomes 46; a call with count 0 changes nothing here.
            if (count > 0)
            {
                Array.Copy(data, offset, this.buffer, this.bufferOffset, count);
                this.bufferOffset += count;
            }
        }

        /// <summary>
        /// Turns the full 64-byte buffer into sixteen little-endian words and compresses them.
        /// HashCore calls it only after filling the buffer completely.
        /// </summary>
        private void ProcessBuffer()
        {
            uint[] block = new uint[0x10];
            int position = 0;
            for (int i = 0; i < (this.buffer.Length / 4); i++)
            {
                block[i] = ReadUInt32(this.buffer, position);
                position += 4;
            }
            this.ProcessBlock(block);
        }

        /// <summary>
        /// Runs two parallel lines of 80 steps each over the same sixteen words, a left line
        /// (al..el) and a right line (ar..er), both starting from the current state. Each helper
        /// returns the new a and the rotated c, and the caller passes the five variables in rotated
        /// order, so each name's role shifts every step. Word order, shift amounts and round
        /// sequence must match the algorithm exactly; any change alters every digest.
        /// </summary>
        private void ProcessBlock(uint[] block)
        {
            uint al = this.state[0];
            uint bl = this.state[1];
            uint cl = this.state[2];
            uint dl = this.state[3];
            uint el = this.state[4];
            uint ar = this.state[0];
            uint br = this.state[1];
            uint cr = this.state[2];
            uint dr = this.state[3];
            uint er = this.state[4];
            uint[] r;

            // Left round 1: the XOR function with no added constant, taking words 0 to 15 in
            // order.
            r = FF(al, bl, cl, dl, el, block[0], 11);
            al = r[0];
            cl = r[1];
            r = FF(el, al, bl, cl, dl, block[1], 14);
            el = r[0];
            bl = r[1];
            r = FF(dl, el, al, bl, cl, block[2], 15);
            dl = r[0];
            al = r[1];
            r = FF(cl, dl, el, al, bl, block[3], 12);
            cl = r[0];
            el = r[1];
            r = FF(bl, cl, dl, el, al, block[4], 5);
            bl = r[0];
            dl = r[1];
            r = FF(al, bl, cl, dl, el, block[5], 8);
            al = r[0];
            cl = r[1];
            r = FF(el, al, bl, cl, dl, block[6], 7);
            el = r[0];
            bl = r[1];
            r = FF(dl, el, al, bl, cl, block[7], 9);
            dl = r[0];
            al = r[1];
            r = FF(cl, dl, el, al, bl, block[8], 11);
            cl = r[0];
            el = r[1];
            r = FF(bl, cl, dl, el, al, block[9], 13);
            bl = r[0];
            dl = r[1];
            r = FF(al, bl, cl, dl, el, block[10], 14);
            al = r[0];
            cl = r[1];
            r = FF(el, al, bl, cl, dl, block[11], 15);
            el = r[0];
            bl = r[1];
            r = FF(dl, el, al, bl, cl, block[12], 6);
            dl = r[0];
            al = r[1];
            r = FF(cl, dl, el, al, bl, block[13], 7);
            cl = r[0];
            el = r[1];
            r = FF(bl, cl, dl, el, al, block[14], 9);
            bl = r[0];
            dl = r[1];
            r = FF(al, bl, cl, dl, el, block[15], 8);
            al = r[0];
            cl = r[1];

            // Left round 2 uses G with its constant and a permuted word order; each later round
            // permutes the words again.
            r = GG(el, al, bl, cl, dl, block[7], 7);
            el = r[0];
            bl = r[1];
            r = GG(dl, el, al, bl, cl, block[4], 6);
            dl = r[0];
            al = r[1];
            r = GG(cl, dl, el, al, bl, block[13], 8);
            cl = r[0];
            el = r[1];
            r = GG(bl, cl, dl, el, al, block[1], 13);
            bl = r[0];
            dl = r[1];
            r = GG(al, bl, cl, dl, el, block[10], 11);
            al = r[0];
            cl = r[1];
            r = GG(el, al, bl, cl, dl, block[6], 9);
            el = r[0];
            bl = r[1];
            r = GG(dl, el, al, bl, cl, block[15], 7);
            dl = r[0];
            al = r[1];
            r = GG(cl, dl, el, al, bl, block[3], 15);
            cl = r[0];
            el = r[1];
            r = GG(bl, cl, dl, el, al, block[12], 7);
            bl = r[0];
            dl = r[1];
            r = GG(al, bl, cl, dl, el, block[0], 12);
            al = r[0];
            cl = r[1];
            r = GG(el, al, bl, cl, dl, block[9], 15);
            el = r[0];
            bl = r[1];
            r = GG(dl, el, al, bl, cl, block[5], 9);
            dl = r[0];
            al = r[1];
            r = GG(cl, dl, el, al, bl, block[2], 11);
            cl = r[0];
            el = r[1];
            r = GG(bl, cl, dl, el, al, block[14], 7);
            bl = r[0];
            dl = r[1];
            r = GG(al, bl, cl, dl, el, block[11], 13);
            al = r[0];
            cl = r[1];
            r = GG(el, al, bl, cl, dl, block[8], 12);
            el = r[0];
            bl = r[1];

            // Left round 3 uses H with its constant.
            r = HH(dl, el, al, bl, cl, block[3], 11);
            dl = r[0];
            al = r[1];
            r = HH(cl, dl, el, al, bl, block[10], 13);
            cl = r[0];
            el = r[1];
            r = HH(bl, cl, dl, el, al, block[14], 6);
            bl = r[0];
            dl = r[1];
            r = HH(al, bl, cl, dl, el, block[4], 7);
            al = r[0];
            cl = r[1];
            r = HH(el, al, bl, cl, dl, block[9], 14);
            el = r[0];
            bl = r[1];
            r = HH(dl, el, al, bl, cl, block[15], 9);
            dl = r[0];
            al = r[1];
            r = HH(cl, dl, el, al, bl, block[8], 13);
            cl = r[0];
            el = r[1];
            r = HH(bl, cl, dl, el, al, block[1], 15);
            bl = r[0];
            dl = r[1];
            r = HH(al, bl, cl, dl, el, block[2], 14);
            al = r[0];
            cl = r[1];
            r = HH(el, al, bl, cl, dl, block[7], 8);
            el = r[0];
            bl = r[1];
            r = HH(dl, el, al, bl, cl, block[0], 13);
            dl = r[0];
            al = r[1];
            r = HH(cl, dl, el, al, bl, block[6], 6);
            cl = r[0];
            el = r[1];
            r = HH(bl, cl, dl, el, al, block[13], 5);
            bl = r[0];
            dl = r[1];
            r = HH(al, bl, cl, dl, el, block[11], 12);
            al = r[0];
            cl = r[1];
            r = HH(el, al, bl, cl, dl, block[5], 7);
            el = r[0];
            bl = r[1];
            r = HH(dl, el, al, bl, cl, block[12], 5);
            dl = r[0];
            al = r[1];

            r = II(cl, dl, el, al, bl, block[1], 11);
            cl = r[0];
            el = r[1];
            r = II(bl, cl, dl, el, al, block[9], 12);
            bl = r[0];
            dl = r[1];
            r = II(al, bl, cl, dl, el, block[11], 14);
            al = r[0];
            cl = r[1];
            r = II(el, al, bl, cl, dl, block[10], 15);
            el = r[0];
            bl = r[1];
            r = II(dl, el, al, bl, cl, block[0], 14);
            dl = r[0];
            al = r[1];
            r = II(cl, dl, el, al, bl, block[8], 15);
            cl = r[0];
            el = r[1];
            r = II(bl, cl, dl, el, al, block[12], 9);
            bl = r[0];
            dl = r[1];
            r = II(al, bl, cl, dl, el, block[4], 8);
            al = r[0];
            cl = r[1];
            r = II(el, al, bl, cl, dl, block[13], 9);
            el = r[0];
            bl = r[1];
            r = II(dl, el, al, bl, cl, block[3], 14);
            dl = r[0];
            al = r[1];
            r = II(cl, dl, el, al, bl, block[7], 5);
            cl = r[0];
            el = r[1];
            r = II(bl, cl, dl, el, al, block[15], 6);
            bl = r[0];
            dl = r[1];
            r = II(al, bl, cl, dl, el, block[14], 8);
            al = r[0];
            cl = r[1];
            r = II(el, al, bl, cl, dl, block[5], 6);
            el = r[0];
            bl = r[1];
            r = II(dl, el, al, bl, cl, block[6], 5);
            dl = r[0];
            al = r[1];
            r = II(cl, dl, el, al, bl, block[2], 12);
            cl = r[0];
            el = r[1];

            // Left round 5 uses J with its constant, completing 80 left steps.
            r = JJ(bl, cl, dl, el, al, block[4], 9);
            bl = r[0];
            dl = r[1];
            r = JJ(al, bl, cl, dl, el, block[0], 15);
            al = r[0];
            cl = r[1];
            r = JJ(el, al, bl, cl, dl, block[5], 5);
            el = r[0];
            bl = r[1];
            r = JJ(dl, el, al, bl, cl, block[9], 11);
            dl = r[0];
            al = r[1];
            r = JJ(cl, dl, el, al, bl, block[7], 6);
            cl = r[0];
            el = r[1];
            r = JJ(bl, cl, dl, el, al, block[12], 8);
            bl = r[0];
            dl = r[1];
            r = JJ(al, bl, cl, dl, el, block[2], 13);
            al = r[0];
            cl = r[1];
            r = JJ(el, al, bl, cl, dl, block[10], 12);
            el = r[0];
            bl = r[1];
            r = JJ(dl, el, al, bl, cl, block[14], 5);
            dl = r[0];
            al = r[1];
            r = JJ(cl, dl, el, al, bl, block[1], 12);
            cl = r[0];
            el = r[1];
            r = JJ(bl, cl, dl, el, al, block[3], 13);
            bl = r[0];
            dl = r[1];
            r = JJ(al, bl, cl, dl, el, block[8], 14);
            al = r[0];
            cl = r[1];
            r = JJ(el, al, bl, cl, dl, block[11], 11);
            el = r[0];
            bl = r[1];
            r = JJ(dl, el, al, bl, cl, block[6], 8);
            dl = r[0];
            al = r[1];
            r = JJ(cl, dl, el, al, bl, block[15], 5);
            cl = r[0];
            el = r[1];
            r = JJ(bl, cl, dl, el, al, block[13], 6);
            bl = r[0];
            dl = r[1];

            // The right line applies the functions in reverse order, starting with J and its own
            // constant, and uses a different word order and shift schedule from the left line.
            r = JJJ(ar, br, cr, dr, er, block[5], 8);
            ar = r[0];
            cr = r[1];
            r = JJJ(er, ar, br, cr, dr, block[14], 9);
            er = r[0];
            br = r[1];
            r = JJJ(dr, er, ar, br, cr, block[7], 9);
            dr = r[0];
            ar = r[1];
            r = JJJ(cr, dr, er, ar, br, block[0], 11);
            cr = r[0];
            er = r[1];
            r = JJJ(br, cr, dr, er, ar, block[9], 13);
            br = r[0];
            dr = r[1];
            r = JJJ(ar, br, cr, dr, er, block[2], 15);
            ar = r[0];
            cr = r[1];
            r = JJJ(er, ar, br, cr, dr, block[11], 15);
            er = r[0];
            br = r[1];
            r = JJJ(dr, er, ar, br, cr, block[4], 5);
            dr = r[0];
            ar = r[1];
            r = JJJ(cr, dr, er, ar, br, block[13], 7);
            cr = r[0];
            er = r[1];
            r = JJJ(br, cr, dr, er, ar, block[6], 7);
            br = r[0];
            dr = r[1];
            r = JJJ(ar, br, cr, dr, er, block[15], 8);
            ar = r[0];
            cr = r[1];
            r = JJJ(er, ar, br, cr, dr, block[8], 11);
            er = r[0];
            br = r[1];
            r = JJJ(dr, er, ar, br, cr, block[1], 14);
            dr = r[0];
            ar = r[1];
            r = JJJ(cr, dr, er, ar, br, block[10], 14);
            cr = r[0];
            er = r[1];
            r = JJJ(br, cr, dr, er, ar, block[3], 12);
            br = r[0];
            dr = r[1];
            r = JJJ(ar, br, cr, dr, er, block[12], 6);
            ar = r[0];
            cr = r[1];

            r = III(er, ar, br, cr, dr, block[6], 9);
            er = r[0];
            br = r[1];
            r = III(dr, er, ar, br, cr, block[11], 13);
            dr = r[0];
            ar = r[1];
            r = III(cr, dr, er, ar, br, block[3], 15);
            cr = r[0];
            er = r[1];
            r = III(br, cr, dr, er, ar, block[7], 7);
            br = r[0];
            dr = r[1];
            r = III(ar, br, cr, dr, er, block[0], 12);
            ar = r[0];
            cr = r[1];
            r = III(er, ar, br, cr, dr, block[13], 8);
            er = r[0];
            br = r[1];
            r = III(dr, er, ar, br, cr, block[5], 9);
            dr = r[0];
            ar = r[1];
            r = III(cr, dr, er, ar, br, block[10], 11);
            cr = r[0];
            er = r[1];
            r = III(br, cr, dr, er, ar, block[14], 7);
            br = r[0];
            dr = r[1];
            r = III(ar, br, cr, dr, er, block[15], 7);
            ar = r[0];
            cr = r[1];
            r = III(er, ar, br, cr, dr, block[8], 12);
            er = r[0];
            br = r[1];
            r = III(dr, er, ar, br, cr, block[12], 7);
            dr = r[0];
            ar = r[1];
            r = III(cr, dr, er, ar, br, block[4], 6);
            cr = r[0];
            er = r[1];
            r = III(br, cr, dr, er, ar, block[9], 15);
            br = r[0];
            dr = r[1];
            r = III(ar, br, cr, dr, er, block[1], 13);
            ar = r[0];
            cr = r[1];
            r = III(er, ar, br, cr, dr, block[2], 11);
            er = r[0];
            br = r[1];

            // Right round 3 uses H with the right-line constant.
            r = HHH(dr, er, ar, br, cr, block[15], 9);
            dr = r[0];
            ar = r[1];
            r = HHH(cr, dr, er, ar, br, block[5], 7);
            cr = r[0];
            er = r[1];
            r = HHH(br, cr, dr, er, ar, block[1], 15);
            br = r[0];
            dr = r[1];
            r = HHH(ar, br, cr, dr, er, block[3], 11);
            ar = r[0];
            cr = r[1];
            r = HHH(er, ar, br, cr, dr, block[7], 8);
            er = r[0];
            br = r[1];
            r = HHH(dr, er, ar, br, cr, block[14], 6);
            dr = r[0];
            ar = r[1];
            r = HHH(cr, dr, er, ar, br, block[6], 6);
            cr = r[0];
            er = r[1];
            r = HHH(br, cr, dr, er, ar, block[9], 14);
            br = r[0];
            dr = r[1];
            r = HHH(ar, br, cr, dr, er, block[11], 12);
            ar = r[0];
            cr = r[1];
            r = HHH(er, ar, br, cr, dr, block[8], 13);
            er = r[0];
            br = r[1];
            r = HHH(dr, er, ar, br, cr, block[12], 5);
            dr = r[0];
            ar = r[1];
            r = HHH(cr, dr, er, ar, br, block[2], 14);
            cr = r[0];
            er = r[1];
            r = HHH(br, cr, dr, er, ar, block[10], 13);
            br = r[0];
            dr = r[1];
            r = HHH(ar, br, cr, dr, er, block[0], 13);
            ar = r[0];
            cr = r[1];
            r = HHH(er, ar, br, cr, dr, block[4], 7);
            er = r[0];
            br = r[1];
            r = HHH(dr, er, ar, br, cr, block[13], 5);
            dr = r[0];
            ar = r[1];

            // Right round 4 uses G with the right-line constant.
            r = GGG(cr, dr, er, ar, br, block[8], 15);
            cr = r[0];
            er = r[1];
            r = GGG(br, cr, dr, er, ar, block[6], 5);
            br = r[0];
            dr = r[1];
            r = GGG(ar, br, cr, dr, er, block[4], 8);
            ar = r[0];
            cr = r[1];
            r = GGG(er, ar, br, cr, dr, block[1], 11);
            er = r[0];
            br = r[1];
            r = GGG(dr, er, ar, br, cr, block[3], 14);
            dr = r[0];
            ar = r[1];
            r = GGG(cr, dr, er, ar, br, block[11], 14);
            cr = r[0];
            er = r[1];
            r = GGG(br, cr, dr, er, ar, block[15], 6);
            br = r[0];
            dr = r[1];
            r = GGG(ar, br, cr, dr, er, block[0], 14);
            ar = r[0];
            cr = r[1];
            r = GGG(er, ar, br, cr, dr, block[5], 6);
            er = r[0];
            br = r[1];
            r = GGG(dr, er, ar, br, cr, block[12], 9);
            dr = r[0];
            ar = r[1];
            r = GGG(cr, dr, er, ar, br, block[2], 12);
            cr = r[0];
            er = r[1];
            r = GGG(br, cr, dr, er, ar, block[13], 9);
            br = r[0];
            dr = r[1];
            r = GGG(ar, br, cr, dr, er, block[9], 12);
            ar = r[0];
            cr = r[1];
            r = GGG(er, ar, br, cr, dr, block[7], 5);
            er = r[0];
            br = r[1];
            r = GGG(dr, er, ar, br, cr, block[10], 15);
            dr = r[0];
            ar = r[1];
            r = GGG(cr, dr, er, ar, br, block[14], 8);
            cr = r[0];
            er = r[1];

            // Right round 5 uses the XOR function with no constant, completing 80 right steps.
            r = FFF(br, cr, dr, er, ar, block[12], 8);
            br = r[0];
            dr = r[1];
            r = FFF(ar, br, cr, dr, er, block[15], 5);
            ar = r[0];
            cr = r[1];
            r = FFF(er, ar, br, cr, dr, block[10], 12);
            er = r[0];
            br = r[1];
            r = FFF(dr, er, ar, br, cr, block[4], 9);
            dr = r[0];
            ar = r[1];
            r = FFF(cr, dr, er, ar, br, block[1], 12);
            cr = r[0];
            er = r[1];
            r = FFF(br, cr, dr, er, ar, block[5], 5);
            br = r[0];
            dr = r[1];
            r = FFF(ar, br, cr, dr, er, block[8], 14);
            ar = r[0];
            cr = r[1];
            r = FFF(er, ar, br, cr, dr, block[7], 6);
            er = r[0];
            br = r[1];
            r = FFF(dr, er, ar, br, cr, block[6], 8);
            dr = r[0];
            ar = r[1];
            r = FFF(cr, dr, er, ar, br, block[2], 13);
            cr = r[0];
            er = r[1];
            r = FFF(br, cr, dr, er, ar, block[13], 6);
            br = r[0];
            dr = r[1];
            r = FFF(ar, br, cr, dr, er, block[14], 5);
            ar = r[0];
            cr = r[1];
            r = FFF(er, ar, br, cr, dr, block[0], 15);
            er = r[0];
            br = r[1];
            r = FFF(dr, er, ar, br, cr, block[3], 13);
            dr = r[0];
            ar = r[1];
            r = FFF(cr, dr, er, ar, br, block[9], 11);
            cr = r[0];
            er = r[1];
            r = FFF(br, cr, dr, er, ar, block[11], 11);
            br = r[0];
            dr = r[1];

            // Combines both lines with the old state, each new word drawing on different variables
            // from the two lines. dr holds the future state[0], so state[1] can be overwritten
            // now. state[0] is written last because state[4] still needs its old value.
            dr += ((cl + this.state[1]));
            this.state[1] = ((this.state[2] + dl) + er);
            this.state[2] = ((this.state[3] + el) + ar);
            this.state[3] = ((this.state[4] + al) + br);
            this.state[4] = ((this.state[0] + bl) + cr);
            this.state[0] = dr;
        }

        /// <summary>
        /// Reads four bytes as a little-endian word, lowest byte at offset: bytes 01 02 03 04 give
        /// 0x04030201.
        /// </summary>
        private static uint ReadUInt32(byte[] bytes, int offset)
        {
            return ((uint)bytes[offset + 3] << 0x18) | ((uint)bytes[offset + 2] << 0x10) | ((uint)bytes[offset + 1] << 8) | bytes[offset];
        }

        /// <summary>
        /// Inverse of ReadUInt32: stores the low byte first, so 0x04030201 becomes 01 02 03 04.
        /// </summary>
        private static void WriteUInt32(uint value, byte[] bytes, int offset)
        {
            bytes[offset + 3] = (byte)((value >> 0x18) & 0xff);
            bytes[offset + 2] = (byte)((value >> 0x10) & 0xff);
            bytes[offset + 1] = (byte)((value >> 8) & 0xff);
            bytes[offset] = (byte)(value & 0xff);
        }

        /// <summary>
        /// 32-bit left rotation; the shift amounts used here run from 5 to 15, so neither shift is
        /// 0 or 32.
        /// </summary>
        private static uint RotateLeft(uint value, uint shift)
        {
            return ((value << (int)shift) | (value >> (0x20 - ((int)shift))));
        }

        /// <summary>
        /// F to J are the bitwise functions, one per round; F is a three-way XOR.
        /// </summary>
        private static uint F(uint x, uint y, uint z)
        {
            return (x ^ (y ^ z));
        }

        /// <summary>
        /// For each bit, takes y where x is 1 and z where x is 0.
        /// </summary>
        private static uint G(uint x, uint y, uint z)
        {
            return ((x & y) | (~x & z));
        }

        /// <summary>
        /// ORs x with the complement of y, then XORs the result with z.
        /// </summary>
        private static uint H(uint x, uint y, uint z)
        {
            return ((x | ~y) ^ z);
        }

        /// <summary>
        /// For each bit, takes x where z is 1 and y where z is 0.
        /// </summary>
        private static uint I(uint x, uint y, uint z)
        {
            return ((x & z) | (y & ~z));
        }

        /// <summary>
        /// XORs x with the OR of y and the complement of z.
        /// </summary>
        private static uint J(uint x, uint y, uint z)
        {
            return (x ^ (y | ~z));
        }

        /// <summary>
        /// One step: adds the round function of b, c, d and the message word to a, with no constant
        /// in this round. It then rotates a by s, adds e, and rotates c by 10. It returns {a, c}
        /// because only those two change, and the caller stores them back into the matching
        /// variables.
        /// </summary>
        private static uint[] FF(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((F(b, c, d) + x));
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        /// <summary>
        /// Same step shape as FF, with G and the left round-2 constant; all other helpers differ
        /// only in function and constant.
        /// </summary>
        private static uint[] GG(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((G(b, c, d) + x) + 0x5a827999);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] HH(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((H(b, c, d) + x) + 0x6ed9eba1);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] II(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((I(b, c, d) + x) + 0x8f1bbcdc);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] JJ(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((J(b, c, d) + x) + 0xa953fd4e);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        /// <summary>
        /// Same as FF, used for the final right-line round.
        /// </summary>
        private static uint[] FFF(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((F(b, c, d) + x));
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] GGG(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((G(b, c, d) + x) + 0x7a6d76e9);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] HHH(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((H(b, c, d) + x) + 0x6d703ef3);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] III(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((I(b, c, d) + x) + 0x5c4dd124);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        /// <summary>
        /// First right-line round: J with the right line's own constant.
        /// </summary>
        private static uint[] JJJ(uint a, uint b, uint c, uint d, uint e, uint x, uint s)
        {
            a += ((J(b, c, d) + x) + 0x50a28be6);
            a = (RotateLeft(a, s) + e);
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }
    }
}
