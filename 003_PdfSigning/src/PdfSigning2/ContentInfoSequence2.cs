using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A SEQUENCE of ContentInfo entries. Items added on read are appended to any already in the
	/// list.
	/// </summary>
	class ContentInfoSequence2 {
		public System.Collections.Generic.List<ContentInfo> Items = new System.Collections.Generic.List<ContentInfo>();

		public void ReadContentInfoSequence(AsnParser parser) {
			for (parser.BeginSequence(); parser.HasMoreChildren(); ) {
				ContentInfo ci = new ContentInfo();
				ci.ReadContentInfo(parser);
				Items.Add(ci);
			}
			parser.EndSequence();
		}

		public void WriteContentInfoSequence(AsnBuilder builder) {
			builder.BeginSequence();
			for (int i = 0; i < Items.Count; i++) {
				Items[i].WriteContentInfo(builder);
			}
			builder.EndSequence();
		}
	} // ContentInfoSequence2
} // PdfSigning2
