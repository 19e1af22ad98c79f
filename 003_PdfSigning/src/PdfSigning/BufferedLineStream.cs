/*
 * Wraps a ByteStream in a 4096-byte read buffer that is refilled whenever it is drained. When line
 * conversion is on, each refill rewrites every bare LF as CRLF before the bytes are served. Read,
 * ReadAsync and ReadByte all draw from the same _buffer, _position and _count, so sync and async
 * reads can be mixed. PrependBytes pushes bytes back in front of whatever is still unread.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {
	internal class BufferedLineStream:ByteStream {
		/// <summary>
		/// Size of each refill; a converted refill can still grow _buffer past this size.
		/// </summary>
		private const int BufferSize = 4096;
		/// <summary>
		/// Unread bytes are the range from _position up to _count in _buffer.
		/// </summary>
		private int _position = 0;
		private int _count = 0;
		private byte[] _buffer = new byte[BufferSize];
		private ByteStream _inner;
		private bool _convertLineEndings;

		public BufferedLineStream(ByteStream stream) {
			_inner = stream;
		}

		public BufferedLineStream(ByteStream stream, bool crLfConvert) : this(stream) {
			_convertLineEndings = crLfConvert;
		}

		/// <summary>
		/// Buffered bytes plus whatever the inner stream reports; a negative total is clamped to 0.
		/// </summary>
		public override int Available() {
			int n = _count - _position + _inner.Available();
			return (n > 0) ? n : 0;
		}
		
		/// <summary>
		/// Keeps refilling until len bytes are copied, so with len 10000 and full refills it copies
		/// 4096, 4096, then 1808. It returns -1 only when the stream ends before any byte is
		/// copied.
		/// </summary>
		public override int Read(byte[] b, int off, int len) {
			int count = 0;
			while (count < len) {
				if (_position >= _count) {
					FillBuffer();
					// A refill of zero means the inner stream is done: return the partial count,
					// or -1 if nothing was read.
					if (_count == 0) { return (count != 0) ? count : -1; }
				}
				int nRead = len - count;
				if (_count - _position < nRead) { nRead = _count - _position; }
				Array.Copy(_buffer, _position, b, off, nRead);
				_position += nRead;
				off += nRead;
				count += nRead;
			}

			return count;
		}

		public async override Task<int> ReadAsync(byte[] b, int off, int len, CancellationToken cancellationToken) {
			int count = 0;
			while (count < len) {
				if (_position >= _count) {
					await FillBufferAsync();
					if (_count == 0) { return (count != 0) ? count : -1; }
				}
				int nRead = len - count;
				if (_count - _position < nRead) { nRead = _count - _position; }
				Array.Copy(_buffer, _position, b, off, nRead);
				_position += nRead;
				off += nRead;
				count += nRead;
			}

			return count;
		}
		
		public override int Read(byte[] b) {
			return Read(b, 0, b.Length);
		}

		public async override Task<int> ReadAsync(byte[] b) {
			return await ReadAsync(b, 0, b.Length);
		}

		/// <summary>
		/// Unlike Read, running out of data throws instead of returning -1.
		/// </summary>
		public override int ReadByte() {
			if (_position >= _count) {
				FillBuffer();
				if (_count == 0) { throw new IOException("No more data."); }
			}
			return _buffer[_position++] & 0xFF;
		}

		public override void Close() {
			_inner.Close();
		}

		/// <summary>
		/// Example: 3 prepended bytes with 5 still unread gives newlen 8 in a 4096-byte buffer. The
		/// order is the 3 new bytes, then the 5 old ones.
		/// </summary>
		public void PrependBytes(byte[] b) {
			int newlen = b.Length + _count - _position;
			byte[] newbuf = new byte[(newlen > BufferSize) ? newlen : BufferSize];
			Array.Copy(b, 0, newbuf, 0, b.Length);
			Array.Copy(_buffer, _position, newbuf, b.Length, _count - _position);
			_buffer = newbuf;
			_position = 0;
			_count = newlen;
		}

		/// <summary>
		/// Every refill discards the old buffer contents, so callers only refill after the unread
		/// bytes are used up.
		/// </summary>
		private void FillBuffer() {
			if (_convertLineEndings) {
				_position = _count = 0;
				// Reads one byte short of the buffer size, leaving room to pull one more byte
				// below.
				_count = _inner.Read(_buffer, _position, BufferSize - 1);
				if (_count < 0) { _count = 0; }
				if (_count > 0) {
					// If the chunk ends in CR, the following byte is read too, so a CR LF pair is
					// not split across refills and misread as a bare LF.
					if ((_buffer[_count - 1] == '\r') && (_inner.Read(_buffer, _count, 1) == 1)) { _count += 1; }

					ByteBuffer temp = new ByteBuffer(_count);
					int start = 0;
					for (int i = 0; i < _count; i++) {
						if (_buffer[i] == '\n') {
							// An LF not preceded by CR in this chunk is replaced by CRLF; an
							// existing CRLF is left untouched.
							if ((i == 0) || ((i > 0) && (_buffer[i-1] != '\r'))) {
								temp.AppendRange(_buffer, start, i);
								temp.AppendString("\r\n");
								start = i + 1;
							}
						}
					}
					if (start < _count) { temp.AppendRange(_buffer, start, _count); }
					if (temp.GetLength() <= BufferSize) { Array.Copy(temp.GetBytes(), 0, _buffer, 0, temp.GetLength()); }
					else { _buffer = temp.GetBytes(); }
					_count = temp.GetLength();
				}
			}
			else {
				_position = _count = 0;
				_count = _inner.Read(_buffer, _position, BufferSize);
				if (_count < 0) { _count = 0; }
			}
		}

		private async Task FillBufferAsync() {
			if (_convertLineEndings) {
				_position = _count = 0;
				_count = await _inner.ReadAsync(_buffer, _position, BufferSize - 1);
				if (_count < 0) { _count = 0; }
				if (_count > 0) {
					if ((_buffer[_count - 1] == '\r') && (await _inner.ReadAsync(_buffer, _count, 1) == 1)) { _count += 1; }

					ByteBuffer temp = new ByteBuffer(_count);
					int start = 0;
					for (int i = 0; i < _count; i++) {
						if (_buffer[i] == '\n') {
							if ((i == 0) || ((i > 0) && (_buffer[i-1] != '\r'))) {
								temp.AppendRange(_buffer, start, i);
								temp.AppendString("\r\n");
								start = i + 1;
							}
						}
					}
					if (start < _count) { temp.AppendRange(_buffer, start, _count); }
					if (temp.GetLength() <= BufferSize) { Array.Copy(temp.GetBytes(), 0, _buffer, 0, temp.GetLength()); }
					else { _buffer = temp.GetBytes(); }
					_count = temp.GetLength();
				}
			}
			else {
				_position = _count = 0;
				_count = await _inner.ReadAsync(_buffer, _position, BufferSize);
				if (_count < 0) { _count = 0; }
			}
		}
	}
}
