/*
 * Runs a connection's read, send and shutdown steps. FlushAsync waits for a read, closes an idle
 * connection and then polls. SendAsync writes the buffer, then an empty write unless skipped.
 * CleanupAsync flushes, may read a header depending on role, and sends a close notice.
 */
using System;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning;

internal partial class ConnectionManager : ExpectSession, ISslEvents
{
	private async Task FlushAsync(int key)
	{
		await WaitForReadAsync(key);
		// Closes once lastPollTicks + pollInterval * timeoutInMilliseconds is at or before now;
		// e.g. 1000 + 2 * 100 = 1200 closes at 1200.
		if (pollInterval > 0 && lastPollTicks > 0L && IsConnected() && lastPollTicks + pollInterval * timeoutInMilliseconds - Clock.Now2() <= 0L)
		{
			await CloseCoreAsync(false, false);
		}
		if (connection != null)
		{
			await connection.PollAsync(key);
		}
	}

	private async Task SendAsync(int key)
	{
		await WriteBufferAsync(key);
		if (!skipFlushWrite)
		{
			await WriteAsync(SecurityProviderBase.EmptyBytes, 0, 0, false);
		}
	}

	private async Task CleanupAsync()
	{
		try
		{
			try
			{
				await connection.FlushAsync(false);
				bool has_data = true;
				// Header read timeout is timeoutMs when a deadline is set, else 20; a positive
				// retry count overrides both.
				int num = ((timeoutDeadlineTicks != 0L) ? timeoutMs : 20);
				if (GetRetryCount() > 0)
				{
					num = GetRetryCount();
				}
				switch (connectionRole)
				{
				case 1:
					has_data = await ReadHeaderAsync(num);
					break;
				case 2:
					switch (bytesSent2)
					{
					case 2:
						has_data = await ReadHeaderAsync(num);
						break;
					// Moves to state 2 and sends only CRLF, returning without a close notice; a
					// later call takes the header branch.
					case 1:
						bytesSent2 = 2;
						connection.Append(SecurityProviderBase.CrLfBytes);
						await connection.FlushAsync(true);
						return;
					}
					break;
				}
				if (has_data)
				{
					RestoreSessionState();
					await SendCloseNotifyAsync(null);
					await connection.FlushAsync(encryptionActive);
				}
			}
			catch (Exception e)
			{
				SetError(e);
				await SendCloseNotifyAsync(GetException());
				try
				{
					await connection.CloseAsync(false, false);
				}
				catch (PdfException)
				{
				}
			}
		}
		finally
		{
			// Cleared on every exit, including the early return and errors.
			isProcessing = false;
		}
	}
}
