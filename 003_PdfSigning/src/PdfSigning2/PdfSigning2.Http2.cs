/*
 * Implements the client side of an HTTP/2 connection, together with helpers for compressed bodies
 * and streamed request and response data. Http2Session holds the connection state: the two HPACK
 * tables, the negotiated settings, the single current stream and a timeout deadline. It sends the
 * preface and frames through its transport. The Http2Frame subclasses build and parse the 9-byte
 * frame header and their payloads; Http2HeadersFrame also encodes and decodes HPACK header blocks
 * against the session's tables. ContentDecoder, DecompressingStream and DeflateBuffer handle gzip
 * and deflate bodies, while ChunkedWriteStream and BufferedPipeStream move data between a caller
 * and a TcpConnection on background threads.
 */
namespace PdfSigning2 {
	using System;
	using App.CertificateStorage;

/// <summary>
/// Owns one connection's HPACK state and settings and at most one active stream, and routes every
/// frame it sends through the DnsTransport passed to its constructor.
/// </summary>
internal class Http2Session {

	public const int NoValue = -1;
	public const int DefaultHeaderTableSize = 4096;

	/// <summary>
	/// Null until OpenStream has run, and null again after ResetDefaults or Restart.
	/// </summary>
	public CryptoContext GetCurrentStream(){ return currentStream; }
	/// <summary>
	/// Encoding and decoding use separate tables, because each direction of the connection keeps
	/// its own HPACK dynamic table.
	/// </summary>
	public StaticTable GetEncodeTable(){ return encodeTable; }
	public StaticTable GetDecodeTable(){ return decodeTable; }
	public int GetTransportWindow(){ return transport.GetAvailableWindow(); }

	private const string Preface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";

	private StaticTable encodeTable = new StaticTable();
	private StaticTable decodeTable = new StaticTable();
	private DnsTransport transport;
	/// <summary>
	/// Starts at 1 and advances by 2, so streams opened here always get odd ids: 1, 3, 5 and so on.
	/// </summary>
	private int nextStreamId = 1;
	private CryptoContext currentStream;
	private int headerTableSize = DefaultHeaderTableSize;
	/// <summary>
	/// Raised by initialWindowSize in SendPreface, so after one preface it is 65535 + 2097152 =
	/// 2162687.
	/// </summary>
	public int receiveWindow = 65535;
	public int peerWindowLimit = 65535;
	private int sendWindow;
	private int maxConcurrentStreams = 100;
	private int initialWindowSize = 2097152;
	private int streamWindowSize = 65535;
	private int maxFrameSize = 16384;
	private int maxHeaderListSize = 32768;
	private bool prefaceSent;
	private string connectionOptions = "";
	private int timeoutSeconds;

	/// <summary>
	/// Absolute time in milliseconds, moved forward on each send and receive while timeoutSeconds
	/// is positive, and checked by CheckTimeout.
	/// </summary>
	private long deadline;
	
	public int GetHeaderTableSize(){ return headerTableSize; }
	public int GetSendWindow(){ return sendWindow; }
	public int GetMaxConcurrentStreams(){ return maxConcurrentStreams; }
	public int GetInitialWindowSize(){ return initialWindowSize; }
	public int GetStreamWindowSize(){ return streamWindowSize; }
	public int GetMaxFrameSize(){ return maxFrameSize; }
	public int GetMaxHeaderListSize(){ return maxHeaderListSize; }
	public string GetConnectionOptions(){ return connectionOptions; }
	public int GetTimeoutSeconds(){ return timeoutSeconds; }
	public void SetHeaderTableSize(int value){ headerTableSize = value; }
	public void SetSendWindow(int value){ sendWindow = value; }
	public void SetMaxConcurrentStreams(int value){ maxConcurrentStreams = value; }
	public void SetInitialWindowSize(int value){ initialWindowSize = value; }
	public void SetStreamWindowSize(int value){ streamWindowSize = value; }
	public void SetMaxFrameSize(int value){ maxFrameSize = value; }
	public void SetMaxHeaderListSize(int value){ maxHeaderListSize = value; }
	public void SetConnectionOptions(string value){ connectionOptions = value; }
	public void SetTimeoutSeconds(int value){ timeoutSeconds = value; }
	public bool IsPrefaceSent(){ return prefaceSent; }
	/// <summary>
	/// Resets the defaults right after storing the transport, so a new session starts with empty
	/// tables and stream id 1.
	/// </summary>
	internal Http2Session(DnsTransport owner) {
		transport = owner;
		ResetDefaults();
	}

	/// <summary>
	/// Afterwards, no method that uses the transport may be called, because the transport reference
	/// is null.
	/// </summary>
	public void Detach() {
		transport = null;
	}

	/// <summary>
	/// Clears the tables, stream state and most settings. initialWindowSize, maxFrameSize,
	/// connectionOptions, timeoutSeconds and peerWindowLimit are left as they are, so those values
	/// survive Restart.
	/// </summary>
	public void ResetDefaults() {
		currentStream = null;
		encodeTable.Reset();
		decodeTable.Reset();
		headerTableSize = DefaultHeaderTableSize;
		sendWindow = 0;
		maxConcurrentStreams = 100;
		streamWindowSize = 65535;
		maxHeaderListSize = 32768;
		prefaceSent = false;
		nextStreamId = 1;
		receiveWindow = 65535;
	}

	/// <summary>
	/// The order is fixed: the raw preface text comes first, then a settings frame carrying
	/// maxConcurrentStreams and initialWindowSize, then a window update of initialWindowSize, which
	/// is why receiveWindow grows by that amount.
	/// </summary>
	public void SendPreface() {
		transport.SendText(Preface);
		ConfigMessage settings = new ConfigMessage();
		settings.SetFieldThree(maxConcurrentStreams);
		settings.SetFieldFour(initialWindowSize);
		SendFrame(settings.Serialize());
		LogFrame("Send HTTP/2 Frame type is SettingsFrame(" + settings.GetFrameType() + ").","HTTP2");
		ValueMessage windowUpdate = new ValueMessage();
		windowUpdate.SetValue(initialWindowSize);
		SendFrame(windowUpdate.Serialize());
		LogFrame("Send HTTP/2 Frame type is WindowUpdateFrame(" + windowUpdate.GetFrameType() + ").","HTTP2");
		receiveWindow += initialWindowSize;
		prefaceSent = true;
	}

