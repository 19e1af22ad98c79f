/*
 * Keeps an ordered list of FormFieldData for one PdfPageEditor, exposed through both the generic
 * and non-generic list interfaces. SetOwner stores the editor, and AddChild and InsertChild call
 * CopyFrom with it on each item before storing it. Every other way of adding or replacing items
 * writes to the list directly, without that call. All storage and counting go to a single private
 * List.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace PdfSigning {
  
  internal class NodeList : IList<FormFieldData>, IList {
    /// <summary>
    /// Sets the editor that later AddChild and InsertChild calls pass to CopyFrom; until this is
    /// called, owner is null.
    /// </summary>
    public void SetOwner(PdfPageEditor a) {
      owner = a;
    }

    /// <summary>
    /// Runs CopyFrom before the item is stored, so the item is not added if CopyFrom throws. Always
    /// returns true.
    /// </summary>
    public bool AddChild(FormFieldData a) {
      a.CopyFrom(owner);
      items.Add(a);
      return true;
    }
    /// <summary>
    /// Insert position follows List.Insert, so an index equal to Count appends the item.
    /// </summary>
    public void InsertChild(int a, FormFieldData b) {
      b.CopyFrom(owner);
      items.Insert(a,b);
    }

    #region IList<FormFieldData> Members
    public void Clear() {
      items.Clear();
    }

    void ICollection<FormFieldData>.Clear() {
      this.Clear();
    }

    void IList.Clear() {
      this.Clear();
    }

    public int GetChildCount() {
      return items.Count;
    }
    public FormFieldData GetChild(int a) {
      return items[a];
    }

    object IList.this[int index] {
      get { return items[index]; }
      set { items[index] = (FormFieldData)value; }
    }

    /// <summary>
    /// Returns the index of the new item, because AddChild appends at the end; with two items
    /// already stored the list then holds three and this returns 2.
    /// </summary>
    public int Add(object value) {
      AddChild(value as FormFieldData);
      return items.Count-1;
    }

    /// <summary>
    /// Anything that is not a FormFieldData, including null, reports false without searching the
    /// list.
    /// </summary>
    public bool Contains(object value) {
      FormFieldData v = value as FormFieldData;
      return v != null && items.Contains(v);
    }

    public int IndexOf(object value) {
      FormFieldData v = value as FormFieldData;
      if(v == null)
        return -1;
      return items.IndexOf(v);
    }

    /// <summary>
    /// Casts and goes to the generic Insert, which stores the item without calling CopyFrom.
    /// </summary>
    public void Insert(int index, object value) {
      Insert(index,(FormFieldData)value);
    }

    public void Remove(object value) {
      FormFieldData v = value as FormFieldData;
      if(v != null) {
        items.Remove(v);
      }
    }

    public bool IsFixedSize {
      get { return false; }
    }

    public bool IsReadOnly {
      get { return false; }
    }

    bool ICollection<FormFieldData>.IsReadOnly {
      get { return this.IsReadOnly; }
    }

    bool IList.IsReadOnly {
      get { return this.IsReadOnly; }
    }

    public void CopyTo(Array array, int index) {
      items.CopyTo(array as FormFieldData[],index);
    }

    public bool IsSynchronized {
      get { return false; }
    }

    /// <summary>
    /// The list itself is the lock object, since IsSynchronized reports no built-in locking.
    /// </summary>
    public object SyncRoot {
      get { return this; }
    }

    public int Count {
      get { return items.Count; }
    }

    int ICollection<FormFieldData>.Count {
      get { return this.Count; }
    }

    int ICollection.Count {
      get { return this.Count; }
    }

    public FormFieldData this[int index] {
      get { return items[index]; }
      set { items[index] = value; }
    }
    public int IndexOf(FormFieldData item) {
      return items.IndexOf(item);
    }

    public void Insert(int index, FormFieldData item) {
      items.Insert(index, item);
    }

    public void RemoveAt(int index) {
      items.RemoveAt(index);
    }

    void IList<FormFieldData>.RemoveAt(int index) {
      this.RemoveAt(index);
    }

    void IList.RemoveAt(int index) {
      this.RemoveAt(index);
    }
    #endregion

    #region ICollection<FormFieldData> Members

    /// <summary>
    /// Unlike AddChild, this explicit Add stores the item without calling CopyFrom.
    /// </summary>
    void ICollection<FormFieldData>.Add(FormFieldData item) {
      items.Add(item);
    }

    public bool Remove(FormFieldData item) {
      return items.Remove(item);
    }

    public bool Contains(FormFieldData item) {
      return items.Contains(item);
    }

    public void CopyTo(FormFieldData[] array, int arrayIndex) {
      items.CopyTo(array, arrayIndex);
    }

    #endregion

    #region IEnumerable<FormFieldData> Members

    public IEnumerator<FormFieldData> GetEnumerator() {
      return (IEnumerator<FormFieldData>) items.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return (IEnumerator) items.GetEnumerator();
    }

    #endregion

    #region private members

    private List<FormFieldData> items = new List<FormFieldData>();
    private PdfPageEditor owner;
    #endregion
  }
}
