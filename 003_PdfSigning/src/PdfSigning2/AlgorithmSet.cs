using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Version, an optional SEQUENCE of strings and an optional BIT STRING label. A version of -1
	/// means nothing was read.
	/// </summary>
	class AlgorithmSet {
		public int Version = -1;
		public System.Collections.Generic.List<string> Oids = null;
		public string Label = null;

		public void ReadAlgorithmSet(AsnParser parser) {
			parser.BeginSequence();

			Version = parser.ReadInt32();

			if (parser.HasMoreChildren()) {
				// The string list is recognized only by a 0x30 tag. Whatever follows it is taken
				// as the label.
				if (parser.PeekTag() == 0x30) {
					parser.BeginSequence();
					Oids = new System.Collections.Generic.List<string>();
					while (parser.HasMoreChildren()) {
						Oids.Add(parser.ReadAsciiString());
					}
					parser.EndSequence();
				}

				if (parser.HasMoreChildren()) {
					Label = StringHelper.Latin1Text(parser.ReadBitString());
				}
			}

			parser.EndSequence();
		}

		public void WriteAlgorithmSet(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteInt32(Version);

			if (Oids != null) {
				builder.BeginSequence();
				for (int i = 0; i < Oids.Count; i++) {
					builder.WriteUtf8String(Oids[i]);
				}
				builder.EndSequence();
			}

			if (Label != null) {
				builder.WriteBitString(StringHelper.Latin1Bytes(Label));
			}

			builder.EndSequence();
		}
	} // AlgorithmSet
} // PdfSigning2
