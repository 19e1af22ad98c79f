/*
 * Base type for PDF objects, holding a type code from the constants below, the owning document, a
 * parent object and four byte arrays: data, encodedData, prefix and extra. The constructor seeds
 * encodedData and prefix with the document's newline bytes. Writing goes through Write2 or
 * WriteAsync, which first run the overridable PrepareWrite or PrepareAsync hook, then record where
 * the object starts and how long its data is, then emit data followed by encodedData. WriteTo and
 * WriteContentAsync emit data alone and record nothing. ToString19 summarises the type, size,
 * offset and data.
 */
using System;
using System.IO;
using System.Threading.Tasks;


namespace PdfSigning
{
    /// <summary>
    /// PDF Objects
    /// </summary>
    internal class PdfObject : DocumentBase
    {
        /// <summary>
        /// Type codes held in objectType; GetTypeName maps each one to a display name, and IsType
        /// compares against them.
        /// </summary>
        public const int TypeArray = 1;
        public const int TypeBool = 2;
        public const int TypeComment = 3;
        public const int TypeDictionary = 4;
        public const int TypeEndArray = 5;
        public const int TypeEndDictionary = 6;
        public const int TypeEndObj = 7;
        public const int TypeIndirect = 8;
        public const int TypeName = 9;
        public const int TypeNull = 10;
        public const int TypeReal = 11;
        public const int TypeRef = 12;
        public const int TypeStream = 13;
        public const int TypeString = 14;
        public const int TypeXRef = 15;
        public const int TypeOpaque = 16;

        /// <summary>
        /// Body bytes emitted by every write method; CopyTo leaves the target's data empty.
        /// </summary>
        public byte[] data = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Written after data by Write2 and WriteAsync, and only when it is non-empty.
        /// </summary>
        public byte[] encodedData = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Starts as the document's newline bytes; SetPrefix and SetPrefixChar replace it.
        /// </summary>
        protected internal byte[] prefix = SecurityProviderBase.EmptyBytes;
        private byte[] extra = SecurityProviderBase.EmptyBytes;
        public PdfDocument source;
        public PdfObject parent;
        protected internal PdfObject(PdfDocument a, int b)
        {
            source = a;
            // With no document, or with a document whose newline bytes are empty, encodedData and
            // prefix stay empty. Otherwise both start from those bytes, so a two-byte newline
            // gives two bytes in each.
            if (a != null)
            {
                byte[] c = a.GetNewLineBytes();
                if (c.Length != 0)
                {
                    SetEncodedData(c);
                    SetPrefix(c);
                }
            }
            objectType = b;
        }

        public int ObjectType()
        {
            return objectType;
        }

        public void SetSource(PdfDocument a)
        {
            source = a;
        }

        public PdfDocument GetSource()
        {
            return source;
        }

        public virtual void WriteTo(ByteBuffer2 a)
        {
          a.Write(GetData());
        }

        /// <summary>
        /// Runs the write on the thread pool through Task.Run; like WriteTo, it records no position
        /// or size.
        /// </summary>
        public virtual async Task WriteContentAsync(ByteBuffer2 a)
        {
            await Task.Run(() =>
            {
                a.Write(this.GetData());
            });
        }

        protected internal byte[] GetData()
        {
          return data;
        }

        public virtual void SetData(byte[]
                a)
        {
          data = StringUtil.CloneBytes(a);
        }
        public virtual async Task SetDataAsync(byte[] a)
        {
            this.data = StringUtil.CloneBytes(a);
        }
        public byte[] GetEncodedData()
        {
          return encodedData;
        }

        public void WriteEncodedTo(ByteBuffer2 a)
        {
          a.Write(encodedData);
        }

        public int GetEncodedLength()
        {
          return encodedData.Length;
        }

        public void SetEncodedData(byte[]
                a)
        {
          encodedData = StringUtil.CloneBytes(a);
        }

        public void ClearEncodedData()
        {
          encodedData = SecurityProviderBase.EmptyBytes;
        }

        public byte[] GetPrefix()
        {
          return prefix;
        }

        /// <summary>
        /// The char is cast to a byte, so only its low 8 bits are kept: a space gives 0x20.
        /// </summary>
        public void SetPrefixChar(char
                a)
        {
          prefix = new byte[1];
          prefix[0] = ((byte) a);
        }

        public void SetPrefix(byte[]
                a)
        {
          prefix = StringUtil.CloneBytes(a);
        }

        public bool IsFlagged()
        {
          return flagged;
        }

        public PdfObject GetParent()
        {
          return parent;
        }

        public void SetParent(PdfObject a)
        {
          parent = a;
        }

