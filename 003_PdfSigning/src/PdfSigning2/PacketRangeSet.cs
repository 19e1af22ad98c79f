/*
 * Stores packet numbers as a doubly linked list of disjoint inclusive ranges in ascending order,
 * with first and last as its ends. AddPacketNumber searches from the tail and widens, merges or
 * inserts ranges, so that adjacent numbers end up in one range. SubtractRanges cuts given spans
 * out of the list, splitting ranges where needed, and reports what it removed. The private link
 * helpers keep first and last in step with every insertion and removal.
 */
using App.CertificateStorage;

namespace PdfSigning2{
    internal class PacketRangeSet {
        private PacketRange first;
        private PacketRange last;

        public bool IsEmpty() {
            return first == null;
        }

        public int GetCount() {
            int count = 0;
            for (PacketRange arm = first; arm != null; arm = arm.Next) {
                count++;
            }
            return count;
        }

        public PacketRange GetRangeAt(int index) {
            int i = 0;
            PacketRange arm = first;
            // Stops early if the list is shorter; an index equal to or past the count, or a
            // negative one, yields null.
            for (; i < index && arm != null; i++, arm = arm.Next)
                ;
            if (i != index) {
                return null;
            }
            return arm;
        }

        public PacketRange GetLastRange() {
            if (IsEmpty()) {
                return null;
            }
            return last;
        }

        public ObjectList ToList() {
            ObjectList list = new ObjectList();
            for (PacketRange arm = first; arm != null; arm = arm.Next) {
                list.Add(arm);
            }
            return list;
        }

        /// <summary>
        /// Returns true if the number was new, and false if a range already held it. Example with
        /// [1,3],[6,8]: adding 5 makes [5,8], then adding 4 makes [4,8], which merges into [1,8].
        /// Adding 10 appends [10,10] as the new last range.
        /// </summary>
        public bool AddPacketNumber(long nr) {
            // First, find the proper node where we should insert

            if (last == null) {
                last = new PacketRange(nr);
                first = last;
                return true;
            }

            PacketRange newArm = null;
            PacketRange nextArm = null;
            PacketRange current = last;
            while (current != null) {
                // The number is too far below this range to touch it, so the walk continues toward
                // the head.
                if (nr < current.Start - 1) {
                    current = current.Previous;
                    continue;
                }

                if (nr == current.Start - 1) {
                    current.Start--;
                    MergeWithPrevious(current);
                    return true;
                }

                if (nr >= current.Start && nr <= current.End) {
                    return false;
                }

                if (nr == current.End + 1) {
                    current.End++;
                    MergeWithNext(current);
                    return true;
                }

                // The number is more than one past this range's end and below the next range, so
                // it gets its own range after this one.
                newArm = new PacketRange(nr);
                nextArm = current.Next;
                newArm.Previous = current;
                newArm.Next = nextArm;
                current.Next = newArm;
                if (nextArm != null) {
                    nextArm.Previous = newArm;
                } else {
                    last = newArm;
                }
                return true;
            }

            // The walk passed the head, so the number lies more than one below every range and
            // becomes the new first range.
            newArm = new PacketRange(nr);
            nextArm = first;
            newArm.Next = nextArm;
            nextArm.Previous = newArm;
            first = newArm;
            return true;
        }

        /// <summary>
        /// Walks the ranges and the start/end pairs in args forward together, and returns the
        /// removed spans as flat pairs. A pair ending below the current range is consumed. A range
        /// the pair fully covers is removed, while the pair is kept for the next range. A range
        /// wholly below the pair is skipped.
        /// </summary>
        public ObjectList SubtractRanges(long[] args) {
            // ranges must be sorted
            ObjectList removed = new ObjectList();

            PacketRange arm = first;
            int index = 0;
            while (arm != null && index < args.Length) {
                long lo = args[index];
                long hi = args[index + 1];

                if (lo < arm.Start) {
                    if (hi < arm.Start) {
                        index += 2;
                    } else if (hi < arm.End) {
                        removed.Add(arm.Start);
                        removed.Add(hi);
                        arm.Start = hi + 1;
                        index += 2;
                    } else {
                        removed.Add(arm.Start);
                        removed.Add(arm.End);
                        PacketRange nextArm = arm;
                        arm = arm.Next;
                        RemoveRange(nextArm);
                    }
                } else if (lo <= arm.End) {
                    if (hi < arm.End) {
                        if (lo == arm.Start) {
                            removed.Add(arm.Start);
                            removed.Add(hi);
                            arm.Start = hi + 1;
                            index += 2;
                        } else {
                            // The pair lies strictly inside, so the range splits. Example: [1,10]
                            // minus [4,6] inserts [1,3] before, leaves [7,10] and reports [4,6].
                            removed.Add(lo);
                            removed.Add(hi);
                            PacketRange newArm = new PacketRange(arm.Start, lo - 1);
                            arm.Start = hi + 1;
                            InsertBefore(arm, newArm);
                            index += 2;
                        }
                    } else {
                        if (lo == arm.Start) {
                            removed.Add(arm.Start);
                            removed.Add(arm.End);
                            PacketRange nextArm = arm;
                            arm = arm.Next;
                            RemoveRange(nextArm);
                        } else {
                            // Trims the tail, so the removed span is lo to arm.End.
                            removed.Add(lo);
                            removed.Add(arm.End);
                            arm.End = lo - 1;
                            arm = arm.Next;
                        }
                    }
                } else {
                    arm = arm.Next;
                }
            }
            return removed;
        }

        /// <summary>
        /// Unlinks the range, moving first or last when it was an end, and clears its own links.
        /// </summary>
        private void RemoveRange(PacketRange arm) { // remove a ArmNode in the list
            if (first == arm) {
                first = arm.Next;
            }
            if (last == arm) {
                last = arm.Previous;
            }
            if (arm.Previous != null) {
                arm.Previous.Next = arm.Next;
            }
            if (arm.Next != null) {
                arm.Next.Previous = arm.Previous;
            }
            arm.Previous = null;
            arm.Next = null;
        }

        /// <summary>
        /// last needs no update, because arm stays after the new range.
        /// </summary>
        private void InsertBefore(PacketRange arm, PacketRange newArm) {
            if (first == arm) {
                first = newArm;
            }
            newArm.Previous = arm.Previous;
            newArm.Next = arm;

            if (arm.Previous != null) {
                arm.Previous.Next = newArm;
            }
            arm.Previous = newArm;
        }

        private void MergeWithPrevious(PacketRange arm) { // merge arm to Prev when arm can merge to Prev
            if (arm.Previous != null) {
                if (arm.Previous.End + 1 == arm.Start) {
                    arm.Previous.End = arm.End;
                    RemoveRange(arm);
                }
            }
        }

        private void MergeWithNext(PacketRange arm) { // merge arm to next when arm can merge to next
            if (arm.Next != null) {
                if (arm.End + 1 == arm.Next.Start) {
                    arm.Next.Start = arm.Start;
                    RemoveRange(arm);
                }
            }
        }
    }

    /// <summary>
    /// An inclusive span; GetLength of [5,5] is 1.
    /// </summary>
    internal class PacketRange {
        public PacketRange Previous = null;
        public PacketRange Next = null;

        public long Start = -1;
        public long End = -1;

        public PacketRange(long packetNumber) {
            Start = packetNumber;
            End = packetNumber;
        }

        public PacketRange (long start, long end) {
            Start = start;
            End = end;
        }

        public long GetLength() {
            return End - Start + 1;
        }
    }
}
