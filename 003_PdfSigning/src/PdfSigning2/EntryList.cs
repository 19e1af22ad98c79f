using System;
using PdfSigning2;

namespace PdfSigning2 {
/// <summary>
/// A table of entries kept sorted by their first and second keys.
/// </summary>
internal class EntryList : CloneableBase   {
    /// <summary>
    /// The entries, sorted by their first and second keys.
    /// </summary>
    private System.Collections.Generic.IList<ListEntry> entries = new System.Collections.Generic.List<ListEntry>();
    /// <summary>
    /// Initializes a new instance of the <see cref="EntryList"/> class.
    /// </summary>
    public EntryList(   ) : base(   ) {
    }
    /// <summary>
    /// Compares an entry with the keys of another entry.
    /// </summary>
    /// <param name="entry">The entry.</param>
    /// <param name="other">The other entry.</param>
    /// <returns>Integer.</returns>
    private int CompareEntries(    ListEntry entry, ListEntry other) {
        // Compares against the other entry's keys, so the result keeps the same sign convention as
        // Compare.
        return Compare(   entry, other.GetFirst(), other.GetSecond());
        }
    /// <summary>
    /// Compares an entry with the given keys.
    /// </summary>
    /// <param name="entry">The entry.</param>
    /// <param name="first">The first key.</param>
    /// <param name="second">The second key.</param>
    /// <returns>Integer.</returns>
    private int Compare(    ListEntry entry, int first, int second) {
        // The arguments are passed as the search keys first and the entry's keys second, so a
        // positive result means the keys sort after the entry and the search must move right.
        return PdfHelper.ComparePairs( first, second, entry.GetFirst(), entry.GetSecond());
        }
    /// <summary>
    /// Gets the index of an entry.
    /// </summary>
    /// <param name="first">The first key.</param>
    /// <param name="second">The second key.</param>
    /// <returns>The entry index in the table, or -1.</returns>
    public int Find( int first, int second) {
        // Returns -1 on an empty table, since hi starts at -1 and the loop never runs.
        int res = -1;
        int len = GetCount(   );
        int low, hi, mid, curr, pcurr;
        ListEntry e;

        low = 0;
        hi = len - 1;
        curr = -1;
        while (low <= hi) {
            // The midpoint rounds up, so for low=2 and hi=3 it picks 3; together with the clamped
            // bounds this keeps mid moving until the window stops changing.
            mid = low + ((hi - low + 1) >> 1);
            // Because low and hi are clamped instead of crossing, the loop can land on the same
            // midpoint twice; that repeat means the keys are absent.
            if (curr == mid) {
                res = -1;
                break;
                }
            e = entries[mid];
            pcurr = Compare(   e, first, second);
            if (0 == pcurr) {
                res = mid; // set the result
                break;
                }
            else if (pcurr > 0) {
                // The new low is clamped to hi, so low never passes hi and the loop ends only
                // through a match or a repeated midpoint.
                low = PdfHelper.MinInt( mid + 1, hi);
                }
            else {
                // The new hi is clamped to low for the same reason, so a single remaining
                // candidate is looked at again rather than skipped.
                hi = PdfHelper.MaxInt( mid - 1, low);
                }
            curr = mid;
            }
        return res;
        }
    /// <summary>
    /// Gets the entry by idx.
    /// </summary>
    /// <param name="entryIndex">The index.</param>
    /// <returns>The entry.</returns>
    public ListEntry GetEntry( int entryIndex) {
        return entries[entryIndex];
        }
    /// <summary>
    /// Gets the  count.
    /// </summary>
    /// <returns>Integer.</returns>
    public int GetCount(   ) {
        return this.entries.Count;
        }
    /// <summary>
    /// Removes at.
    /// </summary>
    /// <param name="i">The i.</param>
    public void RemoveEntry( int i) {
        entries.RemoveAt(i  );
        }
    /// <summary>
    /// Clears this instance.
    /// </summary>
    public void Clear4(   ) {
        entries.Clear(   );
        }
    /// <summary>
    /// Inserts a new entry at the given position.
    /// </summary>
    /// <param name="first">The first key.</param>
    /// <param name="second">The second key.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="index">The position to insert at.</param>
    private void InsertEntry( int first, int second, long offset, int index) {
        ListEntry Ze = new ListEntry();

        Ze.SetKeys( first, second);
        Ze.SetOffset( offset);

        entries.Insert(index, Ze); // insert the entry
        }
    /// <summary>
    /// Adds an entry with the specified keys.
    /// </summary>
    /// <param name="first">The first key.</param>
    /// <param name="second">The second key.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="MUST_NOT_EXIST">if set to <c>true</c> [must not exist].</param>
    /// <param name="TOLERATE_EXISTENCE">if set to <c>true</c> [tolerate existence].</param>
    /// <exception cref="EngineException">The entry already exists.</exception>
    /// <returns>Index of the added entry, or -1.</returns>
    public int AddEntry( int first, int second, long offset, bool MUST_NOT_EXIST, bool TOLERATE_EXISTENCE) {
        int curr, mid, count, pcurr, res = -1;
        ListEntry e;
        // check for existence first
        count = GetCount();
        // An empty table skips the search, because the search needs at least one entry to compare
        // against.
        if (0 == count) {
            InsertEntry(   first, second, offset, 0);
            res = 0; // set result
            }
        else {
            int low, hi;

            // find the entry using binary search
            low = 0;
            hi = count - 1;
            curr = -1;
            pcurr = 0;
            while (low <= hi) {
                mid = low + ((hi - low + 1) >> 1);
                // A repeated midpoint means no equal entry exists, and the last comparison shows
                // which side of that entry the new keys belong on, so the sorted order is kept.
                if (curr == mid) {
                    // A positive result means the new keys sort after the entry at mid, so they go
                    // just past it.
                    if (pcurr > 0) {
                        // insert as the higher entry
                        InsertEntry(   first, second, offset, mid + 1);
                        res = mid + 1; // set the result
                        }
                    else {
                        // insert at the position
                        InsertEntry(   first, second, offset, mid);
                        res = mid; // set the result
                        }
                    break;
                    }
                e = entries[mid];
                pcurr = Compare( e, first, second);
                if (0 == pcurr) {
                    TextBuilder stb;

                    // MUST_NOT_EXIST takes precedence over TOLERATE_EXISTENCE; when both are set,
                    // a duplicate still throws.
                    if (MUST_NOT_EXIST) {
                        stb = new TextBuilder();
                        stb.AssignText("Object [");
                        stb.AppendInteger( first);
                        stb.AppendCharacter(' ');
                        stb.AppendInteger( second);
                        stb.AppendPart("] already exists");
                        throw new EngineException(805, stb.AsString());
                        }
                    // A tolerated duplicate keeps its position but takes the new offset and state
                    // StateNotInObjectStream, so any earlier object-stream state is dropped.
                    if (TOLERATE_EXISTENCE) {
                        e.SetOffset( offset);
                        e.SetState( ListEntry.StateNotInObjectStream);
                        res = mid;
                        break;
                        }
                    else
                        res = -1;
                    break;
                    }
                else if (pcurr > 0) {
                    low = PdfHelper.MinInt( mid + 1, hi);
                    }
                else {
                    hi = PdfHelper.MaxInt( mid - 1, low);
                    }
                curr = mid;
                }
            }
        return res;
        }

