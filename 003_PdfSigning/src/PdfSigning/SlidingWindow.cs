/*
 * Circular byte buffer for decompressed output: WriteByte, CopyMatch and CopyFromInput append at
 * writePosition, and CopyOutput drains the oldest bytesUsed bytes. Positions wrap with mask, so
 * the size must be a power of two.
 */
namespace PdfSigning {
	using System;

	internal class SlidingWindow {
		private int size;
		private int mask;
		private byte[] window;
		private int bytesUsed = 0;
		private int writePosition = 0;

		public SlidingWindow(int a) {
			size = a;
			mask =  a - 1;
			window = new byte[a];
		}

		public void WriteByte(int a) {
			bytesUsed++;
			window[writePosition++] = (byte) a;
			writePosition &= mask;
		}

		private void CopyMatchWrapped(int a, int b, int c) {
			for (int d = 0; d < b; d++) {
				window[writePosition++] = window[a++];
				writePosition &= mask;
				a &= mask;
			}
		}

		/// <summary>
		/// Copies a bytes from b back. A copy that would cross the array end uses the wrapping
		/// loop, a ≤ b uses Array.Copy, and a longer overlap copies byte by byte, so distance 1
		/// with length 4 repeats one byte four times.
		/// </summary>
		public void CopyMatch(int a, int b) {
			bytesUsed += a;
			int c = (writePosition - b) & mask;
			int d = size - a;
			if (((c > d) || (writePosition >= d))) {
				CopyMatchWrapped(c, a, b);
				return;
			}
			if (a <= b) {
				Array.Copy(window, c, window, writePosition, a);
				writePosition += a;
				return;
			}
			for (int e = 0; e < a; e++) {
				window[writePosition++] = window[c + e];
			}
		}

		public int CopyFromInput(StreamInput a, int b) {
			if (size - bytesUsed < b) { b = size - bytesUsed; }
			if (a.AvailableBytes() < b)  { b = a.AvailableBytes(); }
			int c;
			int d = size - writePosition;
			if (b > d) {
				c = a.CopyBytes(window, writePosition, d);
				if (c == d) {
					c += a.CopyBytes(window, 0, b - d);
				}
			} else {
				c = a.CopyBytes(window, writePosition, b);
			}
			writePosition = (writePosition + c) & mask;
			bytesUsed += c;
			return c;
		}

		public int GetFreeSpace() {
			return size - bytesUsed;
		}

		public int GetBytesUsed() {
			return bytesUsed;
		}

		/// <summary>
		/// With size 8, writePosition 2, bytesUsed 5 and c 5, the range wraps, so window[5..7] and
		/// then window[0..1] are copied.
		/// </summary>
		public int CopyOutput(byte[] a, int b, int c) {
			int d = writePosition;
			if (c > bytesUsed) {
				c = bytesUsed;
			} else {
				d = ((writePosition - bytesUsed + c) & mask);
			}
			int e = c;
			int o = c - d;
			if (o > 0) {
				Array.Copy(window, size - o, a, b, o);
				b += o;
				c = d;
			}
			Array.Copy(window, d - c, a, b, c);
			bytesUsed -= e;
			if (bytesUsed < 0) { throw new PdfException(199, "window not filled"); }
			return e;
		}

	}

}
