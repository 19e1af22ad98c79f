/*
 * Adds QUIC variable-length integers to TlsBuffer. The top two bits of the first byte give the
 * encoded size (1, 2, 4 or 8 bytes) and the remaining bits hold the value big-endian, so only
 * values from 0 to 2^62-1 fit. Frames use WriteVarInt and ReadVarInt for most fields and the
 * length-prefixed helpers for byte strings; the sized variants also write the encoded length so
 * the reader can check it. Reading and writing share TlsBuffer's Position and DataLength, and
 * Reset rewinds both.
 */
namespace PdfSigning
{
    internal class PacketBuffer : TlsBuffer
    {
        public PacketBuffer()
        {
        }

        public PacketBuffer(byte[] data) : base(data)
        {
        }

        /// <summary>
        /// Negative values throw, but values above the 8-byte limit return -1 instead of throwing.
        /// </summary>
        public static int VarIntLength(long value)
        {
            if (value < 0)
            {
                throw new PdfException(-1, "Failed to write variable length integer: " + value.ToString());
            }
            if (value <= 63)
            {
                return 1;
            }
            if (value <= 16383)
            {
                return 2;
            }
            if (value <= 1073741823)
            {
                return 4;
            }
            if (value <= 4611686018427387903L)
            {
                return 8;
            }
            return -1;
        }

        public void WriteVarInt(long value)
        {
            if (value >= 0 && value <= 63)
            {
                AppendByte((byte)value);
                return;
            }
            if (value >= 0 && value <= 16383)
            {
                // Example: 300 is written as 0x41 0x2C. The 64 flag marks the two-byte form, and
                // 300 >> 8 = 1 fills the low bits.
                WriteByte((int)((int)value >> 8 | 64));
                WriteByte((int)((int)value & 255));
                return;
            }
            if (value >= 0 && value <= 1073741823)
            {
                // 128 marks the four-byte form; 192 further down marks the eight-byte form.
                WriteByte((int)((int)(value >> 24 & 255L) | 128));
                WriteByte((int)(value >> 16 & 255L));
                WriteByte((int)(value >> 8 & 255L));
                WriteByte((int)(value & 255L));
                return;
            }
            if (value >= 0 && value <= 4611686018427387903L)
            {
                WriteByte((int)((int)(value >> 56 & 255L) | 192));
                WriteByte((int)(value >> 48 & 255L));
                WriteByte((int)(value >> 40 & 255L));
                WriteByte((int)(value >> 32 & 255L));
                WriteByte((int)(value >> 24 & 255L));
                WriteByte((int)(value >> 16 & 255L));
                WriteByte((int)(value >> 8 & 255L));
                WriteByte((int)(value & 255L));
                return;
            }
            throw new PdfException(-1, "Failed to write variable length integer.");
        }

        /// <summary>
        /// Writes the number of bytes the value will take as a varint, then the value itself, so
        /// 300 becomes 0x02 0x41 0x2C.
        /// </summary>
        public void WriteSizedVarInt(long value)
        {
            int size = 8;
            if (value >= 0L && value <= 63L)
            {
                size = 1;
            }
            else if (value >= 0L && value <= 16383L)
            {
                size = 2;
            }
            else if (value >= 0L && value <= 1073741823L)
            {
                size = 4;
            }
            else
            {
                if (value < 0L || value > 4611686018427387903L)
                {
                    throw new PdfException(-1, "Invalid variable length integer.");
                }
                size = 8;
            }
            WriteVarInt((long)size);
            WriteVarInt(value);
        }

        public long ReadVarIntEncoded(int[] encodedLength)
        {
            long value = (long)(ReadByte() & 255);
            // The two top bits n select 1 << n bytes: 0x41 gives n = 1, so length 2, and joining
            // the next byte 0x2C gives 300.
            int length = 1 << (((int)value & 192) >> 6);
            value &= 63L;
            // Callers that need the encoded size pass a one-element array; null or an empty array
            // skips it.
            if (encodedLength != null && encodedLength.Length != 0)
            {
                encodedLength[0] = length;
            }
            if (length == 1)
            {
                return value;
            }
            if (length == 2)
            {
                return value << 8 | (long)(ReadByte() & 255);
            }
            if (length == 4)
            {
                // The remaining three or seven bytes come from ReadInt24 and ReadSized and are
                // joined below the six value bits of the first byte.
                return value << 24 | ReadInt24();
            }
            if (length == 8)
            {
                return value << 56 | ReadSized(7);
            }
            throw new PdfException(-1, "Failed to decode variable length integer.");
        }

        public long ReadVarInt()
        {
            return ReadVarIntEncoded(null);
        }

        public long ReadSizedVarInt()
        {
            int size = (int)this.ReadVarInt();
            int[] encodedLength = new int[1];
            long value = this.ReadVarIntEncoded(encodedLength);
            // Rejects input whose stated size doesn't match the encoding actually used, such as
            // 0x01 followed by a two-byte varint.
            if (size != encodedLength[0])
            {
                throw new PdfException(-1, "Failed to decode length and variable length integer.");
            }
            return value;
        }

        public void WriteVarIntThenSized(long first, long second)
        {
            WriteVarInt(first);
            WriteSizedVarInt(second);
        }

        public void WriteLengthPrefixedBytes(byte[] data)
        {
            // data must be non-null; an empty array writes only the zero length.
            WriteVarInt((long)data.Length);
            if (data.Length == 0)
            {
                return;
            }
            WriteBytes(data);
        }

        public void WriteString(string text)
        {
            // Null or empty text writes only a zero length.
            if (StringUtil.IsNullOrEmptyText(text))
            {
                WriteVarInt(0L);
                return;
            }
            // The prefix is the character count of text.
            WriteVarInt((long)text.Length);
            byte[] bytes = StringUtil._G8c(text);
            WriteBytes(bytes);
        }

        public void TrimUnusedBytes()
        {
            // Scans back from the end for the last non-zero byte and cuts DataLength to just after
            // it. Example: [5, 0, 0] becomes length 1. A buffer of only zeros is left unchanged,
            // because index ends at -1.
            int index = this.DataLength - 1;
            while (index >= 0)
            {
                if (this.Data[index] != 0)
                {
                    break;
                }
                index--;
            }
            if (index >= 0 && index < this.DataLength - 1)
            {
                this.DataLength = index + 1;
            }
        }

        public override void Reset()
        {
            // Only the counters are reset; the bytes already in Data are not cleared.
            Position = 0;
            DataLength = 0;
        }
    }
}
