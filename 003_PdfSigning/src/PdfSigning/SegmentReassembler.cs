using App.Core;

/* Class: SegmentReassembler

   Purpose:
   Accepts arbitrarily created segments, each tagged with the offset it was written at,
   and produces contiguous data.

   Offsets are expected to start at zero once this construct has been created. However,
   writes do not have to be in the order of increasing offsets, so we cache parts that we
   aren't being asked for yet, and splice partial segments that overlap (to provide
   contiguous data). Segments that were already delivered are ignored.

   Push returns -1 for a duplicate segment, 0 when contiguous data became ready, and
   1 when the segment was buffered for later.
*/
namespace PdfSigning {
	internal class SegmentReassembler {
		public SegmentReassembler() {
		}

		public long GetExpectedOffset() {
			return expectedOffset;
		}

		public byte[] GetReadyData() {
			return readyData;
		}

		/// <summary>
		/// Example: with expectedOffset 10, a segment at 5 of length 8 is cut to bytes 10..12, so 3
		/// bytes are delivered and expectedOffset becomes 13.
		/// </summary>
		public int Push(long offset, byte[] buffer) {
			readyData = null;

			long pos = offset;
			long count = buffer.Length;

			// replaying a segment we have already inserted isn't recommended, but won't block
			if (pos + count <= expectedOffset) {
				return -1;
			}

			Segment pkt;

			// this segment contains data that starts before where we've currently read to
			// it might end after where we're currently reading to, or before
			if (pos < expectedOffset) {
				// Fits in an int because the segment ends past expectedOffset, so the cut is
				// shorter than the buffer.
				int sOff = (int)(expectedOffset - pos);
				count -= sOff;

				buffer = StringUtil.CopyRange(buffer, sOff, (int)count);
				pos = expectedOffset;
			}

			// this segment contains data that starts immediately at where we're currently reading to
			if (pos == expectedOffset) {
				// No pending segment starts at or before this segment's end, so it is delivered
				// alone.
				if (pending.IsEmpty() || ((Segment)pending.GetFirst().Value).Offset > pos + count) {
					expectedOffset = expectedOffset + count;
					readyData = buffer;
					return 0;
				}

				ByteBuffer buf = new ByteBuffer();

				buf.AppendAll(buffer);

				long flOff = pos + count;

				DoubleLinkedList.ListNode en2 = pending.GetFirst();
				for (; en2 != null; en2 = en2.Next) {
					Segment fill = (Segment)en2.Value;

					// if this segment starts further out than our current write it cannot serve any
					// purpose.
					if (flOff < fill.Offset) {
						break;
					}

					// this segment is *not* a duplicate, but it overlaps our current write. add what
					// bytes that we theoretically already have in this segment and go on with processing
					// (perhaps splice more stuff behind)
					if (flOff >= fill.Offset && flOff < fill.GetEnd()) {
						int sOff = (int)(flOff - fill.Offset);
						buf.AppendRange(fill.Payload, sOff, fill.Payload.Length);

						flOff = fill.GetEnd();
					}
				}

				// cut the segments before us if they were all consumed
				if (en2 != null) {
					pending.RemoveBefore(en2);
				}
				else {
					pending.Clear();
				}

				expectedOffset = flOff;
				readyData = buf.ToByteArray();
				return 0;
			}
			// this segment contains data that starts sometime after our current write
			else {
				pkt = new Segment(pos, buffer);

				// Pending segments stay sorted by offset so the splice loop can stop at the first
				// gap.
				pending.Insert(pos, pkt);
				return 1;
			}
		}

		public void Reset() {
			expectedOffset = 0;

			pending.Clear();
			readyData = null;
		}
		#region Private Classes

		private class Segment {
			public Segment(long offset, byte[] buffer) {
				Offset = offset;
				Payload = buffer;
			}

			public long GetEnd() {
				return Offset + (Payload == null ? 0 : Payload.Length);
			}

			public long Offset;
			public byte[] Payload;
		}
		#endregion

		private KeyedList pending = new KeyedList();
		private long expectedOffset;
		private byte[] readyData;

		public const int Stale = -1;
		public const int Delivered = 0;
		public const int Buffered = 1;
	}
}
