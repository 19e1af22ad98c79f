/*
 * Holds a byte array with a separate count of valid bytes, and one cursor that sequential reads
 * and writes share; the absolute index accessors ignore that cursor. Multi-byte numbers of 2 to 8
 * bytes go through a NumberCodec that the constructor gets from the virtual CreateCodec, so a
 * subclass can change the number encoding without touching the rest. Writes call EnsureCapacity
 * before copying and then advance both Position and DataLength, while reads call EnsureReadable
 * and advance only Position. Blobs and strings carry a 4-byte length prefix, which WriteSizedBytes
 * writes and ReadBlob consumes.
 */
namespace PdfSigning2
{
    using System;
    using App.CertificateStorage;

    internal class PacketBuffer
    {
        /// <summary>
        /// Data.Length can be larger than this value; bytes past DataLength are spare capacity left
        /// by growth or by the capacity constructors.
        /// </summary>
        protected internal int DataLength;       // length of valid data.
        protected internal NumberCodec Codec;      // number encoding handler.
        /// <summary>
        /// Reads and writes share this one cursor, so mixing them on the same buffer moves the same
        /// index.
        /// </summary>
        protected internal int Position;       // pos of next set/gotten data.
        protected internal bool ExpandByHalf;      // Should grow by an extra half when needing to grow.
        protected internal byte[] Data = PdfConstants.EmptyBytes;
        // ------------------------------------------------
        // constructors:
        // ------------------------------------------------
        internal PacketBuffer() {
            // CreateCodec is virtual and runs here, inside the base constructor, so an override
            // runs before any subclass constructor body.
            Codec = CreateCodec();
        }
        internal PacketBuffer(byte[] data, int offset, int length) : this() {
            SetDataRange(data, offset, length);
        }
        internal PacketBuffer(byte[] data) : this(data, 0, data.Length) {
        }
        /// <summary>
        /// The array is zero-filled and Position starts at 0, so with DataLength reset the first
        /// write lands at index 0.
        /// </summary>
        internal PacketBuffer(int capacity) : this(new byte[capacity]) {
            // This buffer is intended to be filled with data rather than having data gotten from it.
            // ex) When making a packet.
            DataLength = 0;
        }
        internal PacketBuffer(int capacity, bool expandByHalf) : this(capacity) {
            ExpandByHalf = expandByHalf;
        }
        protected internal virtual NumberCodec CreateCodec() {
            return new ManagedNumberCodec();
        }

        // ------------------------------------------------
        // Delete/replace section
        // ------------------------------------------------

        public void RemoveRange(int index, int count) {
            // Checked against DataLength, so only valid data can be removed.
            if (index + count > this.DataLength) {
                throw new EngineException("");
            }
            // The new array drops count bytes from the whole array, spare capacity included.
            // Example: Data.Length 10, DataLength 8, index 2, count 3 gives a 7-byte array with
            // DataLength 5.
            byte[] remaining = new byte[this.Data.Length - count];
            if (index > 0) {
                ArrayUtil.Copy(this.Data, 0, remaining, 0, index);
            }
            // Shifts everything after the removed range down to index. In the example, Data[5..9]
            // moves to [2..6].
            ArrayUtil.Copy(this.Data, index + count, remaining, index, remaining.Length - index);
            this.Data = remaining;
            // After removal the valid data shrinks by count and the position moves to its end;
            // any spare capacity stays outside DataLength.
            this.DataLength -= count;
            this.Position = this.DataLength;
        }

        /// <summary>
        /// The caller's array is adopted as is, and its full length counts as valid data; Position
        /// is not changed.
        /// </summary>
        public void SetData(byte[] data) {
            this.Data = data;
            this.DataLength = data.Length;
        }

        public void SetDataRange(byte[] data, int offset, int length) {
            // When the whole array is wanted it is adopted directly; a subrange goes through
            // StringHelper.CopyRange instead.
            if (offset == 0 && length == data.Length) {
                this.SetData(data);
                return;
            }
            this.SetData(StringHelper.CopyRange(data, offset, length));
        }

