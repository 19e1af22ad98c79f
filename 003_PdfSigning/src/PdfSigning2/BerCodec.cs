/*
 * Reads and writes ASN.1 BER encodings in one class that holds two separate sets of state.
 * Decoding walks Data between Position and Limit. ReadHeader and ReadLength parse each tag and
 * length, SeekElement counts elements from a cached offset, and the Read methods copy or interpret
 * the content that follows. Sub-decoders share the same array so that indefinite-length content
 * can be collected. A separate path, ParseChildren and ParseRecursively, splits a whole element
 * into a tree of child codecs holding copied bytes. Encoding appends tag-length-value bytes to an
 * output buffer, where Begin/End pairs reserve a header and patch its length afterwards, and
 * EncodeToResult can wrap everything in explicitTag.
 */
using PdfSigning2;
using System;
using App.CertificateStorage;
namespace PdfSigning2
{
	internal class BerCodec
	{
		/// <summary>
		/// Error codes carried by EngineException; HasNextElement and the Try methods compare
		/// against them to decide which failures to swallow.
		/// </summary>
		public const int ErrorEncoding = 445;

		public const int ErrorDecoding = 446;

		public const int ErrorNoMoreData = 447;

		public const int ErrorUnsupportedVersion = 305;

		/// <summary>
		/// Universal tag numbers. An identifier byte adds a class value and ConstructedBit to them,
		/// so SEQUENCE becomes 16 | 32 = 48, the value TagSequenceConstructed holds.
		/// </summary>
		public const int TagBoolean = 1;

		public const int TagInteger = 2;

		public const int TagBitString = 3;

		public const int TagOctetString = 4;

		public const int TagNull = 5;

		public const int TagObjectIdentifier = 6;

		public const int TagEnumerated = 10;

		public const int TagUtf8String = 12;

		public const int TagSequence = 16;

		public const int TagSet = 17;

		public const int TagPrintableString = 19;

		public const int TagT61String = 20;

		public const int TagIA5String = 22;

		public const int TagUtcTime = 23;

		/// <summary>
		/// Shift that moves bits 24–31 of a 32-bit value down to the low byte when integers are
		/// written most significant byte first.
		/// </summary>
		public const int ShiftTopByte = 24;

		public const int ClassUniversal = 0;

		public const int ClassApplication = 64;

		public const int ClassContextSpecific = 128;

		public const int ClassPrivate = 192;

		public const int ZeroFlags = 0;

		public const int ConstructedBit = 32;

		public const int TagSequenceConstructed = 48;

		public const int TagSetConstructed = 49;

		public const int LengthLongFormBit = 128;

		public const int TagVisibleString = 26;

		public const int TagBmpString = 30;

		public const int TagNumberMask = 31;

		public const int ContextTagBase = 128;

		public const int ContextConstructedTag0 = 160;

		internal const int NoValue = -1;

		internal const int ByteMask = 255;

		/// <summary>
		/// Read cursor into Data; Limit is the exclusive end, which a sub-decoder narrows to its
		/// parent's content.
		/// </summary>
		protected internal int Position;

		/// <summary>
		/// elementOffset and elementIndex cache where the element numbered elementIndex starts, so
		/// SeekElement can move forward from there instead of rescanning from zero.
		/// </summary>
		private int elementOffset;

		private int elementIndex;

		protected internal int Limit;

		protected internal int Tag;

		protected internal int ContentLength;

		/// <summary>
		/// Set by ReadLength for the header just read. IsInnerIndefinite instead tells whether this
		/// decoder reads the content of an indefinite-length parent, which ends in a 00 00 marker.
		/// </summary>
		protected internal bool IsIndefinite;

		protected internal bool IsInnerIndefinite;

		protected internal bool IsEndOfContents;

		/// <summary>
		/// Tag used by EncodeToResult and WriteEncodedChild to wrap the whole output; 0 means no
		/// wrapper. On decoded children it holds the tag of the element they came from.
		/// </summary>
		private int explicitTag;

		/// <summary>
		/// Encoding buffer. Only the parameterless constructor and Reset create it, so the write
		/// methods need one of them to have run first.
		/// </summary>
		private MemoryBuffer output;

		protected internal BerCodec Parent;

		/// <summary>
		/// Offset within output at which an indefinite-length encoding from a child begins; a
		/// nonzero value makes EncodeToResult emit this level as indefinite too.
		/// </summary>
		internal int prefixLength;

		/// <summary>
		/// Filled only by ParseChildren; it stays null until then, so GetChildCount reports 0.
		/// </summary>
		private ObjectList children;

		protected internal byte[] Data = PdfConstants.EmptyBytes;

		internal bool UseDefiniteLength = true;

		/// <summary>
		/// Stack of output offsets, one per open Begin call, each pointing at the tag byte whose
		/// length the matching End call patches.
		/// </summary>
		private ObjectList lengthOffsets = new ObjectList();

		/// <summary>
		/// Sub-decoder over the parent's array; CreateSubDecoder then sets Position and, for
		/// definite lengths, a narrower Limit.
		/// </summary>
		internal BerCodec(byte[] data, int tag, BerCodec parent)
		{
			this.Data = data;
			this.explicitTag = tag;
			this.IsInnerIndefinite = parent.IsIndefinite;
			this.Limit = data.Length;
			this.Parent = parent;
		}

		internal BerCodec(byte[] data, int tag)
		{
			this.Data = data;
			this.explicitTag = tag;
			this.Limit = data.Length;
		}

		/// <summary>
		/// Decoder over the whole array, starting at Position 0.
		/// </summary>
		internal BerCodec(byte[] data)
		{
			this.Data = data;
			this.Limit = data.Length;
		}

		/// <summary>
		/// Returns the codec to an empty state for encoding; the IsIndefinite flags, children and
		/// UseDefiniteLength are left as they are.
		/// </summary>
		internal void Reset()
		{
			this.output = new MemoryBuffer();
			this.Data = PdfConstants.EmptyBytes;
			this.explicitTag = 0;
			this.Parent = null;
			this.Position = 0;
			this.elementOffset = 0;
			this.elementIndex = 0;
			this.Limit = 0;
			this.Tag = 0;
			this.ContentLength = 0;
			this.lengthOffsets.Clear();
		}

		public int GetContentLength()
		{
			return this.ContentLength;
		}

