/*
 * Holds two integer constants naming the bit values zero and one.
 */
namespace PdfSigning
{
	internal class BitConstants
	{
		internal const int ZeroBit = 0;
		internal const int OneBit = 1;
		public BitConstants()
		{
		}
	}
}
