/*
 * Decompresses data pulled from a base ByteStream. Compressed bytes are read in InputBuffer-sized
 * chunks and handed to the Inflater, and Read loops between inflating and refilling until output
 * appears or the inflater finishes. An optional Crc32 accumulates every inflated chunk and is
 * checked in Close. TotalIn counts raw bytes taken from the base stream, including those read
 * directly by the header, footer and little-endian helpers, and is what GetSize reports.
 * Subclasses can hook OnStreamEnd, which Close calls only after the inflater has finished.
 */
namespace PdfSigning {
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.IO;

	using nsoftware.SecurePDFInternals;

	using App.Core;

	internal class InflaterInputStream: ByteStream, ISizeProvider {

		public void SetCloseBaseStream(bool a) {
			CloseBaseStream = a;
		}
		
		private byte[] singleByteBuffer = new byte[1];

		public InflaterInputStream(ByteStream a) {
			BaseStream = a;
			Inflater = new Deflater();
			LastRead = 0;
			InputBuffer = new byte[4096];
			Closed = false;
		}

		public InflaterInputStream(ByteStream a, Deflater b, int c) {
			BaseStream = a;
			Inflater = b;
			LastRead = 0;
			InputBuffer = new byte[c];
			ExpectedCrc = 0;
			Closed = false;
		}

		public InflaterInputStream(ByteStream a, Deflater b, int c, int d, bool e) {
			BaseStream = a;
			Inflater = b;
			LastRead = 0;
			InputBuffer = new byte[c];
			// The checksum is created, and the CRC check in Close enabled, only when e is true.
			if (e) {
				Checksum = new Crc32();
				ExpectedCrc = d;
			}
			Closed = false;
		}

		public bool IsClosed() {
			return Closed;
		}

		/// <summary>
		/// Not a byte count: 1 means more output may follow, 0 once the inflater has finished.
		/// </summary>
		public override int Available() {
			if (Closed) {
				throw new IOException("Input stream was already closed.");
			}
			if (Inflater.IsFinished()) {
				return 0;
			}
			return 1;
		}

	    public override void Close() {
			if (Closed) {
				return;
			}
			if (ExpectedCrc != 0 && Checksum != null && (long)(uint)ExpectedCrc != Checksum.GetLength()) {
				throw new PdfException(127, "The CRC checksum is incorrect.");
			}
			if (Inflater.IsFinished()) {
				OnStreamEnd();
			}
			if (CloseBaseStream)  {
				BaseStream.Close();
			}
			Closed = true;
		}

		public void MarkInputEnded(bool a) { inputEnded = true; }

		/// <summary>
		/// A negative count from the base stream tells the inflater that input has ended; after
		/// MarkInputEnded, an empty or negative read returns 0 without reaching the inflater.
		/// </summary>
		protected internal int FillBuffer() {
			LastRead = BaseStream.Read(InputBuffer, 0, InputBuffer.Length);
			TotalIn += LastRead;
			if (inputEnded && LastRead <= 0) { return 0; }
			if (LastRead < 0) { Inflater.SetInputEnded(); }
			else if (LastRead > -1) { Inflater.SetInput(InputBuffer, 0, LastRead); }
			return LastRead;
		}

		protected internal async Task<int> FillBufferAsync() {
			LastRead = await BaseStream.ReadAsync(InputBuffer, 0, InputBuffer.Length);
			TotalIn += LastRead;
			if (inputEnded && LastRead <= 0) { return 0; }
			if (LastRead < 0) { Inflater.SetInputEnded(); }
			else if (LastRead > -1) { Inflater.SetInput(InputBuffer, 0, LastRead); }
			return LastRead;
		}

		public override int ReadByte() {
			if (Read(singleByteBuffer, 0, 1) > 0)
				return singleByteBuffer[0] & 0xff;
			return -1;
		}

