/*
 * Handles the TLS side of a connection: it checks provider, protocol and cipher-suite settings
 * before connecting, decides whether to accept a received certificate, records the outcome of a
 * handshake and passes status, errors and log lines to the event sink and logger. Most async entry
 * points copy their arguments into a state-machine struct and start it. Callbacks raised on a
 * thread other than workerThread are handed to eventQueue, and that thread then blocks in
 * WaitForEventQueue until the queue is idle. Instances share connectionState (2 means connected),
 * eventQueue, the negotiated session handle and the static tls13Probe cache. ValidateProtocols
 * always runs ValidateProviderSettings first.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using App.Core;

namespace PdfSigning {
	
	internal partial class ConnectionManager : ExpectSession, ISslEvents {

		/// <summary>
		/// Text for SOCKS5 reply codes, indexed directly by the reply byte, so code 5 gives
		/// "Connection refused."; any index above 8 throws IndexOutOfRangeException.
		/// </summary>
		private static String[] SocksReplyMessages = new String[] { "", "General SOCKS server failure.", "Connection not allowed by ruleset.", "Network unreachable.", "Host unreachable.", "Connection refused.", "TTL expired.", "Command not supported.", "Address type not supported." };
		/// <summary>
		/// Four SOCKS4 rejection texts with an empty first slot; callers must map a reply to an
		/// index from 0 to 3 before looking it up.
		/// </summary>
		private static String[] Socks4ReplyMessages = new String[] { "", "Request rejected or failed.", "Request rejected because SOCKS server cannot connect to identd on the client.", "Request rejected because the client program and identd report different user-ids." };

		/// <summary>
		/// Caches the result of IsTls13Available for the whole process, shared by every instance:
		/// -1 means not yet probed, 1 available, 0 unavailable. It is set only from
		/// ValidateProviderSettings.
		/// </summary>
		private static int tls13Probe = -1;

		/// <summary>
		/// Each struct-starting wrapper here works the same way: it fills the fields, sets state to
		/// -1 (not started) and calls Start. Start runs MoveNext on the calling thread up to the
		/// first await that has not finished, and the returned Task completes when the struct calls
		/// SetResult or SetException.
		/// </summary>
		[AsyncStateMachine(typeof(ConnectionManager.RunSessionStateMachine))]
		internal Task SendAlertAsync(PdfException e) {
			ConnectionManager.RunSessionStateMachine stateMachine = default(ConnectionManager.RunSessionStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.error = e;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.RunSessionStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.PendingSendStateMachine))]
		internal Task WriteRecordAsync(byte[] data, bool flag) {
			ConnectionManager.PendingSendStateMachine stateMachine = default(ConnectionManager.PendingSendStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.buffer = data;
			stateMachine.flag = flag;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.PendingSendStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		protected internal virtual void OnDataReceived(Byte[] data) {
		}

		[AsyncStateMachine(typeof(ConnectionManager.EstablishStateMachine))]
		internal Task NotifyFailureAsync(PdfException e) {
			ConnectionManager.EstablishStateMachine stateMachine = default(ConnectionManager.EstablishStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.failure = e;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.EstablishStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// Reports the error only while connectionState is 2, so a failure that arrives before
		/// connecting or after disconnecting is dropped here.
		/// </summary>
		internal void AbortIfConnected(PdfException e) {
			if (connectionState == 2)
				ReportError(e);
		}

		[AsyncStateMachine(typeof(ConnectionManager.ConnectIfNeededStateMachine))]
		internal Task CloseAsync() {
			ConnectionManager.ConnectIfNeededStateMachine stateMachine = default(ConnectionManager.ConnectIfNeededStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.ConnectIfNeededStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// Only clears the connected flag; connectionState is left unchanged.
		/// </summary>
		internal void ClearRenegotiation() {
            connected = false;
        }

		/// <summary>
		/// The len argument is stored in the machine's timeoutSeconds field, and the
		/// Task&lt;bool&gt; result comes from that machine.
		/// </summary>
		[AsyncStateMachine(typeof(ConnectionManager.NegotiateStateMachine))]
		private Task<bool> ReadHeaderAsync(int len) {
			ConnectionManager.NegotiateStateMachine stateMachine = default(ConnectionManager.NegotiateStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder<bool>.Create();
			stateMachine.owner = this;
			stateMachine.timeoutSeconds = len;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.NegotiateStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// Reconciles sslProvider with the platform-security setting and adjusts StateFlags to
		/// match. Values 0, 1 and 2 are handled; any other sslProvider value leaves the flags
		/// unchanged.
		/// </summary>
		public void ValidateProviderSettings() {
			if (!SecurityProviderBase.UsePlatformSecurityApi && sslProvider == 1) {
				throw new PdfException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
			}

			// Set only when provider 1 asks for both TLS 1.3 bits and the OS supports TLS 1.3; it
			// then makes the provider-1 branch finish with SetFlags(0).
			bool noExternalSecurityAPI = false;
			// TLS 1.3 client and server protocol bits
			if (sslProvider == 1 && (GetSslOptions() & 0x3000) == 0x3000) {
				// The OS probe runs once per process. Later calls reuse the cached value even if
				// tls13Allowed has changed.
				if (tls13Probe < 0) {
					tls13Probe = (IsTls13Available()) ? 1 : 0;
				}
				if (tls13Probe == 1) {
					noExternalSecurityAPI = true;
				} else if (!tls13Allowed) {
					throw new PdfException(202, "TLS1.3 is not supported on the current version of Windows.");
				}
			}

			// Provider 0 clears bit 8 if it is set. Provider 1 clears bits 1 and 8 together, so
			// StateFlags 13 (1+4+8) becomes 13 & ~9 = 4. Provider 2 sets bit 8.
			if (sslProvider == 0) {
				if ((StateFlags & 8) != 0) {
					StateFlags = (StateFlags & ~8);
					return;
				}
			} else if (sslProvider == 1) {
				SetFlagBit(false);
				StateFlags = (StateFlags & ~(1 + 8));
				if (noExternalSecurityAPI) {
					SetFlags(0);
					return;
				}
			} else if (sslProvider == 2) {
				StateFlags = StateFlags | 8;
			}
		}


		///<Summary>Whether TLS 1.3 is available on the current Windows version.</Summary>
		public bool IsTls13Available() {
			if (!SecurityProviderBase.IsWindows()) {
				return false;
			}
			// On servers the build is compared with a lower threshold than on client editions. For
			// example, major 10 with build 20348 is true on a server but false on a client, which
			// needs 22000 or higher.
			bool useCNG = NetworkInterop.IsServerOs();
			int[] osVersion = NetworkInterop.GetWin32NtVersion();
			return (osVersion[0] >= 10 && ((useCNG && osVersion[2] >= 20348) || (!useCNG && osVersion[2] >= 22000))); //Server 2022 or Windows 11 and later
		}

		/// <summary>
		/// Rejects SSL 2.0 and SSL 3.0 only when connectionRole is 1 and RequiresFallback() holds.
		/// The combined check comes first, so options 0x34 (0x30 and 0x04 both set) report both
		/// protocols rather than just SSL 3.0.
		/// </summary>
		protected internal void ValidateProtocols() {
			ValidateProviderSettings();
			if (connectionRole == 1 && RequiresFallback()) {
				if ((sslOptions & 48) != 0 && (sslOptions & 12) != 0) {
					throw new PdfException(278, "Unsupported SSL protocols enabled: SSL 3.0, SSL 2.0");
				}
				if ((sslOptions & 48) != 0) {
					throw new PdfException(278, "Unsupported SSL protocol enabled: SSL 3.0");
				}
				if ((sslOptions & 12) != 0) {
					throw new PdfException(278, "Unsupported SSL protocol enabled: SSL 2.0");
				}
			}
		}

		/// <summary>
		/// A lone "*", after trimming and ignoring case, accepts any suite. Otherwise each
		/// ';'-separated entry is checked, and the first bad one throws error 202 with its name. A
		/// null cipherSuite throws NullReferenceException at Trim.
		/// </summary>
		public static void ValidateCipherSuites(bool useCNG, String cipherSuite) {
			if (StringUtil.EqualsIgnoreCase(cipherSuite.Trim(), "*")) return;

			String[] suites = StringUtil.Split(cipherSuite, ";", true);
			for (int i = 0; i < suites.Length; i++) {
				bool valid = true;
				// In CNG mode a name is valid only if its lookup, with the FIPS-compliance setting
				// applied, returns an id above 0. Otherwise the platform must be Windows and the
				// upper-cased entry must parse through TryGetUInt; the parsed value is discarded.
				if (useCNG) {
					valid = CipherSuite.GetIdByName(suites[i], SecurityProviderBase.UseFipsCompliantApi) > 0;
				} else {
					if (!SecurityProviderBase.IsWindows()) throw new PdfException(ErrorPlatformUnavailable, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");
					uint bulkAlg = 0;
					valid = ConnectionManager.TryGetUInt(suites[i].ToUpper(), ref bulkAlg);
				}
				if (!valid) {
					throw new PdfException(202, "Invalid SSLEnabledCipherSuites Value: " + suites[i] + ".");
				}
			}
		}

		[AsyncStateMachine(typeof(ConnectionManager.CompleteConnectionStateMachine))]
		private Task DoHandshakeAsync() {
			ConnectionManager.CompleteConnectionStateMachine stateMachine = default(ConnectionManager.CompleteConnectionStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.CompleteConnectionStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.CleanupStateMachine))]
		private Task FlushAsync() {
			ConnectionManager.CleanupStateMachine stateMachine = default(ConnectionManager.CleanupStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start<ConnectionManager.CleanupStateMachine>(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Blocks the calling thread while the queue is busy, waiting through DelayAsync(SyncRoot,
		/// 20) between checks. It stops as soon as PendingException is set, so an error never
		/// leaves a caller waiting for a queue that will not drain.
		/// </summary>
		protected internal virtual void WaitForEventQueue() {
			while (PendingException == null && !eventQueue.IsIdle()) {
				AsyncResultHelper.Post(CoreUtilities.DelayAsync(this.SyncRoot, 20));
			}
		}

		[AsyncStateMachine(typeof(ConnectionManager.CopyStreamAsync))]
		private Task WriteAsync(byte[] data, int start, int len, bool fromSSLSocketBuffer) {
			ConnectionManager.CopyStreamAsync stateMachine = default(ConnectionManager.CopyStreamAsync);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Chunk = data;
			stateMachine.Offset = start;
			stateMachine.Count = len;
			stateMachine.Flush = fromSSLSocketBuffer;
			stateMachine.State = -1;
			stateMachine.Builder.Start<ConnectionManager.CopyStreamAsync>(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.ConnectStateMachine))]
		public override Task InterruptAsync() {
			ConnectionManager.ConnectStateMachine stateMachine = default(ConnectionManager.ConnectStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start<ConnectionManager.ConnectStateMachine>(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		internal void RaiseSslStatus(String status) {
			FireSSLStatus(status);
		}

		public virtual void OnHandshakeStarted() {
		}

		/// <summary>
		/// From a foreign thread the status goes to eventQueue and this call returns only after the
		/// queue drains. On workerThread, or when no worker thread is set, it goes straight to
		/// eventSink.
		/// </summary>
		public virtual void FireSSLStatus(String status) {
			if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread) {  // when multithreaded, fire synchronously on the synchronization context object.
				eventQueue.SetValue(status);
				WaitForEventQueue();
				return;
			}

			if (eventSink != null)
				eventSink.FireSSLStatus(status);
		}

		internal void RaiseServerAuthentication(Byte[] certEncoded, String subject, String issuer, String status, Boolean[] accept) {
			FireSSLServerAuthentication(certEncoded, subject, issuer, status, accept);
		}

		/// <summary>
		/// accept is a one-element array that serves as the in/out verdict, and a true value from
		/// the caller is kept. Acceptance comes from acceptAllCertificates, then the server
		/// certificate list, then the local certificate list. A list accepts either through a
		/// wildcard entry or by containing the received certificate's PEM.
		/// </summary>
		public virtual void FireSSLServerAuthentication(Byte[] certEncoded, String subject, String issuer, String status, Boolean[] accept) {
			if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread) {  // when multithreaded, fire synchronously on the synchronization context object.
				eventQueue.SetRequest(certEncoded, subject, issuer, status, accept);
				WaitForEventQueue();
				return;
			}

			Certificate2 serverCert = GetCurrentServerCertificate();
			Certificate2 receivedCert = new Certificate2(certEncoded);
			if (acceptAllCertificates) {
				accept[0] = true;
			} else {
				// The server-certificate list is consulted only when acceptAllCertificates is
				// false and the list's PEM is not empty.
				if (serverCert != null) {
					byte[] serverPem = serverCert.GetPemData();
					if (!accept[0] && serverPem.Length != 0) {								//still need to check if cert is in the list if nothing else was accepted
						if (StringUtil.ContainsEntry(serverPem, TlsConstants.WildcardLabel)) {
							accept[0] = true;												//if list has "*", accept all
						} else {
							accept[0] = StringUtil.ContainsCertificate(serverPem, receivedCert.GetPemData());
						}
					}
				}
			}

			// The local list is checked even when acceptAllCertificates is set, but it is skipped
			// because accept[0] is already true in that case.
			if (!accept[0] && localCert != null) {
				byte[] localPem = localCert.GetPemData();
				if (localPem.Length != 0) {												//still need to check if cert is in the list if nothing else was accepted
					if (StringUtil.ContainsEntry(localPem, TlsConstants.WildcardLabel)) {
						accept[0] = true;												//if list has "*", accept all
					} else {
						accept[0] = StringUtil.ContainsCertificate(localPem, receivedCert.GetPemData());
					}
				}
			}

			// The received certificate is stored whatever the verdict. The event sink then sees
			// the computed accept[0] and can still change it through the shared array.
			clientCert = receivedCert;

			if (eventSink != null) {
				eventSink.FireSSLServerAuthentication(certEncoded, subject, issuer, status, accept);
			}
		}

		/// <summary>
		/// Handshake complete. Fire the right events.
		/// </summary>
		public virtual void OnHandshakeFinished(PdfException e) {
			// On success, a new credential handle replaces negotiatedSession and the old one is
			// disposed if it is IDisposable. A handle equal to lastSessionKey is kept without
			// disposal. On failure the error is recorded and a close is posted, and any
			// PdfException it throws is ignored.
			if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread) {  // when multithreaded, fire synchronously on the synchronization context object.
				eventQueue.SetComplete(e);
				WaitForEventQueue();
				return;
			}
			if (e == null) {
				LogResult("SSL handshake complete.", PendingException);
				if (connection.GetSecurityContext() != null) {
					Object conn = this.connection.GetSecurityContext().GetCredentialHandle();
					// lastSessionKey is updated after the check, even when the handle is null. A
					// following handshake with the same handle therefore keeps the current session
					// instead of disposing it.
					if(conn != null && !conn.Equals(lastSessionKey)) {
						if(negotiatedSession is IDisposable)
							((IDisposable)negotiatedSession).Dispose();
						negotiatedSession = conn;
					}
					lastSessionKey = conn;
				}
			} else {
				SetError(e);
				LogResult("SSL connection broken.", PendingException);
				try {
					AsyncResultHelper.Post(CloseCoreAsync(false, false));
				} catch (PdfException) {
				}
			}
			// A close-notify is posted after a failure, and after a success only while
			// connectionState is 2. bytesSent2 is then set to 3, which ResetHandshakeStage returns
			// to 0.
			if (connectionState == 2 || e != null)
				AsyncResultHelper.Post(SendCloseNotifyAsync(e));
			bytesSent2 = 3;
		}

		internal void ResetHandshakeStage() {
			bytesSent2 = 0;
		}

		[AsyncStateMachine(typeof(ConnectionManager.SslFinishStateMachine))]
		internal Task NotifyErrorAsync(PdfException e, Object sender, Object arg) {
			ConnectionManager.SslFinishStateMachine stateMachine = default(ConnectionManager.SslFinishStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.error = e;
			stateMachine.sslArg1 = sender;
			stateMachine.sslArg2 = arg;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.SslFinishStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.SslHandshakeStateMachine))]
		internal Task ReportErrorAsync(PdfException e, Object sender, Object arg) {
			ConnectionManager.SslHandshakeStateMachine stateMachine = default(ConnectionManager.SslHandshakeStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.error = e;
			stateMachine.sslArg1 = sender;
			stateMachine.sslArg2 = arg;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.SslHandshakeStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.ErrorStateMachine))]
		internal Task ReportFailureAsync(PdfException e, Object sender, Object arg, bool byKicker) {
			ConnectionManager.ErrorStateMachine stateMachine = default(ConnectionManager.ErrorStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Error = e;
			stateMachine.State = -1;
			stateMachine.Builder.Start<ConnectionManager.ErrorStateMachine>(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ConnectionManager.SetConnectedAsync))]
		private Task ReadLoopAsync2() {
			ConnectionManager.SetConnectedAsync stateMachine = default(ConnectionManager.SetConnectedAsync);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start<ConnectionManager.SetConnectedAsync>(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		public void LogResult(String str, PdfException error) {
			// Unlike the other callbacks, this one queues only when useCallbackQueue is also true.
			// A null error is logged as code 0 with description "OK"; otherwise the exception's
			// code and description are passed on.
			if (useCallbackQueue && workerThread != null && CoreUtilities.GetCurrentThread() != workerThread) { // when multithreaded, fire synchronously on the synchronization context object.
				eventQueue.SetNamedError(str, error);
				WaitForEventQueue();
				return;
			}
			if (error == null) {
				LogMessage(str, 0, "OK", "");
				return;
			}
			LogMessage(str, error.GetCode(), error.GetDescription(), "");
		}

		[AsyncStateMachine(typeof(ConnectionManager.SendResponseStateMachine))]
		public Task SendCloseNotifyAsync(PdfException e) {
			ConnectionManager.SendResponseStateMachine stateMachine = default(ConnectionManager.SendResponseStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.response = e;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.SendResponseStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.DisconnectStateMachine2))]
		public virtual Task OnErrorAsync(PdfException e) {
			ConnectionManager.DisconnectStateMachine2 stateMachine = default(ConnectionManager.DisconnectStateMachine2);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.error = e;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.DisconnectStateMachine2>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.NotifyStatusStateMachine))]
		public virtual Task OnStatusAsync(int e, String es) {
			ConnectionManager.NotifyStatusStateMachine stateMachine = default(ConnectionManager.NotifyStatusStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.code = e;
			stateMachine.message = es;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.NotifyStatusStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}

		public virtual void LogMessage(String message, int code, String description, String extra) {
			if (logger != null)
				logger.NotifyAlert(message, code, description);
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.SendDataStateMachine))]
		public virtual Task SendDataAsync(Byte[] message, Boolean direction) {
			ConnectionManager.SendDataStateMachine stateMachine = default(ConnectionManager.SendDataStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.data = message;
			stateMachine.flag = direction;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.SendDataStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.EmptyStateMachine))]
		public virtual Task ReceiveDataAsync(int v, Byte[] message) {
			ConnectionManager.EmptyStateMachine stateMachine = default(ConnectionManager.EmptyStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.EmptyStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		/// <summary>
		/// Pass it back to the user.
		/// </summary>
		public override void OnError(int e, String es) {
			if (logger != null)
				logger.NotifyProgress(e, es);
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.DisposeStateMachine2))]
		public virtual Task ShutdownAsync2() {
			ConnectionManager.DisposeStateMachine2 stateMachine = default(ConnectionManager.DisposeStateMachine2);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.client = this;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.DisposeStateMachine2>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		[AsyncStateMachine(typeof(ConnectionManager.NotifyStateChangeStateMachine))]
		public virtual Task ProcessStatusAsync(int code, String str) {
			ConnectionManager.NotifyStateChangeStateMachine stateMachine = default(ConnectionManager.NotifyStateChangeStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.code = code;
			stateMachine.message = str;
			stateMachine.state = -1;
			stateMachine.builder.Start<ConnectionManager.NotifyStateChangeStateMachine>(ref stateMachine);
			return stateMachine.builder.Task;
		}
		
		public virtual void OnSocksReply(int state, String key, String message) {
		}

		private Task WaitForReadAsync(int timeout) {
			return base.YieldAndPumpAsync(timeout);
		}

		private Task<string> ReadStringAsync(ConfigLine line) {
			return base.ProcessConfigAsync(line);
		}

		/// <summary>
		/// Sends the whole Buffer through TransferAsync in 65536-byte pieces. State 0 marks a pause
		/// on the saved awaiter; when resumed, the awaiter is taken back and cleared, and GetResult
		/// rethrows any transfer failure into the Task. A null Buffer fails inside the try, so the
		/// Task faults and nothing is thrown to the caller.
		/// </summary>
		private struct ChunkWriter : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public ConnectionManager Owner;
			public byte[] Buffer;
			public int Flags;
			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext() {
				ConnectionManager owner = Owner;
				try {
					TaskAwaiter transferAwaiter;
					if (State != 0) {
						transferAwaiter = owner.TransferAsync(Buffer, 0, Buffer.Length, Flags, 65536).GetAwaiter();
						if (!transferAwaiter.IsCompleted) {
							State = 0;
							awaiter = transferAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref transferAwaiter, ref this);
							return;
						}
					} else {
						transferAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					transferAwaiter.GetResult();
				} catch (Exception e) {
					State = -2;
					Builder.SetException(e);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Same flow as ChunkWriter, but only Count bytes starting at Offset are transferred, still
		/// with a piece size of 65536.
		/// </summary>
		private struct RangeWriter : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public ConnectionManager Owner;
			public byte[] Buffer;
			public int Offset;
			public int Count;
			public int Flags;
			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext() {
				ConnectionManager owner = Owner;
				try {
					TaskAwaiter transferAwaiter;
					if (State != 0) {
						transferAwaiter = owner.TransferAsync(Buffer, Offset, Count, Flags, 65536).GetAwaiter();
						if (!transferAwaiter.IsCompleted) {
							State = 0;
							awaiter = transferAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref transferAwaiter, ref this);
							return;
						}
					} else {
						transferAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					transferAwaiter.GetResult();
				} catch (Exception e) {
					State = -2;
					Builder.SetException(e);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		private struct BufferedWriter : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public ConnectionManager Owner;
			public byte[] Buffer;
			public int Flags;
			public int ChunkSize;
			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext() {
				ConnectionManager owner = Owner;
				try {
					TaskAwaiter transferAwaiter;
					if (State != 0) {
						// Unlike the other writers, the chunk size comes from ChunkSize rather than
						// 65536, and the whole buffer is sent from 0. Keep this argument order
						// in line with what TransferAsync expects.
						transferAwaiter = owner.TransferAsync(Buffer, 0, Buffer.Length, Flags, ChunkSize).GetAwaiter();
						if (!transferAwaiter.IsCompleted) {
							State = 0;
							awaiter = transferAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref transferAwaiter, ref this);
							return;
						}
					} else {
						transferAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					transferAwaiter.GetResult();
				} catch (Exception e) {
					State = -2;
					Builder.SetException(e);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Sends Buffer from Offset in pieces of at most ChunkSize through connection.SendAsync.
		/// For example, Remaining 150000 with ChunkSize 65536 sends 65536, 65536 and then 18928
		/// bytes. Remaining at 0 or below completes at once without sending.
		/// </summary>
		private struct SplitWriter : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public ConnectionManager Owner;
			public int Remaining;
			public int ChunkSize;
			public byte[] Buffer;
			public int Offset;
			public int Flags;
			/// <summary>
			/// Kept as a field so that a step resumed after a pause advances Offset and Remaining
			/// by the size actually sent.
			/// </summary>
			private int currentChunk;
			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext() {
				ConnectionManager owner = Owner;
				try {
					while (true) {
						TaskAwaiter sendAwaiter;
						if (State == 0) {
							sendAwaiter = awaiter;
							awaiter = default(TaskAwaiter);
							State = -1;
						} else {
							if (Remaining <= 0) {
								break;
							}
							// Connection state is checked again before every piece, so a
							// disconnect in the middle of a transfer fails the Task with
							// ErrorNotConnected while the bytes already sent stay sent.
							if (owner.connectionState != 2) {
								throw new PdfException(ErrorNotConnected, "Action impossible while not connected.");
							}
							currentChunk = Remaining > ChunkSize ? ChunkSize : Remaining;
							sendAwaiter = owner.connection.SendAsync(Buffer, Offset, currentChunk, Flags).GetAwaiter();
							if (!sendAwaiter.IsCompleted) {
								State = 0;
								awaiter = sendAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref sendAwaiter, ref this);
								return;
							}
						}
						sendAwaiter.GetResult();
						Offset += currentChunk;
						Remaining -= currentChunk;
					}
				} catch (Exception e) {
					State = -2;
					Builder.SetException(e);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		private partial struct CleanupStateMachine : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public ConnectionManager Owner;
			private object pending;
			private int exceptionFlag;
			private TaskAwaiter awaiter;
			private TaskAwaiter<bool> boolAwaiter;
		}
	}
}
