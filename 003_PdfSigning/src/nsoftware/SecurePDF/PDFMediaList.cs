namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;

  /// <summary>
  /// Represents a collection of PDFMedia objects.
  /// </summary>
  public sealed class PDFMediaList : ICloneable, IList<PDFMedia>, IList
  {
    #region Public Properties

    /// <summary>
    /// The number of PDFMedia objects in the current PDFMediaList.
    /// </summary>
    public int Count
    {
      get { return m_List.Count; }
    }

    /// <summary>
    /// <para>Returns whether access to this PDFMediaList is synchronized (thread safe).</para>
    /// </summary>
    public bool IsSynchronized
    {
      get { return m_List.IsSynchronized; }
    }

    /// <summary>
    /// <para>Returns an object that can be used to synchronize access to the PDFMediaList.</para>
    /// </summary>
    public object SyncRoot
    {
      get { return m_List.SyncRoot; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Adds the contents of a PDFMediaList to the current PDFMediaList.
    /// </summary>
    public void AddRange(PDFMediaList coll)
    {
      // Each item is cloned before it is added, so both lists never share a wrapped object. Adding
      // a list to itself enumerates the list while it grows, which the backing list may reject.
      foreach (PDFMedia pdfmedia in coll)
        Add((PDFMedia)pdfmedia.Clone());
    }

    /// <summary>
    /// Resets the PDFMediaList to the empty state.
    /// </summary>
    public void Clear()
    {
      // Read-only is enforced only by this wrapper's flag, so every mutating member repeats this
      // check.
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

    void ICollection<PDFMedia>.Clear()
    {
      Clear();
    }

    /// <summary>
    /// <para>Whether the PDFMediaList is a fixed size or not.</para>
    /// </summary>
    public bool IsFixedSize
    {
      get { return m_List.IsFixedSize; }
    }

    /// <summary>
    /// <para>Whether the PDFMediaList is read-only or not.</para>
    /// </summary>
    public bool IsReadOnly
    {
      // This reports the wrapper's own flag, not the backing list's IsReadOnly.
      get { return readOnly; }
    }

    bool ICollection<PDFMedia>.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    bool IList.IsReadOnly
    {
      get { return IsReadOnly; }
    }

    ///<summary>
    /// Removes the PDFMediaList item at the given index.
    ///</summary>
    public void RemoveAt(int index)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    void IList<PDFMedia>.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    void IList.RemoveAt(int index)
    {
      RemoveAt(index);
    }

    ///<summary>
    /// Returns the PDFMediaList item at the given index.
    ///</summary>
    public PDFMedia this[int index]
    {
      get { return (PDFMedia)WrapHelper(m_List[index]); }
      set
      {
        if (readOnly)
          throw new NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    ///<summary>
    /// Adds an item to the end of the current PDFMediaList. 
    ///</summary>
    public int Add(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFMediaList contains the value.
    ///</summary>
    public bool Contains(object value)
    {
      // Matching uses the backing list's equality on the unwrapped EmbeddedImage, not on the
      // wrapper instance.
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFMediaList item.
    ///</summary>
    public int IndexOf(object value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFMediaList item at the given index.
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
    /// Removes a PDFMediaList item.
    ///</summary>
    public void Remove(object value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    ///<summary>
    /// Copies the PDFMediaList or a portion of it to an array.
    ///</summary>
    public void CopyTo(Array array, int index)
    {      
      IEnumerator enm = ((IEnumerable)this.m_List).GetEnumerator();
      // Copying stops quietly when the array is full, so surplus items are dropped without an
      // exception. For example, 5 items copied into a 3-slot array at index 1 write only 2 of
      // them.
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    #endregion

    #region PDFMediaList Members

    private IList m_List;
    private bool readOnly;

    private static Object Wrap(Object o) 
    {
      if (o is PDFMedia) 
        return o;
      // Any element that is not already a PDFMedia must be an EmbeddedImage, or the cast throws
      // InvalidCastException. Each call builds a new wrapper, so two reads of one index give
      // distinct PDFMedia objects over the same EmbeddedImage.
      return new PDFMedia((PdfSigning2.EmbeddedImage)o);
    }

    private static Object Unwrap(Object o) 
    {
      if (o is PdfSigning2.EmbeddedImage) 
        return o;
      // Anything that is neither EmbeddedImage nor PDFMedia throws InvalidCastException here. This
      // means Contains, IndexOf and Remove throw on foreign types rather than returning not-found.
      return ((PDFMedia)o).Unwrap();
    }

    private Object WrapHelper(Object o) 
    {
      // Null passes through in both directions, so the backing list may hold null entries and the
      // indexer then returns null.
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

    /// The number of PDFMedia objects in the current PDFMediaList.
    int ICollection<PDFMedia>.Count
    {
      get { return this.Count; }
    }

    /// The number of PDFMedia objects in the current PDFMediaList.
    int ICollection.Count
    {
      get { return this.Count; }
    }

    internal PDFMediaList(IList list, bool readOnly)
    {
      // The given list is kept by reference, not copied. Changes made through it by its owner show
      // through this wrapper even when readOnly is set.
      this.m_List = list;
      this.readOnly = readOnly;
    }

    IEnumerator<PDFMedia> IEnumerable<PDFMedia>.GetEnumerator()
    {
      // Each element is wrapped when it is read. The enumerator follows the backing list's own
      // rules if the list changes during enumeration.
      return new PDFMediaEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    IEnumerator IEnumerable.GetEnumerator() 
    {
      return new PdfSigning2.WrappingEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap));
    }

    ///<summary>
    /// Add a PDFMediaList item.
    ///</summary>
    public void Add(PDFMedia value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    ///<summary>
    /// Tests if the PDFMediaList contains a PDFMediaList item.
    ///</summary>
    public bool Contains(PDFMedia value)
    {
      return m_List.Contains(UnwrapHelper(value));
    }

    ///<summary>
    /// Gets the index of a PDFMediaList item.
    ///</summary>
    public int IndexOf(PDFMedia value)
    {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    ///<summary>
    /// Inserts a PDFMediaList item at the given index.
    ///</summary>
    public void Insert(int index, PDFMedia value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    ///<summary>
    /// Removes a PDFMediaList item.
    ///</summary>
    public bool Remove(PDFMedia value)
    {
      if (readOnly)
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      // Contains is checked first because IList.Remove returns nothing. The result reports whether
      // an equal item existed, and only the first match is removed.
      bool containsValue = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return containsValue;
    }

    ///<summary>
    /// Copies the PDFMediaList or a portion of it to an array.
    ///</summary>
    public void CopyTo(PDFMedia[] array, int index)
    {
      // The typed enumerator already yields wrapped items, and Wrap returns a PDFMedia unchanged,
      // so the second wrap is a no-op.
      IEnumerator enm = this.GetEnumerator();
      while (enm.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(enm.Current), index++);
    }

    ///<summary>
    /// Returns an enumerator over the PDFMediaList collection.
    ///</summary>
    public IEnumerator<PDFMedia> GetEnumerator()
    {
      return new PDFMediaEnumerator(((IEnumerable)m_List).GetEnumerator(), new PdfSigning2.ObjectConverter(Wrap)); 
    }

    /// <summary>
    /// Clones a PDFMediaList and returns a copy.
    /// </summary>
    public object Clone()
    {
      // Items are cloned one by one, so the copy shares no inner objects with this list. The copy
      // keeps the read-only flag, so cloning a locked list yields a locked list.
      App.CertificateStorage.ObjectList newList = new App.CertificateStorage.ObjectList();
      for (int i=0;i<Count;i++) newList.Add(UnwrapHelper(this[i].Clone()));
      return new PDFMediaList(newList, this.readOnly); 
    }

    #endregion
  }
}
