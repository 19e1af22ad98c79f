/*
 * Decodes and encodes ASN.1 BER/DER data held in byte arrays. Asn1Reader moves a cursor over an
 * input array, and its Begin/End calls keep a stack of open elements. Every byte read is added to
 * each open element, so HasMoreChildren can tell when a definite-length element is used up, while
 * the typed Read methods decode one primitive at the cursor. Asn1Writer appends tags and content
 * to a growing buffer and inserts each constructed element's length at its start when the element
 * is ended, because only then is the content size known. Asn1Element carries the per-element tag,
 * length and byte count for both classes.
 */
namespace PdfSigning
{
    using System;

    /// <summary>
    /// Forward-only reader: each Read or Skip call moves _position and charges the bytes to every
    /// open element, while Peek methods look ahead without moving. Begin and End calls must be
    /// paired in nesting order, because the element stack follows them.
    /// </summary>
    internal class Asn1Reader : DocumentBase {
        /// <summary>
        /// Absolute index in _data of the next byte to read; it only grows during reading, and
        /// Reset can set it again.
        /// </summary>
        private int _position;
        /// <summary>
        /// Exclusive upper bound of readable bytes, set to the full array length by Reset.
        /// </summary>
        private int _end;
        /// <summary>
        /// Innermost open element; its Next chain leads out to the enclosing elements, and
        /// AddConsumed walks that whole chain.
        /// </summary>
        private Asn1Element _current;
        /// <summary>
        /// Stack of offsets into _rawBuffer, one per pending BeginRawData call, with the newest at
        /// the end.
        /// </summary>
        private int[] _rawStarts;
        /// <summary>
        /// Collects a copy of every byte read while any BeginRawData call is still pending; it is
        /// null otherwise, so ReadBytes skips the copy.
        /// </summary>
        private ByteBuffer _rawBuffer;
        private byte[] _data = SecurityProviderBase.EmptyBytes;




        /// <summary>
        /// A null array is replaced by the shared empty array, so the reader starts with nothing to
        /// read and the first read throws a PdfException.
        /// </summary>
        public Asn1Reader(byte[] data)
        {

            if (data == null)
            {
                data = SecurityProviderBase.EmptyBytes;

            }
            Reset(data, 0);

        }

        public Asn1Reader(byte[] data, int offset)
        {

            Reset(data, offset);

        }

        /// <summary>
        /// The count is measured from the current position, not from the start of the array. A
        /// negative count is rejected here so a wrapped offset sum cannot pass the check.
        /// </summary>
        private void EnsureAvailable(int count)
        {

            if (count < 0 || Remaining() < count)
            {
                throw new PdfException(447, "CAsnParser: no more ASN.1 data to read.");
            }
        }

        private int Remaining()
        {
            return _end - _position;
        }

        /// <summary>
        /// Masking with 0xFF turns the signed byte into 0..255, so comparisons such as &gt;= 128
        /// work.
        /// </summary>
        private int PeekByte()
        {
            return Peek(1)[0] & 0xFF;	// unsign byte to int
        }

        private byte[] Peek(int count)
        {

            return PeekAt(0, count);

        }

        /// <summary>
        /// Returns a copy taken at the given distance ahead of the cursor without moving it, and
        /// throws when the range runs past _end.
        /// </summary>
        private byte[] PeekAt(int offset, int count)
        {

            EnsureAvailable(offset + count);
            return StringUtil.CopyRange(_data, _position + offset, count);
        }

        /// <summary>
        /// Clamps the request to what is left, so near the end it returns a shorter array, or an
        /// empty one when the offset is already past the end. It never throws for lack of data.
        /// </summary>
        private byte[] PeekAtMost(int offset, int count)
        {

            if (offset >= Remaining())
            {
                return SecurityProviderBase.EmptyBytes;
            }
            if ((offset + count) > Remaining())
            {
                count = (Remaining() - offset);
            }
            return PeekAt(offset, count);
        }

