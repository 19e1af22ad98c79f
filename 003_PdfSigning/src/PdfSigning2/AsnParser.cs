namespace PdfSigning2
{
	using System;
    using System.Text;
    using App.CertificateStorage;

	/// <summary>
	/// A simple asn.1 der format parser.
	/// Note, this class does not support asn.1 BER.
	/// </summary>
	internal class AsnParser : CloneableBase
	{
		private const int NoMoreDataError = 447;
		private const int InvalidDataError = 446;

		private const int TagBoolean = 0x01;
		private const int TagNull = 0x05;
		private const int TagUtcTime = 0x17;
		private const int TagGeneralizedTime = 0x18;
		private const int TagConstructed = 0x20;
		private const int TagSequence = 0x30;
		private const int TagSet = 0x31;
		private const int TagContextSpecific = 0xA0;
		private const int TagContextSpecificLong = 0xBF;

		private const int DefiniteForm = 0;
		private const int IndefiniteForm = 2;

		private int position = 0;

		private int endIndex; // the offset index of the end of the asn.1 data.

		private AsnElement currentElement = null; // current asn.1 element

		private int[] rawDataStarts = null; // record the starting indicies of raw elements

		private ByteBuffer2 rawDataBuffer = null; // for read raw data

		private byte[] data = PdfConstants.EmptyBytes; // asn.1 data
		
		/// <summary>
		/// Creates a new AsnParser instance.
		/// </summary>
		/// <param name="asn1Data">the asn.1 data buffer to parse. If the buffer is null, an empty buffer is assigned; use Reset(byte[], int) to assign a new asn.1 data buffer.</param>
		public AsnParser(byte[] asn1Data)
		{ 
			if (asn1Data == null) 
			{
				asn1Data = PdfConstants.EmptyBytes;
			}
			Reset(asn1Data, 0);
		}

		/// <summary>
		/// Creates a new AsnParser instance.
		/// </summary>
		/// <param name="asn1Data">the asn.1 data buffer to parse.</param>
		/// <param name="startOffset">the start offset index of the asn.1 data</param>
		public AsnParser(byte[] asn1Data, int startOffset)
		{
			// No null substitution here; a null asn1Data makes Reset throw when it reads
			// asn1Data.Length.
			Reset(asn1Data, startOffset);
		}

		private void EnsureAvailable(int length)
		{
			if (Remaining() < length)
			{
				throw new EngineException(NoMoreDataError, "CAsnParser: no more ASN.1 data to read.");
			}
		}
		
		private int Remaining()
		{
			return endIndex - position; // the length of the rest of the ASN.1 data.
		}

		private int PeekByte()
		{
			return (Peek(1)[0] & 0xFF);
		}
		
		private byte[] Peek(int length)
		{
			return PeekAt(0, length);
		}

		private byte[] PeekAt(int offset, int length)
		{
			// The check covers offset plus length, so a peek ahead of the cursor fails with
			// NoMoreDataError rather than reading past endIndex.
			EnsureAvailable(offset + length);
			return StringHelper.SubArray(data, position + offset, length);		
		}

		// return an partial data out from the current position.
		private byte[] PeekPartial(int offset, int length)
		{
			// Clips the window to the data left instead of throwing, so scanning for an
			// end-of-contents marker can reach the last bytes; an offset at or past the end yields
			// an empty array.
			if (offset >= Remaining())
			{
				return PdfConstants.EmptyBytes;
			}
			if (offset + length > Remaining())
			{
				length = Remaining() - offset;
			}
			return PeekAt(offset, length);
		}

		// headerLength[0]: the length of the element header (T:L)
		// contentLength[0]: the length of the content (excludes T:L)
		// form[0]: 0 (definite) or 2 (indefinite, the length of the closing 0x00 0x00).
		private void MeasureElement(int offset, int[] headerLength, int[] contentLength, int[] form)
		{
			// get the T:L
			byte[] arrayOfByte = PeekAt(offset, 2);

			// get the V length
			int tagLength = arrayOfByte[1] & 0xFF;

			// if the length is < 128, T:L:V, the short form
			if (tagLength < 0x80)
			{
				// Short form: a length byte below 0x80 is the content length itself, e.g. 0x04
				// 0x05 gives header 2 and content 5, 7 bytes in all.
				headerLength[0] = 2;
				form[0] = DefiniteForm;
				contentLength[0] = tagLength;
				return;
			}

			// the length of the length
			int i = tagLength & 0x7F;

			// 0x80 alone marks the indefinite form; the real length is found by walking the
			// content.
			if (i == 0)
			{
				// indefinite form, T:0x80:V:00 00
				headerLength[0] = 2;
				form[0] = IndefiniteForm;

				// if the content is constructed, sum up the sizes of the children, or 
				// search the ending context tag(0x00 0x00)

				int m;
				int[] arrayOfInt5;
				int[] arrayOfInt6;
				int[] arrayOfInt7;
				int j;
				// For a constructed element each child is measured recursively and summed until a
				// 0x00 0x00 pair sits where the next child would begin. Zero bytes inside a child
				// never end the walk early.
				if ((arrayOfByte[0] & 0x20) == 0x20)
				{
					int k = offset + 2;

					byte[] arrayOfByte2 = PeekAt(k, 2);
					arrayOfInt5 = new int[1];
					arrayOfInt6 = new int[1];
					arrayOfInt7 = new int[1];
					while ((arrayOfByte2[0] != 0) || (arrayOfByte2[1] != 0))
					{
						arrayOfInt5[0] = 0;
						arrayOfInt6[0] = 0;
						arrayOfInt7[0] = 0;
						MeasureElement(k, arrayOfInt5, arrayOfInt6, arrayOfInt7);
						// The child's total includes its own closing pair when the child is itself
						// indefinite.
						j = arrayOfInt5[0] + arrayOfInt6[0] + arrayOfInt7[0];
						contentLength[0] += j;
						k += j;
						arrayOfByte2 = PeekAt(k, 2);
					}
					return;
				}

				// A primitive indefinite element has no children to walk, so the content is
				// scanned in 128-byte windows for the first 0x00 0x00 pair.
				int n = offset + 2;
				byte[] arrayOfByte3 = this.PeekPartial(n, 128);
				bool found = false;

                // The problem with indefinite form is that the length can not be determined ahead.
				while (!found)
				{
					// Fewer than two bytes left means no closing pair can follow.
					if (arrayOfByte3.Length < 2)
					{
						throw new EngineException(InvalidDataError, "CAsnParser: Can not find the 0x00, 0x00.");
					}
					for (m = 0; m < arrayOfByte3.Length - 1; ++m)
					{
						if ((arrayOfByte3[m] == 0) && (arrayOfByte3[(m + 1)] == 0))
						{
							contentLength[0] += m;
							found = true;
							break;
						}
					}
					if (!found)
					{
						// the context tag may occur across the 128 bytes buffer.
						contentLength[0] += arrayOfByte3.Length - 1;
						n += arrayOfByte3.Length - 1;
						arrayOfByte3 = this.PeekPartial(n, 128);
					}
				}
				return;
			}

			// At most four length bytes, so the length fits an int; more throws.
			if (i > 4)
			{
				throw new EngineException(InvalidDataError, "CAsnParser: Element is too long.");
			}

			arrayOfByte = PeekAt(offset, 2 + i);
			// Long form: e.g. 0x30 0x82 0x01 0x00 has i = 2, header 4 and content 256.
			tagLength = StringHelper.BytesToInt(arrayOfByte, 2, i);
			headerLength[0] = 2 + i;
			form[0] = DefiniteForm;
			contentLength[0] = tagLength;
		}

		/// <summary>
		/// Measures the element at the cursor without moving it; the sum is tag, length, content
		/// and any closing pair.
		/// </summary>
		private int GetNextElementSize()
		{
			// when we call ASN.1 method, every ASN.1 data should be T:L:V
			int[] arrayOfInt1 = new int[1];
			int[] arrayOfInt2 = new int[1];
			int[] arrayOfInt3 = new int[1];
			MeasureElement(0, arrayOfInt1, arrayOfInt2, arrayOfInt3);
			return arrayOfInt1[0] + arrayOfInt2[0] + arrayOfInt3[0];
		}

		private void Skip(int length)
		{
			Read(length);
		}

		private int ReadByte()
		{
			return (Read(1)[0] & 0xFF);
		}
		
		/// <summary>
		/// Every read goes through here, so the element stack counts it and any open raw-data
		/// recording receives a copy.
		/// </summary>
		private byte[] Read(int length)
		{
			EnsureAvailable(length);

			byte[] arrayOfByte = StringHelper.SubArray(data, position, length);
			position += length;
			AddConsumed(length);
			if(rawDataBuffer != null)
			{
				rawDataBuffer.Write(arrayOfByte);
			}

			return arrayOfByte;
		}

		private byte[] ReadUntilEndOfContents()
		{
			// The scan starts at the cursor and stops one byte short of the end so data[i + 1]
			// stays in range.
			for (int i = position; i < endIndex - 1; ++i)
			{
				if ((data[i] == 0) && (data[i + 1] == 0))
				{
					// The content goes into the raw-data recording before the closing pair, and
					// the pair is consumed but not returned.
					byte[] arrayOfByte = Read(i - position);
					Skip(2);
					return arrayOfByte;
				}
			}
			throw new EngineException(InvalidDataError, "CAsnParser: Can not find the 0x00, 0x00.");
		}

		private void AddConsumed(int length)
		{
			// Every open element, the current one and all its parents, grows by the same count, so
			// HasMoreChildren can compare each against its own length.
			for (AsnElement element = currentElement; element != null; element = element.next)
			{
				element.consumed += length;
			}
		}

		/// <summary>
		/// The stack is a linked list: next points to the parent and previous to the child, and
		/// currentElement is the innermost open element.
		/// </summary>
		private AsnElement PushElement()
		{
			AsnElement element = new AsnElement();
			if (currentElement == null)
			{
				currentElement = element;
			}
			else
			{
				currentElement.previous = element;
				element.next = currentElement;
				currentElement = element;
			}
			return element;
		}
		
		private AsnElement PopElement()
		{
			// get the current element
			if (currentElement == null)
			{
				throw new EngineException(InvalidDataError, "CAsnParser: no more element to pop.");
			}
			AsnElement element = currentElement;

			// pop element
			currentElement = currentElement.next;
			if (currentElement != null)
			{
				currentElement.previous = null;
			}

			return element;
		}

		/// <summary>
		/// Resets the asn.1 parser.
		/// </summary>
		/// <param name="asn1Data">the new asn.1 data.</param>
		/// <param name="startOffset">the start index of the asn.1 data.</param>
		public void Reset(byte[] asn1Data, int startOffset)
		{
			// The buffer is held by reference and not copied, and endIndex always covers the whole
			// array whatever the start offset. The element stack and any raw-data recording are
			// left as they are.
			data = asn1Data;
			position = startOffset;

			endIndex = asn1Data.Length;
		}
		

		/// <summary>
		/// Check if it has more asn.1 data to parse.
		/// </summary>
		/// <returns>true if it has more asn.1 data</returns>
		public bool CanReadElement()
		{
			byte[] tag0;
			int asn1Len;
			try
			{
				// At least a tag byte and a length byte are needed before any length can be
				// measured.
				if (Remaining() >= 2)
				{
					// if the tag is constructed tag(T*). Can not get the accurate length.
					if ((PeekTag() & TagConstructed) == TagConstructed)
					{
						// if the long form length bytes run past the available data, return false
						tag0 = PeekPartial(0, 6);
						asn1Len = tag0[1] & 0xFF;
						// A long-form length whose length bytes go past the data left counts as
						// unreadable, e.g. 0x30 0x84 with only three bytes after it.
						if(((asn1Len & 0x80) > 0) &&((asn1Len & 0x7F) > (tag0.Length-2)))
						{
							return false;
						}
						return true;
					}

					// else, get the accurate length.
					int i = GetNextElementSize();
					// A primitive element counts only if all of it fits in the data left.
					if (Remaining() >= i)
					{
						// it has more ASN.1 if the length of the rest data is larger
						// than the length of next ASN.1 data.
						return true;
					}
				}

				// The cursor sits at the end of a definite element that has been fully consumed.
				// This test throws when no element is open, and the catch below turns that into
				// false.
				if ((currentElement != null) && 
                    (!currentElement.IsIndefinite()) && 
					(!HasMoreChildren()))
				{
					return true;
				}
			}
            catch(System.Exception)
			{
			}
			// Any exception from peeking or measuring means "no", so this method never throws.
			return false;
		}

		/// <summary>
		/// Gets the current index of the asn.1 parser.
		/// </summary>
		/// <returns>the current index of the asn.1 parser.</returns>
		public int GetPosition()
		{
			return position;
		}

		/// <summary>
		/// Records a segment of asn.1 data, and read it through BeginRawData() and EndRawData().
		/// <example>
		/// <pre>
		///	AsnParser asnParser = new AsnParser(der);
		///	asnParser.BeginRawData();
		///	asnParser.BeginElement(0x30);
		///	byte[] tbsCert = asnParser.EndRawData();
		///	asnParser.EndElement();
		/// </pre>
		/// </example>
		/// </summary>
		public void BeginRawData()
		{
			// Recordings can nest. Each start offset indexes the one shared buffer, so an inner
			// EndRawData returns only its own bytes while the outer recording still keeps them.
			if (rawDataBuffer == null)
			{
				rawDataBuffer = new ByteBuffer2();
				rawDataStarts = new int[1];
			} 
			else 
			{
				int[] arrayOfInt = new int[rawDataStarts.Length + 1];
				for (int i = 0; i < rawDataStarts.Length; ++i)
				{
					arrayOfInt[i] = rawDataStarts[i];
				}
				// The new recording starts at the current end of the buffer; the first one starts
				// at 0.
				arrayOfInt[rawDataStarts.Length] = rawDataBuffer.GetLength();
				rawDataStarts = arrayOfInt;
			}
		}
		
		/// <summary>
		/// Gets the raw data of the asn.1 data between BeginRawData() and EndRawData().
		/// </summary>
		/// <returns>the raw asn.1 data between BeginRawData() and EndRawData().</returns>
		public byte[] EndRawData()
		{
			if (rawDataBuffer == null)
			{
				throw new EngineException(InvalidDataError, "CAsnParser: beginRawData() is missing.");
			}
			int i = rawDataStarts[(rawDataStarts.Length - 1)];
			// Bytes from the innermost start to the end of the buffer; an outer recording keeps
			// them because the buffer is not cut.
			byte[] arrayOfByte = rawDataBuffer.GetBytesFrom(i);
			int[] arrayOfInt = new int[rawDataStarts.Length - 1];
			for (int j = 0; j < rawDataStarts.Length - 1; ++j)
			{
				arrayOfInt[j] = rawDataStarts[j];
			}
			rawDataStarts = arrayOfInt;
			// When the outermost recording closes, the buffer is dropped, so reads stop being
			// copied.
			if (rawDataStarts.Length == 0)
			{
				rawDataStarts = null;
				rawDataBuffer = null;
			}

			return arrayOfByte;
		}

        /// <summary>
        /// Gets the tag number of the next element in the parser. If the next element
        /// is not context-specific, -1 is returned.
        /// See [X.690 8.1.2]
        /// </summary>
        /// <returns>the tag number of the next element.</returns>
		public int ReadTagNumber()
		{
			// Only bit 0x80 is tested, so application tags (0x40 to 0x7F) and universal tags
			// return -1, while private tags (0xC0 and above) count as context-specific.
			if ((PeekByte() & 128) == 0)
			{
				return -1;
			}

			int result = PeekByte() & 31;
			// Low five bits below 31 hold the number itself, e.g. 0xA3 gives 3.
			if (result < 31)
			{
				return result;
			}

			result = 0;
			// Long tag form: up to four following bytes of 7 bits each, high bit set on all but
			// the last. E.g. 0xBF 0x81 0x00 gives 1*128 + 0 = 128. Each Peek re-reads from the tag
			// byte, and the last byte of the array is the new one.
			for (int i = 0; i < 4; ++i)
			{
				byte[] Nextbyte = Peek(i + 2);
                int nextTagLength = Nextbyte[Nextbyte.Length - 1] & 0xFF;
                result = (result * 128/* 7bits*/) + (nextTagLength & 127);
				if (nextTagLength < 128)
				{
					break;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Gets the tag of the next element in the parser.
		/// </summary>
		/// <returns>the tag of the next element in the parser.</returns>
		public int PeekTag()
		{
			return PeekByte();
		}

		/// <summary>
		/// Reads the tag of the next element in the parser as a non-negative integer.
		/// </summary>
		/// <returns>the tag of the next element in the parser.</returns>
		public int ReadTag()
		{
			return ReadByte(); 
		}
		
		/// <summary>
		/// Reads the length of the next ASN.1 element.
		/// </summary>
		/// <returns>the length of the next ASN.1 element, or -1 for the indefinite form</returns>
		public long ReadLength()
		{
			long result = 0L;
			// Call this with the cursor on the length byte, just after the tag.
			int length = ReadByte();

            // For long form, format: T:1000001:L1:...:Ln:V1:...:Vn
            // if the last 7 bits of the second byte(the length of length) are not zero,
            // then it's long form L else L is just a simple length.
			if ((length & 0x80) > 0)
			{
			    length &= 0x7F;
			    if ( length == 0 )
                {
                    // indefinite form
                    return -1L;
                }
			    // Up to eight length bytes are accepted here, while MeasureElement allows only
			    // four; an eight-byte length with the top bit set turns negative and is rejected
			    // below.
			    if ( length > 8 )
                {
                    // we will parse up to 64-bit/8-byte length. 
                    throw new EngineException(InvalidDataError, "CAsnParser: Invalid encoding for the element length.");
                }
                result = 0L;
                byte[] bytes = Read(length);
                for ( int i = 0; i < length; ++i )
                {
                    result = ( result << 8 ) | ( bytes[ i ] & 0xFF );
                }
            }
            else
            {
                result = length;
            }

		    if ( result < 0L )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid encoding for the element length.");
            }
		    return result;
		}

		/// <summary>
		/// Checks if the next element is an NULL terminate element.
		/// </summary>
		/// <returns>true if the next element is an NULL terminate element (0x00 0x00).</returns>
		public bool IsEndOfContents()
		{
			// Looks at the bytes without consuming them; with fewer than two bytes left the answer
			// is false.
			return (Remaining() >= 2) && data[position] == 0 && data[position + 1] == 0;
		}
		
		/// <summary>
		/// Begins reading a new element. If the tag of the new element does not match <code>tag</code>, an 
		/// exception is thrown.
		/// </summary>
		/// <param name="tag">the expected asn1 tag of the new element. </param>
        public void BeginElement(int tag)
        {
            if ( PeekByte() != tag )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: expect '" + tag + "' but get '" + PeekByte() + "'");
            }
            ReadByte(); // move to L
            // For an indefinite element ReadLength gives -1, and that value is what IsIndefinite
            // tests later.
            long length = ReadLength();
            AsnElement node = PushElement();
            node.tag = tag;
            // Bytes read so far for this element start at zero, since the tag and length were read
            // before it was pushed.
            node.contentLength = length;
        }

        /// <summary>
        /// Ends the current element. For an indefinite length element the closing 0x00 0x00 is read.
        /// </summary>
        public void EndElement()
        {
            // A definite element is not checked for being fully consumed and the cursor is not
            // moved; the caller must already have read all its children.
            if (PopElement().IsIndefinite())
            {
                Read(2); // read EOC(0x00, 0x00)
            }
        }
		
	 	/// <summary>
	 	/// Begins a new Sequence element (<code>Tag == 0x30</code>).
	 	/// </summary>
		public void BeginSequence()
		{
			BeginElement(TagSequence);
		}
		
		/// <summary>
		/// Ends a Sequence element.
		/// </summary>
		public void EndSequence()
		{
			// With no open element the tag check is skipped and PopElement throws instead.
			if ((currentElement != null) && (currentElement.tag != TagSequence))
			{
				throw new EngineException(InvalidDataError, "CAsnParser: expect Sequence tag to end");
			}
			EndElement();
		}

		/// <summary>
		/// Begins a Set element (<code>Tag == 0x31</code>).
		/// </summary>
		public void BeginSet()
		{
			BeginElement(TagSet);
		}

		/// <summary>
		/// Ends a Set element (<code>Tag == 0x31</code>).
		/// </summary>
		public void EndSet()
		{
			if ((currentElement != null) && (currentElement.tag != TagSet))
			{
				throw new EngineException(InvalidDataError, "CAsnParser: expect Set tag to end");
			}
			EndElement();
		}

		/// <summary>
		/// Begins a context specific element (<code>Tag 0xA0</code> plus the tag number for tag numbers below 31, or the long form <code>Tag 0xBF</code> for larger tag numbers).
		/// </summary>
		public void BeginContext(int tagNumber)
		{
			// Short form: e.g. tagNumber 2 expects tag byte 0xA2.
			if (tagNumber < 31)
			{
				BeginElement(TagContextSpecific | tagNumber);
				return;
			}

			// 0xBF marks a constructed context-specific tag whose number follows in extra bytes.
			// Since (b & 191) == 191 is only true for 0xBF and 0xFF, a private 0xFF tag byte also
			// passes.
			if ((PeekByte() & 191) != 191)
			{
				throw new EngineException(InvalidDataError, "CAsnParser: expect '0xBF' but get '" + PeekByte() + "'");
			}
			if (ReadTagNumber() != tagNumber)
			{
				throw new EngineException(InvalidDataError, "CAsnParser: expect '" + tagNumber + "' but get '" + ReadTagNumber() + "'");
			}
		    // The tag byte and every tag-number byte are consumed, up to and including the first
		    // one below 0x80.
		    ReadByte(); // the leading tag byte
		    do
            {
                // the tag number bytes
            }while (ReadByte() >= 0x80);
			long length = ReadLength();
			AsnElement node = PushElement();
			// The stored tag is 0xBF and not the tag number, so EndContext's test on 0xA0 still
			// matches.
			node.tag = TagContextSpecificLong;
			node.contentLength = length;
		}

		/// <summary>
		/// Ends a context specific element(<code>Tag 0xAx</code>, <code>0xBF</code> for long-form constructed element).
		/// </summary>
		public void EndContext()
		{
			// Any tag with both bits of 0xA0 set passes, e.g. 0xA3 or 0xBF.
			if ((currentElement != null) && ((currentElement.tag & TagContextSpecific) != TagContextSpecific))
			{
				throw new EngineException(InvalidDataError, "CAsnParser: expect context tag to end");
			}
			EndElement();
		}

        /// <summary>
        /// Returns true if there is more child element in the current element.
        /// </summary>
        /// <returns>true if there is more child element in the current element</returns>
        public bool HasMoreChildren()
        {
            if ( currentElement == null )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: hasMoreChild() must been invoked after beginElement().");
            }

            // An indefinite element has no known length, so its end is the 0x00 0x00 pair at the
            // cursor.
            if ( currentElement.IsIndefinite() )
            {
                byte[] arrayOfByte = Peek(2);
                return ( arrayOfByte[0] != 0 ) || ( arrayOfByte[1] != 0 );
            }
            // Definite: children remain while fewer content bytes have been read than the declared
            // length.
            return currentElement.consumed < currentElement.contentLength;
        }

        /// <summary>
        /// Reads raw element data including the tag and length.
        /// </summary>
        /// <returns> the raw element data including the tag and length.</returns>
        public byte[] ReadRawElement()
        {
            int elementLength = GetNextElementSize();
            return Read(elementLength);
        }

        /// <summary>
        /// Read the value of the next element. The tag could be primitive(e.g. 0x04)
        /// or constructed(e.g. 0x64).
        /// </summary>
        /// <returns> the value of the element</returns>
        public byte[] ReadContentBytes()
        {
            int tag = ReadByte();
            long length = ReadLength();

            // Indefinite primitive content runs up to the first 0x00 0x00; constructed indefinite
            // content would need a child-by-child walk, which this method does not do.
            if ( length == -1L )
            {
                if ( ( tag & TagConstructed ) != 0 )
                {
                    throw new EngineException(InvalidDataError, "CAsnParser: Indefinite element contains children.");
                }
                return ReadUntilEndOfContents();
            }

            // Content longer than int.MaxValue cannot be sliced into one array.
            if ( length <= 0x7FFFFFFF )
            {
                return Read( ( int ) length );
            }
            throw new EngineException(InvalidDataError, "CAsnParser: Element is too long (>0x7FFFFFFF).");
        }

        /// <summary>
        /// Reads the next ENUMERATED element as an int.
        /// </summary>
        /// <returns> an int value.</returns>
        public int ReadEnumerated()
        {
            return ReadInt32();
        }

        /// <summary>
        /// Reads the next 0x03 element as a bitString.
        /// </summary>
        /// <returns> the bytes of the bitString without the unused-bits byte.</returns>
        public byte[] ReadBitString()
        {
            byte[] arrayOfByte = ReadContentBytes();
            // The first content byte counts the unused bits in the last byte and must be 0 to 7.
            // That byte is dropped from the result, so the caller cannot see how many trailing
            // bits were padding.
            if (arrayOfByte.Length == 0 || arrayOfByte[0] > 0x07)
            {
                throw new EngineException(InvalidDataError, "CAsnParser: invalid bitString.");
            }
            if (arrayOfByte.Length == 1)
            {
                return PdfConstants.EmptyBytes;
            }
            byte[] temp = new byte[arrayOfByte.Length - 1];
            App.CertificateStorage.ArrayUtil.Copy(arrayOfByte, 1, temp, 0, temp.Length);
            return temp;
		}

        /// <summary>
        /// Reads the next element as an 32-bit int.
        /// </summary>
        /// <returns>an 32-bit int value.</returns>
        public int ReadInt32()
        {
            byte[] value = ReadContentBytes();
            if ( value.Length > 4 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Int32 value is too long (> 4 bytes).");
            }

            // the INTEGER is a signed value. if the first byte is small than 0, pad the value.
            // e.g. value == 0xFF will become 0xFFFFFFFF
            if ( ( value.Length < 4 ) && ( value[ 0 ] >= 0x80 ) )
            {
                byte[] temp = new byte[ 4 ];
                int j;
                for ( j = 0; j < 4 - value.Length; ++j )
                {
                    temp[ j ] = 0xFF;
                }
                int i = 4 - value.Length;
                int k = 0;
                while ( i < temp.Length )
                {
                    temp[ i ] = value[ k ];
                    ++i;
                    ++k;
                }
                value = temp;
            }
            return StringHelper.ToInt32(value);
        }

        /// <summary>
        /// Reads the next element as an 64-bit int.
        /// </summary>
        /// <returns>an 64-bit int value.</returns>
        public long ReadInt64()
        {
            byte[] value = ReadContentBytes();
            if ( value.Length > 8 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Int32 value is too long (> 8 bytes).");
            }

            // Same sign extension as ReadInt32 to eight bytes: e.g. 0xFF 0x00 becomes six 0xFF
            // bytes then 0xFF 0x00, -256.
            if ( ( value.Length < 8 ) && ( value[ 0 ] >= 0x80 ) )
            {
                byte[] temp = new byte[ 8 ];
                int j;
                for ( j = 0; j < 8 - value.Length; ++j )
                {
                    temp[ j ] = 0xFF;
                }
                int i = 8 - value.Length;
                int k = 0;
                while ( i < temp.Length )
                {
                    temp[ i ] = value[ k ];
                    ++i;
                    ++k;
                }
                value = temp;
            }
            return StringHelper.ToInt64(value);
        }

        /// <summary>
        /// Reads a boolean element.
        /// </summary>
        /// <returns> true or false.</returns>
        public bool ReadBoolean()
        {
            // Expects a fixed three bytes: tag 0x01, length 0x01, value. DER allows only 0x00 and
            // 0xFF, and anything else throws.
            byte[] value = Peek(3);
            if ( value[ 0 ] != TagBoolean )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Expect bool.");
            }
            if ( value[ 1 ] != 0x01 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid length for bool.");
            }
            if ( ( value[ 2 ] != 0x00 ) && ( value[ 2 ] & 0xFF ) != 0xFF )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid value for bool.");
            }
            Skip(3);
            return ( value[ 2 ] & 0xFF ) == 0xFF;
        }

        /// <summary>
        /// Reads a NULL element. That is, tag 0x05, length 0x00, without content.
        /// </summary>
        public void ReadNull()
        {
            byte[] value = Peek(2);
            if ( value[ 0 ] != TagNull )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Expect NULL.");
            }
            if ( value[ 1 ] != 0x00 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid length for NULL.");
            }
            Skip(2);
        }

		/// <summary>
		/// Reads an OID element.
		/// </summary>
		/// <returns> the OID string.</returns>
        public string ReadOid()
        {
            byte[] derBytes = ReadContentBytes();
            if( derBytes.Length == 0 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid length for OID.");
            }

            System.Text.StringBuilder oidString = new System.Text.StringBuilder();
            // index 0 is filled from the first encoded value after decoding
            int[] iOids = new int[ 255 ];
            int iOidSize = 1;
            
            int UintVal = 0;
            int temp = 0;

            int i = 0;
            int len = derBytes.Length;

            while ( i < len )
            {
                UintVal = 0;
                while ( i < len )
                {
                    temp = derBytes[ i ] & 0xFF;
                    // Base-128: each byte adds 7 bits, and a byte below 0x80 ends the value. E.g.
                    // 0x86 0x48 gives 6*128 + 72 = 840.
                    UintVal = ( UintVal << 7 ) + ( temp & 0x7F );

                    // Ensure the value does not turn over. 
                    if ( ( UintVal & 0xFE << 24 ) != 0 )
                    {
                        throw new EngineException(InvalidDataError, "CAsnParser: failed to parse ParseOID");
                    }
                    i++;

                    // Decode values spanning many bytes, get 7-bits valid per byte
                    if ( ( temp & 0x80 ) == 0 )
                    {
                        break;
                    }
                }
                iOids[ iOidSize ] = UintVal;
                iOidSize++;

                // Avoid overrun in iOids
                if ( iOidSize == iOids.Length )
                {
                    throw new EngineException(InvalidDataError, "CAsnParser: failed to parse ParseOID (too many OID parts)");
                }
            }

            // The first value is 40*X + Y. E.g. 0x2A = 42 gives 1.2. Values of 80 and above, which
            // mean X = 2, get X above 2 here.
            iOids[ 0 ] = iOids[ 1 ] / 40; /* First OBJECT_IDENTIFIER part */
            iOids[ 1 ] = iOids[ 1 ] % 40; /* Second OBJECT_IDENTIFIER part */

            // "1.3.xxx" format. 
            for ( int j = 0; j < iOidSize; ++j )
            {
                if ( j > 0 )
                {
                    oidString.Append(".");
                }
                oidString.Append( iOids[ j ].ToString() );
            }
            return oidString.ToString();
        }

        /// <summary>
        /// Reads 0x04(OCTET STRING) element as a byte array.
        /// </summary>
        /// <returns> a byte array of the element data.</returns>
        public byte[] ReadOctetString()
        {
            return ReadContentBytes();
        }

        /// <summary>
        /// Reads a UTF8String element.
        /// </summary>
        /// <returns> the string value.</returns>
        public string ReadUtf8String()
        {
            return StringHelper.DecodeUtf8(ReadContentBytes());
        }

        /// <summary>
        /// Read an IA5String element.
        /// </summary>
        /// <returns> the IA5String value.</returns>
		public string ReadIA5String()
		{
			return ReadStringValue();
		}

	    /// <summary>
        /// Read the value of the next VisibleString element.
        /// </summary>
        /// <returns> the VisibleString value.</returns>
        public string ReadVisibleString()
        {
            return ReadStringValue();
        }

        /// <summary>
        /// Reads the value of the next GeneralString element as a string.
        /// </summary>
        /// <returns> the string value of the next element.</returns>
        public string ReadGeneralString()
        {
            return ReadStringValue();
        }

        /// <summary>
        /// Reads the value of the next element as a string.
        /// </summary>
        /// <returns> the string value of the next element.</returns>
        public string ReadStringValue()
        {
            return StringHelper.BytesToString(ReadContentBytes());
        }

        /// <summary>
        /// Reads the content of the next element without unwrapping it.
        /// </summary>
        /// <returns>the content bytes of the element.</returns>
        public byte[] ReadRawContent()
        {
            return ReadContentBytes();
        }

        /// <summary>
        /// Reads the next element as an ASCII string.
        /// </summary>
        /// <returns> the string value of the next element.</returns>
		public string ReadAsciiString()
		{
			return StringHelper.BytesToAsciiString(ReadContentBytes());
		}

        /// <summary>
        /// Read the next element as a BMP string.
        /// </summary>
        /// <returns>the BMP string.</returns>
        public string ReadBmpString()
        {
            byte[] ASN1data = ReadContentBytes();
            if ( ASN1data.Length % 2 != 0 )
            {
                throw new EngineException(InvalidDataError, "CAsnParser: Invalid length for BMPString.");
            }

            System.Text.StringBuilder bmpString = new System.Text.StringBuilder();
            for ( int i = 0; i < ASN1data.Length; i += 2 )
            {
                // Each character is two bytes, high byte first; a pair that is half of a surrogate
                // is appended as it stands.
                char w = ( char ) ( ( ( ASN1data[ i ] & 0xFF ) << 8 ) | ( ASN1data[ i + 1 ] & 0xFF ) );
                bmpString.Append( w );
            }
            return bmpString.ToString();
        }

        /// <summary>
        /// Read the next element as an UTCTime or GeneralizedTime string.
        /// </summary>
        ///<returns>the time string.</returns>
        public string ReadTimeString()
        {
            int Timeval = PeekTag();
            if ( Timeval == TagUtcTime )
            {
                return ReadUtcTimeString();
            }
            else if ( Timeval == TagGeneralizedTime )
            {
                return ReadGeneralizedTimeString();
            }
            throw new EngineException(InvalidDataError, "CAsnParser: Invalid tag for Time.");
        }

        /// <summary>
        /// Read the next UTCTime or GeneralizedTime element as a time value.
        /// </summary>
        ///<returns>the time value.</returns>
        public DateTimeValue ReadTime()
        {
            int type = PeekTag();
            if ( type == TagUtcTime )
            {
                // The second argument tells the conversion whether the text is UTCTime (true) or
                // GeneralizedTime (false).
                return DateTimeValue.FromAsn1Time( ReadUtcTimeString(), true );
            }
            else if ( type == TagGeneralizedTime )
            {
                return DateTimeValue.FromAsn1Time( ReadGeneralizedTimeString(), false );
            }
            throw new EngineException( InvalidDataError, "CAsnParser: Invalid tag for Time." );
        }
	 
        /// <summary>
    	/// 0x17 the value of the next element as a UTCTime string.
    	/// </summary>
        /// <returns> the string value of the next element.</returns>
        public string ReadUtcTimeString()
        {
            return StringHelper.BytesToString(ReadContentBytes());
        }

        /// <summary>
    	/// 0x18 the value of the next element as a GeneralizedTime String.
    	/// </summary>
        /// <returns> the string value of the next element.</returns>
        public string ReadGeneralizedTimeString()
        {
            return StringHelper.BytesToString(ReadContentBytes());
        }
	}
}
