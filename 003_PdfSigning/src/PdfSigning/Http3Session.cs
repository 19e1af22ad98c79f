/*
 * Runs an HTTP/3 client session over the QUIC host base class and reports results back to an
 * owning HttpConnection. The constructor applies keep-alive, the "h3" application protocol and a
 * zero close delay, then resets state. InitializeStreamsAsync connects and opens three
 * unidirectional streams: control, QPACK encoder and QPACK decoder. A request goes through
 * BuildRequestHeadersAsync, RegisterRequestStream, SendRequestHeadersAsync and optionally
 * SendBodyAsync. Incoming bytes enter through OnStreamDataAsync, which buffers them per stream and
 * routes them to the QPACK codec or to ProcessFrameAsync, and that method dispatches header, data
 * and completion events to the connection. Stream ids, per-stream buffers and the codec are shared
 * state that ResetState discards.
 */
namespace PdfSigning {
using System;
using System.Collections;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using App.Core;


internal class Http3Session : ConnectionHost {
	// QUIC Stream Type
	private const int ControlStreamType = 0x00;
	private const int PushStreamType = 0x01;
	private const int EncoderStreamType = 0x02;
	private const int DecoderStreamType = 0x03;
	/// <summary>
	/// Equal to 0x100, the same code CloseRequestStreamAsync aborts with; AbortWithErrorAsync does
	/// not record it as an error.
	/// </summary>
	private const int H3NoError = 256;

	private HttpConnection _connection;
	private QpackCodec _qpack;

	private bool _verboseLogging = false;

	/// <summary>
	/// Stream ids stay -1 until the stream is opened locally or identified from the peer's first
	/// byte; GetStreamName and OnStreamDataAsync compare incoming ids against these fields.
	/// </summary>
	private long _ourControlStreamId = -1;
	private long _peerControlStreamId = -1;

	private long _ourEncoderStreamId = -1;
	private long _peerEncoderStreamId = -1;

	private long _ourDecoderStreamId = -1;
	private long _peerDecoderStreamId = -1;

	/// <summary>
	/// Maps a peer push stream id to the push id read after its type byte.
	/// </summary>
	private Hashtable _pushStreams = new Hashtable();

	private long _maxHeaderListSize = 2147483647;

	/// <summary>
	/// These QPACK limits are advertised in our SETTINGS frame and also applied to the local side
	/// of the codec.
	/// </summary>
	private long _qpackMaxTableCapacity = 1048576;//1MB
	private long _qpackBlockedStreams = 10;
	private long _peerMaxFieldSectionSize = -1;

	/// <summary>
	/// Holds the decoded fields of the latest PUSH_PROMISE and is cleared before each one.
	/// </summary>
	private ObjectList _pushHeaders = new ObjectList();
	/// <summary>
	/// One PacketBuffer per stream, created on first data and removed in OnStreamClosed.
	/// </summary>
	private Hashtable _streamBuffers = new Hashtable();
	/// <summary>
	/// Used as a set: both key and value are the bidirectional request stream id.
	/// </summary>
	private Hashtable _requestStreams = new Hashtable();


	/// <summary>
	/// ApplyConnectionSettings runs synchronously here, so the session has a fresh QPACK codec
	/// before any stream is opened.
	/// </summary>
	public Http3Session(HttpConnection a) : base(null, a.GetSyncRoot()) {
		_connection = a;

		ApplyConnectionSettings();
	}

	public long GetMaxHeaderListSize() {
		return _maxHeaderListSize;
	}

	public void SetMaxHeaderListSize(long a) {
		_maxHeaderListSize = a;
	}

	public bool GetVerboseLogging() {
		return _verboseLogging;
	}

	public void SetVerboseLogging(bool a) {
		_verboseLogging = a;
	}

	/// <summary>
	/// True opens the session, false closes the connection.
	/// </summary>
	public async Task StartAsync(bool a) {
		if (a) {
			await InitializeStreamsAsync();
		} else {
			await ShutdownAsync();
		}

	}