        /// <summary>
        /// Sizes the element that starts at the given distance ahead of the cursor, without reading
        /// it. It reports header size (tag byte plus length bytes), body size, and any trailing
        /// end-of-contents bytes through the three one-slot arrays. It assumes a single tag byte.
        /// </summary>
        private void MeasureElement(int offset, int[] lenOfTag, int[] bodyLen, int[] lenOfLen)
        {

            byte[] tmp = PeekAt(offset, 2);
            // The second byte is the first length octet. Values below 0x80 are the length itself;
            // otherwise the low 7 bits count the length bytes that follow.
            int len = tmp[1] & 0xFF;
            if (len < 0x80)
            { // Short form
                lenOfTag[0] = 2;
                lenOfLen[0] = 0;
                bodyLen[0] = len;
                return;
            }
            // Long form
            int lenLen = len & 0x7F;

            if (lenLen == 0)
            { // Indefinite
                // For indefinite length the header is tag plus 0x80. The two end-of-contents zero
                // bytes are reported as lenOfLen so the total still covers the whole encoding.
                lenOfTag[0] = 2;
                lenOfLen[0] = 2;
                // A constructed element is sized by walking its children, because a 00 00 pair
                // inside a child's content must not be taken as this element's end.
                if ((tmp[0] & 0x20) == 0x20)
                {	// structured
                    int pos = offset + 2;
                    int depth = 0;
                    byte[] eoc = PeekAt(pos, 2);
                    int[] ignore1;
                    int[] actualLen;
                    int[] ignore2;
                    // The loop stops at a 00 00 pair only when no nested indefinite element is
                    // open. Each nested structured indefinite header raises depth, each 00 00
                    // lowers it, and any other child is measured recursively and skipped whole.
                    while (depth > 0 || !((eoc[0] == 0) && (eoc[1] == 0)))
                    {
                        if ((eoc[0] == 0) && (eoc[1] == 0))
                        {	// end of a nested indefinite element
                            depth--;
                            pos += 2;
                        }
                        else if (((eoc[0] & 0x20) == 0x20) && ((eoc[1] & 0xFF) == 0x80))
                        {	// nested structured indefinite element
                            depth++;
                            pos += 2;
                        }
                        else
                        {
                            ignore1 = new int[1];
                            actualLen = new int[1];
                            ignore2 = new int[1];

                            MeasureElement(pos, ignore1, actualLen, ignore2);
                            int subLen = ignore1[0] + actualLen[0] + ignore2[0];
                            pos += subLen;
                        }
                        eoc = PeekAt(pos, 2);
                    }
                    // The body is everything between this element's header and its closing 00 00.
                    // It is added because the caller's slot starts at zero.
                    bodyLen[0] += pos - (offset + 2);
                }
                else
                { // not structured
                    // Primitive indefinite content has no children, so it is scanned for the first
                    // 00 00 pair in windows of up to 128 bytes.
                    int pos = offset + 2;
                    EnsureAvailable(pos + 2);
                    byte[] tmpBuff = PeekAtMost(pos, 128);
                    Boolean breakFlag = false;
                    while (!breakFlag)
                    {
                        for (int i = 0; i < tmpBuff.Length - 1; i++)
                        {
                            if ((tmpBuff[i] == 0) && (tmpBuff[i + 1] == 0))
                            {
                                bodyLen[0] += i;
                                breakFlag = true;
                                break;
                            }
                        }
                        if (!breakFlag)
                        {
                            // The window moves forward by one byte less than its length, so a pair
                            // split across two windows is still found. Example: with 128-byte
                            // windows, the second window starts at offset 127 of the content.
                            bodyLen[0] += tmpBuff.Length - 1;
                            pos += tmpBuff.Length - 1;
                            // Throws if fewer than two bytes remain, so content that never ends
                            // ends the scan with a PdfException.
                            EnsureAvailable(pos + 2);
                            tmpBuff = PeekAtMost(pos, 128);
                        }
                    }
                }
                return;
            }
            // More than four length bytes cannot fit in an int, so such an element is rejected
            // instead of sized.
            if (lenLen > 4)
            {
                throw new PdfException(446, "CAsnParser: Element is too long.");
            }
            else
            { // 1-4
                // Example: 82 01 2C reads two length bytes, giving a header of 4 and a body of
                // 300.
                tmp = PeekAt(offset, 2 + lenLen);

                len = StringUtil.BytesToInt(tmp, 2, lenLen);
                // Keeps header plus body within int range, so the total computed by
                // GetElementLength cannot overflow.
                if (len < 0 || len > Int32.MaxValue - (2 + lenLen))
                {
                    throw new PdfException(446, "CAsnParser: Element is too long.");
                }

                lenOfTag[0] = 2 + lenLen;
                lenOfLen[0] = 0;
                bodyLen[0] = len;
                return;
            }

        }

        /// <summary>
        /// Total byte size of the element at the cursor. The result is a sum, so the order in which
        /// the three slots are passed does not change it.
        /// </summary>
        private int GetElementLength()
        {

            int[] lenOfTag = new int[1];
            int[] lenOfLen = new int[1];
            int[] bodyLen = new int[1];

            MeasureElement(0, lenOfTag, lenOfLen, bodyLen);
            return lenOfTag[0] + lenOfLen[0] + bodyLen[0];
        }

        private void Skip(int count)
        {

            ReadBytes(count);

        }

        private int ReadByte()
        {
            return ReadBytes(1)[0] & 0xFF;	// unsign byte to int
        }


