/*
 * Streams a request body over an HTTP connection in chunks, then reads and checks the response.
 * The first non-empty call to WriteBufferAsync sets up the transfer and creates a
 * ThreadedChunkStream, and later calls append to it. A null or empty call drains that stream,
 * sends the final chunk and closes it. ReceiveResponseAsync reads status lines and pumps
 * DisconnectAsync2 while the shared statusCode field holds a phase value, then checks that the
 * body arrived in full. NotifyProgressAsync passes progress to the owner when one is set.
 */
namespace PdfSigning;

using System;
using System.Threading.Tasks;

internal partial class HttpConnection : TransferSession
{
    private async Task WriteBufferAsync(
      byte[] Body,
      int Length,
      int BodyLength)
    {
      // A null or empty Body, or a BodyLength of zero, signals the end of the body and takes the
      // else branch.
      if (Body != null && Body.Length != 0 && BodyLength != 0)
      {
        // Setup runs only while not connected, so later calls go straight to the write.
        if (!this.IsConnected())
        {
          string Method = this.proxyPassword;
          // redirectCount becomes 5 when the value equals "PUT" and 2 otherwise.
          this.redirectCount = Method.Equals("PUT") ? 5 : 2;
          this.isRedirected = true;
          this.keepAlive = true;
          await this.WriteStringAsync(Method);
          await this.CompleteTransferAsync();
          this.bodyBuffer = await this.ReadAllBytesAsync(Method);
          await this.SendFramedAsync(this.bodyBuffer, 1);
          // An existing RemoteStream is reused; a new one is created only when none exists.
          if (this.RemoteStream == null)
            this.RemoteStream = new ThreadedChunkStream(this.SyncRoot, this.connection);
          this.SetAllowCompression(true);
        }
        ((ThreadedChunkStream) this.RemoteStream).Write(Body, Length, BodyLength);
      }
      else
      {
        try
        {
          // Pumps the connection until the chunk stream has nothing queued, so the terminator goes
          // out after all the data.
          while (this.IsConnected() && ((ThreadedChunkStream) this.RemoteStream).GetLength() > 0L)
            await this.DisconnectAsync2();
          // "0\r\n\r\n" is the zero-size last chunk that ends a chunked HTTP body.
          await this.SendNamedChunkAsync("0\r\n\r\n", 1);
          await this.connection._wkD();
          await this.HandleExceptionAsync(null);
          this.SetAllowCompression(false);
          await this.CloseCoreAsync(false, false);
        }
        finally
        {
          // Errors from Close are swallowed so that RemoteStream is still cleared below.
          try
          {
            this.RemoteStream.Close();
          }
          catch (Exception)
          {
          }
          this.RemoteStream = null;
        }
      }
    }

    private async Task ReceiveResponseAsync(Exception Error)
    {
      try
      {
        this.connection._Yag(true);
        // Resetting statusCode to 0 arms the loop below, which keeps reading status lines while it
        // stays 0.
        this.statusCode = 0;
        await this.DrainBodyAsync(true, 0L);
        while (this.IsConnected() && this.statusCode == 0)
        {
          this.LogDebug2("Response Received", InfoCategory);
          this.rawRequest = await this.ReadUntilAsync(0, this.GetTextEncoding());
          try
          {
            string code = this.ParseStatusCode(this.rawRequest);
            string message = this.GetStatusMessage(this.rawRequest);
            // int.Parse throws on a non-numeric code, and the catch turns that into a protocol
            // error.
            this.NotifyResponse(this.GetVersion(), int.Parse(code.Trim()), message);
            this.LogDebug2("Status Line: " + this.rawRequest, InfoCategory);
          }
          catch (Exception)
          {
            // After a bad status line, statusCode 2 and the raw text pushed back as data let the
            // connection drain before the PdfException is thrown.
            this.statusCode = 2;
            this.connectionState = 1;
            this.SetSingleLineMode(false);
            await this.SendDataAsync(StringUtil.EncodeString(this.rawRequest + "\r\n", this.GetTextEncoding()), false);
            this.SetEolDelimiter(SecurityProviderBase.EmptyBytes);
            await this.FlushAsync(true);
            while (this.IsConnected() && this.statusCode == 2)
              await this.DisconnectAsync2();
            throw new PdfException(ErrorCookieInvalid, "HTTP protocol error. Cannot parse response code in \"" + this._paG + "\".");
          }
          this.rawRequest = this._paG;
          this.sendBuffer.ResetLength();
          this.headers.Clear();
          // The loop below pumps the connection until handling moves statusCode off 1.
          this.statusCode = 1;
          await this.FlushAsync(true);
          while (this.IsConnected() && this.statusCode == 1)
            await this.DisconnectAsync2();
        }
        if (Error == null && this.PendingException != null)
          throw this.PendingException;
        // The response ends at statusCode 3, or at statusCode 2 when redirectCount is 3.
        while (this.IsConnected() && this.statusCode != 3 && (this.redirectCount != 3 || this.statusCode != 2))
          await this.DisconnectAsync2();
        if (this.statusCode != 3 && (this.redirectCount != 3 || this.statusCode != 2))
        {
          // Reaching here means the connection closed early. chunkRemaining 2 or 3 reports cut-off
          // chunked data, and 1 with bytesSent above zero reports an incomplete body.
          if (this.chunkRemaining == 3 || this.chunkRemaining == 2)
            throw new PdfException(ErrorHeaderInvalid, "Connection was closed before all chunked data was received. Chunked data is incomplete.");
          if (this.chunkRemaining == 1 && this.bytesSent > 0L)
            throw new PdfException(ErrorBodyInvalid, "Connection was closed before all data was received. Http response data is incomplete.");
        }
        this.LogDebug2("Transfer Complete", InfoCategory);
        this.LogInfo("Response: " + this.rawRequest + ", " + this.bytesReceived.ToString() + " Bytes Transferred");
        // A passed-in Error is rethrown only when no status line was read.
        if (Error != null && StringUtil.IsNullOrEmptyText(this.rawRequest))
          throw new PdfException(Error);
        this.ValidateResponseStatus();
      }
      finally
      {
        await this.FlushAsync(false);
        this.connection._Yag(false);
        // Stays -1 when rawRequest holds no parsable code, so the 401/407 branch is skipped.
        int responseCode = -1;
        try
        {
          responseCode = int.Parse(this.ParseStatusCode(this.rawRequest).Trim());
        }
        catch (Exception)
        {
        }
        if (responseCode == 401 || responseCode == 407)
        {
          if (this.contentType.Length == 0)
            this.OnComplete(1);
        }
      }
      // This call runs only when no exception escaped. The call in the finally covers 401 and 407
      // even when one did.
      if (this.contentType.Length == 0)
        this.OnComplete(1);
    }

    private async Task NotifyProgressAsync(string Message, int Progress)
    {
      // Progress is dropped when there is no owner.
      if (this.owner != null)
        this.owner._AVc(Progress, Message);
    }
}
