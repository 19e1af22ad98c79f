/*
 * Computes a RIPEMD-160 digest as a .NET HashAlgorithm. HashCore gathers input into a 64-byte
 * buffer and passes each full buffer through ProcessBuffer, which reads it as sixteen
 * little-endian words for ProcessBlock. ProcessBlock runs two parallel lines of 80 steps over the
 * five chaining words in _state and folds both results back in. HashFinal pads the leftover bytes,
 * appends the message bit length, compresses the last block(s), and writes the 20-byte digest. The
 * counters, buffer and state are shared instance fields, so Initialize must run before a new
 * message; the constructor calls it once.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	/// <summary>
	/// Keeps one message's running state in five fields. The counters and buffer persist between
	/// HashCore calls until HashFinal.
	/// </summary>
	internal class Ripemd160Hash : HashAlgorithm
	{
		/// <summary>
		/// HashSizeValue drives the digest length in HashFinal: 160 / 8 = 20 bytes. Initialize is
		/// called here so _state holds its starting words before the first HashCore.
		/// </summary>
		public Ripemd160Hash()
		{
			base.HashSizeValue = 160;
			this.Initialize();
		}

		/// <summary>
		/// Builds an independent copy of the current hashing state, so the copy can be finalized
		/// while this instance keeps taking input. The new instance is already initialized by its
		/// constructor, and every chaining word and buffer byte is then overwritten. Only the
		/// counters, offset, buffer and state are copied; HashValue is not.
		/// </summary>
		public virtual object CloneState()
		{
			Ripemd160Hash copy = new Ripemd160Hash
			{
				_highCount = this._highCount,
				_byteCount = this._byteCount,
				_bufferOffset = this._bufferOffset
			};
			// Copies element by element into the copy's own arrays, so the two instances share no
			// buffer or state storage.
			for (int i = 0; i < this._buffer.Length; i++)
			{
				copy._buffer[i] = this._buffer[i];
			}
			for (int i = 0; i < this._state.Length; i++)
			{
				copy._state[i] = this._state[i];
			}
			return copy;
		}

		/// <summary>
		/// Resets both counters and the buffer offset and loads the algorithm's five starting
		/// chaining words. Stale bytes left in _buffer do no harm, because only the first
		/// _bufferOffset bytes are ever read.
		/// </summary>
		public override void Initialize()
		{
			this._bufferOffset = 0;
			this._highCount = 0;
			this._byteCount = 0L;
			this._state[0] = 1732584193U;
			this._state[1] = 4023233417U;
			this._state[2] = 2562383102U;
			this._state[3] = 271733878U;
			this._state[4] = 3285377520U;
		}

		/// <summary>
		/// Finishes the message. Unprocessed tail bytes go into a block, followed by a single 1
		/// bit, zero padding and the 64-bit bit length in words 14 and 15. That block is
		/// compressed, and the chaining words are written out as the digest.
		/// </summary>
		protected override byte[] HashFinal()
		{
			uint[] block = new uint[16];
			// The tail length comes from _byteCount & 63, not from _bufferOffset. They agree
			// because the counter only ever wraps by 2^32, which is a multiple of 64. Each byte
			// goes into its word little-endian: byte i lands in word i >> 2 at bit 8 * (i & 3).
			for (int i = 0; i < ((int)this._byteCount & 63); i++)
			{
				block[i >> 2] |= (uint)(((int)this._buffer[i] & 255) << (8 * (i & 3)));
			}
			// Sets the top bit of the byte that follows the tail. For example, with 5 tail bytes
			// the index is 5 >> 2 = 1 and the shift is 8 * 1 + 7 = 15, so block[1] gains 0x80 in
			// its second byte.
			block[((int)this._byteCount >> 2) & 15] |= 1U << 8 * ((int)this._byteCount & 3) + 7;
			// The length needs bytes 56 to 63. If the tail plus the padding byte reaches past byte
			// 55, this block is compressed as it is and a fresh zero block carries the length. For
			// example, 60 tail bytes put the pad at byte 60, which forces the extra block.
			if (((int)this._byteCount & 63) > 55)
			{
				this.ProcessBlock(block);
				block = new uint[16];
			}
			// The low word of the bit count is the byte count shifted left by 3.
			block[14] = (uint)((int)this._byteCount << 3);
			// The high word gathers the three top bits of the 32-bit byte count together with
			// _highCount times 8. Each _highCount unit stands for 2^32 bytes, which is 2^35 bits.
			block[15] = (uint)((int)this._byteCount >> 29 | this._highCount << 3);
			this.ProcessBlock(block);
			// Each of the five chaining words is written least significant byte first into a
			// 20-byte array.
			this.HashValue = new byte[this.HashSizeValue / 8];
			Ripemd160Hash.WriteWord(this._state[0], this.HashValue, 0);
			Ripemd160Hash.WriteWord(this._state[1], this.HashValue, 4);
			Ripemd160Hash.WriteWord(this._state[2], this.HashValue, 8);
			Ripemd160Hash.WriteWord(this._state[3], this.HashValue, 12);
			Ripemd160Hash.WriteWord(this._state[4], this.HashValue, 16);
			return this.HashValue;
		}

		/// <summary>
		/// Adds bytes to the message. Full 64-byte blocks are compressed at once, and any remainder
		/// stays in _buffer for a later call or for HashFinal. A null array throws before any
		/// counter changes.
		/// </summary>
		protected override void HashCore(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			// _byteCount is held between 0 and 2^32 - 1. When adding count would pass that limit,
			// 2^32 is taken off and _highCount goes up by one. For example, 4294967290 + 10
			// becomes 4 with _highCount + 1.
			if (this._byteCount + count > 4294967295L)
			{
				this._highCount++;
				this._byteCount = this._byteCount + (long)count - 4294967295L - 1L;
			}
			else
			{
				this._byteCount += (long)count;
			}
			// Uses >= so that a block filled exactly is compressed at once. For example, with
			// _bufferOffset 60 and count 10, four bytes complete the block, leaving count 6 and
			// offset + 4. The loop then stops and those 6 bytes become the new tail.
			while (count >= this._buffer.Length - this._bufferOffset)
			{
				Array.Copy(data, offset, this._buffer, this._bufferOffset, this._buffer.Length - this._bufferOffset);
				this.ProcessBuffer();
				// These adjustments use the gap measured before _bufferOffset is reset, so they
				// must stay ahead of the reset.
				count -= this._buffer.Length - this._bufferOffset;
				offset += this._buffer.Length - this._bufferOffset;
				this._bufferOffset = 0;
			}
			// Anything shorter than the room left in the block waits in the buffer, and
			// _bufferOffset records how many bytes are pending (0 to 63).
			if (count > 0)
			{
				Array.Copy(data, offset, this._buffer, this._bufferOffset, count);
				this._bufferOffset += count;
			}
		}

		/// <summary>
		/// Turns the 64-byte buffer into sixteen little-endian words and compresses them. It is
		/// called only when the buffer is full.
		/// </summary>
		private void ProcessBuffer()
		{
			uint[] block = new uint[16];
			int i = 0;
			int position = 0;
			while (i < this._buffer.Length / 4)
			{
				block[i] = Ripemd160Hash.ReadWord(this._buffer, position);
				i++;
				position += 4;
			}
			this.ProcessBlock(block);
		}

		/// <summary>
		/// Runs the compression function over one 16-word block. Two independent lines of 80 steps
		/// start from the same chaining words. The left line uses F1 through F5 in order, and the
		/// right line uses them in reverse with its own word order, shifts and constants. Their
		/// results are mixed back into _state.
		/// </summary>
		private void ProcessBlock(uint[] block)
		{
			// Working copies for the left line. The same five starting values are loaded again
			// below for the right line.
			uint al = this._state[0];
			uint bl = this._state[1];
			uint cl = this._state[2];
			uint dl = this._state[3];
			uint el = this._state[4];
			uint ar = this._state[0];
			uint br = this._state[1];
			uint cr = this._state[2];
			uint dr = this._state[3];
			uint er = this._state[4];
			// Each step function returns the new value for its first argument and the rotated
			// third argument. The caller writes them back into whichever variables played those
			// roles. The five names move one place from step to step, which is why the argument
			// order shifts on every call.
			uint[] step1 = Ripemd160Hash.LeftRound1(al, bl, cl, dl, el, block[0], 11U);
			al = step1[0];
			cl = step1[1];
			uint[] step2 = Ripemd160Hash.LeftRound1(el, al, bl, cl, dl, block[1], 14U);
			el = step2[0];
			bl = step2[1];
			uint[] step3 = Ripemd160Hash.LeftRound1(dl, el, al, bl, cl, block[2], 15U);
			dl = step3[0];
			al = step3[1];
			uint[] step4 = Ripemd160Hash.LeftRound1(cl, dl, el, al, bl, block[3], 12U);
			cl = step4[0];
			el = step4[1];
			uint[] step5 = Ripemd160Hash.LeftRound1(bl, cl, dl, el, al, block[4], 5U);
			bl = step5[0];
			dl = step5[1];
			uint[] step6 = Ripemd160Hash.LeftRound1(al, bl, cl, dl, el, block[5], 8U);
			al = step6[0];
			cl = step6[1];
			uint[] step7 = Ripemd160Hash.LeftRound1(el, al, bl, cl, dl, block[6], 7U);
			el = step7[0];
			bl = step7[1];
			uint[] step8 = Ripemd160Hash.LeftRound1(dl, el, al, bl, cl, block[7], 9U);
			dl = step8[0];
			al = step8[1];
			uint[] step9 = Ripemd160Hash.LeftRound1(cl, dl, el, al, bl, block[8], 11U);
			cl = step9[0];
			el = step9[1];
			uint[] step10 = Ripemd160Hash.LeftRound1(bl, cl, dl, el, al, block[9], 13U);
			bl = step10[0];
			dl = step10[1];
			uint[] step11 = Ripemd160Hash.LeftRound1(al, bl, cl, dl, el, block[10], 14U);
			al = step11[0];
			cl = step11[1];
			uint[] step12 = Ripemd160Hash.LeftRound1(el, al, bl, cl, dl, block[11], 15U);
			el = step12[0];
			bl = step12[1];
			uint[] step13 = Ripemd160Hash.LeftRound1(dl, el, al, bl, cl, block[12], 6U);
			dl = step13[0];
			al = step13[1];
			uint[] step14 = Ripemd160Hash.LeftRound1(cl, dl, el, al, bl, block[13], 7U);
			cl = step14[0];
			el = step14[1];
			uint[] step15 = Ripemd160Hash.LeftRound1(bl, cl, dl, el, al, block[14], 9U);
			bl = step15[0];
			dl = step15[1];
			uint[] step16 = Ripemd160Hash.LeftRound1(al, bl, cl, dl, el, block[15], 8U);
			al = step16[0];
			cl = step16[1];
			// The left line's second group of sixteen steps uses F2, a round constant and a
			// different word order. A wrong word index or shift value changes the digest.
			uint[] step17 = Ripemd160Hash.LeftRound2(el, al, bl, cl, dl, block[7], 7U);
			el = step17[0];
			bl = step17[1];
			uint[] step18 = Ripemd160Hash.LeftRound2(dl, el, al, bl, cl, block[4], 6U);
			dl = step18[0];
			al = step18[1];
			uint[] step19 = Ripemd160Hash.LeftRound2(cl, dl, el, al, bl, block[13], 8U);
			cl = step19[0];
			el = step19[1];
			uint[] step20 = Ripemd160Hash.LeftRound2(bl, cl, dl, el, al, block[1], 13U);
			bl = step20[0];
			dl = step20[1];
			uint[] step21 = Ripemd160Hash.LeftRound2(al, bl, cl, dl, el, block[10], 11U);
			al = step21[0];
			cl = step21[1];
			uint[] step22 = Ripemd160Hash.LeftRound2(el, al, bl, cl, dl, block[6], 9U);
			el = step22[0];
			bl = step22[1];
			uint[] step23 = Ripemd160Hash.LeftRound2(dl, el, al, bl, cl, block[15], 7U);
			dl = step23[0];
			al = step23[1];
			uint[] step24 = Ripemd160Hash.LeftRound2(cl, dl, el, al, bl, block[3], 15U);
			cl = step24[0];
			el = step24[1];
			uint[] step25 = Ripemd160Hash.LeftRound2(bl, cl, dl, el, al, block[12], 7U);
			bl = step25[0];
			dl = step25[1];
			uint[] step26 = Ripemd160Hash.LeftRound2(al, bl, cl, dl, el, block[0], 12U);
			al = step26[0];
			cl = step26[1];
			uint[] step27 = Ripemd160Hash.LeftRound2(el, al, bl, cl, dl, block[9], 15U);
			el = step27[0];
			bl = step27[1];
			uint[] step28 = Ripemd160Hash.LeftRound2(dl, el, al, bl, cl, block[5], 9U);
			dl = step28[0];
			al = step28[1];
			uint[] step29 = Ripemd160Hash.LeftRound2(cl, dl, el, al, bl, block[2], 11U);
			cl = step29[0];
			el = step29[1];
			uint[] step30 = Ripemd160Hash.LeftRound2(bl, cl, dl, el, al, block[14], 7U);
			bl = step30[0];
			dl = step30[1];
			uint[] step31 = Ripemd160Hash.LeftRound2(al, bl, cl, dl, el, block[11], 13U);
			al = step31[0];
			cl = step31[1];
			uint[] step32 = Ripemd160Hash.LeftRound2(el, al, bl, cl, dl, block[8], 12U);
			el = step32[0];
			bl = step32[1];
			// Third left group, using F3.
			uint[] step33 = Ripemd160Hash.LeftRound3(dl, el, al, bl, cl, block[3], 11U);
			dl = step33[0];
			al = step33[1];
			uint[] step34 = Ripemd160Hash.LeftRound3(cl, dl, el, al, bl, block[10], 13U);
			cl = step34[0];
			el = step34[1];
			uint[] step35 = Ripemd160Hash.LeftRound3(bl, cl, dl, el, al, block[14], 6U);
			bl = step35[0];
			dl = step35[1];
			uint[] step36 = Ripemd160Hash.LeftRound3(al, bl, cl, dl, el, block[4], 7U);
			al = step36[0];
			cl = step36[1];
			uint[] step37 = Ripemd160Hash.LeftRound3(el, al, bl, cl, dl, block[9], 14U);
			el = step37[0];
			bl = step37[1];
			uint[] step38 = Ripemd160Hash.LeftRound3(dl, el, al, bl, cl, block[15], 9U);
			dl = step38[0];
			al = step38[1];
			uint[] step39 = Ripemd160Hash.LeftRound3(cl, dl, el, al, bl, block[8], 13U);
			cl = step39[0];
			el = step39[1];
			uint[] step40 = Ripemd160Hash.LeftRound3(bl, cl, dl, el, al, block[1], 15U);
			bl = step40[0];
			dl = step40[1];
			uint[] step41 = Ripemd160Hash.LeftRound3(al, bl, cl, dl, el, block[2], 14U);
			al = step41[0];
			cl = step41[1];
			uint[] step42 = Ripemd160Hash.LeftRound3(el, al, bl, cl, dl, block[7], 8U);
			el = step42[0];
			bl = step42[1];
			uint[] step43 = Ripemd160Hash.LeftRound3(dl, el, al, bl, cl, block[0], 13U);
			dl = step43[0];
			al = step43[1];
			uint[] step44 = Ripemd160Hash.LeftRound3(cl, dl, el, al, bl, block[6], 6U);
			cl = step44[0];
			el = step44[1];
			uint[] step45 = Ripemd160Hash.LeftRound3(bl, cl, dl, el, al, block[13], 5U);
			bl = step45[0];
			dl = step45[1];
			uint[] step46 = Ripemd160Hash.LeftRound3(al, bl, cl, dl, el, block[11], 12U);
			al = step46[0];
			cl = step46[1];
			uint[] step47 = Ripemd160Hash.LeftRound3(el, al, bl, cl, dl, block[5], 7U);
			el = step47[0];
			bl = step47[1];
			uint[] step48 = Ripemd160Hash.LeftRound3(dl, el, al, bl, cl, block[12], 5U);
			dl = step48[0];
			al = step48[1];
			// Fourth left group, using F4.
			uint[] step49 = Ripemd160Hash.LeftRound4(cl, dl, el, al, bl, block[1], 11U);
			cl = step49[0];
			el = step49[1];
			uint[] step50 = Ripemd160Hash.LeftRound4(bl, cl, dl, el, al, block[9], 12U);
			bl = step50[0];
			dl = step50[1];
			uint[] step51 = Ripemd160Hash.LeftRound4(al, bl, cl, dl, el, block[11], 14U);
			al = step51[0];
			cl = step51[1];
			uint[] step52 = Ripemd160Hash.LeftRound4(el, al, bl, cl, dl, block[10], 15U);
			el = step52[0];
			bl = step52[1];
			uint[] step53 = Ripemd160Hash.LeftRound4(dl, el, al, bl, cl, block[0], 14U);
			dl = step53[0];
			al = step53[1];
			uint[] step54 = Ripemd160Hash.LeftRound4(cl, dl, el, al, bl, block[8], 15U);
			cl = step54[0];
			el = step54[1];
			uint[] step55 = Ripemd160Hash.LeftRound4(bl, cl, dl, el, al, block[12], 9U);
			bl = step55[0];
			dl = step55[1];
			uint[] step56 = Ripemd160Hash.LeftRound4(al, bl, cl, dl, el, block[4], 8U);
			al = step56[0];
			cl = step56[1];
			uint[] step57 = Ripemd160Hash.LeftRound4(el, al, bl, cl, dl, block[13], 9U);
			el = step57[0];
			bl = step57[1];
			uint[] step58 = Ripemd160Hash.LeftRound4(dl, el, al, bl, cl, block[3], 14U);
			dl = step58[0];
			al = step58[1];
			uint[] step59 = Ripemd160Hash.LeftRound4(cl, dl, el, al, bl, block[7], 5U);
			cl = step59[0];
			el = step59[1];
			uint[] step60 = Ripemd160Hash.LeftRound4(bl, cl, dl, el, al, block[15], 6U);
			bl = step60[0];
			dl = step60[1];
			uint[] step61 = Ripemd160Hash.LeftRound4(al, bl, cl, dl, el, block[14], 8U);
			al = step61[0];
			cl = step61[1];
			uint[] step62 = Ripemd160Hash.LeftRound4(el, al, bl, cl, dl, block[5], 6U);
			el = step62[0];
			bl = step62[1];
			uint[] step63 = Ripemd160Hash.LeftRound4(dl, el, al, bl, cl, block[6], 5U);
			dl = step63[0];
			al = step63[1];
			uint[] step64 = Ripemd160Hash.LeftRound4(cl, dl, el, al, bl, block[2], 12U);
			cl = step64[0];
			el = step64[1];
			// Fifth and last left group, using F5. After this group al to el hold the left line's
			// final values.
			uint[] step65 = Ripemd160Hash.LeftRound5(bl, cl, dl, el, al, block[4], 9U);
			bl = step65[0];
			dl = step65[1];
			uint[] step66 = Ripemd160Hash.LeftRound5(al, bl, cl, dl, el, block[0], 15U);
			al = step66[0];
			cl = step66[1];
			uint[] step67 = Ripemd160Hash.LeftRound5(el, al, bl, cl, dl, block[5], 5U);
			el = step67[0];
			bl = step67[1];
			uint[] step68 = Ripemd160Hash.LeftRound5(dl, el, al, bl, cl, block[9], 11U);
			dl = step68[0];
			al = step68[1];
			uint[] step69 = Ripemd160Hash.LeftRound5(cl, dl, el, al, bl, block[7], 6U);
			cl = step69[0];
			el = step69[1];
			uint[] step70 = Ripemd160Hash.LeftRound5(bl, cl, dl, el, al, block[12], 8U);
			bl = step70[0];
			dl = step70[1];
			uint[] step71 = Ripemd160Hash.LeftRound5(al, bl, cl, dl, el, block[2], 13U);
			al = step71[0];
			cl = step71[1];
			uint[] step72 = Ripemd160Hash.LeftRound5(el, al, bl, cl, dl, block[10], 12U);
			el = step72[0];
			bl = step72[1];
			uint[] step73 = Ripemd160Hash.LeftRound5(dl, el, al, bl, cl, block[14], 5U);
			dl = step73[0];
			al = step73[1];
			uint[] step74 = Ripemd160Hash.LeftRound5(cl, dl, el, al, bl, block[1], 12U);
			cl = step74[0];
			el = step74[1];
			uint[] step75 = Ripemd160Hash.LeftRound5(bl, cl, dl, el, al, block[3], 13U);
			bl = step75[0];
			dl = step75[1];
			uint[] step76 = Ripemd160Hash.LeftRound5(al, bl, cl, dl, el, block[8], 14U);
			al = step76[0];
			cl = step76[1];
			uint[] step77 = Ripemd160Hash.LeftRound5(el, al, bl, cl, dl, block[11], 11U);
			el = step77[0];
			bl = step77[1];
			uint[] step78 = Ripemd160Hash.LeftRound5(dl, el, al, bl, cl, block[6], 8U);
			dl = step78[0];
			al = step78[1];
			uint[] step79 = Ripemd160Hash.LeftRound5(cl, dl, el, al, bl, block[15], 5U);
			cl = step79[0];
			el = step79[1];
			uint[] step80 = Ripemd160Hash.LeftRound5(bl, cl, dl, el, al, block[13], 6U);
			bl = step80[0];
			dl = step80[1];
			// The right line begins from the unchanged initial copies and uses F5 with its own
			// constant first. Its variables never mix with the left line's until the final
			// combination.
			uint[] step81 = Ripemd160Hash.RightRound1(ar, br, cr, dr, er, block[5], 8U);
			ar = step81[0];
			cr = step81[1];
			uint[] step82 = Ripemd160Hash.RightRound1(er, ar, br, cr, dr, block[14], 9U);
			er = step82[0];
			br = step82[1];
			uint[] step83 = Ripemd160Hash.RightRound1(dr, er, ar, br, cr, block[7], 9U);
			dr = step83[0];
			ar = step83[1];
			uint[] step84 = Ripemd160Hash.RightRound1(cr, dr, er, ar, br, block[0], 11U);
			cr = step84[0];
			er = step84[1];
			uint[] step85 = Ripemd160Hash.RightRound1(br, cr, dr, er, ar, block[9], 13U);
			br = step85[0];
			dr = step85[1];
			uint[] step86 = Ripemd160Hash.RightRound1(ar, br, cr, dr, er, block[2], 15U);
			ar = step86[0];
			cr = step86[1];
			uint[] step87 = Ripemd160Hash.RightRound1(er, ar, br, cr, dr, block[11], 15U);
			er = step87[0];
			br = step87[1];
			uint[] step88 = Ripemd160Hash.RightRound1(dr, er, ar, br, cr, block[4], 5U);
			dr = step88[0];
			ar = step88[1];
			uint[] step89 = Ripemd160Hash.RightRound1(cr, dr, er, ar, br, block[13], 7U);
			cr = step89[0];
			er = step89[1];
			uint[] step90 = Ripemd160Hash.RightRound1(br, cr, dr, er, ar, block[6], 7U);
			br = step90[0];
			dr = step90[1];
			uint[] step91 = Ripemd160Hash.RightRound1(ar, br, cr, dr, er, block[15], 8U);
			ar = step91[0];
			cr = step91[1];
			uint[] step92 = Ripemd160Hash.RightRound1(er, ar, br, cr, dr, block[8], 11U);
			er = step92[0];
			br = step92[1];
			uint[] step93 = Ripemd160Hash.RightRound1(dr, er, ar, br, cr, block[1], 14U);
			dr = step93[0];
			ar = step93[1];
			uint[] step94 = Ripemd160Hash.RightRound1(cr, dr, er, ar, br, block[10], 14U);
			cr = step94[0];
			er = step94[1];
			uint[] step95 = Ripemd160Hash.RightRound1(br, cr, dr, er, ar, block[3], 12U);
			br = step95[0];
			dr = step95[1];
			uint[] step96 = Ripemd160Hash.RightRound1(ar, br, cr, dr, er, block[12], 6U);
			ar = step96[0];
			cr = step96[1];
			// Second right group, using F4.
			uint[] step97 = Ripemd160Hash.RightRound2(er, ar, br, cr, dr, block[6], 9U);
			er = step97[0];
			br = step97[1];
			uint[] step98 = Ripemd160Hash.RightRound2(dr, er, ar, br, cr, block[11], 13U);
			dr = step98[0];
			ar = step98[1];
			uint[] step99 = Ripemd160Hash.RightRound2(cr, dr, er, ar, br, block[3], 15U);
			cr = step99[0];
			er = step99[1];
			uint[] step100 = Ripemd160Hash.RightRound2(br, cr, dr, er, ar, block[7], 7U);
			br = step100[0];
			dr = step100[1];
			uint[] step101 = Ripemd160Hash.RightRound2(ar, br, cr, dr, er, block[0], 12U);
			ar = step101[0];
			cr = step101[1];
			uint[] step102 = Ripemd160Hash.RightRound2(er, ar, br, cr, dr, block[13], 8U);
			er = step102[0];
			br = step102[1];
			uint[] step103 = Ripemd160Hash.RightRound2(dr, er, ar, br, cr, block[5], 9U);
			dr = step103[0];
			ar = step103[1];
			uint[] step104 = Ripemd160Hash.RightRound2(cr, dr, er, ar, br, block[10], 11U);
			cr = step104[0];
			er = step104[1];
			uint[] step105 = Ripemd160Hash.RightRound2(br, cr, dr, er, ar, block[14], 7U);
			br = step105[0];
			dr = step105[1];
			uint[] step106 = Ripemd160Hash.RightRound2(ar, br, cr, dr, er, block[15], 7U);
			ar = step106[0];
			cr = step106[1];
			uint[] step107 = Ripemd160Hash.RightRound2(er, ar, br, cr, dr, block[8], 12U);
			er = step107[0];
			br = step107[1];
			uint[] step108 = Ripemd160Hash.RightRound2(dr, er, ar, br, cr, block[12], 7U);
			dr = step108[0];
			ar = step108[1];
			uint[] step109 = Ripemd160Hash.RightRound2(cr, dr, er, ar, br, block[4], 6U);
			cr = step109[0];
			er = step109[1];
			uint[] step110 = Ripemd160Hash.RightRound2(br, cr, dr, er, ar, block[9], 15U);
			br = step110[0];
			dr = step110[1];
			uint[] step111 = Ripemd160Hash.RightRound2(ar, br, cr, dr, er, block[1], 13U);
			ar = step111[0];
			cr = step111[1];
			uint[] step112 = Ripemd160Hash.RightRound2(er, ar, br, cr, dr, block[2], 11U);
			er = step112[0];
			br = step112[1];
			// Third right group, using F3.
			uint[] step113 = Ripemd160Hash.RightRound3(dr, er, ar, br, cr, block[15], 9U);
			dr = step113[0];
			ar = step113[1];
			uint[] step114 = Ripemd160Hash.RightRound3(cr, dr, er, ar, br, block[5], 7U);
			cr = step114[0];
			er = step114[1];
			uint[] step115 = Ripemd160Hash.RightRound3(br, cr, dr, er, ar, block[1], 15U);
			br = step115[0];
			dr = step115[1];
			uint[] step116 = Ripemd160Hash.RightRound3(ar, br, cr, dr, er, block[3], 11U);
			ar = step116[0];
			cr = step116[1];
			uint[] step117 = Ripemd160Hash.RightRound3(er, ar, br, cr, dr, block[7], 8U);
			er = step117[0];
			br = step117[1];
			uint[] step118 = Ripemd160Hash.RightRound3(dr, er, ar, br, cr, block[14], 6U);
			dr = step118[0];
			ar = step118[1];
			uint[] step119 = Ripemd160Hash.RightRound3(cr, dr, er, ar, br, block[6], 6U);
			cr = step119[0];
			er = step119[1];
			uint[] step120 = Ripemd160Hash.RightRound3(br, cr, dr, er, ar, block[9], 14U);
			br = step120[0];
			dr = step120[1];
			uint[] step121 = Ripemd160Hash.RightRound3(ar, br, cr, dr, er, block[11], 12U);
			ar = step121[0];
			cr = step121[1];
			uint[] step122 = Ripemd160Hash.RightRound3(er, ar, br, cr, dr, block[8], 13U);
			er = step122[0];
			br = step122[1];
			uint[] step123 = Ripemd160Hash.RightRound3(dr, er, ar, br, cr, block[12], 5U);
			dr = step123[0];
			ar = step123[1];
			uint[] step124 = Ripemd160Hash.RightRound3(cr, dr, er, ar, br, block[2], 14U);
			cr = step124[0];
			er = step124[1];
			uint[] step125 = Ripemd160Hash.RightRound3(br, cr, dr, er, ar, block[10], 13U);
			br = step125[0];
			dr = step125[1];
			uint[] step126 = Ripemd160Hash.RightRound3(ar, br, cr, dr, er, block[0], 13U);
			ar = step126[0];
			cr = step126[1];
			uint[] step127 = Ripemd160Hash.RightRound3(er, ar, br, cr, dr, block[4], 7U);
			er = step127[0];
			br = step127[1];
			uint[] step128 = Ripemd160Hash.RightRound3(dr, er, ar, br, cr, block[13], 5U);
			dr = step128[0];
			ar = step128[1];
			// Fourth right group, using F2.
			uint[] step129 = Ripemd160Hash.RightRound4(cr, dr, er, ar, br, block[8], 15U);
			cr = step129[0];
			er = step129[1];
			uint[] step130 = Ripemd160Hash.RightRound4(br, cr, dr, er, ar, block[6], 5U);
			br = step130[0];
			dr = step130[1];
			uint[] step131 = Ripemd160Hash.RightRound4(ar, br, cr, dr, er, block[4], 8U);
			ar = step131[0];
			cr = step131[1];
			uint[] step132 = Ripemd160Hash.RightRound4(er, ar, br, cr, dr, block[1], 11U);
			er = step132[0];
			br = step132[1];
			uint[] step133 = Ripemd160Hash.RightRound4(dr, er, ar, br, cr, block[3], 14U);
			dr = step133[0];
			ar = step133[1];
			uint[] step134 = Ripemd160Hash.RightRound4(cr, dr, er, ar, br, block[11], 14U);
			cr = step134[0];
			er = step134[1];
			uint[] step135 = Ripemd160Hash.RightRound4(br, cr, dr, er, ar, block[15], 6U);
			br = step135[0];
			dr = step135[1];
			uint[] step136 = Ripemd160Hash.RightRound4(ar, br, cr, dr, er, block[0], 14U);
			ar = step136[0];
			cr = step136[1];
			uint[] step137 = Ripemd160Hash.RightRound4(er, ar, br, cr, dr, block[5], 6U);
			er = step137[0];
			br = step137[1];
			uint[] step138 = Ripemd160Hash.RightRound4(dr, er, ar, br, cr, block[12], 9U);
			dr = step138[0];
			ar = step138[1];
			uint[] step139 = Ripemd160Hash.RightRound4(cr, dr, er, ar, br, block[2], 12U);
			cr = step139[0];
			er = step139[1];
			uint[] step140 = Ripemd160Hash.RightRound4(br, cr, dr, er, ar, block[13], 9U);
			br = step140[0];
			dr = step140[1];
			uint[] step141 = Ripemd160Hash.RightRound4(ar, br, cr, dr, er, block[9], 12U);
			ar = step141[0];
			cr = step141[1];
			uint[] step142 = Ripemd160Hash.RightRound4(er, ar, br, cr, dr, block[7], 5U);
			er = step142[0];
			br = step142[1];
			uint[] step143 = Ripemd160Hash.RightRound4(dr, er, ar, br, cr, block[10], 15U);
			dr = step143[0];
			ar = step143[1];
			uint[] step144 = Ripemd160Hash.RightRound4(cr, dr, er, ar, br, block[14], 8U);
			cr = step144[0];
			er = step144[1];
			// Last right group, using F1 with no added constant.
			uint[] step145 = Ripemd160Hash.RightRound5(br, cr, dr, er, ar, block[12], 8U);
			br = step145[0];
			dr = step145[1];
			uint[] step146 = Ripemd160Hash.RightRound5(ar, br, cr, dr, er, block[15], 5U);
			ar = step146[0];
			cr = step146[1];
			uint[] step147 = Ripemd160Hash.RightRound5(er, ar, br, cr, dr, block[10], 12U);
			er = step147[0];
			br = step147[1];
			uint[] step148 = Ripemd160Hash.RightRound5(dr, er, ar, br, cr, block[4], 9U);
			dr = step148[0];
			ar = step148[1];
			uint[] step149 = Ripemd160Hash.RightRound5(cr, dr, er, ar, br, block[1], 12U);
			cr = step149[0];
			er = step149[1];
			uint[] step150 = Ripemd160Hash.RightRound5(br, cr, dr, er, ar, block[5], 5U);
			br = step150[0];
			dr = step150[1];
			uint[] step151 = Ripemd160Hash.RightRound5(ar, br, cr, dr, er, block[8], 14U);
			ar = step151[0];
			cr = step151[1];
			uint[] step152 = Ripemd160Hash.RightRound5(er, ar, br, cr, dr, block[7], 6U);
			er = step152[0];
			br = step152[1];
			uint[] step153 = Ripemd160Hash.RightRound5(dr, er, ar, br, cr, block[6], 8U);
			dr = step153[0];
			ar = step153[1];
			uint[] step154 = Ripemd160Hash.RightRound5(cr, dr, er, ar, br, block[2], 13U);
			cr = step154[0];
			er = step154[1];
			uint[] step155 = Ripemd160Hash.RightRound5(br, cr, dr, er, ar, block[13], 6U);
			br = step155[0];
			dr = step155[1];
			uint[] step156 = Ripemd160Hash.RightRound5(ar, br, cr, dr, er, block[14], 5U);
			ar = step156[0];
			cr = step156[1];
			uint[] step157 = Ripemd160Hash.RightRound5(er, ar, br, cr, dr, block[0], 15U);
			er = step157[0];
			br = step157[1];
			uint[] step158 = Ripemd160Hash.RightRound5(dr, er, ar, br, cr, block[3], 13U);
			dr = step158[0];
			ar = step158[1];
			uint[] step159 = Ripemd160Hash.RightRound5(cr, dr, er, ar, br, block[9], 11U);
			cr = step159[0];
			er = step159[1];
			uint[] step160 = Ripemd160Hash.RightRound5(br, cr, dr, er, ar, block[11], 11U);
			br = step160[0];
			dr = step160[1];
			dr += cl + this._state[1];
			this._state[1] = this._state[2] + dl + er;
			this._state[2] = this._state[3] + el + ar;
			this._state[3] = this._state[4] + al + br;
			this._state[4] = this._state[0] + bl + cr;
			this._state[0] = dr;
		}

		/// <summary>
		/// Builds a word least significant byte first: bytes 01 02 03 04 give 0x04030201. The masks
		/// keep each byte in its own eight bits.
		/// </summary>
		private static uint ReadWord(byte[] bytes, int offset)
		{
			return (uint)bytes[offset + 3] << 24 & 4278190080U | ((uint)bytes[offset + 2] << 16 & 16711680U) | ((uint)bytes[offset + 1] << 8 & 65280U) | (uint)(bytes[offset] & byte.MaxValue);
		}

		/// <summary>
		/// The inverse of ReadWord: it stores the low byte at offset and the high byte at offset +
		/// 3.
		/// </summary>
		private static void WriteWord(uint value, byte[] bytes, int offset)
		{
			bytes[offset + 3] = (byte)(value >> 24 & 255U);
			bytes[offset + 2] = (byte)(value >> 16 & 255U);
			bytes[offset + 1] = (byte)(value >> 8 & 255U);
			bytes[offset] = (byte)(value & 255U);
		}

		/// <summary>
		/// Rotates the bits of a 32-bit word. The counts used here are between 5 and 15, so both
		/// shift amounts stay between 1 and 31.
		/// </summary>
		private static uint RotateLeft(uint value, uint count)
		{
			return value << (int)count | value >> 32 - (int)count;
		}

		/// <summary>
		/// Bitwise XOR of all three inputs.
		/// </summary>
		private static uint F1(uint x, uint y, uint z)
		{
			return x ^ y ^ z;
		}

		/// <summary>
		/// For each bit, takes y where x is set and z where x is clear.
		/// </summary>
		private static uint F2(uint x, uint y, uint z)
		{
			return (uint)((x & y) | (~(int)x & (int)z));
		}

		/// <summary>
		/// The OR of x with the inverse of y, XORed with z.
		/// </summary>
		private static uint F3(uint x, uint y, uint z)
		{
			return (x | ~y) ^ z;
		}

		/// <summary>
		/// For each bit, takes x where z is set and y where z is clear.
		/// </summary>
		private static uint F4(uint x, uint y, uint z)
		{
			return (x & z) | (y & ~z);
		}

		/// <summary>
		/// x XOR (y OR the inverse of z).
		/// </summary>
		private static uint F5(uint x, uint y, uint z)
		{
			return x ^ (y | ~z);
		}

		/// <summary>
		/// One step of the pattern shared by all ten step functions. a absorbs the round function
		/// of b, c and d plus the message word. It is rotated by shift and then has e added.
		/// Separately, c is rotated by 10. Only a and c change, so only they are returned.
		/// </summary>
		private static uint[] LeftRound1(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F1(b, c, d) + word;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		/// <summary>
		/// Same step shape with F2 and its own added constant.
		/// </summary>
		private static uint[] LeftRound2(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F2(b, c, d) + word + 1518500249U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] LeftRound3(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F3(b, c, d) + word + 1859775393U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] LeftRound4(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F4(b, c, d) + word + 2400959708U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		/// <summary>
		/// Same step shape with F5. The right line's first group, in RightRound1, also uses F5 but
		/// with a different constant.
		/// </summary>
		private static uint[] LeftRound5(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F5(b, c, d) + word + 2840853838U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		/// <summary>
		/// The right line's last group uses F1 with no constant, like LeftRound1.
		/// </summary>
		private static uint[] RightRound5(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F1(b, c, d) + word;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] RightRound4(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F2(b, c, d) + word + 2053994217U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] RightRound3(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F3(b, c, d) + word + 1836072691U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] RightRound2(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F4(b, c, d) + word + 1548603684U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		private static uint[] RightRound1(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
		{
			a += Ripemd160Hash.F5(b, c, d) + word + 1352829926U;
			a = Ripemd160Hash.RotateLeft(a, shift) + e;
			c = Ripemd160Hash.RotateLeft(c, 10U);
			return new uint[]
			{
				a,
				c
			};
		}

		/// <summary>
		/// Counts how many times _byteCount has wrapped past 2^32 bytes; it feeds the high word of
		/// the bit length.
		/// </summary>
		private int _highCount;

		/// <summary>
		/// Total bytes taken in, reduced below 2^32. Its low six bits give the tail length at
		/// finalization.
		/// </summary>
		private long _byteCount;

		/// <summary>
		/// How many bytes of the current block are already in _buffer.
		/// </summary>
		private int _bufferOffset;

		/// <summary>
		/// Holds one 64-byte input block while it fills.
		/// </summary>
		private byte[] _buffer = new byte[64];

		/// <summary>
		/// The five 32-bit chaining words, updated after each block and written out as the digest.
		/// </summary>
		private uint[] _state = new uint[5];
	}
}
