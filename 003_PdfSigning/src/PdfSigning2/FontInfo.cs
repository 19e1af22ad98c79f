/*
 * Reads a font dictionary into lookup data for decoding, encoding and measuring text: the base
 * font name without its subset prefix, the encoding name, a ToUnicode map from source-code hex to
 * Unicode hex, and the widths table with its FirstChar/LastChar bounds. The constructor does all
 * parsing once; TextOperand then uses the map to decode and re-encode strings, and
 * PageContentProcessor uses CanEncode and MeasureWidth to measure text in a font known by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace PdfSigning2 {
internal class FontInfo{
	private PdfDictionary fontDictionary;

	private string baseFontName;
	private string encodingName;
	
	private int firstCharCode;
	private int lastCharCode;

	/// <summary>
	/// Keys are source-code hex text with two digits per byte, e.g. "01" or "0041"; values are
	/// uppercase Unicode hex. A later entry for the same key overwrites an earlier one.
	/// </summary>
	internal Dictionary<string, string> unicodeMap = new Dictionary<string, string>();
	private List<int> charWidths = new List<int>();
	
	internal FontInfo(PdfDictionary dictionary) {
		fontDictionary = dictionary;
		if (dictionary != null) {
			PdfObject baseFont = dictionary.GetValue("BaseFont");
			if (baseFont is PdfName) {
				baseFontName = ((PdfName)baseFont).GetName();
				// A subset tag ends with '+', e.g. "ABCDEF+MyFont" becomes "MyFont"; the index > 0
				// test leaves a name that starts with '+' untouched.
				int index = baseFontName.IndexOf('+');
				if (index > 0) {
					baseFontName = StringHelper.RestFrom(baseFontName, index + 1);
				}
			}
			
			encodingName = "";
			PdfObject encoding = dictionary.GetValue("Encoding");
			if (encoding is PdfName) {
				encodingName = ((PdfName)encoding).GetName();
			}
			
			PdfObject toUnicode = dictionary.GetValue("ToUnicode");
			if (toUnicode is PdfReference && ((PdfReference)toUnicode).ResolveTarget() != null) {
				toUnicode = ((PdfReference)toUnicode).ResolveTarget().GetValue();
			}
			if (toUnicode is PdfStream) {
				ByteBuffer data = new ByteBuffer();
				data.PutBytes(((PdfStream)toUnicode).GetDecodedData());
				string[] lines = StringHelper.SplitUntrimmed(data.ToText(), "\n");
				// The two flags track whether a line falls inside a bfchar or a bfrange block;
				// entries are parsed line by line, so each entry must sit on one line.
				bool inCharMap = false;
				bool inRangeMap = false;
				foreach (string line in lines) {
					if (line.Contains("beginbfchar")) {
						inCharMap = true;
					} else if (line.Trim().Equals("endbfchar")) {
						inCharMap = false;
					} else if (inCharMap) {
						// Example: "<01> <0041>" loses its spaces, "><" becomes a separator and
						// the angle brackets go, giving the tokens "01" and "0041".
						string[] tokens = StringHelper.SplitUntrimmed(line.Trim().Replace(" ", "").Replace("><", " ").Replace("<", "").Replace(">", "").ToUpper(CultureInfo.InvariantCulture), " ");
						if (tokens.Length == 2) {
							unicodeMap[tokens[0]] = tokens[1];
						}
					} else if (line.Contains("beginbfrange")) {
						inRangeMap = true;
					} else if (line.Trim().Equals("endbfrange")) {
						inRangeMap = false;
					} else if (inRangeMap) {
						// Example: "<01> <03> [<0041> <0042> <0043>]" becomes the tokens "01",
						// "03", "[0041", "0042", "0043]", and tokens[2] starting with "[" selects
						// the array form.
						string[] tokens = StringHelper.SplitUntrimmed(line.Trim().Replace(" ", "").Replace("><", " ").Replace(">[", " [").Replace("<", "").Replace(">", "").ToUpper(CultureInfo.InvariantCulture), " ");
						if (tokens.Length >= 3) {
							string srcCodeLoText = tokens[0];
							string srcCodeHiText = tokens[1];
							if (tokens[2].StartsWith("[", System.StringComparison.Ordinal)) {
								for (int i = 2; i < tokens.Length; i++) {
									string dstCodeText = tokens[i].Replace("[", "").Replace("]", "");
									if (dstCodeText.Length > 0) {
										// With the example above, i = 2..4 maps the codes 01, 02
										// and 03 to 0041, 0042 and 0043, keyed with as many bytes
										// as the low code.
										int srcCode = PdfHelper.ParseIntWithBase(srcCodeLoText, 16) + (i - 2);
										unicodeMap[StringHelper.ToPaddedHex(srcCode, srcCodeLoText.Length / 2, true)] = dstCodeText;
									}
								}
							} else {
								int srcCodeLo = PdfHelper.ParseIntWithBase(srcCodeLoText, 16);
								int srcCodeHi = PdfHelper.ParseIntWithBase(srcCodeHiText, 16);
								int codeBytes = srcCodeLoText.Length / 2;
								// a range stays within the code space of its code length, and
								// longer codes may only vary in their last byte
								int maxCode = codeBytes <= 2 ? (1 << (8 * codeBytes)) - 1 : (srcCodeLo | 0xFF);
								if (srcCodeHi > maxCode) {
									srcCodeHi = maxCode;
								}
								string dstCodeLo = tokens[2];
								// The loop counter is a long so that the comparison against the
								// upper limit cannot overflow. Destinations are the low value plus
								// the offset, for example <20> <22> <0041> gives 22 → "0043".
								for (long srcCode = srcCodeLo; srcCode <= srcCodeHi; srcCode++) {
									unicodeMap[StringHelper.ToPaddedHex((int)srcCode, codeBytes, true)] = string.Format("{0:X}", System.Convert.ToInt64(dstCodeLo, 16) + (srcCode - srcCodeLo)).ToUpper(CultureInfo.InvariantCulture).PadLeft(dstCodeLo.Length, '0');
								}
							}
						}
					}
				}
			}
			
			PdfObject firstChar = dictionary.GetValue("FirstChar");
			if (firstChar is PdfReal) {
				firstCharCode = ((PdfReal)firstChar).GetInt();
			}
			PdfObject lastChar = dictionary.GetValue("LastChar");
			if (lastChar is PdfReal) {
				lastCharCode = ((PdfReal)lastChar).GetInt();
			}
			
			PdfObject widths = dictionary.GetValue("Widths");
			if (widths is PdfReference && ((PdfReference)widths).ResolveTarget() != null) {
				widths = ((PdfReference)widths).ResolveTarget().GetValue();
			}
			// Only numeric entries are kept; a skipped entry leaves fewer widths than the
			// FirstChar..LastChar span, and MeasureWidth then returns 0.
			charWidths.Clear();
			if (widths is PdfArray) {
				for (int i = 0; i < ((PdfArray)widths).GetCount(); i++) {
					if (((PdfArray)widths).Get(i) is PdfReal) {
						charWidths.Add(((PdfReal)((PdfArray)widths).Get(i)).GetInt());
					}
				}
			}
		}
	}
	
	internal bool CanEncode(string text) {
		if (unicodeMap.Count == 0) {
			// no ToUnicode data, probably not an issue since we require that the default encoding is sufficient
			return true;
		}
		for (int i = 0; i < text.Length; i++) {
			// Each character is compared as two-byte hex against the map's values by a linear
			// scan, so the check fails at the first character that no mapping produces.
			string test = StringHelper.ToPaddedHex((int)text[i], 2, true);
			bool found = false;
			foreach (string target in unicodeMap.Values) {
				found = target.Equals(test);
				if (found) {
					break;
				}
			}
			if (!found) {
				return false;
			}
		}
		return true;
	}

	internal int MeasureWidth(string text) {
		int maxWidth = 0;
		// Widths are used only when their count equals LastChar - FirstChar + 1; otherwise the
		// result is 0.
		if (charWidths.Count != lastCharCode - firstCharCode + 1) {
			return maxWidth;
		}
		int currentWidth = 0;
		// Example: FirstChar 32, LastChar 34, widths 250, 333, 408; "!\n  " gives 333 for the
		// first line and 500 for the second, so 500 is returned. Codes outside the range add
		// nothing.
		for (int i = 0; i < text.Length; i++) {
			int c = text[i];
			if (c == '\r' || c == '\n') {
				if (maxWidth < currentWidth) {
					maxWidth = currentWidth;
				}
				currentWidth = 0;
			} else if (c >= firstCharCode && c <= lastCharCode) {
				currentWidth += charWidths[c - firstCharCode];
			}
		}
		if (maxWidth < currentWidth) {
			maxWidth = currentWidth;
		}
		return maxWidth;
	}
	
	internal string LookupUnicode(string hex) {
		// get the ToUnicode translation for the supplied hex
		string b = null;
		if (unicodeMap.TryGetValue(hex, out b)) {
			return b;
		}
		return null;
	}

	internal PdfDictionary GetFontDictionary() {
		return fontDictionary;
	}

	internal string GetBaseFontName() {
    	return baseFontName;
	}

	internal void SetBaseFontName(string name) {
		baseFontName = name;
	}

	internal string GetEncodingName() {
	    return encodingName;
	}
}
}
