/*
 * Holds a revocation reason code, with constants Unspecified through AaCompromise, and opaque
 * revocation bytes. Encode writes the reason and the data length as 16-bit values followed by the
 * data; the PacketBuffer constructor reads that same layout back.
 */
namespace PdfSigning2
{
	class RevocationInfo {
		public const int Unspecified = 0;
		public const int KeyCompromise = 1;
		public const int CaCompromise = 2;
		public const int AffiliationChanged = 3;
		public const int Superseded = 4;
		public const int CessationOfOperation = 5;
		public const int CertificateHold = 6;
		public const int ReservedValue = 7;
		public const int RemoveFromCrl = 8;
		public const int PrivilegeWithdrawn = 9;
		public const int AaCompromise = 10;

		public int reasonCode;
		public byte[] revocationData = PlatformInfo.EmptyBytes;

		internal RevocationInfo (PacketBuffer buffer) {
			reasonCode = buffer.ReadInt16 ();
			int length = buffer.ReadInt16 ();
			revocationData = buffer.ReadBytes (length);
		}

		public RevocationInfo () {
			reasonCode = 0;
		}

		public RevocationInfo (int reason, byte[] data) {
			reasonCode = reason;
			revocationData = data;
		}

		/// <summary>
		/// Null data is written as length zero with no bytes.
		/// </summary>
		public byte[] Encode () {
			UnsafePacketBuffer buffer = new UnsafePacketBuffer ();
			buffer.WriteUInt16 (reasonCode);
			int length = revocationData == null ? 0 : revocationData.Length;
			buffer.WriteUInt16 (length);
			if (length > 0) {
				buffer.WriteBytes (revocationData);
			}
			return buffer.ToArray ();
		}
	}
}
