namespace PdfSigning2
{
	using System;
	using System.Globalization;
	using System.Text;
	using App.CertificateStorage;

	/// <summary>
	/// HTTP/1.1 client over the TLS-capable TCP client: one request per connection (sent with
	/// "Connection: close"), GET or POST, redirects, an HTTP proxy (ProxyCredentials: plain,
	/// TLS to the proxy, or a CONNECT tunnel) or any firewall of the TCP client, and a response
	/// read as a status line, headers and a body delimited by Content-Length, chunked coding or
	/// the end of the connection. HTTP errors (status 400 and above) throw with the status code.
	/// Events go to the owner when it is an ISignatureSink, whose members stand for, in order:
	/// Connected, ConnectionStatus, Disconnected, EndTransfer, Error, Header, Log, Redirect,
	/// SetCookie, Status, StartTransfer and Transfer. The HTTP/2 and HTTP/3 sessions hand their
	/// response data in through Notify and OnHttp3Response.
	/// </summary>
	internal class DnsTransport : SecureTcpClient
	{
		public const int MethodAuto = 0;
		public const int MethodGet = 1;
		public const int MethodPost = 2;
		private const int DirectionUpload = 0;
		private const int DirectionDownload = 1;
		private const int MaxRedirects = 20;
		private const int ErrorInvalidUrl = 1101;
		private const int ErrorRedirectLimit = 1106;
		private const int ErrorIncompleteResponse = 1107;

		private const int ReadStatus = 0;
		private const int ReadHeaders = 1;
		private const int ReadFixedBody = 2;
		private const int ReadChunkSize = 3;
		private const int ReadChunkData = 4;
		private const int ReadChunkEnd = 5;
		private const int ReadTrailer = 6;
		private const int ReadUntilClose = 7;
		private const int ReadDone = 8;

		private ISignatureSink events;
		private string url = "";
		private int httpMethod = MethodAuto;
		private byte[] postData;
		private string contentType = "";
		private string accept = "";
		private string otherHeaders = "";
		private ProxyCredentials proxy;
		private int followRedirects;
		// Whether the firewall was set here for a proxy tunnel.
		private bool tunnelSet;

		// The request being sent.
		private string requestMethod = "GET";
		private Uri requestUri;
		private bool viaProxy;

		// The response being read.
		private readonly ByteBuffer2 incoming = new ByteBuffer2();
		private readonly ByteBuffer2 body = new ByteBuffer2();
		private readonly ObjectList responseHeaders = new ObjectList();
		private int readState = ReadDone;
		private long remaining;
		private long contentLength = -1;
		private string statusLine = "";
		private int statusCode;
		private bool headOnly;

		public DnsTransport(object owner, object syncRoot)
			: base(owner, syncRoot)
		{
			if (owner is ISignatureSink)
			{
				events = (ISignatureSink)owner;
			}
		}

		// ------------------------------------------------------------ request settings

		/// <summary>
		/// Clears the request (URL, method, body, headers, proxy and firewall) and the last
		/// response, closing a connection still open.
		/// </summary>
		public void ResetRequest()
		{
			if (IsConnected())
			{
				try
				{
					ChangeConnection(false, false);
				}
				catch (EngineException)
				{
				}
			}
			url = "";
			httpMethod = MethodAuto;
			postData = null;
			contentType = "";
			accept = "";
			otherHeaders = "";
			proxy = null;
			followRedirects = 0;
			tunnelSet = false;
			SetFirewall(null);
			ClearResponse();
		}

		public void SetUrl(string value)
		{
			url = value ?? "";
		}

		public string GetUrl()
		{
			return url;
		}

		/// <summary>0 chooses POST when there is post data and GET otherwise; 1 GET; 2 POST.</summary>
		public void SetHttpMethod(int value)
		{
			httpMethod = value;
		}

		public void SetPostData(byte[] data)
		{
			postData = data;
		}

		public void SetPostData(byte[] data, int offset, int length)
		{
			postData = StringHelper.SliceBytes(data, offset, length);
		}

		public void SetContentType(string value)
		{
			contentType = value ?? "";
		}

		public void SetAccept(string value)
		{
			accept = value ?? "";
		}

		/// <summary>Further header lines, each ending in CRLF.</summary>
		public void SetOtherHeaders(string value)
		{
			otherHeaders = value ?? "";
		}

		public void SetProxyCredentials(ProxyCredentials value)
		{
			proxy = value;
		}

		/// <summary>0 never follows redirects, 1 always, 2 only to the same scheme.</summary>
		public void SetFollowRedirects(int value)
		{
			followRedirects = value;
		}

