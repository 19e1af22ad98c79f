/*
 * Opens a tunnel through a proxy, then processes the proxy's reply. It builds HTTP CONNECT
 * requests, either plain or with a Proxy-Authorization header, as well as SOCKS4, SOCKS4a and
 * SOCKS5 packets, and passes each one to ProcessChallengeAsync. FirewallResponseReader reads the
 * proxy's reply one line at a time and keeps the status line in firewallData. When the blank line
 * that ends the headers arrives, it either continues to the handshake or throws. Separately,
 * CopyStreamAsync buffers outgoing bytes in trustedCerts and releases them in sendCount-sized
 * blocks.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
  internal partial class ConnectionManager {
    private async Task FirewallResponseReader(byte[] buffer, bool atEnd) {
      int byteCount = buffer.Length;
      // A null firewallData means the status line is still being collected; each call with atEnd
      // false appends a partial line to receivedHeaders.
      if (firewallData == null) {
        if (atEnd) {
          receivedHeaders.AppendRange(buffer, 0, buffer.Length);
          int length = receivedHeaders.GetLength();
          // A trailing carriage return (13) is dropped from the stored status line, and byteCount
          // shrinks so the forwarded buffer loses it too.
          if (receivedHeaders.ByteAt(length - 1) == 13) {
            length--;
            byteCount--;
          }
          firewallData = receivedHeaders.CopyRange(0, length);
        }
        else {
          receivedHeaders.Append(buffer);
        }
      }
      else if (atEnd && (buffer.Length == 0 || buffer[0] == 13)) {
        try {
          // Index 9 holds the first status digit, e.g. "HTTP/1.0 200 Connection established" has
          // '2' there; 2xx proceeds, 4xx/5xx fail, any other digit just falls through.
          if (firewallData[9] == '2') {
            await DoHandshakeAsync();
          }
          else if (firewallData[9] == '4' || firewallData[9] == '5') {
            string message = "Firewall error. " + StringUtil.GetString(firewallData, textEncoding) + ".";
            OnStatusMessage(FirewallError, message);
            throw new PdfException(FirewallError, message);
          }
        }
        catch (Exception) {
          throw new PdfException(FirewallError, "Firewall error. " + StringUtil.GetString(firewallData, textEncoding) + ".");
        }
      }

      // Every buffer is forwarded, shortened by one byte only when a trailing CR was stripped
      // above.
      if (byteCount == buffer.Length) {
        OnDataReceived(buffer);
      }
      else {
        OnDataReceived(StringUtil.SubArray(buffer, 0, byteCount));
      }
    }

    private async Task SetConnectedAsync() {
      // The flag is set before the shutdown call so that it already holds while ShutdownAsync2
      // runs.
      connected = true;
      await ShutdownAsync2();
    }

    /// <summary>
    /// The sending flag marks the span of this call and is cleared in the finally block even when a
    /// send throws.
    /// </summary>
    private async Task CopyStreamAsync(byte[] chunk, int count, int offset, bool flush) {
      sending = true;
      try {
        if (chunk != null && count > 0) {
          trustedCerts.AppendRange(chunk, offset, offset + count);
        }
        // With a positive sendCount, only full blocks are sent; e.g. sendCount 4 and 10 buffered
        // bytes sends 4 and 4 and keeps 2 for later. With sendCount 0, everything buffered goes
        // out in one send that honours flush.
        while ((trustedCerts.GetLength() >= sendCount) && (trustedCerts.GetLength() > 0)) {
          if (sendCount > 0) {
            byte[] block = trustedCerts.CopyRange(0, sendCount);
            trustedCerts = trustedCerts.Remove(0, sendCount);
            if (enabled) {
              lastError = block.Length;
            }
            await SendDataAsync(block, false);
          }
          else {
            chunk = trustedCerts.ToArray();
            trustedCerts.Clear();
            if (enabled) {
              lastError = chunk.Length;
            }
            await SendDataAsync(chunk, flush);
          }
        }
      }
      finally {
        sending = false;
      }
    }

    private async Task HttpConnectAsync() {
      // IPv6 literals are bracketed so the colon before the port stays unambiguous, e.g.
      // "[::1]:443".
      string host = CoreUtilities.IsIPv6Text(remoteHost) ? "[" + remoteHost + "]" : remoteHost;
      string request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nHost: " + host + ":" + remotePort.ToString() + "\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + BuildUserAgentHeader() + "\r\n";
      await ProcessChallengeAsync(StringUtil.GetBytes(request));
      // Any extra requestBytes are sent right after the CONNECT request.
      if (requestBytes.Length != 0) {
        await ProcessChallengeAsync(requestBytes);
      }
      bytesSent = 1;
    }

    private async Task SendRawAsync2(byte[] data) {
      await connection.SendAsync(data);
    }

    private async Task HttpConnectBasicAsync() {
      // The credential string comes from BuildNtlmMessage using the scheme from GetAuthScheme(),
      // and that same scheme prefixes the header value.
      string authorization = BuildNtlmMessage(GetAuthScheme(), proxy.GetUser(), proxy.GetPassword(), GetRemoteHost(), "");
      OnSocksReply(2, GetCertificateSubject(), "Info");
      string host = CoreUtilities.IsIPv6Text(remoteHost) ? "[" + remoteHost + "]" : remoteHost;
      string request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nProxy-Authorization: " + GetAuthScheme() + " " + authorization + "\r\nProxy-Connection: Keep-Alive\r\n" + BuildUserAgentHeader() + "\r\n";
      await ProcessChallengeAsync(StringUtil.GetBytes(request));
      if (requestBytes.Length != 0) {
        await ProcessChallengeAsync(requestBytes);
      }
      bytesSent = 1;
    }

    private async Task HttpConnectNegotiateAsync() {
      string host = remoteHost;
      if (CoreUtilities.IsIPv6Text(remoteHost)) {
        host = "[" + host + "]";
      }

      string request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nProxy-Authorization: Negotiate " + proxy.GetAuthToken() + "\r\nProxy-Connection: Keep-Alive\r\n" + BuildUserAgentHeader() + "\r\n";
      await ProcessChallengeAsync(StringUtil.GetBytes(request));
      if (requestBytes.Length != 0) {
        await ProcessChallengeAsync(requestBytes);
      }
      bytesSent = 1;
    }

    private async Task Socks4ConnectAsync() {
      byte[] user = StringUtil.GetBytes(proxy.GetUser());
      byte[] host = StringUtil.GetBytes(remoteHost);
      int hostLength = host.Length;
      byte[] packet = new byte[8 + user.Length + 1 + hostLength + 1];
      packet[0] = 4;
      packet[1] = 1;
      packet[2] = (byte)(remotePort >> 8);
      packet[3] = (byte)(remotePort & 255);
      packet[6] = packet[5] = packet[4] = 0;
      packet[7] = 1;
      Array.Copy(user, 0, packet, 8, user.Length);
      packet[8 + user.Length] = 0;
      Array.Copy(host, 0, packet, 9 + user.Length, hostLength);
      packet[packet.Length - 1] = 0;
      await ProcessChallengeAsync(packet);
    }

    private async Task Socks4ResolvedConnectAsync() {
      byte[] address = BuildSocksAddress(remoteHost);
      // A first byte other than 1 means the host is not already an IPv4 address, so it is resolved
      // locally. Plain SOCKS4 carries only a four-byte address, and bytes 1–4 of the rebuilt
      // result are copied below.
      if (address[0] != 1) {
        try {
          remoteHost = CoreUtilities.ResolveHostAddressText(remoteHost, IsKeepConnection());
          address = BuildSocksAddress(remoteHost);
        }
        catch(Exception) {
          throw new PdfException(FirewallError, "Firewall error. Only resolved ip addresses are accepted.");
        }
      }
      byte[] user = StringUtil.GetBytes(proxy.GetUser());
      byte[] packet = new byte[user.Length + 9];
      packet[0] = 4;
      packet[1] = 1;
      packet[2] = (byte)(remotePort >> 8);
      packet[3] = (byte)(remotePort & 255);
      Array.Copy(address, 1, packet, 4, 4);
      Array.Copy(user, 0, packet, 8, user.Length);
      packet[packet.Length - 1] = 0;
      await ProcessChallengeAsync(packet);
    }

    private async Task Socks5GreetingAsync() {
      byte[] address = BuildSocksAddress("");
      int addressLength = address.Length;
      byte[] packet = new byte[addressLength + 5];
      packet[0] = 5;
      packet[1] = 2;
      packet[2] = 0;
      Array.Copy(address, 0, packet, 3, addressLength);
      packet[addressLength + 3] = 0;
      packet[addressLength + 4] = 0;
      await ProcessChallengeAsync(packet);
    }

    /// <summary>
    /// The SOCKS5 request is version 5, command 1, a reserved zero, the encoded address from
    /// BuildSocksAddress, then the port big-endian.
    /// </summary>
    private async Task Socks5ConnectAsync() {
      byte[] address = BuildSocksAddress(remoteHost);
      int addressLength = address.Length;
      byte[] packet = new byte[addressLength + 5];
      packet[0] = 5;
      packet[1] = 1;
      packet[2] = 0;
      Array.Copy(address, 0, packet, 3, addressLength);
      packet[3 + addressLength] = (byte)(remotePort >> 8);
      packet[4 + addressLength] = (byte)(remotePort & 255);
      await ProcessChallengeAsync(packet);
    }

    /// <summary>
    /// Clears the firewall address and switches the connection to mode 5. If logFirewallAddress is
    /// set, it resets both endpoints and reports the connection closed; otherwise it waits for a
    /// reply.
    /// </summary>
    private async Task NoOpAsyncOperation() {
      firewallAddress = null;
      connection.SetMode(5);
      if (logFirewallAddress) {
        localHost = "";
        localPort = 0;
        remoteHost = "";
        remotePort = 0;
        await NotifyClosedAsync();
      }
      else {
        await WaitForReplyAsync();
      }
    }
  }
}
