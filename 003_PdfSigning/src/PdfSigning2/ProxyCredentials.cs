/*
 * Holds the settings for one proxy (host, port, credentials, domain, proxy kind and authentication
 * type) and keeps a ready Authorization header value in step with the user name and password.
 * Static helpers read the current user's Internet Settings registry values, ask WinHTTP for a
 * URL's proxy on Windows, and decide whether a host bypasses the proxy. Clone returns a memberwise
 * copy.
 */
using System;

using System.Globalization;

using App.CertificateStorage;

namespace PdfSigning2
{
	internal class ProxyCredentials : CloneableBase {
		/// <summary>
		/// Numeric authentication codes; AuthTypeToString maps each one to the matching name below.
		/// </summary>
		public const int AuthBasic = 0;
		public const int AuthDigest = 1;
		public const int AuthProprietary = 2;
		public const int AuthNone = 3;
		public const int AuthNtlm = 4;
		public const int AuthNegotiate = 5;
		public const int AuthAutomatic = 6;

		public const string BasicName = "Basic";
		public const string DigestName = "Digest";
		public const string ProprietaryName = "Proprietary";
		public const string NoneName = "None";
		public const string NtlmName = "NTLM";
		public const string NegotiateName = "Negotiate";
		public const string AutomaticName = "Automatic";

		private int proxyKind;
		private int authType;
		private bool preAuthenticate;

		public string AuthorizationHeader = "";

		string password = "";
		int port = 80;
		string host = "";
		string userName = "";
		string domain = "";

		bool allowDefaultCredentials = true;

		public ProxyCredentials() {
		}

		public ProxyCredentials(string host, int port) :this(host, port, "", "", 0, false) {
		}

		public ProxyCredentials (string host, int port, string user, string password) : this (host, port, user, password, 0, false) {
		}

		/// <summary>
		/// authType is not set here and stays AuthBasic (0), so both credential setters rebuild a
		/// Basic header; SetUserName runs last, so the final header sees both values. The kind
		/// argument goes to proxyKind, not authType.
		/// </summary>
		public ProxyCredentials(string host, int port, string user, string password, int kind, bool preAuthenticate) {
			SetHost (host);
			SetPassword (password);
			SetPort (port);
			SetProxyKind (kind);
			SetUserName (user);
			SetPreAuthenticate(preAuthenticate);
		}

		public string GetAuthTypeName() {
			return AuthTypeToString(authType);
		}

		public int GetAuthType() {
			return authType;
		}

		public string GetAuthorization() {
			return AuthorizationHeader;
		}

		public string GetPassword() {
			return password;
		}

		public int GetPort() {
			return port;
		}

		public string GetHost() {
			return host;
		}

		public int GetProxyKind() {
			return proxyKind;
		}

		/// <summary>
		/// Only proxyKind 0 combined with automatic is changed: (0, true) returns 3, while (0,
		/// false) returns 0 and (2, true) returns 2.
		/// </summary>
		public int GetEffectiveProxyKind (bool automatic) {
			if (proxyKind == 0 && automatic) {
				return 3;
			}
			return proxyKind;
		}

		public string GetUserName() {
			return userName;
		}

		public bool GetPreAuthenticate() {
			return preAuthenticate;
		}

		/// <summary>
		/// Changing the type discards the header, and it stays empty until the next SetUserName or
		/// SetPassword; switching to AuthNone also wipes the user name and password. Setting the
		/// same type again changes nothing.
		/// </summary>
		public void SetAuthType(int type) {
			if (authType != type) {
				AuthorizationHeader = "";
				if (type == AuthNone) {
					userName = password = "";
				}
			}
			authType = type;
		}

		/// <summary>
		/// Null is stored as empty, and the type becomes AuthProprietary so the header is used as
		/// given; a later SetAuthType to another type clears it.
		/// </summary>
		public void SetAuthorization(string value) {
			AuthorizationHeader = value == null ? "" : value;
			authType = AuthProprietary;
		}

		public void SetPassword(string value) {
			password = StringHelper.NotNull (value);
			UpdateAuthorization ();
		}

		public void SetPort(int value) {
			port = value;
		}

		public void SetHost(string value) {
			host = value != null ? value : "";
		}

		public void SetProxyKind(int value) {
			proxyKind = value;
		}

		public void SetUserName(string value) {
			userName = StringHelper.NotNull (value);
			UpdateAuthorization ();
		}

		public void SetAllowDefaultCredentials(bool value) {
			allowDefaultCredentials = value;
		}

		public bool GetAllowDefaultCredentials() {
			return allowDefaultCredentials;
		}

		public void SetDomain(string value) {
			domain = value;
		}

		public string GetDomain() {
			return domain;
		}

		public void SetPreAuthenticate(bool value) {
			preAuthenticate = value;
		}

		/// <summary>
		/// Codes outside 0 to 6 give an empty string.
		/// </summary>
		public static string AuthTypeToString(int type) {
			switch (type) {
			case 0:
				return BasicName;
			case 1:
				return DigestName;
			case 2:
				return ProprietaryName;
			case 3:
				return NoneName;
			case 4:
				return NtlmName;
			case 5:
				return NegotiateName;
			case 6:
				return AutomaticName;
			}
			return "";
		}

