/*
 * Presents an untyped backing list of PdfSigning.FormFieldData objects as a typed list of
 * PDFMedia, through both the generic and the non-generic list interfaces. Values are unwrapped on
 * every write and search. Each read or enumeration wraps the stored item in a new PDFMedia. Each
 * member that changes the list first checks the readOnly flag given at construction; explicit
 * interface members either forward to the public ones or repeat that check. PDFMediaEnumerator
 * carries the list's Wrap delegate, so foreach yields PDFMedia without copying the backing list.
 */
namespace nsoftware.@async.SecurePDF {
  using System;

  /** <summary>
  *  A list of PDFMedia.
  * </summary> */
  public sealed class PDFMediaList : ICloneable, System.Collections.Generic.IList<PDFMedia>, System.Collections.IList {
    /// <summary>
    /// The caller's list is kept by reference, not copied, so changes made through this wrapper and
    /// changes made by any other holder of that list are seen by both.
    /// </summary>
    private System.Collections.IList m_List;
    private bool readOnly;
    internal PDFMediaList(System.Collections.IList list, bool readOnly) {
      this.m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(PDFMedia value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Add(UnwrapHelper(value));
    }
  
    /// <summary>
    /// Compares what Unwrap returns with the stored items, not the wrapper itself, so a match
    /// depends on the inner object and the backing list's equality, never on wrapper identity.
    /// </summary>
    public bool Contains(PDFMedia value) {
      return m_List.Contains(UnwrapHelper(value));
    }
  
    public int IndexOf(PDFMedia value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
  
    public void Insert(int index, PDFMedia value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Insert(index, UnwrapHelper(value));
    }
  
    public bool Remove(PDFMedia value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      // Reports whether the item was present before removing it, because IList.Remove returns
      // nothing; the value is unwrapped once for each of the two calls.
      bool retval = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return retval;
    }

    /// <summary>
    /// Fills the array from index onward and stops silently once index reaches array.Length instead
    /// of throwing. For example, three items copied into a length-4 array at index 2 fill slots 2
    /// and 3, and the third item is dropped. Items come from GetEnumerator already wrapped, and
    /// WrapHelper passes them through.
    /// </summary>
    public void CopyTo(PDFMedia[] array, int index) {
      System.Collections.IEnumerator myEnumerator = this.GetEnumerator();
      while (myEnumerator.MoveNext()) {
        if (index >= array.Length){
          break;
        }
        array.SetValue(WrapHelper(myEnumerator.Current), index++);
      }
    }
  
    public System.Collections.Generic.IEnumerator<PDFMedia> GetEnumerator() {
      return new PDFMediaEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }
  #region Non-generic IList implementation
    public int Add(object value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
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
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Insert(index, UnwrapHelper(value));
    }
  
    object System.Collections.IList.this[int index] {
      get {
        return WrapHelper(m_List[index]);
      }
      set {
        if (readOnly) {
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        }
        m_List[index] = UnwrapHelper(value);
      }
    }
  
    public void Remove(object value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Remove(UnwrapHelper(value));
    }
  
    public void CopyTo(Array array, int index) {
      System.Collections.IEnumerator myEnumerator = m_List.GetEnumerator();
      while (myEnumerator.MoveNext()) {
        if (index >= array.Length){
          break;
        }
        array.SetValue(WrapHelper(myEnumerator.Current), index++);
      }
    }
  #endregion

    /// <summary>
    /// Passes a PDFMedia through untouched so that already-wrapped values, such as those the
    /// generic CopyTo gets from its enumerator, are not wrapped twice; anything else must be a
    /// FormFieldData or the cast throws InvalidCastException.
    /// </summary>
    private static object Wrap(object o) {
      if (o is PDFMedia) { return o; }
      PdfSigning.FormFieldData obj = (PdfSigning.FormFieldData)o;
      return new PDFMedia(obj);
    }
  
    private static object Unwrap(object o) {
      if (o is PdfSigning.FormFieldData) { return o; }
      PDFMedia obj = (PDFMedia)o;
      return obj.Unwrap();
    }
  
    /// <summary>
    /// Null entries stay null in both directions instead of reaching the casts in Wrap and Unwrap.
    /// </summary>
    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
  
    int System.Collections.Generic.ICollection<PDFMedia>.Count {
      get {
        return Count;
      }
    }
  
    public int Count {
      get {
        return m_List.Count;
      }
    }
  
    int System.Collections.ICollection.Count {
      get {
        return Count;
      }
    }
  
    public bool IsSynchronized {
      get {
        return m_List.IsSynchronized;
      }
    }
  
    public object SyncRoot {
      get {
        return m_List.SyncRoot;
      }
    }
    
    public void Clear() {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Clear();
    }
    void System.Collections.Generic.ICollection<PDFMedia>.Clear() {
      Clear();
    }
    void System.Collections.IList.Clear() {
      Clear();
    }
  
    public bool IsFixedSize {
      get {
        return m_List.IsFixedSize;
      }
    }
  
    bool System.Collections.Generic.ICollection<PDFMedia>.IsReadOnly {
      get {
        return IsReadOnly;
      }
    }
    bool System.Collections.IList.IsReadOnly {
      get {
        return IsReadOnly;
      }
    }
  
    public bool IsReadOnly {
      get {
        return readOnly;
      }
    }
  
    public void RemoveAt(int index) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.RemoveAt(index);
    }
    void System.Collections.Generic.IList<PDFMedia>.RemoveAt(int index) {
      RemoveAt(index);
    }
    void System.Collections.IList.RemoveAt(int index) {
      RemoveAt(index);
    }
  
    /// <summary>
    /// Every get builds a fresh PDFMedia around the stored object, so two reads of the same index
    /// return different wrapper instances.
    /// </summary>
    public PDFMedia this[int index] {
      get {
        return (PDFMedia)WrapHelper(m_List[index]);
      }
      set {
        if (readOnly) {
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        }
        m_List[index] = UnwrapHelper(value);
      }
    }
  
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return new PdfSigning.ConvertingEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }

