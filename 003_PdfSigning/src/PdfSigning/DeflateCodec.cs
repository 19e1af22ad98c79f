/*
 * Wraps a compressing ZlibStream and a decompressing Inflater2, each created on first use and kept
 * for later calls, so data can be handled in pieces. Compress writes and flushes into a
 * MemoryStream and returns only the bytes added by that call. FinishCompression closes the
 * compressor so it emits its remaining output. Feed appends compressed bytes to a single
 * ByteBufferStream that the inflater reads from, and Read or Decompress pull the decompressed
 * bytes out.
 */
namespace PdfSigning
{
	using System;
	using System.IO;
	using System.Threading.Tasks;
	using App.Core;
	using System.Runtime.CompilerServices;
	
	internal class DeflateCodec
	{
		/// <summary>
		/// Used only when the compressor is first created, so changing it after the first Compress
		/// call does not affect that compressor.
		/// </summary>
		private int compressionLevel = 4;
		
		private MemoryStream outputStream;
		private ByteBufferStream inputStream;
		private Inflater2 inflater;
		private ZlibStream deflater;
		
		public DeflateCodec()
		{
		}
		
		public byte[] Compress(byte[] data)
		{
			return Compress(data, 0, data.Length);
		}

		public byte[] Compress(byte[] data, int offset, int count)
		{
			try
			{
				if (outputStream == null)
				{
					outputStream = new MemoryStream();
					deflater = new ZlibStream(ByteStream.FromStream(outputStream));
					deflater.SetLeaveOpen(true);
					deflater.SetCodecLevel(compressionLevel); // actual compression level set here
				}
				
				deflater.Write(data, offset, count);
				deflater.Flush();
				var result = outputStream.ToArray();
				// Clearing the stream makes the next call return only its own new output.
				outputStream.SetLength(0);
				
				return result;
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public byte[] FinishCompression()
		{
			try
			{
				deflater.Close();
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}

			// Holds only the bytes that Compress has not already returned, because each Compress
			// call empties the stream.
			return outputStream.ToArray();
		}

		public byte[] Decompress(byte[] data, int offset, int count)
		{
			Feed(data, offset, count);
			var buf = new byte[2000];
			var result = new ByteBuffer();
			int read;
			// Stops when Read returns 0, so all output available from the inflater is collected in
			// 2000-byte pieces within one call.
			while ((read = Read(buf, 0, buf.Length)) > 0)
			{
				result.Append(buf, 0, read);
			}
			
			return result.ToArray();
		}

		public void Feed(byte[] data, int offset, int count)
		{
			try
			{
				if (inputStream == null)
				{
					inputStream = new ByteBufferStream(StringUtil.SubArray(data, offset, count));
					inflater = new Inflater2(inputStream);
					inflater.SetContinuous(true);
					inflater.SetLenient(true);
				}
				else
				{
					// Later calls append to the same stream, so the inflater continues from where
					// it stopped.
					inputStream.Write(data, offset, count);
				}
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public async Task FeedAsync(byte[] data, int offset, int count)
		{
			try
			{
				if (inputStream == null)
				{
					inputStream = new ByteBufferStream(StringUtil.SubArray(data, offset, count));
					inflater = new Inflater2(inputStream);
					inflater.SetContinuous(true);
					inflater.SetLenient(true);
				}
				else
				{
					inputStream.Write(data, offset, count);
				}
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			try
			{
				return inflater.Read(buffer, offset, count);
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
		{
			try
			{
				return await inflater.ReadAsync(buffer, offset, count);
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public void Close()
		{
			try
			{
				if (deflater != null)
				{
					deflater.Close();
				}
				
				if (inflater != null)
				{
					inflater.Close();
				}
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public async Task CloseAsync()
		{
			try
			{
				if (deflater != null)
				{
					deflater.Close();
				}

				if (inflater != null)
				{
					inflater.Close();
				}
			}
			catch (IOException e)
			{
				throw new PdfException(e);
			}
		}

		public void SetCompressionLevel(int level)
		{
			compressionLevel = level;
		}
	}
}
