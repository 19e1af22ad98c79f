using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public {
	/// <summary>
	/// Every member of this class forwards its arguments unchanged to CertStoreHelper and adds no
	/// checks, so null handles and empty buffers reach the native layer as given.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class CertLib {
        /// <summary>
        /// Acquires SSPI credentials for a TLS connection.
        /// </summary>
        public static SecHandle AcquireCredentials(int enabledProtocols,bool clientMode,bool authenticateClients,bool useDefaultCredentials,int cipherStrength,string enabledCipherSuites,string provider,IntPtr certificate,SecHandle credentials) {
            // The credentials handle is passed in and a SecHandle is returned; callers should keep
            // the returned handle rather than assume the argument was filled in place.
            return CertStoreHelper.AcquireCredentials(enabledProtocols,clientMode,authenticateClients,useDefaultCredentials,cipherStrength,enabledCipherSuites,provider,certificate,credentials);
        }

        /// <summary>
        /// Adds a certificate context to store.
        /// </summary>
        public static void AddCertificateToStore(IntPtr hCertStore, IntPtr cert, int flags) {
            CertStoreHelper.AddCertificateToStore(hCertStore,cert,flags);
        }

        /// <summary>
        /// Creates a certificate context from an encoded certificate and adds it to a certificate store.
        /// </summary>
        public static void AddEncodedCertToStore(IntPtr hCertStore, byte[] certBuff, int flags, ref IntPtr cert) {
            CertStoreHelper.AddEncodedCertificateToStore(hCertStore,certBuff,flags,ref cert);
        }

        /// <summary>
        /// Deletes all of the certificates in a certificate store.
        /// </summary>
        public static void DeleteCertificatesFromStore(IntPtr hCertStore) {
            // Despite the name, this forwards to DeleteKeyContainers, so the effect is whatever
            // that helper does for the store's certificates.
            CertStoreHelper.DeleteKeyContainers(hCertStore);
        }

        /// <summary>
        /// Finds a certificate in a certificate store.
        /// </summary>
        public static IntPtr FindCert(IntPtr hCertStore, string subject, byte[] encoded) {
            // Same as the four-argument overload with preferPrivateKey set to false.
            return CertStoreHelper.FindCertificate(hCertStore,subject,encoded,false);
        }

        /// <summary>
        /// Finds a certificate in a certificate store.
        /// </summary>
        public static IntPtr FindCert(IntPtr hCertStore, string subject, byte[] encoded, bool preferPrivateKey) {
            // When preferPrivateKey is true, the helper is asked to favour a certificate that has
            // a private key; subject and encoded are passed through unchanged.
            return CertStoreHelper.FindCertificate(hCertStore,subject,encoded,preferPrivateKey);
        }

        /// <summary>
        /// Finds a certificate in a certificate store by thumbprint.
        /// </summary>
        public static IntPtr FindCertThumbprint(IntPtr hCertStore, byte[] thumbprint) {
            return CertStoreHelper.FindCertificateByThumbprint(hCertStore,thumbprint);
        }

        /// <summary>
        /// Finds an issuer certificate in a certificate store.
        /// </summary>
        public static IntPtr FindCertIssuer(IntPtr hCertStore, string issuer, string serialNumber) {
            return CertStoreHelper.FindIssuerCertificate(hCertStore,issuer,serialNumber);
        }

        /// <summary>
        /// Gets the subjects of the certificate chain.
        /// </summary>
        public static ArrayList GetChainSubjects(IntPtr storeCertificate) {
            return CertStoreHelper.GetChainSubjects(storeCertificate);
        }

        /// <summary>
        /// Gets the DER encoded certificate.
        /// </summary>
        public static byte[] GetDEREncoded(IntPtr cert) {
            return CertStoreHelper.GetDerEncoded(cert);
        }

        /// <summary>
        /// Gets the certificate effective date.
        /// </summary>
        public static string GetEffectiveDate(IntPtr cert) {
            return CertStoreHelper.GetEffectiveDate(cert);
        }

        /// <summary>
        /// Gets the certificate expiration date.
        /// </summary>
        public static string GetExpirationDate(IntPtr cert) {
            return CertStoreHelper.GetExpirationDate(cert);
        }

        /// <summary>
        /// Gets the certificate's number of extensions.
        /// </summary>
        public static int GetExtensionCount(IntPtr cert) {
            return CertStoreHelper.GetExtensionCount(cert);
        }

        /// <summary>
        /// Gets the certificate extension OID.
        /// </summary>
        public static string GetExtensionOid(IntPtr extension) {
            return CertStoreHelper.GetExtensionOid(extension);
        }

        /// <summary>
        /// Gets the certificate extension value.
        /// </summary>
        public static byte[] GetExtensionValue(IntPtr extension) {
            return CertStoreHelper.GetExtensionValue(extension);
        }

        /// <summary>
        /// Gets the certificate extension critical flag.
        /// </summary>
        public static bool GetExtensionCritical(IntPtr extension) {
            return CertStoreHelper.IsExtensionCritical(extension);
        }

        /// <summary>
        /// Gets the certificate issuer.
        /// </summary>
        public static string GetIssuer(IntPtr cert) {
            return CertStoreHelper.GetIssuer(cert);
        }

        /// <summary>
        /// Gets the certificate ASN encoded issuer.
        /// </summary>
        public static byte[] GetIssuerAsn(IntPtr cert) {
            return CertStoreHelper.GetIssuerAsn(cert);
        }

        /// <summary>
        /// Gets the next extension for a certificate.
        /// </summary>
        public static IntPtr GetNextExtension(IntPtr cert, IntPtr extension) {
            // The extension argument is the current position in the walk; the returned pointer is
            // passed back in to get the one after it.
            return CertStoreHelper.GetNextExtension(cert,extension);
        }

        /// <summary>
        /// Gets the public key algorithm parameter buffer.
        /// </summary>
        public static byte[] GetParamBuff(CERT_PUBLIC_KEY_INFO spki) {
            return CertStoreHelper.GetParameterBytes(spki);
        }

        /// <summary>
        /// Gets the private key container of a certificate.
        /// </summary>
        public static string GetPrivateKeyContainer(IntPtr storeCertificate) {
            return CertStoreHelper.GetPrivateKeyContainer(storeCertificate);
        }

        /// <summary>
        /// Gets the public key length.
        /// </summary>
        public static int GetPublicKeyLength(IntPtr cert) {
            return CertStoreHelper.GetPublicKeyLength(cert);
        }

        /// <summary>
        /// Gets the certificate public key algorithm.
        /// </summary>
        public static string GetPublicKeyAlgorithm(IntPtr cert) {
            return CertStoreHelper.GetPublicKeyAlgorithm(cert);
        }
        
        /// <summary>
        /// Returns the public key bytes from the subject public key info, alongside GetParamBuff
        /// which returns the algorithm parameters.
        /// </summary>
        public static byte[] GetPublicKeyBlob(CERT_PUBLIC_KEY_INFO spki) {
            return CertStoreHelper.GetPublicKeyBytes(spki);
        }

        /// <summary>
        /// Gets the certificate signature algorithm.
        /// </summary>
        public static string GetSignatureAlgorithm(IntPtr cert) {
            return CertStoreHelper.GetSignatureAlgorithm(cert);
        }

        /// <summary>
        /// Gets the serial number of a certificate as a hexadecimal number string.
        /// </summary>
        public static string GetSerialNumber(IntPtr cert) {
            return CertStoreHelper.GetSerialNumber(cert);
        }

        /// <summary>
        /// Gets the certificate subject.
        /// </summary>
        public static string GetSubject(IntPtr cert) {
            return CertStoreHelper.GetSubject(cert);
        }

        /// <summary>
        /// Gets the certificate ASN encoded subject.
        /// </summary>
        public static byte[] GetSubjectAsn(IntPtr cert) {
            return CertStoreHelper.GetSubjectAsn(cert);
        }

        /// <summary>
        /// Gets the certificate subject public key information.
        /// </summary>
        public static CERT_PUBLIC_KEY_INFO GetSubjectPublicKeyInfo(IntPtr cert) {
            return CertStoreHelper.GetSubjectPublicKeyInfo(cert);
        }

        /// <summary>
        /// Gets the certificate version.
        /// </summary>
        public static string GetVersion(IntPtr cert) {
            return CertStoreHelper.GetVersion(cert);
        }

        /// <summary>
        /// Opens a certificate store using a PFX store.
        /// </summary>
        public static IntPtr OpenPFXStore(byte[] pfxStore, string password, bool persistPFXKey) {
            // The persistPFXKey flag is passed through to decide whether imported keys are kept
            // after the store is closed.
            return CertStoreHelper.OpenPfxStore(pfxStore,password,persistPFXKey);
        }

        /// <summary>
        /// Opens a certificate store using a PFX store and import flags.
        /// </summary>
        public static IntPtr OpenPFXStore(byte[] pfxStore, string password, uint pfxImportFlags) {
            // This overload hands raw import flags to the helper instead of the persistPFXKey
            // switch.
            return CertStoreHelper.OpenPfxStoreWithFlags(pfxStore,password,pfxImportFlags);
        }

        /// <summary>
        /// Opens a certificate store using a PFX CRYPT_BLOB struct.
        /// </summary>
        public static IntPtr OpenPFXStore(CRYPT_BLOB pfxBlob, string password) {
            return CertStoreHelper.OpenBlobStore(pfxBlob,password);
        }
		
        /// <summary>
        /// Opens a certificate store using a PFX store.
        /// </summary>
        public static IntPtr OpenPFXStore(byte[] pfxBlob, string password) {
            // Same as OpenPFXStore(pfxStore, password, true), so keys from this overload are
            // always opened with persistence on.
            return CertStoreHelper.OpenPfxStore(pfxBlob,password,true);
        }
        /// <summary>
        /// Opens a certificate store using an in-memory P7B store.
        /// </summary>
        public static IntPtr OpenP7BCertStore(byte[] store) {
            return CertStoreHelper.OpenP7bStore(store);
        }
       
        /// <summary>
        /// Translates int algorithm OIDs into readable names, descriptions of "Certificate Algorithm Functions" can be found here: http://msdn.microsoft.com/en-us/library/aa376210(v=vs.85).aspx
        /// </summary>
        public static string TransAlg(string lpszAlgOid) {
            return CertStoreHelper.OidToAlgorithmName(lpszAlgOid);
        }

        /// <summary>
        /// Get certificate friendly name.
        /// </summary>
        public static string GetFriendlyName(IntPtr cert) {
            return CertStoreHelper.GetFriendlyName(cert);
        }

        /// <summary>
        /// Maps the cipher suite name to the cipher ID.
        /// </summary>
        public static bool TransCipherName(string cipherSuiteName, ref uint cipherID) {
            // Returns false when the name has no mapping; cipherID is written only through the
            // helper.
            return CertStoreHelper.TryGetCryptAlgorithmId(cipherSuiteName,ref cipherID);
        }

        /// <summary>
        /// Imports a CNG key blob
        /// </summary>
        public static void CngImportKey(string keyName, byte[] pbData, uint dwFlags, int keyType, string pszProviderName, string pszBlobType, string TPMMigrationPassword) {
            // pbData.Length is read here, so a null pbData throws NullReferenceException before
            // the native call.
            CertStoreHelper.ImportCngKey(keyName,pbData,pbData.Length,dwFlags,keyType,pszProviderName,pszBlobType,TPMMigrationPassword);
        }

        /// <summary>
        /// Exports a CNG key blob
        /// </summary>
        public static byte[] CngExportKey(string keyName, string pszProviderName, string pszBlobType, string TPMMigrationPassword) {
            return CertStoreHelper.ExportCngKey(keyName,pszProviderName,pszBlobType,TPMMigrationPassword);
        }

        /// <summary>
        /// Deletes a CNG key
        /// </summary>
        public static void CngDeleteKey(string keyName, uint dwFlags, string pszProviderName) {
            CertStoreHelper.DeleteCngKey(keyName,dwFlags,pszProviderName);
        }

        /// <summary>
        /// opens a CNG storage provider
        /// </summary>
        public static IntPtr CngOpenStorageProvider(string pszProviderName) {
            return CertStoreHelper.OpenStorageProvider(pszProviderName);
        }

        /// <summary>
        /// Enumerates the keys on a storage provider
        /// </summary>
        public static bool CngEnumKeys(IntPtr provider, ref IntPtr enumState, uint dwFlags, ref string keyName, ref string keyAlg, ref int keyLen, ref int keySpec) {
            // enumState carries the position between calls; pass the same variable back each time
            // to continue the enumeration.
            return CertStoreHelper.EnumerateCngKeys(provider,ref enumState,dwFlags,ref keyName,ref keyAlg,ref keyLen,ref keySpec);
        }

        /// <summary>
        /// Closes a CNG storage provider
        /// </summary>
        public static void CngCloseStorageProvider(IntPtr prov) {
            // The provider handle from CngOpenStorageProvider is released through the general
            // crypt-object free routine.
            CertStoreHelper.FreeCryptObject(prov);
        }

        /// <summary>
        /// Checks to see if a CNG key exists
        /// </summary>
        public static bool CngKeyExists(string keyName, string pszProviderName) {
            return CertStoreHelper.CngKeyExists(keyName,pszProviderName);
        }
	}
}
