using System;
using System.Collections;
using System.Collections.Generic;
using PdfSigning2;
using App.CertificateStorage;

namespace nsoftware.SecurePDF {
///<summary>A typed list of PDFField objects.</summary>
public sealed class PDFFieldList : ICloneable, IList<PDFField>, IList {
  /// <summary>
  /// Holds raw FormField objects, not PDFField wrappers; every read wraps them anew and every write
  /// unwraps, so two reads of the same index return different wrapper instances that share one
  /// engine object.
  /// </summary>
  private IList m_List;
  /// <summary>
  /// Fixed at construction; every mutating member checks it and throws NotSupportedException, while
  /// reads are always allowed.
  /// </summary>
  private bool readOnly;

  internal PDFFieldList(IList list, bool readOnly) {
    this.m_List = list;
    this.readOnly = readOnly;
  }

  // IList<T> implementation.
  public void Add(PDFField value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(PDFField value) {
    // Contains and IndexOf compare the unwrapped engine objects, so they match a wrapper only when
    // it holds the very same FormField, not merely equal values.
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(PDFField value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, PDFField value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    this.m_List.Insert(index, UnwrapHelper(value));
  }

  public bool Remove(PDFField value) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    // The membership check comes before the removal so the result reports whether an item was
    // present; both calls unwrap the same wrapper to the same engine object.
    bool oldcontains = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return oldcontains;
  }

  public void CopyTo(PDFField[] array, int index) {
    IEnumerator ie = GetEnumerator();
    // Copying stops silently at the end of the array instead of throwing, so a short array
    // receives only the first items; a negative index is not checked here.
    while(ie.MoveNext() && index < array.Length)
      array.SetValue(WrapHelper(ie.Current), index++);
  }

  public IEnumerator<PDFField> GetEnumerator() {
    // The enumerator wraps lazily on each Current access; changing the list during enumeration is
    // handled by the inner list's enumerator.
    return new PDFFieldEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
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
    if (o is PDFField) return o;
    // Anything that is neither a PDFField nor a FormField fails this cast with
    // InvalidCastException.
    return new PDFField((FormField) o);
  }

  private static object Unwrap(object o) {
    if (o is FormField) return o;
    // Lets the list accept both wrappers and raw engine objects; any other type fails the cast.
    return ((PDFField) o).Unwrap();
  }

  private object WrapHelper(object o) {
    // Nulls pass through in both directions, so the list may hold null entries and return them as
    // null.
    if (o == null) return null;
    return Wrap(o);
  }

  private object UnwrapHelper(object o) {
    if (o == null) return null;
    return Unwrap(o);
  }

  // ICollection implementation.
  ///<summary>Returns the number of items in the collection.</summary>
  public int Count { get { return m_List.Count; } }
  int ICollection<PDFField>.Count { get { return Count; } }
  int ICollection.Count { get { return Count; } }
  public bool IsSynchronized { get { return m_List.IsSynchronized; } }
  public object SyncRoot { get { return m_List.SyncRoot; } }

  ///<summary>Adds a deep copy of each item in <i>coll</i> to the collection.</summary>
  ///<remarks>This method adds a deep copy of all the items in <i>coll</i> to this
  /// collection. It handles resizing as well.</remarks>
  public void AddRange(PDFFieldList coll) {
    // Each item is cloned before it is added, so the two lists never share engine objects. Add
    // still checks the read-only flag, so this throws on a read-only list, possibly after some
    // items were already added.
    foreach (PDFField t in coll)
      Add((PDFField) t.Clone());
  }

  ///<summary>Removes all items from the list.</summary>
  ///<remarks>No changes are made to any objects that were referenced from this collection,
  /// aside from removing the reference.</remarks>
  public void Clear() {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    this.m_List.Clear();
  }

  void ICollection<PDFField>.Clear() {
    Clear();
  }

  void IList.Clear() {
    Clear();
  }

  // IList implementation.
  public bool IsFixedSize { get { return m_List.IsFixedSize; } }
  ///<summary>Indicates whether the <b>PDFFieldList</b> is read-only.</summary>
  public bool IsReadOnly { get { return this.readOnly; } }
  bool IList.IsReadOnly { get { return IsReadOnly; } }
  bool ICollection<PDFField>.IsReadOnly { get { return IsReadOnly; } }

  ///<summary>Removes an item from the collection by its index.</summary>
  public void RemoveAt(int index) {
    if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.RemoveAt(index);
  }

  void IList<PDFField>.RemoveAt(int index) {
    RemoveAt(index);
  }

  void IList.RemoveAt(int index) {
    RemoveAt(index);
  }

  ///<summary>Provides access to the items in the collection.</summary>
  public PDFField this[int index] {
    get { return (PDFField) WrapHelper(m_List[index]); }
    set {
      if (this.readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List[index] = UnwrapHelper(value);
    }
  }

  IEnumerator IEnumerable.GetEnumerator() {
    // The non-generic path uses a separate enumerator type but converts items with the same Wrap
    // function.
    return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  public object Clone() {
    // The copy is built from cloned items, so later changes to either list or its items do not
    // affect the other; the read-only flag is carried over.
    ObjectList newColl = new ObjectList();
    for (int i = 0; i < Count; ++i)
      newColl.Add(UnwrapHelper(this[i].Clone()));
    return new PDFFieldList(newColl, readOnly);
  }
}

///<summary>Provides forward-only access to a collection.</summary>
///<remarks>This class allows a collection's items to be read in a forward-only sequential 
/// way. This class cannot be instantiated, but instances with collections' access can be
/// obtained from collections' <b>GetEnumerator</b> methods.</remarks>
public class PDFFieldEnumerator : IEnumerator<PDFField> {
  /// <summary>
  /// Dispose sets this to null, so any later use of the enumerator throws NullReferenceException.
  /// </summary>
  private IEnumerator m_Enumerator;
  private ObjectConverter Wrap;

  /// <summary>
  /// Takes a converter instead of a fixed type so the owning list decides how raw entries become
  /// wrappers.
  /// </summary>
  internal PDFFieldEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }
  
  protected object WrapHelper(object o) {
    if (o == null) return null;
    return Wrap(o);
  }

  // IEnumerator<T> implementation.
  public PDFField Current { get { return (PDFField) WrapHelper(m_Enumerator.Current); } }
  /// <summary>
  /// Both Current properties create a new wrapper on each read, so repeated reads of one position
  /// return different objects.
  /// </summary>
  object IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    // Reset is passed to the inner enumerator, which may not support it.
    m_Enumerator.Reset();
  }

  ///<summary>Releases resources held by this enumerator.</summary>
  public void Dispose() {
    m_Enumerator = null;
  }
}

}
