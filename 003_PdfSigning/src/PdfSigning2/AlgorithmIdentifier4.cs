using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	// ref: RFC3852
	class AlgorithmIdentifier4 {
		/// <summary>
		/// An algorithm OID with optional raw parameters. A null Parameters means the field was
		/// absent, and on write it is omitted.
		/// </summary>
		public string Oid = "";
		public byte[] Parameters = null;

		public void ReadAlgorithmIdentifier(AsnParser parser) {
			parser.BeginSequence();

			Oid = parser.ReadOid();
			if (parser.HasMoreChildren()) {
				Parameters = parser.ReadRawElement();
			}

			parser.EndSequence();
		}

		public void WriteAlgorithmIdentifier(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(Oid);
			if (Parameters != null) builder.WriteRaw(Parameters);

			builder.EndSequence();
		}
	} // AlgorithmIdentifier4
} // PdfSigning2
