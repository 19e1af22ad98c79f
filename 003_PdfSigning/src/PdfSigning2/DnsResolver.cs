/*
 * Resolves DNS names by building a wire-format query and handing it to one of several carriers:
 * the base class's own send and wait methods, a length-prefixed TCP connection (TcpConnection2), a
 * TcpTransport with or without TLS, or a DnsQueryChannel. It can instead pass the lookup to a DNS
 * API helper that is only allowed on Windows. Every reply, whatever carried it, ends in
 * DnsResolver.ForwardData. ForwardData parses wire or JSON data into three record lists, sets the
 * status code and text, and fires the result to the owner's sink. SendQuery holds SyncRoot and,
 * when the timeout is positive, waits until ForwardData has set the status text. In automatic
 * connection mode, a reply with the truncation bit set makes ForwardData send the same query again
 * over TCP.
 */
namespace PdfSigning2
{
	using System;
	using System.Net.Sockets;
	using System.Collections;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Keeps the query settings, the three record lists and the per-query state. The transport
	/// objects and TcpConnection2 call back into ForwardData and OnError on this instance, sharing
	/// its SyncRoot.
	/// </summary>
	internal class DnsResolver : MxQuery
	{
		/// <summary>
		/// The source values index records as 0 answers, 1 authority and 2 additional; 3 makes
		/// GetCurrentRecords join all three. Several of these constants are also used elsewhere as
		/// plain numbers, for example SourceAll as transport mode 3.
		/// </summary>
		public const int SourceAnswers = 0;
		public const int SourceAuthority = 1;
		public const int SourceAdditional = 2;
		public const int SourceAll = 3;
		/// <summary>
		/// In mode 0 ForwardData sets useTcp from each reply's truncation bit, mode 2 makes Resolve
		/// use TCP from the start, and mode 1 keeps useTcp false.
		/// </summary>
		public const int ModeAuto = 0;
		public const int ModeUdp = 1;
		public const int ModeTcp = 2;
		/// <summary>
		/// These codes are passed to EngineException; ErrorNone also serves as the lower bound of
		/// the index check in GetRecordField.
		/// </summary>
		protected internal const int ErrorNone = 0;
		protected internal const int ErrorRecordIndex = 220;
		protected internal const int ErrorUnknown = 221;
		protected internal const int ErrorRecordSource = 222;
		protected internal const int ErrorQueryType = 223;
		protected internal const int ErrorServerMissing = 224;
		protected internal const int ErrorAddressParse = 225;
		private const int BufferSize = 280;
		/// <summary>
		/// Base for big-endian decoding, where a two-byte field is high * 256 + low. It is also the
		/// cap on how many records one reply may add.
		/// </summary>
		private const int ByteRange = 256;
		/// <summary>
		/// Levels are compared against GetLogLevel: LogInfo sends level 1, and LogTrace sends level
		/// 3, the value of LogVerbose.
		/// </summary>
		public const int LogNone = 0;
		public const int LogBasic = 1;
		public const int LogDetailed = 2;
		private const int LogVerbose = 3;
		/// <summary>
		/// ForwardData only parses the reply as JSON when dohMethod is 2 and the transport mode is
		/// 3.
		/// </summary>
		private const int DohDefault = 0;
		public const int DohPost = 1;
		public const int DohGet = 2;

		private string queryName = "";
		/// <summary>
		/// Defaults to 1. The value 100 requests a reverse lookup: SendQuery turns the name into
		/// its arpa form and sends type 12.
		/// </summary>
		private int queryType = 1;
		private bool recursionDesired = true;
		/// <summary>
		/// Reported through GetQueryClass and reset by ClearResults; the query packet itself always
		/// carries class 1.
		/// </summary>
		private int queryClass = 1;
		/// <summary>
		/// Selects the list that GetCurrentRecords returns; SetRecordSource keeps it within 0 to 3.
		/// </summary>
		private int recordSource;
		/// <summary>
		/// Holds the reply's response code, 0, or 100 when no records were found or the DNS API
		/// call failed.
		/// </summary>
		private int statusCode;
		/// <summary>
		/// Stays empty until a reply or failure has been processed; the wait loop at the end of
		/// SendQuery ends only once it is non-empty.
		/// </summary>
		private string statusText = "";
		private ByteBuffer2 responseBuffer = new ByteBuffer2();
		private bool responseTruncated;
		/// <summary>
		/// True while FireResult runs, so SendQuery waits instead of clearing records that the
		/// result handler may still be reading.
		/// </summary>
		private bool firingResult;
		private App.CertificateStorage.ObjectList[] records = new App.CertificateStorage.ObjectList[3];
		private bool protocolLogEnabled;
		private IFormFieldSink sink;
		/// <summary>
		/// Filled by ProtocolLog only while the DNSProtocolLog setting is on, and read back through
		/// the same setting.
		/// </summary>
		private App.CertificateStorage.TextBuilder protocolLog = new App.CertificateStorage.TextBuilder();
		/// <summary>
		/// Used only when useTcp is set; it frames each query with a two-byte length and
		/// reassembles the reply.
		/// </summary>
		private TcpConnection2 tcpConnection;
		/// <summary>
		/// Chosen per query by Resolve, and switched by ForwardData in connection mode 0.
		/// </summary>
		private bool useTcp;
		private int transportMode;
		/// <summary>
		/// Null in transport mode 0, where every transport helper falls back to the base class.
		/// </summary>
		private IPdfCheckState transport;
		private int connectionMode = 1;
		private string dohUrl = "";
		private int dohMethod;
		/// <summary>
		/// When set, SendQuery asks DnsHelper for the records and builds no packet.
		/// </summary>
		private bool useDnsApi;
		private bool useIdns;

		/// <summary>
		/// The sink is kept only when the owner implements IFormFieldSink; otherwise FireResult,
		/// OnError and FireLogMessage do nothing.
		/// </summary>
		public DnsResolver(object owner, object context)
			: base(owner, context)
		{
			if (owner is IFormFieldSink)
				sink = (IFormFieldSink)owner;
			Initialize();
		}

		public override void Reset()
		{
			Initialize();
		}

