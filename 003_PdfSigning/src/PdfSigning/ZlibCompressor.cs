namespace PdfSigning
{
	using System;
	using System.IO;
	using System.Threading.Tasks;

	/// <summary>
	/// Produces one zlib stream across calls: the header goes out once, before the first compressed
	/// bytes, and the Adler-32 trailer goes out in Finish.
	/// </summary>
	internal class ZlibCompressor
	{

		// Zlib header bytes
		static byte[] ZlibHeader = new byte[] { 0x78, 0x9C };

		public ZlibCompressor()
		{
			// Scratch space shared by every read from the deflater, so concurrent calls on one
			// instance would overwrite each other's output.
			_buffer = new byte[4096];
			_compressor = new LzCompressor();
		}

		public void SetCompressionLevel(int level)
		{
			if (_compressor is LzCompressor)
			{
				((LzCompressor)_compressor).SetLevel(level);
			}
		}

		private int ReadOutput(ByteBuffer output)
		{
			// Read the deflated output
			int read = _compressor.Read(_buffer, 0, _buffer.Length);

			// Write the deflated output to the stream
			if (read > 0)
			{
				output.AppendRange(_buffer, 0, read);
			}

			return read;
		}

		private async Task<int> ReadOutputAsync(ByteBuffer output)
		{
			// Read the deflated output
			int read = await _compressor.ReadAsync(_buffer, 0, _buffer.Length).ConfigureAwait(false);

			// Write the deflated output to the stream
			if (read > 0)
			{
				output.AppendRange(_buffer, 0, read);
			}

			return read;
		}

		public byte[] Compress(byte[] data)
		{
			// Throws on a null array, since Length is read before anything else.
			return CompressRange(data, 0, data.Length);
		}

		public async Task<byte[]> CompressAsync(byte[] data)
		{
			return await CompressRangeAsync(data, 0, data.Length).ConfigureAwait(false);
		}

		public byte[] CompressRange(byte[] data, int offset, int count)
		{
			ByteBuffer output = new ByteBuffer();

			// Only the first call writes the header; later calls continue the same stream.
			if (!_headerWritten)
			{
				WriteHeader(output);
				_headerWritten = true;
			}

			// The checksum covers the uncompressed input, and covers all of it before any chunk is
			// pushed.
			_checksum.Write(data, offset, count);

			// Push the input down to the deflater in 1K chunks
			while (count > 0)
			{
				// Feeds at most 1000 bytes at a time; with 2500 bytes the chunks are 1000, 1000
				// and 500.
				int bytes = count < 1000 ? count : 1000;

				_compressor.SetInput(data, offset, bytes);

				// Read the deflated output
				while (!_compressor.IsDrained())
				{
					// A read of zero while input is still pending means the deflater made no
					// progress, so the loop stops instead of spinning.
					if (ReadOutput(output) <= 0 && !_compressor.IsDrained())
					{
						throw new IOException("Failed to deflate input.");
					}
				}

				offset += bytes;
				count -= bytes;
			}

			return output.ToByteArray();
		}

		public async Task<byte[]> CompressRangeAsync(byte[] data, int offset, int count)
		{
			ByteBuffer output = new ByteBuffer();

			if (!_headerWritten)
			{
				WriteHeader(output);
				_headerWritten = true;
			}

			_checksum.Write(data, offset, count);

			// Push the input down to the deflater in 1K chunks
			while (count > 0)
			{
				int bytes = count < 1000 ? count : 1000;

				_compressor.SetInput(data, offset, bytes);

				// Read the deflated output
				while (!_compressor.IsDrained())
				{
					if (await ReadOutputAsync(output).ConfigureAwait(false) <= 0 && !_compressor.IsDrained())
					{
						throw new IOException("Failed to deflate input.");
					}
				}

				offset += bytes;
				count -= bytes;
			}

			return output.ToByteArray();
		}

		/// <summary>
		/// Ends the stream with flushed data, the final deflate output and the checksum, and
		/// returns them as one array.
		/// </summary>
		public virtual byte[] Finish()
		{
			ByteBuffer output = new ByteBuffer();

			// In case no data was ever written
			if (!_headerWritten)
			{
				// An empty stream still needs its header so the output stays valid zlib.
				WriteHeader(output);
			}

			output.AppendAll(Flush());

			// Reinitialize so that any further writes will behave as if this is the first data.
			_compressor.RequestFinish();

			// Drains every remaining byte before the checksum, which must come last.
			while (!_compressor.IsFinalized())
			{
				ReadOutput(output);
			}

			WriteChecksum(output);

			return output.ToByteArray();
		}

		public virtual async Task<byte[]> FinishAsync()
		{
			ByteBuffer output = new ByteBuffer();

			// In case no data was ever written
			if (!_headerWritten)
			{
				WriteHeader(output);
			}

			output.AppendAll(await FlushAsync().ConfigureAwait(false));

			// Reinitialize so that any further writes will behave as if this is the first data.
			_compressor.RequestFinish();

			while (!_compressor.IsFinalized())
			{
				await ReadOutputAsync(output).ConfigureAwait(false);
			}

			WriteChecksum(output);

			return output.ToByteArray();
		}

		public virtual byte[] Flush()
		{
			ByteBuffer output = new ByteBuffer();

			// Read the deflated output, if any
			_compressor.RequestFlush();

			while (!_compressor.IsStart())
			{
				if (ReadOutput(output) <= 0 && !_compressor.IsStart())
				{
					throw new PdfException(199, "Unable to deflate all input.");
				}
			}

			// Picks up any bytes still held after the drain loop.
			int size = _compressor.SyncFlush(_buffer, 0, _buffer.Length);

			// Write the deflated output to the stream
			output.AppendRange(_buffer, 0, size);

			return output.ToByteArray();
		}

		public virtual async Task<byte[]> FlushAsync()
		{
			ByteBuffer output = new ByteBuffer();

			// Read the deflated output, if any
			_compressor.RequestFlush();

			while (!_compressor.IsStart())
			{
				if (await ReadOutputAsync(output).ConfigureAwait(false) <= 0 && !_compressor.IsStart())
				{
					throw new PdfException(199, "Unable to deflate all input.");
				}
			}

			int size = _compressor.SyncFlush(_buffer, 0, _buffer.Length);

			// Write the deflated output to the stream
			output.AppendRange(_buffer, 0, size);

			return output.ToByteArray();
		}

		void WriteHeader(ByteBuffer output)
		{
			// Write the Zlib header
			output.AppendRange(ZlibHeader, 0, 2);
		}

		void WriteChecksum(ByteBuffer output)
		{
			// Write the Adler-32 value
			byte[] checksum = _checksum.ToArray();
			output.AppendRange(checksum, 0, checksum.Length);
		}

		byte[] _buffer;
		BitCodecBase _compressor;
		bool _headerWritten;
		Adler32Checksum _checksum = new Adler32Checksum();
	}

}
