/*
 * Keeps an ordered list of strings, with numbers stored as their decimal text, and reads them back
 * by index. Reads through GetString are lenient: an out-of-range index or a null entry yields an
 * empty string, and GetInt reports any parse failure as 0. RemoveItemAt and the insert methods
 * pass their indexes straight to the underlying list without a range check. The mutators return
 * the constant 0 as their status.
 */
using System;

namespace PdfSigning2
{
	internal class ArgumentList
	{
		public string GetString(int a)
		{
			if (a < 0 || a >= items.Count)
			{
				return "";
			}
			if (items[a] == null)
			{
				return "";
			}
			// Appending "" turns the stored object into its string form.
			return items[a] + "";
		}
		
		public int AddNumber(int a)
		{
			items.Add(a + "");
			return 0;
		}
		
		public int AddText(string a)
		{
			items.Add(a);
			return 0;
		}
		
		public int AddPrefix(string a, int b)
		{
			if (b > a.Length)
			{
				b = a.Length;
			}
			items.Add(StringHelper.Substring(a, 0, b));
			return 0;
		}
		
		public int AppendToLast(string a)
		{
			int i = items.Count - 1;
			// The last entry is replaced by removing it and inserting the joined text at the same
			// index, so its position in the list stays the same.
			string text = (string) items[i] + a;
			items.RemoveElementAt(i);
			items.InsertElementAt(text, i);
			return 0;
		}
		
		public int AddFormat(string a, params object[] b)
		{
			AddText(TextBuilder.Format(a, b));
			return 0;
		}
		
		public int RemoveItemAt(int a)
		{
			items.RemoveElementAt(a);
			return 0;
		}
		
		public int InsertText(int a, string b)
		{
			items.InsertElementAt(b, a);
			return 0;
		}
		
		public int InsertValue(int a, TextBuilder b)
		{
			return InsertText(a, b.GetText());
		}
		
		public int InsertNumber(int a, int b)
		{
			items.InsertElementAt(b + "", a);
			return 0;
		}
		
		public int GetCount()
		{
			return items.Count;
		}
		
		public void Clear()
		{
			items.Clear();
		}
		
		public int GetInt(int a)
		{
			int num = 0;
			try
			{
				num = int.Parse(GetString(a));
			}
			catch (Exception)
			{
				// An empty string from an out-of-range index also fails to parse and lands here,
				// so a stored "0" and a missing entry both read as 0.
				return 0;
			}
			return num;
		}
		
		public int GetItemLength(int a)
		{
			return GetString(a).Length;
		}
		
		public int RemoveLast()
		{
			if (GetCount() > 0)
			{
				return RemoveItemAt(GetCount() - 1);
			}
			return 0;
		}
		
		public int IndexOfText(string a)
		{
			return items.IndexOf(a);
		}
		
		public int IndexOfTextFrom(string a, int b)
		{
			return items.IndexOf(a, b);
		}
		
		/// <summary>
		/// Unlike RemoveItemAt, an index outside the list is ignored.
		/// </summary>
		public int RemoveIfInRange(int a)
		{
			if (a >= 0 && a < items.Count)
			{
				items.RemoveAt(a);
			}
			return 0;
		}
		
		public string[] ToArray()
		{
			return (string[]) items.ToArray(typeof(string));
		}
		
		public string ToString44()
		{
			// Null entries print as empty, so the entries "a", null and "c" give "[a,,c]".
			string text = "[";
			if (items.Count > 0)
			{
				text += GetString(0);
				for (int i = 1; i < items.Count; i++)
				{
					text += ",";
					text += GetString(i);
				}
			}
			text += "]";
			return text;
		}
		
		private App.CertificateStorage.ObjectList items = new App.CertificateStorage.ObjectList();
	}
}
