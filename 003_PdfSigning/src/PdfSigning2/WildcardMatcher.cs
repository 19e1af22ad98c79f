/*
 * Matches text against a glob-style pattern. Every public entry point ends in MatchWildcardFrom,
 * which is case-sensitive unless MatchWildcardIgnoreCase passes true. It walks the text index b
 * and the pattern index d together, and recurses only at '*', where it tries the rest of the
 * pattern at each later text position.
 */
using System;
using System.Globalization;

namespace PdfSigning2
{
	internal class WildcardMatcher
	{
		public static bool MatchWildcard(string a, string b)
		{
			return MatchWildcardAt(a.ToCharArray(), 0, b.ToCharArray(), 0);
		}
		
		public static bool MatchWildcardIgnoreCase(string a, string b, bool c)
		{
			return MatchWildcardFrom(a.ToCharArray(), 0, b.ToCharArray(), 0, c);
		}
		
		public static bool MatchWildcardChars(char[] a, char[] b)
		{
			return MatchWildcardAt(a, 0, b, 0);
		}
		
		public static bool MatchWildcardAt(char[] a, int b, char[] c, int d)
		{
			return MatchWildcardFrom(a, b, c, d, false);
		}
		
		/// <summary>
		/// True when c lies between a and b inclusive, whichever of the two is larger.
		/// </summary>
		private static bool InRange(char a, char b, char c)
		{
			return (a <= c && b >= c) || (a >= c && b <= c);
		}
		
		/// <summary>
		/// Matches text a from b against pattern c from d. '*' matches any run, '?' one character,
		/// and [..] a set or range given in either order (z-a works like a-z). A backslash makes
		/// the next pattern character literal. e makes the comparisons case-insensitive.
		/// </summary>
		public static bool MatchWildcardFrom(char[] a, int b, char[] c, int d, bool e)
		{
			while (true)
			{
				// An exhausted pattern matches only if the text is exhausted too.
				if (c.Length == d)
				{
					if (a.Length != b)
					{
						return false;
					}
					return true;
				}
				// Once the text is used up, only '*' can still match, since it can match nothing.
				if (a.Length == b && c[d] != '*')
				{
					return false;
				}
				if (c[d] == '*')
				{
					d++;
					// A trailing '*' accepts whatever text remains, including none.
					if (c.Length == d)
					{
						return true;
					}
					// For "*.pdf" against "a.pdf", the rest ".pdf" fails at b=0 and then matches
					// at b=1.
					while (!MatchWildcardFrom(a, b, c, d, e))
					{
						if (a.Length == b)
						{
							return false;
						}
						b++;
					}
					return true;
				}
				if (c[d] == '?')
				{
					d++;
					b++;
				}
				else if (c[d] == '[')
				{
					d++;
					while (true)
					{
						// Reaching ']' or the end of the pattern without a hit means the character
						// is not in the set.
						if (c.Length == d || c[d] == ']')
						{
							return false;
						}
						if (c[d] == a[b] ||
							(e && char.ToUpper(c[d], CultureInfo.InvariantCulture) == char.ToUpper(a[b], CultureInfo.InvariantCulture)))
						{
							break;
						}
						// In a range like a-z, c[d] and c[d+2] are the bounds; a miss skips both,
						// and the d++ below skips the '-'.
						if (d + 1 < c.Length && c[d + 1] == '-')
						{
							if (c.Length <= d + 2)
							{
								return false;
							}
							char c2 = c[d + 2];
							if (InRange(c[d], c2, a[b]) ||
								(e && (InRange(c[d], c2, char.ToUpper(a[b], CultureInfo.InvariantCulture)) ||
									   InRange(c[d], c2, char.ToLower(a[b], CultureInfo.InvariantCulture)))))
							{
								break;
							}
							d += 2;
						}
						d++;
					}
					// After a hit, this moves to the closing ']'. If there is none, d ends at the
					// pattern length, so the pattern counts as finished.
					while (c.Length == d || c[d] != ']')
					{
						if (c.Length == d)
						{
							d--;
							break;
						}
						d++;
					}
					d++;
					b++;
				}
				else
				{
					// A backslash makes the next character literal; a lone trailing backslash
					// fails the match.
					if (c[d] == '\\')
					{
						d++;
						if (c.Length == d)
						{
							return false;
						}
					}
					char c2 = c[d];
					char c3 = a[b];
					if (e)
					{
						c2 = char.ToUpper(c2, CultureInfo.InvariantCulture);
						c3 = char.ToUpper(c3, CultureInfo.InvariantCulture);
					}
					if (c2 != c3)
					{
						return false;
					}
					d++;
					b++;
				}
			}
		}
	}
}
