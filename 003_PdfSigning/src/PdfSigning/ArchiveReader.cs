/*
 * Rebuilds a NavNode tree from a binary archive and installs it as the root of an XmlStreamParser.
 * Each entry point opens or receives a stream, checks a two-byte header, resets the parser with
 * DOM building on, then reads nodes depth-first, each followed by its children. The sync and async
 * paths mirror each other step for step. Every name read also records its prefix and namespace
 * pair in one list, and that same list is handed to each node built. Any failure surfaces as a
 * PdfException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Security;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class ArchiveReader
	{
		internal const int IntSize = 4;

		/// <summary>
		/// Reused by every integer read, so each read overwrites the previous value.
		/// </summary>
		private byte[] intBuffer = new byte[4];
		/// <summary>
		/// Collects distinct prefix/URI pairs across the whole read; every NavNode receives this
		/// same list.
		/// </summary>
		private App.Core.ObjectList namespaceDeclarations = new App.Core.ObjectList();

		public async Task LoadFileAsync(XmlStreamParser a, string b)
		{
			App.Core.ByteStream c = null;
			try
			{
				c = App.Core.ByteStream.FromStream(App.Core.FileInfoWrapper.Open(b, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			catch (System.Exception ex)
			{
				throw new PdfException(ex);
			}
			// Passes true so the file stream opened above is closed once reading ends.
			await ReadArchiveAsync(a, c, true);
		}
        
		public void LoadFile(XmlStreamParser a, string b)
		{
			App.Core.ByteStream c = null;
			try
			{
				c = App.Core.ByteStream.FromStream(App.Core.FileInfoWrapper.Open(b, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			catch (System.Exception ex)
			{
				throw new PdfException(ex);
			}

			ReadArchive(a, c, true);
		}

		public async Task ReadArchiveAsync(XmlStreamParser a, App.Core.ByteStream b, bool c)
		{
			try
			{
				await CheckSignatureAsync(b);
				// Reset and DOM building must come before nodes are read, since SetRoot then
				// installs the finished tree.
				a.Reset();
				a.SetBuildDom(true);

				NavNode root = await ReadNodeAsync(b, a, null);
				a.SetRoot(root);
			}
			catch (System.Exception ex)
			{
				throw new PdfException(ex);
			}finally
			{
				// When c is set, the stream is closed even on failure; an IOException while
				// closing is ignored so it cannot hide the original error.
				if (c && b != null)
				{
					try
					{
						b.Close();
					}
					catch (System.IO.IOException)
					{
					}
				}
			}
		}

		public void ReadArchive(XmlStreamParser a, App.Core.ByteStream b, bool c)
		{
			try
			{
				CheckSignature(b);
				a.Reset();
				a.SetBuildDom(true);

				// Reconstruct the entire tree starting with the root node
				a.SetRoot(ReadNode(b, a, null));
			}
			catch (System.Exception ex)
			{
				throw new PdfException(ex);
			}
			finally
			{
				if (c && b != null)
				{
					try
					{
						b.Close();
					}
					catch (System.IO.IOException)
					{
					}
				}
			}

			
		}
        
		/// <summary>
		/// The first two bytes must be 7 then 2; a short read or any other pair raises error 204.
		/// </summary>
		private void CheckSignature(App.Core.ByteStream a)
		{
			byte[] array = new byte[2];
			bool flag = a.Read(array, 0, array.Length) == array.Length;
			if (flag)
			{
				flag = (array[0] == 7 && array[1] == 2);
			}
			if (!flag)
			{
				throw new PdfException(204, "Invalid signature found in file");
			}
		}

		private async Task CheckSignatureAsync(App.Core.ByteStream a)
		{
			byte[] b;
			bool c;

			b = new byte[2];
			c = await a.ReadAsync(b, 0, b.Length) == b.Length;
			if (c)
			{
				c = b[0] == 7 && b[1] == 2;
			}
			if (!c)
			{
				throw new PdfException(204, "Invalid signature found in file");
			}

			return;
		}

        /// <summary>
        /// Record layout: name, namespace URI, text, attribute block, child count, then that many
        /// child records read recursively with this node as parent.
        /// </summary>
        private NavNode ReadNode(App.Core.ByteStream a, XmlStreamParser b, NavNode c)
        {
			string text = this.ReadString(a);
			string text2 = this.ReadString(a);
			QualifiedName e = this.CreateName(b, text, text2);
			string data = this.ReadString(a);
			App.Core.ObjectList bkmkAttrList = this.ReadAttributes(a, b);

			// Both trailing numeric arguments are fixed at 0 for every rebuilt node.
			NavNode node = new NavNode(c, e, bkmkAttrList, this.namespaceDeclarations, 0, 0);
			node.AppendText(data); 

			// Recursively reconstruct its children
			int num8 = this.ReadInt(a);
			for (int i = 0; i < num8; i++)
			{
				NavNode bookmark = this.ReadNode(a, b, node);
				node.AppendChild(bookmark);
			}
			return node;
		}

		private async Task<NavNode> ReadNodeAsync(App.Core.ByteStream a, XmlStreamParser b, NavNode c)
		{
			string name = await ReadStringAsync(a);
			string destination = await ReadStringAsync(a);
            QualifiedName e = CreateName(b, name, destination);
            string data = await ReadStringAsync(a);
            App.Core.ObjectList bkmkAttrList = await ReadAttributesAsync(a, b);

			NavNode bookmark = new NavNode(c, e, bkmkAttrList, this.namespaceDeclarations, 0, 0);
			bookmark.AppendText(data);

			// Recursively reconstruct its children
			int num8 = await ReadIntAsync(a);

			for (int i = 0; i < num8; i++)
			{
				NavNode child = await this.ReadNodeAsync(a, b, bookmark);
				bookmark.AppendChild(child);
			}
			return bookmark;
		}

		/// <summary>
		/// An attribute block is a count followed by that many attribute records; a count of 0
		/// gives an empty list.
		/// </summary>
		private App.Core.ObjectList ReadAttributes(App.Core.ByteStream a, XmlStreamParser b)
		{
			int capacity = ReadInt(a);
			App.Core.ObjectList list = new App.Core.ObjectList(capacity);
			for (int i = 0; i < capacity; i++)
			{
				list.Add(ReadAttribute(a, b));
			}
			return list;
		}

        private async Task<App.Core.ObjectList> ReadAttributesAsync(App.Core.ByteStream a, XmlStreamParser b)
        {
			int capacity = await ReadIntAsync(a);
			App.Core.ObjectList list = new App.Core.ObjectList(capacity);
			for (int i = 0; i < capacity; i++)
			{
				list.Add(await ReadAttributeAsync(a, b));
			}
			return list;
		}

		/// <summary>
		/// Each attribute is three length-prefixed strings: qualified name, namespace URI and
		/// value.
		/// </summary>
		private NamespaceAttribute ReadAttribute(App.Core.ByteStream a, XmlStreamParser b)
		{
			string name = this.ReadString(a);
			string destination = this.ReadString(a);
			QualifiedName targetdata = this.CreateName(b, name, destination);
			string attrData = this.ReadString(a);
			return new NamespaceAttribute(targetdata.Path, targetdata.BasePath, targetdata.Scope, attrData);
		}

		private async Task<NamespaceAttribute> ReadAttributeAsync(App.Core.ByteStream a, XmlStreamParser b)
		{
			string name = await ReadStringAsync(a);
			string destination = await ReadStringAsync(a);
			QualifiedName targetdata = CreateName(b, name, destination);
			string attrData = await ReadStringAsync(a);
			return new NamespaceAttribute(targetdata.Path, targetdata.BasePath, targetdata.Scope, attrData);
		}

		/// <summary>
		/// Strings are a 4-byte length then that many bytes; a length of 0 returns an empty string
		/// without reading further.
		/// </summary>
		private string ReadString(App.Core.ByteStream a)
		{
			int num = this.ReadInt(a);
			if (num == 0)
			{
				return "";
			}
			byte[] array = new byte[num];
			// Only the bytes this one call actually returned are decoded, so the count reported by
			// Read sets the string length.
			num = a.Read(array, 0, num);
			return StringUtil.GetString(array, 0, num);
		}

		private async Task<string> ReadStringAsync(App.Core.ByteStream a)
		{
			int num;
			byte[] array;
			int cnt;

			num = await this.ReadIntAsync(a);
			if (num == 0)
			{
				return "";
			}
			array = new byte[num];
			cnt = await a.ReadAsync(array, 0, num);

			return StringUtil.GetString(array, 0, cnt);
		}

		/// <summary>
		/// Splits "p:item" into prefix "p" and local name "item"; ":item" has its colon at index 0,
		/// so it keeps an empty prefix and the full text as its local name.
		/// </summary>
		private QualifiedName CreateName(XmlStreamParser a, string b, string c)
		{
			string text = b;
			int num = b.IndexOf(':');
			string text2 = "";
			if (num > 0)
			{
				text2 = StringUtil.Substring(b, 0, num);
				text = StringUtil.SubstringFrom(b, num + 1);
			}
			this.AddNamespace(text2, c);
			return new QualifiedName(text2, text, c, b);
		}

		/// <summary>
		/// Adds the pair only if no existing declaration has both the same prefix and the same URI,
		/// so repeated names add no duplicates.
		/// </summary>
		private void AddNamespace(string a, string b)
		{
			for (int i = 0; i < this.namespaceDeclarations.Count; i++)
			{
				NamespaceDeclaration declaration = (NamespaceDeclaration)this.namespaceDeclarations[i];
				if (a.Equals(declaration.GetPrefix()) && b.Equals(declaration.GetNamespaceUri()))
				{
					return;
				}
			}
			this.namespaceDeclarations.Add(new NamespaceDeclaration(b, a));
		}

		private int ReadInt(App.Core.ByteStream a)
		{
			// Loops until all 4 bytes arrive, since one Read may return fewer; a zero or negative
			// return means the stream ended mid-integer.
			for (int n = 0, r; n < 4; n += r)
			{
				r = a.Read(this.intBuffer, n, 4 - n);
				if (r <= 0)
				{
					throw new EndOfStreamException();
				}
			}
			return StringUtil.ToInt32(this.intBuffer, 0, 4);
		}

		private async Task<int> ReadIntAsync(App.Core.ByteStream a)
		{
			for (int n = 0, r; n < 4; n += r)
			{
				r = await a.ReadAsync(this.intBuffer, n, 4 - n);
				if (r <= 0)
				{
					throw new EndOfStreamException();
				}
			}
			return StringUtil.ToInt32(this.intBuffer, 0, 4);
		}
	}
}
