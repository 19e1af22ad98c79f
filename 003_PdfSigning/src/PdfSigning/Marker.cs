/*
 * Defines two objects that are registered with a PdfDocument through static factories. Marker
 * holds a flag, a PdfStream2 and a ConfigNode, and makes itself that node's parent. Tile stores a
 * row/column pair and serializes it as the text "row column R". It lazily resolves that pair to a
 * PdfStream4: first through the tile that the document's ObjectStore returns for the same pair,
 * then by reading it from the source. The result is cached and shared with that tile. The
 * synchronous and async methods mirror each other step for step.
 */
using System.Threading.Tasks;

#pragma warning disable 1591

namespace PdfSigning
{
	internal class Marker : PdfObject
	{
		protected internal bool Flagged;
		protected internal PdfStream2 Sink;
		protected internal ConfigNode Holder;

		/// <summary>
		/// Returns the instance as registered by AddIndirectObject, cast back to Marker, not the
		/// locally constructed object.
		/// </summary>
		public static Marker Create(PdfDocument document)
		{
			Marker marker = new Marker(document);
			return (Marker)document.AddIndirectObject(marker);
		}

		private Marker( PdfDocument document ) : base( document, 15 )
		{
			Flagged = false;
		}

		/// <summary>
		/// A null holder is stored as-is, but no parent link is set.
		/// </summary>
		public void SetHolder(ConfigNode holder)
		{
			Holder = holder;
			if (holder != null)
			{
				holder.SetParent(this);
			}
		}

		public ConfigNode GetHolder()
		{
			return Holder;
		}

		public void SetFlagged(bool flagged)
		{
			Flagged = flagged;
		}

		public bool IsFlagged2()
		{
			return Flagged;
		}

		public void SetSink(PdfStream2 sink)
		{
			Sink = sink;
		}
	}

	internal class Tile : PdfObject
	{
		private int _row;

		private int _column;

		protected internal bool Visited;

		protected internal bool IsLinked;

		private PdfStream4 _link;

		/// <summary>
		/// Like Marker.Create, returns whatever AddIndirectObject hands back, cast to Tile.
		/// </summary>
		public static Tile CreateTile(PdfDocument document)
		{
			Tile tile = new Tile(document);
			return (Tile)document.AddIndirectObject(tile);
		}

		private Tile( PdfDocument document ) : base( document, 12 )
		{
			_row = 0;
			_column = 0;
			Visited = false;
			IsLinked = false;
		}

		/// <summary>
		/// Rebuilds the serialized data at once, so it never shows a stale pair; for example, 5 and
		/// 0 give the bytes "5 0 R".
		/// </summary>
		public void SetPosition(int row, int column)
		{
			_row = row;
			_column = column;
			PrepareWrite();
		}

		public async Task InitializeAsync(int row, int column)
		{
			_row = row;
			_column = column;
			await PrepareAsync();
		}

		public int GetRow()
		{
			return _row;
		}

		public int GetColumn()
		{
			return _column;
		}

		public void SetLink(PdfStream4 link)
		{
			_link = link;
		}

		/// <summary>
		/// Once IsLinked is set, the cached link is returned without any lookup, so later changes
		/// to the row or column do not re-resolve it.
		/// </summary>
		public PdfStream4 ResolveLink()
		{
			if (IsLinked)
			{
				return _link;
			}
			// The store's tile for this pair may be this tile itself or another one; a link it
			// already resolved is reused.
			Tile see = source.ObjectStore.GetReference(_row, _column);
			if (see != null && see.IsLinked)
			{
				_link = see.ResolveLink();
			}
			if (_link == null)
			{
				// A freshly read object is attached to the store's tile and marked linked there,
				// so every tile with this pair shares one PdfStream4.
				_link = source.ReadIndirectObject(source.Source, _row, _column);
				if (_link != null)
				{
					_link.GetLength().parent = _link;
					if (see != null)
					{
						_link.parent = see;
						see._link = _link;
						see.IsLinked = true;
					}
					else
					{
						// Reading succeeded but the store has no tile for the pair, so the object
						// cannot be attached and an error is raised.
						throw new PdfException(891, "Internal error.");
					}
				}
				else if (see != null && see != this && see.ResolveLink() != null)
				{
					// Reading failed, but another tile resolved. Its link is adopted only if an
					// xref entry matches this object number and generation.
					for (int i = 0; i < source.XrefEntries.Count; i++)
					{
						XrefEntry gTF = source.XrefEntries[i];
						if (gTF.GetObjectNumber() == _row && gTF.GetGeneration() == _column)
						{
							see.IsLinked = true;
							_link = see.ResolveLink();
							break;
						}
					}
				}
			}
			// A null result leaves IsLinked false, so the next call tries again.
			if (_link != null)
			{
				IsLinked = true;
			}
			return _link;
		}