    /// <summary>
    /// Adds or updates the entry with the specified keys and marks it as stored in an object stream.
    /// </summary>
    /// <param name="first">The first key.</param>
    /// <param name="second">The second key.</param>
    /// <param name="priority">The priority.</param>
    /// <param name="depth">The depth.</param>
    /// <param name="MUST_NOT_EXIST">if set to <c>true</c> [must not exist].</param>
    /// <param name="TOLERATE_EXISTENCE">if set to <c>true</c> [tolerate existence].</param>
    public void SetEntry( int first, int second, int priority, int depth, bool MUST_NOT_EXIST, bool TOLERATE_EXISTENCE)  {
        // The offset is always 0 here; a negative result means a duplicate was refused, so nothing
        // is marked.
        int res = AddEntry( first, second, 0, MUST_NOT_EXIST, TOLERATE_EXISTENCE);
        if (res >= 0) {
            ListEntry e = entries[res];

            e.SetState( ListEntry.StateInObjectStream);
            e.SetPriority( priority);
            e.SetDepth( depth);
            }
        }
    /// <summary>
    /// Sorts the specified entries ascending by the selected key.
    /// </summary>
    /// <param name="byOffset">Sort by offset.</param>
    /// <param name="bySecond">Sort by second key, then first key.</param>
    /// <param name="byFirst">Sort by first key.</param>
    /// <param name="a">The entries to sort.</param>
    private static void Sort( bool byOffset, bool bySecond, bool byFirst, System.Collections.Generic.IList<ListEntry> a) {
        if (a == null || a.Count <= 1)
            return;

        // This is a bubble sort that moves smaller items toward the front. It is stable, so
        // entries with equal keys keep their relative order.
        int sz = a.Count - 1;
        for (int k = 0; k < sz; k++) {
            bool swapped = false; // no swap indicator
            for (int i = sz; i > k; --i) { // always ascending
                ListEntry e1 = a[i];
                ListEntry e0 = a[i - 1];
                long e1Ofs, e0Ofs;

                if (byOffset) {
                    e1Ofs = e1.GetOffset();
                    e0Ofs = e0.GetOffset();
                    }
                else if (bySecond) {
                    e1Ofs = e1.GetSecond();
                    e0Ofs = e0.GetSecond();
                    // When the second keys are equal, the first keys decide the order; for example
                    // (5,2) comes before (7,2).
                    if (e1Ofs == e0Ofs) {
                        e1Ofs = e1.GetFirst();
                        e0Ofs = e0.GetFirst();
                        }
                    }
                else if (byFirst) {
                    e1Ofs = e1.GetFirst();
                    e0Ofs = e0.GetFirst();
                    }
                else {
                    // If no sort flag is set, the list is returned unchanged.
                    return;
                    }

                // always ascending
                if (e1Ofs < e0Ofs) {
                    ListEntry tmp = a[i];
                    // The swap goes through RemoveAt and Insert so that it only needs IList
                    // operations.
                    a.RemoveAt(i);
                    a.Insert(i - 1, tmp); // swap the entries
                    swapped = true; // swap indicator
                    }
                }
            // A pass without any swap means the list is already sorted, so the sort stops early.
            if (!swapped)
                break;
        }
    }
    /// <summary>
    /// Sorts the entries by offset ascending.
    /// </summary>
    /// <param name="a">a.</param>
    public static void SortByOffset( System.Collections.Generic.IList<ListEntry> a) {
        Sort(   true, false, false, a);
        }
    /// <summary>
    /// Sorts the entries by first key ascending.
    /// </summary>
    /// <param name="a">a.</param>
    public static void SortByPrimary(System.Collections.Generic.IList<ListEntry> a) {
        Sort(   false, false, true, a);
        }
    /// <summary>
    /// Sorts the entries by second key ascending, then by first key ascending.
    /// </summary>
    /// <param name="a">a.</param>
    public static void SortBySecondary( System.Collections.Generic.IList<ListEntry> a) {
        Sort(   false, true, false, a);
        }
    }
}
