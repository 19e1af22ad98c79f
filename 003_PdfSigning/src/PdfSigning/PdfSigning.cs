using System;
using System.IO;
using App.Core;

namespace PdfSigning {

    /// <summary>
	///   Used to parse and retrieve information past ASN.1 BER/DER tags, and to encode them.
	/// </summary>
	internal class DerStream
	{
		/// <summary>
		/// Error codes carried by PdfException. EndOfDataCode means the input ran out rather than
		/// being malformed, and HasMoreElements treats it as "no more elements".
		/// </summary>
		public const int EncodeErrorCode				= 445;
		public const int DecodeErrorCode				= 446;
		public const int EndOfDataCode					= 447;
		public const int UnsupportedVersionCode			= 305;

		/// <summary>
		/// Universal tag numbers, which fill the low five bits of the identifier byte. SequenceTag
		/// and SetTag are the bare numbers; the forms actually written have the constructed bit
		/// added (ConstructedSequenceTag 0x30, ConstructedSetTag 0x31).
		/// </summary>
		public const int BooleanTag						= 0x01;
		public const int IntegerTag						= 0x02;
		public const int BitStringTag					= 0x03;
		public const int OctetStringTag					= 0x04;
		public const int NullTag						= 0x05;
		public const int ObjectIdentifierTag			= 0x06;
		public const int EnumeratedTag					= 0x0A;
		public const int Utf8StringTag					= 0x0C;
		public const int SequenceTag					= 0x10;
		public const int SetTag							= 0x11;
		public const int PrintableStringTag				= 0x13;
		public const int T61StringTag					= 0x14;
		public const int Ia5StringTag					= 0x16;
		public const int UtcTimeTag						= 0x17;
		/// <summary>
		/// Shift that moves bits 24–31 into the low byte. The integer writers use it to emit the
		/// top byte of a left-shifted value.
		/// </summary>
		public const int TopByteShift					= 24;
		/// <summary>
		/// Class values occupy the top two bits of the identifier byte, and ConstructedFlag is bit
		/// 0x20 of the same byte.
		/// </summary>
		public const int UniversalClass					= 0x00;
		public const int ApplicationClass				= 0x40;
		public const int ContextSpecificClass			= 0x80;
		public const int PrivateClass					= 0xC0;
		public const int PrimitiveFlag					= 0x00;
		public const int ConstructedFlag				= 0x20;
		public const int ConstructedSequenceTag			= 0x30;
		public const int ConstructedSetTag				= 0x31;
		public const int ExplicitTagFlag				= 0x80;
		public const int VisibleStringTag				= 0x1A;
		public const int BmpStringTag					= 0x1E;
		/// <summary>
		/// A tag byte whose low five bits are all set introduces a multi-byte tag number.
		/// ReadHeader rejects it, so every tag handled here is one byte.
		/// </summary>
		public const int LongFormTagMarker				= 0x1F;
		public const int HighBit						= 0x80;
		public const int ContextConstructedTag			= 0xA0;
		/// <summary>
		/// Returned by FindPrimitiveEnd and FindConstructedEnd when no end-of-contents marker is
		/// found.
		/// </summary>
		internal const int NoValue						= -1;
		internal const int ByteMask						= 0xFF;

		/// <summary>
		/// Read cursor into Data. Reads past Limit, not past Data.Length, throw EndOfDataCode.
		/// </summary>
		protected internal int Offset;
		/// <summary>
		/// _lastCount is the index of the element that starts at _lastValidOffset. SeekToIndex
		/// resumes from this pair instead of rescanning from the start.
		/// </summary>
		private int _lastValidOffset,_lastCount;

		/// <summary>
		/// Exclusive upper bound for ReadByte and PeekByte. For a child reader made by
		/// CreateSubReader it is the end of that element's contents.
		/// </summary>
		protected internal int Limit;
		/// <summary>
		/// Tag, ContentLength, IsIndefinite and IsEndOfContents describe the most recent header
		/// read and are overwritten by every ReadHeader call.
		/// </summary>
		protected internal int Tag;
		protected internal int ContentLength;
		protected internal bool IsIndefinite;
		/// <summary>
		/// Taken from the parent's IsIndefinite when a child reader is created. It makes
		/// HasMoreElements skip its bounds check and makes ConsumeEndOfContents step over the
		/// two-byte 00 00 marker.
		/// </summary>
		protected internal bool ParentIndefinite;
		protected internal bool IsEndOfContents;
		/// <summary>
		/// On a reader it holds the tag passed to the constructor, which is the tag of the element
		/// the bytes came from. On a writer it is the identifier byte that FinishEncoding and
		/// WriteSubEncoding wrap around _baOut; zero means no wrapper.
		/// </summary>
		private int _fieldKey;
		/// <summary>
		/// Output buffer for every write method. It is created only by the parameterless
		/// constructor and by Reset, so writing requires an instance built one of those ways.
		/// </summary>
		private ByteBuffer2 _baOut;
		protected internal DerStream Parent;
		/// <summary>
		/// Set by WriteEncoded when an appended part reports a HeaderLength. A positive value makes
		/// FinishEncoding use an indefinite-length wrapper.
		/// </summary>
		internal int WrapperLength;
		/// <summary>
		/// Children found by ParseStructure. It stays null until then, and GetChildCount reports 0
		/// while it is null.
		/// </summary>
		private ObjectList _tagList;

		protected internal byte[] Data = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// When false, FinishEncoding emits an indefinite-length wrapper with a trailing 00 00 even
		/// if WrapperLength is zero.
		/// </summary>
		internal bool DefiniteLengthEnabled = true;
		/// <summary>
		/// Stack of _baOut positions where each open BeginExplicit wrote its header. PopTagStart
		/// takes the latest entry, so Begin and End calls must nest.
		/// </summary>
		private ObjectList _bagOfBytes = new ObjectList();

		/// <summary>
		/// Child reader that shares the parent's Data array. The second argument goes into
		/// _fieldKey, not Offset, and CreateSubReader sets Offset and Limit afterwards.
		/// </summary>
		internal DerStream(byte[] data, int offset, DerStream parent)
		{
			Data				= data;
			_fieldKey			= offset;
			ParentIndefinite	= parent.IsIndefinite;
			Limit				= data.Length;
			Parent				= parent;
		}

		/// <summary>
		/// Reader over the whole array, starting at index 0. The second argument becomes the
		/// explicit tag returned by GetExplicitTag.
		/// </summary>
		internal DerStream(byte[] data, int offset)
		{
			Data				= data;
			_fieldKey			= offset;
			Limit				= data.Length;
		}

		internal DerStream(byte[] data)
		{
			Data				= data;
			Limit				= data.Length;
		}
	
		/// <summary>
		/// Prepares the instance for a new encoding with a fresh output buffer and clears the
		/// nesting stack. With Data emptied and Limit at 0, every read throws EndOfDataCode until
		/// data is appended.
		/// </summary>
		internal void Reset()
		{
			_baOut				= new ByteBuffer2();
			Data				= SecurityProviderBase.EmptyBytes;
			_fieldKey			= 0;
			Parent				= null;
			Offset				= 0;
			_lastValidOffset	= 0;
			_lastCount			= 0;
			Limit				= 0;
			Tag					= 0;
			ContentLength		= 0;
			_bagOfBytes.Clear();
		}	

