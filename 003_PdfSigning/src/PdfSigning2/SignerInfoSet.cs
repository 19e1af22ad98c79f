using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A SEQUENCE of signer entries followed by an optional SEQUENCE of attributes. Null
	/// Certificates means the attribute group was absent.
	/// </summary>
	class SignerInfoSet {
		public System.Collections.Generic.List<SignerInfo2> Signers = new System.Collections.Generic.List<SignerInfo2>();
		public System.Collections.Generic.List<Attribute> Certificates = null;
		// ref: RFC5035 and RFC3161


		public void ReadSignerInfoSet(AsnParser parser) {
			parser.BeginSequence();

			parser.BeginSequence();
			while (parser.HasMoreChildren()) {
				SignerInfo2 ped = new SignerInfo2();
				ped.ReadSignerInfo(parser);
				Signers.Add(ped);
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

		public void WriteSignerInfoSet(AsnBuilder builder) {
			builder.BeginSequence();

			builder.BeginSequence();
			for (int i = 0; i < Signers.Count; i++ ) {
				Signers[i].WriteSignerInfo(builder);
			}
			builder.EndSequence();
			if (Certificates != null) {
				builder.BeginSequence();
				Attribute.WriteAttributes(Certificates, builder);
				builder.EndSequence();
			}

			builder.EndSequence();
		}
	} // SignerInfoSet
} // PdfSigning2
