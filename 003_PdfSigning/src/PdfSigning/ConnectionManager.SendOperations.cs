/*
 * Provides the send and receive operations of the connection. The byte, segment and text senders
 * all pass their data to SendBytesAsync2 or SendRangeAsync2, and text is encoded first. File and
 * packet sends go through OpenEndpointAsync and differ in the cached-position flag they set.
 * Receiving a line needs connectionState 2.
 */
namespace PdfSigning
{
	internal partial class ConnectionManager : ExpectSession, ISslEvents
	{
		public async System.Threading.Tasks.Task SendBytesAsync(byte[] data)
		{
			await SendBytesAsync2(data);
		}

		private async System.Threading.Tasks.Task WriteBytesAsync(byte[] data)
		{
			await SendBytesAsync2(data);
		}

		public async System.Threading.Tasks.Task SendSegmentAsync(byte[] buffer, int offset, int count)
		{
			await SendRangeAsync2(buffer, offset, count);
		}

		private async System.Threading.Tasks.Task ReconnectAsync()
		{
			try
			{
				// Only a PdfException from closing is swallowed, so RaiseInterruptAsync still runs
				// after a failed close.
				await CloseCoreAsync(false, false);
			}
			catch (PdfException)
			{
			}
			await RaiseInterruptAsync();
		}

		private async System.Threading.Tasks.Task ShutdownAsync(bool graceful)
		{
			await FlushAsync(false);
		}

		private async System.Threading.Tasks.Task ResetAsync()
		{
			ResetState();
		}

		public virtual async System.Threading.Tasks.Task AbortAsync(bool force)
		{
			await FlushAsync(true);
		}

		public async System.Threading.Tasks.Task<string> ReceiveMessageAsync()
		{
			// Any state other than 2 throws here, before the transfer state is reset.
			if (connectionState != 2)
			{
				throw new PdfException(NotConnectedErrorCode, "Action impossible while not connected.");
			}
			ResetTransferState();
			try
			{
				return await ReadLineAsync();
			}
			finally
			{
				// This runs after the read whether it returned or threw, but only when
				// synchronizeEvents is set.
				if (synchronizeEvents)
				{
					OnStarted();
				}
			}
		}

		public async System.Threading.Tasks.Task SendFileAsync(string path)
		{
			try
			{
				// File sends set the cached-position flag and start at 0, and always pass true to
				// OpenEndpointAsync. SendPacketAsync clears the flag and passes
				// closeStreamAfterSend.
				hasCachedPosition = true;
				cachedPosition = 0;
				await OpenEndpointAsync(App.Core.ByteStream.Wrap(new App.Core.ContentWrapper(App.Core.ByteStream.Open(new App.Core.ByteBuffer(path)))), true);
			}
			catch (System.IO.IOException ex)
			{
				string message = "Could not open file: " + PdfException.GetMessage(ex);
				// The IOException becomes a PdfException with code 303, and its text is appended
				// to the message.
				throw new PdfException(303, message);
			}
		}

		public async System.Threading.Tasks.Task SendLineAsync(string line)
		{
			// The line gets a CRLF terminator and is encoded with CharsetState. SendTextAsync adds
			// no terminator and encodes with GetCharset().
			await SendBytesAsync2(CharsetState.GetBytes(line + "\r\n"));
		}

		public async System.Threading.Tasks.Task SendTextAsync(string text)
		{
			await SendBytesAsync2(StringUtil.GetBytes(text, GetCharset()));
		}

		public async System.Threading.Tasks.Task AssignPacketAsync(App.Core.ByteStream packet)
		{
			// Only stores the stream in credentialStore. Nothing is sent.
			credentialStore = packet;
		}

		public async System.Threading.Tasks.Task SendPacketAsync(App.Core.ByteStream packet)
		{
			hasCachedPosition = false;
			await OpenEndpointAsync(packet, closeStreamAfterSend);
		}

		private async System.Threading.Tasks.Task ReleaseAsync()
		{
			await ShutdownAsync();
		}

		private async System.Threading.Tasks.Task DisconnectAsync()
		{
			OnSocksReply(1, "Disconnecting TCP client", "Info");
			await ShutdownAsync(false);
		}
	}
}
