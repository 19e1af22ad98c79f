using System;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A class for communication with the system's NTLM implementation.
	/// </summary>
	internal class SystemNTLM
	{
		/// <summary>
		/// Frees the security package client credentials and context.
		/// </summary>
		/// <param name="credentials">The client credentials.</param>
		/// <param name="securityContext">The client context.</param>
		public static void FreeHandles(ref SecHandle credentials, ref SecHandle securityContext) {
			// Both handles are passed by ref so the helper can update the caller's copies.
			SspiHelper.ReleaseHandles(ref credentials,ref securityContext);
		}

		/// <summary>
		/// Gets an authentication token for a particular authorization mechanism.
		/// </summary>
		/// <param name="auth">The authorization mechanism to use.</param>
		/// <param name="remoteHost">The remote host to connect to.</param>
		/// <param name="userName">The user name for the authentication.</param>
		/// <param name="domainName">The domain name for the authentication.</param>
		/// <param name="password">The password for the authentication.</param>
		/// <param name="inputAuthenticationToken">Data sent in et previous step in the authentication process.</param>
		/// <param name="serverSide">A true/false value indicating whether the call is being made on the server or the client.</param>
		/// <param name="credentials">Holds handles to the server's credential information.</param>
		/// <param name="securityContext">Holds handles to the created NTLM context.</param>
		public static byte[] GetAuthenticationToken(string auth, string remoteHost, string userName, string domainName, string password, byte[] inputAuthenticationToken, bool serverSide, ref SecHandle credentials, ref SecHandle securityContext) {
			// This overload passes a null schannel context and extendedProtection false.
			SecHandle schannelContext = null;
			// schannelContext is a local, so any value written back to it is not seen by the
			// caller.
			return SystemNTLM.GetAuthenticationToken(auth,remoteHost,userName,domainName,password,inputAuthenticationToken,serverSide,ref credentials,ref securityContext,ref schannelContext,false);
		}

		/// <summary>
		/// Gets an authentication token for a particular authorization mechanism.
		/// </summary>
		/// <param name="auth">The authorization mechanism to use.</param>
		/// <param name="remoteHost">The remote host to connect to.</param>
		/// <param name="userName">The user name for the authentication.</param>
		/// <param name="domainName">The domain name for the authentication.</param>
		/// <param name="password">The password for the authentication.</param>
		/// <param name="inputAuthenticationToken">Data sent in et previous step in the authentication process.</param>
		/// <param name="serverSide">A true/false value indicating whether the call is being made on the server or the client.</param>
		/// <param name="credentials">Holds handles to the server's credential information.</param>
		/// <param name="securityContext">Holds handles to the created NTLM context.</param>
		/// <param name="schannelContext">The security context for the reestablished SSL context. The extendedProtection will be true if this value is not null.</param>
		/// <param name="extendedProtection">True if clients should send extended protections to the server.</param>
		public static byte[] GetAuthenticationToken(string auth, string remoteHost, string userName, string domainName, string password, byte[] inputAuthenticationToken, bool serverSide, ref SecHandle credentials, ref SecHandle securityContext, ref SecHandle schannelContext, bool extendedProtection) {
			// status is a local, so this overload discards the status result.
			int status = 0;
			// flags is 0 for this overload.
			return SystemNTLM.GetAuthenticationToken(auth,remoteHost,userName,domainName,password,inputAuthenticationToken,serverSide,ref credentials,ref securityContext,ref schannelContext,extendedProtection,0,ref status);
		}

		/// <summary>
		/// Gets an authentication token for a particular authorization mechanism.
		/// </summary>
		/// <param name="auth">The authorization mechanism to use.</param>
		/// <param name="remoteHost">The remote host to connect to.</param>
		/// <param name="userName">The user name for the authentication.</param>
		/// <param name="domainName">The domain name for the authentication.</param>
		/// <param name="password">The password for the authentication.</param>
		/// <param name="inputAuthenticationToken">Data sent in et previous step in the authentication process.</param>
		/// <param name="serverSide">A true/false value indicating whether the call is being made on the server or the client.</param>
		/// <param name="credentials">Holds handles to the server's credential information.</param>
		/// <param name="securityContext">Holds handles to the created NTLM context.</param>
		/// <param name="schannelContext">The security context for the reestablished SSL context. The extendedProtection will be true if this value is not null.</param>
		/// <param name="extendedProtection">True if clients should send extended protections to the server.</param>
		/// <param name="flags">Additional flags which might be used by different implementations.</param>
		public static byte[] GetAuthenticationToken(string auth, string remoteHost, string userName, string domainName, string password, byte[] inputAuthenticationToken, bool serverSide, ref SecHandle credentials, ref SecHandle securityContext, ref SecHandle schannelContext, bool extendedProtection, Int32 flags) {
			// This overload differs from the previous one only by forwarding flags; status is
			// still dropped.
			int status = 0;
			return SystemNTLM.GetAuthenticationToken(auth,remoteHost,userName,domainName,password,inputAuthenticationToken,serverSide,ref credentials,ref securityContext,ref schannelContext,extendedProtection,flags,ref status);
		}

		/// <summary>
		/// Gets an authentication token for a particular authorization mechanism.
		/// </summary>
		/// <param name="auth">The authorization mechanism to use.</param>
		/// <param name="remoteHost">The remote host to connect to.</param>
		/// <param name="userName">The user name for the authentication.</param>
		/// <param name="domainName">The domain name for the authentication.</param>
		/// <param name="password">The password for the authentication.</param>
		/// <param name="inputAuthenticationToken">Data sent in et previous step in the authentication process.</param>
		/// <param name="serverSide">A true/false value indicating whether the call is being made on the server or the client.</param>
		/// <param name="credentials">Holds handles to the server's credential information.</param>
		/// <param name="securityContext">Holds handles to the created NTLM context.</param>
		/// <param name="schannelContext">The security context for the reestablished SSL context. The extendedProtection will be true if this value is not null.</param>
		/// <param name="extendedProtection">True if clients should send extended protections to the server.</param>
		/// <param name="flags">Additional flags which might be used by different implementations.</param>
		/// <param name="status">The status.</param>
		public static byte[] GetAuthenticationToken(string auth, string remoteHost, string userName, string domainName, string password, byte[] inputAuthenticationToken, bool serverSide, ref SecHandle credentials, ref SecHandle securityContext, ref SecHandle schannelContext, bool extendedProtection, Int32 flags, ref int status) {
			// All the other overloads end here; credentials and securityContext carry state
			// between steps, so pass the same variables back on every round of the exchange.
			return SspiHelper.NegotiateToken(auth,remoteHost,userName,domainName,password,inputAuthenticationToken,serverSide,ref credentials,ref securityContext,ref schannelContext,extendedProtection,flags,ref status);
		}

		/// <summary>
		/// Decrypts a message.
		/// </summary>
		/// <param name="securityContext">The security context associated with the session on which the message is sent.</param>
		/// <param name="toDecrypt">The buffer holding the message data.</param>
		/// <param name="seqNum">The message sequence number.</param>
		/// <param name="signedOnly">True if the message was signed but not encrypted.</param>
		public static byte[] DecryptMessage(SecHandle securityContext, byte[] toDecrypt, int seqNum, ref bool signedOnly) {
			// signedOnly is set on output to say whether the message was only signed.
			return SspiHelper.DecryptData(securityContext,toDecrypt,seqNum,ref signedOnly);
		}

		/// <summary>
		/// Encrypts a message.
		/// </summary>
		/// <param name="securityContext">The security context associated with the session on which the message is sent.</param>
		/// <param name="signOnly">True if the message is to be signed but not encrypted.</param>
		/// <param name="toEncrypt">The buffer holding the message data.</param>
		/// <param name="seqNum">The message sequence number.</param>
		public static byte[] EncryptMessage(SecHandle securityContext, bool signOnly, byte[] toEncrypt, int seqNum) {
			// seqNum is passed through to the helper with each message.
			return SspiHelper.EncryptData(securityContext,signOnly,toEncrypt,seqNum);
		}

		/// <summary>
		/// Queries context attribute names.
		/// </summary>
		/// <param name="securityContext">The security context associated with the session on which the message is sent.</param>
		public static string QueryContextAttrNames(SecHandle securityContext) {
			return SspiHelper.GetContextName(securityContext);
		}

		/// <summary>
		/// Queries credentials attribute names.
		/// </summary>
		/// <param name="phCredential">Pointer to a buffer that receives the SecPkgCredentials_Names structure.</param>
		/// <returns> A string with the NTLM credentials, semi-colon delimited.</returns>
		public static string QueryCredentialsAttrNames(SecHandle phCredential) {
			return SspiHelper.GetCredentialName(phCredential);
		}

		/// <summary>
		/// Queries the session key for a session-based message.
		/// </summary>
		/// <param name="securityContext">The security context associated with the session on which the message is sent.</param>
		/// <returns> A byte array with the SessionKey.</returns>
		public static byte[] QuerySessionKey(SecHandle securityContext) {
			return SspiHelper.GetSessionKey(securityContext);
		}
		
		/// <summary>
		/// Queries the SPN for a kerberos negotiation.
		/// </summary>
		/// <param name="securityContext">The security context associated with the session on which the message is sent.</param>
		/// <returns> SPN for the kerberos negotiation.</returns>
		public static string QueryKerberosSPN(SecHandle securityContext) {
			// Returns the context string that the helper reads as Unicode.
			return SspiHelper.GetContextUnicodeString(securityContext);
		}
	}
}
