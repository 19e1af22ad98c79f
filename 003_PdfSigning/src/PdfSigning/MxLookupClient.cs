/*
 * Sends DNS MX queries through the inherited connection to a DNS server taken from the system or
 * the Windows registry, and turns replies into mail-server records. QueryMxAsync builds the query
 * packet, connects if needed, sends it and then waits until pendingRequestId is cleared, the
 * connection drops or the timeout runs out. Replies arrive in SendDataAsync, which decodes the
 * header, question and answer sections with ReadName, keeps the lowest-preference server and
 * reports each record through OnMxRecord. Clearing pendingRequestId in OnMxRecord or NotifyStatus
 * is what ends the wait. Only one query may be pending at a time.
 */
namespace PdfSigning {
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Text;

	internal class MxLookupClient : SecureConnection {
		public const int BusyCode = 530;
		private const int DnsPort = 53;
		/// <summary>
		/// Id of the query being waited on; zero means idle, and a non-zero value makes a new
		/// QueryMxAsync throw BusyCode.
		/// </summary>
		private int pendingRequestId;
		private IProgressEvents events;
		private string mailServer = "";
		private string queryDomain = "";
		/// <summary>
		/// Id for the next query, kept in 1..32767 by QueryMxAsync and SetRequestId.
		/// </summary>
		internal protected int requestId = 1;
		private string statusText = "";

		public MxLookupClient(object owner, object context) : base(owner, context) {
			if (owner is IProgressEvents) {
				events = (IProgressEvents) owner;
			}
			Reset();
		}

#pragma warning disable CS1998
		public override async Task InitializeAsync() {
			Reset();
		}
#pragma warning restore CS1998

		private void Reset() {
			mailServer = "";
			queryDomain = "";
			requestId = 1;
			pendingRequestId = 0;
			statusText = "";
			// Sets the default timeout of 60, then port 53, then tries to choose a DNS server. A
			// PdfException from this setup is swallowed, so construction still succeeds.
			SetTimeout(60);
			try {
				SetServerPort(DnsPort);

				// Server discovery is skipped on Mono. Otherwise the system DNS server is tried
				// first, then each registry key in turn until one yields a server.
				if (System.Type.GetType("Mono.Runtime") == null) {
#pragma warning disable 0219
					if (TryUseSystemDnsServer() == false) {
						if (ReadDnsServersFromRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters") == false) {
							ReadDnsServersFromRegistry(@"System\CurrentControlSet\Services\VxD\MSTCP");
						}
					}
#pragma warning restore 0219
				}
			} catch (PdfException) {}
		}

		bool ReadDnsServersFromRegistry(string keyPath) {
			if (SecurityProviderBase.IsWindows()) {
				string servers = DnsHelper.ReadDnsServersFromKey(keyPath);
				if (servers.Length > 0) {
					// The value may list several servers separated by spaces or commas; only the
					// first is used.
					string[] parts = servers.Split(new char[] { ' ', ',' });
					SetServer(parts[0]);
					return true;
				}
			}
			return false;
		}

		bool TryUseSystemDnsServer() {
			if (SecurityProviderBase.IsWindows()) {
				string server = DnsHelper.GetDnsServer();
				if (server != null) {
					SetServer(server);
					return true;
				}
			}
			return false;
		}

