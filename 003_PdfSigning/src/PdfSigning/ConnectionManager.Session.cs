/*
 * Handles the connection lifecycle for a session: connect results, disconnects, closing with an
 * error, and starting the session once the socket is up. Connect and disconnect events that arrive
 * on a thread other than workerThread are put on eventQueue and waited on, so their state changes
 * run on the worker thread. connectionState is 2 after a successful connect and 0 after a failed
 * connect or a disconnect. Starting the session either goes straight to the handshake or first
 * runs the negotiation chosen by the proxy's firewall type.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
	internal partial class ConnectionManager : ExpectSession, ISslEvents
	{
		/// <summary>
		/// With no pending exception the connection is marked closing and shut down; otherwise
		/// CloseCoreAsync runs and its PdfException is ignored. A close notify goes out if the
		/// session is connected (state 2) or an error was given, and bytesSent2 ends at 3.
		/// </summary>
		public virtual async System.Threading.Tasks.Task CloseWithErrorAsync(PdfException error)
		{
			if (PendingException == null)
			{
				connection.SetClosing(true);
				await connection.ShutdownAsync();
			}
			else
			{
				try
				{
					await CloseCoreAsync(false, false);
				}
				catch (PdfException)
				{
				}
			}

			if (PendingException == null)
			{
				connection.SetClosing(true);
				await connection.ShutdownAsync();
			}
			else
			{
				try
				{
					await CloseCoreAsync(false, false);
				}
				catch (PdfException)
				{
				}
			}

			if (connectionState == 2 || error != null)
			{
				await SendCloseNotifyAsync(error);
			}

			bytesSent2 = 3;
		}

		public virtual async System.Threading.Tasks.Task HandleConnectResultAsync(PdfException response)
		{
			// Calls from another thread are queued and this thread blocks until the queue is
			// handled, so state is changed only on the worker thread.
			if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread)
			{
				eventQueue.AddConnectResult(response);
				WaitForEventQueue();
				return;
			}

			// For example, a null response gives state 2 (connected), and any error gives 0.
			connectionState = response == null ? 2 : 0;
			if (proxy != null)
			{
				proxy.SetConnected(connectionState == 2);
			}

			if (response != null)
			{
				await OnStatusAsync(response.GetCode(), response.GetDescription());
				return;
			}

			await OnStatusAsync(0, "OK");
			if (HasProxyConfigured())
			{
				// Reading continues here only after a successful connect through a configured
				// proxy.
				await ReadLoopAsync2();
			}
		}

		/// <summary>
		/// The status is only passed to the logger; with no logger it is dropped.
		/// </summary>
		public virtual async System.Threading.Tasks.Task OnStatusAsync(int code, string message)
		{
			if (logger != null)
			{
				logger.OnStatus(code, message);
			}
		}

		public virtual async System.Threading.Tasks.Task SendDataAsync(byte[] data, bool flag)
		{
			if (logger != null)
			{
				logger.OnData(data, flag);
			}
		}

		public virtual async System.Threading.Tasks.Task NoOpAsync()
		{

		}

		public virtual async System.Threading.Tasks.Task HandleDisconnectAsync(PdfException error)
		{
			if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread)
			{
				eventQueue.AddDisconnectResult(error);
				WaitForEventQueue();
				return;
			}

			// Both counters are reset before the proxy and the logger hear about the disconnect.
			bytesSent2 = 0;
			connectionState = 0;
			if (proxy != null)
			{
				proxy.SetConnected(false);
			}

			LogResult("Remote host disconnected.", error);
			if (error != null)
			{
				await ProcessStatusAsync(error.GetCode(), error.GetDescription());
			}
			else
			{
				await ProcessStatusAsync(0, "OK");
			}
		}

		public virtual async System.Threading.Tasks.Task ProcessStatusAsync(int code, string message)
		{
			if (logger != null)
			{
				logger.OnStateChange(code, message);
			}
		}

		private async System.Threading.Tasks.Task CompleteConnectionAsync()
		{
			// The last poll time is refreshed first, then completion is logged and pending output
			// is flushed.
			UpdateLastPoll();

			if (HasProxyConfigured())
			{
				LogResult("Firewall connection complete.", null);
			}

			LogResult("Remote host connection complete.", null);
			await FlushAsync();
		}

		private async System.Threading.Tasks.Task RunSessionAsync(PdfException error)
		{
			// A connect error ends the session here: it is recorded and a close notify is sent,
			// with no handshake.
			if (error != null)
			{
				LogResult("Remote host disconnected.", error);
				SetError(error);
				await SendCloseNotifyAsync(error);
				return;
			}

			UpdateLastPoll();
			StartRecording();

			try
			{
				// The handshake runs directly when there is no proxy, its firewall type is 0, or
				// it is disabled.
				if ((proxy == null) || (proxy.GetFirewallType() == 0) || !proxy.IsEnabled())
				{
					await DoHandshakeAsync();
				}
				else
				{
					// The real target host and port are kept before the connection starts talking
					// to the proxy.
					originalHost = connection.GetRemoteHost();
					originalPort = connection.GetRemotePort();
					connection.SetRawMode(false);
					// Framing is set per type: type 1 reads lines, types 2 and 10 read fixed
					// 8-byte replies, type 3 reads 2 bytes, and types 4, 5, 8 and 11 use raw mode.
					// Any other type starts no negotiation.
					switch (proxy.GetFirewallType())
					{
						case 1:
							connection.SetTerminator(SecurityProviderBase.LineFeedBytes);
							receivedHeaders.Clear();
							firewallData = null;
							await ProbeAsync();
							break;
						case 8:
							connection.SetRawMode(true);
							receivedHeaders.Clear();
							firewallData = null;
							responseHeaders.Clear();
							await AuthenticateAsync();
							break;
						case 4:
						case 5:
							connection.SetRawMode(true);
							receivedHeaders.Clear();
							firewallData = null;
							await SendLoginInfoAsync();
							break;
						case 2:
							connection.SetTerminator(SecurityProviderBase.EmptyBytes);
							connection.SetExpectedLength(8);
							await ReadReplyAsync();
							break;
						case 10:
							connection.SetTerminator(SecurityProviderBase.EmptyBytes);
							connection.SetExpectedLength(8);
							await CloseSessionAsync();
							break;
						case 3:
							bytesSent = 1;
							connection.SetTerminator(SecurityProviderBase.EmptyBytes);
							connection.SetExpectedLength(2);
							await SetupTunnelAsync();
							break;
						case 11:
							connection.SetRawMode(true);
							receivedHeaders.Clear();
							firewallData = null;
							await NegotiateAsync();
							break;
					}
				}
			}
			catch (PdfException ex)
			{
				SetError(ex);
				// When bytesReceived is 1, connectionState drops back to 0; the connection is then
				// closed and any close error is ignored.
				if (bytesReceived == 1)
				{
					connectionState = 0;
				}

				try
				{
					await connection.CloseAsync(false, false);
				}
				catch (PdfException)
				{
				}
			}
		}
	}
}
