/*
 * Runs one TLS session over the Windows security-support interface and hands its traffic to a hash
 * engine object. The setters fill in protocols, certificate, names and callbacks; SetHashHandler
 * then acquires or reuses credentials and, for a client, starts the handshake. Received bytes
 * enter through WriteBytes, which appends them to receiveBuffer, and ProcessReceived steps the
 * handshake or decrypts records before passing plaintext to the hash engine. Outgoing data goes
 * through WriteBytesAt, which encrypts it record by record in sendBuffer. receiveBuffer holds
 * decrypted bytes at the front (decryptedLength of them), followed by undecrypted bytes up to
 * bufferedLength.
 */
using App.CertificateStorage;
using nsoftware.Sys.Internal.Public;
using System;
using System.Collections;

namespace PdfSigning2
{
  internal partial class SecureChannel : RecordingSession, IPdfStream
  {
    /// <summary>
    /// dataType values seen by WriteBytesAt: encrypted records always go on with 1, and 2 also
    /// passes a plaintext copy of each chunk to UpdateHash; the code compares the literals, not
    /// these names.
    /// </summary>
    private const int DataTypeEncrypted = 1;
    private const int DataTypeCopy = 2;
    /// <summary>
    /// Once receiveEncrypted is true, ProcessReceived routes incoming bytes to DecryptRecord;
    /// DecryptRecord clears it when the peer closes the session. sendEncrypted selects the
    /// encrypting branch of WriteBytesAt.
    /// </summary>
    private bool receiveEncrypted;
    private bool sendEncrypted;
    /// <summary>
    /// Set by DecryptRecord when the peer closes; once every buffered byte has been read or
    /// consumed, the hash engine is re-enabled.
    /// </summary>
    private bool remoteClosed;
    private bool handshaking;
    /// <summary>
    /// A renegotiation request recorded by DecryptRecord; ProcessReceived turns it into handshaking
    /// before the next step.
    /// </summary>
    private bool renegotiating;
    private bool reuseCredentials;
    private bool credentialFlag;
    private bool streamEnabled;
    private int credentialFlags;
    private int enabledProtocols;
    private int extraOption;
    /// <summary>
    /// Front-of-buffer plaintext count; it is only meaningful while receiveEncrypted is set and
    /// never exceeds bufferedLength.
    /// </summary>
    private int decryptedLength;
    private int bufferedLength;
    /// <summary>
    /// Filled by QueryStreamSizes; WriteBytesAt copies each chunk to offset headerSize and never
    /// makes a chunk longer than maxMessageSize.
    /// </summary>
    private int headerSize;
    private int maxMessageSize;
    private int trailerSize;
    private int maxRecordSize;
    // First record length above the TLS plaintext maximum of 2^14 bytes (RFC 8446 5.1).
    private readonly int recordSizeLimit = 16385;
    private byte[] receiveBuffer;
    private byte[] sendBuffer;
    private SecurityCredentials credentials;
    private SecHandle contextHandle;
    private bool isClient = true;
    private bool compressed = true;
    private bool allowRenegotiation = true;
    private Certificate2 certificate;
    private CodecOptions options = new CodecOptions();
    private string streamName = "";
    private string streamType = "";
    private string targetName = "";
    private string applicationProtocols = "";
    private string connectionInfo = "";
    private Hashtable attributes = new Hashtable(6);
    private IHashEngine hashEngine;
    private ISslEvents events;
    private string streamTag = "";
    /// <summary>
    /// WriteBytesAt takes sendLock and WriteBytes takes receiveLock, so a send and a receive can
    /// run at the same time.
    /// </summary>
    private object sendLock = new object();
    private object receiveLock = new object();
    /// <summary>
    /// Both flags are computed once in the static constructor; DecryptRecord uses isWindowsXp to
    /// recognise a close signal.
    /// </summary>
    public static bool isWindowsXp;
    public static bool isVistaOrLater;

    /// <summary>
    /// isWindowsXp requires an OS version of exactly 5.1. The NT version packs major in the high 16
    /// bits and minor in the low 16: 393219 gives major 6, minor 3, so isVistaOrLater is true,
    /// while 393217 (6.1) leaves it false. If the native call throws, the flag keeps its default of
    /// false.
    /// </summary>
    static SecureChannel()
    {
      System.Version version = Environment.OSVersion.Version;
      SecureChannel.isWindowsXp = version.Major == 5 && version.Minor == 1;
      try
      {
        int ntVersion = RtlLib.GetWin32NTVersion();
        int minor = ntVersion & 65535;
        int major = ntVersion >> 16;
        SecureChannel.isVistaOrLater = major > 6 || major == 6 && !(minor < 3);
      }
      catch (System.Exception)
      {
      }
    }

