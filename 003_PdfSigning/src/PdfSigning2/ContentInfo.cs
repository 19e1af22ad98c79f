using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A content-type OID and an explicit [0] body, decoded as data, signed, enveloped or encrypted
	/// data according to the OID.
	/// </summary>
	class ContentInfo {
		public string ContentType = "";
		public byte[] RawData = null;
		public SignedData SignedDataValue = null;
		public EnvelopedData EnvelopedDataValue = null;
		public VersionedData EncryptedDataValue = null;
		// ref: RFC5652

		public virtual void ReadContentInfo(AsnParser parser) {
			parser.BeginSequence();

			ContentType = parser.ReadOid();

			parser.BeginElement(0xA0);
			if (ContentType.Equals("1.2.840.113549.1.7.1")) {
				// 0x24 is a constructed OCTET STRING. Its segments are joined so that RawData
				// holds the whole content.
				if (parser.PeekTag() == 0x24) { // OCTET-STRING
					ByteBuffer2 pdf = new ByteBuffer2();

					parser.BeginElement(0x24);
					while (parser.HasMoreChildren()) {
						pdf.AppendAll(parser.ReadRawContent());
					}
					parser.EndElement();

					RawData = pdf.ToArray();
				} else {
					RawData = parser.ReadRawContent();
				}
			} else if (ContentType.Equals("1.2.840.113549.1.7.2")) {
				SignedDataValue = new SignedData();
				SignedDataValue.ReadFrom(parser);
			} else if (ContentType.Equals("1.2.840.113549.1.7.3")) {
				EnvelopedDataValue = new EnvelopedData();
				EnvelopedDataValue.ReadEnvelopedData(parser);
			} else if (ContentType.Equals("1.2.840.113549.1.7.6")) {
				EncryptedDataValue = new VersionedData();
				EncryptedDataValue.ReadFrom(parser);
			} else {
				// Any other content type is rejected here, before its body is parsed.
				throw new EngineException(446, "Unsupported ContentInfo.contentType " + ContentType);
			}
			parser.EndElement();

			parser.EndSequence();
		}

		public virtual void WriteContentInfo(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(ContentType);

			builder.BeginElement(0xA0);
			// The body is chosen by the first non-null field, not by ContentType, so a caller must
			// keep the two consistent.
			if (RawData != null) {
				builder.WriteOctetString(RawData);
			} else if (SignedDataValue != null) {
				SignedDataValue.WriteTo(builder);
			} else if (EnvelopedDataValue != null) {
				EnvelopedDataValue.WriteEnvelopedData(builder);
			} else if (EncryptedDataValue != null) {
				EncryptedDataValue.WriteTo(builder);
			} else {
				// Writing with no body set throws, so at least one body field must be assigned.
				throw new EngineException(445, "SignedData must be specified.");
			}
			builder.EndElement();

			builder.EndSequence();
		}
	} // ContentInfo
} // PdfSigning2