		// ------------------------------------------------------------ requests

		public void Get(string target)
		{
			SetUrl(target);
			SetHttpMethod(MethodGet);
			SendRequest();
		}

		public void Post(string target)
		{
			SetUrl(target);
			SetHttpMethod(MethodPost);
			SendRequest();
		}

		public byte[] GetResponseBody()
		{
			return body.ToArray();
		}

		public int GetStatusCode()
		{
			return statusCode;
		}

		/// <summary>
		/// Sends the request to the URL and reads the response, following redirects as set;
		/// returns the response body.
		/// </summary>
		public byte[] SendRequest()
		{
			lock (SyncRoot)
			{
				bool startedTimer = TimeoutStart == 0;
				if (startedTimer)
				{
					ResetState();
				}
				try
				{
					string target = url;
					string method = httpMethod == MethodPost || (httpMethod == MethodAuto && postData != null) ? "POST" : "GET";
					byte[] data = method == "POST" ? (postData ?? new byte[0]) : null;
					for (int redirects = 0; ; redirects++)
					{
						Exchange(target, method, data);
						string location = GetResponseHeader("Location");
						if (statusCode < 300 || statusCode > 399 || location.Length == 0 || statusCode == 304 || followRedirects == 0)
						{
							break;
						}
						Uri next;
						if (!Uri.TryCreate(requestUri, location, out next))
						{
							break;
						}
						if (followRedirects == 2 && next.Scheme != requestUri.Scheme)
						{
							break;
						}
						bool[] allow = new bool[] { true };
						if (events != null)
						{
							events.CheckSignatureFlag(next.AbsoluteUri, allow);
						}
						if (!allow[0])
						{
							break;
						}
						if (redirects >= MaxRedirects)
						{
							throw new EngineException(ErrorRedirectLimit, "Too many redirects.");
						}
						// 303, and 301/302 after a POST, continue with a GET without a body.
						if (statusCode == 303 || ((statusCode == 301 || statusCode == 302) && method == "POST"))
						{
							method = "GET";
							data = null;
						}
						target = next.AbsoluteUri;
					}
					if (statusCode >= 400)
					{
						throw new EngineException(statusCode, statusLine);
					}
					return body.ToArray();
				}
				finally
				{
					if (startedTimer)
					{
						TimeoutStart = 0;
						if (SynchronizeEvents)
						{
							PopThread();
						}
					}
				}
			}
		}

