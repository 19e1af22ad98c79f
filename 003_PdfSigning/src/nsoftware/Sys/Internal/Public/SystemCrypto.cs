using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// S/MIME signing, encryption and decryption through the CryptoAPI message functions
	/// (crypt32.dll, advapi32.dll). Messages use X.509 and PKCS #7 encoding (0x10001). Failures are
	/// raised as NSSystemException with the system error text.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static unsafe class SystemCrypto
	{
		private const string Crypt32Library = "crypt32.dll";
		private const string Advapi32Library = "advapi32.dll";
		private const int MessageEncoding = 0x10001;

		/// <summary>
		/// PFN_CRYPT_GET_SIGNER_CERTIFICATE: returns the certificate context of the signer that
		/// signerId (a CERT_INFO) names, looked up in the message's store.
		/// </summary>
		internal delegate IntPtr CryptGetSignerCertificateCallbackDelegate(IntPtr getArgument, uint certEncodingType, IntPtr signerId, IntPtr messageCertStore);

		/// <summary>
		/// The CRYPT_ALGORITHM_IDENTIFIER layout with natural alignment, as the message functions
		/// read it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct AlgorithmIdentifier
		{
			public IntPtr pszObjId;
			public int cbParameters;
			public IntPtr pbParameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SignMessagePara
		{
			public int cbSize;
			public int dwMsgEncodingType;
			public IntPtr pSigningCert;
			public AlgorithmIdentifier HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public int cMsgCert;
			public IntPtr rgpMsgCert;
			public int cMsgCrl;
			public IntPtr rgpMsgCrl;
			public int cAuthAttr;
			public IntPtr rgAuthAttr;
			public int cUnauthAttr;
			public IntPtr rgUnauthAttr;
			public int dwFlags;
			public int dwInnerContentType;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct EncryptMessagePara
		{
			public int cbSize;
			public int dwMsgEncodingType;
			public IntPtr hCryptProv;
			public AlgorithmIdentifier ContentEncryptionAlgorithm;
			public IntPtr pvEncryptionAuxInfo;
			public int dwFlags;
			public int dwInnerContentType;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct DecryptMessagePara
		{
			public int cbSize;
			public int dwMsgAndCertEncodingType;
			public int cCertStore;
			public IntPtr rghCertStore;
		}

		/// <summary>
		/// CMSG_RC2_AUX_INFO: the RC2 key length in bits.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct Rc2AuxInfo
		{
			public int cbSize;
			public int dwBitLen;
		}

		[DllImport(Crypt32Library, SetLastError = true)]
		private static extern bool CryptSignMessage(ref SignMessagePara para, bool detachedSignature, int toBeSignedCount, IntPtr* toBeSigned, int* toBeSignedLength, byte[] signedBlob, ref int signedBlobLength);

		[DllImport(Crypt32Library, SetLastError = true)]
		private static extern bool CryptEncryptMessage(ref EncryptMessagePara para, int recipientCount, IntPtr[] recipients, byte[] toBeEncrypted, int toBeEncryptedLength, byte[] encryptedBlob, ref int encryptedBlobLength);

		[DllImport(Crypt32Library, SetLastError = true)]
		private static extern bool CryptDecryptMessage(ref DecryptMessagePara para, byte[] encryptedBlob, int encryptedBlobLength, byte[] decrypted, ref int decryptedLength, IntPtr exchangeCert);

		[StructLayout(LayoutKind.Sequential)]
		private struct VerifyMessagePara
		{
			public int cbSize;
			public int dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			public IntPtr pfnGetSignerCertificate;
			public IntPtr pvGetArg;
		}

		[DllImport(Crypt32Library, SetLastError = true)]
		private static extern bool CryptVerifyMessageSignature(ref VerifyMessagePara para, int signerIndex, byte[] signedBlob, int signedBlobLength, byte[] decoded, ref int decodedLength, out IntPtr signerCertificate);

		[DllImport(Crypt32Library, SetLastError = true)]
		private static extern bool CryptVerifyDetachedMessageSignature(ref VerifyMessagePara para, int signerIndex, byte[] detachedSignBlob, int detachedSignBlobLength, int toBeSignedCount, IntPtr* toBeSigned, int* toBeSignedLength, out IntPtr signerCertificate);

		[DllImport(Crypt32Library)]
		private static extern bool CertFreeCertificateContext(IntPtr certificate);

		[DllImport(Advapi32Library, SetLastError = true)]
		private static extern bool CryptCreateHash(IntPtr provider, int algorithmId, IntPtr key, int flags, out IntPtr hash);

		[DllImport(Advapi32Library, SetLastError = true)]
		private static extern bool CryptSetHashParam(IntPtr hash, int param, byte[] data, int flags);

		[DllImport(Advapi32Library, SetLastError = true)]
		private static extern bool CryptSignHash(IntPtr hash, int keySpec, IntPtr description, int flags, byte[] signature, ref int signatureLength);

		[DllImport(Advapi32Library, SetLastError = true)]
		private static extern bool CryptDestroyHash(IntPtr hash);

		/// <summary>
		/// Signs content with the certificate's private key as a PKCS #7 SignedData; the signature
		/// is detached when detached is set, otherwise the content is enclosed. digestOid names the
		/// digest (a dotted OID). A hash given for the content is the digest of that same content
		/// and algorithm, so the signature the library computes over content covers it as well.
		/// </summary>
		internal static byte[] SignMessageCore(byte[] content, byte[] hash, IntPtr certificate, bool includeCertificates, byte[] digestOid, bool detached)
		{
			IntPtr oid = AllocAnsiOid(digestOid);
			IntPtr certificates = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				Marshal.WriteIntPtr(certificates, certificate);
				SignMessagePara para = new SignMessagePara();
				para.cbSize = Marshal.SizeOf(typeof(SignMessagePara));
				para.dwMsgEncodingType = MessageEncoding;
				para.pSigningCert = certificate;
				para.HashAlgorithm.pszObjId = oid;
				if (includeCertificates)
				{
					para.cMsgCert = 1;
					para.rgpMsgCert = certificates;
				}
				fixed (byte* data = content)
				{
					IntPtr pointer = (IntPtr)data;
					int length = content.Length;
					int size = 0;
					if (!CryptSignMessage(ref para, detached, 1, &pointer, &length, null, ref size))
					{
						throw LastError("Cannot sign the message");
					}
					byte[] signed = new byte[size];
					if (!CryptSignMessage(ref para, detached, 1, &pointer, &length, signed, ref size))
					{
						throw LastError("Cannot sign the message");
					}
					return Truncate(signed, size);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(certificates);
				Marshal.FreeHGlobal(oid);
			}
		}

		/// <summary>
		/// Signs a precomputed hash with the key of the CSP context key, hashed with the CALG
		/// algorithm. The exchange key is tried first, then the signature key. The signature comes
		/// back in big-endian order.
		/// </summary>
		internal static byte[] SignHash(byte[] hash, IntPtr key, int algorithm)
		{
			IntPtr hashHandle;
			if (!CryptCreateHash(key, algorithm, IntPtr.Zero, 0, out hashHandle))
			{
				throw LastError("Cannot create hash");
			}
			try
			{
				// HP_HASHVAL
				if (!CryptSetHashParam(hashHandle, 2, hash, 0))
				{
					throw LastError("Cannot set hash value");
				}
				int length = 0;
				int keySpec = 1;
				if (!CryptSignHash(hashHandle, keySpec, IntPtr.Zero, 0, null, ref length))
				{
					keySpec = 2;
					if (!CryptSignHash(hashHandle, keySpec, IntPtr.Zero, 0, null, ref length))
					{
						throw LastError("Cannot sign hash");
					}
				}
				byte[] signature = new byte[length];
				if (!CryptSignHash(hashHandle, keySpec, IntPtr.Zero, 0, signature, ref length))
				{
					throw LastError("Cannot sign hash");
				}
				signature = Truncate(signature, length);
				Array.Reverse(signature);
				return signature;
			}
			finally
			{
				CryptDestroyHash(hashHandle);
			}
		}

		/// <summary>
		/// Multiplies an XTS tweak by x in GF(2^128): the 16 bytes are a little-endian number
		/// shifted left by one bit, folding the carry back with 0x87.
		/// </summary>
		internal static void Mul2(byte[] tweak)
		{
			int carry = tweak[15] >> 7;
			for (int i = 15; i > 0; i--)
			{
				tweak[i] = (byte)((tweak[i] << 1) | (tweak[i - 1] >> 7));
			}
			tweak[0] = (byte)((tweak[0] << 1) ^ (carry * 0x87));
		}

		/// <summary>
		/// Encrypts content for the recipients' certificates as PKCS #7 EnvelopedData with the
		/// cipher cipherOid names; keySize (bits) applies to RC2. Zero entries in recipients are
		/// skipped.
		/// </summary>
		internal static byte[] EncryptData(byte[] cipherOid, byte[] content, IntPtr[] recipients, int keySize, SMIMECryptProv provider)
		{
			int count = 0;
			foreach (IntPtr recipient in recipients)
			{
				if (recipient != IntPtr.Zero)
					count++;
			}
			IntPtr[] contexts = new IntPtr[count];
			count = 0;
			foreach (IntPtr recipient in recipients)
			{
				if (recipient != IntPtr.Zero)
					contexts[count++] = recipient;
			}
			IntPtr oid = AllocAnsiOid(cipherOid);
			IntPtr auxInfo = IntPtr.Zero;
			try
			{
				EncryptMessagePara para = new EncryptMessagePara();
				para.cbSize = Marshal.SizeOf(typeof(EncryptMessagePara));
				para.dwMsgEncodingType = MessageEncoding;
				para.hCryptProv = provider == null ? IntPtr.Zero : provider.GetProviderHandle();
				para.ContentEncryptionAlgorithm.pszObjId = oid;
				// szOID_RSA_RC2CBC
				if (Marshal.PtrToStringAnsi(oid) == "1.2.840.113549.3.2" && keySize > 0)
				{
					Rc2AuxInfo rc2 = new Rc2AuxInfo();
					rc2.cbSize = Marshal.SizeOf(typeof(Rc2AuxInfo));
					rc2.dwBitLen = keySize;
					auxInfo = Marshal.AllocHGlobal(rc2.cbSize);
					Marshal.StructureToPtr(rc2, auxInfo, false);
					para.pvEncryptionAuxInfo = auxInfo;
				}
				int size = 0;
				if (!CryptEncryptMessage(ref para, contexts.Length, contexts, content, content.Length, null, ref size))
				{
					throw LastError("Cannot encrypt the message");
				}
				byte[] encrypted = new byte[size];
				if (!CryptEncryptMessage(ref para, contexts.Length, contexts, content, content.Length, encrypted, ref size))
				{
					throw LastError("Cannot encrypt the message");
				}
				return Truncate(encrypted, size);
			}
			finally
			{
				if (auxInfo != IntPtr.Zero)
					Marshal.FreeHGlobal(auxInfo);
				Marshal.FreeHGlobal(oid);
			}
		}

		/// <summary>
		/// Verifies the first signer of a PKCS #7 SignedData: the enclosed content when
		/// detachedContent is null, else a detached signature over detachedContent. getSigner, when
		/// given, is asked for the signer's certificate with getArgument; without it the
		/// certificates the message carries are searched. Returns the signed content and, in
		/// signerCertificate, the DER encoding of the signer's certificate.
		/// </summary>
		internal static byte[] VerifyMessage(byte[] signedBlob, byte[] detachedContent, CryptGetSignerCertificateCallbackDelegate getSigner, IntPtr getArgument, out byte[] signerCertificate)
		{
			VerifyMessagePara para = new VerifyMessagePara();
			para.cbSize = Marshal.SizeOf(typeof(VerifyMessagePara));
			para.dwMsgAndCertEncodingType = MessageEncoding;
			para.pfnGetSignerCertificate = getSigner == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(getSigner);
			para.pvGetArg = getArgument;
			IntPtr signer = IntPtr.Zero;
			byte[] content;
			try
			{
				if (detachedContent == null)
				{
					int size = 0;
					if (!CryptVerifyMessageSignature(ref para, 0, signedBlob, signedBlob.Length, null, ref size, out signer))
					{
						throw LastError("Cannot verify the signature");
					}
					if (signer != IntPtr.Zero && signer != getArgument)
					{
						CertFreeCertificateContext(signer);
					}
					signer = IntPtr.Zero;
					content = new byte[size];
					if (!CryptVerifyMessageSignature(ref para, 0, signedBlob, signedBlob.Length, content, ref size, out signer))
					{
						throw LastError("Cannot verify the signature");
					}
					content = Truncate(content, size);
				}
				else
				{
					content = detachedContent;
					fixed (byte* data = detachedContent)
					{
						IntPtr pointer = (IntPtr)data;
						int length = detachedContent.Length;
						if (!CryptVerifyDetachedMessageSignature(ref para, 0, signedBlob, signedBlob.Length, 1, &pointer, &length, out signer))
						{
							throw LastError("Cannot verify the signature");
						}
					}
				}
				signerCertificate = signer == IntPtr.Zero ? new byte[0] : CertLib.GetDEREncoded(signer);
				return content;
			}
			finally
			{
				// The context getSigner handed over belongs to its owner and stays open.
				if (signer != IntPtr.Zero && signer != getArgument)
				{
					CertFreeCertificateContext(signer);
				}
				GC.KeepAlive(getSigner);
			}
		}

		/// <summary>
		/// Decrypts PKCS #7 EnvelopedData with a private key of a certificate in store.
		/// </summary>
		internal static byte[] DecryptData(byte[] data, IntPtr store)
		{
			IntPtr stores = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				Marshal.WriteIntPtr(stores, store);
				DecryptMessagePara para = new DecryptMessagePara();
				para.cbSize = Marshal.SizeOf(typeof(DecryptMessagePara));
				para.dwMsgAndCertEncodingType = MessageEncoding;
				para.cCertStore = 1;
				para.rghCertStore = stores;
				int size = 0;
				if (!CryptDecryptMessage(ref para, data, data.Length, null, ref size, IntPtr.Zero))
				{
					throw LastError("Cannot decrypt the message");
				}
				byte[] decrypted = new byte[size];
				if (!CryptDecryptMessage(ref para, data, data.Length, decrypted, ref size, IntPtr.Zero))
				{
					throw LastError("Cannot decrypt the message");
				}
				return Truncate(decrypted, size);
			}
			finally
			{
				Marshal.FreeHGlobal(stores);
			}
		}

		/// <summary>
		/// Copies an OID given as ANSI bytes into a null-terminated native string.
		/// </summary>
		private static IntPtr AllocAnsiOid(byte[] oid)
		{
			string text = Encoding.ASCII.GetString(oid).TrimEnd('\0');
			return Marshal.StringToHGlobalAnsi(text);
		}

		private static byte[] Truncate(byte[] data, int length)
		{
			if (length == data.Length)
				return data;
			byte[] result = new byte[length];
			Array.Copy(data, result, length);
			return result;
		}

		private static NSSystemException LastError(string action)
		{
			return new NSSystemException(action + ": " + NSSystem.FormatMessage(Marshal.GetLastWin32Error()));
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public
