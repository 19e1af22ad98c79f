using System;
using System.Collections;

namespace PdfSigning2
{
	/// <summary>
	/// Sends one DNS query over HTTPS per SetCheckData call and forwards the reply to the resolver.
	/// Error and certificate events go to the caller only when it implements IFormFieldSink.
	/// </summary>
	internal class DnsQueryChannel : DnsTransport, IPdfCheckState  					{

		private DnsResolver _resolver;

		//caller, not created here; only keep reference to it
		private IFormFieldSink _caller;

		private bool _active = false;

		private Hashtable _responses = new Hashtable();
		//outstanding requests, and respective response buffers
		//indexed by string of remoteHost:remotePort
		//for HTTP this will remain a singleton

		public DnsQueryChannel (object caller, object owner, DnsResolver resolver)
			 : base (null, owner) {
			SetSslEnabled(true);
			_resolver = resolver;
			// A caller of any other type is dropped, and the Fire methods below then do nothing.
			if (caller is IFormFieldSink)  										   {
				_caller = (IFormFieldSink)caller;
			}
		}

		public bool IsChecked() {
			return _active;
		}

		public void SetChecked(bool active) {
			// Only a second activation throws. Deactivating, or activating while inactive, goes
			// ahead.
			if (IsChecked() & active)
				throw new EngineException (104, "Control is already Active.");

			// Each call reloads the resolver's timeout and drops any buffered responses.
			SetTimeout (_resolver.GetTimeout ());
			_active = active;
			_responses = new Hashtable ();
		}

		public void SetCheckData(byte[] dnsMessage) {
			// Null or empty messages send nothing.
			if ((dnsMessage == null || dnsMessage.Length == 0))
				return;

			int length = dnsMessage.Length;
			// Any other method value sets no URL, body or method here, so the request reuses
			// whatever was set earlier.
			if (_resolver.GetDohMethod () == 0)
				//DNSProtocol.Standard
				{
				//connect by URI with POST method
				SetUrl (_resolver.GetDohUrl ());//Address
				SetPostData (dnsMessage, 0, length);//dnsMessage
				SetContentType ("application/dns-message");//contentType
				SetAccept ("application/dns-message");//accept
				SetHttpMethod (2);//method
			} else if (_resolver.GetDohMethod () == 1)
				//Google
				{
				//connect by URI with GET method
				string url = _resolver.GetDohUrl () + "?dns=" + StringHelper.EncodeBase64Url (dnsMessage);
				// Base64url padding is stripped from the end of the whole URL, which the dns
				// parameter ends.
				SetUrl (StringHelper.TrimEnd (url, new char[] {
					'='
				}));//sub dns value
				SetAccept ("application/dns-message");//accept
				SetHttpMethod (1);//method
			} else if (_resolver.GetDohMethod () == 2)
				//cloudflare
				{
				// looks like you're just supposed to send a GET to the URI in JSON form
				string jsonUrl = _resolver.GetDohUrl () + "?name=" + _resolver.GetQueryName2 () + "&ct=application/dns-json&do=false&cd=1&type=" + _resolver.GetQueryType ().ToString ();
				SetUrl (jsonUrl);
				SetHttpMethod (1); //type get so it is just sent all in the url
			}

			//connect
			HandleResponse (SendRequest (), GetRemoteHost (), GetRemotePort ());

		} // end SetCheckData


		private void HandleResponse(byte[] data, string host, int port) {

			//set up buffer
			string key = host + ":" + port.ToString ();//index
			// There is one buffer per host and port, for example key "host:443".
			ByteBuffer2 buffer = null;
			if (! _responses.ContainsKey (key)) {
				buffer = new ByteBuffer2 ();
				SystemUtilities.SetSynchronized (_responses, key, buffer);
			} else
			// return the whole buffer each time
			{
				buffer = (ByteBuffer2)SystemUtilities.GetSynchronized (_responses, key);
			}
			buffer.Append (data);

			//fire Response event with response
			_resolver.ForwardData (buffer.ToArray (), host, port);

			//close the connection, ignoring errors
			try {
				// Errors on close are swallowed so the buffer is still cleared.
				ChangeConnection (false, false);
			} catch (EngineException) {
				//ignore
			}
			// Clearing after forwarding means each forwarded array holds only this response.
			buffer.Clear ();

		} // end HandleResponse

		public override void FireError(int code , string description) {
			if (_caller != null) {
				_caller.SetFieldName (code, description);
			}
		}
		public override void FireSSLStatus(string message) {
			if (_caller != null) {
				_caller.ExportFieldData (GetRemoteHost (), GetRemotePort (), message);
			}
		}

		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (_caller != null) {
				_caller.ImportFieldData (GetRemoteHost (), GetRemotePort (), certEncoded, certSubject, certIssuer, status, accept);
			}
		}

		//accessors for base class methods
		public void ToggleChecked() {
			ResetTimeoutStart ();
		}
		public void ResetChecked() {
			Interrupt ();
		}
		public void ClearCheckData() {
			WaitForTimeout ();
		}

	}//end class
}//end namespace