    /// <summary>
    /// Only stores settings; credentials and a security context do not exist until SetHashHandler
    /// runs.
    /// </summary>
    public SecureChannel(bool isClient, bool credentialFlag, int credentialFlags, string targetName, int extraOption, bool reuseCredentials, int maxRecordSize, bool streamEnabled)
      : base(new object())
    {
      this.isClient = isClient;
      this.credentialFlag = credentialFlag;
      this.credentialFlags = credentialFlags;
      this.targetName = targetName;
      this.extraOption = extraOption;
      this.reuseCredentials = reuseCredentials;
      this.maxRecordSize = maxRecordSize;
      this.streamEnabled = streamEnabled;
    }

    /// <summary>
    /// Only the security context is deleted here, and any failure doing so is swallowed;
    /// base.OnRelease runs in the finally block in every case. The credentials object is left as it
    /// is, still reachable through GetStreamObject.
    /// </summary>
    protected override void FreeResources()
    {
      try
      {
        this.DeleteContext();
        return;
      }
      catch
      {
        return;
      }
      finally
      {
        base.OnRelease();
      }
    }

    public void SetStreamName(string name)
    {
      this.streamName = name;
    }

    public void SetStreamType(string type)
    {
      this.streamType = type;
    }

    public void SetCompressed(bool value)
    {
      this.compressed = value;
    }

    public void SetStreamFilter(Certificate2 value)
    {
      this.certificate = value;
    }

    /// <summary>
    /// Together with SetStreamValue, this lets credentials move from one channel to another, so
    /// that SetHashHandler can reuse them when reuseCredentials is set.
    /// </summary>
    public object GetStreamObject()
    {
      return this.credentials;
    }

    public void SetStreamValue(object value)
    {
      // The cast throws for anything other than a SecurityCredentials or null.
      this.credentials = (SecurityCredentials) value;
    }

    /// <summary>
    /// The value is a protocol bit mask; DescribeProtocols shows which bit pairs it understands.
    /// </summary>
    public void SetStreamLength(int value)
    {
      this.enabledProtocols = value;
    }

    public void SetStreamHandler(SessionCache cache)
    {
    }

    public void SetStreamMeta(object value)
    {
      // Values that are not ISslEvents are ignored, and the previous callbacks stay in place.
      if (value is ISslEvents)
      {
        this.events = (ISslEvents) value;
      }
    }

    public void SetStreamFlag(bool value)
    {
      this.reuseCredentials = value;
    }

    public void SetStreamEnabled(bool value)
    {
      this.streamEnabled = value;
    }

    public void SetStreamDirty(bool value)
    {
      this.allowRenegotiation = value;
    }

    /// <summary>
    /// Returns null before a context exists and again after DeleteContext.
    /// </summary>
    public object GetStreamState()
    {
      return this.contextHandle;
    }

    /// <summary>
    /// A comma-separated list that BuildAlpnExtension turns into an extension block.
    /// </summary>
    public void SetApplicationProtocols(string protocols)
    {
      this.applicationProtocols = protocols;
    }

    public string GetConnectionInfo()
    {
      return this.connectionInfo;
    }

    public void SetOptions(CodecOptions value)
    {
      this.options = value;
    }

    public void SetStreamTag(string tag)
    {
      this.streamTag = tag;
    }

    /// <summary>
    /// Returns the live table that DescribeConnection fills, not a copy.
    /// </summary>
    public Hashtable GetAttributes()
    {
      return this.attributes;
    }