	/// <summary>
	/// Opens a new stream and makes it the current one, replacing any earlier stream. The id is
	/// taken before the increment, so the first call uses 1 and the next uses 3.
	/// </summary>
	public void OpenStream(App.CertificateStorage.ObjectList headers, bool endStream) {
		currentStream = new CryptoContext(this);
		currentStream.SetStreamId(nextStreamId);
		currentStream.SendHeaders(headers, endStream);
		nextStreamId += 2;
	}

	/// <summary>
	/// OpenStream must have run first; currentStream is used without a null check, and data is
	/// dropped silently when the stream no longer reports a session.
	/// </summary>
	public void SendData(byte[] buffer, int offset, int length, bool endStream) {
		if (currentStream.GetSession() != null) {
			currentStream.SendData(buffer, offset, length, endStream);
		}
	}

	/// <summary>
	/// A timeout of zero or less turns timeout checking off. Otherwise the current stream is told
	/// it has timed out once the time passes the deadline set by the latest send or receive.
	/// </summary>
	public void CheckTimeout() {
		if (timeoutSeconds <= 0) {
			return;
		}
		if (currentStream != null && ArrayUtil.CurrentTimeMillis() > deadline) {
			currentStream.OnTimeout();
		}
	}

	/// <summary>
	/// Like SendData, this needs a current stream to exist.
	/// </summary>
	public void FlushStream() {
		if (currentStream.GetSession() != null) {
			currentStream.Flush();
		}
	}

	public void Restart() {
		ResetDefaults();
	}
        
	public void FlushTransport() {
		transport.Flush();
	}

	/// <summary>
	/// Each incoming chunk pushes the deadline forward. For example, with timeoutSeconds 30 the
	/// deadline becomes now + 30000 ms, and data is handed on only if a stream exists and still has
	/// a session.
	/// </summary>
	public void ReceiveData(byte[] data, int length, bool endStream) {
		if (timeoutSeconds > 0) {
			deadline = ArrayUtil.CurrentTimeMillis() + (timeoutSeconds * 1000);
		}
		if ((currentStream != null) && (currentStream.GetSession() != null)) {
			currentStream.ReceiveData(data, length, endStream);
		}
	}

	/// <summary>
	/// Whole frames go to SendBytes with Http2Frame.HeadersFrameType (1) as the transport mode,
	/// whatever the frame's own type.
	/// </summary>
	public void SendFrame(byte[] frame) {
	
		if (timeoutSeconds > 0) {
			deadline = ArrayUtil.CurrentTimeMillis() + (timeoutSeconds * 1000);
		}
		SendBytes(frame, 0, frame.Length, Http2Frame.HeadersFrameType);
	}

	/// <summary>
	/// Every send path ends here, so the deadline is refreshed on each outgoing write.
	/// </summary>
	public void SendBytes(byte[] buffer, int offset, int length, int mode) {
		
		if (timeoutSeconds > 0) {
			deadline = ArrayUtil.CurrentTimeMillis() + (timeoutSeconds * 1000);
		}
		transport.SendWithMode(buffer, offset, length, mode);
	}

	public void NotifyTransport(int code, object value) {
		transport.Notify(code, value);
	
	}

	/// <summary>
	/// Both logging methods pass straight to the transport's OnLog; LogMessage uses level 2 and
	/// LogFrame uses level 3.
	/// </summary>
	public void LogMessage(string message, string category) {
		transport.OnLog(2, message, category);
	}

	public void LogFrame(string message, string category) {
		transport.OnLog(3, message, category);
	}
}

/// <summary>
/// Decodes a gzip or deflate body one piece at a time. It first strips the gzip or zlib header,
/// buffering bytes across calls until the header is complete, then inflates each call's input into
/// a reused output buffer.
/// </summary>
internal class ContentDecoder {
	private Inflater inflater;
	private DeflateBuffer deflateBuffer;
	private ByteBuffer2 gzipHeaderBuffer;
	private ByteBuffer2 output;
	private byte[] chunk;
	private string encoding;
	private StreamAdapter decodedStream;
	/// <summary>
	/// Defaults to true, which selects DeflateBuffer over Inflater when InitializeEncoding runs.
	/// </summary>
	private bool rawDeflate = true;
	private bool decoded;
	private ByteBuffer2 zlibHeaderBuffer;

	/// <summary>
	/// Drops the header buffers and decompressors but keeps the chunk array and output buffer, so
	/// they can be reused on the next InitializeEncoding.
	/// </summary>
	public void ResetDecoder() {
		inflater = null;
		deflateBuffer = null;
		gzipHeaderBuffer = null;
		if (output != null) {
			output.Reset();
		}
		encoding = null;
		decodedStream = null;
		zlibHeaderBuffer = null;
	}
    
	public bool IsRawDeflate() {
		return rawDeflate;
	}
        
	public void SetRawDeflate(bool value) {
		rawDeflate = value;
	}

	public String GetEncoding() {
		return encoding;
	}

	/// <summary>
	/// Only the exact lowercase values "gzip" and "deflate" are acted on; any other value leaves
	/// all state, including the current encoding, unchanged. Exactly one of the two header buffers
	/// is created, and that buffer sets which header DecodeBytes expects.
	/// </summary>
	public void InitializeEncoding(String value) {
		if (value.Equals("gzip") || value.Equals("deflate")) {
			gzipHeaderBuffer = value.Equals("gzip") ? new ByteBuffer2() : null;
			zlibHeaderBuffer = value.Equals("deflate") ? new ByteBuffer2() : null;
			if (chunk == null) {
				chunk = new byte[64 * 1024];
			}
			if (output == null) {
				output = new ByteBuffer2(64 * 1024);
			}
			else {
				output.Reset();
			}
			if (rawDeflate) {
				deflateBuffer = new DeflateBuffer();
			}
			else {
				inflater = new Inflater();
			}
			encoding = value;
		}
	}

