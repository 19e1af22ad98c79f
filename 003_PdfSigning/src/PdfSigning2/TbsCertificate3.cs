/*
 * Reads and writes a SEQUENCE of version, serialNumber, issuer, two optional context-tagged fields
 * ([0] tag 160 and [1] tag 161) and extensionsField. DecodeContent skips every field that is
 * already complete, so a repeated call resumes at the first unfinished one. Each optional field's
 * presence is decided once by peeking its tag byte, and EncodeTo writes an optional field only
 * when that decision marked it present.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class TbsCertificate3 : Asn1Element
	{
		/// <summary>
		/// Set once each optional tag byte has been inspected, so a resumed decode does not peek
		/// again.
		/// </summary>
		private bool optionalFieldZeroChecked = false;
		private bool optionalFieldOneChecked = false;
		internal VersionNumber version = new VersionNumber();
		internal DigestAlgorithmIdentifierSet serialNumber = new DigestAlgorithmIdentifierSet();
		internal ContentInfo2 issuer = new ContentInfo2();
		internal ExtendedCertificatesSet optionalFieldZero = new ExtendedCertificatesSet();
		internal Asn1ImplicitElement optionalFieldOne = new Asn1ImplicitElement();
		internal SignerInfoSet2 extensionsField = new SignerInfoSet2();

		public TbsCertificate3()
		{
			expectedTag = 48;
			optionalFieldZero.expectedTag = 160;
			// optionalFieldOne starts out absent; the constructed flag serves as the presence flag
			// for both optional fields.
			optionalFieldOne.SetConstructed(false);
		}

		/// <summary>
		/// Same setup, but issuer is built from the given stream.
		/// </summary>
		public TbsCertificate3(IStreamWriter stream)
		{
			issuer = new ContentInfo2(stream);
			expectedTag = 48;
			optionalFieldZero.expectedTag = 160;
			optionalFieldOne.SetConstructed(false);
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			// version is forced to 1 before encoding, overwriting whatever was decoded or set.
			version.intValue = 1;
			version.EncodeTo(encoder);
			serialNumber.EncodeTo(encoder);
			issuer.EncodeTo(encoder);
			if (optionalFieldZero.IsConstructed())
			{
				optionalFieldZero.SetTag(160);
				optionalFieldZero.EncodeTo(encoder);
			}
			if (optionalFieldOne.IsConstructed())
			{
				optionalFieldOne.SetTag(161);
				optionalFieldOne.EncodeTo(encoder);
			}
			extensionsField.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			if (!version.complete)
			{
				offset = version.Decode(data, offset);
				if (!version.complete)
				{
					return offset;
				}
			}
			if (!serialNumber.complete)
			{
				offset = serialNumber.Decode(data, offset);
				if (!serialNumber.complete)
				{
					return offset;
				}
			}
			if (!issuer.complete)
			{
				offset = issuer.Decode(data, offset);
				if (!issuer.complete)
				{
					return offset;
				}
			}
			if (!optionalFieldZeroChecked)
			{
				// If data ends before the tag byte, the call returns without deciding and leaves
				// the flag unset for the next call.
				if (offset >= data.Length)
				{
					return offset;
				}
				CheckOptionalFieldZero(data, offset);
			}
			if (optionalFieldZero.IsConstructed())
			{
				if (!optionalFieldZero.complete)
				{
					offset = optionalFieldZero.Decode(data, offset);
					if (!optionalFieldZero.complete)
					{
						return offset;
					}
				}
			}
			if (!optionalFieldOneChecked)
			{
				if (offset >= data.Length)
				{
					return offset;
				}
				CheckOptionalFieldOne(data, offset);
			}
			if (optionalFieldOne.IsConstructed())
			{
				if (!optionalFieldOne.complete)
				{
					offset = optionalFieldOne.Decode(data, offset);
					if (!optionalFieldOne.complete)
					{
						return offset;
					}
				}
			}
			if (!extensionsField.complete)
			{
				offset = extensionsField.Decode(data, offset);
				if (!extensionsField.complete)
				{
					return offset;
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		private void CheckOptionalFieldZero(byte[] data, int offset)
		{
			// Each check sets presence both ways. A non-matching byte, such as the 161 of [1],
			// marks [0] absent, and the next check then sees that same byte.
			if (ReadByte(data, offset) == 160)
			{
				optionalFieldZero.SetConstructed(true);
			}
			else
			{
				optionalFieldZero.SetConstructed(false);
			}
			optionalFieldZeroChecked = true;
		}

		private void CheckOptionalFieldOne(byte[] data, int offset)
		{
			if (ReadByte(data, offset) == 161)
			{
				optionalFieldOne.SetConstructed(true);
			}
			else
			{
				optionalFieldOne.SetConstructed(false);
			}
			optionalFieldOneChecked = true;
		}
	}
}
