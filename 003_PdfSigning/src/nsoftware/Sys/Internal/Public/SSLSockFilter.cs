using System;
using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A class for communication with SSLSockFilter.dll.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class SSLSockFilter
	{
		/// <summary>
		/// Performs an applyControlToken using the passed in security context and output buffers.
		/// </summary>
		/// <param name="OutBuffers">A SecBuffer object to be used as an output buffer.</param>
		/// <param name="SecurityContext">A SecHandle holding handles to a credential and a security context.  One of these must contain non-zero handles.</param>
		public static int ApplyControlToken(ref SecBuffer OutBuffers, ref SecHandle SecurityContext) {
			// The return value is an int status from the helper and is not turned into an
			// exception.
			return SchannelHandshake.ApplyRenegotiateToken(ref OutBuffers,ref SecurityContext);
		}

		/// <summary>
		/// Builds an encrypted TLS alert message that can be sent to the server to terminate the security context.
		/// </summary>
		/// <param name="OutBuffers">A SecBuffer object to be used as an output buffer.</param>
		/// <param name="credentials">A SecHandle holding handles to a credential.  One of this and SecurityContext must contain non-zero handles.</param>
		/// <param name="SecurityContext">A SecHandle holding handles to a credential and a security context.  One of these must contain non-zero handles.</param>
		/// <param name="dwSSPIFlags">Flags that modify operations on the secure channel.</param>
		/// <param name="serverSide">True if acting in the role of server in the TLS session.</param>
		/// <param name="isFatal">True if the alert is fatal.</param>
		/// <param name="alertNumber">The number of the alert being sent.</param>
		public static int BuildAlertMessage(ref SecBuffer OutBuffers, SecHandle credentials, SecHandle SecurityContext, uint dwSSPIFlags, bool serverSide, bool isFatal, uint alertNumber) {
			return SchannelHandshake.SendAlertToken(ref OutBuffers,credentials,SecurityContext,dwSSPIFlags,serverSide,isFatal,alertNumber);
		}

		/// <summary>
		/// Wraps the plaintext with the appropriate security token for the connection type, if security is being employed.
		/// </summary>
		/// <param name="OutBuffer">Receives the encrypted data.</param>
		/// <param name="HeaderSize">The size of the TLS header block available in the OutBuffer.</param>
		/// <param name="TrailerSize">The size of the TLS trailer block available in the OutBuffer.</param>
		/// <param name="toSend">The size of the plaintext data to be encrypted.</param>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		public static int Encrypt(byte[] OutBuffer, int HeaderSize, int TrailerSize, int toSend, SecHandle SecurityContext) {
			// OutBuffer needs room for HeaderSize + toSend + TrailerSize bytes, with the plaintext
			// starting at HeaderSize; e.g. 5 + 100 + 36 = 141 bytes.
			return SchannelHandshake.EncryptInPlace(OutBuffer,HeaderSize,TrailerSize,toSend,SecurityContext);
		}

		/// <summary>
		/// Performs a security handshake with the remote server.
		/// </summary>
		/// <param name="credentials">A SecHandle holding handles to a credential for which the security context will be initialized.</param>
		/// <param name="hostName">If provided, will force the call to verify the identity of the server certificate.</param>
		/// <param name="dwSSPIFlags">Flags that modify the options of security functions for schannel users.</param>
		/// <param name="dwSSPIOutFlags">Receives the implemented attributes in the security context output.</param>
		/// <param name="tsExpiry">Receives the expiration time of the security context (if the state was complete) in a format that the platform uses to represent time.</param>
		/// <param name="SecurityContext">The SecHandle for the current security context.</param>
		/// <param name="inBuffer">The inBuffer should contain a byte array of data received from the remote server to continue communication.</param>
		/// <param name="inBufferType">The buffer type of the data being passed for this handshake iteration.</param>
		/// <param name="OutBuffers">A SecBuffer object to be used as an output buffer.</param>
		public static int InitalizeSecurityContext(SecHandle credentials, string hostName, uint dwSSPIFlags, ref uint dwSSPIOutFlags, ref ulong tsExpiry, ref SecHandle SecurityContext, byte[] inBuffer, uint inBufferType, ref SecBuffer OutBuffers) {
			// Called once per handshake round; SecurityContext is ref so the context created on
			// the first call is reused on later ones.
			return SchannelHandshake.StepInitialize(credentials,hostName,dwSSPIFlags,ref dwSSPIOutFlags,ref tsExpiry,ref SecurityContext,inBuffer,inBufferType,ref OutBuffers);
		}

		/// <summary>
		/// Returns the pointer of the passed SecBuffer.
		/// </summary>
		/// <param name="buff">The buffer to get the pointer of.</param>
		public static IntPtr GetPVBuffer(SecBuffer buff) {
			return SchannelHandshake.GetBufferAddress(buff);
		}

		/// <summary>
		/// Frees the buffer allocated by InitializeSecurityContext, AcceptSecurityContext, or other SSPI calls that use package information to allocate an output or input buffer.
		/// </summary>
		/// <param name="buff">A SecBuffer that contains a pointer to the buffer to be freed.</param>
		public static void FreeContextBuffer(SecBuffer buff) {
			// Use this only for buffers the security package allocated, not for managed arrays.
			SchannelHandshake.FreeBufferMemory(buff);
		}

		/// <summary>
		/// Gets the encrypted buffer from the passed in encrypted buffer in array format.
		/// </summary>
		/// <param name="outBuffers">The encrypted buffer.</param>
		public static byte[] GetBuffer(SecBuffer outBuffers) {
			return SchannelHandshake.GetBufferBytes(outBuffers);
		}

		/// <summary>
		/// Performs a unified secure package operation which will do an Accept or Initialize depending on whether a client or server.
		/// </summary>
		/// <param name="InBuffer">If it is not null, it should contain a byte array of data received from the server.</param>
		/// <param name="Buffers">A placeholder for InBuffer for schannel users. On output, the pBuffers will contain the fields used by the security context.</param>
		/// <param name="dwSSPIFlags">Flags that modify operations on the secure channel.</param>
		/// <param name="credentials">A SecHandle holding handles to a credential.</param>
		/// <param name="serverSide">True if acting in the role of server in the TLS session.</param>
		/// <param name="InBufferFreeIndex">Buffer begin free pointer. This value is an input and output parameter. On output, this value points to the first free byte after the extra data returned. If this value is zero, all data was processed.</param>
		/// <param name="InBufferEncryptedIndex">Begin of the encrypted data. This value is an output parameter. If this value is zero, the server returned an alert.</param>
		/// <param name="OutBuffers">An output buffer for sending messages to the domain controller.</param>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="dwSSPIOutFlags">Receives the implemented attributes in the security context output.</param>
		/// <param name="tsExpiry">Receives the expiration time of the security context (if the state was complete) in a format that the platform uses to represent time.</param>
		public static int GetSecurityContext(byte[] InBuffer, SecBuffer[] Buffers, uint dwSSPIFlags, SecHandle credentials, bool serverSide, int InBufferFreeIndex, int InBufferEncryptedIndex, ref SecBuffer OutBuffers, ref SecHandle SecurityContext, ref uint dwSSPIOutFlags, ref ulong tsExpiry) {
			// The two indices are passed by value here, so their updated positions are obtained
			// afterwards with LocateData or SaveExtra.
			return SchannelHandshake.ProcessHandshakeStep(InBuffer,Buffers,dwSSPIFlags,credentials,serverSide,InBufferFreeIndex,InBufferEncryptedIndex,ref OutBuffers,ref SecurityContext,ref dwSSPIOutFlags,ref tsExpiry);
		}
		
		/// <summary>
		/// Saves extra data in the InBuffer array.
		/// </summary>
		/// <param name="InBuffer">The buffer with the bytes received from the server.</param>
		/// <param name="Buffers">Buffers returned from the secure package operation.</param>
		/// <param name="InBufferFreeIndex">The buffer begin free pointer. On input, it points to the first free byte in the given buffer; on output to the first free byte after the extra data.</param>
		public static void SaveExtra(byte[] InBuffer, SecBuffer[] Buffers, ref int InBufferFreeIndex) {
			// InBufferFreeIndex moves past any extra data that was kept, so later reads append
			// after it.
			SchannelHandshake.CopyExtraData(InBuffer,Buffers,ref InBufferFreeIndex);
		}

		/// <summary>
		/// Copies selected attributes of the specified security context.
		/// </summary>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="conInfo">The connection info object to get the data from the passed in security context.</param>
		public static int QueryContextAttributes(SecHandle SecurityContext, ref SecPkgContext_ConnectionInfo conInfo) {
			return SchannelHandshake.QueryConnectionInfo(SecurityContext,ref conInfo);
		}

		/// <summary>
		/// Copies selected attributes of the specified security context.
		/// </summary>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="sessInfo">The session info object to get data from the passed in security context.</param>
		public static int QueryContextAttributes(SecHandle SecurityContext, ref SecPkgContext_SessionInfo sessInfo) {
			return SchannelHandshake.QuerySessionInfo(SecurityContext,ref sessInfo);
		}

		/// <summary>
		/// Copies selected attributes of the specified security context.
		/// </summary>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="streamSizes">The stream sizes object to get data from the passed in security context.</param>
		public static int QueryContextAttributes(SecHandle SecurityContext, ref SecPkgContext_StreamSizes streamSizes) {
			return SchannelHandshake.QueryStreamSizes(SecurityContext,ref streamSizes);
		}

		/// <summary>
		/// Copies selected attributes of the specified security context.
		/// </summary>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="cert">PCCERT_CONTEXT structure that contains the certificate.</param>
		public static int QueryContextAttributes(SecHandle SecurityContext, ref IntPtr cert) {
			// cert receives a certificate context pointer from the remote side.
			return SchannelHandshake.QueryRemoteCertificate(SecurityContext,ref cert);
		}

		/// <summary>
		/// Verifies that a certificate chain complies with a specified policy.
		/// </summary>
		/// <param name="principal">The principal to verify.</param>
		/// <param name="pChainContext">A pointer to a chain context.</param>
		/// <param name="dwAuthType">AUTHTYPE_SERVER or AUTHTYPE_CLIENT.</param>
		/// <param name="PolicyStatus">The policy status.</param>
		public static bool VerifyCertificateChainPolicy(string principal, IntPtr pChainContext, uint dwAuthType, int sslSecurityFlags, ref CERT_CHAIN_POLICY_STATUS PolicyStatus) {
			// Returns whether the policy check succeeded; the details are written to PolicyStatus.
			return SchannelHandshake.VerifyChainPolicy(principal,pChainContext,dwAuthType,sslSecurityFlags,ref PolicyStatus);
		}

		/// <summary>
		/// Performs a security operation.
		/// </summary>
		/// <param name="Buffers">The buffers to decrypt.</param>
		/// <param name="SecurityContext">A SecHandle holding handles to a security context.</param>
		/// <param name="InBuffer">A placeholder for InBuffer for schannel callers.</param>
		/// <param name="InBufferEncryptedIndex">The offset to encryped data in the InBuffer.</param>
		/// <param name="InBufferFreeIndex">The buffer begin free pointer. On input, it points to the first free byte in the given buffer; on output to the first free byte after the extra data.</param>
		public static int DecryptData(SecBuffer[] Buffers, SecHandle SecurityContext, byte[] InBuffer, int InBufferEncryptedIndex, int InBufferFreeIndex) {
			// The indices are passed by value; call LocateData after this to get the updated
			// offsets.
			return SchannelHandshake.DecryptInPlace(Buffers,SecurityContext,InBuffer,InBufferEncryptedIndex,InBufferFreeIndex);
		}

		/// <summary>
		/// Gets the index of the encrypted data and the begin free pointer from the passed in buffers.
		/// </summary>
		/// <param name="InBuffer">The buffer containing the bytes received from the server.</param>
		/// <param name="Buffers">The buffers returned from the GetSecurityContex operations.</param>
		/// <param name="InBufferEncryptedIndex">The begin of the encrypted data.</param>
		/// <param name="InBufferFreeIndex">The buffer begin free pointer. On input, it points to the first free byte in the given buffer; on output to the first free byte after the extra data.</param>
		public static void LocateData(byte[] InBuffer, SecBuffer[] Buffers, ref int InBufferEncryptedIndex, ref int InBufferFreeIndex) {
			// Both indices are passed by ref and changed here, which is the way the offsets are
			// updated after a decrypt or handshake step.
			SchannelHandshake.CopyOutputBuffers(InBuffer,Buffers,ref InBufferEncryptedIndex,ref InBufferFreeIndex);
		}
	}
}