	/// <summary>
	/// Returns false while the header is still incomplete; the bytes stay buffered and the next
	/// call appends to them and parses again from offset 0. Returns true once this call's input has
	/// been inflated into output, which is cleared first, so the caller must read the result before
	/// calling again.
	/// </summary>
	public bool DecodeBytes(byte[] data, int offset, int length) {
		int count;

		if (gzipHeaderBuffer != null) {
			gzipHeaderBuffer.Append(data, offset, length);
			int pos = 0;
			byte[] header = gzipHeaderBuffer.ToArray();
			// The three fixed bytes are the gzip magic pair and the deflate method number 8.
			if (pos + 3 > header.Length) {
				return false;
			}
			if (header[pos++] != (byte)0x1f) {
				throw new EngineException(102, "The GZIP header is invalid.");
			}
			if (header[pos++] != (byte)0x8b) {
				throw new EngineException(102, "The GZIP header is invalid.");
			}
			if (header[pos++] != (byte)8) {
				throw new EngineException(102, "The GZIP header is invalid.");
			}
			// Seven more bytes cover the flags byte, the 4-byte modification time and the
			// extra-flags and OS bytes, which are skipped below.
			if (pos + 7 > header.Length) {
				return false;
			}
			int flags = header[pos++];
			// The top three flag bits are reserved, so a header with any of them set is rejected.
			if ((flags & 0xe0) != 0) {
				throw new EngineException(102, "The GZIP header is invalid.");
			}
			pos += 4;
			pos++;
			pos++;
			// FEXTRA: a little-endian 16-bit length followed by that many bytes. For example,
			// bytes 0x10 0x01 give 16 + (1 << 8) = 272 bytes to skip.
			if ((flags & 0x4) != 0) {
				if (pos + 2 > header.Length) {
					return false;
				}
				byte lowByte;
				byte highByte;
				int high;
				int extraLength;

				lowByte = header[pos++];
				if (lowByte == -1) {
					throw new EngineException(102, "The GZIP header is invalid.");
				}
				lowByte &= 0xff;
				highByte = header[pos++];
				if (highByte == -1) {
					throw new EngineException(102, "The GZIP header is invalid.");
				}
				high = highByte & 0xff;

				extraLength = lowByte + (high << 8);
				if (pos + extraLength > header.Length) {
					return false;
				}
				for (int i = 0; i < extraLength; i++) {
					pos++;
				}
			}
			// FNAME is a zero-terminated string; the loop stops just past the zero byte.
			if ((flags & 0x8) != 0) {
				while (pos < header.Length) {
					if (header[pos++] == 0) {
						break;
					}
				}
				if (pos >= header.Length) {
					return false;
				}
			}
			// FCOMMENT is also zero-terminated and is skipped the same way.
			if ((flags & 0x10) != 0) {
				while (pos < header.Length) {
					if (header[pos++] == 0) {
						break;
					}
				}
				if (pos >= header.Length) {
					return false;
				}
			}
			// FHCRC adds a 2-byte header checksum, which is skipped without being checked.
			if ((flags & 0x2) != 0) {
				if (pos + 2 > header.Length) {
					return false;
				}
				pos++;
				pos++;
			}
			// Whatever follows the header in the buffered bytes becomes this call's compressed
			// input. Both header buffers are cleared so later calls go straight to inflation.
			data = StringHelper.SubArray(header, pos, header.Length - pos);
			length = data.Length;
			offset = 0;
			gzipHeaderBuffer = null;
			zlibHeaderBuffer = null;
		}
		if (zlibHeaderBuffer != null) {
			zlibHeaderBuffer.Append(data, offset, length);
			if (zlibHeaderBuffer.GetLength() < 2) {
				return false;
			}
			int cmf = zlibHeaderBuffer.ByteAt(0) & 0xff;
			int flg = zlibHeaderBuffer.ByteAt(1) & 0xff;
			// A CMF of 120 with one of these four FLG values is treated as a zlib header and its
			// two bytes are dropped. Any other pair is passed through whole as raw deflate data.
			if ((cmf == 120) && ((flg == 1) || (flg == 94) || (flg == 156) || (flg == 218))) {
				data = zlibHeaderBuffer.ToArrayFrom(2);
			}
			else {
				data = zlibHeaderBuffer.ToArray();
			}
			length = data.Length;
			offset = 0;
			zlibHeaderBuffer = null;
		}
		count = 0;
		output.Clear();
		// With DeflateBuffer, the loop ends only when a read returns zero bytes, because
		// GetPendingLength reports zero only then; each read fills at most one 64 KB chunk.
		if (rawDeflate) {
			deflateBuffer.PrepareInput(data, offset, length);
			do {
				count = deflateBuffer.ReadDeflated(chunk, 0, chunk.Length);
				output.Append(chunk, 0, count);
			}
			while (deflateBuffer.GetPendingLength() > 0);
		}
		else {
			inflater.SetInput(data, offset, length);
			do {
				count = inflater.Inflate(chunk, 0, chunk.Length);
				output.Append(chunk, 0, count);
			}
			while (inflater.GetRemaining() > 0);
		}
		return true;
	}
        
	/// <summary>
	/// Returns the output's backing array, which may be longer than the decoded data, so it must be
	/// used together with GetDecodedLength.
	/// </summary>
	public byte[] GetDecodedBytes() {
		return output.GetBuffer();
	}
        
	public int GetDecodedLength() {
		return output.GetLength();
	}
        
	public byte[] GetDecodedCopy() {
		return output.ToArray();
	}
        
	public bool IsDecoded() {
		return decoded;
	}
        
	public void SetDecoded(bool value) {
		decoded = value;
	}
        
	public StreamAdapter GetDecodedStream() {
		return decodedStream;
	}

	/// <summary>
	/// Despite its name, this compresses. In streaming mode it returns a DecompressingStream that
	/// compresses lazily. Otherwise it compresses data followed by all of source into memory, using
	/// deflate when the encoding is "deflate" in any case and gzip for anything else, including
	/// null.
	/// </summary>
	public StreamAdapter CreateDecodedStream(byte[] data, StreamAdapter source, bool streaming) {
		decodedStream = null;
		if (streaming) {
			decodedStream = new DecompressingStream(encoding, data, source);
			return decodedStream;
		}
		else {

			MemoryBuffer buffer = new MemoryBuffer();
			System.IO.Stream compressor = null;
			if ((encoding != null) && encoding.Equals("deflate", System.StringComparison.OrdinalIgnoreCase)) {
				compressor = new System.IO.Compression.DeflateStream(StreamAdapter.AsStream(buffer), System.IO.Compression.CompressionMode.Compress);
			}
			else {
				compressor = new System.IO.Compression.GZipStream(StreamAdapter.AsStream(buffer), System.IO.Compression.CompressionMode.Compress);
			}
			if ((data != null) && (data.Length != 0)) {
				compressor.Write(data, 0, data.Length);
			}
			if (source != null) {
				int read = 0;
				byte[] block = new byte[4096];
				while ((read = source.Read(block, 0, block.Length)) > 0) {
					compressor.Write(block, 0, read);
				}
			}
			// Closing the compressor writes the final compressed block and trailer, so the buffer
			// is complete only after this line.
			compressor.Close();
			decodedStream = new ByteArrayStream(buffer.ToArray());
			return decodedStream;
		}
	}
}

/// <summary>
/// Presents the compressed form of a leading byte array followed by a source stream as a readable
/// stream. Compression happens on demand: each refill reads a block from the source, flushes the
/// compressor and hands out what it produced.
/// </summary>
internal class DecompressingStream : StreamAdapter {
	private StreamAdapter source;
	private MemoryBuffer buffer;
	private byte[] pending;
	private byte[] single;
	private int pendingLength;
	private int pendingOffset;
	private System.IO.Stream compressor;
	