		public int GetContentLength()
		{
			return ContentLength;
		}

		internal int GetExplicitTag()
		{
			return _fieldKey;
		}

		internal int GetTag()
		{
			return Tag;
		}

		internal byte[] GetData()
		{
			return Data;
		}

		/// <summary>
		/// Grows Data by copying the old and new bytes into one array; null appends nothing. Offset
		/// is unchanged, so reading resumes where it stopped. For example, 3 held bytes plus 2
		/// appended gives Limit 5.
		/// </summary>
		internal void AppendData(byte[] newBytes)
		{
			if (newBytes == null)newBytes = new byte[0];
			byte[] oldBytes = Data;
			Limit += newBytes.Length;
			Data = new byte[Limit];
			System.Array.Copy(oldBytes,0,Data,0,oldBytes.Length);
			System.Array.Copy(newBytes,0,Data,oldBytes.Length,newBytes.Length);
		}
	
		internal bool IsAtEnd()
		{			
			return (!HasMoreElements());			
		}

		/// <summary>
		/// Peeks at the next header without consuming it. Offset, ContentLength and Tag are
		/// restored afterwards, but IsIndefinite and IsEndOfContents keep the values from the
		/// peeked header.
		/// </summary>
		protected internal virtual bool HasMoreElements()
		{
			int locDataOffset = Offset;
			int locValueLength = ContentLength;
			int locTagClass = Tag;
			bool res = false;
			try
			{
				if(Offset < Limit)
				{
					ReadHeader();
					if(IsEndOfContents)
					{
						res = false;
					}
					else if(ParentIndefinite)
					{
						res = true;
					}
					else
					{
						// The element counts as present only if its last content byte lies inside
						// Data. For example, contents starting at 2 with length 5 need Data.Length
						// of at least 7.
						res = ((Offset + ContentLength - 1) < Data.Length);
					}
				}
				else
					res = false;
			}
			catch(PdfException xex)
			{
				// Running out of bytes partway through a header means no complete element is
				// available. Any other error code is rethrown.
				if(xex.GetErrorCode() == EndOfDataCode)
					res = false;
				else
					throw xex;
			}
			Offset = locDataOffset;
			ContentLength = locValueLength;
			Tag = locTagClass;
			return res;
		}

		/// <summary>
		/// Discards the bytes before Offset so that the remainder starts at 0. For example, Limit
		/// 10 and Offset 4 leave a 6-byte array with Limit 6. The SeekToIndex cache is not adjusted
		/// here, so callers reset it.
		/// </summary>
		internal void DropConsumed()
		{
			Limit = (Limit - Offset);
			byte[] newData = Data;
			Data = new byte[Limit];
			System.Array.Copy(newData,Offset,Data,0,Limit);
			Offset = 0;
		}

		/// <summary>
		/// Replaces Data with the contents of the element at the cursor, dropping its header and
		/// every byte around it. The cursor and the seek cache then restart at 0.
		/// </summary>
		internal void ExtractCurrent()
		{
			ReadHeader();
			if(Offset + ContentLength > Data.Length)throw new PdfException(EndOfDataCode,"No more data.");
			byte[] trunc = new byte[ContentLength];
			System.Array.Copy(Data,Offset,trunc,0,ContentLength);
			Data = trunc;
			Limit = ContentLength;
			Offset = _lastValidOffset = _lastCount = 0;
		}

		/// <summary>
		/// Builds dotted notation; the mask prints each arc as an unsigned 32-bit value. For
		/// example, {1, 2, 840} gives "1.2.840".
		/// </summary>
		internal static string FormatOid(int[] objectIds)
		{
			System.Text.StringBuilder result;
			int len,i;
			result = new System.Text.StringBuilder();
			len = objectIds.Length;
			for(i=0; i<len; i++)
			{
				result.Append(0xFFFFFFFFL & objectIds[i]);
				if(i<len-1)result.Append('.');
			}
			return result.ToString();
		}

		/// <summary>
		/// Splits off the leading element when it is complete. It returns that element's full
		/// encoding, header included, and shifts the remaining bytes to the front of Data. It
		/// returns null while the element is still incomplete, so it can be called repeatedly as
		/// AppendData feeds more bytes.
		/// </summary>
		internal byte[] ReadFirstBytes()
		{
			if(HasMoreElements())
			{
				// Seeking to index 1 leaves _lastValidOffset at the end of the first element,
				// which gives the number of bytes to copy.
				SeekToIndex(1);
				byte[] first = new byte[_lastValidOffset];
				System.Array.Copy(Data,0,first,0,first.Length);
				DropConsumed();
				// After DropConsumed, Offset is 0, so the cache is set back to element 0 at
				// position 0 and the header fields are cleared.
				_lastValidOffset = Offset;
				_lastCount = 0;
				Tag = 0;
				ContentLength = 0;
				_fieldKey = 0;
				return first;
			}
			return null;
		}

		/// <summary>
		/// Returns a reader over the next element's contents, with the element's tag as its
		/// explicit tag, and moves past the element. It returns null when no complete element
		/// remains.
		/// </summary>
		internal DerStream TryGetSubReader()
		{
			if(!HasMoreElements())
				return null;
			else
				return new DerStream(ReadBytes(),Tag);
		}

		internal DerStream GetSubReader()
		{
			return new DerStream(ReadBytes(),Tag);
		}

		internal DerStream GetSubReaderAt(int index)
		{
			return new DerStream(ReadBytesAt(index),Tag);
		}

		/// <summary>
		/// Returns null either when the index is beyond Limit or when reading fails with the given
		/// errorCode. Other error codes propagate.
		/// </summary>
		internal DerStream TryGetSubReaderAt(int index, int errorCode)
		{
			try
			{
				byte[] bytes = TryReadBytesAt(index,errorCode);
				if(bytes == null)return null;
				return new DerStream(bytes,Tag);
			}
			catch(PdfException xex)
			{
				if(xex.GetErrorCode() != errorCode)throw xex;
			}
			return null;
		}

		/// <summary>
		/// Returns null when the seek lands at or past the end of Data, so a trailing optional
		/// field can be absent.
		/// </summary>
		internal DerStream GetOptionalSubReaderAt(int index)
		{
			SeekToIndex(index);
			if(Offset >= Data.Length)return null;
			return new DerStream(ReadBytes(),Tag);
		}

		internal int ReadIntegerAt(int index)
		{
			SeekToIndex(index);
			return ReadInteger();
		}

		/// <summary>
		/// Decodes big-endian two's complement. Content longer than 4 bytes is accepted only if the
		/// extra leading bytes are zero. Seeding x with -1 when the first kept byte has its top bit
		/// set sign-extends the result. For example, content FF gives -1, and content 01 00 gives
		/// 256.
		/// </summary>
		internal int ReadInteger()
		{
			ReadHeader();
			int x;
			if(ContentLength > 4)
			{
				for(int j = 0; j < ContentLength - 4; j++)
					if(ReadByte() != 0)throw new PdfException(DecodeErrorCode,"Error decoding.");
			}
			x = ((PeekByte() & 0x80)!=0)?(-1):0;
			for(int i = 0; i < Math.Min(ContentLength, 4); i++)
				x = (x << 8) | ReadByte();
			return x;
		}

