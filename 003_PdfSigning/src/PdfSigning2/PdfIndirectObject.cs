namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Wrapping object for a PDF object, which is aware of its object number.
    /// </summary>
    internal class PdfIndirectObject : PdfValueObject
    {
        /// <summary class="internalapi">
        /// Object number.
        /// </summary>
        public int ObjectNumber;
        /// <summary class="internalapi">
        /// Generation number.
        /// </summary>
        public int Generation;
        /// <summary class="internalapi">
        /// Embedded PDF object.
        /// </summary>
        public PdfObject Value;
        /// <summary class="internalapi">
        /// Free flag.
        /// </summary>
        public bool IsFree;
        /// <summary class="internalapi">
        /// Offset of the object.
        /// </summary>
        public int Offset;
        /// <summary class="internalapi">
        /// Length of the object.
        /// </summary>
        public int Length;
        /// <summary class="internalapi">
        /// Creates the object for the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfIndirectObject(PdfDocument doc)
            : base(doc, 8)
        {
            IsFree = false;
            ObjectNumber = 0;
            Generation = 0;
            Length = 0;
            Offset = 0;
        }

        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfIndirectObject class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfIndirectObject object.</returns>
        public static PdfIndirectObject Create(PdfDocument doc)
        {
            PdfIndirectObject obj = new PdfIndirectObject(doc);
            return (PdfIndirectObject)doc.RegisterParsedObject(obj);
        }

        /// <summary class="internalapi">
        /// Writes out the PDF object.
        /// </summary>
        /// <param name="output">Output stream.</param>
        public override void WriteBody(ByteBuffer output)
        {
            // Bytes are rebuilt only when the cache is empty; this recomputes the value's start
            // offset relative to the object.
            if (RawBytes.Length == 0)
            {
                ByteBuffer buffer = new ByteBuffer();

                buffer.WriteInt(ObjectNumber);
                buffer.WriteChar(' ');

                buffer.WriteInt(Generation);
                buffer.WriteString(" obj");
                buffer.WriteBytes(ValueBytes);

                Value.StartOffset = buffer.GetLength();
                Value.Serialize(buffer);
                buffer.WriteString("endobj");

                base.SetBytes(buffer.ToArray());
            }
            output.WriteBytes(RawBytes);
        }

        /// <summary class="internalapi">
        /// Assigns an object to be hosted by this parent.
        /// </summary>
        /// <param name="obj">The object.</param>
        public void SetValue(PdfObject obj)
        {
            Value = obj;
            Value.Parent = this;
            NotifyChanged();
            // Setting a value marks the object as changed in the document's entry list.
            IncrementRefCount();
        }
        /// <summary class="internalapi">
        /// Accesses the encapsulated PDF object.
        /// </summary>
        /// <returns>The hosted PDF object.</returns>
        public PdfObject GetValue()
        {
            return Value;
        }

        /// <summary class="internalapi">
        /// Sets the object and generation numbers.
        /// </summary>
        /// <param name="num">Object number.</param>
        /// <param name="gen">Generation number.</param>
        public void SetReference(int num, int gen)
        {
            ObjectNumber = num;
            Generation = gen;
        }

        /// <summary class="internalapi">
        /// Overrides the base method to clear the cached source of the object.
        /// </summary>
        public override void NotifyChanged()
        {
            // Clearing the cache here is the only effect; parents are not notified.
            RawBytes = PdfConstants.EmptyBytes;
        }

        /// <summary class="internalapi">
        /// Sets the object's entry in the document entry list to 1, adding the entry if needed.
        /// </summary>
        public void IncrementRefCount()
        {
            // An object numbered 0 with generation 0 is treated as unnumbered and is never
            // tracked.
            if (Document == null || ObjectNumber == 0 && Generation == 0)
            {
                return;
            }
            int index = FindReferenceIndex();
            if (index >= 0)
            {
                // The entry's offset slot serves as a changed flag: 1 means changed, 0 means read
                // only.
                Document.XRefEntries[index].SetOffset(1);
            }
            else
            {
                ListEntry entry = new ListEntry();
                entry.SetKeys(ObjectNumber, Generation);
                entry.SetOffset(1);
                Document.XRefEntries.Add(entry);
            }
        }

        /// <summary class="internalapi">
        /// Checks whether the object's entry in the document entry list is set to 1.
        /// </summary>
        /// <returns>True if the entry exists and is set to 1.</returns>
        public bool HasSingleReference()
        {
            if (Document == null || ObjectNumber == 0 && Generation == 0)
            {
                return false;
            }
            int index = FindReferenceIndex();
            return index >= 0 && Document.XRefEntries[index].GetOffset() == 1;
        }

        /// <summary class="internalapi">
        /// Looks up the object's entry in the document entry list.
        /// </summary>
        /// <returns>Index of the matching entry or -1 if none found.</returns>
        protected internal int FindReferenceIndex()
        {
            if (Document == null || ObjectNumber == 0 && Generation == 0)
            {
                return -1;
            }
            // A linear scan, so each lookup costs time proportional to the number of entries.
            int count = Document.XRefEntries.Count;
            ListEntry entry;
            for (int i = 0; i < count; i++)
            {
                entry = Document.XRefEntries[i];
                if (entry.GetFirst() == ObjectNumber && entry.GetSecond() == Generation)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary class="internalapi">
        /// Sets the object's entry in the document entry list to 0, adding the entry if needed.
        /// </summary>
        public void ClearRefCount()
        {
            if (Document == null || ObjectNumber == 0 && Generation == 0)
            {
                return;
            }
            int index = FindReferenceIndex();
            if (index >= 0)
            {
                Document.XRefEntries[index].SetOffset(0);
            }
            else
            {
                ListEntry entry = new ListEntry();
                entry.SetKeys(ObjectNumber, Generation);
                entry.SetOffset(0);
                Document.XRefEntries.Add(entry);
            }
        }

        /// <summary class="internalapi">
        /// Overrides the base implementation to write the object into the given stream.
        /// </summary>
        /// <param name="output">Output stream.</param>
        public override void Serialize(ByteBuffer output)
        {
            if (RawBytes.Length != 0)
            {
                base.Serialize(output);
                return;
            }
            int start = output.GetLength();
            output.WriteInt(ObjectNumber);
            output.WriteChar(' ');
            output.WriteInt(Generation);

            output.WriteString(" obj");
            output.WriteBytes(ValueBytes);

            // Here start becomes the length of the header, so the value's offset is relative to
            // the object start, the same as in WriteBody.
            start = output.GetLength() - start;
            Value.Serialize(output);
            Value.StartOffset = start;
            output.WriteString("endobj");
        }
    }
}