	/// <summary>
	/// Any exception while setting up the compressor or writing data is swallowed. compressor may
	/// then be null, in which case FillBuffer produces nothing and reads return 0.
	/// </summary>
	public DecompressingStream(String encoding, byte[] data, StreamAdapter input) {
		buffer = new MemoryBuffer();
		pending = PdfConstants.EmptyBytes;
		single = new Byte[1];
		source = input;
		try {
			if ((encoding != null) && StringHelper.EqualsIgnoreCase(encoding, "deflate")) {
				compressor = new System.IO.Compression.DeflateStream(StreamAdapter.AsStream(buffer), System.IO.Compression.CompressionMode.Compress);
			}
			else {
				compressor = new System.IO.Compression.GZipStream(StreamAdapter.AsStream(buffer), System.IO.Compression.CompressionMode.Compress);
			}
			if ((data != null) && (data.Length != 0)) {
				compressor.Write(data, 0, data.Length);
			}
		}
		catch (Exception) {
		}
	}
    
	/// <summary>
	/// Returns -1 at end of stream, otherwise the byte as 0 to 255.
	/// </summary>
	public override int ReadByte() {
		if (Read(single) == 0) {
			return -1;
		}
		return single[0] & 0xff;
	}
    
	public override int Read(byte[] target) {
		return Read(target, 0, target.Length);
	}
    
	/// <summary>
	/// Blocks until count bytes have been copied or no more output can be produced. The result is
	/// below count only at end of stream.
	/// </summary>
	public override int Read(byte[] target, int offset, int count) {
		int total = 0;
		while (total < count) {
			if (BufferedCount() == 0) {
				FillBuffer();
			}
			if (BufferedCount() == 0) {
				break;
			}
			int step = System.Math.Min(count - total, BufferedCount());
			ArrayUtil.ArrayCopy(pending, pendingOffset, target, offset + total, step);
			total += step;
			pendingOffset += step;
		}
		return total;
	}
    
	/// <summary>
	/// Adds bytes already compressed and waiting to the source's own estimate; this is not an exact
	/// count of compressed bytes still to come.
	/// </summary>
	public override int Available() {
		int available = BufferedCount() + source.Available();
		if (available <= 0) {
			return 0;
		}
		return available;
	}
    
	/// <summary>
	/// Closes only the source; a compressor that has not finished yet is not closed here.
	/// </summary>
	public override void Close() {
		source.Close();
		source = null;
	}