		/// <summary>One request and its response on a new connection.</summary>
		private void Exchange(string target, string method, byte[] data)
		{
			Uri uri;
			if (!Uri.TryCreate(target, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.Host.Length == 0)
			{
				throw new EngineException(ErrorInvalidUrl, "Invalid URL: \"" + target + "\".");
			}
			requestUri = uri;
			requestMethod = method;
			bool secure = uri.Scheme == "https";
			int proxyKind = -1;
			if (proxy != null && proxy.GetHost().Length > 0)
			{
				proxyKind = proxy.GetEffectiveProxyKind(secure);
			}
			viaProxy = proxyKind >= 0 && proxyKind != ProxySslTunnel;
			if (IsConnected())
			{
				ChangeConnection(false, true);
			}
			if (proxyKind == ProxySslTunnel)
			{
				SetFirewall(new FirewallSettings(proxy.GetHost(), proxy.GetPassword(), proxy.GetPort(), FirewallSettings.FirewallTypeHttp, proxy.GetUserName()));
				tunnelSet = true;
			}
			else if (tunnelSet)
			{
				SetFirewall(null);
				tunnelSet = false;
			}
			if (viaProxy)
			{
				SetRemoteHost(proxy.GetHost());
				SetRemotePort(proxy.GetPort());
				SetSslStartMode(proxyKind == ProxySslAlways ? ModeOne : ModeThree);
			}
			else
			{
				SetRemoteHost(uri.Host);
				SetRemotePort(uri.Port);
				SetSslStartMode(secure ? ModeOne : ModeThree);
			}
			SetSslServerName(secure && !viaProxy ? uri.Host : "");
			ClearResponse();
			readState = ReadStatus;
			headOnly = method == "HEAD";
			OnLog(1, "Sending " + method + " request to " + uri.AbsoluteUri, "Info");

			SetConnected(true);
			while (!IsConnected())
			{
				if (!IsConnecting())
				{
					ThrowPendingError();
					throw new EngineException(ErrorConnectionClosed, "Could not establish connection.");
				}
				WaitForTimeout();
			}

			byte[] head = StringHelper.GetBytes(FormatRequestHeaders(method, true));
			OnLog(3, Encoding.ASCII.GetString(head), "RequestHeaders");
			SendBytes(head);
			if (data != null && data.Length > 0)
			{
				FireStartTransfer(DirectionUpload);
				SendBytes(data);
				FireTransfer(DirectionUpload, data.Length, 100, data);
				FireEndTransfer(DirectionUpload);
			}

			while (readState != ReadDone)
			{
				if (!IsConnected())
				{
					lock (SyncRoot)
					{
						if (readState == ReadUntilClose)
						{
							FinishBody();
							break;
						}
					}
					if (readState != ReadDone)
					{
						ThrowPendingError();
						throw new EngineException(ErrorIncompleteResponse, "Connection closed before the response was complete.");
					}
					break;
				}
				WaitForTimeout();
			}
			ThrowPendingError();
			if (IsConnected())
			{
				try
				{
					ChangeConnection(false, false);
				}
				catch (EngineException)
				{
				}
			}
		}

		private const int ProxySslAlways = 1;
		private const int ProxySslTunnel = 3;

		// The host of the request URL.
		public string GetRequestHost()
		{
			return requestUri != null ? requestUri.Host : HostOf(url);
		}

		// The port of the request URL (the scheme's default when it names none).
		public int GetRequestPort()
		{
			if (requestUri != null)
			{
				return requestUri.Port;
			}
			Uri uri;
			return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Port : 80;
		}

		private static string HostOf(string target)
		{
			Uri uri;
			return Uri.TryCreate(target, UriKind.Absolute, out uri) ? uri.Host : "";
		}

		// The request header block for the method, each line ending in CRLF; with requestLine
		// it starts with the request line and ends with the empty line that closes the block.
		public string FormatRequestHeaders(string method, bool requestLine)
		{
			Uri uri = requestUri;
			if (uri == null && !Uri.TryCreate(url, UriKind.Absolute, out uri))
			{
				throw new EngineException(ErrorInvalidUrl, "Invalid URL: \"" + url + "\".");
			}
			StringBuilder text = new StringBuilder();
			if (requestLine)
			{
				text.Append(method).Append(' ').Append(viaProxy ? uri.AbsoluteUri : uri.PathAndQuery).Append(" HTTP/1.1").Append(LineEnding);
			}
			text.Append("Host: ").Append(uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port).Append(LineEnding);
			text.Append("Accept: ").Append(accept.Length > 0 ? accept : "*/*").Append(LineEnding);
			if (method == "POST")
			{
				if (contentType.Length > 0)
				{
					text.Append("Content-Type: ").Append(contentType).Append(LineEnding);
				}
				text.Append("Content-Length: ").Append(postData == null ? 0 : postData.Length).Append(LineEnding);
			}
			if (viaProxy && proxy.GetUserName().Length > 0 && proxy.GetAuthorization().Length > 0)
			{
				text.Append("Proxy-Authorization: ").Append(proxy.GetAuthorization()).Append(LineEnding);
			}
			text.Append(otherHeaders);
			if (otherHeaders.Length > 0 && !otherHeaders.EndsWith(LineEnding, StringComparison.Ordinal))
			{
				text.Append(LineEnding);
			}
			if (requestLine)
			{
				text.Append("Connection: close").Append(LineEnding).Append(LineEnding);
			}
			return text.ToString();
		}

		// ------------------------------------------------------------ response

		private void ClearResponse()
		{
			incoming.Clear();
			body.Clear();
			responseHeaders.Clear();
			readState = ReadDone;
			remaining = 0;
			contentLength = -1;
			statusLine = "";
			statusCode = 0;
		}

		/// <summary>The value of the first response header of that name, or "".</summary>
		public string GetResponseHeader(string name)
		{
			for (int i = 0; i + 1 < responseHeaders.Count; i += 2)
			{
				if (string.Equals((string)responseHeaders[i], name, StringComparison.OrdinalIgnoreCase))
				{
					return (string)responseHeaders[i + 1];
				}
			}
			return "";
		}

		// Bytes of the response body received so far.
		public long GetReceivedBodyLength()
		{
			return body.Length();
		}

		public override void OnDataReceived(byte[] data, bool complete)
		{
			lock (SyncRoot)
			{
				RefreshTimeout(0);
				int length = reduceMemoryAllocation ? eventDataLength : data.Length;
				incoming.Append(data, 0, length);
				try
				{
					Parse();
				}
				catch (EngineException e)
				{
					SetLastError(e);
					readState = ReadDone;
				}
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}

		/// <summary>Consumes what it can of the bytes received.</summary>
		private void Parse()
		{
			while (readState != ReadDone)
			{
				if (readState == ReadFixedBody || readState == ReadChunkData || readState == ReadUntilClose)
				{
					int count = incoming.Length();
					if (readState != ReadUntilClose && count > remaining)
					{
						count = (int)remaining;
					}
					if (count == 0)
					{
						return;
					}
					byte[] part = incoming.GetRange(0, count);
					incoming.Remove(0, count);
					AppendBody(part);
					if (readState == ReadUntilClose)
					{
						continue;
					}
					remaining -= count;
					if (remaining == 0)
					{
						if (readState == ReadFixedBody)
						{
							FinishBody();
						}
						else
						{
							readState = ReadChunkEnd;
						}
					}
					continue;
				}
				int end = incoming.IndexOf(Crlf);
				if (end < 0)
				{
					return;
				}
				string line = Encoding.Latin1.GetString(incoming.GetRange(0, end));
				incoming.Remove(0, end + 2);
				switch (readState)
				{
					case ReadStatus:
						ReadStatusLine(line);
						break;
					case ReadHeaders:
						if (line.Length == 0)
						{
							StartBody();
						}
						else if ((line[0] == ' ' || line[0] == '\t') && responseHeaders.Count > 0)
						{
							int last = responseHeaders.Count - 1;
							responseHeaders.SetAt((string)responseHeaders[last] + " " + line.Trim(), last);
						}
						else
						{
							int colon = line.IndexOf(':');
							AddResponseHeader(colon < 0 ? line.Trim() : line.Substring(0, colon).Trim(), colon < 0 ? "" : line.Substring(colon + 1).Trim());
						}
						break;
					case ReadChunkSize:
						int semicolon = line.IndexOf(';');
						string size = (semicolon < 0 ? line : line.Substring(0, semicolon)).Trim();
						if (!long.TryParse(size, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out remaining) || remaining < 0)
						{
							throw new EngineException(ErrorIncompleteResponse, "Invalid chunk size: \"" + line + "\".");
						}
						readState = remaining == 0 ? ReadTrailer : ReadChunkData;
						break;
					case ReadChunkEnd:
						readState = ReadChunkSize;
						break;
					case ReadTrailer:
						if (line.Length == 0)
						{
							FinishBody();
						}
						break;
				}
			}
		}

		private void ReadStatusLine(string line)
		{
			if (line.Length == 0)
			{
				return;
			}
			string[] parts = line.Split(new char[] { ' ' }, 3);
			int code;
			if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code))
			{
				throw new EngineException(ErrorIncompleteResponse, "Invalid HTTP status line: \"" + line + "\".");
			}
			statusLine = line;
			statusCode = code;
			responseHeaders.Clear();
			if (events != null)
			{
				events.SetTimestampServer(parts[0].Substring(5), code, parts.Length > 2 ? parts[2] : "");
			}
			readState = ReadHeaders;
		}

