/*
 * Wraps a stream in a TLS/SSL channel built on Windows security-context calls, with handshake,
 * secured and closing state held in flags that the read and write paths check. AttachSink acquires
 * or reuses a credential handle and, for a client, starts the handshake. Incoming raw bytes then
 * arrive through ReadAsync, are appended to one shared buffer, and go through handshake processing
 * or decryption before decrypted bytes are handed on to the stream. Outgoing data goes through
 * ReadAsyncChunk, which splits it to the negotiated maximum message size and encrypts each piece
 * in outputBuffer. Two semaphores allow one inbound and one outbound operation at a time, and the
 * remaining helpers parse TLS handshake records or format negotiated parameters for status events.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using nsoftware.Sys.Internal.Public;

namespace PdfSigning
{
	internal partial class SecureChannel : ExpectSession, IStreamBuffer
	{
		/// <summary>
		/// When secured is true, the front decryptedCount bytes of buffer are plaintext; when
		/// false, buffer holds raw bytes that Read and IsReady pass through unchanged.
		/// </summary>
		private bool secured = false;
		private bool encrypting = false;
		private bool closeNotifyReceived = false;
		private bool handshaking = false;
		/// <summary>
		/// Set by DecryptAvailable on a rehandshake status; ProcessReceivedAsync turns it into
		/// handshaking = true, and a client also restarts the handshake at that point.
		/// </summary>
		private bool renegotiationPending = false;
		private bool isClient = true;
		private bool enabled = true;
		/// <summary>
		/// When true, AttachSink keeps an existing credential handle as long as it still matches
		/// the current options.
		/// </summary>
		private bool reuseCredentials;
		private bool credentialFlag;
		private bool locked;
		private bool renegotiationAllowed = true;

		// Specific SSL parameters
		private int credentialOption;
		public static bool IsWindowsXp;
		public static bool IsWindows81OrLater;
		private int enabledProtocols;
		private int extraOption;
		private string titleText = "";
		private string subjectText = "";
		private string targetName = "";
		private string alpnProtocols = "";
		private string applicationProtocol = "";
		private ProtectionOptions protectionOptions = new ProtectionOptions();

		/// <summary>
		/// Holds the negotiated values written by DescribeConnection; GetNegotiatedVersion reads
		/// the version from it when a renegotiation request arrives.
		/// </summary>
		private System.Collections.Hashtable table = new System.Collections.Hashtable(6);
		private string text = "";
		private object syncObject1 = new object();
		private object syncObject2 = new object();
		/// <summary>
		/// readSemaphore serializes ReadAsync, and writeSemaphore serializes ReadAsyncChunk, so
		/// inbound and outbound work can overlap but neither can run twice at once.
		/// </summary>
		private SemaphoreSlim readSemaphore = new SemaphoreSlim(1, 1);
		private SemaphoreSlim writeSemaphore = new SemaphoreSlim(1, 1);

		private const int KindEncrypted = 1;
		private const int KindEchoPlain = 2;
		private const uint SecBufferData = 1;
		private int decryptedCount; // our cursor to the decrypted buffer
		private byte[] buffer; //for encrypted DATA
		private int bufferLength; // count of bytes held in buffer

		private int headerSize; // number max of bytes for the output buffer header
		private int maxMessageSize; // number max of bytes in there
		private int trailerSize; // size of output buffer trailer
		private byte[] outputBuffer; // the return buffer

		private CredentialHandle credentials = null;
		private SecHandle context = null;
		private Certificate2 certificate = null;
		private IAsyncStream stream;
		private int sessionOption;
		private ISslEvents events;

		static SecureChannel()
		{
			// GetWin32NTVersion packs the major version into the high 16 bits and the minor into
			// the low 16. For example, 0x00060003 gives major 6 and minor 3, so IsWindows81OrLater
			// is true. If the call throws, the flag keeps its default of false.
			Version osVersion = System.Environment.OSVersion.Version;
			IsWindowsXp = (osVersion.Major == 5 && osVersion.Minor == 1);
			try
			{
				int verinfo = RtlLib.GetWin32NTVersion();
				int minor = verinfo & 0xFFFF;
				int major = verinfo >> 16;
				IsWindows81OrLater = (major > 6 || (major == 6 && minor >= 3));
			}
			catch (Exception) { }
		}

		public SecureChannel(bool clientMode, bool flag, int option, string target, int extra, bool reuse, int session, bool lockedMode) : base(new Object())
		{
			isClient = clientMode;
			credentialFlag = flag;
			credentialOption = option;
			targetName = target;
			extraOption = extra;
			reuseCredentials = reuse;
			sessionOption = session;
			locked = lockedMode;
		}

		protected override void ReleaseResources()
		{
			try
			{
				// Any error from deleting the context is swallowed so that the finally block still
				// runs.
				DeleteContext();
			}	// try
			catch
			{
				// ignore close errors
				return;
			}
			finally
			{
				base.Finalize();
			}

		}
			
		public void SetTitleText(string value)
		{
			titleText = value;
		}

		public void SetSubjectText(string value)
		{
			subjectText = value;
		}

		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public void SetCertificate(Certificate2 value)
		{
			certificate = value;
		}

		public object GetState()
		{
			// GetState and SetTag expose the credential handle, so it can be carried to another
			// instance. SetTag throws InvalidCastException when given a non-null object of any
			// other type.
			return credentials;
		}

		public void SetTag(object value)
		{
			credentials = (CredentialHandle)value;
		}

		public void SetLevel(int value)
		{
			enabledProtocols = value;
		}

		public void SetHandler(SessionCache value)
		{
		}

		public void SetValue(object o)
		{
			// Objects that do not implement ISslEvents are ignored, and the previous events target
			// is kept.
			if (o is ISslEvents)
			{
				events = (ISslEvents)o;
			}
		}

		public void SetVisible(bool value)
		{
			// Despite its name, this switches credential reuse in AttachSink.
			reuseCredentials = value;
		}

		public void SetLocked(bool value)
		{
			locked = value;
		}

		public void SetAllowed(bool value)
		{
			renegotiationAllowed = value;
		}

		// SSL knows nothing of Sockets, but most of them
		// embed an SSL stream. Here the control can
		// 'steal' the SSL Context from the SSL object
		// for its own use.
		public object GetContext()
		{
			return context;
		}

		public void SetAlpnProtocols(string value)
		{
			alpnProtocols = value;
		}

		public string GetApplicationProtocol()
		{
			return applicationProtocol;
		}

		public void SetProtocolSettings(ProtectionOptions value)
		{
			protectionOptions = value;
		}

		public void SetText(string value)
		{
			text = value;
		}

		public System.Collections.Hashtable GetTable()
		{
			return table;
		}

		public async Task AttachSink(IAsyncStream m)
		{
			stream = m;
			// The new buffer is at least 65536 bytes and keeps any bytes already received, so data
			// that arrived before the sink was attached is not lost.
			byte[] previous = buffer;
			buffer = new byte[Math.Max(65536, bufferLength)];
			if (previous != null)
				Array.Copy(previous, 0, buffer, 0, bufferLength);
			closeNotifyReceived = false;
			secured = encrypting = false;
			applicationProtocol = "";

			handshaking = true;
			try
			{
				IntPtr hCert = (certificate == null) ? IntPtr.Zero : certificate.GetNativeHandle();
				// A reused handle built with different protocols, mode, certificate or names is
				// disposed, so the next block acquires a fresh one.
				if (reuseCredentials && credentials != null && !credentials.MatchesOptions(enabledProtocols, isClient, enabled, credentialFlag, credentialOption, titleText, targetName, hCert))
				{
					credentials.Dispose();
					credentials = null;
				}
				if (!reuseCredentials || credentials == null)
				{
					try
					{
						SecHandle newcred = null;
						if (credentials != null)
						{
							credentials.Dispose();
							credentials = null;
						}
						// The handle is wrapped with the options it was built from so that
						// MatchesOptions can compare them on a later AttachSink.
						newcred = CertLib.AcquireCredentials(enabledProtocols, isClient, enabled, credentialFlag, credentialOption, titleText, targetName, hCert, null);
						credentials = new CredentialHandle(newcred);
						credentials.SetOptions(enabledProtocols, isClient, enabled, credentialFlag, credentialOption, titleText, targetName, hCert);
						events.FireSSLStatus(DescribeProtocols(enabledProtocols));
					}
					catch (NSSystemException ex)
					{
						throw new PdfException(ex, 273, ex.Message);
					}
				}
				else
				{
					events.FireSSLStatus("Resuming previous SSL session.");
				}
				if (isClient)
				{
					events.FireSSLStatus("Starting secure channel handshake.");
					// Only a client sends the first handshake message; a server waits for the
					// peer's data to arrive through ReadAsync.
					StartHandshake();
				}
				// Bytes carried over from the old buffer are counted as ready, so Read and IsReady
				// return them.
				decryptedCount = bufferLength; // now prepared to return data with recv
			}
			catch (Exception ex)
			{
				throw new PdfException(ex);
			}
		}

		public bool IsReady()
		{
			// In secured mode only decrypted bytes count; otherwise raw bytes count only once no
			// handshake is in progress.
			if (secured)
				return decryptedCount > 0;
			else
				return !handshaking && bufferLength > 0;
		}

		public int Read(byte[] target, int offset, int count)
		{
			int copied = 0;
			// The request is clamped to the space left in target. Example: target length 50,
			// offset 10, count 100 gives count 40; with secured and decryptedCount 30, copied is
			// 30, and bufferLength 80 drops to 50 after the shift.
			count = Math.Min(target.Length - offset, count);
			copied = (secured) ? Math.Min(decryptedCount, count) : Math.Min(bufferLength, count);
			Array.Copy(buffer, 0, target, offset, copied);
			// The remaining bytes are moved to the front so that buffer always starts at the next
			// unread byte, which Read and DecryptAvailable both assume.
			Array.Copy(buffer, copied, buffer, 0, bufferLength - copied);
			bufferLength -= copied;
			if (secured)
			{
				decryptedCount -= copied;
			}
			// Once the peer has closed and every buffered byte has been consumed, the close notify
			// is answered and the stream switches to auto-flush.
			if (closeNotifyReceived && bufferLength == 0)
			{
				SendCloseNotify();
				stream.SetAutoFlush(true);
			}
			return copied;
		}

		public async Task ReadAsync(byte[] data, int ofs, int len)
		{
			await readSemaphore.WaitAsync(); // enter the mutex
			try
			{
				//check if we've got enough space in our buffer, and grow if we don't
				if (len > buffer.Length - bufferLength)
				{
					byte[] grown = new byte[bufferLength + len + 1];
					Array.Copy(buffer, 0, grown, 0, buffer.Length);
					buffer = grown;
				}
				//copy the raw data into our own buffer
				Array.Copy(data, ofs, buffer, bufferLength, len);
				// bufferLength is not raised here; ProcessReceivedAsync adds count to it, so new
				// bytes sit past the old end until that call.
				await ProcessReceivedAsync(len);
			}
			finally
			{
				readSemaphore.Release(); // release the mutex
			}
		}

		private async Task ProcessReceivedAsync(int count)
		{
			// A zero count means the peer closed; during a handshake this ends the handshake state
			// and fires a status event.
			if (count == 0)
			{
				if (handshaking)
				{
					events.FireSSLStatus("Remote end disconnected during SSL handshake.");
					handshaking = false;
				}
			}
			else
			{
				bufferLength += count;
				if (handshaking)
				{
					events.FireSSLStatus("Receiving " + count + " bytes of handshake data.");
				}
				// Plain pass-through mode skips the loop, and the loop repeats while handshake
				// processing or decryption reports that more buffered data can be handled.
				bool more = secured || handshaking;
				while (more)
				{
					// A renegotiation request found by the last decryption switches this same loop
					// into handshake processing on its next pass.
					if (renegotiationPending)
					{
						handshaking = true;
						renegotiationPending = false;
					}
					if (handshaking)
					{
						more = await ProcessHandshakeAsync();
					}
					else if (secured)
					{
						more = DecryptAvailable();
					}
				}
			}
			// This also catches a request raised on the loop's last pass; only a client restarts
			// the handshake itself.
			if (renegotiationPending)
			{
				if (isClient)
				{
					StartHandshake();
				}
				handshaking = true;
				renegotiationPending = false;
			}
			if (!handshaking)
			{
				// Secured mode hands over only the decrypted prefix; otherwise it hands over every
				// raw byte. The stream reports how many it took, and those are removed from the
				// front of buffer.
				int available = ((secured) ? decryptedCount : bufferLength);
				int read = await stream.ReadAsyncBytes(buffer, 0, available);
				if (secured)
				{
					decryptedCount -= read;
				}
				bufferLength -= read;
				Array.Copy(buffer, read, buffer, 0, bufferLength);
			}
			if (closeNotifyReceived && bufferLength == 0)
			{
				stream.SetAutoFlush(true);
			}
		}

		public async Task ReadAsyncChunk(byte[] rawData, int dataOffset, int dataLength, int kind)
		{
			await writeSemaphore.WaitAsync(); // enter the mutex
			try
			{
				// Any error recorded earlier is raised before writing, and writing during a
				// handshake is refused with a socket error.
				ThrowPendingException();
				if (handshaking)
					throw new SocketException(10035);
				if (encrypting)
				{
					for (int processed = 0; dataLength > 0;)
					{
						// process the incoming data by pieces of maximum size allowed
						// pieces are put into the output buffer progressively
						int chunk;

						// Data is encrypted in pieces no larger than maxMessageSize. For example,
						// with 40000 bytes and a maxMessageSize of 16384, the pieces are 16384,
						// 16384 and 7232.
						chunk = Math.Min(dataLength, maxMessageSize);

						// The plaintext goes after headerSize bytes, because the encryption call
						// fills the header and trailer around it within outputBuffer, which
						// QueryStreamSizes sized for this.
						Array.Copy(rawData, dataOffset, outputBuffer, headerSize, chunk);
						int encryptedLength = 0;
						try
						{
							encryptedLength = SSLSockFilter.Encrypt(outputBuffer, headerSize, trailerSize, chunk, context);
						}
						catch (NSSystemException ex)
						{
							throw new PdfException(ex, 283, ex.Message);
						}

						await stream.WriteAsyncBlock(outputBuffer, 0, encryptedLength, 1, chunk);

						// Kind 2 also passes a copy of the plaintext piece to the stream; kind 3
						// passes null instead.
						if (kind == 2)
						{
							// The array is sized to the chunk and holds exactly its bytes.
							byte[] plain = new byte[chunk];
							Array.Copy(rawData, dataOffset, plain, 0, chunk);

							stream.WriteBytesSync(plain);
						}
						else if (kind == 3)
						{
							stream.WriteBytesSync(null);
						}

						dataLength -= chunk;
						dataOffset += chunk;
						processed += chunk;
					}
				}
				else
				{
					// With encryption off, the data is written unchanged with the caller's kind.
					await stream.WriteAsyncBlock(rawData, dataOffset, dataLength, kind, dataLength);
				}
			}
			finally
			{
				writeSemaphore.Release(); // release the mutex
			}
		}

		// Convert a certificate handle to a PEM string.
		private string CertificateToPem(IntPtr hCert)
		{
			byte[] der = CertLib.GetDEREncoded(hCert);
			// A certificate that yields no DER bytes raises a plain exception rather than
			// returning an empty PEM.
			if (der == null || der.Length == 0)
				throw new Exception();

			return StringUtil.BytesToString(StringUtil.AddPemHeaders(StringUtil.Base64Encode(der), "CERTIFICATE"));
		}

		// decrypt as much as possible: return true if some data are available
		private bool DecryptAvailable()
		{
			SecBuffer[] buffers = new SecBuffer[4];

			// Decryption starts at decryptedCount, so bytes already decrypted at the front are
			// left in place, and the buffers array receives the regions that the call produced.
			int status = SSLSockFilter.DecryptData(buffers, context, buffer, decryptedCount, bufferLength);
			// This status makes the method return false with the state unchanged, leaving the
			// partial data buffered until more bytes arrive.
			if (status == -2146893032)
			{
				return false;
			}
			if (IsWindowsXp && status == 0)
			{
				// On Windows XP only, a successful call that yields an empty data buffer is
				// treated as the close-notify status when the first undecrypted byte is 21;
				// otherwise the status stays 0.
				for (int i = 1; i < buffers.Length; i++)
				{
					if (buffers[i].BufferType == SecBufferData && buffers[i].cbBuffer == 0)
					{
						if (buffer[decryptedCount] != 21)
						{
							break;
						}
						status = 590615;
						break;
					}
				}
			}
			if (status == 590615)
			{
				// close notify signal receveid
				closeNotifyReceived = true;
				secured = false;

				events.FireSSLStatus("Remote end signaled end of session.");

				// A close notify is sent back only if the outbound side is encrypting.
				if (encrypting)
					SendCloseNotify();
			}
			else if (status == 590625)
			{
				// rehandshake request
				if (renegotiationAllowed || (GetNegotiatedVersion().Equals("TLS1.3", StringComparison.Ordinal)))
				{
					renegotiationPending = true;
					events.FireSSLStatus("Renegotiate.");
				}
				else
				{
					events.FireSSLStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");

					SendAlert(false, 100);
				}
			}
			else if (status != 0)
			{
				// Any other nonzero status is fatal: when renegotiation is disallowed the
				// connection is aborted as well, and the error is then thrown in every case.
				if (! renegotiationAllowed)
				{
					Abort();
				}
				string str = "Error decrypting data: " + NSSystem.FormatMessage(status);
				throw new PdfException(284, str);
			}

			// this handy function locates the data in our buffer
			SSLSockFilter.LocateData(buffer, buffers, ref decryptedCount, ref bufferLength);

			// tell control that data can now be returned from incoming buffer
			return (secured && bufferLength > decryptedCount);
		}

		// stores the sizes in the cordinated object members
		private void QueryStreamSizes()
		{
			SecPkgContext_StreamSizes sizes = new SecPkgContext_StreamSizes();

			int status = SSLSockFilter.QueryContextAttributes(context, ref sizes);
			if (status != 0)
			{
				// Rethrow throws, so the return is never reached and the sizes stay as they were
				// on failure.
				Rethrow(new SystemException("Could not retrieve needed SSL parameters from the system: 0x" + status.ToString("x")));
				return;
			}
			headerSize = sizes.cbHeader;
			maxMessageSize = sizes.cbMaximumMessage;
			trailerSize = sizes.cbTrailer;
			try
			{
				// One reusable buffer holds a header, a largest possible message and a trailer, as
				// ReadAsyncChunk expects.
				outputBuffer = new byte[headerSize + maxMessageSize + trailerSize];
			}
			catch (SystemException ex)
			{
				Rethrow(ex);
			}
		}

		private void ReportError(Exception error)
		{
			PdfException ex;
			// Non-PdfException errors are wrapped; the stream is given the error, and a
			// SecurityProviderBase event target also gets its code and message.
			if (error is PdfException)
				ex = (PdfException)error;
			else
				ex = new PdfException(error);
			if (stream != null)
				stream.SetSink(ex);
			if (events != null)
			{
				SecurityProviderBase provider = events as SecurityProviderBase;
				if (provider != null)
				{
					provider.OnError(ex.GetCode(), error.Message);
				}
			}
		}

		private void SendBuffer(SecBuffer secBuffer)
		{
			byte[] bData = SSLSockFilter.GetBuffer(secBuffer);
			if (stream != null)
			{
				stream.WriteAsyncBlock(bData, 0, bData.Length, KindEncrypted, bData.Length);
			}
		}

		private void DeleteContext()
		{
			if (context != null)
			{
				// The field is cleared so that a second call does nothing and GetContext then
				// returns null.
				WinSSL.DeleteSecurityContext(context);
				context = null;
			}
		}

		public async Task CompleteAsync()
		{
			try
			{
				SendCloseNotify();
			}
			catch (Exception ex)
			{
				// Errors are recorded rather than thrown, so Abort can start this call without
				// waiting on it.
				SetError(ex); // record the error and go on
			}
		}

		private void Abort()
		{
			// Both the close notify and, for a ConnectionManager target, the disconnect are posted
			// without waiting for them.
			AsyncResultHelper.Post(CompleteAsync());
			if (events != null)
			{
				if (events is ConnectionManager)
				{
					AsyncResultHelper.Post(((ConnectionManager)events).DisconnectAsync());
				}
			}
		}

		private string DescribeConnection()
		{
			SecPkgContext_ConnectionInfo info = new SecPkgContext_ConnectionInfo();

			// If the query fails, a fixed message is returned and the table keeps its earlier
			// values.
			int status = SSLSockFilter.QueryContextAttributes(context, ref info);
			if(status != 0)
			{
				return "Connection info not available.";
			}

			string str = "Negotiated SSL parameters:";
			uint defaultHashStrength = 0;
			// protocol version

			str += " Protocol: ";
			string protocol = "";
			// Each protocol has two flag bits, and either bit maps to the same name; unknown
			// values are shown as eight hex digits.
			switch ((int)info.dwProtocol)
			{
				case 0x1000:
				case 0x2000: protocol = "TLS1.3"; break;
				case 0x400:
				case 0x800: protocol = "TLS1.2"; break;
				case 0x100:
				case 0x200: protocol = "TLS1.1"; break;
				case 0x40:
				case 0x80: protocol = "TLS1"; break;
				case 0x10:
				case 0x20: protocol = "SSL3"; break;
				case 0x4:
				case 0x8: protocol = "SSL2"; break;
				case 0x1:
				case 0x2: protocol = "PCT1"; break;
				default: protocol = info.dwProtocol.ToString("X8"); break;
			}

			str += protocol;

			// Cipher

			str += " Cipher: ";
			string cipher = "";

			switch ((int)info.aiCipher)
			{
				case 0x6801: cipher = "RC4"; break;
				case 0x6603: cipher = "Triple DES"; break;
				case 0x6602: cipher = "RC2"; break;
				case 0x6601:
				case 0x660C: cipher = "DES"; break;
				case 0x660A: cipher = "Skipjack"; break;
				case 0x660E:
				case 0x660F:
				case 0x6610:
				case 0x6611: cipher = "AES"; break;
				default: cipher = info.aiCipher.ToString("X4"); break;
			}
			str += cipher;
			str += " Cipher strength: " + info.dwCipherStrength.ToString();

			// Hash

			str += " Hash: ";
			switch ((int)info.aiHash)
			{
				case 0x8003: str += "MD5"; defaultHashStrength = 128; break;
				case 0x8004: str += "SHA"; defaultHashStrength = 160; break;
				case 0x800C: str += "SHA256"; defaultHashStrength = 256; break;
				case 0x800D: str += "SHA384"; defaultHashStrength = 384; break;
				case 0x800E: str += "SHA512"; defaultHashStrength = 512; break;
				default: str += info.aiHash.ToString("X4"); break;
			}
			// When the system reports a hash strength of zero, the known size of the hash is used
			// instead; for example, aiHash 0x800C with strength 0 prints 256.
			str += " Hash strength: " + ((info.dwHashStrength > 0) ? info.dwHashStrength : defaultHashStrength).ToString();


			// Key exchange

			str += " Key exchange: ";
			string exchange = "";
			switch ((int)info.aiExch)
			{
				case 0x2400:
				case 0xA400: exchange = "RSA"; break;
				case 0xAA04: exchange = "KEA"; break;
				case 0xAA02: exchange = "DH Ephemeral"; break;
				case 0xAE06: exchange = "ECDH Ephemeral RSA"; break;
				default: exchange = info.aiExch.ToString("X4"); break;
			}
			str += exchange;
			str += " Key exchange strength: " + info.dwExchStrength.ToString();

			// These entries are what GetNegotiatedVersion and other readers of GetTable see after
			// the handshake.
			CoreUtilities.SyncSet(table, "SSLNegotiatedVersion", protocol);
			CoreUtilities.SyncSet(table, "SSLNegotiatedCipher", cipher);
			CoreUtilities.SyncSet(table, "SSLNegotiatedKeySize", info.dwCipherStrength.ToString() ?? "");
			CoreUtilities.SyncSet(table, "SSLNegotiatedKeyExchange", exchange);
			CoreUtilities.SyncSet(table, "SSLNegotiatedKeyExchangeSize", info.dwExchStrength.ToString() ?? "");
			return str;
		}

		private void Rethrow(System.Exception error)
		{
			throw error;
		}

		private void CompleteHandshake(System.Exception error)
		{
			PdfException ex = null;
			// A given error is wrapped if needed and recorded; a ConnectionManager target is told
			// about the finish with the error, or with null on success.
			if (error != null)
			{
				if (error is PdfException)
					ex = (PdfException)error;
				else
					ex = new PdfException(error);
				SetError(ex);
			}
			if (events != null)
			{
				ConnectionManager manager = events as ConnectionManager;
				if (manager != null)
				{
					manager.OnHandshakeFinished(ex);
				}
			}
			if (stream != null)
			{
				stream.FlushAsync();
			}
		}

		private byte[] BuildAlpnBuffer()
		{
			byte[] result = null;
			// Names are split on commas, and any longer than 255 characters are skipped because
			// each length must fit in one byte.
			if (!StringUtil.IsNullOrEmpty(alpnProtocols))
			{
				ByteWriter writer = new ByteWriter();
				string[] protocols = StringUtil.Split(alpnProtocols, ",");
				if (protocols.Length == 0)
					return null;
				ByteWriter list = new ByteWriter();
				for (int i = 0; i < protocols.Length; i++)
				{
					if (protocols[i].Length <= 255)
					{
						list.WriteByte((byte)(protocols[i].Length & 0xFF));
						list.WriteBytes(StringUtil.ToBytes(protocols[i]));
					}
				}
				byte[] listBytes = list.ToArray();

				// Example: "h2,http/1.1" gives a 12-byte list (1+2 and 1+8), so the writer emits
				// Int32 18, Int32 2, UInt16 12 and then the 12 bytes, 22 bytes in all.
				writer.WriteInt32(listBytes.Length + 4 + 2);
				writer.WriteInt32(2);
				writer.WriteUInt16(listBytes.Length);
				writer.WriteBytes(listBytes);
				result = writer.ToArray();
			}
			return result;
		}

		private ServerHello ParseServerHello(byte[] record)
		{
			try
			{
				TlsBuffer reader = new TlsBuffer();
				reader.Load(record);
				// The record header is skipped, and null is returned when its length runs past the
				// bytes supplied.
				reader.ReadByte();
				reader.ReadUInt16();
				int length = (int)reader.ReadUInt16();
				if (length + 5 > record.Length)
					return null;

				// An oversized record only raises a status event; parsing continues.
				if (length >= FlagCompactFormat)
				{
					events.FireSSLStatus("Error in response record: The server returned a record larger than the maximum supported size (16K).");
				}

				reader.ReadByte();
				// After the handshake type byte comes a 24-bit body length, which must fit in the
				// remaining bytes.
				length = (int)reader.ReadUInt24();
				if (length > reader.GetRemaining())
					return null;

				ServerHello hello = new ServerHello();
				hello.Parse(reader.ReadBytes(length), new int[1]);
				return hello;
			}
			catch
			{
				return null;
			}
		}

		private bool IsCompleteClientHello(byte[] record, ref int recordLength)
		{
			try
			{
				TlsBuffer reader = new TlsBuffer();
				reader.Load(record);
				reader.ReadByte();
				reader.ReadUInt16();
				// recordLength first holds the record length and is then overwritten with the
				// handshake body length, which the caller receives.
				recordLength = (int)reader.ReadUInt16();
				if (recordLength + 5 > record.Length)
					return false;

				if (recordLength >= FlagCompactFormat)
				{
					events.FireSSLStatus("Error in response record: The client returned a record larger than the maximum supported size (16K).");
				}

				reader.ReadByte();
				recordLength = (int)reader.ReadUInt24();
				reader.ReadUInt16();
				// The version, 32 fixed bytes, session id, cipher suites and compression methods
				// are skipped in order, each list preceded by its own length field.
				reader.ReadBytes(32);
				reader.ReadBytes(reader.ReadByte());
				reader.ReadBytes(reader.ReadUInt16());
				reader.ReadBytes(reader.ReadByte());
				int i = (int)reader.ReadUInt16();
				int position = reader.GetPosition();
				// The 5-byte record header plus the 4-byte handshake header make the body end at
				// recordLength + 9, and the extensions must end exactly there.
				if (position + i != recordLength + 9)
					return false;
				// loop to read the extensions...
				while (i > 0)
				{
					reader.ReadUInt16();
					int j = (int)reader.ReadUInt16();
					reader.ReadBytes(j);
					// Each extension takes a 4-byte header plus its data; if the total does not
					// reach exactly zero, the hello is incomplete or malformed.
					i -= (4 + j);
				}
				if (i != 0)
					return false;
			}
			catch
			{
				return false;
			}
			return true;
		}

		private int GetHandshakeType(byte[] record)
		{
			try
			{
				TlsBuffer reader = new TlsBuffer();
				reader.Load(record);
				reader.ReadByte();
				reader.ReadUInt16();
				reader.ReadUInt16();
				// The handshake type is the byte right after the 5-byte record header; a record
				// that is too short gives -1.
				return (int)reader.ReadByte();
			}
			catch
			{
				return -1;
			}
		}

		private string DescribeCipherSuites(byte[] record)
		{
			TextBuilder builder = new TextBuilder();
			try
			{
				TlsBuffer reader = new TlsBuffer();
				reader.Load(record);
				reader.ReadByte();
				reader.ReadUInt16();
				reader.ReadUInt16();
				reader.ReadByte();
				reader.ReadUInt24();
				reader.ReadUInt16();
				reader.ReadBytes(32);
				reader.ReadBytes(reader.ReadByte());
				// The suite list length is in bytes and each suite takes 2, so a length of 6 gives
				// 3 suites.
				int i = (int)reader.ReadUInt16() / 2;
				builder.Append("Cipher Suites:\r\n    ");
				for (int n = 0; n < i; n++)
				{
					int suite = (int)reader.ReadUInt16() & 0xFFFF;
					if (n > 0)
					{
						builder.Append(";\r\n    ");
					}
					builder.Append(CipherSuite.GetSuiteName(suite));
				}
			}
			catch
			{
				// A record that ends early clears the text, so callers get an empty string rather
				// than a partial list.
				builder.SetLength(0);
			}
			return builder.GetText();
		}

		private string DescribeProtocols(int protocols)
		{
			string str = "Enabling TLS versions: ";
			// Each version has two flag bits, and either one adds its name. For example, 0xC00
			// yields "Enabling TLS versions: TLS1.2 " with a trailing space.
			if ((protocols & 0x3000) > 0)
			{
				str += "TLS1.3 ";
			}
			if ((protocols & 0xC00) > 0)
			{
				str += "TLS1.2 ";
			}
			if ((protocols & 0x300) > 0)
			{
				str += "TLS1.1 ";
			}
			if ((protocols & 0xC0) > 0)
			{
				str += "TLS1.0 ";
			}
			if ((protocols & 0x30) > 0)
			{
				str += "SSL3.0 ";
			}
			if ((protocols & 0xC) > 0)
			{
				str += "SSL2.0 ";
			}
			if ((protocols & unchecked((int)0xC0000000)) != 0)
			{
				str += "UNI ";
			}
			if ((protocols & 0x3) > 0)
			{
				str += "PCT1";
			}
			return str;
		}

		private string GetNegotiatedVersion()
		{
			// Returns whatever DescribeConnection last stored; the key is absent until that has
			// run.
			return (string)CoreUtilities.SyncGet(table, "SSLNegotiatedVersion");
		}
	}
}
