/*
 * Writes a node tree to a file as a two-byte marker followed by each node depth-first:
 * length-prefixed local name, prefix and text, an attribute count with each attribute's name,
 * namespace URI and value, then a child count and each child in turn. Any failure is rethrown as a
 * PdfException, and the stream is closed afterward.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using App.Core;

namespace PdfSigning
{
  internal class PageWriter{
	public const byte HeaderFirstByte = 7;
	public const byte HeaderSecondByte = 2;
	
	public async Task SaveAsync(XmlStreamParser a, string b){
		ByteStream c = null;
		try{
			c = ByteStream.Create(FileInfoWrapper.Open(b, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
			await WriteMagic(c);
			NavNode e = a.RootNode;
			await WritePage(c, e);
		}catch(Exception ce){
			throw new PdfException(ce);
		}
		finally{
			// An IOException from Close is swallowed, so it cannot replace an exception already
			// thrown from the try block.
			if(c != null){ try{ c.Close(); }catch (IOException){ } }
		}
	}
	
	public void HandleStream(XmlStreamParser a, ByteStream b){
	}
	
	private async Task WriteMagic(ByteStream a)
	{
		byte[] key = new byte[]{HeaderFirstByte, HeaderSecondByte};
		await a.WriteAsync(key, 0, key.Length);
	}
	
	private async Task WritePage(ByteStream a, NavNode b){
		await WriteString(a, b.GetLocalName());

		await WriteString(a, b.GetPrefix());
		
		await WriteString(a, b.GetTextBuffer());
		
		await WriteInt(a, b.Attributes.Count);

		foreach(NamespaceAttribute c in b.Attributes){
			await WriteLabels(a, c);
		}
		// The count comes before the children so a reader knows how many nested records follow.
		await WriteInt(a, b.CountChildren());

		NavNode d = b.GetFirstChild();
		while(d != null){
			await WritePage(a, d);
			d = d.GetNextSibling();
		}
	}

	private async Task WriteHeaders(ByteStream a, NamespaceDeclaration b){
		await WriteString(a, b.GetPrefix());
		await WriteString(a, b.GetNamespaceUri());
	}
	
	private async Task WriteLabels(ByteStream a, NamespaceAttribute b){
		String c = b.GetPrefix();
		if(c != null && c.Length > 0)
			await WriteString(a, c + ":" + b.GetLocalName());
		else
			await WriteString(a, b.GetLocalName());
		await WriteString(a, b.GetNamespaceUri());
		await WriteString(a, b.GetAttributeValue());
	}
	
	private async Task WriteString(ByteStream a, string b)
	{
		// Null and empty strings are both written as a zero length with no bytes, so a reader
		// cannot tell them apart.
		if(b == null || b.Length == 0){
			await WriteInt(a, 0);
			return;
		}

		await WriteInt(a, b.Length);
		
		byte[] c = StringUtil.GetBytes(b);
		await a.WriteAsync(c, 0, c.Length);
	}

	private async Task WriteInt(ByteStream a, int b)
	{
		byte[] c = StringUtil.IntToBytes(b);
		await a.WriteAsync(c, 0, c.Length);
	}
}}