	/// <summary>
	/// State is reset before connecting so ids and buffers from an earlier connection can't match
	/// new streams. The control stream is opened first so SETTINGS goes out ahead of any request.
	/// </summary>
	public async Task InitializeStreamsAsync() {
		ResetState();

		await ProcessConfigNameAsync("ConnectionTimeout=" + _connection.GetRetryCount());
		TimeoutCount = _connection.GetTimeout();
		await ConnectAsync(_connection.GetRemoteHost(), _connection.GetRemotePort());

		_ourControlStreamId = OpenUniStream();
		ObjectList h = new ObjectList();
		SettingsFrame2 s = new SettingsFrame2();
		s.SetQpackMaxTableCapacity(_qpackMaxTableCapacity);
		s.SetQpackMaxBlockedStreams(_qpackBlockedStreams);
		h.Add(s);
		// A MAX_PUSH_ID frame is added only when the header list size is positive, and it carries
		// that same value.
		if (GetMaxHeaderListSize() > 0) {
			MaxPushIdFrame w = new MaxPushIdFrame();
			w.SetMaxPushId(GetMaxHeaderListSize());
			h.Add(w);
		}
		// The stream-type byte precedes the frames in the same write, and the stream is left open.
		await SendFramesAsync(_ourControlStreamId, h, ControlStreamType, false);

		_ourEncoderStreamId = OpenUniStream();
		// Encoder and decoder streams get only their type byte now; QPACK instructions are written
		// later by request sending and frame processing.
		await _UB(_ourEncoderStreamId, new byte[] { EncoderStreamType }, 0, 1);

		_ourDecoderStreamId = OpenUniStream();
		await _UB(_ourDecoderStreamId, new byte[] { DecoderStreamType }, 0, 1);

		LogMessage(3, "Open Our Encoder Stream(id=" + _ourEncoderStreamId + ")", "Info");
		LogMessage(3, "Open Our Decoder Stream(id=" + _ourDecoderStreamId + ")", "Info");

		// The first argument true sets our side's limits; the SETTINGS case in ProcessFrameAsync
		// passes false with the peer's values.
		_qpack.SetLimits(true, _qpackMaxTableCapacity, _qpackBlockedStreams);
	}

	public async Task ShutdownAsync() {
		await CloseConnectionAsync();
	}

	/// <summary>
	/// Builds a flat list alternating name and value, scheme in a, method in b, path in c. The port
	/// is appended to :authority only when it differs from the scheme's default: scheme "https"
	/// with port 8443 gives "host:8443", port 443 gives "host".
	/// </summary>
	public async Task<ObjectList> BuildRequestHeadersAsync(string a, string b, string c) {
		ObjectList h = new ObjectList();
		h.Add(":method");
		h.Add(b.ToUpper(CultureInfo.InvariantCulture));
		h.Add(":scheme");
		h.Add(a);
		h.Add(":path");
		h.Add(c);
		h.Add(":authority");

		int d = a.ToLower(CultureInfo.InvariantCulture).Equals("https") ? 443 : 80;
		h.Add(_connection.GetPath2() + (_connection.GetPort() != d ? ":" + _connection.GetPort() : ""));

		foreach (string f in StringUtil.Split(await _connection.ReadStringLimitAsync(b, false), "\r\n")) {
			// Splitting at the first colon keeps colons in values: "X: a:b" yields name "X" and
			// value "a:b". Lines without a colon are skipped.
			int j = f.IndexOf(":", StringComparison.Ordinal);
			if (j >= 0) {
				string k = StringUtil.SubstringRange(f, 0, j).Trim();
				string l = StringUtil.SubstringFrom(f, j + 1).Trim();
				// Host and Connection lines are left out, since :authority already carries the
				// host.
				if (StringUtil._H5A(k, "Host")
					|| StringUtil._H5A(k, "Connection")) {
					continue;
				}
				h.Add(k);
				h.Add(l);
			}
		}

		return h;
	}

	/// <summary>
	/// Recording the id makes OnStreamDataAsync parse replies on this stream as frames.
	/// </summary>
	public long RegisterRequestStream() {
		long a = OpenBidiStream();
		CoreUtilities.SyncSet(_requestStreams, a, a);

		return a;
	}

