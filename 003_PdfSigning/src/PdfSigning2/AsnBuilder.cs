namespace PdfSigning2
{
	using App.CertificateStorage;
	using System;

	/// <summary>
	/// A simple asn.1 der format builder. 
     /// </summary>
    internal class AsnBuilder : CloneableBase
	{
		private const int BuilderError = 445;
		private const int InvalidDataError = 446;

		private const int TagBoolean = 0x01;
		private const int TagInteger = 0x02;
		private const int TagBitString = 0x03;
		private const int TagOctetString = 0x04;
		private const int TagNull = 0x05;
		private const int TagOid = 0x06;
		private const int TagEnumerated = 0x0A;
		private const int TagUtf8String = 0x0C;
		private const int TagPrintableString = 0x13;
		private const int TagTeletexString = 0x14;
		private const int TagIA5String = 0x16;
		private const int TagUtcTime = 0x17;
		private const int TagGeneralizedTime = 0x18;
		private const int TagVisibleString = 0x1A;
		private const int TagBmpString = 0x1E;
		private const int TagSequence = 0x30;
		private const int TagSet = 0x31;

	    /// <summary>
	    /// One growing buffer; definite lengths are inserted at each element's data index when the
	    /// element ends, so content is written before its length is known.
	    /// </summary>
	    private readonly ByteBuffer2 buffer = new ByteBuffer2();

		private AsnElement currentElement = null;

		/// <summary>
		/// Pushes an ASN.1 element.
		/// </summary>
		/// <returns>a ASN.1 element to be built.
		/// This method is invoked in BeginElement(int) and BeginIndefinite(int) internally.
		/// </returns>
		private AsnElement PushElement()
		{
			AsnElement node = new AsnElement();
			if (currentElement == null)
			{
				currentElement = node;
			}
			else
			{
				currentElement.previous = node;
				node.next = currentElement;
				currentElement = node;
			}
			return node;
		}

		/// <summary>
		/// Pop an ASN.1 element.
		/// </summary>
		/// <returns>an asn.1 element.
		/// This method is invoked in EndElement() internally.
		/// </returns>
		private AsnElement PopElement()
		{
			// get the current element
			if (currentElement == null)
			{
				throw new EngineException(InvalidDataError, "CAsnBuilder: no more element to pop.");
			}
			AsnElement node = currentElement;

			// pop element
			currentElement = currentElement.next;
			if (currentElement != null)
			{
				currentElement.previous = null;
			}
			return node;
		}

		/// <summary>
		/// Writes an asn.1 tag.
		/// </summary>
		/// <param name="tag">the asn.1 tag</param>
		private void WriteTag(int tag)
		{
			buffer.WriteByte((byte)(tag & 0xFF));
			AddConsumed(1);
		}

		/// <summary>
		/// Writes the asn.1 byte buffer.
		/// </summary>
		/// <param name="data">the asn.1 data.</param>
		private void WriteBytes(byte[] data)
		{
			buffer.Write(data);
			AddConsumed(data.Length);
		}

	    /// <summary>
	    /// Inserts a byte buffer at the given index.
	    /// </summary>
	    /// <param name="data">the byte buffer</param>
	    /// <param name="startOffset">the offset index</param>
	    private void InsertBytes(byte[] data, int startOffset)
	    {
	        buffer.Insert(data, startOffset);
	        // Inserted length bytes are counted for every element still open. The one just popped
	        // is no longer on the stack, so only its parents grow, which their later lengths need.
	        AddConsumed(data.Length);
	    }

		private void AddConsumed(int length)
		{
			for (AsnElement node = currentElement; node != null; node = node.next)
			{
				node.consumed += length;
			}
		}

		/// <summary>
		/// Encodes a length as some asn.1 bytes for T:L:V.
		/// </summary>
		/// <param name="length">the length</param>
		/// <returns>the encoded asn.1 bytes for T:L:V.</returns>
		private byte[] EncodeLength(long length)
		{
			// Short form below 128; e.g. 5 becomes 0x05.
			if (length < 128L)
			{
				return new byte[] {(byte)(length & 0xFF)};
			}

            // long form: 0x80 | number of length bytes, followed by the length in big-endian order
			byte[] data = new byte[9];
			int i = 8;
			while (length > 0L)
			{
				data[i] = (byte)(length & 0xFF);
				length >>= 8;
				i--;
			}
			data[i] = 0x80;
			data[i] |= (byte)(8 - i);
			return StringHelper.SubArray(data, i, 9 - i); 
		}

        /// <summary>
        /// Clears the current asn.1 data.
        /// </summary>
        public void Reset() 
        {
            buffer.Clear();
            currentElement = null;
        }

		/// <summary>
		/// Begins a new element. The tag of the new element could be something like <code>0x30</code> (SEQUENCE),
		/// <code>0x02</code> (INTEGER) and so on.
		/// </summary>
		/// <param name="tag">the tag of the new element.</param>
        public void BeginElement(int tag)
        {
            WriteTag(tag);  
            AsnElement element = PushElement();
            element.tag = tag;
            // Content starts right after the tag byte, which is where the length is inserted
            // later. The tag write has already been counted to the parent.
            element.dataIndex = buffer.GetLength();
        }

		/// <summary>
		/// Begins a new indefinite length element. The element is closed with 0x00 0x00 when EndElement() is invoked.
		/// </summary>
		/// <param name="tag">the asn.1 tag of the indefinite length element.</param>
	    public void BeginIndefinite(int tag)
		{
			WriteBytes(new byte[]{(byte)(tag & 0xff), unchecked((byte) 0x80)});
	     	AsnElement element = PushElement();
		    element.tag = tag;
			// Tag and 0x80 are written at once and the element is marked indefinite; EndElement
			// then writes 0x00 0x00 instead of inserting a length.
			element.contentLength = -1L;
		}
		
		
		/// <summary>
		/// Ends the current element.
		/// </summary>
		public void EndElement()
		{
			AsnElement node = PopElement();
			if (node.contentLength == -1L)
			{
				// The closing zero pair is counted to the parents through AddConsumed.
				WriteBytes(new byte[2]);
				return;
			}	
			// consumed counts only bytes written after the push, i.e. the content, so it is the
			// length to insert.
			InsertBytes(EncodeLength(node.consumed), node.dataIndex);
		}

		/// <summary>
		/// Builds a Sequence element(tag = <code>0x30</code>)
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
            if ( ( currentElement != null ) && ( currentElement.tag != TagSequence ) )
            {
                throw new EngineException(BuilderError, "CAsnBuilder: expect Sequence tag to end");
            }
            EndElement();
        }

		/// <summary>
		/// Begin a Set element(tag = <code>0x31</code>).
		/// </summary>
		public void BeginSet()
		{
			BeginElement(TagSet);
		}

		/// <summary>
		/// Ends a Set element.
		/// </summary>
		public void EndSet()
		{
			if ((currentElement != null) && (currentElement.tag != TagSet))
			{
			    throw new EngineException(BuilderError, "CAsnBuilder: expect Set tag to end");
			}
			EndElement();
		}

		/// <summary>
		/// Builds an asn.1 element.
		/// </summary>
		/// <param name="tag">tag the element's tag value</param>
		/// <param name="data">data the element's content (excludes the tag and the length)</param>
		public void WriteTlv(int tag, byte[] data)
		{
			WriteTag(tag);
			WriteBytes(EncodeLength(data.Length));
			WriteBytes(data);
		}

		/// <summary>
		/// Writes raw ASN.1 data.
		/// </summary>
		/// <param name="data">the raw ASN.1 data</param>
		public void WriteRaw(byte[] data)
		{
			WriteBytes(data);
		}

		///<summary>
		/// Builds an ENUMERATED element.
		///</summary>
		///<param name="value">the enumerated value (one byte).</param>
		public void WriteEnumerated(int value)
		{
			// Only the low byte is written, with no sign padding, so values of 128 and above read
			// back negative and values above 255 are cut short.
			WriteTlv(TagEnumerated, new byte[] { (byte)(value & 0xFF) });
		}

		/// <summary>
		/// Builds an 0x02 element from its encoded bytes.
		/// </summary>
		/// <param name="value">the encoded integer.</param>
		public void WriteInteger(byte[] value)
		{
			WriteTlv(TagInteger, value);
		}

        public void WriteInt32(int value)
        {
            WriteTlv(TagInteger, EncodeInteger(value));
        }

        public void WriteTaggedInt32(int tag, int value)
        {
            WriteTlv(tag, EncodeInteger(value));
        }

        public void WriteInt64(long value)
        {
            WriteTlv(TagInteger, EncodeInteger(value));
        }

		/// <summary>
		/// Builds a boolean element.
		/// </summary>
		/// <param name="value">the bool value.</param>
		public void WriteBoolean(bool value)
        {
            if ( value )
            {
                WriteBytes(new byte[]{(byte)TagBoolean, 0x01, (byte)0xFF});
            }
            else
            {
                WriteBytes(new byte[]{(byte)TagBoolean, 0x01, 0x00});
            }
		}

		/// <summary>
		/// Builds an NULL element.
		/// </summary>
		public void WriteNull()
		{
			WriteBytes(new byte[]{(byte)TagNull, (byte)0x00});
		}

		/// <summary>
		/// Builds an Bit string.
		/// </summary>
		/// <param name="value">byte array.</param>
		public void WriteBitString(byte[] value)
		{
			WriteTaggedBitString(TagBitString, value);
		}

		/// <summary>
		/// Builds an Bit string.
		/// </summary>
		/// <param name="tag">the tag value of the BITSTRING.</param>
		/// <param name="data">the content of the BITSTRING.</param>
		public void WriteTaggedBitString(int tag, byte[] data)
		{
			// A leading 0x00 says no bits of the last byte are unused, so the data must be whole
			// bytes.
			byte[] encodedData = new byte[(data.Length + 1)];
			encodedData[0] = 0x00;
			App.CertificateStorage.ArrayUtil.Copy(data, 0, encodedData, 1, data.Length);
			WriteTlv(tag, encodedData);
		}

		/// <summary>
		/// Builds an 0x04(OCTET STRING).
		/// </summary>
		/// <param name="value">octet string.</param>
		public void WriteOctetString(byte[] value)
		{
			WriteTlv(TagOctetString, value);
		}

		/// <summary>
		/// Builds an 0x04(OCTET STRING) from a string.
		/// </summary>
		/// <param name="value">string.</param>
		public void WriteOctetStringValue(string value)
		{
			WriteTlv(TagOctetString, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// Builds an 0x0C string with UTF-8 encoding.
		/// </summary>
		/// <param name="value">the string to encode.</param>
		public void WriteUtf8String(string value)
		{
			WriteTlv(TagUtf8String, StringHelper.StringToUtf8Bytes(value));
		}

		/// <summary>
		/// Builds an 0x16(IA5String).
		/// </summary>
		/// <param name="value">string</param>
		public void WriteIA5String(string value)
		{
			WriteTlv(TagIA5String, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// Builds an 0x14(TeletexString).
		/// </summary>
		/// <param name="value">string</param>
		public void WriteTeletexString(string value)
		{
			WriteTlv(TagTeletexString, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// Builds an 0x1A(VisibleString).
		/// </summary>
		/// <param name="value">string</param>
		public void WriteVisibleString(string value)
		{
			WriteTlv(TagVisibleString, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// Builds an 0x1E(BMPString), two big-endian bytes per character.
		/// </summary>
		/// <param name="value">string</param>
		public void WriteBmpString(string value)
		{
			byte[] data = new byte[value.Length * 2];
			for (int i = 0; i < value.Length; i++)
			{
				int ch = value[i] & 0xFFFF;
				data[i * 2] = (byte)((ch >> 8) & 0xFF);
				data[i * 2 + 1] = (byte)(ch & 0xFF);
			}
			WriteTlv(TagBmpString, data);
		}

		/// <summary>
		/// Builds an 0x13(Printable String).
		/// </summary>
		/// <param name="value">the printable string</param>
		public void WritePrintableString(string value)
		{
		    if (!IsPrintableString( value ))
		    {
                throw new EngineException(BuilderError, "CAsnBuilder: invalid printable string '" + value + "'");
		    }
			WriteTlv(TagPrintableString, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// Builds an 0x17(UTCTime) when the length of the value is 13,
		/// else an 0x18(GeneralizedTime).
		/// </summary>
		/// <param name="value">the time string.</param>
		public void WriteTime(string value)
		{
			// Length 13 matches the UTCTime form YYMMDDHHMMSSZ; anything else is written as
			// GeneralizedTime unchecked.
			if (value.Length == 13)
			{
				WriteUtcTime(value);
				return;
			}
			WriteGeneralizedTime(value);
		}

		/// <summary>
		/// 0x17(UTCTime)
		/// </summary>
		/// <param name="value">the time string.</param>
		public void WriteUtcTime(string value)
		{
			WriteTlv(TagUtcTime, StringHelper.StringToBytes(value));
		}

		/// <summary>
		/// 0x18(GeneralizedTime)
		/// </summary>
		/// <param name="value">the time string.</param>
		public void WriteGeneralizedTime(string value)
		{
			WriteTlv(TagGeneralizedTime, StringHelper.StringToBytes(value));
		}

        /// <summary>
        /// Builds an 0x18(GeneralizedTime) from a time value.
        /// </summary>
        /// <param name="time">The time value.</param>
        public void WriteAsnTime(DateTimeValue time)
        {
            // false asks for the GeneralizedTime form, matching the tag written.
            string text = time.ToAsn1String(false);
	        WriteGeneralizedTime(text);
	    }

		/// <summary>
		/// Builds an 0x06. the OID is represented as "1.2.3.4.5.6.7.8".
		/// </summary>
		/// <param name="value">oid string</param>
		public void WriteOid(string value)
		{
			WriteTaggedOid(TagOid, value);
		}

		/// <summary>
		/// Builds an element with the given tag holding an OID represented as "1.2.3.4.5.6.7.8".
		/// </summary>
		/// <param name="tag">the tag value.</param>
		/// <param name="value">the oid in string format.</param>
		public void WriteTaggedOid(int tag, string value)
		{
			string[] arrayOfString = StringHelper.Split(value, ".", true);
			long[] arrayOfLong = new long[arrayOfString.Length];
			for (int i = 0; i < arrayOfString.Length; ++i)
			{
				try
				{
					arrayOfLong[i] = StringHelper.ParseLong(arrayOfString[i]);
				}
				catch(System.Exception)
				{
					throw new EngineException(BuilderError, "CAsnBuilder: invalid OID string \"" + value + "\"");
				}
			}

			ByteBuffer2 localStringOut = new ByteBuffer2();
			// The first two parts share one byte, 40*X + Y. E.g. "1.2" gives 42. & binds looser
			// than +, so the whole sum is masked. At least two parts are needed or the index
			// throws.
			localStringOut.WriteByte((byte)(arrayOfLong[0] * 40L + arrayOfLong[1] & 0xFF));
			for (int j = 2; j < arrayOfLong.Length; ++j)
			{
				long l = arrayOfLong[j];
				long l1 = 1L;
				// Finds the highest power of 128 not above the value; e.g. 840 gives 128, so 0x86
				// then 0x48.
				for (; l1 * 128L <= l; l1 *= 128L) {}
				for (; l1 > 1L; l1 /= 128L)
				{
					long l2 = l / l1;
					// Every byte but the last has the high bit set to show more follow.
					localStringOut.WriteByte((byte)(l2 | 128L));
					l -= l2 * l1;
				}
				localStringOut.WriteByte((byte)(l & 0xFF));
			}
			byte[] data = localStringOut.ToArray();

			WriteTlv(tag, data);
		}

		/// <summary>
		/// Gets the asn.1 data of this asn.1 element.
		/// </summary>
		/// <returns>the asn.1 data of this asn.1 element.</returns>
		public byte[] ToBytes()
		{
			return buffer.ToArray();
		}

		/// <summary>
		/// Checks if the string is a printable string.
		/// </summary>
		/// <param name="text">the string to check</param>
		/// <returns>
		/// true if it's a printable string, else false
		/// </returns>
		public static bool IsPrintableString(string text)
		{
			for (int j = 0; j < text.Length; j++)
			{
				char c = text[j];
				// Adds '*', '&', '@' and '_' to the printable character set, so this check accepts
				// more than IsPrintableChar alone.
				if (!IsPrintableChar(c) && (c != '*') && (c != '&') && (c != '@') && (c != '_'))
				{
					return false;
				}
			}
			return true;
		}

		private static bool IsPrintableChar(char c)
		{
			if ((('a' > c) || (c > 'z')) &&
				(('A' > c) || (c > 'Z')) &&
				(('0' > c) || (c > '9')) &&
				(c != ' ') &&
				(c != '\'') &&
				(c != '(') &&
				(c != ')') &&
				(c != '+') &&
				(c != ',') &&
				(c != '.') &&
				(c != '/') &&
				(c != ':') &&
				(c != '=') &&
				(c != '?') &&
				(c != '-'))
			{
				return false;
			}
			return true;
		}

        private static byte[] EncodeInteger(long value)
        {
            byte[] bytes = new byte[16];

            // 2's complement
            if ( value < 0L )
            {
                // A negative value is written into eight big-endian bytes, bytes[0] the most
                // significant.
                for ( int i = 1*8; i > 0; i-- )
                {
                    bytes[ i-1 ] = ( byte ) ( ( value >> ( 8 - i ) * 8 ) & 0xFF );
                }
                int offset;
                // Leading 0xFF bytes are dropped while the next byte still has its top bit set, so
                // the sign is kept. E.g. -1 becomes 0xFF and -129 becomes 0xFF 0x7F. At most seven
                // are dropped, so at least one byte stays.
                for( offset = 0; offset < 7; offset++ )
                {
                    if( bytes[offset] != (byte)0xFF || (bytes[offset+1] & 0x80) != 0x80 )
                    {
                        break;
                    }
                }
                return StringHelper.SubArray( bytes, offset, 8 - offset);
            }

            // the first bit is 0, that's to say, sign is positive
            if ( value < 128L )
            {
                // Zero and values below 128 fit one byte with the sign bit clear.
                return new byte[]{(byte)(value & 0xFF)};
            }

            // the value is encoded as a block of bytes in big-endian order.
            int i2 = 1*8;
            // Bytes fill from index 8 downward, so the value ends at bytes[8].
            while ( value > 0L )
            {
                bytes[ i2 ] = ( byte ) ( value & 0xFF );
                value >>= 8;
                --i2;
            }

            // if the first bit is set, pad a 0x00 so the value stays positive
            if ((bytes[i2+1] & 0x80) != 0)
            {
                bytes[i2] = 0;
                --i2;
            }
            // Bytes i2+1 to 8 inclusive, 8 - i2 in all.
            return StringHelper.SubArray( bytes, i2 + 1, 8 - i2 );
        }
	}
}