	/// <summary>
	/// Keeps reading source blocks until the compressor yields output. When the source returns
	/// nothing and reports nothing available, it closes the compressor so the trailer is written
	/// and serves the remaining bytes. After that, compressor is null and later calls return with
	/// nothing buffered.
	/// </summary>
	private void FillBuffer() {
		pendingLength = 0;
		pendingOffset = 0;
		while (compressor != null) {
			byte[] block;
			int read;

			block = new byte[256 * 1024];
			read = source.Read(block, 0, block.Length);
			if (read > 0) {
				compressor.Write(block, 0, read);
				compressor.Flush();
				if (buffer.Size() > 0) {
					pending = buffer.ToArray();
					pendingLength = pending.Length;
					buffer.Reset();
				}
				if (BufferedCount() > 0) {
					break;
				}
			}
			else if (source.Available() == 0) {
				compressor.Flush();
				compressor.Close();
				compressor = null;
				byte[] rest = buffer.ToArray();
				if (rest.Length != 0) {
					pending = rest;
					pendingLength = rest.Length;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Bytes still unread in pending; zero means FillBuffer must run before the next copy.
	/// </summary>
	private int BufferedCount() {
		return pendingLength - pendingOffset;
	}
}

/// <summary>
/// Feeds pieces of compressed input to a DeflateStream by writing each piece into a shared
/// MemoryStream and rewinding over it, so the decompressor reads the new bytes next.
/// </summary>
internal class DeflateBuffer {
	private System.IO.Compression.DeflateStream inflateStream;
	private System.IO.MemoryStream input = new System.IO.MemoryStream();
	private int lastCount;

	public DeflateBuffer() {
		inflateStream = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
	}

	public void PrepareInput(byte[] data, int offset, int length) {
		input.Write(data, offset, length);
		// Steps back over the bytes just written. For example, at position 100, writing 50 bytes
		// moves to 150 and the seek returns to 100.
		input.Seek(-length, System.IO.SeekOrigin.Current);
		lastCount = length;
	}
        
	public int ReadDeflated(byte[] target, int offset, int count) {
		int read;
		read = inflateStream.Read(target, offset, count);
		lastCount = read;
		return read;
	}

	/// <summary>
	/// Returns zero only when the last read produced nothing. Otherwise it returns the full input
	/// length rather than the unread remainder, so callers use it only as a signal to keep reading.
	/// </summary>
	public int GetPendingLength() {
		if (lastCount == 0) {
			return 0;
		}
		return (int)input.Length;
	}
}

internal class FlagHolder2 {
	public bool enabled;
}

/// <summary>
/// Queues written bytes and sends them on a background thread as HTTP/1.1 chunked transfer coding
/// over the connection. Queue access is guarded by the shared monitor.
/// </summary>
internal class ChunkedWriteStream : StreamAdapter {
	private ObjectList chunks = new ObjectList();
	private long totalBytes;
	private Object monitor;
	private bool closed;
	private TcpConnection connection;
	private bool senderStarted;
	
	public ChunkedWriteStream(Object lockObject, TcpConnection target) {
		monitor = lockObject;
		connection = target;
	}
    
	/// <summary>
	/// Peeks at the first byte of the oldest queued chunk without removing it, and returns -1 when
	/// the queue is empty.
	/// </summary>
	public override int ReadByte() {
		if (chunks.Size() <= 0) {
			return -1;
		}
		return ((byte[]) chunks.ElementAt(0))[0];
	}
    
	/// <summary>
	/// Counts bytes queued but not yet sent; the count shrinks as SendLoop takes chunks.
	/// </summary>
	public long GetTotalBytes() {
		return totalBytes;
	}
    
	/// <summary>
	/// Each write copies its range, so the caller may reuse its buffer. The first write starts the
	/// sender thread.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count) {
		lock (monitor) {
			chunks.Add(StringHelper.SubArray(buffer, offset, count));
			totalBytes += count;
			SystemUtilities.NotifyAllWaiters(monitor);
		}
		if (!senderStarted) {
			senderStarted = true;
			(new System.Threading.Thread(SendLoop)).Start();
		}
	}
    
	public override void Close() {
		lock (monitor) {
			closed = true;
			SystemUtilities.NotifyAllWaiters(monitor);
		}
	}

	/// <summary>
	/// Sends each chunk while holding the monitor, so writers wait during a send. A 300-byte chunk
	/// goes out as 300 in hex followed by CRLF, the 300 bytes, then CRLF. When the queue is empty,
	/// the thread waits 20 ms and checks again until Close sets closed.
	/// </summary>
	private void SendLoop() {
		while (!closed) {
			lock (monitor) {
				if (chunks.Size() > 0) {
					byte[] chunk = (byte[]) chunks.ElementAt(0);
					chunks.RemoveElementAt(0);
					totalBytes -= chunk.Length;
					byte[] sizeLine = StringHelper.GetAsciiBytes(StringHelper.ToHexString(chunk.Length) + "\r\n");
					connection.SendWithMode(sizeLine, 0, sizeLine.Length, 1);
					connection.SendWithMode(chunk, 0, chunk.Length, 2);
					connection.SendWithMode(PdfConstants.CrlfBytes, 0, 2, 1);
				}
				else {
					SystemUtilities.WaitOnMonitorWithTimeout(monitor, 20);
				}
			}
		}
	}
}

/// <summary>
/// Buffers data between a writer and a reader, with an 8 MiB limit. A pump thread drives the
/// connection while there is room, and Write waits whenever the buffered total is over the limit.
/// </summary>
internal class BufferedPipeStream : StreamAdapter {
	private const int MaxBufferedBytes = 8 * 1024 * 1024;
	private ObjectList chunks = new ObjectList();
	private long bufferedBytes;
	private Object monitor;
	private bool closed;
	private TcpConnection connection;
	private bool pumpStarted;

	public BufferedPipeStream(Object lockObject, TcpConnection source) {
		monitor = lockObject;
		connection = source;
	}
       
	public override void WriteByte(int value) {
		Write(new byte[] {(byte) (value & 0xff)}, 0, 1);
	}
        
	/// <summary>
	/// Copies the range and wakes waiting readers, then waits in 20 ms slices while more than 8 MiB
	/// is buffered, until Read consumes enough.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count) {
		lock (monitor) {
			chunks.Add(StringHelper.SubArray(buffer, offset, count));
			bufferedBytes += count;
			SystemUtilities.NotifyAllWaiters(monitor);
			while (bufferedBytes > MaxBufferedBytes) {
				SystemUtilities.WaitOnMonitorWithTimeout(monitor, 20);
			}
		}
	}
        
	public long GetBufferedBytes() {
		return bufferedBytes;
	}

	/// <summary>
	/// The first read starts the pump thread. Then it waits until count bytes are copied or the
	/// stream is closed, driving the connection whenever the queue is empty. With count 10 and
	/// queued chunks of 6 and 8 bytes, it takes all 6, then 4 of the 8, and puts the other 4 back
	/// at the head.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count) {
		int total = 0;
		if (!pumpStarted) {
			pumpStarted = true;
			(new System.Threading.Thread(PumpLoop)).Start();
		}
		lock (monitor) {
			while (!closed && (total < count)) {
				if (chunks.Size() > 0) {
					byte[] chunk = (byte[]) chunks.ElementAt(0);
					int wanted = count - total;
					if (chunk.Length <= wanted) {
						chunks.RemoveElementAt(0);
						ArrayUtil.ArrayCopy(chunk, 0, buffer, offset, chunk.Length);
						total += chunk.Length;
						offset += chunk.Length;
					}
					else {
						ArrayUtil.ArrayCopy(chunk, 0, buffer, offset, wanted);
						total += wanted;
						offset += wanted;
						chunks.InsertElementAt(StringHelper.SubArray(chunk, wanted, chunk.Length - wanted), 0);
					}
				}
				else {
					SystemUtilities.WaitOnMonitorWithTimeout(monitor, 20);
					connection.ProcessNow();
				}
			}
			// The buffered total is lowered once, after copying, by everything taken in this call.
			bufferedBytes -= total;
		}
		return total;
	}
    
	public override void Close() {
		lock (monitor) {
			closed = true;
			SystemUtilities.NotifyAllWaiters(monitor);
		}
	}

	/// <summary>
	/// Runs until Close. It processes the connection only while the buffer is under its limit, and
	/// waits 20 ms between rounds.
	/// </summary>
	private void PumpLoop() {
		while (!closed) {
			lock (monitor) {
				if (bufferedBytes < MaxBufferedBytes) {
					connection.ProcessNow();
				}
				SystemUtilities.WaitOnMonitorWithTimeout(monitor, 20);
			}
		}
	}
}

/// <summary>
/// Base HTTP/2 frame: a 24-bit payload length, a type byte, a flags byte and a 32-bit stream id,
/// followed by the payload. The constants are the frame type and error code numbers of the HTTP/2
/// protocol.
/// </summary>
internal class Http2Frame {

	public const int DataFrameType = 0;
	public const int HeadersFrameType = 1;
	public const int PriorityFrameType = 2;
	public const int RstStreamFrameType = 3;
	public const int SettingsFrameType = 4;
	public const int PushPromiseFrameType = 5;
	public const int PingFrameType = 6;
	public const int GoAwayFrameType = 7;
	public const int WindowUpdateFrameType = 8;
	public const int ContinuationFrameType = 9;
	public const int HighestFrameType = 0x9;
	public const int WindowUpdateType = 0x8;
	public const int SettingsType = 0x4;
	public const int NoError = 0;
	public const int ProtocolError = 1;
	public const int InternalError = 2;
	public const int FlowControlError = 3;
	public const int SettingsTimeout = 4;
	public const int StreamClosed = 5;
	public const int FrameSizeError = 6;
	public const int RefusedStream = 7;
	public const int Cancel = 8;
	public const int CompressionError = 9;
	public const int ConnectError = 10;
	public const int EnhanceYourCalm = 11;
	public const int InadequateSecurity = 12;
	public const int Http11Required = 13;
	public const string ConnectionPreface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";
	private int payloadLength;
	private int frameType;
	private int flags;
	private int streamId;
	private byte[] payload;

