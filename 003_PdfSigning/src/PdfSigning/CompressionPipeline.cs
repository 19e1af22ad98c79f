/*
 * Compresses data through a codec and writes the output to a buffered sink, XOR-encrypting it with
 * a key stream when one is set. WriteInput passes the codec small slices of input and drains its
 * output through a shared 4096-byte work buffer. FlushCompression or FinishCompression then drains
 * whatever the codec still holds and resets the sink. The sync and async variants share that work
 * buffer, so calls on one instance must not overlap.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class CompressionPipeline
	{
		/// <summary>
		/// When set, every byte that passes through WriteProcessed is XORed with the next key byte
		/// before it reaches the sink; null leaves output unchanged.
		/// </summary>
		protected internal KeyStream Cipher;

		private byte[] WorkBuffer;

		protected internal BitCodecBase Codec;

		protected internal IBufferedStream Sink;

		public CompressionPipeline(IBufferedStream sink, BitCodecBase codec)
		{
			Sink = sink;
			WorkBuffer = new byte[4096];
			Codec = codec;
		}

		public CompressionPipeline(IBufferedStream sink)
			: this(sink, new LzCompressor())
		{
		}

		public IBufferedStream GetSink()
		{
			return Sink;
		}

		/// <summary>
		/// Does nothing unless the codec is an LzCompressor.
		/// </summary>
		public void SetLevel(int level)
		{
			if (Codec is LzCompressor)
			{
				((LzCompressor)Codec).SetLevel(level);
			}
		}

		private int FillAndWrite()
		{
			int count = Codec.Read(WorkBuffer, 0, WorkBuffer.Length);
			WriteProcessed(WorkBuffer, count);
			return count;
		}

		private async Task<int> FillAndWriteAsync()
		{
			int count = await Codec.ReadAsync(WorkBuffer, 0, WorkBuffer.Length);
			await WriteProcessedAsync(WorkBuffer, count);
			return count;
		}

		public void WriteProcessed(byte[] data, int count)
		{
			if (Cipher != null)
			{
				// The key byte is taken before the key stream is updated, and the update uses the
				// plain byte rather than the encrypted one, so the order of these three steps
				// matters.
				for (int i = 0; i < count; i++)
				{
					byte encrypted = (byte)(data[i] ^ Cipher.NextByte());
					Cipher.Update(data[i]);
					data[i] = encrypted;
				}
			}
			// A zero count skips the sink write.
			if (count > 0)
			{
				Sink.WriteBuffer(data, 0, count);
			}
		}

		public async Task WriteProcessedAsync(byte[] data, int count)
		{
			if (Cipher != null)
			{
				for (int i = 0; i < count; i++)
				{
					byte encrypted = (byte)(data[i] ^ Cipher.NextByte());
					Cipher.Update(data[i]);
					data[i] = encrypted;
				}
			}
			if (count > 0)
			{
				await Sink.WriteBufferAsync(data, 0, count);
			}
		}

		public virtual void WriteInput(byte[] data, int offset, int length)
		{
			while (length > 0)
			{
				// Input reaches the codec at most 1000 bytes at a time, so 2500 bytes go in as
				// 1000, 1000 and 500.
				int chunk = ((length >= 1000) ? 1000 : length);
				Codec.SetInput(data, offset, chunk);
				// Drain output until the codec wants more input or a read yields nothing.
				while (!Codec.NeedsInput() && FillAndWrite() > 0)
				{
				}
				// A read that returned zero while the codec still holds input means this slice
				// could not be consumed.
				if (!Codec.NeedsInput())
				{
					throw new IOException("Failed to deflate input.");
				}
				offset += chunk;
				length -= chunk;
			}
		}

		public virtual async Task WriteInputAsync(byte[] data, int offset, int length)
		{
			while (length > 0)
			{
				int chunk = ((length >= 1000) ? 1000 : length);
				Codec.SetInput(data, offset, chunk);
				while (!Codec.NeedsInput() && await FillAndWriteAsync() > 0)
				{
				}
				if (!Codec.NeedsInput())
				{
					throw new IOException("Failed to deflate input.");
				}
				offset += chunk;
				length -= chunk;
			}
		}

		public virtual void FinishCompression()
		{
			Codec.Finish();
			// Each pass writes one batch of output until the codec reports that it has finished.
			while (!Codec.IsFinished())
			{
				FillAndWrite();
			}
			Sink.Reset();
		}

		public virtual async Task FinishCompressionAsync()
		{
			Codec.Finish();
			while (!Codec.IsFinished())
			{
				await FillAndWriteAsync();
			}
			await Sink.ResetAsync();
		}

		public virtual void FlushCompression()
		{
			Codec.StartFlush();
			while (!Codec.IsFlushComplete())
			{
				// Zero output while the flush is still incomplete would loop forever, so the
				// method throws instead.
				if (FillAndWrite() <= 0 && !Codec.IsFlushComplete())
				{
					throw new PdfException(199, "Unable to deflate all input.");
				}
			}
			// These leftover bytes go straight to the sink and bypass the Cipher in
			// WriteProcessed.
			int count = Codec.ReadRemaining(WorkBuffer, 0, WorkBuffer.Length);
			if (count > 0)
			{
				Sink.WriteBuffer(WorkBuffer, 0, count);
			}
			Sink.Reset();
		}

		public virtual async Task FlushCompressionAsync()
		{
			Codec.StartFlush();
			while (!Codec.IsFlushComplete())
			{
				if (await FillAndWriteAsync() <= 0 && !Codec.IsFlushComplete())
				{
					throw new PdfException(199, "Unable to deflate all input.");
				}
			}
			int count = Codec.ReadRemaining(WorkBuffer, 0, WorkBuffer.Length);
			if (count > 0)
			{
				await Sink.WriteBufferAsync(WorkBuffer, 0, count);
			}
			await Sink.ResetAsync();
		}

#pragma warning disable CS1998
		public virtual async Task FlushSinkAsync()
		{
			await Sink.ResetAsync();
		}
#pragma warning restore CS1998

		/// <summary>
		/// Writes the low byte first and then the next one through SeekTo; WriteInt32 and
		/// WriteInt64 build on this, so 0x1234 goes out as 0x34 followed by 0x12.
		/// </summary>
		protected internal void WriteInt16(int value)
		{
			Sink.SeekTo((byte)value);
			Sink.SeekTo((byte)(value >> 8));
		}

		protected internal void WriteInt32(int value)
		{
			WriteInt16(value);
			WriteInt16(value >> 16);
		}

		protected internal void WriteInt64(long value)
		{
			WriteInt32((int)value);
			WriteInt32((int)(value >> 32));
		}
	}
}
