using System.Collections.Generic;
using System.Text;

namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Describes PDF Dictionary object.
    /// </summary>
    internal class PdfDictionary : PdfValueObject
    {
        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfDictionary class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfDictionary object.</returns>
        public static PdfDictionary Create(PdfDocument doc)
        {
            // The object is registered with the document before use, and the registered instance
            // is what callers receive, so the cast assumes the document hands back the same kind
            // of object.
            PdfDictionary dict = new PdfDictionary(doc);
            return (PdfDictionary)doc.RegisterParsedObject(dict);
        }
        /// <summary class="interlanapi">
        /// Key/value pair storage.
        /// </summary>
        protected internal IList<PdfKeyValue> Entries = new List<PdfKeyValue>();
        /// <summary class="interlanapi">
        /// True if the serial form of the dictionary is rebuilt whenever it changes.
        /// </summary>
        protected internal bool AutoRebuild;

        /// <summary class="internalapi">
        /// Creates a dictionary owned by the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfDictionary(PdfDocument doc)
            : base(doc, 4)
        {
            // A dictionary has no trailing bytes or separator of its own; both start empty so
            // serialization adds nothing around the entries.
            Suffix = PdfConstants.EmptyBytes;
            Separator = PdfConstants.EmptyBytes;
        }

        /// <summary class="internalapi">
        /// Copies the content from the given dictionary to this.
        /// </summary>
        /// <param name="source">Dictionary from which to copy</param>
        public void CopyFrom(PdfDictionary source)
        {
            // Base state is copied first, then the entry list is rebuilt; the entries are shared
            // with the source rather than deep-copied, so changing a value through one dictionary
            // changes it in both.
            source.CopyTo(this);
            AutoRebuild = source.AutoRebuild;
            // ValueBytes is copied into a new array, so later edits to the source's bytes do not
            // leak into this dictionary.
            ValueBytes = StringHelper.SubArray(source.ValueBytes, 0, source.ValueBytes.Length);
            Entries.Clear();
            for (int i = 0; i < source.Entries.Count; i++)
            {
                Entries.Add(source.Entries[i]);
            }
        }

        /// <summary class="internalapi">
        /// Sets the automatic rebuild mode and rebuilds the serial form when it is switched on.
        /// </summary>
        /// <param name="enabled">True to rebuild the serial form on every change.</param>
        public void SetAutoRebuild(bool enabled)
        {
            AutoRebuild = enabled;
            if (enabled)
            {
                // Switching rebuild on immediately regenerates the serial form so it matches the
                // current entries; switching it off leaves the last form in place.
                NotifyChanged();
            }
        }

        /// <summary class="internalapi">
        /// Gets the automatic rebuild mode.
        /// </summary>
        /// <returns>True, if the serial form is rebuilt on every change.</returns>
        public bool GetAutoRebuild()
        {
            return AutoRebuild;
        }

        /// <summary class="internalapi">
        /// Retrieves the number of key/value entries.
        /// </summary>
        /// <returns>Number of entries in the dictionary.</returns>
        public int GetCount()
        {
            return Entries.Count;
        }


        /// <summary class="internalapi">
        /// Retrieves a dictionary entry value at a particular zero-based index without resolving indirect object references.
        /// </summary>
        /// <param name="index">Zero-based index of the entry.</param>
        /// <returns>Dictionary entry value.</returns>
        public PdfObject GetObjectAt(int index)
        {
            return ResolveObjectAt(index, false);
        }

        /// <summary class="internalapi">
        /// Retrieves a dictionary entry value at a particular zero-based index, indirect object references are resolved if requested.
        /// </summary>
        /// <param name="index">Zero-based index of the entry.</param>
        /// <param name="unbox">Specifies whether references are resolved to the referenced object.</param>
        /// <returns>Dictionary entry value or null if the index is out of range.</returns>
        public PdfObject ResolveObjectAt(int index, bool unbox)
        {
            // An out-of-range index gives null instead of throwing, unlike GetEntryAt and
            // GetKeyAt, which index the list directly.
            if (index < 0 || index >= Entries.Count)
            {
                return null;
            }
            PdfObject value = Entries[index].GetValue();
            // Type 12 is a reference; only references are replaced by their target, and an
            // unresolvable reference comes back as itself, not null.
            if (unbox && (PdfObject.IsType(value, 12)))
            {
                value = ((PdfReference)value).GetResolvedValue();
            }
            return value;
        }

        /// <summary class="internalapi">
        /// Clears the collection of entries.
        /// </summary>
        public void ClearEntries()
        {
            Entries.Clear();
            NotifyChanged();
        }

        /// <summary class="internalapi">
        /// Access an entry by a zero-based index.
        /// </summary>
        /// <param name="index">Zero-based offset.</param>
        /// <returns>Dictionary entry at the specified offset.</returns>
        public PdfKeyValue GetEntryAt(int index)
        {
            return Entries[index];
        }

        /// <summary class="internalapi">
        /// Access a key by a zero-based index.
        /// </summary>
        /// <param name="index">Zero-based offset.</param>
        /// <returns>Key at the specified offset.</returns>
        public string GetKeyAt(int index)
        {
            return Entries[index].Key;
        }

        /// <summary class="internalapi">
        /// Deletes a key/value pair by index.
        /// </summary>
        /// <param name="index">Zero-based offset of the pair to remove.</param>
        public void RemoveAt(int index)
        {
            // A change notification is sent here, so with automatic rebuild on the serial form
            // drops the removed entry.
            Entries.RemoveAt(index);
            NotifyChanged();
        }

        /// <summary class="internalapi">
        /// Deletes a key/value pair by value.
        /// </summary>
        /// <param name="value">Value of the pair to remove.</param>
        public void RemoveValue(PdfObject value)
        {
            int i;
            int count = Entries.Count;
            // Matching is by object identity and only the first matching entry is removed; the
            // serial form is rebuilt afterwards when automatic rebuild is on.
            for (i = 0; i < count; i++)
            {
                if (Entries[i].GetValue() == value)
                {
                    Entries.RemoveAt(i);
                    NotifyChanged();
                    break;
                }
            }
        }

        /// <summary class="internalapi">
        /// Retrieves the entry for the given key if exists.
        /// </summary>
        /// <param name="key">Key to retrieve the entry for.</param>
        /// <returns>The requested key/value pair or null if not found.</returns>
        public PdfKeyValue FindEntry(string key)
        {
            int i;
            PdfKeyValue entry;
            int count = Entries.Count;
            // A linear scan that returns the first match, so if AddEntry produced duplicate keys,
            // later duplicates are never found here. Key comparison is ordinal and case-sensitive.
            for (i = 0; i < count; i++)
            {
                entry = Entries[i];
                if (entry.Key.Equals(key))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary class="internalapi">
        /// Checks if the dictionary contains the specified key.
        /// </summary>
        /// <param name="key">Containment key.</param>
        /// <returns>True, if the key exists as an entry, false otherwise.</returns>
        public bool ContainsKey(string key)
        {
            // A key whose stored value is null counts as absent.
            return GetValue(key) != null;
        }

        /// <summary class="internalapi">
        /// Retrieves an object for the given key if exists.
        /// </summary>
        /// <param name="key">Key to retrieve the object for.</param>
        /// <returns>Value of the requested key/value pair or null if not found.</returns>
        public PdfObject GetValue(string key)
        {
            return ResolveValue(key, false);
        }

        /// <summary class="internalapi">
        /// Retrieves an object for the given key if exists, indirect object references are resolved if requested.
        /// </summary>
        /// <param name="key">Key to retrieve the object for.</param>
        /// <param name="unbox">Specifies whether references are resolved to the referenced object.</param>
        /// <returns>Value of the requested key/value pair or null if not found.</returns>
        public PdfObject ResolveValue(string key, bool unbox)
        {
            PdfKeyValue entry = FindEntry(key);
            PdfObject value = null;
            if (entry != null)
            {
                value = entry.GetValue();
            }
            if (unbox && (PdfObject.IsType(value, 12)))
            {
                value = ((PdfReference)value).GetResolvedValue();
            }
            return value;
        }

        /// <summary class="internalapi">
        /// Sets the value for the given key, the value of an existing pair is replaced.
        /// </summary>
        /// <param name="key">The key to set the value for.</param>
        /// <param name="value">New value for the specified key.</param>
        public void SetValue(string key, PdfObject value)
        {
            PdfKeyValue entry = FindEntry(key);
            if (entry != null)
            {
                entry.SetValue(value);
                // The new value is reparented to this dictionary; a null value throws here after
                // the entry has already been changed.
                value.Parent = this;
                NotifyChanged();
            }
            else
            {
                AddEntry(key, value);
            }
        }

        /// <summary class="internalapi">
        /// Deletes the value for the given key.
        /// </summary>
        /// <param name="key">The key to delete and its corresponding value.</param>
        public void RemoveKey(string key)
        {
            int i;
            int count = Entries.Count;
            for (i = 0; i < count; i++)
            {
                // Only the first entry with this key is removed; a duplicate added by AddEntry
                // stays in the list.
                if (Entries[i].Key.Equals(key))
                {
                    Entries.RemoveAt(i);
                    NotifyChanged();
                    break;
                }
            }
        }

        /// <summary class="internalapi">
        /// Assigns an Int value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">Value as a standard Int32 type.</param>
        /// <param name="overwrite">If true and the key holds a number its value is overwriten, otherwise a new entry is added.</param>
        public void SetInteger(string key, int value, bool overwrite)
        {
            PdfReal number;
            if (overwrite)
            {
                // Overwriting looks through a reference, so a number held in an indirect object is
                // updated in place, and every other holder of that reference sees the new value.
                PdfObject existing = ResolveValue(key, true);
                if (PdfObject.IsType(existing, 11))
                {
                    PdfReal current = (PdfReal)existing;
                    current.SetInt(value);
                    current.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            // Reached when overwrite is off or the existing value is not a number; AddEntry always
            // appends, so the key may then appear twice.
            number = PdfReal.Create(Document);
            number.SetInt(value);
            AddEntry(key, number);
        }

        /// <summary class="internalapi">
        /// Assigns a double-precision number value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">Value as a standard Double type.</param>
        /// <param name="overwrite">If true and the key holds a number its value is overwriten, otherwise a new entry is added.</param>
        public void SetReal(string key, double value, bool overwrite)
        {
            PdfReal number;
            if (overwrite)
            {
                PdfObject existing = ResolveValue(key, true);
                if (PdfObject.IsType(existing, 11))
                {
                    PdfReal current = (PdfReal)existing;
                    current.SetDouble(value);
                    current.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            number = PdfReal.Create(Document);
            number.SetDouble(value);
            AddEntry(key, number);
        }

        /// <summary class="internalapi">
        /// Assigns a Boolean value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">Value as a standard Boolean type.</param>
        /// <param name="overwrite">If true and the key holds a boolean its value is overwriten, otherwise a new entry is added.</param>
        public void SetBoolean(string key, bool value, bool overwrite)
        {
            PdfBoolean flag;
            if (overwrite)
            {
                PdfObject existing = ResolveValue(key, true);
                if (PdfObject.IsType(existing, 2))
                {
                    PdfBoolean current = (PdfBoolean)existing;
                    current.SetValue(value);
                    current.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            flag = PdfBoolean.Create(Document);
            flag.SetValue(value);
            AddEntry(key, flag);
        }

        /// <summary class="internalapi">
        /// Assigns a string value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">Buffer holding the string bytes.</param>
        /// <param name="overwrite">If true and the key holds a string its value is overwriten, otherwise a new entry is added.</param>
        public void SetBuffer(string key, ByteBuffer value, bool overwrite)
        {
            // Format 0 is passed through unchanged; what the format means is decided by the string
            // object.
            SetBytes(key, value.ToArray(), 0, overwrite);
        }

        /// <summary class="internalapi">
        /// Assigns a string value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">Value as a standard String type.</param>
        /// <param name="overwrite">If true and the key holds a string its value is overwriten, otherwise a new entry is added.</param>
        public void SetStringBytes(string key, string value, bool overwrite)
        {
            byte[] bytes = StringHelper.ToBytes(value);
            SetBytes(key, bytes, 0, overwrite);
        }

        /// <summary class="internalapi">
        /// Assigns a string value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">String bytes.</param>
        /// <param name="format">Format of the string object.</param>
        /// <param name="overwrite">If true and the key holds a string its value is overwriten, otherwise a new entry is added.</param>
        public void SetBytes(string key, byte[] value, int format, bool overwrite)
        {
            PdfString text;
            if (overwrite)
            {
                PdfObject existing = ResolveValue(key, true);
                if (PdfObject.IsType(existing, 14))
                {
                    PdfString current = (PdfString)existing;
                    // The format is set before the value so the string encodes the new bytes with
                    // the intended format.
                    current.SetFormat(format);
                    current.SetValue(value);
                    current.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            text = PdfString.Create(Document);
            text.SetFormat(format);
            text.SetValue(value);
            AddEntry(key, text);
        }

        /// <summary class="internalapi">
        /// Assigns a name object to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">String to make a name object from.</param>
        /// <param name="overwrite">If true and the key holds a name its value is overwriten, otherwise a new entry is added.</param>
        public void SetName(string key, string value, bool overwrite)
        {
            PdfName name;
            if (overwrite)
            {
                PdfObject existing = ResolveValue(key, true);
                if (PdfObject.IsType(existing, 9))
                {
                    PdfName current = (PdfName)existing;
                    current.SetName(value);
                    current.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            name = PdfName.Create(Document);
            name.SetName(value);
            AddEntry(key, name);
        }

        /// <summary class="internalapi">
        /// Assigns a rectangle consisting of 4 int values to the given key.
        /// </summary>
        /// <param name="key">Dictionary key.</param>
        /// <param name="left">Left rectangle boundary.</param>
        /// <param name="top">Top rectangle boundary.</param>
        /// <param name="right">Right rectangle boundary.</param>
        /// <param name="bottom">Bottom rectangle boundary.</param>
        /// <param name="overwrite">If true and the key holds an array its value is overwriten, otherwise a new entry is added.</param>
        public void SetRectangleInt(string key, int left, int top, int right, int bottom, bool overwrite)
        {
            SetRectangle(key, left, top, right, bottom, overwrite);
        }

        /// <summary class="internalapi">
        /// Assigns a rectangle consisting of 4 double values to the given key.
        /// </summary>
        /// <param name="key">Dictionary key.</param>
        /// <param name="left">Left rectangle boundary.</param>
        /// <param name="top">Top rectangle boundary.</param>
        /// <param name="right">Right rectangle boundary.</param>
        /// <param name="bottom">Bottom rectangle boundary.</param>
        /// <param name="overwrite">If true and the key holds an array its value is overwriten, otherwise a new entry is added.</param>
        public void SetRectangle(string key, double left, double top, double right, double bottom, bool overwrite)
        {
            PdfArray array;
            PdfReal leftValue;
            PdfReal topValue;
            PdfReal rightValue;
            PdfReal bottomValue;
            if (overwrite)
            {
                PdfObject existing = ResolveValue(key, true);
                // Type 1 is an array; any other existing value falls through and a second entry is
                // appended under the same key.
                if (PdfObject.IsType(existing, 1))
                {
                    PdfArray existingArray = (PdfArray)existing;
                    bool rebuild = false;
                    // The existing array is reused only when it holds exactly four numbers;
                    // otherwise its items are replaced by four fresh numbers. This keeps the
                    // array's identity, so references to it stay valid.
                    if (existingArray.GetCount() != 4)
                    {
                        rebuild = true;
                    }
                    else
                    {
                        PdfObject first = existingArray.Get(0);
                        PdfObject second = existingArray.Get(1);
                        PdfObject third = existingArray.Get(2);
                        PdfObject fourth = existingArray.Get(3);
                        if (!PdfObject.IsType(first, 11) || !PdfObject.IsType(second, 11) || !PdfObject.IsType(third, 11) || !PdfObject.IsType(fourth, 11))
                        {
                            rebuild = true;
                        }
                    }
                    if (rebuild)
                    {
                        existingArray.Clear();
                        for (int n = 0; n < 4; n++)
                        {
                            PdfReal item = PdfReal.Create(Document);
                            existingArray.Add(item);
                        }
                    }
                    PdfReal leftItem = (PdfReal)existingArray.Get(0);
                    PdfReal topItem = (PdfReal)existingArray.Get(1);
                    PdfReal rightItem = (PdfReal)existingArray.Get(2);
                    PdfReal bottomItem = (PdfReal)existingArray.Get(3);
                    leftItem.SetDouble(left);
                    leftItem.NotifyChanged();
                    topItem.SetDouble(top);
                    topItem.NotifyChanged();
                    rightItem.SetDouble(right);
                    rightItem.NotifyChanged();
                    bottomItem.SetDouble(bottom);
                    bottomItem.NotifyChanged();
                    // Each number, then the array, then the dictionary is notified, innermost
                    // first, so every serial form is rebuilt from parts that are already up to
                    // date.
                    existingArray.NotifyChanged();
                    NotifyChanged();
                    return;
                }
            }
            array = PdfArray.Create(Document);
            leftValue = PdfReal.Create(Document);
            topValue = PdfReal.Create(Document);
            rightValue = PdfReal.Create(Document);
            bottomValue = PdfReal.Create(Document);
            leftValue.SetDouble(left);
            topValue.SetDouble(top);
            rightValue.SetDouble(right);
            bottomValue.SetDouble(bottom);
            array.Add(leftValue);
            array.Add(topValue);
            array.Add(rightValue);
            array.Add(bottomValue);
            // A newly built rectangle array is marked as formatted; a reused array keeps whatever
            // formatting it had.
            array.SetFormatted(true);
            AddEntry(key, array);
        }

        /// <summary class="internalapi">
        /// Assigns a reference value to the given key.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">New reference value.</param>
        /// <param name="overwrite">If true and the key exists its value is overwriten, otherwise a new entry is added.</param>
        public void SetReference(string key, PdfReference value, bool overwrite)
        {
            if (overwrite)
            {
                // With overwrite the reference replaces any existing value of any type; without it
                // a duplicate key may be appended.
                SetValue(key, value);
            }
            else
            {
                AddEntry(key, value);
            }
        }

        /// <summary class="internalapi">
        /// Adds a new key/value pair.
        /// </summary>
        /// <param name="key">Key to set a value to.</param>
        /// <param name="value">New object value.</param>
        public void AddEntry(string key, PdfObject value)
        {
            // Keys are not checked for duplicates; the entry is appended and filled in afterwards
            // through its place in the list.
            PdfKeyValue entry = new PdfKeyValue();
            Entries.Add(entry);
            PdfKeyValue added = Entries[Entries.Count - 1];
            added.Key = key;
            added.SetValue(value);
            // The value must not be null, because it is reparented before the notification.
            value.Parent = this;
            NotifyChanged();
        }

        /// <summary class="internalapi">
        /// Writes the key/value pairs of the dictionary.
        /// </summary>
        /// <param name="output">Output buffer.</param>
        private void WriteEntries(ByteBuffer output)
        {
            for (int i = 0, count = Entries.Count; i < count; i++)
            {
                PdfKeyValue entry = Entries[i];
                output.WriteChar('/');
                PdfHelper.WriteEscapedName(entry.Key, output);
                output.WriteChar(' ');

                // Each value serializes itself straight after the name and a space; separators
                // between entries come from the values' own serial forms.
                entry.GetValue().Serialize(output);
            }
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to rebuild the serial form of the dictionary when automatic rebuild is on.
        /// </summary>
        public override void NotifyChanged()
        {
            // With rebuild off, edits change only the entry list, and the stored bytes stay as
            // they were read.
            if (!AutoRebuild)
            {
                return;
            }
            ByteBuffer buffer = new ByteBuffer();
            buffer.Reset();
            buffer.WriteString("<<");
            // ValueBytes sits between "<<" and the first key, so offsets of the values are
            // measured after it.
            buffer.WriteBytes(ValueBytes);

            int offset = buffer.GetLength();
            for (int i = 0, count = Entries.Count; i < count; i++)
            {
                // Every value's start offset is shifted by the header length, e.g. "<<" plus 1
                // byte of ValueBytes adds 3. This adds to the existing offset, so repeated
                // rebuilds keep adding.
                Entries[i].GetValue().StartOffset += offset;
            }

            WriteEntries(buffer);
            buffer.WriteString(">>");
            base.SetBytes(buffer.ToArray());
        }

        /// <summary class="internalapi">
        /// Retrieves a name for the given key. If <code>throwException</code> is true and the name does not exist then an exception will be thrown.
        /// </summary>
        /// <param name="key">Key name to retrieve text for.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <param name="throwException">Whether missing value exception should be thrown.</param>
        /// <returns>Retrieved text.</returns>
        public string GetStringValue(string key, string defaultValue, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            // Only a name object counts; a string held under the key falls back to the default or
            // throws.
            if (value != null && (PdfObject.IsType(value, 9)))
            {
                return ((PdfName)value).GetName();
            }
            if (throwException)
            {
                throw new EngineException(1022, "");
            }
            return defaultValue;
        }

        /// <summary>
        /// Resolves references; a missing key or a non-dictionary value gives null, or error 1022
        /// when throwException is set.
        /// </summary>
        public PdfDictionary GetDictionary(string key, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 4))
            {
                return (PdfDictionary)value;
            }
            if (throwException)
            {
                throw new EngineException(1022, "");
            }
            return null;
        }

        public PdfArray GetArray(string key, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 1))
            {
                return (PdfArray)value;
            }
            if (throwException)
            {
                throw new EngineException(1022, "");
            }
            return null;
        }

        /// <summary>
        /// Reads the number through its integer accessor, so a fractional real is converted by that
        /// accessor, not rounded here.
        /// </summary>
        public int GetInteger(string key, int defaultValue, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 11))
            {
                return ((PdfReal)value).GetInt();
            }
            if (throwException)
            {
                throw new EngineException(1022, "");
            }
            return defaultValue;
        }

        public double GetReal(string key, double defaultValue, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 11))
            {
                return ((PdfReal)value).GetDouble();
            }
            if (throwException)
            {
                throw new EngineException(1022, "");
            }
            return defaultValue;
        }

        public void GetBytesInto(string key, bool throwException, ByteBuffer output)
        {
            // The output buffer is reset before lookup, so on a miss without an exception it is
            // left empty rather than keeping old content.
            output.Reset();
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 14))
            {
                output.Append(((PdfString)value).DecodeString());
            }
            else
            {
                if (throwException)
                {
                    throw new EngineException(1022, "");
                }
            }
        }

        /// <summary>
        /// A non-boolean value is treated like a missing one.
        /// </summary>
        public bool GetBoolean(string key, bool defaultValue, bool throwException)
        {
            PdfObject value = ResolveValue(key, true);
            if (PdfObject.IsType(value, 2))
            {
                return ((PdfBoolean)value).IsTrue();
            }
            else
            {
                if (throwException)
                {
                    throw new EngineException(1022, "");
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Entries are joined with ", " using each entry's own text form; this output is for
        /// diagnostics only.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0, count = Entries.Count; i < count; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(Entries[i]);
            }
            return builder.ToString();
        }
    }
}
