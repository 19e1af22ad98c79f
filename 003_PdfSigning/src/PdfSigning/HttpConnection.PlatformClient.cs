/*
 * Sends one HTTP request and reads its reply. SendByVersionAsync checks and logs the configured
 * version, then hands off to one of three senders. SendWithPlatformClientAsync builds an
 * HttpWebRequest from the connection's fields and copies parsed request headers onto it. It then
 * picks a proxy, optionally streams an upload body, and polls for the response. The response body
 * goes either into an in-memory buffer or through WriteRangeAsync. Progress callbacks use index 0
 * for the upload and 1 for the download.
 */
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
  internal partial class HttpConnection : TransferSession
  {

  private async Task SendByVersionAsync(string Verb, bool IsSecure)
  {
    // The version is validated before any logging or sending, so an unsupported value fails first.
    // Any version other than Http20Version and Http30Version falls through to SendDataAsync.
    ValidateVersion(httpVersion);
    LogDebug2("HTTP Method: " + Verb, InfoCategory);
    LogDebug2("HTTP Version: " + httpVersion, InfoCategory);
    hostHeader = httpVersion;
    // When there is no connection yet, the user name is reset to an empty string before
    // dispatching.
    if (!IsConnected())
      SetUserName("");
    LogWarning("UsePlatformHTTPClient: " + hasCredentials.ToString(), InfoCategory);
    // This only logs the combined condition; the branch below tests the version alone.
    LogWarning("UseInternalSecurityAPI: " + (((httpVersion.Equals(Http30Version)) || RequiresFallback()).ToString()), InfoCategory);

    if (httpVersion.Equals(Http20Version))
      await WriteRequestAsync(Verb, IsSecure);
    else if (httpVersion.Equals(Http30Version))
      await ProcessResponseAsync(Verb, IsSecure);
    else
      await SendDataAsync(Verb, IsSecure);
  }

  /// <summary>
  /// IsBuffered decides whether a body is written through the request stream. When it is false, no
  /// body is written, and the close notification is sent after the response is obtained instead.
  /// </summary>
  private async Task SendWithPlatformClientAsync(string Method, bool IsBuffered)
  {
    byte[] body;
    int timeout = GetTimeoutSetting() * timeoutUnit;
    int protocols = 0;
    int sslOptions = GetSslOptions();
    // A flag is copied only when both of its bits are set in sslOptions. For 768 and 3072,
    // Enum.IsDefined first checks that the runtime's SecurityProtocolType knows the value.
    // Example: sslOptions 3120 (3072 + 48) gives protocols 3120.
    if ((sslOptions & 48) == 48) // SSL 3.0
      protocols |= 48;
    if ((sslOptions & 192) == 192) // TLS 1.0
      protocols |= 192;
    if (Enum.IsDefined(typeof(SecurityProtocolType), 768) && (sslOptions & 768) == 768) // TLS 1.1
      protocols |= 768;
    if (Enum.IsDefined(typeof(SecurityProtocolType), 3072) && (sslOptions & 3072) == 3072) // TLS 1.2
      protocols |= 3072;
    // ServicePointManager.SecurityProtocol is process-wide, so a set value also applies to later
    // requests. When no flag matched, the existing setting is kept.
    if (protocols != 0)
      ServicePointManager.SecurityProtocol = (SecurityProtocolType)protocols;
      
    string url = urlScheme + "://" + serverHost + ":" + port.ToString() + serverPath;
    
    var Request = (HttpWebRequest)WebRequest.Create(new Uri(url));
    Request.Method = Method;

    // UsePreAuth later decides whether an Authorization header parsed from the request text is
    // copied onto the request.
    bool UsePreAuth = false;
    // Value 2 sends the stored authorization string directly. With an empty contentEncoding,
    // values 4 and 5 use default credentials, and any value other than 2 sets UsePreAuth. With a
    // non-empty contentEncoding, explicit credentials are built, and only value 0 sets UsePreAuth.
    if (Timeout == 2) // Basic
      Request.Headers["Authorization"] = authorization;
    if (contentEncoding == null || contentEncoding.Length == 0)
    {
      if (Timeout == 4 || Timeout == 5)
        Request.Credentials = System.Net.CredentialCache.DefaultCredentials;
      else if (Timeout != 2)
        UsePreAuth = true;
    }
    else
    {
      Request.Credentials = new NetworkCredential(contentEncoding, password, hostName);
      if (Timeout == 0) // Auto
        UsePreAuth = true;
    }
      
    // A retryCount of zero turns off automatic redirects; any other value turns them on.
    Request.AllowAutoRedirect = retryCount != 0;
    Request.SendChunked = isRedirected; 
    Request.KeepAlive = keepAlive; 
    Request.PreAuthenticate = followRedirects;

    if (isFirstRequest) // AutoDecompression
      Request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
    
    // A timeout of zero maps to -1, which HttpWebRequest treats as no timeout for both the
    // connection and stream reads.
    Request.Timeout = (timeout == 0 ? -1 : timeout);
    Request.ReadWriteTimeout = (timeout == 0 ? -1 : timeout);

    ApplyCertificateCallback(Request);
      
    if (proxyHost != null && proxyHost.Length > 0)
      Request.ContentType = proxyHost;
      
    // With write buffering off and SendChunked false, HttpWebRequest needs ContentLength set
    // before a body is written. That value comes from the parsed Content-Length header below.
    Request.AllowWriteStreamBuffering = false;

    // The bytes are kept in bodyBuffer; the local copy is not used again in this method.
    body = await ReadAllBytesAsync(Method);
    bodyBuffer = body;

    bool proxyAssigned;
    ObjectList Headers = new ObjectList();
    // Headers that HttpWebRequest exposes as properties are assigned through those properties,
    // because setting them through Headers throws. Connection, Host, Proxy-Authorization and
    // Transfer-Encoding are dropped. Authorization is dropped unless UsePreAuth. A malformed
    // Content-Length or date value throws from Parse.
    string headerText = await ReadStringLimitAsync(Method, false);
    MessageHeaders.ParseInto(Headers, headerText);
    foreach (NameWithText header in Headers)
    {
      string name = header.GetLabel();
      if (name == "Accept")
        Request.Accept = header.GetValue();
      else if (name == "Content-Type")
        Request.ContentType = header.GetValue();
      else if (name == "Content-Length")
        Request.ContentLength = Int64.Parse(header.GetValue());
      else if (name == "If-Modified-Since")
        Request.IfModifiedSince = DateTime.Parse(header.GetValue());
      else if (name == "Referer")
        Request.Referer = header.GetValue();
      else if (name == "User-Agent")
        Request.UserAgent = header.GetValue();
      else if (name == "Date")
        Request.Date = DateTime.Parse(header.GetValue());
      else if (name == "Authorization" && !UsePreAuth)
        continue;
      else if (name == "Connection" || name == "Host" || name == "Proxy-Authorization" || name == "Transfer-Encoding")
        continue;
      else
        Request.Headers[header.GetLabel()] = header.GetValue();
    }
    
    proxyAssigned = false;

    // Auto-detect takes precedence over the firewall type. Type 0 sets no proxy; types 1, 4 and 5
    // create a WebProxy from host and port; any other type throws error 118.
    if (proxy.GetAutoDetect())
    {
      Request.Proxy = WebProxy.GetDefaultProxy();
      proxyAssigned = true;
    }
    else
    {
      switch (proxy.GetFirewallType())
      {
        case 0:
          break;
          
        case 1:
        case 4:
        case 5:
          Request.Proxy = new WebProxy(proxy.GetHost(), proxy.GetPort());
          proxyAssigned = true;
          // A non-empty firewall user gets explicit credentials; otherwise the process's default
          // credentials are sent to the proxy.
          if (proxy.GetUser() != null && proxy.GetUser().Length > 0)
            Request.Proxy.Credentials = new NetworkCredential(proxy.GetUser(), proxy.GetPassword());
          else
            Request.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
          break;
            
        default:
          throw new PdfException(118, "Only HTTP/NTLM/NEGOTIATE firewall tunnels are support with platform client.");
      }
    }
    
    // The general proxy settings apply only when the firewall branch assigned nothing, which here
    // means type 0.
    if (!proxyAssigned)
    {
      if (proxySettings.GetAutoDetect())
      {
        Request.Proxy = WebProxy.GetDefaultProxy();
      }
      else if (!StringUtil.IsNullOrEmpty(proxySettings.GetServer()))
      {
        Request.Proxy = new WebProxy(proxySettings.GetServer(), proxySettings.GetPort());
        if (!StringUtil.IsNullOrEmpty(proxySettings.GetUser()))
          Request.Proxy.Credentials = new NetworkCredential(proxySettings.GetUser(), proxySettings.GetPassword());
        else 
          Request.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
      }
    }

    // Turning off Expect: 100-continue sends the body at once instead of waiting for an interim
    // reply.
    Request.ServicePoint.Expect100Continue = false;
    
    IAsyncResult AsyncResult = null;
    // Both asynchronous waits below loop until CallbackState.IsEnabled becomes true, calling
    // AbortIfCancelled and DisconnectAsync2 between checks. The flag is reset to false before it
    // is reused for the response.
    ProbeFlag CallbackState = new ProbeFlag();
      
    if (IsBuffered)
    {
      Stream RequestStream = null;
      WebException CapturedError = null;
      try
      {
        // A WebException while opening the stream is wrapped, passed to SendCloseNotifyAsync, then
        // thrown. On success, SendCloseNotifyAsync(null) is called instead.
        AsyncResult = Request.BeginGetRequestStream(MarkAsyncCompleted, CallbackState);
        while (!CallbackState.IsEnabled)
        {
          AbortIfCancelled(Request);
          await DisconnectAsync2();
        }
        RequestStream = Request.EndGetRequestStream(AsyncResult);
        await SendCloseNotifyAsync(null);
      }
      catch (WebException ex)
      {
        CapturedError = ex;
      }      
      if (CapturedError != null)
      {
        PdfException WrappedError = new PdfException(CapturedError, ErrorInvalidState, "Cannot get HTTP request stream: " + PdfException.DescribeError(CapturedError));
        await SendCloseNotifyAsync(WrappedError);
        throw WrappedError;
      }

      Stream OutputStream = RequestStream;
      try
      {
        Stream source = null;
        bool closeSource = false;
        string sourceName = "";
        // A compressed parser state reads from GetConnectionAsync and skips payloadBuffer and the
        // progress setup. Otherwise RemoteStream is used, falling back to the file at SourcePath.
        if (parserState.IsCompressed())
        {
          source = ByteStream.AsStream(await GetConnectionAsync());
          closeSource = true;
          sourceName = "DeflateStream";
        }
        else
        {
          source = ByteStream.AsStream(RemoteStream);
          // Whether RemoteStream is closed follows closeUploadStream; a file opened here is always
          // closed.
          closeSource = closeUploadStream;
          sourceName = "UploadStream";
            
          if (source == null && SourcePath != null && SourcePath.Length > 0)
          {
            try
            {
              source = new FileStream(SourcePath, FileMode.Open, FileAccess.Read);
              sourceName = "AttachedFile";
              closeSource = true;
            }
            catch (IOException ex)
            {
              throw new PdfException(ex, ErrorInvalidState, "Cannot open AttachedFile: " + PdfException.DescribeError(ex));
            }
          }

          // The upload size is payloadBuffer length plus source length; for example 1000 + 5000
          // gives 6000. Reading Length needs a stream that supports it. Progress events fire only
          // when the size is positive or the session is proxied.
          BytesWritten = 0;
          Segments[0].Size = 0;
          if (payloadBuffer != null)
            Segments[0].Size += payloadBuffer.Length;
          if (source != null)
            Segments[0].Size += source.Length;
          if (Segments[0].Size > 0 || isProxied)
            OnProgress(0);
            
          if (payloadBuffer != null)
          {
            try
            {
              // The buffer is written in 4096-byte chunks; for example 10000 bytes go as 4096,
              // 4096 and 1808. Each chunk is mirrored to requestBody when set, and responseCode
              // holds the last chunk length.
              int remaining = payloadBuffer.Length;
              int offset = 0;
              int chunk = Math.Min(remaining, 4096);
              while (chunk > 0)
              {
                AbortIfCancelled(Request);
                RequestStream.Write(payloadBuffer, offset, chunk);
                if (requestBody != null)
                  requestBody.Write(payloadBuffer, offset, chunk);
                BytesWritten += chunk;
                responseCode = chunk;
                OnDataBlock(0, BytesWritten, StringUtil.CopyRange(payloadBuffer, offset, chunk)); 
                remaining -= chunk;
                offset += chunk;
                chunk = Math.Min(remaining, 4096);
              }
            }
            catch (IOException ex)
            {
              throw new PdfException(ex, ErrorInvalidState, "Cannot upload data: " + PdfException.DescribeError(ex));
            }
          }
        }
        
        if (source != null)
        {
          try
          {
            int read = 0;
            byte[] buffer = new byte[4096];
            // The source stream follows the buffer in the same body, so the buffer's bytes come
            // first.
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
              AbortIfCancelled(Request);
              RequestStream.Write(buffer, 0, read);
              if (requestBody != null)
                requestBody.Write(buffer, 0, read);
              BytesWritten += read;
              responseCode = read;
              OnData(0, BytesWritten, buffer, 0, read);
            }
          }
          catch (IOException ex)
          {
            throw new PdfException(ex, ErrorInvalidState, "Cannot upload " + sourceName + ": " + PdfException.DescribeError(ex));
          }
          finally
          {
            if (closeSource)
              source.Close();
          }
        }
        
        if (Segments[0].Size > 0 || isProxied)
          OnComplete(0);
      }
      finally
      {
        // Disposing the request stream ends the body, and it runs even when the upload throws.
        if (OutputStream != null)
          OutputStream.Dispose();
      }
      OutputStream = null;
      RequestStream = null;
    }
    else
    {
      // Without a body, a proxied session still gets an upload start and complete pair.
      if (isProxied)
      {
        OnProgress(0);
        OnComplete(0);
      }
    }
      
    int statusCode = 0;
    string statusText = "";
    CallbackState.IsEnabled = false;
    HttpWebResponse Response = null;
    PdfException Failure = null;
	
    try
    {
      // A WebException that carries a response, such as an error status, is handled as a normal
      // reply, so its status and body are still processed. Other failures are collected in
      // Failure.
      AsyncResult = Request.BeginGetResponse(MarkAsyncCompleted, CallbackState);
      while (!CallbackState.IsEnabled)
      {
        AbortIfCancelled(Request);
        await DisconnectAsync2();
      }
      Response = (HttpWebResponse)Request.EndGetResponse(AsyncResult);
    }
    catch (WebException ex)
    {
      if (ex.Response != null)
        Response = (HttpWebResponse)ex.Response;
      else
        Failure = new PdfException(ex, ErrorInvalidState, "Cannot retrieve HTTP response: " + PdfException.DescribeError(ex));
    }
    catch (PdfException ex)
    {
      Failure = ex;
    }
    catch (Exception ex)
    {
      Failure = new PdfException(ex, ErrorInvalidState, "Cannot retrieve HTTP response: " + PdfException.DescribeError(ex));
    }
	
    // In unbuffered mode the close notification is sent here, with the failure or null, before any
    // failure is thrown.
    if (!IsBuffered)
      await SendCloseNotifyAsync(Failure);
    if (Failure != null)
      throw Failure;
      
    HttpWebResponse ActiveResponse = Response;
    try
    {
      statusCode = (int)Response.StatusCode;
      statusText = Response.StatusDescription;

      NotifyResponse(GetVersion(), statusCode, statusText);

      // The status line is rebuilt, for example "HTTP/1.1 200 OK". sendBuffer is refilled with raw
      // "Name: value\r\n" lines, one per value of a multi-valued header.
      rawRequest = "HTTP/" + GetVersion() + " " + statusCode.ToString() + " " + statusText;
      Headers.Clear();
      sendBuffer.Reset();
      foreach (string headerName in Response.Headers.Keys)
      {
        foreach (string headerValue in Response.Headers.GetValues(headerName))
        {
          sendBuffer.Append(StringUtil.GetBytes(headerName + ": " + headerValue + "\r\n", CharsetState.GetEncoding()));
          ProcessResponseHeader(headerName, headerValue);
        }
      }

      try
      {
        Exception CapturedError = null;
        try
        {
          Stream responseStream = Response.GetResponseStream();
          try
          {
            CloseOutputs();
            bodyBuffer2.Clear();

            // State 2 passes the body to WriteRangeAsync and first opens TargetPath when one is
            // set. State 1 collects the body in bodyBuffer2.
            if (HasData())
            {
              connectionState = 2;
              if (TargetPath != null && TargetPath.Length > 0)
                OpenTargetFile(GetCachedContentLength());
            }
            else
            {
              connectionState = 1;
            }

            int received = 0;
            byte[] ReadBuffer = new byte[4096];
            OnProgress(1);
            while ((received = responseStream.Read(ReadBuffer, 0, ReadBuffer.Length)) > 0)
            {
              AbortIfCancelled(Request);
              bytesReceived += received;
              totalBytes += received;
                
              if (connectionState == 1)
              {
                // With a known content length, a chunk is cut back to the bytes still expected;
                // bytesReceived already includes this chunk at this point, so the count before it
                // is used for the remaining length.
                if (contentLength > 0)
                  received = (int)Math.Max(0L, Math.Min((long)received, contentLength - (bytesReceived - received)));
                // Example: contentLength 10000 and 8000 bytes already received; a 4096-byte chunk
                // makes bytesReceived 12096, and only min(4096, 2000) = 2000 bytes are kept. Later
                // chunks shrink to 0 and are still reported as empty blocks.
                if (received > 0)
                  bodyBuffer2.Write(ReadBuffer, 0, received);
                responseCode = received;
                OnDataBlock(1, bytesReceived, StringUtil.CopyRange(ReadBuffer, 0, received)); 
              }
              else if (connectionState == 2)
              {
                try
                {
                  await WriteRangeAsync(ReadBuffer, 0, received, SecurityProviderBase.EmptyBytes);
                  responseCode = 0;
                  OnDataBlock(1, bytesReceived, SecurityProviderBase.EmptyBytes);
                }
                catch (PdfException ex)
                {
                  // After a write failure, state 0 stops all further storing, while the remaining
                  // bytes are still read and counted.
                  connectionState = 0;
                  SetError(ex);
                  ReportError(ex);
                }
              }
            }

            OnComplete(1);
            ReadBuffer = null;
          }
          finally
          {
            if (responseStream != null)
              responseStream.Dispose();
          }
          responseStream = null;

          // OnErrorAsync(null) marks a completed read. Any exception while reading is wrapped as
          // ErrorCookieInvalid, passed to OnErrorAsync, then thrown.
          await OnErrorAsync(null);
        }
        catch (Exception ex)
        {
          CapturedError = ex;
        }
        if (CapturedError != null)
        {
          PdfException WrappedError = new PdfException(CapturedError, ErrorCookieInvalid, "HTTP protocol error. Cannot read reply: " + PdfException.DescribeError(CapturedError));
          await OnErrorAsync(WrappedError);
          throw WrappedError;
        }
      }
      finally
      {
        // The status check runs whether the body read succeeded or threw, and before the response
        // is disposed.
        ValidateResponseStatus();
      }
    }
    finally
    {
      if (ActiveResponse != null)
        ActiveResponse.Dispose();
    }
    ActiveResponse = null;
  }

  }
}
