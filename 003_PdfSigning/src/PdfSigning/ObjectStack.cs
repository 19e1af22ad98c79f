/*
 * A last-in, first-out stack built on an object list whose end is the top. Pop and Peek throw a
 * PdfException carrying EmptyStackErrorCode when the stack is empty.
 */
namespace PdfSigning
{
	
using System.Collections;
using App.Core;

internal class ObjectStack
{
    public const int EmptyStackErrorCode = 3501;

    private App.Core.ObjectList _items = new App.Core.ObjectList();

    public void Push(object item)
	{
		_items.Add(item);
	}
	public object Pop()
	{
		if (IsEmpty())
		{
			throw new PdfException(EmptyStackErrorCode, "Stack is empty.");
		}
		object item = _items[GetCount() - 1];
		_items.RemoveAt(GetCount()-1);
		return item;
	}

	public object Peek()
	{
		if (IsEmpty())
		{
			throw new PdfException(EmptyStackErrorCode, "Stack is empty.");
		}
		return _items[GetCount() - 1];
	}

	public int GetCount()
	{
		return _items.Count;
	}

	public bool IsEmpty()
	{
		return GetCount() == 0;
	}

	public void Clear()
	{
		_items.Clear();
	}

	/// <summary>
	/// Depth 0 is the top item and depth 1 the one below it; only the list's own range check
	/// applies.
	/// </summary>
	public object PeekAt(int depth)
	{
		return _items[GetCount() - depth - 1];
	}
}

}
