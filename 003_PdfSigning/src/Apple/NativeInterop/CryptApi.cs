using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// CryptoAPI certificate calls (crypt32.dll) used by the certificate store helpers. Failures
	/// set the thread's last error, read through QosNativeMethods.GetLastErrorCode.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static unsafe class CryptApi {
		private const string Crypt32Library = "crypt32.dll";

		/// <summary>
		/// CryptExportPublicKeyInfo: the public key of the key pair keySpec in provider, written as a
		/// CERT_PUBLIC_KEY_INFO followed by the data it points to.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CryptExportPublicKeyInfo", SetLastError = true)]
		internal static extern bool CryptExportPublicKeyInfo(IntPtr provider, int keySpec, int certEncodingType, CERT_PUBLIC_KEY_INFO* info, ref int infoLength);

		[DllImport(Crypt32Library, EntryPoint = "CryptSignAndEncodeCertificate", SetLastError = true)]
		private static extern bool CryptSignAndEncodeCertificate(IntPtr provider, int keySpec, int certEncodingType, IntPtr structType, void* structInfo, CRYPT_ALGORITHM_IDENTIFIER* signatureAlgorithm, IntPtr hashAuxInfo, byte* encoded, ref int encodedLength);

		/// <summary>
		/// CryptSignAndEncodeCertificate; structType is one of the predefined structure ids (2 for
		/// X509_CERT_TO_BE_SIGNED, 4 for X509_CERT_REQUEST_TO_BE_SIGNED), which the library takes in
		/// place of a name pointer.
		/// </summary>
		internal static bool SignAndEncodeCertificate(IntPtr provider, int keySpec, int certEncodingType, int structType, void* structInfo, CRYPT_ALGORITHM_IDENTIFIER* signatureAlgorithm, IntPtr hashAuxInfo, byte* encoded, ref int encodedLength) {
			return CryptSignAndEncodeCertificate(provider, keySpec, certEncodingType, new IntPtr(structType), structInfo, signatureAlgorithm, hashAuxInfo, encoded, ref encodedLength);
		}

		/// <summary>
		/// CertAddCertificateContextToStore; storeContext may be null when the added copy is not
		/// wanted.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CertAddCertificateContextToStore", SetLastError = true)]
		internal static extern bool CertAddCertificateContextToStore(IntPtr certStore, CERT_CONTEXT* certContext, int addDisposition, CERT_CONTEXT** storeContext);

		/// <summary>
		/// CertFindCertificateInStore: the next certificate after previous (null to start) that
		/// matches findType; the previous context is freed by the call.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CertFindCertificateInStore", SetLastError = true)]
		internal static extern CERT_CONTEXT* FindCertificateInStore(IntPtr certStore, int certEncodingType, int findFlags, int findType, IntPtr findPara, CERT_CONTEXT* previous);

		/// <summary>
		/// CertGetCertificateContextProperty with a caller-provided buffer.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CertGetCertificateContextProperty", SetLastError = true)]
		internal static extern bool GetCertificateContextProperty(CERT_CONTEXT* certContext, int propId, void* data, ref int dataLength);

		/// <summary>
		/// CertDeleteCertificateFromStore; the context is freed whatever the result.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CertDeleteCertificateFromStore", SetLastError = true)]
		internal static extern bool CertDeleteCertificateFromStore(CERT_CONTEXT* certContext);

		/// <summary>
		/// PFXImportCertStore: opens the PKCS #12 blob as a temporary store, importing its keys with
		/// the given flags.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "PFXImportCertStore", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr PFXImportCertStore(CRYPT_BLOB* pfx, string password, uint flags);

		[DllImport(Crypt32Library, EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern int CertNameToStr(int certEncodingType, IntPtr name, int strType, char[] text, int textLength);

		[DllImport(Crypt32Library, EntryPoint = "CertGetPublicKeyLength", SetLastError = true)]
		internal static extern int CertGetPublicKeyLength(int certEncodingType, IntPtr publicKey);

		[DllImport(Crypt32Library, EntryPoint = "CertEnumCertificatesInStore", SetLastError = true)]
		internal static extern IntPtr CertEnumCertificatesInStore(IntPtr certStore, IntPtr previous);

		[DllImport(Crypt32Library, EntryPoint = "CertFindCertificateInStore", SetLastError = true)]
		internal static extern IntPtr CertFindCertificateInStore(IntPtr certStore, int certEncodingType, int findFlags, int findType, void* findPara, IntPtr previous);

		[DllImport(Crypt32Library, EntryPoint = "CertDuplicateCertificateContext")]
		internal static extern IntPtr CertDuplicateCertificateContext(IntPtr certContext);

		[DllImport(Crypt32Library, EntryPoint = "CertFreeCertificateContext")]
		internal static extern bool CertFreeCertificateContext(IntPtr certContext);

		[DllImport(Crypt32Library, EntryPoint = "CertAddEncodedCertificateToStore", SetLastError = true)]
		internal static extern bool CertAddEncodedCertificateToStore(IntPtr certStore, int certEncodingType, byte[] encoded, int encodedLength, int addDisposition, out IntPtr certContext);

		[DllImport(Crypt32Library, EntryPoint = "CertGetCertificateContextProperty", SetLastError = true)]
		internal static extern bool CertGetCertificateContextProperty(IntPtr certContext, int propId, byte[] data, ref int dataLength);

		[DllImport(Crypt32Library, EntryPoint = "CertSetCertificateContextProperty", SetLastError = true)]
		internal static extern bool CertSetCertificateContextProperty(IntPtr certContext, int propId, int flags, void* data);

		/// <summary>
		/// CertOpenStore with a predefined provider id (5 for CERT_STORE_PROV_PKCS7) and a blob.
		/// </summary>
		[DllImport(Crypt32Library, EntryPoint = "CertOpenStore", SetLastError = true)]
		internal static extern IntPtr CertOpenStore(IntPtr storeProvider, int encodingType, IntPtr provider, int flags, CRYPT_BLOB* parameter);

		[DllImport(Crypt32Library, EntryPoint = "CertGetCertificateChain", SetLastError = true)]
		internal static extern bool CertGetCertificateChain(IntPtr chainEngine, IntPtr certContext, IntPtr time, IntPtr additionalStore, void* chainPara, int flags, IntPtr reserved, out IntPtr chainContext);

		[DllImport(Crypt32Library, EntryPoint = "CertVerifyCertificateChainPolicy", SetLastError = true)]
		internal static extern bool CertVerifyCertificateChainPolicy(IntPtr policyOid, IntPtr chainContext, void* policyPara, ref CERT_CHAIN_POLICY_STATUS policyStatus);

		[DllImport(Crypt32Library, EntryPoint = "PFXExportCertStoreEx", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool PFXExportCertStoreEx(IntPtr certStore, CRYPT_BLOB* pfx, string password, IntPtr reserved, uint flags);
	}
}
