/*
 * Exposes a page's height, width and rotation through PDFPage, a thin wrapper around a
 * PdfSigning.PageBoxInfo, and lists such pages through PDFPageList and PDFPageEnumerator. PDFPage
 * reads every property straight from the inner object and turns PdfSigning.PdfException into
 * SecurePDFException. The list stores inner PageBoxInfo objects in an untyped backing list and
 * wraps them into new PDFPage objects as they are read. A caller's PDFPage added to the list
 * therefore shares its inner object with the stored entry. Writes are refused when the list was
 * built read-only.
 */
namespace nsoftware.@async.SecurePDF {
  using System;

  /** <summary>
  *  A page in the PDF document
  * </summary> */
  public class PDFPage : ICloneable, IDisposable, PdfSigning.IDescriptive {
    /// <summary>
    /// The only state. The internal constructor shares it rather than copying it, so a PDFPage made
    /// by a list reads the same object the list stores.
    /// </summary>
    private PdfSigning.PageBoxInfo obj;
    /** <summary>
    *  Creates a new instance of the component and initializes its internal 
    *  data store to default values.
    * </summary> */
    public PDFPage() : base() {
      this.obj = new PdfSigning.PageBoxInfo();
    }
    internal PDFPage(PdfSigning.PageBoxInfo obj) {
      this.obj = obj;
    }
    internal PdfSigning.PageBoxInfo Unwrap() {
      return obj;
    }