		internal int GetExplicitTag()
		{
			return this.explicitTag;
		}

		internal int GetTag()
		{
			return this.Tag;
		}

		internal byte[] GetData()
		{
			return this.Data;
		}

		/// <summary>
		/// Grows the buffer for streamed input by copying old and new bytes into a fresh array.
		/// Limit must equal Data.Length beforehand for the copy to line up. A null argument appends
		/// nothing.
		/// </summary>
		internal void AppendData(byte[] data)
		{
			if (data == null)
			{
				data = new byte[0];
			}
			byte[] array = this.Data;
			this.Limit += data.Length;
			this.Data = new byte[this.Limit];
			ArrayUtil.Copy(array, 0, this.Data, 0, array.Length);
			ArrayUtil.Copy(data, 0, this.Data, array.Length, data.Length);
		}

		internal bool IsAtEnd()
		{
			return !this.HasNextElement();
		}

		/// <summary>
		/// Looks ahead one header without consuming it. Position, ContentLength and Tag are
		/// restored afterwards, while IsIndefinite and IsEndOfContents keep the peeked values.
		/// </summary>
		protected internal virtual bool HasNextElement()
		{
			int savedPosition = this.Position;
			int savedLength = this.ContentLength;
			int savedTag = this.Tag;
			bool result;
			try
			{
				if (this.Position < this.Limit)
				{
					this.ReadHeader();
					// An end-of-contents marker closes the current indefinite level.
					if (this.IsEndOfContents)
					{
						result = false;
					}
					else if (this.IsInnerIndefinite)
					{
						// Inside indefinite content the children may themselves be indefinite, so
						// their length is not checked here.
						result = true;
					}
					else
					{
						// True when the whole content fits in Data; e.g. Position 2 with length 3
						// needs a Data.Length of at least 5.
						result = (this.Position + this.ContentLength - 1 < this.Data.Length);
					}
				}
				else
				{
					result = false;
				}
			}
			catch (EngineException ex)
			{
				// A header cut off at the buffer end means no complete element yet, not an error.
				if (ex.GetCode() == ErrorNoMoreData)
				{
					result = false;
				}
				else
				{
					throw ex;
				}
			}
			this.Position = savedPosition;
			this.ContentLength = savedLength;
			this.Tag = savedTag;
			return result;
		}

		/// <summary>
		/// Drops the bytes before Position so that reading restarts at offset 0 on a smaller array.
		/// </summary>
		internal void TrimConsumed()
		{
			this.Limit -= this.Position;
			byte[] array = this.Data;
			this.Data = new byte[this.Limit];
			ArrayUtil.Copy(array, this.Position, this.Data, 0, this.Limit);
			this.Position = 0;
		}

		/// <summary>
		/// Replaces Data with the content of the next element, so later element indexes count its
		/// children; the element cache restarts at 0.
		/// </summary>
		internal void IsolateContent()
		{
			this.ReadHeader();
			if (this.Position + this.ContentLength > this.Data.Length)
			{
				throw new EngineException(ErrorNoMoreData, "No more data.");
			}
			byte[] array = new byte[this.ContentLength];
			ArrayUtil.Copy(this.Data, this.Position, array, 0, this.ContentLength);
			this.Data = array;
			this.Limit = this.ContentLength;
			this.Position = (this.elementOffset = (this.elementIndex = 0));
		}

