/*
 * Reads and writes one name entry whose context tag's low four bits select the form. EncodeTo
 * writes nameValue as raw string bytes for tags 1, 2 and 6, as four address octets for tag 7, and
 * throws for any other tag. Decode picks an element type from the first byte, decodes it under
 * that byte, and turns its content back into nameValue, with a special case for one OtherNameValue
 * OID.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class GeneralName : Asn1Element
	{
		internal int nameType = 0;
		internal string nameValue = "";

		public GeneralName()
		{
			expectedTag = 160;
		}
		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			encoder.SetExplicitTag(expectedTag);
			// nameType is overwritten from the tag, so the tag, not nameType, decides the form.
			nameType = expectedTag & 15;
			int tagNumber = expectedTag & 15;
			switch (tagNumber)
			{
				case 1:
				case 2:
				case 6:
				{
					encoder.WriteRaw(StringHelper.StringToBytes(nameValue));
					break;
				}
				case 7:
				{
					string[] parts = StringHelper.Split(nameValue, ".");
					if (parts.Length != 4)
					{
						throw new EngineException(nameValue + " not supported");
					}
					byte[] address = new byte[]
					{
						(byte)(int.Parse(parts[0]) & 255),
						(byte)(int.Parse(parts[1]) & 255),
						(byte)(int.Parse(parts[2]) & 255),
						(byte)(int.Parse(parts[3]) & 255)
					};
					encoder.WriteRaw(address);
					break;
				}
				default:
				{
					throw new EngineException("SubjectAltName:" + expectedTag.ToString() + " not supported.");
				}
			}
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		public override int Decode(byte[] data, int offset)
		{
			if (offset >= data.Length)
			{
				return offset;
			}
			int start = offset;
			Asn1Element element = null;
			// The low nibble picks the element type; other values are read as raw octets.
			int tagNumber = ReadByte(data, offset) & 15;
			nameType = tagNumber;
			switch (tagNumber)
			{
				case 0:
				{
					element = new OtherNameValue();
					break;
				}
				case 1:
				{
					element = new Asn1Ia5StringElement();
					break;
				}
				case 2:
				{
					element = new Asn1Ia5StringElement();
					break;
				}
				case 6:
				{
					element = new Asn1Ia5StringElement();
					break;
				}
				case 7:
				{
					element = new Asn1OctetStringElement();
					break;
				}
				default:
				{
					element = new Asn1OctetStringElement();
					break;
				}
			}
			// expectedTag becomes the primitive context form. For example, a first byte of 0x82
			// gives tagNumber 2 and expectedTag 130.
			expectedTag = (tagNumber | 128);
			element.SetTag(ReadByte(data, offset));
			offset = element.Decode(data, offset);
			if (!element.complete)
			{
				// An incomplete element returns start, so the caller sees no bytes consumed.
				return start;
			}
			if (tagNumber == 0 && ((OtherNameValue)element).typeId.oidString.Equals("1.3.6.1.4.1.311.20.2.3"))
			{
				byte[] text = ((OtherNameValue)element).otherValue.Inner.content;
				int length = 0;
				// The text runs up to the first zero byte, or through all of the content if there
				// is none.
				for (length = 0; length < text.Length && text[length] != 0; length++)
				{
				}
				nameValue = StringHelper.BytesToString(text, 0, length);
			}
			else
			{
				if (tagNumber == 7)
				{
					if (element.content.Length != 4)
					{
						throw new EngineException(446, "Error decoding.");
					}
					nameValue = ((element.content[0] & 255) + "." + ((element.content[1] & 255) + "." + ((element.content[2] & 255) + "." + (element.content[3] & 255))));
				}
				else
				{
					nameValue = StringHelper.BytesToText(element.content);
				}
			}
			headerLength = element.headerLength;
			contentLength = element.contentLength;
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
