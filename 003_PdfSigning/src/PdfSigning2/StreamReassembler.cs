/*
 * Rebuilds a byte stream from pieces that arrive at any position, out of order or overlapping;
 * nextOffset marks the first byte not yet delivered. Receive trims bytes already delivered, hands
 * contiguous data out, and parks early pieces as position-sorted segments that are merged in once
 * the gap before them fills.
 */
namespace PdfSigning2
{		
	internal class StreamReassembler  {		
		// Fields
		private long nextOffset;
		private byte[] assembled;
		public const int Duplicate = -1;
		public const int Appended = 0;
		public const int Buffered = 1;
	
		public long GetNextOffset()
		{
			return nextOffset;
		}

		public byte[] GetAssembledData()
		{
			return assembled;
		}

		public int Receive(long pos, byte[] data)
		{
			assembled = null;
			long trimPos = pos;
			long trimLen = data.Length;
			if (trimPos + trimLen <= nextOffset)
			{
				return Duplicate;
			}
			// With nextOffset at 100, 30 bytes at 90 lose their first 10 bytes and become 20 bytes
			// at 100.
			if (trimPos < nextOffset)
			{
				int skip = (int)(nextOffset - trimPos);
				trimLen -= skip;
				data = StringHelper.SliceBytes(data, skip, (int)trimLen);
				trimPos = nextOffset;
			}
			if (trimPos == nextOffset)
			{
				// A segment that starts right at the new end also takes the merge path.
				if (segments.IsEmpty() || ((Segment) segments.GetFirst().Value).offset > trimPos + trimLen)
				{
					nextOffset += trimLen;
					assembled = data;
					return Appended;
				}
				else
				{
					ByteBuffer2 nd = new ByteBuffer2();
					nd.AppendAll(data);
					long next = trimPos + trimLen;
					NodeList2.Node cur;
					// For example, with segments at 10 (5 bytes) and 20, 12 bytes at 0 add 3 bytes
					// from offset 2 of the first segment, reach 15, and stop at the gap before 20.
					for (cur = segments.GetFirst(); cur != null; cur = cur.Next)
					{
						Segment seg = (Segment) cur.Value;
						if (next < seg.offset)
						{
							break;
						}
						if (next >= seg.offset && next < seg.GetEnd())
						{
							int o = (int)(next - seg.offset);
							nd.AppendRange(seg.payload, o, seg.payload.Length);
							next = seg.GetEnd();
						}
					}
					if (cur != null)
					{
						segments.RemoveFrom(cur);
					}
					else
					{
						segments.Clear();
					}
					nextOffset = next;
					assembled = nd.ToArray();
					return Appended;
				}
			}
			else
			{
				Segment seg = new Segment(trimPos, data);
				segments.Insert(trimPos, seg);
				return Buffered;
			}
		}

		public void Reset()
		{
			nextOffset = 0;
			segments.Clear();
			assembled = null;
		}

		private SegmentList segments = new SegmentList();

		private class Segment
		{
			public long offset;
			public byte[] payload;

			public Segment(long pos, byte[] data)
			{
				offset = pos;
				payload = data;
			}

			public long GetEnd()
			{
				return offset + (payload == null ? 0 : payload.Length);
			}
		}
	}
}
