namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Describes an indirect reference to a PDF object.
    /// </summary>
    internal class PdfReference : PdfObject
    {
        /// <summary class="internalapi">
        /// Creates the reference for the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfReference(PdfDocument doc)
            : base(doc, 12)
        {
            _objectNumber = 0;
            _generation = 0;
            Detached = false;
            Resolved = false;
        }

        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfReference class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfReference object.</returns>
        public static PdfReference Create(PdfDocument doc)
        {
            PdfReference reference = new PdfReference(doc);
            return (PdfReference)doc.RegisterParsedObject(reference);
        }
        /// <summary class="internalapi">
        /// Reference object number.
        /// </summary>
        private int _objectNumber;
        /// <summary class="internalapi">
        /// Reference generation number.
        /// </summary>
        private int _generation;
        /// <summary class="internalapi">
        /// Detached flag.
        /// </summary>
        protected internal bool Detached;
        /// <summary class="internalapi">
        /// True once the referenced object has been resolved.
        /// </summary>
        protected internal bool Resolved;
        /// <summary class="internalapi">
        /// Referenced PDF object.
        /// </summary>
        private PdfIndirectObject _target;

        /// <summary class="internalapi">
        /// Assigns numbers to this reference.
        /// </summary>
        /// <param name="objnum">New object number.</param>
        /// <param name="gennum">New generation number.</param>
        public void SetReference(int objnum, int gennum)
        {

            _objectNumber = objnum;
            _generation = gennum;
            // The serial form "N G R" is rebuilt at once so it always shows the current numbers.
            NotifyChanged();
        }
        /// <summary class="internalapi">
        /// Accesses object number.
        /// </summary>
        /// <returns>Object number.</returns>
        public int GetObjectNumber()
        {
            return _objectNumber;
        }
        /// <summary class="internalapi">
        /// Accesses generation number.
        /// </summary>
        /// <returns>Generation number.</returns>
        public int GetGeneration()
        {
            return _generation;
        }

        /// <summary class="internalapi">
        /// Assigns the referenced indirect object.
        /// </summary>
        /// <param name="target">Referenced indirect object.</param>
        public void SetTarget(PdfIndirectObject target)
        {
            _target = target;
        }
        /// <summary class="internalapi">
        /// Accesses the referenced indirect object, loading it from the document source if needed.
        /// </summary>
        /// <returns>Referenced indirect object or null if it cannot be found.</returns>
        public PdfIndirectObject ResolveTarget()
        {
            // Once resolved, the cached target is returned, even if the document has changed
            // since.
            if (Resolved)
            {
                return _target;
            }
            // The document's table holds the canonical reference for each number pair; copies
            // share its target so the object is loaded only once.
            PdfReference registered = Document.ObjectTable.FindReference(_objectNumber, _generation);
            if (registered != null && registered.Resolved)
            {
                _target = registered.ResolveTarget();
            }
            if (_target == null)
            {
                // The object is loaded from the source; its value is reparented to the wrapper,
                // and the wrapper to the canonical reference.
                _target = Document.LoadIndirectObject(Document.Source, _objectNumber, _generation);
                if (_target != null)
                {
                    _target.GetValue().Parent = _target;
                    if (registered != null)
                    {
                        _target.Parent = registered;
                        registered._target = _target;
                        registered.Resolved = true;
                    }
                    else
                    {
                        // A loaded object with no canonical entry in the table throws error 891.
                        throw new EngineException(891, "Internal error.");
                    }
                }
                else if (registered != null && (registered != this) && registered.ResolveTarget() != null)
                {
                    // If loading fails, the canonical reference's target is used only when the
                    // document's entry list already lists this number pair.
                    for (int i = 0; i < Document.XRefEntries.Count; i++)
                    {
                        ListEntry entry = Document.XRefEntries[i];
                        if (entry.GetFirst() == _objectNumber && entry.GetSecond() == _generation)
                        {
                            registered.Resolved = true;
                            _target = registered.ResolveTarget();
                            break;
                        }
                    }
                }
            }
            // A failed resolve leaves Resolved false, so the next call tries again.
            if (_target != null)
            {
                Resolved = true;
            }
            return _target;
        }

        /// <summary class="internalapi">
        /// Checks if the reference points to an existing indirect object.
        /// </summary>
        /// <returns>True if the referenced object can be resolved, false otherwise.</returns>
        public bool HasTarget()
        {
            return ResolveTarget() != null;
        }

        /// <summary class="internalapi">
        /// Gets the flag that indicates whether the referenced object has been resolved.
        /// </summary>
        /// <returns>True if the referenced object has been resolved.</returns>
        public bool IsResolved()
        {
            return Resolved;
        }

        /// <summary class="internalapi">
        /// Accesses the actual PDF object that this reference points to or this reference itself if the object is not available.
        /// </summary>
        /// <returns>The referenced object or <code>this</code> if the reference points to nothing.</returns>
        public PdfObject GetResolvedValue()
        {
            return ResolveValue(false);
        }

        /// <summary class="internalapi">
        /// Accesses the actual PDF object that this reference points to.
        /// </summary>
        /// <param name="allowNull">True to return null instead of this reference when nothing is referenced.</param>
        /// <returns>The referenced object, or null or <code>this</code> if the reference points to nothing.</returns>
        public PdfObject ResolveValue(bool allowNull)
        {
            PdfIndirectObject target = ResolveTarget();
            PdfObject value = null;
            if (target != null)
            {
                value = target.GetValue();
            }
            // Callers that ask not to get null get the reference itself back, so they must check
            // for a reference before casting.
            if (!allowNull && value == null)
            {
                value = this;
            }
            return value;
        }

        /// <summary class="internalapi">
        /// Accesses the referenced object and marks it as unchanged.
        /// </summary>
        /// <returns>The referenced object or <code>this</code> if the reference points to nothing.</returns>
        public PdfObject ResolveForRead()
        {
            PdfIndirectObject target = ResolveTarget();
            if (target != null)
            {
                // Reading sets the object's document entry to 0, and writing sets it to 1; these
                // are flags, not counts.
                target.ClearRefCount();
                return target.GetValue();
            }
            return this;
        }

        /// <summary class="internalapi">
        /// Accesses the referenced object and marks it as changed.
        /// </summary>
        /// <returns>The referenced object or <code>this</code> if the reference points to nothing.</returns>
        public PdfObject ResolveForWrite()
        {
            PdfIndirectObject target = ResolveTarget();
            if (target != null)
            {
                target.IncrementRefCount();
                return target.GetValue();
            }
            return this;
        }

        /// <summary class="internalapi">
        /// Overrides the baseclass method to render itself into its serial form.
        /// </summary>
        public override void NotifyChanged()
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInt(_objectNumber);

            buffer.WriteChar(' ');
            buffer.WriteInt(_generation);

            buffer.WriteChar(' ');
            buffer.WriteChar('R');
            base.SetBytes(buffer.ToArray());
        }
    }
}
