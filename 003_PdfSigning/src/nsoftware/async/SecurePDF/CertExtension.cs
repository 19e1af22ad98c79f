namespace nsoftware.@async.SecurePDF {
    using System;
    using System.ComponentModel;
    using System.Collections;
    using nsoftware.@async.SecurePDF;
    using PdfSigning;
    using App.Core;

    /// <summary> Holds one certificate extension.
    /// <para>Holds one certificate extension.</para> **/
    public class CertExtension : System.ICloneable, System.IDisposable, IDescriptive {
        /// <summary>
        /// The wrapped extension. It is shared, not copied, when built from an X509Extension, so
        /// changes made through either side are seen by the other.
        /// </summary>
        private X509Extension obj;

        /// <summary> Creates a new CertExtension object with the specified properties.
        /// <para>Call this constructor to create a new CertExtension object. The object will be created with the OID, value, and critical status specified as arguments.</para> **/
        public CertExtension(string OID, byte[] value, bool critical) {
            // The caller's array is cloned, so later changes to value do not reach the stored
            // extension. A null value is passed through as null.
            obj = new X509Extension(OID, value != null ? (byte[]) value.Clone() : null, critical);
        }

        /// <summary>
        /// Wraps an existing extension without copying it. CertExtensionList relies on this so that
        /// its elements stay live views of the underlying list.
        /// </summary>
        internal CertExtension(X509Extension obj) {
            this.obj = obj;
        }

        /// <summary>
        /// Gives the list classes the raw extension to store, so that Contains, IndexOf and Remove
        /// compare underlying objects rather than wrappers.
        /// </summary>
        internal X509Extension Unwrap() {
            return obj;
        }

        // Handles property CertExtension.Critical.
        [DefaultValue(false)]
        /// <summary> Indicates whether or not a certificate extension is critical.
        /// <para>Use this property to indicate whether or not a certificate extension is critical. The default value is false.</para>Return value type: boolean.</summary>
        public bool Critical {
            get {
                try {
                    // Every accessor turns a PdfException into a SecurePDFException, so callers
                    // only ever see the component's own exception type.
                    return (bool) obj.IsCritical();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property CertExtension.OID.
        [DefaultValue("")]
        /// <summary> The object ID (OID) of the certificate extension.
        /// <para>This property specifies the OID of the certificate extension.</para></summary>
        public string OID {
            get {
                try {
                    return (string) obj.GetOid();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property CertExtension.ValueB.
        /// <summary> The value of the certificate extension (as binary).
        /// <para>This property holds the current value of the certificate extension in byte array form.</para>Return value type: byte[].</summary>
        public byte[] ValueB {
            get {
                try {
                    return (byte[]) obj.GetValue();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property CertExtension.Value.
        /// <summary> The value of the certificate extension (as a string).
        /// <para>This property holds the current value of the certificate extension in string form.</para></summary>
        public string Value {
            get {
                try {
                    // The raw bytes are decoded with the extension's own charset, so Value and
                    // ValueB describe the same data in two forms.
                    return (string) CertificateDecoder.BytesToString((byte[]) obj.GetValue(), (string) obj.GetCharset());
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        /// <summary> Disposes of the current object.
        /// <para>Call this function to destroy the current object. It releases all resources allocated for the object.</para> **/
        public void Dispose() {
            // Disposes the inner object only when it supports IDisposable. obj is cleared
            // afterwards, so any later member access fails with a null reference.
            if (obj != null && (object) obj is IDisposable) ((IDisposable)(object) obj).Dispose();
            obj = null;
        }

        /// <summary> Clones this CertExtension object and its properties.
        /// <para>Use this function to create a new copy of the current CertExtension object and its properties.</para> **/
        public object Clone() {
            // A deep copy: the inner extension is cloned, so the new wrapper shares no state with
            // this one.
            return new CertExtension((X509Extension) obj.Clone());
        }


        /// <summary> Returns the descriptive property names of the wrapped object.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string[] GetDescriptiveProps() {
            // A wrapped object that does not implement IDescriptive reports an empty list rather
            // than null.
            return ((object) obj is IDescriptive) ? ((IDescriptive)(object) obj).GetDescriptiveProps() : new string[0];
        }

        /// <summary> Returns whether the wrapped object should be serialized.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool GetShouldSerialize() {
            return (object) obj is IDescriptive && ((IDescriptive)(object) obj).GetShouldSerialize();
        }
    }


    /// <summary>
    /// A typed list view over an untyped IList that holds raw X509Extension objects. Elements are
    /// wrapped on the way out and unwrapped on the way in. When readOnly is set, every mutator
    /// throws NotSupportedException.
    /// </summary>
    public sealed class CertExtensionList : ICloneable, System.Collections.Generic.IList<CertExtension>, System.Collections.Generic.ICollection<CertExtension>, System.Collections.Generic.IEnumerable<CertExtension>, System.Collections.IEnumerable, IList, ICollection {
        private IList m_List;
        private bool readOnly;

        internal CertExtensionList(IList list, bool readOnly) {
            m_List = list;
            this.readOnly = readOnly;
        }


        public void Add(CertExtension value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            // Only the unwrapped extension is stored, so the CertExtension passed in is not kept,
            // and a later read returns a new wrapper over the same extension.
            m_List.Add(UnwrapHelper(value));
        }

        public bool Contains(CertExtension value) {
            return m_List.Contains(UnwrapHelper(value));
        }

        public int IndexOf(CertExtension value) {
            return m_List.IndexOf(UnwrapHelper(value));
        }

        public void Insert(int index, CertExtension value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper(value));
        }

        public bool Remove(CertExtension value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            // Membership is checked before removing because IList.Remove returns nothing. The
            // result is true only if the item was present.
            bool result = m_List.Contains(UnwrapHelper(value));
            m_List.Remove(UnwrapHelper(value));
            return result;
        }

        public void CopyTo(CertExtension[] array, int index) {
            IEnumerator e = GetEnumerator();
            // Copying stops silently when the array is full instead of throwing, so a short array
            // receives only the first elements. For example, 5 items copied into a 3-slot array at
            // index 1 fills slots 1 and 2 only.
            while (e.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper(e.Current), index++);
            }
        }

        public System.Collections.Generic.IEnumerator<CertExtension> GetEnumerator() {
            // The enumerator wraps each raw element as it is read. Each read makes a new wrapper,
            // so reference equality between two reads does not hold.
            return new CertExtensionEnumerator(m_List.GetEnumerator(), Wrap);
        }

        public int Add(object value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper(value));
        }

        // System.Collections.IList.this[Int32].
        object System.Collections.IList.this[int index] {
            get {
                return WrapHelper(m_List[index]);
            }
            set {
                if (readOnly) {
                    throw new System.NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        public void Remove(object value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Remove(UnwrapHelper(value));
        }

        public void CopyTo(System.Array array, int index) {
            IEnumerator e = m_List.GetEnumerator();
            while (e.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper(e.Current), index++);
            }
        }


        /// <summary>
        /// Accepts either an already wrapped value or a raw extension. Any other type throws an
        /// InvalidCastException.
        /// </summary>
        private static System.Object Wrap(System.Object o) {
            if (o is CertExtension) {
                return o;
            }
            return new CertExtension((X509Extension) o);
        }

        /// <summary>
        /// The reverse of Wrap. It lets the object-typed IList members take either raw or wrapped
        /// values.
        /// </summary>
        private static System.Object Unwrap(System.Object o) {
            if (o is X509Extension) {
                return o;
            }
            return ((CertExtension) o).Unwrap();
        }

        private object WrapHelper(System.Object o) {
            // Null passes through unchanged in both directions, so a list may hold null entries.
            if (o != null) {
                return Wrap(o);
            }
            return null;
        }

        private object UnwrapHelper(System.Object o) {
            if (o != null) {
                return Unwrap(o);
            }
            return null;
        }


        // System.Collections.ICollection.Count.
        /// <summary> Returns the number of elements in the collection.
        /// <para>This property can be used to determine the size of the collection.</para>Return value type: int.</summary>
        public int Count {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.Count;
            }
        }
        int ICollection.Count {
            get {
                return Count;
            }
        }
        int System.Collections.Generic.ICollection<CertExtension>.Count {
            get {
                return Count;
            }
        }

        // System.Collections.ICollection.IsSynchronized.
        /// <summary> Whether the list can be safely modified or enumerated with multiple threads.
        /// <para>Returns true if the list can be safely modified or enumerated with multiple threads at the same time, false otherwise.</para>Return value type: boolean.</summary>
        public bool IsSynchronized {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.IsSynchronized;
            }
        }

        // System.Collections.ICollection.SyncRoot.
        /// <summary> Returns an object that can be used to synchronize access.
        /// <para>This is an internal property, and returns the internal sync root object.</para>Return value type: object.</summary>
        public object SyncRoot {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.SyncRoot;
            }
        }


        /// <summary> Combines the given CertExtensionList with this one.
        /// <para>This function can be used to combine two lists of CertExtension elements.</para> **/
        public void AddRange(CertExtensionList coll) {
            // Each element is cloned before it is added, so the two lists do not share extensions.
            // This throws if this list is read-only.
            foreach (CertExtension elem in coll) {
                Add((CertExtension) elem.Clone());
            }
        }

        /// <summary> Resets the list.
        /// <para>Use this function to reset the list.</para>It will delete all elements, causing the count to drop to zero.
        /// System.Collections.ICollection.Clear.</summary>
        public void Clear() {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Clear();
        }
        void System.Collections.Generic.ICollection<CertExtension>.Clear() {
            Clear();
        }

        void System.Collections.IList.Clear() {
            Clear();
        }

        // System.Collections.IList.IsFixedSize.
        /// <summary> Returns true if the list cannot be resized.
        /// <para>Returns true if the list cannot be resized, false otherwise.</para>Return value type: boolean.</summary>
        public bool IsFixedSize {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.IsFixedSize;
            }
        }

        // System.Collections.ICollection.IsReadOnly.
        /// <summary> Returns true if the list is in read only mode.
        /// <para>This property returns true if the list was created as read only.</para>Return value type: boolean.</summary>
        public bool IsReadOnly {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return readOnly;
            }
        }
        bool System.Collections.Generic.ICollection<CertExtension>.IsReadOnly {
            get {
                return IsReadOnly;
            }
        }

        bool System.Collections.IList.IsReadOnly {
            get {
                return IsReadOnly;
            }
        }

        public void RemoveAt(int index) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.RemoveAt(index);
        }
        void System.Collections.Generic.IList<CertExtension>.RemoveAt(int index) {
            RemoveAt(index);
        }

        void System.Collections.IList.RemoveAt(int index) {
            RemoveAt(index);
        }

        // System.Collections.IList.this[Int32 index].
        /// <summary> Gets the element at index.
        /// <para>Returns the element at the specified index.</para></summary>
        public CertExtension this[int index] {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return (CertExtension) WrapHelper(m_List[index]);
            }
            [System.Runtime.CompilerServices.SpecialName]
            set {
                if (readOnly) {
                    throw new System.NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new ConvertingEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
        }

        /// <summary> Returns a clone of the current object.
        /// <para>Use this function to create a copy of the current object.</para> **/
        public object Clone() {
            ObjectList newList = new ObjectList();
            // A deep copy into a new list that keeps the same read-only flag. Each element is
            // cloned, so edits to the copy's extensions do not reach the original.
            for (int i = 0; i < Count; i++) {
                newList.Add(UnwrapHelper(this[i].Clone()));
            }
            return new CertExtensionList(newList, readOnly);
        }
    }


    /// <summary>
    /// Adapts a raw enumerator to typed CertExtension elements, using the wrap delegate supplied by
    /// the list.
    /// </summary>
    public class CertExtensionEnumerator : System.Collections.Generic.IEnumerator<CertExtension>, System.Collections.IEnumerator, System.IDisposable {
        private System.Collections.IEnumerator m_Enumerator;
        private ObjectTransform Wrap;
        
        internal CertExtensionEnumerator(System.Collections.IEnumerator enumerator, ObjectTransform wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }

        protected object WrapHelper(System.Object o) {
            if (o != null) {
                return Wrap(o);
            }
            return null;
        }

        /// <summary> Returns the current element of the enumeration.
        /// <para>Call this function to find out the current element of the enumeration.</para> **/
        public CertExtension Current {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return (CertExtension) WrapHelper(m_Enumerator.Current);
            }
        }
        object System.Collections.IEnumerator.Current {
            get {
                return WrapHelper(m_Enumerator.Current);
            }
        }

        /// <summary> Moves to the next element from the collection.
        /// <para>Call this function to move to the next element from the collection.</para> **/
        public bool MoveNext() {
            return m_Enumerator.MoveNext();
        }

        /// <summary> Resets the iterator.
        /// <para>Call this function to reset the iterator.</para> **/
        public void Reset() {
            m_Enumerator.Reset();
        }

        /// <summary> Disposes of the current object.
        /// <para>Call this function to release the underlying enumerator.</para> **/
        public void Dispose() {
            // Only drops the reference and does not dispose the inner enumerator. Any use after
            // Dispose throws a NullReferenceException.
            m_Enumerator = null;
        }
    }
}
