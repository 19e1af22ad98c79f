/*
 * Reads and writes a CMS-style ContentInfo: a SEQUENCE holding a content-type OID and an explicit
 * [0] element. On read, the OID decides how the body is decoded; on write, whichever payload field
 * is set decides. ContentInfoSequence wraps any number of these in one SEQUENCE and reads until
 * the reader reports no more children. Each Begin call is paired with an End call so that reader
 * and writer stay at the right nesting level.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
	class ContentInfo
	{
		public virtual void ReadContentInfo(Asn1Reader a)
		{
			a.BeginSequence();
			ContentType = a.ReadOid();
			a.ExpectTag(0xa0);
			// "1.2.840.113549.1.7.1"
			if ((ContentType.Equals("1.2.840.113549.1.7.1")))
			{
				// Tag 0x24 is a constructed OCTET STRING, so its primitive segments are read one
				// by one and joined into RawContent. For example, segments of 3 and 5 bytes give 8
				// bytes, which are later written back as one primitive OCTET STRING.
				if ((a.PeekTagByte() == 0x24))
				{
					ByteBuffer ms = new ByteBuffer();
					a.ExpectTag(0x24);
					while (a.HasMoreChildren())
					{
						ms.Append(a.ReadRawContent());
					}

					a.EndElement();
					RawContent = ms.ToArray();
				}
				else
				{
					RawContent = a.ReadRawContent();
				}
			}
			// "1.2.840.113549.1.7.2"
			else if ((ContentType.Equals("1.2.840.113549.1.7.2")))
			{
				SignedPayload = new SignedData2();
				SignedPayload.Decode(a);
			}
			// "1.2.840.113549.1.7.3"
			else if ((ContentType.Equals("1.2.840.113549.1.7.3")))
			{
				SignedDataValue = new SignedData();
				SignedDataValue.ReadSignedData(a);
			}
			//"1.2.840.113549.1.7.6"
			else if ((ContentType.Equals("1.2.840.113549.1.7.6")))
			{
				DigestedDataValue = new VersionedContentInfo();
				DigestedDataValue.Decode(a);
			}
			else
			{
				// Any other OID stops the read with error 446 instead of skipping the body.
				throw new PdfException(446, "Unsupported ContentInfo.contentType " + ContentType);
			}

			// Closes the [0] element opened by ExpectTag before the outer sequence is closed.
			a.EndElement();
			a.EndSequence();
		}

		public virtual void WriteContentInfo(Asn1Writer a)
		{
			a.BeginSequence();
			a.WriteOid(ContentType);
			a.BeginElement(0xa0);
			// "1.2.840.113549.1.7.1"
			if (RawContent != null)
			{
				a.WriteOctetString(RawContent);
			}
			else if (SignedPayload != null)
			{
				// "1.2.840.113549.1.7.2"
				SignedPayload.Encode(a);
			}
			else if (SignedDataValue != null)
			{
				// "1.2.840.113549.1.7.3"	  
				SignedDataValue.WriteSignedData(a);
			}
			else if (DigestedDataValue != null)
			{
				// "1.2.840.113549.1.7.6"	  
				DigestedDataValue.Encode(a);
			}
			else
			{
				throw new PdfException(445, "SignedData must be specified.");
			}

			a.EndElement();
			a.EndSequence();
		}


		public string ContentType = "";
		public byte[] RawContent;
		public SignedData2 SignedPayload;
		public SignedData SignedDataValue;
		public VersionedContentInfo DigestedDataValue;
	} // class ContentInfo

	class ContentInfoSequence
	{
		public void ReadContentInfos(Asn1Reader a)
		{
			a.BeginSequence();
			while (a.HasMoreChildren())
			{
				ContentInfo cmsmsg = new ContentInfo();
				cmsmsg.ReadContentInfo(a);
				Items.Add(cmsmsg);
			}

			a.EndSequence();
		}

		public void WriteContentInfos(Asn1Writer a)
		{
			a.BeginSequence();
			// Iterate through each message and write it.
			for (int i = 0; i < Items.Count; i++)
			{
				(Items[i]).WriteContentInfo(a);
			}

			a.EndSequence();
		}
		
		public System.Collections.Generic.List<ContentInfo> Items = new List<ContentInfo>();
	}
}
