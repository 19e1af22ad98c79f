using System;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// Offsets of the CryptoAPI certificate structures with their native alignment, as crypt32.dll
	/// lays them out for the running process (P is the pointer size, a blob takes 2P).
	/// </summary>
	internal static class CertLayout {
		private static readonly int P = IntPtr.Size;

		// CERT_CONTEXT: encoding type, encoded bytes, their length, CERT_INFO, store.
		internal static int ContextEncoded { get { return P; } }
		internal static int ContextEncodedLength { get { return 2 * P; } }
		internal static int ContextInfo { get { return 3 * P; } }
		internal static int ContextStore { get { return 4 * P; } }

		// CERT_INFO: version, serial, signature algorithm, issuer, validity, subject, public key,
		// unique ids, extensions.
		internal static int InfoVersion { get { return 0; } }
		internal static int InfoSerial { get { return P; } }
		internal static int InfoSignatureAlgorithm { get { return 3 * P; } }
		internal static int InfoIssuer { get { return 6 * P; } }
		internal static int InfoNotBefore { get { return 8 * P; } }
		internal static int InfoNotAfter { get { return 8 * P + 8; } }
		internal static int InfoSubject { get { return 8 * P + 16; } }
		internal static int InfoPublicKey { get { return 10 * P + 16; } }
		internal static int InfoExtensionCount { get { return 22 * P + 16; } }
		internal static int InfoExtensions { get { return 23 * P + 16; } }

		// CERT_EXTENSION: OID, critical flag, value blob.
		internal static int ExtensionCritical { get { return P; } }
		internal static int ExtensionValue { get { return 2 * P; } }
		internal static int ExtensionSize { get { return 4 * P; } }

		// CERT_CHAIN_CONTEXT and CERT_SIMPLE_CHAIN: size, trust status, count, pointer array.
		internal static int ChainTrustStatus { get { return 4; } }
		internal static int ChainCount { get { return 12; } }
		internal static int ChainArray { get { return 16; } }

		// CERT_CHAIN_ELEMENT: size, certificate context.
		internal static int ElementContext { get { return P; } }

		internal static IntPtr Offset(IntPtr pointer, int offset) {
			return new IntPtr(pointer.ToInt64() + offset);
		}

		/// <summary>
		/// The CERT_INFO of a certificate context; zero for a zero context.
		/// </summary>
		internal static IntPtr Info(IntPtr certContext) {
			return certContext == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(certContext, ContextInfo);
		}

		/// <summary>
		/// Copies the bytes of the CRYPT_BLOB at pointer + offset.
		/// </summary>
		internal static byte[] ReadBlobBytes(IntPtr pointer, int offset) {
			CRYPT_BLOB blob = ReadBlob(pointer, offset);
			byte[] bytes = new byte[blob.cbData];
			if (blob.cbData > 0) {
				Marshal.Copy(blob.pbData, bytes, 0, blob.cbData);
			}
			return bytes;
		}

		internal static CRYPT_BLOB ReadBlob(IntPtr pointer, int offset) {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = Marshal.ReadInt32(pointer, offset);
			blob.pbData = Marshal.ReadIntPtr(pointer, offset + P);
			return blob;
		}

		/// <summary>
		/// Reads the CRYPT_ALGORITHM_IDENTIFIER at pointer + offset.
		/// </summary>
		internal static unsafe CRYPT_ALGORITHM_IDENTIFIER ReadAlgorithm(IntPtr pointer, int offset) {
			CRYPT_ALGORITHM_IDENTIFIER algorithm = new CRYPT_ALGORITHM_IDENTIFIER();
			algorithm.pszObjId = (byte*)Marshal.ReadIntPtr(pointer, offset);
			algorithm.Parameters = ReadBlob(pointer, offset + P);
			return algorithm;
		}

		internal static string ReadAlgorithmOid(IntPtr pointer, int offset) {
			IntPtr oid = Marshal.ReadIntPtr(pointer, offset);
			return oid == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(oid);
		}

		internal static MYFILETIME ReadFileTime(IntPtr pointer, int offset) {
			MYFILETIME time = new MYFILETIME();
			time.dwLowDateTime = (uint)Marshal.ReadInt32(pointer, offset);
			time.dwHighDateTime = (uint)Marshal.ReadInt32(pointer, offset + 4);
			return time;
		}
	}
}