	public int GetPayloadLength() {
		return payloadLength;
	}

	public int GetFrameType() {
		return frameType;
	}

	public int GetFlags() {
		return flags;
	}

	public int GetStreamId() {
		return streamId;
	}

	public byte[] GetPayload() {
		return payload;
	}
        
	public void SetFrameType(int value) {
		frameType = value;
	}
        
	public void SetFlags(int value) {
		flags = value;
	}
        
	public void SetStreamId(int value) {
		streamId = value;
	}
        
	public void SetPayload(byte[] value) {
		payload = value;
	}
        
	/// <summary>
	/// Writes a zero length first and fills it in after the payload is known. A frame with no
	/// payload serializes to just the 9 header bytes.
	/// </summary>
	public virtual byte[] Serialize() {
		PacketBuffer buffer = new PacketBuffer();
		buffer.WriteInt24(0);
		buffer.AppendByte((byte) frameType);
		buffer.AppendByte((byte) flags);
		buffer.WriteInt32(streamId);
		if (payload != null) {
			buffer.WriteBytes(payload);
		}
		buffer.SetInt24(0, payload == null ? 0 : payload.Length);
		return buffer.ToArray();
	}
    
	/// <summary>
	/// Reads the stream id as all 32 bits and takes exactly payloadLength bytes as the payload.
	/// </summary>
	public virtual void Deserialize(byte[] data) {
		PacketBuffer reader = new PacketBuffer(data);
		payloadLength = reader.ReadInt24();
		frameType = reader.ReadByte() & 0xff;
		flags = reader.ReadByte() & 0xff;
		streamId = reader.ReadInt32();
		payload = reader.ReadBytes(payloadLength);
	}
}

internal class Http2DataFrame : Http2Frame {
	public const int EndStreamFlag = 0x1;
	public const int PaddedFlag = 0x8;
	private int padLength;
	private byte[] data;

	public void SetPadLength(int value) {
		padLength = value;
	}
       
	public void SetData(byte[] value) {
		data = value;
	}
        
	public void SetDataRange(byte[] source, int offset, int length) {
		data = new byte[length];
		if (length > 0) {
			ArrayUtil.ArrayCopy(source, offset, data, 0, length);
		}
	}
    
	public int GetPadLength() {
		return padLength;
	}
   
	public byte[] GetData() {
		return data;
	}
    
	public bool IsEndStream() {
		return (GetFlags() & 0x1) == 0x1;
	}
    
	public void SetEndStream() {
		SetFlags(GetFlags() | 0x1);
	}
    
	/// <summary>
	/// The payload is an optional pad-length byte, then the data, then that many zero bytes;
	/// padding also sets the PADDED flag. The frame type is forced to 0 before the header is built.
	/// </summary>
	public override byte[] Serialize() {
		PacketBuffer buffer = new PacketBuffer();
		if (padLength > 0) {
			buffer.AppendByte((byte) padLength);
			SetFlags(GetFlags() | 0x8);
		}
		buffer.WriteBytes(data);
		if (padLength > 0) {
			buffer.WriteBytes(new byte[padLength]);
		}
		SetFrameType(0);
		SetPayload(buffer.ToArray());
		return base.Serialize();
	}
    
	/// <summary>
	/// With PADDED set, the data length is the payload length minus the pad-length byte and the
	/// padding. A payload of 20 with padding 5 leaves 14 data bytes.
	/// </summary>
	public override void Deserialize(byte[] frame) {
		base.Deserialize(frame);
		PacketBuffer reader = new PacketBuffer(GetPayload());
		int dataLength = GetPayloadLength();
		if ((GetFlags() & 0x8) == 0x8) {
			padLength = reader.ReadByte() & 0xff;
			dataLength = dataLength - 1 - padLength;
			if (GetPadLength() >= GetPayloadLength()) {
				throw new EngineException(1, "PROTOCOL_ERROR: Receive Data Frame with PadLength " + GetPadLength() + " more than dataLen " + dataLength + ".");
			}
		}
		data = reader.ReadBytes(dataLength);
	}
}

/// <summary>
/// HEADERS frame whose header block is HPACK-encoded from the owning stream's request headers
/// against the session's encoding table. It also parses incoming blocks into HeaderField lists.
/// </summary>
internal class Http2HeadersFrame : Http2Frame {
	public const int EndStreamFlag = 0x1;
	public const int EndHeadersFlag = 0x4;
	public const int PaddedFlag = 0x8;
	public const int PriorityFlag = 0x20;
	public const int IndexedFieldBit = 0x80;
	public const int LiteralFieldBit = 0x80;
	public const int IncrementalIndexBit = 0x40;
	public const int SizeUpdateBit = 0x20;
	public const int NeverIndexBit = 0x10;
	public const int IndexPrefixMask = 0xf;
	public const int ZeroValue = 0x0;
	/// <summary>
	/// Defaults to true. Serialize passes this field to EncodeHeaders, where it selects Huffman
	/// coding for literal strings.
	/// </summary>
	private bool endStream = true;
	private int padLength;
	private int weight;
	private int streamDependency;
	private ObjectList headers = new ObjectList();
	private CryptoContext stream;

	public void SetEndStream(bool value) {
		endStream = value;
	}
        
	public void SetPadLength(int value) {
		padLength = value;
	}
        
	public void SetWeight(int value) {
		weight = value;
	}
        
	public void SetStreamDependency(int value) {
		streamDependency = value;
	}
        
	public bool IsEndStream() {
		return endStream;
	}
        
	public int GetPadLength() {
		return padLength;
	}
        
	public int GetWeight() {
		return weight;
	}
        
	public int GetStreamDependency() {
		return streamDependency;
	}
        
	public ObjectList GetHeaders() {
		return headers;
	}
   
	public bool HasEndStreamFlag() {
		return (GetFlags() & 1) == 1;
	}
    
	public bool HasEndHeadersFlag() {
		return (GetFlags() & 4) == 4;
	}
    
	public bool HasPriorityFlag() {
		return (GetFlags() & 32) == 32;
	}
    
	public void SetEndStreamFlag() {
		SetFlags(GetFlags() | 1);
	}
    