    /// <summary>
    /// Builds a new App.Core.ObjectList from a Clone of each item, unwrapped for storage, and keeps
    /// the same readOnly flag; the copy does not share the backing list. A null element makes
    /// this[i].Clone() throw NullReferenceException.
    /// </summary>
    public object Clone() {
      App.Core.ObjectList newList = new App.Core.ObjectList();
      for (int i = 0; i < this.Count; i++) {
        newList.Add(UnwrapHelper(this[i].Clone()));
      }
      return new PDFMediaList(newList, readOnly);
    }
  
    public void AddRange(PDFMediaList coll) {
      foreach (PDFMedia qt in coll) {
        this.Add((PDFMedia)qt.Clone());
      }
    }
  }

  /** <summary>
   * Enumerates the items of a PDFMediaList.
   * </summary> */
  public class PDFMediaEnumerator : System.Collections.Generic.IEnumerator<PDFMedia> {
    private System.Collections.IEnumerator m_Enumerator;
    private PdfSigning.ObjectTransform Wrap;
    internal PDFMediaEnumerator(System.Collections.IEnumerator enumerator, PdfSigning.ObjectTransform wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
  
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    public PDFMedia Current {
      get {
        return (PDFMedia)WrapHelper(m_Enumerator.Current);
      }
    }

    #region Explicit interface implementations
    object System.Collections.IEnumerator.Current {
      get {
        return WrapHelper(m_Enumerator.Current);
      }
    }
    #endregion

    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }

    public void Reset() {
      m_Enumerator.Reset();
    }

    /// <summary>
    /// Only drops the reference. The inner enumerator is not disposed, and any later MoveNext,
    /// Reset or Current call dereferences null.
    /// </summary>
    public void Dispose()
    {
      m_Enumerator = null;
    }    
  }
}
