using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// A native buffer handed to CryptoAPI as a CRYPT_BLOB. The buffer lives until it is replaced
	/// or the object is collected.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class BlobBuffer {
		[DllImport("crypt32.dll", EntryPoint = "CertStrToNameW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CertStrToName(int certEncodingType, string x500, int strType, IntPtr reserved, IntPtr encoded, ref int encodedLength, IntPtr error);

		private IntPtr data = IntPtr.Zero;
		private int length;

		~BlobBuffer() {
			Free();
		}

		/// <summary>
		/// Replaces the buffer with a zero-filled one of size bytes.
		/// </summary>
		internal void Allocate(int size) {
			Free();
			data = Marshal.AllocHGlobal(size);
			for (int i = 0; i < size; i++) {
				Marshal.WriteByte(data, i, 0);
			}
			length = size;
		}

		internal CRYPT_BLOB GetBlob() {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = length;
			blob.pbData = data;
			return blob;
		}

		/// <summary>
		/// Encodes an X.500 name such as "CN=Name, O=Org" (CERT_X500_NAME_STR) as DER into the
		/// buffer.
		/// </summary>
		internal void EncodeName(string name) {
			int size = 0;
			// X509_ASN_ENCODING, CERT_X500_NAME_STR
			if (!CertStrToName(1, name, 3, IntPtr.Zero, IntPtr.Zero, ref size, IntPtr.Zero)) {
				throw new NSSystemException("Cannot encode name: " + QosNativeMethods.GetLastErrorMessage());
			}
			Allocate(size);
			if (!CertStrToName(1, name, 3, IntPtr.Zero, data, ref size, IntPtr.Zero)) {
				throw new NSSystemException("Cannot encode name: " + QosNativeMethods.GetLastErrorMessage());
			}
			length = size;
		}

		private void Free() {
			if (data != IntPtr.Zero) {
				Marshal.FreeHGlobal(data);
				data = IntPtr.Zero;
				length = 0;
			}
		}
	}
}
