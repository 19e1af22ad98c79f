/*
 * Holds the string operand of a text-showing operator in two forms, the raw content-stream text
 * and the decoded Unicode text, and converts between them through the selected font's FontInfo.
 * Setting one form clears the other; GetDecodedText decodes raw text on demand and caches it, and
 * Serialize re-encodes decoded text when no raw text is kept. Setters that change a form flag the
 * owning PageContentBuilder as modified, and so does Serialize when it encodes.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace PdfSigning2 {
internal class TextOperand : ContentNode{
	private PageContentBuilder ownerPage;
	private string rawText;
	private string decodedText;
	private SetFontOperator fontSelector;
	private FontInfo fontInfo;
	internal TextOperand(PageContentBuilder owner, string encodedText, SetFontOperator font) {
		ownerPage = owner;
		rawText = encodedText;
		decodedText = "";
		fontSelector = font;
		if (font != null && owner != null) {
			// Looked up once from the selector's font name; a null owner or selector leaves it
			// null, and decoding then uses character codes as they are.
			fontInfo = owner.FindFont(font.GetFontName());
		}
	}

	private bool IsInteger(string value) {
		try {
			int.Parse(value);
			return true;
		} catch (FormatException) {
			return false;
		}
	}
	
	public string GetDecodedText() {
		if (decodedText.Length > 0) {
			return decodedText;
		}
		bool parenMode = false;
		bool ltMode = false;
		// Hex digits per code, from the length of the first key the map's enumerator yields, 4
		// when there is no map; literal strings read dctl / 2 characters per code.
		int dctl = 4;
		string baseEncoding = "";
		if (fontInfo != null) {
			if (fontInfo.unicodeMap != null && fontInfo.unicodeMap.Count > 0) {
				System.Collections.IEnumerator tse = SystemUtilities.GetDictionaryKeyEnumerator(fontInfo.unicodeMap);
				if (tse != null && tse.MoveNext()) {
					object firstKey = tse.Current;
					if (firstKey != null) {
						dctl = firstKey.ToString().Length;
					}
				}
			}
			string encoding = fontInfo.GetEncodingName();
			// Single-byte base encodings are applied to the raw bytes first; any other encoding
			// name leaves the raw text as it is.
			if (encoding.Equals("WinAnsiEncoding")) {
				baseEncoding = "windows-1252";
			} else if (encoding.Equals("MacRomanEncoding")) {
				baseEncoding = "macintosh";	
			}
		}
		StringBuilder decoded = new StringBuilder();
		StringBuilder lttm = new StringBuilder();
		StringBuilder preo = new StringBuilder();
		if (!StringHelper.IsNullOrEmptyText(baseEncoding)) {
			byte[] bytes = ContentStreamUtil.StringToBytes(rawText);
			decodedText = StringHelper.DecodeString(bytes, baseEncoding);
		} else {
			decodedText = rawText;
		}
		// Tracks literal "(...)" and hex "<...>" strings; characters outside both, such as TJ
		// kerning numbers, are dropped.
		for (int i = 0; i < decodedText.Length;) {
			char c = decodedText[i];
			if (c == '(') {
				parenMode = true;
				i++;
			} else if (c == ')' && parenMode) {
				parenMode = false;
				decoded.Append(preo);
				preo.Length = 0;
				i++;
			} else if (c == '<' && !parenMode) {
				ltMode = true;
				lttm.Length = 0;
				i++;
			} else if (c == '>' && ltMode) {
				ltMode = false;
				i++;
			} else if (c == '\\' && i + 3 < decodedText.Length && IsInteger(StringHelper.SubstringBetween(decodedText, i + 1, i + 4))
					&& !(parenMode && fontInfo != null && fontInfo.unicodeMap != null && fontInfo.unicodeMap.Count > 0)) {
				string ujc = StringHelper.ToPaddedHex(PdfHelper.ParseIntWithBase(StringHelper.SubstringBetween(decodedText, i + 1, i + 4), 8), dctl / 2, true);
				if (fontInfo != null) {
					string uc = fontInfo.LookupUnicode(ujc);
					if (uc != null) {
						ujc = uc;
					}
				}
				decoded.Append((char)PdfHelper.ParseIntWithBase(ujc, 16));
				i += 4;
			} else {
				// Other escapes are resolved here: three digits as octal (i moves to the last
				// digit and the final i++ passes it), or n, r, f, t, b as control characters; any
				// other escaped character stands for itself.
				if (c == '\\' && i + 1 < decodedText.Length) {
					i++;
					c = decodedText[i];
					if (i + 2 < decodedText.Length && IsInteger(StringHelper.SubstringBetween(decodedText, i, i + 3))) {
						c = (char)PdfHelper.ParseIntWithBase(StringHelper.SubstringBetween(decodedText, i, i + 3), 8);
						i += 2;
					} else switch (c) {
					case 'n':
						c = '\n';
						break;
					case 'r':
						c = '\r';
						break;
					case 'f':
						c = '\f';
						break;
					case 't':
						c = '\t';
						break;
					case 'b':
						c = '\b';
						break;
					}
				}
				if (parenMode) {
					if (fontInfo == null || fontInfo.unicodeMap.Count == 0) {
						// no font dictionary or no ToUnicode tmj, just use char code as Unicode value
						decoded.Append(c);
					} else {
						preo.Append(c);
						// Bytes are gathered until one code is complete, e.g. with dctl 4 the
						// characters 0x00 and 0x41 form "0041"; an unmapped code is used directly
						// as Unicode.
						if (preo.Length == dctl / 2) {
							StringBuilder ittem = new StringBuilder();
							for (int j = 0; j < preo.Length; j++) {
								ittem.Append(StringHelper.ToPaddedHex((int)preo[j], 1, true));
							};
							string unicodeChar = fontInfo.LookupUnicode(ittem.ToString());
							if (unicodeChar == null) {
								unicodeChar = ittem.ToString();
							}
							decoded.Append((char)PdfHelper.ParseIntWithBase(unicodeChar, 16));
							preo.Length = 0;
						}
					}
				} else if (ltMode) {
					lttm.Append(c);
					// Hex strings collect dctl digits per code, e.g. "<0041>" with dctl 4 gives
					// "0041", which becomes 'A' when unmapped.
					if (lttm.Length == dctl) {
						string ujc = lttm.ToString();
						if (fontInfo != null) {
							string uc = fontInfo.LookupUnicode(ujc);
							if (uc != null) {
								ujc = uc;
							}
						}
						decoded.Append((char)PdfHelper.ParseIntWithBase(ujc, 16));
						lttm.Length = 0;
					}
				}
				i++;
			}
		}
		decodedText = decoded.ToString();
		return decodedText;
	}
	
	public override string Serialize() {
		// Raw text, when present, is returned unchanged; decoded text is encoded only after
		// SetDecodedText has cleared it.
		if (rawText.Length > 0) {
			return rawText;
		}
		StringBuilder encoded = new StringBuilder();
		bool ltMode = false;
		for (int i = 0; i < decodedText.Length; i++) {
			char c = decodedText[i];
			// fontInfo doesn't change inside the loop, so the whole string comes out in one form:
			// one hex string for mapped fonts, one literal string for the others.
			if (fontInfo != null && fontInfo.unicodeMap.Count > 0) {
				if (!ltMode) {
					if (encoded.Length > 0) {
						encoded.Append(')');
					}
					encoded.Append('<');
					ltMode = true;
				}
				string test = StringHelper.ToPaddedHex((int)c, 2, true);
				string selected = null;
				// Reverse lookup: the first key whose Unicode value matches, in the map's
				// enumeration order; a character with no key throws.
				foreach (KeyValuePair<string, string> entry in fontInfo.unicodeMap) {
					if (entry.Value.Equals(test)) {
						selected = entry.Key;
						break;
					}
				}
				if (selected == null) {
					throw new Exception("Text cannot be encoded");
				}
				encoded.Append(selected);
			} else {
				if (ltMode) {
					encoded.Append(">(");
					ltMode = false;
				} else if (encoded.Length == 0) {
					encoded.Append('(');
				}
				// Parentheses and backslashes are escaped, e.g. "a(b" becomes "(a\(b)".
				if (c == '(' || c == ')' || c == '\\') {
					encoded.Append('\\').Append(c);
				} else {
					encoded.Append(c);
				}
			}
		}
		if (encoded.Length > 0) {
			if (ltMode) {
				encoded.Append('>');
			} else {
				encoded.Append(')');
			}
		}
		if (ownerPage != null) {
			ownerPage.SetModified(true);
		}
		rawText = encoded.ToString();
		return rawText;
	}

	internal void SetDecodedText(string text) {
		// Only a real change clears the raw text and flags the page, so setting the same text
		// again keeps the original bytes.
		if (!decodedText.Equals(text)) {
			decodedText = text;
			rawText = "";
			if (ownerPage != null) {
				ownerPage.SetModified(true);
			}
		}
	}

	internal void SetRawText(string text) {
		if (!rawText.Equals(text)) {
			rawText = text;
			decodedText = "";
			if (ownerPage != null) {
				ownerPage.SetModified(true);
			}
		}
	}

	/// <summary>
	/// The operand is held by its operator, not placed in a child list, so its parent stays null
	/// and the page comes from the stored owner instead.
	/// </summary>
	internal override PageContentBuilder GetOwnerBlock() {
		return ownerPage;
	}

	internal SetFontOperator GetFontSelector() {
	    return fontSelector;
	}

	internal FontInfo GetFontInfo() {
	    return fontInfo;
	}

	internal void SetFontInfo(FontInfo info) {
	    fontInfo = info;
	}
}
}
