/*
 * Keeps the ordered extensions of one handshake message and converts them to and from the wire
 * block. The block is a two-byte total length followed by type, two-byte length and data for each
 * extension. Lookups scan in insertion order and return the first entry of a given type.
 */
namespace PdfSigning
{
using System;
using App.Core;
internal class ExtensionList
{
	public App.Core.ObjectList Entries = new App.Core.ObjectList();

	public void AddExtension(TlsExtension extension)
	{
		Entries.Add(extension);
	}

	public int GetCount()
	{
		return Entries.Count;
	}

	public TlsExtension GetExtensionAt(int index)
	{
		return (TlsExtension)Entries[index];
	}

	public TlsExtension FindExtension(int type)
	{
		for (int i = 0; i < Entries.Count; i++)
		{
			TlsExtension extension = (TlsExtension)Entries[i];
			if (extension.Type == type)
			{
				return extension;
			}
		}
		return null;
	}

	public TlsExtension GetOrCreateExtension(int type, bool create)
	{
		TlsExtension extension = FindExtension(type);
		// A missing extension is added only when create is true; it is appended with empty data
		// and the requested type.
		if ((extension == null) & create)
		{
			Entries.Add(new TlsExtension());
			extension = ((TlsExtension)Entries[Entries.Count -1]);
			extension.Type = type;
		}
		return extension;
	}

	public bool HasExtension(int type)
	{
		return FindExtension(type) != null;
	}

	public void ReadExtensions(TlsBuffer reader)
	{
		int remaining = reader.ReadUInt16();
		while (remaining > 0)
		{
			TlsExtension extension = new TlsExtension();
			extension.Type = reader.ReadUInt16();
			extension.Data = reader.ReadBytes(reader.ReadUInt16());
			Entries.Add(extension);
			// Each entry consumes its four header bytes plus its data, so a 10-byte block holding
			// one 6-byte extension drops remaining to 0.
			remaining = ((((remaining - 2) - 2) - extension.Data.Length));
		}
	}

	public byte[] WriteExtensions()
	{
		TlsBuffer writer = new TlsBuffer();
		// A placeholder length is written first and patched once all entries are in, excluding the
		// two length bytes themselves.
		writer.WriteUInt16(0);
		for (int i = 0; i < Entries.Count; i++)
		{
			TlsExtension extension = (TlsExtension)Entries[i];
			writer.WriteUInt16(extension.Type);
			writer.WriteUInt16(extension.Data.Length);
			if (extension.Data.Length != 0)
			{
				writer.WriteBytes(extension.Data);
			}
		}
		writer.WriteUInt16At(0, writer.GetLength() - 2);
		return writer.ToArray();
	}
}

}