    /// <summary>
    /// Starts a new session on the current settings. Bytes already buffered are carried into a
    /// buffer of at least 64 KiB; with bufferedLength 70000 the new buffer is 70000 bytes and
    /// exactly full. Flags and connectionInfo are reset so that leftover state from an earlier
    /// session cannot mark the stream as encrypted.
    /// </summary>
    public void SetHashHandler(IHashEngine engine)
    {
      this.hashEngine = engine;
      byte[] previous = this.receiveBuffer;
      this.receiveBuffer = new byte[System.Math.Max(65536, this.bufferedLength)];
      if (previous != null)
      {
        System.Array.Copy((System.Array) previous, 0, (System.Array) this.receiveBuffer, 0, this.bufferedLength);
      }
      this.remoteClosed = false;
      this.receiveEncrypted = this.sendEncrypted = false;
      this.connectionInfo = "";
      this.handshaking = true;
      try
      {
        nint certificateHandle = this.certificate == null ? System.IntPtr.Zero : this.certificate.GetNativeHandle();
        // Reused credentials are kept only if every setting, including the certificate handle,
        // equals the values stored with them; otherwise they are disposed and acquired again
        // below.
        if (this.reuseCredentials && this.credentials != null && !this.credentials.Matches(this.enabledProtocols, this.isClient, this.compressed, this.credentialFlag, this.credentialFlags, this.streamName, this.targetName, certificateHandle))
        {
          this.credentials.Dispose();
          this.credentials = null;
        }
        if (!this.reuseCredentials || this.credentials == null)
        {
          try
          {
            SecHandle handle = null;
            if (this.credentials != null)
            {
              this.credentials.Dispose();
              this.credentials = null;
            }
            // A failure during acquisition becomes EngineException 273, but the outer catch wraps
            // that once more in a further EngineException.
            handle = CertLib.AcquireCredentials(this.enabledProtocols, this.isClient, this.compressed, this.credentialFlag, this.credentialFlags, this.streamName, this.targetName, certificateHandle, null);
            this.credentials = new SecurityCredentials(handle);
            this.credentials.SetParameters(this.enabledProtocols, this.isClient, this.compressed, this.credentialFlag, this.credentialFlags, this.streamName, this.targetName, certificateHandle);
            this.events.FireSSLStatus(this.DescribeProtocols(this.enabledProtocols));
          }
          catch (NSSystemException e)
          {
            throw new EngineException((System.Exception) e, 273, e.Message);
          }
        }
        else
        {
          this.events.FireSSLStatus("Resuming previous SSL session.");
        }
        // Only a client sends the first handshake message; a server waits for the peer's hello to
        // arrive through WriteBytes.
        if (this.isClient)
        {
          this.events.FireSSLStatus("Starting secure channel handshake.");
          this.StartHandshake();
        }
        // Marks the carried-over bytes as lying before the region that DecryptRecord decrypts.
        this.decryptedLength = this.bufferedLength;
      }
      catch (System.Exception ex)
      {
        throw new EngineException(ex);
      }
    }

    /// <summary>
    /// Reports whether readable data is waiting: decrypted bytes on an encrypted stream, or any
    /// buffered bytes once no handshake is running.
    /// </summary>
    public bool IsOpen()
    {
      if (this.receiveEncrypted)
      {
        return this.decryptedLength > 0;
      }
      return !this.handshaking && this.bufferedLength > 0;
    }

    /// <summary>
    /// Copies from the front of receiveBuffer and shifts the rest down. Example: bufferedLength
    /// 100, decryptedLength 40, count 64 gives count 40; the remaining 60 bytes move to index 0,
    /// leaving bufferedLength 60 and decryptedLength 0.
    /// </summary>
    public int ReadBytes(byte[] buffer, int offset, int count)
    {
      count = System.Math.Min(buffer.Length - offset, count);
      if (this.receiveEncrypted)
      {
        count = System.Math.Min(this.decryptedLength, count);
      }
      else
      {
        count = System.Math.Min(this.bufferedLength, count);
      }
      System.Array.Copy((System.Array) this.receiveBuffer, 0, (System.Array) buffer, offset, count);
      System.Array.Copy((System.Array) this.receiveBuffer, count, (System.Array) this.receiveBuffer, 0, this.bufferedLength - count);
      this.bufferedLength -= count;
      if (this.receiveEncrypted)
      {
        this.decryptedLength -= count;
      }
      // After the peer closed and the buffer is drained, this side answers with its own close
      // notification and re-enables the hash engine.
      if (this.remoteClosed && this.bufferedLength == 0)
      {
        this.SendCloseNotify();
        this.hashEngine.SetHashEnabled(true);
      }
      return count;
    }

    public void WriteBytes(byte[] data, int offset, int count)
    {
      lock (this.receiveLock)
      {
        // Grows to exactly bufferedLength + count + 1 bytes. Example: a 65536-byte buffer holding
        // 65000 bytes with count 1000 has only 536 free, so it is replaced by a 66001-byte buffer.
        if (count > this.receiveBuffer.Length - this.bufferedLength)
        {
          byte[] grown = new byte[this.bufferedLength + count + 1];
          System.Array.Copy((System.Array) this.receiveBuffer, 0, (System.Array) grown, 0, this.receiveBuffer.Length);
          this.receiveBuffer = grown;
        }
        // The new bytes sit past bufferedLength but are not counted until ProcessReceived adds
        // count.
        System.Array.Copy((System.Array) data, offset, (System.Array) this.receiveBuffer, this.bufferedLength, count);
        this.ProcessReceived(count);
      }
    }

