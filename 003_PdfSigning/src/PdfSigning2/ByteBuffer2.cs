namespace PdfSigning2
{
    using System;
    using System.Text;

    /// <summary>
    /// Growable byte array (a byte output stream) with search and cut helpers. Text goes in and
    /// out through the buffer's encoding, ISO-8859-1 unless set. Positions are zero-based;
    /// AppendRange, GetRange, SubArray and Slice take (start, end), Append and Remove take
    /// (start, count). Several members do the same job under the names their callers use.
    /// </summary>
    internal class ByteBuffer2
    {
        private byte[] data;
        private int length;
        private Encoding encoding = Encoding.Latin1;

        public ByteBuffer2() : this(64) { }
        public ByteBuffer2(int capacity) { data = new byte[Math.Max(16, capacity)]; }
        public ByteBuffer2(byte[] initial) : this(initial, 0, initial.Length) { }

        public ByteBuffer2(byte[] initial, int offset, int count) : this(count)
        {
            Append(initial, offset, count);
        }

        private void EnsureCapacity(int needed)
        {
            if (needed > data.Length) Array.Resize(ref data, Math.Max(needed, data.Length * 2));
        }

        // ------------------------------------------------------------ size and reset

        public int GetLength() { return length; }
        public int Length() { return length; }
        public int Size() { return length; }
        public int ContentLength() { return length; }

        public void Clear() { length = 0; }
        public void Reset() { length = 0; }
        public void ResetLength() { length = 0; }

        /// <summary>Cuts the content to newLength bytes; a longer length leaves it as it is.</summary>
        public void Truncate(int newLength) { if (newLength >= 0 && newLength < length) length = newLength; }

        // ------------------------------------------------------------ encoding

        public void SetEncoding(Encoding value) { encoding = value ?? Encoding.Latin1; }
        public void SetEncoding(string charset) { encoding = StringHelper.GetEncoding(charset); }
        public void UseCharset(string charset) { SetEncoding(charset); }

        // ------------------------------------------------------------ reading

        public byte[] ToArray() { return GetRange(0, length); }
        public byte[] GetBytes() { return ToArray(); }
        public byte[] ToBytes() { return ToArray(); }
        public byte[] GetOctets() { return ToArray(); }

        /// <summary>The backing array; only its first GetLength() bytes are content.</summary>
        public byte[] GetBuffer() { return data; }
        public byte[] GetBackingArray() { return data; }

        public int GetByte(int index) { return ByteAt(index); }

        public int ByteAt(int index)
        {
            if (index < 0 || index >= length) throw new ArgumentOutOfRangeException("index");
            return data[index];
        }

        /// <summary>The bytes from start up to (not including) end.</summary>
        public byte[] GetRange(int start, int end)
        {
            if (start < 0 || end > length || end < start) throw new ArgumentOutOfRangeException("end");
            byte[] result = new byte[end - start];
            Buffer.BlockCopy(data, start, result, 0, result.Length);
            return result;
        }
        public byte[] SubArray(int start, int end) { return GetRange(start, end); }
        public byte[] Slice(int start, int end) { return GetRange(start, end); }
        public byte[] CopyRange(int start, int end) { return GetRange(start, end); }

        /// <summary>The bytes from start to the end.</summary>
        public byte[] GetFrom(int start) { return GetRange(start, length); }
        public byte[] GetBytesFrom(int start) { return GetFrom(start); }
        public byte[] TailFrom(int start) { return GetFrom(start); }
        public byte[] ToArrayFrom(int start) { return GetFrom(start); }
        public byte[] GetTail(int start) { return GetFrom(start); }

        public string GetString() { return encoding.GetString(data, 0, length); }
        public string Decode() { return GetString(); }
        public string ToText() { return GetString(); }
        public override string ToString() { return GetString(); }

        public int IndexOf(byte[] pattern) { return IndexOf(data, pattern, 0, length); }
        public int IndexOfFrom(byte[] pattern, int start) { return IndexOf(data, pattern, start, length); }

        // ------------------------------------------------------------ writing

        public ByteBuffer2 Append(byte[] bytes, int offset, int count)
        {
            EnsureCapacity(length + count);
            Buffer.BlockCopy(bytes, offset, data, length, count);
            length += count;
            return this;
        }
        public ByteBuffer2 Append(byte[] bytes) { return Append(bytes, 0, bytes.Length); }
        public void AppendBytes(byte[] bytes) { Append(bytes, 0, bytes.Length); }
        public void Write(byte[] bytes) { Append(bytes, 0, bytes.Length); }
        public void Write(byte[] bytes, int offset, int count) { Append(bytes, offset, count); }
        public void WriteBytes(byte[] bytes) { Append(bytes, 0, bytes.Length); }
        public void AppendAll(byte[] bytes) { Append(bytes, 0, bytes.Length); }
        public void AddBytes(byte[] bytes) { Append(bytes, 0, bytes.Length); }

        /// <summary>Appends the bytes from start up to (not including) end.</summary>
        public void AppendRange(byte[] bytes, int start, int end) { Append(bytes, start, end - start); }

        public ByteBuffer2 Append(byte b)
        {
            EnsureCapacity(length + 1);
            data[length++] = b;
            return this;
        }
        public void AppendByte(int b) { Append((byte)b); }
        public void WriteByte(int b) { Append((byte)b); }
        /// <summary>Writes the low byte of the value.</summary>
        public void WriteInt(int b) { Append((byte)b); }
        public void PutByte(int b) { Append((byte)b); }

        public void AppendString(string text) { Append(encoding.GetBytes(text ?? "")); }
        public void WriteString(string text) { AppendString(text); }

        // ------------------------------------------------------------ replacing and editing

        public ByteBuffer2 SetBytes(byte[] bytes)
        {
            length = 0;
            return Append(bytes);
        }
        public void Assign(string text) { length = 0; AppendString(text); }
        /// <summary>Replaces the content with the first count bytes.</summary>
        public void SetContent(byte[] bytes, int count) { length = 0; Append(bytes, 0, count); }

        public void Insert(byte[] bytes, int position)
        {
            EnsureCapacity(length + bytes.Length);
            Buffer.BlockCopy(data, position, data, position + bytes.Length, length - position);
            Buffer.BlockCopy(bytes, 0, data, position, bytes.Length);
            length += bytes.Length;
        }

        /// <summary>Removes count bytes from start.</summary>
        public ByteBuffer2 Remove(int start, int count)
        {
            count = Math.Min(count, length - start);
            Buffer.BlockCopy(data, start + count, data, start, length - start - count);
            length -= count;
            return this;
        }
        public void RemoveRange(int start, int count) { Remove(start, count); }

        /// <summary>Replaces every occurrence of oldBytes with newBytes.</summary>
        public void Replace(byte[] oldBytes, byte[] newBytes)
        {
            if (oldBytes.Length == 0) return;
            ByteBuffer2 result = new ByteBuffer2(length);
            int pos = 0;
            while (true) {
                int found = IndexOf(data, oldBytes, pos, length);
                if (found < 0) break;
                result.Append(data, pos, found - pos).Append(newBytes);
                pos = found + oldBytes.Length;
            }
            result.Append(data, pos, length - pos);
            data = result.data;
            length = result.length;
        }

        // ------------------------------------------------------------ byte-array helpers

        public static bool AreEqual(byte[] a, byte[] b) { return StringHelper.BytesEqual(a, b); }
        public static bool ArraysEqual(byte[] a, byte[] b) { return StringHelper.BytesEqual(a, b); }
        public static bool SameBytes(byte[] a, byte[] b) { return StringHelper.BytesEqual(a, b); }

        /// <summary>True when count bytes of a from aOffset equal those of b from bOffset.</summary>
        public static bool RegionMatches(byte[] a, int aOffset, byte[] b, int bOffset, int count)
        {
            if (aOffset < 0 || bOffset < 0 || aOffset + count > a.Length || bOffset + count > b.Length) return false;
            return a.AsSpan(aOffset, count).SequenceEqual(b.AsSpan(bOffset, count));
        }

        public static bool StartsWith(byte[] bytes, byte[] prefix) { return RegionMatches(bytes, 0, prefix, 0, prefix.Length); }

        /// <summary>True when part is a prefix of whole (part may be the whole).</summary>
        public static bool IsPrefixOf(byte[] whole, byte[] part) { return part.Length <= whole.Length && RegionMatches(whole, 0, part, 0, part.Length); }

        /// <summary>Position of the first occurrence of pattern within [start, end) of bytes, or -1.</summary>
        public static int IndexOf(byte[] bytes, byte[] pattern, int start, int end)
        {
            end = Math.Min(end, bytes.Length);
            if (pattern.Length == 0) return start <= end ? start : -1;
            for (int i = Math.Max(0, start); i + pattern.Length <= end; i++) {
                if (bytes[i] == pattern[0] && bytes.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
            }
            return -1;
        }
        public static int IndexOf(byte[] bytes, byte[] pattern) { return IndexOf(bytes, pattern, 0, bytes.Length); }
        public static int Find(byte[] bytes, byte[] pattern) { return IndexOf(bytes, pattern); }
        public static int FindIndex(byte[] bytes, byte[] pattern) { return IndexOf(bytes, pattern); }
        public static int PositionOf(byte[] bytes, byte[] pattern) { return IndexOf(bytes, pattern); }
    }
}
