/*
 * Parses parameter text such as `a=1; b="x;y"` into a list of name/value pairs and finds values by
 * exact ordinal name. ParseWithDelimiter scans the characters with a two-state machine and trims
 * and unquotes each value. If any name ends in '*' or contains "*0", MergeExtendedParts groups the
 * pieces by the text before '*' and sorts them by name. It then joins their values and
 * percent-decodes the result in the charset written before the first single quote.
 */
using System;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class NameValuePair
	{
		private string _name = ""; // name
	    private string _value = ""; // value

		public NameValuePair(string name, string value)
		{
			_name = name;
			_value = value;
		}

		public void SetName(string name)
		{
			_name = name;
		}

		public string GetName()
		{
			return _name;
		}

		public void SetValue(string value)
		{
			_value = value;
		}

		public string GetValue()
		{
			return _value;
		}

		public bool MatchesName(string name)
		{
			return StringHelper.EqualsOrdinal(name, _name);
		}

		public override string ToString()
		{
			return _name + "=\"" + _value + "\"";
		}

		private const int StateName = 0;
		private const int StateValue = 1;

		/// <summary>
		/// Trims whitespace at both ends, then strips at most one leading and one trailing double
		/// quote, so ` "ab" ` becomes `ab`. All-whitespace input gives an empty string because end
		/// never drops below start.
		/// </summary>
		private static string ExtractSegment(char[] chars, int start, int end, bool trim, bool unquote)
		{
			if (trim)
			{
				while (start < chars.Length && char.IsWhiteSpace(chars[start]))
				{
					start++;
				}
				while (end > start && char.IsWhiteSpace(chars[end - 1]))
				{
					end--;
				}
			}
			if (unquote)
			{
				if (start < end && chars[start] == '"')
				{
					start++;
				}
				if (start < end && chars[end - 1] == '"')
				{
					end--;
				}
			}
			return new string(chars, start, end - start);
		}

		public static ObjectList Parse(string text)
		{
			return ParseWithDelimiter(text, ';');
		}

		public static ObjectList ParseWithDelimiter(string text, char delimiter)
		{
			string value = "";
			string name = "";
			ObjectList list = new ObjectList();
			int state = StateName;
			int start = 0;
			int index = 0;
			bool extended = false;
			bool inQuotes = false;
			char[] chars = new char[0];
			if (text != null && text.Length > 0)
			{
				chars = text.ToCharArray();
			}
			for (start = index = 0; index < chars.Length; index++)
			{
				char ch = chars[index];
				switch (state)
				{
				case StateName:
					// In the name state a ';' restarts the name even when another delimiter is in
					// use, so a bare token is dropped: "flag; a=1" yields only a=1.
					if (ch == ';')
					{
						start = index + 1;
					}
					else if (ch == '=')
					{
						name = ExtractSegment(chars, start, index, true, false);
						start = index + 1;
						state = StateValue;
						// Any single starred or "*0" name switches the whole list to the merge
						// pass.
						if (name.EndsWith("*", StringComparison.OrdinalIgnoreCase) || name.Contains("*0"))
						{
							extended = true;
						}
					}
					break;
				case StateValue:
					// Toggling on each quote keeps delimiters inside quotes, so b="x;y" yields x;y
					// rather than splitting it.
					if (ch == '"')
					{
						inQuotes = !inQuotes;
					}
					else if (ch == delimiter && !inQuotes)
					{
						value = ExtractSegment(chars, start, index, true, true);
						list.Add(new NameValuePair(name, value));
						start = index + 1;
						state = StateName;
					}
					break;
				default:
					continue;
				}
			}
			// After the loop, index equals chars.Length, so a final value with no closing
			// delimiter is still added. A text that ends in the name state, as in "a=1;c", drops
			// its tail.
			if (state == StateValue)
			{
				value = ExtractSegment(chars, start, index, true, true);
				list.Add(new NameValuePair(name, value));
			}
			if (extended)
			{
				list = MergeExtendedParts(list);
			}
			return list;
		}

		/// <summary>
		/// Pairs without '*' pass through unchanged. For each starred pair, every pair with the
		/// same base name is moved out of the input, and the decrement of i and count keeps the
		/// scan on the element that shifts into slot i. The output follows the order of first
		/// appearance.
		/// </summary>
		private static ObjectList MergeExtendedParts(ObjectList pairs)
		{
			ObjectList result = new ObjectList();
			while (pairs.Count > 0)
			{
				NameValuePair first = (NameValuePair)pairs[0];
				if (!first._name.Contains("*"))
				{
					result.Add(first);
					pairs.RemoveAt(0);
					continue;
				}
				string baseName = GetBaseName(first._name);
				ObjectList parts = new ObjectList();
				int count = pairs.Count;
				for (int i = 0; i < count; i++)
				{
					string partName = ((NameValuePair)pairs[i])._name;
					if (baseName.Equals(GetBaseName(partName)))
					{
						parts.Add(pairs[i]);
						pairs.RemoveAt(i);
						count--;
						i--;
					}
				}
				SortByName(parts);
				result.Add(new NameValuePair(baseName, DecodeExtendedValue(parts)));
			}
			return result;
		}

		private static string GetBaseName(string name)
		{
			int num = name.IndexOf('*');
			// A name that starts with '*' gives index 0 and is returned whole.
			if (num > 0)
			{
				name = StringHelper.SubstringBetween(name, 0, num);
			}
			return name;
		}

		private static void SortByName(ObjectList pairs)
		{
			int num = 0;
			while (num < pairs.Count - 1)
			{
				int num2 = num + 1;
				while (num2 < pairs.Count)
				{
					string name = ((NameValuePair)pairs[num]).GetName();
					string otherName = ((NameValuePair)pairs[num2]).GetName();
					// Swaps out-of-order pairs in place, comparing ordinally and ignoring case.
					if (string.Compare(name, otherName, StringComparison.OrdinalIgnoreCase) > 0)
					{
						object value = pairs[num];
						pairs.SetItem(pairs[num2], num);
						pairs.SetItem(value, num2);
					}
					num2++;
				}
				num++;
			}
		}

		private static string DecodeExtendedValue(ObjectList parts)
		{
			string joined = "";
			string charset;
			for (int i = 0; i < parts.Count; i++)
			{
				joined += ((NameValuePair)parts[i]).GetValue();
			}
			charset = "";
			int first = joined.IndexOf('\'', 0);
			int second = joined.IndexOf('\'', first + 1);
			// A charset prefix is taken only if the first quote is past position 0. For
			// "utf-8''a%20b", charset becomes utf-8 and the rest a%20b.
			if (first > 0 && second > first)
			{
				charset = StringHelper.SubstringBetween(joined, 0, first);
				StringHelper.SubstringBetween(joined, first + 1, second);
				joined = StringHelper.RestFrom(joined, second + 1);
			}
			byte[] bytes = StringHelper.GetBytes(joined);
			ByteBuffer2 buffer = new ByteBuffer2();
			buffer.UseCharset(charset);
			int pos = 0;
			while (pos < bytes.Length)
			{
				byte ch = bytes[pos++];
				// Byte 37 is '%'. The next two bytes are read as one hex byte and skipped, so
				// a%20b decodes to "a b".
				if (ch == 37)
				{
					ch = CopyContext.ReadHexByte(bytes, pos);
					pos += 2;
				}
				buffer.AppendByte(ch);
			}
			return buffer.ToText();
		}

		public static bool ContainsName(ObjectList pairs, string name)
		{
			for (int i = 0; i < pairs.Count; i++)
			{
				if (((NameValuePair)pairs[i]).MatchesName(name))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first match, or "" when there is none, so a missing name and an empty value
		/// look the same.
		/// </summary>
		public static string GetValueByName(ObjectList pairs, string name)
		{
			for (int i = 0; i < pairs.Count; i++)
			{
				NameValuePair pair = (NameValuePair)pairs[i];
				if (pair.MatchesName(name))
				{
					return pair.GetValue();
				}
			}
			return "";
		}
	}
}
