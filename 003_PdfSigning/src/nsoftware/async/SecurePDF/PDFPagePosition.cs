/*
 * Exposes a page index and X and Y values through PDFPagePosition, a wrapper around a
 * PdfSigning.FieldBounds, and lists such positions through PDFPagePositionList and
 * PDFPagePositionEnumerator. The wrapper's read-only properties query the inner object on each
 * access and rethrow PdfSigning.PdfException as SecurePDFException. The list keeps FieldBounds
 * items in an untyped backing list, unwrapping values on the way in and creating new
 * PDFPagePosition wrappers on the way out. The readOnly flag is checked before every change.
 * Cloning the wrapper or the list copies through the inner object's Clone.
 */
namespace nsoftware.@async.SecurePDF {
  using System;

  /** <summary>
  *  A page position
  * </summary> */
  public class PDFPagePosition : ICloneable, IDisposable, PdfSigning.IDescriptive {
    /// <summary>
    /// Set by either constructor and read by every property; the public constructor starts from a
    /// new FieldBounds, whose values the getters then report.
    /// </summary>
    private PdfSigning.FieldBounds obj;
    /** <summary>
    *  Creates a new instance of the component and initializes its internal 
    *  data store to default values.
    * </summary> */
    public PDFPagePosition() : base() {
      this.obj = new PdfSigning.FieldBounds();
    }
    /// <summary>
    /// Keeps the given FieldBounds by reference. The list builds its wrappers this way, so a
    /// PDFPagePosition read from a list reads the very object the list stores.
    /// </summary>
    internal PDFPagePosition(PdfSigning.FieldBounds obj) {
      this.obj = obj;
    }
    internal PdfSigning.FieldBounds Unwrap() {
      return obj;
    }