        /// <summary>
        /// The only method that moves the cursor. Every read method ends here, so both the byte
        /// counts of open elements and any raw capture stay in step with the position.
        /// </summary>
        private byte[] ReadBytes(int count)
        {

            EnsureAvailable(count);
            byte[] retVal = StringUtil.CopyRange(_data, _position, count);
            _position += count;

            AddConsumed(count);
            if (_rawBuffer != null)
            {
                _rawBuffer.AppendAll(retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Reads primitive indefinite content up to the first 00 00 pair, returns the bytes before
        /// it, and consumes the pair as well. The pair is not part of the returned value.
        /// </summary>
        private byte[] ReadUntilEndOfContents()
        {
            for (int i = _position; i < (_end - 1); i++)
            {
                if ((_data[i] == 0) && (_data[i + 1] == 0))
                {
                    byte[] retVal = ReadBytes(i - _position);

                    Skip(2);
                    return retVal;
                }
            }

            throw new PdfException(446, "CAsnParser: Can not find the 0x00, 0x00.");
        }

        /// <summary>
        /// Adds the bytes to the innermost open element and to every enclosing one. ExpectTag
        /// pushes a new element only after its tag and length are read, so an element's own count
        /// covers its content alone.
        /// </summary>
        private void AddConsumed(int len)
        {
            Asn1Element scan = _current;

            while (scan != null)
            {
                scan.BytesConsumed += len;
                scan = scan.Next;
            }
        }

        /// <summary>
        /// The new element becomes the top of the stack. Previous on the old top points inward and
        /// Next on the new top points outward.
        /// </summary>
        private Asn1Element PushElement()
        {
            Asn1Element temp = new Asn1Element();

            if (_current == null)
            {
                _current = temp;

            }
            else
            {
                _current.Previous = temp;
                temp.Next = _current;
                _current = temp;
            }
            return temp;
        }

        /// <summary>
        /// Pops the innermost element and clears the back link of the element that becomes current.
        /// Throws a PdfException when nothing is open.
        /// </summary>
        private Asn1Element PopElement()
        {
            if (_current == null)
            {
                throw new PdfException(446, "CAsnParser: no more element to pop.");
            }
            Asn1Element retVal = _current;
            _current = _current.Next;
            if (_current != null)
            {
                _current.Previous = null;
            }
            return retVal;
        }

        /// <summary>
        /// Points the reader at a new array and start offset. The end is always the full array
        /// length, and the offset is not checked here.
        /// </summary>
        public void Reset(byte[] data, int offset)
        {
            _data = data;
            _position = offset;
            _end = data.Length;
        }

        /// <summary>
        /// Reports whether the next step can proceed with the data present. Any exception inside is
        /// swallowed and reported as false.
        /// </summary>
        public Boolean CanReadNext()
        {
            try
            {

                if (this.Remaining() >= 2)
                {
                    byte[] tmp;
                    // For a constructed element only the header must be present, because its
                    // children are read step by step. The check fails when the long-form length
                    // needs more bytes than the up to six peeked.
                    if ((this.PeekTagByte() & 32) == 32)
                    { // structured
                        tmp = this.PeekAtMost(0, 6);

                        int len = tmp[1] & 0xFF;
                        if (((len & 0x80) > 0) && ((len & 0x7F) > (tmp.Length - 2)))
                        {
                            return false;
                        }
                        return true;
                    }
                    // A primitive element must be fully present before it can be read.
                    int totalLen = this.GetElementLength();
                    if (this.Remaining() >= totalLen)
                    {
                        return true;
                    }
                }

                // With too little data left, reading can still go on when the current definite
                // element has no more children, because the caller's next step is to end it.
                if ((this._current != null) && (!this._current.IsIndefinite()) && (!this.HasMoreChildren()))
                {
                    return true;
                }

            }
            catch (Exception)
            {
            }
            return false;
        }

        public int Position()
        {
            return _position;
        }

        /// <summary>
        /// Calls may nest. The first call creates the buffer with a start of 0, and each later call
        /// pushes the buffer's current size as its own start.
        /// </summary>
        public void BeginRawData()
        {
            if (_rawBuffer == null)
            {
                _rawBuffer = new ByteBuffer();
                _rawStarts = new int[1];
            }
            else
            {
                int[] temp = new int[_rawStarts.Length + 1];
                for (int i = 0; i < _rawStarts.Length; i++)
                {
                    temp[i] = _rawStarts[i];
                }
                temp[_rawStarts.Length] = _rawBuffer.Size();
                _rawStarts = temp;
            }
        }

        /// <summary>
        /// Returns every byte read since the matching BeginRawData, including bytes that nested
        /// captures also cover. Ending the outermost capture drops the buffer, so later reads are
        /// no longer copied.
        /// </summary>
        public byte[] EndRawData()
        {
            if (_rawBuffer == null)
            {
                throw new PdfException(446, "CAsnParser: beginRawData() is missing.");
            }
            int start;
            start = _rawStarts[_rawStarts.Length - 1];
            byte[] retVal = _rawBuffer.GetFrom(start);

            int[] temp = new int[_rawStarts.Length - 1];
            for (int i = 0; i < (_rawStarts.Length - 1); i++)
            {
                temp[i] = _rawStarts[i];
            }

            _rawStarts = temp;

            if (_rawStarts.Length == 0)
            {
                _rawStarts = null;
                _rawBuffer = null;
            }

            return retVal;
        }

        /// <summary>
        /// Returns -1 when bit 0x80 of the tag byte is clear, so only context-specific and private
        /// tags get a number. Low bits below 31 are the number itself; 31 means the number follows
        /// in base-128 bytes.
        /// </summary>
        public int PeekTagNumber()
        {
            if ((PeekByte() & 128) == 0)
            {
                return -1;
            }
            int num = (PeekByte() & 31);
            if (num < 31)
            {
                return num;
            }
            num = 0;
            // Peek(i + 2) returns the leading i + 2 bytes, so its last byte is tag byte i + 1. At
            // most four follow-on bytes are used, and a byte below 128 ends the number. Example:
            // BF 81 05 gives 1 * 128 + 5 = 133.
            for (int i = 0; i < 4; i++)
            {
                byte[] tmp = Peek(i + 2);

                int b = tmp[(tmp.Length - 1)] & 0xFF;
                num = ((num * 128) + (b & 127));
                if (b < 128)
                {
                    break;
                }
            }
            return num;
        }

        public int PeekTagByte()
        {
            return PeekByte();
        }

        public int ReadTag()
        {
            return ReadByte();
        }

        /// <summary>
        /// Returns the decoded length, or -1 for the indefinite form 0x80. Example: 82 01 2C gives
        /// 0x012C = 300, and 05 gives 5.
        /// </summary>
        public long ReadLength()
        {

            long val = 0;
            int initLen = ReadByte();

            if ((initLen & 128) > 0)
            { // long form
                initLen &= 127;
                if (initLen == 0)
                {
                    return -1;
                }
                // Up to eight length bytes fit in a long. An eight-byte length with its top bit
                // set shifts into a negative value, which the check below rejects.
                if (initLen > 8)
                {
                    throw new PdfException(446, "CAsnParser: Invalid encoding for the element length.");
                }

                val = 0;
                byte[] tmp = ReadBytes(initLen);
                for (int i = 0; i < initLen; i++)
                {
                    val = (val << 8) | (tmp[i] & 0xFF);
                }
            }
            else
            {
                val = initLen;
            }

            if (val < 0)
            {
                throw new PdfException(446, "CAsnParser: Invalid encoding for the element length.");
            }
            return val;
        }

        /// <summary>
        /// True only when at least two bytes remain and both are zero. It does not consume them.
        /// </summary>
        public Boolean IsEndOfContents()
        {

            return ((this.Remaining() >= 2) && (this._data[this._position] == 0) && (this._data[this._position + 1] == 0));

        }

        /// <summary>
        /// Compares the whole first byte with the tag, so class and constructed bits must match
        /// too. It consumes the tag and length, then opens an element whose Length is -1 when the
        /// length is indefinite.
        /// </summary>
        public void ExpectTag(int tag)
        {

            if (this.PeekByte() != tag)
            {
                throw new PdfException(446, "CAsnParser: expect '" + tag.ToString() + "' but get '" + this.PeekByte().ToString() + "'");
            }

            this.ReadByte();

            long dataLen = this.ReadLength();

            Asn1Element it = PushElement();

            it.Tag = tag;
            it.Length = dataLen;

        }

        /// <summary>
        /// Only an indefinite element is followed by a 00 00 pair to consume. For a definite
        /// element the cursor is expected to already sit past its content.
        /// </summary>
        public void EndElement()
        {
            if (this.PopElement().IsIndefinite())
            { // skip the end-of-contents 0x00, 0x00
                this.ReadBytes(2);
            }
        }

        public void BeginSequence()
        {
            this.ExpectTag(48);
        }

        public void EndSequence()
        {
            // When no element is open the tag check is skipped, and PopElement then throws.
            if ((this._current != null) && (this._current.Tag != 48))
            {
                throw new PdfException(446, "CAsnParser: expect Sequence tag to end");
            }
            this.EndElement();
        }

        public void BeginSet()
        {
            this.ExpectTag(49);
        }

        public void EndSet()
        {
            if ((this._current != null) && (this._current.Tag != 49))
            {
                throw new PdfException(446, "CAsnParser: expect Set tag to end");
            }
            this.EndElement();
        }


        /// <summary>
        /// Numbers below 31 fit in the tag byte as 0xA0 | number, the constructed context-specific
        /// form. Example: BeginContext(0) expects A0.
        /// </summary>
        public void BeginContext(int number)
        {

            if (number < 31)
            {
                this.ExpectTag((0xA0 | number));

            }
            else
            {
                // The masked check requires context-specific, constructed and all five low bits
                // set, which means the number is stored in the following bytes.
                if ((this.PeekByte() & 0xBF) != 0xBF)
                {
                    throw new PdfException(446, "CAsnParser: expect '0xBF' but get '" + this.PeekByte() + "'");
                }
                if (this.PeekTagNumber() != number)
                {
                    throw new PdfException(446, "CAsnParser: expect '" + number + "' but get '" + this.PeekTagNumber() + "'");
                }
                this.ReadByte();
                // Skips the tag byte, then the base-128 number bytes through the first byte below
                // 128. The element is stored with Tag 0xBF, not the full number.
                while (this.ReadByte() >= 128) { }

                long dataLen = this.ReadLength();

                Asn1Element it = PushElement();

                it.Tag = 0xBF;
                it.Length = dataLen;
            }
        }

        public void EndContext()
        {
            // Accepts any current tag with both 0x80 and 0x20 set, including the 0xBF stored for
            // large context numbers.
            if ((this._current != null) && ((this._current.Tag & 0xA0) != 0xA0))
            {
                throw new PdfException(446, "CAsnParser: expect context tag to end");
            }
            this.EndElement();

        }

        /// <summary>
        /// For an indefinite element, children remain until a 00 00 pair is at the cursor. For a
        /// definite one, they remain until the content bytes read reach its Length.
        /// </summary>
        public Boolean HasMoreChildren()
        {
            if (this._current == null)
            {
                throw new PdfException(446, "CAsnParser: hasMoreChild() must been invoked after beginElement().");
            }
            if (this._current.IsIndefinite())
            {	// indefinite
                byte[] tmp = this.Peek(2);
                return (tmp[0] != 0) || (tmp[1] != 0);
            }
            else
            {
                return (this._current.BytesConsumed < this._current.Length);
            }
        }


        /// <summary>
        /// Returns the whole next element, header included, and charges all of its bytes to the
        /// open elements.
        /// </summary>
        public byte[] ReadRawElement()
        {

            int totalLen = GetElementLength();
            return ReadBytes(totalLen);
        }

        /// <summary>
        /// Reads one primitive element and returns its content without the tag and length.
        /// Indefinite length is accepted only for primitive tags, and it is read up to the 00 00
        /// pair.
        /// </summary>
        public byte[] ReadContent()
        {
            int tagOfLen = ReadByte();
            long bodyLen = ReadLength();

            if (bodyLen == -1)
            {
                if ((tagOfLen & 0x20) != 0)
                {
                    throw new PdfException(446, "CAsnParser: Indefinite element contains children.");
                }
                return ReadUntilEndOfContents();
            }

            // A byte array cannot hold more than int range, so a longer definite length is
            // rejected before the cast.
            if (bodyLen > Int32.MaxValue)
            {
                throw new PdfException(446, "CAsnParser: Element is too long (>0x7FFFFFFF).");
            }
            return ReadBytes((int)bodyLen);
        }


        public int ReadInt()
        {
            return this.DecodeInt32();
        }


        /// <summary>
        /// The first content byte gives the count of unused bits (0..7) and is removed. Content
        /// that is that byte alone gives an empty array.
        /// </summary>
        public byte[] ReadBitString()
        {

            byte[] tmp = this.ReadContent();
            if ((tmp.Length == 0) || (tmp[0] > 7))
            {
                throw new PdfException(446, "CAsnParser: invalid bitString.");
            }
            if (tmp.Length == 1)
            { // no bit
                return SecurityProviderBase.EmptyBytes;
            }
            else
            {
                byte[] retVal = new byte[tmp.Length - 1];
                Array.Copy(tmp, 1, retVal, 0, retVal.Length);
                return retVal;
            }
        }


        /// <summary>
        /// Content shorter than four bytes with its high bit set is padded at the front with 0xFF,
        /// so the four bytes keep the negative sign. Example: content 80 becomes FF FF FF 80, which
        /// is -128.
        /// </summary>
        public int DecodeInt32()
        {
            byte[] tmp = this.ReadContent();

            if (tmp.Length > 4)
            {
                throw new PdfException(446, "CAsnParser: Int32 value is too long (> 4 bytes).");
            }
            else if (tmp.Length < 4 && tmp[0] >= 128)
            {
                // add 0xFF to head for negative value
                byte[] neg = new byte[4];
                int i;
                for (i = 0; i < (4 - tmp.Length); i++)
                {
                    neg[i] = (byte)0xFF;
                }
                int j = 4 - tmp.Length;
                int z = 0;
                for (; j < neg.Length; j++, z++)
                {
                    neg[j] = tmp[z];
                }
                tmp = neg;
            }
            return StringUtil.ToInt32(tmp);
        }

        /// <summary>
        /// Works like DecodeInt32 but sign-extends to eight bytes. Example: FF 7F becomes six 0xFF
        /// bytes followed by FF 7F.
        /// </summary>
        public long ReadInt64()
        {

            byte[] tmp = this.ReadContent();

            if (tmp.Length > 8)
            {
                throw new PdfException(446, "CAsnParser: Int32 value is too long (> 8 bytes).");
            }
            else if (tmp.Length < 8 && tmp[0] >= 128)
            {
                // add 0xFF to head for negative value
                byte[] neg = new byte[8];
                int i;
                for (i = 0; i < (8 - tmp.Length); i++)
                {
                    neg[i] = (byte)0xFF;
                }
                int j = 8 - tmp.Length;
                int z = 0;
                for (; j < neg.Length; j++, z++)
                {
                    neg[j] = tmp[z];
                }
                tmp = neg;
            }
            return StringUtil.ToInt64(tmp);
        }

        /// <summary>
        /// Requires the exact three bytes 01 01 and then 00 or FF, and consumes them only after all
        /// three checks pass. FF means true.
        /// </summary>
        public Boolean ReadBoolean()
        {

            byte[] tmp = this.Peek(3);

            if (tmp[0] != 1)
            {
                throw new PdfException(446, "CAsnParser: Expect bool.");
            }
            if (tmp[1] != 1)
            {
                throw new PdfException(446, "CAsnParser: Invalid length for bool.");
            }
            if ((tmp[2] != 0) && ((tmp[2] & 0xFF) != 0xFF))
            {
                throw new PdfException(446, "CAsnParser: Invalid value for bool.");
            }
            this.Skip(3);
            return ((tmp[2] & 0xFF) == 0xFF);
        }

        /// <summary>
        /// Requires exactly 05 00 and consumes both bytes.
        /// </summary>
        public void ReadNull()
        {

            byte[] tmp = this.Peek(2);

            if (tmp[0] != 5)
            {
                throw new PdfException(446, "CAsnParser: Expect NULL.");
            }
            if (tmp[1] != 0)
            {
                throw new PdfException(446, "CAsnParser: Invalid length for NULL.");
            }
            this.Skip(2);
        }

        /// <summary>
        /// Each arc is a base-128 run of bytes whose high bit marks that more follow. Slot 0 is
        /// kept free so the first value can later be split into the first two arcs.
        /// </summary>
        public String ReadOid()
        {
            byte[] value = this.ReadContent();

            if (value.Length == 0)
            {
                throw new PdfException(446, "CAsnParser: Invalid length for OID.");
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int[] identify = new int[255];

            int identifyLen = 1;
            int identifyVal = 0;
            int b = 0;
            int offset = 0;
            int octLen = value.Length;
            while (offset < octLen)
            {
                identifyVal = 0;
                while (offset < octLen)
                {
                    b = value[offset] & 0xFF;
                    identifyVal = (identifyVal << 7) + (b & 127);
                    // The value is rejected once any of its top seven bits is set, so the next
                    // seven-bit shift cannot overflow the int.
                    if ((identifyVal & 0xFE000000L) != 0)
                    {
                        throw new PdfException(446, "CAsnParser: failed to parse ParseOID");
                    }
                    offset++;
                    if ((b & 0x80) == 0)
                    {
                        break;
                    }
                }
                identify[identifyLen] = identifyVal;
                identifyLen++;
                if (identifyLen == identify.Length)
                {
                    throw new PdfException(446, "CAsnParser: failed to parse ParseOID (too many OID parts)");
                }
            }

            // The first encoded value packs the first two arcs as first * 40 + second. Example: 2A
            // 86 48 gives 42 and 840, printed as "1.2.840".
            identify[0] = identify[1] / 40;
            identify[1] = identify[1] % 40;

            for (int i = 0; i < identifyLen; i++)
            {
                if (i > 0)
                {
                    sb.Append(".");
                }
                sb.Append(identify[i]);
            }

            return sb.ToString();
        }

        public byte[] ReadOctetString()
        {
            return this.ReadContent();
        }

        public String ReadIA5String()
        {
            return this.ReadAsciiString();
        }

        public String ReadVisibleString()
        {
            return this.ReadAsciiString();
        }

        public String ReadTeletexString()
        {

            return this.ReadAsciiString();
        }

        public String ReadNumericString()
        {

            return this.ReadAsciiString();
        }

        public String ReadAsciiString()
        {

            return StringUtil.BytesAsText(this.ReadContent());
        }


        public byte[] ReadRawContent()
        {

            return this.ReadContent();
        }

        public String ReadUtf8String()
        {
            return StringUtil.Latin1Text(this.ReadContent());
        }

        /// <summary>
        /// Each pair of bytes is one big-endian UTF-16 code unit. Example: 00 41 gives 'A'.
        /// </summary>
        public String ReadBmpString()
        {

            byte[] tmp = this.ReadContent();
            if ((tmp.Length % 2) != 0)
            {
                throw new PdfException(446, "CAsnParser: Invalid length for BMPString.");
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < tmp.Length; i += 2)
            {
                char c = (char)(((tmp[i] & 0xFF) << 8) | (tmp[i + 1] & 0xFF));
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Chooses by tag: 23 for UTCTime and 24 for GeneralizedTime. Any other tag throws without
        /// consuming anything.
        /// </summary>
        public String ReadTimeString()
        {
            int tag = this.PeekTagByte();
            if (tag == 23)
            { // UTCTime
                return this.ReadUtcTimeString();
            }
            else if (tag == 24)
            { // GeneralizedTime
                return this.ReadGeneralizedTimeString();
            }
            else
            {
                throw new PdfException(446, "CAsnParser: Invalid tag for Time.");
            }
        }

        public Asn1Time ReadTime()
        {
            int tag = this.PeekTagByte();
            if (tag == 23)
            { // UTCTime
                // The true flag tells Asn1Time.ParseAsn1 that the text is in the UTCTime form, not
                // the generalized form.
                return Asn1Time.ParseAsn1(this.ReadUtcTimeString(), true);
            }
            else if (tag == 24)
            { // GeneralizedTime
                return Asn1Time.ParseAsn1(this.ReadGeneralizedTimeString(), false);
            }
            else
            {
                throw new PdfException(446, "CAsnParser: Invalid tag for Time.");
            }
        }

        public String ReadUtcTimeString()
        {

            return StringUtil.BytesAsText(this.ReadContent());
        }

        public String ReadGeneralizedTimeString()
        {

            return StringUtil.BytesAsText(this.ReadContent());

        }

    }

    /// <summary>
    /// Builds an encoding in memory. Primitive elements are written whole at once, while
    /// constructed elements get their tag at Begin and their length inserted at End. ToArray
    /// returns the result, and Reset clears it for reuse.
    /// </summary>
    internal class Asn1Writer : DocumentBase
    {
        /// <summary>
        /// Innermost open element; its Next chain leads to the enclosing ones that also count
        /// written bytes.
        /// </summary>
        private Asn1Element _current;
        private ByteBuffer _buffer = new ByteBuffer();



        private Asn1Element PushElement()
        {

            Asn1Element temp = new Asn1Element();

            if (_current == null)
            {
                _current = temp;

            }
            else
            {
                _current.Previous = temp;
                temp.Next = _current;
                _current = temp;
            }
            return temp;
        }

        private Asn1Element PopElement()
        {
            if (_current == null)
            {
                throw new PdfException(446, "CAsnBuilder: no more element to pop.");
            }
            Asn1Element retVal = _current;
            _current = _current.Next;
            if (_current != null)
            {
                _current.Previous = null;
            }
            return retVal;
        }

        private void WriteByte(int value)
        {

            _buffer.AppendByte((byte)(value & 0xFF));
            AddConsumed(1);
        }

        private void WriteBytes(byte[] data)
        {

            _buffer.AppendAll(data);
            AddConsumed(data.Length);
        }

        /// <summary>
        /// Inserted bytes are charged to the elements still open after the pop, so a parent's count
        /// includes the length bytes of a child that has just been ended.
        /// </summary>
        private void InsertBytes(byte[] data, int offset)
        {

            _buffer.Insert(data, offset);
            AddConsumed(data.Length);
        }

        private void AddConsumed(int len)
        {
            Asn1Element scan = _current;

            while (scan != null)
            {
                scan.BytesConsumed += len;
                scan = scan.Next;
            }
        }

        /// <summary>
        /// Short form below 128. Otherwise the big-endian bytes are written from the right end of a
        /// nine-byte array and prefixed with 0x80 plus their count. Example: 300 gives 82 01 2C.
        /// </summary>
        private byte[] EncodeLength(long length)
        {

            if (length < 128)
            {
                return new byte[] { (byte)(length & 0xFF) };
            }

            byte[] retVal = new byte[9];
            int offset = 8;

            while (length > 0)
            {
                retVal[offset] = (byte)(length & 0xFF);

                length >>= 8;
                offset--;
            }
            retVal[offset] = (byte)(0x80 | (8 - offset));

            return StringUtil.CopyRange(retVal, offset, (9 - offset));
        }

        public void Reset()
        {
            _buffer.ResetLength();
            _current = null;
        }

        /// <summary>
        /// The tag is written before the element is pushed, so it counts toward the parent.
        /// BufferOffset marks where the length will be inserted, right after the tag.
        /// </summary>
        public void BeginElement(int tag)
        {

            WriteByte(tag);


            Asn1Element it = PushElement();

            it.Tag = tag;
            it.BufferOffset = _buffer.Size();
        }

        /// <summary>
        /// Writes the tag with 0x80 for indefinite length. Length -1 tells EndElement to close with
        /// a 00 00 pair instead of inserting a length.
        /// </summary>
        public void BeginIndefinite(int tag)
        {

            WriteBytes(new byte[] { (byte)(tag & 0xFF), (byte)0x80 });

            Asn1Element it = PushElement();

            it.Tag = tag;
            it.Length = -1;
        }

        /// <summary>
        /// Ends must pair with Begins in nesting order. For a definite element, BytesConsumed now
        /// holds exactly its content size, and that size is encoded and inserted after the tag.
        /// </summary>
        public void EndElement()
        {

            Asn1Element it = PopElement();

            if (it.Length == -1)
            {
                WriteBytes(new byte[2]);

                return;
            }
            InsertBytes(EncodeLength(it.BytesConsumed), it.BufferOffset);
        }

        public void BeginSequence()
        {
            BeginElement(48);
        }

        public void EndSequence()
        {
            // With no open element the tag check is skipped, and PopElement then throws.
            if ((_current != null) && (_current.Tag != 48))
            {
                throw new PdfException(445, "CAsnBuilder: expect Sequence tag to end");
            }
            this.EndElement();
        }

        public void BeginSet()
        {
            BeginElement(49);
        }

        public void EndSet()
        {

            if ((_current != null) && (_current.Tag != 49))
            {
                throw new PdfException(445, "CAsnBuilder: expect Set tag to end");
            }
            this.EndElement();
        }

        /// <summary>
        /// Writes a complete primitive element, with a length taken from the content array.
        /// </summary>
        public void WriteElement(int tag, byte[] content)
        {
            WriteByte(tag);
            WriteBytes(EncodeLength(content.Length));
            WriteBytes(content);
        }

        public void WriteRaw(byte[] data)
        {

            WriteBytes(data);
        }

        public void WriteEnumerated(int value)
        {

            // Only the low byte of the value is written, so the content is always one byte long.
            this.WriteElement(10, new byte[] { (byte)(value & 0xFF) });
        }

        public void WriteIntegerBytes(byte[] value)
        {
            this.WriteElement(2, value);
        }

        public void WriteInteger(int value)
        {
            this.WriteElement(2, EncodeInteger(value));
        }

        /// <summary>
        /// Writes integer content under any given tag, for example an implicitly tagged context
        /// field.
        /// </summary>
        public void WriteContextInteger(int tag, int value)
        {
            this.WriteElement(tag, EncodeInteger(value));
        }

        public void WriteInteger64(long value)
        {
            this.WriteElement(2, EncodeInteger(value));
        }

        public void WriteBoolean(Boolean value)
        {

            if (value)
            {
                WriteBytes(new byte[] { 0x01, 0x01, (byte)0xFF });
            }
            else
            {
                WriteBytes(new byte[] { 0x01, 0x01, (byte)0x0 });
            }
        }

        public void WriteNull()
        {
            WriteBytes(new byte[] { 0x05, 0x0 });
        }

        // 3:Bitstring
        public void WriteBitString(byte[] value)
        {
            WriteBitStringWithPadding(3, value);
        }

        /// <summary>
        /// Adds a leading zero byte that states no unused bits in the last byte.
        /// </summary>
        public void WriteBitStringWithPadding(int tag, byte[] value)
        {

            byte[] tmp = new byte[value.Length + 1];

            tmp[0] = 0x0;
            Array.Copy(value, 0, tmp, 1, value.Length);
            WriteElement(tag, tmp);
        }


        public void WriteOctetString(byte[] value)
        {

            WriteElement(4, value);
        }

        public void WriteOctetStringValue(String value)
        {
            WriteElement(4, StringUtil.ToBytes(value));
        }

        public void WriteUtf8String(String value)
        {
            WriteElement(12, StringUtil._G8c(value));
        }

        public void WriteIA5String(String value)
        {
            WriteElement(22, StringUtil.ToBytes(value));
        }

        public void WriteTeletexString(String value)
        {
            WriteElement(20, StringUtil.ToBytes(value));
        }

        public void WriteVisibleString(String value)
        {
            WriteElement(26, StringUtil.ToBytes(value));
        }

        /// <summary>
        /// Writes each UTF-16 code unit as two big-endian bytes, the layout that ReadBmpString
        /// expects.
        /// </summary>
        public void WriteBmpString(String value)
        {
            byte[] tmp = new byte[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                int c = value[i];
                tmp[i * 2] = (byte)((c >> 8) & 0xFF);
                tmp[i * 2 + 1] = (byte)(c & 0xFF);
            }
            WriteElement(30, tmp);
        }

        public void WritePrintableString(String value)
        {
            if (!IsPrintableString(value))
            {
                throw new PdfException(445, "CAsnBuilder: invalid printable string '" + value + "'");
            }
            WriteElement(19, StringUtil.ToBytes(value));
        }

        /// <summary>
        /// A 13-character value is taken as UTCTime (YYMMDDHHMMSSZ); any other length is written as
        /// GeneralizedTime unchanged.
        /// </summary>
        public void WriteTime(String value)
        {

            if (value.Length == 13)
            { // UTC
                this.WriteUtcTime(value);
            }
            else
            { // Generalized
                this.WriteGeneralizedTime(value);
            }
        }

        public void WriteUtcTime(String value)
        {
            WriteElement(23, StringUtil.ToBytes(value));
        }

        public void WriteGeneralizedTime(String value)
        {
            WriteElement(24, StringUtil.ToBytes(value));
        }

        public void WriteAsn1Time(Asn1Time value)
        {
            String tmp = value.ToGeneralizedString(false);
            this.WriteGeneralizedTime(tmp);
        }

        public void WriteOid(String oid)
        {

            this.WriteOidWithTag(6, oid);
        }

        /// <summary>
        /// Parses the dotted arcs as longs, and any part that fails to parse becomes a
        /// PdfException. The first two arcs go into one byte as first * 40 + second; example:
        /// "1.2.840" starts with 2A.
        /// </summary>
        public void WriteOidWithTag(int tag, String oid)
        {
            String[] parts = StringUtil.Split(oid, ".", true);
            long[] identify = new long[parts.Length];

            for (int i = 0; i < parts.Length; i++)
            {
                try
                {
                    identify[i] = StringUtil.ParseLong(parts[i]);
                }
                catch (Exception)
                {
                    throw new PdfException(445, "CAsnBuilder: invalid OID string \"" + oid + "\"");
                }
            }

            ByteBuffer tmp = new ByteBuffer();
            tmp.AppendByte((byte)(identify[0] * 40 + identify[1] & 0xFF));


            for (int i = 2; i < identify.Length; i++)
            {

                long b1 = identify[i];
                // Writes base-128 digits, most significant first, with the high bit set on all but
                // the last. Example 840 becomes 86 48, and 128 becomes 81 00.
                if (b1 >= 128)
                {
                    long base1 = 128;
                    // Finds the largest power of 128 that is not above the value, so the next loop
                    // writes digits from the most significant one down.
                    for (; base1 <= b1 / 128; base1 *= 128) { }

                    for (; base1 >= 128; base1 /= 128)
                    {
                        long b0 = b1 / base1;
                        tmp.AppendByte((byte)(b0 | 0x80));

                        b1 -= b0 * base1;
                    }
                }
                tmp.AppendByte((byte)(b1 & 0xFF));
            }
            byte[] oidValue = tmp.ToByteArray();
            this.WriteElement(tag, oidValue);
        }

        public byte[] ToArray()
        {
            return _buffer.ToByteArray();
        }


        /// <summary>
        /// Accepts the PrintableString letters, digits and punctuation, plus '*', '&amp;', '@' and
        /// '_'. An empty string passes.
        /// </summary>
        public static Boolean IsPrintableString(String value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((!IsPrintableChar(c)) && (c != 42) && (c != 38) && (c != 64) && (c != 95))
                {
                    return false;
                }
            }
            return true;
        }

        private static Boolean IsPrintableChar(char c)
        {

            if (('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9') || c == ' ' || c == '\'' || c == '(' || c == ')' || c == '+' || c == ',' || c == '.' || c == '/' || c == ':' || c == '=' || c == '?' || c == '-')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces minimal two's-complement big-endian content. Leading bytes that only repeat the
        /// sign are dropped, and a 00 is added when a positive value's top byte has its high bit
        /// set. Example: 200 gives 00 C8.
        /// </summary>
        private static byte[] EncodeInteger(long value)
        {

            byte[] tmp = new byte[16];
            if (value < 0)
            { // negative value
                int i;
                for (i = 0; i < 8; i++)
                {
                    tmp[i] = (byte)((value >> ((8 - i - 1) * 8)) & 0xFF);
                }
                int z = 0;
                // A leading FF is dropped only when the next byte still has its high bit set, so
                // the sign is kept. Example: -129 is FF…FF 7F, which trims to FF 7F, and -1 trims
                // to a single FF.
                for (i = 0; i < 7; i++)
                {
                    if ((tmp[i] != 0xFF) || ((tmp[i + 1] & 0x80) != 0x80))
                    {
                        break;
                    }
                    z++;
                }
                return StringUtil.CopyRange(tmp, z, 8 - z);
            }
            if (value < 128)
            {
                return new byte[] { (byte)(value & 0xFF) };
            }

            int offset = 8;
            while (value > 0)
            {
                tmp[offset] = (byte)(value & 0xFF);
                value >>= 8;
                offset--;
            }
            if ((tmp[offset + 1] & 0x80) != 0)
            {
                // leading zero keeps the value positive
                tmp[offset] = 0x0;
                offset--;
            }
            return StringUtil.CopyRange(tmp, offset + 1, 8 - offset);
        }
    }

    /// <summary>
    /// Per-element state shared by the reader and writer, linked in a stack where Next points
    /// outward and Previous points inward.
    /// </summary>
    internal class Asn1Element : DocumentBase
    {
        public int Tag;

        public int Level;

        /// <summary>
        /// Declared content length in bytes, or -1 for indefinite length.
        /// </summary>
        public long Length;

        /// <summary>
        /// Content bytes read or written since the element was opened, which the reader compares
        /// with Length and the writer encodes as the length.
        /// </summary>
        public long BytesConsumed;

        /// <summary>
        /// Writer-only: buffer position just after the tag, where EndElement inserts the encoded
        /// length.
        /// </summary>
        public int BufferOffset;

        public Asn1Element Next;

        public Asn1Element Previous;

        public bool IsConstructed()
        {
            // Bit 0x20 of the tag byte marks a constructed encoding.
            return (Tag & 32) != 0;
        }

        public bool IsIndefinite()
        {
            return Length == -1;
        }
    }
}