        // ------------------------------------------------
        // Absolute get/set section
        // ------------------------------------------------
        // Set
        public void SetByte(int index, byte value) {
            // The absolute accessors in this section neither move Position nor change DataLength,
            // and they never grow Data, so index plus width must lie within Data.
            this.Data[index] = value;
        }
        // Get
        public byte GetByte(int index) {
            return this.Data[index];
        }
        // Set
        public void SetInt16(int index, long value) {
            this.Codec.Encode(value, this.Data, index, 2);
        }
        // Get
        public int GetInt16(int index) {
            // The cast keeps the low 16 bits and sign-extends them, so a decoded 0xFFFF gives -1,
            // while the mask in GetUInt16 gives 65535.
            return (short)this.Codec.Decode(this.Data, index, 2);
        }
        // Get (Unsigned)
        public int GetUInt16(int index) {
            return (int)(this.Codec.Decode(this.Data, index, 2) & 0xFFFF);
        }
        // Set
        public void SetInt32(int index, long value) {
            this.Codec.Encode(value, this.Data, index, 4);
        }
        // Get (signed)
        public int GetInt32(int index) {
            return (int)this.Codec.Decode(this.Data, index, 4);
        }
        // Get (unsigned)
        public long GetUInt32(int index) {
            return this.Codec.Decode(this.Data, index, 4);
        }
        // Set
        public void SetInt24(int index, int value) {
            this.Codec.Encode(value, this.Data, index, 3);
        }
        // Get signed.
        public int GetInt24(int index) {
            return (int)this.Codec.Decode(this.Data, index, 3);
        }
        // Set 8
        public void SetInt64(int index, long value) {
            this.Codec.Encode(value, this.Data, index, 8);
        }
        // Get 8
        public long GetInt64(int index) {
            return this.Codec.Decode(this.Data, index, 8);
        }
        // Set bytes
        public void SetBytes(int index, byte[] source) {
            this.SetBytesRange(index, source, 0, source.Length);
        }
        // Set bytes
        public void SetBytesRange(int index, byte[] source, int sourceOffset, int length) {
            ArrayUtil.Copy(source, sourceOffset, this.Data, index, length);
        }
        // Get bytes
        public byte[] GetBytes(int index, int length) {
            return StringHelper.CopyRange(this.Data, index, length);
        }


        // ------------------------------------------------
        // Get simple section
        // ------------------------------------------------
        public virtual int GetDataLength() {
            return this.DataLength;
        }
        public virtual void CopyTo(int offset, int count, byte[] destination, int destinationOffset) {
            // Clamps count twice, first to the valid bytes after offset and then to the room left
            // in destination. Example: DataLength 10, offset 6, count 8 and 3 free slots copy 3
            // bytes.
            count = System.Math.Min(this.DataLength - offset, count);
            count = System.Math.Min(destination.Length - destinationOffset, count);
            ArrayUtil.Copy(this.Data, offset, destination, destinationOffset, count);
        }
        public int GetPosition() {
            return this.Position;
        }
        public void SetPosition(int position) {
            this.Position = position;
        }
        public void Skip(int count) {
            this.Position += count;
        }
        public virtual void Clear() {
            // Switches to the shared empty array instead of clearing the old one, so any array
            // handed out earlier is left untouched.
            this.Data = PdfConstants.EmptyBytes;
            this.Position = this.DataLength = 0;
        }
        public void ResetPosition() {
            this.Position = 0;
        }
        public int GetRemainingLength() {
            // GetDataLength is virtual, so an override also changes the result here.
            return this.GetDataLength() - this.GetPosition();
        }
        public virtual byte[] ToArray() {
            // When there is no spare capacity the internal array itself is returned, so changes
            // the caller makes to it show up in this buffer.
            if (this.DataLength == this.Data.Length) {
                return this.Data;
            }
            return StringHelper.CopyRange(this.Data, 0, this.DataLength);
        }
        public byte[] GetRawData() {
            return this.Data;
        }
        public byte[] GetBytesFrom(int index) {
            // Copies from index up to DataLength, leaving out spare capacity.
            return StringHelper.CopyRange(this.Data, index, this.DataLength - index);
        }