	public void SetEndHeadersFlag() {
		SetFlags(GetFlags() | 4);
	}
    
	public void SetPriorityFlag() {
		SetFlags(GetFlags() | 32);
	}

	public Http2HeadersFrame(CryptoContext owner) {
		stream = owner;
	}

	/// <summary>
	/// A name counts as connection-specific if it matches a ConnectionHeaders entry, or if it is
	/// "te" with any value other than "trailers"; all comparisons ignore case.
	/// </summary>
	public static bool IsConnectionHeader(string name, string value) {
		for (int i = 0; i < ConnectionHeaders.Length; i++) {
			if (StringHelper.EqualsIgnoreCase(name, ConnectionHeaders[i])) {
				return true;
			}
			if (StringHelper.EqualsIgnoreCase(name, "te") && !StringHelper.EqualsIgnoreCase(value, "trailers")) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Priority fields are written only when the PRIORITY flag is already set; padding sets the
	/// PADDED flag itself.
	/// </summary>
	public override byte[] Serialize() {
		PacketBuffer buffer = new PacketBuffer();
		if (padLength > 0) {
			buffer.WriteByte(padLength);
			SetFlags(GetFlags() | 0x8);
		}
		if (HasPriorityFlag()) {
			buffer.WriteInt32(streamDependency);
			buffer.WriteByte(weight);
		}
		byte[] block = EncodeHeaders(endStream, stream.requestHeaders, stream.GetSession().GetEncodeTable(), stream.GetSession().GetConnectionOptions());
		buffer.WriteBytes(block);
		if (padLength > 0) {
			buffer.WriteBytes(new byte[padLength]);
		}
		SetFrameType(1);
		SetPayload(buffer.ToArray());
		return base.Serialize();
	}
    
	/// <summary>
	/// The padding bytes at the end of the payload are excluded by passing a shortened length to
	/// DecodeHeaders.
	/// </summary>
	public override void Deserialize(byte[] frame) {
		base.Deserialize(frame);
		PacketBuffer reader = new PacketBuffer(GetPayload());
		if ((GetFlags() & 0x8) == 0x8) {
			padLength = reader.ReadByte() & 0xff;
			if (padLength >= GetPayloadLength()) {
				throw new EngineException(1, "PROTOCOL_ERROR: Received HeadersFrame has padLength greater than dataLength");
			}
		}
		if (HasPriorityFlag()) {
			streamDependency = reader.ReadInt32();
			weight = reader.ReadByte() & 0xff;
		}
		byte[] block = reader.ReadRemaining();
		headers = DecodeHeaders(block, 0, block.Length - padLength, stream);
	}

	/// <summary>
	/// HPACK integer with a prefixBits-bit prefix. Values below the prefix maximum fit in one byte.
	/// Otherwise the maximum is written, then the rest in 7-bit groups, lowest first, with the top
	/// bit marking continuation. For example, 1337 with 5 bits gives 31, 154, 10. The caller ORs
	/// any pattern bits into the first byte.
	/// </summary>
	public static byte[] EncodeInteger(int value, int prefixBits) {
		ByteBuffer bytes = new ByteBuffer();
		int max = ((1 << prefixBits) - 1);
		if (value < max) {
			bytes.Append((byte) (value & 0xff));
		}
		else {
			bytes.Append((byte) (max & 0xff));
			value -= max;
			for (; value >= 0x80; value /=  0x80) {
				bytes.Append((byte) (value % 0x80 + 0x80 & 0xff));
			}
			bytes.Append((byte) (value & 0xff));
		}
		return bytes.ToArray();
	}

	/// <summary>
	/// The reverse of EncodeInteger: it masks the prefix, then adds 7-bit groups at growing shifts.
	/// 31, 154, 10 with 5 bits gives 31 + 26 + (10 &lt;&lt; 7) = 1337. Shifts above 28 or sums
	/// beyond int.MaxValue raise a compression error.
	/// </summary>
	public static int DecodeInteger(PacketBuffer reader, int prefixBits) {
		int max = ((1 << prefixBits) - 1);
		int value = reader.ReadByte() & 0xff & max;
		if (value < max) {
			return value;
		}
		int shift = 0;
		do {
			int next = reader.ReadByte() & 0xff;
			long increment = (long) (next & 0x7f) << shift;
			if ((shift > 28) || ((long) value + increment > int.MaxValue)) {
				throw new EngineException(Http2Frame.CompressionError, "COMPRESSION_ERROR: Encoded integer exceeds the supported range.");
			}
			value +=  (int) increment;
			shift +=  7;
			if ((next & 0x80) != 0x80) {
				break;
			}
		}
		while (true);
		return value;
	}

	/// <summary>
	/// Encodes each field in turn. A full table match becomes an indexed field. Otherwise the name
	/// is written as a table index or as a literal, the value always as a literal, and
	/// non-sensitive fields are added to the table, which is then trimmed to 4096. Sensitive names
	/// come from the comma-separated options string.
	/// </summary>
	public static byte[] EncodeHeaders(bool useHuffman, ObjectList fields, StaticTable table, string options) {
		string[] sensitiveNames = (options.Length > 0 ? StringHelper.Split(options, ",", true) : new string[0]);
		PacketBuffer output = new PacketBuffer();
		for (int i = 0; i < fields.Count; i++) {
			bool sensitive = false;
			string name = ((HeaderField) fields[i]).GetName().ToLower(System.Globalization.CultureInfo.InvariantCulture);
			string value = ((HeaderField) fields[i]).GetValue();
			for (int j = 0; j < sensitiveNames.Length; j++) {
				if (StringHelper.EqualsIgnoreCase(name, sensitiveNames[j])) {
					sensitive = true;
					break;
				}
			}
			// FindEntry and FindNameIndex return -1 when nothing matches, which selects the
			// literal branches.
			int index = table.FindEntry(new HeaderField(name, value));
			if (index != -1) {
				byte[] indexed = EncodeInteger(index, 7);
				indexed[0] |= (byte) 0x80;
				output.WriteBytes(indexed);
			}
			else {
				index = table.FindNameIndex(name);
				if (index != -1) {
					byte[] prefix = null;
					// Sensitive fields use the 4-bit-prefix form with the top nibble cleared, and
					// are never added to the table.
					if (sensitive) {
						prefix = EncodeInteger(index, 4);
						prefix[0] &= IndexPrefixMask;
					}
					else {
						prefix = EncodeInteger(index, 6);
						prefix[0] |= IncrementalIndexBit;
					}
					output.WriteBytes(prefix);
				}
				else {
					if (sensitive) {
						output.AppendByte(ZeroValue);
					}
					else {
						output.AppendByte(IncrementalIndexBit);
					}
					// In a Huffman literal the top bit of the length byte is set, and the length
					// counts encoded bytes, not characters.
					if (useHuffman) {
						byte[] encodedName = BitCodec.Encode(name);
						int encodedLength = encodedName.Length;
						byte[] lengthPrefix = EncodeInteger(encodedLength, 7);
						lengthPrefix[0] |= (byte) 0x80;
						output.WriteBytes(lengthPrefix);
						output.WriteRange(encodedName, 0, encodedLength);
					}
					else {
						byte[] nameLength = EncodeInteger(name.Length, 7);
						output.WriteBytes(nameLength);
						output.WriteBytes(StringHelper.GetBytes(name));
					}
				}
				if (useHuffman) {
					byte[] encodedValue = BitCodec.Encode(value);
					int valueLength = encodedValue.Length;
					byte[] valuePrefix = EncodeInteger(valueLength, 7);
					valuePrefix[0] |= (byte) 0x80;
					output.WriteBytes(valuePrefix);
					output.WriteRange(encodedValue, 0, valueLength);
				}
				else {
					byte[] valueLengthPrefix = EncodeInteger(value.Length, 7);
					output.WriteBytes(valueLengthPrefix);
					output.WriteBytes(StringHelper.GetBytes(value));
				}
				if (!sensitive) {
					table.AddEntry(name, value);
					table.Evict(4096);
				}
			}
		}
		return output.ToArray();
	}

	/// <summary>
	/// The Huffman flag is read from the byte before DecodeInteger consumes it, because
	/// DecodeInteger masks that bit away.
	/// </summary>
	private static string ReadString(PacketBuffer reader) {
		bool huffman = (reader.GetByte(reader.GetPosition()) & 0x80) == 0x80;
		int length = DecodeInteger(reader, 7);
		if (huffman) {
			return BitCodec.Decode(reader.ReadBytes(length));
		}
		else {
			return StringHelper.GetString(reader.ReadBytes(length));
		}
	}

	/// <summary>
	/// Reads representations until the reader reaches length. The first byte selects the form:
	/// indexed (1xxxxxxx), literal with incremental indexing (01xxxxxx), never indexed (0001xxxx),
	/// literal without indexing (0000xxxx), or table size update (001xxxxx). A prefix index of zero
	/// means a literal name follows.
	/// </summary>
	public static ObjectList DecodeHeaders(byte[] data, int offset, int length, CryptoContext owner) {
		StaticTable table = owner.GetSession().GetDecodeTable();
		ObjectList result = new ObjectList();
		PacketBuffer reader = new PacketBuffer(data);
		while (reader.GetPosition() + offset < length) {
			int index = 0;
			string name = "";
			string value = "";
			int first = reader.GetByte(reader.GetPosition());
			if ((first & 0x80) == 0x80) {
				index = DecodeInteger(reader, 7);
				name = table.GetEntry(index).GetName();
				value = table.GetEntry(index).GetValue();
			}
			else if ((first & IncrementalIndexBit) == IncrementalIndexBit) {
				if (first != IncrementalIndexBit) {
					index = DecodeInteger(reader, 6);
					name = table.GetEntry(index).GetName();
				}
				else {
					reader.ReadByte();
					name = ReadString(reader);
				}
				value = ReadString(reader);
				// Only the incremental-indexing form changes the decoding table, which is then
				// trimmed to the session's current header table size.
				table.AddEntry(name, value);
				table.Evict(owner.GetSession().GetHeaderTableSize());
			}
			else if ((first & 0xf0) == NeverIndexBit) {
				if (first != NeverIndexBit) {
					index = DecodeInteger(reader, 4);
					name = table.GetEntry(index).GetName();
				}
				else {
					reader.ReadByte();
					name = ReadString(reader);
				}
				value = ReadString(reader);
			}
			else if ((first & IndexPrefixMask)  == first) {
				if (first != 0) {
					index = DecodeInteger(reader, 4);
					name = table.GetEntry(index).GetName();
				}
				else {
					reader.ReadByte();
					name = ReadString(reader);
				}
				value = ReadString(reader);
			}
			else if ((first & SizeUpdateBit) == SizeUpdateBit) {
				int size = DecodeInteger(reader, 5);
				if (size > Http2Session.DefaultHeaderTableSize) {
					throw new EngineException(Http2Frame.CompressionError, "COMPRESSION_ERROR: Dynamic table size update " + size + " exceeds SETTINGS_HEADER_TABLE_SIZE " + Http2Session.DefaultHeaderTableSize + ".");
				}
				owner.GetSession().SetHeaderTableSize(size);
				table.Evict(size);
				owner.GetSession().LogMessage("HTTP/2 Headers frame received. SETTINGS_HEADER_TABLE_SIZE : " + size + ".", "Info");
				continue;
			}

			result.Add(new HeaderField(name, value));
		}
		return result;
	}

	/// <summary>
	/// Names IsConnectionHeader always treats as connection-specific.
	/// </summary>
	private static string[] ConnectionHeaders = {
		"connection", "keep-alive", "proxy-connection", "transfer-encoding", "upgrade" };
}

/// <summary>
/// PRIORITY frame: its payload is the 32-bit stream dependency followed by a one-byte weight, 5
/// bytes in all.
/// </summary>
internal class Http2PriorityFrame : Http2Frame {
	private int streamDependency;
	private int weight;

	public void SetStreamDependency(int value) {
		streamDependency = value;
	}
        
	public void SetWeight(int value) {
		weight = value;
	}
	    
	public int GetStreamDependency() {
		return streamDependency;
	}
        
	public int GetWeight() {
		return weight;
	}
    
	public override byte[] Serialize() {
		PacketBuffer buffer = new PacketBuffer();
		buffer.WriteInt32(streamDependency);
		buffer.AppendByte((byte) weight);
		SetFrameType(2);
		SetPayload(buffer.ToArray());
		return base.Serialize();
	}
    
	/// <summary>
	/// The dependency is read as all 32 bits, so any exclusive bit stays in streamDependency.
	/// </summary>
	public override void Deserialize(byte[] frame) {
		base.Deserialize(frame);
		PacketBuffer reader = new PacketBuffer(GetPayload());
		streamDependency = reader.ReadInt32();
		weight = reader.ReadByte() & 0xff;
	}
}
}
