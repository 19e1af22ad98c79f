using App.Core;
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;



namespace PdfSigning {
	/// <summary>
	/// Reads a series of files, named with the same '?' pattern as the writer, as one continuous
	/// input, opening the next file when the current one has nothing left to read.
	/// </summary>
	internal class SplitFileReader : ByteStream {
		ByteStream innerStream;

		public SplitFileReader(string a) {
			fileName = a;
			OpenNextSegment(a);
		}

		string fileName = "";
		bool isSplit;
		int segmentIndex;

		private void OpenNextSegment(string a) {
			try {
				if (innerStream != null) {
					innerStream.Close();
				}
			} catch (System.IO.IOException) {
				throw new PdfException(304, "Error closing file \"" + a + "\".");
			}

			// Only a '?' after the first character turns on series mode; otherwise the single
			// named file is read.
			if (a.IndexOf("?", StringComparison.Ordinal) > 0) {
				isSplit = true;
				int k = a.IndexOf("?", StringComparison.Ordinal);

				int n = 0;
				for (int z = k; z < a.Length; z++) {
					if (a[z] != '?') {
						break;
					}
					n++;
				}

				String s = segmentIndex.ToString();
				while (n > s.Length)
					s = "0" + s;

				a = StringUtil.Substring(a, 0, k) + s + StringUtil.SubstringFrom(a, k + n);
				segmentIndex++;
			}

			bool exists = new FileInfoWrapper(a).Exists();
			// After a pattern name, segmentIndex is already 1 here, so this check applies only to
			// a name without a pattern; a missing first file of a series shows up when the open
			// below fails.
			if (segmentIndex == 0 && !exists) {
				throw new PdfException(4, "File \"" + a + "\" does not exist.");
			}

			try {
				innerStream = ByteStream.Wrap(new ContentWrapper(ByteStream.Adapt(new ByteBuffer(a))));
			} catch (IOException) {
				// When a later file cannot be opened, the series is taken as finished: the stream
				// becomes null, series mode is switched off and the index goes back to the last
				// file opened, so later reads return -1 or 0 instead of throwing.
				if (segmentIndex > 1) {
					innerStream = null;
					isSplit = false;
					segmentIndex--;
				} else {
					throw new PdfException(4, "Cannot open file \"" + a + "\" for reading.");
				}
			}
		}

		/// <summary>Reads a byte from the input stream.</summary>
		/// <returns>The byte read (as an integer) or -1 if at end-of-stream.</returns>
		public override int ReadByte() {
			// Peek() can itself move on to the next file, so this check may open a new file before
			// the byte is read.
			if (isSplit && Peek() == 0) {
				OpenNextSegment(fileName);
			}
			if (innerStream != null) {
				return innerStream.ReadByte();
			} else {
				return -1;
			}
		}




		/// <summary>Reads bytes from the input stream into the buffer.</summary>
		/// <param name="ba">Buffer to store bytes.</param>
		/// <returns>-1 if at end-of-stream, or the actual number of bytes read.</returns>
		public override int Read(byte[] ba) {
			return ReadBuffer(ba, 0, ba.Length);
		}


		/// <summary>Reads bytes from the input stream into the buffer, asynchronously.</summary>
		/// <param name="ba">Buffer to store bytes.</param>
		/// <returns>-1 if at end-of-stream, or the actual number of bytes read.</returns>
		public override async System.Threading.Tasks.Task<int> ReadAsync(byte[] ba) {
			return await ReadBufferAsync(ba, 0, ba.Length, System.Threading.CancellationToken.None);
		}


		/// <summary>Reads the specified number of bytes from the input stream into the buffer.</summary>
		/// <param name="ba">Buffer to store bytes.</param>
		/// <param name="index">Where to start storing bytes in the buffer.</param> 
		/// <param name="count">Number of bytes to read.</param>
		/// <returns>-1 if at end-of-stream, or the actual number of bytes read.</returns>
		public override int ReadBuffer(byte[] ba, int index, int count) {
			if (ba == null) {
				throw new System.NullReferenceException();
			}
			if (index < 0 || index > ba.Length || count < 0 || index + count > ba.Length || index + count < 0) {
				throw new System.Exception();
			}
			if (count == 0) {
				return 0;
			}

			// The first byte is read outside the loop so that an empty input returns -1 rather
			// than 0.
			int n = ReadByte();
			if (n == -1) {
				return -1;
			}

			ba[index] = (byte)n;
			int k = 1;
			try {
				for (; k < count; k++) {
					n = ReadByte();
					if (n == -1) {
						break;
					}
					if (ba != null) {
						ba[index + k] = (byte)n;
					}
				}
			} catch (IOException) {
			}

			return k;
		}


		/// <summary>Reads the specified number of bytes from the input stream into the buffer, asynchronously.</summary>
		/// <param name="ba">Buffer to store bytes.</param>
		/// <param name="index">Where to start storing bytes in the buffer.</param> 
		/// <param name="count">Number of bytes to read.</param>
		/// <param name="cancellationToken">The cancellation token to monitor for cancellation requests.</param>
		/// <returns>-1 if at end-of-stream, or the actual number of bytes read.</returns>
		public override async System.Threading.Tasks.Task<int> ReadBufferAsync(byte[] ba, int index, int count, System.Threading.CancellationToken cancellationToken) {
			if (ba == null) {
				throw new System.NullReferenceException();
			}
			if (index < 0 || index > ba.Length || count < 0 || index + count > ba.Length || index + count < 0) {
				throw new System.Exception();
			}
			if (count == 0) {
				return 0;
			}

			// Reads byte by byte and never awaits, so this runs to completion on the calling
			// thread and ignores the cancellation token.
			int n = ReadByte();
			if (n == -1) {
				return -1;
			}

			ba[index] = (byte)n;
			int k = 1;
			try {
				for (; k < count; k++) {
					n = ReadByte();
					if (n == -1) {
						break;
					}
					if (ba != null) {
						ba[index + k] = (byte)n;
					}
				}
			} catch (IOException) {
			}

			return k;
		}


		/// <summary>Positions the stream to the specified location.</summary>
		/// <param name="n">The new stream position.</param>
		/// <returns>The new stream position.</returns>
		public override long Seek(long n) {
			// Seeks only within the current file; the position is not counted across the series.
			return innerStream.Seek(n);
		}


		/// <summary>Returns the number of bytes that can be read (or skipped over) from the stream without blocking by the next caller of a method for this stream.</summary>
		/// <returns>the number of bytes that can be read from the input stream without blocking.</returns>
		public override int Peek() {
			// Keeps moving on while the current file reports nothing to read, so the result comes
			// from the next file or 0 once the series has ended.
			if (isSplit && innerStream.Peek() == 0) {
				OpenNextSegment(fileName);
			}
			if (innerStream != null) {
				return innerStream.Peek();
			} else {
				return 0;
			}
		}



		/// <summary>Closes the input stream.</summary>
		public override void Close() {
			if (innerStream != null) {
				innerStream.Close();
			}
		}

		public override bool IsEndOfStream() {
			if (isSplit && innerStream != null && innerStream.IsEndOfStream()) {
				OpenNextSegment(fileName);
			}
			return innerStream == null || innerStream.IsEndOfStream();
		}

		public int GetSegmentIndex() {
			return segmentIndex;
		}
	}

}
