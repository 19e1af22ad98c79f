namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;

  /// <summary>
  /// Represents a collection of PDFPage objects.
  /// </summary>
  public sealed class PDFPageList : ICloneable, IList<PDFPage>, IList
  {
    #region Public Properties

    /// <summary>
    /// The number of PDFPage objects in the current PDFPageList.
    /// </summary>
    public int Count
    {
      get { return m_List.Count; }
    }

    /// <summary>
    /// <para>Returns whether access to this PDFPageList is synchronized (thread safe).</para>
    /// </summary>
    public bool IsSynchronized
    {
      get { return m_List.IsSynchronized; }
    }

    /// <summary>
    /// <para>Returns an object that can be used to synchronize access to the PDFPageList.</para>
    /// </summary>
    public object SyncRoot
    {
      get { return m_List.SyncRoot; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Adds the contents of a PDFPageList to the current PDFPageList.
    /// </summary>
    public void AddRange(PDFPageList coll)
    {
      // Each item is cloned before it is added, so the two lists never share a PDFPage. Passing
      // this same list enumerates it while it grows, which the backing list may reject.
      foreach (PDFPage pdfpage in coll)
        Add((PDFPage)pdfpage.Clone());
    }

    /// <summary>
    /// Resets the PDFPageList to the empty state.
    /// </summary>
    public void Clear()
    {
      // Read-only is enforced here by the flag alone, so each mutator checks it.
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Clear();
    }
    #endregion

    #region IList Implementation

    void IList.Clear()
    {
      Clear();
    }

    void ICollection<PDFPage>.Clear()
    {
      Clear();
    }

    /// <summary>
    /// <para>Whether the PDFPageList is a fixed size or not.</para>
    /// </summary>
    public bool IsFixedSize
    {
      get { return m_List.IsFixedSize; }
    }

    /// <summary>
    /// <para>Whether the PDFPageList is read-only or not.</para>
    /// </summary>
    public bool IsReadOnly
    {
      get { return readOnly; }
    }

    bool ICollection<PDFPage>.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    bool IList.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    ///<summary>
    /// Removes the PDFPageList item at the given index.
    ///</summary>
    public void RemoveAt(int index)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    void IList<PDFPage>.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    void IList.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    ///<summary>
    /// Returns the PDFPageList item at the given index.
    ///</summary>
    public PDFPage this[int index]
    {
      get { return (PDFPage)WrapHelper(m_List[index]); }
      set
      {
        if (readOnly)
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    ///<summary>
    /// Adds an item to the end of the current PDFPageList. 
    ///</summary>
    public int Add(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFPageList contains the value.
    ///</summary>
    public bool Contains(object value)
    {
      // Equality is tested on the unwrapped PageGeometry, not on the wrapper instance.
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFPageList item.
    ///</summary>
    public int IndexOf(object value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFPageList item at the given index.
    ///</summary>
    public void Insert(int index, object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    object IList.this[int index]
    {
      get { return WrapHelper(m_List[index]); }
      set
      {
        if (readOnly)
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        this.m_List[index] = UnwrapHelper(value);
      }
    }

    ///<summary>
    /// Removes a PDFPageList item.
    ///</summary>
    public void Remove(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    ///<summary>
    /// Copies the PDFPageList or a portion of it to an array.
    ///</summary>
    public void CopyTo(Array array, int index)
    {      
      IEnumerator enm = ((IEnumerable)this.m_List).GetEnumerator();
      // Copying stops silently once the array is full, so extra items are dropped. For example, 4
      // items copied into a 2-slot array at index 0 copy only 2.
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    #endregion

    #region PDFPageList Members

    private IList m_List;
    private bool readOnly;

    private static Object Wrap(Object o) 
    {
      if (o is PDFPage) 
        return o;
      // Any element that is not a PDFPage must be a PageGeometry, or the cast throws
      // InvalidCastException. Each read creates a fresh wrapper over the same geometry.
      return new PDFPage((PdfSigning2.PageGeometry)o);
    }

    private static Object Unwrap(Object o) 
    {
      if (o is PdfSigning2.PageGeometry) 
        return o;
      // Values of any other type throw InvalidCastException here, including in Contains and
      // IndexOf.
      return ((PDFPage)o).Unwrap();
    }

    private Object WrapHelper(Object o) 
    {
      // Null is passed through unchanged in both directions.
      if (o == null)
        return null;
      return Wrap(o);
    }

    private Object UnwrapHelper(Object o) 
    {
      if (o == null)
        return null;
      return Unwrap(o);
    }

    /// The number of PDFPage objects in the current PDFPageList.
    int ICollection<PDFPage>.Count
    {
      get { return this.Count; }
    }

    /// The number of PDFPage objects in the current PDFPageList.
    int ICollection.Count
    {
      get { return this.Count; }
    }

    internal PDFPageList(IList list, bool readOnly)
    {
      // The list is kept by reference, so its owner can still change the contents while readOnly
      // is set.
      this.m_List = list;
      this.readOnly = readOnly;
    }

    IEnumerator<PDFPage> IEnumerable<PDFPage>.GetEnumerator()
    {
      return new PDFPageEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    IEnumerator IEnumerable.GetEnumerator() 
    {
      return new PdfSigning2.WrappingEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    ///<summary>
    /// Add a PDFPageList item.
    ///</summary>
    public void Add(PDFPage value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFPageList contains a PDFPageList item.
    ///</summary>
    public bool Contains(PDFPage value)
    {
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFPageList item.
    ///</summary>
    public int IndexOf(PDFPage value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFPageList item at the given index.
    ///</summary>
    public void Insert(int index, PDFPage value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    ///<summary>
    /// Removes a PDFPageList item.
    ///</summary>
    public bool Remove(PDFPage value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      // IList.Remove returns nothing, so Contains is checked first to report whether an equal item
      // was present. Only the first match is removed.
      bool containsValue = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return containsValue;
    }

    ///<summary>
    /// Copies the PDFPageList or a portion of it to an array.
    ///</summary>
    public void CopyTo(PDFPage[] array, int index)
    {
      // Items from this enumerator are already PDFPage, and Wrap returns them unchanged.
      IEnumerator enm = this.GetEnumerator();
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    ///<summary>
    /// Returns an enumerator over the PDFPageList collection.
    ///</summary>
    public IEnumerator<PDFPage> GetEnumerator()
    {
      return new PDFPageEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap)); 
    }

    /// <summary>
    /// Clones a PDFPageList and returns a copy.
    /// </summary>
    public object Clone()
    {
      // The clone is deep: each page is cloned, and the read-only flag is carried over.
      App.CertificateStorage.ObjectList newList = new App.CertificateStorage.ObjectList();
      for (int i=0;i<Count;i++) newList.Add(UnwrapHelper(this[i].Clone()));
      return new PDFPageList(newList, this.readOnly); 
    }

    #endregion
  }
}