		/// <summary>
		/// Accepts up to 4 bytes, or 5 when the first is a zero pad, and returns the low 32 bits as
		/// an unsigned value. For example, content 00 FF FF FF FF gives 4294967295.
		/// </summary>
		internal long ReadUInt32At(int index)
		{
			SeekToIndex(index);
			ReadHeader();
			int fByte = PeekByte();
			if(ContentLength > 5 || (ContentLength == 5 && fByte != 0))throw new PdfException(DecodeErrorCode,"Error decoding.");
			int x;
			x = ((fByte & 0x80) != 0)? (-1) : 0;
			for(int i = 0; i < ContentLength; i++)
				x = (x << 8) | ReadByte();
			return x & 0xffffffffL;
		}

		/// <summary>
		/// Same as ReadUInt32At but without the length check. With more than 4 content bytes, only
		/// the last four survive the shifts.
		/// </summary>
		internal long ReadRawUInt32At(int index)
		{
			SeekToIndex(index);
			ReadHeader();
			int x;
			x = ((PeekByte() & 0x80)!=0)?(-1):0;
			for(int i = 0; i < ContentLength; i++)
				x = (x << 8) | ReadByte();
			return x & 0xffffffffL;
		}

		/// <summary>
		/// Accepts up to 8 bytes, or 9 with a leading zero pad, and sign-extends from the first
		/// content byte.
		/// </summary>
		internal long ReadInt64At(int index)
		{
			SeekToIndex(index);
			ReadHeader();
			int fByte = PeekByte();
			if(ContentLength > 9 || (ContentLength == 9 && fByte != 0))throw new PdfException(DecodeErrorCode,"Error decoding.");
			long y;
			y = ((fByte & 0x80) != 0)? -1L : 0L;
			for(int i = 0; i < ContentLength; i++)
				y = (y << 8) | ReadByte();
			return y;
		}

		internal byte[] ReadBytesAt(int index)
		{
			SeekToIndex(index);
			return ReadBytes();
		}

		/// <summary>
		/// Returns null when the seek reaches Limit, which means the element at index is absent.
		/// </summary>
		internal byte[] TryReadBytesAt(int index, int errorCode)
		{
			try
			{
				SeekToIndex(index);
				if(Offset >= Limit)return null;
				return ReadBytes();
			}
			catch(PdfException xex)
			{
				if(xex.GetErrorCode() != errorCode)throw xex;
			}
			return null;
		}

		/// <summary>
		/// Reads the header and returns a child that shares Data and starts at the contents. A
		/// definite-length child is bounded by ContentLength. An indefinite child runs to the end
		/// of Data and relies on the 00 00 marker, found through ParentIndefinite.
		/// </summary>
		protected internal virtual DerStream CreateSubReader()
		{
			ReadHeader();
			DerStream temp = null;
			temp = new DerStream(Data,Tag,this);
			temp.Offset = Offset;
			if(!IsIndefinite)
				temp.Limit = Offset + ContentLength;
			return temp;
		}

		/// <summary>
		/// Requires that no element remains. Under an indefinite parent, the peek found 00 00, so
		/// those two bytes are skipped. Because the arrays are shared, copying Offset into Parent
		/// lets the parent continue right after this child.
		/// </summary>
		protected internal virtual void ConsumeEndOfContents()
		{
			if(!IsAtEnd())
				throw new PdfException(DecodeErrorCode,"Error decoding.");
			if(ParentIndefinite)
				Offset += 2;
			if(Parent != null)
				Parent.Offset = Offset;
		}

		/// <summary>
		/// For definite length, returns a copy of the contents and moves past them. For indefinite
		/// length, the element must be constructed, and the result is the concatenation of its
		/// inner elements' contents, read recursively.
		/// </summary>
		internal byte[] ReadBytes()
		{
			ReadHeader();
			byte[] trunc;
			if(!IsIndefinite)
			{
				if(Offset + ContentLength > Data.Length)throw new PdfException(EndOfDataCode,"No more data.");
				trunc = new byte[ContentLength];
				System.Array.Copy(Data,Offset,trunc,0,ContentLength);
				Offset = Offset + ContentLength;
				return trunc;
			}
			if((Tag & ConstructedFlag) == 0)throw new PdfException(DecodeErrorCode,"Error decoding.");
			// Rewinds over the two-byte indefinite header, a single-byte tag plus 0x80, so that
			// CreateSubReader can read it again and set up the child.
			Offset -= 2;
			DerStream innerOb = CreateSubReader();
			ByteBuffer temp = new ByteBuffer();
			while(!innerOb.IsAtEnd())
			{
				temp.WriteData(innerOb.ReadBytes());
			}
			innerOb.ConsumeEndOfContents();
			return temp.GetData();
		}
	
		/// <summary>
		/// Requires exactly 4 bytes. Each byte is printed as an unsigned decimal and the four are
		/// joined with dots.
		/// </summary>
		internal string ReadIpAddressAt(int index)
		{
			byte[] adr = ReadBytesAt(index);
			if(adr.Length != 4)throw new PdfException(DecodeErrorCode,"Error decoding.");
			return (adr[0] & ByteMask).ToString() + "." + (adr[1] & ByteMask).ToString() + "." + (adr[2] & ByteMask).ToString() + "." + (adr[3] & ByteMask).ToString();
		}

		/// <summary>
		/// The first content byte is the unused-bit count and must be 0 to 7. It is dropped, and
		/// the remaining bytes are returned unchanged, including any unused trailing bits.
		/// </summary>
		internal byte[] ReadBitString()
		{
			byte[] bv = ReadBytes();
			if(ContentLength == 0 || bv[0] > 0x07)throw new PdfException(DecodeErrorCode,"Error decoding.");
			if(bv.Length == 1)
			{
				return SecurityProviderBase.EmptyBytes;
			}
			else
			{
				byte[] outst = new byte[bv.Length - 1];
				System.Array.Copy(bv,1,outst,0,outst.Length);
				return outst;
			}
		}

		internal int[] ReadOidAt(int index)
		{
			SeekToIndex(index);
			return ReadOid();
		}

		internal string ReadOidString()
		{
			return FormatOid(ReadOid());
		}

