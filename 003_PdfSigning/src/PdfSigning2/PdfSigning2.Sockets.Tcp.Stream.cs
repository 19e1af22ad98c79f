/*
 * Implements a TCP connection on top of BufferedSocketConnection. It holds endpoint and
 * socket-option settings, resolves host names on helper threads, connects on a background thread,
 * receives asynchronously into the inherited ring buffer and sends with optional blocking and
 * write-readiness polling. Settings are kept in fields while no socket exists and are pushed to
 * the live socket by ApplySocketOptions once OnConnectCompleted sees it connected. Each worker
 * (resolver, connector, receive completion, write poller) takes SyncRoot and compares its token or
 * socket against the current one, so work left over from a replaced socket or a finished resolve
 * does nothing. With IP version 3, OpenSocket and ConnectWorker pick the address family through
 * HappyEyeballsState, and ResetState closes the socket and clears buffer indices so OpenSocket can
 * start again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Globalization;
using System.IO;
using App.CertificateStorage;



namespace PdfSigning2
{
	internal class TcpConnection : BufferedSocketConnection {
		/// <summary>
		/// Identity token for the running remote resolve; ResolveRemoteHost acts only when the
		/// object it receives is still this field, and SetRemoteHost clears it when its wait ends.
		/// </summary>
		private object remoteResolveToken;
		/// <summary>
		/// Set either from a literal IP in SetRemoteHost or by ResolveRemoteHost; OpenSocket
		/// refuses to connect while it is null.
		/// </summary>
		private IPAddress remoteAddress;
		private object localResolveToken;
		/// <summary>
		/// Null means "any address": OpenSocket replaces it with IPAddress.Any or IPv6Any to match
		/// useIPv6.
		/// </summary>
		private IPAddress localAddress;
		/// <summary>
		/// Non-null only after SetIPVersion(3); OpenSocket and ConnectWorker dereference it only
		/// when GetIPVersion() returns 3.
		/// </summary>
		private HappyEyeballsState happyEyeballs;
		private int remotePort;
		private bool useIPv6;
		/// <summary>
		/// Accepted values are 0 to 3. SetUseIPv6 writes 1 or 0 here, and value 2 lets
		/// SetRemoteHost and ResolveRemoteHost pick useIPv6 from the remote address family.
		/// </summary>
		private int ipVersion;
		private int localPort;
		private int lingerTime;
		private bool noDelay;
		private bool keepAlive;
		private int keepAliveTime;
		private int keepAliveInterval;
		/// <summary>
		/// True while ConnectWorker runs and reset by OnConnectCompleted; ResetState skips the
		/// Shutdown calls for a socket that is still connecting and not yet connected.
		/// </summary>
		protected bool connecting;
		/// <summary>
		/// Chooses the Send overload with an out SocketError in WriteRaw and the shorter
		/// 100-microsecond poll in PollWritable.
		/// </summary>
		protected bool sendSynchronously;
		protected SocketError lastSocketError;
		/// <summary>
		/// Reused for every receive on one socket; EnsureReceiveArgs binds it to that socket
		/// through UserToken and replaces it when the socket changes.
		/// </summary>
		private SocketAsyncEventArgs receiveArgs;


		private string remoteHost = "";
		private string localHost = "";

		// Stream state variables

		private int sendBufferSize = PlatformInfo.GetOSMajorVersion() < 6 ? (64 * 1024) : (1024 * 1024);
		/// <summary>
		/// Defaults depend on the OS major version: below 6 both buffers start at 64 KiB, otherwise
		/// send starts at 1 MiB and receive at 256 KiB. ApplySocketOptions pushes only values above
		/// 2048 to the socket.
		/// </summary>
		private int receiveBufferSize = PlatformInfo.GetOSMajorVersion() < 6 ? (64 * 1024) : (256 * 1024);
		/// <summary>
		/// With lingerTime still 0, this default maps to LingerOption(false, 0) when options are
		/// applied.
		/// </summary>
		private bool linger = true;

		/// <summary>
		/// Passed as the Socket.Poll timeout in WriteRaw's write-readiness loop.
		/// </summary>
		public int pollInterval = 1000;     // Poll interval when doing blocking IO or polling events
		public int yieldInterval = -1;       // If > 0 the value in ms to wait before to retry a send operation.


		// Creation and destruction

		internal TcpConnection(SecureTcpClient mgr, Socket s, Object owner) : base(mgr, s, owner) {}

		/// <summary>
		/// The receive arguments are disposed before the base release so no pending completion
		/// keeps a reference to a freed buffer setup.
		/// </summary>
		public override void Release(bool disp) {
			if (receiveArgs != null) {
				receiveArgs.Dispose();
				receiveArgs = null;
			}
			base.Release(disp);
		}

		/// <summary>
		/// Read by WriteRaw and PollWritable on each call, so a change takes effect on the next
		/// send.
		/// </summary>
		public void SetSendSynchronously(bool value) {
			sendSynchronously = value;
		}


		// Error handling

		public SocketError GetLastSocketError() {
			return lastSocketError;
		}


		// Properties

		// Address properties

		public string GetRemoteHost() { // RemoteAddress
			// A live socket's endpoint wins over the configured string; cast or endpoint errors
			// are wrapped in EngineException.
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.RemoteEndPoint != null) {
					try {
						return((IPEndPoint)(ActiveSocket.RemoteEndPoint)).Address.ToString();
					} catch (Exception ex) {
						throw new EngineException(ex);
					}
				} else {
					return(remoteHost);
				}
			}
		}


		public virtual void SetRemoteHost(string remAddr) { // RemoteHost
			lock(SyncRoot) {
				// Endpoint settings are frozen while any socket object exists, connected or not.
				if (ActiveSocket != null) throw new EngineException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
				remoteHost = (remAddr != null ? remAddr : "");
				remoteAddress = null;
				// An empty host leaves remoteAddress null, so a later OpenSocket fails with code
				// 102.
				if (remoteHost.Length == 0) return;
				if (IPAddress.TryParse(remoteHost, out remoteAddress)) {
					// If remote host address is IPv4, set IP mode to IPv4 (HE not enabled)
					if (ipVersion == 2) {
						// Only in IP version 2 does a literal remote address decide useIPv6, and a
						// local address of the other family is dropped so the bind in
						// ConnectWorker uses a matching wildcard instead.
						useIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
						// If  remote host address is IPv4, but local host address is IPv6, reset local host
						if (localAddress != null && localAddress.AddressFamily != remoteAddress.AddressFamily) localAddress = null;
					}
					return;
				}
				remoteAddress = null;
				// A fresh token marks this resolve; ResolveRemoteHostThread reads the field when
				// it starts and ResolveRemoteHost ignores the call if it no longer matches.
				remoteResolveToken = new Object();
				try {
					// Clears any earlier PendingException so the wait below stops only on this
					// resolve's outcome.
					Host.ResetState();

					new Thread(ResolveRemoteHostThread).Start();

					// Loops until the resolver sets an address or records a resolve error, as the
					// local variant does.
					while (remoteAddress == null && Host.PendingException == null) {
						// Waits until the resolver stores an address or a PendingException; a
						// failed lookup leaves remoteAddress null and the error in
						// Host.PendingException.
						Host.WaitForTimeout();
					}

				} finally {
					// Clearing the token in finally makes a resolver that starts late return
					// without writing remoteAddress.
					remoteResolveToken = null;
				}
			}
		}


		/// <summary>
		/// Same live-endpoint-first rule as GetRemoteHost, falling back to the stored remotePort.
		/// </summary>
		public int GetRemotePort() {	// RemotePort
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.RemoteEndPoint != null) {
					try {
						return(((IPEndPoint) ActiveSocket.RemoteEndPoint).Port);
					} catch (Exception ex) {
						throw new EngineException(ex);
					}
				} else {
					return remotePort;
				}
			}
		}


		public string GetLocalHost() { // LocalHost
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.LocalEndPoint != null) {
					try {
						return(((IPEndPoint)(ActiveSocket.LocalEndPoint)).Address.ToString());
					} catch (Exception ex) {
						throw new EngineException(ex);
					}
				} else if (localHost.Length > 0) {
					return localHost;
				} else {
					// With no socket and no configured LocalHost, the machine's own host name is
					// reported.
					return Dns.GetHostName();
				}
			}
		}

		public void SetLocalHost(string localAddr) { // LocalHost
			lock(SyncRoot) {
				if (ActiveSocket != null) {
					const string msg = "Cannot change the LocalHost at this time. A connection is in progress.";
					// Unlike the other setters, this one reports the busy state with
					// CodeRemoteReset.
					throw new EngineException(CodeRemoteReset, msg);
				}
				if (localAddr == null) localAddr = "";
				localHost = localAddr;
				localAddress = null;

				// If address is the default clear both existing values
				if (localHost.Length == 0) return;

				if (IPAddress.TryParse(localHost, out localAddress)) return;

				// Resolves the same way as SetRemoteHost: token, background thread, wait until
				// localAddress or PendingException is set.
				localResolveToken = new object();
				try {
					Host.ResetState();

					new Thread(ResolveLocalHostThread).Start();

					while (localAddress == null && Host.PendingException == null) {
						Host.WaitForTimeout();
					}
				}  finally {
					localResolveToken = null;
				}
			}
		}


		public int GetLocalPort() { // LocalPort
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.LocalEndPoint != null) {
					try {
						return(((IPEndPoint)ActiveSocket.LocalEndPoint).Port);
					} catch (Exception ex) {
						throw new EngineException(ex);
					}
				} else {
					return localPort;
				}
			}
		}

		// Socket options

		#region Options
		public virtual void SetRemotePort(int value) { // RemotePort
			lock(SyncRoot) {
				if (ActiveSocket == null) {
					remotePort = value;
				} else {
					const string msg = "Cannot change the RemotePort at this time. A connection is in progress.";
					throw new EngineException(100, msg);
				}
			}
		}

		public void SetLocalPort(int value) { // LocalPort
			lock(SyncRoot) {
				if (ActiveSocket != null) {
					const string msg = "Cannot change the LocalPort at this time. A connection is in progress.";
					throw new EngineException(106, msg);
				}
				localPort = value;
			}
		}

		public void SetUseIPv6(bool value) { // UseIPv6
			useIPv6 = value;
			// Keeps ipVersion in step: true maps to version 1, false to version 0.
			ipVersion = (value) ? 1 : 0;
		}

		public bool GetUseIPv6() { // UseIPv6
			return useIPv6;
		}

		public void SetIPVersion(int value) { // IPVersion
			// Versions 1 and 2 turn useIPv6 on; only version 3 allocates a HappyEyeballsState, and
			// any other value drops it.
			if (value != 0 && value != 1 && value != 2 && value != 3) {
				throw new Exception("Invalid IPVersion value.");
			}
			ipVersion = value;
			useIPv6 = (value == 2 || value == 1);
			happyEyeballs = ((ipVersion == 3) ? new HappyEyeballsState() : null);
		}

		public int GetIPVersion() { // IPVersion
			return ipVersion;
		}

		public int GetReceiveBufferLength() { // RecvBufferLength
			lock(SyncRoot) {
				// Reports the ring buffer capacity, not how many bytes it holds.
				return RingBuffer.Length;
			}
		}

		public void SetReceiveBufferSize(int value) { // RecvBufferSize
			lock(SyncRoot) {
				// Refused only while connected; a created but unconnected socket still gets the
				// new value.
				if (ActiveSocket != null && ActiveSocket.Connected) {
					throw new EngineException(0, "Cannot change the RecvBufferSize at this time. A connection is in progress.");
				}
				// The value is applied as the SendBuffer option and stored in sendBufferSize,
				// which StartReceive also passes to AttachFilter.
				if (ActiveSocket != null) ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, value);
				sendBufferSize = value;
				// Reallocating the ring buffer discards anything it held; ResetState and
				// OpenSocket reset the indices that point into it.
				RingBuffer = new byte[value];
			}
		}


		//
		// Types: Socket.Socket
		//
		// Purpose: Set the TcpValue.SendBufferSize option.
		//
		//

		public void SetReceiveBufferHint(int value) { // SendBufferSize
			// On a connected socket, values above 2048 are applied as SendBuffer and errors are
			// ignored; the field is always updated so ApplySocketOptions uses it on the next
			// connect.
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.Connected) {
					try {
						if (value > 2048) 
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, value);
					} catch {
						// ignore
					}
				}
				sendBufferSize = value;
			}
		}


		//
		// Types: Socket.Socket
		//
		// Purpose: Get the value of the TcpValue.SendBufferSize option.
		//
		//

		public int GetReceiveBufferHint() { // SendBufferSize
			lock(SyncRoot) {
				return sendBufferSize;
			}
		}


		/// <summary>
		/// Mirror of SetReceiveBufferHint for the ReceiveBuffer option and the receiveBufferSize
		/// field, with the same 2048 threshold and ignored errors.
		/// </summary>
		public void SetSendBufferHint(int value) { // ReceiveBufferSize
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.Connected) {
					try {
						if (value > 2048) 
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, value);
					} catch {
						// ignore
					}
				}
				receiveBufferSize = value;
			}
		}


		public int GetSendBufferHint() { // ReceiveBufferSize
			lock(SyncRoot) {
				return receiveBufferSize;
			}
		}


		public void SetOutOfBandInline(bool value) { // OutOfBand
			lock(SyncRoot) {
				// Applied only to a connected socket and not stored, so the setting does not
				// survive a reconnect; failures surface as code 202.
				if (IsConnected()) {
					try {
						ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, value ? 1 : 0);
					} catch (Exception ex) {
						const int errCode = 202;
						string errMsg = "Could not set OutOfBand: " + ex.Message;
						throw new EngineException(errCode, errMsg);
					}
				}
			}
		}


		public bool GetOutOfBandInline() { // OutOfBand
			lock(SyncRoot) {
				if (IsConnected()) {
					// The option comes back as a boxed int, so any nonzero value counts as
					// enabled.
					int h = (int) ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline);
					return (h != 0);
				} else {
					return false;
				}
			}
		}

		public void SetLingerEnabled(bool value) { // Linger
			lock(SyncRoot) {
				// Mapping: enabled with lingerTime 0 gives LingerOption(false, 0); enabled with
				// time t gives (true, t); disabled gives (true, 0), which makes Close drop unsent
				// data and reset the connection.
				if (ActiveSocket != null && ActiveSocket.Connected ) {
					try {
						LingerOption lingerOpt = null;
						if (value) {
							if (lingerTime == 0) {
								lingerOpt = new LingerOption(false, 0);
							} else {
								lingerOpt = new LingerOption(true, lingerTime);
							}
						} else {
							lingerOpt = new LingerOption(true, 0);
						}
						ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOpt);
					} catch {}
				}
				// Stored even when no socket is connected; ApplySocketOptions uses the same
				// mapping at connect time.
				linger = value;
			}
		}


		public bool GetLingerEnabled() { // Linger
			lock(SyncRoot) {
				return linger;
			}
		}


		public void SetLingerTime(int value) { // LingerTime
			// Written outside the lock, then the current linger flag is reapplied so a connected
			// socket gets the new time at once.
			lingerTime = value;
			// To use the new value we must :
			// Set the Linger option again if it was activated by applying the new value.
			SetLingerEnabled(linger);
		}


		public int GetLingerTime() { // LingerTime
			lock(SyncRoot) {
				return lingerTime;
			}
		}


		public void SetKeepAlive2(bool value) { // KeepAlive
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.Connected) {
					try {
						// The 12-byte KeepAliveValues control is used only when the platform
						// supports it, keep-alive is being enabled and a custom time or interval
						// is set; otherwise the plain KeepAlive option is toggled.
						if (PdfConstants.SupportsKeepAliveValues() && value) {
							if (keepAliveTime > 0 || keepAliveInterval > 0) {
								// Three 32-bit values in order: on/off flag, idle time and probe
								// interval, both in milliseconds.
								byte[] inOptionValues = new byte[12];
								BitConverter.GetBytes((uint)(value?1:0)).CopyTo(inOptionValues, 0);
								// Unset fields fall back to 7,200,000 ms (two hours) idle and 1000
								// ms interval; with keepAliveTime 0 and keepAliveInterval 5000 the
								// block sends 1, 7200000, 5000.
								BitConverter.GetBytes((uint)(keepAliveTime>0 ?keepAliveTime : 7200000)).CopyTo(inOptionValues, 4);
								BitConverter.GetBytes((uint)(keepAliveInterval>0 ?keepAliveInterval : 1000)).CopyTo(inOptionValues, 8);

								ActiveSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
							} else {
								ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value ? 1 : 0);
							}
						} else {
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value ? 1 : 0);
						}
					} catch {
						// ignore
					}
				}
				keepAlive = value;
			}
		}


		public bool GetKeepAlive() { // KeepAlive
			lock(SyncRoot) {
				return keepAlive;
			}
		}


		public void SetKeepAliveTime(int value) { // KeepAliveTime
			lock(SyncRoot) {				
				keepAliveTime = value;
				// Any positive time or interval turns keep-alive on; with keepAlive false and
				// interval 0, SetKeepAliveTime(30000) calls SetKeepAlive2(true), while
				// SetKeepAliveTime(0) leaves it off.
				SetKeepAlive2(value > 0 || keepAliveInterval > 0 || keepAlive);
			}
		}


		public int GetKeepAliveTime() { // KeepAliveTime
			lock(SyncRoot) {
				return keepAliveTime;
			}
		}


		public void SetKeepAliveInterval(int value) { // KeepAliveInterval
			lock(SyncRoot) {
				keepAliveInterval = value;
				// Same rule as SetKeepAliveTime, with the new interval taking the place of the
				// time.
				SetKeepAlive2(keepAliveTime > 0 || value > 0 || keepAlive);
			}
		}


		public int GetKeepAliveInterval() { // KeepAliveInterval
			lock(SyncRoot) {
				return keepAliveInterval;
			}
		}


		public void SetNoDelay(bool value) { // NoDelay
			lock(SyncRoot) {
				if (ActiveSocket != null && ActiveSocket.Connected) {
					try {
						ActiveSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, value);
					} catch {
						// ignore
					}
				}
				noDelay = value;
			}
		}


		public bool GetNoDelay() { // NoDelay
			lock(SyncRoot) {
				return noDelay;
			}
		}
		
		#endregion // Options


		public void SetBlocking(bool value) { // Blocking
			lock(SyncRoot) {
				if (IsConnected()) {
					// A connected socket switches mode at once; BlockingMode is applied to later
					// sockets by ApplySocketOptions.
					ActiveSocket.Blocking = value;
				}
				BlockingMode = value;
			}
		}

		public bool GetBlocking() { // Blocking
			lock(SyncRoot) {
				if (ActiveSocket != null) {
					// Any existing socket, connected or not, reports its own mode rather than the
					// stored one.
					return ActiveSocket.Blocking;
				} else {
					return BlockingMode;
				}
			}
		}


		public bool CanReconnect() { // Connected
			// Returns whether the inherited buffer still holds data; OnReadable uses it to defer
			// closing until that data is drained.
			return HasBufferedData();
		}


		// Receive operations

		public override void OnReadable() { // ReceiveData

			// The callback object carries the owner and the receive arguments to RunReceive when
			// the receive finishes synchronously.
			ReceiveCallback pdd = new ReceiveCallback();

			pdd.owner = this;

			// DataReceived gates receives: it is cleared before a receive is issued, so a second
			// call returns here until it is set again.
			if (!DataReceived) return;

			// Receives only into free ring-buffer space; a full buffer issues nothing and leaves
			// DataReceived set.
			int n = GetFreeSpace();

			if (n > 0) {
				DataReceived = false;

				byte[] buff = RingBuffer;
				int bufOffset = WriteEnd;

				if (Filter != null) {
					// With an open filter, data is read from the filter rather than the socket,
					// recorded, added at WriteEnd with wrap-around, and processing is scheduled
					// immediately.
					if (Filter.IsOpen()) {
						int r = Filter.ReadBytes(buff, bufOffset, n);
						Host.RecordDataSegment(1, buff, bufOffset, r);
						WriteEnd = WrapIndex(WriteEnd, r);

						// Enable async recv
						DataReceived = true;
						// Start async receive handler
						ProcessNow();
						return;					
					} else {
						// A filter that is not yet open receives raw socket data into its own
						// FilterBuffer, filling it from the start, instead of into the ring
						// buffer.
						buff = FilterBuffer;
						bufOffset = 0;
						n = FilterBuffer.Length;
					}
				}


				// Receive data

				try {
					EnsureReceiveArgs(ActiveSocket);
					pdd.receiveArgs = receiveArgs;
					pdd.receiveArgs.SetBuffer(buff, bufOffset, n);
					// ReceiveAsync returns false when it finished synchronously, and then the
					// Completed event is not raised, so the completion handler is run on a new
					// thread instead.
					if(!ActiveSocket.ReceiveAsync(pdd.receiveArgs)) {
						new System.Threading.Thread(pdd.RunReceive).Start();
					}
				} catch (System.Exception ex) {
					ReportHostError(new EngineException(ex));
					try {
						// After a receive error the connection is closed right away unless
						// draining was requested and buffered data remains, in which case only a
						// close is flagged.
						if (CloseWhenDrained && CanReconnect()) {
							CloseRequested = true;
						} else {
							ChangeConnection(false, false);
						}
					} catch {}
				}
			}
		}

		//
		// Types: Socket.Socket
		//
		// Purpose: Sends out-of-band data
		//


		// Send data

		public void SendUrgentData(byte[] buff) { // SendUrgent
			// Null, empty or unconnected sends are silently skipped; data goes out with
			// SocketFlags.OutOfBand in one blocking Send.
			if (buff != null && buff.Length != 0 && IsConnected()) {
				try {
					ActiveSocket.Send(buff, 0, buff.Length, SocketFlags.OutOfBand);
				} catch (Exception ex) {
					string errMsg = "Error sending TCP urgent data: " + ex.Message;
					throw new EngineException(0, errMsg);
				}
			}
		}

		//
		// Types: Socket.Socket
		//
		// Purpose: Sends data to a connected socket.
		//

		// Send raw buffer

		public override void WriteRaw(byte[] buff, int offset, int len, int flag, bool block) {
			// OutgoingType counts the bytes sent by this call, starting from zero.
			OutgoingType = 0;

			try {
				// IsClosing stays true for the whole write; ResetState waits on it before shutting
				// down the send side.
				IsClosing = true;

				WorkerThread = SystemUtilities.GetCurrentThread();

				// Captures the socket at entry; if the connection is replaced during the write,
				// the check below throws CodeNotConnected instead of writing to the new socket.
				Socket s = ActiveSocket;

				while (len > 0) {
					lock(SyncRoot) {
						// Blocking writes poll for writability until ready, an error is recorded
						// or the socket changes, waiting yieldInterval ms between polls when it is
						// set.
						while (LastError == null && block && (ActiveSocket != null && s == ActiveSocket)) {
							if (ActiveSocket.Poll(pollInterval, SelectMode.SelectWrite)) break;
							if (yieldInterval > 0) Host.WaitMilliseconds(yieldInterval); else Host.WaitForTimeout();
						}
						if (LastError != null) {
							throw LastError;
						}
						// Rate limiting runs under the lock before each chunk, after the
						// writability wait.
						WaitForRate();
						if (s != ActiveSocket || ActiveSocket == null) {
							throw new EngineException(CodeNotConnected, "Action impossible while not connected.");
						}
					}
			
					try {
						int r = 0;
						
						if (sendSynchronously) {
							lastSocketError = SocketError.Success;

							// The out-parameter overload reports WouldBlock as a SocketError
							// instead of throwing, which this branch handles without an exception.
							r = ActiveSocket.Send(buff, offset, len, SocketFlags.None, out lastSocketError);

							if (lastSocketError != SocketError.Success) {
								// Any error other than WouldBlock tears down a still-connected
								// socket, notifies the host and rethrows.
								if (lastSocketError != SocketError.WouldBlock) {
									EngineException ce = new EngineException((int) lastSocketError, "Send error");
									lock(SyncRoot) {
										IsClosing = false;
										if (ActiveSocket != null && ActiveSocket.Connected) {
											ResetState();
											NotifyError(ce);
										}
									}
									throw ce;
								}

								lock(SyncRoot) {
									// On WouldBlock a thread-pool poller waits for writability and
									// sets ReadyToWrite; a blocking caller waits for it in 10 ms
									// steps.
									TcpConnection.PollCallback cp = new TcpConnection.PollCallback();
									cp.owner = this;
									cp.state = new PollState(ActiveSocket, block);
									ThreadPool.QueueUserWorkItem(cp.RunPoll, null);

									if (block) {
										try {
											while (!ReadyToWrite) {
												Host.WaitMilliseconds(10);
											}
										} catch (Exception e) {
											// If the wait is interrupted, the poller is told the
											// caller is no longer blocking, so it will call
											// OnDisconnected when it finishes.
											cp.state.synchronous = false;
											throw e;
										}
									} else {
										// A non-blocking write returns with the rest of the data
										// unsent after signalling would-block.
										OnWouldBlock();
										return;
									}
									ReadyToWrite = false;
								}

								// Retries the same offset and length once the socket is writable.
								continue;
							}
						} else {
							r = ActiveSocket.Send(buff, offset, len, SocketFlags.None);
						}
						Host.RefreshTimeout(r); if (flag != 1) {
							byte[] chunk;
							// When fewer bytes went out than the array holds, only the sent range
							// is copied for SendControl; for a 100-byte buffer at offset 0 where
							// Send returns 40, a 40-byte copy is passed, then offset becomes 40
							// and len 60.
							if (r < buff.Length) chunk = StringHelper.CopyRange(buff, offset, r); else chunk = buff;
							SendControl(r, chunk);
						}
						OutgoingType += r;
						offset += r; len -= r;

						lock(SyncRoot) {
							RateWindowStart = ArrayUtil.CurrentTimeMillis();
							ByteWindow += r;
						}

						// A non-blocking write stops after the first successful Send, even when it
						// was partial.
						if (!block) break;
					} catch (Exception ex) {
						// Only a SocketException carrying WouldBlock is retried; any other
						// exception resets a connected socket and is rethrown as EngineException.
						if (!(ex is SocketException) || EngineException.GetErrorCode(ex) != (int) SocketError.WouldBlock) {
							EngineException ce = new EngineException(ex);
							lock(SyncRoot) {
								IsClosing = false;
								if (ActiveSocket != null && ActiveSocket.Connected) {
									ResetState();
									NotifyError(ce);
								}
							}
							throw ce;
						}
						
						lock(SyncRoot) {
							// Same wait as the synchronous branch but on a dedicated background
							// thread; non-blocking callers get error 135 instead of a return.
							TcpConnection.PollThread cp = new TcpConnection.PollThread();
							cp.owner = this;
							cp.state = new PollState(ActiveSocket, block);
							new System.Threading.Thread(cp.RunPoll).Start();

							if (block) {
								try {
									while (!ReadyToWrite) {
										Host.WaitForTimeout();
									}
								} catch (Exception e) {
									cp.state.synchronous = false;
									throw e;
								}
							} else {
								OnWouldBlock();
								throw new EngineException(135, "Operation would block.");
							}
							ReadyToWrite = false;
						}
					}
				}

				// Reached only after the loop ends without an exception.
				ReadyToWrite = true;
			} finally {
				// Cleared in finally so ResetState never waits forever on a write that threw.
				IsClosing = false;
				WorkerThread = null;
			}
		}

		public long TakeBytesSent(bool reset) {	// BytesSent
			if (reset) {
				// ByteWindow grows with each successful Send in WriteRaw; passing true reads and
				// zeroes it.
				long r = ByteWindow;
				ByteWindow = 0;
				return r;
			} else {
				return(ByteWindow);
			}
		}


		// Statistics

		public long TakeBytesReceived(bool reset) {	// BytesReceived
			if (reset) {
				long r = TotalBytesRead;
				TotalBytesRead = 0;
				return r;
			} else {
				return TotalBytesRead;
			}
		}


		// Packet receive operations

		public void StartReceive(IPdfStream mets) {
			// The filter is sized from sendBufferSize, the field set by SetReceiveBufferSize and
			// SetReceiveBufferHint.
			AttachFilter(mets, sendBufferSize);
		}

		// Control

		protected override void OpenSocket() { // Connect
			
			// Clears any earlier error and the ring-buffer indices so the new connection starts
			// with an empty buffer.
			Host.PendingException = null;

			// Clear state indicators so new connection can be established

			ReadStart = ReadCursor = WriteEnd = 0;
			ConnectionState = 0;

			// A missing address means SetRemoteHost was empty or its resolve failed; the message
			// names the firewall host when the host reports a firewall.
			if (remoteAddress == null) {
				if (Host.IsFirewallActive()) {
					throw new EngineException(102, "The FirewallHost address is invalid.");
				} else {
					throw new EngineException(102, "The RemoteHost address is invalid.");
				}
			}
		
			if (localAddress == null) {
				// A null local address becomes the wildcard of the current family, and a wildcard
				// of the wrong family is swapped, so Bind in ConnectWorker matches the remote
				// family.
				localAddress = (useIPv6 ? IPAddress.IPv6Any : IPAddress.Any);
			}

			if (localAddress == IPAddress.IPv6Any && !useIPv6) {
				localAddress = IPAddress.Any;
			} else if (localAddress == IPAddress.Any && useIPv6) {
				localAddress = IPAddress.IPv6Any;
			}

			// A socket handed in by the owner is adopted as is, without Happy Eyeballs or new
			// socket creation.
			if (OwnerSocket != null) {
				ActiveSocket = OwnerSocket;
				OwnerSocket = null;
			} else {
				if (GetIPVersion() == 3) {
					Host.OnLog(3, "HappyEyeballs: Local Address: " + localHost + ", Remote Address: " + remoteHost, "Info");
					happyEyeballs.Prepare(localHost, remoteHost);
					
					// When Prepare finds a usable route, the addresses from a previous TryConnect
					// are reused if present; otherwise the stored addresses stay.
					if (happyEyeballs.HasRoute()) {
						if (happyEyeballs.GetRemoteCandidate() != null) {
							remoteAddress = happyEyeballs.GetRemoteCandidate();
							localAddress = happyEyeballs.GetLocalCandidate();
						}
						Host.OnLog(3, "HappyEyeballs: Connect to remote host with " + (happyEyeballs.IsIPv6() ? "IPv6" : "IPv4"), "Info");
					} else {
						// With no route, a direct connect is tried; on failure both names are
						// resolved again with the other resolve flag and the normal connect path
						// below is used.
						ActiveSocket = happyEyeballs.TryConnect(localPort, remotePort, IsKeepAlive());
						
						if (ActiveSocket == null) {
							Host.OnLog(3, "HappyEyeballs: Failed to connected to remote host with IPv6", "Info");
							try {
								IPAddress laddr = (StringHelper.IsNullOrEmpty(localHost) ? IPAddress.Any : SystemUtilities.ResolveHostAddress(localHost, false));
								IPAddress raddr = SystemUtilities.ResolveHostAddress(remoteHost, false);
								remoteAddress = raddr;
								localAddress = laddr;
							} catch (Exception) {}
						} else {
							Host.OnLog(3, "HappyEyeballs: Connected to remote host with IPv6 successfully", "Info");
						}
					}
				}
				// A new socket is created whenever Happy Eyeballs did not leave a connected one.
				if (ActiveSocket == null || !ActiveSocket.Connected) {
					ActiveSocket = new Socket(remoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				}
				// ReuseAddress is set only when keep-alive is on, on both the adopted and the new
				// socket.
				if (IsKeepAlive()) ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			}

			// Unconnected sockets are connected on ConnectThread; an already connected one
			// completes at once.
			if (!ActiveSocket.Connected) {
				new System.Threading.Thread(ConnectThread).Start();
			} else {
				OnConnectCompleted(ActiveSocket);
			}
		}


		// Async connect

		private void ConnectWorker(Object state) {
			lock(SyncRoot) {
				// A connect started for a socket that was since replaced does nothing.
				if (state != ActiveSocket) {
					return;
				}
				connecting = true;
			}
			bool failed = true;
			try {
				if (!ActiveSocket.Connected) {
					// With no fixed local port and reconnect allowed, ports are tried upward from
					// 512 plus the current milliseconds mod 300, below 1000; at 100 that is ports
					// 612 through 999.
					if (localPort == 0 && GetAllowReconnect()) {
						bool success = false;
						int lport = 512 + (int) (ArrayUtil.CurrentTimeMillis() % 300);
						while (!success && lport < 1000) {
							try {
								ActiveSocket.Bind(new IPEndPoint(localAddress, lport));
								success = true;
							} catch (SocketException) {
								Host.RefreshTimeout(0);
							}
							lport++;
						}
						// Sets LastError, which skips the Connect call and makes
						// OnConnectCompleted report a failure.
						if (!success) LastError = new EngineException(CodeTimeout, "All addresses are in use at this moment.");
					} else {
						try {
							ActiveSocket.Bind(new IPEndPoint(localAddress, localPort));
						} catch (Exception ex) {
							// A bind error on port 0 is ignored when the platform allows it, and
							// Connect then proceeds with an implicit bind.
							if (!PdfConstants.IgnoreAnyBindErrors() || localPort != 0) {
								if (localPort == 0) {
									LastError = new EngineException(ex, CodeTimeout, String.Format("Could not bind to LocalAddress ({0}). Error: {1}", localAddress, ex.Message));
								} else {
									LastError = new EngineException(ex, CodeTimeout, String.Format("Could not bind to LocalAddress or LocalPort ({0}:{1}). Error: {2}", localAddress, localPort, ex.Message));
								}
							}
						}
					}
					if (LastError == null) {
						try {
							ActiveSocket.Connect(new IPEndPoint(remoteAddress, remotePort));
						} catch (Exception ex) {
							LastError = new EngineException(ex, CodeConnectFailed, "Connection failed: " + ex.Message);
						}
					}
				}
			
				// A caller buffer matching the ring buffer size is allocated only when the host
				// asks for reduced memory allocation.
				CallerBuffer = (Host.reduceMemoryAllocation ? new byte[RingBuffer.Length] : null);

				// Success is judged by LastError here, and the outcome is also reported through
				// OnConnectCompleted; any exception from it is swallowed.
				failed = LastError != null;
				OnConnectCompleted(ActiveSocket);
			}
			catch{}
			
			// In IP version 3, success records the route and family for later connects, and
			// failure resets the state so the next Prepare recomputes it.
			if (GetIPVersion() == 3) {
				if (!failed) {
					happyEyeballs.SetRouteFound(true);
					happyEyeballs.SetIPv6(remoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
					Host.OnLog(3, "HappyEyeballs: Connected to remote host with " + (happyEyeballs.IsIPv6() ? "IPv6" : "IPv4") + " successfully", "Info");
					return;
				}
				
				Host.OnLog(3, "Failed to connect to the remote host", "Info");
				happyEyeballs.Reset();
			}
		}


		private void ApplySocketOptions() { // SetSocketOptions
			// Each option is set in turn; when setting fails, the field is overwritten with the
			// socket's actual value so the getters report the truth.
			ActiveSocket.Blocking = BlockingMode;

			try {
				ActiveSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, noDelay ? 1 : 0);
			} catch {
				try {
					noDelay = ((int) ActiveSocket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay)) == 1;
				} catch {}
			}

			try {
				SetKeepAlive2(keepAlive);
			} catch {
				try {
					keepAlive = ((int) ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive)) == 1;
				} catch {}
			}

			try {
				if (sendBufferSize > 2048) 
					ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, sendBufferSize);
			} catch {
				try {
					sendBufferSize = ((int) ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer));
				} catch {}
			}

			try {
				if (receiveBufferSize > 2048) 
					ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);
			} catch {
				try {
					receiveBufferSize = ((int) ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer));
				} catch {}
			}

			try {
				LingerOption lingerOpt = null;
				// Same linger mapping as SetLingerEnabled.
				if (linger) {
					if (lingerTime == 0) {
						lingerOpt = new LingerOption(false, 0);
					} else {
						lingerOpt = new LingerOption(true, lingerTime);
					}
				} else {
					lingerOpt = new LingerOption(true, 0);
				}
				ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOpt);
			} catch {}
		}


			// Drop connection gracefully

		protected override void ResetState() { // DropConnection

			// Stopping receive processing first keeps OnReadable from issuing new receives while
			// the socket is being closed.
			DataReceived = EnabledFlag = false;

			if (ActiveSocket != null) {

				// Disable incoming and outgoing data
				if (!connecting || ActiveSocket.Connected) {

					// Receive is shut down first; Send is shut down only after waiting for any
					// write running on another thread, so that write is not cut off.
					try {
						ActiveSocket.Shutdown(SocketShutdown.Receive);
					} catch (Exception ex){
						ReportHostError(new EngineException(ex));
					}

					while (IsClosing && (ConnectionState == 1) & (WorkerThread ?? SystemUtilities.GetCurrentThread()) != Thread.CurrentThread) Host.WaitForTimeout();

					try {
						ActiveSocket.Shutdown(SocketShutdown.Send);
					} catch (Exception ex){
						ReportHostError(new EngineException(ex));
					}
				}

				// Close the socket
				try {
					ActiveSocket.Close();
				}catch (Exception ex){
					ReportHostError(new EngineException(ex));
				}
			
				// Clearing ActiveSocket makes any poller, receive completion or connect worker
				// holding the old socket return on its next check.
				ActiveSocket = null;
			}

			// Clear state indicators
			ReadStart = ReadCursor = WriteEnd = 0;
			ConnectionState = 0;

			// The receive arguments belong to the closed socket, so they are dropped and
			// EnsureReceiveArgs builds new ones.
			if (receiveArgs != null) {
				receiveArgs.Dispose();
				receiveArgs = null;
			}
		}


		// Async pseudo-DNS name resolution

		private void ResolveLocalHost(Object state) {
		
			lock(SyncRoot) {
				// Returns without effect unless this call belongs to the current resolve.
				if (state != localResolveToken) {
					return;
				}
				try {
					// The asynchronous lookup is waited on in 1 ms steps.
					System.Threading.Tasks.Task<System.Net.IPHostEntry> getHostTask = System.Net.Dns.GetHostEntryAsync(localHost);
					while (!getHostTask.IsCompleted) {
						Host.WaitMilliseconds(1);
					}
					IPHostEntry he = getHostTask.Result;
					localAddress = he.AddressList[0];
					for (int i = 0; i < he.AddressList.Length; i++) {
						// The first entry is the fallback; the loop takes the first address of the
						// preferred family, 23 being InterNetworkV6 and 2 InterNetwork.
						if ((int) he.AddressList[i].AddressFamily == (useIPv6 ? 23 : 2)) {
							localAddress = he.AddressList[i];
							break;
						}
					}
				} catch (Exception ex) {
					Host.PendingException = new EngineException(ex);
				}

				// Clearing the token here and waking waiters ends the loop in SetLocalHost.
				localResolveToken = null;			
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}


		private void ResolveRemoteHost(Object state) {

			lock(SyncRoot) {
				if (state != remoteResolveToken) {
					return;
				}
				try {
					IPHostEntry he = Dns.GetHostEntry(remoteHost);
					// Same family preference as ResolveLocalHost, with an empty result list
					// landing in PendingException.
					remoteAddress = he.AddressList[0];
					for (int i = 0; i < he.AddressList.Length; i++) {
						if ((int) he.AddressList[i].AddressFamily == (useIPv6 ? 23 : 2)) {
							remoteAddress = he.AddressList[i];
							break;
						}
					}
					// If remote host address is IPv4, set IP mode to IPv4 (HE not enabled)
					if (ipVersion == 2) {
						// Same IP version 2 family rule as for a literal address in SetRemoteHost.
						useIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
						// If  remote host address is IPv4, but local host address is IPv6, reset local host
						if (localAddress != null && localAddress.AddressFamily != remoteAddress.AddressFamily) localAddress = null;
					}
				} catch (Exception ex) {
					Host.PendingException = new EngineException(ex);
				}
			
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}


		// Async receive support

		private void EnsureReceiveArgs(object userToken) {
			// The arguments stay bound to one socket; they are rebuilt only when the socket
			// differs, and a null token leaves none.
			if (receiveArgs != null && receiveArgs.UserToken == userToken) {
				return;
			}
			if (receiveArgs != null) {
				receiveArgs.Completed -= OnReceiveCompleted;
				receiveArgs.Dispose();
				receiveArgs = null;
			}
			if (userToken != null) {
				receiveArgs = new SocketAsyncEventArgs();
				receiveArgs.SocketFlags = SocketFlags.None;
				receiveArgs.Completed += OnReceiveCompleted;
				receiveArgs.UserToken = userToken;
			}
		}

		private void OnReceiveCompleted(object sender, SocketAsyncEventArgs e) {
			lock (SyncRoot) {
				// Prevent automatic culture change between threads
				try {
					// Completions run on I/O threads, so the host's culture is applied before any
					// handler formats messages; failures are ignored.
					if (!StringHelper.IsNullOrEmpty(Host.GetThreadUICulture())) 
						System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Host.GetThreadUICulture());
					if (!StringHelper.IsNullOrEmpty(Host.GetThreadCulture())) 
						System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Host.GetThreadCulture());
				} catch {}
			
				// A completion for a socket that has since been replaced is dropped.
				if (e.UserToken != ActiveSocket) {
					return;
				}
				int result = e.BytesTransferred;

				SocketException se = null;
				if (e.SocketError != SocketError.Success && IsReceiveEnabled()) {
					se = new System.Net.Sockets.SocketException((int) e.SocketError);
					int errCode = (int) e.SocketError;
					// For code 995 and codes 10052 through 10054 the error is dropped unless the
					// connection is closing, and the byte count alone goes on to OnDataRead.
					if (errCode == 995 || (errCode >= 10052 && errCode <= 10054)) {
						if (!IsClosing) {
							se = null;
						}
					}
					if (se != null) LastError = new EngineException(se);
				}

				// Called even on error or zero bytes, with LastError set when the error was kept.
				OnDataRead(result);
			}			
		}


		// Polling process (Thread function)		

		private void PollWritable(object state) {
			// The socket captured in the state lets the loop stop as soon as the connection is
			// replaced or closed.
			PollState pv = (PollState) state;

			Object sock = pv.socket;

			lock (SyncRoot) {
				while (!ReadyToWrite) {
					if (ActiveSocket == null || sock != ActiveSocket) return;

					try {
						if (sendSynchronously) {
							// Synchronous-send mode polls for 100 microseconds per turn.
							ReadyToWrite = ActiveSocket.Poll(100, SelectMode.SelectWrite);
						} else {
							// Otherwise each turn polls for 1000 microseconds and then waits up to
							// 10 ms on SyncRoot, so other threads can take the lock between polls.
							ReadyToWrite = ActiveSocket.Poll(1000, SelectMode.SelectWrite);
							SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 10);
							if (!pv.synchronous) Host.WaitMilliseconds(1);
						}
					} catch (System.Exception) {
					}
				}

				// Socket poll errors are ignored, so this check is the only exit apart from
				// writability.
				if (sock != ActiveSocket) return;
			
				ReadyToWrite = true;
				// When no caller is blocked on this poll, OnDisconnected is raised; waiters are
				// then woken either way.
				if (!pv.synchronous) OnDisconnected();
	
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}


		// Asynchronous service, per status.

		private void OnConnectCompleted(Object thisSocket) {
			try {
				lock(SyncRoot) {
					// Cleared first so a ResetState during the handlers below shuts the socket
					// down normally.
					connecting = false;
					if (ActiveSocket != null && ActiveSocket.Connected) {
						// Stored options are applied before the state becomes 1 and before the
						// connect handler runs.
						ApplySocketOptions();

						ConnectionState = 1;

						ReadyToWrite = DataReceived = true;
					
						// App connect handler
						try {
							OnConnected();
						} catch (EngineException ex) {
							// A file-open error while a record file is configured but missing
							// fails the connect and resets the filter; any other EngineException
							// is rethrown and swallowed by the outer catch.
							if (ex.GetCode() == OpenFileErrorCode && Host.GetRecordFile().Length > 0 && !System.IO.File.Exists(Host.GetRecordFile())) {
								try { ResetFilter(); } catch {}
								OnFailed(ex);
								return;
							} else {
								throw ex;
							}
						}
			
						// The connect handler may have closed or replaced the socket, in which
						// case receiving is not started.
						if (thisSocket != ActiveSocket) return;

						// Start async receive handler
						ProcessNow();
					} else {
						// A failed connect reports LastError and clears it so the next connect
						// starts without an error.
						ResetFilter();
						OnFailed(LastError);
						LastError = null;
					}

					SystemUtilities.NotifyAllWaiters(SyncRoot);
				}
			}
			catch {}
		}


		private void ResolveRemoteHostThread() {
			System.Threading.Thread.CurrentThread.IsBackground = true;
			// Reads the token when the thread runs, not when it was created; a token already
			// cleared makes the resolve a no-op.
			ResolveRemoteHost(remoteResolveToken);
		}


		private void ResolveLocalHostThread() {
			System.Threading.Thread.CurrentThread.IsBackground = true;
			ResolveLocalHost(localResolveToken);
		}

		private void ConnectThread() {
			System.Threading.Thread.CurrentThread.IsBackground = true;
			// Passes the socket current at start, which ConnectWorker compares against
			// ActiveSocket.
			ConnectWorker(ActiveSocket);
		}
		
		// Classes

		private class PollState {
			/// <summary>
			/// Socket reference compared against ActiveSocket; synchronous tells the poller whether
			/// a caller is still blocked waiting.
			/// </summary>
			public Object socket;
			public bool synchronous;
			public PollState(Object o, bool b) {
				socket = o;
				synchronous = b;
			}
		}


		/// <summary>
		/// Caches the connect route per local and remote name pair for IP version 3.
		/// </summary>
		private class HappyEyeballsState {
			
			private bool routeFound;
			private bool ipv6;
			public IPAddress localCandidate;
			public IPAddress remoteCandidate;
			private string localName = "";
			private string remoteName = "";

			public bool HasRoute() {
				return routeFound;
			}
			public void SetRouteFound(bool value) {
				routeFound = value;
			}

			public bool IsIPv6() {
				return ipv6;
			}

			public void SetIPv6(bool value) {
				ipv6 = value;
			}

			public IPAddress GetLocalCandidate() {
				return localCandidate;
			}

			public IPAddress GetRemoteCandidate() {
				return remoteCandidate;
			}

			public void Prepare(string lAddr, string rAddr) {
				// Recomputed only when either name changes, so a route found by ConnectWorker
				// survives reconnects to the same pair.
				if (!localName.Equals(lAddr) || !remoteName.Equals(rAddr)) {
					localName = lAddr;
					remoteName = rAddr;
					localCandidate = null;
					remoteCandidate = null;
					bool isNotSetH = lAddr.Length == 0;
					bool isIPv4H = IsIPv4Address(lAddr);
					bool isIPv6H = IsIPv6Address(lAddr);
					bool isIPv4R = IsIPv4Address(rAddr);
					bool isIPv6R = IsIPv6Address(rAddr);
					// A route counts as found when the remote is a literal IP, or when a local
					// name is set and either name is a literal IP; ipv6 then follows the remote
					// literal.
					if (isNotSetH && (isIPv4R || isIPv6R)) {
						routeFound = true;
						ipv6 = isIPv6R;
						return;
					} else if (!isNotSetH && (isIPv4H || isIPv6H || isIPv4R || isIPv6R)) {
						routeFound = true;
						ipv6 = isIPv6R;
						return;
					}
					// With no literal addresses, OpenSocket calls TryConnect.
					routeFound = false;
					ipv6 = true;
				}
			}

			/// <summary>
			/// Clearing the names forces the next Prepare to recompute even for the same hosts.
			/// </summary>
			public void Reset() {
				routeFound = false;
				ipv6 = false;
				localName = "";
				remoteName = "";
			}

			public Socket TryConnect(int lport, int rport, bool reuseAddr) {
				// With no local name, the IPv6 wildcard is bound.
				IPAddress localIP = IPAddress.IPv6Any;
				IPAddress remoteIP = null;

				try {
					if (!StringHelper.IsNullOrEmpty(localName)) localIP = SystemUtilities.ResolveHostAddress(localName, true);
					remoteIP = SystemUtilities.ResolveHostAddress(remoteName, true);

					Socket s = new Socket(remoteIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					if (reuseAddr) s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

					s.Bind(new IPEndPoint(localIP, lport));
					s.Connect(new IPEndPoint(remoteIP, rport));

					// Success marks the route as found and IPv6, and stores the addresses used for
					// OpenSocket's next connect.
					ipv6 = true;
					routeFound = true;

					localCandidate = localIP;
					remoteCandidate = remoteIP;

					return s;					
				} catch (Exception) {
					// Any resolve, bind or connect failure returns null with ipv6 false;
					// OpenSocket then falls back to plain resolution.
					ipv6 = false;
					return null;
				}
			}


			/// <summary>
			/// True only for a non-empty string that parses as an IPv6 literal; host names give
			/// false.
			/// </summary>
			private bool IsIPv6Address(string ip) {
				if (ip.Length == 0) {
					return false;
				} else {
					IPAddress address = null;
					if (!IPAddress.TryParse(ip, out address)) {
						return false;
					}
					return address.AddressFamily == AddressFamily.InterNetworkV6;
				}
			}

			private bool IsIPv4Address(string ip) {
				if (ip.Length == 0) {
					return false;
				} else {
					IPAddress address = null;
					if (!IPAddress.TryParse(ip, out address)) {
						return false;
					}
					return address.AddressFamily == AddressFamily.InterNetwork;
				}
			}

		}
		
		private sealed class ReceiveCallback {
			public TcpConnection owner;
			public SocketAsyncEventArgs receiveArgs;
			// Methods
			public ReceiveCallback() {
			}

			/// <summary>
			/// Runs on a background thread and calls the same handler that the Completed event
			/// would have called.
			/// </summary>
			internal void RunReceive() {
			   System.Threading.Thread.CurrentThread.IsBackground = true;
			   this.owner.OnReceiveCompleted( this.owner, this.receiveArgs);
			}


		}

		private sealed class PollCallback {
			public PollState state;
			public TcpConnection owner;
			// Methods
			public PollCallback() {
			}

			/// <summary>
			/// Thread-pool entry used by the synchronous-send path; the queued state argument is
			/// unused.
			/// </summary>
			internal void RunPoll(object state) {
			 this.owner.PollWritable( this.state);
			}

		}

		private sealed class PollThread {
			public PollState state;
			public TcpConnection owner;
			// Methods
			public PollThread() {
			}

			/// <summary>
			/// Dedicated background-thread entry used when a send throws WouldBlock.
			/// </summary>
			internal void RunPoll() {
			   System.Threading.Thread.CurrentThread.IsBackground = true;
			   this.owner.PollWritable( this.state);
			}

		}

	}
}