	/// <summary>
	/// EncodeFieldSection writes the header block into f and any encoder-stream instructions into
	/// g. The instructions are sent before the HEADERS frame so the peer has the table entries it
	/// needs to decode. c sets end-of-stream on the HEADERS write.
	/// </summary>
	public async Task SendRequestHeadersAsync(long a, ObjectList b, bool c) {
		TlsBuffer f = new TlsBuffer();
		TlsBuffer g = new TlsBuffer();

		_qpack.EncodeFieldSection(b, g, f);
		if (g.GetDataLength() > 0) {
			await _UB(_ourEncoderStreamId, g.ToByteArray(), 0, g.GetDataLength());
		}

		HeadersFrame e = new HeadersFrame();
		e.SetData(f.ToByteArray());
		LogMessage(3, "==> stream id: " + a + ", frame: " + e, "Frame");
		PacketBuffer d = new PacketBuffer();
		e.WriteTo(d);
		await WriteStreamAsync(a, d.ToByteArray(), 0, d.GetDataLength(), c);
	}

	/// <summary>
	/// c decides whether the input stream b is closed afterwards; any failure is rethrown as
	/// PdfException with code 0x97.
	/// </summary>
	public async Task SendBodyAsync(long a, ByteStream b, bool c) {
		_connection.LogDebug2("Sending Body", "Info");
		try {
			int d = 0;
			byte[] buffer = null;

			buffer = new byte[1024 * 1024 * 5];

			// Data is read in 5 MB blocks, each sent as a DATA frame without the end-of-stream
			// flag. Once a read returns zero, the flag is sent on its own, so every body ends it.
			while ((d = (await b._GvG(buffer, 0, buffer.Length))) > 0) {
				// At log level 3 or more each chunk is also written to the log.
				if (_connection.GetLogLevel() >= 3) {
					_connection.LogWarning(StringUtil.Latin1Text(StringUtil.EncodeRangeCased(8, buffer, 0, d, true)), "RequestBody");
				}

				DataFrame2 f = new DataFrame2();
				// A full block is passed as is; a short last block is copied so the frame carries
				// exactly d bytes.
				f.SetData(d == buffer.Length ? buffer : StringUtil.CopyRange(buffer, 0, d));
				// -1 means no stream-type byte is written before the frame.
				await SendFrameAsync(a, f, -1, false);
			}
			await WriteStreamAsync(a, new byte[0], 0, 0, true);
			buffer = null;
		} catch (Exception ex) {
			string i = "Failed to send body: " + PdfException.GetMessage(ex);
			throw new PdfException(ex, 0x97, i);
		} finally {
			if (c) {
				try {
					b.Close();
				} catch (IOException) { }
			}
			_connection.LogDebug2("Finished sending body", "Info");
		}
	}

	/// <summary>
	/// Aborts with code 0x100, then forgets the stream so its later data is no longer parsed as
	/// frames.
	/// </summary>
	public async Task CloseRequestStreamAsync(long a) {
		await AbortStreamAsync(a, ((long)0x100));
		_requestStreams.Remove(a);
	}



	/// <summary>
	/// Blocks on each async configuration call through WaitResult before resetting state.
	/// </summary>
	public void ApplyConnectionSettings() {
		AsyncResultHelper.WaitResult(ProcessConfigNameAsync("KeepAlive=true"));
		SetApplicationProtocol("h3");
		AsyncResultHelper.WaitResult(ProcessConfigNameAsync("MaxCloseDelay=0"));

		ResetState();
	}

	public void Release() {
		_connection = null;
	}


	/// <summary>
	/// A new QpackCodec drops any dynamic-table state from a previous connection. Verbose logging
	/// passes the connection's log level to _dh, otherwise 0.
	/// </summary>
	private void ResetState() {
		_qpack = new QpackCodec(this);

		_dh(_verboseLogging ? _connection.GetLogLevel() : 0);

		SetQuicVersion((int)_qlogLevel);

		_ourControlStreamId = -1;
		_peerControlStreamId = -1;

		_ourEncoderStreamId = -1;
		_peerEncoderStreamId = -1;

		_ourDecoderStreamId = -1;
		_peerDecoderStreamId = -1;

		_pushStreams.Clear();
		_streamBuffers.Clear();
		_requestStreams.Clear();

		_contentLength = -1;
	}