    /// <summary>
    /// Read from the inner object on each access, so the value follows any change made to the
    /// shared FieldBounds elsewhere; there is no setter.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute(0)]
      public int PageIndex {
        get {
          try {
            return obj.GetIndex();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }
    /// <summary>
    /// X is read through the inner object's GetWidthText and Y through GetHeightText, each returned
    /// as text.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute("0")]
      public string X {
        get {
          try {
            return obj.GetWidthText();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }
    [System.ComponentModel.DefaultValueAttribute("0")]
      public string Y {
        get {
          try {
            return obj.GetHeightText();
          }
          catch (PdfSigning.PdfException o) {
            throw new SecurePDFException(o);
          }
        }
      }

    public void Dispose() {
      if ((obj != null) && (obj is System.IDisposable)) {
        ((System.IDisposable)(object)obj).Dispose();
      }
      obj = null;
    }

    public object Clone() {
      return new PDFPagePosition((PdfSigning.FieldBounds)obj.Clone());
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      return (obj is PdfSigning.IDescriptive) ? ((PdfSigning.IDescriptive)(object)obj).GetDescriptiveProps() : new string[0];
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      // True only when the inner object implements PdfSigning.IDescriptive and itself reports that
      // it should be serialized; otherwise false.
      return (obj is PdfSigning.IDescriptive) && ((PdfSigning.IDescriptive)(object)obj).GetShouldSerialize();
    }
  }

  /** <summary>
  *  A list of PDFPagePosition.
  * </summary> */
  public sealed class PDFPagePositionList : ICloneable, System.Collections.Generic.IList<PDFPagePosition>, System.Collections.IList {
    /// <summary>
    /// The caller's list, held by reference; items added to it elsewhere appear in this list's
    /// count, indexer and enumeration.
    /// </summary>
    private System.Collections.IList m_List;
    private bool readOnly;
    internal PDFPagePositionList(System.Collections.IList list, bool readOnly) {
      this.m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(PDFPagePosition value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Add(UnwrapHelper(value));
    }
  
    /// <summary>
    /// Matching uses the unwrapped FieldBounds under the backing list's equality. A wrapper read
    /// from this list earlier is found again even though each read makes a different wrapper
    /// object.
    /// </summary>
    public bool Contains(PDFPagePosition value) {
      return m_List.Contains(UnwrapHelper(value));
    }
  
    public int IndexOf(PDFPagePosition value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
  
    public void Insert(int index, PDFPagePosition value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List.Insert(index, UnwrapHelper(value));
    }
  
    public bool Remove(PDFPagePosition value) {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      bool retval = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return retval;
    }

    /// <summary>
    /// Uses the wrapping enumerator, so items arrive as PDFPagePosition and WrapHelper returns them
    /// unchanged. With two items and index equal to array.Length, the loop breaks before copying
    /// anything.
    /// </summary>
    public void CopyTo(PDFPagePosition[] array, int index) {
      System.Collections.IEnumerator myEnumerator = this.GetEnumerator();
      while (myEnumerator.MoveNext()) {
        if (index >= array.Length){
          break;
        }
        array.SetValue(WrapHelper(myEnumerator.Current), index++);
      }
    }
  
    /// <summary>
    /// Items are wrapped one at a time as the enumerator reaches them. The backing list is not
    /// copied, so changing it during enumeration follows the backing enumerator's own rules.
    /// </summary>
    public System.Collections.Generic.IEnumerator<PDFPagePosition> GetEnumerator() {
      return new PDFPagePositionEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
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
    /// The pass-through for PDFPagePosition keeps the generic CopyTo from wrapping twice. A stored
    /// item that is neither type throws InvalidCastException here.
    /// </summary>
    private static object Wrap(object o) {
      if (o is PDFPagePosition) { return o; }
      PdfSigning.FieldBounds obj = (PdfSigning.FieldBounds)o;
      return new PDFPagePosition(obj);
    }
  
    private static object Unwrap(object o) {
      if (o is PdfSigning.FieldBounds) { return o; }
      PDFPagePosition obj = (PDFPagePosition)o;
      return obj.Unwrap();
    }
  
    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
  
    int System.Collections.Generic.ICollection<PDFPagePosition>.Count {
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
  
    /// <summary>
    /// IsSynchronized and SyncRoot both report the backing list's values, so callers lock the same
    /// object that guards the backing list.
    /// </summary>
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
    void System.Collections.Generic.ICollection<PDFPagePosition>.Clear() {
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
  
    bool System.Collections.Generic.ICollection<PDFPagePosition>.IsReadOnly {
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
    void System.Collections.IList.RemoveAt(int index) {
      RemoveAt(index);
    }
    void System.Collections.Generic.IList<PDFPagePosition>.RemoveAt(int index) {
      RemoveAt(index);
    }
  
    public PDFPagePosition this[int index] {
      get {
        return (PDFPagePosition)WrapHelper(m_List[index]);
      }
      // Setting stores the unwrapped FieldBounds, so the wrapper passed in and the list entry
      // share state. Setting null stores null, which later reads return as null.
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
    /// Each element is copied through PDFPagePosition.Clone and unwrapped into a new
    /// App.Core.ObjectList. The result keeps this list's readOnly flag, so cloning a read-only list
    /// gives another read-only list.
    /// </summary>
    public object Clone() {
      App.Core.ObjectList newList = new App.Core.ObjectList();
      for (int i = 0; i < this.Count; i++) {
        newList.Add(UnwrapHelper(this[i].Clone()));
      }
      return new PDFPagePositionList(newList, readOnly);
    }
  
    public void AddRange(PDFPagePositionList coll) {
      foreach (PDFPagePosition qt in coll) {
        this.Add((PDFPagePosition)qt.Clone());
      }
    }
  }

  /** <summary>
   * Enumerates the items of a PDFPagePositionList.
   * </summary> */
  public class PDFPagePositionEnumerator : System.Collections.Generic.IEnumerator<PDFPagePosition> {
    private System.Collections.IEnumerator m_Enumerator;
    private PdfSigning.ObjectTransform Wrap;
    /// <summary>
    /// The Wrap delegate comes from the owning list, so this type never handles FieldBounds itself.
    /// </summary>
    internal PDFPagePositionEnumerator(System.Collections.IEnumerator enumerator, PdfSigning.ObjectTransform wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
  
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
  
    public PDFPagePosition Current {
      get {
        return (PDFPagePosition)WrapHelper(m_Enumerator.Current);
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
    /// Clears only this enumerator's field and leaves the backing enumerator undisposed; Current,
    /// MoveNext and Reset cannot be used afterward.
    /// </summary>
    public void Dispose()
    {
      m_Enumerator = null;
    }    
  }
}
