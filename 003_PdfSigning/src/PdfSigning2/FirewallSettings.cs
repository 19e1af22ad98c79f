/*
 * Holds proxy or firewall connection settings: host, port, type, user credentials, bypass list,
 * tag and keep-alive, with string setters turning null into an empty string. The connected flag
 * set through SetConnected locks the connection-defining setters, which then throw EngineException
 * with code 211. Changing the user or password rebuilds the authorization string from both.
 * Equals9 and GetHashCode3 cover every field except the connected and proxy-enabled flags.
 */
using System;

namespace PdfSigning2
{
	internal class FirewallSettings : CloneableBase
	{

		//constants
		public const int FirewallErrorCode = 211; // invalid setting base

		/// <summary>
		/// SetFirewallType accepts any int without checking it against these constants; only 0 and
		/// 1 get special handling, in the port default.
		/// </summary>
		public const int FirewallTypeNone = 0;
		public const int FirewallTypeHttp = 1;
		public const int FirewallTypeSocks4 = 2;
		public const int FirewallTypeSocks5 = 3;
		public const int FirewallTypeSocks4a = 4;
		public const int FirewallTypeTunnel = 5;
		public const int FirewallTypeSsl = 8;
		public const int FirewallTypeAuth = 11;
		public const int FirewallTypeCustom = 10;
		public const int FirewallTypeIpv6 = 7;

		//private fields
		private bool _connected = false;
		private int _port = 0;
		private int _firewallType = 0;
		private bool _autoDetect = false;
		private bool _proxyEnabled = false;
		private string _authorization = "";
		private string _host = "";
		private string _password = "";
		private string _user = "";
		private string _bypassList = "";
		private string _tag = "";
		private bool _keepAlive = true;

		//exported constructors
		public FirewallSettings() {

		}

		/// <summary>
		/// SetPort runs before SetFirewallType, so an explicit nonzero port is kept and only port 0
		/// picks up the type's default; the password and user setters each rebuild the
		/// authorization, and the second call leaves the final value.
		/// </summary>
		public FirewallSettings(string host, string password, int port, int firewallType, string user) {
			SetHost(host);
			SetPassword(password);
			SetPort(port);
			SetFirewallType(firewallType);
			SetUser(user);
		}
		//accessors
		public string GetAuthorization() {
			return _authorization;
		}
		public string GetHost() {
			return _host;
		}
		public string GetPassword() {
			return _password;
		}
		public int GetPort() {
			return _port;
		}
		public int GetFirewallType() {
			return _firewallType;
		}
		public string GetUser() {
			return _user;
		}
		public bool IsConnected() {
			return _connected;
		}
		public bool GetAutoDetect() {
			return _autoDetect;
		}
		public bool IsProxyEnabled() {
			return _proxyEnabled;
		}
		public string GetBypassList() {
			return _bypassList;
		}
		public string GetTag() {
			return _tag;
		}

		//mutators

		public void SetAuthorization(string value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall Authorization while connected.");
			}
			// A value set here is replaced as soon as SetUser or SetPassword is called afterwards.
			_authorization = value != null ? value : "";
		}

		public void SetHost(string value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall Host while connected.");
			}
			_host = value != null ? value : "";
		}

		public void SetPassword(string value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall Password while connected.");
			}
			_password = value != null ? value : "";
			UpdateAuthorization ();
		}

		public void SetPort(int value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall Port while connected.");
			}
			_port = value;
		}

		public void SetFirewallType(int value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall Type while connected.");
			}
			_firewallType = value;
			// The default applies only while the port is still 0 and the type is nonzero, so a
			// later type change keeps an already chosen port: type 1 then type 3 leaves port 80.
			if (_port == 0 && value != 0)
			{
				// Worked example: port 0 with type 1 gives 80; port 0 with type 3 gives 1080.
				_port = value == 1 ?80 : 1080;
			}
		}

		public void SetUser(string value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall User while connected.");
			}
			_user = value != null ? value : "";
			UpdateAuthorization ();
		}

		public void SetAutoDetect(bool value) {
			if (_connected)
				{
				throw new EngineException (FirewallSettings.FirewallErrorCode , "Cannot change Firewall AutoDetect while connected.");
			}
			_autoDetect = value;
		}

		/// <summary>
		/// Proxy-enabled, bypass list, tag and keep-alive are not locked by the connected flag and
		/// may change at any time.
		/// </summary>
		public void SetProxyEnabled(bool value) {
			_proxyEnabled = value;
		}

		public void SetBypassList(string value) {
			_bypassList = value != null ? value : "";
		}

		public void SetTag(string value) {
			_tag = value != null ? value : "";
		}

		private void UpdateAuthorization() {
			// With no user and no password there is nothing to encode, so the authorization is
			// cleared instead of encoding a bare ":".
			if (_user.Length == 0 && _password.Length == 0) {
				_authorization = "";
				return;
			}
			//32767 is maximum size, but we are well beneath this
			CopyContext encoder = new CopyContext (null , new object ());
			encoder.SetFormat (1);
			encoder.SetLineLength (65535);
			encoder.SetInput (StringHelper.GetBytes (_user + ":" + _password));

			try {
				encoder.Encode ();
			} catch (EngineException) {
				//will ignore
				//this shouldn't happen if we're setting the correct values
			}

			// The output is read even when Encode threw, because that exception is swallowed
			// above.
			_authorization = StringHelper.GetAsciiString (encoder.GetOutput ());

		} //end method

		public bool GetKeepAlive() {
			return _keepAlive;
		}

		public void SetKeepAlive(bool value) {
			_keepAlive = value;
		}

		/// <summary>
		/// This flag is the lock for the guarded setters; it is itself never guarded.
		/// </summary>
		public void SetConnected(bool value) {
			_connected = value;
		}

		/// <summary>
		/// Two settings with different connected or proxy-enabled flags still compare equal, since
		/// neither flag is checked.
		/// </summary>
		public override bool Equals9(object value) {
			if ((object)this == value)
			{
				return true;
			}
			if (! (value is FirewallSettings))
			{
				return false;
			}

			FirewallSettings other = (FirewallSettings)value;

			//if any attribute doesn't match, they're not equal
			return _authorization.Equals (other._authorization) &&
			_host.Equals (other._host) &&
			_password.Equals (other._password) &&
			_user.Equals (other._user) &&
			_bypassList.Equals (other._bypassList) &&
			_tag.Equals (other._tag) &&
			_autoDetect == other._autoDetect &&
			_port == other._port &&
			_firewallType == other._firewallType &&
			_keepAlive == other._keepAlive;
		} // end method

		/// <summary>
		/// Hashes exactly the fields Equals9 compares, so equal settings produce equal hashes.
		/// </summary>
		public override int GetHashCode3() {
			//xor is fine for primitives
			return _authorization.GetHashCode () ^ _host.GetHashCode () ^ _password.GetHashCode () ^ _user.GetHashCode () ^ _bypassList.GetHashCode () ^ _tag.GetHashCode () ^ _autoDetect.GetHashCode () ^ _port.GetHashCode () ^ _firewallType.GetHashCode () ^ _keepAlive.GetHashCode ();
		} //end method

	}//end class
}// end namespace
