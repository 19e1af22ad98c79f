using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Content type plus an optional explicit [0] payload. A time-stamp token's TSTInfo is parsed
	/// into InnerContainer, and the other content types are kept as plain bytes.
	/// </summary>
	class EncapsulatedContentInfo {
		public string ContentType = "";
		public byte[] ContentBytes = null;
		public TimeStampRequest InnerContainer = null;


		public void ReadEncapsulated(AsnParser parser) {
			parser.BeginSequence();

			ContentType = parser.ReadOid();

			if (parser.HasMoreChildren()) {
				// explicit [0]

				parser.BeginElement(0xA0);

				// For a TSTInfo the raw capture wraps the parse, so ContentBytes keeps the exact
				// encoded bytes as well as the decoded structure.
				if (ContentType.Equals("1.2.840.113549.1.9.16.1.4")) {
					parser.BeginElement(0x04);
					parser.BeginRawData();

					InnerContainer = new TimeStampRequest();
					InnerContainer.ReadFrom(parser);
					ContentBytes = parser.EndRawData();

					parser.EndElement();
				} else {
					ContentBytes = parser.ReadContentBytes();
				}

				parser.EndElement();
			}

			parser.EndSequence();
		}

		public void WriteEncapsulated(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(ContentType);

			// ContentBytes is written ahead of InnerContainer, so a round-tripped time-stamp token
			// keeps its original bytes and is not re-encoded from fields.
			if (ContentBytes != null) {
				builder.BeginElement(0xA0);
				builder.WriteOctetString(ContentBytes);
				builder.EndElement();
			} else if (InnerContainer != null) {
				builder.BeginElement(0xA0);
				builder.BeginElement(0x04);
				InnerContainer.WriteTo(builder);
				builder.EndElement();
				builder.EndElement();
			}

			builder.EndSequence();
		}
	} // EncapsulatedContentInfo
} // PdfSigning2
