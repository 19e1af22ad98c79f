/*
 * Holds an ordered list of strings whose reads never fail on a bad index: GetAt turns an
 * out-of-range index or a null entry into an empty string, and the parsing, length and printing
 * helpers all read through it. Integers are stored as their decimal text, and every mutator that
 * returns an int returns 0.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning {
	internal class StringList2 {
		private ObjectList items = new ObjectList();

		public string GetAt(int index) {
			if (index < 0 || index >= items.Count) {
				return "";
			}

			if (items[index] == null) {
				return "";
			}

			return items[index].ToString();
		}

		public int AddInt(int value) {
			items.Add(value.ToString());
			return 0;
		}

		public int Add(string value) {
			items.Add(value);
			return 0;
		}

		public int AddSubstring(string text, int length) {
			// The end index is capped at the text length so it never points past the string.
			if (length > text.Length) {
				length = text.Length;
			}

			items.Add(StringUtil.SubstringRange(text, 0, length));
			return 0;
		}

		/// <summary>
		/// Replaces the last entry with its text followed by the given text; removing then
		/// re-adding keeps the combined string in last place.
		/// </summary>
		public int AppendToLast(string text) {
			int last = items.Count - 1;
			String combined = (String) items[last] + text;
			items.RemoveAt(last);
			items.Add(combined);
			return 0;
		}

		public int AddFormat(string format, params object[] args) {
			Add(TextBuilder.Format(format, args));
			return 0;
		}

		public int RemoveItem(int index) {
			items.SetSize(index);
			return 0;
		}

		public int InsertAt(int index, string value) {
			items.SetAt(value, index);
			return 0;
		}

		public int InsertFrom(int index, TextBuilder builder) {
			return InsertAt(index, builder.GetText());
		}

		public int InsertInt(int index, int value) {
			items.SetAt(value.ToString(), index);
			return 0;
		}

		public int ItemCount() {
			return items.Count;
		}

		/// <summary>
		/// Swaps in a new list instead of emptying the old one.
		/// </summary>
		public void Clear() {
			items = new ObjectList();
		}

		/// <summary>
		/// Any parse failure yields 0, including the empty string GetAt gives for a missing index:
		/// "12" gives 12, while "x" or an index past the end gives 0.
		/// </summary>
		public int ParseIntAt(int index) {
			int result;

			try {
				result = Int32.Parse(GetAt(index));
			}
			catch (Exception) {
				return 0;
			}

			return result;
		}

		public int LengthAt(int index) {
			return GetAt(index).Length;
		}

		/// <summary>
		/// Joins entries with commas inside brackets, nulls as empty: entries "a", null, "b" give
		/// "[a,,b]", and an empty list gives "[]".
		/// </summary>
		public string ToString13() { 
			var builder = new StringBuilder("[");

			if (items.Count > 0) {
				builder.Append(GetAt(0));

				for (var i = 1; i < items.Count; i++) {
					builder.Append(",");
					builder.Append(GetAt(i));
				}
			}

			builder.Append("]");

			return builder.ToString();
		}

		public int RemoveLast() {
			if (ItemCount() > 0) {
				return RemoveItem(ItemCount() - 1);
			}

			return 0;
		}

		public int IndexOfItem(string value) {
			return items.IndexOf(value);
		}

		public int IndexOfFrom(string value, int startIndex) {
			return items.IndexOf(value, startIndex);
		}

		/// <summary>
		/// An out-of-range index is ignored rather than reported.
		/// </summary>
		public int RemoveIfValid(int index) {
			if (index >= 0 && index < items.Count) {
				items.RemoveAt(index);
			}
			return 0;
		}

		public string[] ToArray() {
			return (string[]) items.ToArray(typeof (string));
		}
	}
}