	/// <summary>
	/// Used only to label log lines; the checks run in a fixed order and the first match wins.
	/// </summary>
	private string GetStreamName(long a) {
		if (a == _ourControlStreamId) {
			return "Our Control Stream";
		} else if (a == _peerControlStreamId) {
			return "Peer Control Stream";
		} else if (a == _ourEncoderStreamId) {
			return "Our Encoder Stream";
		} else if (a == _peerEncoderStreamId) {
			return "Peer Encoder Stream";
		} else if (a == _ourDecoderStreamId) {
			return "Our Decoder Stream";
		} else if (a == _peerDecoderStreamId) {
			return "Peer Decoder Stream";
		} else if (_requestStreams.ContainsKey(a)) {
			return "Request/Response Stream";
		} else if (_pushStreams.ContainsKey(a)) {
			return "Push Stream";
		} else {
			return "Unknown stream";
		}
	}


	/// <summary>
	/// The list holds name/value pairs; the :status pair is moved to the front so it is dispatched
	/// first. For [a, 1, :status, 200], index 2 is found, both items are removed and reinserted,
	/// giving [:status, 200, a, 1]. Index 0 or a missing entry (-1) leaves the list unchanged.
	/// </summary>
	private void MoveStatusFirst(ObjectList a) {
		int b = a.IndexOf(":status");
		if (b > 0) {
			string c = (string)a[b + 1];
			a.RemoveAt(b + 1);
			a.RemoveAt(b);
			a.InsertAt(":status", 0);
			a.InsertAt(c, 1);
		}
	}

	private long _contentLength = -1;

	/// <summary>
	/// Scans name positions only; with several content-length fields the last one wins, and -1
	/// means none was found.
	/// </summary>
	private void ParseContentLength(ObjectList a) {
		_contentLength = -1;
		for (int b = 0; b < a.Count; b += 2) {
			if (StringUtil._H5A((string)a[b], "content-length")) {
				_contentLength = StringUtil.ParseLong((string)a[b + 1]);
			}
		}
	}

	/// <summary>
	/// A stream that no longer exists counts as complete. Unparsed buffered bytes mean not
	/// complete; otherwise a received FIN, or a positive content length reached by the connection's
	/// byte total, completes it. With content-length 1000 and 1000 bytes counted, this returns true
	/// without a FIN.
	/// </summary>
	private bool IsResponseComplete(long a) {
		QuicStream b = FindStream(a);
		if (b == null) {
			return true;
		} else {
			PacketBuffer c = (PacketBuffer)CoreUtilities.SyncGet(_streamBuffers, a);
			if (c != null && c.GetDataLength() > 0) {
				return false;
			} else if (b.HasReceivedFin()) {
				return true;
			} else if (_contentLength > 0 && _connection.GetTotalBytes2() >= _contentLength) {
				return true;
			} else {
				return false;
			}
		}
	}

	private long _qlogLevel = 1;

	public void LogMessage(int a, string b, string c) {
		_connection.OnSocksReply(a, b, c);
	}

	public override void OnStreamReset(long a) {
	}

	/// <summary>
	/// All frames are serialized into one buffer after an optional type byte, so they go out in a
	/// single write; one combined log entry follows.
	/// </summary>
	private async Task SendFramesAsync(long a, ObjectList b, int c, bool d) {
		StringBuilder sb = new StringBuilder();
		PacketBuffer e = new PacketBuffer();
		if (c >= 0) {
			e.WriteByte(c);
		}

		for (int f = 0; f < b.Count; f++) {
			Http3Frame g = (Http3Frame)b[f];

			g.WriteTo(e);
			if (f > 0) {
				sb.Append("\r\n");
			}
			sb.Append("Sending (StreamId:" + a + ", StreamName:" + GetStreamName(a) + ")\r\n==> " + g);
		}
		
		await WriteStreamAsync(a, e.ToByteArray(), 0, e.GetDataLength(), d);
		LogMessage(3, sb.ToString(), "Info");
	}

