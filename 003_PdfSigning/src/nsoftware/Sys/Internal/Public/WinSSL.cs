using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The Windows security calls of the TLS and key-container code: SSPI (secur32.dll), CryptoAPI
	/// (advapi32.dll, crypt32.dll) and CNG key storage (ncrypt.dll). The calls handed on as delegates
	/// are fields bound to their native functions; the library is loaded at the first call.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static unsafe class WinSSL
	{
		private const string Secur32Library = "secur32.dll";
		private const string Advapi32Library = "advapi32.dll";
		private const string Crypt32Library = "crypt32.dll";
		private const string NCryptLibrary = "ncrypt.dll";

		internal delegate int ApplyControlTokenFunction(SecHandle context, ref SecBufferDesc input);
		internal delegate int EncryptMessageFunction(SecHandle context, uint qualityOfProtection, SecBufferDesc* message, uint sequenceNumber);
		internal delegate int DecryptMessageFunction(SecHandle context, SecBufferDesc* message, uint sequenceNumber, uint* qualityOfProtection);
		internal delegate int DeleteSecurityContextFunction(SecHandle context);
		internal delegate bool CryptAcquireContextFunction(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);
		internal delegate bool CryptGetParamFunction(IntPtr handle, uint param, byte[] data, ref int dataLength, uint flags);
		internal delegate bool CryptReleaseContextFunction(IntPtr provider, uint flags);
		internal delegate bool CryptGetUserKeyFunction(IntPtr provider, int keySpec, ref IntPtr key);
		internal delegate bool CryptGenKeyFunction(IntPtr provider, int algorithmId, uint flags, ref IntPtr key);
		internal delegate bool CryptImportKeyFunction(IntPtr provider, byte[] data, int dataLength, IntPtr publicKey, uint flags, ref IntPtr key);
		internal delegate int NCryptSetPropertyFunction(IntPtr handle, string property, byte[] data, int dataLength, uint flags);
		internal delegate int NCryptExportKeyFunction(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int resultLength, int flags);

		/// <summary>
		/// PFN_CERT_ENUM_SYSTEM_STORE: called once per system store; systemStore points to the store
		/// name. Returning false stops the enumeration.
		/// </summary>
		internal delegate bool StoreEnumCallbackDelegate(IntPtr systemStore, uint flags, IntPtr storeInfo, IntPtr reserved, IntPtr argument);

		/// <summary>
		/// PFNCryptStreamOutputCallback of NCryptStreamOpenToProtect/Unprotect: receives each piece
		/// of output; final is set with the last piece.
		/// </summary>
		internal delegate int PFNCryptStreamOutputCallbackDelegate(IntPtr callbackContext, IntPtr data, IntPtr dataLength, [MarshalAs(UnmanagedType.Bool)] bool final);

		internal static readonly ApplyControlTokenFunction ApplyControlToken = NativeApplyControlToken;
		internal static readonly EncryptMessageFunction EncryptMessage = NativeEncryptMessage;
		internal static readonly DecryptMessageFunction DecryptMessage = NativeDecryptMessage;
		internal static readonly DeleteSecurityContextFunction DeleteSecurityContext = NativeDeleteSecurityContext;
		internal static readonly CryptAcquireContextFunction CryptAcquireContext = NativeCryptAcquireContext;
		internal static readonly CryptGetParamFunction CryptGetKeyParam = NativeCryptGetKeyParam;
		internal static readonly CryptGetParamFunction CryptGetProvParam = NativeCryptGetProvParam;
		internal static readonly CryptReleaseContextFunction CryptReleaseContext = NativeCryptReleaseContext;
		internal static readonly CryptGetUserKeyFunction CryptGetUserKey = NativeCryptGetUserKey;
		internal static readonly CryptGenKeyFunction CryptGenKey = NativeCryptGenKey;
		internal static readonly CryptImportKeyFunction CryptImportKey = NativeCryptImportKey;
		internal static readonly NCryptSetPropertyFunction NCryptSetProperty = NativeNCryptSetProperty;
		internal static readonly NCryptExportKeyFunction NCryptExportKey = NativeNCryptExportKey;

		[DllImport(Secur32Library, EntryPoint = "ApplyControlToken")]
		private static extern int NativeApplyControlToken(SecHandle context, ref SecBufferDesc input);

		[DllImport(Secur32Library, EntryPoint = "EncryptMessage")]
		private static extern int NativeEncryptMessage(SecHandle context, uint qualityOfProtection, SecBufferDesc* message, uint sequenceNumber);

		[DllImport(Secur32Library, EntryPoint = "DecryptMessage")]
		private static extern int NativeDecryptMessage(SecHandle context, SecBufferDesc* message, uint sequenceNumber, uint* qualityOfProtection);

		[DllImport(Secur32Library, EntryPoint = "DeleteSecurityContext")]
		private static extern int NativeDeleteSecurityContext(SecHandle context);

		[DllImport(Advapi32Library, EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool NativeCryptAcquireContext(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

		[DllImport(Advapi32Library, EntryPoint = "CryptGetKeyParam", SetLastError = true)]
		private static extern bool NativeCryptGetKeyParam(IntPtr key, uint param, byte[] data, ref int dataLength, uint flags);

		[DllImport(Advapi32Library, EntryPoint = "CryptGetProvParam", SetLastError = true)]
		private static extern bool NativeCryptGetProvParam(IntPtr provider, uint param, byte[] data, ref int dataLength, uint flags);

		[DllImport(Advapi32Library, EntryPoint = "CryptReleaseContext", SetLastError = true)]
		private static extern bool NativeCryptReleaseContext(IntPtr provider, uint flags);

		[DllImport(Advapi32Library, EntryPoint = "CryptGetUserKey", SetLastError = true)]
		private static extern bool NativeCryptGetUserKey(IntPtr provider, int keySpec, ref IntPtr key);

		/// <summary>CryptDestroyKey: releases a CryptoAPI key handle.</summary>
		[DllImport(Advapi32Library, EntryPoint = "CryptDestroyKey", SetLastError = true)]
		internal static extern bool CryptDestroyKey(IntPtr key);

		[DllImport(Advapi32Library, EntryPoint = "CryptGenKey", SetLastError = true)]
		private static extern bool NativeCryptGenKey(IntPtr provider, int algorithmId, uint flags, ref IntPtr key);

		[DllImport(Advapi32Library, EntryPoint = "CryptImportKey", SetLastError = true)]
		private static extern bool NativeCryptImportKey(IntPtr provider, byte[] data, int dataLength, IntPtr publicKey, uint flags, ref IntPtr key);

		[DllImport(NCryptLibrary, EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
		private static extern int NativeNCryptSetProperty(IntPtr handle, string property, byte[] data, int dataLength, uint flags);

		[DllImport(NCryptLibrary, EntryPoint = "NCryptExportKey", CharSet = CharSet.Unicode)]
		private static extern int NativeNCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int resultLength, int flags);

		[DllImport(Crypt32Library, EntryPoint = "CertCreateCertificateContext", SetLastError = true)]
		internal static extern IntPtr CertCreateCertificateContext(int certEncodingType, byte[] encoded, int encodedLength);

		[DllImport(Crypt32Library, EntryPoint = "CertOpenStore", SetLastError = true)]
		private static extern IntPtr NativeCertOpenStore(IntPtr storeProvider, int encodingType, IntPtr provider, int flags, [MarshalAs(UnmanagedType.LPWStr)] string parameter);

		/// <summary>
		/// CertOpenStore with one of the predefined store providers (10 for CERT_STORE_PROV_SYSTEM_W),
		/// which the library takes in place of a name pointer; flags carry the store location.
		/// </summary>
		internal static IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr provider, int flags, string parameter)
		{
			return NativeCertOpenStore(new IntPtr(storeProvider), encodingType, provider, flags, parameter);
		}

		[DllImport(Crypt32Library, EntryPoint = "CertEnumSystemStore", SetLastError = true)]
		internal static extern bool CertEnumSystemStore(int flags, IntPtr systemStoreLocationPara, IntPtr argument, StoreEnumCallbackDelegate callback);

		[DllImport(Crypt32Library, EntryPoint = "CertFreeCertificateChain")]
		internal static extern void CertFreeCertificateChain(IntPtr chainContext);

		[DllImport(Crypt32Library, EntryPoint = "CertGetCertificateContextProperty", SetLastError = true)]
		internal static extern bool CertGetCertificateContextProperty(IntPtr certContext, int propId, IntPtr data, ref int dataLength);

		[DllImport(Crypt32Library, EntryPoint = "CertFindCertificateInStore", SetLastError = true)]
		internal static extern IntPtr CertFindCertificateInStore(IntPtr certStore, int certEncodingType, int findFlags, int findType, IntPtr findPara, IntPtr previous);

		[DllImport(Crypt32Library, EntryPoint = "CertDeleteCertificateFromStore", SetLastError = true)]
		internal static extern bool CertDeleteCertificateFromStore(IntPtr certContext);

		[DllImport(Crypt32Library, EntryPoint = "CryptDecodeObject", SetLastError = true)]
		private static extern bool NativeCryptDecodeObject(int certEncodingType, IntPtr structType, byte[] encoded, int encodedLength, int flags, byte[] structInfo, ref int structInfoLength);

		/// <summary>
		/// CryptDecodeObject with one of the predefined structure ids (4 for
		/// X509_CERT_REQUEST_TO_BE_SIGNED).
		/// </summary>
		internal static bool CryptDecodeObject(int certEncodingType, int structType, byte[] encoded, int encodedLength, int flags, byte[] structInfo, ref int structInfoLength)
		{
			return NativeCryptDecodeObject(certEncodingType, new IntPtr(structType), encoded, encodedLength, flags, structInfo, ref structInfoLength);
		}

		[DllImport(Crypt32Library, EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true)]
		internal static extern bool CryptAcquireCertificatePrivateKey(IntPtr certContext, uint flags, ref IntPtr keyProvider, ref int keySpec, ref bool callerFreeProvider);

		[DllImport(Crypt32Library, EntryPoint = "CryptFindOIDInfo")]
		private static extern IntPtr CryptFindOIDInfo(uint keyType, byte[] key, int groupId);

		/// <summary>
		/// Looks up CRYPT_OID_INFO. With keyType 1 (key is a null-terminated OID) the display name is
		/// returned; with any other key type the OID. An unknown key gives "".
		/// </summary>
		internal static string CryptFindOIDInfoReturnString(uint keyType, byte[] key, int groupId)
		{
			IntPtr info = CryptFindOIDInfo(keyType, key, groupId);
			if (info == IntPtr.Zero)
			{
				return "";
			}
			// CRYPT_OID_INFO: cbSize, then the OID (ANSI) and the name (UTF-16) pointers.
			IntPtr oid = Marshal.ReadIntPtr(info, IntPtr.Size);
			IntPtr name = Marshal.ReadIntPtr(info, 2 * IntPtr.Size);
			string text = keyType == 1 ? Marshal.PtrToStringUni(name) : Marshal.PtrToStringAnsi(oid);
			return text == null ? "" : text;
		}

		[DllImport(NCryptLibrary, EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
		private static extern uint NativeNCryptOpenStorageProvider(ref IntPtr provider, string providerName, uint flags);

		internal static uint NCryptOpenStorageProvider(ref IntPtr provider, string providerName)
		{
			return NativeNCryptOpenStorageProvider(ref provider, providerName, 0);
		}

		[DllImport(NCryptLibrary, EntryPoint = "NCryptFreeObject")]
		internal static extern uint NCryptFreeObject(IntPtr handle);
	}
} // end of namespace nsoftware.Sys.Internal.Public
