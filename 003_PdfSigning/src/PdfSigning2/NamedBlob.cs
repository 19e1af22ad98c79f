/*
 * Encode-only: writes a SEQUENCE of a version integer, a SEQUENCE holding the OID in name,
 * valueBytes as an octet string inside tagged content 4, and optionally extraBytes under tag 129.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class NamedBlob : Asn1Element
	{
		internal string name;
		internal byte[] valueBytes;
		internal byte[] extraBytes;

		public NamedBlob()
		{
			expectedTag = 48;
		}
		public override void EncodeTo(BerCodec writer)
		{
			// The version follows extraBytes: 1 when they are present and non-empty, otherwise 0.
			bool hasExtra = extraBytes != null && extraBytes.Length != 0;
			int versionValue = hasExtra ? 1 : 0;
			BerCodec encoder = new BerCodec();
			encoder.BeginSequence();
			encoder.WriteIntegerValue(versionValue);
			encoder.BeginSequence();
			encoder.WriteOid(name);
			encoder.EndSequence();
			encoder.BeginTaggedContent(4);
			encoder.WriteBytesWithTag(valueBytes, 4);
			encoder.EndExplicitSequence();
			if (hasExtra)
			{
				encoder.WriteBytesWithTag(extraBytes, 129);
			}
			encoder.EndSequence();
			writer.WriteEncoded(encoder.EncodeToResult());
		}
	}
}
