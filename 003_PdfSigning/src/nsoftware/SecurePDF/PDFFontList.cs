using System;
using System.Collections;
using System.Collections.Generic;
using PdfSigning2;
using App.CertificateStorage;

namespace nsoftware.SecurePDF {
///<summary>A typed list of PDFFont objects.</summary>
public sealed class PDFFontList : ICloneable, IList<PDFFont>, IList {
  /// <summary>
  /// Stores raw TextStyle objects; each read wraps a new PDFFont around the shared engine object,
  /// so reference identity of wrappers is not kept.
  /// </summary>
  private IList m_List;
  private bool readOnly;

  internal PDFFontList(IList list, bool readOnly) {
    this.m_List = list;
    this.readOnly = readOnly;
  }

  // IList<T> implementation.
  public void Add(PDFFont value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(PDFFont value) {
    // Matching is done on the engine object, so only a wrapper around the very same TextStyle is
    // found.
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(PDFFont value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, PDFFont value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    this.m_List.Insert(index, UnwrapHelper(value));
  }

  public bool Remove(PDFFont value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    // Checked first so the result tells whether anything was removed; the removal itself gives no
    // such result.
    bool oldcontains = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return oldcontains;
  }

  public void CopyTo(PDFFont[] array, int index) {
    IEnumerator ie = GetEnumerator();
    // Stops at the end of the array without error, so extra items are dropped.
    while(ie.MoveNext() && index < array.Length)
      array.SetValue(WrapHelper(ie.Current), index++);
  }

  public IEnumerator<PDFFont> GetEnumerator() {
    return new PDFFontEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  // IList implementation.
  public int Add(object value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    return m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(object value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(object value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, object value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Insert(index, UnwrapHelper(value));
  }

  object IList.this[int index] {
    get { return WrapHelper(m_List[index]); }
    set {
      if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List[index] = UnwrapHelper(value);
    }
  }

  public void Remove(object value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Remove(UnwrapHelper(value));
  }

  public void CopyTo(Array array, int index) {
    IEnumerator ie = m_List.GetEnumerator();		
    while(ie.MoveNext() && index < array.Length)
      array.SetValue(WrapHelper(ie.Current), index++);
  }

  private static object Wrap(object o) {
    if (o is PDFFont) return o;
    // Raw entries must be TextStyle; any other type fails this cast.
    return new PDFFont((TextStyle) o);
  }

  private static object Unwrap(object o) {
    if (o is TextStyle) return o;
    return ((PDFFont) o).Unwrap();
  }

  private object WrapHelper(object o) {
    if (o == null) return null;
    return Wrap(o);
  }

  private object UnwrapHelper(object o) {
    // Null is kept as null both ways, so null entries survive storage and reads.
    if (o == null) return null;
    return Unwrap(o);
  }

  // ICollection implementation.
  ///<summary>Returns the number of items in the collection.</summary>
  public int Count { get { return m_List.Count; } }
  int ICollection<PDFFont>.Count { get { return Count; } }
  int ICollection.Count { get { return Count; } }
  public bool IsSynchronized { get { return m_List.IsSynchronized; } }
  public object SyncRoot { get { return m_List.SyncRoot; } }

  ///<summary>Adds a deep copy of each item in <i>coll</i> to the collection.</summary>
  ///<remarks>This method adds a deep copy of all the items in <i>coll</i> to this
  /// collection. It handles resizing as well.</remarks>
  public void AddRange(PDFFontList coll) {
    // Items are cloned before they are added, so the lists share no engine objects; on a read-only
    // list the first Add throws.
    foreach (PDFFont t in coll)
      Add((PDFFont) t.Clone());
  }

  ///<summary>Removes all items from the list.</summary>
  ///<remarks>No changes are made to any objects that were referenced from this collection,
  /// aside from removing the reference.</remarks>
  public void Clear() {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    this.m_List.Clear();
  }

  void ICollection<PDFFont>.Clear() {
    Clear();
  }

  void IList.Clear() {
    Clear();
  }

  // IList implementation.
  public bool IsFixedSize { get { return m_List.IsFixedSize; } }
  ///<summary>Indicates whether the <b>PDFFontList</b> is read-only.</summary>
  public bool IsReadOnly { get { return this.readOnly; } }
  bool ICollection<PDFFont>.IsReadOnly { get { return IsReadOnly; } }
  bool IList.IsReadOnly { get { return IsReadOnly; } }

  ///<summary>Removes an item from the collection by its index.</summary>
  public void RemoveAt(int index) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.RemoveAt(index);
  }

  void IList<PDFFont>.RemoveAt(int index) {
    RemoveAt(index);
  }

  void IList.RemoveAt(int index) {
    RemoveAt(index);
  }

  ///<summary>Provides access to the items in the collection.</summary>
  public PDFFont this[int index] {
    get { return (PDFFont) WrapHelper(m_List[index]); }
    set {
      if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List[index] = UnwrapHelper(value);
    }
  }

  IEnumerator IEnumerable.GetEnumerator() {
    return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  public object Clone() {
    // The new list gets cloned items and the same read-only flag.
    ObjectList newColl = new ObjectList();
    for (int i = 0; i < Count; ++i)
      newColl.Add(UnwrapHelper(this[i].Clone()));
    return new PDFFontList(newColl, readOnly);
  }

}

///<summary>Provides forward-only access to a collection.</summary>
///<remarks>This class allows a collection's items to be read in a forward-only sequential 
/// way. This class cannot be instantiated, but instances with collections' access can be
/// obtained from collections' <b>GetEnumerator</b> methods.</remarks>
public class PDFFontEnumerator : IEnumerator<PDFFont> {
  /// <summary>
  /// Nulled by Dispose; any later call on this enumerator throws NullReferenceException.
  /// </summary>
  private IEnumerator m_Enumerator;
  private ObjectConverter Wrap;

  internal PDFFontEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }
  
  protected object WrapHelper(object o) {
    if (o == null) return null;
    return Wrap(o);
  }

  // IEnumerator<T> implementation.
  public PDFFont Current { get { return (PDFFont) WrapHelper(m_Enumerator.Current); } }
  /// <summary>
  /// A new wrapper is made on each read, so the same position yields different objects that share
  /// one engine object.
  /// </summary>
  object IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  ///<summary>Releases resources held by this enumerator.</summary>
  public void Dispose() {
    m_Enumerator = null;
  }
}

}