		public async Task QueryMxAsync(string domain) {
			// A null or empty domain runs no query: it clears the results, marks the client idle
			// and disconnects. ProbeAsync relies on this.
			if (domain == null || domain.Length == 0) {
				mailServer = "";
				statusText = "";
				pendingRequestId = 0;
				try {
					await SetConnectedAsync(false);
				} catch (PdfException) {}
				return;
			}
			if (pendingRequestId != 0) {
				throw new PdfException(BusyCode, "Busy performing current action.");
			}
			// With a timeout of zero, no id is recorded and the wait loop below never runs, so the
			// method returns once the packet is sent.
			if (TimeoutSeconds > 0) {
				pendingRequestId = requestId;
			}
			mailServer = "";
			statusText = "";
			queryDomain = domain;
			byte[] domainBytes = StringUtil.GetBytes(domain);
			int start = domain.LastIndexOf('@') + 1;
			// 12 header bytes, the encoded name (its length plus 2) and 4 bytes for type and
			// class. For "example.com", 11 + 18 = 29 bytes.
			byte[] packet = new byte[13 + domain.Length - start + 5];
			int labelLength, dot, pos;
			pos = 0;
			// The DNS header starts with the id in big-endian order. The next byte asks for
			// recursion, and the question count is 1.
			packet[pos++] = ((byte) (requestId >> 8));
			packet[pos++] = ((byte) (requestId & 255));
			packet[pos++] = 1;
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 1;
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 0;
			// Writes each dot-separated label as a length byte followed by its bytes:
			// "example.com" becomes 7 "example" 3 "com".
			do {
				dot = domain.IndexOf('.', start);
				if (dot == -1) {
					labelLength = domain.Length - start;
				} else {
					labelLength = dot - start;
				}
				packet[pos++] = ((byte) labelLength);
				Array.Copy(domainBytes, start, packet, pos, labelLength);
				pos += labelLength;
				start = dot + 1;
			} while (dot != -1);
			// Writes the zero byte that ends the name, then type 15 (MX) and class 1 (IN).
			packet[pos++] = 0;
			packet[pos++] = 0;
			packet[pos++] = 15;
			packet[pos++] = 0;
			packet[pos++] = 1;
			requestId++;
			// The id wraps to 15 bits and skips zero: 32767 becomes 32768, masks to 0, then
			// becomes 1.
			requestId = requestId & 32767;
			if (requestId == 0) {
				requestId++;
			}
			try {
				long currentTime = App.Core.Clock.Now2();
				if (IsConnected() == false) {
					await SetConnectedAsync(true);
				}

				await SendAsync(packet);
				while (IsConnected() && pendingRequestId != 0) {
					// The remaining time is recomputed from the query's start on each pass. Once
					// it reaches zero or less, the call throws a timeout error.
					int timeout = (int)((TimeoutSeconds * TimeoutUnit) - (App.Core.Clock.Now2() - currentTime));
					if (timeout <= 0) {
						throw new PdfException(201, "Timeout.");
					}
					await WaitAsync(timeout);
				}

			} finally {
				// Clears the pending id on every exit path, including a timeout or a send failure,
				// so the next query is not rejected as busy.
				lock (SyncRoot) {
					pendingRequestId = 0;
				}
			}
		}

		internal override async Task ProbeAsync() {
			await QueryMxAsync(null);
		}

		public int GetRetryCount() { return GetRetries(); }
		public void SetServerPort(int port) { SetRemotePort(port); }
		public string GetServerName() { return GetRemoteHost(); }

		public virtual void SetServer(string server) {
			SetRemoteHost(server);
		}

		public string GetQueryDomain() { return queryDomain; }

		public bool IsIdle() { return (pendingRequestId == 0); }

		public string GetMailServer() { return mailServer; }

		public int GetRequestId() {
			lock (SyncRoot) {
				return requestId;
			}
		}

		public void SetRequestId(int id) {
			lock (SyncRoot) {
				if (id < 1 || id > 32767) {
					throw new PdfException(202, "RequestId out of range.");
				}
				requestId = id;
			}
		}

		public virtual string GetStatusText() {
			return statusText;
		}

		/// <summary>
		/// Appends a possibly compressed name to name and returns the position just after it in the
		/// original stream. After a pointer, that is two bytes past the first pointer. Truncated
		/// data returns data.Length.
		/// </summary>
		int ReadName(byte[] data, int pos, App.Core.TextBuilder name) {
			if (pos >= data.Length) {
				return data.Length;
			}

			int next = 0;
			int jumps = 0;
			while (pos < data.Length && data[pos] != 0) {
				if ((data[pos] & 192) > 0) {  // 1100 0000
					// Pointer hops are capped at half the data length, so a cycle of pointers
					// still ends.
					if (pos + 2 > data.Length || ++jumps > data.Length / 2) {
						return (next > 0) ? next : data.Length;
					}
					if (next == 0) {
						next = pos + 2;
					}
					pos = StringUtil.ReadInt(data, pos, 2) & 16383; //0011 1111 1111 1111
				} else {
					int labelLength = data[pos];
					if (pos + 1 + labelLength > data.Length) {
						return (next > 0) ? next : data.Length;
					}
					if (name.Length > 0) {
						name.AppendChar('.');
					}
					name.AppendString(StringUtil.GetString(data, (int)(pos + 1), labelLength));
					pos += labelLength + 1;
				}
			}
			if (next > 0) {
				return next;
			} else if (pos >= data.Length) {
				return data.Length;
			} else {
				return (pos + 1);
			}
		}

		public override void NotifyStatus(int code, string message) {

			pendingRequestId = 0;
			if (events != null) {
				events.ReportStep(code, message);
			}
		}

