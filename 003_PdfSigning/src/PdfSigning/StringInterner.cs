/*
 * Maps a StringBuilder segment to one shared string per distinct content, using a chained hash
 * table whose bucket count is a power of two; Intern hashes the segment, reuses a matching entry
 * or adds one, and the table doubles as entries grow.
 */
using System;
using System.Text;

namespace PdfSigning
{
	internal class StringInterner
	{
		private InternEntry[] entries;

		private int count;

		private int mask;

		private int seed;

		internal class InternEntry
		{
			public string Value;

			public int HashCode;

			public InternEntry Next;

			public InternEntry(string value, int hashCode, InternEntry next)
			{
				this.Value = value;
				this.HashCode = hashCode;
				this.Next = next;
			}
		}

		public StringInterner()
		{
			this.mask = 31;
			this.entries = new InternEntry[this.mask + 1];
			// Seeding with the tick count makes hash values differ between instances.
			this.seed = Environment.TickCount;
		}

		public string Intern(StringBuilder buffer, int start, int end)
		{
			int num = end - start;
			if (num <= 0)
				return "";
			int num2 = this.seed + num;
			num2 += (int)((int)buffer[start] ^ (int)((uint)num2 << 7));
			for (int i = start + 1; i < end; i++)
				num2 += (int)((int)buffer[i] ^ (int)((uint)num2 << 7));

			// Folds high bits into the low bits that mask selects; the result may be negative, but
			// & mask still gives an index in range.
			num2 -= num2 >> 17;
			num2 -= num2 >> 11;
			num2 -= num2 >> 5;

			for (InternEntry entry = this.entries[num2 & this.mask];
				entry != null;
				entry = entry.Next)
				if (entry.HashCode == num2 &&
					StringInterner.SegmentEquals(entry.Value, buffer, start, end))
					return entry.Value;

			return this.AddEntry(buffer.ToString(start, num), num2);
		}

		private string AddEntry(string value, int hashCode)
		{
			int num = hashCode & this.mask;
			this.entries[num] = new InternEntry(value, hashCode, this.entries[num]);
			// The post-increment compares the old count: with mask 31, the 32nd entry doubles the
			// table to 64 buckets.
			if (this.count++ == this.mask)
				this.Rehash();
			return value;
		}

		private void Rehash()
		{
			int num = (this.mask << 1) + 1;
			InternEntry[] newEntries = new InternEntry[num + 1];
			InternEntry[] oldEntries = this.entries;
			foreach (InternEntry head in oldEntries)
			{
				InternEntry entry = head;
				while (entry != null)
				{
					int num2 = entry.HashCode & num;
					InternEntry next = entry.Next;
					entry.Next = newEntries[num2];
					newEntries[num2] = entry;
					entry = next;
				}
			}

			this.entries = newEntries;
			this.mask = num;
		}

		public static bool SegmentEquals(string value, StringBuilder buffer,
			int start, int end)
		{
			int num = end - start;
			// end is exclusive, so the segment length must equal the string's length first.
			if (num != value.Length)
				return false;
			for (int i = 0; i < num; i++)
				if ((char)value[i] != (char)buffer[start + i])
					return false;
			return true;
		}
	}
}
