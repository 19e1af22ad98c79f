/*
 * Keeps cross-reference entries in a list sorted by object number and generation as
 * PdfUtil.CompareObjectRefs orders them, and finds or inserts positions with a binary search. All
 * additions go through InsertSorted, and RemoveEntry and ClearEntries keep the order. The static
 * sort helpers work on any list passed in, not on this table.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class XrefTable : DocumentBase
    {
        private IList<XrefEntry> entries = new List<XrefEntry>();

        public XrefTable()
        {
        }

        /// <summary>
        /// The sought pair is the first argument, so a positive result means it sorts after the
        /// entry and the search moves right.
        /// </summary>
        private int CompareEntry(XrefEntry entry, int objectNumber, int generation)
        {
            return PdfUtil.CompareObjectRefs(objectNumber, generation, entry.GetObjectNumber(), entry.GetGeneration());
        }

        /// <summary>
        /// Midpoint is rounded up and low and high are clamped so they never cross; a repeated
        /// midpoint means the pair is absent. Trace for object numbers [2, 5, 9] seeking 7: middle
        /// 1 (5) moves low to 2, middle 2 (9) keeps high at 2, middle 2 repeats, result -1. An
        /// empty table skips the loop.
        /// </summary>
        public int FindIndex(int objectNumber, int generation)
        {
            var result = -1;
            var count = GetCount();
            var low = 0;
            var high = count - 1;
            var previous = -1;
            while (low <= high)
            {
                var middle = low + ((high - low + 1) >> 1);
                if (previous == middle)
                {
                    result = -1;
                    break;
                }

                var entry = entries[middle];
                var comparison = CompareEntry(entry, objectNumber, generation);
                if (comparison == 0)
                {
                    result = middle;
                    break;
                }

                if (comparison > 0)
                {
                    low = PdfUtil.MinInt(middle + 1, high);
                }
                else
                {
                    high = PdfUtil.MaxInt(middle - 1, low);
                }

                previous = middle;
            }

            return result;
        }

        public XrefEntry GetEntry(int index)
        {
            return entries[index];
        }

        public int GetCount()
        {
            return entries.Count;
        }

        public void RemoveEntry(int index)
        {
            entries.RemoveAt(index);
        }

        public void ClearEntries()
        {
            entries.Clear();
        }

        private void InsertEntry(int objectNumber, int generation, long offset, int index)
        {
            var entry = new XrefEntry();
            entry.SetIdentifiers(objectNumber, generation);
            entry.SetOffset(offset);
            entries.Insert(index, entry);
        }

        /// <summary>
        /// Returns the index used, or -1 when the pair exists and neither flag applies. For an
        /// equal pair failIfExists throws PdfException 805 first; otherwise replaceExisting
        /// overwrites the offset and resets the type to 0 in place.
        /// </summary>
        public int InsertSorted(int objectNumber, int generation, long offset, bool failIfExists, bool replaceExisting)
        {
            var result = -1;
            var count = GetCount();
            // An empty list is handled here because the loop reads entries[middle] without a
            // bounds check.
            if (count == 0)
            {
                InsertEntry(objectNumber, generation, offset, 0);
                result = 0;
                return result;
            }

            var low = 0;
            var high = count - 1;
            var comparison = 0;
            var previous = -1;
            while (true)
            {
                var middle = low + ((high - low + 1) >> 1);
                // The last comparison tells which side of the stopping point the entry goes.
                // Inserting 7 into [2, 5, 9] stops at index 2 with a negative comparison, giving
                // [2, 5, 7, 9]; inserting 12 stops at 2 with a positive one and appends at 3.
                if (previous == middle)
                {
                    if (comparison > 0)
                    {
                        InsertEntry(objectNumber, generation, offset, middle + 1);
                        result = middle + 1;
                        break;
                    }

                    InsertEntry(objectNumber, generation, offset, middle);
                    result = middle;
                    break;
                }

                var entry = entries[middle];
                comparison = CompareEntry(entry, objectNumber, generation);
                if (comparison == 0)
                {
                    if (failIfExists)
                    {
                        var message = new TextBuilder();
                        message.Append("Object [");
                        message.AppendInt(objectNumber);
                        message.AppendChar(' ');
                        message.AppendInt(generation);
                        message.AppendString("] already exists");
                        throw new PdfException(805, message.GetText());
                    }

                    if (replaceExisting)
                    {
                        entry.SetOffset(offset);
                        entry.SetEntryType(0);
                        result = middle;
                        break;
                    }

                    result = -1;
                    break;
                }

                if (comparison > 0)
                {
                    low = PdfUtil.MinInt(middle + 1, high);
                }
                else
                {
                    high = PdfUtil.MaxInt(middle - 1, low);
                }

                previous = middle;
            }

            return result;
        }

        /// <summary>
        /// Adds or replaces an entry with offset 0, marks it as in an object stream, stores link and tag.
        /// When InsertSorted returns -1, the existing entry keeps its old link and tag.
        /// </summary>
        public void AddObjectStreamEntry(int objectNumber, int generation, int link, int tag, bool failIfExists, bool replaceExisting)
        {
            // Setting type 1 below also overrides the type 0 that a replacement sets.
            var index = InsertSorted(objectNumber, generation, 0L, failIfExists, replaceExisting);
            if (index >= 0)
            {
                var entry = entries[index];
                entry.SetEntryType(1);
                entry.SetLink(link);
                entry.SetTag(tag);
            }
        }

        /// <summary>
        /// Bubble sort from the end toward the front using one key mode, chosen in the order
        /// offset, generation, object number; with no flag set the list is returned unchanged. Only
        /// strictly smaller keys move, so equal keys keep their order, and a pass without a move
        /// ends the sort.
        /// </summary>
        private static void BubbleSort(bool byOffset, bool byGeneration, bool byObjectNumber, IList<XrefEntry> list)
        {
            if (list == null || list.Count <= 1)
            {
                return;
            }

            var last = list.Count - 1;
            for (var i = 0; i < last; i++)
            {
                var swapped = false;
                for (var j = last; j > i; j--)
                {
                    var current = list[j];
                    var before = list[j - 1];
                    long currentKey;
                    long beforeKey;
                    if (byOffset)
                    {
                        currentKey = current.GetOffset();
                        beforeKey = before.GetOffset();
                    }
                    else if (byGeneration)
                    {
                        // Generation ties are broken by object number.
                        currentKey = current.GetGeneration();
                        beforeKey = before.GetGeneration();
                        if (currentKey == beforeKey)
                        {
                            currentKey = current.GetObjectNumber();
                            beforeKey = before.GetObjectNumber();
                        }
                    }
                    else
                    {
                        if (!byObjectNumber)
                        {
                            return;
                        }

                        currentKey = current.GetObjectNumber();
                        beforeKey = before.GetObjectNumber();
                    }

                    if (currentKey < beforeKey)
                    {
                        var moved = list[j];
                        // The swap is a remove-and-insert, which works on any IList.
                        list.RemoveAt(j);
                        list.Insert(j - 1, moved);
                        swapped = true;
                    }
                }

                if (!swapped)
                {
                    break;
                }
            }
        }

        public static void SortByOffset(IList<XrefEntry> list)
        {
            BubbleSort(true, false, false, list);
        }

        public static void SortByObjectNumber(IList<XrefEntry> list)
        {
            BubbleSort(false, false, true, list);
        }

        public static void SortByGeneration(IList<XrefEntry> list)
        {
            BubbleSort(false, true, false, list);
        }
    }
}