    private void ProcessReceived(int count)
    {
      // A zero count means the peer disconnected; during a handshake this ends the handshake state
      // instead of adding data.
      if (count == 0)
      {
        if (this.handshaking)
        {
          string message = "Remote end disconnected during SSL handshake.";
          this.events.FireSSLStatus(message);
          this.handshaking = false;
        }
      }
      else
      {
        this.bufferedLength += count;
        if (this.handshaking)
        {
          this.events.FireSSLStatus("Receiving " + count.ToString() + " bytes of handshake data.");
        }
        bool more = this.receiveEncrypted || this.handshaking;
        // Each step returns whether another step should run at once, so several records that
        // arrive in one write are all handled here.
        while (more)
        {
          if (this.renegotiating)
          {
            this.handshaking = true;
            this.renegotiating = false;
          }
          if (this.handshaking)
          {
            more = this.ContinueHandshake();
          }
          else if (this.receiveEncrypted)
          {
            more = this.DecryptRecord();
          }
        }
      }
      // A renegotiation recorded by the last decryption restarts the handshake; only a client
      // sends a new hello.
      if (this.renegotiating)
      {
        if (this.isClient)
        {
          this.StartHandshake();
        }
        this.handshaking = true;
        this.renegotiating = false;
      }
      if (!this.handshaking)
      {
        // The hash engine returns how many plaintext bytes it took, and only those are removed.
        // Example: decryptedLength 300, bufferedLength 500, consumed 200 leaves decryptedLength
        // 100 and bufferedLength 300, with those 300 bytes moved to the front.
        int available = this.receiveEncrypted ? this.decryptedLength : this.bufferedLength;
        available = this.hashEngine.ComputeHashSlice(this.receiveBuffer, 0, available);
        if (this.receiveEncrypted)
        {
          this.decryptedLength -= available;
        }
        this.bufferedLength -= available;
        System.Array.Copy((System.Array) this.receiveBuffer, available, (System.Array) this.receiveBuffer, 0, this.bufferedLength);
      }
      if (this.remoteClosed && this.bufferedLength == 0)
      {
        this.hashEngine.SetHashEnabled(true);
      }
    }

    public void WriteBytesAt(byte[] data, int offset, int count, int dataType)
    {
      lock (this.sendLock)
      {
        this.CheckConnected();
        // Sending is refused with a SocketException while a handshake is in progress.
        if (this.handshaking)
        {
          throw new System.Net.Sockets.SocketException(10035);
        }
        if (this.sendEncrypted)
        {
          // Splits the data into records of at most maxMessageSize bytes; with count 40000 and
          // maxMessageSize 16384 the chunks are 16384, 16384 and 7232. QueryStreamSizes must
          // already have set sendBuffer and the sizes.
          while (count > 0)
          {
            int chunk = System.Math.Min(count, this.maxMessageSize);
            System.Array.Copy((System.Array) data, offset, (System.Array) this.sendBuffer, this.headerSize, chunk);
            int encryptedLength = 0;
            try
            {
              // Encrypts in place around the header and trailer space and returns the full record
              // length, which is what goes on to the hash engine.
              encryptedLength = SSLSockFilter.Encrypt(this.sendBuffer, this.headerSize, this.trailerSize, chunk, this.contextHandle);
            }
            catch (NSSystemException ex)
            {
              throw new EngineException((System.Exception) ex, 283, ex.Message);
            }
            this.hashEngine.ProcessHashRange(this.sendBuffer, 0, encryptedLength, 1, chunk);
            if (dataType == 2)
            {
              byte[] plain = new byte[chunk];
              System.Array.Copy((System.Array) data, offset, (System.Array) plain, 0, chunk);
              this.hashEngine.UpdateHash(plain);
            }
            else if (dataType == 3)
            {
              this.hashEngine.UpdateHash(null);
            }
            count -= chunk;
            offset += chunk;
          }
          return;
        }
        // Without encryption, the caller's bytes and dataType pass straight through.
        this.hashEngine.ProcessHashRange(data, offset, count, dataType, count);
      }
    }

    /// <summary>
    /// Builds PEM text from the certificate's DER bytes; an empty or missing encoding throws a bare
    /// Exception.
    /// </summary>
    private string GetCertificatePem(nint handle)
    {
      byte[] encoded = CertLib.GetDEREncoded(handle);
      if (encoded == null || encoded.Length == 0)
      {
        throw new System.Exception();
      }
      return StringHelper.BytesToString(StringHelper.WrapPem(StringHelper.EncodeBase64(encoded), "CERTIFICATE"));
    }