		public async Task<PdfStream4> ResolveLinkAsync()
		{
			if (IsLinked)
			{
				return _link;
			}
			Tile see = source.ObjectStore.GetReference(_row, _column);
			if (see != null && see.IsLinked)
			{
				_link = await see.ResolveLinkAsync();
			}
			if (_link == null)
			{
				_link = await source.ReadIndirectObjectAsync(source.Source, _row, _column);
				if (_link != null)
				{
					_link.GetLength().parent = _link;
					if (see != null)
					{
						_link.parent = see;
						see._link = _link;
						see.IsLinked = true;
					}
					else
					{
						throw new PdfException(891, "Internal error.");
					}
				}
				else if (see != null && see != this && await see.ResolveLinkAsync() != null)
				{
					for (int i = 0; i < source.XrefEntries.Count; i++)
					{
						XrefEntry obj = source.XrefEntries[i];
						if (obj.GetObjectNumber() == _row && obj.GetGeneration() == _column)
						{
							see.IsLinked = true;
							_link = await see.ResolveLinkAsync();
							break;
						}
					}
				}
			}
			if (_link != null)
			{
				IsLinked = true;
			}
			return _link;
		}

		public async Task<bool> HasLinkAsync()
		{
			return (await ResolveLinkAsync()) != null;
		}

		public bool IsLinkedNow()
		{
			return IsLinked;
		}

		public PdfObject GetTerminal()
		{
			return ResolveTerminal(false);
		}

		public async Task<PdfObject> GetTerminalAsync()
		{
			PdfObject result = await ResolveTerminalAsync(false);
			return result;
		}

		/// <summary>
		/// With excludeSelf false, an unresolved link falls back to this tile, so the result is
		/// never null; with true it may be null.
		/// </summary>
		public PdfObject ResolveTerminal(bool excludeSelf)
		{
			PdfStream4 Pkd = ResolveLink();
			PdfObject rMc = null;
			if (Pkd != null)
			{
				rMc = Pkd.GetLength();
			}
			if (!excludeSelf && rMc == null)
			{
				rMc = this;
			}
			return rMc;
		}

		public async Task<PdfObject> ResolveTerminalAsync(bool excludeSelf)
		{
			PdfStream4 obj = await ResolveLinkAsync();
			PdfObject rMc = null;
			if (obj != null)
			{
				rMc = obj.GetLength();
			}
			if (!excludeSelf && rMc == null)
			{
				rMc = this;
			}
			return rMc;
		}

		/// <summary>
		/// Resolves the link, calls MarkFree on it, and returns its GetLength() value. Without a
		/// link it returns this tile.
		/// </summary>
		public PdfObject Acquire()
		{
			PdfStream4 Pkd = ResolveLink();
			if (Pkd != null)
			{
				Pkd.MarkFree();
				return Pkd.GetLength();
			}
			return this;
		}

		public async Task<PdfObject> AcquireAsync()
		{
			PdfStream4 obj = await ResolveLinkAsync();
			PdfObject result;
			if (obj != null)
			{
				obj.MarkFree();
				result = obj.GetLength();
			}
			else
			{
				result = this;
			}
			return result;
		}

		/// <summary>
		/// Same as Acquire, except it calls MarkInUse instead of MarkFree.
		/// </summary>
		public PdfObject Release()
		{
			PdfStream4 Pkd = ResolveLink();
			if (Pkd != null)
			{
				Pkd.MarkInUse();
				return Pkd.GetLength();
			}
			return this;
		}

		public async Task<PdfObject> ReleaseAsync()
		{
			PdfStream4 obj = await ResolveLinkAsync();
			PdfObject result;
			if (obj != null)
			{
				obj.MarkInUse();
				result = obj.GetLength();
			}
			else
			{
				result = this;
			}
			return result;
		}

		public override void PrepareWrite()
		{
			ByteBuffer2 obj = new ByteBuffer2();
			obj.AppendInt(_row);
			obj.WriteChar(' ');
			obj.AppendInt(_column);
			obj.WriteChar(' ');
			obj.WriteChar('R');
			SetData(obj.ToByteArray());
		}

		public override async Task PrepareAsync()
		{
			ByteBuffer2 obj = new ByteBuffer2();
			obj.AppendInt(_row);
			obj.WriteChar(' ');
			obj.AppendInt(_column);
			obj.WriteChar(' ');
			obj.WriteChar('R');
			await base.SetDataAsync(obj.ToByteArray());
		}
	}
}