        public long GetPosition()
        {
          return position;
        }

        public long GetSize()
        {
          return size;
        }

        public long GetOffset()
        {
          return offset;
        }
        public byte[] GetExtra()
        {
          return extra;
        }

        public void SetExtra(byte[]
                a)
        {
          extra = StringUtil.CloneBytes(a);
        }

        /// <summary>
        /// Gives the target this object's encodedData, prefix, flag and extra bytes, but resets its
        /// parent, data, position, size and offset. The target's objectType and source are left
        /// unchanged.
        /// </summary>
        protected internal void CopyTo(PdfObject
                a)
        {
          a.parent = null;
          a.data = SecurityProviderBase.EmptyBytes;
          a.encodedData = StringUtil.CopyRange(encodedData, 0, encodedData.Length);
          a.prefix = StringUtil.CopyRange(prefix, 0, prefix.Length);
          a.flagged = flagged;
          a.position = 0L;
          a.size = 0L;
          a.offset = 0L;
          a.extra = StringUtil.CloneBytes(extra);
        }

        public virtual void PrepareWrite()
        {
        }

        public virtual async Task PrepareAsync()
        {
        }

        /// <summary>
        /// PrepareWrite runs first, so an override can set data before it is measured. Example:
        /// with the buffer at position 500, 20 bytes of data and 2 bytes of encodedData, position
        /// becomes 500 and size becomes 20, and the buffer ends at 522; size excludes encodedData.
        /// </summary>
        public virtual void Write2(ByteBuffer2 a)
        {
            PrepareWrite();
            position = a.GetPosition();
            size = data.Length;
            a.Write(data);
            if (encodedData.Length != 0)
            {
                a.Write(encodedData);
            }
        }
        /// <summary>
        /// Same steps as Write2, but it awaits PrepareAsync instead of calling PrepareWrite.
        /// </summary>
        public virtual async Task WriteAsync(ByteBuffer2 a)
        {
            await PrepareAsync();
            this.position = a.GetPosition();
            this.size = this.data.Length;
            a.Write(this.data);
            if (this.encodedData.Length != 0)
            {
                a.Write(this.encodedData);
            }
        }
        public override string ToString19()
        {
            var sb = new TextBuilder();
            sb.Append("\"");
            sb.Append("Type: ");
            sb.Append(GetTypeName(objectType));
            sb.Append(", Size: ");
            sb.AppendNumber(GetSize());
            sb.Append(", Offset: ");
            sb.AppendNumber(GetOffset());
            // Printable data is shown as text; otherwise only the first 100 bytes at most are
            // shown, as hex.
            if (StringUtil.IsPrintable(data))
            {
                sb.Append(", Data: ");
                sb.Append(StringUtil.BytesToString(data));
            }
            else
            {
                sb.Append(", Raw data: ");
                var hexBytes = data;
                if (data.Length > 100)
                    hexBytes = StringUtil.CopyRange(data, 0, 100);
                sb.Append(StringUtil.ToHex(hexBytes));
            }
            sb.Append("\"");
            return sb.GetText();
        }

        /// <summary>
        /// Returns false for a null object instead of throwing.
        /// </summary>
        public static bool IsType(PdfObject
                a, int b)
        {
            return a != null && a.ObjectType() == b;
        }

        public static string GetTypeName(int
                a)
        {
            switch (a)
            {
                case TypeArray:
                    return "Array";
                case TypeBool:
                    return "Bool";
                case TypeComment:
                    return "Comment";
                case TypeDictionary:
                    return "Dictionary";
                case TypeEndArray:
                    return "End array";
                case TypeEndDictionary:
                    return "End dictionary";
                case TypeEndObj:
                    return "End obj";
                case TypeIndirect:
                    return "Indirect";
                case TypeName:
                    return "Name";
                case TypeNull:
                    return "Null";
                case TypeReal:
                    return "Real";
                case TypeRef:
                    return "Ref";
                case TypeStream:
                    return "Stream";
                case TypeString:
                    return "String";
                case TypeXRef:
                    return "XRef";
                case TypeOpaque:
                    return "Opaque";
                default:
                    // Codes outside 1 to 16 are printed with their number, for example "Unknown
                    // (42)".
                    return "Unknown (" + a + ")";
            }
        }

        public bool flagged = false;
        /// <summary>
        /// Within this class, position and size are recorded by Write2 and WriteAsync, while offset
        /// is only ever reset, by CopyTo.
        /// </summary>
        public long position = 0L;
        public long size = 0L;
        public long offset = 0L;
        private int objectType;
    }
}