    private bool DecryptRecord()
    {
      SecBuffer[] buffers = new SecBuffer[4];
      // Decrypts the region from decryptedLength to bufferedLength; the status checked next ends
      // the loop without error and leaves the bytes buffered for the next WriteBytes.
      int status = SSLSockFilter.DecryptData(buffers, this.contextHandle, this.receiveBuffer, this.decryptedLength, this.bufferedLength);
      if (status == -2146893032)
      {
        return false;
      }
      // On Windows XP, a successful decrypt that yields an empty buffer of type 1 is treated as
      // the close status when the record at decryptedLength begins with byte 21.
      if (SecureChannel.isWindowsXp && (long) status == 0L)
      {
        for (int i = 1; i < buffers.Length; i++)
        {
          if (buffers[i].BufferType == 1u && buffers[i].cbBuffer == 0)
          {
            if (this.receiveBuffer[this.decryptedLength] != 21)
            {
              break;
            }
            status = 590615;
            break;
          }
        }
      }
      // After a close, incoming data is no longer decrypted, and a close notification goes back if
      // this side is still sending encrypted.
      if (status == 590615L)
      {
        this.remoteClosed = true;
        this.receiveEncrypted = false;
        this.events.FireSSLStatus("Remote end signaled end of session.");
        if (this.sendEncrypted)
        {
          this.SendCloseNotify();
        }
      }
      else if (status == 590625L)
      {
        // Renegotiation is accepted when it is allowed, or when the attribute stored by
        // DescribeConnection says TLS1.3; otherwise alert 100 is sent and the request is refused.
        if (this.allowRenegotiation || this.GetNegotiatedVersion().Equals("TLS1.3", System.StringComparison.Ordinal))
        {
          this.renegotiating = true;
          this.events.FireSSLStatus("Renegotiate.");
        }
        else
        {
          this.events.FireSSLStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
          this.SendAlert(false, 100);
        }
      }
      else if ((long) status != 0L)
      {
        // Any other failure throws EngineException 284 with the system's text, after first
        // aborting the connection when renegotiation is disabled.
        if (!this.allowRenegotiation)
        {
          this.AbortConnection();
        }
        string message = "Error decrypting data: " + NSSystem.FormatMessage(status);
        throw new EngineException(284, message);
      }
      // LocateData moves the lengths past the record just decrypted; the loop continues only while
      // encrypted bytes remain beyond decryptedLength.
      SSLSockFilter.LocateData(this.receiveBuffer, buffers, ref this.decryptedLength, ref this.bufferedLength);
      return this.receiveEncrypted && this.bufferedLength > this.decryptedLength;
    }

    private void QueryStreamSizes()
    {
      SecPkgContext_StreamSizes sizes = default(SecPkgContext_StreamSizes);
      int status = SSLSockFilter.QueryContextAttributes(this.contextHandle, ref sizes);
      if (status != 0L)
      {
        // A failed query throws through Rethrow, carrying the status in hex; the return after it
        // is never reached.
        this.Rethrow(new System.SystemException("Could not retrieve needed SSL parameters from the system: 0x" + status.ToString("x")));
        return;
      }
      this.headerSize = sizes.cbHeader;
      this.maxMessageSize = sizes.cbMaximumMessage;
      this.trailerSize = sizes.cbTrailer;
      try
      {
        // One record fits in sendBuffer; for example, a header of 5, a message of 16384 and a
        // trailer of 36 give a 16425-byte buffer.
        this.sendBuffer = new byte[this.headerSize + this.maxMessageSize + this.trailerSize];
      }
      catch (System.SystemException ex)
      {
        this.Rethrow(ex);
      }
    }

    /// <summary>
    /// Wraps non-engine exceptions and hands the result to the hash engine's SetHashAlgorithm. It
    /// also raises OnError with the original message when the callbacks are a PdfConstants.
    /// </summary>
    private void HandleError(System.Exception exception)
    {
      EngineException error;
      if (exception is EngineException)
      {
        error = (EngineException) exception;
      }
      else
      {
        error = new EngineException(exception);
      }
      if (this.hashEngine != null)
      {
        this.hashEngine.SetHashAlgorithm(error);
      }
      if (this.events != null)
      {
        PdfConstants handler;
        handler = (this.events as PdfConstants);
        if (handler != null)
        {
          handler.OnError(error.GetCode(), exception.Message);
        }
      }
    }

