using System.Threading;
using System.Threading.Tasks;
using System.IO;
using App.Core;

namespace PdfSigning {
	internal class LimitedStream:ByteStream {
		private ByteStream inner;
		private long remaining;
		private IOException skipError;
		private bool closeInner=true;


		/// <summary>
		/// Creates a LimitedStream
		/// </summary>
		/// <param name="stream">stream to wrap</param>
		/// <param name="skipBytes">number of bytes to skip</param>
		/// <param name="limitBytes">
		/// if <c>limitBytes &gt;= 0</c>, this is the maximum number of bytes to read
		/// </param>
		internal LimitedStream(ByteStream stream,long skipBytes,long limitBytes):this(stream,skipBytes,limitBytes,true) {
		}
		/// <summary>
		/// Creates a LimitedStream
		/// </summary>
		/// <param name="stream">stream to wrap</param>
		/// <param name="skipBytes">number of bytes to skip</param>
		/// <param name="limitBytes">
		/// if <c>limitBytes &gt;= 0</c>, this is the maximum number of bytes to read
		/// </param>
		/// <param name="closeWrapped">
		/// <c>true</c> if the wrapped stream should be closed when this object is closed; <c>false</c> otherwise.
		/// </param>
		internal LimitedStream(ByteStream stream,long skipBytes,long limitBytes,bool closeWrapped) {
			inner=stream;
			try {
				// A short skip is not thrown here; it is stored and rethrown by the first read, so
				// construction never fails on a short or failing skip.
				if(stream.Skip(skipBytes)!=skipBytes) {
					skipError=new IOException();
				}
			} catch(IOException e) {
				skipError=e;
			}
			remaining=limitBytes;
			closeInner=closeWrapped;
		}
		/// <summary>
		/// This overload performs no skip and keeps closeInner at its default of true.
		/// </summary>
		internal LimitedStream(ByteStream stream,long limitBytes) {
			inner=stream;
			remaining=limitBytes;
		}

		/// <summary>
		/// A count running past the end of the buffer is clipped to the space left, so a 10-byte
		/// buffer at offset 8 with count 5 reads at most 2 bytes.
		/// </summary>
		public override int Read(byte[] buffer,int offset,int count) {
			if(offset+count>buffer.Length) {
				count=buffer.Length-offset;
			}
			int read=0;
			for(;read<count;read++) {
				int value=ReadByte();
				if(value==-1) {
					break;
				}
				buffer[offset++]=(byte)value;
			}
			return read;
		}
		/// <summary>
		/// Reads byte by byte through the synchronous ReadByte, so the token is never observed and
		/// the call completes without awaiting.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken) {
			if(offset+count>buffer.Length) {
				count=buffer.Length-offset;
			}
			int read=0;
			for(;read<count;read++) {
				int value=ReadByte();
				if(value==-1) {
					break;
				}
				buffer[offset++]=(byte)value;
			}
			return read;
		}

		public override int ReadByte() {
			if(skipError!=null) {
				throw skipError;
			}
			// A limit of -1 means unbounded; any other negative limit reads as already exhausted
			// and returns -1.
			if(remaining==-1) {
				return inner.ReadByte();
			} else if(remaining>0) {
				remaining--;
				return inner.ReadByte();
			} else {
				return -1;
			}
		}
		/// <summary>
		/// The wrapped stream is closed only when the constructor was told to own it.
		/// </summary>
		public override void Close() {
			if(closeInner) {
				inner.Close();
			}
		}
	}
}
