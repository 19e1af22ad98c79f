/*
 * Runs the proxy and firewall negotiation that comes before the connection handshake, as
 * hand-written async state machines that share ConnectionManager fields. The digest and NTLM
 * machines take one received piece of input per MoveNext call and buffer it in sentHeaders. They
 * advance a phase number kept in owner.bytesSent: read the proxy status line, read the challenge
 * headers and any body, send an authenticated CONNECT, check the final status, then restore the
 * saved line mode and end-of-line bytes and call DoHandshakeAsync. The SOCKS machines check reply
 * bytes, pick an authentication path and rebuild the bound address and port, or fail with a
 * PdfException under FirewallError. Each machine suspends through AwaitUnsafeOnCompleted, resumes
 * at a numbered State and completes its builder after a single step.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PdfSigning
{
	internal partial class ConnectionManager
	{
		private partial struct DigestAuthStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Each call finishes the builder's task once one input piece is handled, so the caller
			/// runs a fresh machine per received piece. Progress between calls lives only in the
			/// owner's fields.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				ConnectionManager owner = Owner;
				try
				{
					switch (State)
					{
						// Resumed after CloseCoreAsync for an unexpected first status. The
						// connection is closed, so the failure is raised only now.
						case 0:
						{
							Resume().GetResult();
							throw UnexpectedChallenge(owner);
						}
						// States 1 and 4 resume after DoHandshakeAsync, from the first status line
						// and from the final 2xx status respectively.
						case 1:
						case 4:
						{
							Resume().GetResult();
							owner.sentHeaders.Reset();
							break;
						}
						// Resumed after the CONNECT with Proxy-Authorization was sent
						// asynchronously. This matches the synchronous tail of SendAuthorization,
						// which also moves to phase 5.
						case 2:
						{
							Resume().GetResult();
							owner.bytesSent = 5;
							owner.sentHeaders.Reset();
							break;
						}
						case 3:
						{
							Resume().GetResult();
							throw UnexpectedStatus(owner);
						}
						// Fresh entry: add the new bytes to the line buffer. A line is processed
						// only when Cancelled is set or the connection is no longer busy;
						// otherwise the bytes wait in sentHeaders for the next call.
						default:
						{
							owner.sentHeaders.Append(Body);
							if (Cancelled || !owner.connection.IsBusy())
							{
								if (ProcessLine(owner))
								{
									return;
								}
								owner.sentHeaders.Reset();
							}
							break;
						}
					}
				}
				catch (Exception exception)
				{
					// State -2 marks the machine finished. The status strings are cleared on both
					// the failure path and the success path.
					State = -2;
					statusLine = null;
					statusCode = null;
					statusText = null;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				statusLine = null;
				statusCode = null;
				statusText = null;
				Builder.SetResult();
			}

			/// <summary>
			/// Handles one buffered unit according to the phase in owner.bytesSent. Returns true
			/// only when an await was registered and MoveNext must return without completing the
			/// builder. Fields are set to empty strings first so error messages never carry text
			/// from an earlier line.
			/// </summary>
			private bool ProcessLine(ConnectionManager owner)
			{
				statusLine = "";
				statusCode = "";
				statusText = "";
				TaskAwaiter taskAwaiter;
				switch (owner.bytesSent)
				{
					// Phase 1, the first status line. 401 and 407 mean a challenge follows in the
					// headers; any 2xx means the tunnel is already open and the handshake can
					// start at once.
					case 1:
					{
						ReadStatusLine(owner);
						count = int.Parse(statusCode.Trim());
						// statusCode[0] is read after int.Parse has succeeded, so the code text is
						// not empty at this point.
						if (count == 401 || count == 407 || statusCode[0] == '2')
						{
							owner.sentHeaders.Reset();
							if (statusCode[0] != '2')
							{
								owner.bytesSent = 2;
								return false;
							}
							owner.bytesSent = 6;
							owner.connection.SetLineMode(owner.savedLineMode);
							owner.connection.SetEol(owner.savedEol);
							taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
							if (Suspend(ref taskAwaiter, 1))
							{
								return true;
							}
							taskAwaiter.GetResult();
							return false;
						}
						// Any other code closes the connection before the exception is thrown, so
						// no half-open socket is left behind.
						taskAwaiter = owner.CloseCoreAsync(false, false).GetAwaiter();
						if (Suspend(ref taskAwaiter, 0))
						{
							return true;
						}
						taskAwaiter.GetResult();
						throw UnexpectedChallenge(owner);
					}
					// Phase 2, one header line of the challenge response.
					case 2:
					{
						statusLine = owner.sentHeaders.GetString();
						// An empty line ends the headers. A chunked body goes to phase 7 to read
						// the first chunk size. Otherwise the connection switches to raw mode with
						// no end-of-line bytes and counts body bytes in phase 3.
						if (statusLine.Length == 0)
						{
							if (owner.chunked)
							{
								owner.bytesSent = 7;
								return false;
							}
							owner.bytesSent = 3;
							owner.connection.SetLineMode(false);
							owner.connection.SetEol(SecurityProviderBase.EmptyBytes);
						}
						string name = MessageHeaders.GetHeaderName(statusLine);
						string value = MessageHeaders.GetHeaderValue(statusLine);
						// Content-Length resets the byte counter and clears chunked, so the last
						// framing header seen decides how the body is read.
						if (StringUtil.EqualsIgnoreCase(name, "Content-Length"))
						{
							owner.contentLength = int.Parse(value.Trim());
							owner.bytesRead = 0;
							owner.chunked = false;
						}
						else if (StringUtil.EqualsIgnoreCase(name, "Proxy-Authenticate"))
						{
							// Only digest challenges are parsed, after lower-casing and trimming;
							// a challenge with a different scheme is ignored.
							if (value.ToLower(CultureInfo.InvariantCulture).Trim().StartsWith("digest", StringComparison.Ordinal))
							{
								owner.responseHeaders.ParseChallenge(value);
							}
						}
						else if (StringUtil.EqualsIgnoreCase(name, "Transfer-Encoding") && value.Length > 0 && StringUtil.EqualsIgnoreCase(value, "Chunked"))
						{
							owner.chunked = true;
						}
						return false;
					}
					// Phase 7, a chunk-size line in hexadecimal, for example "1a" gives 26 bytes.
					// A size of 0 is the last chunk: switch to raw mode and go to phase 4 to send
					// the authorization.
					case 7:
					{
						try
						{
							// A line that is not valid hex is reported as a PdfException with the
							// parse error's description.
							owner.contentLength = int.Parse(owner.sentHeaders.GetString().Trim(), NumberStyles.HexNumber);
							owner.bytesRead = 0;
							if (owner.contentLength == 0)
							{
								owner.connection.SetLineMode(false);
								owner.connection.SetEol(SecurityProviderBase.EmptyBytes);
								owner.bytesSent = 4;
							}
							else
							{
								owner.bytesSent = 3;
							}
						}
						catch (Exception exception)
						{
							throw new PdfException(FirewallError, "Failed to parse trunked length: " + PdfException.Describe(exception));
						}
						return false;
					}
					// Phase 3, body bytes. For example, with Content-Length 120 and pieces of 64
					// and 56 bytes, bytesRead reaches 64 and then 120, and only the second piece
					// sends the authorization.
					case 3:
					{
						owner.bytesRead += owner.sentHeaders.GetLength();
						if (!owner.chunked && owner.bytesRead < owner.contentLength)
						{
							return false;
						}
						// In chunked mode, every piece that still falls short of the chunk size
						// adds 2 to the count. Once the count reaches the size, the machine
						// returns to phase 7 for the next size line.
						if (owner.chunked)
						{
							if (owner.bytesRead < owner.contentLength)
							{
								owner.bytesRead += 2;
								return false;
							}
							owner.bytesSent = 7;
							return false;
						}
						owner.bytesSent = 4;
						return SendAuthorization(owner);
					}
					// Phase 4, reached after the last chunk: send the authenticated CONNECT
					// request.
					case 4:
					{
						return SendAuthorization(owner);
					}
					case 5:
					{
						ReadStatusLine(owner);
						if (statusCode[0] != '2')
						{
							taskAwaiter = owner.CloseCoreAsync(false, false).GetAwaiter();
							if (Suspend(ref taskAwaiter, 3))
							{
								return true;
							}
							taskAwaiter.GetResult();
							throw UnexpectedStatus(owner);
						}
						owner.sentHeaders.Reset();
						owner.bytesSent = 6;
						owner.connection.SetLineMode(owner.savedLineMode);
						owner.connection.SetEol(owner.savedEol);
						taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
						if (Suspend(ref taskAwaiter, 4))
						{
							return true;
						}
						taskAwaiter.GetResult();
						return false;
					}
					default:
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Builds the digest Proxy-Authorization value and sends the CONNECT request. Returns
			/// true if the send is still pending; otherwise it moves to phase 5 to read the proxy's
			/// answer.
			/// </summary>
			private bool SendAuthorization(ConnectionManager owner)
			{
				// IPv6 literals are bracketed so the port separator stays unambiguous, for example
				// "::1" becomes "[::1]" and the target becomes "[::1]:443".
				string host = CoreUtilities.IsIPv6Text(owner.GetRemoteHost()) ? "[" + owner.GetRemoteHost() + "]" : owner.GetRemoteHost();
				// The digest URI falls back to host:port when the proxy gives no explicit auth
				// URI.
				string uri = StringUtil.IsNullOrEmpty(owner.proxy.GetAuthUri()) ? host + ":" + owner.GetRemotePort().ToString() : owner.proxy.GetAuthUri();
				owner.responseHeaders.SetCredentials(owner.proxy.GetUser(), owner.proxy.GetPassword());
				// Credentials and request data must be set before GetAuthorization, because the
				// authorization value is computed from them and the parsed challenge.
				owner.responseHeaders.SetRequest("CONNECT", uri, SecurityProviderBase.EmptyBytes);
				string authorization = owner.responseHeaders.GetAuthorization();
				// The request line always uses the host:port form; only the digest calculation
				// uses the configured auth URI. The blank line that ends the request comes from
				// the final "\r\n" after the user-agent header text.
				string request = "CONNECT " + host + ":" + owner.GetRemotePort().ToString() + " HTTP/1.0\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\nProxy-Authorization: " + authorization + "\r\n" + owner.BuildUserAgentHeader() + "\r\n";
				TaskAwaiter taskAwaiter = owner.ProcessChallengeAsync(StringUtil.GetBytes(request)).GetAwaiter();
				if (Suspend(ref taskAwaiter, 2))
				{
					return true;
				}
				taskAwaiter.GetResult();
				owner.bytesSent = 5;
				return false;
			}

			/// <summary>
			/// Splits a status line on its first two spaces. For example, "HTTP/1.1 407 Proxy
			/// Authentication Required" gives code "407" and text "Proxy Authentication Required".
			/// </summary>
			private void ReadStatusLine(ConnectionManager owner)
			{
				statusLine = owner.sentHeaders.GetString();
				int firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
				int secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
				statusCode = StringUtil.SubstringRange(statusLine, firstSpace + 1, secondSpace);
				statusText = StringUtil.SubstringFrom(statusLine, secondSpace + 1);
			}

			/// <summary>
			/// Reports the raw status line through OnStatusMessage and builds, without throwing,
			/// the exception for a first status other than 401, 407 or 2xx.
			/// </summary>
			private PdfException UnexpectedChallenge(ConnectionManager owner)
			{
				owner.OnStatusMessage(FirewallError, statusLine);
				string message = "Firewall error while attempting digest authentication. Expected 401 or 407 but got: " + count.ToString() + " " + statusText;
				return new PdfException(FirewallError, message);
			}

			/// <summary>
			/// Builds the exception for a non-2xx answer to the authenticated CONNECT. The status
			/// message passes receivedHeaders' text, not the status line.
			/// </summary>
			private PdfException UnexpectedStatus(ConnectionManager owner)
			{
				owner.OnStatusMessage(FirewallError, owner.receivedHeaders.GetString());
				string message = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
				return new PdfException(FirewallError, message);
			}

			/// <summary>
			/// Returns false when the task has already finished, so the caller continues
			/// synchronously. Otherwise it records the resume state and awaiter and registers this
			/// machine as the continuation. The caller must then return immediately.
			/// </summary>
			private bool Suspend(ref TaskAwaiter taskAwaiter, int resumeState)
			{
				if (taskAwaiter.IsCompleted)
				{
					return false;
				}
				State = resumeState;
				awaiter = taskAwaiter;
				Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
				return true;
			}

			/// <summary>
			/// Takes the stored awaiter, clears the field and sets State to -1 (running) before the
			/// result is read.
			/// </summary>
			private TaskAwaiter Resume()
			{
				TaskAwaiter taskAwaiter = awaiter;
				awaiter = default(TaskAwaiter);
				State = -1;
				return taskAwaiter;
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// NTLM version of the proxy exchange. It waits for the challenge response, skips its body,
		/// sends the NTLM message in a second CONNECT and expects 2xx. Its headers end when
		/// Cancelled is set with an empty Body.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct NtlmAuthStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public ConnectionManager Owner;

			public byte[] Body;

			public bool Cancelled;

			private string statusLine;

			private string statusCode;

			private string statusText;

			/// <summary>
			/// Parsed numeric status of the first response, used in the unexpected-challenge
			/// message.
			/// </summary>
			private int statusNumber;

			/// <summary>
			/// Awaiter kept across a suspension; only valid while State holds a resume number of 0
			/// to 3.
			/// </summary>
			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				ConnectionManager owner = Owner;
				try
				{
					switch (State)
					{
						case 0:
						{
							Resume().GetResult();
							throw UnexpectedChallenge(owner);
						}
						// Resumed after the NTLM CONNECT was sent: reset counters and wait for the
						// final status in phase 4.
						case 1:
						{
							Resume().GetResult();
							ExpectTunnelResponse(owner);
							break;
						}
						case 2:
						{
							Resume().GetResult();
							throw UnexpectedStatus(owner);
						}
						// Resumed after DoHandshakeAsync; negotiation is complete.
						case 3:
						{
							Resume().GetResult();
							break;
						}
						default:
						{
							// Unlike the digest machine, nothing is reset here after ProcessLine
							// returns false; each phase resets sentHeaders itself where needed.
							owner.sentHeaders.Append(Body);
							if (Cancelled || !owner.connection.IsBusy())
							{
								if (ProcessLine(owner))
								{
									return;
								}
							}
							break;
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					statusLine = null;
					statusCode = null;
					statusText = null;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				statusLine = null;
				statusCode = null;
				statusText = null;
				Builder.SetResult();
			}

			/// <summary>
			/// Same contract as the digest ProcessLine: returns true only when an await is pending.
			/// Phases are 1 status, 2 headers, 3 body, 6 chunk size, 4 final status and 5 trailing
			/// headers before the handshake.
			/// </summary>
			private bool ProcessLine(ConnectionManager owner)
			{
				statusLine = "";
				statusCode = "";
				statusText = "";
				TaskAwaiter taskAwaiter;
				switch (owner.bytesSent)
				{
					case 1:
					{
						ReadStatusLine(owner);
						statusNumber = int.Parse(statusCode.Trim());
						if (statusNumber == 401 || statusNumber == 407 || statusCode[0] == '2')
						{
							owner.sentHeaders.Reset();
							// A 2xx skips authentication; phase 5 drains the remaining headers and
							// then starts the handshake.
							owner.bytesSent = ((statusCode[0] == '2') ? 5 : 2);
							return false;
						}
						// Any other status closes the connection first, then raises the
						// unexpected-challenge error.
						taskAwaiter = owner.CloseCoreAsync(false, false).GetAwaiter();
						if (Suspend(ref taskAwaiter, 0))
						{
							return true;
						}
						taskAwaiter.GetResult();
						throw UnexpectedChallenge(owner);
					}
					// Phase 2, one header line of the challenge response.
					case 2:
					{
						statusLine = owner.sentHeaders.GetString();
						string name = MessageHeaders.GetHeaderName(statusLine);
						string value = MessageHeaders.GetHeaderValue(statusLine);
						if (StringUtil.EqualsIgnoreCase(name, "Content-Length"))
						{
							owner.contentLength = int.Parse(value.Trim());
							owner.bytesRead = 0;
						}
						else if (StringUtil.EqualsIgnoreCase(name, "Proxy-Authenticate"))
						{
							// The challenge token follows the scheme name and one space. For
							// example, with scheme "NTLM" and value "NTLM TlRM..." the text from
							// index 5 is stored in receivedHeaders. A bare "NTLM" stores nothing.
							string text = owner.GetAuthScheme();
							if (value.Length > text.Length + 1)
							{
								owner.receivedHeaders.SetString(StringUtil.SubstringFrom(value, text.Length + 1));
							}
						}
						else if (StringUtil.EqualsIgnoreCase(name, "Transfer-Encoding") && value.Length > 0 && StringUtil.EqualsIgnoreCase(value, "Chunked"))
						{
							owner.chunked = true;
						}
						// Cancelled together with an empty Body marks the blank line that ends the
						// headers. A chunked body goes to phase 6; otherwise the connection
						// switches to raw mode to count body bytes in phase 3.
						if (Cancelled && Body.Length == 0)
						{
							owner.bytesSent = (owner.chunked ? 6 : 3);
							if (owner.bytesSent == 3)
							{
								owner.connection.SetEol(SecurityProviderBase.EmptyBytes);
								owner.connection.SetLineMode(false);
							}
						}
						owner.sentHeaders.Reset();
						// With no body (Content-Length 0) there is nothing to wait for, so the
						// authorization is sent now.
						if (owner.bytesSent != 3 || owner.contentLength != 0)
						{
							return false;
						}
						return ReadBody(owner);
					}
					case 3:
					{
						return ReadBody(owner);
					}
					// Phase 6, a hex chunk-size line. Empty lines, such as the line break after
					// chunk data, are skipped. A non-empty line sets the expected size and
					// switches to raw mode for phase 3.
					case 6:
					{
						if (owner.sentHeaders.GetLength() > 0)
						{
							owner.contentLength = int.Parse(owner.sentHeaders.GetString().Trim(), NumberStyles.HexNumber);
							owner.bytesRead = 0;
							owner.bytesSent = 3;
							owner.connection.SetEol(SecurityProviderBase.EmptyBytes);
							owner.connection.SetLineMode(false);
						}
						owner.sentHeaders.Reset();
						return false;
					}
					// Phase 4, the status of the answer to the NTLM CONNECT. A non-2xx status
					// closes the connection and fails; a 2xx goes on to phase 5.
					case 4:
					{
						ReadStatusLine(owner);
						if (statusCode[0] != '2')
						{
							taskAwaiter = owner.CloseCoreAsync(false, false).GetAwaiter();
							if (Suspend(ref taskAwaiter, 2))
							{
								return true;
							}
							taskAwaiter.GetResult();
							throw UnexpectedStatus(owner);
						}
						owner.sentHeaders.Reset();
						owner.bytesSent = 5;
						return false;
					}
					// Phase 5 discards header lines until the blank line, then restores the saved
					// line mode and end-of-line bytes before the handshake.
					case 5:
					{
						owner.sentHeaders.Reset();
						if (!Cancelled || Body.Length != 0)
						{
							return false;
						}
						owner.connection.SetLineMode(owner.savedLineMode);
						owner.connection.SetEol(owner.savedEol);
						taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
						if (Suspend(ref taskAwaiter, 3))
						{
							return true;
						}
						taskAwaiter.GetResult();
						return false;
					}
					default:
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Counts body bytes and, once the expected length is reached, returns to CRLF line
			/// mode. It then reads the next chunk size, or sends the NTLM CONNECT when the body is
			/// done.
			/// </summary>
			private bool ReadBody(ConnectionManager owner)
			{
				owner.bytesRead += owner.sentHeaders.GetLength();
				owner.sentHeaders.Reset();
				// For example, Content-Length 200 with a first piece of 150 bytes leaves bytesRead
				// at 150, so the call returns and waits for more.
				if (owner.bytesRead < owner.contentLength)
				{
					return false;
				}
				owner.connection.SetEol(SecurityProviderBase.CrLfBytes);
				owner.connection.SetLineMode(true);
				// A finished chunk with size greater than 0 leads to the next size line. A zero
				// size, or a non-chunked body, means the whole challenge body has been read.
				if (owner.chunked && owner.contentLength > 0)
				{
					owner.bytesSent = 6;
					return false;
				}
				// The NTLM message is built from the scheme, the proxy credentials, the target
				// host and the challenge token that phase 2 stored in receivedHeaders.
				string text2 = owner.BuildNtlmMessage(owner.GetAuthScheme(), owner.proxy.GetUser(), owner.proxy.GetPassword(), owner.GetRemoteHost(), owner.receivedHeaders.GetString());
				TaskAwaiter taskAwaiter = owner.ProcessChallengeAsync(StringUtil.GetBytes(string.Concat(new object[]
				{
					"CONNECT ",
					CoreUtilities.IsIPv6Text(owner.GetRemoteHost()) ? "[" + owner.GetRemoteHost() + "]" : owner.GetRemoteHost(),
					":",
					owner.GetRemotePort(),
					" HTTP/1.0\r\nProxy-Authorization: ",
					owner.GetAuthScheme(),
					" ",
					text2,
					"\r\nProxy-Connection: Keep-Alive\r\n",
					owner.BuildUserAgentHeader(),
					"\r\n"
				}))).GetAwaiter();
				// Resume state 1 runs ExpectTunnelResponse, just as the synchronous path below
				// does.
				if (Suspend(ref taskAwaiter, 1))
				{
					return true;
				}
				taskAwaiter.GetResult();
				ExpectTunnelResponse(owner);
				return false;
			}

			/// <summary>
			/// Clears the body framing left over from the challenge response and moves to phase 4,
			/// so the final response's headers are read with fresh counters.
			/// </summary>
			private static void ExpectTunnelResponse(ConnectionManager owner)
			{
				owner.chunked = false;
				owner.contentLength = 0;
				owner.bytesRead = 0;
				owner.bytesSent = 4;
			}

			private void ReadStatusLine(ConnectionManager owner)
			{
				statusLine = owner.sentHeaders.GetString();
				int firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
				int secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
				statusCode = StringUtil.SubstringRange(statusLine, firstSpace + 1, secondSpace);
				statusText = StringUtil.SubstringFrom(statusLine, secondSpace + 1);
			}

			private PdfException UnexpectedChallenge(ConnectionManager owner)
			{
				owner.OnStatusMessage(FirewallError, statusLine);
				string message = "Firewall error while attempting NTLM authentication. Expected 401 or 407 but got: " + statusNumber.ToString() + " " + statusText;
				return new PdfException(FirewallError, message);
			}

			private PdfException UnexpectedStatus(ConnectionManager owner)
			{
				owner.OnStatusMessage(FirewallError, owner.receivedHeaders.GetString());
				string message = "Firewall error after NTLM authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
				return new PdfException(FirewallError, message);
			}

			private bool Suspend(ref TaskAwaiter taskAwaiter, int resumeState)
			{
				if (taskAwaiter.IsCompleted)
				{
					return false;
				}
				State = resumeState;
				awaiter = taskAwaiter;
				Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
				return true;
			}

			private TaskAwaiter Resume()
			{
				TaskAwaiter taskAwaiter = awaiter;
				awaiter = default(TaskAwaiter);
				State = -1;
				return taskAwaiter;
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Checks a single reply byte and, on success, starts the handshake. Reply[1] must equal
		/// DefaultTimeout; any other value is turned into a FirewallError message.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SocksReplyStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public byte[] Reply;

			public ConnectionManager Owner;

			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				// State 0 means resuming after DoHandshakeAsync; any other value is a fresh start.
				int state = State;
				ConnectionManager owner = Owner;
				try
				{
					TaskAwaiter taskAwaiter;
					if (state != 0)
					{
						if (Reply[1] != DefaultTimeout)
						{
							string text;
							try
							{
								// The message table is indexed by the reply code minus
								// DefaultTimeout. A code outside the table makes the index fail,
								// and that failure is caught below.
								text = Reply[1].ToString() + ": " + Socks4ReplyMessages[Reply[1] - DefaultTimeout];
							}
							catch (Exception)
							{
								text = Reply[1].ToString() + ": <not known>";
							}
							throw new PdfException(FirewallError, "Firewall error. " + text + ".");
						}
						// Only a matching reply code reaches the handshake.
						taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							State = 0;
							awaiter = taskAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
							return;
						}
					}
					else
					{
						taskAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					taskAwaiter.GetResult();
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Handles a SOCKS reply according to the phase in owner.bytesSent: method selection,
		/// result of username/password login, connect result, or forwarding Reply as raw bytes.
		/// Each resume state only finishes the machine.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SocksHandshakeStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public ConnectionManager Owner;

			public byte[] Reply;

			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				ConnectionManager owner = Owner;
				try
				{
					switch (State)
					{
						// All four resume points follow an await with nothing left to do, so they
						// share one path.
						case 0:
						case 1:
						case 2:
						case 3:
						{
							TaskAwaiter taskAwaiter = awaiter;
							awaiter = default(TaskAwaiter);
							State = -1;
							taskAwaiter.GetResult();
							break;
						}
						default:
						{
							if (ProcessReply(owner))
							{
								return;
							}
							break;
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			/// <summary>
			/// Returns true only when an await is pending. Reply[1] holds the status or method byte
			/// checked in each phase.
			/// </summary>
			private bool ProcessReply(ConnectionManager owner)
			{
				TaskAwaiter taskAwaiter;
				switch (owner.bytesSent)
				{
					case 1:
					{
						// In the method-selection reply, 2 asks for username/password login (phase
						// 2) and 0 needs no login, so the address is resolved at once (phase 3).
						if (Reply[1] == 2)
						{
							owner.bytesSent = 2;
							taskAwaiter = owner.NegotiateTunnelAsync().GetAwaiter();
							if (Suspend(ref taskAwaiter, 0))
							{
								return true;
							}
							taskAwaiter.GetResult();
							return false;
						}
						if (Reply[1] == 0)
						{
							owner.bytesSent = 3;
							taskAwaiter = owner.ResolveAddressAsync().GetAwaiter();
							if (Suspend(ref taskAwaiter, 1))
							{
								return true;
							}
							taskAwaiter.GetResult();
							return false;
						}
						// 255 means no offered method was accepted. It also resets the phase to 0
						// before failing; other values fail with the same message and leave the
						// phase as it is.
						if (Reply[1] == byte.MaxValue)
						{
							owner.bytesSent = 0;
							throw new PdfException(FirewallError, "Firewall error. Authentication method not accepted by server.");
						}
						throw new PdfException(FirewallError, "Firewall error. Authentication method not accepted by server.");
					}
					// Phase 2, the login result. Any value other than 0 rejects the configured
					// user, whose name goes into the message.
					case 2:
					{
						if (Reply[1] != 0)
						{
							throw new PdfException(FirewallError, "Firewall error. User " + owner.proxy.GetUser() + " not accepted.");
						}
						owner.bytesSent = 3;
						taskAwaiter = owner.ResolveAddressAsync().GetAwaiter();
						if (Suspend(ref taskAwaiter, 2))
						{
							return true;
						}
						taskAwaiter.GetResult();
						return false;
					}
					// Phase 3, the connect result. On success bytes 3 and 4 of the reply go to
					// HandleFirewallReply; any other code is looked up in SocksReplyMessages, and
					// an index out of range yields "Unassigned".
					case 3:
					{
						if (Reply[1] == 0)
						{
							owner.HandleFirewallReply(Reply[3], Reply[4]);
							return false;
						}
						string text;
						try
						{
							text = Reply[1].ToString() + ": " + SocksReplyMessages[(int)Reply[1]];
						}
						catch (Exception)
						{
							text = Reply[1].ToString() + ": Unassigned";
						}
						throw new PdfException(FirewallError, "Firewall error." + text + ".");
					}
					// Phase 4 forwards the reply bytes unchanged through SendRawAsync.
					case 4:
					{
						taskAwaiter = owner.SendRawAsync(Reply).GetAwaiter();
						if (Suspend(ref taskAwaiter, 3))
						{
							return true;
						}
						taskAwaiter.GetResult();
						return false;
					}
					default:
					{
						return false;
					}
				}
			}

			private bool Suspend(ref TaskAwaiter taskAwaiter, int resumeState)
			{
				if (taskAwaiter.IsCompleted)
				{
					return false;
				}
				State = resumeState;
				awaiter = taskAwaiter;
				Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
				return true;
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Finishes a bound address from the address bytes of a SOCKS reply, using the form already
		/// chosen in firewallAddress. The result is stored either as the local endpoint or as the
		/// remote endpoint followed by the handshake.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SocksAddressStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public ConnectionManager Owner;

			public byte[] Response;

			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				ConnectionManager owner = Owner;
				try
				{
					TaskAwaiter taskAwaiter;
					switch (State)
					{
						case 0:
						{
							Resume().GetResult();
							break;
						}
						// Resumed after the handshake that follows storing the remote endpoint;
						// the partial address is cleared as the synchronous path does.
						case 1:
						{
							Resume().GetResult();
							owner.firewallAddress = null;
							break;
						}
						default:
						{
							// A null firewallAddress means there are no address bytes to finish,
							// so only the handshake runs.
							if (owner.firewallAddress == null)
							{
								taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
								if (Suspend(ref taskAwaiter, 0))
								{
									return;
								}
								taskAwaiter.GetResult();
								break;
							}
							int port;
							int offset;
							try
							{
								if (owner.firewallAddress.EndsWith(".", StringComparison.Ordinal))
								{
									offset = 3;
									owner.firewallAddress = owner.firewallAddress + (Response[0] & 255).ToString() + "." + (Response[1] & 255).ToString() + "." + (Response[2] & 255).ToString();
								}
								else if (owner.firewallAddress.Length == 0)
								{
									// An empty prefix means the bytes are a host name: everything
									// except the last two bytes is the name, and those two bytes
									// are the port.
									offset = Response.Length - 2;
									owner.firewallAddress = StringUtil.GetString(Response, 0, offset);
								}
								else
								{
									// Otherwise 15 bytes are appended as hex, with ":" after each
									// of the first 14, and the port follows at offsets 15 and 16.
									offset = 0;
									while (offset < 15)
									{
										owner.firewallAddress = owner.firewallAddress + StringUtil.ToHex(Response[offset]);
										if (offset < 14)
										{
											owner.firewallAddress = owner.firewallAddress + ":";
										}
										offset++;
									}
								}
								// The port is big-endian, for example bytes 0x01 and 0xBB give
								// 443.
								port = ((Response[offset] & 255) << 8) | (Response[offset + 1] & 255);
							}
							catch (Exception)
							{
								// A reply that is too short makes an index fail; it is reported
								// with the raw firewallData bytes.
								throw new PdfException(FirewallError, "Firewall error. " + StringUtil.BytesToString(owner.firewallData) + ".");
							}
							// The first address read fills an empty localHost and sets phase 3
							// without a handshake. Any later address sets the remote endpoint and
							// starts the handshake.
							if (owner.localHost.Length == 0)
							{
								owner.localHost = owner.firewallAddress;
								owner.localPort = port;
								owner.bytesSent = 3;
							}
							else
							{
								owner.remoteHost = owner.firewallAddress;
								owner.remotePort = port;
								taskAwaiter = owner.DoHandshakeAsync().GetAwaiter();
								if (Suspend(ref taskAwaiter, 1))
								{
									return;
								}
								taskAwaiter.GetResult();
							}
							// Clearing the prefix makes a later run with no new address take the
							// handshake-only path.
							owner.firewallAddress = null;
							break;
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			private bool Suspend(ref TaskAwaiter taskAwaiter, int resumeState)
			{
				if (taskAwaiter.IsCompleted)
				{
					return false;
				}
				State = resumeState;
				awaiter = taskAwaiter;
				Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
				return true;
			}

			private TaskAwaiter Resume()
			{
				TaskAwaiter taskAwaiter = awaiter;
				awaiter = default(TaskAwaiter);
				State = -1;
				return taskAwaiter;
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct FirewallResponseReader : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public byte[] Buffer;

			public ConnectionManager Owner;

			/// <summary>
			/// Flag passed in by the caller next to Buffer; it is used by the reader's other part.
			/// </summary>
			public bool AtEnd;

			/// <summary>
			/// Running byte count kept across suspensions of the reader.
			/// </summary>
			private int byteCount;

			private TaskAwaiter awaiter;
		}
	}
}
