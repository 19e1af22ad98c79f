namespace App.CertificateStorage
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Growable list of objects (a vector). Element access, insertion and removal are offered
    /// under the several names the callers use; positions are zero-based and an index out of
    /// range throws ArgumentOutOfRangeException.
    /// </summary>
    internal class ObjectList : IList, ICloneable
    {
        private readonly List<object> items;

        public ObjectList() { items = new List<object>(); }

        public ObjectList(int capacity) { items = new List<object>(Math.Max(0, capacity)); }

        // ------------------------------------------------------------ size

        public int Count { get { return items.Count; } }
        public int GetCount() { return items.Count; }
        public int Size() { return items.Count; }
        public int ItemCount() { return items.Count; }

        /// <summary>Cuts the list to size elements, or pads it with nulls up to size.</summary>
        public void SetSize(int size)
        {
            if (size < 0) throw new ArgumentOutOfRangeException("size");
            if (size < items.Count) items.RemoveRange(size, items.Count - size);
            while (items.Count < size) items.Add(null);
        }

        // ------------------------------------------------------------ access

        public object this[int index] { get { return items[index]; } set { items[index] = value; } }
        public object Get(int index) { return items[index]; }
        public object GetItem(int index) { return items[index]; }
        public object ElementAt(int index) { return items[index]; }
        public object ItemAt(int index) { return items[index]; }
        public object GetAt(int index) { return items[index]; }

        public void SetAt(object value, int index) { items[index] = value; }
        public void SetItem(object value, int index) { items[index] = value; }

        public int IndexOf(object value) { return items.IndexOf(value); }
        public int IndexOf(object value, int start) { return items.IndexOf(value, start); }
        public bool Contains(object value) { return items.Contains(value); }

        // ------------------------------------------------------------ adding

        public int Add(object value)
        {
            items.Add(value);
            return items.Count - 1;
        }

        public void AddRange(ObjectList other)
        {
            if (other != null) items.AddRange(other.items);
        }
        public void AddAll(ObjectList other) { AddRange(other); }

        public void Insert(int index, object value) { items.Insert(index, value); }
        public void Insert(object value, int index) { items.Insert(index, value); }
        public void InsertAt(object value, int index) { items.Insert(index, value); }
        public void InsertElementAt(object value, int index) { items.Insert(index, value); }
        public void InsertItemAt(object value, int index) { items.Insert(index, value); }

        // ------------------------------------------------------------ removing

        public void Remove(object value) { items.Remove(value); }
        public void RemoveAt(int index) { items.RemoveAt(index); }
        public void RemoveElementAt(int index) { items.RemoveAt(index); }
        public void RemoveItemAt(int index) { items.RemoveAt(index); }
        public void Clear() { items.Clear(); }

        // ------------------------------------------------------------ copies

        /// <summary>A shallow copy: a new list holding the same elements.</summary>
        public object Clone()
        {
            ObjectList copy = new ObjectList(items.Count);
            copy.items.AddRange(items);
            return copy;
        }

        /// <summary>The elements in an array of the given element type.</summary>
        public Array ToArray(Type elementType)
        {
            Array result = Array.CreateInstance(elementType, items.Count);
            for (int i = 0; i < items.Count; i++) result.SetValue(items[i], i);
            return result;
        }

        // ------------------------------------------------------------ IList

        bool IList.IsFixedSize { get { return false; } }
        bool IList.IsReadOnly { get { return false; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        void ICollection.CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