		/// <summary>Keeps a response header and reports it (and a cookie it sets).</summary>
		private void AddResponseHeader(string name, string value)
		{
			responseHeaders.Add(name);
			responseHeaders.Add(value);
			if (events == null)
			{
				return;
			}
			events.SetLocationPair(name, value);
			if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
			{
				FireCookie(value);
			}
		}

		private void FireCookie(string value)
		{
			string[] parts = value.Split(';');
			int equals = parts[0].IndexOf('=');
			string cookieName = (equals < 0 ? parts[0] : parts[0].Substring(0, equals)).Trim();
			string cookieValue = equals < 0 ? "" : parts[0].Substring(equals + 1).Trim();
			string expires = "", domain = "", path = "";
			bool secure = false;
			for (int i = 1; i < parts.Length; i++)
			{
				string attribute = parts[i].Trim();
				int split = attribute.IndexOf('=');
				string key = split < 0 ? attribute : attribute.Substring(0, split).Trim();
				string text = split < 0 ? "" : attribute.Substring(split + 1).Trim();
				if (key.Equals("expires", StringComparison.OrdinalIgnoreCase)) expires = text;
				else if (key.Equals("domain", StringComparison.OrdinalIgnoreCase)) domain = text;
				else if (key.Equals("path", StringComparison.OrdinalIgnoreCase)) path = text;
				else if (key.Equals("secure", StringComparison.OrdinalIgnoreCase)) secure = true;
			}
			events.SetCertificateDetails(cookieName, cookieValue, expires, domain.Length > 0 ? domain : GetRequestHost(), path.Length > 0 ? path : "/", secure);
		}

