namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;

  /// <summary>
  /// Represents a collection of PDFPagePosition objects.
  /// </summary>
  public sealed class PDFPagePositionList : ICloneable, IList<PDFPagePosition>, IList
  {
    #region Public Properties

    /// <summary>
    /// The number of PDFPagePosition objects in the current PDFPagePositionList.
    /// </summary>
    public int Count
    {
      get { return m_List.Count; }
    }

    /// <summary>
    /// <para>Returns whether access to this PDFPagePositionList is synchronized (thread safe).</para>
    /// </summary>
    public bool IsSynchronized
    {
      get { return m_List.IsSynchronized; }
    }

    /// <summary>
    /// <para>Returns an object that can be used to synchronize access to the PDFPagePositionList.</para>
    /// </summary>
    public object SyncRoot
    {
      get { return m_List.SyncRoot; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Adds the contents of a PDFPagePositionList to the current PDFPagePositionList.
    /// </summary>
    public void AddRange(PDFPagePositionList coll)
    {
      // Each item is cloned before it is added, so no wrapper is shared between the lists. Adding
      // the list to itself enumerates it while it grows, which the backing list may reject.
      foreach (PDFPagePosition pdfpageposition in coll)
        Add((PDFPagePosition)pdfpageposition.Clone());
    }

    /// <summary>
    /// Resets the PDFPagePositionList to the empty state.
    /// </summary>
    public void Clear()
    {
      // The read-only flag is the only guard, so every mutating member checks it.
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

    void ICollection<PDFPagePosition>.Clear()
    {
      Clear();
    }

    /// <summary>
    /// <para>Whether the PDFPagePositionList is a fixed size or not.</para>
    /// </summary>
    public bool IsFixedSize
    {
      get { return m_List.IsFixedSize; }
    }

    /// <summary>
    /// <para>Whether the PDFPagePositionList is read-only or not.</para>
    /// </summary>
    public bool IsReadOnly
    {
      get { return readOnly; }
    }

    bool ICollection<PDFPagePosition>.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    bool IList.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    ///<summary>
    /// Removes the PDFPagePositionList item at the given index.
    ///</summary>
    public void RemoveAt(int index)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    void IList<PDFPagePosition>.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    void IList.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    ///<summary>
    /// Returns the PDFPagePositionList item at the given index.
    ///</summary>
    public PDFPagePosition this[int index]
    {
      get { return (PDFPagePosition)WrapHelper(m_List[index]); }
      set
      {
        if (readOnly)
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    ///<summary>
    /// Adds an item to the end of the current PDFPagePositionList. 
    ///</summary>
    public int Add(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFPagePositionList contains the value.
    ///</summary>
    public bool Contains(object value)
    {
      // Matching uses the backing list's equality on the unwrapped Coordinates.
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFPagePositionList item.
    ///</summary>
    public int IndexOf(object value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFPagePositionList item at the given index.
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
    /// Removes a PDFPagePositionList item.
    ///</summary>
    public void Remove(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    ///<summary>
    /// Copies the PDFPagePositionList or a portion of it to an array.
    ///</summary>
    public void CopyTo(Array array, int index)
    {      
      IEnumerator enm = ((IEnumerable)this.m_List).GetEnumerator();
      // Copying stops quietly at the end of the array. For example, 6 items copied into a 4-slot
      // array at index 2 copy only 2, and the rest are dropped.
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    #endregion

    #region PDFPagePositionList Members

    private IList m_List;
    private bool readOnly;

    private static Object Wrap(Object o) 
    {
      if (o is PDFPagePosition) 
        return o;
      // Any element that is not a PDFPagePosition must be Coordinates, or the cast throws
      // InvalidCastException. Each read builds a new wrapper over the same Coordinates.
      return new PDFPagePosition((PdfSigning2.Coordinates)o);
    }

    private static Object Unwrap(Object o) 
    {
      if (o is PdfSigning2.Coordinates) 
        return o;
      // Any other type throws InvalidCastException here, including in Contains, IndexOf and
      // Remove, instead of giving not-found.
      return ((PDFPagePosition)o).Unwrap();
    }

    private Object WrapHelper(Object o) 
    {
      // Null passes through unchanged, so null entries come back as null.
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

    /// The number of PDFPagePosition objects in the current PDFPagePositionList.
    int ICollection<PDFPagePosition>.Count
    {
      get { return this.Count; }
    }

    /// The number of PDFPagePosition objects in the current PDFPagePositionList.
    int ICollection.Count
    {
      get { return this.Count; }
    }

    internal PDFPagePositionList(IList list, bool readOnly)
    {
      // The list is kept by reference, so its owner's changes show through even when readOnly is
      // set.
      this.m_List = list;
      this.readOnly = readOnly;
    }

    IEnumerator<PDFPagePosition> IEnumerable<PDFPagePosition>.GetEnumerator()
    {
      return new PDFPagePositionEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    IEnumerator IEnumerable.GetEnumerator() 
    {
      return new PdfSigning2.WrappingEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    ///<summary>
    /// Add a PDFPagePositionList item.
    ///</summary>
    public void Add(PDFPagePosition value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFPagePositionList contains a PDFPagePositionList item.
    ///</summary>
    public bool Contains(PDFPagePosition value)
    {
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFPagePositionList item.
    ///</summary>
    public int IndexOf(PDFPagePosition value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFPagePositionList item at the given index.
    ///</summary>
    public void Insert(int index, PDFPagePosition value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    ///<summary>
    /// Removes a PDFPagePositionList item.
    ///</summary>
    public bool Remove(PDFPagePosition value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      // IList.Remove returns nothing, so Contains runs first to report whether an item was
      // present. Only the first equal item is removed.
      bool containsValue = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return containsValue;
    }

    ///<summary>
    /// Copies the PDFPagePositionList or a portion of it to an array.
    ///</summary>
    public void CopyTo(PDFPagePosition[] array, int index)
    {
      // Items from this enumerator are already wrapped, and Wrap returns them unchanged.
      IEnumerator enm = this.GetEnumerator();
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    ///<summary>
    /// Returns an enumerator over the PDFPagePositionList collection.
    ///</summary>
    public IEnumerator<PDFPagePosition> GetEnumerator()
    {
      return new PDFPagePositionEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap)); 
    }

    /// <summary>
    /// Clones a PDFPagePositionList and returns a copy.
    /// </summary>
    public object Clone()
    {
      // The clone is deep: each position is cloned, and the read-only flag is kept.
      App.CertificateStorage.ObjectList newList = new App.CertificateStorage.ObjectList();
      for (int i=0;i<Count;i++) newList.Add(UnwrapHelper(this[i].Clone()));
      return new PDFPagePositionList(newList, this.readOnly); 
    }

    #endregion
  }
}
