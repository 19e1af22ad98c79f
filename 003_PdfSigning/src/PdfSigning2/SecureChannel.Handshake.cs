using nsoftware.Sys.Internal.Public;

namespace PdfSigning2
{
  /// <summary>
  /// The Schannel handshake and shutdown steps of SecureChannel. Certificates are validated by
  /// Schannel itself (no manual credential validation is requested), against targetName.
  /// </summary>
  internal partial class SecureChannel
  {
    // ISC_REQ_REPLAY_DETECT | SEQUENCE_DETECT | CONFIDENTIALITY | ALLOCATE_MEMORY |
    // EXTENDED_ERROR | STREAM.
    private const uint ClientContextRequirements = 0x4u | 0x8u | 0x10u | 0x100u | 0x4000u | 0x8000u;
    // ASC_REQ_REPLAY_DETECT | SEQUENCE_DETECT | CONFIDENTIALITY | ALLOCATE_MEMORY |
    // EXTENDED_ERROR | STREAM.
    private const uint ServerContextRequirements = 0x4u | 0x8u | 0x10u | 0x100u | 0x8000u | 0x10000u;
    private const int StatusOk = 0;
    private const int StatusContinueNeeded = 590610; // SEC_I_CONTINUE_NEEDED
    private const int StatusIncompleteMessage = -2146893032; // SEC_E_INCOMPLETE_MESSAGE
    private const int StatusIncompleteCredentials = 590624; // SEC_I_INCOMPLETE_CREDENTIALS

    private uint ContextRequirements
    {
      get { return this.isClient ? ClientContextRequirements : ServerContextRequirements; }
    }

    /// <summary>Throws when the channel was never attached to a connection.</summary>
    private void CheckConnected()
    {
      if (this.hashEngine == null || this.credentials == null)
      {
        throw new EngineException(283, "The secure channel is not connected.");
      }
    }

    /// <summary>
    /// Client side: sends the first handshake message (ClientHello), or a new one for a
    /// renegotiation on the existing context.
    /// </summary>
    private void StartHandshake()
    {
      uint attributes = 0;
      ulong expiry = 0;
      SecBuffer output = default(SecBuffer);
      int status = SSLSockFilter.InitalizeSecurityContext(this.credentials.GetHandle(), this.targetName, ClientContextRequirements, ref attributes, ref expiry, ref this.contextHandle, null, 0u, ref output);
      try
      {
        if (status != StatusOk && status != StatusContinueNeeded)
        {
          throw new EngineException(273, "SSL handshake failed: " + NSSystem.FormatMessage(status));
        }
        if (output.cbBuffer > 0)
        {
          this.SendToken(output);
        }
      }
      finally
      {
        if (SSLSockFilter.GetPVBuffer(output) != System.IntPtr.Zero)
        {
          SSLSockFilter.FreeContextBuffer(output);
        }
      }
      this.handshaking = true;
    }

    /// <summary>
    /// Feeds the buffered handshake bytes to Schannel and sends its answer. Returns true when
    /// bytes are left for another step (the rest of this flight, or application data after the
    /// handshake); false when more input is needed or the handshake is over with nothing left.
    /// </summary>
    private bool ContinueHandshake()
    {
      SecBuffer[] buffers = new SecBuffer[2];
      SecBuffer output = default(SecBuffer);
      uint attributes = 0;
      ulong expiry = 0;
      int status = SSLSockFilter.GetSecurityContext(this.receiveBuffer, buffers, this.ContextRequirements, this.credentials.GetHandle(), !this.isClient, this.bufferedLength, 0, ref output, ref this.contextHandle, ref attributes, ref expiry);
      try
      {
        if (status == StatusIncompleteMessage)
        {
          return false;
        }
        if (output.cbBuffer > 0 && SSLSockFilter.GetPVBuffer(output) != System.IntPtr.Zero)
        {
          this.SendToken(output);
        }
      }
      finally
      {
        if (SSLSockFilter.GetPVBuffer(output) != System.IntPtr.Zero)
        {
          SSLSockFilter.FreeContextBuffer(output);
        }
      }
      if (status != StatusOk && status != StatusContinueNeeded && status != StatusIncompleteCredentials)
      {
        this.handshaking = false;
        string message = "SSL handshake failed: " + NSSystem.FormatMessage(status);
        this.events.FireSSLStatus(message);
        throw new EngineException(273, message);
      }
      // Bytes Schannel did not consume (SECBUFFER_EXTRA) move to the front of the buffer.
      int extra = 0;
      SSLSockFilter.SaveExtra(this.receiveBuffer, buffers, ref extra);
      this.bufferedLength = extra;
      if (status == StatusOk)
      {
        this.handshaking = false;
        this.receiveEncrypted = this.sendEncrypted = true;
        this.decryptedLength = 0;
        this.QueryStreamSizes();
        this.connectionInfo = this.DescribeConnection();
        this.events.FireSSLStatus("Secure channel negotiated.");
        this.events.FireSSLStatus(this.connectionInfo);
        return this.bufferedLength > 0;
      }
      return this.bufferedLength > 0 && status == StatusContinueNeeded && buffers[1].BufferType == 5u;
    }

    /// <summary>Sends a TLS alert record (fatal or warning) through Schannel.</summary>
    private void SendAlert(bool fatal, int alert)
    {
      if (this.contextHandle == null || this.credentials == null)
      {
        return;
      }
      SecBuffer output = default(SecBuffer);
      int status = SSLSockFilter.BuildAlertMessage(ref output, this.credentials.GetHandle(), this.contextHandle, this.ContextRequirements, !this.isClient, fatal, (uint)alert);
      try
      {
        if (status >= 0 && output.cbBuffer > 0)
        {
          this.SendToken(output);
        }
      }
      finally
      {
        if (status >= 0 && SSLSockFilter.GetPVBuffer(output) != System.IntPtr.Zero)
        {
          SSLSockFilter.FreeContextBuffer(output);
        }
      }
    }

    /// <summary>
    /// Sends close_notify (SCHANNEL_SHUTDOWN, then one more context step) and stops encrypting
    /// outgoing data. Does nothing when the channel is not encrypting.
    /// </summary>
    private void SendCloseNotify()
    {
      if (!this.sendEncrypted || this.contextHandle == null)
      {
        return;
      }
      this.sendEncrypted = false;
      SecBuffer output = default(SecBuffer);
      int status = SSLSockFilter.ApplyControlToken(ref output, ref this.contextHandle);
      if (status < 0)
      {
        return;
      }
      uint attributes = 0;
      ulong expiry = 0;
      output = default(SecBuffer);
      if (this.isClient)
      {
        status = SSLSockFilter.InitalizeSecurityContext(this.credentials.GetHandle(), this.targetName, ClientContextRequirements, ref attributes, ref expiry, ref this.contextHandle, null, 0u, ref output);
      }
      else
      {
        SecBuffer[] buffers = new SecBuffer[2];
        status = SSLSockFilter.GetSecurityContext(new byte[1], buffers, ServerContextRequirements, this.credentials.GetHandle(), true, 0, 0, ref output, ref this.contextHandle, ref attributes, ref expiry);
      }
      try
      {
        if (status >= 0 && output.cbBuffer > 0)
        {
          this.SendToken(output);
        }
      }
      finally
      {
        if (SSLSockFilter.GetPVBuffer(output) != System.IntPtr.Zero)
        {
          SSLSockFilter.FreeContextBuffer(output);
        }
      }
    }
  }
}
