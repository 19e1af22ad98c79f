using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID, an algorithm, and optional values that may come either as a constructed [0] holding
	/// several octet strings or as a single primitive value.
	/// </summary>
	class CertificatePath {
		public string PathLabel = "";
		public bool UseTaggedForm = true;
		public AlgorithmIdentifier PathAlgorithm = new AlgorithmIdentifier();
		public ByteBuffer2 PathValues = null;
		// ref: RFC3852


		public void ReadCertificatePath(AsnParser parser) {
			parser.BeginSequence();

			PathLabel = parser.ReadOid();

			PathAlgorithm.ReadFrom(parser);

			if (parser.HasMoreChildren()) {
				PathValues = new ByteBuffer2();

				// The 0x20 bit marks a constructed encoding. Its segments are concatenated into
				// PathValues, and otherwise one value is read.
				if ((parser.PeekTag() & 0x20) == 0x20) {
					parser.BeginElement(0xA0);
					while (parser.HasMoreChildren()) {
						PathValues.AppendAll(parser.ReadOctetString());
					}
					parser.EndElement();
				} else {
					PathValues.AppendAll(parser.ReadOctetString());
				}
			}

			parser.EndSequence();
		}

		public void WriteCertificatePath(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(PathLabel);
			PathAlgorithm.WriteTo(builder);
			if (PathValues != null) {
				// The write form comes from UseTaggedForm, not from how the data was read. The
				// values are always written as a single concatenated octet string.
				if (UseTaggedForm) {
					builder.WriteTlv(0x80, PathValues.ToArray());
				} else {
					builder.BeginElement(0xA0);
					builder.WriteOctetString(PathValues.ToArray());
					builder.EndElement();
				}
			}

			builder.EndSequence();
		}
	} // CertificatePath
} // PdfSigning2
