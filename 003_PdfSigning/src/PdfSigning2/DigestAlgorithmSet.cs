using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A SEQUENCE of entries followed by an optional SEQUENCE of attributes. Null Certificates
	/// means the attribute group was absent.
	/// </summary>
	class DigestAlgorithmSet {
		public System.Collections.Generic.List<DigestAlgorithm> Algorithms = new System.Collections.Generic.List<DigestAlgorithm>();
		public System.Collections.Generic.List<Attribute> Certificates = null;
		// ref: RFC5035 and RFC3161


		public void ReadDigestAlgorithmSet(AsnParser parser) {
			parser.BeginSequence();

			parser.BeginSequence();
			while (parser.HasMoreChildren()) {
				DigestAlgorithm pedrec = new DigestAlgorithm();
				pedrec.ReadDigestAlgorithm(parser);
				Algorithms.Add(pedrec);
			}
			parser.EndSequence();

			if (parser.HasMoreChildren()) {
				Certificates = new System.Collections.Generic.List<Attribute>();
				parser.BeginSequence();
				Attribute.ReadAttributes(parser, Certificates);
				parser.EndSequence();
			}

			parser.EndSequence();
		}

		public void WriteDigestAlgorithmSet(AsnBuilder builder) {
			builder.BeginSequence();

			builder.BeginSequence();
			for (int i = 0; i < Algorithms.Count; i++ ) {
				Algorithms[i].WriteDigestAlgorithm(builder);
			}
			builder.EndSequence();
			if (Certificates != null) {
				builder.BeginSequence();
				Attribute.WriteAttributes(Certificates, builder);
				builder.EndSequence();
			}

			builder.EndSequence();
		}
	} // DigestAlgorithmSet
} // PdfSigning2
