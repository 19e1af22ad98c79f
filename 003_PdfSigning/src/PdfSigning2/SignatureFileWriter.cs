/*
 * Writes a parser's node tree to a file in the layout SignatureFileReader reads. The file holds
 * the two signature bytes, then each node depth-first as three length-prefixed strings, the
 * attribute count and attributes, the child count and the children. Save opens the file, writes
 * the header and starts WriteNode at the parser's root.
 */
using System;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	internal class SignatureFileWriter
	{
		/// <summary>
		/// The same two values that WriteSignature writes and ReadSignature checks.
		/// </summary>
		public const byte SignatureFirstByte = 0x07;
		public const byte SignatureSecondByte = 0x02;
		
		
		/// <summary> Writes the signature bytes and the parsed tree out to the file</summary>
		/// <param name="parser">The parser holding the tree to write.
		/// </param>
		/// <param name="fileName">The file to write to.
		/// </param>
        public void Save(XmlTextParser parser, string fileName)
		{
			StreamAdapter stream = null;
			
			try
			{
				// FileMode.Create replaces any existing file. A failure anywhere is wrapped as
				// EngineException, and the stream is still closed.
				stream = StreamAdapter.FromStream(TempFile.Open(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read));
				WriteSignature(stream);
				TreeNode root = parser._rootNode;
				WriteNode(stream, root);
				
				return ;
			}
			catch (System.Exception e)
			{
				throw new EngineException(e);
			}
			finally
			{
				if (stream != null)
				{
					try
					{
						stream.Close();
					}
					catch (System.IO.IOException)
					{
					}
				}
			}
		}
		
		public void WriteToStream(XmlTextParser parser, StreamAdapter stream)
		{
		}
		
		private void WriteSignature(StreamAdapter stream)
		{
			byte[] signature = new byte[]{0x07, 0x02};
			stream.Write(signature, 0, signature.Length);
		}
		
		private void WriteNode(StreamAdapter stream, TreeNode node)
		{
			WriteString(stream, node.GetName());
			WriteString(stream, node.GetValue());
			WriteString(stream, node.GetText());
			
			WriteInt(stream, node.Attributes.Count);
			for (int i = 0; i < node.Attributes.Count; i++)
			{
				XmlAttributeEntry attribute = (XmlAttributeEntry) node.Attributes[i];
				WriteAttribute(stream, attribute);
			}
			
			// The count written must equal the number of siblings walked below, because the reader
			// reads exactly that many child records after it.
			WriteInt(stream, node.GetNodeCount());
            for (TreeNode child = node.GetFirstChild(); child != null; child = child.GetNextSibling())
			{
				WriteNode(stream, child);
			}
		}

		private void WriteNamespace(StreamAdapter stream, NamespaceDeclaration declaration)
		{
			WriteString(stream, declaration.GetPrefixValue());
			WriteString(stream, declaration.GetNamespaceUriValue());
		}
		
		private void WriteAttribute(StreamAdapter stream, XmlAttributeEntry attribute)
		{
            // A prefixed attribute is written as "prefix:local" so the reader's CreateEntityName
            // splits it back into prefix and local name.
            string ns = attribute.GetPrefix();
            if (ns != null && ns.Length > 0) {
                WriteString(stream, ns + ":" + attribute.GetLocalName());
            }
            else {
                WriteString(stream, attribute.GetLocalName());
            }
			WriteString(stream, attribute.GetNamespaceUri());
			WriteString(stream, attribute.GetValue());
		}
		
		private void WriteString(StreamAdapter stream, System.String text)
		{
			// Both null and "" write length 0, which the reader returns as "".
			if (text == null || text.Length == 0)
			{
				WriteInt(stream, 0);
				return ;
			}
			// The reader reads exactly this many bytes back, so the count has to equal the length
			// of the array GetBytes returns.
			WriteInt(stream, text.Length);
			byte[] bytes = StringHelper.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
		
		private void WriteInt(StreamAdapter stream, int value)
		{
			byte[] bytes = StringHelper.IntToBytes(value);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
