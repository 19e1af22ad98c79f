/*
 * Decodes a SEQUENCE of UTF8String blocks and joins their texts with a separator;
 * AttributeTypeValue uses CRLF as that separator.
 */
using System.Text;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class PemBlockCollection : Asn1Element
	{
		private ObjectList blocks = new ObjectList();

		public PemBlockCollection()
		{
			expectedTag = 48;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Every remaining child is decoded as a UTF8String and kept in order.
			while (HasRemainingContent(data, offset))
			{
				Asn1Utf8StringElement block = new Asn1Utf8StringElement();
				offset = block.Decode(data, offset);
				blocks.Add(block);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		public string JoinEncodedBlocks(string separator)
		{
			if (blocks.Count == 0)
			{
				return "";
			}
			StringBuilder sb = new StringBuilder("");
			for (int i = 0; i < blocks.Count; i++)
			{
				// The separator is added only after non-empty output. For example, "" then "b"
				// gives "b", while "a", "", "b" gives two separators between a and b.
				if (sb.Length > 0)
				{
					sb.Append(separator);
				}
				Asn1Utf8StringElement block = (Asn1Utf8StringElement)blocks[i];
				sb.Append(StringHelper.Utf8BytesToString(block.content));
			}
			return sb.ToString();
		}
	}
}
