/*
 * Handles the server's side of a TLS client handshake: it parses ServerHello, checks the chosen
 * version and cipher suite, and records the negotiated values in pendingContext for key
 * derivation. A pre-1.3 ServerHello is checked for downgrade markers and then parsed field by
 * field in ReadCertificateVerifyAsync, which can also resume a cached session. A 1.3 ServerHello
 * is handled inline, including the HelloRetryRequest case. handshakeState gates the methods:
 * ServerHello handling requires state 0, and ProcessServerKeyExchangeAsync requires state 1, which
 * ReadCertificateVerifyAsync sets.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal partial class ClientHandshake : IStreamBuffer
  {
    /// <summary>
    /// Runs the client's reply steps strictly in sequence; each awaited call completes before the
    /// next starts.
    /// </summary>
    internal async Task ProcessServerHelloDoneAsync() {
      this.RaiseStatus("ServerHelloDone message received");
      // State 8 is the same value ReadCertificateVerifyAsync sets when a session is resumed.
      this.handshakeState = 8;
      this.InitializeReceiveBuffer();
      try
      {
        if (this.pendingContext.ExtendedMasterSecretUsed)
        {
          await this.SendClientHelloAsync();
        }

        await this.ReadApplicationDataAsync();
        if (this.pendingContext.ExtendedMasterSecretUsed)
        {
          await this.SendFinishedAsync();
        }

        await this.ReadServerKeyExchangeAsync();
        await this.SendChangeCipherSpecAsync(this.pendingContext);
      }
      finally
      {
        // This sits in finally so the next record is read even when one of the steps above throws.
        await this.ReadNextRecordAsync();
      }
    }
    /// <summary>
    /// Handles ServerKeyExchange, which is only accepted in state 1, reached after a pre-1.3
    /// ServerHello has been parsed.
    /// </summary>
    internal async Task ProcessServerKeyExchangeAsync(TlsBuffer Message, int Offset) {
      this.RaiseStatus("ServerKeyExchange message received");
      if (this.handshakeState != 1)
      {
        await this.LogAndFailAsync("ServerKeyExchange");
      }

      // The key exchange id comes from the cipher suite stored by SetCipherSuite on
      // PrimaryHashContext. Ids 1, 13 and 14 are rejected. Id 2 reads an RSA modulus and exponent.
      // Any id not listed falls to ReadEarlyDataAsync.
      switch (this.pendingContext.PrimaryHashContext.Transform.GetKeyExchange())
      {
        case 2:
          await this.ReadPreSharedKeyAsync(Message);
          break;
        // Ids 11, 15 and 12 share the same reader and differ only in the branch label.
        case 11:
          await this.ReadCookieAsync(Message, Offset);
          break;
        case 15:
          await this.ReadCookieAsync(Message, Offset);
          break;
        case 12:
          await this.ReadCookieAsync(Message, Offset);
          break;
        case 1:
          await this.LogAndFailAsync("ServerKeyExchange");
          break;
        case 13:
          await this.LogAndFailAsync("ServerKeyExchange");
          break;
        case 14:
          await this.LogAndFailAsync("ServerKeyExchange");
          break;
        default:
          await this.ReadEarlyDataAsync(Message, Offset);
          break;
      }
    }
    /// <summary>
    /// For TLS 1.3 this handles both a real ServerHello and a HelloRetryRequest. They are told
    /// apart by ServerRandom, and hasExtensions marks the retry case.
    /// </summary>
    internal async Task ProcessServerHelloAsync(TlsBuffer Message, int ExtraFlags) {
      var hello = default(ServerHello);
      this.RaiseStatus("ServerHello message received");
      bool hasExtensions = false;
      byte[] groupKey = null;
      if (this.handshakeState != 0)
      {
        await this.LogAndFailAsync("ServerHello");
      }

      hello = new ServerHello();
      {
        var ob = hello;
        int[] value = new int[]
        {
          Message.GetPosition()};
        // Parse receives the message bytes plus the current read position, wrapped in a
        // one-element array.
        ob.Parse(Message.ToByteArray(), value);
      }

      var num = hello.GetNegotiatedVersion();
      if (!this.IsAcceptableVersion((short)num))
      {
        throw new PdfException(NoCertificateError, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
      }

      this.pendingContext.ServerRandom = hello.Random;
      this.WriteHexDump("ServerRandom", this.pendingContext.ServerRandom);
      this.pendingContext.ProtocolVersion = (short)num;
      // IsTls13Version decides which path runs: the legacy parser below, or the 1.3 handling in
      // the else branch.
      this.useServerKeys = TlsContext.IsTls13Version(num);
      if (!this.useServerKeys)
      {
        byte[] downgradeMarker = null;
        // Version 771 selects the 1.2 marker. Any other pre-1.3 version gets the 1.1 marker, so
        // downgradeMarker is always set here.
        string text = "";
        if (num == 771)
        {
          downgradeMarker = TlsConstants.DowngradeTls12Marker;
          text = "tls 1.2 downgrade attack detected.";
        }
        else
        {
          downgradeMarker = TlsConstants.DowngradeTls11Marker;
          text = "tls 1.1 downgrade attack detected.";
        }

        if (downgradeMarker != null)
        {
          // The marker is compared against the tail of ServerRandom. With a 32-byte random and an
          // 8-byte marker, num2 is 24, so random bytes 24 to 31 are checked.
          var num2 = this.pendingContext.ServerRandom.Length - downgradeMarker.Length;
          int num3;
          // Compares from the last byte backward and stops at the first mismatch. num3 falls below
          // zero only when every marker byte matched.
          for (num3 = downgradeMarker.Length - 1; num3 >= 0; num3--)
          {
            if (downgradeMarker[num3] != this.pendingContext.ServerRandom[num2 + num3])
            {
              break;
            }
          }

          if (num3 < 0)
          {
            await this.SendAlertMessageAsync(47, text);
          }
        }

        // The legacy body is parsed again field by field by this method, which also sets
        // handshakeState to 1.
        await this.ReadCertificateVerifyAsync(Message, ExtraFlags);
      }
      else
      {
        hasExtensions = false;
        // A ServerHello whose random equals the fixed HelloRetryRequest value is a retry request.
        // IsRenegotiating records that one was already seen, so a second retry triggers the alert.
        if (StringUtil.BytesMatch(this.pendingContext.ServerRandom, TlsConstants.HelloRetryRequestRandom))
        {
          if (this.pendingContext.IsRenegotiating)
          {
            await this.SendAlertMessageAsync(HandshakeStateClosed, "HELLO_RETRY_REQUEST can only be sent once.");
          }

          hasExtensions = true;
          this.pendingContext.IsRenegotiating = true;
        }

        if (!this.IsSupportedVersion(772))
        {
          await this.SendAlertMessageAsync(70, "Invalid version.");
        }

        this.RaiseStatus(ClientHandshake.DescribeSelectedVersion(772));
        this.pendingContext.SessionId = hello.SessionId;
        var cipherSuite = (short)hello.CipherSuite;
        var flag = false;
        // Linear search: the server's suite must be one that this client listed in cipherSuites.
        for (var i = 0; i < this.cipherSuites.Length; i++)
        {
          if (cipherSuite != this.cipherSuites[i])
          {
            continue;
          }

          flag = true;
          break;
        }

        if (!flag)
        {
          await this.SendAlertMessageAsync(47, "Cipher suite invalid.");
        }

        this.RaiseStatus("Selected cipher suite: " + CipherSuite.GetSuiteName(cipherSuite));
        this.pendingContext.PrimaryHashContext.SetCipherSuite(cipherSuite);
        this.pendingContext.SecondaryHashContext.SetCipherSuite(cipherSuite);
        var value2 = hello.CompressionMethod;
        this.pendingContext.PrimaryHashContext.SetKeyVersion(value2);
        this.pendingContext.SecondaryHashContext.SetKeyVersion(value2);
        this.isEstablished = false;
        // Extension 44 is the TLS 1.3 cookie; its value is stored in SessionTicket.
        if (hello.HasExtension(44))
        {
          this.pendingContext.SessionTicket = hello.GetCookie();
        }

        // Extension 41 is pre_shared_key. Only index 0 is accepted, and it marks the handshake as
        // using the offered PSK.
        if (hello.HasExtension(41))
        {
          if (hello.GetSelectedPskIndex() == 0)
          {
            this.isEstablished = true;
          }
          else
          {
            await this.SendAlertMessageAsync(47, "Invalid EXT_PRE_SHARED_KEY.");
          }
        }

        if (hello.HasExtension(51))
        {
          if (hasExtensions)
          {
            bool flag2 = false;
            var pendingLength = hello.GetKeyShareGroup();
            // On a retry, the requested group must appear in the comma-separated
            // SupportedGroupNamesAll list once each name is mapped to its numeric id.
            var array = StringUtil.Split(SupportedGroupNamesAll, ",", true, false);
            for (var j = 0; j < array.Length; j++)
            {
              if (pendingLength != TlsConstants.GetGroupId(array[j]))
              {
                continue;
              }

              flag2 = true;
              break;
            }

            if (!flag2)
            {
              await this.SendAlertMessageAsync(50, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + pendingLength);
            }

            // The requested group id is kept in RecordVersionIndex for the next attempt.
            this.pendingContext.RecordVersionIndex = pendingLength;
          }
          else
          {
            // Session is set only once by the loop below, so a value already present here means a
            // key share was already taken.
            if (this.pendingContext.Session != null)
            {
              await this.SendAlertMessageAsync(47, "The server sent more than one server_share entry.");
            }

            var on = hello.GetKeyShareEntry();
            groupKey = on.KeyExchange;
            this.RaiseStatus("Selected Group: " + TlsConstants.GetGroupName(on.Group));
            this.WriteHexDump("group_key", on.KeyExchange);
            // Picks the client key share whose group matches the server's. Session stays null if
            // none match.
            for (var k = 0; k < this.keyShareEntries.Count; k++)
            {
              ClientCertificateSet hr = (ClientCertificateSet)this.keyShareEntries[k];
              if (hr.GetGroupId() == on.Group)
              {
                this.pendingContext.Session = hr;
                break;
              }
            }

            if (this.pendingContext.Session == null)
            {
              await this.SendAlertMessageAsync(47, "No matching group found.");
            }
          }
        }

        // For a normal ServerHello, the server's share is given to the matched client share, and
        // handshake secrets are derived from it.
        if (!hasExtensions)
        {
          this.WriteHexDump("group_key", groupKey);
          this.pendingContext.Session.SetPeerValue(groupKey);
          this.DeriveHandshakeSecrets();
        }

        if (hasExtensions)
        {
          this.pendingContext.SessionId = null;
          this.pendingContext.SetHashAlgorithmIndex();
          var array2 = this.handshakeMessages.GetRawData();
          // num6 is where this message starts in the transcript. For example, with 300 transcript
          // bytes and a data length of 105, num6 = 300 - 100 = 200, so bytes 0 to 199 are hashed.
          var num6 = array2.Length - (Message.GetDataLength() - 4 - 1);
          var array3 = this.pendingContext.ComputeVerifyHash(this.handshakeMessages.GetBytes(0, num6));
          this.handshakeMessages.Clear();
          // Rebuilds the transcript as a synthetic message_hash (type 254) with a 3-byte length.
          // Two zero bytes plus one length byte fit any hash of up to 255 bytes; for example, a
          // 32-byte hash gives the header FE 00 00 20.
          this.handshakeMessages.WriteByte(254);
          this.handshakeMessages.WriteBytes(new byte[2]);
          this.handshakeMessages.WriteByte(array3.Length);
          this.handshakeMessages.WriteBytes(array3);
          // Appends the retry message itself, unhashed, after the synthetic header.
          this.handshakeMessages.WriteRange(array2, num6, array2.Length - num6);
          await this.SendSessionTicketAsync();
        }
        else
        {
          // ReadStateWaiting is set only on the non-retry path; after a retry, the state is left
          // unchanged.
          this.handshakeState = ReadStateWaiting;
        }
      }
    }
    /// <summary>
    /// Reads two fields, each prefixed with a 16-bit length. The exact byte span covering both
    /// fields is passed on before the values are stored.
    /// </summary>
    internal async Task ReadPreSharedKeyAsync(TlsBuffer Message) {
      var rsaParameters = default(RSAParameters);
      var num = Message.GetPosition();
      rsaParameters.Modulus = Message.ReadBytes(Message.ReadInt16());
      rsaParameters.Exponent = Message.ReadBytes(Message.ReadInt16());
      var num2 = Message.GetPosition();
      // With a 256-byte modulus and a 3-byte exponent, num2 - num is 2 + 256 + 2 + 3 = 263 bytes.
      await this.WriteHandshakeMessageAsync(Message.GetBytes(num, num2 - num), Message, "MD5SHA1", false);
      this.pendingContext.SetRsaParameters(rsaParameters);
      this.proxyUser = this.FormatKeyLogLabel(this.pendingContext.PeerCertificate, "MD5SHA1", false);
    }
    /// <summary>
    /// Parses a pre-1.3 ServerHello in order: version, random, session id, cipher suite,
    /// compression method, then optional extensions. remainingLength is reduced after each field.
    /// </summary>
    internal async Task ReadCertificateVerifyAsync(TlsBuffer Message, int remainingLength) {
      this.RaiseStatus("ServerHello message received");
      if (this.handshakeState != 0)
      {
        await this.LogAndFailAsync("ServerHello");
      }

      var num = Message.ReadInt16();
      if (!this.IsAcceptableVersion(num))
      {
        throw new PdfException(NoCertificateError, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
      }

      remainingLength -= 2;
      this.pendingContext.ServerRandom = Message.ReadBytes(PrintableMinimum);
      this.WriteHexDump("ServerRandom", this.pendingContext.ServerRandom);
      remainingLength -= PrintableMinimum;
      this.pendingContext.ProtocolVersion = num;
      var array = Message.ReadBytes(Message.ReadByte());
      remainingLength -= array.Length + 1;
      // The mask turns a sign-extended 16-bit value into an unsigned one; for example, -16341
      // becomes 49195 (0xC02B).
      var num2 = Message.ReadInt16() & 0xFFFF;
      var value = Message.ReadByte();
      remainingLength -= 3;
      this.pendingContext.SessionId = array;
      this.pendingContext.PrimaryHashContext.SetCipherSuite(num2);
      this.pendingContext.PrimaryHashContext.SetKeyVersion(value);
      this.pendingContext.SecondaryHashContext.SetCipherSuite(num2);
      this.pendingContext.SecondaryHashContext.SetKeyVersion(value);
      this.pendingContext.SetHashAlgorithmIndex();
      // Extensions are read only if bytes remain after the fixed fields.
      if (remainingLength > 0)
      {
        var num3 = Message.ReadInt16();
        this.ParseExtensions(Message, num3);
      }

      this.RaiseStatus(ClientHandshake.DescribeSelectedVersion(this.pendingContext.ProtocolVersion));
      this.RaiseStatus("Selected " + this.pendingContext.PrimaryHashContext.Transform + " cipher suite");
      this.handshakeState = 1;
      this.isEstablished = false;
      // An empty session id never triggers resumption. A non-empty one is looked up in
      // cryptoProvider, and a match skips straight to state 8 with keys derived immediately.
      if (this.cryptoProvider != null && array.Length != 0)
      {
        var num4 = this.cryptoProvider.MatchesSessionId(array);
        if (num4)
        {
          this.handshakeState = 8;
          this.DeriveKeyBlock(this.pendingContext);
          // Key-log lines are written only when a key log file is set and the version is not TLS
          // 1.3 (772).
          if (this.keyLogFile.Length > 0 && this.pendingContext.ProtocolVersion != 772)
          {
            this.WriteKeyLogEntry("CLIENT_RANDOM", this.pendingContext.ClientRandom, this.pendingContext.MasterSecret);
          }

          // The first resumed session becomes activeContext directly. Later resumptions copy into
          // the existing activeContext.
          if (this.activeContext == null)
          {
            this.activeContext = this.pendingContext;
          }
          else
          {
            this.activeContext.CopyFrom(this.pendingContext);
          }

          this.isEstablished = true;
          this.RaiseStatus("Resuming previous SSL session.");
        }
      }
    }
  }
}
