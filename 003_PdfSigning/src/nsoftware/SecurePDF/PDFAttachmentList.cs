/*
 * Presents a list of PdfSigning2.SignatureFieldInfo objects as a list of PDFAttachment wrappers,
 * serving IList<PDFAttachment> and the non-generic IList from one backing list. Incoming items are
 * reduced to their inner SignatureFieldInfo by Unwrap, and outgoing items are wrapped in a new
 * PDFAttachment by Wrap. Equality-based lookups therefore compare inner objects, not wrappers.
 * Both directions leave null as null. A read-only flag, given at construction and never changed,
 * blocks each mutating member with NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PdfSigning2;
using App.CertificateStorage;


namespace nsoftware.SecurePDF {
	public sealed class PDFAttachmentList: System.ICloneable, IList<PDFAttachment>, System.Collections.IList {
		/// <summary>
		/// The list passed to the constructor, kept by reference, so the list and its owner see the
		/// same items.
		/// </summary>
		private System.Collections.IList m_List;
		/// <summary>
		/// Checked at the start of each mutating member; Contains, IndexOf, Count, the indexer
		/// getters and enumeration ignore it.
		/// </summary>
		private bool readOnly;

		public void Add(PDFAttachment value) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(PDFAttachment value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(PDFAttachment value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, PDFAttachment value) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Insert(index, UnwrapHelper(value));
		}

		public bool Remove(PDFAttachment value) {
			// Presence is tested first, so the return value tells whether the item was in the list
			// before removal. The read-only check still throws afterwards, before anything is
			// removed.
			bool oldCost = m_List.Contains(UnwrapHelper(value));
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Remove(UnwrapHelper(value));
			return oldCost;
		}

		public void CopyTo(PDFAttachment[] array, int index) {
			IEnumerator enumerator = GetEnumerator();
			// Copying ends at whichever comes first, the end of the list or the end of the array.
			// For example, 3 items copied into a 5-slot array at index 4 write only item 0 to slot
			// 4.
			while (enumerator.MoveNext() && index < array.Length) {
				array.SetValue(WrapHelper(enumerator.Current), index++);
			}
		}

		#region Frankenstein

		// IEnumerable<PDFAttachment>
		//
		public IEnumerator<PDFAttachment> GetEnumerator() {
			// The enumerator wraps lazily, creating a PDFAttachment only when Current is read and
			// creating a new one on every read.
			return new PDFAttachmentEnumerator(((System.Collections.IEnumerable) m_List).GetEnumerator(), new ObjectConverter(Wrap));
		}

		// IList
		//
		public int Add(object value) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			return m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Insert(index, UnwrapHelper(value));
		}

		/// <summary>
		/// The explicit non-generic indexer hands IList callers PDFAttachment wrappers as well. Its
		/// setter takes a PDFAttachment or a bare SignatureFieldInfo; any other type throws
		/// InvalidCastException inside Unwrap.
		/// </summary>
		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) {
					throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				}
				m_List[index] = UnwrapHelper(value);
			}
		}

		public void Remove(object value) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Remove(UnwrapHelper(value));
		}

		// ICollection
		//
		public void CopyTo(System.Array array, int index) {
			// Enumerates the raw backing list and wraps each element, so the target array must
			// accept PDFAttachment values or SetValue throws.
			IEnumerator enumerator = ((System.Collections.IEnumerable) m_List).GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length) {
				array.SetValue(WrapHelper(enumerator.Current), index++);
			}
		}
		#endregion

		internal PDFAttachmentList(System.Collections.IList list, bool readOnly) {
			this.m_List = list;
			this.readOnly = readOnly;
		}

		// wrap up objects into PDFAttachment
		//
		private static Object Wrap(Object o) {
			// Callers may hand over items already of the target type, so both directions pass
			// them through.
			if (o is PDFAttachment)
				return o; // already wrapped
			// Any non-null item that is neither a PDFAttachment nor a SignatureFieldInfo throws
			// InvalidCastException here.
			return new PDFAttachment((PdfSigning2.SignatureFieldInfo) o);
		}

		// unwrap PDFAttachments
		//
		private static Object Unwrap(Object o) {
			if (o is PdfSigning2.SignatureFieldInfo)
				return o; // already unwrapped
			return ((PDFAttachment) o).Unwrap();
		}

		// Safe wrapper/unwrapper
		//
		private Object WrapHelper(Object o) {
			if (o != null)
				return Wrap(o);
			else
				return null;
		}

		private Object UnwrapHelper(Object o) {
			if (o != null)
				return Unwrap(o);
			else
				return null;
		}

		public int Count { get {
			return m_List.Count;
		}}

		int System.Collections.Generic.ICollection<PDFAttachment>.Count {
			get {
				return Count;
			}
		}

		int ICollection.Count {
			get {
				return Count;
			}
		}

		public bool IsSynchronized { get {
			return m_List.IsSynchronized;
		}}

		public object SyncRoot { get {
			return m_List.SyncRoot;
		}}

		public void AddRange(PDFAttachmentList coll) {
			// Each source item is cloned before it is added, so later edits to coll's items do not
			// reach this list's inner objects. A read-only target throws on the first item.
			foreach (PDFAttachment f in coll) {
				this.Add((PDFAttachment) f.Clone());
			}
		}

		public void Clear() {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Clear();
		}

		void System.Collections.Generic.ICollection<PDFAttachment>.Clear() {
			Clear();
		}

		void IList.Clear() {
			Clear();
		}

		public bool IsFixedSize { get {
			return m_List.IsFixedSize;
		}}

		public bool IsReadOnly { get {
			return readOnly;
		}}

		bool System.Collections.Generic.ICollection<PDFAttachment>.IsReadOnly {
			get {
				return IsReadOnly;
			}
		}

		bool IList.IsReadOnly {
			get {
				return IsReadOnly;
			}
		}

		public void RemoveAt(int index) {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.RemoveAt(index);
		}

		void System.Collections.Generic.IList<PDFAttachment>.RemoveAt(int index) {
			RemoveAt(index);
		}

		void IList.RemoveAt(int index) {
			RemoveAt(index);
		}

		public PDFAttachment this[int index] { get {
			// A fresh wrapper is returned each time, but it still points at the stored
			// SignatureFieldInfo, so setting its properties changes the list's item.
			return (PDFAttachment) WrapHelper(m_List[index]);
		} set {
			if (readOnly) {
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List[index] = UnwrapHelper(value);
		}}

		IEnumerator IEnumerable.GetEnumerator() {
			return new WrappingEnumerator(((System.Collections.IEnumerable) m_List).GetEnumerator(), new ObjectConverter(Wrap));
		}

		public object Clone() {
			// Builds a new ObjectList from clones of each item and keeps the read-only flag, so
			// the copy is independent of the backing list but just as locked.
			ObjectList newList = new ObjectList();
			for (int i = 0; i < this.Count; i++) {
				newList.Add(UnwrapHelper(this[i].Clone()));
			}
			return new PDFAttachmentList(newList, this.readOnly);
		}
	}

	/// <summary>
	/// Adapts a non-generic enumerator to IEnumerator&lt;PDFAttachment&gt;, passing each element
	/// through the converter delegate supplied by the list.
	/// </summary>
	public class PDFAttachmentEnumerator: IEnumerator<PDFAttachment> {
		private IEnumerator m_Enumerator;
		private ObjectConverter Wrap;

		internal PDFAttachmentEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
			this.m_Enumerator = enumerator;
			this.Wrap = wrap;
		}

		protected object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			else
				return null;
		}

		// IEnumerator
		//

		public PDFAttachment Current { get {
			return (PDFAttachment) WrapHelper(m_Enumerator.Current);
		}}

		object IEnumerator.Current { get {
			return WrapHelper(m_Enumerator.Current);
		}}

		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		public void Reset() {
			m_Enumerator.Reset();
		}

		public void Dispose() {
			// Drops the inner enumerator without disposing it; any later Current, MoveNext or
			// Reset throws NullReferenceException.
			m_Enumerator = null;
		}
	}
}