		public virtual int GetPaddingLength() { return 0; }

		
		/// <summary>
		/// Replies shorter than the 12-byte header are ignored and leave the query pending until
		/// the timeout. The response code is the low four bits of byte 3.
		/// </summary>
		public async override Task SendDataAsync(byte[] data, string source, int port) {
			App.Core.TextBuilder queryName = new App.Core.TextBuilder();
			if (data.Length >= 12) {
				int id = StringUtil.ReadInt(data, 0, 2);
				int responseCode = (data[3] & 15);
				int pos = 12;
				bool flag = false;
				switch (responseCode) {
					case 1:
						statusText = "Format error";
						break;
					case 2:
						statusText = "Server failure";
						break;
					case 3:
						statusText = "Name error";
						break;
					case 4:
						statusText = "Not implemented";
						break;
					case 5:
						statusText = "Refused";
						break;
					// Every non-zero code falls out of the switch. The question name at offset 12
					// is read and reported with that code and an empty server.
					default:
						statusText = "Unknown Error";
						break;
					case 0:
						int questionCount = StringUtil.ReadInt(data, 4, 2);
						int answerCount = StringUtil.ReadInt(data, 6, 2);
						StringUtil.ReadInt(data, 8, 2);
						StringUtil.ReadInt(data, 10, 2);
						if (answerCount == 0) {
							statusText = "No mail servers were found.";
							OnMxRecord(id, queryName.GetText(), "", 0, 0, 100, statusText, flag);
							return;
						}
						for (int question = 0; question < questionCount; question++) {
							// Each question is a name followed by 4 bytes of type and class.
							pos = ReadName(data, pos, queryName) + 4;
						}
						string bestServer = "";
						int bestPreference = 65535;
						List<Tuple<string, int, int>> mxRecords = new List<Tuple<string, int, int>>();
						for (int answer = 0; answer < answerCount; answer++) {
							App.Core.TextBuilder answerName = new App.Core.TextBuilder();
							pos = ReadName(data, pos, answerName);
							// Stops at the first answer whose fixed 10-byte fields or data would
							// run past the end. Records already collected are still reported.
							if (pos + 10 > data.Length) {
								break;
							}
							int recordType = StringUtil.ReadInt(data, pos, 2);
							pos += 2;
							int recordClass = StringUtil.ReadInt(data, pos, 2);
							pos += 2;
							int ttl = StringUtil.ReadInt(data, pos, 4);
							pos += 4;
							int dataLength = StringUtil.ReadInt(data, pos, 2);
							pos += 2;
							if (pos + dataLength > data.Length) {
								break;
							}
							// MX data is a 2-byte preference followed by the exchange name. The
							// strict less-than keeps the first server among equal preferences.
							if (recordType == 15 && recordClass == 1 && dataLength >= 2) {
								int preference = StringUtil.ReadInt(data, pos, 2);
								answerName = new App.Core.TextBuilder();
								ReadName(data, pos + 2, answerName);
								if (preference < bestPreference) {
									bestPreference = preference;
									bestServer = answerName.GetText();
								}
								mxRecords.Add(Tuple.Create(answerName.GetText(), preference, ttl));
							}
							pos += dataLength;
						}
						mailServer = bestServer;
						// Answers that held no MX record are reported as "no mail servers" with
						// code 100, like an answer count of zero.
						if (mxRecords.Count == 0) {
							statusText = "No mail servers were found.";
							OnMxRecord(id, queryName.GetText(), "", 0, 0, 100, statusText, flag);
							return;
						}
						statusText = "OK";
						foreach (Tuple<string, int, int> record in mxRecords) {
							OnMxRecord(id, queryName.GetText(), record.Item1, record.Item2, record.Item3, responseCode, "OK", flag);
						}
						return;
				}
				ReadName(data, pos, queryName);
				OnMxRecord(id, queryName.GetText(), "", 0, 0, responseCode, statusText, flag);
			}
		}

		public virtual void OnMxRecord(int id, string domain, string server, int preference, int ttl, int code, string message, bool flag) {
			// Only a reply whose id matches the pending query ends the wait; a reply to another
			// query is still passed on to events.
			if (id == pendingRequestId) {
				pendingRequestId = 0;
				CoreUtilities.Ignore(SyncRoot);
			}
			if (events != null) {
				events.ReportStepDetail(id, domain, server, preference, ttl, code, message, flag);
			}
		}

	}

}
