/*
 * Stores a set of packet numbers as a doubly linked list of disjoint ranges, ordered from lowest
 * to highest, with first and last as the two ends. AddPacketNumber extends, merges or inserts
 * ranges so they stay disjoint and non-adjacent. RemoveAckedRanges cuts given spans out of the
 * ranges and splits a range when a span falls in its middle. Count, GetRangeAt and ToList all walk
 * the list from first.
 */
using App.Core;

namespace PdfSigning
{
	internal class PacketNumberRanges
	{
		private PacketNumberRange first;
		private PacketNumberRange last;

		public bool IsEmpty()
		{
			return first == null;
		}

		public int Count()
		{
			int count = 0;
			for (PacketNumberRange range = first; range != null; range = range.Next)
			{
				count++;
			}
			return count;
		}

		public PacketNumberRange GetRangeAt(int index)
		{
			int i = 0;
			PacketNumberRange range = first;
			for (; i < index && range != null; i++)
			{
				range = range.Next;
			}
			// Returns null for a negative index and for any index at or past the count.
			if (i != index)
			{
				return null;
			}
			return range;
		}

		public PacketNumberRange LastRange()
		{
			if (IsEmpty())
			{
				return null;
			}
			return last;
		}

		public ObjectList ToList()
		{
			ObjectList list = new ObjectList();
			for (PacketNumberRange range = first; range != null; range = range.Next)
			{
				list.Add(range);
			}
			return list;
		}

		public bool AddPacketNumber(long packetNumber)
		{
			if (last == null)
			{
				last = new PacketNumberRange(packetNumber);
				first = last;
				return true;
			}
			PacketNumberRange added = null;
			PacketNumberRange next = null;
			// The search starts at the highest range and moves down, so a number near the top is
			// placed in few steps.
			PacketNumberRange current = last;
			while (current != null)
			{
				if (packetNumber < current.Start - 1)
				{
					current = current.Previous;
					continue;
				}
				if (packetNumber == current.Start - 1)
				{
					// Example: with ranges [1,3],[6,8], adding 5 gives [5,8] with no merge. Adding
					// 4 then gives [4,8], which touches [1,3] and merges into [1,8].
					current.Start--;
					MergeWithPrevious(current);
					return true;
				}
				if (packetNumber >= current.Start && packetNumber <= current.End)
				{
					// A duplicate leaves the ranges unchanged and returns false.
					return false;
				}
				if (packetNumber == current.End + 1)
				{
					current.End++;
					MergeWithNext(current);
					return true;
				}
				// At this point the number is above current.End + 1, so it goes into a new range
				// after current.
				added = new PacketNumberRange(packetNumber);
				next = current.Next;
				added.Previous = current;
				added.Next = next;
				current.Next = added;
				if (next != null)
				{
					next.Previous = added;
				}
				else
				{
					last = added;
				}
				return true;
			}
			// The number lies more than one below every range, so it becomes the new first range.
			added = new PacketNumberRange(packetNumber);
			next = first;
			added.Next = next;
			next.Previous = added;
			first = added;
			return true;
		}

		public ObjectList RemoveAckedRanges(long[] ranges)
		{
			ObjectList removed = new ObjectList();
			PacketNumberRange range = first;
			int index = 0;
			// The walk moves to the next pair when the pair lies wholly below the current range,
			// and to the next range when the pair lies wholly above it. Reading ranges[index + 1]
			// requires an even-length array.
			while (range != null && index < ranges.Length)
			{
				long start = ranges[index];
				long end = ranges[index + 1];
				if (start < range.Start)
				{
					if (end < range.Start)
					{
						index += 2;
						continue;
					}
					if (end < range.End)
					{
						removed.Add(range.Start);
						removed.Add(end);
						range.Start = end + 1;
						index += 2;
						continue;
					}
					// The pair covers the whole range, so the range is unlinked and the same pair
					// is tried on the next range.
					removed.Add(range.Start);
					removed.Add(range.End);
					PacketNumberRange toRemove = range;
					range = range.Next;
					Unlink(toRemove);
					continue;
				}
				if (start > range.End)
				{
					range = range.Next;
					continue;
				}
				if (end < range.End)
				{
					if (start == range.Start)
					{
						removed.Add(range.Start);
						removed.Add(end);
						range.Start = end + 1;
						index += 2;
						continue;
					}
					removed.Add(start);
					removed.Add(end);
					// The pair lies strictly inside the range, so the range is split: the lower
					// part is inserted before it and the original keeps the part above end.
					PacketNumberRange lower = new PacketNumberRange(range.Start, start - 1);
					range.Start = end + 1;
					InsertBefore(range, lower);
					index += 2;
				}
				else if (start == range.Start)
				{
					removed.Add(range.Start);
					removed.Add(range.End);
					PacketNumberRange toRemove = range;
					range = range.Next;
					Unlink(toRemove);
				}
				else
				{
					// The pair covers the top of the range, so the range keeps its lower part and
					// the same pair moves on to the next range.
					removed.Add(start);
					removed.Add(range.End);
					range.End = start - 1;
					range = range.Next;
				}
			}
			// removed lists each removed span as a start/end pair.
			return removed;
		}

		private void Unlink(PacketNumberRange range)
		{
			if (first == range)
			{
				first = range.Next;
			}
			if (last == range)
			{
				last = range.Previous;
			}
			if (range.Previous != null)
			{
				range.Previous.Next = range.Next;
			}
			if (range.Next != null)
			{
				range.Next.Previous = range.Previous;
			}
			range.Previous = null;
			range.Next = null;
		}

		private void InsertBefore(PacketNumberRange range, PacketNumberRange newRange)
		{
			// last needs no update because newRange always comes before range.
			if (first == range)
			{
				first = newRange;
			}
			newRange.Previous = range.Previous;
			newRange.Next = range;
			if (range.Previous != null)
			{
				range.Previous.Next = newRange;
			}
			range.Previous = newRange;
		}

		private void MergeWithPrevious(PacketNumberRange range)
		{
			if (range.Previous != null && range.Previous.End + 1 == range.Start)
			{
				range.Previous.End = range.End;
				Unlink(range);
			}
		}

		private void MergeWithNext(PacketNumberRange range)
		{
			if (range.Next != null && range.End + 1 == range.Next.Start)
			{
				range.Next.Start = range.Start;
				Unlink(range);
			}
		}
	}
}
