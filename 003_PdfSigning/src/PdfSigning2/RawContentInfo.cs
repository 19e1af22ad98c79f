using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A ContentInfo that keeps its exact encoded bytes. Writing reuses those bytes, so later field
	/// edits have no effect.
	/// </summary>
	class RawContentInfo : ContentInfo {
		public byte[] RawBytes = PdfConstants.EmptyBytes;

		public override void ReadContentInfo(AsnParser parser) {
			parser.BeginRawData();
			base.ReadContentInfo(parser);
			RawBytes = parser.EndRawData(); // reencode
		}

		public override void WriteContentInfo(AsnBuilder builder) {
			// RawBytes is empty only when nothing was read. In that case the fields are encoded
			// instead.
			if (RawBytes.Length != 0) {
				// reencoded
				builder.WriteRaw(RawBytes);
			} else {
				base.WriteContentInfo(builder);
			}
		}
	} // RawContentInfo
} // PdfSigning2