		/// <summary>
		/// Restores every default and rebuilds the buffers, lists, log and TCP connection. The
		/// record array must be allocated and each slot filled before ClearResults runs, because
		/// ClearResults calls Clear on every entry. A failure of SetUseConnection is swallowed, so
		/// neither construction nor Reset throws on it.
		/// </summary>
		private void Initialize()
		{
			queryName = "";
			queryType = 1;
			recursionDesired = true;
			queryClass = SourceAuthority;
			recordSource = LogNone;
			statusCode = ModeAuto;
			statusText = "";
			responseBuffer = new ByteBuffer2();
			records = new App.CertificateStorage.ObjectList[SourceAll];
			firingResult = false;
			protocolLogEnabled = false;
			protocolLog = new App.CertificateStorage.TextBuilder();
			tcpConnection = null;
			useTcp = false;
			connectionMode = ModeUdp;
			// Mode 0 creates no transport, so it does not matter that the timeout is only set
			// afterwards; a TcpTransport made later by SetTransportMode reads the timeout in force
			// at that time.
			SetTransportMode(SourceAnswers);
			SetTimeout(60);
			dohUrl = "";
			dohMethod = DohDefault;
			useIdns = false;
			tcpConnection = new TcpConnection2(SyncRoot, this);
			for (int i = 0; i < records.Length; i++)
			{
				records[i] = new App.CertificateStorage.ObjectList();
			}
			SetRecursionDesired(true);
			ClearResults();
			try
			{
				SetUseConnection(true);
			}
			catch (EngineException ex)
			{ }
		}

		/// <summary>
		/// Runs at the start of every query. The protocol log is only emptied while logging is
		/// enabled, so earlier log text stays readable after logging is switched off.
		/// </summary>
		private void ClearResults()
		{
			statusCode = ModeAuto;
			statusText = "";
			queryClass = SourceAuthority;
			responseTruncated = false;
			for (int i = 0; i < records.Length; i++)
				records[i].Clear();
			if (protocolLogEnabled)
				protocolLog.SetLength(0);
		}

		public override void SetServer(string server)
		{
			if (IsActive()) SetActive(false);
			if (!(StringHelper.IsNullOrEmptyText(server)) && server.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("https://", StringComparison.Ordinal))
			{
				dohUrl = server;
				return;
			}
			base.SetServer(server);
		}

		/// <summary>
		/// In source mode 3 this builds a new list on each call, in the order answers, authority,
		/// additional. With 2 answers and 1 authority record, index 2 is the authority record.
		/// Other modes return the live list, which the next query clears.
		/// </summary>
		public App.CertificateStorage.ObjectList GetCurrentRecords()
		{
			if (recordSource == SourceAll)
			{
				App.CertificateStorage.ObjectList all = new App.CertificateStorage.ObjectList();
				for (int i = 0; i < records.Length; i++)
				{
					all.AddRange(records[i]);
				}
				return all;
			}
			return records[recordSource];
		}

		/// <summary>
		/// The index is checked against whichever list GetCurrentRecords returns. The field value
		/// is converted to text with Latin-1.
		/// </summary>
		public string GetRecordField(int index, string fieldName)
		{
			App.CertificateStorage.ObjectList currentRecords = GetCurrentRecords();
			if (index < ErrorNone || index >= currentRecords.Count)
			{
				string message = "Invalid record index (out of range).";
				throw new EngineException(ErrorRecordIndex, message);
			}
			return StringHelper.ToLatin1Text(((DnsRecord)currentRecords[index]).GetFieldByName(fieldName));
		}

		public void SetConnectionMode(int value)
		{
			connectionMode = value;
		}

		public void SetQueryType(int value)
		{
			queryType = value;
		}

		public int GetQueryType()
		{
			return queryType;
		}

		public string GetQueryName2()
		{
			return queryName;
		}

		public void SetRecursionDesired(bool value)
		{
			recursionDesired = value;
		}

		public bool IsRecursionDesired()
		{
			return recursionDesired;
		}

		/// <summary>
		/// Returns the status code of the last query: the reply's rcode, 0, or 100.
		/// </summary>
		public override int GetFallbackPreference()
		{
			return statusCode;
		}

		public override string GetStatusText()
		{
			return statusText;
		}

		public int GetQueryClass()
		{
			return queryClass;
		}

		public void SetQueryClass(int value)
		{
			queryClass = value;
		}

		/// <summary>
		/// Value 0 drops the transport, 3 creates a DnsQueryChannel, and every other value creates
		/// a TcpTransport that copies the current timeout. A TcpTransport turns on TLS itself when
		/// the mode is 2, so the mode is stored before the transport is built.
		/// </summary>
		public void SetTransportMode(int value)
		{
			transportMode = value;
			switch (value)
			{
				case SourceAnswers:
					{
						transport = null;
						break;
					}
				case SourceAll:
					{
						transport = new DnsQueryChannel(sink, SyncRoot, this);
						break;
					}
				default:
					{
						transport = new TcpTransport(sink, SyncRoot, this);
						((TcpTransport)(transport)).SetTimeout(GetTimeout());
						break;
					}
			}
		}

		public int GetTransportMode()
		{
			return transportMode;
		}

		public string GetDohUrl()
		{
			return dohUrl;
		}

		public int GetDohMethod()
		{
			return dohMethod;
		}

		public int GetRecordSource()
		{
			return recordSource;
		}

		/// <summary>
		/// Accepts 0 to 3, with the bounds written as LogNone and SourceAll; anything else throws
		/// ErrorRecordSource.
		/// </summary>
		public void SetRecordSource(int value)
		{
			if (value < LogNone || value > SourceAll)
			{
				string message = "Invalid record source.";
				throw new EngineException(ErrorRecordSource, message);
			}
			recordSource = value;
		}

		/// <summary>
		/// Interrupts the transport, or the base class when there is none; the TCP connection is
		/// interrupted only when this query uses TCP and is connected.
		/// </summary>
		public override void Interrupt()
		{
			InterruptTransport();
			if (useTcp && tcpConnection.IsConnected())
			{
				tcpConnection.Interrupt();
			}
		}

		/// <summary>
		/// The TCP connection is waited on too, so both paths get the same pause.
		/// </summary>
		internal override void WaitMilliseconds(int milliseconds)
		{
			base.WaitMilliseconds(milliseconds);
			tcpConnection.WaitMilliseconds(milliseconds);
		}

		/// <summary>
		/// Like the helpers below it, this forwards to the IPdfCheckState transport when there is
		/// one and otherwise to the matching base-class method, so Connect and SendQuery work
		/// unchanged in every transport mode.
		/// </summary>
		private bool IsTransportActive()
		{
			if (transport != null)
			{
				return transport.IsChecked();
			}
			return IsActive();
		}

		private void SetTransportActive(bool active)
		{
			if (transport != null)
			{
				transport.SetChecked(active);
			}
			else
			{
				SetActive(active);
			}
		}

		private void SendOnTransport(byte[] data)
		{
			if (transport != null)
			{
				transport.SetCheckData(data);
			}
			else
			{
				SendData(data);
			}
		}

		private void WaitOnTransport()
		{
			if (transport != null)
			{
				transport.ClearCheckData();
			}
			else
			{
				WaitForTimeout();
			}
		}

