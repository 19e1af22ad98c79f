/*
 * Adds zlib framing around what CompressionStream writes to the sink: OnStart writes the two fixed
 * header bytes, and OnEnd writes the Adler-32 checksum. Each write passes the uncompressed bytes
 * to the base stream and also to the checksum, so the checksum covers every byte written.
 */
namespace PdfSigning
{
	using System.Threading;
	using System.Threading.Tasks;
	using App.Core;

	internal class ZlibStream : CompressionStream
	{
		Adler32Checksum _checksum = new Adler32Checksum();

		static byte[] ZlibHeader = new byte[] { 0x78, 0x9C };

		public ZlibStream(ByteStream sink) : base(sink)
		{

		}

		public ZlibStream(ByteStream sink, bool leaveOpen) : base(sink)
		{
			SetLeaveOpen(leaveOpen);
		}

		public override void Write(byte[] data, int offset, int count)
		{
			base.Write(data, offset, count);
			// The checksum is updated only after base.Write returns, so bytes from a write that
			// throws are not counted.
			_checksum.Write(data, offset, count);
		}

		public override async Task WriteAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			await base.WriteAsync(data, offset, count, cancellationToken).ConfigureAwait(false);
			_checksum.Write(data, offset, count);
		}

		protected internal override void OnStart()
		{
			Sink.WriteBuffer(ZlibHeader, 0, 2);
		}

		protected internal override void OnEnd()
		{
			byte[] checksum = _checksum.ToArray();
			Sink.WriteBuffer(checksum, 0, checksum.Length);
		}
	}
}