	private async Task SendFrameAsync(long a, Http3Frame b, int c, bool d) {
		PacketBuffer e = new PacketBuffer();
		if (c >= 0) {
			e.WriteByte(c);
		}

		b.WriteTo(e);
		await WriteStreamAsync(a, e.ToByteArray(), 0, e.GetDataLength(), d);
		LogMessage(3, "Sending (StreamId:" + a + ", StreamName:" + GetStreamName(a) + ")", "Info");
		LogMessage(3, "==> " + b, "Frame");
	}

	/// <summary>
	/// Frame types handled are 0x00 DATA, 0x01 HEADERS, 0x04 SETTINGS and 0x05 PUSH_PROMISE; other
	/// types are only logged. Events go to the connection as 0 per header pair, 1 after all
	/// headers, 2 with body data and 3 once IsResponseComplete holds.
	/// </summary>
	private async Task ProcessFrameAsync(long a, Http3Frame b) {
		LogMessage(3, "Receiving (StreamId:" + a + ", StreamName:" + GetStreamName(a) + ")", "Info");
		LogMessage(3, "<== " + b, "Frame");

		switch (b.GetFrameType()) {
			case 0x00:
				await _connection.DispatchAsync(2, ((DataFrame2)b).GetData());
				if (IsResponseComplete(a)) {
					await _connection.DispatchAsync(3, "");
				}
				break;

			case 0x01:
				ObjectList c = new ObjectList();
				PacketBuffer d = new PacketBuffer();
				// Decoding can produce decoder-stream instructions in d, which are written to our
				// decoder stream.
				_qpack.DecodeFieldSection(((HeadersFrame)b).GetData(), c, a, d);
				if (d.GetDataLength() > 0) {
					await _fXD(_ourDecoderStreamId, d.ToByteArray(), 0, d.GetDataLength(), false);
				}

				MoveStatusFirst(c);
				ObjectList e = new ObjectList();
				// e is cleared for each pair, so every dispatch receives one name and its value.
				for (int f = 0; f < c.Count; f += 2) {
					e.Clear();
					e.Add(c[f]);
					e.Add(c[f + 1]);
					await _connection.DispatchAsync(0, e);
				}
				// The content length is parsed after the header events and before the completion
				// check that depends on it.
				ParseContentLength(c);
				await _connection.DispatchAsync(1, "");
				if (IsResponseComplete(a)) {
					await _connection.DispatchAsync(3, "");
				}
				break;

			case 0x04:
				SettingsFrame2 i = (SettingsFrame2)b;
				_peerMaxFieldSectionSize = i.GetMaxFieldSectionSize();
				_qpack.SetLimits(false, i.GetQpackMaxTableCapacity(), i.GetQpackMaxBlockedStreams());
				break;

			case 0x05:
				// This method keeps the promised headers in _pushHeaders and does not dispatch
				// them.
				_pushHeaders.Clear();
				PacketBuffer j = new PacketBuffer();
				_qpack.DecodeFieldSection(((PushPromiseFrame2)b).GetEncodedFieldSection(), _pushHeaders, a, j);
				if (j.GetDataLength() > 0) {
					await _fXD(_ourDecoderStreamId, j.ToByteArray(), 0, j.GetDataLength(), false);
				}
				break;
		}
	}


