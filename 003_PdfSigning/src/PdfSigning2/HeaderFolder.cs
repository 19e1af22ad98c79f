namespace PdfSigning2
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// An object's charset setting, and the MIME header codec that uses it: it converts text
    /// with the charset set on it (UTF-8 when none) and folds, encodes and decodes header values
    /// (RFC 2047 encoded words).
    /// </summary>
    internal class HeaderFolder
    {
        private const string DefaultCharset = "UTF-8";

        private string charset = "";

        /// <summary>"prefix" and value folded at maxLength columns, encoded in the charset (the default when empty).</summary>
        public static string Fold(string prefix, string value, int maxLength, string charsetName)
        {
            HeaderFolder folder = new HeaderFolder();
            folder.SetCharset(charsetName);
            return folder.FoldHeader(prefix, value, maxLength);
        }

        // ------------------------------------------------------------ the charset setting

        public void SetCharset(string name) { charset = name ?? ""; }

        /// <summary>The charset as set; empty when none was set.</summary>
        public string GetCharset() { return charset; }

        /// <summary>The charset in effect: the one set, else UTF-8.</summary>
        public string GetEncodingName() { return charset.Length > 0 ? charset : DefaultCharset; }
        public string GetInputCharset() { return GetEncodingName(); }
        public string GetOutputCharset() { return GetEncodingName(); }

        public Encoding GetDefault() { return StringHelper.GetEncoding(GetEncodingName()); }
        public byte[] GetBytes(string text) { return GetDefault().GetBytes(text ?? ""); }

        /// <summary>Header bytes as text: decoded with the charset set, else one char per byte.</summary>
        public string DecodeHeader(byte[] data)
        {
            if (data == null) return "";
            return charset.Length > 0 ? GetDefault().GetString(data) : Encoding.Latin1.GetString(data);
        }

        // ------------------------------------------------------------ MIME header values

        /// <summary>
        /// "prefix" followed by the value, folded with CRLF + space so that lines stay within
        /// width where the text allows. A value with chars outside printable ASCII is written as
        /// base64 encoded words in the charset in effect.
        /// </summary>
        public string FoldHeader(string prefix, string value, int width)
        {
            value = value ?? "";
            bool plain = true;
            foreach (char c in value) {
                if (c > 126 || (c < 32 && c != '\t')) { plain = false; break; }
            }
            string[] words = plain ? value.Split(' ') : EncodeWords(value, width - 1 - prefix.Length);
            StringBuilder sb = new StringBuilder(prefix);
            int lineLength = prefix.Length;
            for (int i = 0; i < words.Length; i++) {
                string word = words[i];
                if (i > 0) {
                    if (lineLength + 1 + word.Length > width) {
                        sb.Append("\r\n");
                        lineLength = 0;
                    }
                    sb.Append(' ');
                    lineLength++;
                }
                sb.Append(word);
                lineLength += word.Length;
            }
            return sb.ToString();
        }

        /// <summary>The value as "=?charset?B?...?=" words, each at most maxLength chars long (and at least one char of value).</summary>
        private string[] EncodeWords(string value, int maxLength)
        {
            string name = GetEncodingName();
            Encoding encoding = GetDefault();
            int overhead = name.Length + 7;
            int budget = Math.Max(4, Math.Min(75, maxLength) - overhead) / 4 * 3;
            System.Collections.Generic.List<string> words = new System.Collections.Generic.List<string>();
            int start = 0;
            while (start < value.Length) {
                int end = start + 1;
                // grow the chunk while its bytes still fit, never splitting a surrogate pair
                while (end < value.Length) {
                    int next = char.IsHighSurrogate(value[end]) && end + 1 < value.Length ? end + 2 : end + 1;
                    if (encoding.GetByteCount(value.Substring(start, next - start)) > budget) break;
                    end = next;
                }
                if (char.IsHighSurrogate(value[end - 1]) && end < value.Length) end++;
                words.Add("=?" + name + "?B?" + Convert.ToBase64String(encoding.GetBytes(value.Substring(start, end - start))) + "?=");
                start = end;
            }
            if (words.Count == 0) words.Add("");
            return words.ToArray();
        }

        private static readonly Regex EncodedWord = new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=", RegexOptions.CultureInvariant);

        /// <summary>Decodes the RFC 2047 encoded words in a header value; white space between two encoded words is dropped.</summary>
        public static string DecodeWords(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf("=?", StringComparison.Ordinal) < 0) return value ?? "";
            StringBuilder sb = new StringBuilder(value.Length);
            int pos = 0;
            bool lastWasWord = false;
            foreach (Match m in EncodedWord.Matches(value)) {
                string between = value.Substring(pos, m.Index - pos);
                if (!(lastWasWord && between.Trim().Length == 0)) sb.Append(between);
                string decoded;
                try {
                    Encoding encoding = StringHelper.GetEncoding(m.Groups[1].Value);
                    byte[] bytes = char.ToUpperInvariant(m.Groups[2].Value[0]) == 'B'
                        ? StringHelper.FromBase64(m.Groups[3].Value)
                        : DecodeQ(m.Groups[3].Value);
                    decoded = encoding.GetString(bytes);
                } catch (Exception e) when (e is EngineException || e is ArgumentException || e is FormatException) {
                    decoded = m.Value;
                }
                sb.Append(decoded);
                pos = m.Index + m.Length;
                lastWasWord = true;
            }
            sb.Append(value, pos, value.Length - pos);
            return sb.ToString();
        }

        private static byte[] DecodeQ(string text)
        {
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>(text.Length);
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c == '_') bytes.Add(32);
                else if (c == '=' && i + 2 < text.Length && byte.TryParse(text.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte b)) {
                    bytes.Add(b);
                    i += 2;
                } else bytes.Add((byte)c);
            }
            return bytes.ToArray();
        }
        public string DecodeHeaderValue(string value) { return DecodeWords(value); }

        /// <summary>Text of the bytes in the charset in effect.</summary>
        public string Decode(byte[] data) { return data == null ? "" : GetDefault().GetString(data); }
    }
}