    /// <summary>
    /// The size is returned as text from the inner object, not as a number. Only
    /// PdfSigning.PdfException is translated to SecurePDFException; other exceptions pass through
    /// as thrown.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute("0")]
      public string Height {
        get {
          try {
            return obj.GetHeightText();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }
    [System.ComponentModel.DefaultValueAttribute(0)]
      public int Rotate {
        get {
          try {
            return obj.GetRotation();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }
    [System.ComponentModel.DefaultValueAttribute("0")]
      public string Width {
        get {
          try {
            return obj.GetWidthText();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }

    /// <summary>
    /// Disposes the inner object only when it implements IDisposable, then clears the field.
    /// Afterwards the getters and Clone dereference null and throw NullReferenceException, which
    /// the catch blocks do not convert. A second Dispose call does nothing, because the null check
    /// skips it.
    /// </summary>
    public void Dispose() {
      if ((obj != null) && (obj is System.IDisposable)) {
        ((System.IDisposable)(object)obj).Dispose();
      }
      obj = null;
    }

    /// <summary>
    /// The copy wraps the inner object's Clone result, cast back to PageBoxInfo; PDFPageList.Clone
    /// and AddRange copy items through this method.
    /// </summary>
    public object Clone() {
      return new PDFPage((PdfSigning.PageBoxInfo)obj.Clone());
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      // Falls back to an empty array, and GetShouldSerialize falls back to false, when the inner
      // object does not implement PdfSigning.IDescriptive; both are hidden from editor completion.
      return (obj is PdfSigning.IDescriptive) ? ((PdfSigning.IDescriptive)(object)obj).GetDescriptiveProps() : new string[0];
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      return (obj is PdfSigning.IDescriptive) && ((PdfSigning.IDescriptive)(object)obj).GetShouldSerialize();
    }
  }

  /** <summary>
  *  A list of PDFPage.
  * </summary> */
  public sealed class PDFPageList : ICloneable, System.Collections.Generic.IList<PDFPage>, System.Collections.IList {
    private System.Collections.IList m_List;
    private bool readOnly;
    internal PDFPageList(System.Collections.IList list, bool readOnly) {
      this.m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(PDFPage value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Add(UnwrapHelper(value));
    }
  
    public bool Contains(PDFPage value) {
      return m_List.Contains(UnwrapHelper(value));
    }
  
    public int IndexOf(PDFPage value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
  
    public void Insert(int index, PDFPage value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Insert(index, UnwrapHelper(value));
    }
  
    /// <summary>
    /// Unlike Remove(object), returns whether an equal inner item was found, checked with Contains
    /// before removing.
    /// </summary>
    public bool Remove(PDFPage value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      bool retval = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return retval;
    }

    public void CopyTo(PDFPage[] array, int index) {
      System.Collections.IEnumerator myEnumerator = this.GetEnumerator();
      while (myEnumerator.MoveNext()) {
        if (index >= array.Length){
          break;
        }
        array.SetValue(WrapHelper(myEnumerator.Current), index++);
      }
    }
  
    public System.Collections.Generic.IEnumerator<PDFPage> GetEnumerator() {
      return new PDFPageEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }
  #region Non-generic IList implementation
    /// <summary>
    /// Accepts a PDFPage or a raw PageBoxInfo, which Unwrap passes through; any other non-null type
    /// fails its cast with InvalidCastException. Returns the index the backing list reports.
    /// </summary>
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
  
    /// <summary>
    /// Reads the backing list directly and wraps each raw item itself. Copying stops when index
    /// reaches array.Length. With five items, a length-3 array and index 0, slots 0 to 2 receive
    /// the first three items and the last two are skipped without error.
    /// </summary>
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

    private static object Wrap(object o) {
      if (o is PDFPage) { return o; }
      PdfSigning.PageBoxInfo obj = (PdfSigning.PageBoxInfo)o;
      return new PDFPage(obj);
    }
  
    /// <summary>
    /// A raw PageBoxInfo goes in as is. A PDFPage gives up its inner object, so the stored item is
    /// the same reference the caller's PDFPage reads from.
    /// </summary>
    private static object Unwrap(object o) {
      if (o is PdfSigning.PageBoxInfo) { return o; }
      PDFPage obj = (PDFPage)o;
      return obj.Unwrap();
    }
  
    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
  
    int System.Collections.Generic.ICollection<PDFPage>.Count {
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
    void System.Collections.Generic.ICollection<PDFPage>.Clear() {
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
  
    bool System.Collections.Generic.ICollection<PDFPage>.IsReadOnly {
      get {
        return IsReadOnly;
      }
    }
    bool System.Collections.IList.IsReadOnly {
      get {
        return IsReadOnly;
      }
    }
  
    /// <summary>
    /// Reflects only the constructor flag; a backing list that rejects changes on its own can still
    /// report false here and then throw from its own methods.
    /// </summary>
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
    void System.Collections.Generic.IList<PDFPage>.RemoveAt(int index) {
      RemoveAt(index);
    }
    void System.Collections.IList.RemoveAt(int index) {
      RemoveAt(index);
    }
  
    public PDFPage this[int index] {
      get {
        return (PDFPage)WrapHelper(m_List[index]);
      }
      set {
        if (readOnly) {
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        }
        m_List[index] = UnwrapHelper(value);
      }
    }
  
    /// <summary>
    /// Non-generic enumeration uses PdfSigning.ConvertingEnumerator with the same Wrap delegate, so
    /// iterating the list as IEnumerable still yields PDFPage objects.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return new PdfSigning.ConvertingEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }

    public object Clone() {
      App.Core.ObjectList newList = new App.Core.ObjectList();
      for (int i = 0; i < this.Count; i++) {
        newList.Add(UnwrapHelper(this[i].Clone()));
      }
      return new PDFPageList(newList, readOnly);
    }
  
    /// <summary>
    /// Each item of coll is cloned before being added, so the two lists hold separate copies. Add
    /// checks readOnly per item, so a read-only target throws on the first item.
    /// </summary>
    public void AddRange(PDFPageList coll) {
      foreach (PDFPage qt in coll) {
        this.Add((PDFPage)qt.Clone());
      }
    }
  }

  /** <summary>
   * Enumerates the items of a PDFPageList.
   * </summary> */
  public class PDFPageEnumerator : System.Collections.Generic.IEnumerator<PDFPage> {
    private System.Collections.IEnumerator m_Enumerator;
    private PdfSigning.ObjectTransform Wrap;
    internal PDFPageEnumerator(System.Collections.IEnumerator enumerator, PdfSigning.ObjectTransform wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
  
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    /// <summary>
    /// A new PDFPage is made on every read of Current, over whichever inner item the backing
    /// enumerator is positioned on.
    /// </summary>
    public PDFPage Current {
      get {
        return (PDFPage)WrapHelper(m_Enumerator.Current);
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

    public void Dispose()
    {
      m_Enumerator = null;
    }    
  }
}
