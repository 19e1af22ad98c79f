/*
 * Decodes an incoming MIME body and passes the result on to an output sink. Write runs each chunk
 * through a PEM filter and an optional base64 decoder. It then hands the bytes to a
 * ContentInfoDecoder, which receives this object, and keeps back any bytes it did not consume.
 * WriteAsync collects data in a 64 KiB pending buffer that is pushed through the deflate codec
 * once it fills. Finish or FinishAsync must be called last to flush the pending data and check
 * that decoding completed.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
	internal class MimeBodyDecoder:IAsyncWriter {
		private IAsyncStreamOps _output;
		private ContentInfoDecoder _decoder;
		private int _pendingCount = 0;
		private Base64Decoder _base64;
		private bool _isCompressed;
		private byte[] _remainder;
		private byte[] _pending = new byte[65536];
		private DeflateCodec _codec = new DeflateCodec();
		private PemStreamFilter _pemFilter = new PemStreamFilter();

		internal MimeBodyDecoder(IAsyncStreamOps outputStream, string contentType, bool isCompressed) {
			_output = outputStream;
			_isCompressed = isCompressed;
			_remainder = new byte[0];
			_decoder = new ContentInfoDecoder(this);

			contentType = contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			// Base64 decoding is turned on when the lowercased content type contains that header.
			if (contentType.Contains("content-transfer-encoding: base64")) {
				_base64 = new Base64Decoder();
			}
		}

		public int Write(byte[] b, int off, int len) {
			try {
				if (_pemFilter.ProcessChunk(b, off, len)) {
					b = _pemFilter.GetOutputBuffer();
					off = _pemFilter.GetOutputOffset();
					len = _pemFilter.GetOutputCount();
					if (len == 0) { return 0; }

					// Base64 decoding also starts when the PEM filter reports it is inside a PEM
					// body, even without the header.
					if ((_base64 == null) && (_pemFilter.IsInPemBody())) {
						_base64 = new Base64Decoder();
					}
				}

				if (_base64 != null) {
					b = _base64.Decode(b, off, len);
					off = 0;
					len = b.Length;
				}
				byte[] buf = new byte[_remainder.Length + len];
				Array.Copy(_remainder, 0, buf, 0, _remainder.Length);
				Array.Copy(b, off, buf, _remainder.Length, len);
				// DecodeFrom returns how many bytes it consumed; the rest is kept in _remainder
				// and joined to the front of the next chunk.
				int n = _decoder.DecodeFrom(buf, 0);
				_remainder = new byte[buf.Length - n];
				Array.Copy(buf, n, _remainder, 0, buf.Length - n);

				return n;
			}
			catch (Exception ex) {
				// Error code 447 keeps its code as missing data; every other failure is reported
				// as 10501.
				if ((ex is PdfException) && (((PdfException)ex).GetCode() == 447)) { throw new SmimeStoreException(ex, 447, "Missing data."); }
				throw new SmimeStoreException(ex, 10501, "Decompression failed.");
			}
		}

		public async Task WriteAsync(byte[] buf, int off, int len) {
			// Example: with 60000 bytes pending and len 6000, the 66000 combined bytes are sent to
			// the codec at once, not split.
			if (_pendingCount + len >= _pending.Length) {
				byte[] tmpbuf = new byte[_pendingCount + len];
				Array.Copy(_pending, 0, tmpbuf, 0, _pendingCount);
				Array.Copy(buf, off, tmpbuf, _pendingCount, len);
				await DecompressAsync(tmpbuf, 0, tmpbuf.Length, false);
				_pendingCount = 0;
			}
			else {
				Array.Copy(buf, off, _pending, _pendingCount, len);
				_pendingCount += len;
			}
		}

		private void Decompress(byte[] buf, int off, int len, bool done) {
			_codec.SetInput(buf, off, len);
			byte[] tmpbuf = new byte[65536];
			byte[] nextbuf = new byte[65536];
			int i = _codec.Read(tmpbuf, 0, tmpbuf.Length);
			// Each loop reads one chunk ahead so the current chunk can be flagged last. With done
			// true and no output at all, one zero-length chunk is still sent with last set.
			while (i > 0 || done) {
				int j = i > 0 ? _codec.Read(nextbuf, 0, nextbuf.Length) : 0;
				bool last = done && j <= 0;
				// Compressed mode sends the codec output to ReadChunk; otherwise it goes to
				// WriteChunk.
				if (_isCompressed) {
					_output.ReadChunk(tmpbuf, 0, Math.Max(i, 0), last);
				}
				else {
					_output.WriteChunk(tmpbuf, 0, Math.Max(i, 0), last);
				}
				if (last) {
					break;
				}
				byte[] swap = tmpbuf;
				tmpbuf = nextbuf;
				nextbuf = swap;
				i = j;
			}
		}

		private async Task DecompressAsync(byte[] buf, int off, int len, bool done) {
			await _codec.SetInputAsync(buf, off, len);
			byte[] tmpbuf = new byte[65536];
			byte[] nextbuf = new byte[65536];
			int i = await _codec.ReadAsync(tmpbuf, 0, tmpbuf.Length);
			while (i > 0 || done) {
				int j = i > 0 ? await _codec.ReadAsync(nextbuf, 0, nextbuf.Length) : 0;
				bool last = done && j <= 0;
				if (_isCompressed) {
					await _output.ReadChunkAsync(tmpbuf, 0, Math.Max(i, 0), last);
				}
				else {
					await _output.WriteChunkAsync(tmpbuf, 0, Math.Max(i, 0), last);
				}
				if (last) {
					break;
				}
				byte[] swap = tmpbuf;
				tmpbuf = nextbuf;
				nextbuf = swap;
				i = j;
			}
		}

		public void Finish() {
			// A PEM block still held by the filter goes through Write before the pending data is
			// flushed.
			byte[] tmp = _pemFilter.TakeCompletedBlock();
			if (tmp != null) {
				Write(tmp, 0, tmp.Length);
			}
			Decompress(_pending, 0, _pendingCount, true);
			// The codec is ended only after the final flush and the completeness check.
			if (!_decoder.IsComplete) { throw new SmimeStoreException(447, "No more data."); }
			_codec.End();
		}

		public async Task FinishAsync() {
			byte[] tmp = _pemFilter.TakeCompletedBlock();
			if (tmp != null) {
				// The leftover PEM block goes through the synchronous Write here as well.
				Write(tmp, 0, tmp.Length);
			}
			await DecompressAsync(_pending, 0, _pendingCount, true);
			if (!_decoder.IsComplete) { throw new SmimeStoreException(447, "No more data."); }
			await _codec.EndAsync();
		}
	}
}
