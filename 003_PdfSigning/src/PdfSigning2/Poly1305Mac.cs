namespace PdfSigning2 {
	using System;
	
	/// <summary>
	/// A class that implements the Poly1305 MAC.
	/// </summary>
	internal class Poly1305Mac {

		// Block size to poly1305.
		public const int BlockSize = 16;
		
		public const int TagBits = 128;

		/// <summary>
		/// A shift by 31 isolates the top bit, which holds the carry in the carry steps below.
		/// </summary>
		private const int CarryShift = 31;
		
		/* The pad value s, added to the final result. */
		private uint[] _pad = new uint[4];
		
		/* The clamped multiplier r. */
		private uint[] _r = new uint[4];
		
		/* The accumulator. */
		private uint[] _h = new uint[5];
		
		/* The pending partial block. */
		private byte[] _buffer = new byte[16];
		
		/* A count of the bytes in the pending block. */
		private int _bufferCount;
		
		/* The final result, available after Finish() is called. */
		private byte[] _tag = new byte[0];
		
		public Poly1305Mac() {
			ResetState();
		}
		
		/// <summary>
		/// Resets the Poly1305 MAC.
		/// </summary>
		public void ResetState() {
			_bufferCount = 0;
			var i = 0;
			
			/* Clear the pending block. */
			for (i = 0; i < BlockSize; i++)
				_buffer[i] = 0;
			
			/* Clean the keys. */
			for (i = 0; i < 4; i++)
				_pad[i] = _r[i] = 0;
			
			/* Clear the accumulator. */
			for (i = 0; i < 5; i++)
				_h[i] = 0;
			
			_tag = new byte[0];
		}
		
		/// <summary>
		/// Same as ResetState
		/// </summary>
		public void Reset() { ResetState(); }
		
		/// <summary>
		/// Sets the key: the first half is r, the second half is s.
		/// </summary>
		/// <param name="key">the key to calculate the MAC with</param>
		public int SetKey(byte[] key) {
			// The key must be at least 32 bytes: bytes 0-15 become r and bytes 16-31 become s.
			LoadWords(key, 0, BlockSize, _r);
			LoadWords(key, BlockSize, BlockSize, _pad);
			
			// r is clamped before any block is processed.
			ClampR(); /* r is clamped. */
			
			return 0;
		}
		
		/// <summary>
		/// hash the MAC data on part of an input array and update internal status
		/// </summary>
		/// <param name="data">the array to perform the MAC on</param>
		/// <param name="offset">the starting index</param>
		/// <param name="count">the count of bytes to hash</param>
		public void Update(byte[] data, int offset, int count) {
			UpdateCore(data, offset, count, this);
		}
		
		/// <summary>
		/// hash the MAC data on part of an input array and update internal status
		/// </summary>
		/// <param name="data">input array</param>
		/// <param name="count">length of data in input array</param>
		public void Update(byte[] data, int count) {
			Update(data, 0, count);
		}
		
		/// <summary>
		/// finish the mac, computing the final result
		/// </summary>
		public void Finish() {
			_tag = FinishCore(this);
		}
		
		/// <summary>
		/// gets the computed MAC
		/// </summary>
		/// <returns>the MAC</returns>
		public byte[] GetTag() {
			return _tag;
		}
		
		/// <summary>
		/// hashes part of the input array into the state.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <param name="state"></param>
		private void UpdateCore(byte[] data, int offset, int count, Poly1305Mac state) {
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			
			// A zero count changes nothing, including the pending buffer.
			if (count == 0) {
				return;
			}

			int remaining;
			
			/* handle leftover */
			if (state._bufferCount > 0) {
				// A partial block is filled first; only a full 16-byte block is processed from the
				// buffer.
				remaining = BlockSize - state._bufferCount;
				if (count >= remaining) {
					Array.Copy(data, offset, state._buffer, state._bufferCount, remaining);
					ProcessBlocks(state._buffer, BlockSize, 0, 1, state);
					offset += remaining;
					count -= remaining;
				} else {
					Array.Copy(data, offset, state._buffer, state._bufferCount, count);
					state._bufferCount += count;
					return;
				}
			}
			
			/* process full blocks */

			remaining = count % BlockSize; //remainder

			// e.g. count 37 gives 32 bytes processed now and 5 bytes buffered.
			count = count - remaining; //subtract leftover from loop count
			if (count >= BlockSize) {
				ProcessBlocks(data, count, offset, 1, state);
				offset += count;
			}
			
			/* store leftover */
			if (remaining > 0) {
				Array.Copy(data, offset, state._buffer, 0, remaining);
			}
			// Set even when zero, since any earlier leftover has now been processed.
			state._bufferCount = remaining;
		}
		
		/// <summary>
		/// Finishes a MAC and returns it
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		private byte[] FinishCore(Poly1305Mac state) {
			uint[] g = new uint[5];
			uint mask;
			ulong carry;
			
			/* process the remaining block */
			if (state._bufferCount > 0) {
				// A short final block gets a 1 byte after the data and zeros after it, and is
				// processed with padBit 0 in place of the usual high bit.
				state._buffer[state._bufferCount++] = 1;
				for (var i = state._bufferCount; i < BlockSize; i++) {
					state._buffer[i] = 0;
				}
				ProcessBlocks(state._buffer, BlockSize, 0, 0, state);
			}
			
			/* compute g = h + 5 */
			g[0] = (uint)(carry = (state._h[0] & 0xffffffffUL) + 5);
			g[1] = (uint)(carry = (state._h[1] & 0xffffffffUL) + (carry >> 32));
			g[2] = (uint)(carry = (state._h[2] & 0xffffffffUL) + (carry >> 32));
			g[3] = (uint)(carry = (state._h[3] & 0xffffffffUL) + (carry >> 32));
			g[4] = state._h[4] + (uint)(carry >> 32);
			
			/* select h if h < p, or h + -p if h >= p */
			mask = (uint) -(g[4] >> 2);

			g[0] &= mask;
			g[1] &= mask;
			g[2] &= mask;
			g[3] &= mask;
			mask = ~mask;
			state._h[0] = state._h[0]&mask | g[0];
			state._h[1] = state._h[1]&mask | g[1];
			state._h[2] = state._h[2]&mask | g[2];
			state._h[3] = state._h[3]&mask | g[3];
			
			/* h += s */
			state._h[0] = (uint) (carry = (state._h[0]&0xffffffffUL) + (state._pad[0]&0xffffffffUL));
			state._h[1] = (uint) (carry = (state._h[1]&0xffffffffUL) + (carry >> 32) + (state._pad[1]&0xffffffffUL));
			state._h[2] = (uint) (carry = (state._h[2]&0xffffffffUL) + (carry >> 32) + (state._pad[2]&0xffffffffUL));
			state._h[3] = (uint) (carry = (state._h[3]&0xffffffffUL) + (carry >> 32) + (state._pad[3]&0xffffffffUL));
			
			state._tag = EncodeTag(state._h);
			return state._tag;
		}
		
		/// <summary>
		/// Writes the first four words of the accumulator as little-endian bytes.
		/// </summary>
		/// <param name="h"></param>
		/// <returns></returns>
		private byte[] EncodeTag(uint[] h) {
			uint word, pos;
			byte[] mac = new byte[BlockSize];
			word = 0;
			pos = 0;
			while (pos < 16) {
				mac[pos++] = (byte)(h[word] & 0xff);
				mac[pos++] = (byte)((h[word] >> 8) & 0xff);
				// BlockSize is 16 here, used as a shift count for the third byte.
				mac[pos++] = (byte)((h[word] >> BlockSize) & 0xff);
				mac[pos++] = (byte)((h[word] >> 24) & 0xff);
				word ++;
			}
			
			return mac;
		}
		
		/// <summary>
		/// Reads little-endian 32-bit words.
		/// </summary>
		private void LoadWords(byte[] data, int offset, int count, uint[] words) {
			
			// count becomes the end index; the length must be a multiple of 4.
			count += offset;
			
			int i, index=0;
			for (i = offset; i < count;) {
				words[index] = (uint) data[i++] & 0xff;
				words[index] |= ((uint) data[i++] << 8) & 0xff00;
				words[index] |= ((uint) data[i++] << BlockSize) & 0xff0000;
				words[index] |= ((uint) data[i++] << 24) & 0xff000000;
				index++;
			}
		}
		
		/// <summary>
		/// clamps r.
		/// </summary>
		private void ClampR() {
			// Clamping clears the top four bits of each word and the low two bits of words 1-3,
			// keeping the products below in 64 bits.
			_r[0] &= (uint)0x0fffffff;
			_r[1] &= (uint)0x0ffffffc;
			_r[2] &= (uint)0x0ffffffc;
			_r[3] &= (uint)0x0ffffffc;
		}
		
		/// <summary>
		/// Processes full blocks into the accumulator.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="length"></param>
		/// <param name="offset"></param>
		/// <param name="padBit"></param>
		/// <param name="state"></param>
		private void ProcessBlocks(byte[] data, int length, int offset, uint padBit, Poly1305Mac state) {
			uint s1,
				s2,
				s3;
			
			// s = r + r/4 equals 5r/4; it folds the 2^130 wraparound (2^130 is 5 mod p) into the
			// product.
			s1 = state._r[1] + (state._r[1] >> 2);
			s2 = state._r[2] + (state._r[2] >> 2);
			s3 = state._r[3] + (state._r[3] >> 2);
			
			for (; length >= BlockSize; length -= BlockSize) {
				uint word;
				ulong d0, d1, d2, d3;
				
				/* h += m */
				word = (uint) data[offset++] & 0xff;
				word |= ((uint) data[offset++] << 8) & 0xff00;
				word |= ((uint) data[offset++] << BlockSize) & 0xff0000;
				word |= ((uint) data[offset++] << 24) & 0xff000000;
				state._h[0] = (uint)(d0 = (state._h[0] & 0xffffffffUL) + (word & 0xffffffffUL));
				
				word = (uint) data[offset++] & 0xff;
				word |= ((uint) data[offset++] << 8) & 0xff00;
				word |= ((uint) data[offset++] << BlockSize) & 0xff0000;
				word |= ((uint) data[offset++] << 24) & 0xff000000;
				state._h[1] = (uint)(d1 = (state._h[1] & 0xffffffffUL) + (d0 >> 32) + (word & 0xffffffffUL));
				
				word = (uint) data[offset++] & 0xff;
				word |= ((uint) data[offset++] << 8) & 0xff00;
				word |= ((uint) data[offset++] << BlockSize) & 0xff0000;
				word |= ((uint) data[offset++] << 24) & 0xff000000;
				state._h[2] = (uint)(d2 = (state._h[2] & 0xffffffffUL) + (d1 >> 32) + (word & 0xffffffffUL));
				
				word = (uint) data[offset++] & 0xff;
				word |= ((uint) data[offset++] << 8) & 0xff00;
				word |= ((uint) data[offset++] << BlockSize) & 0xff0000;
				word |= ((uint) data[offset++] << 24) & 0xff000000;
				state._h[3] = (uint)(d3 = (state._h[3] & 0xffffffffUL) + (d2 >> 32) + (word & 0xffffffffUL));
				
				// padBit adds 2^128 for each full 16-byte block.
				state._h[4] += (uint)(d3 >> 32) + padBit;
				
				/* h *= r */
				uint r0=state._r[0],r1=state._r[1],r2=state._r[2],r3=state._r[3];
				
				d0 = (     state._h[0]&0xffffffffUL)*r0 
					+(state._h[1]&0xffffffffUL)*s3
					+(state._h[2]&0xffffffffUL)*s2
					+(state._h[3]&0xffffffffUL)*s1;

				d1 = (     state._h[0]&0xffffffffUL)*r1 
					+(state._h[1]&0xffffffffUL)*r0
					+(state._h[2]&0xffffffffUL)*s3
					+(state._h[3]&0xffffffffUL)*s2
					+(ulong)state._h[4]*s1;

				d2 = (     state._h[0]&0xffffffffUL)*r2 
					+(state._h[1]&0xffffffffUL)*r1
					+(state._h[2]&0xffffffffUL)*r0
					+(state._h[3]&0xffffffffUL)*s3
					+(ulong)state._h[4]*s2;

				d3 = (     state._h[0]&0xffffffffUL)*r3 
					+(state._h[1]&0xffffffffUL)*r2
					+(state._h[2]&0xffffffffUL)*r1
					+(state._h[3]&0xffffffffUL)*r0
					+(ulong)state._h[4]*s3;

				state._h[4] *= r0;
				state._h[0] = (uint)d0;
				state._h[1] = (uint)(d1 += d0 >> 32);
				state._h[2] = (uint)(d2 += d1 >> 32);
				state._h[3] = (uint)(d3 += d2 >> 32);
				state._h[4] += (uint)(d3 >> 32);

				// Bits of h[4] at 2^130 and above are folded back as 5 times their value: (h4 >>
				// 2) + (h4 & ~3).
				uint distrib = (uint)(
					(state._h[4] >> 2) + //these three are the partial reduction
					(state._h[4] & ~3UL)); //mod 2^130 by distributing the extra bits
				state._h[4] &= 3;
				state._h[0] += distrib;
				
				// Each line finds the carry from the previous addition without a branch.
				distrib = (state._h[0] ^ ((state._h[0] ^ distrib) | (state._h[0] - distrib) ^ distrib)) >> CarryShift;
				state._h[1] += distrib;
				distrib = (state._h[1] ^ ((state._h[1] ^ distrib) | (state._h[1] - distrib) ^ distrib)) >> CarryShift;
				state._h[2] += distrib;
				distrib = (state._h[2] ^ ((state._h[2] ^ distrib) | (state._h[2] - distrib) ^ distrib)) >> CarryShift;
				state._h[3] += distrib;
				distrib = (state._h[3] ^ ((state._h[3] ^ distrib) | (state._h[3] - distrib) ^ distrib)) >> CarryShift;
				state._h[4] += distrib;
			}
		}

	} //class Poly1305Mac
}
