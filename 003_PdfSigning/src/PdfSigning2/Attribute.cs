using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID with an optional SEQUENCE of values. Null Values means the SEQUENCE was absent, while
	/// an empty list writes an empty SEQUENCE.
	/// </summary>
	class Attribute {
		public string AttributeType = "";
		public System.Collections.Generic.List<AttributeValue> Values = null;


		public void ReadAttribute(AsnParser parser) {
			parser.BeginSequence();

			AttributeType = parser.ReadOid();

			if (parser.HasMoreChildren()) {
				Values = new System.Collections.Generic.List<AttributeValue>();

				parser.BeginSequence();
				while (parser.HasMoreChildren()) {
					AttributeValue pkiText = new AttributeValue();
					pkiText.ReadAttributeValue(parser);
					Values.Add(pkiText);
				}
				parser.EndSequence();
			}

			parser.EndSequence();
		}

		public void WriteAttribute(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(AttributeType);
			if (Values != null) {
				builder.BeginSequence();
				for (int i = 0; i < Values.Count; i++) {
					Values[i].WriteAttributeValue(builder);
				}
				builder.EndSequence();
			}

			builder.EndSequence();
		}

		/// <summary>
		/// Appends every remaining child at the current level to attributes. The caller opens and
		/// closes the enclosing SEQUENCE.
		/// </summary>
		public static void ReadAttributes(AsnParser parser, System.Collections.Generic.List<Attribute> attributes) {
			while (parser.HasMoreChildren()) {
				Attribute c = new Attribute();
				c.ReadAttribute(parser);
				attributes.Add(c);
			}
		}

		/// <summary>
		/// Writes no enclosing SEQUENCE. The caller has to supply one.
		/// </summary>
		public static void WriteAttributes(System.Collections.Generic.List<Attribute> attributes, AsnBuilder builder) {
			for (int i = 0; i < attributes.Count; i++ ) {
				attributes[i].WriteAttribute(builder);
			}
		}
	} // Attribute
} // PdfSigning2
