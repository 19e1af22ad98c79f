/*
 * Matches a whole string against a glob-style mask: '*' matches any run including none, '?' any
 * one character, '[...]' one character from a set with a-z style ranges, and a backslash makes the
 * next mask character literal. The matcher walks both arrays with two indices and recurses only at
 * '*', trying the rest of the mask at each later text position. Case folding uses invariant upper
 * case and is off unless IsMatchWithCase asks for it.
 */
using System;
using System.Globalization;

namespace PdfSigning {
	internal class WildcardMatch {
		public static bool IsMatch(string text, string mask) {
			return MatchFrom(text.ToCharArray(), 0, mask.ToCharArray(), 0);
		}

		public static bool IsMatchWithCase(string text, string mask, bool ignoreCase) {
			return MatchAt(text.ToCharArray(), 0, mask.ToCharArray(), 0, ignoreCase);
		}

		public static bool IsMatchChars(char[] text, char[] mask) {
			return MatchFrom(text, 0, mask, 0);
		}
		
		public static bool MatchFrom(char[] text, int textPos, char[] mask, int maskPos) {
			return MatchAt(text, textPos, mask, maskPos, false);
		}

		private static bool InRange(char start, char end, char c) {
			// Accepts the bounds in either order, so [z-a] matches the same characters as [a-z].
			return (start <= c && end >= c) || (start >= c && end <= c);
		}

		public static bool MatchAt(char[] text, int textPos, char[] mask, int maskPos, bool ignoreCase) {
		  while (true) {
			if (mask.Length == maskPos) {
			  if (text.Length != textPos) {
				return false;
			  } else {
				return true;
			  }
			}

			// Once the text runs out only '*' can still match, as an empty run: "ab" matches "ab*"
			// but not "ab?".
			if (text.Length == textPos && mask[maskPos] != '*') {
			  return false;
			}
			// A trailing '*' matches whatever is left; otherwise the rest of the mask is tried at
			// each later position: "abc" against "*c" tries "abc", "bc", then matches at "c".
			if (mask[maskPos] == '*') {
			  maskPos++;
			  if (mask.Length == maskPos) {
				return true;
			  }
			  while (true) {
				if (MatchAt(text, textPos, mask, maskPos, ignoreCase)) {
				  return true;
				}
				if (text.Length == textPos) {
				  return false;
				}
				textPos++;
			  }
			}
			if (mask[maskPos] == '?') {
			  maskPos++;
			  textPos++;
			} else if (mask[maskPos] == '[') {
			  /* This is the part that matches a character range */
			  maskPos++;
			  // Walks the set until an entry matches the current character; reaching ']' or the
			  // mask end first means no match. There is no negation syntax, so '!' or '^' are
			  // plain members.
			  while (true) {
				if (mask.Length == maskPos || mask[maskPos] == ']') {
				  return false;
				}
				// single char check
				if (mask[maskPos] == text[textPos] ||
					(ignoreCase && Char.ToUpper(mask[maskPos], CultureInfo.InvariantCulture) == Char.ToUpper(text[textPos], CultureInfo.InvariantCulture))) {
				  break;
				}
				/* A "-" names a range if it is neither first or last in
				   the range spec */
				if (maskPos + 1 < mask.Length && mask[maskPos + 1] == '-') {
				  if (mask.Length <= maskPos + 2) {
					return false;
				  }
				  // With ignoreCase the text character is tested in both cases, since the range
				  // bounds themselves are not folded.
				  char start = mask[maskPos];
				  char end = mask[maskPos + 2];
				  if (InRange(start, end, text[textPos]) ||
					  (ignoreCase && (InRange(start, end, Char.ToUpper(text[textPos], CultureInfo.InvariantCulture)) ||
									  InRange(start, end, Char.ToLower(text[textPos], CultureInfo.InvariantCulture))))) {
					break;
				  }
				  maskPos += 2;
				}
				maskPos++;
			  }

			  //Exit for loop at ']' or out of bounds, jump for found chars
			  while (mask.Length == maskPos || mask[maskPos] != ']') {
				// If no ']' follows, the index stops on the last mask character so the step past
				// ']' below leaves the mask fully consumed: text "a" matches mask "[ab".
				if (mask.Length == maskPos) {
				  maskPos--;
				  break;
				}
				maskPos++;
			  }
			  // always advance to pass first indexof ']'
			  maskPos++;
			  textPos++;
			} else {
			  if (mask[maskPos] == '\\') {
				/* Change the meaning of the next character. */
				maskPos++;
				// A backslash at the end of the mask has nothing to escape and fails the match.
				if (mask.Length == maskPos) {
				  return false;
				}
			  }

			  char charCurMask = mask[maskPos];
			  char charCurInput = text[textPos];
			  if (ignoreCase) {
				// make caseless
				charCurMask = Char.ToUpper(charCurMask, CultureInfo.InvariantCulture);
				charCurInput = Char.ToUpper(charCurInput, CultureInfo.InvariantCulture);
			  }
			  if (charCurMask != charCurInput) {
				return false;
			  }
			  maskPos++;
			  textPos++;
			}
		  }
		}
	}
}