    /// <summary>
    /// Hands handshake output to the hash engine as type 1, in the same way as encrypted records;
    /// nothing happens when no engine is set.
    /// </summary>
    private void SendToken(SecBuffer token)
    {
      byte[] data = SSLSockFilter.GetBuffer(token);
      if (this.hashEngine != null)
      {
        this.hashEngine.ProcessHashRange(data, 0, data.Length, 1, data.Length);
      }
    }

    private void DeleteContext()
    {
      if (this.contextHandle != null)
      {
        WinSSL.DeleteSecurityContext.Invoke(this.contextHandle);
        // Clearing the handle makes repeated calls do nothing.
        this.contextHandle = null;
      }
    }

    /// <summary>
    /// A failure while sending the close notification goes to ReportError instead of propagating.
    /// </summary>
    public void FlushStream()
    {
      try
      {
        this.SendCloseNotify();
      }
      catch (System.Exception ex)
      {
        this.ReportError(ex);
      }
    }

    /// <summary>
    /// Sends the close notification first, then disconnects only if the callbacks object is a
    /// SecureTcpClient.
    /// </summary>
    private void AbortConnection()
    {
      this.FlushStream();
      if (this.events != null)
      {
        SecureTcpClient client;
        client = (this.events as SecureTcpClient);
        if (client != null)
        {
          client.Disconnect();
        }
      }
    }

    /// <summary>
    /// Builds a one-line summary and stores five SSLNegotiated* attributes. Each protocol name
    /// covers two bit values, the same pairs DescribeProtocols tests; unknown values appear as hex,
    /// eight digits for the protocol and four for the algorithms.
    /// </summary>
    private string DescribeConnection()
    {
      SecPkgContext_ConnectionInfo info = default(SecPkgContext_ConnectionInfo);
      if (SSLSockFilter.QueryContextAttributes(this.contextHandle, ref info) != 0L)
      {
        return "Connection info not available.";
      }
      string text = "Negotiated SSL parameters:";
      uint defaultHashStrength = 0u;
      text += " Protocol: ";
      string protocol = "";
      string cipher;
      string keyExchange;
      uint value = info.dwProtocol;
      switch (value)
      {
        case 4096:
        case 8192:
          protocol = "TLS1.3";
          break;
        case 1024:
        case 2048:
          protocol = "TLS1.2";
          break;
        case 256:
        case 512:
          protocol = "TLS1.1";
          break;
        case 64:
        case 128:
          protocol = "TLS1";
          break;
        case 16:
        case 32:
          protocol = "SSL3";
          break;
        case 4:
        case 8:
          protocol = "SSL2";
          break;
        case 1:
        case 2:
          protocol = "PCT1";
          break;
        default:
          protocol = info.dwProtocol.ToString("X8");
          break;
      }
      text = text + protocol + " Cipher: ";
      cipher = "";
      ushort algorithm = info.aiCipher;
      switch (algorithm)
      {
        case 26625:
          cipher = "RC4";
          break;
        case 26115:
          cipher = "Triple DES";
          break;
        case 26114:
          cipher = "RC2";
          break;
        case 26113:
        case 26124:
          cipher = "DES";
          break;
        case 26122:
          cipher = "Skipjack";
          break;
        case 26126:
        case 26127:
        case 26128:
        case 26129:
          cipher = "AES";
          break;
        default:
          cipher = info.aiCipher.ToString("X4");
          break;
      }
      text = text + cipher + " Cipher strength: " + ((int) info.dwCipherStrength).ToString();
      text += " Hash: ";
      algorithm = info.aiHash;
      switch (algorithm)
      {
        case 32771:
          text += "MD5";
          defaultHashStrength = 128u;
          break;
        case 32772:
          text += "SHA";
          defaultHashStrength = 160u;
          break;
        case 32780:
          text += "SHA256";
          defaultHashStrength = 256u;
          break;
        case 32781:
          text += "SHA384";
          defaultHashStrength = 384u;
          break;
        case 32782:
          text += "SHA512";
          defaultHashStrength = 512u;
          break;
        default:
          text += info.aiHash.ToString("X4");
          break;
      }
      string prefix = text;
      string label = " Hash strength: ";
      // A reported strength of 0 falls back to the algorithm's digest size; for example, SHA256
      // reported as 0 prints 256.
      value = info.dwHashStrength == 0u ? defaultHashStrength : info.dwHashStrength;
      text = prefix + label + value.ToString();
      text += " Key exchange: ";
      keyExchange = "";
      algorithm = info.aiExch;
      switch (algorithm)
      {
        case 9216:
        case 41984:
          keyExchange = "RSA";
          break;
        case 43524:
          keyExchange = "KEA";
          break;
        case 43522:
          keyExchange = "DH Ephemeral";
          break;
        case 44550:
          keyExchange = "ECDH Ephemeral RSA";
          break;
        default:
          keyExchange = info.aiExch.ToString("X4");
          break;
      }
      text = text + keyExchange + " Key exchange strength: " + ((int) info.dwExchStrength).ToString();
      SystemUtilities.SetSynchronized(this.attributes, "SSLNegotiatedVersion", protocol);
      SystemUtilities.SetSynchronized(this.attributes, "SSLNegotiatedCipher", cipher);
      SystemUtilities.SetSynchronized(this.attributes, "SSLNegotiatedKeySize", ((int) info.dwCipherStrength).ToString() ?? "");
      SystemUtilities.SetSynchronized(this.attributes, "SSLNegotiatedKeyExchange", keyExchange);
      SystemUtilities.SetSynchronized(this.attributes, "SSLNegotiatedKeyExchangeSize", ((int) info.dwExchStrength).ToString() ?? "");
      return text;
    }

