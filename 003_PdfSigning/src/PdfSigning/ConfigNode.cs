namespace PdfSigning
{
    /// <summary>
    /// Dictionary&lt;String,Object&gt; object.
    /// </summary>
    internal class ConfigNode : PdfStream3
    {
        protected internal bool Enabled;
        public static ConfigNode Create(PdfDocument document)
        {
            ConfigNode node;
            node = new ConfigNode(document);
            // The new node is registered with the document as an indirect object, and the object
            // returned from that registration is cast back to ConfigNode.
            return (ConfigNode)document.AddIndirectObject(node);
        }
        protected internal System.Collections.Generic.IList<LabeledValue> Children = new System.Collections.Generic.List<LabeledValue>();
        /// <summary>
        /// The node is created with type code 4, which is the type GetNode checks for. Its encoded
        /// data and prefix start empty until the first serialization.
        /// </summary>
        private ConfigNode(PdfDocument document) : base(document, 4)
        {
            base.encodedData = SecurityProviderBase.EmptyBytes;
            base.prefix = SecurityProviderBase.EmptyBytes;
        }
        /// <summary>
        ///   Copies an existing Dictionary object.
        /// </summary>
        /// <param name="source">
        ///   The object to copy.
        /// </param>
        /// <remarks>
        ///   The entries of the source dictionary are added to this
        ///   dictionary, replacing its current entries.
        /// </remarks>
        public void CopyFrom(ConfigNode source)
        {
            // The base state is copied first. Enabled and StreamData are then copied, and the
            // entries are replaced last.
            source.CopyTo(this);
            this.Enabled = source.Enabled;
            // StreamData is copied into a new array, so later changes to the source's bytes do not
            // reach this object.
            StreamData = StringUtil.CopyBytes(source.StreamData, 0, source.StreamData.Length);
            int i;
            int count;
            // The existing entries are dropped before copying. Only the list is new: the entry
            // objects themselves are shared with the source, so a change made to an entry through
            // either dictionary shows in both.
            this.Children.Clear();
            for (i = 0, count = source.Children.Count; i < count; i++)
            {
                this.Children.Add(source.Children[i]);
            }
        }
        /// <summary>
        ///   Sets whether the dictionary content is serialized
        ///   when the object is prepared for writing.
        /// </summary>
        /// <param name="enabled">
        ///   True to serialize the dictionary content; otherwise false.
        /// </param>
        public void SetEnabled(bool enabled)
        {
            this.Enabled = enabled;
            // Turning serialization on rebuilds the data immediately. Turning it off leaves the
            // last serialized data as it is.
            if (enabled)
            {
                this.PrepareWrite();
            }
        }
        /// <summary>
        ///   Sets whether the dictionary content is serialized
        ///   when the object is prepared for writing, asynchronously.
        /// </summary>
        /// <param name="enabled">
        ///   True to serialize the dictionary content; otherwise false.
        /// </param>
        public async System.Threading.Tasks.Task SetEnabledAsync(bool enabled)
        {
            this.Enabled = enabled;
            // Enabling serializes the data at once. Disabling keeps the current data.
            if (enabled)
            {
                await this.PrepareAsync();
            }
        }
        /// <summary>
        ///   Gets whether the dictionary content is serialized
        ///   when the object is prepared for writing.
        /// </summary>
        /// <returns>
        ///   True if serialization is enabled; otherwise false.
        /// </returns>
        public bool IsEnabled()
        {
            return this.Enabled;
        }
        /// <summary>
        ///   Gets the number of items in the dictionary.
        /// </summary>
        /// <returns>
        ///   The number of key-value pairs in the dictionary.
        /// </returns>
        public int ChildCount()
        {
            return Children.Count;
        }
        /// <summary>
        ///   Gets the value for the specified dictionary entry by index.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the object to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        /// <returns>
        ///   The value for the key-value pair at the specified
        ///   index; otherwise null if the index is invalid.
        /// </returns>
        public PdfObject GetChild(int index)
        {
            return this.ResolveChild(index, false);
        }
        /// <summary>
        ///   Gets the value for the specified dictionary entry by index asynchronously.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the object to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        /// <returns>
        ///   The value for the key-value pair at the specified
        ///   index; otherwise null if the index is invalid.
        /// </returns>
        public async System.Threading.Tasks.Task<PdfObject> GetChildAsync(int index)
        {
            return await this.ResolveChildAsync(index, false);
        }
        /// <summary>
        ///   Gets the value for the specified dictionary entry by index.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the object to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        /// <param name="resolve">
        ///   True to resolve a reference value to the object it points to.
        /// </param>
        /// <returns>
        ///   The value for the key-value pair at the specified
        ///   index; otherwise null if the index is invalid.
        /// </returns>
        public PdfObject ResolveChild(int index, bool resolve)
        {
            // An index outside 0 to ChildCount minus 1 returns null instead of throwing. The
            // entry-level accessors below do throw for such an index.
            if (index < 0 || index >= Children.Count)
            {
                return null;
            }
            PdfObject value = Children[index].GetItem();
            // A value of type 12 is followed to its terminal only when resolve is true. Otherwise
            // the Tile itself is returned.
            if (resolve && PdfObject.IsType(value, 12))
            {
                value = ((Tile)value).GetTerminal();
            }
            return value;
        }
        /// <summary>
        ///   Gets the value for the specified dictionary entry by index asynchronously.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the object to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        /// <param name="resolve">
        ///   True to resolve a reference value to the object it points to.
        /// </param>
        /// <returns>
        ///   The value for the key-value pair at the specified
        ///   index; otherwise null if the index is invalid.
        /// </returns>
        public async System.Threading.Tasks.Task<PdfObject> ResolveChildAsync(int index, bool resolve)
        {
            // An index out of range returns null, the same as in ResolveChild.
            if (index < 0 || index >= Children.Count)
            {
                return null;
            }
            PdfObject value = Children[index].GetItem();
            if (resolve && PdfObject.IsType(value, 12))
            {
                // The Tile is followed asynchronously only when resolve is true.
                value = await ((Tile)value).GetTerminalAsync();
            }
            return value;
        }
        /// <summary>
        ///   Clears the dictionary.
        /// </summary>
        /// <remarks>
        ///   This method removes all of the dictionary items.
        /// </remarks>
        public void Clear2()
        {
            // Once the list is empty, an enabled dictionary serializes to "<<" followed by
            // StreamData and ">>".
            this.Children.Clear();
            this.PrepareWrite();
        }
        /// <summary>
        ///   Clears the dictionary asynchronously.
        /// </summary>
        /// <remarks>
        ///   This method removes all of the dictionary items.
        /// </remarks>
        public async System.Threading.Tasks.Task ClearAsync()
        {
            // Clearing serializes an enabled dictionary to just "<<", StreamData and ">>".
            this.Children.Clear();
            await this.PrepareAsync();
        }
        /// <summary>
        ///   Gets the dictionary entry by index.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the object to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        public LabeledValue GetEntry(int index)
        {
            // This reads the list directly, so an index outside the range throws
            // ArgumentOutOfRangeException rather than returning null.
            return this.Children[index];
        }
        /// <summary>
        ///   Gets the key constant for the specified dictionary
        ///   entry by index.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the key constant to retrieve.
        ///   This value must be between 0 and 1 less than the value
        ///   returned by ChildCount.
        /// </param>
        /// <returns>
        ///   The key constant for the key-value pair at the
        ///   specified index.
        /// </returns>
        public string GetNameAt(int index)
        {
            // An out-of-range index throws, the same as GetEntry.
            return this.Children[index].prefix;
        }
        /// <summary>
        ///   Removes the specified dictionary item from the dictionary.
        /// </summary>
        /// <param name="index">
        ///   The zero-based index of the item to remove.  This value
        ///   must be between 0 and 1 less than the value returned by
        ///   ChildCount.
        /// </param>
        public void RemoveAt(int index)
        {
            // This removes by position only; an enabled dictionary is serialized again.
            this.Children.RemoveAt(index);
            this.PrepareWrite();
        }
        /// <summary>
        ///   Removes the first occurrence of the specified dictionary item.
        /// </summary>
        /// <param name="value">
        ///   The object to remove.
        /// </param>
        public void RemoveValue(PdfObject value)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                // Values are compared by reference, so an equal but separate object is not
                // matched. Only the first match is removed.
                if (this.Children[i].GetItem() == value)
                {
                    this.Children.RemoveAt(i);
                    this.PrepareWrite();
                    return;
                }
            }
        }
        /// <summary>
        ///   Finds the dictionary entry by key name.
        /// </summary>
        /// <param name="key">
        ///   The key of the entry to find.
        /// </param>
        /// <returns>
        ///   The entry that was found; otherwise null if not found.
        /// </returns>
        public LabeledValue FindEntry(string key)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                LabeledValue entry = this.Children[i];
                // Keys are compared with string.Equals, which is ordinal and case-sensitive. The
                // first match in insertion order wins, so later duplicates are never found by key.
                if (entry.prefix.Equals(key))
                {
                    return entry;
                }
            }
            // An empty dictionary, or one without the key, returns null.
            return null;
        }
        /// <summary>
        ///   Indicates whether the specified key constant is present
        ///   in the dictionary.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <returns>
        ///   True if the key constant is found in the dictionary;
        ///   otherwise false.
        /// </returns>
        public bool Contains(string key)
        {
            // A key whose stored value is null counts as absent here.
            return (this.FindValue(key) != null);
        }
        /// <summary>
        ///   Indicates whether the specified key constant is present
        ///   in the dictionary asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <returns>
        ///   True if the key constant is found in the dictionary;
        ///   otherwise false.
        /// </returns>
        public async System.Threading.Tasks.Task<bool> ContainsAsync(string key)
        {
            return (await FindValueAsync(key) != null);
        }
        /// <summary>
        ///   Retrieves the specified dictionary item if the key
        ///   exists; otherwise null if the key constant is not
        ///   found in the dictionary.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <returns>
        ///   The value for the key constant requested; otherwise
        ///   null if the key constant is not found in the dictionary.
        /// </returns>
        public PdfObject FindValue(string key)
        {
            return this.ResolveValue(key, false);
        }
        /// <summary>
        ///   Retrieves the specified dictionary item if the key
        ///   exists; otherwise null if the key constant is not
        ///   found in the dictionary asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <returns>
        ///   The value for the key constant requested; otherwise
        ///   null if the key constant is not found in the dictionary.
        /// </returns>
        public async System.Threading.Tasks.Task<PdfObject> FindValueAsync(string key)
        {
            return await this.ResolveValueAsync(key, false);
        }
        /// <summary>
        ///   Retrieves the specified dictionary item if the key
        ///   exists; otherwise null if the key constant is not
        ///   found in the dictionary.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <param name="resolve">
        ///   True to resolve a reference value to the object it points to.
        /// </param>
        /// <returns>
        ///   The value for the key constant requested; otherwise
        ///   null if the key constant is not found in the dictionary.
        /// </returns>
        public PdfObject ResolveValue(string key, bool resolve)
        {
            LabeledValue entry = this.FindEntry(key);
            PdfObject value;
            value = null;
            if (entry != null)
            {
                value = entry.GetItem();
            }
            // A missing key leaves value null, which fails the type 12 check, so resolving a
            // missing key still returns null.
            if (resolve && PdfObject.IsType(value, 12))
            {
                value = ((Tile)value).GetTerminal();
            }
            return value;
        }
        /// <summary>
        ///   Retrieves the specified dictionary item if the key
        ///   exists; otherwise null if the key constant is not
        ///   found in the dictionary asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant to locate in the dictionary.
        /// </param>
        /// <param name="resolve">
        ///   True to resolve a reference value to the object it points to.
        /// </param>
        /// <returns>
        ///   The value for the key constant requested; otherwise
        ///   null if the key constant is not found in the dictionary.
        /// </returns>
        public async System.Threading.Tasks.Task<PdfObject> ResolveValueAsync(string key, bool resolve)
        {
            LabeledValue entry = this.FindEntry(key);
            PdfObject value;
            value = null;
            if (entry != null)
            {
                value = entry.GetItem();
            }
            // A missing key returns null whether or not resolve is set.
            if (resolve && PdfObject.IsType(value, 12))
            {
                value = await ((Tile)value).GetTerminalAsync();
            }
            return value;
        }
        private void WriteChildren(ByteBuffer2 buffer)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                LabeledValue entry = this.Children[i];
                // Each entry is written as "/", the escaped key, a space, and then the value's own
                // serialized text. The entries follow insertion order, duplicates included, with
                // no separator between them.
                buffer.WriteChar('/');
                PdfUtil.WriteEscapedName(entry.prefix, buffer);
                buffer.WriteChar(' ');
                entry.GetItem().Write2(buffer);
            }
        }
        private async System.Threading.Tasks.Task WriteChildrenAsync(ByteBuffer2 buffer)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                LabeledValue entry = this.Children[i];
                // The asynchronous write uses the same "/key value" layout and insertion order.
                buffer.WriteChar('/');
                PdfUtil.WriteEscapedName(entry.prefix, buffer);
                buffer.WriteChar(' ');
                await entry.GetItem().WriteAsync(buffer);
            }
        }
        /// <summary>
        ///   Sets a value in the dictionary for the specified key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The value for the dictionary item.
        /// </param>
        public void SetValue(string key, PdfObject value)
        {
            // Only the first entry with a matching key is replaced. Later duplicates of the same
            // key stay as they are.
            LabeledValue entry = this.FindEntry(key);
            if (entry != null)
            {
                entry.SetItem(value);
                // The new value's parent is set to this dictionary, the same as for appended
                // values, so a replaced value has the same owner as an added one.
                value.parent = this;
                this.PrepareWrite();
                return;
            }
            this.AddEntry(key, value);
        }
        /// <summary>
        ///   Sets a value in the dictionary for the specified key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The value for the dictionary item.
        /// </param>
        public async System.Threading.Tasks.Task SetValueAsync(string key, PdfObject value)
        {
            // Only the first matching entry is replaced. A missing key is appended through
            // AddEntryAsync.
            LabeledValue entry = this.FindEntry(key);
            if (entry != null)
            {
                entry.SetItem(value);
                value.parent = this;
                await this.PrepareAsync();
                return;
            }
            await this.AddEntryAsync(key, value);
        }
        /// <summary>
        ///   Removes the dictionary entry for the specified key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the dictionary entry to remove.
        /// </param>
        public void Remove(string key)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                // Only the first entry with the key is removed, and the search stops at once. The
                // count captured before the loop is therefore never used after the removal.
                if (this.Children[i].prefix.Equals(key))
                {
                    this.Children.RemoveAt(i);
                    this.PrepareWrite();
                    return;
                }
            }
        }
        /// <summary>
        ///   Removes the specified dictionary entry for the specified key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the dictionary entry to remove.
        /// </param>
        public async System.Threading.Tasks.Task RemoveAsync(string key)
        {
            int i;
            int count;
            for (i = 0, count = this.Children.Count; i < count; i++)
            {
                // Only the first matching entry is removed before the dictionary is reserialized.
                if (this.Children[i].prefix.Equals(key))
                {
                    this.Children.RemoveAt(i);
                    await this.PrepareAsync();
                    return;
                }
            }
        }
        /// <summary>
        ///   Sets an integer value in the dictionary for the specified key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The integer value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetInt(string key, int value, bool modify)
        {
            NumericField field;
            if (modify)
            {
                // The value is resolved with resolve set to true. When the entry holds a Tile, the
                // number it leads to is changed in place and the entry keeps the Tile.
                PdfObject existing = this.ResolveValue(key, true);
                // The existing number is changed only when the resolved value reports type 11. A
                // missing key or a value of any other type falls through, and a new entry is
                // appended for the same key.
                if (PdfObject.IsType(existing, 11))
                {
                    NumericField number = (NumericField)existing;
                    number.SetInt(value);
                    // The number is reserialized before the dictionary so that the dictionary's
                    // text includes the new value.
                    number.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            // A new entry is appended without checking for the key. With modify set to false, a
            // key that already exists ends up twice, and lookups keep returning the first one.
            field = NumericField.Create(source);
            field.SetInt(value);
            this.AddEntry(key, field);
        }
        /// <summary>
        ///   Sets an integer value in the dictionary for the specified key constant
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The integer value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetIntAsync(string key, int value, bool modify)
        {
            NumericField field;
            if (modify)
            {
                // This is the asynchronous form of the same rule: it resolves through a Tile,
                // updates a type 11 value in place, and otherwise appends a new entry.
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 11))
                {
                    NumericField number = (NumericField)existing;
                    await number.SetIntAsync(value);
                    await number.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            field = NumericField.Create(source);
            await field.SetIntAsync(value);
            await this.AddEntryAsync(key, field);
        }
        /// <summary>
        ///   Sets a real number value in the dictionary for the specified key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The real number value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetDouble(string key, double value, bool modify)
        {
            NumericField field;
            if (modify)
            {
                // The value is resolved through a Tile and updated in place only when it is of
                // type 11. Otherwise a new number entry is appended.
                PdfObject existing = this.ResolveValue(key, true);
                if (PdfObject.IsType(existing, 11))
                {
                    NumericField number = (NumericField)existing;
                    number.SetDouble(value);
                    number.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            field = NumericField.Create(source);
            field.SetDouble(value);
            this.AddEntry(key, field);
        }
        /// <summary>
        ///   Sets a real number value in the dictionary for the specified key constant
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The real number value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetDoubleAsync(string key, double value, bool modify)
        {
            NumericField field;
            if (modify)
            {
                // This follows the same update-or-append rule as SetDouble, with the number
                // reserialized before this dictionary.
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 11))
                {
                    NumericField number = (NumericField)existing;
                    await number.SetDoubleAsync(value);
                    await number.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            field = NumericField.Create(source);
            await field.SetDoubleAsync(value);
            await this.AddEntryAsync(key, field);
        }
        /// <summary>
        ///   Sets a boolean value in the dictionary for the specified key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The boolean value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetBool(string key, bool value, bool modify)
        {
            PdfBoolean field;
            if (modify)
            {
                // The value is updated in place only when the resolved value reports type 2.
                // Anything else, including a missing key, appends a new boolean entry.
                PdfObject existing = this.ResolveValue(key, true);
                if (PdfObject.IsType(existing, 2))
                {
                    PdfBoolean flag = (PdfBoolean)existing;
                    flag.WriteBool(value);
                    flag.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            field = PdfBoolean.Read(source);
            field.WriteBool(value);
            this.AddEntry(key, field);
        }
        /// <summary>
        ///   Sets a boolean value in the dictionary for the specified key constant
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The boolean value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetBoolAsync(string key, bool value, bool modify)
        {
            PdfBoolean field;
            if (modify)
            {
                // This follows the same type 2 update-or-append rule as SetBool.
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 2))
                {
                    PdfBoolean flag = (PdfBoolean)existing;
                    await flag.WriteBoolAsync(value);
                    await flag.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            field = PdfBoolean.Read(source);
            await field.WriteBoolAsync(value);
            await this.AddEntryAsync(key, field);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="writer">
        ///   The buffer holding the binary string value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetFromWriter(string key, ByteBuffer2 writer, bool modify)
        {
            // The whole content of the buffer is stored as the string, with format 0.
            this.SetBytes(key, writer.ToArray(), 0, modify);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="writer">
        ///   The buffer holding the binary string value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetFromWriterAsync(string key, ByteBuffer2 writer, bool modify)
        {
            await this.SetBytesAsync(key, writer.ToArray(), 0, modify);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The binary string value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetEncodedString(string key, string value, bool modify)
        {
            byte[] data;
            // The text is converted to bytes and stored with format 0.
            data = StringUtil.ToBytes(value);
            this.SetBytes(key, data, 0, modify);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The binary string value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetEncodedStringAsync(string key, string value, bool modify)
        {
            byte[] data;
            data = StringUtil.ToBytes(value);
            await this.SetBytesAsync(key, data, 0, modify);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="data">
        ///   The binary string value for the dictionary item.
        /// </param>
        /// <param name="format">
        ///   The format of the string value.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetBytes(string key, byte[] data, int format, bool modify)
        {
            PdfString field;
            if (modify)
            {
                // The value is updated in place only when the resolved value reports type 14. The
                // format is set before the data is written, so the new bytes are encoded with the
                // new format.
                PdfObject existing = this.ResolveValue(key, true);
                if (PdfObject.IsType(existing, 14))
                {
                    PdfString text = (PdfString)existing;
                    text.SetFormat(format);
                    text.WriteEncoded(data);
                    text.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            // A new string gets its format before its data, the same order as the in-place update.
            field = PdfString.Read(source);
            field.SetFormat(format);
            field.WriteEncoded(data);
            this.AddEntry(key, field);
        }
        /// <summary>
        ///   Sets a binary string value in the dictionary for the specified key
        ///   constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="data">
        ///   The binary string value for the dictionary item.
        /// </param>
        /// <param name="format">
        ///   The format of the string value.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetBytesAsync(string key, byte[] data, int format, bool modify)
        {
            PdfString field;
            if (modify)
            {
                // This follows the same type 14 rule as SetBytes, setting the format before the
                // data is written.
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 14))
                {
                    PdfString text = (PdfString)existing;
                    text.SetFormat(format);
                    await text.WriteEncodedAsync(data);
                    await text.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            field = PdfString.Read(source);
            field.SetFormat(format);
            await field.WriteEncodedAsync(data);
            await this.AddEntryAsync(key, field);
        }
        /// <summary>
        ///   Sets a name value in the dictionary for the specified
        ///   key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The name key value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetText(string key, string value, bool modify)
        {
            RoutePath field;
            if (modify)
            {
                // The value is updated in place only when the resolved value reports type 9.
                // Otherwise a new entry is appended.
                PdfObject existing = this.ResolveValue(key, true);
                if (PdfObject.IsType(existing, 9))
                {
                    RoutePath name = (RoutePath)existing;
                    name.SetPath(value);
                    name.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            field = RoutePath.Create(source);
            field.SetPath(value);
            this.AddEntry(key, field);
        }
        /// <summary>
        ///   Sets a name value in the dictionary for the specified
        ///   key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The name key value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetTextAsync(string key, string value, bool modify)
        {
            RoutePath field;
            if (modify)
            {
                // This follows the same type 9 update-or-append rule as SetText.
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 9))
                {
                    RoutePath name = (RoutePath)existing;
                    name.SetPath(value);
                    await name.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            field = RoutePath.Create(source);
            field.SetPath(value);
            await this.AddEntryAsync(key, field);
        }
        /// <summary>
        ///   Sets a rectangle number value in the dictionary for the specified
        ///   key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="left">
        ///   The left coordinate of the rectangle.
        /// </param>
        /// <param name="bottom">
        ///   The bottom coordinate of the rectangle.
        /// </param>
        /// <param name="right">
        ///   The right coordinate of the rectangle.
        /// </param>
        /// <param name="top">
        ///   The top coordinate of the rectangle.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetIntQuad(string key, int left, int bottom, int right, int top, bool modify)
        {
            // The integer coordinates are widened to double. The stored numbers are therefore set
            // through SetDouble, the same as for real-valued rectangles.
            this.SetDoubleQuad(key, left, bottom, right, top, modify);
        }
        /// <summary>
        ///   Sets a rectangle number value in the dictionary for the specified
        ///   key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="left">
        ///   The left coordinate of the rectangle.
        /// </param>
        /// <param name="bottom">
        ///   The bottom coordinate of the rectangle.
        /// </param>
        /// <param name="right">
        ///   The right coordinate of the rectangle.
        /// </param>
        /// <param name="top">
        ///   The top coordinate of the rectangle.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetIntQuadAsync(string key, int left, int bottom, int right, int top, bool modify)
        {
            await this.SetDoubleQuadAsync(key, left, bottom, right, top, modify);
        }
        /// <summary>
        ///   Sets a rectangle number value in the dictionary for the specified
        ///   key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="left">
        ///   The left coordinate of the rectangle.
        /// </param>
        /// <param name="bottom">
        ///   The bottom coordinate of the rectangle.
        /// </param>
        /// <param name="right">
        ///   The right coordinate of the rectangle.
        /// </param>
        /// <param name="top">
        ///   The top coordinate of the rectangle.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetDoubleQuad(string key, double left, double bottom, double right, double top, bool modify)
        {
            PdfArray array;
            NumericField first, second, third, fourth;
            if (modify)
            {
                PdfObject existing = this.ResolveValue(key, true);
                if (PdfObject.IsType(existing, 1))
                {
                    PdfArray current = (PdfArray)existing;
                    bool rebuild = false;
                    if (current.GetCount() != 4)
                    {
                        rebuild = true;
                    }
                    else
                    {
                        // The array is reused only when it holds exactly four items and each of
                        // them reports type 11. Any other shape is rebuilt, so the casts below
                        // always find NumericField items.
                        PdfObject item0 = current.GetItem(0);
                        PdfObject item1 = current.GetItem(1);
                        PdfObject item2 = current.GetItem(2);
                        PdfObject item3 = current.GetItem(3);
                        if (!PdfObject.IsType(item0, 11) || !PdfObject.IsType(item1, 11) || !PdfObject.IsType(item2, 11) || !PdfObject.IsType(item3, 11))
                        {
                            rebuild = true;
                        }
                    }
                    if (rebuild)
                    {
                        // A rebuild discards whatever the array held and puts four new numbers in
                        // its place. The array object itself stays the same, so the dictionary
                        // entry still points at it.
                        current.Clear();
                        int i;
                        for (i = 0; i < 4; i++)
                        {
                            NumericField number = NumericField.Create(source);
                            current.Add(number);
                        }
                    }
                    first = (NumericField)current.GetItem(0);
                    second = (NumericField)current.GetItem(1);
                    third = (NumericField)current.GetItem(2);
                    fourth = (NumericField)current.GetItem(3);
                    // The four values keep the order left, bottom, right, top at indices 0 to 3.
                    // Each number is reserialized before the array, and the array before this
                    // dictionary, so every outer level picks up the new inner text.
                    first.SetDouble(left);
                    first.PrepareWrite();
                    second.SetDouble(bottom);
                    second.PrepareWrite();
                    third.SetDouble(right);
                    third.PrepareWrite();
                    fourth.SetDouble(top);
                    fourth.PrepareWrite();
                    current.PrepareWrite();
                    this.PrepareWrite();
                    return;
                }
            }
            // This path is taken when modify is false, when the key is missing, or when its value
            // is not of type 11. A new entry is always appended in that case, even if the key
            // already exists.
            array = PdfArray.Create(source);
            first = NumericField.Create(source);
            second = NumericField.Create(source);
            third = NumericField.Create(source);
            fourth = NumericField.Create(source);
            first.SetDouble(left);
            second.SetDouble(bottom);
            third.SetDouble(right);
            fourth.SetDouble(top);
            array.Add(first);
            array.Add(second);
            array.Add(third);
            array.Add(fourth);
            // The array's serialization is switched on only after all four numbers have been
            // added. Turning it on triggers serialization of the array with its complete contents.
            array.SetEnabled(true);
            this.AddEntry(key, array);
        }
        /// <summary>
        ///   Sets a rectangle number value in the dictionary for the specified
        ///   key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="left">
        ///   The left coordinate of the rectangle.
        /// </param>
        /// <param name="bottom">
        ///   The bottom coordinate of the rectangle.
        /// </param>
        /// <param name="right">
        ///   The right coordinate of the rectangle.
        /// </param>
        /// <param name="top">
        ///   The top coordinate of the rectangle.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetDoubleQuadAsync(string key, double left, double bottom, double right, double top, bool modify)
        {
            PdfArray array;
            NumericField first, second, third, fourth;
            if (modify)
            {
                PdfObject existing = await this.ResolveValueAsync(key, true);
                if (PdfObject.IsType(existing, 1))
                {
                    PdfArray current = (PdfArray)existing;
                    bool rebuild = false;
                    if (current.GetCount() != 4)
                    {
                        rebuild = true;
                    }
                    else
                    {
                        PdfObject item0 = current.GetItem(0);
                        PdfObject item1 = current.GetItem(1);
                        PdfObject item2 = current.GetItem(2);
                        PdfObject item3 = current.GetItem(3);
                        if (!PdfObject.IsType(item0, 11) || !PdfObject.IsType(item1, 11) || !PdfObject.IsType(item2, 11) || !PdfObject.IsType(item3, 11))
                        {
                            rebuild = true;
                        }
                    }
                    if (rebuild)
                    {
                        // The asynchronous rebuild follows the same rule: an array whose count is
                        // not four, or which holds any item not of type 11, is cleared and
                        // refilled with four new numbers.
                        await current.ClearAsync();
                        int i;
                        for (i = 0; i < 4; i++)
                        {
                            NumericField number = NumericField.Create(source);
                            await current.AddAsync(number);
                        }
                    }
                    first = (NumericField)current.GetItem(0);
                    second = (NumericField)current.GetItem(1);
                    third = (NumericField)current.GetItem(2);
                    fourth = (NumericField)current.GetItem(3);
                    // Values are set and reserialized innermost first: each number, then the
                    // array, then this dictionary.
                    await first.SetDoubleAsync(left);
                    await first.PrepareAsync();
                    await second.SetDoubleAsync(bottom);
                    await second.PrepareAsync();
                    await third.SetDoubleAsync(right);
                    await third.PrepareAsync();
                    await fourth.SetDoubleAsync(top);
                    await fourth.PrepareAsync();
                    await current.PrepareAsync();
                    await this.PrepareAsync();
                    return;
                }
            }
            array = PdfArray.Create(source);
            first = NumericField.Create(source);
            second = NumericField.Create(source);
            third = NumericField.Create(source);
            fourth = NumericField.Create(source);
            await first.SetDoubleAsync(left);
            await second.SetDoubleAsync(bottom);
            await third.SetDoubleAsync(right);
            await fourth.SetDoubleAsync(top);
            await array.AddAsync(first);
            await array.AddAsync(second);
            await array.AddAsync(third);
            await array.AddAsync(fourth);
            // Enabling the array after its four items are in place makes its first serialization
            // include all of them.
            await array.SetEnabledAsync(true);
            await this.AddEntryAsync(key, array);
        }
        /// <summary>
        ///   Sets a reference value in the dictionary for the specified
        ///   key constant.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="link">
        ///   The reference value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public void SetLink(string key, Tile link, bool modify)
        {
            if (modify)
            {
                // With modify set to true, the stored value is replaced directly and is not
                // resolved first. An existing Tile is swapped for the new one rather than
                // followed. A missing key is appended through SetValue.
                this.SetValue(key, link);
                return;
            }
            this.AddEntry(key, link);
        }
        /// <summary>
        ///   Sets a reference value in the dictionary for the specified
        ///   key constant asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="link">
        ///   The reference value for the dictionary item.
        /// </param>
        /// <param name="modify">
        ///   True to modify an existing key in the dictionary;
        ///   otherwise false to append the key to the end of the dictionary.
        /// </param>
        public async System.Threading.Tasks.Task SetLinkAsync(string key, Tile link, bool modify)
        {
            if (modify)
            {
                // With modify set to true, the value is replaced or appended through SetValueAsync
                // and is not resolved first.
                await this.SetValueAsync(key, link);
                return;
            }
            await this.AddEntryAsync(key, link);
        }
        /// <summary>
        ///   Sets a value in the dictionary.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The value for the dictionary item.
        /// </param>
        /// <remarks>
        ///   The value object is owned by the dictionary upon return.
        /// </remarks>
        public void AddEntry(string key, PdfObject value)
        {
            LabeledValue created;
            created = new LabeledValue();
            // The entry is added to the list before its key and value are set. The key must be in
            // place before PrepareWrite, because serialization reads every entry's key.
            this.Children.Add(created);
            LabeledValue entry;
            entry = this.Children[this.Children.Count - 1];
            entry.prefix = key;
            entry.SetItem(value);
            // The dictionary becomes the value's parent. Because value is dereferenced here, a
            // null value throws.
            value.parent = this;
            this.PrepareWrite();
        }
        /// <summary>
        ///   Sets a value in the dictionary asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant for the dictionary item.
        /// </param>
        /// <param name="value">
        ///   The value for the dictionary item.
        /// </param>
        /// <remarks>
        ///   The value object is owned by the dictionary upon return.
        /// </remarks>
        public async System.Threading.Tasks.Task AddEntryAsync(string key, PdfObject value)
        {
            LabeledValue created;
            created = new LabeledValue();
            // The asynchronous form follows the same order: add the entry, set the key and value,
            // set the parent, then serialize.
            this.Children.Add(created);
            LabeledValue entry;
            entry = this.Children[this.Children.Count - 1];
            entry.prefix = key;
            entry.SetItem(value);
            value.parent = this;
            await this.PrepareAsync();
        }
        /// <summary>
        ///   Serializes the dictionary into the object's data
        ///   when serialization is enabled.
        /// </summary>
        public override void PrepareWrite()
        {
            // While Enabled is false this does nothing and the data from the last serialization
            // stays in place. Every mutator calls PrepareWrite, so while disabled those calls only
            // change the Children list.
            if (!this.Enabled)
            {
                return;
            }
            ByteBuffer2 buffer;
            buffer = new ByteBuffer2();
            buffer.Reset();
            buffer.WriteText("<<");
            // StreamData is written raw, straight after "<<" and before the first key. Its length
            // therefore moves the start of every entry, and the offset below must be taken after
            // this write.
            buffer.WriteBytes(StreamData);
            int offset;
            // The offset is the byte length written ahead of the first entry: the two-byte "<<"
            // plus the whole of StreamData. For example, with 10 bytes of StreamData the offset is
            // 12. Each entry's value position is moved forward by this amount before the entries
            // are written.
            offset = buffer.GetLength();
            int count;
            int i;
            for (count = this.Children.Count, i = 0; i < count; i++)
            {
                // This adds to the existing position rather than setting it. Because every call to
                // PrepareWrite runs this loop, the positions depend on how many times
                // serialization has run.
                this.Children[i].GetItem().position += offset;
            }
            this.WriteChildren(buffer);
            buffer.WriteText(">>");
            // The serialized form replaces the object's data in full. Given key "A" with a value,
            // the result is "<<" + StreamData + "/A " + the value's own text + ">>".
            this.SetData(buffer.ToArray());
        }
        /// <summary>
        ///   Serializes the dictionary into the object's data
        ///   when serialization is enabled, asynchronously.
        /// </summary>
        public override async System.Threading.Tasks.Task PrepareAsync()
        {
            // This mirrors PrepareWrite: it returns early when disabled, takes the offset after
            // "<<" plus StreamData, and shifts each value's position by it before writing.
            if (!this.Enabled)
            {
                return;
            }
            ByteBuffer2 buffer;
            buffer = new ByteBuffer2();
            buffer.Reset();
            buffer.WriteText("<<");
            buffer.WriteBytes(StreamData);
            int offset;
            offset = buffer.GetLength();
            int count;
            int i;
            for (count = this.Children.Count, i = 0; i < count; i++)
            {
                // As in the synchronous form, the offset is added to the current position, so
                // repeated calls keep moving the positions.
                this.Children[i].GetItem().position += offset;
            }
            await this.WriteChildrenAsync(buffer);
            buffer.WriteText(">>");
            // The data is replaced through the base asynchronous setter with the newly built
            // "<<...>>" bytes.
            await base.SetDataAsync(buffer.ToArray());
        }
        /// <summary>
        ///   Retrieves a name value for the specified key constant if the key
        ///   is present in the dictionary.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not located in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The string value for the requested key constant.
        /// </returns>
        public string GetTextOr(string key, string defaultValue, bool throwOnMismatch)
        {
            // A missing key resolves to null, which fails the type check. With throwOnMismatch set
            // to true, a missing key therefore throws the same exception as a value of the wrong
            // type.
            PdfObject value = this.ResolveValue(key, true);
            // A Tile is followed first, so a Tile that leads to a type 9 value returns that
            // value's Path.
            if (value != null && PdfObject.IsType(value, 9))
            {
                return ((RoutePath)value).Path();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves a name value for the specified key constant if the key
        ///   is present in the dictionary asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not located in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The string value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<string> GetTextOrAsync(string key, string defaultValue, bool throwOnMismatch)
        {
            // A missing key also throws here when throwOnMismatch is true, because null fails the
            // type 9 check.
            PdfObject value = await this.ResolveValueAsync(key, true);
            if (value != null && PdfObject.IsType(value, 9))
            {
                return ((RoutePath)value).Path();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves a dictionary value of the specified dictionnary
        ///   item if the key exists.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public ConfigNode GetNode(string key, bool throwOnMismatch)
        {
            PdfObject value = this.ResolveValue(key, true);
            // A value of type 4 is returned as a ConfigNode. A missing key throws when
            // throwOnMismatch is true, otherwise it returns null.
            if (PdfObject.IsType(value, 4))
            {
                return (ConfigNode)value;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return null;
        }
        /// <summary>
        ///   Retrieves a dictionary value of the specified dictionnary
        ///   item if the key exists asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<ConfigNode> GetNodeAsync(string key, bool throwOnMismatch)
        {
            PdfObject value = await this.ResolveValueAsync(key, true);
            // This is the asynchronous form: a type 4 value is returned, and null or an exception
            // otherwise, depending on throwOnMismatch.
            if (PdfObject.IsType(value, 4))
            {
                return (ConfigNode)value;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return null;
        }
        /// <summary>
        ///   Retrieves an array value of the specified dictionnary
        ///   item if the key exists.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public PdfArray GetQuad(string key, bool throwOnMismatch)
        {
            PdfObject value = this.ResolveValue(key, true);
            // Any type 1 value is returned as it stands. Unlike SetDoubleQuad, the item count is
            // not checked here.
            if (PdfObject.IsType(value, 1))
            {
                return (PdfArray)value;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return null;
        }
        /// <summary>
        ///   Retrieves an array value of the specified dictionnary
        ///   item if the key exists asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<PdfArray> GetQuadAsync(string key, bool throwOnMismatch)
        {
            PdfObject value = await this.ResolveValueAsync(key, true);
            // A type 1 value of any length is returned.
            if (PdfObject.IsType(value, 1))
            {
                return (PdfArray)value;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return null;
        }
        /// <summary>
        ///   Retrieves an integer value if the key exists;
        ///   otherwise the default value if the key is not found.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public int GetInt(string key, int defaultValue, bool throwOnMismatch)
        {
            PdfObject value = this.ResolveValue(key, true);
            // Only a value of type 11 is read as an integer. A missing key gives defaultValue,
            // unless throwOnMismatch is true, in which case it throws.
            if (PdfObject.IsType(value, 11))
            {
                return ((NumericField)value).AsInt();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves an integer value if the key exists;
        ///   otherwise the default value if the key is not found
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<int> GetIntAsync(string key, int defaultValue, bool throwOnMismatch)
        {
            // This follows the same rule: type 11 is read as an integer, and otherwise
            // defaultValue is returned or an exception is thrown.
            PdfObject value = await this.ResolveValueAsync(key, true);
            if (PdfObject.IsType(value, 11))
            {
                return ((NumericField)value).AsInt();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves a real number value if the key exists;
        ///   otherwise the default value if the key is not found.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public double GetDouble(string key, double defaultValue, bool throwOnMismatch)
        {
            PdfObject value = this.ResolveValue(key, true);
            // Only a value of type 11 is read as a double. A missing key gives defaultValue,
            // unless throwOnMismatch is true.
            if (PdfObject.IsType(value, 11))
            {
                return ((NumericField)value).AsDouble();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves a real number value if the key exists;
        ///   otherwise the default value if the key is not found
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<double> GetDoubleAsync(string key, double defaultValue, bool throwOnMismatch)
        {
            PdfObject value = await this.ResolveValueAsync(key, true);
            // This follows the same type 11 rule as GetDouble.
            if (PdfObject.IsType(value, 11))
            {
                return ((NumericField)value).AsDouble();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Writes a binary string value to the buffer if the key exists.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <param name="output">
        ///   A buffer to receive the raw content of the binary
        ///   string value.
        /// </param>
        public void WriteTo(string key, bool throwOnMismatch, ByteBuffer2 output)
        {
            // The output is reset before the lookup. When the key is missing or of another type
            // and nothing is thrown, the caller gets an empty buffer and never keeps earlier
            // content.
            output.Reset();
            PdfObject value = this.ResolveValue(key, true);
            if (PdfObject.IsType(value, 14))
            {
                // The decoded value of the string is appended, not its serialized form.
                output.AppendBytes(((PdfString)value).DecodeValue());
                return;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
        }
        /// <summary>
        ///   Writes a binary string value to the buffer if the key exists,
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <param name="output">
        ///   A buffer to receive the raw content of the binary
        ///   string value.
        /// </param>
        public async System.Threading.Tasks.Task WriteToAsync(string key, bool throwOnMismatch, ByteBuffer2 output)
        {
            // The output is reset first, so a miss that does not throw leaves the buffer empty.
            output.Reset();
            PdfObject value = await this.ResolveValueAsync(key, true);
            if (PdfObject.IsType(value, 14))
            {
                output.AppendBytes(((PdfString)value).DecodeValue());
                return;
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
        }
        /// <summary>
        ///   Retrieves a boolean value if the key exists;
        ///   otherwise the default value if the key is not found.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public bool GetBool(string key, bool defaultValue, bool throwOnMismatch)
        {
            PdfObject value = this.ResolveValue(key, true);
            // Only a value of type 2 is read as a boolean. Otherwise defaultValue is returned, or
            // an exception is thrown when throwOnMismatch is true.
            if (PdfObject.IsType(value, 2))
            {
                return ((PdfBoolean)value).IsTrue();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Retrieves a boolean value if the key exists;
        ///   otherwise the default value if the key is not found
        ///   asynchronously.
        /// </summary>
        /// <param name="key">
        ///   The key constant of the target value to retrieve
        ///   if the key exists in the dictionary.
        /// </param>
        /// <param name="defaultValue">
        ///   The value to return if the key is not found or is not
        ///   of the requested type.
        /// </param>
        /// <param name="throwOnMismatch">
        ///   True to throw an exception if the key is not of the requested type.
        /// </param>
        /// <returns>
        ///   The value for the requested key constant.
        /// </returns>
        public async System.Threading.Tasks.Task<bool> GetBoolAsync(string key, bool defaultValue, bool throwOnMismatch)
        {
            PdfObject value = await this.ResolveValueAsync(key, true);
            // This follows the same type 2 rule as GetBool.
            if (PdfObject.IsType(value, 2))
            {
                return ((PdfBoolean)value).IsTrue();
            }
            if (throwOnMismatch)
            {
                throw new PdfException(1022, "");
            }
            return defaultValue;
        }
        /// <summary>
        ///   Returns a string describing the dictionary entries.
        /// </summary>
        /// <returns>
        ///   The entries of the dictionary, separated by commas.
        /// </returns>
        public override string ToString19()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            int count;
            int i;
            for (count = this.Children.Count, i = 0; i < count; i++)
            {
                // The entries are joined with ", " and nothing is added at either end. An empty
                // dictionary gives an empty string.
                if (i > 0)
                {
                    text.Append(", ");
                }
                text.Append(this.Children[i].ToString());
            }
            return text.ToString();
        }
    }
}