        // ------------------------------------------------
        // Set auto-grow section
        // ------------------------------------------------
        protected internal void EnsureCapacity(int count) {
            // Shortfall is how far Position + count goes past the array. Example: Data.Length 8,
            // Position 6, count 5 gives shortfall 3.
            int shortfall = this.Position + count - this.Data.Length;
            if (shortfall > 0) {
                byte[] expanded;
                if (this.ExpandByHalf) {
                    // With ExpandByHalf the new size adds half again. In the example (8 + 3) + 11
                    // / 2 = 16, where the plain path below gives 11.
                    expanded = new byte[this.Data.Length + shortfall + (this.Data.Length + shortfall) / 2];
                    // Only the first Position bytes are carried into the new array.
                    ArrayUtil.Copy(this.Data, 0, expanded, 0, this.Position);
                    this.Data = expanded;
                    return;
                }
                byte[] resized = new byte[this.Data.Length + shortfall];
                ArrayUtil.Copy(this.Data, 0, resized, 0, this.Position);
                this.Data = resized;
            }
        }
        public void WriteBytes(byte[] source) {
            this.WriteRange(source, 0, source.Length);
        }
        public void WriteRange(byte[] source, int offset, int length) {
            // Growth happens before the copy so the destination range exists; both counters then
            // move past the written bytes.
            this.EnsureCapacity(length);
            ArrayUtil.Copy(source, offset, this.Data, this.Position, length);
            this.Position += length;
            this.DataLength += length;
        }
        public void WriteCString(string value) {
            byte[] bytes = StringHelper.ToBytes(value);
            int i;
            // Stops at the first zero byte, so i ends at that byte's index, or at bytes.Length if
            // there is none.
            for (i = 0; i < bytes.Length && bytes[i] != 0; i++) {
            }
            this.WriteRange(bytes, 0, i);
            if (i == bytes.Length) {
                this.WriteByte(0);
            }
        }
        public void WriteBoolean(bool value) {
            this.AppendByte((byte)(value ? 1 : 0));
        }
        public void WriteByte(int value) {
            this.AppendByte((byte)value);
        }
        public void AppendByte(byte value) {
            this.EnsureCapacity(1);
            this.Data[this.Position++] = value;
            this.DataLength++;
        }

        public void WriteUInt16(int value) {
            this.WriteNumber(value, 2);
        }
        public void WriteInt16(short value) {
            this.WriteNumber(value, 2);
        }
        public void WriteInt16Value(long value) {
            this.WriteNumber(value, 2);
        }
        public void WriteInt24(int value) {
            this.WriteNumber(value, 3);
        }
        public void WriteInt32(int value) {
            this.WriteNumber(value, 4);
        }
        public void WriteUInt32(long value) {
            this.WriteNumber(value, 4);
        }
        public void WriteInt48(long value) {
            this.WriteNumber(value, 6);
        }
        public void WriteInt64(long value) {
            this.WriteNumber(value, 8);
        }
        private void WriteNumber(long value, int size) {
            // Reserves room for the full width once, then lets the codec write in place at
            // Position.
            this.EnsureCapacity(size);
            this.Codec.Encode(value, this.Data, this.Position, size);
            this.Position += size;
            this.DataLength += size;
        }

        public void WriteStringRange(string value, int start, int length) {
            this.WriteBlob(StringHelper.ToBytes(StringHelper.Substring(value, start, length)));
        }
        public void WriteStringWithEncoding(string value, string encoding) {
            this.WriteBlob(StringHelper.EncodeString(value, encoding));
        }
        public void WriteString(string value) {
            this.WriteBlob(StringHelper.ToBytes(value));
        }
        public virtual void WriteBlob(byte[] source) {
            this.WriteSizedBytes(source, 0, source.Length);
        }
        public void WriteSizedBytes(byte[] source, int offset, int length) {
            // Reserves the 4-byte length prefix and the payload together, so the two writes below
            // cause at most one growth.
            this.EnsureCapacity(length + 4);
            this.WriteInt32(length);
            this.WriteRange(source, offset, length);
        }
        public void WriteZeros(int count) {
            this.EnsureCapacity(count);
            CryptoProvider.FillRandomBytes(this.Data, this.Position, count);
            this.Position += count;
            this.DataLength += count;
        }
        public void WriteBigIntegerBytes(byte[] source, int offset, int length) {
            // If the high bit of the first byte is set, a zero byte is put in front so the value
            // reads as non-negative. Example: {0x80, 0x01} is written as length 3 followed by 00
            // 80 01.
            if ((source[offset] & 255) < 128) {
                this.WriteSizedBytes(source, offset, length);
                return;
            }
            this.EnsureCapacity(length + 1);
            this.WriteInt32(length + 1);
            this.WriteByte(0);
            this.WriteRange(source, offset, length);
        }

