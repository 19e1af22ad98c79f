using System.Collections.Generic;

namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Special form of array that is aware of used indirect references.
    /// </summary>
    internal class ReferenceTable : PdfArray
    {
        /// <summary class="internalapi">
        /// Keeps track of used references, ordered by object and generation number.
        /// </summary>
        private List<PdfReference> _references = new List<PdfReference>();

        /// <summary class="internalapi">
        /// Constructor.
        /// </summary>
        public ReferenceTable()
            : base(null)
        {

        }

        /// <summary class="internalapi">
        /// Overrides the base class method to add new object assuring that the new object is a reference.
        /// </summary>
        /// <param name="obj">New PDF object.</param>
        public override void Add(PdfObject obj)
        {
            // The reference is validated and indexed before it goes into the array, so a rejected
            // item never reaches the array.
            AddReference(obj);
            base.Add(obj);
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to insert new object assuring that the new object is a reference.
        /// </summary>
        /// <param name="obj">New PDF object.</param>
        /// <param name="index">Insertion point index.</param>
        public override void Insert(PdfObject obj, int index)
        {
            AddReference(obj);
            base.Insert(obj, index);
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to remove the given object and the tracked reference.
        /// </summary>
        /// <param name="obj">PDF object to remove.</param>
        public override void Remove(PdfObject obj)
        {
            // The sorted index is updated first; a non-reference throws error 1021 before the
            // array is touched.
            RemoveReference(obj);
            base.Remove(obj);
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to replace tracked references appropriately.
        /// </summary>
        /// <param name="index">Update index.</param>
        /// <param name="obj">New object value.</param>
        public override void Set(int index, PdfObject obj)
        {
            // The old item's index entry is dropped before the new one is added, so replacing a
            // reference with one of the same numbers does not trip the duplicate check.
            PdfObject old = Get(index);
            if (old != null)
            {
                RemoveReference(old);
            }
            try
            {
                AddReference(obj);
            }
            catch
            {
                if (old != null)
                {
                    AddReference(old);
                }
                throw;
            }
            base.Set(index, obj);
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to clear the references as well as the items.
        /// </summary>
        public override void Clear()
        {
            // Both the array and the sorted index are emptied, keeping them consistent.
            base.Clear();
            _references.Clear();
        }

        /// <summary class="internalapi">
        /// Provides controlled access to the list of references.
        /// </summary>
        /// <param name="objnum">Indirect object number.</param>
        /// <param name="gennum">Indirect object generation number.</param>
        /// <returns>Reference to an indirect PDF object with the specified number or null.</returns>
        public PdfReference FindReference(int objnum, int gennum)
        {
            int i = SearchReference(objnum, gennum);
            if (i >= 0)
            {
                return _references[i];
            }
            return null;
        }

        /// <summary class="internalapi">
        /// Adds a new reference assuring the proper order of elements.
        /// </summary>
        /// <param name="obj">New reference object.</param>
        private void AddReference(PdfObject obj)
        {
            PdfReference reference;
            int i;
            string message;
            // Only references can go in the table; anything else throws error 1021.
            if (!PdfObject.IsType(obj, 12))
            {
                message = "Invalid type " + obj + " in Root object list.";
                throw new EngineException(1021, message);
            }
            reference = (PdfReference)obj;
            i = SearchReference(reference.GetObjectNumber(), reference.GetGeneration());
            // A number pair that is already present throws error 891, so each number and
            // generation is listed once.
            if (i >= 0)
            {
                throw new EngineException(891, "Cannot add already existing Ref.");
            }
            // -1 comes only from an empty list, where the search never sets a midpoint.
            if (i == -1)
            {
                _references.Add(reference);
            }
            else
            {
                // This decodes -2 - middle back to the last probed index, e.g. -5 gives 3. The new
                // item then goes before or after that probe depending on the comparison.
                i = -i - 2;
                PdfReference nearest = _references[i];
                if (Compare(nearest.GetObjectNumber(), nearest.GetGeneration(), reference.GetObjectNumber(), reference.GetGeneration()) < 0)
                {
                    if (i + 1 < _references.Count)
                    {
                        _references.Insert(i + 1, reference);
                    }
                    else
                    {
                        _references.Add(reference);
                    }
                }
                else
                {
                    _references.Insert(i, reference);
                }
            }
        }
        /// <summary class="internalapi">
        /// Removes the tracked reference with the number and generation of the given reference.
        /// </summary>
        /// <param name="obj">PDF object to remove.</param>
        private void RemoveReference(PdfObject obj)
        {
            PdfReference reference;
            int i;
            if (!PdfObject.IsType(obj, 12))
            {
                string message = "Invalid type " + obj + " in Root object list.";
                throw new EngineException(1021, message);
            }
            reference = (PdfReference)obj;
            i = SearchReference(reference.GetObjectNumber(), reference.GetGeneration());
            if (i >= 0)
            {
                _references.RemoveAt(i);
            }
        }
        /// <summary class="internalapi">
        /// Provides a binary search capability to the list of the references.
        /// </summary>
        /// <param name="objnum">Indirect object number.</param>
        /// <param name="gennum">Indirect object generation number.</param>
        /// <returns>Index of the reference object, or a negative value encoding the nearest position if not found.</returns>
        private int SearchReference(int objnum, int gennum)
        {
            // middle starts at -1 so that an empty list encodes as -1; any other miss gives -2 -
            // lastProbe, which is at most -2.
            int middle = -1;
            int low = 0;
            int high = _references.Count - 1;
            while (low <= high)
            {
                // This form of the midpoint cannot overflow, unlike (low + high) / 2.
                middle = low + ((high - low) >> 1);
                PdfReference reference = _references[middle];
                int result = Compare(reference.GetObjectNumber(), reference.GetGeneration(), objnum, gennum);
                if (result == 0)
                {
                    return middle;
                }
                if (result < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            // Callers treat any negative result as not found, and AddReference reverses this
            // encoding to find the insert point.
            return -2 - middle;
        }
        /// <summary class="internalapi">
        /// Short cut method to compare two indirect object references.
        /// </summary>
        /// <param name="objnum1">First object number.</param>
        /// <param name="gennum1">First object generation number.</param>
        /// <param name="objnum2">Second object number.</param>
        /// <param name="gennum2">Second object generation number.</param>
        /// <returns>Comparison result.</returns>
        private int Compare(int objnum1, int gennum1, int objnum2, int gennum2)
        {
            return PdfHelper.ComparePairs(objnum1, gennum1, objnum2, gennum2);
        }
    }
}
