/*
 * Wraps a List<EmbeddedImage> so the same items can be used through both the generic
 * IList<EmbeddedImage> and the non-generic IList interfaces, with most explicit interface members
 * forwarding to one public member. A PageEditor is kept as owner, and items added through AddItem,
 * InsertItem or the untyped Add call LoadFrom with that owner before they are stored, so SetOwner
 * has to run before those calls. The generic indexer, the typed Insert, ICollection Add and the
 * untyped indexer store items directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AnnotationList : IList<EmbeddedImage>, IList
	{
		/// <summary>
		/// Set only by SetOwner and passed to each LoadFrom call; it is null until SetOwner runs.
		/// </summary>
		private PageEditor owner;

		private List<EmbeddedImage> items = new List<EmbeddedImage>();

		public 
		void 
		SetOwner(
		PageEditor 
		editor)
		{
			owner = editor;
		}

		public 
		bool 
		AddItem(
		EmbeddedImage 
		item)
		{
			// LoadFrom runs before the add, so if it throws, the list is left unchanged.
			item.LoadFrom(owner);
			items.Add(item);
			// Always returns true, so the result says nothing about whether the item was accepted.
			return true;
		}

		public 
		void 
		InsertItem(
		int 
		index, 
		EmbeddedImage 
		item)
		{
			// Bound to the owner before insertion for the same reason as in AddItem.
			item.LoadFrom(owner);
			items.Insert(index, item);
		}

		public 
		void 
		Clear()
		{
			items.Clear();
		}

		void ICollection<EmbeddedImage>.Clear()
		{
			Clear();
		}

		void IList.Clear()
		{
			Clear();
		}

		public 
		int 
		ItemCount()
		{
		      return items.Count;
		}

		public 
		EmbeddedImage 
		GetItemAt(
		int 
		index)
		{
			return items[index];
		}

		object IList.this[int index]
		{
		    get { return items[index]; }
		    set { items[index] = (EmbeddedImage) value; }
		}

		public int Add(object value)
		{
		    AddItem(value as EmbeddedImage);
		    // The returned index assumes the item was appended; for example, a list of 3 items
		    // returns 3 after the add.
		    return items.Count - 1; 
		}

		public bool Contains(object value)
		{
		    // Values that are not EmbeddedImage, including null, report false instead of throwing.
		    EmbeddedImage obj = value as EmbeddedImage;
		    if (obj != null)
		        return items.Contains(obj);
		    return false;
		}

		public int IndexOf(object value)
		{
		    EmbeddedImage obj = value as EmbeddedImage;
		    if (obj == null)
		        return -1;
		    return items.IndexOf(obj);
		}

		public void Insert(int index, object value)
		{
		    // The cast throws InvalidCastException for a non-null value of another type, and this
		    // path does not call LoadFrom.
		    Insert(index, (EmbeddedImage) value);
		}

		public void Remove(object value)
		{
		    EmbeddedImage obj = value as EmbeddedImage;
		    if (obj != null)
		        items.Remove(obj);
		}

		public bool IsFixedSize
		{
			get { return false; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		bool ICollection<EmbeddedImage>.IsReadOnly {
			get { return IsReadOnly; }
		}

		bool IList.IsReadOnly {
			get { return IsReadOnly; }
		}

		public void CopyTo(System.Array array, int index)
		{
		    items.CopyTo(array as EmbeddedImage[], index);
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public object SyncRoot
		{
			// The list itself is the lock object, and IsSynchronized is false, so code that shares
			// the list must lock SyncRoot itself.
			get { return this; }
		}

		public int Count
		{
			get { return items.Count; }
		}

		int ICollection<EmbeddedImage>.Count {
			get { return Count; }
		}

		int ICollection.Count {
			get { return Count; }
		}

		// IList implementation

		public 
		EmbeddedImage 
		this[
		int 
		index]
		{
			get { return items[index]; }
			set { items[index] = value; }
		}

		public 
		int 
		IndexOf(
		EmbeddedImage 
		item)
		{
			return items.IndexOf(item);
		}

		public 
		void 
		Insert(
		int 
		index, 
		EmbeddedImage 
		item)
		{
			items.Insert(index, item);
		}

		public 
		void 
		RemoveAt(
		int 
		index)
		{
			items.RemoveAt(index);
		}

		void IList<EmbeddedImage>.RemoveAt(int index)
		{
			RemoveAt(index);		
		}

		void IList.RemoveAt(int index)
		{
			RemoveAt(index);		
		}

		// ICollection<EmbeddedImage> implementation

		void ICollection<EmbeddedImage>.Add(EmbeddedImage item)
		{
			items.Add(item);
		}

		public 
		bool 
		Remove(
		EmbeddedImage 
		item)
		{
			return items.Remove(item);
		}

		public 
		bool 
		Contains(
		EmbeddedImage 
		item)
		{
			return items.Contains(item);
		}

		public 
		void 
		CopyTo(
		EmbeddedImage[] 
		array, 
		int 
		arrayIndex)
		{
			items.CopyTo(array, arrayIndex);
		}

		// IEnumerable<EmbeddedImage> implementation
		public
		IEnumerator<EmbeddedImage> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable) items).GetEnumerator();
		}
	}
}
