using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A display text that remembers its string tag: 0x1E BMP, 0x0C UTF8 or 0x1A Visible. Any other
	/// tag throws on read.
	/// </summary>
	class DisplayTextChoice {
		public string Text = "";
		public int TextTag = -1;

		public void ReadDisplayTextChoice(AsnParser parser) {
			TextTag = parser.PeekTag();
			if (TextTag == 0x1E) {
				Text = parser.ReadBmpString(); // BMPString
			} else if (TextTag == 0x0C) {
				Text = parser.ReadUtf8String(); // UTF8String
			} else if (TextTag == 0x1A) {
				Text = parser.ReadGeneralString(); // VisibleString
			} else {
				throw new EngineException(446, "Unsupported DisplayText choice " + TextTag.ToString());
			}
		}

		public void WriteDisplayTextChoice(AsnBuilder builder) {
			if (TextTag == 0x1E) {
				builder.WriteBmpString(Text);
			} else if (TextTag == 0x0C) {
				builder.WriteUtf8String(Text);
			} else if (TextTag == 0x1A) {
				builder.WriteVisibleString(Text);
			} else {
				// This branch is reached only for a TextTag set by hand, including the default of
				// -1.
				builder.WriteTlv(TextTag, StringHelper.GetBytes(Text));
			}
		}
	} // DisplayTextChoice
} // PdfSigning2
