// Files in namespace PdfSigning2 name this class without importing App.CertificateStorage.
global using TextBuilder = App.CertificateStorage.TextBuilder;

namespace App.CertificateStorage
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Mutable text (a string builder). Bytes go in and out one char per byte (ISO-8859-1), so
    /// binary content survives. Positions are zero-based; ranges are (start, end) unless a
    /// member names a count. Several members do the same job under the names their callers use.
    /// </summary>
    internal class TextBuilder
    {
        private readonly StringBuilder text;

        public TextBuilder() { text = new StringBuilder(); }
        public TextBuilder(int capacity) { text = new StringBuilder(Math.Max(0, capacity)); }
        public TextBuilder(string value) { text = new StringBuilder(value ?? ""); }

        // ------------------------------------------------------------ length and chars

        public int Length() { return text.Length; }
        public int GetLength() { return text.Length; }
        public int TextLength() { return text.Length; }

        public char this[int index] { get { return text[index]; } }
        public char CharAt(int index) { return text[index]; }
        public char GetChar(int index) { return text[index]; }
        public void SetCharAt(int index, char c) { text[index] = c; }

        /// <summary>Cuts the text to length chars, or pads it with NUL chars.</summary>
        public void SetLength(int length) { text.Length = Math.Max(0, length); }

        public void Clear() { text.Length = 0; }
        public void ClearText() { text.Length = 0; }

        // ------------------------------------------------------------ reading the text

        public override string ToString() { return text.ToString(); }
        public string GetText() { return text.ToString(); }
        public string GetString() { return text.ToString(); }
        public string ToText() { return text.ToString(); }
        public string Build() { return text.ToString(); }
        public string AsString() { return text.ToString(); }
        public string GetContent() { return text.ToString(); }
        public string Substring(int start) { return text.ToString(start, text.Length - start); }

        public byte[] ToBytes() { return Encoding.Latin1.GetBytes(text.ToString()); }
        public byte[] GetBytes() { return ToBytes(); }
        public byte[] ToLatin1Bytes() { return ToBytes(); }

        /// <summary>The leading integer of the text (after white space); 0 when there is none.</summary>
        public long ToInt64()
        {
            string s = text.ToString().Trim();
            int end = 0;
            if (end < s.Length && (s[end] == '-' || s[end] == '+')) end++;
            int digits = end;
            while (end < s.Length && s[end] >= '0' && s[end] <= '9') end++;
            long value;
            if (end == digits || !long.TryParse(s.Substring(0, end), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) return 0;
            return value;
        }
        public int ToInt() { return (int)ToInt64(); }
        public int ToInt32() { return (int)ToInt64(); }
        public int IntValue() { return (int)ToInt64(); }
        public long LongValue() { return ToInt64(); }

        // ------------------------------------------------------------ comparing and searching

        public bool EqualsText(string value) { return string.Equals(text.ToString(), value, StringComparison.Ordinal); }
        public bool IsEqual(string value) { return EqualsText(value); }
        public bool EqualsIgnoreCase(string value) { return string.Equals(text.ToString(), value, StringComparison.OrdinalIgnoreCase); }
        public bool Matches(string value) { return EqualsIgnoreCase(value); }
        public bool EqualsIgnoringCase(string value) { return EqualsIgnoreCase(value); }
        public bool StartsWith(string value) { return text.ToString().StartsWith(value, StringComparison.Ordinal); }
        public bool EndsWith(string value) { return text.ToString().EndsWith(value, StringComparison.Ordinal); }
        public bool Contains(string value) { return text.ToString().IndexOf(value, StringComparison.Ordinal) >= 0; }
        public int IndexOf(char c) { return text.ToString().IndexOf(c); }
        public int IndexOfText(string value) { return text.ToString().IndexOf(value, StringComparison.Ordinal); }

        // ------------------------------------------------------------ setting the text

        public void Set(string value) { text.Length = 0; text.Append(value); }
        public void SetText(string value) { Set(value); }
        public void SetString(string value) { Set(value); }
        public void Assign(string value) { Set(value); }
        public void AssignText(string value) { Set(value); }
        public void SetInt(int value) { Set(value.ToString(CultureInfo.InvariantCulture)); }
        public void SetDouble(double value) { Set(value.ToString(CultureInfo.InvariantCulture)); }
        public void SetFrom(TextBuilder other) { Set(other.GetText()); }
        public void CopyFrom(TextBuilder other) { Set(other.GetText()); }
        public void SetBytes(byte[] data) { Set(Encoding.Latin1.GetString(data)); }
        public void AssignBytes(byte[] data) { SetBytes(data); }
        public void SetFromBytes(byte[] data, int length) { Set(Encoding.Latin1.GetString(data, 0, length)); }
        /// <summary>The first count chars of value.</summary>
        public void AssignLeft(string value, int count) { Set(value.Substring(0, Math.Min(count, value.Length))); }
        /// <summary>value up to (not including) end.</summary>
        public void SetSubstring(string value, int end) { Set(value.Substring(0, end)); }

        // ------------------------------------------------------------ editing

        /// <summary>Keeps the chars from start up to (not including) end.</summary>
        public void SetRange(int start, int end) { Set(text.ToString(start, end - start)); }
        /// <summary>Keeps count chars from start.</summary>
        public void Crop(int start, int count) { Set(text.ToString(start, count)); }
        public void RemoveStart(int count) { text.Remove(0, count); }
        public void RemoveFirst(int count) { text.Remove(0, count); }
        public void RemoveLeading(int count) { text.Remove(0, count); }
        public void RemoveCharAt(int index) { text.Remove(index, 1); }
        public void Replace(string oldValue, string newValue) { text.Replace(oldValue, newValue); }
        public void ToLower() { Set(text.ToString().ToLowerInvariant()); }
        public void Trim() { Set(text.ToString().Trim()); }
        public void TrimText() { Trim(); }

        /// <summary>Puts the first count bytes of data, one char each, in front of the text.</summary>
        public void Prepend(byte[] data, int count) { text.Insert(0, Encoding.Latin1.GetString(data, 0, count)); }

        // ------------------------------------------------------------ appending

        public void Append(string value) { text.Append(value); }
        public void AppendString(string value) { text.Append(value); }
        public void AppendText(string value) { text.Append(value); }
        public void AppendAscii(string value) { text.Append(value); }
        public void AppendStr(string value) { text.Append(value); }
        public void AppendPart(string value) { text.Append(value); }
        public void Append(char c) { text.Append(c); }
        public void AppendChar(char c) { text.Append(c); }
        public void AppendCharacter(char c) { text.Append(c); }
        public void AppendValue(object value) { text.Append(value); }
        public void AppendInt(int value) { text.Append(value.ToString(CultureInfo.InvariantCulture)); }
        public void AppendInteger(int value) { AppendInt(value); }
        public void AppendNumber(long value) { text.Append(value.ToString(CultureInfo.InvariantCulture)); }
        public void AppendDouble(double value) { text.Append(value.ToString(CultureInfo.InvariantCulture)); }

        /// <summary>Appends count copies of the char with the given code.</summary>
        public void AppendChars(int count, int charCode) { text.Append((char)charCode, count); }

        /// <summary>Appends the first count chars of value; with trim set, they are trimmed first.</summary>
        public void AppendRange(string value, int count, bool trim)
        {
            string part = value.Substring(0, Math.Min(count, value.Length));
            text.Append(trim ? part.Trim() : part);
        }
        public void AppendRange(string value, int count) { AppendRange(value, count, false); }

        public void Append(byte[] data) { AppendBytes(data, 0, data.Length); }
        public void AppendBytes(byte[] data) { AppendBytes(data, 0, data.Length); }
        public void AppendBytes(byte[] data, int count) { AppendBytes(data, 0, count); }
        public void AppendBytes(byte[] data, int offset, int count) { text.Append(Encoding.Latin1.GetString(data, offset, count)); }
        public void AppendByte(byte b) { text.Append((char)b); }

        public void AppendHex(byte[] data, int offset, int count) { text.Append(Convert.ToHexString(data, offset, count)); }

        /// <summary>Lines of 16 bytes: a 4-digit offset, the bytes in hex, then their printable chars.</summary>
        public void AppendHexDump(byte[] data)
        {
            for (int line = 0; line < data.Length; line += 16) {
                text.Append(line.ToString("x4", CultureInfo.InvariantCulture)).Append("  ");
                int n = Math.Min(16, data.Length - line);
                for (int i = 0; i < 16; i++) {
                    text.Append(i < n ? data[line + i].ToString("x2", CultureInfo.InvariantCulture) + " " : "   ");
                }
                text.Append(' ');
                for (int i = 0; i < n; i++) {
                    byte b = data[line + i];
                    text.Append(b >= 32 && b < 127 ? (char)b : '.');
                }
                text.Append("\r\n");
            }
        }

        // ------------------------------------------------------------ formatting

        public void AppendFormat(string format, params object[] args) { text.Append(Format(format, args)); }
        public void AppendFormatted(string format, params object[] args) { text.Append(Format(format, args)); }

        /// <summary>
        /// printf-style formatting as the callers write it: %s, %d, %x, %X, %c and %%, with an
        /// optional '-' or '0' flag and a width.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            StringBuilder sb = new StringBuilder(format.Length + 16);
            int next = 0;
            for (int i = 0; i < format.Length; i++) {
                char c = format[i];
                if (c != '%' || i + 1 >= format.Length) { sb.Append(c); continue; }
                int j = i + 1;
                bool left = false, zero = false;
                while (j < format.Length && (format[j] == '-' || format[j] == '0')) {
                    if (format[j] == '-') left = true; else zero = true;
                    j++;
                }
                int width = 0;
                while (j < format.Length && char.IsDigit(format[j])) width = width * 10 + (format[j++] - '0');
                if (j >= format.Length) { sb.Append(format, i, j - i); break; }
                char conv = format[j];
                string piece;
                if (conv == '%') piece = "%";
                else if (conv == 'n') piece = "\r\n";
                else {
                    object arg = next < args.Length ? args[next++] : null;
                    switch (conv) {
                        case 'd': piece = Convert.ToString(arg, CultureInfo.InvariantCulture); break;
                        case 'x': piece = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture); break;
                        case 'X': piece = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture); break;
                        case 'c': piece = Convert.ToChar(arg, CultureInfo.InvariantCulture).ToString(); break;
                        default: piece = arg == null ? "null" : Convert.ToString(arg, CultureInfo.InvariantCulture); break;
                    }
                }
                if (piece.Length < width) piece = left ? piece.PadRight(width) : piece.PadLeft(width, zero ? '0' : ' ');
                sb.Append(piece);
                i = j;
            }
            return sb.ToString();
        }
    }
}
