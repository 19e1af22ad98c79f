/*
 * Keeps a PDF array of type-12 objects together with a second list of the same objects, sorted by
 * row and column through PdfUtil.CompareObjectRefs, so that GetReference can find an entry by
 * binary search. Every add, insert, remove and replace updates the sorted list before the base
 * array changes, and clear empties it afterwards. Items that are not type 12, or that repeat an
 * existing row and column pair, are rejected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;



namespace PdfSigning
{
	internal class RootObjectList : PdfArray
{
	/// <summary>
	/// Sorted ascending by Compare, with no two entries sharing a row and column.
	/// </summary>
	private List<Tile> _refs;
		public RootObjectList()
		: base(null)
	{
		_refs = new List<Tile>();
	}
	public override void Add(PdfObject item)
	{
		AddReference(item);
		base.Add(item);
	}

	public override async Task AddAsync(PdfObject item)
	{
		AddReference(item);
		await base.AddAsync(item);
	}

	public override void Insert(PdfObject item, int position)
	{
		AddReference(item);
		base.Insert(item, position);
	}

	public override async Task InsertAsync(PdfObject item, int position)
	{
		AddReference(item);
		await base.InsertAsync(item, position);
	}

	public override void Remove(PdfObject item)
	{
		RemoveReference(item);
		base.Remove(item);
	}

	public override async Task RemoveAsync(PdfObject item)
	{
		RemoveReference(item);
		await base.RemoveAsync(item);
	}

	public override void Replace(int index, PdfObject item)
	{
		// Only the old and new items matter to the sorted list, not their position in the array.
		ReplaceReference(GetItem(index), item);
		base.Replace(index, item);
	}

	public override async Task ReplaceAsync(int index, PdfObject item)
	{
		ReplaceReference(GetItem(index), item);
		await base.ReplaceAsync(index, item);
	}

	/// <summary>
	/// If adding the new item throws, because of a wrong type or a duplicate pair, the old item is
	/// put back before rethrowing, so the sorted list is left as it was.
	/// </summary>
	private void ReplaceReference(PdfObject existing, PdfObject item)
	{
		if (existing != null)
		{
			RemoveReference(existing);
		}
		try
		{
			AddReference(item);
		}
		catch
		{
			if (existing != null)
			{
				AddReference(existing);
			}
			throw;
		}
	}

	public override void Clear()
	{
		base.Clear();
		_refs.Clear();
	}

	public override async Task ClearAsync()
	{
		await base.ClearAsync();
		_refs.Clear();
	}

	/// <summary>
	/// Returns null when no entry matches the pair.
	/// </summary>
	public Tile GetReference(int row, int column)
	{
		int index = FindIndex(row, column);
		if (index >= 0)
		{
			return _refs[index];
		}
		return null;
	}

	private void AddReference(PdfObject item)
	{
		if (!PdfObject.IsType(item, 12))
		{
			string msg = "Invalid type " + item.ToString() + " in Root object list.";
			throw new PdfException(1021, msg);
		}
		Tile @ref = (Tile)(object)item;
		int index = FindIndex(@ref.GetRow(), @ref.GetColumn());
		if (index >= 0)
		{
			throw new PdfException(891, "Cannot add already existing Ref.");
		}
		// FindIndex returns -1 only for an empty list, where nothing was probed.
		if (index == -1)
		{
			_refs.Add(@ref);
		}
		else
		{
			// Recovers the last probed position, and the new item goes just before or after it.
			// For example, with rows [1,3], adding row 2 probes 0 and then 1, so FindIndex returns
			// -3 and index becomes 1. Row 3 is greater, so row 2 is inserted at 1.
			index = -index - 2;
			Tile current = _refs[index];
			if (Compare(current.GetRow(), current.GetColumn(), @ref.GetRow(), @ref.GetColumn()) < 0)
			{
				if (index + 1 >= _refs.Count)
				{
					_refs.Add(@ref);
				}
				else
				{
					_refs.Insert(index + 1, @ref);
				}
			}
			else
			{
				_refs.Insert(index, @ref);
			}
		}
	}

	private void RemoveReference(PdfObject item)
	{
		if (!PdfObject.IsType(item, 12))
		{
			string msg = "Invalid type " + item.ToString() + " in Root object list.";
			throw new PdfException(1021, msg);
		}
		Tile @ref = (Tile)(object)item;
		int index = FindIndex(@ref.GetRow(), @ref.GetColumn());
		// A pair that is not in the list is ignored without an error.
		if (index >= 0)
		{
			_refs.RemoveAt(index);
		}
	}

	private int FindIndex(int row, int column)
	{
		int result = -1;
		int low = 0;
		int high = _refs.Count - 1;
		while (low <= high)
		{
			result = low + (high - low >> 1);
			Tile current = _refs[result];
			int cmp = Compare(current.GetRow(), current.GetColumn(), row, column);
			if (cmp == 0)
			{
				return result;
			}
			if (cmp < 0)
			{
				low = result + 1;
			}
			else
			{
				high = result - 1;
			}
		}
		// A miss returns -2 minus the last midpoint: -1 for an empty list and -2 or less
		// otherwise, so it never collides with a found index of 0 or more.
		return -2 - result;
	}

	private int Compare(int row1, int column1, int row2, int column2)
	{
		return PdfUtil.CompareObjectRefs(row1, column1, row2, column2);
	}
}
}
