/*
 * Exposes the compression pipeline as a writable byte stream whose output goes to another stream
 * through a buffered sink. OnStart runs before the first input, or at Close if nothing was
 * written. OnEnd runs after compression finishes, so overrides can write surrounding bytes with
 * the WriteInt helpers. After Close the sink is locked, and any further Write or Flush throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal class CompressionStream : ByteStream
	{
		protected internal CompressionPipeline Pipeline;

		protected internal IBufferedStream Sink;

		protected internal bool Started;

		internal bool Closed = true;

		/// <summary>
		/// Leaves Sink and Pipeline null, so both must be assigned before Write, Flush or Close.
		/// </summary>
		public CompressionStream()
		{
			Sink = null;
			Pipeline = null;
			Closed = false;
		}

		public CompressionStream(ByteStream output)
		{
			Sink = new BufferedSink(output, null);
			Pipeline = new CompressionPipeline(Sink);
			Started = false;
			Closed = false;
		}

		internal void SetLeaveOpen(bool leaveOpen)
		{
			if (Sink != null)
			{
				Sink.SetFlag(leaveOpen);
			}
		}

		internal void SetCodecLevel(int level)
		{
			Pipeline.SetLevel(level);
		}

		protected internal virtual void OnStart()
		{
		}

		protected internal virtual void OnEnd()
		{
		}

		public override void WriteByte(int value)
		{
			// Only the low 8 bits of value are written.
			byte[] single = new byte[1] { (byte)value };
			Write(single, 0, 1);
		}

		public override void Write(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		public override void Write(byte[] data, int offset, int count)
		{
			if (Closed)
			{
				throw new IOException("Output stream was already closed.");
			}
			// Rejects ranges that start before zero or run past the end of the array.
			if (offset < 0 || offset + count > data.Length)
			{
				throw new Exception("Array index out of bounds.");
			}
			if (!Started)
			{
				OnStart();
				Started = true;
			}
			Pipeline.WriteInput(data, offset, count);
		}

		public override async Task WriteAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			if (Closed)
			{
				throw new IOException("Output stream was already closed.");
			}
			if (offset < 0 || offset + count > data.Length)
			{
				throw new Exception("Array index out of bounds.");
			}
			if (!Started)
			{
				OnStart();
				Started = true;
			}
			await Pipeline.WriteInputAsync(data, offset, count);
		}

		/// <summary>
		/// Runs only once, and later calls do nothing. OnEnd follows FinishCompression so its bytes
		/// land after the compressed data, and the sink is reset to push them out before it is
		/// locked.
		/// </summary>
		public override void Close()
		{
			if (!Closed)
			{
				if (!Started)
				{
					OnStart();
				}
				Pipeline.FinishCompression();
				OnEnd();
				Sink.Reset();
				Sink.Lock();
				Closed = true;
			}
		}

		public override void Flush()
		{
			if (Closed)
			{
				throw new IOException("Output stream was already closed.");
			}
			Pipeline.FlushCompression();
			Sink.Reset();
		}

		public override async Task FlushAsync(CancellationToken cancellationToken)
		{
			if (Closed)
			{
				throw new IOException("Output stream was already closed.");
			}
			await Pipeline.FlushCompressionAsync();
			await Sink.ResetAsync();
		}

		protected internal void WriteInt16(int value)
		{
			Pipeline.WriteInt16(value);
		}

		protected internal void WriteInt32(int value)
		{
			Pipeline.WriteInt32(value);
		}

		/// <summary>
		/// The int is widened to long, so its sign fills the upper four bytes.
		/// </summary>
		protected internal void WriteInt64(int value)
		{
			Pipeline.WriteInt64(value);
		}
	}
}