	/// <summary>
	/// a is the stream id and c, d the offset and count within b. On a stream's first data with
	/// type 3, the first byte gives the stream kind. For a push stream a varint push id follows:
	/// bytes 01 05 give push id 5 and advance c by 2 in total.
	/// </summary>
	public override async Task OnStreamDataAsync(long a, byte[] b, int c, int d) {
		try {
			PacketBuffer e = (PacketBuffer)CoreUtilities.SyncGet(_streamBuffers, a);
			if (e == null) {
				if (FindStream(a).GetStreamType() == 3) {
					byte f = b[0];
					if (f == 0) {
						LogMessage(3, "Peer Control Stream opened(id=" + a + ")", "Info");
						_peerControlStreamId = a;
					} else if (f == 1) {
						PacketBuffer h = new PacketBuffer(StringUtil.CopyRange(b, 1, b.Length - 1));
						long k = h.ReadVarInt();
						CoreUtilities.SyncSet(_pushStreams, a, k);
						LogMessage(3, "Peer Push Stream opened(id=" + a + ", push id=" + k + ")", "Info");
						c += h.GetPosition();
						d -= h.GetPosition();
					} else if (f == 2) {
						LogMessage(3, "Peer Encoder Stream opened(id=" + a + ")", "Info");
						_peerEncoderStreamId = a;
					} else if (f == 3) {
						LogMessage(3, "Peer Decoder Stream opened(id=" + a + ")", "Info");
						_peerDecoderStreamId = a;
					} else {
						// No buffer is created for an unknown kind, so the next data on that
						// stream is checked as first data again.
						ReportError(202, "Unknown Server Initiated Unidirectional Stream: " + a + ", ignore the data: " + StringUtil.BytesToHex(b));
						return;
					}
					c += 1;
					d -= 1;
				}

				e = new PacketBuffer();
				CoreUtilities.SyncSet(_streamBuffers, a, e);
			}
			// New bytes are appended after anything still buffered from earlier calls.
			e.SetPosition(e.GetDataLength());

			e.WriteRange(b, c, d);

			if (e.GetDataLength() == 0) {
				return;
			}

			// Parsing starts from the beginning of the buffer.
			e.ResetPosition();
			if (a == _peerEncoderStreamId) {
				PacketBuffer i = new PacketBuffer();
				_qpack.ProcessEncoderInstructions(e, i);
				if (i.GetDataLength() > 0) {
					await _fXD(_ourDecoderStreamId, i.ToByteArray(), 0, i.GetDataLength(), false);
				}

			} else if (a == _peerDecoderStreamId) {
				_qpack.ProcessDecoderInstructions(e);

			} else if (a == _peerControlStreamId || _pushStreams.ContainsKey(a) || _requestStreams.ContainsKey(a)) {
				// Frames are read until nothing remains or ReadFrame returns null; the buffer
				// stays registered for the stream.
				while (e.GetRemaining() > 0) {
					Http3Frame j = Http3Frame.ReadFrame(e);
					if (j == null) {
						break;
					}

					await ProcessFrameAsync(a, j);
				}
			} else {
				LogMessage(3, "Unknown stream(id=" + a + "), ignore the data", "Info");
			}

			e = null;

		} catch (Exception ex) {
			LogMessage(1, "Error: " + PdfException.GetMessage(ex), "Info");
			_connection.SetLastError(ex);
		}
	}

	public override void OnStreamClosed(long a) {
		LogMessage(3, GetStreamName(a) + " is close(id=" + a + ")", "Info");

		if (_requestStreams.ContainsKey(a)) {
			_requestStreams.Remove(a);
		}

		if (_streamBuffers.ContainsKey(a)) {
			_streamBuffers.Remove(a);
		}

		if (_pushStreams.ContainsKey(a)) {
			_pushStreams.Remove(a);
		}
	}

	public override void OnGoAway(string a) {
		_connection.RaiseSslStatus2(a);
	}

	public override void ForwardRawData(byte[] a, string b, string c, string d, bool[] e) {
		_connection.RaiseSslServerAuthentication(a, b, c, d, e);
	}

	public override async Task CloseSessionAsync(int a, string b) {
		await _connection.OnStatusAsync(a, b);
	}

	public override void LogEvent(string a, int b, string c) {
		_connection.LogMessage(a, b, c, "");
	}

	/// <summary>
	/// Only positive codes other than H3NoError are recorded as the last error; the status is
	/// passed on for every code.
	/// </summary>
	public override async Task AbortWithErrorAsync(int a, string b) {
		if (a > 0 && a != H3NoError) {
			_connection.SetLastError(new PdfException(a, b));
		}
		await _connection.ProcessStatusAsync(a, b);
	}

	public override void ReportError(int a, string b) {
		_connection.OnStatusMessage(a, b);
	}

	public override void LogQuicError(int a, string b, string c) {
		_connection.OnSocksReply(a, "[QUIC]" + b, c);
	}

	public override void OnStreamHeadersEnd(long a) {
	}
}
}
