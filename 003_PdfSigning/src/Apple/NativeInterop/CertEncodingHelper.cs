namespace Apple.NativeInterop {
using System;
using nsoftware.Sys.Internal.Public;

internal partial class CertEncodingHelper {

	internal unsafe static void SetSignatureAlgorithmObjId(byte[] buff, ref CERT_INFO certInfo) {
        fixed (byte* pBuff = buff) {
			certInfo.SignatureAlgorithm.pszObjId = pBuff;
		}
	}

	/// <summary>
	/// Uses a char buffer of capacity elements as raw storage, so it holds 2 × capacity bytes. The
	/// native call writes the structure plus the data it points to. Only the structure is copied
	/// out, so its pointers refer into that buffer.
	/// </summary>
	internal unsafe static void ExportPublicKeyInfo(int capacity, IntPtr certContext, int hashTemp, ref CERT_PUBLIC_KEY_INFO pPublicKeyInfo) {
		char[] hunk = new char[capacity];
        fixed (char* pPublicKeyInfoHunk = hunk) {
			CERT_PUBLIC_KEY_INFO* pPublicKeyInfoP = (CERT_PUBLIC_KEY_INFO*)pPublicKeyInfoHunk;
			if (!CryptApi._zcD(certContext, hashTemp, 65537, pPublicKeyInfoP, ref capacity)) {
				// The error code is read but not included in the message.
				QosNativeMethods.GetLastErrorCode();
				throw new NSSystemException("Can't export public key.");
			}
			pPublicKeyInfo = *(CERT_PUBLIC_KEY_INFO*)pPublicKeyInfoHunk;
        }
    }
	
	/// <summary>
	/// Resolves the provider type from prefix, which may be updated by ref, and passes it on with
	/// the other arguments.
	/// </summary>
	internal static void CreateSmimeCryptContext(string certDN, string prefix, uint X509V3_signType, int keyNum, IntPtr hCertStore) {
		 _xSc(certDN, prefix, X509V3_signType, keyNum, SMIMECryptProv.GetProvType(ref prefix), hCertStore);
	}

	/// <summary>
	/// pvEncoded may be null to ask for the size only. pcbEncoded carries the buffer size in and
	/// the encoded length out.
	/// </summary>
	internal static unsafe void EncodeCertificate(IntPtr hCryptProv, int dwMsgAndCertEncodingType, CERT_INFO certInfo, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm, byte[] pvEncoded, ref int pcbEncoded) {
		fixed (byte* pvEncodedP = pvEncoded)  {
			if (!CryptApi._iN(hCryptProv, dwMsgAndCertEncodingType, 1, 2, &certInfo, &signatureAlgorithm, IntPtr.Zero, pvEncodedP, ref pcbEncoded)) {
				throw new NSSystemException("The certificate could not be encoded.");
			}
		}
	}

	/// <summary>
	/// Reinterprets the first bytes of encoded as a CERT_REQUEST_INFO with no decoding. The array
	/// must be at least that large.
	/// </summary>
	internal unsafe static CERT_REQUEST_INFO ParseCertRequestInfo(byte[] encoded) {
		CERT_REQUEST_INFO result;
		fixed (byte* encodedP = encoded) {
			result = *(CERT_REQUEST_INFO*) encodedP;
		}
		return result;
	}

	/// <summary>
	/// Advances by exactly one CertChainInfo, i.e. sizeof(CertChainInfo) bytes, when walking a
	/// packed array.
	/// </summary>
	internal unsafe static IntPtr AdvanceOverRecordA(IntPtr pointer) {
		CertChainInfo* x = (CertChainInfo*) pointer;
		x++;
		return (IntPtr) x;
	}

	/// <summary>
	/// Advances by exactly one CertificateEntry, i.e. sizeof(CertificateEntry) bytes.
	/// </summary>
	internal unsafe static IntPtr AdvanceOverRecordB(IntPtr pointer) {
		CertificateEntry* x = (CertificateEntry*) pointer;
		x++;
		return (IntPtr) x;
	}
}
}
