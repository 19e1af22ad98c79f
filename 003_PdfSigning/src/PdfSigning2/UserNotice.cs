using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An optional notice reference, identified by a 0x30 tag, followed by optional explicit text.
	/// </summary>
	class UserNotice {
		public DisplayBlock NoticeRef = null;
		public DisplayTextChoice ExplicitText = null;
		
		public void ReadUserNotice(AsnParser parser) {
			parser.BeginSequence();

			if (parser.HasMoreChildren()) {
				if (parser.PeekTag() == 0x30) {
					NoticeRef = new DisplayBlock();
					NoticeRef.ReadDisplayBlock(parser);
				}
				
				if (parser.HasMoreChildren()) {
					ExplicitText = new DisplayTextChoice();
					ExplicitText.ReadDisplayTextChoice(parser);
				}
			}

			parser.EndSequence();
		}

		public void WriteUserNotice(AsnBuilder builder) {
			builder.BeginSequence();

			if (NoticeRef != null) NoticeRef.WriteDisplayBlock(builder);
			if (ExplicitText != null) ExplicitText.WriteDisplayTextChoice(builder);

			builder.EndSequence();
		}
	} // UserNotice
} // PdfSigning2
