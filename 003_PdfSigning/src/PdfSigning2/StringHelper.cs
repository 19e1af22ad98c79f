namespace PdfSigning2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Static string, byte-array, number and text-encoding helpers of the engine. Several members
    /// do the same job under different names; each name is the one its callers use.
    /// Plain string/byte conversions map one char to one byte (ISO-8859-1), so binary data
    /// survives a round trip; members named after ASCII or UTF-8 use that encoding.
    /// Substring-style members take (start, end) like the names Slice/Range suggest; byte-array
    /// copies take (offset, length).
    /// </summary>
    internal static class StringHelper
    {
        internal static readonly Encoding Latin1 = Encoding.Latin1;

        // Codes of the generic Encode/Decode/Transform members, as the callers pass them.
        internal const int CodeBase64 = 1;
        internal const int CodeMd5 = 6;
        internal const int CodeSha1 = 7;
        internal const int CodeHex = 8;
        internal const int CodeSha256 = 15;

        private static readonly Random random = new Random();

        // ---------------------------------------------------------------- comparisons

        internal static bool EqualsIgnoreCase(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        internal static bool Matches(string a, string b) { return EqualsIgnoreCase(a, b); }
        internal static bool EqualsOrdinal(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }
        internal static bool AreEqual(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }
        internal static bool AreEqual(byte[] a, byte[] b) { return BytesEqual(a, b); }
        internal static int Compare(string a, string b) { return string.CompareOrdinal(a, b); }
        internal static bool StartsWith(string text, string prefix) { return text != null && prefix != null && text.StartsWith(prefix, StringComparison.Ordinal); }

        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            return a.AsSpan().SequenceEqual(b);
        }
        internal static bool BytesMatch(byte[] a, byte[] b) { return BytesEqual(a, b); }
        internal static bool ArrayEquals(byte[] a, byte[] b) { return BytesEqual(a, b); }
        internal static bool ArraysEqual(byte[] a, byte[] b) { return BytesEqual(a, b); }
        internal static bool EqualsBytes(byte[] a, byte[] b) { return BytesEqual(a, b); }
        internal static bool CompareCertificates(byte[] a, byte[] b) { return BytesEqual(a, b); }
        // The only wildcard the callers pass is the "*" marker itself, so matching is equality.
        internal static bool MatchesWildcard(byte[] data, byte[] wildcard) { return BytesEqual(data, wildcard); }

        internal static bool ContainsItem(object[] items, string value)
        {
            if (items == null) return false;
            foreach (object item in items) {
                if (item != null && string.Equals(item.ToString(), value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Matches a name against a pattern where '*' stands for any run and '?' for one char.</summary>
        internal static bool MatchesPattern(string name, string pattern)
        {
            if (name == null || pattern == null) return false;
            int n = 0, p = 0, star = -1, mark = 0;
            while (n < name.Length) {
                if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == name[n])) { n++; p++; }
                else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = n; }
                else if (star >= 0) { p = star + 1; n = ++mark; }
                else return false;
            }
            while (p < pattern.Length && pattern[p] == '*') p++;
            return p == pattern.Length;
        }

        // ---------------------------------------------------------------- empty checks

        internal static bool IsNullOrEmpty(string text) { return string.IsNullOrEmpty(text); }
        internal static bool IsNullOrEmptyText(string text) { return string.IsNullOrEmpty(text); }
        internal static bool IsEmpty(string text) { return string.IsNullOrEmpty(text); }
        internal static string NotNull(string text) { return text ?? ""; }
        internal static string Normalize(string text) { return text ?? ""; }
        internal static string NormalizeName(string text) { return text ?? ""; }

        // ---------------------------------------------------------------- substrings (start, end)

        internal static string Substring(string text, int start) { return text.Substring(start); }
        internal static string Substring(string text, int start, int end) { return text.Substring(start, end - start); }
        internal static string SubstringFrom(string text, int start) { return text.Substring(start); }
        internal static string SliceFrom(string text, int start) { return text.Substring(start); }
        internal static string RestFrom(string text, int start) { return text.Substring(start); }
        internal static string Slice(string text, int start, int end) { return text.Substring(start, end - start); }
        internal static string SubstringRange(string text, int start, int end) { return text.Substring(start, end - start); }
        internal static string SubstringBetween(string text, int start, int end) { return text.Substring(start, end - start); }

        internal static string TrimText(string text) { return text.Trim(); }
        internal static string TrimOrEmpty(string text) { return text == null ? "" : text.Trim(); }
        internal static string SafeTrim(string text) { return text == null ? "" : text.Trim(); }
        internal static string TrimChars(string text, char[] chars) { return text.Trim(chars); }
        internal static string TrimEnd(string text, char[] chars) { return text.TrimEnd(chars); }

        internal static string RemoveChars(string text, char[] chars)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text) {
                if (Array.IndexOf(chars, c) < 0) sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string JoinParts(string[] parts, string separator) { return string.Join(separator, parts); }

        // ---------------------------------------------------------------- splitting

        /// <summary>
        /// Splits on every occurrence of the separator. trim trims each part; keepEmpty keeps the
        /// empty parts (between two separators, or at either end), otherwise they are dropped.
        /// </summary>
        internal static string[] Split(string text, string separator, bool trim, bool keepEmpty)
        {
            if (string.IsNullOrEmpty(text)) return keepEmpty && text != null ? new string[] { "" } : new string[0];
            string[] parts = string.IsNullOrEmpty(separator) ? new string[] { text } : text.Split(separator, StringSplitOptions.None);
            List<string> result = new List<string>(parts.Length);
            foreach (string part in parts) {
                string value = trim ? part.Trim() : part;
                if (value.Length > 0 || keepEmpty) result.Add(value);
            }
            return result.ToArray();
        }
        // The plain forms trim each part, so "a, b" gives "a" and "b".
        internal static string[] Split(string text, string separator) { return Split(text, separator, true, true); }
        internal static string[] Split(string text, string separator, bool trim) { return Split(text, separator, trim, true); }
        internal static string[] SplitTokens(string text, string separator, bool trim, bool keepEmpty) { return Split(text, separator, trim, keepEmpty); }
        internal static string[] SplitSimple(string text, string separator) { return Split(text, separator, false, true); }
        internal static string[] SplitUntrimmed(string text, string separator) { return Split(text, separator, false, true); }
        internal static string[] SplitKeepEmpty(string text, string separator, bool trim) { return Split(text, separator, trim, true); }

        // ---------------------------------------------------------------- byte-array copies (offset, length)

        internal static byte[] CopyBytes(byte[] data) { return data == null ? null : (byte[])data.Clone(); }
        internal static byte[] CloneBytes(byte[] data) { return CopyBytes(data); }
        internal static byte[] Clone(byte[] data) { return CopyBytes(data); }
        internal static byte[] Copy(byte[] data) { return CopyBytes(data); }
        internal static byte[] CopyOf(byte[] data) { return CopyBytes(data); }
        internal static byte[] DuplicateBytes(byte[] data) { return CopyBytes(data); }
        // Data the callers found to be binary is passed on as a copy.
        internal static byte[] ToBinary(byte[] data) { return CopyBytes(data); }
        // Gives a private copy of the certificate bytes; the caller only needs them to stay intact.
        internal static byte[] Process(byte[] data) { return CopyBytes(data); }

        internal static byte[] CopyBytes(byte[] data, int offset, int length)
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }
        internal static byte[] SubArray(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }
        internal static byte[] SliceBytes(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }
        internal static byte[] CopyRange(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }
        internal static byte[] CopyOfRange(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }
        internal static byte[] Range(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }
        internal static byte[] Slice(byte[] data, int offset, int length) { return CopyBytes(data, offset, length); }

        internal static byte[] Concat(byte[] a, byte[] b)
        {
            if (a == null) a = new byte[0];
            if (b == null) b = new byte[0];
            byte[] result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
        internal static byte[] ConcatBytes(byte[] a, byte[] b) { return Concat(a, b); }

        // ---------------------------------------------------------------- lists

        internal static void AddAll<T>(IList<T> target, IList<T> source)
        {
            if (target == null || source == null) return;
            foreach (T item in source) target.Add(item);
        }
        internal static void AddRange<T>(IList<T> target, IList<T> source) { AddAll(target, source); }

        /// <summary>Replaces the content of target with the items of source.</summary>
        internal static void CopyList<T>(IList<T> target, IList<T> source)
        {
            target.Clear();
            if (source != null) AddAll(target, source);
        }

        // ---------------------------------------------------------------- string -> bytes

        internal static byte[] GetBytes(string text) { return Latin1.GetBytes(text ?? ""); }
        internal static byte[] GetBytes(string text, string charset) { return Encode(text, charset); }
        internal static byte[] ToBytes(string text) { return GetBytes(text); }
        internal static byte[] StringToBytes(string text) { return GetBytes(text); }
        internal static byte[] ToByteArray(string text) { return GetBytes(text); }
        internal static byte[] DecodeBytes(string text) { return GetBytes(text); }
        internal static byte[] Latin1Bytes(string text) { return GetBytes(text); }
        internal static byte[] GetTextBytes(string text) { return GetBytes(text); }

        internal static byte[] ToAsciiBytes(string text) { return Encoding.ASCII.GetBytes(text ?? ""); }
        internal static byte[] GetAsciiBytes(string text) { return ToAsciiBytes(text); }

        internal static byte[] ToUtf8Bytes(string text) { return Encoding.UTF8.GetBytes(text ?? ""); }
        internal static byte[] GetUtf8Bytes(string text) { return ToUtf8Bytes(text); }
        internal static byte[] Utf8Bytes(string text) { return ToUtf8Bytes(text); }
        internal static byte[] StringToUtf8Bytes(string text) { return ToUtf8Bytes(text); }
        internal static byte[] EncodeUtf8(string text) { return ToUtf8Bytes(text); }
        internal static byte[] TextToBytes(string text) { return ToUtf8Bytes(text); }

        /// <summary>Encodes text with the named charset; an empty or unknown name falls back to UTF-8.</summary>
        internal static byte[] Encode(string text, string charset) { return GetEncoding(charset).GetBytes(text ?? ""); }
        internal static byte[] EncodeString(string text, string charset) { return Encode(text, charset); }

        static StringHelper()
        {
            // Makes the Windows and other legacy code pages (windows-1252, shift_jis...) known by name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        internal static Encoding GetEncoding(string charset)
        {
            if (string.IsNullOrEmpty(charset)) return Encoding.UTF8;
            try {
                return Encoding.GetEncoding(charset.Trim());
            } catch (ArgumentException) {
                return Encoding.UTF8;
            }
        }

        // ---------------------------------------------------------------- bytes -> string

        internal static string BytesToString(byte[] data) { return data == null ? "" : Latin1.GetString(data); }
        internal static string BytesToString(byte[] data, int offset, int length) { return Latin1.GetString(data, offset, length); }
        internal static string GetString(byte[] data) { return BytesToString(data); }
        internal static string GetString(byte[] data, int offset, int length) { return BytesToString(data, offset, length); }
        internal static string FromBytes(byte[] data) { return BytesToString(data); }
        internal static string EncodeBytes(byte[] data) { return BytesToString(data); }
        internal static string DecodeBytes(byte[] data) { return BytesToString(data); }
        internal static string DecodeLatin1(byte[] data) { return BytesToString(data); }
        internal static string DecodeString(byte[] data) { return BytesToString(data); }
        internal static string DecodeText(byte[] data, int offset, int length) { return BytesToString(data, offset, length); }
        internal static string ToLatin1Text(byte[] data) { return BytesToString(data); }
        internal static string BytesAsText(byte[] data) { return BytesToString(data); }
        internal static string Latin1Text(byte[] data) { return BytesToString(data); }
        internal static string ToLatin1String(byte[] data, int offset, int length) { return BytesToString(data, offset, length); }
        internal static string GetLatin1String(byte[] data, int offset, int length) { return BytesToString(data, offset, length); }

        internal static string ToAsciiString(byte[] data) { return data == null ? "" : Encoding.ASCII.GetString(data); }
        internal static string AsciiToString(byte[] data) { return ToAsciiString(data); }
        internal static string GetAsciiString(byte[] data) { return ToAsciiString(data); }
        internal static string BytesToAsciiString(byte[] data) { return ToAsciiString(data); }
        internal static string BytesToAscii(byte[] data, int offset, int length) { return Encoding.ASCII.GetString(data, offset, length); }
        internal static string GetAsciiSubstring(byte[] data, int offset, int length)
        {
            // A range running past the end is cut at the end of the data.
            if (offset >= data.Length) return "";
            return Encoding.ASCII.GetString(data, offset, Math.Min(length, data.Length - offset));
        }

        internal static string DecodeUtf8(byte[] data) { return data == null ? "" : Encoding.UTF8.GetString(data); }
        internal static string Utf8BytesToString(byte[] data) { return DecodeUtf8(data); }
        internal static string BytesToText(byte[] data) { return DecodeUtf8(data); }

        internal static string DecodeBytes(byte[] data, string charset) { return data == null ? "" : GetEncoding(charset).GetString(data); }
        internal static string DecodeString(byte[] data, string charset) { return DecodeBytes(data, charset); }
        internal static string Decode(byte[] data, int offset, int length, string charset) { return GetEncoding(charset).GetString(data, offset, length); }

        internal static string GetPrintableString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length);
            foreach (byte b in data) sb.Append(b >= 32 && b < 127 ? (char)b : '.');
            return sb.ToString();
        }

        internal static string FormatBytes(byte[] data, int offset, int length) { return BytesToString(data, offset, length); }

        /// <summary>Hex dump of the bytes, two digits per byte separated by spaces.</summary>
        internal static string DumpBytes(byte[] data)
        {
            if (data == null) return "";
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++) {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- content checks

        /// <summary>True when a byte outside printable ASCII, TAB, CR and LF occurs.</summary>
        internal static bool IsBinary(byte[] data)
        {
            if (data == null) return false;
            foreach (byte b in data) {
                if ((b < 32 && b != 9 && b != 10 && b != 13) || b > 126) return true;
            }
            return false;
        }
        internal static bool LooksBinary(byte[] data) { return IsBinary(data); }
        internal static bool IsBinaryData(byte[] data) { return IsBinary(data); }
        internal static bool IsText(byte[] data) { return data != null && !IsBinary(data); }
        internal static bool IsPrintable(byte[] data) { return data != null && !IsBinary(data); }
        // Empty encrypted data needs no whole cipher block.
        internal static bool IsEmptyData(byte[] data) { return data == null || data.Length == 0; }

        /// <summary>True when the data holds only base64 characters, padding and line breaks.</summary>
        internal static bool IsBase64(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            foreach (byte b in data) {
                bool ok = (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '+' || b == '/' || b == '=' || b == '\r' || b == '\n' || b == ' ' || b == '\t';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>True when every non-whitespace byte is a hex digit.</summary>
        internal static bool IsHex(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            foreach (byte b in data) {
                if (b == ' ' || b == '\r' || b == '\n' || b == '\t') continue;
                if (HexValue((char)b) < 0) return false;
            }
            return true;
        }

        /// <summary>Charset of text bytes: UTF-8 when they decode as valid UTF-8 with a non-ASCII byte, us-ascii or iso-8859-1 otherwise.</summary>
        internal static string GuessCharset(byte[] data)
        {
            bool ascii = true;
            foreach (byte b in data) {
                if (b > 127) { ascii = false; break; }
            }
            if (ascii) return "us-ascii";
            try {
                new UTF8Encoding(false, true).GetString(data);
                return "utf-8";
            } catch (ArgumentException) {
                return "iso-8859-1";
            }
        }

        /// <summary>True when every char fits in 7-bit ASCII.</summary>
        internal static bool IsSingleByte(string text)
        {
            foreach (char c in text) {
                if (c > 127) return false;
            }
            return true;
        }

        /// <summary>True when the name is plain ASCII, so that it needs no IDN conversion.</summary>
        internal static bool IsAsciiName(string text) { return IsSingleByte(text); }

        /// <summary>IDN name to its ASCII (punycode) form.</summary>
        internal static string IdnToAscii(string text) { return new IdnMapping().GetAscii(text); }

        // ---------------------------------------------------------------- hex

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        internal static string ToHex(byte[] data) { return data == null ? "" : Convert.ToHexStringLower(data); }
        internal static string ToHex(byte[] data, int offset, int length) { return Convert.ToHexStringLower(data, offset, length); }
        internal static string ToHexText(byte[] data) { return ToHex(data); }
        internal static string BytesToHex(byte[] data) { return ToHex(data); }
        internal static string ToHexString(byte[] data) { return ToHex(data); }
        internal static string ToHex(int value) { return value.ToString("x", CultureInfo.InvariantCulture); }
        internal static string ToHexString(int value) { return ToHex(value); }
        internal static string ToHex(int value, int digits) { return value.ToString("x" + digits, CultureInfo.InvariantCulture); }
        internal static string ToHex(long value, int digits) { return value.ToString("x" + digits, CultureInfo.InvariantCulture); }
        internal static string ToHexByte(byte value) { return value.ToString("x2", CultureInfo.InvariantCulture); }
        internal static string ToHexPadded(uint value, int digits, bool upper) { return value.ToString((upper ? "X" : "x") + digits, CultureInfo.InvariantCulture); }

        /// <summary>The value as hex text of byteCount bytes (two digits per byte).</summary>
        internal static string ToPaddedHex(int value, int byteCount, bool upper)
        {
            string text = ((long)value & 0xFFFFFFFFL).ToString(upper ? "X" : "x", CultureInfo.InvariantCulture);
            return text.PadLeft(byteCount * 2, '0');
        }
        internal static string ToPaddedHex(int value, int byteCount) { return ToPaddedHex(value, byteCount, true); }

        /// <summary>Decimal text padded with leading spaces to the given width.</summary>
        internal static string FormatInt(int value, int width) { return value.ToString(CultureInfo.InvariantCulture).PadLeft(width); }

        /// <summary>Hex text to bytes; whitespace and ':' separators are skipped.</summary>
        internal static byte[] FromHex(string text)
        {
            if (text == null) return new byte[0];
            List<byte> result = new List<byte>(text.Length / 2);
            int high = -1;
            foreach (char c in text) {
                if (c == ' ' || c == '\r' || c == '\n' || c == '\t' || c == ':') continue;
                int v = HexValue(c);
                if (v < 0) throw new EngineException(202, "Invalid hex character '" + c + "'.");
                if (high < 0) high = v;
                else { result.Add((byte)((high << 4) | v)); high = -1; }
            }
            if (high >= 0) throw new EngineException(202, "Odd number of hex digits.");
            return result.ToArray();
        }
        internal static byte[] HexToBytes(string text) { return FromHex(text); }
        internal static byte[] HexDecode(string text) { return FromHex(text); }

        internal static long ParseHex(string text) { return long.Parse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture); }
        // The callers pass hex text: nonce counts ("00000001") and color components ("ff").
        internal static long ParseNumber(string text) { return ParseHex(text); }

        internal static byte[] ToHexBytes(byte[] data) { return Latin1.GetBytes(ToHex(data)); }
        internal static byte[] EncodeHex(byte[] data, bool upper) { return Latin1.GetBytes(upper ? Convert.ToHexString(data) : ToHex(data)); }
        // Hex text of the data as bytes; the flag asks for upper-case digits.
        internal static byte[] Encode(byte[] data, bool upper) { return EncodeHex(data, upper); }
        // Hex text bytes back to binary.
        internal static byte[] Decode(byte[] hex) { return FromHex(BytesToString(hex)); }

        // ---------------------------------------------------------------- base64

        internal static string ToBase64(byte[] data) { return Convert.ToBase64String(data ?? new byte[0]); }
        internal static byte[] ToBase64(byte[] data, int offset, int length) { return EncodeBase64(data, offset, length, true); }
        internal static byte[] ToBase64Bytes(byte[] data) { return Latin1.GetBytes(ToBase64(data)); }
        internal static byte[] EncodeBase64(byte[] data) { return ToBase64Bytes(data); }
        internal static byte[] EncodeBase64Bytes(byte[] data) { return ToBase64Bytes(data); }
        internal static byte[] EncodeBase64All(byte[] data, bool wrap) { return EncodeBase64(data, 0, data.Length, wrap); }
        internal static string EncodeToText(byte[] data) { return ToBase64(data); }

        /// <summary>Base64 of the range as bytes; with wrap set, a CRLF follows every 76 characters.</summary>
        internal static byte[] EncodeBase64(byte[] data, int offset, int length, bool wrap) { return EncodeBase64Lines(data, offset, length, wrap, 76); }

        /// <summary>Base64 of the range as bytes, with a CRLF after every lineLength characters when wrap is set.</summary>
        internal static byte[] EncodeBase64Lines(byte[] data, int offset, int length, bool wrap, int lineLength)
        {
            string text = Convert.ToBase64String(data, offset, length);
            if (wrap && lineLength > 0) text = WrapLines(text, lineLength, "\r\n");
            return Latin1.GetBytes(text);
        }

        // Base64 bytes broken into CRLF-terminated lines of 76 characters.
        internal static byte[] Base64Encode(byte[] data) { return EncodeBase64(data, 0, data.Length, true); }

        private static string WrapLines(string text, int width, string lineEnd)
        {
            StringBuilder sb = new StringBuilder(text.Length + text.Length / width * lineEnd.Length + lineEnd.Length);
            for (int i = 0; i < text.Length; i += width) {
                if (i > 0) sb.Append(lineEnd);
                sb.Append(text, i, Math.Min(width, text.Length - i));
            }
            return sb.ToString();
        }

        /// <summary>Decodes base64 text; whitespace, line breaks and missing padding are tolerated.</summary>
        internal static byte[] FromBase64(string text)
        {
            if (text == null) return new byte[0];
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text) {
                if (c != ' ' && c != '\r' && c != '\n' && c != '\t') sb.Append(c);
            }
            while (sb.Length % 4 != 0) sb.Append('=');
            try {
                return Convert.FromBase64String(sb.ToString());
            } catch (FormatException e) {
                throw new EngineException(e, 202, "Invalid base64 data.");
            }
        }
        internal static byte[] DecodeBase64(string text) { return FromBase64(text); }
        internal static byte[] DecodeBase64(byte[] data) { return FromBase64(BytesToString(data)); }
        internal static byte[] DecodeBase64Bytes(byte[] data) { return DecodeBase64(data); }
        internal static byte[] Base64Decode(byte[] data) { return DecodeBase64(data); }
        internal static byte[] Decode(string text) { return FromBase64(text); }
        internal static byte[] DecodeBinary(string text) { return FromBase64(text); }
        internal static byte[] DecodeBase64Text(string text) { return FromBase64(text); }
        internal static byte[] DecodeArmoredBase64(byte[] data) { return DecodeBase64(StripPemArmor(BytesToString(data))); }

        internal static string Base64UrlEncode(byte[] data) { return ToBase64(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        internal static string EncodeBase64Url(byte[] data) { return Base64UrlEncode(data); }
        internal static byte[] Base64UrlDecode(string text) { return FromBase64((text ?? "").Replace('-', '+').Replace('_', '/')); }

        // ---------------------------------------------------------------- coded transforms

        /// <summary>
        /// Transforms data by code: 1 base64, 8 hex (lower case), 6 MD5, 7 SHA-1, 15 SHA-256.
        /// </summary>
        internal static byte[] Encode(int code, byte[] data) { return Encode(code, data, 0, data.Length, false); }

        internal static byte[] Encode(int code, byte[] data, int offset, int length, bool upper)
        {
            switch (code) {
                case CodeBase64: return Latin1.GetBytes(Convert.ToBase64String(data, offset, length));
                case CodeHex: {
                    string hex = Convert.ToHexString(data, offset, length);
                    return Latin1.GetBytes(upper ? hex : hex.ToLowerInvariant());
                }
                case CodeMd5: return MD5.HashData(new ReadOnlySpan<byte>(data, offset, length));
                case CodeSha1: return SHA1.HashData(new ReadOnlySpan<byte>(data, offset, length));
                case CodeSha256: return SHA256.HashData(new ReadOnlySpan<byte>(data, offset, length));
            }
            throw new EngineException(202, "Unsupported encoding format: " + code + ".");
        }
        internal static string Encode(int code, string text) { return BytesToString(Encode(code, GetBytes(text))); }
        internal static byte[] Transform(int code, byte[] data) { return Encode(code, data); }
        internal static byte[] EncodeAs(int code, byte[] data) { return Encode(code, data); }
        internal static byte[] EncodeInFormat(int code, byte[] data) { return Encode(code, data); }
        internal static byte[] EncodeCased(int code, byte[] data, bool upper) { return Encode(code, data, 0, data.Length, upper); }
        internal static byte[] EncodeRange(int code, byte[] data, int offset, int length) { return Encode(code, data, offset, length, false); }
        internal static byte[] EncodeRangeCased(int code, byte[] data, int offset, int length, bool upper) { return Encode(code, data, offset, length, upper); }
        internal static string EncodeText(int code, string text) { return Encode(code, text); }

        /// <summary>Reverses the encodings of Encode: 1 base64, 8 hex.</summary>
        internal static byte[] Decode(int code, byte[] data)
        {
            switch (code) {
                case CodeBase64: return DecodeBase64(data);
                case CodeHex: return FromHex(BytesToString(data));
            }
            throw new EngineException(202, "Unsupported decoding format: " + code + ".");
        }
        internal static byte[] DecodeData(int code, byte[] data) { return Decode(code, data); }
        internal static byte[] DecodeByCode(int code, byte[] data) { return Decode(code, data); }

        // ---------------------------------------------------------------- PEM

        /// <summary>
        /// Armors data: a BEGIN line, the headers, the base64 body in lines of lineLength and an
        /// END line. dashes is the length of the dash runs (5 for PEM, 4 for SSH2 files, whose
        /// markers have a space inside the dashes and whose header is a quoted Comment).
        /// </summary>
        internal static byte[] EncodeArmored(byte[] data, string label, int dashes, int lineLength, string headers)
        {
            string dashRun = new string('-', dashes);
            string space = dashes == 4 ? " " : "";
            StringBuilder sb = new StringBuilder();
            sb.Append(dashRun).Append(space).Append("BEGIN ").Append(label).Append(space).Append(dashRun).Append("\r\n");
            if (!string.IsNullOrEmpty(headers)) {
                if (dashes == 4 && headers.IndexOf(':') < 0) sb.Append("Comment: \"").Append(headers).Append("\"\r\n");
                else sb.Append(headers);
            }
            string body = Convert.ToBase64String(data ?? new byte[0]);
            if (body.Length > 0) sb.Append(WrapLines(body, lineLength > 0 ? lineLength : 64, "\r\n")).Append("\r\n");
            sb.Append(dashRun).Append(space).Append("END ").Append(label).Append(space).Append(dashRun).Append("\r\n");
            return Latin1.GetBytes(sb.ToString());
        }
        internal static byte[] EncodeSsh2Pem(byte[] data, string label, int dashes, int lineLength, string headers) { return EncodeArmored(data, label, dashes, lineLength, headers); }
        internal static byte[] ToPem(byte[] data, string label) { return EncodeArmored(data, label, 5, 64, null); }
        internal static byte[] EncodePem(byte[] data, string label) { return ToPem(data, label); }
        internal static byte[] PemEncode(byte[] data, string label) { return ToPem(data, label); }
        internal static byte[] ToPemBytes(byte[] data, string label) { return ToPem(data, label); }
        internal static string ToPemString(byte[] data) { return BytesToString(ToPem(data, "CERTIFICATE")); }

        /// <summary>Puts BEGIN/END lines around base64 bytes that are already encoded.</summary>
        internal static byte[] WrapPem(byte[] base64, string label)
        {
            string body = BytesToString(base64).Replace("\r", "").Replace("\n", "");
            return Latin1.GetBytes("-----BEGIN " + label + "-----\r\n" + WrapLines(body, 64, "\r\n") + "\r\n-----END " + label + "-----\r\n");
        }

        /// <summary>
        /// Body of the block with the given label, base64-decoded; header lines ("Name: value")
        /// are skipped. Data without that block is taken as bare base64.
        /// </summary>
        internal static byte[] DecodePem(byte[] data, string label)
        {
            string text = BytesToString(data);
            string begin = "-----BEGIN " + label + "-----";
            int start = text.IndexOf(begin, StringComparison.Ordinal);
            if (start < 0) return FromBase64(StripPemArmor(text));
            start += begin.Length;
            int end = text.IndexOf("-----END " + label + "-----", start, StringComparison.Ordinal);
            if (end < 0) throw new EngineException(202, "Missing END " + label + " line.");
            return FromBase64(SkipPemHeaders(text.Substring(start, end - start)));
        }
        internal static byte[] PemDecode(byte[] data, string label) { return DecodePem(data, label); }
        internal static byte[] FromPem(byte[] data, string label) { return DecodePem(data, label); }
        internal static byte[] FromPemBytes(byte[] data, string label) { return DecodePem(data, label); }

        private static string SkipPemHeaders(string body)
        {
            StringBuilder sb = new StringBuilder(body.Length);
            foreach (string line in body.Split('\n')) {
                if (line.IndexOf(':') >= 0) continue;
                sb.Append(line.Trim());
            }
            return sb.ToString();
        }

        /// <summary>Removes any "-----BEGIN/END ...-----" lines and headers, leaving the base64 body.</summary>
        private static string StripPemArmor(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (string line in text.Split('\n')) {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("-----", StringComparison.Ordinal) || trimmed.IndexOf(':') >= 0) continue;
                sb.Append(trimmed);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- numbers <-> bytes

        /// <summary>The low length bytes of value, most significant first.</summary>
        internal static byte[] IntToBytes(long value, int length)
        {
            byte[] result = new byte[length];
            PutNumber(value, result, 0, length);
            return result;
        }
        internal static byte[] IntToBytes(int value) { return IntToBytes(value, 4); }
        internal static byte[] IntToBytes(int value, int length) { return IntToBytes((long)value, length); }
        internal static byte[] LongToBytes(long value, int length) { return IntToBytes(value, length); }
        internal static byte[] ToBigEndianBytes(int value, int length) { return IntToBytes((long)value, length); }
        internal static byte[] Int32ToBytes(int value) { return IntToBytes((long)value, 4); }
        // The context length that follows the Ed25519ctx/Ed448 prefix is a single octet.
        internal static byte[] LengthPrefix(int length) { return new byte[] { (byte)length }; }

        /// <summary>
        /// The flag bits as BIT STRING content: named bit n is bit (7 - n % 8) of byte n / 8, so
        /// the low bits of the value come first.
        /// </summary>
        internal static byte[] FlagsToNamedBits(int flags, int length)
        {
            byte[] result = new byte[length];
            for (int bit = 0; bit < length * 8; bit++) {
                if ((flags & (1 << bit)) != 0) result[bit / 8] |= (byte)(0x80 >> (bit % 8));
            }
            return result;
        }

        /// <summary>Little-endian variant, used for XTS tweaks.</summary>
        internal static byte[] ToLittleEndianBytes(long value, int length)
        {
            byte[] result = new byte[length];
            WriteLittleEndian(value, result, 0, length);
            return result;
        }

        internal static void PutNumber(long value, byte[] buffer, int offset, int length)
        {
            for (int i = length - 1; i >= 0; i--) {
                buffer[offset + i] = (byte)value;
                value >>= 8;
            }
        }
        internal static void PutNumberUnsafe(long value, byte[] buffer, int offset, int length) { PutNumber(value, buffer, offset, length); }
        internal static void PutLong(long value, byte[] buffer, int offset, int length) { PutNumber(value, buffer, offset, length); }

        internal static void WriteLittleEndian(long value, byte[] buffer, int offset, int length)
        {
            for (int i = 0; i < length; i++) {
                buffer[offset + i] = i < 8 ? (byte)(value >> (8 * i)) : (byte)0;
            }
        }
        internal static void WriteInt64(long value, byte[] buffer, int offset, int length) { WriteLittleEndian(value, buffer, offset, length); }

        /// <summary>Unsigned big-endian value of length bytes.</summary>
        internal static long GetNumber(byte[] buffer, int offset, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++) value = (value << 8) | buffer[offset + i];
            return value;
        }
        internal static long GetNumberUnsafe(byte[] buffer, int offset, int length) { return GetNumber(buffer, offset, length); }
        internal static long ReadInt(byte[] buffer, int offset, int length) { return GetNumber(buffer, offset, length); }
        internal static int ReadNumber(byte[] buffer, int offset, int length) { return (int)GetNumber(buffer, offset, length); }
        internal static int BytesToInt(byte[] buffer, int offset, int length) { return (int)GetNumber(buffer, offset, length); }
        internal static int ReadBigEndian(byte[] buffer, int offset, int length) { return (int)GetNumber(buffer, offset, length); }
        internal static long ReadBigEndianWord(byte[] buffer) { return GetNumber(buffer, 0, Math.Min(buffer.Length, 4)); }

        internal static long ReadLittleEndian(byte[] buffer, int offset, int length)
        {
            long value = 0;
            for (int i = length - 1; i >= 0; i--) value = (value << 8) | buffer[offset + i];
            return value;
        }
        // CNG key blobs store their fields little-endian, except the big-endian DSA Count (GetBigEndianNumber).
        internal static long GetBigEndianNumber(byte[] buffer, int offset, int length) { return GetNumber(buffer, offset, length); }

        internal static int ReadInt32(byte[] buffer, int offset, int length, bool littleEndian) { return (int)(littleEndian ? ReadLittleEndian(buffer, offset, length) : GetNumber(buffer, offset, length)); }
        internal static long ReadUInt32(byte[] buffer, int offset, int length, bool littleEndian) { return littleEndian ? ReadLittleEndian(buffer, offset, length) : GetNumber(buffer, offset, length); }

        /// <summary>Two's-complement big-endian integer (ASN.1 INTEGER content).</summary>
        internal static long ToInt64(byte[] data)
        {
            if (data == null || data.Length == 0) return 0;
            long value = (sbyte)data[0];
            for (int i = 1; i < data.Length; i++) value = (value << 8) | data[i];
            return value;
        }
        internal static int ToInt32(byte[] data) { return (int)ToInt64(data); }

        /// <summary>Sum of the bytes in the range.</summary>
        internal static int Checksum(byte[] data, int offset, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++) sum += data[offset + i];
            return sum;
        }

        // ---------------------------------------------------------------- text to numbers

        internal static int ParseInt(string text) { return (int)ParseLong(text); }

        /// <summary>Leading decimal integer of the text (optional sign); 0 when there is none.</summary>
        internal static long ParseLong(string text)
        {
            if (text == null) return 0;
            text = text.Trim();
            int i = 0;
            if (i < text.Length && (text[i] == '-' || text[i] == '+')) i++;
            int digits = i;
            while (digits < text.Length && text[digits] >= '0' && text[digits] <= '9') digits++;
            if (digits == i) return 0;
            long value;
            return long.TryParse(text.Substring(0, digits), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // ---------------------------------------------------------------- time and names

        internal static long CurrentUnixTime() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        internal static long UnixTimeNow() { return CurrentUnixTime(); }

        internal static string NewId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>A random name of eight lower-case letters.</summary>
        internal static string GetRandomName()
        {
            char[] name = new char[8];
            lock (random) {
                for (int i = 0; i < name.Length; i++) name[i] = (char)('a' + random.Next(26));
            }
            return new string(name);
        }
    }
}
