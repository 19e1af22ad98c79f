using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A choice chosen by the next tag. A 0xA0 tag means KeyParameters, and any other tag is parsed
	/// as an issuer-and-serial.
	/// </summary>
	class KeyChoice {
		public IssuerAndSerialNumber GenericChoice = null;
		public KeyParameterInfo KeyParameters = null;
		// ref: RFC3852


		public void ReadKeyChoice(AsnParser parser) {
			int tag = parser.PeekTag();
			if (tag == 0xA0) {
				KeyParameters = new KeyParameterInfo();
				KeyParameters.ReadKeyParameterInfo(parser, tag);
			} else {
				GenericChoice = new IssuerAndSerialNumber();
				GenericChoice.ReadFrom(parser);
			}
		}

		public void WriteKeyChoice(AsnBuilder builder) {
			// If both fields are set, GenericChoice wins. If neither is set, nothing is written.
			if (GenericChoice != null) {
				GenericChoice.WriteTo(builder);
			} else if (KeyParameters != null) {
				KeyParameters.WriteKeyParameterInfo(builder, 0xA0);
			}
		}
	} // KeyChoice
} // PdfSigning2