		/// <summary>
		/// Subidentifiers are base-128 with the high bit meaning "more follows", and they are
		/// collected from index 1. The first value is then split into two arcs by /40 and %40. For
		/// example, 2A 86 48 gives 42 → 1.2, then (6 &lt;&lt; 7) + 0x48 = 840, so the result is {1,
		/// 2, 840}. Empty content returns a single zero arc.
		/// </summary>
		internal int[] ReadOid()
		{
			int tmp,k=1;
			int[] ids = new int[ByteMask];
			ReadHeader();
			if(ContentLength == 0)return new int[1];
			int len = ContentLength;
			int[] finalIds;
			while(len > 0)
			{
				tmp = 0;
				int c;
				do
				{
					c = ReadByte();
					
					// Rejects a subidentifier whose top 7 bits are already used, because the next
					// 7-bit shift would overflow 32 bits.
					if((tmp & 0xFE000000L) != 0L)
						throw new PdfException(DecodeErrorCode, "Error decoding: subidentifier too long.");
					
					tmp = (tmp << 7) + (c & 0x7f);
					len--;
				}
				while((c & 0x80) != 0);
				if(k == ByteMask)throw new PdfException(DecodeErrorCode, "Error decoding: MaxObjID value (" + ByteMask.ToString() + ") has been reached.");
				ids[k++] = tmp;
			}
			finalIds = new int[k];
			System.Array.Copy(ids,0,finalIds,0,k);
			tmp = finalIds[1];
			finalIds[0] = tmp / 40;
			finalIds[1] = tmp % 40;
			return finalIds;
		}

		internal string ReadOidStringAt(int index)
		{
			return FormatOid(ReadOidAt(index));
		}

		internal void ReadNull()
		{
			ReadHeader();
			if(ContentLength != 0)
				throw new PdfException(DecodeErrorCode, "Error decoding: malformed NULL.");
		}

		internal int ReadEnumeratedAt(int index)
		{
			SeekToIndex(index);
			return ReadInteger();
		}

		/// <summary>
		/// Returns the byte at the cursor without moving, or -1 when none remains.
		/// </summary>
		internal int TryReadEnumerated()
		{
			try
			{
				return PeekByte();
			}
			catch(PdfException)
			{
				return -1;
			}			
		}

		/// <summary>
		/// Reads a single-byte tag and then the length. Multi-byte tag numbers are rejected before
		/// the length is touched.
		/// </summary>
		internal void ReadHeader()
		{
			Tag = ReadByte(); 
			if((Tag & LongFormTagMarker) == LongFormTagMarker)throw new PdfException(UnsupportedVersionCode,"Unsupported version.");
			ReadLength();
		}

		/// <summary>
		/// Ignoring bit 0x20, a tag byte of zero followed by a length byte of zero is an
		/// end-of-contents marker. Lengths below 0x80 are short form, 0x80 is indefinite, and 0x81
		/// to 0x84 are followed by 1 to 4 big-endian bytes. For example, 82 01 F4 gives 500. On the
		/// marker and indefinite paths, ContentLength keeps its previous value.
		/// </summary>
		internal void ReadLength()
		{
			int tagoffs = ReadByte(); 
			IsEndOfContents = (Tag & ~ConstructedFlag) == UniversalClass && 
				(tagoffs & ~ConstructedFlag) == UniversalClass;
			if(IsEndOfContents)return;
			if((tagoffs & HighBit) > 0)
			{
				tagoffs = (byte) (tagoffs & ~HighBit);
				IsIndefinite = (tagoffs == 0);
				if(IsIndefinite)return;
				if(tagoffs > 4)
				{
					throw new PdfException(DecodeErrorCode,"Error decoding.");
				}
				ContentLength = 0;
				for(int i = 0; i < tagoffs; i++)
				{
					ContentLength = (ContentLength << 8) | ReadByte();
				}
			}
			else
			{
				IsIndefinite = false;
				ContentLength = tagoffs;
			}
			// A 4-byte length with its top bit set shifts into a negative int and is rejected.
			if(ContentLength < 0)
				throw new PdfException(DecodeErrorCode,"Error decoding.");
		}

		protected internal virtual int PeekByte()
		{
			if(Offset < Limit)
				return Data[Offset] & ByteMask;
			else
				throw new PdfException(EndOfDataCode,"No more data.");
		}

		internal int GetPosition()
		{
			return Offset;
		}

		internal int ReadByte()
		{
			if(Offset < Limit)
				return Data[Offset++] & ByteMask;
			else
				throw new PdfException(EndOfDataCode,"No more data.");
		}

		/// <summary>
		/// Moves Offset to the start of element number index (0-based) by skipping whole elements
		/// from the cached position. Seeking backwards restarts from position 0. For example, with
		/// the cache at element 2, seeking to 5 skips three elements, while seeking to 1 rescans
		/// from the start.
		/// </summary>
		internal void SeekToIndex(int index)
		{
			if(index < _lastCount)
				_lastCount = _lastValidOffset = 0;
			Offset = _lastValidOffset;
			while(_lastCount < index)
			{
				ReadHeader();
				Offset += ContentLength;
				_lastCount++;
			}
			_lastValidOffset = Offset;
		}

        internal DerStream() {
            _baOut = new ByteBuffer2();
        }

        /// <summary>
        /// Each run of digits becomes one arc, and any non-digit separates runs. For example,
        /// "1.2.840" gives {1, 2, 840}. Values are parsed as long and cast to int, and EncodeOid
        /// reads them back as uint. The working array holds 255 arcs.
        /// </summary>
        internal static int[] ParseOid(string str)
		{
			int[] ids = new int[ByteMask];
			int arrIndx = 0;
			int currCar = 0;
			int tmpIndex = 0;
			int len = str.Length;
			while(tmpIndex < len)
			{
				currCar = tmpIndex;
				while(currCar < len && !Char.IsDigit(str[currCar])) ++currCar;
				tmpIndex = currCar;
				while(tmpIndex < len && Char.IsDigit(str[tmpIndex])) ++tmpIndex;
				if(currCar != tmpIndex)
				{
					ids[arrIndx++] = (int)Int64.Parse(StringUtil.Substring(str,currCar,tmpIndex));
				}
			}
			int[] ret = new int[arrIndx];
			System.Array.Copy(ids,0,ret,0,arrIndx);
			return ret;
		}

		internal void SetExplicitTag(int id)
		{
			_fieldKey = id;
		}

