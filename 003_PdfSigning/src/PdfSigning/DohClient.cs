/*
 * Sends a DNS query over HTTP in one of three request styles chosen by the config, then hands the
 * response body back to the config, keyed by remote host and port. SetOpen applies the config's
 * flow limit and resets the per-endpoint buffers. WriteAsyncBytes builds and issues the request,
 * then DeliverResponseAsync accumulates the body, forwards it and closes the connection. Status
 * and certificate callbacks go to the owner only when it implements IDocumentOperations.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

namespace PdfSigning
{
	class DohClient : HttpConnection, IAsyncFlags
	{
		private DnsQueryClient config;

		private IDocumentOperations owner;

		private bool active; // Active 

		/// <summary>
		/// Maps "host:port" strings to ByteBuffer instances; SetOpen replaces the whole table.
		/// </summary>
		private Hashtable bufferedPackets = new Hashtable(); // buffered packets

		public DohClient(object Owner, object Control, DnsQueryClient TheConfig)
			: base(null, Control)
		{
			SetModeEnabled(true);

			this.config = TheConfig;

			// Any other Owner leaves owner null, so every callback below does nothing.
			if (Owner is IDocumentOperations)
			{
				owner = (IDocumentOperations)Owner;
			}
		} // Create

		public bool IsOpen()
		{
			return this.active;
		} // Active

		public void SetOpen(bool value)
		{
			// Only opening an already open client throws; closing, or opening a closed one, passes
			// and resets the buffers.
			if (IsOpen() && value)
			{
				throw new PdfException(104, "Control is already Active.");
			}

			SetFlowLimit(this.config.GetFlowLimit());

			this.active = value;

			// reset buffered response array
			bufferedPackets = new Hashtable();
		} // Active

		public async Task WriteAsyncBytes(byte[] request)
		{
			// A null or empty request makes no HTTP call.
			if (request != null && request.Length > 0)
			{
				int packetlength = request.Length;

				if (this.config.GetDohMethod() == DohMethod.Post) // 0 httppost
				{
					this.SetRequestUrl(this.config.GetDohUrl());
					this.SetRequestBodyRange(request, 0, packetlength);
					this.SetUserAgent3("application/dns-message");
					this.SetUserAgent4("application/dns-message");
					await this.HandleRedirectAsync(2);// httppost
				} // post
				else if (this.config.GetDohMethod() == DohMethod.Get) // 1 httpget
				{
					// The request bytes are base64url-encoded and trailing '=' characters are
					// trimmed from the whole URL, so a 3-byte query gives 4 characters with no
					// padding.
					this.SetRequestUrl(StringUtil.TrimEnd(this.config.GetDohUrl() + "?dns=" + StringUtil.EncodeBase64Url(request), new char[] { '=' }));
					this.SetUserAgent4("application/dns-message");
					await this.HandleRedirectAsync(1);// httpget
				} // get
				else if (this.config.GetDohMethod() == DohMethod.Json) // 2 json
				{
					// The JSON style ignores the request bytes and builds the query from the
					// config's domain name and query type.
					string nvp = this.config.GetDohUrl() + "?name=" + this.config.GetDomainName() + "&ct=application/dns-json&do=false&cd=1&type=" + this.config.GetQueryType().ToString();
					this.SetRequestUrl(nvp);
					await this.HandleRedirectAsync(1);
				} // json

				// Runs for any method value, even one that matches none of the branches, and
				// delivers whatever body the connection currently holds.
				await this.DeliverResponseAsync(this.GetBodyBytes(), this.GetRemoteHost(), this.GetRemotePort());
			} // if request
		} // Send

		private async Task DeliverResponseAsync(byte[] buffer, string ipAddress, int port)
		{
			string key = ipAddress + ":" + port.ToString();

			// buffered tracking...
			ByteBuffer tempbuffer = null;
			if (!this.bufferedPackets.ContainsKey(key))
			{
				tempbuffer = new ByteBuffer();
				CoreUtilities.SyncSet(this.bufferedPackets, key, tempbuffer);
			}
			else
			{
				tempbuffer = (ByteBuffer)CoreUtilities.SyncGet(this.bufferedPackets, key);
			}
			tempbuffer.Append(buffer);

			await this.config.SendDataAsync(tempbuffer.ToArray(), ipAddress, port);

			try
			{
				// Closing with both flags false keeps bufferedPackets, and any PdfException from
				// it is swallowed.
				await this.CloseCoreAsync(false, false); // dont clear the buffered packets
			}
			catch (PdfException)
			{
				// multiple components might be accessing the same port at the same time
				// just ignore the message...
			}

			// Emptied after forwarding, so the next response for the same endpoint starts from no
			// bytes.
			tempbuffer.Clear();

		} // FireReceivePacket

		public override void OnStatusMessage(int port, string message)
		{
			if (owner != null)
			{
				owner.AddPage(port, message);
			}
		} // FireError

		public override void FireSSLStatus(string message)
		{
			if (owner != null)
			{
				owner.ImportForm(GetRemoteHost(), GetRemotePort(), message);
			}
		} // FireSSLStatus

		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer,
  string status, bool[] accept)
		{
			if (owner != null)
			{
				owner.ExportForm(GetRemoteHost(), GetRemotePort(), certEncoded, certSubject, certIssuer,
				status, accept);
			}
		} // FireSSLServerAuthentication

		public void Open()
		{
			base.Connect();
		}

		public async Task OpenAsync()
		{
			await ConnectCoreAsync();
		}

		new public async Task CloseAsync3()
		{
			await DisconnectCoreAsync();
		}

		[System.Diagnostics.DebuggerHidden]
		private Task ConnectCoreAsync()
		{
			return base.ConnectAsync();
		}

		[System.Diagnostics.DebuggerHidden]
		new private Task DisconnectCoreAsync()
		{
			return base.DisconnectAsync2();
		}
	} // DohClient
} // PdfSigning
