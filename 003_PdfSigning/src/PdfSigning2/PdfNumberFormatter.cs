/*
 * Appends fixed-width fields to the inherited ByteBuffer. PadRight writes the text and then the
 * fill; PadLeft writes the fill first. Both limit the character count passed to AppendString to
 * the width. For example, PadLeft(7, 3, '0') appends "007".
 */
namespace PdfSigning2
{
	internal class PdfNumberFormatter : ByteBuffer
	{
		public int PadRight(string a, int b)
		{
			return PadRight(a, b, ' ');
		}
		
		public int PadRight(string a, int b, char c)
		{
			int i = GetLength(a);
			if (i > b)
			{
				i = b;
			}
			AppendString(a, i);
			for (; i < b; i++)
			{
				AppendChar(c);
			}
			return 0;
		}
		
		public int PadLeft(int a, int b, char c)
		{
			return PadLeft(a.ToString() + "", b, c);
		}
		
		public int PadLeft(string a, int b)
		{
			return PadLeft(a, b, ' ');
		}
		
		public int PadLeft(string a, int b, char c)
		{
			int i = GetLength(a);
			if (i > b)
			{
				i = b;
			}
			while (b > i)
			{
				AppendChar(c);
				b--;
			}
			return AppendString(a, i);
		}
		
		public int GetLength(string a)
		{
			return a.Length;
		}
	}
}