		/// <summary>
		/// Inflates first so already-buffered input is used before any refill; -1 signals end of
		/// data, and an inflater that neither produced output nor wants input ends in the
		/// internal-error exception.
		/// </summary>
		public override int Read(byte[] a, int b, int c) {
			if (Closed) {
				throw new IOException("Input stream was already closed.");
			}
			if (b < 0 || b + c > a.Length) {
				throw new Exception("Array index out of bounds.");
			}
			while (true) {
				int d = Inflater.Inflate(a, b, c);
				if (Checksum != null) Checksum.Write(a, b, d);
				if (d > 0) {
					return d;
				}
				if (Inflater.IsFinished()) {
					return -1;
				}
				if (!Inflater.NeedsInput()) {
					break;
				}
				try {
					// With stopOnEmptyRead set, an empty refill returns 0 instead of looping
					// again.
					if (FillBuffer() == 0 && stopOnEmptyRead)
						return 0;
				} catch (PdfException e) {
					if (d > 0)
						return d;
					throw e;
				}
			}
			throw new PdfException(199, "Internal error.");
		}

		public override async Task<int> ReadAsync(byte[] a, int b, int c, CancellationToken d) {
			if (Closed) {
				throw new IOException("Input stream was already closed.");
			}
			if (b < 0 || b + c > a.Length) {
				throw new Exception("Array index out of bounds.");
			}
			while (true) {
				int e = Inflater.Inflate(a, b, c);
				if (Checksum != null) Checksum.Write(a, b, e);
				if (e > 0) {
					return e;
				}
				if (Inflater.IsFinished()) {
					return -1;
				}
				if (!Inflater.NeedsInput()) {
					break;
				}
				try {
					if (await FillBufferAsync() == 0 && stopOnEmptyRead)
						return 0;
				} catch (PdfException o) {
					if (e > 0)
						return e;
					throw o;
				}
			}
			throw new PdfException(199, "Internal error.");
		}

		/// <summary>
		/// Skips by reading into a 1000-byte scratch buffer; Skip(2500) reads 1000, 1000 and 500
		/// and returns 2500, while an earlier end returns only what was consumed.
		/// </summary>
		public override long Skip(long a) {
			byte[] b = new byte[1000];
			int c = 0;
			long d = a;
			while ((c = Read(b, 0, (int)((a > 1000) ? 1000 : a))) > 0) {
				a -= c;
				if (a == 0) {
					return d;
				}
			}
			return d - a;
		}

		public long GetSize() { return TotalIn; }

		public void SetStopOnEmptyRead(bool a) { stopOnEmptyRead = a; }

		protected internal int ReadIntLittleEndian() {
			byte[] a = new byte[4];
			for (int b = 0; b < 4; b++) {
				int c = BaseStream.ReadByte();
				TotalIn++;
				if (c == -1) {
					throw new IOException("Could not read from underlying input stream.");
				}
				a[b] = (byte) c;
			}
			return DecodeLittleEndian(a, 0, 4);
		}

		/// <summary>
		/// Builds the value from the last byte back, so 01 02 03 04 decodes to 0x04030201.
		/// </summary>
		protected internal int DecodeLittleEndian(byte[] a, int b, int c) {
			int d = 0;
			for (int e = c - 1; e >= 0; e--) {
				d = (d << 8) + (a[b + e] & 0xff);
			}
			return d;
		}

		protected internal virtual void OnStreamEnd() {
		}

		protected internal void ReadHeaderByte() {
			if (BaseStream.ReadByte() == -1) {
				throw new PdfException(102, "The header is invalid.");
			}
			TotalIn++;
		}

		/// <summary>
		/// Footer bytes may already sit in the inflater's input, so those from GetRemainingInput
		/// come first and only the rest are read from the base stream; a short read is reported as
		/// PdfException 127.
		/// </summary>
		protected internal byte[] ReadFooter(int a) {
			byte[] b = new byte[a];
			byte[] c = Inflater.GetRemainingInput(a);
			System.Array.Copy(c, 0, b, 0, c.Length);
			if (c.Length < a) {
				try {
					for (int d = c.Length; d < a; d++) {
						int e = BaseStream.ReadByte();
						TotalIn++;
						if (e == -1) {
							throw new PdfException(127, "The footer is truncated or absent.");
						}
						b[d] = (byte) e;
					}
				} catch (IOException) {
					throw new PdfException(127, "The footer is truncated or absent.");
				}
			}
			return b;
		}

		protected internal bool Closed;
		protected internal Deflater Inflater;
		protected internal byte[] InputBuffer;
		protected internal int LastRead;
		protected internal long TotalIn;
		protected internal IByteBuffer Checksum;
		internal int ExpectedCrc;
		protected internal bool CloseBaseStream;
		protected internal ByteStream BaseStream;
		bool stopOnEmptyRead = false;
		bool inputEnded = false;

	}

}
