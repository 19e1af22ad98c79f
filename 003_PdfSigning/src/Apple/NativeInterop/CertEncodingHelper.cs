namespace Apple.NativeInterop {
using System;
using nsoftware.Sys.Internal.Public;
using System.Runtime.InteropServices;

internal partial class CertEncodingHelper {

	internal unsafe static void SetSignatureAlgorithmObjId(byte[] buff, ref CERT_INFO certInfo) {
        {
			IntPtr pBuff = Marshal.AllocHGlobal(buff.Length);
			Marshal.Copy(buff, 0, pBuff, buff.Length);
			certInfo.SignatureAlgorithm.pszObjId = (byte*)pBuff;
		}
	}

	/// <summary>
	/// Uses an unmanaged buffer of 2 × capacity bytes as raw storage. The
	/// native call writes the structure plus the data it points to. Only the structure is copied
	/// out, so its pointers refer into that buffer.
	/// </summary>
	internal unsafe static void ExportPublicKeyInfo(int capacity, IntPtr provider, int keySpec, ref CERT_PUBLIC_KEY_INFO pPublicKeyInfo) {
		char* pPublicKeyInfoHunk = (char*)Marshal.AllocHGlobal(2 * capacity);
        {
			CERT_PUBLIC_KEY_INFO* pPublicKeyInfoP = (CERT_PUBLIC_KEY_INFO*)pPublicKeyInfoHunk;
			if (!CryptApi.CryptExportPublicKeyInfo(provider, keySpec, 65537, pPublicKeyInfoP, ref capacity)) {
				// The error code is read but not included in the message.
				QosNativeMethods.GetLastErrorCode();
				Marshal.FreeHGlobal((IntPtr)pPublicKeyInfoHunk);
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
		 SetKeyProviderInfo(certDN, prefix, X509V3_signType, keyNum, SMIMECryptProv.GetProvType(ref prefix), hCertStore);
	}

	/// <summary>
	/// pvEncoded may be null to ask for the size only. pcbEncoded carries the buffer size in and
	/// the encoded length out.
	/// </summary>
	internal static unsafe void EncodeCertificate(IntPtr hCryptProv, int dwMsgAndCertEncodingType, CERT_INFO certInfo, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm, byte[] pvEncoded, ref int pcbEncoded) {
		fixed (byte* pvEncodedP = pvEncoded)  {
			if (!CryptApi.SignAndEncodeCertificate(hCryptProv, dwMsgAndCertEncodingType, 1, 2, &certInfo, &signatureAlgorithm, IntPtr.Zero, pvEncodedP, ref pcbEncoded)) {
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

	// X509_ASN_ENCODING
	private const int X509Encoding = 1;

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	private struct ChainPara {
		public int cbSize;
		public int dwType;
		public int cUsageIdentifier;
		public IntPtr rgpszUsageIdentifier;
	}

	/// <summary>
	/// Attaches key provider info (CERT_KEY_PROV_INFO_PROP_ID) to the certificate: the key
	/// container, the CSP and its type, the provider flags and the key spec.
	/// </summary>
	internal unsafe static void SetKeyProviderInfo(string container, string provider, uint flags, int keySpec, uint providerType, IntPtr certContext) {
		fixed (char* containerName = container, providerName = provider) {
			NativeBuffer info = new NativeBuffer();
			info.Name = containerName;
			info.Path = providerName;
			info.Attributes = providerType;
			info.Reserved0 = flags;
			info.Flags = (uint)keySpec;
			if (!CryptApi.CertSetCertificateContextProperty(certContext, 2, 0, &info)) {
				throw new NSSystemException("Can't set the certificate's key provider: " + QosNativeMethods.GetLastErrorMessage());
			}
		}
	}

	internal static CRYPT_ALGORITHM_IDENTIFIER GetSignatureAlgorithm(IntPtr certContext) {
		return CertLayout.ReadAlgorithm(CertLayout.Info(certContext), CertLayout.InfoSignatureAlgorithm);
	}

	internal static CRYPT_BLOB GetIssuerBlob(IntPtr certContext) {
		return CertLayout.ReadBlob(CertLayout.Info(certContext), CertLayout.InfoIssuer);
	}

	/// <summary>
	/// Signs and encodes a certificate request (X509_CERT_REQUEST_TO_BE_SIGNED) with the key
	/// keySpec of provider and the signature algorithm signatureOid (a null-terminated OID). When
	/// altNames (Base64 DER GeneralNames) or extension (Base64 DER Extension) is given, the request
	/// carries them in an extension request attribute, after the request's own attributes.
	/// </summary>
	internal unsafe static void EncodeCertificateRequest(IntPtr provider, int keySpec, byte[] signatureOid, CERT_REQUEST_INFO requestInfo, byte[] encoded, byte[] altNames, byte[] extension, ref int encodedLength) {
		int p = IntPtr.Size;
		int attributeSize = 3 * p;
		byte[] extensions = EncodeExtensions(altNames, extension);
		int ownAttributes = requestInfo.rgAttribute == null ? 0 : requestInfo.cAttribute;
		int attributeCount = ownAttributes + (extensions == null ? 0 : 1);
		// CERT_REQUEST_INFO: version, subject blob, public key info, attribute count and array.
		IntPtr info = System.Runtime.InteropServices.Marshal.AllocHGlobal(11 * p);
		IntPtr attributes = System.Runtime.InteropServices.Marshal.AllocHGlobal(Math.Max(1, attributeCount) * attributeSize);
		IntPtr extensionOid = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("1.2.840.113549.1.9.14");
		IntPtr value = IntPtr.Zero;
		IntPtr valueData = IntPtr.Zero;
		try {
			System.Runtime.InteropServices.Marshal.WriteInt32(info, 0, requestInfo.dwVersion);
			System.Runtime.InteropServices.Marshal.WriteInt32(info, p, requestInfo.Subject.cbData);
			System.Runtime.InteropServices.Marshal.WriteIntPtr(info, 2 * p, requestInfo.Subject.pbData);
			CERT_PUBLIC_KEY_INFO key = requestInfo.SubjectPublicKeyInfo;
			System.Runtime.InteropServices.Marshal.WriteIntPtr(info, 3 * p, (IntPtr)key.Algorithm.pszObjId);
			System.Runtime.InteropServices.Marshal.WriteInt32(info, 4 * p, key.Algorithm.Parameters.cbData);
			System.Runtime.InteropServices.Marshal.WriteIntPtr(info, 5 * p, key.Algorithm.Parameters.pbData);
			System.Runtime.InteropServices.Marshal.WriteInt32(info, 6 * p, key.PublicKey.cbData);
			System.Runtime.InteropServices.Marshal.WriteIntPtr(info, 7 * p, (IntPtr)key.PublicKey.pbData);
			System.Runtime.InteropServices.Marshal.WriteInt32(info, 8 * p, key.PublicKey.cUnusedBits);
			for (int i = 0; i < ownAttributes * attributeSize; i++) {
				System.Runtime.InteropServices.Marshal.WriteByte(attributes, i, ((byte*)requestInfo.rgAttribute)[i]);
			}
			if (extensions != null) {
				// CRYPT_ATTRIBUTE szOID_RSA_certExtensions with one CRYPT_ATTR_BLOB value.
				valueData = System.Runtime.InteropServices.Marshal.AllocHGlobal(extensions.Length);
				System.Runtime.InteropServices.Marshal.Copy(extensions, 0, valueData, extensions.Length);
				value = System.Runtime.InteropServices.Marshal.AllocHGlobal(2 * p);
				System.Runtime.InteropServices.Marshal.WriteInt32(value, 0, extensions.Length);
				System.Runtime.InteropServices.Marshal.WriteIntPtr(value, p, valueData);
				int offset = ownAttributes * attributeSize;
				System.Runtime.InteropServices.Marshal.WriteIntPtr(attributes, offset, extensionOid);
				System.Runtime.InteropServices.Marshal.WriteInt32(attributes, offset + p, 1);
				System.Runtime.InteropServices.Marshal.WriteIntPtr(attributes, offset + 2 * p, value);
			}
			System.Runtime.InteropServices.Marshal.WriteInt32(info, 9 * p, attributeCount);
			System.Runtime.InteropServices.Marshal.WriteIntPtr(info, 10 * p, attributeCount == 0 ? IntPtr.Zero : attributes);
			fixed (byte* oid = signatureOid, output = encoded) {
				CRYPT_ALGORITHM_IDENTIFIER algorithm = new CRYPT_ALGORITHM_IDENTIFIER();
				algorithm.pszObjId = oid;
				if (!CryptApi.SignAndEncodeCertificate(provider, keySpec, X509Encoding, 4, (void*)info, &algorithm, IntPtr.Zero, output, ref encodedLength)) {
					throw new NSSystemException("The certificate request could not be encoded: " + QosNativeMethods.GetLastErrorMessage());
				}
			}
		}
		finally {
			System.Runtime.InteropServices.Marshal.FreeHGlobal(info);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(attributes);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(extensionOid);
			if (value != IntPtr.Zero) {
				System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
			}
			if (valueData != IntPtr.Zero) {
				System.Runtime.InteropServices.Marshal.FreeHGlobal(valueData);
			}
		}
	}

	/// <summary>
	/// DER Extensions holding the subject alternative name (2.5.29.17) made of altNames, then the
	/// extension given whole; null when neither is given.
	/// </summary>
	private static byte[] EncodeExtensions(byte[] altNames, byte[] extension) {
		bool hasNames = altNames != null && altNames.Length > 0;
		bool hasExtension = extension != null && extension.Length > 0;
		if (!hasNames && !hasExtension) {
			return null;
		}
		System.IO.MemoryStream content = new System.IO.MemoryStream();
		if (hasNames) {
			byte[] names = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(altNames));
			byte[] oid = new byte[] { 0x06, 0x03, 0x55, 0x1D, 0x11 };
			byte[] value = DerElement(0x04, names);
			byte[] sequence = new byte[oid.Length + value.Length];
			Array.Copy(oid, sequence, oid.Length);
			Array.Copy(value, 0, sequence, oid.Length, value.Length);
			byte[] san = DerElement(0x30, sequence);
			content.Write(san, 0, san.Length);
		}
		if (hasExtension) {
			byte[] other = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(extension));
			content.Write(other, 0, other.Length);
		}
		return DerElement(0x30, content.ToArray());
	}

	private static byte[] DerElement(byte tag, byte[] content) {
		System.IO.MemoryStream element = new System.IO.MemoryStream();
		element.WriteByte(tag);
		int length = content.Length;
		if (length < 128) {
			element.WriteByte((byte)length);
		}
		else {
			int bytes = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
			element.WriteByte((byte)(0x80 | bytes));
			for (int i = bytes - 1; i >= 0; i--) {
				element.WriteByte((byte)(length >> (8 * i)));
			}
		}
		element.Write(content, 0, content.Length);
		return element.ToArray();
	}

	/// <summary>
	/// Exports the store's certificates and keys as PFX protected by password. The first try uses
	/// a buffer of initialSize bytes (and blob's own buffer when it has one); a larger PFX is
	/// exported again into a buffer of the size reported.
	/// </summary>
	internal unsafe static byte[] ExportPfx(int initialSize, IntPtr certStore, CRYPT_BLOB blob, string password, uint flags) {
		byte[] buffer = new byte[Math.Max(initialSize, blob.cbData)];
		fixed (byte* data = buffer) {
			blob.cbData = buffer.Length;
			blob.pbData = buffer.Length == 0 ? IntPtr.Zero : (IntPtr)data;
			if (CryptApi.PFXExportCertStoreEx(certStore, &blob, password, IntPtr.Zero, flags)) {
				Array.Resize(ref buffer, blob.cbData);
				return buffer;
			}
		}
		// Size query, then the export.
		blob.pbData = IntPtr.Zero;
		blob.cbData = 0;
		if (!CryptApi.PFXExportCertStoreEx(certStore, &blob, password, IntPtr.Zero, flags)) {
			throw new NSSystemException("Cannot export the certificate store: " + QosNativeMethods.GetLastErrorMessage());
		}
		buffer = new byte[blob.cbData];
		fixed (byte* data = buffer) {
			blob.pbData = (IntPtr)data;
			if (!CryptApi.PFXExportCertStoreEx(certStore, &blob, password, IntPtr.Zero, flags)) {
				throw new NSSystemException("Cannot export the certificate store: " + QosNativeMethods.GetLastErrorMessage());
			}
		}
		Array.Resize(ref buffer, blob.cbData);
		return buffer;
	}

	/// <summary>
	/// Builds the certificate's chain (CERT_CHAIN_CONTEXT), searching the certificate's own store as
	/// well as the system stores; the caller frees it with CertFreeCertificateChain.
	/// </summary>
	internal unsafe static IntPtr GetChainContext(IntPtr certContext, int flags) {
		ChainPara para = new ChainPara();
		para.cbSize = sizeof(ChainPara);
		IntPtr store = System.Runtime.InteropServices.Marshal.ReadIntPtr(certContext, CertLayout.ContextStore);
		IntPtr chainContext;
		if (!CryptApi.CertGetCertificateChain(IntPtr.Zero, certContext, IntPtr.Zero, store, &para, flags, IntPtr.Zero, out chainContext)) {
			throw new NSSystemException("Cannot build the certificate chain: " + QosNativeMethods.GetLastErrorMessage());
		}
		return chainContext;
	}

	/// <summary>
	/// The first simple chain (CERT_SIMPLE_CHAIN) of a chain context.
	/// </summary>
	internal static IntPtr GetFirstChain(IntPtr chainContext) {
		return System.Runtime.InteropServices.Marshal.ReadIntPtr(System.Runtime.InteropServices.Marshal.ReadIntPtr(chainContext, CertLayout.ChainArray));
	}

	internal static int GetChainCount(IntPtr chainContext) {
		return System.Runtime.InteropServices.Marshal.ReadInt32(chainContext, CertLayout.ChainCount);
	}

	/// <summary>
	/// The first element (CERT_CHAIN_ELEMENT), the end certificate, of a simple chain.
	/// </summary>
	internal static IntPtr GetFirstChainElement(IntPtr chain) {
		return System.Runtime.InteropServices.Marshal.ReadIntPtr(System.Runtime.InteropServices.Marshal.ReadIntPtr(chain, CertLayout.ChainArray));
	}

	internal static int GetChainElementCount(IntPtr chain) {
		return System.Runtime.InteropServices.Marshal.ReadInt32(chain, CertLayout.ChainCount);
	}

	internal static IntPtr GetElementCertificate(IntPtr element) {
		return System.Runtime.InteropServices.Marshal.ReadIntPtr(element, CertLayout.ElementContext);
	}

	internal static CERT_TRUST_STATUS GetTrustStatus(IntPtr chainContext) {
		CERT_TRUST_STATUS status = new CERT_TRUST_STATUS();
		status.dwErrorStatus = System.Runtime.InteropServices.Marshal.ReadInt32(chainContext, CertLayout.ChainTrustStatus);
		status.dwInfoStatus = System.Runtime.InteropServices.Marshal.ReadInt32(chainContext, CertLayout.ChainTrustStatus + 4);
		return status;
	}

	/// <summary>
	/// The CERT_INFO of a certificate context.
	/// </summary>
	internal static IntPtr GetCertInfo(IntPtr certContext) {
		return CertLayout.Info(certContext);
	}
}
}
