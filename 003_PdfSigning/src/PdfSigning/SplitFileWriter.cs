using App.Core;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;



namespace PdfSigning {
	/// <summary>
	/// Writes output over a series of files named from a pattern; when maxSize is above zero and the
	/// name holds a pattern, each file holds at most maxSize bytes before the next one is opened.
	/// </summary>
	internal class SplitFileWriter : ByteStream {
		internal ByteStream innerStream;
		string fileName = "";
		bool overwrite;
		long maxSize, bytesWritten;
		int segmentIndex;

		public SplitFileWriter(string a, long b, bool c) {
			maxSize = b;
			fileName = a;
			overwrite = c;
			if (a.IndexOf("?", StringComparison.Ordinal) <= 0) {
				maxSize = 0;
			}

			OpenNextSegment(a);
		}

		/// <summary>
		/// Closes the current file and opens the next. The first run of '?' in the name is replaced
		/// by segmentIndex, left-padded with zeros to the run's width, so "out??.pdf" gives
		/// out00.pdf, out01.pdf and so on; an index wider than the run is written in full.
		/// </summary>
		void OpenNextSegment(string a) {
			try {
				if (innerStream != null) {
					innerStream.Close();
				}
			} catch (System.IO.IOException) {
				throw new PdfException(304, "Error closing file \"" + a + "\".");
			}

			bytesWritten = 0;

			// A '?' at position 0 is not a pattern, and with maxSize zero or less the name is used
			// exactly as given.
			if (maxSize > 0 && a.IndexOf("?", StringComparison.Ordinal) > 0) {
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

			// The check is repeated for every file, so an existing later file in the series also
			// stops the write when overwrite is false.
			bool exists = new FileInfoWrapper(a).Exists();
			if (!overwrite && exists) {
				throw new PdfException(8, "File \"" + a + "\" exists and Overwrite is set to false.");
			}

			try {
				innerStream = ByteStream.Wrap(new BufferedByteSink(ByteStream.Adapt(new CertFileWriter(a))));
			} catch (IOException) {
				throw new PdfException(3, "Cannot create file \"" + a + "\".");
			}
		}

		/// <summary>Writes a string as raw bytes.</summary>
		/// <param name="s">String to write.</param>
		public override void WriteString(String s) {
			WriteBytes(StringUtil.GetEncoding().GetBytes(s));
		}




		/// <summary>Writes a long integer. The long will be converted to a byte.</summary>
		/// <param name="n">Integer to write.</param>
		public override void WriteLong(long n) {
			WriteByte((int)n);
		}


		/// <summary>Writes a char. The char will be converted to a byte.</summary>
		/// <param name="n">Char to write.</param>
		public override void WriteChar(char n) {
			WriteByte(n);
		}


		/// <summary>Writes a byte array.</summary>
		/// <param name="ba">Array of bytes.</param>
		public override void WriteBytes(byte[] ba) {
			WriteBuffer(ba, 0, ba.Length);
		}



		/// <summary>Writes the specified byte array starting at the specified index.</summary>
		/// <param name="ba">Array of bytes to write.</param>
		/// <param name="index">The location where to start writing.</param>
		/// <param name="count">The number of bytes to write.</param>
		public override void WriteBuffer(byte[] ba, int index, int count) {
			if (ba == null) {
				throw new System.NullReferenceException();
			}
			// Rejects ranges outside the array; the last test covers index + count overflowing
			// int.
			if (index < 0 || index > ba.Length || count < 0 || index + count > ba.Length || index + count < 0) {
				throw new System.Exception();
			}
			if (count == 0) {
				return;
			}

			while (count > 0) {
				int k = count;

				if (maxSize > 0) {
					// Caps each chunk at the room left in the current file; with maxSize 100, 70
					// already written and count 50, this writes 30 now and 20 into the next file.
					k = (int)Math.Min(count, maxSize - bytesWritten);
				}

				innerStream.WriteBuffer(ba, index, k);
				index += k;
				count -= k;
				bytesWritten += k;

				// Switches files as soon as the limit is reached, even with no bytes left to
				// write, so a write that ends exactly on the limit leaves a new, empty file open.
				if (maxSize > 0 && bytesWritten >= maxSize) {
					OpenNextSegment(fileName);
				}
			}
		}

		/// <summary>Writes the specified byte array starting at the specified index, asynchronously.</summary>
		/// <param name="ba">Array of bytes to write.</param>
		/// <param name="index">The location where to start writing.</param>
		/// <param name="count">The number of bytes to write.</param>
		/// <param name="cancellationToken">The cancellation token to monitor for cancellation requests.</param>
		public override async System.Threading.Tasks.Task WriteAsync(byte[] ba, int index, int count, System.Threading.CancellationToken cancellationToken) {
			if (ba == null) {
				throw new System.NullReferenceException();
			}
			if (index < 0 || index > ba.Length || count < 0 || index + count > ba.Length || index + count < 0) {
				throw new System.Exception();
			}
			if (count == 0) {
				return;
			}

			while (count > 0) {
				int k = count;

				if (maxSize > 0) {
					k = (int)Math.Min(count, maxSize - bytesWritten);
				}

				await innerStream.WriteAsync(ba, index, k, cancellationToken);
				index += k;
				count -= k;
				bytesWritten += k;

				if (maxSize > 0 && bytesWritten >= maxSize) {
					OpenNextSegment(fileName);
				}
			}
		}

		/// <summary>Flushes the stream to disk. Cached output is written to the disk file.</summary>
		public override void Flush() {
			innerStream.Flush();
		}

		/// <summary>Flushes the stream to disk, asynchronously. Cached output is written to the disk file.</summary>
		/// <param name="cancellationToken">The cancellation token to monitor for cancellation requests.</param>
		public override async System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken cancellationToken) {
			await innerStream.FlushAsync(cancellationToken);
		}



		/// <summary>Closes the output file.</summary>
		public override void Close() {
			innerStream.Close();
		}


		public override void WriteByte(int v) {
			// Switches before writing rather than after, so a file that is exactly full stays open
			// until another byte arrives.
			if (maxSize > 0 && bytesWritten >= maxSize) {
				OpenNextSegment(fileName);
			}

			try {
				innerStream.WriteByte(v);
			} catch (IOException) {
				throw new PdfException(3, "Cannot create file \"" + fileName + "\".");
			}

			bytesWritten += 1;
		}

		public int GetSegmentIndex() {
			return segmentIndex;
		}
	}
}
