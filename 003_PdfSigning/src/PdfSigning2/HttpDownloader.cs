/*
 * Sends HTTP GET or POST requests for the signing engine through a DnsTransport and passes
 * transport and TLS events on to an IChainBuilder. Initialize must run first, because it creates
 * the transport that every request and setting method uses. ConfigureRequest and SetOfflineMode
 * only store settings; SendRequest applies them on each call. SendRequest builds the headers,
 * applies proxy, firewall and timeout, then tries the request up to retry count plus one times,
 * waiting between tries, and either returns the response body or throws. Most ISignatureSink
 * callbacks do nothing; the redirect, error and SSL callbacks forward to the IChainBuilder.
 */
namespace PdfSigning2 {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using App.CertificateStorage;
#pragma warning disable 649
#pragma warning disable 1591

	internal class HttpDownloader : CloneableBase, ISignatureSink, ISslEvents {
	/// <summary>
	/// The downloader passes itself as both callback targets of the transport, so redirects, HTTP
	/// errors and SSL events come back through the methods below.
	/// </summary>
	public void Initialize(IChainBuilder a) { _events = a; _transport = new DnsTransport(this, this); }
	public bool GetOfflineMode() { return _offline; }
	public void SetOfflineMode(bool a) { _offline = a;  }
	/// <summary>
	/// Stores the timeout, the retry count, the retry delay in seconds (SendRequest multiplies it
	/// by 1000 for milliseconds), the firewall and the proxy; none of them is applied until
	/// SendRequest.
	/// </summary>
	public void ConfigureRequest(int a, int b, int c, FirewallSettings d, ProxyCredentials e) { _timeout = a; _retryCount = b; _retryDelay = c; _firewall = d; _proxy = e; }
	public void ApplyTlsOptions(Certificate2 a) { _transport.SetSslCertificate(a); }
	/// <summary>
	/// Restores defaults: online, no firewall or proxy, timeout 60, one retry (two attempts in
	/// total) and no delay between attempts.
	/// </summary>
	public void ResetSettings() {
		_transport.ResetRequest();
		_offline = false;
		_firewall = null;
		_proxy = null;
		_timeout = 60;
		_retryCount = 1;
		_retryDelay = 0;
		_interrupted = false;
	}
	public void ResetInterrupt() { _interrupted = false; _transport.SetLastError(null); }
	/// <summary>
	/// Sets the flag after asking the transport to stop; SendRequest checks it before each attempt
	/// and throws the interrupted error code.
	/// </summary>
	public void Interrupt() { _transport.Interrupt(); _interrupted = true; }
	/// <summary>
	/// b holds header names and values alternately and is read in pairs, e.g. {"Accept",
	/// "text/plain"} becomes "Accept: text/plain\r\n". A non-null c makes the request a POST with c
	/// as its body. Returns the response body or throws EngineException 802.
	/// </summary>
	public byte[] SendRequest(string a, List<string> b, byte[] c) {
		// Offline mode reports code 830 to the chain builder but throws 802, without touching the
		// transport.
		if (_offline) { string d = "Cannot send HTTP request to " + a + " in offline mode."; ReportError(830, d); throw new EngineException(802, d); }
		_transport.ResetRequest();
		bool e = (c != null);
		if (b != null) {
			TextBuilder f = new TextBuilder();
			for (int g = 0; g < b.Count; g += 2) {
				f.Append(b[g]);
				f.Append(": ");
				f.Append(b[g + 1]);
				f.Append("\r\n");
			}
			_transport.SetOtherHeaders(f.GetText());
			Log(2, (e ? "Posting to " : "Downloading from ") + a + " with HTTP headers: \n" + f);
		} else {
			Log(2, (e ? "Posting to " : "Downloading from ") + a);
		}
		if (_proxy != null) {
			_transport.SetProxyCredentials(_proxy);
		}
		ApplyFirewall();
		_transport.SetTimeout(_timeout);
		_transport.SetFollowRedirects(1);
		if (e) {
			_transport.SetPostData(c);
		}
		int h = 0;
		string i = "";
		// Runs _retryCount + 1 attempts, e.g. 3 when _retryCount is 2; the loop breaks on the
		// first attempt that does not throw.
		for (int j = 0; j < (_retryCount + 1); j++) {
			if (j > 0) {
				Log(2, "Retrying");
				// Loops on short transport waits until a deadline _retryDelay seconds from now is
				// reached; exceptions from WaitBrief are ignored, so the wait runs to the
				// deadline.
				if (_retryDelay > 0) {
					long o = ((long)_retryDelay) * 1000L;
					DateTimeValue p = DateTimeValue.CreateNow();
					DateTimeValue q = DateTimeValue.CreateNow();
					q.AddMilliseconds(o);
					while (p.CompareTo2(q) < 0) {
						try {
							_transport.WaitBrief();
						} catch (Exception ) {
						}
						p = DateTimeValue.CreateNow();
					}
				}
			}
			if (_interrupted) {
				throw new EngineException(PdfConstants.InterruptedErrorCode, "Interrupted.");
			}
			try {
				if (e) {
					_transport.Post(a);
				} else {
					_transport.Get(a);
				}
				// A successful attempt clears the error left by any earlier failed attempt.
				h = 0;
				i = "";
			} catch (EngineException k) {
				// An interrupt is rethrown at once instead of being retried.
				if (EngineException.GetCode(k) == PdfConstants.InterruptedErrorCode) {
					throw k;
				}
				h = EngineException.GetCode(k);
				i = EngineException.GetMessageText(k);
				continue;
			}
			break;
		}
		// Only the last attempt's error is reported. The chain builder gets the transport's own
		// code and message, while the thrown exception carries 802 and the URL.
		if (h != 0 || i.Length > 0) {
			string l = "Failed to download from \"" + a + "\". Error code: " + h + ". Error message: " + i;
			ReportError(h, i);
			throw new EngineException(802, l);
		}
		return _transport.GetResponseBody();
	}
	private void ApplyFirewall() { if (_firewall != null) { _transport.SetFirewall(_firewall); } }
	private void ReportError(int a, string b) { if (_events != null) { _events.AddChainEntry(a, b); } }
	private void Log(int a, string b) { if (_events != null) { _events.SetChainStatus(a, b, "HTTP"); } }
	/// <summary>
	/// Of the signature callbacks from here to WriteSignatureBlock, only SetReasonText, which
	/// records an HTTP error entry, and CheckSignatureFlag, which logs a redirect, do anything.
	/// </summary>
	public void SetSignatureName(int a, string b) { }
	public void SetSignerField(string a, int b, string c) { }
	public void SetPageText(int a, string b) { }
	public void ClearSignature(int a) { }
	public void SetReasonText(int a, string b) { if (_events != null) { _events.AddChainEntry(a, "HTTP error: " + b); } }
	public void SetLocationPair(string a, string b) { }
	public void SetContactInfo(int a, string b, string c) { }
	public void CheckSignatureFlag(string a, bool[] b) { Log(2, "Redirecting to " + a); }
	public void SetCertificateDetails(string a, string b, string c, string d, string e, bool o) { }
	public void SetTimestampServer(string a, int b, string c) { }
	public void SetSignatureLevel(int a) { }
	public void WriteSignatureBlock(int a, long b, int c, byte[] d) { }
	/// <summary>
	/// SSL status messages and server certificate checks are passed to the chain builder; with no
	/// builder nothing is written into accept.
	/// </summary>
	public void FireSSLStatus(string message) { if (_events != null) { _events.SetChainSource(message); } } public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) { if (_events != null) { _events.BuildChain(certEncoded, certSubject, certIssuer, status, accept); } }
	private IChainBuilder _events = default(IChainBuilder);
	private DnsTransport _transport = default(DnsTransport);
	private bool _offline = false;
	private bool _interrupted = false;
	private FirewallSettings _firewall = default(FirewallSettings);
	private ProxyCredentials _proxy = default(ProxyCredentials);
	private int _timeout = 0;
	private int _retryCount = 0;
	private int _retryDelay = 0;
}
}