		private void StartTransportTimer()
		{
			if (transport != null)
			{
				transport.ToggleChecked();
			}
			else
			{
				ResetTimeoutStart();
			}
		}

		private void InterruptTransport()
		{
			if (transport != null)
			{
				transport.ResetChecked();
			}
			else
			{
				Cancel();
			}
		}

		/// <summary>
		/// The TCP connection is configured and opened only when not yet connected, so a TCP retry
		/// reuses an open connection. The last error is cleared first, so a stale retry error is
		/// not reported again.
		/// </summary>
		private void Connect()
		{
			LogInfo("Connect to DNS Server: " + GetPeerHost() + ":" + GetRemotePort().ToString(), "Info");
			tcpConnection.SetLastError(null);
			if (useTcp)
			{
				LogTrace("UseTCP is enabled", "Info");
				if (!(tcpConnection.IsConnected()))
				{
					tcpConnection.SetTimeout(GetTimeout());
					tcpConnection.SetRemoteHost(GetPeerHost());
					tcpConnection.SetRemotePort(GetRemotePort());
					tcpConnection.ChangeConnection(true, true);
				}
				else
				{
					LogTrace("Already connected", "Info");
				}
				return;
			}
			if (!(IsTransportActive()))
			{
				SetTransportActive(true);
			}
			else
			{
				LogTrace("Already connected", "Info");
			}
		}

		/// <summary>
		/// Closes both paths whichever one the query used.
		/// </summary>
		private void Disconnect()
		{
			SetTransportActive(false);
			tcpConnection.ChangeConnection(false, true);
		}

		/// <summary>
		/// Runs one query under SyncRoot: it clears the old results, sends the query and, with a
		/// positive timeout, blocks until ForwardData has produced a status. With a timeout of 0 it
		/// returns right after sending, and the result arrives only through the sink.
		/// </summary>
		private void SendQuery(string name)
		{
			lock (SyncRoot)
			{
				// Waits until a result handler started by ForwardData has returned, so its records
				// are not cleared underneath it.
				while (firingResult)
				{
					WaitOnTransport();
				}
				ClearResults();
				queryName = StringHelper.TrimOrEmpty(name);
				int type, i, k;
				ByteBuffer2 sendBuffer;
				byte[] nameBytes;
				if (useDnsApi)
				{
					// The DNS API path has no reverse-lookup conversion, so the pseudo-type 100 is
					// rejected here.
					if (queryType == 100)
					{
						string message = "Invalid QueryType.";
						throw new EngineException(ErrorQueryType, message);
					}
					try
					{
						DnsHelper.QueryDnsRecords(
							name,
							queryType,
							new nsoftware.Sys.Internal.Public.CDNSAPIDLL.DNSEntryCallback(
								OnDnsApiEntry
							)
						);
					}
					catch (Exception e)
					{
						statusCode = 100;
						statusText = "Internal error: " + e.Message;
					}
					// Success depends only on whether any section received a record, so a helper
					// exception is still reported as OK when some records were added before it.
					if (records[0].Count > 0 || records[1].Count > 0 || records[2].Count > 0)
					{
						statusCode = ModeAuto;
						statusText = "OK";
					}
					else
					{
						statusCode = 100;
						statusText = "No records were found.";
					}
				}
				else
				{
					// An empty or blank name closes the connection and sends nothing, leaving the
					// status text empty.
					if (queryName.Length == 0)
					{
						Disconnect();
						return;
					}
					if (GetServer().Length == 0)
					{
						string message = "Could not determine DNS Server address. Please supply in DNSServer property.";
						throw new EngineException(ErrorServerMissing, message);
					}
					Connect();
					type = queryType;
					if (type == 100)
					{
						queryName = ToReverseLookupName(queryName);
						type = 12; // DNS_TYPE_PTR
					}

					// Transport mode 3 always starts from request id 0.
					if (transportMode == SourceAll)
					{
						nextRequestId = 0;
					}
					// Twelve-byte header: a two-byte id; a flags high byte of 0x01 (the RD bit,
					// 0x0100) when recursion is desired, else 0; a low byte of 0; a question count
					// of 1; and zero answer, authority and additional counts.
					sendBuffer = new ByteBuffer2();
					sendBuffer.AppendByte((byte)((nextRequestId & 0xFF00) >> 8));
					sendBuffer.AppendByte((byte)(nextRequestId & 0xFF));
					sendBuffer.AppendByte((byte)((recursionDesired) ? 1 : 0));
					sendBuffer.AppendByte(0);
					sendBuffer.AppendByte((byte)(0x0)); //QDCount
					sendBuffer.AppendByte((byte)(0x1)); //QDCount
					sendBuffer.AppendByte((byte)(0x0)); //ANCount
					sendBuffer.AppendByte((byte)(0x0)); //ANCount
					sendBuffer.AppendByte((byte)(0x0)); //NSCount
					sendBuffer.AppendByte((byte)(0x0)); //NSCount
					sendBuffer.AppendByte((byte)(0x0)); //ARCount
					sendBuffer.AppendByte((byte)(0x0)); //ARCount
					LogTrace("Request: id = " + nextRequestId.ToString() + ", recursive = " + recursionDesired.ToString() + ", domain: " + name, "Info");
					i = 0;
					nameBytes = StringHelper.GetBytes(queryName);
					// With UseIDNs on, a name that is not plain ASCII is converted with IdnToAscii
					// before encoding.
					if (useIdns && !(StringHelper.IsAsciiName(queryName)))
					{
						nameBytes = StringHelper.GetBytes(StringHelper.IdnToAscii(queryName));
					}
					while (i < nameBytes.Length)
					{
						k = i;
						while (i < nameBytes.Length && nameBytes[i] != '.')
						{
							i++;
						}
						sendBuffer.AppendByte((byte)(i - k));
						sendBuffer.AppendRange(nameBytes, k, i);
						if (i < nameBytes.Length)
						{
							i++;
						}
					}
					sendBuffer.AppendByte(0);
					sendBuffer.AppendByte(0x0); //QTYPE
					// Only the low byte carries the type; the high byte is fixed at 0.
					sendBuffer.AppendByte((byte)type); //QTYPE (QueryType)
					sendBuffer.AppendByte(0x0); //QCLASS
					sendBuffer.AppendByte(0x1); //QCLASS
					// The id wraps within 15 bits, so 0x7FFF is followed by 0.
					nextRequestId++;
					nextRequestId &= 0x7FFF;
					// Both timers restart before sending, so the wait below is measured from this
					// send whichever path carries the reply.
					StartTransportTimer();
					tcpConnection.ResetTimeoutStart();
					SendPacket(
						sendBuffer.ToArray()
					);
					if (GetTimeout() > 0)
					{
						while (statusText.Length == 0 || firingResult)
						{
							WaitOnTransport();
						}
					}
				}
			}
		}

