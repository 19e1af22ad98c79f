/*
 * Runs an HTTP/3 client session on a QUIC connection and reports results to the DnsTransport that
 * owns it. SendPreface resets state, connects, and opens our control stream carrying SETTINGS and
 * an optional MAX_PUSH_ID. It then opens our QPACK encoder and decoder streams; request streams
 * opened after that carry headers and body. Incoming bytes reach OnStreamData, which appends them
 * to a per-stream buffer and routes them by stream role, either to the QPACK codec or to frame
 * parsing in HandleFrame. HandleFrame reports to the transport through OnHttp3Response codes 0 to
 * 3. Stream ids, stream maps and contentLength are shared state that Reset clears.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using App.CertificateStorage;

namespace PdfSigning2 {
	class Http3Connection : ConnectionContext {

		/// <summary>
		/// Codes compared against QuicStream.GetStreamType(); of these four, only ServerUniStream
		/// is used, to spot a new peer-opened unidirectional stream whose first byte names its
		/// role.
		/// </summary>
		private const int ClientBidiStream = 0;
		private const int ServerBidiStream = 1;
		private const int ClientUniStream = 2;
		private const int ServerUniStream = 3;
		/// <summary>
		/// Error code used when CloseRequestStream aborts a stream, and the one positive close code
		/// that OnConnectionClosed does not store as the last error.
		/// </summary>
		private const int H3NoError = 256;
		private DnsTransport client;
		private bool verboseLogging;
		/// <summary>
		/// Each id stays -1 until its stream is opened or announced; GetStreamName and OnStreamData
		/// compare incoming ids against them, and Reset sets them back to -1.
		/// </summary>
		private long ourControlStreamId = -1;
		private long peerControlStreamId = -1;
		private long ourEncoderStreamId = -1;
		private long peerEncoderStreamId = -1;
		private long ourDecoderStreamId = -1;
		private long peerDecoderStreamId = -1;
		/// <summary>
		/// Maps a peer push stream id to the push id read from that stream's header; being in this
		/// map also makes OnStreamData parse frames on the stream.
		/// </summary>
		private Hashtable pushStreams = new Hashtable();
		/// <summary>
		/// Sent as MAX_PUSH_ID on the control stream only while above zero.
		/// </summary>
		private long maxPushId = 2147483647;
		/// <summary>
		/// Advertised to the peer in SETTINGS and also applied locally through
		/// qpack.SetTableLimits(true, ...) at the end of SendPreface.
		/// </summary>
		private long qpackMaxTableCapacity = 1048576;
		private long qpackMaxBlockedStreams = 10;
		/// <summary>
		/// Taken from the peer's SETTINGS; stays -1 if the peer omits the setting, since that is
		/// the SettingsFrame default.
		/// </summary>
		private long peerMaxFieldSectionSize = -1;
		private QpackCodec qpack;
		/// <summary>
		/// Holds only the decoded fields of the most recent PUSH_PROMISE; cleared before each
		/// decode.
		/// </summary>
		private ObjectList pushPromiseHeaders = new ObjectList();
		/// <summary>
		/// Per-stream receive buffer keyed by stream id; bytes that do not yet form a whole frame
		/// wait here for the next chunk, and a non-empty buffer makes IsResponseComplete answer
		/// false.
		/// </summary>
		private Hashtable streamBuffers = new Hashtable();
		/// <summary>
		/// Ids of the bidirectional streams opened for requests, each stored as both key and value.
		/// </summary>
		private Hashtable requestStreams = new Hashtable();
		/// <summary>
		/// Parsed from the latest HEADERS frame on any stream, -1 when the header is absent.
		/// </summary>
		private long contentLength = -1;
		/// <summary>
		/// Passed to SetPeerBidiStreamLimit on every Reset, so it is in force again after each reconnect.
		/// </summary>
		private long streamLimit = 1;

		/// <summary>
		/// client is assigned before Configure runs, because Configure calls Reset.
		/// </summary>
		public Http3Connection(DnsTransport transport) : base(null, transport.GetSyncRoot()) {
			client = transport;
			Configure();
		}
		public long GetMaxPushId() {
			return maxPushId;
		}
		public void SetMaxPushId(long value) {
			maxPushId = value;
		}
		public bool GetVerboseLogging() {
			return verboseLogging;
		}
		public void SetVerboseLogging(bool value) {
			verboseLogging = value;
		}
		public void SetConnected(bool connected) {
			if (connected) {
				SendPreface();
			}
			else {
				Disconnect();
			}
		}
		/// <summary>
		/// Reset runs first so no stream id, buffer or QPACK table survives from an earlier
		/// connection. The timeouts are copied from the transport before ConnectTo. Our streams are
		/// opened in a fixed order: control, then encoder, then decoder.
		/// </summary>
		public void SendPreface() {
			Reset();

			Config("ConnectionTimeout=" + client.GetConnectionTimeout());
			TimeoutCount = client.GetTimeout();

			ConnectTo(client.GetRemoteHost(), client.GetRemotePort());

			ourControlStreamId = OpenUniStream();

			ObjectList frames = new ObjectList();

			// Send Settings
			SettingsFrame settings = new SettingsFrame();
			settings.SetQpackMaxTableCapacity(qpackMaxTableCapacity);
			settings.SetQpackMaxBlockedStreams(qpackMaxBlockedStreams);
			frames.Add(settings);

			// Send MaxPushId
			if (GetMaxPushId() > 0) {
				MaxPushIdFrame maxPush = new MaxPushIdFrame();
				maxPush.SetMaxPushId(GetMaxPushId());
				frames.Add(maxPush);
			}

			// A streamType of 0 puts the control stream type byte ahead of the frames so the peer
			// can tell the stream's role.
			SendFrames(ourControlStreamId, frames, 0, false);

			// Set up our Encoder/Decoder streams
			ourEncoderStreamId = OpenUniStream();
			// The one-byte stream type 0x02 marks this as our QPACK encoder stream and 0x03 below
			// marks the decoder stream, the same values OnStreamData expects from the peer.
			WriteStream(ourEncoderStreamId, new byte[] { 0x02 }, 0, 1, false);

			ourDecoderStreamId = OpenUniStream();
			WriteStream(ourDecoderStreamId, new byte[] { 0x03 }, 0, 1, false);

			Log(0x03, "Open Our Encoder Stream(id=" + ourEncoderStreamId + ")", "Info");
			Log(0x03, "Open Our Decoder Stream(id=" + ourDecoderStreamId + ")", "Info");

			// Our limits are set locally here; the peer's limits arrive later through the SETTINGS
			// case in HandleFrame, with the first argument false.
			qpack.SetTableLimits(true, qpackMaxTableCapacity, qpackMaxBlockedStreams);
		}
		public void Disconnect() {
			CloseConnection();
		}
		/// <summary>
		/// Returns a flat list that alternates names and values, with the pseudo-headers first.
		/// :authority leaves out the port when it equals the scheme's default. For example, https
		/// with port 443 gives "host", and https with port 8443 gives "host:8443". The transport's
		/// header text is then split on CRLF. A line with a colon becomes a trimmed name and value,
		/// and a line without one is dropped. Host and Connection are skipped, compared
		/// case-sensitively, since :authority carries the host.
		/// </summary>
		public ObjectList BuildRequestHeaders(String scheme, String method, String path) {
			ObjectList headers = new ObjectList();
			headers.Add(":method");
			headers.Add(method.ToUpper(CultureInfo.InvariantCulture));
			headers.Add(":scheme");
			headers.Add(scheme);
			headers.Add(":path");
			headers.Add(path);
			headers.Add(":authority");
			int defaultPort = (scheme.ToLower(CultureInfo.InvariantCulture).Equals("https")) ? 443 : 80;
			headers.Add(client.GetRequestHost() + ((client.GetRequestPort() == defaultPort) ? "" : (":" + client.GetRequestPort())));

			foreach (String line in StringHelper.SplitUntrimmed(client.FormatRequestHeaders(method, false), CrLfText)) {
				int colon = line.IndexOf((":"), StringComparison.Ordinal);
				if (colon >= 0) {
					String name = StringHelper.SubstringBetween(line, 0, colon).Trim();
					String value = StringHelper.RestFrom(line, colon + 1).Trim();
					if (!StringHelper.EqualsOrdinal(name, "Host") && !StringHelper.EqualsOrdinal(name, "Connection")) {
						headers.Add(name);
						headers.Add(value);
					}
				}
			}

			return headers;
		}
		/// <summary>
		/// Registering the id is what lets OnStreamData parse response frames on this stream; data
		/// on an unregistered stream is only logged.
		/// </summary>
		public long OpenRequestStream() {
			long streamId = OpenBidiStream();
			SystemUtilities.SetSynchronized(requestStreams, streamId, streamId);
			return streamId;
		}
		/// <summary>
		/// QPACK encoding can yield encoder-stream instructions as well as the field section. Those
		/// instructions are written to our encoder stream before the HEADERS frame that refers to
		/// them.
		/// </summary>
		public void SendHeaders(long streamId, ObjectList headers, bool fin) {
			PacketBuffer fieldSection = new PacketBuffer();
			PacketBuffer encoderData = new PacketBuffer();
			qpack.EncodeHeaders(headers, encoderData, fieldSection);
			if (encoderData.GetDataLength() > 0) {
				WriteStream(ourEncoderStreamId, encoderData.ToArray(), 0, encoderData.GetDataLength(), false);
			}

			HeadersFrame frame = new HeadersFrame();
			frame.SetFieldSection(fieldSection.ToArray());

			Log(0x03, "==> stream id: " + streamId + ", frame: " + frame, "Frame");

			VarIntBuffer buffer = new VarIntBuffer();
			frame.Write(buffer);
			// Pass fin as true when no body follows; otherwise SendBody ends the stream with its
			// own fin.
			WriteStream(streamId, buffer.ToArray(), 0, buffer.GetDataLength(), fin);
		}
		/// <summary>
		/// Reads the body in chunks of 5 MiB (5242880 bytes). Each chunk goes out as a DATA frame
		/// without fin. Once a read returns zero, fin is sent on its own, so every body, even an
		/// empty one, ends with fin.
		/// </summary>
		public void SendBody(long streamId, StreamAdapter body, bool closeBody) {
			try {
				client.OnLog(2, "Sending Body", "Info");
				int count = 0;
				byte[] buffer = null;
				buffer = new byte[5242880];

				while ((count = body.Read(buffer, 0, buffer.Length)) > 0) {
					if (client.GetLogLevel() >= 0x03) {
						client.OnLog(3, StringHelper.Latin1Text(StringHelper.EncodeRangeCased(8, buffer, 0, count, true)), "RequestBody");
					}
					DataFrame frame = new DataFrame();
					// A full read passes the buffer itself, while a short read copies only the
					// bytes read; for example, 1000 bytes read gives a 1000-byte frame. SetData
					// copies either way, so the next read into buffer cannot change a frame
					// already written.
					frame.SetData((count == buffer.Length) ? buffer : StringHelper.SliceBytes(buffer, 0, count));
					// A streamType of -1 writes no type byte, as request streams carry none.
					SendFrame(streamId, frame, -1, false);
				}
				WriteStream(streamId, new byte[0], 0, 0, true);
			}
			catch (Exception ex) {
				String message = "Failed to send body: " + EngineException.TextOf(ex);
				throw new EngineException(ex, 151, message);
			}
			finally {
				if (closeBody) {
					try {
						body.CloseStream();
					}
					catch (IOException) {

					}
				}
				client.OnLog(2, "Finished sending body", "Info");
			}
		}
		/// <summary>
		/// Once the id is removed, later data on this stream is logged as unknown and ignored.
		/// </summary>
		public void CloseRequestStream(long streamId) {
			AbortStream(streamId, H3NoError);
			requestStreams.Remove(streamId);
		}
		/// <summary>
		/// Called from the constructor; Reset at the end also applies the peer bidirectional stream
		/// limit.
		/// </summary>
		public void Configure() {
			Config("KeepAlive=true");
			SetApplicationProtocol("h3");

			Config("MaxCloseDelay=0");
			Reset();
		}
		/// <summary>
		/// Most methods and callbacks here dereference client, so they are not usable after Detach.
		/// </summary>
		public void Detach() {
			client = null;
		}
		/// <summary>
		/// A new QpackCodec means no dynamic table state carries over between connections. The QUIC
		/// layer gets the transport's log level only when verbose logging is on, and 0 otherwise.
		/// </summary>
		private void Reset() {
			qpack = new QpackCodec(this);
			SetLogLevel(verboseLogging ? client.GetLogLevel() : 0);
			SetPeerBidiStreamLimit((int)streamLimit);

			ourControlStreamId = -1;
			peerControlStreamId = -1;
			ourEncoderStreamId = -1;
			peerEncoderStreamId = -1;
			ourDecoderStreamId = -1;
			peerDecoderStreamId = -1;
			pushStreams.Clear();
			streamBuffers.Clear();
			requestStreams.Clear();
			contentLength = -1;
		}
		/// <summary>
		/// All frames go into one buffer and one WriteStream call. A non-negative streamType is
		/// written first as one byte. The frame descriptions are joined into a single log entry.
		/// </summary>
		private void SendFrames(long streamId, ObjectList frames, int streamType, bool fin) {
			VarIntBuffer buffer = new VarIntBuffer();
			if (streamType >= 0) {
				buffer.WriteByte(streamType);
			}

			StringBuilder log = new StringBuilder();
			for (int i = 0; i < frames.Count; i++) {
				Http3Frame frame = (Http3Frame)frames[i];
				frame.Write(buffer);
				if (i > 0) {
					log.Append(CrLfText);
				}

				log.Append("Sending (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")\r\n==> " + frame);
			}

			WriteStream(streamId, buffer.ToArray(), 0, buffer.GetDataLength(), fin);
			Log(0x03, log.ToString(), "Info");
		}
		private void SendFrame(long streamId, Http3Frame frame, int streamType, bool fin) {
			VarIntBuffer buffer = new VarIntBuffer();
			if (streamType >= 0) {
				buffer.WriteByte(streamType);
			}

			frame.Write(buffer);
			WriteStream(streamId, buffer.ToArray(), 0, buffer.GetDataLength(), fin);

			Log(0x03, "Sending (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")", "Info");
			Log(0x03, "==> " + frame, "Frame");
		}
		/// <summary>
		/// Reports to the transport through OnHttp3Response: 0 for each header pair, 1 after the
		/// last header, 2 with a DATA payload, and 3 once IsResponseComplete holds. CANCEL_PUSH,
		/// GOAWAY and MAX_PUSH_ID frames are accepted without any action.
		/// </summary>
		private void HandleFrame(long streamId, Http3Frame frame) {
			Log(0x03, "Receiving (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")", "Info");
			Log(0x03, "<== " + frame, "Frame");

			switch ((int)frame.GetFrameType()) {
				case Http3Frame.DataType: {
						DataFrame data = (DataFrame)frame;
						client.OnHttp3Response(2, data.GetData());

						if (IsResponseComplete(streamId)) {
							client.OnHttp3Response(3, "");
						}

						break;
					}
				case Http3Frame.HeadersType: {
						ObjectList headers = new ObjectList();
						VarIntBuffer decoderData = new VarIntBuffer();
						HeadersFrame headersFrame = (HeadersFrame)frame;
						// Decoding may produce decoder-stream instructions, which are sent on our
						// decoder stream.
						qpack.DecodeFieldSection(headersFrame.GetFieldSection(), headers, streamId, decoderData);
						if (decoderData.GetDataLength() > 0) {
							WriteStream(ourDecoderStreamId, decoderData.ToArray(), 0, decoderData.GetDataLength(), false);
						}

						MoveStatusToFront(headers);
						ObjectList header = new ObjectList();
						// The same two-item list is reused for every pair, so a receiver that
						// keeps it past the call will see later values.
						for (int i = 0; i < headers.Count; i += 0x02) {
							header.Clear();
							header.Add(headers[i]);
							header.Add(headers[i + 1]);
							client.OnHttp3Response(0, header);
						}

						// Parsed after the headers are delivered and before the completion check,
						// which reads contentLength.
						ReadContentLength(headers);

						client.OnHttp3Response(1, "");
						if (IsResponseComplete(streamId)) {
							client.OnHttp3Response(3, "");
						}

						break;
					}
				case Http3Frame.SettingsType: {
						SettingsFrame settings = (SettingsFrame)frame;
						peerMaxFieldSectionSize = settings.GetMaxFieldSectionSize();
						qpack.SetTableLimits(false, settings.GetQpackMaxTableCapacity(), settings.GetQpackMaxBlockedStreams());
						break;
					}
				case Http3Frame.CancelPushType:
				case Http3Frame.GoAwayType:
				case Http3Frame.MaxPushIdType:
					break;
				// The decoded fields are kept in pushPromiseHeaders and are not reported to the
				// transport; the next PUSH_PROMISE overwrites them.
				case Http3Frame.PushPromiseType: {
						pushPromiseHeaders.Clear();
						VarIntBuffer decoderData = new VarIntBuffer();
						PushPromiseFrame pushPromise = (PushPromiseFrame)frame;
						qpack.DecodeFieldSection(pushPromise.GetFieldSection(), pushPromiseHeaders, streamId, decoderData);
						if (decoderData.GetDataLength() > 0) {
							WriteStream(ourDecoderStreamId, decoderData.ToArray(), 0, decoderData.GetDataLength(), false);
						}

						break;
					}
			}
		}
		/// <summary>
		/// Produces log labels only. The fixed-role ids are checked before the request and push
		/// maps.
		/// </summary>
		private String GetStreamName(long streamId) {
			if (streamId == ourControlStreamId) {
				return "Our Control Stream";
			}
			if (streamId == peerControlStreamId) {
				return "Peer Control Stream";
			}
			if (streamId == ourEncoderStreamId) {
				return "Our Encoder Stream";
			}
			if (streamId == peerEncoderStreamId) {
				return "Peer Encoder Stream";
			}
			if (streamId == ourDecoderStreamId) {
				return "Our Decoder Stream";
			}
			if (streamId == peerDecoderStreamId) {
				return "Peer Decoder Stream";
			}
			if (requestStreams.ContainsKey(streamId)) {
				return "Request/Response Stream";
			}
			if (pushStreams.ContainsKey(streamId)) {
				return "Push Stream";
			}

			return "Unknown stream";
		}
		/// <summary>
		/// An index of 0 is already at the front and -1 means the field is absent; both leave the
		/// list as it is. For example, [server, x, :status, 200] becomes [:status, 200, server, x].
		/// The value is removed before the name so that index still points at the name.
		/// </summary>
		private void MoveStatusToFront(ObjectList headers) {
			int index = headers.IndexOf(":status");
			if (index > 0) {
				// Move ":status" and its code to the beginning of the array
				String status = (String)headers[index + 1];
				headers.RemoveAt(index + 1);
				headers.RemoveAt(index);

				headers.InsertItemAt(":status", 0);
				headers.InsertItemAt(status, 1);
			}
		}
		/// <summary>
		/// Setting -1 first keeps a response without the header from inheriting an earlier length.
		/// If several content-length fields appear, the last one wins. The comparison is
		/// case-sensitive against the lower-case name.
		/// </summary>
		private void ReadContentLength(ObjectList headers) {
			contentLength = -1;
			for (int i = 0; i < headers.Count; i += 0x02) {
				if (StringHelper.EqualsOrdinal((String)headers[i], "content-length")) {
					contentLength = StringHelper.ParseLong((String)headers[i + 1]);
				}
			}
		}
		/// <summary>
		/// Checks run in this order: a vanished stream, leftover buffered bytes, FIN received, then
		/// whether the content-length has been reached. For example, contentLength 1000 with 1000
		/// bytes received gives true without FIN. A contentLength of 0 or -1 completes only through
		/// FIN or removal of the stream.
		/// </summary>
		private bool IsResponseComplete(long streamId) {
			// If the stream is gone, treat the response as complete
			QuicStream stream = FindStream(streamId);
			if (stream is null) {
				return true;
			}

			// If unprocessed data is still buffered, keep receiving
			VarIntBuffer buffer = (VarIntBuffer)SystemUtilities.GetSynchronized(streamBuffers, streamId);
			if ((buffer != null) && (buffer.GetDataLength() > 0)) {
				return false;
			}

			if (stream.IsFinReceived()) {
				return true; // Already reach end of stream
			}

			// If content-length is specified, make sure all body data received 
			if ((contentLength > 0) && (client.GetReceivedBodyLength() >= contentLength)) {
				return true;
			}

			return false;
		}
		public void Log(int level, String message, String logType) {
			client.OnLog(level, message, logType);
		}
		public override void OnStreamWritable(long streamId) {
		}
		/// <summary>
		/// The first chunk of a new server-initiated unidirectional stream begins with a type byte:
		/// 0 control, 1 push followed by a varint push id, 2 encoder, 3 decoder. Any other type
		/// reports a fatal error and drops the data without creating a buffer. Exceptions are
		/// logged and stored as the transport's last error instead of being thrown.
		/// </summary>
		public override void OnStreamData(long streamId, byte[] data, int offset, int length) {
			try {
				VarIntBuffer buffer = (VarIntBuffer)SystemUtilities.GetSynchronized(streamBuffers, streamId);
				if (buffer == null) { // New Stream
					if (FindStream(streamId).GetStreamType() == ServerUniStream) {
						switch (data[0]) {
							case 0x00: { // Peer Control
									Log(0x03, "Peer Control Stream opened(id=" + streamId + ")", "Info");
									peerControlStreamId = streamId;
									break;
								}
							case 0x01: { // Peer Push
									// The push id is read from a copy that starts after the type
									// byte. Its length is added to offset here, and offset++ below
									// skips the type byte. For example, a one-byte push id moves
									// offset by 2 in total.
									VarIntBuffer pushHeader = new VarIntBuffer(StringHelper.SliceBytes(data, 1, data.Length - 1));
									long pushId = pushHeader.ReadVarInt();
									SystemUtilities.SetSynchronized(pushStreams, streamId, pushId);
									Log(0x03, "Peer Push Stream opened(id=" + streamId + ", push id=" + pushId + ")", "Info");
									offset += pushHeader.GetPosition();
									length -= pushHeader.GetPosition();
									break;
								}
							case 0x02: { // Peer Encoder
									Log(0x03, "Peer Encoder Stream opened(id=" + streamId + ")", "Info");
									peerEncoderStreamId = streamId;
									break;
								}
							case 0x03: { // Peer Decoder
									Log(0x03, "Peer Decoder Stream opened(id=" + streamId + ")", "Info");
									peerDecoderStreamId = streamId;
									break;
								}
							default: {
									OnFatalError(202, "Unknown Server Initiated Unidirectional Stream: " + streamId + ", ignore the data: " + StringHelper.ToHexText(data));
									return;
								}
						}
						offset++;
						length--;
					}
					// Created for every new stream, request streams included, so later chunks
					// append to it.
					buffer = new VarIntBuffer();
					SystemUtilities.SetSynchronized(streamBuffers, streamId, buffer);
				}
				// New bytes go after any leftover partial frame; the position is then rewound so
				// parsing starts at the oldest byte.
				buffer.SetPosition(buffer.GetDataLength()); // return to end
				buffer.WriteRange(data, offset, length);
				// A chunk that held only a type byte leaves nothing to parse yet.
				if (buffer.GetDataLength() == 0) {
					return;
				}

				buffer.ResetPosition();

				if (streamId == peerEncoderStreamId) {
					VarIntBuffer decoderData = new VarIntBuffer();
					qpack.ProcessEncoderInstructions(buffer, decoderData);
					if (decoderData.GetDataLength() > 0) {
						WriteStream(ourDecoderStreamId, decoderData.ToArray(), 0, decoderData.GetDataLength(), false);
					}
				}
				else if (streamId == peerDecoderStreamId) {
					qpack.ProcessDecoderStream(buffer);
				}
				else if ((streamId == peerControlStreamId) || pushStreams.ContainsKey(streamId) || requestStreams.ContainsKey(streamId)) {
					// Stops when ParseFrame finds an incomplete frame, which returns null and
					// rewinds, or when the buffer is used up. Consumed bytes are removed, so a
					// partial frame stays at the front for the next chunk.
					while (true) {
						Http3Frame frame = Http3Frame.ParseFrame(buffer);
						if (frame is null) {
							break;
						}
	
						HandleFrame(streamId, frame);
						if (buffer.GetRemainingLength() <= 0) {
							break;
						}
					}
				}
				else {
					Log(0x03, "Unknown stream(id=" + streamId + "), ignore the data", "Info");
				}
			}
			catch (Exception ex) {
				Log(0x01, "Error: " + EngineException.TextOf(ex), "Info");
				client.SetLastError(ex);
			}
		}
		/// <summary>
		/// Drops all bookkeeping for the stream, including any buffered partial frame.
		/// </summary>
		public override void OnStreamClosed(long streamId) {
			Log(0x03, GetStreamName(streamId) + " is close(id=" + streamId + ")", "Info");

			if (requestStreams.ContainsKey(streamId)) {
				requestStreams.Remove(streamId);
			}
			if (streamBuffers.ContainsKey(streamId)) {
				streamBuffers.Remove(streamId);
			}
			if (pushStreams.ContainsKey(streamId)) {
				pushStreams.Remove(streamId);
			}
		}
		public override void OnWarning(String message) {
			client.OnLog(1, message, "Warning");
		}
		public override void OnPeerCertificate(byte[] certEncoded, String certSubject, String certIssuer, String status, bool[] accept) {
			client.FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
		}
		public override void OnConnectionError(int code, String description) {
			client.FireError(code, description);
		}
		public override void OnAddressResolved(String remoteHost, int remotePort, String description) {
			client.OnConnectionStatus(remoteHost, remotePort, description, "");
		}
		public override void OnConnectionClosed(int code, String description) {
			// Codes of 0 or less are passed to OnError without being stored, as is the no-error
			// code.
			if ((code > 0) && (code != H3NoError)) {
				client.SetLastError(new EngineException(code, description));
			}
			client.OnError(code, description);
		}
		/// <summary>
		/// Only records the error on the transport; OnStreamData calls it for an unknown stream
		/// type and then returns.
		/// </summary>
		public override void OnFatalError(int code, String description) {
			client.SetLastError(new EngineException(code, description));
		}
		public override void OnQuicLog(int level, String message, String logType) {
			client.OnLog(level, "[QUIC]" + message, logType);
		}
		public override void OnStreamAborted(long streamId) {
		}
	}
}
