/*
 * Keeps an ordered list of Extension entries, encoded as one element whose tag is configurable:
 * SET (49) by default, or 48 or a context tag where callers pass one. Entries arrive through
 * ReadFrom, Add, Append, CopyFrom, or the BeginExtension/EndExtension pair. With that pair, the
 * caller encodes a value into the returned builder, and EndExtension then stores the finished
 * bytes. FindByObjectId returns the first match in list order.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class ExtensionSet
{
private List<Extension> _items = new List<Extension>();
	public int Tag = 49;
	public ExtensionSet() : this(49)
	{
	}
	public ExtensionSet(int tag)
	{
		Tag = tag;
	}
	public void ReadFrom(AsnParser parser)
	{
		// ReadFrom replaces any existing entries instead of appending to them.
		_items.Clear();
		parser.BeginElement(Tag);
		while (parser.HasMoreChildren())
		{
			Extension extension = new Extension();
			extension.ReadFrom(parser);
			_items.Add(extension);
		}
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginElement(Tag);
		for (int i = 0; i < _items.Count; i++)
		{
			_items[i].WriteTo(builder);
		}
		builder.EndElement();
	}
	public void Reset()
	{
		_items.Clear();
		Tag = 49;
		_currentBuilder = null;
		_currentExtension = null;
	}
	public int GetCount()
	{
		return _items.Count;
	}
	public Extension GetAt(int index)
	{
		return _items[index];
	}
	public Extension FindByObjectId(string objectId)
	{
		for (int count = _items.Count, i = 0; i < count; i++)
		{
			Extension extension = _items[i];
			if (extension.ObjectId.Equals(objectId))
			{
				return extension;
			}
		}
		return null;
	}
	public bool ContainsObjectId(string objectId)
	{
		return FindByObjectId(objectId) != null;
	}
	public void Add(string objectId, byte[] value)
	{
		Extension extension = new Extension();
		extension.ObjectId = objectId;
		extension.Values.Add(value);
		_items.Add(extension);
	}
	public void Append(Extension extension)
	{
		_items.Add(extension);
	}
	public void CopyFrom(ExtensionSet other)
	{
		Tag = other.Tag;
		_items.Clear();
		// Only references are copied, so both sets share the same Extension objects afterwards.
		_items.AddRange(other._items);
	}
	private AsnBuilder _currentBuilder;
	private Extension _currentExtension;
	public AsnBuilder BeginExtension(string objectId)
	{
		// Calling BeginExtension again before EndExtension discards the unfinished extension and
		// its builder.
		_currentExtension = new Extension();
		_currentExtension.ObjectId = objectId;
		_currentBuilder = new AsnBuilder();
		return _currentBuilder;
	}
	public void EndExtension()
	{
		// Without a preceding BeginExtension this does nothing. After one, the builder's bytes
		// become the extension's single value and both pending fields are cleared.
		if (_currentBuilder != null)
		{
			if (_currentExtension != null)
			{
				_currentExtension.Values.Add(_currentBuilder.ToBytes());
				_items.Add(_currentExtension);
				_currentBuilder = null;
				_currentExtension = null;
			}
		}
	}
	public byte[] Encode()
	{
		AsnBuilder builder = new AsnBuilder();
		WriteTo(builder);
		return builder.ToBytes();
	}
}
}
