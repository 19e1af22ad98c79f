using System;
using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A class for communication with the CertMgr library.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class CertMgrLib
	{
		/// <summary>
		/// Sets the algorithm object identifer into the CERT_INFO structure.
		/// </summary>
		/// <param name="szOID">The byte array containing the ASN.1 encoded OID.</param>
		/// <param name="certInfo">The CERT_INFO object passed by reference.</param>
		public static void SetCertInfoSignatureAlg(byte[] szOID, ref CERT_INFO certInfo) {
			// szOID must already be ASN.1 encoded; certInfo is updated in place.
			CertEncodingHelper.SetSignatureAlgorithmObjId(szOID,ref certInfo);
		}

		/// <summary>
		/// Exports an object's public key into a CERT_PUBLIC_KEY_INFO structure.
		/// </summary>
		/// <param name="cbPKInfo">The count of bytes required to hold the public key information.</param>
		/// <param name="hCryptProv">A handle to the cryptographic service provider.</param>
		/// <param name="dwKeyType">The object type.</param>
		/// <param name="certPubKeyInfo">A CERT_PUBLIC_KEY_INFO structure allocated by the caller.</param>
		public static void CryptExportPublicKeyInfo(int cbPKInfo, IntPtr hCryptProv, int dwKeyType, ref CERT_PUBLIC_KEY_INFO certPubKeyInfo) {
			// cbPKInfo is the byte count needed for the public key information and is passed
			// through with the structure the caller allocated.
			CertEncodingHelper.ExportPublicKeyInfo(cbPKInfo,hCryptProv,dwKeyType,ref certPubKeyInfo);
		}

		/// <summary>
		/// Sets the container into a cryptographic service provider, or sets it into a cryptographic service provider type.
		/// </summary>
		/// <param name="container">The name of the container.</param>
		/// <param name="CSP">The name of the CSP.</param>
		/// <param name="flags">The flags that modify the behavior of the function.</param>
		/// <param name="keyType">The type of key container.</param>
		/// <param name="pcc">A pointer to a CertLib.X509Certificate certificate.</param>
		public static void CertSetCertificateContextProperty(string container, string CSP, uint flags, int keyType, IntPtr pcc) {
			// This overload has no provider type and calls CreateSmimeCryptContext, while the
			// overload with provType calls SetKeyProviderInfo.
			CertEncodingHelper.CreateSmimeCryptContext(container,CSP,flags,keyType,pcc);
		}

		/// <summary>
		/// Sets the container into a cryptographic service provider, or sets it into a cryptographic service provider type.
		/// </summary>
		/// <param name="container">The name of the container.</param>
		/// <param name="CSP">The name of the CSP.</param>
		/// <param name="flags">The flags that modify the behavior of the function.</param>
		/// <param name="keyType">The type of key container.</param>
		/// <param name="provType">The type of key container.</param>
		/// <param name="pcc">A pointer to a certificate context.</param>
		public static void CertSetCertificateContextProperty(string container, string CSP, uint flags, int keyType, uint provType, IntPtr pcc) {
			CertEncodingHelper.SetKeyProviderInfo(container,CSP,flags,keyType,provType,pcc);
		}
		
		/// <summary>
		/// Create and sign an encoded X509 certificate, writes the encoded certificate to byref certBuf.
		/// </summary>
		/// <param name="provider">A handle to the cryptographic service provider.</param>
		/// <param name="keyType">The object type.</param>
		/// <param name="certInfo">A CERT_INFO object.</param>
		/// <param name="sigAlg">A CRYPT_ALGORITHM_IDENTIFIER structure that identifies the signature algorithm to be used.</param>
		/// <param name="certBuf">A buffer that receives the encoded certificate.</param>
		/// <param name="dwCertLen">Contains the length of the buffer on input, and the length of certBuf on output.</param>
		public static void CryptSignAndEncodeCertificate(IntPtr provider, int keyType, CERT_INFO certInfo, CRYPT_ALGORITHM_IDENTIFIER sigAlg, byte[] certBuf, ref int dwCertLen) {
			// dwCertLen holds the certBuf size on input and the encoded length on output, so check
			// it before reading certBuf.
			CertEncodingHelper.EncodeCertificate(provider,keyType,certInfo,sigAlg,certBuf,ref dwCertLen);
		}

		/// <summary>
		/// Gets the signature algorithm of a certificate.
		/// </summary>
		/// <param name="pcc">A pointer to a certificate context.</param>
		public static CRYPT_ALGORITHM_IDENTIFIER GetSignatureAlgorithm(IntPtr pcc) {
			return CertEncodingHelper.GetSignatureAlgorithm(pcc);
		}

		/// <summary>
		/// Gets the issuer CRYPT_BLOB out of the specified certificate context.
		/// </summary>
		/// <param name="pcc">A pointer to a certificate context.</param>
		public static CRYPT_BLOB GetIssuerBlob(IntPtr pcc) {
			return CertEncodingHelper.GetIssuerBlob(pcc);
		}
		
        /// <summary>
        /// Create and sign a certificate signing request (CSR), writes the encoded request to byref certBuf.
        /// </summary>
		/// <param name="provider">A handle to the cryptographic service provider.</param>
		/// <param name="keyType">The object type.</param>
		/// <param name="szOID">Asn.1 encoded signature algorithm OID.</param>
		/// <param name="CertReqInfo">CERT_REQUEST_INFO information.</param>
		/// <param name="certBuf">Receives the encoded request.</param>
		/// <param name="cbCSR">Contains the length of the buffer on input, and the length of certBuf on output.</param>
		public static void CryptSignAndEncodeCertificate(IntPtr provider, int keyType, byte[] szOID, CERT_REQUEST_INFO CertReqInfo, byte[] certBuf, ref int cbCSR) {
			// The request overload without alt names and object ID passes null for both.
			CertMgrLib.CryptSignAndEncodeCertificate(provider,keyType,szOID,CertReqInfo,certBuf,null,null,ref cbCSR);
		}

		/// <summary>
		/// Create and sign a certificate signing request (CSR), writes the encoded request to byref certBuf.
		/// </summary>
		/// <param name="provider">A handle to the cryptographic service provider.</param>
		/// <param name="keyType">A DWORD that specifies the type of the cryptographic key pair used in the conversion.</param>
		/// <param name="szOID">Asn.1 encoded signature algorithm OID.</param>
		/// <param name="CertReqInfo">CERT_REQUEST_INFO information.</param>
		/// <param name="certBuf">Receives the encoded request.</param>
		/// <param name="altNames">alt names (base64 encoded objects)</param>
		/// <param name="objID">objID (base64 encoded object)</param>
		/// <param name="cbCSR">Contains the length of the buffer on input, and the length of certBuf on output.</param>
		public static void CryptSignAndEncodeCertificate(IntPtr provider, int keyType, byte[] szOID, CERT_REQUEST_INFO CertReqInfo, byte[] certBuf, byte[] altNames, byte[] objID, ref int cbCSR) {
			CertEncodingHelper.EncodeCertificateRequest(provider,keyType,szOID,CertReqInfo,certBuf,altNames,objID,ref cbCSR);
		}
		
		/// <summary>
		/// Writes the certs from the store into a pfx blob that is passed back as the return value
		/// </summary>
		/// <param name="pubKeyLen">The length of the public key.</param>
		/// <param name="hCertStore">The handle to the certificate store.</param>
		/// <param name="blob">The blob that the store will be written to.</param>
		/// <param name="password">The password used to encrypt the PFX.</param>
		/// <param name="flags">Any flags that will be set.</param>
		public static byte[] GetPFXExportCertStore(int pubKeyLen, IntPtr hCertStore, CRYPT_BLOB blob, string password, uint flags) {
			// The blob and pubKeyLen are passed through with the store; the PFX bytes come back as
			// the return value.
			return CertEncodingHelper.ExportPfx(pubKeyLen,hCertStore,blob,password,flags);
		}

		/// <summary>
		/// Gets an empty CERT_REQUEST_INFO with a passed in subject public key info.
		/// </summary>
		/// <param name="toBeSigned">A CERT_PUBLIC_KEY_INFO blob as a byte array.</param>
		public static CERT_REQUEST_INFO SetCSR(byte[] toBeSigned) {
			return CertEncodingHelper.ParseCertRequestInfo(toBeSigned);
		}

		/// <summary>
		/// Retrieves a certificate chain context.
		/// </summary>
		/// <param name="pcc">A pointer to a certificate context (the issuer).</param>
		public static IntPtr GetChainContext(IntPtr pcc) {
			// Same as GetChainContext(pcc, 0).
			return CertEncodingHelper.GetChainContext(pcc,0);
		}

		/// <summary>
		/// Retrieves a certificate chain context.
		/// </summary>
		/// <param name="pcc">A pointer to a certificate context (the issuer).</param>
		/// <param name="flags">Any flags that will be set.</param>
		public static IntPtr GetChainContext(IntPtr pcc, int flags) {
			return CertEncodingHelper.GetChainContext(pcc,flags);
		}

		/// <summary>
		/// Returns the first chain in a chain context.
		/// </summary>
		/// <param name="pChainContext">A pointer to a chain context structure.</param>
		public static IntPtr GetChain(IntPtr pChainContext) {
			return CertEncodingHelper.GetFirstChain(pChainContext);
		}

		/// <summary>
		/// Retrieves the count of the number of chains in a chain context.
		/// </summary>
		/// <param name="pChainContext">A pointer to a chain context structure.</param>
		public static int GetChainCount(IntPtr pChainContext) {
			return CertEncodingHelper.GetChainCount(pChainContext);
		}

		/// <summary>
		/// Returns the next chain in a chain context.
		/// </summary>
		/// <param name="chain">A handle to the current chain.</param>
		public static IntPtr GetNextChain(IntPtr chain) {
			// Moves from one chain to the next; call GetChainCount first so the walk does not go
			// past the last chain.
			return CertEncodingHelper.AdvanceOverRecordA(chain);
		}
		
		/// <summary>
		/// Returns the first chain element in a chain.
		/// </summary>
		/// <param name="pChain">A pointer to a chain structure.</param>
		public static IntPtr GetChainElem(IntPtr pChain) {
			return CertEncodingHelper.GetFirstChainElement(pChain);
		}
		
		/// <summary>
		/// Retrieves the count of the number of elements in a chain.
		/// </summary>
		/// <param name="pChain">A pointer to a chain structure.</param>
		public static int GetChainElemCount(IntPtr pChain) {
			return CertEncodingHelper.GetChainElementCount(pChain);
		}

		/// <summary>
		/// Retrieves the certificate context for a chain element.
		/// </summary>
		/// <param name="pElem">A pointer to a chain element.</param>
		public static IntPtr GetCertContext(IntPtr pElem) {
			return CertEncodingHelper.GetElementCertificate(pElem);
		}

		/// <summary>
		/// Returns the next chain element in a chain.
		/// </summary>
		/// <param name="elem">A handle to the current chain element.</param>
		public static IntPtr GetNextChainElem(IntPtr elem) {
			// Moves from one element to the next; limit the walk to GetChainElemCount elements.
			return CertEncodingHelper.AdvanceOverRecordB(elem);
		}

		/// <summary>
		/// Returns the trust status of the supplied chain context.
		/// </summary>
		/// <param name="pChainContext">A pointer to a chain context structure.</param>
		public static CERT_TRUST_STATUS GetTrustStatus(IntPtr pChainContext) {
			return CertEncodingHelper.GetTrustStatus(pChainContext);
		}

		/// <summary>
		/// Gets the certificate info from the passed in handle.
		/// </summary>
		/// <param name="cert">A pointer to a certificate context.</param>
		public static IntPtr GetCertInfo(IntPtr cert) {
			return CertEncodingHelper.GetCertInfo(cert);
		}
	}
}