    /// <summary>
    /// Throwing an exception that was already caught from here replaces its stack trace with this
    /// method.
    /// </summary>
    private void Rethrow(System.Exception exception)
    {
      throw exception;
    }

    /// <summary>
    /// A null exception means a clean close: nothing is reported, and OnDisconnected receives null.
    /// The hash engine is finalized last in either case.
    /// </summary>
    private void HandleClosed(System.Exception exception)
    {
      EngineException error = null;
      if (exception != null)
      {
        if (exception is EngineException)
        {
          error = (EngineException) exception;
        }
        else
        {
          error = new EngineException(exception);
        }
        this.ReportError(error);
      }
      if (this.events != null)
      {
        SecureTcpClient client;
        client = (this.events as SecureTcpClient);
        if (client != null)
        {
          client.OnDisconnected(error);
        }
      }
      if (this.hashEngine != null)
      {
        this.hashEngine.FinalizeHash();
      }
    }

    /// <summary>
    /// Produces a 32-bit length, the value 2, a 16-bit list length, then each name prefixed by one
    /// length byte. For "h2,http/1.1" the list is 3 + 9 = 12 bytes, the first field is 18, and the
    /// result is 22 bytes. Names longer than 255 characters are skipped, and null is returned when
    /// the setting is empty.
    /// </summary>
    private byte[] BuildAlpnExtension()
    {
      if (!StringHelper.IsNullOrEmpty(this.applicationProtocols))
      {
        UnsafePacketBuffer extension = new UnsafePacketBuffer();
        string[] protocols = StringHelper.Split(this.applicationProtocols, ",");
        if (protocols.Length == 0)
        {
          return null;
        }
        UnsafePacketBuffer list = new UnsafePacketBuffer();
        byte[] listBytes;
        for (int i = 0; i < protocols.Length; i++)
        {
          if (protocols[i].Length <= 255)
          {
            list.AppendByte((byte) (protocols[i].Length & 255));
            list.WriteBytes(StringHelper.GetAsciiBytes(protocols[i]));
          }
        }
        listBytes = list.ToArray();
        extension.WriteInt32(listBytes.Length + 4 + 2);
        extension.WriteInt32(2);
        extension.WriteUInt16(listBytes.Length);
        extension.WriteBytes(listBytes);
        return extension.ToArray();
      }
      return null;
    }

