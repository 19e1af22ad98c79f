using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The SSPI functions of secur32.dll. Each returns the SECURITY_STATUS: 0 for success, the
	/// SEC_I_ codes (positive) to go on, negative values for errors. A null SecHandle is passed as a
	/// null handle pointer; a handle the provider fills in must be an instance.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal unsafe class SecurityBase
	{
		private const string Secur32Library = "secur32.dll";

		[DllImport(Secur32Library, EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode)]
		internal static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, [In, Out] SecHandle credential, ref ulong expiry);

		[DllImport(Secur32Library, EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode)]
		internal static extern int InitializeSecurityContext(SecHandle credential, SecHandle context, string targetName, uint contextRequirements, int reserved1, int targetDataRep, SecBufferDesc* input, int reserved2, [In, Out] SecHandle newContext, SecBufferDesc* output, ref uint contextAttributes, ref ulong expiry);

		[DllImport(Secur32Library, EntryPoint = "AcceptSecurityContext")]
		internal static extern int AcceptSecurityContext(SecHandle credential, SecHandle context, SecBufferDesc* input, uint contextRequirements, uint targetDataRep, [In, Out] SecHandle newContext, SecBufferDesc* output, ref uint contextAttributes, ref ulong expiry);

		/// <summary>
		/// QueryContextAttributesW: buffer receives the structure that attribute names.
		/// </summary>
		[DllImport(Secur32Library, EntryPoint = "QueryContextAttributesW")]
		internal static extern int QueryContextAttributes(SecHandle context, uint attribute, void* buffer);

		[DllImport(Secur32Library, EntryPoint = "QueryCredentialsAttributesW")]
		internal static extern int QueryCredentialsAttributes(SecHandle credential, uint attribute, void* buffer);

		[DllImport(Secur32Library, EntryPoint = "EncryptMessage")]
		internal static extern int EncryptMessage(SecHandle context, uint qualityOfProtection, SecBufferDesc* message, uint sequenceNumber);

		[DllImport(Secur32Library, EntryPoint = "DecryptMessage")]
		internal static extern int DecryptMessage(SecHandle context, SecBufferDesc* message, uint sequenceNumber, ref uint qualityOfProtection);

		[DllImport(Secur32Library, EntryPoint = "ApplyControlToken")]
		internal static extern int ApplyControlToken(SecHandle context, ref SecBufferDesc input);

		[DllImport(Secur32Library, EntryPoint = "DeleteSecurityContext")]
		internal static extern int DeleteSecurityContext(SecHandle context);

		[DllImport(Secur32Library, EntryPoint = "FreeCredentialsHandle")]
		internal static extern int FreeCredentialsHandle(SecHandle credential);

		/// <summary>
		/// Frees a buffer that the provider allocated (ISC_REQ_ALLOCATE_MEMORY output, attribute
		/// data).
		/// </summary>
		[DllImport(Secur32Library, EntryPoint = "FreeContextBuffer")]
		internal static extern int FreeContextBuffer(void* buffer);
	}
} // end of namespace nsoftware.Sys.Internal.Public
