using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A wrapper class for the native structure CAPIWrapper.CRYPT_BLOB.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class CAPIBlob
	{
		/// <summary>
		/// Holds the native buffer; every method of this class acts on this single instance.
		/// </summary>
		private BlobBuffer blob;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CAPIBlob() {
			blob = new BlobBuffer();
		}

		/// <summary>
		/// Allocates the specified number of bytes.
		/// </summary>
		/// <param name="size">The number of bytes to allocate.</param>
		public void Allocate(int size) {
			blob.Allocate(size);
		}

		/// <summary>
		/// Returns a CAPI blob in the form of a native CRYPT_BLOB.
		/// </summary>
		public CRYPT_BLOB GetBlob() {
			return blob.GetBlob();
		}

		/// <summary>
		/// Encodes the specified name into the blob.
		/// </summary>
		/// <param name="name">The name to encode.</param>
		public void EncodeName(string name) {
			blob.EncodeName(name);
		}
	}
}
