/*
 * Splits a string into tokens separated by any character of a delimiter set, and also serves them
 * through the ElementEnumeration interface. currentPosition marks where the next scan starts.
 * HasMoreTokens stores the start of the next token in newPosition, and a following NextToken
 * reuses it unless NextTokenWithDelimiters has changed the set in between. Options control
 * quoting, trimming, and whether empty tokens between adjacent delimiters are returned.
 */
using System;

namespace PdfSigning2
{
	internal class LineReader : App.CertificateStorage.ElementEnumeration
	{
		public bool GetSkipEmptyTokens()
		{
			return skipEmptyTokens;
		}
		
		public void SetSkipEmptyTokens(bool a)
		{
			skipEmptyTokens = a;
		}
		
		private bool skipEmptyTokens = true;
		
		internal LineReader()
		{
			ResetState();
		}
		
		public void ResetState()
		{
			text = "";
			currentPosition = 0;
			// -1 means no look-ahead position is cached.
			newPosition = -1;
			delimitersChanged = false;
			maxPosition = 0;
			delimiters = " \t\n\r\f";
			returnDelimiters = false;
			skipEmptyTokens = true;
			quotesEnabled = false;
		}
		
		public void SetText(string a)
		{
			text = a;
			maxPosition = text.Length;
			SetMaxDelimiterChar();
		}
		
		public void SetTextWithLength(string a, int b)
		{
			text = a;
		}
		
		public void SetTextWithDelimiters(string a, int b, string c)
		{
			SetTextAndDelimiters(a, c);
		}
		
		public void SetTextWithByteDelimiters(string a, int b, byte[] c)
		{
			SetTextAndDelimiters(a, StringHelper.BytesToString(c));
		}
		
		public void SetTextWithBytes(string a, byte[] b)
		{
			SetTextAndDelimiters(a, StringHelper.BytesToString(b));
		}
		
		public void SetTextAndDelimiters(string a, string b)
		{
			currentPosition = 0;
			newPosition = -1;
			delimitersChanged = false;
			text = a;
			maxPosition = text.Length;
			delimiters = b;
			returnDelimiters = false;
			SetMaxDelimiterChar();
		}
		
		public string ReadNextToken()
		{
			return NextToken();
		}
		
		public string ReadTokenWithDelimiters(string a)
		{
			return NextTokenWithDelimiters(a);
		}
		
		public string ReadTokenWithByteDelimiters(byte[] a)
		{
			return NextTokenWithDelimiters(StringHelper.BytesToString(a));
		}
		
		/// <summary>
		/// For the default set " \t\n\r\f" the highest character is the space, so any character
		/// above it can be rejected as a delimiter without searching the set.
		/// </summary>
		private void SetMaxDelimiterChar()
		{
			if (delimiters == null)
			{
				maxDelimiterChar = '\0';
				return;
			}
			char c = '\0';
			for (int i = 0; i < delimiters.Length; i++)
			{
				char c2 = delimiters[i];
				if (c < c2)
				{
					c = c2;
				}
			}
			maxDelimiterChar = c;
		}
		
		internal LineReader(string a, string b, bool c)
		{
			currentPosition = 0;
			newPosition = -1;
			delimitersChanged = false;
			text = a;
			maxPosition = a.Length;
			delimiters = b;
			returnDelimiters = c;
			SetMaxDelimiterChar();
			skipEmptyTokens = true;
			quotesEnabled = false;
		}
		
		internal LineReader(string a, string b) : this(a, b, false)
		{
		}
		
		internal LineReader(string a) : this(a, " \t\n\r\f", false)
		{
		}
		
		/// <summary>
		/// If empty tokens are kept, nothing is skipped, so every delimiter ends exactly one token;
		/// if returnDelimiters is set, delimiters are also left in place so they come back as
		/// tokens.
		/// </summary>
		private int SkipDelimiters(int a)
		{
			if (delimiters == null)
			{
				delimiters = "";
			}
			int num = a;
			if (!skipEmptyTokens)
			{
				return num;
			}
			while (!returnDelimiters && num < maxPosition)
			{
				char c = text[num];
				if (c > maxDelimiterChar || delimiters.IndexOf(c) < 0)
				{
					break;
				}
				num++;
			}
			return num;
		}
		
		/// <summary>
		/// Starts on the opening quote and returns the index just past the matching quote. A
		/// backslash skips the next character, and an unterminated quote returns at least
		/// maxPosition.
		/// </summary>
		private int SkipQuoted(int a)
		{
			char c = text[a];
			a++;
			for (; a < maxPosition; a++)
			{
				char c2 = text[a];
				if (c2 == '\\')
				{
					a++;
				}
				else if (c2 == c)
				{
					a++;
					break;
				}
			}
			return a;
		}
		