		/// <summary>
		/// Appends an already finished part. When the part reports a HeaderLength, WrapperLength
		/// records it offset by the bytes already buffered, which makes FinishEncoding choose
		/// indefinite length.
		/// </summary>
		internal void WriteEncoded(EncodedPart part)
		{
			if(part.HeaderLength > 0)
			{
				WrapperLength = part.HeaderLength + (int)_baOut.GetDataLength();
			}
			try
			{
				_baOut.WriteByteArray(part.Bytes);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		/// <summary>
		/// Appends the bytes exactly as given, with no header, so the caller supplies a complete
		/// encoding.
		/// </summary>
		internal void WriteRawBytes(byte[] stuff)
		{
			try
			{
				_baOut.WriteByteArray(stuff);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		internal void WriteOctetString(byte[] stuff)
		{
			WriteBytesCore(stuff, OctetStringTag);
		}

		internal void WriteInteger(int i)
		{
			WriteIntegerCore(i, IntegerTag);
		}

		/// <summary>
		/// BeginExplicit writes tag idx with a placeholder length, and EndExplicit patches it once
		/// the INTEGER is written.
		/// </summary>
		internal void WriteExplicitInteger(int idx, int i)
		{
			BeginExplicit(idx);
			WriteInteger(i);
			EndExplicit();
		}

		internal void WriteSignedInteger(int i)
		{
			WriteSignedIntegerCore(i, IntegerTag);
		}

		internal void WriteLong(long i)
		{
			WriteLongCore(i, IntegerTag);
		}

		/// <summary>
		/// Always writes length 1, with 0xFF for true and 0x00 for false.
		/// </summary>
		internal void WriteBooleanWithTag(bool b, int encodeCat)
		{
			try
			{
				WriteHeader(_baOut,encodeCat,1);
				_baOut.WriteByte(b?ByteMask:0);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		internal void WriteBoolean(bool b)
		{
			WriteBooleanWithTag(b, BooleanTag);
		}

		internal void WriteExplicitBoolean(int idx,bool b)
		{
			BeginExplicit(idx);
			WriteBoolean(b);
			EndExplicit();
		}

		internal void WriteIntegerWithTag(int i, int encodeCat)
		{
			WriteIntegerCore(i,encodeCat);
		}

		internal void WriteEnumerated(int i)
		{
			WriteSignedIntegerCore(i,EnumeratedTag);
		}

		internal void WriteTaggedBytes(byte[] stuff, int encodeCat)
		{
			WriteBytesCore(stuff, encodeCat);
		}

		internal void WriteRawOctets(byte[] stuff)
		{
			WriteBytesCore(stuff, OctetStringTag);
		}

		internal void WriteIpAddress(string address)
		{
			WriteIpAddressWithTag(address, OctetStringTag);
		}

		internal void WriteNull()
		{
			WriteEmptyTag(NullTag);
		}

		internal void WriteOidWithTag(string str, int encodeCat)
		{
			EncodeOid(ParseOid(str), encodeCat);
		}

		internal void WriteOid(string str)
		{
			EncodeOid(ParseOid(str), ObjectIdentifierTag);
		}

		internal void SetSequenceTag()
		{
			_fieldKey = ConstructedSequenceTag;
		}

		internal void SetSetTag()
		{
			_fieldKey = ConstructedSetTag;
		}

		/// <summary>
		/// Writes the shortest two's complement form. A leading byte is dropped while the top 9
		/// bits are all 0 or all 1, keeping at least one byte. For example, 127 becomes 7F, 128
		/// becomes 00 80, and -1 becomes FF.
		/// </summary>
		internal void WriteIntegerCore(int i, int encodeID)
		{
			uint mask = 0xFF800000;
			int offset = 4; 
			for(;((i & mask) == 0 || (i & mask) == mask) && offset > 1;offset--,i <<= 8)
			{
			}
			try
			{
				WriteHeader(_baOut,encodeID,offset);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
			mask = 0xFF000000;
			for(;offset > 0;offset--)
			{
				// Emits the current top byte, then shifts the next byte into place.
				_baOut.WriteByte((byte)((uint)(i & (int)mask) >> TopByteShift));
				i <<= 8;
			}
		}

		/// <summary>
		/// Encodes the 32-bit pattern as a non-negative number. A 00 is prepended when the top bit
		/// is set, and only leading zero bytes are trimmed. For example, -1 becomes 00 FF FF FF FF,
		/// and 128 becomes 00 80.
		/// </summary>
		internal void WriteSignedIntegerCore(int i, int encodeID)
		{
			bool isNeg = false;
			int offset = 4;
			
			uint mask = 0xFF000000;
			if((((uint)(i & (int)mask) >> TopByteShift) & 128) != 0)
			{
				isNeg = true;
				offset++;
			}
			
			mask = 0xFF800000;
			for(;(i & mask) == 0 && offset > 1;offset--,i <<= 8)
			{
			}
			try
			{
				WriteHeader(_baOut,encodeID,offset);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
			if(isNeg)
			{
				_baOut.WriteByte(0);
				offset--;
			}
			mask = 0xFF000000;
			for(;offset > 0;offset--)
			{
				_baOut.WriteByte((byte)((uint)(i & (int)mask) >> TopByteShift));
				i <<= 8;
			}
		}

		/// <summary>
		/// Always writes all 8 bytes without trimming, plus a leading 00 when the top bit is set,
		/// so the value reads back as non-negative. The two halves are shifted together so that the
		/// high byte of the low half moves into the high half.
		/// </summary>
		internal void WriteLongCore(long i, int encodeID)
		{
			bool isNeg = false;
			int offset = 8;
			uint u32A = (uint) i;
			uint u32B = (uint) ((ulong)i >> 32);
			
			uint mask = 0xFF000000;
			if(((u32B & mask) >> TopByteShift & 0x80u) > 0u)
			{
				isNeg = true;
				offset++;
			}
			try
			{
				WriteHeader(_baOut,encodeID,offset);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
			if(isNeg)
			{
				_baOut.WriteByte(0);
				offset--;
			}
			while(offset > 0)
			{
				_baOut.WriteByte((byte)((u32B & mask) >> TopByteShift));
				u32B = u32B << 8 | (u32A & mask) >> TopByteShift;
				u32A <<= 8;
				offset--;
			}
		}

		/// <summary>
		/// Writes the header followed by the raw bytes. Null input throws EncodeErrorCode.
		/// </summary>
		internal void WriteBytesCore(byte[] stuff, int encodeCat)
		{
			if(stuff == null)throw new PdfException(EncodeErrorCode,"Error encoding.");
			try
			{
				WriteHeader(_baOut,encodeCat,stuff.Length);
				_baOut.WriteByteArray(stuff);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		internal void WriteIntegerBytes(byte[] stuff)
		{
			WriteIntegerBytesWithTag(stuff, IntegerTag);
		}

		/// <summary>
		/// Bytes are a big-endian value. A 00 pad is added when the array has more than one byte
		/// and the first is 0x80 or higher, so it reads back as positive. A one-byte array is
		/// written as given.
		/// </summary>
		internal void WriteIntegerBytesWithTag(byte[] stuff, int encodeCat)
		{
			if(stuff == null)throw new PdfException(EncodeErrorCode,"Error encoding.");
			bool pad = stuff.Length > 1 && (stuff[0] & ByteMask) >= 128;
			try
			{
				WriteHeader(_baOut,encodeCat,stuff.Length + (pad ? 1 : 0));
				if(pad)
				{
					_baOut.WriteByte(0);
				}
				_baOut.WriteByteArray(stuff);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		/// <summary>
		/// Always prepends 00, whatever the first byte is. A null or empty array throws
		/// EncodeErrorCode.
		/// </summary>
		internal void WriteUnsignedIntegerBytes(byte[] stuff, int encodeCat)
		{
			if(stuff == null || stuff.Length == 0)throw new PdfException(EncodeErrorCode,"Error encoding.");
			byte[] padded = new byte[stuff.Length + 1];
			padded[0] = 0;
			System.Array.Copy(stuff,0,padded,1,stuff.Length);
			WriteBytesCore(padded, encodeCat);
		}

		/// <summary>
		/// The address string is turned into bytes through InetAddress, and UnknownHostException
		/// becomes EncodeErrorCode.
		/// </summary>
		internal void WriteIpAddressWithTag(string address, int encodeCat)
		{
			try
			{
				WriteBytesCore(InetAddress.GetAddressBytes(InetAddress.GetByName(address)),encodeCat);
			}
			catch(UnknownHostException)
			{
				throw new PdfException(EncodeErrorCode,"Error encoding: IPAddress not known.");
			}
		}

		internal void WriteEmptyTag(int tag)
		{
			try
			{
				WriteHeader(_baOut,tag,0);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		/// <summary>
		/// The first two arcs are combined as 40 × first + second into one byte, and each later arc
		/// is written base-128 with the continuation bit on every byte except the last. For
		/// example, 840 becomes 86 48.
		/// </summary>
		private void EncodeOid(int[] oidArr, int encodeCat)
		{
			int numOidArrays = oidArr.Length;
			int arrIndex = 0;
			uint currentOID, old, nextOID;
			int shiftfwd, shiftbwd;
			ByteBuffer2 octets = new ByteBuffer2();

			if(numOidArrays < 2)
			{
				octets.WriteByte(0);
				arrIndex++;
			}
			else
			{
				octets.WriteByte(40 * oidArr[0] + oidArr[1]);
				arrIndex += 2;
			}

			while(arrIndex < numOidArrays)
			{
				currentOID = (uint)oidArr[arrIndex++];
				// Arcs below 0x7F take one byte. The value 0x7F itself goes through the general
				// path and still produces one byte.
				if(currentOID < 0x7F)
				{
					octets.WriteUnsigned(currentOID);
				}
				else
				{
					old = 0x7F;
					shiftfwd = 0;
					nextOID = 0x7F;
					shiftbwd = 0;
					// Finds the highest 7-bit group that holds a set bit; old is that group's mask
					// and shiftfwd its shift.
					while(nextOID != 0)
					{
						if((currentOID & nextOID) != 0)
						{
							old = nextOID;
							shiftfwd = shiftbwd;
						}
						nextOID <<= 7;
						shiftbwd += 7;
					}
					while(old != 0x7F)
					{
						// The top group covers only bits 28–31, so shifting its mask 0xF0000000
						// right by 7 gives 0x1E00000. That value is widened back to the full group
						// mask for bits 21–27.
						if(old == 0x1E00000)
							old = 0xFE00000;
						octets.WriteUnsigned(((currentOID & old) >> shiftfwd) | 0x80);
						old >>= 7;
						shiftfwd -= 7;
					}
					octets.WriteUnsigned(currentOID & old);
				}
			}

			byte[] data = octets.GetData();
			try
			{
				WriteHeader(_baOut,encodeCat,data.Length);
				_baOut.WriteByteArray(data);
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		/// <summary>
		/// Appends another writer's output. When that writer has a _fieldKey, the output is wrapped
		/// in that tag with a definite length.
		/// </summary>
		internal void WriteSubEncoding(DerStream asn)
		{
			try
			{
				if(asn._fieldKey != 0)
				{
					WriteHeader(_baOut,asn._fieldKey,(int)asn._baOut.GetDataLength());
				}
				_baOut.WriteByteArray(asn._baOut.GetData());
			}
			catch(System.IO.IOException e)
			{
				throw new PdfException(e);
			}
		}

		private static void WriteHeader(ByteBuffer2 buffer, int tag, int length)
		{
			buffer.WriteByte(tag);
			WriteLength(buffer, length);
		}

		private static void WriteIndefiniteHeader(ByteBuffer2 buffer, int tag)
		{
			buffer.WriteByte(tag);
			buffer.WriteByte(128);
		}

		/// <summary>
		/// Short form below 128. Otherwise the first byte is 0x80 plus the count of bytes up to the
		/// highest nonzero one, followed by those bytes big-endian. For example, 500 becomes 82 01
		/// F4.
		/// </summary>
		private static void WriteLength(ByteBuffer2 buffer, int length)
		{
			if(length < 128)
			{
				buffer.WriteByte(length);
				return;
			}
			int count = 0;
			for(int i = 0; i < 4; i++)
			{
				if(length >> 8 * i != 0)
					count = i + 1;
			}
			buffer.WriteByte(count | 128);
			for(int i = count; i > 0; i--)
			{
				buffer.WriteUnsigned(((uint)length >> (8 * i - 8)) & ByteMask);
			}
		}

		internal bool GetDefiniteLengthEnabled()
		{
			return DefiniteLengthEnabled;
		}

		internal void SetDefiniteLengthEnabled(bool enabled)
		{
			DefiniteLengthEnabled = enabled;
		}

		internal byte[] GetEncodedBytes()
		{
			return FinishEncoding().Bytes;
		}

		/// <summary>
		/// With a _fieldKey, the contents are wrapped. The wrapper is indefinite when WrapperLength
		/// is positive or definite length is disabled; in that case a 00 00 marker is appended and
		/// HeaderLength becomes WrapperLength + 2. Otherwise a definite header is used. Without a
		/// _fieldKey, the buffer is returned as it is and WrapperLength is passed through.
		/// </summary>
		internal EncodedPart FinishEncoding()
		{
			EncodedPart part = new EncodedPart();
			if(_fieldKey != 0)
			{
				ByteBuffer2 outer = new ByteBuffer2();
				try
				{
					if(WrapperLength > 0 || !DefiniteLengthEnabled)
					{
						WriteIndefiniteHeader(outer,_fieldKey);
						part.HeaderLength = WrapperLength + 2;
					}
					else
					{
						WriteHeader(outer,_fieldKey,(int)_baOut.GetDataLength());
					}
					outer.WriteByteArray(_baOut.GetData());
					if(part.HeaderLength != 0)
					{
						outer.WriteByteArray(new byte[2]);
					}
					part.Bytes = outer.GetData();
				}
				catch(System.IO.IOException e)
				{
					throw new PdfException(e);
				}
			}
			else
			{
				part.Bytes = _baOut.GetData();
				part.HeaderLength = WrapperLength;
			}
			return part;
		}

		public static bool IsCompleteEncoding(byte[] der)
		{
			return IsValidEncoding(der, false);
		}

		/// <summary>
		/// Checks that der begins with one well-framed element. Without senseEnd, that element must
		/// end exactly at the end of the array; with senseEnd, trailing bytes are allowed.
		/// </summary>
		public static bool IsValidEncoding(byte[] der, bool senseEnd)
		{
			int off = 0;
			int wholeLen = der.Length;
			int[] tagOffset = new int[1];
			int[] tagValueOffset = new int[1];
			int[] tagValueEnd = new int[1];
			int[] tagstartoffset = new int[1];
			int[] tagBodyEnd = new int[1];

			if(!ScanElement(der,off,wholeLen,tagOffset,tagValueOffset,tagValueEnd,tagstartoffset,tagBodyEnd))
				return false;

			if (senseEnd)
				return ((tagstartoffset[0] == off) && ((tagBodyEnd[0] <= wholeLen)));
			else
				return ((tagstartoffset[0] == off) && ((tagBodyEnd[0] == wholeLen)));
		}

		/// <summary>
		/// Frames one element at off and reports the results through one-element arrays. A 00 00
		/// pair is a zero-length element. Indefinite lengths are resolved by searching for the
		/// end-of-contents marker. Malformed lengths return false.
		/// </summary>
		private static bool ScanElement(byte[] sndr, int off, int wholeLen, int[] tagOffset, int[] tagValueOffset, int[] tagValueEnd, int[] tagstartoffset, int[] tagBodyEnd)
		{
			int biggerset = off;
			int x = 0;
			bool nullTag = false;
			tagstartoffset[0] = biggerset;
			if(wholeLen - biggerset < 2)
				return false;
			tagOffset[0] = sndr[biggerset++] & ByteMask;
			int tagbiggerset = sndr[biggerset++] & ByteMask;
			if(tagOffset[0] == 0 && tagbiggerset == 0)
			{
				tagValueOffset[0] = biggerset;
				tagValueEnd[0] = biggerset;
				tagBodyEnd[0] = biggerset;
				return true;
			}
			if((tagbiggerset & HighBit) > 0)
			{
				tagbiggerset = (ushort)(tagbiggerset & ~HighBit);
				if(tagbiggerset > 4)
				{
					return false;
				}
				if(tagbiggerset == 0)nullTag = true;
				else
				{
					if(wholeLen - biggerset < tagbiggerset)
						return false;
					for(int i = 0; i < tagbiggerset; i++)
					{
						x = (x << 8) | (sndr[biggerset++] & ByteMask);
					}
				}
			}
			else
				x = tagbiggerset;
			if(x < 0)
			{
				return false;
			}
			tagValueOffset[0] = biggerset;
			if(nullTag)
			{
				int end;
				if((tagOffset[0] & ConstructedFlag) == ConstructedFlag)
					end = FindConstructedEnd(sndr,biggerset,wholeLen);
				else
					end = FindPrimitiveEnd(sndr,biggerset,wholeLen);
				if(end == NoValue)
					return false;
				tagValueEnd[0] = end;
				tagBodyEnd[0] = end + 2;
				return true;
			}
			else
			{
				if(x <= wholeLen - biggerset)
				{
					tagValueEnd[0] = biggerset +x;
					tagBodyEnd[0] = biggerset +x;
					return true;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Scans raw bytes for the first adjacent pair whose bytes are each 0x00 or 0x20, without
		/// parsing any inner elements, and returns the index of that pair.
		/// </summary>
		private static int FindPrimitiveEnd(byte[] buf, int off, int wholeLen)
		{
			for(int i = off; i < wholeLen - 1; i++)
			{
				if((buf[i] & ~0x20) == 0 && (buf[i + 1] & ~0x20) == 0)
					return i;
			}
			return NoValue;
		}

		/// <summary>
		/// Walks whole elements and tracks nesting: each nested indefinite constructed element adds
		/// a level, and each 00 00 closes one. It returns the start of the marker that closes the
		/// outer level. For example, for contents 04 01 AA 00 00 it skips the OCTET STRING and
		/// returns the index of 00 00.
		/// </summary>
		private static int FindConstructedEnd(byte[] buf, int off, int wholeLen)
		{
			int depth = 1;
			int i = off;
			while(i < wholeLen)
			{
				int start = i;
				if(wholeLen - i < 2)
					return NoValue;
				int tag = buf[i++] & ByteMask;
				int lenByte = buf[i++] & ByteMask;
				if(tag == 0 && lenByte == 0)
				{
					if(--depth == 0)
						return start;
					continue;
				}
				int len = lenByte;
				if((lenByte & HighBit) > 0)
				{
					int count = lenByte & ~HighBit;
					if(count > 4 || wholeLen - i < count)
						return NoValue;
					if(count == 0)
					{
						if((tag & ConstructedFlag) == ConstructedFlag)
						{
							depth++;
							continue;
						}
						int end = FindPrimitiveEnd(buf, i, wholeLen);
						if(end == NoValue)
							return NoValue;
						i = end + 2;
						continue;
					}
					len = 0;
					for(int j = 0; j < count; j++)
						len = (len << 8) | (buf[i++] & ByteMask);
					if(len < 0)
						return NoValue;
				}
				if(len > wholeLen - i)
					return NoValue;
				i += len;
			}
			return NoValue;
		}

		/// <summary>
		/// The bytes from Offset to Limit must form exactly one element. For a constructed element,
		/// each child becomes its own DerStream over a copy of the child's full encoding, header
		/// included, with Tag set. A primitive element has no children.
		/// </summary>
		public void ParseStructure()
		{
			int[] tagOffset = new int[1];
			int[] tagValueOffset = new int[1];
			int[] tagValueEnd = new int[1];
			int[] tagstartoffset = new int[1];
			int[] tagBodyEnd = new int[1];

			if (!LocateElement(Offset, Limit, tagOffset, tagValueOffset, tagValueEnd, tagstartoffset, tagBodyEnd))
				throw new PdfException(DecodeErrorCode, "No more data.");
			if(tagBodyEnd[0] != Limit)throw new PdfException(DecodeErrorCode, "Too much data.");

			Tag = tagOffset[0];
			if((Tag & ConstructedFlag) == ConstructedFlag)
			{
				_tagList = new ObjectList();
				int i = tagValueOffset[0];
				int loops = tagValueEnd[0];
				while(i < loops)
				{
					if(!LocateElement(i, loops, tagOffset, tagValueOffset, tagValueEnd, tagstartoffset, tagBodyEnd))
						throw new PdfException(DecodeErrorCode, "No more data.");
					DerStream childinst = new DerStream(StringUtil.SubArray(Data,tagstartoffset[0],tagBodyEnd[0]-tagstartoffset[0]));
					childinst.Tag = tagOffset[0];
					_tagList.Add(childinst);
					i = tagBodyEnd[0];
				}
			}
		}

		/// <summary>
		/// Depth-first and iterative with an explicit stack. Children are pushed in reverse so that
		/// the first child is parsed first. Each child holds exactly its own bytes, so its
		/// ParseStructure framing check passes.
		/// </summary>
		public void ParseAll()
		{
			ObjectList pending = new ObjectList();
			pending.Add(this);
			while(pending.Count > 0)
			{
				DerStream current = (DerStream)ArrayHelper.GetLast(pending);
				pending.RemoveAt(pending.Count - 1);
				current.ParseStructure();
				for(int i = current.GetChildCount() - 1; i >= 0; i--)
				{
					pending.Add(current.GetChild(i));
				}
			}
		}

		public int GetChildCount()
		{
			if(_tagList != null)
				return _tagList.Count;
			return 0;
		}

		/// <summary>
		/// Valid only for indexes below GetChildCount after ParseStructure has run.
		/// </summary>
		public DerStream GetChild(int x)
		{
			return (DerStream)_tagList[x];
		}

		/// <summary>
		/// Compares the whole identifier byte, including the class and constructed bits. It returns
		/// the first match, or null when none matches.
		/// </summary>
		public DerStream FindChildByTag(int x)
		{
			for(int i = 0 ; i < GetChildCount() ; i++)
				if(GetChild(i).GetTag() == x)
					return GetChild(i);
			return null;
		}

		/// <summary>
		/// Same framing as ScanElement but over Data. A length of more than 4 bytes or a negative
		/// length throws DecodeErrorCode instead of returning false.
		/// </summary>
		private bool LocateElement(int off, int wholeLen, int[] tagOffset, int[] tagValueOffset, int[] tagValueEnd, int[] tagstartoffset, int[] tagBodyEnd)
		{
			int biggerset = off;
			int x = 0;
			bool nullTag = false;
			
			tagstartoffset[0] = biggerset;
			if(wholeLen - biggerset < 2)
				return false;
			
			tagOffset[0] = (Data[biggerset++] & ByteMask); 
			int tagbiggerset = (Data[biggerset++] & ByteMask); 
			
			if(tagOffset[0] == 0 && tagbiggerset == 0)
			{
				tagValueOffset[0] = biggerset;
				tagValueEnd[0] = biggerset;
				tagBodyEnd[0] = biggerset;
			
				return true;
			}

			if((tagbiggerset & HighBit) > 0)
			{
				tagbiggerset = (byte)(tagbiggerset & ~HighBit);
				if(tagbiggerset > 4)
				{
					throw new PdfException(DecodeErrorCode,"Error decoding.");
				}
				if(tagbiggerset == 0)
					nullTag = true;
				else
				{
					if(wholeLen - biggerset < tagbiggerset)
						return false;
					for(int i = 0; i < tagbiggerset; i++)
					{
						x = (x << 8) | (Data[biggerset++] & ByteMask);
					}
				}
			}
			else
				x = tagbiggerset;
			if(x < 0)throw new PdfException(DecodeErrorCode,"Error decoding.");
			tagValueOffset[0] = biggerset;
			if(nullTag)
			{
				int end;
				if((tagOffset[0] & ConstructedFlag) == ConstructedFlag)
					end = FindConstructedEnd(Data,biggerset,wholeLen);
				else
					end = FindPrimitiveEnd(Data,biggerset,wholeLen);
				if(end == NoValue)
					return false;
				tagValueEnd[0] = end;
				tagBodyEnd[0] = end + 2;
				return true;
			}
			else
			{
				if(x <= wholeLen - biggerset)
				{
					tagValueEnd[0] = biggerset +x;
					tagBodyEnd[0] = biggerset +x;
					return true;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Writes the tag plus a 0x80 placeholder length and records where the header starts. The
		/// contents are written afterwards, and the matching End call fixes the length.
		/// </summary>
		public void BeginExplicit(int x)
		{
			PushTagStart((int)_baOut.GetDataLength());
			try
			{
				_baOut.WriteByteArray(new byte[]{(byte)x, 128});
			}
			catch(System.Exception e)
			{
				throw new PdfException(e);
			}
		}

		public void EndExplicit()
		{
			EndExplicitCore(false);
		}

		/// <summary>
		/// With explicitTagWrap, the 0x80 placeholder stays as an indefinite length and 00 00 is
		/// appended. Otherwise the content length is the number of bytes after the two-byte header,
		/// and it is patched in. For example, 300 bytes of content give 82 01 2C. The long form
		/// inserts extra bytes, but the start positions of enclosing open levels lie before the
		/// insertion point, so they stay valid.
		/// </summary>
		public void EndExplicitCore(bool explicitTagWrap)
		{
			int byteArrayLenInBytes = PopTagStart();
			if(explicitTagWrap)
			{
				try
				{
					_baOut.WriteByteArray(new byte[2]);
				}
				catch(System.Exception e)
				{
					throw new PdfException(e);
				}
			}
			else
			{
				int lenOfTag = byteArrayLenInBytes + 2;
				int dataLenInBytes = (int)_baOut.GetDataLength() - lenOfTag;
				byte[] bytes = _baOut.GetData();
				if(dataLenInBytes < 128)
				{
					bytes[byteArrayLenInBytes + 1] = (byte)dataLenInBytes;
				}
				else
				{
					byte[]  newLen = new byte[4];
					int j = 0;
					// Stores the length bytes right-aligned in newLen; j ends as the number of
					// bytes needed, at most 4.
					for(int i = dataLenInBytes; i > 0; i >>= 8)
					{
						newLen[3-j] = (byte)(i & ByteMask);
						j++;
					}
					
					bytes[byteArrayLenInBytes + 1] = (byte)(j | 128);
					byte[] masterBuff = new byte[bytes.Length + j];
					System.Array.Copy(bytes,0,masterBuff,0,byteArrayLenInBytes+2);
					System.Array.Copy(newLen,4-j,masterBuff,byteArrayLenInBytes+2,j);
					System.Array.Copy(bytes,byteArrayLenInBytes+2,masterBuff,byteArrayLenInBytes+2+j,bytes.Length - byteArrayLenInBytes - 2);
					bytes = masterBuff;
				}
				// The buffer is rebuilt because the long-form length makes it longer than the
				// bytes written so far.
				_baOut.Reset();
				try
				{
					_baOut.WriteByteArray(bytes);
				}
				catch(System.Exception e)
				{
					throw new PdfException(e);
				}
			}
		}

		public void BeginSequence()
		{
			BeginExplicit(ConstructedSequenceTag);
		}

		public void EndSequence()
		{
			EndSequenceCore(false);
		}

		public void EndSequenceCore(bool explicitTagWrap)
		{
			EndExplicitCore(explicitTagWrap);
		}

		public void BeginConstructedOctetString()
		{
			// 0x24 is OCTET STRING with the constructed bit set.
			BeginExplicit(0x24);
		}

		public void EndConstructedOctetString()
		{
			EndConstructedOctetStringCore(false);
		}

		public void EndConstructedOctetStringCore(bool explicitTagWrap)
		{
			EndExplicitCore(explicitTagWrap);
		}

		public void BeginSet()
		{
			BeginExplicit(ConstructedSetTag);
		}

		public void EndSet()
		{
			EndSetCore(false);
		}

		public void EndSetCore(bool explicitTagWrap)
		{
			EndExplicitCore(explicitTagWrap);
		}

		private void PushTagStart(int start)
		{
			_bagOfBytes.Add(start);
		}

		private int PopTagStart()
		{
			// An End call without a matching Begin throws EncodeErrorCode.
			if(_bagOfBytes.Count <= 0)
				throw new PdfException(EncodeErrorCode,"Asn encoding error.");
			int poppedTag = (int)ArrayHelper.GetLast(_bagOfBytes);
			_bagOfBytes.RemoveAt(_bagOfBytes.Count - 1);
			return poppedTag;
		}
	}

	/// <summary>
	/// Result of FinishEncoding. HeaderLength is nonzero when an indefinite-length wrapper was
	/// produced, and WriteEncoded uses it to set WrapperLength on the writer that receives the
	/// part.
	/// </summary>
	internal class EncodedPart
	{
		internal byte[] Bytes;
		internal int HeaderLength;

		public EncodedPart()
		{
		}
	}
}
