/*
 * A closed span of packet numbers from Start to End, linked to its neighbouring spans; Length
 * counts both ends, so a single number gives 1.
 */
namespace PdfSigning
{
	internal class PacketNumberRange
	{
		public PacketNumberRange Previous;
		public PacketNumberRange Next;
		public long Start = -1L;
		public long End = -1L;

		public PacketNumberRange(long start)
		{
			this.Start = start;
			End = start;
		}

		public PacketNumberRange(long start, long end)
		{
			this.Start = start;
			End = end;
		}

		public long Length()
		{
			return End - Start + 1;
		}
	}
}
