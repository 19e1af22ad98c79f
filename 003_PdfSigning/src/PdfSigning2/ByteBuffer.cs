namespace PdfSigning2
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Growable byte buffer used to build and scan PDF text: bytes and text go in and out one
    /// char per byte (ISO-8859-1). Positions are zero-based. Several members do the same job
    /// under the names their callers use; Assign/Set replace the content, Append/Write add to it.
    /// </summary>
    internal class ByteBuffer
    {
        private byte[] data = new byte[64];
        private int length;

        public ByteBuffer() { }

        // ------------------------------------------------------------ storage

        private void EnsureCapacity(int needed)
        {
            if (needed <= data.Length) return;
            int size = Math.Max(needed, data.Length * 2);
            Array.Resize(ref data, size);
        }

        /// <summary>Makes room for at least capacity bytes without changing the content.</summary>
        public void Reserve(int capacity) { EnsureCapacity(capacity); }

        /// <summary>The backing array; only its first GetLength() bytes are content.</summary>
        public byte[] GetBuffer() { return data; }

        public int GetLength() { return length; }
        public int ByteCount() { return length; }

        /// <summary>Cuts the content to newLength bytes, or pads it with zero bytes.</summary>
        public void SetLength(int newLength)
        {
            if (newLength < 0) throw new ArgumentOutOfRangeException("newLength");
            EnsureCapacity(newLength);
            if (newLength > length) Array.Clear(data, length, newLength - length);
            length = newLength;
        }
        public void Truncate(int newLength) { if (newLength < length) SetLength(newLength); }
        public void TruncateTo(int newLength) { Truncate(newLength); }

        public void Clear() { length = 0; }
        public void Reset() { length = 0; }
        public void ResetLength() { length = 0; }

        /// <summary>Ends a write: white space (space, tab, CR, LF, FF, NUL) at both ends is dropped.</summary>
        public void Flush() { Trim(); }

        private static bool IsWhite(byte b) { return b == 32 || b == 9 || b == 13 || b == 10 || b == 12 || b == 0; }

        // ------------------------------------------------------------ reading

        public byte[] ToArray()
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, 0, result, 0, length);
            return result;
        }
        public byte[] GetBytes() { return ToArray(); }
        public byte[] ToByteArray() { return ToArray(); }

        public string GetString() { return Encoding.Latin1.GetString(data, 0, length); }
        public string GetText() { return GetString(); }
        public string ToText() { return GetString(); }
        public override string ToString() { return GetString(); }

        public char CharAt(int index) { return (char)ByteAt(index); }
        public int GetByteAt(int index) { return ByteAt(index); }

        private byte ByteAt(int index)
        {
            if (index < 0 || index >= length) throw new ArgumentOutOfRangeException("index");
            return data[index];
        }

        /// <summary>The content read as a decimal integer (optional sign); 0 when it is not one.</summary>
        public int ToInt()
        {
            int value;
            return int.TryParse(GetString().Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // ------------------------------------------------------------ comparing and searching

        public bool ContentEquals(byte[] other)
        {
            if (other == null || other.Length != length) return false;
            return data.AsSpan(0, length).SequenceEqual(other);
        }
        public bool EqualsBytes(byte[] other) { return ContentEquals(other); }
        public bool EqualsString(string text) { return text != null && ContentEquals(Encoding.Latin1.GetBytes(text)); }
        public bool EqualsText(string text) { return EqualsString(text); }

        public bool StartsWith(string text)
        {
            if (text.Length > length) return false;
            for (int i = 0; i < text.Length; i++) {
                if (data[i] != (byte)text[i]) return false;
            }
            return true;
        }

        public int IndexOf(string text) { return IndexOf(text, 0); }

        public int IndexOf(string text, int start)
        {
            byte[] pattern = Encoding.Latin1.GetBytes(text);
            for (int i = Math.Max(0, start); i + pattern.Length <= length; i++) {
                if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
            }
            return -1;
        }

        public int IndexOfChar(char c) { return Array.IndexOf(data, (byte)c, 0, length); }
        public int LastIndexOf(char c) { return length == 0 ? -1 : Array.LastIndexOf(data, (byte)c, length - 1, length); }

        // ------------------------------------------------------------ replacing the content

        public void Assign(byte[] bytes) { AssignRange(bytes, 0, bytes.Length); }
        public void SetBytes(byte[] bytes) { Assign(bytes); }
        public void AssignBytes(byte[] bytes) { Assign(bytes); }
        public void AssignFirst(byte[] bytes, int count) { AssignRange(bytes, 0, count); }
        public void AssignFirstBytes(byte[] bytes, int count) { AssignRange(bytes, 0, count); }
        public void SetRange(byte[] bytes, int offset, int count) { AssignRange(bytes, offset, count); }

        public void AssignRange(byte[] bytes, int offset, int count)
        {
            length = 0;
            AppendRange(bytes, offset, count);
        }

        public void AssignFrom(ByteBuffer other) { AssignRange(other.data, 0, other.length); }
        public void AssignString(string text) { Assign(Encoding.Latin1.GetBytes(text ?? "")); }
        public void SetString(string text) { AssignString(text); }
        public void SetText(string text) { AssignString(text); }

        // ------------------------------------------------------------ editing

        /// <summary>Keeps count bytes starting at start.</summary>
        public void Crop(int start, int count)
        {
            Buffer.BlockCopy(data, start, data, 0, count);
            length = count;
        }

        public void RemoveFirst(int count)
        {
            count = Math.Min(count, length);
            Buffer.BlockCopy(data, count, data, 0, length - count);
            length -= count;
        }

        /// <summary>Drops white space at both ends.</summary>
        public void Trim()
        {
            int start = 0;
            while (start < length && IsWhite(data[start])) start++;
            int end = length;
            while (end > start && IsWhite(data[end - 1])) end--;
            Crop(start, end - start);
        }

        // ------------------------------------------------------------ appending

        public void AppendRange(byte[] bytes, int offset, int count)
        {
            EnsureCapacity(length + count);
            Buffer.BlockCopy(bytes, offset, data, length, count);
            length += count;
        }
        public void Append(byte[] bytes, int offset, int count) { AppendRange(bytes, offset, count); }
        public void Write(byte[] bytes, int offset, int count) { AppendRange(bytes, offset, count); }
        public void WriteRange(byte[] bytes, int offset, int count) { AppendRange(bytes, offset, count); }
        public void PutRange(byte[] bytes, int offset, int count) { AppendRange(bytes, offset, count); }
        public void Append(byte[] bytes) { AppendRange(bytes, 0, bytes.Length); }
        public void AppendBytes(byte[] bytes) { AppendRange(bytes, 0, bytes.Length); }
        public void AppendBytes(byte[] bytes, int count) { AppendRange(bytes, 0, count); }
        public void Write(byte[] bytes) { AppendRange(bytes, 0, bytes.Length); }
        public void WriteBytes(byte[] bytes) { AppendRange(bytes, 0, bytes.Length); }
        public void PutBytes(byte[] bytes) { AppendRange(bytes, 0, bytes.Length); }

        public void AppendByte(int b)
        {
            EnsureCapacity(length + 1);
            data[length++] = (byte)b;
        }
        public void Append(byte b) { AppendByte(b); }
        public void WriteByte(int b) { AppendByte(b); }
        public void PutByte(int b) { AppendByte(b); }
        public void AppendChar(char c) { AppendByte(c); }
        public void WriteChar(char c) { AppendByte(c); }
        public void PutChar(char c) { AppendByte(c); }

        /// <summary>Appends count bytes of the given value.</summary>
        public void Fill(int count, int value)
        {
            EnsureCapacity(length + count);
            for (int i = 0; i < count; i++) data[length++] = (byte)value;
        }

        public void AppendString(string text) { Append(Encoding.Latin1.GetBytes(text ?? "")); }
        public void AppendText(string text) { AppendString(text); }
        public void AppendAscii(string text) { AppendString(text); }
        public void WriteString(string text) { AppendString(text); }
        public void PutString(string text) { AppendString(text); }

        /// <summary>Appends the first count chars of text and returns how many it appended.</summary>
        public int AppendString(string text, int count)
        {
            count = Math.Min(count, text.Length);
            AppendString(text.Substring(0, count));
            return count;
        }
        public void AppendChars(string text, int count) { AppendString(text, count); }

        public void AppendInt(int value) { AppendString(value.ToString(CultureInfo.InvariantCulture)); }
        public void WriteInt(int value) { AppendInt(value); }
        public void AppendLong(long value) { AppendString(value.ToString(CultureInfo.InvariantCulture)); }
    }
}