    private ServerHello ParseServerHello(byte[] data)
    {
      try
      {
        PacketBuffer reader = new PacketBuffer();
        reader.SetData(data);
        // Skips the first three bytes of the 5-byte record header and reads the record length;
        // null is returned when the record is not fully present.
        reader.ReadByte();
        reader.ReadInt16();
        int length = reader.ReadInt16();
        if (length + 5 > data.Length)
        {
          return null;
        }
        // An oversized record is only reported; parsing goes on.
        if (length >= this.recordSizeLimit)
        {
          this.events.FireSSLStatus("Error in response record: The server returned a record larger than the maximum supported size (16K).");
        }
        // Reads the handshake type byte and the 24-bit body length, then gives exactly that many
        // bytes to ServerHello.Parse. Any read past the end lands in the catch and yields null.
        reader.ReadByte();
        length = reader.ReadInt24();
        if (length > reader.GetRemainingLength())
        {
          return null;
        }
        ServerHello hello = new ServerHello();
        hello.Parse(reader.ReadBytes(length), new int[1]);
        return hello;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Checks that a ClientHello's extensions end exactly where its handshake body ends. length
    /// returns the handshake body length, or the record length after an early exit.
    /// </summary>
    private bool ValidateClientHello(byte[] data, ref int length)
    {
      PacketBuffer reader;
      int extensionsLength;
      try
      {
        reader = new PacketBuffer();
        reader.SetData(data);
        reader.ReadByte();
        reader.ReadInt16();
        length = reader.ReadInt16();
        if (length + 5 > data.Length)
        {
          return false;
        }
        if (length >= this.recordSizeLimit)
        {
          this.events.FireSSLStatus("Error in response record: The client returned a record larger than the maximum supported size (16K).");
        }
        reader.ReadByte();
        length = reader.ReadInt24();
        reader.ReadInt16();
        reader.ReadBytes(32);
        reader.ReadBytes(reader.ReadByte());
        reader.ReadBytes(reader.ReadInt16());
        reader.ReadBytes(reader.ReadByte());
        extensionsLength = reader.ReadInt16();
        // The 5-byte record header plus the 4-byte handshake header make 9. Example: position 50
        // with extensionsLength 100 passes only if the body length is 141.
        if (reader.GetPosition() + extensionsLength != length + 9)
        {
          return false;
        }
        // Each extension takes 4 header bytes plus its data; an overlong entry drives the count
        // below zero, which fails the check below.
        while (extensionsLength > 0)
        {
          reader.ReadInt16();
          int extensionLength = reader.ReadInt16();
          reader.ReadBytes(extensionLength);
          extensionsLength -= 4 + extensionLength;
        }
        if (extensionsLength != 0)
        {
          return false;
        }
      }
      catch
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the first byte after the 5-byte record header, or -1 when the data is too short.
    /// </summary>
    private int GetHandshakeType(byte[] data)
    {
      try
      {
        PacketBuffer reader = new PacketBuffer();
        reader.SetData(data);
        reader.ReadByte();
        reader.ReadInt16();
        reader.ReadInt16();
        return reader.ReadByte();
      }
      catch
      {
        return -1;
      }
    }

    private string DescribeCipherSuites(byte[] data)
    {
      TextBuilder text = new TextBuilder();
      try
      {
        PacketBuffer reader = new PacketBuffer();
        reader.SetData(data);
        reader.ReadByte();
        reader.ReadInt16();
        reader.ReadInt16();
        reader.ReadByte();
        reader.ReadInt24();
        reader.ReadInt16();
        reader.ReadBytes(32);
        reader.ReadBytes(reader.ReadByte());
        // The list length counts bytes, so a length of 6 means three suites.
        int count = reader.ReadInt16() / 2;
        text.Append("Cipher Suites:\r\n    ");
        for (int i = 0; i < count; i++)
        {
          // The mask keeps the suite in 0 to 65535 whatever sign ReadInt16 returns.
          int suite = reader.ReadInt16() & 65535;
          if (i > 0)
          {
            text.Append(";\r\n    ");
          }
          text.Append(CipherSuite.GetSuiteName(suite));
        }
      }
      catch
      {
        // A parse error discards partial output, so the caller gets an empty string.
        text.SetLength(0);
      }
      return text.GetText();
    }

    /// <summary>
    /// Each mask tests a pair of bits. Example: 15360 (12288 + 3072) gives "Enabling TLS versions:
    /// TLS1.3 TLS1.2 " with a trailing space, and the mask 3221225472 covers the top two bits of
    /// the int.
    /// </summary>
    private string DescribeProtocols(int protocols)
    {
      string text = "Enabling TLS versions: ";
      if ((long) (protocols & 12288) != 0L)
      {
        text += "TLS1.3 ";
      }
      if ((long) (protocols & 3072) != 0L)
      {
        text += "TLS1.2 ";
      }
      if ((long) (protocols & 768) != 0L)
      {
        text += "TLS1.1 ";
      }
      if ((long) (protocols & 192) != 0L)
      {
        text += "TLS1.0 ";
      }
      if ((long) (protocols & 48) != 0L)
      {
        text += "SSL3.0 ";
      }
      if ((long) (protocols & 12) != 0L)
      {
        text += "SSL2.0 ";
      }
      if ((protocols & 3221225472) != 0L)
      {
        text += "UNI ";
      }
      if ((long) (protocols & 3) != 0L)
      {
        text += "PCT1";
      }
      return text;
    }

    /// <summary>
    /// Null until DescribeConnection has stored the attribute.
    /// </summary>
    private string GetNegotiatedVersion()
    {
      return (string) SystemUtilities.GetSynchronized(this.attributes, "SSLNegotiatedVersion");
    }
  }
}
