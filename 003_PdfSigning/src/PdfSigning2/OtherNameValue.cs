/*
 * A SEQUENCE of a type OID followed by a value in explicit tag 160. The OID decides how the inner
 * value is decoded: a UTF8String for one OID, an octet string for the other, and an
 * EngineException for any other OID.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class OtherNameValue : Asn1Element
	{
		internal Asn1ObjectIdentifierElement typeId = new Asn1ObjectIdentifierElement();
		/// <summary>
		/// The [0] wrapper; its inner element is chosen during decoding, and GeneralName reads it
		/// through Inner.content.
		/// </summary>
		internal TaggedElement otherValue = new TaggedElement(160);

		public OtherNameValue()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			typeId.EncodeTo(encoder);
			otherValue.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = typeId.Decode(data, offset);
			if (!typeId.complete)
			{
				return offset;
			}
			if (typeId.oidString.Equals("1.3.6.1.4.1.311.20.2.3"))
			{
				offset = otherValue.DecodeWith(data, offset, new Asn1Utf8StringElement());
				if (!otherValue.complete)
				{
					return offset;
				}
			}
			else
			{
				if (typeId.oidString.Equals("1.3.6.1.4.1.311.25.1"))
				{
					offset = otherValue.DecodeWith(data, offset, new Asn1OctetStringElement());
					if (!otherValue.complete)
					{
						return offset;
					}
				}
				else
				{
					// Any other OID is not supported, so decoding stops here.
					throw new EngineException(224, "Unrecognized Content-Type object identifier " + typeId.oidString);
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
