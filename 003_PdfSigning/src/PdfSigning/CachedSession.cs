/*
 * Holds one resumable session's identifier, master secret and optional certificate and ticket
 * data, stamped with the clock time it was created or last replaced. SetSessionDetails overwrites
 * every field at once and restarts that stamp, while IsValid and GetTicketAge measure against it.
 * SessionCache stores these objects under the hex form of the identifier.
 */
namespace PdfSigning
{
using System;
internal class CachedSession
{
	public const long MaxSessionLifetime = 36000000L; // 10 hours, in millis

	private byte[] _sessionId;
	private byte[] _masterSecret;
	private long _createdTime;

	private string _host = null;
	private long _lifetime;
	private byte[] _certificate = SecurityProviderBase.EmptyBytes;
	private long _ticketAgeOffset;
	private byte[] _ticket = SecurityProviderBase.EmptyBytes;
	private int _cipherSuite;

	public CachedSession(byte[] sessionId, byte[] masterSecret)
	{
		_sessionId = sessionId;
		_masterSecret = masterSecret;
		// Only the identifier and secret are set here, so the certificate stays empty and IsValid
		// falls back to the fixed ten-hour ceiling.
		_createdTime = App.Core.Clock.Now2();
	}

	public void SetSession(byte[] sessionId, byte[] masterSecret, byte[] certificate, long lifetime, string host)
	{
		// Passes a zero offset, an empty ticket and cipher suite 0, so HasTicket returns false
		// afterwards.
		this.SetSessionDetails(sessionId, masterSecret, certificate, lifetime, 0L, SecurityProviderBase.EmptyBytes, host, 0);
	}

	public void SetSessionDetails(byte[] sessionId, byte[] masterSecret, byte[] certificate, long lifetime, long ticketAgeOffset, byte[] ticket, string host, int cipherSuite)
	{
		_sessionId = sessionId;
		_masterSecret = masterSecret;
		_createdTime = App.Core.Clock.Now2();
		_host = host;
		_lifetime = lifetime;
		_ticketAgeOffset = ticketAgeOffset;
		_ticket = ticket;
		_certificate = certificate;
		_cipherSuite = cipherSuite;
	}

	public byte[] GetSessionId()
	{
		return _sessionId;
	}

	public byte[] GetMasterSecret()
	{
		return _masterSecret;
	}

	public bool HasTicket()
	{
		return _ticketAgeOffset > 0L || _ticket.Length != 0;
	}

	public byte[] GetCertificate()
	{
		return _certificate;
	}

	public byte[] GetTicket()
	{
		return _ticket;
	}

	public long GetTicketAge()
	{
		// Elapsed time since creation plus the stored offset; created at 1000 and read at 4000
		// with an offset of 500 gives 3500.
		return (App.Core.Clock.Now2() - _createdTime + _ticketAgeOffset);
	}

	public int GetCipherSuite()
	{
		return _cipherSuite;
	}

	public void SetHost(string host)
	{
		_host = host;
	}

	public bool MatchesHost(string host)
	{
		return host != null && host.Equals(_host);
	}

	public string GetSessionIdHex()
	{
		return EncodeSessionId(_sessionId);
	}

	public bool IsValid()
	{
		// With a certificate, the lifetime is taken in seconds and scaled to milliseconds; a
		// lifetime of 7200 keeps the session valid for 7,200,000 ms after creation.
		if (_certificate.Length != 0)
		{
			return App.Core.Clock.Now2() < _createdTime + _lifetime * 1000L;
		}

		// Sessions cache timeout is max of 10 hours.
		if (_sessionId == null || _sessionId.Length == 0)
		{
			return false;
		}
		return App.Core.Clock.Now2() < _createdTime + MaxSessionLifetime;
	}

	public bool IsOlderThan(CachedSession other)
	{
		// A null counts as newer, so the first session scanned in SessionCache always becomes the
		// current oldest.
		if (other == null)
		{
			return true;
		}
		return _createdTime < other._createdTime;
	}

	public static string EncodeSessionId(byte[] sessionId)
	{
		return StringUtil.GetString(DigestWriter.Encode(sessionId, true));
	}

	public bool MatchesSessionId(byte[] sessionId)
	{
		// Lengths are compared first so the loop index stays in range for both arrays.
		if (sessionId.Length != _sessionId.Length)
		{
			return false;
		}
		for (int i = 0; i < sessionId.Length; i++)
		{
			if (sessionId[i] != _sessionId[i])
			{
				return false;
			}
		}
		return true;
	}
}

}