		/// <summary>
		/// Callback from the DNS API helper. The section name chooses the list, and any name other
		/// than answer or authority lands in additional.
		/// </summary>
		public void OnDnsApiEntry(string name, int ttl, int type, int cls, string section, string response, string reason, ArrayList data)
		{
			int sectionNumber = 0x2; //Default: Additional
			if (StringHelper.EqualsOrdinal("additional", section))
			{
				sectionNumber = 0x2; //Additional
			}
			else if (StringHelper.EqualsOrdinal("authority", section))
			{
				sectionNumber = 0x1; //Authority
			}
			else if (StringHelper.EqualsOrdinal("answer", section))
			{
				sectionNumber = 0x0; //Answer
			}
			records[sectionNumber].Add(
				new DnsRecord(
					data, cls, name, ttl, type
				)
			);
		}

		/// <summary>
		/// TCP queries go through the length-prefixing TCP connection; all others go through the
		/// transport helper.
		/// </summary>
		private void SendPacket(byte[] packet)
		{
			if (useTcp)
			{
				tcpConnection.SendMessage(packet);
			}
			else
			{
				SendOnTransport(packet);
			}
		}

		/// <summary>
		/// Each call chooses TCP only for connection mode 2; in mode 0 ForwardData may switch to
		/// TCP after the first reply.
		/// </summary>
		public void Resolve(string name)
		{
			useTcp = false;
			if (connectionMode == ModeTcp)
			{
				useTcp = true;
			}
			SendQuery(name);
		}

		/// <summary>
		/// Tries the IPv4 form first: four dot-separated tokens, each prepended, then in-addr.arpa.
		/// Any exception clears the result, and the IPv6 form is tried next. When both forms fail,
		/// ErrorAddressParse is thrown.
		/// </summary>
		private string ToReverseLookupName(string address)
		{
			App.CertificateStorage.PathSplitter splitter = new App.CertificateStorage.PathSplitter(address, ".");
			string result = "";
			try
			{
				for (int i = 0; i < 4; i++)
				{
					result = StringHelper.TrimText(splitter.NextToken()) + "." + result;
				}
				result = result + "in-addr.arpa";
			}
			catch (Exception ex)
			{
				result = "";
			}
			if (result.Length == 0)
			{
				string[] groups = StringHelper.Split(address, ":", true, true);
				try
				{
					int nonEmptyCount = 0;
					for (int i = 0; i < groups.Length; i++)
					{
						if (groups[i].Length > 0)
							nonEmptyCount++;
					}
					for (int i = 0; i < groups.Length; i++)
					{
						string group = groups[i];
						if (group.Length == 0)
						{
							// An empty group that is neither first nor last stands for the omitted
							// zero groups, so 8 minus the count of non-empty groups blocks of
							// 0.0.0.0. are added.
							if (i != 0 && i < groups.Length - 1)
							{
								for (int missing = 0; missing < 8 - nonEmptyCount; missing++)
								{
									result = "0.0.0.0." + result;
								}
							}
						}
						else
						{
							// Each group is padded to four nibbles and its digits are prepended
							// one by one, which reverses them. For example, db8 adds 0. and then
							// d, b and 8, giving 8.b.d.0. in front of the earlier groups.
							for (int len = 4 - group.Length; len > 0; len--)
							{
								result = "0." + result;
							}
							for (int digit = 0; digit < group.Length; digit++)
							{
								result = group[digit] + "." + result;
							}
						}
					}
					result = result + "ip6.arpa";
				}
				catch (Exception ex)
				{
					result = "";
				}
			}
			if (result.Length == 0)
			{
				throw new EngineException(ErrorAddressParse, "Could not parse address <" + address + ">.");
			}
			return result;
		}

		public Certificate2 GetProxySettings()
		{
			return null;
		}

		public void SetProxySettings(Certificate2 value)
		{
		}

		public Certificate2 GetFirewallSettings()
		{
			return null;
		}

		public void SetFirewallSettings(Certificate2 value)
		{
		}

		public Certificate2 GetSocksSettings()
		{
			return null;
		}

		/// <summary>
		/// True only when the path is present and its text is exactly true.
		/// </summary>
		private bool IsJsonTrue(JsonWriter reader, string path)
		{
			return reader.IsStartDelimiter(path) && reader.GetRecordText().Equals("true");
		}

		/// <summary>
		/// Returns an empty node when the path is absent, so CountChildren yields 0 and the section
		/// is skipped.
		/// </summary>
		private NavigableNode GetJsonNode(JsonWriter reader, string path)
		{
			if (reader.IsStartDelimiter(path))
			{
				return reader.GetOptions();
			}
			return (new NavigableNode());
		}

		/// <summary>
		/// Adds each JSON entry to the list named by the section label, with the name's dots
		/// trimmed and TTL and type parsed as numbers. Records are logged only when the protocol
		/// log is on or the log level is at least 3.
		/// </summary>
		private void AddJsonRecords(NavigableNode nodes, string section)
		{
			if (nodes.CountChildren() <= 0) return;
			ProtocolLog("\t" + section + ":");
			for (int index = 0; index < nodes.CountChildren(); index++)
			{
				NavigableNode node = nodes.GetChildAt(index);
				int ttl = (int)(StringHelper.ParseLong(node.FindChild("TTL").GetValue()));
				int type = (int)(StringHelper.ParseLong(node.FindChild("type").GetValue()));
				DnsRecord record = new DnsRecord(
					StringHelper.TrimChars(node.FindChild("name").GetValue(), new char[] { '.' }),
					type,
					ttl,
					node.FindChild("data").GetValue()
				);
				if (section.Equals("ANSWERS"))
				{
					records[0].Add(record);
				}
				else if (section.Equals("AUTHORITY RECORDS"))
				{
					records[1].Add(record);
				}
				else if (section.Equals("ADDITIONAL RECORDS"))
				{
					records[2].Add(record);
				}
				if (protocolLogEnabled || GetLogLevel() >= 3)
				{
					LogRecord(record);
				}
			}
		}

