using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A choice by tag: 0x80 gives raw bytes, 0xA1 gives a signature value, and anything else gives
	/// an issuer-and-serial.
	/// </summary>
	class ParameterChoice {
		public IssuerAndSerialNumber GenericChoice = null;
		public byte[] TaggedBytes = null;
		public SignatureValue SignatureElement = null;
		// ref: RFC3852


		public void ReadParameterChoice(AsnParser parser) {
			int tag = parser.PeekTag();
			if (tag == 0x80) {
				TaggedBytes = parser.ReadContentBytes();
			} else if (tag == 0xA1) {
				SignatureElement = new SignatureValue();
				SignatureElement.ReadSignatureValue(parser, tag);
			} else {
				GenericChoice = new IssuerAndSerialNumber();
				GenericChoice.ReadFrom(parser);
			}
		}

		public void WriteParameterChoice(AsnBuilder builder) {
			// Write priority is GenericChoice, then TaggedBytes, then SignatureElement. Only the
			// first non-null field is written.
			if (GenericChoice != null) {
				GenericChoice.WriteTo(builder);
			} else if (TaggedBytes != null) {
				builder.WriteTlv(0x80, TaggedBytes);
			} else if (SignatureElement != null) {
				SignatureElement.WriteSignatureValue(builder, 0xA1);
			}
		}
	} // ParameterChoice
} // PdfSigning2