		/// <summary>
		/// On other platforms returns an empty string and leaves result untouched.
		/// </summary>
		public static string ResolveProxyUrl (string url, TextBuilder result) {
			if (PdfConstants.IsWindows()) {
				return WinHttpNative.GetProxyForUrl (url, result);
			}
			return "";
		}

		/// <summary>
		/// Only the registry string "1" counts as enabled; read errors give false unless
		/// throwOnError is set, in which case they are rethrown as an EngineException with code 0.
		/// </summary>
		public static bool ReadProxyEnabled(bool throwOnError) {
			try {
				return RegistryHelper.ReadUserRegistryValue ("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyEnable").Equals ("1");
			} catch (Exception ex) {
				if (throwOnError) {
					throw new EngineException (0, EngineException.GetMessage (ex));
				}
			}
			return false;
		}

		public static string ReadProxyServer(bool throwOnError) {
			try {
				return RegistryHelper.ReadUserRegistryValue ("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer");
			} catch (Exception ex) {
				if (throwOnError) {
					throw new EngineException (0, EngineException.GetMessage (ex));
				}
			}
			return "";
		}

		/// <summary>
		/// Any failure reading the registry is treated as not bypassed.
		/// </summary>
		public static bool IsBypassedByRegistry (string hostName, int hostPort, string scheme) {
			try {
				return MatchesBypassList(RegistryHelper.ReadUserRegistryValue ("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyOverride"), hostName, hostPort, scheme);
			} catch (Exception) {
				return false;
			}
		}

		public static bool MatchesBypassList (string list, string hostName, int hostPort, string scheme) {
			try {
				if (list==null || list.Trim().Length == 0) {
					return false;
				}
				string[] entries = list.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i<entries.Length; i++) {
					entries[i] = entries[i].Trim().ToLower(CultureInfo.InvariantCulture);
				}
				if (entries.Length == 0) {
					return false;
				}

				if (scheme != null && scheme.Trim().Length > 0) {
					scheme = scheme.Trim().ToLower(CultureInfo.InvariantCulture);
					if (!scheme.EndsWith("://", StringComparison.Ordinal)) {
						scheme = scheme + "://";
					}
					for (int i = 0; i<entries.Length; i++) {
						if (entries[i].Equals(scheme)) {
							return true;
						}
					}
				}

				if (hostPort > 0) {
					for (int i = 0; i<entries.Length; i++) {
						if (entries[i].Equals(hostPort.ToString())) {
							return true;
						}
					}
				}

				if (hostName != null && hostName.Trim().Length > 0) {
					hostName = hostName.Trim().ToLower(CultureInfo.InvariantCulture);
					for (int i = 0; i<entries.Length; i++) {
						if (entries[i].ToLower(CultureInfo.InvariantCulture).Equals(hostName)) {
							return true;
						}
						// Consumes the pattern segment by segment. For example, with
						// "*.corp.local" and host "a.corp.local", the leading stars are stripped,
						// ".corp.local" is found at index 1 so rest becomes ".corp.local", and the
						// final star-free segment must equal rest exactly, which here matches.
						if (entries[i].Contains("*")) {
							bool matched = false;
							string rest = hostName;
							string pattern = entries[i];
							while (rest.Length > 0 && pattern.Length > 0) {
								if (pattern.Equals("*")) {
									matched = true;
									break;
								}
								if (pattern[0] == '*') {
									while (pattern.Length > 0 && pattern[0] == '*') {
										pattern = StringHelper.SubstringFrom(pattern, 1);
									}
									if (pattern.Length == 0) {
										matched = true;
										break;
									}
									int star = pattern.IndexOf("*", StringComparison.Ordinal);
									string part = star < 0 ? pattern : StringHelper.Substring(pattern, 0, star);

									int found = rest.IndexOf(part, StringComparison.Ordinal);
									if (found < 0) {
										break;
									}
									rest = StringHelper.SubstringFrom(rest, found);
								} else {
									int star = pattern.IndexOf("*", StringComparison.Ordinal);
									if (star < 0) {
										matched = pattern.Equals(rest);
										break;
									}
									if (StringHelper.Substring(rest, 0, star).Equals(StringHelper.Substring(pattern, 0, star)) == false) {
										break;
									}
									rest = StringHelper.SubstringFrom(rest, star);
									pattern = StringHelper.SubstringFrom(pattern, star);
								}
							}
							if (matched) {
								return true;
							}
						}
					}
				}
				return false;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Called after the user name or password changes; for AuthBasic it rebuilds the header
		/// from "user:password" through StringHelper.Encode, and for other types only the
		/// empty-credentials check touches it.
		/// </summary>
		void UpdateAuthorization() {
			if (userName.Length == 0 || password.Length == 0) {
				AuthorizationHeader = "";
			}

			switch (authType) {
			case AuthBasic:
				AuthorizationHeader = "Basic " + StringHelper.Encode (1, userName + ":" + password);
				break;
			}
		}
		
		public override object Clone() {
			return base.MemberwiseClone();
		}
	}
}
