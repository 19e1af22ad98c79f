/*
 * Decode-only: reads five fixed fields in order, then up to five optional trailing parts, each
 * recognised by its first byte. The optional parts are tried once each in a fixed order (SEQUENCE,
 * BOOLEAN, INTEGER, [0], [1]), so a part that appears out of that order is not picked up by these
 * checks.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class PrivateKeyInfo : Asn1Element
	{
		/// <summary>
		/// Each optional part stays null, or false, unless its tag byte is seen.
		/// </summary>
		internal OptionalIdentifierPair privateKeyVersion;
		internal bool hasPublicFlag;
		internal Asn1BigIntegerElement keyAlgorithmInteger;
		internal ContextTag0Element attributesField;
		internal ContextTag1Element publicKeyField;
		internal Asn1IntegerElement versionField = new Asn1IntegerElement();
		internal Asn1ObjectIdentifierElement algorithmField = new Asn1ObjectIdentifierElement();
		internal AlgorithmIdentity keyField = new AlgorithmIdentity();
		internal Asn1BigIntegerElement publicValue = new Asn1BigIntegerElement();
		internal Asn1TimeElement extraValue = new Asn1TimeElement();

		public PrivateKeyInfo()
		{
			expectedTag = 48;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// The fixed fields are decoded back to back, with no complete check between them.
			offset = versionField.Decode(data, offset);
			offset = algorithmField.Decode(data, offset);
			offset = keyField.Decode(data, offset);
			offset = publicValue.Decode(data, offset);
			offset = extraValue.Decode(data, offset);
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 48)
			{
				privateKeyVersion = new OptionalIdentifierPair();
				offset = privateKeyVersion.Decode(data, offset);
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 1)
			{
				// The BOOLEAN is read by hand: skip the tag and length bytes, then a value byte of
				// 255 (0xFF) means true and any other byte gives false.
				offset += 2;
				hasPublicFlag = (data[offset] == 255);
				offset++;
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 2)
			{
				keyAlgorithmInteger = new Asn1BigIntegerElement();
				offset = keyAlgorithmInteger.Decode(data, offset);
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 160)
			{
				attributesField = new ContextTag0Element();
				offset = attributesField.Decode(data, offset);
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 161)
			{
				publicKeyField = new ContextTag1Element();
				offset = publicKeyField.Decode(data, offset);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
