using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Version, an optional [0] algorithm, a body algorithm and an octet string, under a
	/// caller-chosen tag.
	/// </summary>
	class VersionedElement {
		public int Version = 0;
		public AlgorithmIdentifier OptionalElement = null;
		public AlgorithmIdentifier ElementBody = new AlgorithmIdentifier();
		public byte[] Digest = PdfConstants.EmptyBytes;


		public void ReadVersionedElement(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			Version = parser.ReadInt32();

			// The optional element is present only when the next tag is 0xA0. Otherwise the parse
			// goes straight to the body algorithm.
			if (parser.PeekTag() == 0xA0) {
				OptionalElement = new AlgorithmIdentifier();
				OptionalElement.ReadFrom(parser, 0xA0);
			}

			ElementBody.ReadFrom(parser);
			Digest = parser.ReadOctetString();

			parser.EndElement();
		}

		public void WriteVersionedElement(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			builder.WriteInt32(Version);

			if (OptionalElement != null) {
				OptionalElement.WriteTo(builder, 0xA0);
			}

			ElementBody.WriteTo(builder);
			builder.WriteOctetString(Digest);

			builder.EndElement();
		}

	} // VersionedElement
} // PdfSigning2