		/// <summary>
		/// Parses a reply into records and status, then fires the result. DoH GET replies arrive as
		/// JSON; all others are DNS wire format.
		/// </summary>
		public override void ForwardData(byte[] data, string host, int port)
		{
			// This JSON path returns before the try block, so it skips the disconnect, TCP retry
			// and waiter notification in the finally block below.
			if (transportMode == SourceAll && dohMethod == 2)
			{
				JsonWriter reader = new JsonWriter(this, SyncRoot);
				reader.SetInputText(StringHelper.ToLatin1Text(data));
				reader.SetCacheContentLocked(true);
				reader.SetStringOptions(1);
				reader.ReadInput();
				reader.PushBack("/json/Status");
				statusCode = int.Parse(reader.GetRecordText());
				ProtocolLog("Go answer:");
				ProtocolLog("\tHEADER:");
				ProtocolLog("rcode = " + ResponseCodeName(statusCode));
				string line = "\t\theader flags: response";
				if (IsJsonTrue(reader, "/json/AD"))
				{
					line += ", answer was verified with DNSSEC";
				}
				if (IsJsonTrue(reader, "/json/TC"))
				{
					line += ", response truncated";
				}
				if (IsJsonTrue(reader, "/json/RD"))
				{
					line += ", recursion desired";
				}
				if (IsJsonTrue(reader, "/json/RA"))
				{
					line += ", recursion available";
				}
				ProtocolLog(line + ".");
				NavigableNode questions = GetJsonNode(reader, "/json/Question");
				// When GetLineNumber returns 0, Question is read as a single object; otherwise it
				// is walked as a list of entries.
				int questionKind = reader.GetLineNumber();
				NavigableNode answers = GetJsonNode(reader, "/json/Answer");
				NavigableNode additional = GetJsonNode(reader, "/json/Additional");
				NavigableNode authority = GetJsonNode(reader, "/json/Authority");
				line = "\t\tquestions = " + questions.CountChildren().ToString();
				line += ", answers = " + answers.CountChildren().ToString();
				line += ", authority records = " + authority.CountChildren().ToString();
				line += ", additional = " + additional.CountChildren().ToString();
				string questionName = "";
				if (questionKind == 0)
				{
					questionName = StringHelper.TrimChars(questions.FindChild("name").GetValue(), new char[] { '.' });
					line += "\t\t" + questionName + ", type = " + questions.FindChild("type").GetValue();
					ProtocolLog(line);
					line = "";
				}
				else
				{
					for (int index = 0; index < questions.CountChildren(); index++)
					{
						if (index == 0)
						{
							ProtocolLog(line + "\tQUESTIONS:");
							line = "";
						}
						NavigableNode question = questions.GetChildAt(index);
						questionName = StringHelper.TrimChars(question.FindChild("name").GetValue(), new char[] { '.' });
						line += "\t\t" + questionName + ", type = " + question.FindChild("type").GetValue();
						ProtocolLog(line);
						line = "";
					}
				}
				if (statusCode != 0)
				{
					statusText = ResponseCodeName(statusCode);
				}
				// Here the no-records test counts answers and additional entries. The records are
				// still added afterwards, even when the status has been set to 100.
				if ((answers.CountChildren() + additional.CountChildren()) == 0)
				{
					statusCode = 100;
					statusText = "No records were found.";
				}
				AddJsonRecords(answers, "ANSWERS");
				AddJsonRecords(authority, "AUTHORITY RECORDS");
				AddJsonRecords(additional, "ADDITIONAL RECORDS");
				if (reader.IsStartDelimiter("/json/Comment"))
				{
					ProtocolLog("\tComment: " + reader.GetRecordText());
				}
				if (StringHelper.IsNullOrEmptyText(statusText))
					statusText = "OK";
				// The flag is set around FireResult so that a SendQuery started from the handler
				// waits instead of clearing these records.
				firingResult = true;
				FireResult(nextRequestId, questionName, statusCode, statusText, false);
				firingResult = false;
				return;
			}
			try
			{
				ByteBuffer2 questionNameBuffer = new ByteBuffer2();
				int offset = LogNone;
				// A reply shorter than the 12-byte header is ignored. The return still runs the
				// finally block, which can retry over TCP and wakes the waiters.
				if (data.Length < 0xC)
				{
					return;
				}
				ProtocolLog("Got answer:");
				ProtocolLog("\tHEADER:");
				// Header fields are big-endian pairs: bytes 0x12 0x34 give 0x1234.
				int id = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				int flags = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				// The TC bit 0x200 marks truncation and the low four bits are the rcode. Flags
				// 0x8380 therefore mean truncated with rcode 0.
				int tc = (flags & 0x200) >> 9; // truncation
				statusCode = (flags & 0x000F);
				responseTruncated = ((flags & 0x200) == 0x200 ? true : false);
				// In mode 0 the truncation bit decides whether the finally block sends the query
				// again over TCP.
				if (connectionMode == ModeAuto)
				{
					if ((flags & 0x200) != 0)
						useTcp = true;
					else
						useTcp = false;
				}
				ProtocolLog("\t\topcode = " + OpcodeName((flags & 0x7800) >> 11) + ", id = " + id.ToString() + ", rcode = " + ResponseCodeName(statusCode));
				ProtocolLog("\t\theader flags: " + HeaderFlagsText(flags));
				int questionCount = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				int answerCount = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				int authorityCount = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				int additionalCount = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
				ProtocolLog("\t\tquestions = " + questionCount.ToString() + ", answers = " + answerCount.ToString() + ", authority records = " + authorityCount.ToString() + ", additional = " + additionalCount.ToString() + CrLfText);
				// The reply is copied into responseBuffer so that ReadName can follow compression
				// pointers anywhere in it.
				responseBuffer.SetContent(data, data.Length);
				for (int i = 0; i < questionCount; i++)
				{
					offset = ReadName(responseBuffer, offset, questionNameBuffer);
					// Parsing stops once a question's type and class would run past the end of the
					// data.
					if (offset + 4 > data.Length)
					{
						break;
					}
					int questionType = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
					int questionClass = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
					if (i == 0)
					{
						ProtocolLog("\tQUESTIONS:");
					}

					ProtocolLog("\t\t" + questionNameBuffer.GetString() + ", type = " + TypeName(questionType) + ", class = " + ClassName(questionClass));
				}
				if (statusCode != 0)
				{
					statusText = ResponseCodeName(statusCode);
				}
				// In the wire path, the no-records test counts answers and authority records only.
				if ((answerCount + authorityCount) == 0)
				{
					statusCode = 100;
					statusText = "No records were found.";
				}
				int section = 0;
				// Records are assigned to sections by position. With 2 answers, 1 authority record
				// and 3 additional records, positions 0 and 1 are answers, 2 is authority and 3 to
				// 5 are additional. No more than 256 records are read.
				for (int i = 0; i < (answerCount + authorityCount + additionalCount); i++)
				{
					if (i >= ByteRange)
					{
						break;
					}
					ByteBuffer2 recordName = new ByteBuffer2();
					offset = ReadName(responseBuffer, offset, recordName);
					// The ten fixed bytes (type, class, TTL and data length) must fit, and so must
					// the data; otherwise the remaining records are dropped.
					if (offset + 10 > data.Length)
					{
						break;
					}
					int recordType = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
					int recordClassHigh = data[offset++];
					int recordClassLow = data[offset++];
					int ttl = ((data[offset++] & 0xFF) * ByteRange * ByteRange * ByteRange + (data[offset++] & 0xFF) * ByteRange * ByteRange + (data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
					int dataLength = ((data[offset++] & 0xFF) * ByteRange + (data[offset++] & 0xFF));
					if (offset + dataLength > data.Length)
					{
						break;
					}
					if (i < answerCount)
					{
						section = 0;
					}
					else if (i < (answerCount + authorityCount))
					{
						section = 1;
					}
					else if (i < (answerCount + authorityCount + additionalCount))
					{
						section = 2;
					}
					// The record gets the whole reply plus the offset and length of its data, so
					// compressed names inside the data can still be resolved.
					records[section].Add(
						new DnsRecord(
							data,
							offset,
							dataLength,
							recordName.GetString(),
							ttl,
							recordType
						)
					);
					offset += dataLength;
				}
				// Records are logged after parsing, grouped by section, and only when the protocol
				// log is on or the log level is at least 3.
				for (int i = 0; i < SourceAll && ( protocolLogEnabled || GetLogLevel() >= 3 ) ; i++)
				{
					if (records[i].Count > 0)
					{
						if (i == 0)
						{
							ProtocolLog("\tANSWERS:");
						}
						else if (i == 1)
						{
							ProtocolLog("\tAUTHORITY RECORDS:");
						}
						else if (i == 2)
						{
							ProtocolLog("\tADDITIONAL RECORDS:");
						}
						for (int index = 0; index < records[i].Count; index++)
						{
							LogRecord((DnsRecord)(records[i][index]));
						}
					}
				}
				if (StringHelper.IsNullOrEmptyText(statusText))
					statusText = "OK";
				firingResult = true;
				FireResult(id, questionNameBuffer.GetString(), statusCode, statusText, ((tc != 0) ? true : false));
			}
			finally
			{
				// The connection is closed only when TimeoutCount is positive and a status was
				// set, so a reply too short to parse leaves it open.
				if (TimeoutCount > 0 && statusText.Length > 0)
				{
					try
					{
						Disconnect();
					}
					catch (EngineException ex)
					{ }
				}
				firingResult = false;
				// A retry inside this finally block runs on the receiving thread and waits for its
				// own reply before waiters on SyncRoot are notified below.
				if (connectionMode == ModeAuto)
				{
					// The retry reuses queryName, which for a reverse lookup already holds the
					// arpa form; a retry failure is kept as the pending error (SetLastError) and is not rethrown.
					if (useTcp)
					{
						try
						{
							SendQuery(queryName);
						}
						catch (EngineException retryError)
						{
							SetLastError(retryError);
						}
					}
				}
				// Wakes SendQuery and any other thread blocked on SyncRoot.
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}

		/// <summary>
		/// Returns the offset just after the name in the original data and leaves the dotted name
		/// in target.
		/// </summary>
		private int ReadName(ByteBuffer2 source, int position, ByteBuffer2 target)
		{
			target.Clear();
			return ReadNameLabels(source, position, target);
		}

		/// <summary>
		/// Reads length-prefixed labels and follows compression pointers, whose top two bits are
		/// set. The returned offset is the byte after the first pointer if one was met, otherwise
		/// the byte after the closing 0. Running past the end returns the buffer length.
		/// </summary>
		private int ReadNameLabels(ByteBuffer2 source, int position, ByteBuffer2 target)
		{
			byte[] data = source.ToArray();
			int length = Math.Min(source.GetLength(), data.Length);
			int next = -1;
			int jumps = 0;
			while (true)
			{
				if (position >= length)
				{
					return (next >= 0) ? next : source.GetLength();
				}
				if (data[position] == 0)
				{
					return (next >= 0) ? next : position + 1;
				}
				// Bytes 0xC0 0x0C jump to offset 0x0C, that is 12; the first jump fixes the return
				// offset at the pointer position plus 2.
				if ((data[position] & 0xC0) != 0)
				{
					if (next < 0)
					{
						next = position + 2;
					}
					// Jumps are capped at the data length, so a pointer loop ends instead of
					// spinning.
					if (position + 1 >= length || ++jumps > length)
					{
						return next;
					}
					position = (ByteRange * (data[position] & 0x3F) + (data[position + 1] & 0xFF));
					continue;
				}
				if (target.GetLength() > 0)
				{
					target.AppendByte((byte)'.');
				}
				// Label bytes are clamped to the data length, so a label length that overruns the
				// end copies only what exists.
				int end = position + 1 + (data[position] & 0xFF);
				target.AppendRange(data, position + 1, Math.Min(end, length));
				position = end;
			}
		}

		/// <summary>
		/// Reports a finished query to the sink with its id, question name, code, text and
		/// truncation flag.
		/// </summary>
		public void FireResult(int requestId, string name, int code, string description, bool truncated)
		{
			if (sink != null)
			{
				sink.SetFieldOption(requestId, name, code, description, truncated);
			}
		}

		public override void OnError(int code, string description)
		{
			if (sink != null)
			{
				sink.SetFieldName(code, description);
			}
		}

		public void FireLogMessage(int level, string message, string logType)
		{
			if (sink != null)
			{
				sink.SetFieldValue(level, message, logType);
			}
		}

		/// <summary>
		/// Handles the resolver's own settings. A read request returns the current value, a write
		/// returns an empty string, and unknown names go to the base class.
		/// </summary>
		protected internal override string ProcessOption(SettingsReader setting)
		{
			if (setting.IsSetting("DNSProtocolLog")) 
			{
				if (setting.IsReadRequest()) 
				{
					return protocolLog.GetText();
				}
				protocolLogEnabled = setting.GetBoolean();
			} 
			else if (setting.IsSetting("ConnectionMode")) 
			{
				if (setting.IsReadRequest()) 
				{
					return connectionMode.ToString();
				}
				connectionMode = setting.GetInteger();
			}
			else if (setting.IsSetting("DoHMethod")) 
			{
				if (setting.IsReadRequest()) 
				{
					return dohMethod.ToString();
				}
				dohMethod = setting.GetInteger();
			}
			else if (setting.IsSetting("ResponseTruncated") && setting.IsReadRequest()) 
			{
				return responseTruncated.ToString();
			}
			else if (setting.IsSetting("UseIDNs")) 
			{
				if (setting.IsReadRequest()) 
				{
					return useIdns.ToString();
				}
				useIdns = setting.GetBoolean();
			}
			else if (setting.IsSetting("UseDNSAPIDLL")) 
			{
				if (setting.IsReadRequest()) 
				{
					return useDnsApi.ToString();
				}
				else if (!PdfConstants.RunningOnWindows() && setting.GetBoolean()) 
				{
					string message = "UseDNSAPIDLL is not supported on this operating system.";
					throw new EngineException(ErrorNotAvailable, message);
				}
				useDnsApi = setting.GetBoolean();
			}
			else 
			{
				return base.ProcessOption(setting);
			}
			return "";
		}

		/// <summary>
		/// Every protocol line goes to the trace log at level 3, and also to the stored protocol
		/// log while that is enabled.
		/// </summary>
		private void ProtocolLog(string message)
		{
			if (protocolLogEnabled)
			{
				protocolLog.AppendStr(message + CrLfText);
			}
			LogTrace(message, "Info");
		}

		public void LogMessage(int level, string message, string logType)
		{
			// Only messages at or below the current log level are forwarded to the host.
			if (level > GetLogLevel())
			{
				return;
			}
			FireLogMessage(level, message, logType);
		}

		public void LogInfo(string message, string logType)
		{
			LogMessage(
				1,
				message,
				logType
			);
		}

		public void LogTrace(string message, string logType)
		{
			LogMessage(
				3,
				message,
				logType
			);
		}

		/// <summary>
		/// Logs the name, type and TTL, then walks the fields by moving the record's field index,
		/// so that index ends on the last field.
		/// </summary>
		private DnsResolver LogRecord(DnsRecord record)
		{
			ProtocolLog("\t->\t" + record.GetName());
			ProtocolLog("\t\ttype\t= " + record.GetTypeName());
			ProtocolLog("\t\tttl\t= " + record.GetTtl());
			for (int i = 0; i < record.GetFieldCount(); i++)
			{
				record.SetFieldIndex(i);
				ProtocolLog("\t\t" + record.GetFieldName() + "\t= " + record.GetFieldText());
			}
			return this;
		}

		private static string OpcodeName(int value)
		{
			switch (value)
			{
				case 0x0: return "QUERY";
				case 0x1: return "IQUERY";
				case 0x2: return "STATUS";
				default: return "UNKNOWN";
			}
		}

		private static string ResponseCodeName(int value)
		{
			switch (value)
			{
				case 0: return "No error"; /* DNS_ERROR_RESPONSE_CODES_BASE */
				case 1: return "Format error"; /* DNS_ERROR_RCODE_FORMAT_ERROR */
				case 2: return "Server failure"; /* DNS_ERROR_RCODE_SERVER_FAILURE */
				case 3: return "Name error"; /* DNS_ERROR_RCODE_NAME_ERROR */
				case 4: return "Not implemented"; /* DNS_ERROR_RCODE_NOT_IMPLEMENTED */
				case 5: return "Refused"; /* DNS_ERROR_RCODE_REFUSED */
				default: return "Unknown Error";
			}
		}

		/// <summary>
		/// Example: flags 0x8180 give response, recursion desired, recursion available.
		/// </summary>
		private static string HeaderFlagsText(int value)
		{
			string text = ((value & 0x8000) != 0 ? "response" : "query");
			if ((value & 0x400) != 0)
			{
				text += ", authoritative answer";
			}
			if ((value & 0x200) != 0)
			{
				text += ", response truncated";
			}
			if ((value & 0x100) != 0)
			{
				text += ", recursion desired";
			}
			if ((value & 0x80) != 0)
			{
				text += ", recursion available";
			}
			return text + ".";
		}

		private static string TypeName(int value)
		{
			switch (value)
			{
				case 0x1: return "A";
				case 0x2: return "NS";
				case 0x3: return "MD";
				case 0x4: return "MF";
				case 0x5: return "CNAME";
				case 0x6: return "SOA";
				case 0x7: return "MB";
				case 0x8: return "MG";
				case 0x9: return "MR";
				case 0xA: return "NULL";
				case 0xB: return "WKS";
				case 0xC: return "PTR";
				case 0xD: return "HINFO";
				case 0xE: return "MINFO";
				case 0xF: return "MX";
				case 0x10: return "TXT";
				case 0x11: return "RP";
				case 0x12: return "AFSDB";
				case 0x13: return "X25";
				case 0x14: return "ISDN";
				case 0x15: return "RT";
				case 0x1C: return "AAAA";
				case 0x21: return "SRV";
				case 0x23: return "NAPTR";
				case 0x25: return "CERT";
				case 0x26: return "A6";
				case 0x27: return "DNAME";
				case 0xFC: return "AXFR";
				case 0xFD: return "MAILB";
				case 0xFE: return "MAILA";
				case 0xFF: return "*";
				default: return "UNKNOWN";
			}
		}

		private static string ClassName(int value)
		{
			switch (value)
			{
				case 0x1: return "IN";
				case 0x2: return "CS";
				case 0x3: return "CH";
				case 0x4: return "HS";
				case 0xFF: return "*";
				default: return "UNKNOWN";
			}
		}
	}

	/// <summary>
	/// Sends each query with a two-byte big-endian length prefix and reassembles the
	/// length-prefixed reply before passing it to DnsResolver.ForwardData.
	/// </summary>
	internal class TcpConnection2 : SecureTcpClient
	{
		private DnsResolver resolver;
		/// <summary>
		/// Number of reply bytes still expected, decoded from the prefix.
		/// </summary>
		private int remaining;
		/// <summary>
		/// Number of prefix bytes read so far, from 0 to 2.
		/// </summary>
		private int headerBytes;
		private ByteBuffer2 received = new ByteBuffer2();

		public TcpConnection2(object lockObject, DnsResolver owner)
			: base(null, lockObject)
		{
			resolver = owner;
			remaining = 0;
			headerBytes = 0;
		}

		/// <summary>
		/// Resets the reassembly state before sending, so every reply is framed from its own
		/// prefix. A 300-byte query is sent as 0x01 0x2C followed by the query.
		/// </summary>
		public void SendMessage(byte[] message)
		{
			remaining = 0;
			headerBytes = 0;
			received.Clear();
			ByteBuffer2 packet = new ByteBuffer2();
			packet.AppendByte((byte)((message.Length >> 8) & 0xFF));
			packet.AppendByte((byte)(message.Length & 0xFF));
			packet.AppendAll(message);
			SendBytes(
				packet.ToArray()
			);
		}

		public override void HandleControl(int code, string text)
		{
		}

		public void OnTrace(string message, int code, string logType)
		{
		}

		public override void FireSSLStatus(string message)
		{
		}

		public override void FireSSLServerAuthentication(byte[] certificate, string fingerprint, string issuer, string status, bool[] accept)
		{
		}

		public override void OnDataReceived(byte[] data, bool endOfLine)
		{
			int index = 0;
			// The prefix may arrive split across reads; bytes 0x01 and 0x2C give remaining =
			// 0x0100 | 0x2C = 300.
			for (; headerBytes < 2 && index < data.Length; index++)
			{
				headerBytes++;
				remaining |= (0xFF & data[index]) << (8 * (2 - headerBytes));
			}
			// A read made up of only the two prefix bytes appends nothing; the next read then
			// starts at index 0 and is appended whole.
			if (headerBytes == 2 && index < data.Length)
			{
				if (index > 0)
				{
					byte[] rest = new byte[data.Length - index];
					SystemUtilities.CopyBytes(data, index, rest, 0, rest.Length);
					data = rest;
				}
				// The chunks after the prefix are collected, so a reply split across reads reaches
				// ForwardData whole.
				received.AppendAll(data);
				remaining -= data.Length;
				// The reply is passed on and the connection closed once the announced length has
				// been received.
				if (remaining <= 0)
				{
					resolver.ForwardData(
						received.ToArray(), GetRemoteHost(), GetRemotePort()
					);
					try
					{
						ChangeConnection(false, false);
					}
					catch (EngineException ex)
					{ }
				}
			}
		}

		public override void OnError(int code, string description)
		{			
		}

		/// <summary>
		/// Status lines are passed to the resolver's OnError, which reports them to the sink.
		/// </summary>
		public override void OnStatusLine(int code, string description)
		{
			resolver.OnError(code, description);
		}

		public override void OnFlush()
		{
		}
	}

	/// <summary>
	/// Transport for modes 1 and 2, with TLS in mode 2. It sends length-prefixed queries to the
	/// resolver's server and collects each reply in a buffer per host and port.
	/// </summary>
	internal class TcpTransport : SecureTcpClient, IPdfCheckState
	{
		/// <summary>
		/// Maps host:port to the bytes received so far; SetChecked replaces it.
		/// </summary>
		private System.Collections.Hashtable pending = new System.Collections.Hashtable();
		private DnsResolver resolver;
		private IFormFieldSink sink;
		private bool active;

		public TcpTransport(object owner, object lockObject, DnsResolver dnsResolver)
			: base(null, lockObject)
		{
			resolver = dnsResolver;
			if (owner is IFormFieldSink)
			{
				sink = (IFormFieldSink)owner;
			}
			// Transport mode 2 turns on TLS (SetSslEnabled) at construction, so changing the mode later requires
			// a new transport.
			if (resolver.GetTransportMode() == DnsResolver.SourceAdditional)
			{
				SetSslEnabled(true);
			}
		}

		public bool IsChecked()
		{
			return active;
		}

		/// <summary>
		/// Throws code 104 when asked to activate while already active; any other call copies the
		/// resolver's timeout and clears the pending buffers.
		/// </summary>
		public void SetChecked(bool value)
		{
			if ((IsChecked() && value))
			{
				string message = "Control is already Active.";
				throw new EngineException(104, message);
			}
			SetTimeout(resolver.GetTimeout());
			active = value;
			pending = new System.Collections.Hashtable();
		}

		/// <summary>
		/// Empty data sends nothing. Otherwise a two-byte length is prefixed, and the connection is
		/// opened or reopened when the resolver's server or port has changed.
		/// </summary>
		public void SetCheckData(byte[] data)
		{
			if ((data == null || data.Length == 0))
			{
				return;
			}
			int length = data.Length;
			string server = resolver.GetPeerHost();
			int port = resolver.GetRemotePort();
			data = StringHelper.ConcatBytes(
				StringHelper.ToBigEndianBytes(length, 2),
				data
			);
			length += 2;
			WaitMilliseconds(0);
			if (IsConnected())
			{
				if (!(GetRemoteHost().Equals(server)) || GetRemotePort() != port)
				{
					ChangeConnection(false);
					SetRemoteHost(server);
					SetRemotePort(port);
					ChangeConnection(true);
				}
			}
			else
			{
				SetLocalHost(resolver.GetLocalHost());
				SetLocalPort(resolver.GetLocalPort());
				SetRemoteHost(server);
				SetRemotePort(port);
				ChangeConnection(true);
			}
			SendRange(data, 0, length);
		}

		/// <summary>
		/// Uses a timeout of 60 for the connect or disconnect itself, then restores the resolver's
		/// timeout.
		/// </summary>
		private void ChangeConnection(bool connect)
		{
			SetTimeout(60);
			SetConnected(connect);
			SetTimeout(resolver.GetTimeout());
		}

		private void AppendData(byte[] data, string host, int port)
		{
			string key = host + ":" + port;
			ByteBuffer2 buffer = null;
			if (!(pending.ContainsKey(key)))
			{
				buffer = new ByteBuffer2();
				SystemUtilities.SetSynchronized(
					pending, key, buffer
				);
			}
			else
			{
				buffer = (ByteBuffer2)(SystemUtilities.GetSynchronized(pending, key));
			}
			buffer.AppendAll(data);
			// The length is read from the first two buffered bytes. With a prefix of 0x00 0x1E,
			// forwarding waits until 32 bytes are buffered.
			int messageLength = StringHelper.ReadBigEndian(
				buffer.ToArray(),
				0,
				2
			);
			// A reply is forwarded once the buffer holds the announced length plus the 2-byte
			// prefix.
			if (buffer.GetLength() >= messageLength + 2)
			{
				resolver.ForwardData(
					buffer.GetFrom(2),
					host,
					port
				);
				// The consumed bytes are removed and the connection is closed after each complete
				// reply.
				buffer.Remove(0, messageLength + 2);
				try
				{
					ChangeConnection(false, false);
				}
				catch (EngineException ex)
				{ }
			}
		}

		public override void OnDataReceived(byte[] data, bool endOfLine)
		{
			AppendData(data, GetRemoteHost(), GetRemotePort());
		}

		public override void OnStatusLine(int code, string description)
		{
			if (sink != null)
			{
				sink.SetFieldName(code, description);
			}
		}

		public override void FireSSLStatus(string message)
		{
			if (sink != null)
			{
				sink.ExportFieldData(GetRemoteHostIP(), GetRemotePort(), message);
			}
		}

		public override void FireSSLServerAuthentication(byte[] certificate, string fingerprint, string issuer, string status, bool[] accept)
		{
			if (sink != null)
			{
				sink.ImportFieldData(GetRemoteHost(), GetRemotePort(), certificate, fingerprint, issuer, status, accept);
			}
		}

		/// <summary>
		/// These members map the IPdfCheckState calls used by DnsResolver onto the base client's
		/// timer reset, interrupt and wait.
		/// </summary>
		public void ToggleChecked()
		{
			base.ResetTimeoutStart();
		}

		public void ResetChecked()
		{
			base.Interrupt();
		}

		public void ClearCheckData()
		{
			base.WaitForTimeout();
		}
	}
}
