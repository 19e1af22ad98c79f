/*
 * Forwards the base channel's log callbacks to a DnsTransport host, with "[Kerberos]" prefixed to
 * each message and "Kerberos" as the source. Once Detach clears the host, later callbacks are
 * ignored.
 */
using System.Net.Sockets;

namespace PdfSigning2
{
	internal class KerberosLogger : ChannelHost
	{
		private DnsTransport _host;

		public KerberosLogger(object a, object b, DnsTransport host) : base(a, b)
		{
			_host = host;
		}

		public override void LogError(int code, string message, string source)
		{
			if (_host != null)
			{
				_host.OnLog(code, "[Kerberos] " + message, "Kerberos");
			}
		}

		public override void LogDirection(int direction, string description)
		{
			if (_host != null)
			{
				_host.OnLog(3, "[Kerberos] Direction: " + direction + ", Description: " + description, "Kerberos");
			}
		}

		public void Detach()
		{
			_host = null;
		}
	}
}