		private int ScanToken(int a)
		{
			int i;
			for (i = a; i < maxPosition; i++)
			{
				char c = text[i];
				if (quotesEnabled && (c == '"' || c == '\''))
				{
					i = SkipQuoted(i);
					if (i >= maxPosition)
					{
						break;
					}
					// This offsets the loop's increment, so scanning resumes at the character
					// after the closing quote.
					i--;
					continue;
				}
				if (c <= maxDelimiterChar && delimiters.IndexOf(c) >= 0)
				{
					break;
				}
			}
			// With returnDelimiters, a delimiter at the token start becomes a one-character token
			// instead of an empty one.
			if (returnDelimiters && a == i)
			{
				char c2 = text[i];
				if (c2 <= maxDelimiterChar && delimiters.IndexOf(c2) >= 0)
				{
					i++;
				}
			}
			return i;
		}
		
		public bool HasMoreTokens()
		{
			newPosition = SkipDelimiters(currentPosition);
			return newPosition < maxPosition;
		}
		
		public string NextToken()
		{
			// The cached position is valid only if HasMoreTokens ran last and the delimiters have
			// not changed since.
			currentPosition = ((newPosition >= 0 && !delimitersChanged) ? newPosition : SkipDelimiters(currentPosition));
			delimitersChanged = false;
			newPosition = -1;
			if (currentPosition >= maxPosition)
			{
				// Past the end this returns "" rather than throwing, so only HasMoreTokens can
				// tell the end apart from an empty token.
				return "";
			}
			int num = currentPosition;
			currentPosition = ScanToken(currentPosition);
			// currentPosition steps over the single delimiter that ends the token, and that
			// delimiter is left out of the result; with "," as the delimiter, "a,,b" yields "a",
			// "" and "b".
			if (!skipEmptyTokens)
			{
				currentPosition++;
				return Trimmed(StringHelper.Substring(text, num, currentPosition - 1));
			}
			return Trimmed(StringHelper.Substring(text, num, currentPosition));
		}

		/// <summary>
		/// With SetTrim(true) each token is returned without leading and trailing whitespace.
		/// </summary>
		public void SetTrim(bool a)
		{
			trimTokens = a;
		}

		private string Trimmed(string a)
		{
			return trimTokens ? a.Trim() : a;
		}
		
		public string NextTokenWithDelimiters(string a)
		{
			// The new set stays in force for later calls. Setting the flag makes NextToken rescan
			// instead of reusing a position found with the old set.
			delimiters = a;
			delimitersChanged = true;
			SetMaxDelimiterChar();
			return NextToken();
		}
		
		public override bool HasMoreElements()
		{
			return HasMoreTokens();
		}
		
		public override object NextElement()
		{
			return NextToken();
		}
		
		/// <summary>
		/// Counts the tokens without moving currentPosition. When empty tokens are kept, a trailing
		/// delimiter adds one final empty token, so "a,b," counts 3.
		/// </summary>
		public int CountTokens()
		{
			if (currentPosition >= maxPosition)
			{
				return 0;
			}
			int num = 0;
			int i = currentPosition;
			while (i < maxPosition)
			{
				int num2 = ScanTokenEnd(i);
				if (num2 > i || (num2 == i && !skipEmptyTokens))
				{
					num++;
				}
				i = SkipDelimiter(num2);
				if (i == maxPosition && i > num2 && !skipEmptyTokens)
				{
					num++;
				}
			}
			return num;
		}
		
		public void SetQuotesEnabled(bool a)
		{
			quotesEnabled = a;
		}
		
		/// <summary>
		/// When empty tokens are kept, this steps over at most one delimiter.
		/// </summary>
		private int SkipDelimiter(int a)
		{
			if (delimiters == null)
			{
				delimiters = "";
			}
			int i = a;
			while (i < maxPosition)
			{
				char c = text[i];
				if (c > maxDelimiterChar || delimiters.IndexOf(c) < 0)
				{
					break;
				}
				i++;
				if (!skipEmptyTokens)
				{
					break;
				}
			}
			return i;
		}
		
		/// <summary>
		/// Works like ScanToken but never takes a delimiter as a one-character token.
		/// </summary>
		private int ScanTokenEnd(int a)
		{
			int i;
			for (i = a; i < maxPosition; i++)
			{
				char c = text[i];
				if (quotesEnabled && (c == '"' || c == '\''))
				{
					i = SkipQuoted(i);
					if (i >= maxPosition)
					{
						break;
					}
					i--;
					continue;
				}
				if (c <= maxDelimiterChar && delimiters.IndexOf(c) >= 0)
				{
					break;
				}
			}
			return i;
		}
		
		private int currentPosition;
		
		private int newPosition;
		
		private int maxPosition;
		
		private string text;
		
		private string delimiters;
		
		private bool returnDelimiters;
		
		private bool delimitersChanged;
		
		private bool quotesEnabled;

		/// <summary>
		/// False unless SetTrim is called, so tokens keep their spaces by default.
		/// </summary>
		private bool trimTokens;
		
		private char maxDelimiterChar;
	}
}
