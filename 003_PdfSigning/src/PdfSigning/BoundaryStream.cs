/*
 * Splits a byte source into sections separated by a boundary byte sequence. Section bytes are
 * returned from a private buffer, each boundary is signalled with -2, and the end of data with -1.
 * Reads refill the buffer by compacting unread bytes to the front or by reallocating it. After
 * each refill FindBoundary rescans, because position, dataEnd, scanLimit and boundaryIndex are all
 * indexes into the current buffer. Source read errors are stored and rethrown by later reads, and
 * the drain helpers wrap IOException in PdfException.
 */
using App.Core;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfSigning {
	internal class BoundaryStream : ByteStream {
		private ByteStream source;
		private byte[] boundary;
		
		
		private const int BufferSize = 20000;
		
		private byte[] buffer = new byte[BufferSize];
		
		/// <summary>
		/// Bytes pulled from the source so far; GetPosition subtracts the unread buffered bytes
		/// from it.
		/// </summary>
		private int totalRead = 0;
		
		/// <summary>
		/// Next unread index in buffer; bytes from here up to dataEnd are buffered but not yet
		/// returned.
		/// </summary>
		private int position = 0;
		
		/// <summary>
		/// First index where a whole boundary no longer fits in the buffered data (dataEnd -
		/// boundary.Length + 1), or earlier when FindBoundary defers a match. A 4-byte boundary
		/// with dataEnd 100 gives 97, and ReadByte refills on reaching it.
		/// </summary>
		private int scanLimit = 0;
		
		private int dataEnd = 0;
		
		/// <summary>
		/// Cleared once the source returns -1; from then on reads hand out the buffered remainder
		/// without checking for boundaries.
		/// </summary>
		private bool hasMoreData = true;
		
		/// <summary>
		/// Read size for CompactBuffer; GrowBuffer replaces it.
		/// </summary>
		private int capacity = 20000;
		
		/// <summary>
		/// Index of the next boundary match in buffer. With no match it lies past dataEnd, so
		/// position never equals it and Read's boundaryIndex &lt; dataEnd test fails.
		/// </summary>
		private int boundaryIndex = (BufferSize + 1);
		
		/// <summary>
		/// Set by the refill methods instead of throwing; it is never cleared, so every later
		/// ReadByte, Read or ReadAsync call rethrows it.
		/// </summary>
		internal IOException pendingException = null;
		
		/// <summary>
		/// Set when a read steps over a boundary; cleared by ChangeBoundary.
		/// </summary>
		private bool boundaryFound = false;
		
		private bool requireTerminator = false;
		
		internal BoundaryStream(ByteStream source, byte[] boundary) {
			this.source = source;
			this.boundary = boundary;
		}

		/// <summary>
		/// Recomputes scanLimit and boundaryIndex by searching from position to dataEnd. Example
		/// with requireTerminator: a 4-byte boundary matched at 96 with dataEnd 100 and more data
		/// pending has no buffered next byte. So scanLimit becomes 96 and boundaryIndex 101, and
		/// ReadByte refills at 96 and rechecks the match.
		/// </summary>
		private void FindBoundary() {
			scanLimit = dataEnd - boundary.Length + 1;
			int index = position;
			while (true) {
				index = ByteBuffer.IndexOf(buffer, boundary, index, dataEnd);
				// When a terminator is required, a match counts only if followed by '-', CR, LF,
				// space or tab; otherwise the scan resumes past it. A match whose next byte lies
				// beyond the buffered data is decided after a refill; at end of data it is accepted.
				if (!requireTerminator || index == -1)
					break;
				if (index + boundary.Length >= dataEnd) {
					if (hasMoreData) {
						scanLimit = index;
						index = -1;
					}
					break;
				}
				byte next = buffer[index + boundary.Length];
				if (next == (byte)'-' || next == (byte)'\r' || next == (byte)'\n' ||  next == (byte)' ' || next == (byte)'\t')
					break;
				index += boundary.Length;
			}
			boundaryIndex = (index != -1) ? index : (dataEnd + 1);
		}

		public void SetRequireTerminator(bool value) {
			requireTerminator = value;
		}
		
		/// <summary>
		/// Switches boundary and rescans from position. When fewer unread bytes remain than the new
		/// boundary's length, it first compacts and refills so a match at position can be seen.
		/// </summary>
		public void ChangeBoundary(byte[] newBoundary) {
			boundaryFound = false;
			boundary = newBoundary;
			if (position + newBoundary.Length > dataEnd) {
				CompactBuffer();
			}
			FindBoundary();
		}

		public async Task ChangeBoundaryAsync(byte[] newBoundary) {
			boundaryFound = false;
			boundary = newBoundary;
			if (position + newBoundary.Length > dataEnd) {
				await CompactBufferAsync();
			}
			FindBoundary();
		}

		
		
		/// <summary>
		/// Moves unread bytes to the front, shifts scanLimit by the same amount and fills the
		/// buffer up to capacity from the source; a -1 count marks the source exhausted and adds
		/// nothing. boundaryIndex is left stale, so callers run FindBoundary next.
		/// </summary>
		private void CompactBuffer() {
			int remaining = dataEnd - position;
			Array.Copy(buffer, position, buffer, 0, remaining);
			scanLimit -= position;
			position = 0;
			try {
				int count = source.Read(buffer, remaining, capacity - remaining);
				if (!(hasMoreData = !(count == -1)))
					count = 0;
				dataEnd = remaining + count;
				totalRead += count;
			}
			catch (IOException ex) {
				pendingException = ex;
			}
		}

		private async Task CompactBufferAsync() {
			int remaining = dataEnd - position;
			Array.Copy(buffer, position, buffer, 0, remaining);
			scanLimit -= position;
			position = 0;
			try {
				int count = await source.ReadAsync(buffer, remaining, capacity - remaining);
				if (!(hasMoreData = !(count == -1)))
					count = 0;
				dataEnd = remaining + count;
				totalRead += count;
			}
			catch (IOException ex) {
				pendingException = ex;
			}
		}
		
		/// <summary>
		/// Replaces the buffer with one of targetSize and copies the unread bytes to its start.
		/// Read calls it only when position + count + boundary.Length &gt; dataEnd, so those bytes
		/// are fewer than targetSize and fit; targetSize may be below the old capacity.
		/// </summary>
		private void GrowBuffer(int targetSize) {
			int remaining = dataEnd - position;
			byte[] oldBuffer = buffer;
			buffer = new byte[ (capacity = targetSize) ];
			Array.Copy(oldBuffer, position, buffer, 0, remaining);
			position = 0;
			try {
				int count = source.Read(buffer, remaining, targetSize - remaining);
				if (!(hasMoreData = !(count == -1)))
					count = 0;
				dataEnd = remaining + count;
				totalRead += count;
			}
			catch (IOException ex) {
				pendingException = ex;
			}
		}

		private async Task GrowBufferAsync(int targetSize) {
			int remaining = dataEnd - position;
			byte[] oldBuffer = buffer;
			buffer = new byte[ (capacity = targetSize) ];
			Array.Copy(oldBuffer, position, buffer, 0, remaining);
			position = 0;
			try {
				int count = await source.ReadAsync(buffer, remaining, targetSize - remaining);
				if (!(hasMoreData = !(count == -1)))
					count = 0;
				dataEnd = remaining + count;
				totalRead += count;
			}
			catch (IOException ex) {
				pendingException = ex;
			}
		}
		
		/// <summary>
		/// Returns a byte as 0–255, -2 when position is on a boundary (then skipped and the next
		/// one searched for), or -1 once the source and buffer are empty. Reaching scanLimit
		/// refills and retries, so a boundary straddling the old data end is still found.
		/// </summary>
		public override int ReadByte() {
			if (pendingException != null)
				throw pendingException;
			if (!hasMoreData) {
				if (position >= dataEnd) {
					return -1;
				}
				return (buffer[position++]);
			}
			if (position == boundaryIndex) {
				position += boundary.Length;
				FindBoundary();
				boundaryFound = true;
				return -2;
			}
			if (position == scanLimit) {
				CompactBuffer();
				FindBoundary();
				return ReadByte();
			}
			return (buffer[position++] & 0xFF);
		}
		
		public bool IsBoundaryFound() {
			return boundaryFound;
		}
		
		/// <summary>
		/// Copies at most count bytes but never past a boundary. With position 10, boundaryIndex
		/// 50, dataEnd 200 and count 100, it returns 40 bytes; the next call returns -2 and moves
		/// past the boundary.
		/// </summary>
		public override int Read(byte[] target, int offset, int count) {
			if (pendingException != null)
				throw pendingException;
			if (!hasMoreData) {
				int available = count < dataEnd - position ? count : dataEnd - position;
				if (available == 0)
					return -1;
				Array.Copy(buffer, position, target, offset, available);
				position += available;
				return available;
			}
			if (position == boundaryIndex) {
				position += boundary.Length;
				FindBoundary();
				boundaryFound = true;
				return -2;
			}
			if (position + count >= boundaryIndex && boundaryIndex < dataEnd) {
				int available = boundaryIndex - position;
				Array.Copy(buffer, position, target, offset, available);
				position = boundaryIndex;
				return available;
			}
			else if (position + count + boundary.Length > dataEnd) {
				GrowBuffer(count + boundary.Length);
				FindBoundary();
				return Read(target, offset, count);
			}
			else if (position + count > scanLimit) {
				CompactBuffer();
				FindBoundary();
				return Read(target, offset, count);
			}
			Array.Copy(buffer, position, target, offset, count);
			position += count;
			return count;
		}

		/// <summary>
		/// Same steps as Read, with asynchronous refills.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] target, int offset, int count, CancellationToken token) {
			if (pendingException != null)
				throw pendingException;
			if (!hasMoreData) {
				int available = count < dataEnd - position ? count : dataEnd - position;
				if (available == 0)
					return -1;
				Array.Copy(buffer, position, target, offset, available);
				position += available;
				return available;
			}
			if (position == boundaryIndex) {
				position += boundary.Length;
				FindBoundary();
				boundaryFound = true;
				return -2;
			}
			if (position + count >= boundaryIndex && boundaryIndex < dataEnd) {
				int available = boundaryIndex - position;
				Array.Copy(buffer, position, target, offset, available);
				position = boundaryIndex;
				return available;
			}
			else if (position + count + boundary.Length > dataEnd) {
				await GrowBufferAsync(count + boundary.Length);
				FindBoundary();
				return await ReadAsync(target, offset, count, token);
			}
			else if (position + count > scanLimit) {
				await CompactBufferAsync();
				FindBoundary();
				return await ReadAsync(target, offset, count, token);
			}
			Array.Copy(buffer, position, target, offset, count);
			position += count;
			return count;
		}

		/// <summary>
		/// Collects bytes until Read returns a negative value, so it stops at the next boundary as
		/// well as at end of data, then decodes them. An IOException, including a stored refill
		/// error, becomes PdfException.
		/// </summary>
		public string ReadToString(TextEncoding encoding) {
			byte[] chunk = new byte[BufferSize];
			ByteBuffer result = new ByteBuffer();
			try {
				int read;
				while ((read = Read(chunk)) >= 0)
					result.Write(chunk, 0, read);
				return encoding.GetString( result.ToArray());
			}
			catch (IOException e) {
				throw new PdfException(e);
			}
		}

		public async Task<string> ReadToStringAsync(TextEncoding encoding) {
			byte[] chunk = new byte[BufferSize];
			ByteBuffer result = new ByteBuffer();
			try {
				int read;
				while ((read = await ReadAsync(chunk)) >= 0)
					result.Write(chunk, 0, read);
				return encoding.GetString( result.ToArray());
			}
			catch (IOException e) {
				throw new PdfException(e);
			}
		}
		
		/// <summary>
		/// As ReadToString, but returns the raw bytes.
		/// </summary>
		public byte[] ReadAllBytes() {
			byte[] chunk = new byte[BufferSize];
			ByteBuffer result = new ByteBuffer();
			try {
				int read;
				while ((read = Read(chunk)) >= 0)
					result.Write(chunk, 0, read);
				return result.ToArray();
			}
			catch (IOException e) {
				throw new PdfException(e);
			}
		}

		public async Task<byte[]> ReadAllBytesAsync() {
			byte[] chunk = new byte[BufferSize];
			ByteBuffer result = new ByteBuffer();
			try {
				int read;
				while ((read = await ReadAsync(chunk)) >= 0)
					result.Write(chunk, 0, read);
				return result.ToArray();
			}
			catch (IOException e) {
				throw new PdfException(e);
			}
		}

		/// <summary>
		/// Source offset of the next byte to be returned. With totalRead 30000, dataEnd 20000 and
		/// position 5000, 15000 bytes are unread, giving 15000.
		/// </summary>
		internal long GetPosition() {
			return totalRead - (dataEnd - position);
		}
		
		internal long GetTotalRead() {
			return totalRead;
		}

		/// <summary>
		/// Consumes and discards the rest of the current section and reports whether it ended at a
		/// boundary (-2) rather than at end of data (-1).
		/// </summary>
		internal bool ReachedBoundary() {
			byte[] chunk = new byte[BufferSize];
			int read;
			try {
				do {
					read = Read(chunk);
				} while (read >= 0);
			}
			catch (IOException) {
				throw new PdfException(305, "Could not read file.");
			}
			return read == -2;
		}

		internal async Task<bool> ReachedBoundaryAsync() {
			byte[] chunk = new byte[BufferSize];
			int read;
			try {
				do {
					read = await ReadAsync(chunk);
				} while (read >= 0);
			}
			catch (IOException) {
				throw new PdfException(305, "Could not read file.");
			}
			return read == -2;
		}

		public override void Flush() {
			source.Flush();
		}
	}
}