		/// <summary>
		/// Prints each arc as an unsigned 32-bit number and joins the arcs with dots, e.g. {1, 2,
		/// 840} gives "1.2.840".
		/// </summary>
		internal static string FormatOid(int[] oid)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			int num = oid.Length;
			for (int i = 0; i < num; i++)
			{
				stringBuilder.Append(4294967295L & oid[i]);
				if (i < num - 1)
				{
					stringBuilder.Append('.');
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Removes the first complete element, header included, from the front of the buffer and
		/// returns it, or returns null if none is complete yet. Used with AppendData, this cuts a
		/// byte stream into whole encodings. The copy starts at index 0, so the element cache must
		/// sit at the start of Data.
		/// </summary>
		internal byte[] ReadNextOctets()
		{
			byte[] result;
			if (this.HasNextElement())
			{
				// Skipping one element leaves elementOffset at that element's end, which is also
				// its total encoded size.
				this.SeekElement(1);
				byte[] array = new byte[this.elementOffset];
				ArrayUtil.Copy(this.Data, 0, array, 0, array.Length);
				this.TrimConsumed();
				this.elementOffset = this.Position;
				this.elementIndex = 0;
				this.Tag = 0;
				this.ContentLength = 0;
				this.explicitTag = 0;
				result = array;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Like ReadChild, but returns null when no further complete element is available.
		/// </summary>
		internal BerCodec TryReadChild()
		{
			BerCodec result;
			if (!this.HasNextElement())
			{
				result = null;
			}
			else
			{
				result = new BerCodec(this.ReadContent(), this.Tag);
			}
			return result;
		}

		/// <summary>
		/// Wraps the next element's content in a new decoder, whose explicitTag receives the
		/// element's tag.
		/// </summary>
		internal BerCodec ReadChild()
		{
			return new BerCodec(this.ReadContent(), this.Tag);
		}

		internal BerCodec ReadChildAt(int index)
		{
			return new BerCodec(this.ReadBytesAt(index), this.Tag);
		}

		/// <summary>
		/// Returns null when the index lies past the data or when reading fails with ignoredError;
		/// other errors propagate.
		/// </summary>
		internal BerCodec TryReadChildAt(int index, int ignoredError)
		{
			try
			{
				byte[] array = this.TryReadBytesAt(index, ignoredError);
				if (array == null)
				{
					return null;
				}
				return new BerCodec(array, this.Tag);
			}
			catch (EngineException ex)
			{
				if (ex.GetCode() != ignoredError)
				{
					throw ex;
				}
			}
			return null;
		}

		/// <summary>
		/// Null when the seek lands exactly at the end of Data.
		/// </summary>
		internal BerCodec TryReadAt(int index)
		{
			this.SeekElement(index);
			BerCodec result;
			if (this.Position >= this.Data.Length)
			{
				result = null;
			}
			else
			{
				result = new BerCodec(this.ReadContent(), this.Tag);
			}
			return result;
		}

		internal int ReadIntegerAt(int index)
		{
			this.SeekElement(index);
			return this.ReadInteger();
		}

		/// <summary>
		/// Decodes a two's-complement INTEGER at the current Position into an int. Content longer
		/// than four bytes is accepted only when the extra leading bytes are zero. The sign comes
		/// from the first remaining byte, so content FF 7F starts from -1 and yields -129.
		/// </summary>
		internal int ReadInteger()
		{
			this.ReadHeader();
			int count = this.ContentLength;
			if (this.ContentLength > 4)
			{
				for (int i = 0; i < this.ContentLength - 4; i++)
				{
					if (this.ReadByte() != 0)
					{
						throw new EngineException(ErrorDecoding, "Error decoding.");
					}
				}
				count = 4;
			}
			int value = ((this.PeekByteValue() & 128) != 0) ? -1 : 0;
			for (int j = 0; j < count; j++)
			{
				value = (value << 8 | this.ReadByte());
			}
			return value;
		}

		/// <summary>
		/// Reads an INTEGER as an unsigned 32-bit value. Five bytes are allowed only with a leading
		/// zero, so 00 FF FF FF FF gives 4294967295.
		/// </summary>
		internal long ReadUInt32At(int index)
		{
			this.SeekElement(index);
			this.ReadHeader();
			int first = this.PeekByteValue();
			if (this.ContentLength > 5 || (this.ContentLength == 5 && first != 0))
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			int value = ((first & 128) != 0) ? -1 : 0;
			for (int i = 0; i < this.ContentLength; i++)
			{
				value = (value << 8 | this.ReadByte());
			}
			return value & 4294967295L;
		}

		/// <summary>
		/// No length check is made, and only the low 32 bits are kept, so content FF gives
		/// 4294967295.
		/// </summary>
		internal long ReadLongAt(int index)
		{
			this.SeekElement(index);
			this.ReadHeader();
			int value = ((this.PeekByteValue() & 128) != 0) ? -1 : 0;
			for (int i = 0; i < this.ContentLength; i++)
			{
				value = (value << 8 | this.ReadByte());
			}
			return value & 4294967295L;
		}

		/// <summary>
		/// Sign-extended 64-bit INTEGER of at most eight significant bytes; a ninth byte is allowed
		/// only as a leading zero.
		/// </summary>
		internal long ReadInt64At(int index)
		{
			this.SeekElement(index);
			this.ReadHeader();
			int first = this.PeekByteValue();
			if (this.ContentLength > 9 || (this.ContentLength == 9 && first != 0))
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			long value = ((first & 128) != 0) ? -1L : 0L;
			for (int i = 0; i < this.ContentLength; i++)
			{
				value = (value << 8 | (long)this.ReadByte());
			}
			return value;
		}

		internal byte[] ReadBytesAt(int index)
		{
			this.SeekElement(index);
			return this.ReadContent();
		}

		/// <summary>
		/// Returns null when the seek ends at or past Limit; errors with code ignoredError also
		/// give null.
		/// </summary>
		internal byte[] TryReadBytesAt(int index, int ignoredError)
		{
			try
			{
				this.SeekElement(index);
				if (this.Position >= this.Limit)
				{
					return null;
				}
				return this.ReadContent();
			}
			catch (EngineException ex)
			{
				if (ex.GetCode() != ignoredError)
				{
					throw ex;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the next header and returns a decoder positioned at its content that shares Data
		/// with this one. For definite lengths its Limit stops at the content end. Indefinite
		/// content runs to the end of Data and is closed by SkipEndOfContents.
		/// </summary>
		protected internal virtual BerCodec CreateSubDecoder()
		{
			this.ReadHeader();
			BerCodec result = null;
			result = new BerCodec(this.Data, this.Tag, this);
			result.Position = this.Position;
			if (!this.IsIndefinite)
			{
				result.Limit = this.Position + this.ContentLength;
			}
			return result;
		}

		/// <summary>
		/// Requires the sub-decoder to have no elements left. It then steps over the 00 00 marker
		/// when its content is indefinite and hands the final position back to the parent.
		/// </summary>
		protected internal virtual void SkipEndOfContents()
		{
			if (!this.IsAtEnd())
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			if (this.IsInnerIndefinite)
			{
				this.Position += 2;
			}
			if (this.Parent != null)
			{
				this.Parent.Position = this.Position;
			}
		}

		/// <summary>
		/// Returns the content of the next element and moves past it. A definite length is copied
		/// directly. An indefinite one is treated as a constructed string whose child contents are
		/// concatenated recursively, so nested chunks flatten into one array.
		/// </summary>
		internal byte[] ReadContent()
		{
			this.ReadHeader();
			if (!this.IsIndefinite)
			{
				if (this.Position + this.ContentLength > this.Data.Length)
				{
					throw new EngineException(ErrorNoMoreData, "No more data.");
				}
				byte[] array = new byte[this.ContentLength];
				ArrayUtil.Copy(this.Data, this.Position, array, 0, this.ContentLength);
				this.Position += this.ContentLength;
				return array;
			}
			if ((this.Tag | 32) == 0)
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			// Steps back over the tag and the single 0x80 length byte so that the sub-decoder
			// reads the same header again.
			this.Position -= 2;
			BerCodec subDecoder = this.CreateSubDecoder();
			ByteBuffer2 buffer = new ByteBuffer2();
			while (!subDecoder.IsAtEnd())
			{
				buffer.Append(subDecoder.ReadContent());
			}
			// Consumes the end-of-contents marker and writes the position after it back to this
			// decoder.
			subDecoder.SkipEndOfContents();
			return buffer.ToArray();
		}

		/// <summary>
		/// Accepts exactly four content bytes and prints each one as an unsigned decimal, joined by
		/// dots.
		/// </summary>
		internal string ReadIpAddressAt(int index)
		{
			byte[] array = this.ReadBytesAt(index);
			if (array.Length != 4)
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			return (array[0] & 255).ToString() + "." + (array[1] & 255).ToString() + "." + (array[2] & 255).ToString() + "." + (array[3] & 255).ToString();
		}

		/// <summary>
		/// The first content byte counts the unused trailing bits and must be 0–7. It is dropped
		/// and the remaining bytes are returned unchanged, so 03 01 00 gives an empty array.
		/// </summary>
		internal byte[] ReadBitString()
		{
			byte[] content = this.ReadContent();
			if (this.ContentLength == 0 || content[0] > 7)
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			if (content.Length == 1)
			{
				return PdfConstants.EmptyBytes;
			}
			byte[] bits = new byte[content.Length - 1];
			ArrayUtil.Copy(content, 1, bits, 0, bits.Length);
			return bits;
		}

		internal int[] ReadOidAt(int index)
		{
			this.SeekElement(index);
			return this.DecodeOid();
		}

		internal string ReadOid()
		{
			return FormatOid(this.DecodeOid());
		}

		/// <summary>
		/// Decodes base-128 subidentifiers, where a set high bit means another byte follows. Slot 0
		/// is kept free so that the first subidentifier can be split into two arcs at the end.
		/// Content 2A 86 48 reads 42 and (6 &lt;&lt; 7) + 0x48 = 840, and 42 becomes 1 and 2,
		/// giving 1.2.840.
		/// </summary>
		internal int[] DecodeOid()
		{
			int count = 1;
			int[] array = new int[255];
			this.ReadHeader();
			// Empty content yields the single arc 0.
			if (this.ContentLength == 0)
			{
				return new int[1];
			}
			int remaining = this.ContentLength;
			while (remaining > 0)
			{
				int value = 0;
				int octet;
				do
				{
					octet = this.ReadByte();
					// Refuses a subidentifier whose next 7-bit shift would push bits out of 32
					// bits.
					if ((value & 4261412864L) != 0L)
					{
						throw new EngineException(ErrorDecoding, "Error decoding: subidentifier too long.");
					}
					value = (value << 7) + (octet & -129);
					remaining--;
				}
				while ((octet & 128) != 0);
				// At most 254 subidentifiers fit after the reserved slot.
				if (count == 255)
				{
					throw new EngineException(ErrorDecoding, "Error decoding: MaxObjID value (" + ByteMask.ToString() + ") has been reached.");
				}
				array[count++] = value;
			}
			int[] result = new int[count];
			ArrayUtil.Copy(array, 0, result, 0, count);
			int first = result[1];
			result[0] = first / 40;
			result[1] = first % 40;
			return result;
		}

		internal string ReadOidStringAt(int index)
		{
			return FormatOid(this.ReadOidAt(index));
		}

		internal void ReadNull()
		{
			this.ReadHeader();
			if (this.ContentLength != 0)
			{
				throw new EngineException(ErrorDecoding, "Error decoding: malformed NULL.");
			}
		}

		/// <summary>
		/// Returns the first byte of the element at index, i.e. its tag, without consuming it.
		/// </summary>
		internal int PeekByteAt(int index)
		{
			this.SeekElement(index);
			return this.PeekByteValue();
		}

		/// <summary>
		/// Returns -1 instead of throwing when nothing is left to read.
		/// </summary>
		internal int PeekByte()
		{
			int result;
			try
			{
				result = this.PeekByteValue();
			}
			catch (EngineException)
			{
				result = -1;
			}
			return result;
		}

		/// <summary>
		/// Reads one identifier byte and its length. Multi-byte tag numbers, marked by all five low
		/// bits set, are refused.
		/// </summary>
		internal void ReadHeader()
		{
			this.Tag = this.ReadByte();
			if ((this.Tag & 31) == 31)
			{
				throw new EngineException(ErrorUnsupportedVersion, "Unsupported version.");
			}
			this.ReadLength();
		}

		internal void ReadLength()
		{
			int num = this.ReadByte();
			// A tag and a length that are both zero, ignoring bit 0x20, mark end-of-contents;
			// ContentLength then keeps its old value.
			this.IsEndOfContents = ((this.Tag & -33) == 0 && (num & -33) == 0);
			if (this.IsEndOfContents)
			{
				return;
			}
			if ((num & 128) > 0)
			{
				// Long form: the low seven bits give the number of length bytes, with 0 meaning
				// indefinite length; e.g. 82 01 2C reads 0x012C = 300.
				num = (byte)(num & -129);
				this.IsIndefinite = (num == 0);
				if (this.IsIndefinite)
				{
					return;
				}
				if (num > 4)
				{
					throw new EngineException(ErrorDecoding, "Error decoding.");
				}
				this.ContentLength = 0;
				for (int i = 0; i < num; i++)
				{
					this.ContentLength = (this.ContentLength << 8 | this.ReadByte());
				}
			}
			else
			{
				this.IsIndefinite = false;
				this.ContentLength = num;
			}
			// Four length bytes with the top bit set overflow to a negative int and are rejected.
			if (this.ContentLength < 0)
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
		}

		protected internal virtual int PeekByteValue()
		{
			if (this.Position < this.Limit)
			{
				return this.Data[this.Position] & 255;
			}
			throw new EngineException(ErrorNoMoreData, "No more data.");
		}

		internal int GetPosition()
		{
			return this.Position;
		}

		internal int ReadByte()
		{
			if (this.Position < this.Limit)
			{
				return this.Data[this.Position++] & 255;
			}
			throw new EngineException(ErrorNoMoreData, "No more data.");
		}

		/// <summary>
		/// Moves Position to the start of element index by counting headers and lengths from the
		/// cached offset, or from 0 when going backwards. Skipping uses ContentLength, so the
		/// elements skipped need definite lengths.
		/// </summary>
		internal void SeekElement(int index)
		{
			if (index < this.elementIndex)
			{
				this.elementIndex = (this.elementOffset = 0);
			}
			this.Position = this.elementOffset;
			while (this.elementIndex < index)
			{
				this.ReadHeader();
				this.Position += this.ContentLength;
				this.elementIndex++;
			}
			this.elementOffset = this.Position;
		}

		internal BerCodec()
		{
			this.output = new MemoryBuffer();
		}

		/// <summary>
		/// Finds runs of digits, treating any other characters as separators, and parses each run
		/// into one arc; at most 255 arcs fit.
		/// </summary>
		internal static int[] ParseOidString(string oid)
		{
			int[] array = new int[255];
			int count = 0;
			int start = 0;
			int end = 0;
			int length = oid.Length;
			while (end < length)
			{
				start = end;
				while (start < length && !char.IsDigit(oid[start]))
				{
					start++;
				}
				end = start;
				while (end < length && char.IsDigit(oid[end]))
				{
					end++;
				}
				if (start != end)
				{
					array[count++] = (int)long.Parse(StringHelper.Substring(oid, start, end));
				}
			}
			int[] result = new int[count];
			ArrayUtil.Copy(array, 0, result, 0, count);
			return result;
		}

		internal void SetExplicitTag(int tag)
		{
			this.explicitTag = tag;
		}

		/// <summary>
		/// Appends an already encoded child. When the child carries an indefinite part,
		/// prefixLength is set to its offset within output, so this level's EncodeToResult also
		/// switches to indefinite length.
		/// </summary>
		internal void WriteEncoded(EncodeResult result)
		{
			if (result.PrefixLength > 0)
			{
				this.prefixLength = result.PrefixLength + (int)this.output.GetLength();
			}
			try
			{
				this.output.Write(result.Content);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		internal void WriteRaw(byte[] data)
		{
			try
			{
				this.output.Write(data);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		internal void WriteOctets(byte[] data)
		{
			this.WriteBytes(data, 4);
		}

		internal void WriteIntegerValue(int value)
		{
			this.WriteIntegerWithTag(value, 2);
		}

		/// <summary>
		/// Wraps a minimal two's-complement INTEGER in an explicit tag; EndExplicitSequence patches
		/// the wrapper's length.
		/// </summary>
		internal void WriteExplicitInteger(int tag, int value)
		{
			this.BeginTaggedContent(tag);
			this.WriteIntegerValue(value);
			this.EndExplicitSequence();
		}

		/// <summary>
		/// Encodes value as unsigned 32 bits: negative ints get a leading zero byte, so -1 becomes
		/// 02 05 00 FF FF FF FF.
		/// </summary>
		internal void WriteInteger(int value)
		{
			this.WriteSignedIntegerWithTag(value, 2);
		}

		internal void WriteLong(long value)
		{
			this.WriteLongWithTag(value, 2);
		}

		internal void WriteBooleanWithTag(bool value, int tag)
		{
			try
			{
				WriteTagAndLength(this.output, tag, 1);
				this.output.WriteByte(value ? 255 : 0);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		internal void WriteBoolean(bool value)
		{
			this.WriteBooleanWithTag(value, 1);
		}

		internal void WriteExplicitBoolean(int tag, bool value)
		{
			this.BeginTaggedContent(tag);
			this.WriteBoolean(value);
			this.EndExplicitSequence();
		}

		internal void WriteIntegerEncoded(int value, int tag)
		{
			this.WriteIntegerWithTag(value, tag);
		}

		internal void WriteEnumeratedValue(int value)
		{
			this.WriteSignedIntegerWithTag(value, 10);
		}

		internal void WriteBytesWithTag(byte[] data, int tag)
		{
			this.WriteBytes(data, tag);
		}

		internal void WriteOctetString(byte[] data)
		{
			this.WriteBytes(data, 4);
		}

		internal void WriteIPAddress(string address)
		{
			this.WriteIPAddressWithTag(address, 4);
		}

		internal void WriteNull()
		{
			this.WriteEmptyTag(5);
		}

		internal void WriteOidTagged(string oid, int tag)
		{
			this.WriteOidEncoded(ParseOidString(oid), tag);
		}

		internal void WriteOid(string oid)
		{
			this.WriteOidEncoded(ParseOidString(oid), 6);
		}

		internal void SetSequenceTag()
		{
			this.explicitTag = 48;
		}

		internal void SetSetTag()
		{
			this.explicitTag = 49;
		}

		/// <summary>
		/// Minimal two's-complement encoding. Leading bytes are dropped while the top nine bits are
		/// all zeros or all ones, so the sign survives. 127 gives 7F, 128 stops at two bytes as 00
		/// 80, and -1 shrinks to FF.
		/// </summary>
		internal void WriteIntegerWithTag(int value, int tag)
		{
			uint mask = 4286578688u;
			int count = 4;
			while ((((long)value & (long)(ulong)mask) == 0L || ((long)value & (long)(ulong)mask) == (long)(ulong)mask) && count > 1)
			{
				count--;
				value <<= 8;
			}
			try
			{
				WriteTagAndLength(this.output, tag, count);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
			mask = 4278190080u;
			while (count > 0)
			{
				this.output.WriteByte((byte)((uint)(value & (int)mask) >> ShiftTopByte));
				value <<= 8;
				count--;
			}
		}

		/// <summary>
		/// Treats value as unsigned. A set top bit adds a leading zero byte, and only leading zero
		/// bytes are dropped, so 128 gives 00 80 while -1 keeps all four bytes behind the pad.
		/// </summary>
		internal void WriteSignedIntegerWithTag(int value, int tag)
		{
			bool padding = false;
			int count = 4;
			uint mask = 4278190080u;
			if ((((uint)value & mask) >> ShiftTopByte & 128u) != 0u)
			{
				padding = true;
				count++;
			}
			mask = 4286578688u;
			while (((long)value & (long)(ulong)mask) == 0L && count > 1)
			{
				count--;
				value <<= 8;
			}
			try
			{
				WriteTagAndLength(this.output, tag, count);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
			if (padding)
			{
				this.output.WriteByte(0);
				count--;
			}
			mask = 4278190080u;
			while (count > 0)
			{
				this.output.WriteByte((byte)((uint)(value & (int)mask) >> ShiftTopByte));
				value <<= 8;
				count--;
			}
		}

		/// <summary>
		/// Always writes eight bytes, plus a leading zero when the top bit is set, so 1 becomes 02
		/// 08 00 00 00 00 00 00 00 01.
		/// </summary>
		internal void WriteLongWithTag(long value, int tag)
		{
			bool padding = false;
			int count = 8;
			uint low = (uint)value;
			uint high = (uint)(value >> 32);
			uint mask = 4278190080u;
			if (((high & mask) >> ShiftTopByte & 128u) > 0u)
			{
				padding = true;
				count++;
			}
			try
			{
				WriteTagAndLength(this.output, tag, count);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
			if (padding)
			{
				this.output.WriteByte(0);
				count--;
			}
			while (count > 0)
			{
				// Emits the top byte of high, then shifts the 64-bit value left by one byte across
				// the two halves.
				this.output.WriteByte((byte)((high & mask) >> ShiftTopByte));
				high = (high << 8 | (low & mask) >> ShiftTopByte);
				low <<= 8;
				count--;
			}
		}

		internal void WriteBytes(byte[] data, int tag)
		{
			if (data == null)
			{
				throw new EngineException(ErrorEncoding, "Error encoding.");
			}
			try
			{
				WriteTagAndLength(this.output, tag, data.Length);
				this.output.Write(data);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		internal void WriteBytesDefault(byte[] data)
		{
			this.WriteBytesWithPadding(data, 2);
		}

		/// <summary>
		/// Adds a zero byte before content whose first byte has the high bit set, so that an
		/// INTEGER stays positive. A single byte is never padded, so {0x80} stays 80.
		/// </summary>
		internal void WriteBytesWithPadding(byte[] data, int tag)
		{
			if (data == null)
			{
				throw new EngineException(ErrorEncoding, "Error encoding.");
			}
			bool flag = data.Length > 1 && ((int)data[0] & 255) >= 128;
			try
			{
				WriteTagAndLength(this.output, tag, data.Length + (flag ? 1 : 0));
				if (flag)
				{
					this.output.WriteByte(0);
				}
				this.output.Write(data);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		/// <summary>
		/// Always prepends a zero byte; null or empty input is refused.
		/// </summary>
		internal void WriteUnsignedBytes(byte[] data, int tag)
		{
			if (data == null || data.Length == 0)
			{
				throw new EngineException(ErrorEncoding, "Error encoding.");
			}
			byte[] array = new byte[data.Length + 1];
			array[0] = 0;
			ArrayUtil.Copy(data, 0, array, 1, data.Length);
			this.WriteBytes(array, tag);
		}

		internal void WriteIPAddressWithTag(string address, int tag)
		{
			try
			{
				this.WriteBytes(IpAddressUtil.GetAddressBytes(IpAddressUtil.Parse(address)), tag);
			}
			catch (IpAddressFormatException)
			{
				throw new EngineException(ErrorEncoding, "Error encoding: IPAddress not known.");
			}
		}

		internal void WriteEmptyTag(int tag)
		{
			try
			{
				WriteTagAndLength(this.output, tag, 0);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		/// <summary>
		/// Packs the first two arcs into one byte as 40 * first + second; with fewer than two arcs,
		/// a single 0 is written and the lone arc is skipped. Later arcs are written in base-128
		/// groups, high group first, with 0x80 on every byte except the last, so 840 gives 86 48.
		/// </summary>
		private void WriteOidEncoded(int[] oid, int tag)
		{
			int num = oid.Length;
			int i = 0;
			MemoryBuffer buffer = new MemoryBuffer();
			if (num < 2)
			{
				buffer.WriteByte(0);
				i++;
			}
			else
			{
				buffer.WriteByte(40 * oid[0] + oid[1]);
				i += 2;
			}
			while (i < num)
			{
				uint value = (uint)oid[i++];
				if (value < 127u)
				{
					buffer.WriteByteValue(value);
					continue;
				}
				uint mask = 127u;
				int shift = 0;
				uint probe = 127u;
				int probeShift = 0;
				// Finds the highest 7-bit group with any bit set; mask and shift then describe
				// that group.
				while (probe != 0u)
				{
					if ((value & probe) != 0u)
					{
						mask = probe;
						shift = probeShift;
					}
					probe <<= 7;
					probeShift += 7;
				}
				while (mask != 127u)
				{
					// The top probe, 127 << 28, is cut to 0xF0000000 in 32 bits, and shifting that
					// right by 7 covers only part of the bit 21–27 group, so the full group mask
					// is substituted.
					if (mask == 31457280u)
					{
						mask = 266338304u;
					}
					buffer.WriteByteValue((value & mask) >> shift | 128u);
					mask >>= 7;
					shift -= 7;
				}
				buffer.WriteByteValue(value & mask);
			}
			byte[] array = buffer.ToArray();
			try
			{
				WriteTagAndLength(this.output, tag, array.Length);
				this.output.Write(array);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		/// <summary>
		/// Copies a child's output, preceded by a definite-length header when the child has
		/// explicitTag set.
		/// </summary>
		internal void WriteEncodedChild(BerCodec child)
		{
			try
			{
				if (child.explicitTag != 0)
				{
					WriteTagAndLength(this.output, child.explicitTag, (int)child.output.GetLength());
				}
				this.output.Write(child.output.ToArray());
			}
			catch (global::System.IO.IOException ex)
			{
				throw new EngineException(ex);
			}
		}

		private static void WriteTagAndLength(MemoryBuffer buffer, int tag, int length)
		{
			buffer.WriteByte(tag);
			WriteLength(buffer, length);
		}

		/// <summary>
		/// Writes the tag followed by 0x80, the indefinite-length marker; the content must then end
		/// with two zero bytes.
		/// </summary>
		private static void WriteIndefiniteHeader(MemoryBuffer buffer, int tag)
		{
			buffer.WriteByte(tag);
			buffer.WriteByte(128);
		}

		/// <summary>
		/// Uses the short form below 128. Otherwise it writes 0x80 plus the count of significant
		/// bytes, followed by those bytes big-endian, so 300 becomes 82 01 2C.
		/// </summary>
		private static void WriteLength(MemoryBuffer buffer, int length)
		{
			if (length < 128)
			{
				buffer.WriteByte(length);
			}
			else
			{
				int count = 0;
				for (int i = 0; i < 4; i++)
				{
					if (length >> 8 * i != 0)
					{
						count = i + 1;
					}
				}
				buffer.WriteByte(count | 128);
				for (int i = count; i > 0; i--)
				{
					buffer.WriteByteValue((uint)length >> 8 * i - 8 & 255u);
				}
			}
		}

		internal bool GetUseDefiniteLength()
		{
			return this.UseDefiniteLength;
		}

		internal void SetUseDefiniteLength(bool value)
		{
			this.UseDefiniteLength = value;
		}

		internal byte[] EncodeToBytes()
		{
			return this.EncodeToResult().Content;
		}

		/// <summary>
		/// With explicitTag set, wraps output in that tag. The indefinite form is used when a child
		/// reported an indefinite part or UseDefiniteLength is off; PrefixLength then grows by the
		/// 2 header bytes and the content is closed with 00 00. Without a tag, output and
		/// prefixLength pass through unchanged.
		/// </summary>
		internal EncodeResult EncodeToResult()
		{
			EncodeResult result = new EncodeResult();
			if (this.explicitTag != 0)
			{
				MemoryBuffer buffer = new MemoryBuffer();
				try
				{
					if (this.prefixLength > 0 || !this.UseDefiniteLength)
					{
						WriteIndefiniteHeader(buffer, this.explicitTag);
						result.PrefixLength = this.prefixLength + 2;
					}
					else
					{
						WriteTagAndLength(buffer, this.explicitTag, (int)this.output.GetLength());
					}
					buffer.Write(this.output.ToArray());
					if (result.PrefixLength != 0)
					{
						buffer.Write(new byte[2]);
					}
					result.Content = buffer.ToArray();
				}
				catch (global::System.IO.IOException ex)
				{
					throw new EngineException(ex);
				}
				return result;
			}
			result.Content = this.output.ToArray();
			result.PrefixLength = this.prefixLength;
			return result;
		}

		public static bool IsComplete(byte[] data)
		{
			return BerCodec.IsValid(data, false);
		}

		/// <summary>
		/// Checks that data starts with one structurally complete element; with allowTrailing
		/// false, that element must also end exactly at the array end.
		/// </summary>
		public static bool IsValid(byte[] data, bool allowTrailing)
		{
			int offset = 0;
			int length = data.Length;
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementStart = new int[1];
			int[] elementEnd = new int[1];
			if (!BerCodec.TryParseElement(data, offset, length, tag, contentStart, contentEnd, elementStart, elementEnd))
			{
				return false;
			}
			if (allowTrailing)
			{
				return elementStart[0] == offset && elementEnd[0] <= length;
			}
			return elementStart[0] == offset && elementEnd[0] == length;
		}

		/// <summary>
		/// Walks one element without copying and reports its tag and the bounds of its content and
		/// of the whole element through one-slot arrays. Returns false for more than four length
		/// bytes, a negative length, or content past limit. Indefinite constructed elements are
		/// walked child by child until an end-of-contents element; primitive ones are scanned for a
		/// zero byte pair.
		/// </summary>
		private static bool TryParseElement(byte[] data, int offset, int limit, int[] tag, int[] contentStart, int[] contentEnd, int[] elementStart, int[] elementEnd)
		{
			int i = offset;
			int length = 0;
			bool indefinite = false;
			elementStart[0] = i;
			tag[0] = (data[i++] & 255);
			int lengthByte = data[i++] & 255;
			// Tag 0 with length 0 is end-of-contents: a two-byte element with empty content.
			if (tag[0] == 0 && lengthByte == 0)
			{
				contentStart[0] = i;
				contentEnd[0] = i;
				elementEnd[0] = i;
				return true;
			}
			if ((lengthByte & 128) > 0)
			{
				lengthByte = (ushort)(lengthByte & -129);
				if (lengthByte > 4)
				{
					return false;
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					for (int j = 0; j < lengthByte; j++)
					{
						length = (length << 8 | (data[i++] & 255));
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				return false;
			}
			contentStart[0] = i;
			if (indefinite)
			{
				if ((tag[0] & 32) == 32)
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childStart = new int[1];
					int[] childEnd = new int[1];
					for (int k = i; k < limit; k = childEnd[0])
					{
						if (!BerCodec.TryParseElement(data, k, limit, childTag, childContentStart, childContentEnd, childStart, childEnd))
						{
							return false;
						}
						if (childTag[0] == 0 && childEnd[0] - childStart[0] == 2)
						{
							// Content ends before the two-byte marker, while the element includes
							// it.
							contentEnd[0] = childEnd[0] - 2;
							elementEnd[0] = childEnd[0];
							return true;
						}
					}
					return false;
				}
				for (int l = i; l < limit - 1; l++)
				{
					byte current = data[l];
					byte next = data[l + 1];
					// A pair of bytes that are zero apart from bit 0x20, such as 00 00 or 20 00,
					// ends primitive indefinite content.
					if ((current & -33) == 0 && (next & -33) == 0)
					{
						contentEnd[0] = l;
						elementEnd[0] = l + 2;
						return true;
					}
				}
				return false;
			}
			if (i + length <= limit)
			{
				contentEnd[0] = i + length;
				elementEnd[0] = i + length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Splits the element spanning Position to Limit into child codecs, each holding a copy of
		/// one complete child encoding with Tag set. The element must end exactly at Limit, and a
		/// primitive element gets no child list.
		/// </summary>
		public void ParseChildren()
		{
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementStart = new int[1];
			int[] elementEnd = new int[1];
			if (!this.ParseElement(this.Position, this.Limit, tag, contentStart, contentEnd, elementStart, elementEnd))
			{
				throw new EngineException(ErrorDecoding, "No more data.");
			}
			if (elementEnd[0] != this.Limit)
			{
				throw new EngineException(ErrorDecoding, "Too much data.");
			}
			this.Tag = tag[0];
			if ((this.Tag & 32) == 32)
			{
				this.children = new ObjectList();
				int i = contentStart[0];
				int end = contentEnd[0];
				while (i < end)
				{
					if (!this.ParseElement(i, end, tag, contentStart, contentEnd, elementStart, elementEnd))
					{
						throw new EngineException(ErrorDecoding, "No more data.");
					}
					BerCodec child = new BerCodec(StringHelper.CopyBytes(this.Data, elementStart[0], elementEnd[0] - elementStart[0]));
					child.Tag = tag[0];
					this.children.Add(child);
					i = elementEnd[0];
				}
			}
		}

		/// <summary>
		/// Builds the whole tree depth first; each child parses its own copied bytes from Position
		/// 0.
		/// </summary>
		public void ParseRecursively()
		{
			this.ParseChildren();
			int num = this.GetChildCount();
			for (int i = 0; i < num; i++)
			{
				BerCodec child = this.GetChild(i);
				child.ParseRecursively();
			}
		}

		public int GetChildCount()
		{
			int result;
			if (this.children != null)
			{
				result = this.children.Count;
			}
			else
			{
				result = 0;
			}
			return result;
		}

		public BerCodec GetChild(int index)
		{
			return (BerCodec)this.children[index];
		}

		/// <summary>
		/// Returns the first direct child whose identifier byte equals tag, class and constructed
		/// bit included. Returns null when none matches or when ParseChildren has not run.
		/// </summary>
		public BerCodec FindChildByTag(int tag)
		{
			int num = this.GetChildCount();
			for (int i = 0; i < num; i++)
			{
				if (this.GetChild(i).GetTag() == tag)
				{
					return this.GetChild(i);
				}
			}
			return null;
		}

		/// <summary>
		/// Same walk as TryParseElement, but over Data; too many length bytes or a negative length
		/// throw here instead of returning false.
		/// </summary>
		private bool ParseElement(int offset, int limit, int[] tag, int[] contentStart, int[] contentEnd, int[] elementStart, int[] elementEnd)
		{
			int i = offset;
			int length = 0;
			bool indefinite = false;
			elementStart[0] = i;
			tag[0] = (this.Data[i++] & 255);
			int lengthByte = this.Data[i++] & 255;
			if (tag[0] == 0 && lengthByte == 0)
			{
				contentStart[0] = i;
				contentEnd[0] = i;
				elementEnd[0] = i;
				return true;
			}
			if ((lengthByte & 128) > 0)
			{
				lengthByte = (byte)(lengthByte & -129);
				if (lengthByte > 4)
				{
					throw new EngineException(ErrorDecoding, "Error decoding.");
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					for (int j = 0; j < lengthByte; j++)
					{
						length = (length << 8 | (this.Data[i++] & 255));
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				throw new EngineException(ErrorDecoding, "Error decoding.");
			}
			contentStart[0] = i;
			if (indefinite)
			{
				if ((tag[0] & 32) == 32)
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childStart = new int[1];
					int[] childEnd = new int[1];
					for (int k = i; k < limit; k = childEnd[0])
					{
						if (!this.ParseElement(k, limit, childTag, childContentStart, childContentEnd, childStart, childEnd))
						{
							return false;
						}
						if (childTag[0] == 0 && childEnd[0] - childStart[0] == 2)
						{
							contentEnd[0] = childEnd[0] - 2;
							elementEnd[0] = childEnd[0];
							return true;
						}
					}
					return false;
				}
				for (int l = i; l < limit - 1; l++)
				{
					byte current = this.Data[l];
					byte next = this.Data[l + 1];
					if ((current & -33) == 0 && (next & -33) == 0)
					{
						contentEnd[0] = l;
						elementEnd[0] = l + 2;
						return true;
					}
				}
				return false;
			}
			if (i + length <= limit)
			{
				contentEnd[0] = i + length;
				elementEnd[0] = i + length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Opens a nested element: it remembers where the tag lands in output and writes the tag
		/// plus 0x80 as a placeholder length.
		/// </summary>
		public void BeginTaggedContent(int tag)
		{
			this.PushLengthOffset((int)this.output.GetLength());
			try
			{
				this.output.Write(new byte[]
				{
					(byte)tag,
					128
				});
			}
			catch (global::System.Exception ex)
			{
				throw new EngineException(ex);
			}
		}

		public void EndExplicitSequence()
		{
			this.EndTaggedContent(false);
		}

		/// <summary>
		/// Closes the most recently opened element. In indefinite form it keeps the 0x80 marker and
		/// appends 00 00. Otherwise it patches in the length of everything written since the
		/// header. A length of 128 or more needs extra bytes, so the buffer is rebuilt with them
		/// inserted after the placeholder. The insertion comes after every enclosing header, so
		/// offsets still on the stack stay valid.
		/// </summary>
		public void EndTaggedContent(bool indefinite)
		{
			int offset = this.PopLengthOffset();
			if (indefinite)
			{
				try
				{
					this.output.Write(new byte[2]);
				}
				catch (global::System.Exception ex)
				{
					throw new EngineException(ex);
				}
			}
			else
			{
				int contentStart = offset + 2;
				int length = (int)this.output.GetLength() - contentStart;
				byte[] array = this.output.ToArray();
				if (length < 128)
				{
					array[offset + 1] = (byte)length;
				}
				else
				{
					// Fills lengthBytes from the right: 300 gives 01 2C with count 2, and the
					// header becomes 82 01 2C.
					byte[] lengthBytes = new byte[4];
					int count = 0;
					int remaining = length;
					while (remaining > 0)
					{
						lengthBytes[3 - count] = (byte)(remaining & 255);
						remaining >>= 8;
						count++;
					}
					array[offset + 1] = (byte)(count | 128);
					byte[] expanded = new byte[array.Length + count];
					ArrayUtil.Copy(array, 0, expanded, 0, offset + 2);
					ArrayUtil.Copy(lengthBytes, 4 - count, expanded, offset + 2, count);
					ArrayUtil.Copy(array, offset + 2, expanded, offset + 2 + count, array.Length - offset - 2);
					array = expanded;
				}
				this.output.Reset();
				try
				{
					this.output.Write(array);
				}
				catch (global::System.Exception ex2)
				{
					throw new EngineException(ex2);
				}
			}
		}

		public void BeginSequence()
		{
			this.BeginTaggedContent(48);
		}

		public void EndSequence()
		{
			this.EndSequenceWithFlag(false);
		}

		public void EndSequenceWithFlag(bool indefinite)
		{
			this.EndTaggedContent(indefinite);
		}

		/// <summary>
		/// Tag 36 is OCTET STRING (4) with the constructed bit set.
		/// </summary>
		public void BeginOctetStringConstructed()
		{
			this.BeginTaggedContent(36);
		}

		public void EndOctetStringConstructed()
		{
			this.EndOctetStringWithFlag(false);
		}

		public void EndOctetStringWithFlag(bool indefinite)
		{
			this.EndTaggedContent(indefinite);
		}

		public void BeginSet()
		{
			this.BeginTaggedContent(49);
		}

		public void EndSet()
		{
			this.EndSetWithFlag(false);
		}

		public void EndSetWithFlag(bool indefinite)
		{
			this.EndTaggedContent(indefinite);
		}

		private void PushLengthOffset(int offset)
		{
			this.lengthOffsets.Add(offset);
		}

		/// <summary>
		/// An End call without a matching Begin fails here.
		/// </summary>
		private int PopLengthOffset()
		{
			if (this.lengthOffsets.Count <= 0)
			{
				throw new EngineException(ErrorEncoding, "Asn encoding error.");
			}
			int result = (int)ListUtil.GetLast(this.lengthOffsets);
			this.lengthOffsets.RemoveAt(this.lengthOffsets.Count - 1);
			return result;
		}
	}
}