		/// <summary>After the headers: 1xx answers are skipped, then the body length is chosen.</summary>
		private void StartBody()
		{
			if (statusCode >= 100 && statusCode < 200)
			{
				readState = ReadStatus;
				return;
			}
			FireStartTransfer(DirectionDownload);
			string length = GetResponseHeader("Content-Length");
			if (headOnly || statusCode == 204 || statusCode == 304)
			{
				FinishBody();
			}
			else if (GetResponseHeader("Transfer-Encoding").ToLowerInvariant().Contains("chunked"))
			{
				readState = ReadChunkSize;
			}
			else if (length.Length > 0 && long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
			{
				remaining = contentLength;
				readState = ReadFixedBody;
				if (remaining == 0)
				{
					FinishBody();
				}
			}
			else
			{
				readState = ReadUntilClose;
			}
		}

		private void AppendBody(byte[] part)
		{
			body.Append(part);
			int percent = contentLength > 0 ? (int)(body.Length() * 100L / contentLength) : -1;
			FireTransfer(DirectionDownload, body.Length(), percent, part);
		}

		private void FinishBody()
		{
			readState = ReadDone;
			FireEndTransfer(DirectionDownload);
		}

		// A response event of the HTTP/3 session: 0 one header (a name and a value), 1 the headers
		// are complete, 2 body data, 3 the response is complete.
		public void OnHttp3Response(int code, object value)
		{
			lock (SyncRoot)
			{
				switch (code)
				{
					case 0:
						ObjectList header = (ObjectList)value;
						string name = (string)header[0];
						string text = (string)header[1];
						if (name == ":status")
						{
							ReadStatusLine("HTTP/3 " + text);
						}
						else
						{
							AddResponseHeader(name, text);
						}
						break;
					case 1:
						FireStartTransfer(DirectionDownload);
						string length = GetResponseHeader("content-length");
						if (length.Length == 0 || !long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
						{
							contentLength = -1;
						}
						break;
					case 2:
						AppendBody((byte[])value);
						break;
					case 3:
						FinishBody();
						break;
				}
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}

		/// <summary>
		/// A frame of the HTTP/2 stream: DATA carries body bytes, RST_STREAM (with its error code)
		/// ends the response with an error.
		/// </summary>
		public void Notify(int frameType, object value)
		{
			lock (SyncRoot)
			{
				if (frameType == Http2Frame.DataFrameType)
				{
					AppendBody((byte[])value);
				}
				else if (frameType == Http2Frame.RstStreamFrameType)
				{
					SetLastError(new EngineException(ErrorIncompleteResponse, "HTTP/2 stream reset with error code " + value + "."));
					readState = ReadDone;
				}
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}

		/// <summary>Waits until everything sent has left the connection.</summary>
		public void Flush()
		{
			while (IsConnected() && GetBytesToSend() > 0)
			{
				WaitForTimeout();
			}
		}

		/// <summary>Room left in the socket's send buffer.</summary>
		public int GetAvailableWindow()
		{
			return Math.Max(0, GetOutBufferSize() - GetBytesToSend());
		}

		// ------------------------------------------------------------ events

		private void FireStartTransfer(int direction)
		{
			if (events != null)
			{
				events.SetSignatureLevel(direction);
			}
		}

		private void FireTransfer(int direction, long total, int percent, byte[] data)
		{
			if (events != null)
			{
				events.WriteSignatureBlock(direction, total, percent, data);
			}
		}

		private void FireEndTransfer(int direction)
		{
			if (events != null)
			{
				events.ClearSignature(direction);
			}
		}

		/// <summary>The Error event.</summary>
		public virtual void FireError(int code, string description)
		{
			if (events != null)
			{
				events.SetReasonText(code, description);
			}
		}

		/// <summary>The Connected event.</summary>
		public override void HandleControl(int code, string description)
		{
			if (events != null)
			{
				events.SetSignatureName(code, description);
			}
		}

		/// <summary>The ConnectionStatus event.</summary>
		public override void OnConnectionStatus(string description, int code, string status, string detail)
		{
			if (events != null)
			{
				events.SetSignerField(description, code, status);
			}
		}

		/// <summary>The Disconnected event.</summary>
		public override void OnError(int code, string description)
		{
			if (events != null)
			{
				events.SetPageText(code, description);
			}
		}

		public override void OnStatusLine(int code, string line)
		{
			FireError(code, line);
		}

		/// <summary>The Log event, for messages up to the log level.</summary>
		public override void OnLog(int level, string message, string type)
		{
			if (events != null && level <= GetLogLevel())
			{
				events.SetContactInfo(level, message, type);
			}
		}
	}
}
