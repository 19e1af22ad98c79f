using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	// ref: RFC3852
	class RecipientSet {
		/// <summary>
		/// Version, then a parameter choice in explicit [0], an identifier octet string in explicit
		/// [1], an algorithm, and a SEQUENCE of recipient entries, under a caller-chosen tag.
		/// </summary>
		public int Version = 3;
		public ParameterChoice Parameters = new ParameterChoice();
		public byte[] Identifier = null;
		public AlgorithmIdentifier Originator = new AlgorithmIdentifier();
		public System.Collections.Generic.List<RecipientEntry> Recipients = new System.Collections.Generic.List<RecipientEntry>();

		public void ReadRecipientSet(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			Version = parser.ReadInt32();

			// Both [0] and [1] are required on read. A missing tag makes BeginElement fail instead
			// of skipping the field.
			parser.BeginElement(0xA0);
			Parameters.ReadParameterChoice(parser);
			parser.EndElement();

			parser.BeginElement(0xA1);
			Identifier = parser.ReadContentBytes();
			parser.EndElement();

			Originator.ReadFrom(parser);

			parser.BeginSequence();
			// An empty recipient SEQUENCE leaves Recipients empty. On write it comes back out as
			// an empty SEQUENCE.
			while (parser.HasMoreChildren()) {
				RecipientEntry digest = new RecipientEntry();
				digest.ReadRecipientEntry(parser);
				Recipients.Add(digest);
			}
			parser.EndSequence();

			parser.EndElement();
		}

		public void WriteRecipientSet(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			builder.WriteInt32(Version);

			builder.BeginElement(0xA0);
			Parameters.WriteParameterChoice(builder);
			builder.EndElement();

			builder.BeginElement(0xA1);
			builder.WriteOctetString(Identifier);
			builder.EndElement();

			Originator.WriteTo(builder);

			builder.BeginSequence();

			for (int i = 0; i < Recipients.Count; i++)
				Recipients[i].WriteRecipientEntry(builder);

			builder.EndSequence();

			builder.EndElement();
		}
	} // RecipientSet
} // PdfSigning2
