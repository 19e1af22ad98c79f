/*
 * Rebuilds a parser's node tree from a binary file that starts with the two bytes 0x07 0x02. Node
 * records follow in pre-order: qualified name, namespace URI, text, the attribute count with each
 * attribute's name, namespace URI and value, then the child count. Every string is a 4-byte length
 * followed by that many bytes. ReadNode rebuilds the tree with explicit stacks and hands the root
 * to the parser, and each prefix and URI pair met is recorded once in a namespace list shared with
 * every created node.
 */
using System;
using System.Collections.Generic;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	internal class SignatureFileReader
	{
		/// <summary>
		/// Width of every length and count field; ReadInt fills intBuffer to exactly this size.
		/// </summary>
		internal const int IntegerSize = 4;
		
		private byte[] intBuffer = new byte[IntegerSize];
		/// <summary>
		/// This list is never cleared, so a second load with the same reader adds to the first
		/// load's declarations and passes all of them to the new nodes.
		/// </summary>
		private ObjectList namespaces = new ObjectList();
		
		/// <summary> Loads a tree from the specified file into the parser</summary>
		/// <param name="parser">The parser that receives the tree </param>
		/// <param name="fileName">The file containing the tree 
		/// </param>
		public void Load(XmlTextParser parser, System.String fileName)
		{
			StreamAdapter stream = null;
			try
			{
				// Open failures are wrapped as EngineException. LoadFromStream closes the stream
				// because closeStream is true.
				stream = StreamAdapter.FromStream(TempFile.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
			}
			catch (System.Exception e)
			{
				throw new EngineException(e);
			}
			
			LoadFromStream(parser, stream, true);
		}
		
		public void LoadFromStream(XmlTextParser parser, StreamAdapter stream, bool closeStream)
		{
			try
			{
				// The signature is checked before ResetParser, so a file with a wrong header
				// throws without clearing the parser's current tree. Every failure,
				// EngineException included, is rewrapped.
				ReadSignature(stream);
				parser.ResetParser();
				parser.SetBuildDom(true);
				parser.SetRootNode(ReadNode(stream, parser, null));
			}
			catch (System.Exception e)
			{
				throw new EngineException(e);
			}
			finally
			{
				// The stream is closed only when the caller asked, and an IOException from Close
				// is ignored.
				if (closeStream && stream != null)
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


		private void ReadSignature(StreamAdapter stream)
		{
			byte[] signature = new byte[2];
			// A short read counts as an invalid signature and throws the same code 204.
			bool valid = stream.Read(signature, 0, signature.Length) == signature.Length;
			if (valid)
			{
				valid = signature[0] == 0x07 && signature[1] == 0x02;
			}
			if (!valid)
			{
				throw new EngineException(204, "Invalid signature found in file");
			}
		}
		
		/// <summary>
		/// Builds the tree without recursion. nodes holds the open path from the root, and
		/// remaining holds, for each open node, how many children are still to read. A node is
		/// appended to its parent only after all its children are read, so children keep file
		/// order. Example: a root with 2 children, the first having 1 child, reads root(2), A(1)
		/// and A1(0). A1 goes into A and A into root, then B(0) is read and appended, and root is
		/// returned.
		/// </summary>
		private TreeNode ReadNode(StreamAdapter stream, XmlTextParser parser, TreeNode parent)
		{
			int childCount;
			TreeNode root = ReadNodeHeader(stream, parser, parent, out childCount);
			Stack<TreeNode> nodes = new Stack<TreeNode>();
			Stack<int> remaining = new Stack<int>();
			nodes.Push(root);
			remaining.Push(childCount);
			while (nodes.Count > 0)
			{
				int left = remaining.Pop();
				if (left <= 0)
				{
					TreeNode done = nodes.Pop();
					if (nodes.Count > 0)
					{
						nodes.Peek().AppendChild(done);
					}
					continue;
				}
				remaining.Push(left - 1);
				TreeNode child = ReadNodeHeader(stream, parser, nodes.Peek(), out childCount);
				nodes.Push(child);
				remaining.Push(childCount);
			}
			return root;
		}
		
		private TreeNode ReadNodeHeader(StreamAdapter stream, XmlTextParser parser, TreeNode parent, out int childCount)
		{
			System.String qualifiedName = ReadString(stream);
			System.String namespaceUri = ReadString(stream);
			EntityName name = CreateEntityName(parser, qualifiedName, namespaceUri);
			System.String text = ReadString(stream);
			ObjectList attributes = ReadAttributes(stream, parser);
			// The node gets its parent at creation but is attached by ReadNode later; the
			// reader-wide namespace list goes to every node.
			TreeNode node = new TreeNode(parent, name, attributes, namespaces, 0, 0);
			node.AppendText(text);
			// The child count is read last because in the file it follows the attributes and
			// precedes the children.
			childCount = ReadInt(stream);
			return node;
		}
		
		private ObjectList ReadAttributes(StreamAdapter stream, XmlTextParser parser)
		{
			int count = ReadInt(stream);
			ObjectList attributes = new ObjectList();
			for (int i = 0; i < count; i++)
			{
				XmlAttributeEntry attribute = ReadAttribute(stream, parser);
				attributes.Add(attribute);
			}
			return attributes;
		}
		
		private XmlAttributeEntry ReadAttribute(StreamAdapter stream, XmlTextParser parser)
		{
			System.String qualifiedName = ReadString(stream);
			System.String namespaceUri = ReadString(stream);
			EntityName name = CreateEntityName(parser, qualifiedName, namespaceUri);
			System.String value = ReadString(stream);
			return new XmlAttributeEntry(name.LocalName, name.Namespace, name.Prefix, value);
		}
		
		private System.String ReadString(StreamAdapter stream)
		{
			// A length of 0 gives "" without reading, and a negative length throws code 204.
			int length = ReadInt(stream);
			if (length == 0)
			{
				return "";
			}
			if (length < 0)
			{
				throw new EngineException(204, "Invalid string length found in file");
			}
			System.IO.MemoryStream buffer = new System.IO.MemoryStream();
			// Bytes are read in chunks of at most 8192, so a large declared length doesn't
			// allocate its full size up front. If the stream ends early, the loop stops and the
			// bytes read so far are decoded.
			byte[] chunk = new byte[Math.Min(length, 8192)];
			int left = length;
			while (left > 0)
			{
				int read = stream.Read(chunk, 0, Math.Min(left, chunk.Length));
				if (read <= 0)
				{
					break;
				}
				buffer.Write(chunk, 0, read);
				left -= read;
			}
			byte[] bytes = buffer.ToArray();
			return StringHelper.GetString(bytes, 0, bytes.Length);
		}
		
		private EntityName CreateEntityName(XmlTextParser parser, System.String qualifiedName, System.String namespaceUri)
		{
			System.String localName = qualifiedName;
			// Only a colon after the first character splits the name: "ds:Signature" gives prefix
			// "ds" and local name "Signature", while ":x" and "x" keep the whole string as the
			// local name with an empty prefix.
			int colon = qualifiedName.IndexOf(':');
			System.String prefix = "";
			if (colon > 0)
			{
				prefix = StringHelper.Substring(qualifiedName, 0, colon);
				localName = StringHelper.SubstringFrom(qualifiedName, colon + 1);
			}
			RegisterNamespace(prefix, namespaceUri);
			return new EntityName(prefix, localName, namespaceUri, qualifiedName);
		}
		
		private void RegisterNamespace(System.String prefix, System.String namespaceUri)
		{
			// A pair is added only if no declaration has both the same prefix and the same URI, so
			// the same prefix with another URI becomes a separate entry.
			for (int i = 0; i < namespaces.Count; i++)
			{
				NamespaceDeclaration declaration = (NamespaceDeclaration) namespaces[i];
				if (prefix.Equals(declaration.GetPrefixValue()) && namespaceUri.Equals(declaration.GetNamespaceUriValue()))
				{
					return ;
				}
			}
			namespaces.Add(new NamespaceDeclaration(namespaceUri, prefix));
		}
		
		private int ReadInt(StreamAdapter stream)
		{
			int total = 0;
			while (total < IntegerSize)
			{
				// A read may return fewer bytes than asked, so this loops until all four arrive;
				// reaching the end of the stream first throws code 204. The byte order is whatever
				// StringHelper.BytesToInt uses.
				int read = stream.Read(intBuffer, total, IntegerSize - total);
				if (read <= 0)
				{
					throw new EngineException(204, "Unexpected end of file");
				}
				total += read;
			}
			return StringHelper.BytesToInt(intBuffer, 0, IntegerSize);
		}
	}
}
