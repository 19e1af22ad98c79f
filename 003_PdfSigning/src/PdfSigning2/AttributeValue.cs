using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID followed by one raw element that is copied through without being decoded.
	/// </summary>
	class AttributeValue {
		public string ValueType = "";
		public byte[] ValueBytes = PdfConstants.EmptyBytes;

		public void ReadAttributeValue(AsnParser parser) {
			parser.BeginSequence();
			ValueType = parser.ReadOid();
			ValueBytes = parser.ReadRawElement();
			parser.EndSequence();
		}

		public void WriteAttributeValue(AsnBuilder builder) {
			builder.BeginSequence();
			builder.WriteOid(ValueType);
			builder.WriteRaw(ValueBytes);
			builder.EndSequence();
		}
	} // AttributeValue
} // PdfSigning2
