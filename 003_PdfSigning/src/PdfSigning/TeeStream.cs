/*
 * Mirrors every write to an inner stream and to an IFileWriter under a fixed stream id, and either
 * target may be null. Writes go to the inner stream first, then to the writer. Flush, FlushAsync
 * and Close reach only the inner stream, never the writer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal class TeeStream : ByteStream
	{
		public TeeStream(ByteStream inner, IFileWriter writer, string streamId)
		{
			this.writer = writer;
			this.streamId = streamId;
			this.inner = inner;
		}

		public override void WriteByte(int value)
		{
			if (this.inner != null)
			{
				this.inner.WriteByte(value);
			}
			if (this.writer != null)
			{
				// The one-byte buffer is reused per instance, so concurrent WriteByte calls on the
				// same instance share it.
				this.singleByte[0] = (byte)(value & 255);
				this.writer.WriteChunkTo(this.streamId, this.singleByte, 0, 1);
			}
		}

		public override void Write(byte[] buffer)
		{
			this.Write(buffer, 0, buffer.Length);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (this.inner != null)
			{
				this.inner.Write(buffer, offset, count);
			}
			if (this.writer != null)
			{
				this.writer.WriteChunkTo(this.streamId, buffer, offset, count);
			}
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancelToken)
		{
			if (this.inner != null)
			{
				await this.inner.WriteAsync(buffer, offset, count, cancelToken);
			}
			if (this.writer != null)
			{
				// The writer call is synchronous even on the async path and does not receive
				// cancelToken.
				this.writer.WriteChunkTo(this.streamId, buffer, offset, count);
			}
		}

		public override void Flush()
		{
			if (this.inner != null)
			{
				this.inner.Flush();
			}
		}

		public override async Task FlushAsync(CancellationToken cancelToken)
		{
			if (this.inner != null)
			{
				await this.inner.FlushAsync(cancelToken);
			}
		}

		public override void Close()
		{
			if (this.inner != null)
			{
				this.inner.Close();
			}
		}

		private IFileWriter writer;

		private string streamId;

		private ByteStream inner;

		private byte[] singleByte = new byte[1];
	}
}