        /// <summary>
        /// Inserts a byte array into the packet at a given position and updates the seek position.
        /// </summary>
        /// <param name="loc"> Index to perform insertion </param>
        /// <param name="buf"> Buffer to be inserted </param>
        public void InsertBytes(int loc, byte[] buf) {
            // Null or empty input is a no-op; loc may range from 0 to DataLength, and the top of
            // that range is handled as an append.
            if (buf != null && buf.Length != 0) {
                if (loc < 0 || loc > this.DataLength) {
                    throw new EngineException(0, "Invalid index.");
                }
                if (loc == this.DataLength) {
                    this.WriteBytes(buf);
                    return;
                }
                int savedPosition = this.Position;
                // EnsureCapacity copies only the bytes before Position, so Position is briefly set
                // to DataLength to keep all valid bytes across a growth, then put back.
                this.Position = this.DataLength;
                this.EnsureCapacity(buf.Length);
                this.Position = savedPosition;
                // Moves the tail from loc up by buf.Length to open a gap, and the new bytes then
                // fill it.
                ArrayUtil.Copy(this.Data, loc, this.Data, loc + buf.Length, this.DataLength - loc);
                ArrayUtil.Copy(buf, 0, this.Data, loc, buf.Length);
                this.DataLength += buf.Length;
                // A cursor at or past loc is moved by the inserted length so it still points at
                // the same byte.
                if (this.Position >= loc) {
                    this.Position += buf.Length;
                }
            }
        }
        protected internal void EnsureReadable(int count) {
            // Example: Position 10, DataLength 12 and count 4 throws, since only 2 valid bytes
            // remain.
            if (this.Position + count > this.DataLength) {
                throw new EngineException(0, "Packet too short.");
            }
        }
        public int ReadBytesInto(byte[] destination, int offset, int count) {
            // Clamps to the bytes left before DataLength and returns the number actually copied,
            // which can be less than requested.
            count = System.Math.Min(this.DataLength - this.Position, count);
            ArrayUtil.Copy(this.Data, this.Position, destination, offset, count);
            this.Position += count;
            return count;
        }

        public byte[] ReadBytes(int count) {
            // The check comes first, so the clamp in ReadBytesInto never shortens this read and
            // the result is always filled.
            this.EnsureReadable(count);
            byte[] result = new byte[count];
            this.ReadBytesInto(result, 0, count);
            return result;
        }
        public byte[] ReadRemaining() {
            // Reads every valid byte from Position to DataLength.
            return this.ReadBytes(this.DataLength - this.Position);
        }


        // ------------------------------------------------
        // Get section
        // ------------------------------------------------
        public string ReadCString() {
            int end = 0;
            end = this.Position;
            // Scans from Position for the first zero byte, staying within the valid data.
            while (end < this.DataLength && this.Data[end] != 0) {
                end++;
            }
            if (end > this.DataLength) {
                string message = "Could not find null terminator for string.";
                throw new EngineException(0, message);
            }
            string result = StringHelper.GetString(this.Data, this.Position, end - this.Position);
            // Moves one past end so the next read starts after the terminator.
            this.Position = end + 1;
            return result;
        }
        public bool ReadBoolean() {
            return this.ReadByte() != 0;
        }
        public byte ReadByte() {
            this.EnsureReadable(1);
            return this.Data[this.Position++];
        }
        public long ReadSized(int size) {
            this.EnsureReadable(size);
            // EnsureReadable has already checked that size bytes remain; the codec decodes them,
            // and the cursor then moves past them.
            long result = this.Codec.Decode(this.Data, this.Position, size);
            this.Position += size;
            return result;
        }
        public short ReadInt16() {
            return (short)this.ReadSized(2);
        }
        public int ReadUInt16() {
            return (int)(this.ReadSized(2) & 65535L);
        }
        public int ReadInt24() {
            return (int)this.ReadSized(3);
        }
        public int ReadInt32() {
            return (int)this.ReadSized(4);
        }
        public long ReadInt48() {
            return this.ReadSized(6);
        }
        public long ReadInt64() {
            return this.ReadSized(8);
        }
        public string ReadEncodedString(string encoding) {
            return StringHelper.DecodeString(this.ReadBlob(), encoding);
        }
        public string ReadString() {
            return StringHelper.BytesToString(this.ReadBlob());
        }
        public virtual byte[] ReadBlob() {
            // Reads the 4-byte length prefix that WriteSizedBytes writes, then exactly that many
            // bytes.
            int length = this.ReadInt32();
            return this.ReadBytes(length);
        }
        public virtual byte[] ReadBitField() {
            // The prefix counts bits, rounded up to whole bytes; for example 9 bits reads 2 bytes
            // and 16 reads 2.
            return this.ReadBytes((this.ReadInt32() + 7) / 8);
        }
    }
}
