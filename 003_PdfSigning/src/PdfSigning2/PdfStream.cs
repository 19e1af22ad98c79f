using System;
using System.Collections.Generic;

namespace PdfSigning2
{
    /// <summary class="internalapi">
    /// Describes PDFStream object.
    /// </summary>
    internal class PdfStream : PdfValueObject
    {
        /// <summary class="internalapi">
        /// Provides a factory method for creating a new instance of the PdfStream class.
        /// </summary>
        /// <param name="doc">Parent document object.</param>
        /// <returns>New instance of PdfStream object.</returns>
        public static PdfStream Create(PdfDocument doc)
        {
            // Like other objects, the stream is created through the document's registration.
            PdfStream stream = new PdfStream(doc);
            return (PdfStream)doc.RegisterParsedObject(stream);
        }
        /// <summary class="internalapi">
        /// Bytes written between the stream body and the "endstream" keyword.
        /// </summary>
        private byte[] _endPadding = PdfConstants.EmptyBytes;
        /// <summary class="internalapi">
        /// Stream dictionary object.
        /// </summary>
        private PdfDictionary _dictionary;
        /// <summary class="internalapi">
        /// Cached decode of the raw stream data.
        /// </summary>
        private byte[] _decodedData = PdfConstants.EmptyBytes;
        /// <summary class="internalapi">
        /// List of indirect objects attached to the stream.
        /// </summary>
        private IList<PdfIndirectObject> _objects = new List<PdfIndirectObject>();
        /// <summary class="internalapi">
        /// Bytes written after the stream body read from the source.
        /// </summary>
        private byte[] _tailBytes = PdfConstants.EmptyBytes;
        /// <summary class="internalapi">
        /// Stream body produced by the security handler while encryption/decryption is in progress.
        /// </summary>
        private byte[] _pendingData = PdfConstants.EmptyBytes;
        /// <summary class="internalapi">
        /// File accessor object. Valid if the stream was read from an existing document.
        /// </summary>
        private ByteStreamReader _source;
        /// <summary class="internalapi">
        /// File offset of the stream body.
        /// </summary>
        private long _sourceOffset;
        /// <summary class="internalapi">
        /// Declared stream body length.
        /// </summary>
        private long _sourceLength;
        /// <summary class="internalapi">
        /// True if the stream body is held in the raw bytes of the object.
        /// </summary>
        private bool _raw;
        /// <summary class="internalapi">
        /// True if encryption/decryption is in progress.
        /// </summary>
        private bool _processing;
        /// <summary class="internalapi">
        /// Creates a stream owned by the given document.
        /// </summary>
        /// <param name="doc">Document that owns the object.</param>
        private PdfStream(PdfDocument doc)
            : base(doc, 13)
        {
            Document = doc;
            // New streams start raw, meaning the body is held in the object's own bytes rather
            // than read from a source file.
            _raw = true;
            _processing = false;
        }

        /// <summary class="internalapi">
        /// Overrides the base implementation to mark the content as raw and extract it.
        /// </summary>
        public override void SetBytes(byte[] data)
        {
            // Replacing the bytes makes the stream raw again and reparses them at once, which also
            // resets IsWellFormed.
            base.SetBytes(data);
            _raw = true;
            ExtractData();
        }

        /// <summary class="internalapi">
        /// Overrides the base implementation to write the object into the given stream.
        /// </summary>
        /// <param name="output">Output stream.</param>
        public override void WriteBody(ByteBuffer output)
        {
            if (_raw)
            {
                // A raw stream already contains "stream ... endstream" in its bytes.
                output.WriteBytes(RawBytes);
            }
            else if (_source == null)
            {
                throw new EngineException(1009, "Invalid stream data.");
            }
            else
            {
                output.WriteBytes(RawBytes);
                // With a security handler, DecryptStream is expected to fill _pendingData through
                // SetData while _processing is set; the finally block clears both so the next call
                // starts fresh.
                if (Document.HasSecurityHandler())
                {
                    try
                    {
                        _processing = true;
                        Document.DecryptStream(this);
                        output.WriteBytes(_pendingData);
                        output.WriteBytes(_tailBytes);
                    }
                    finally
                    {
                        _processing = false;
                        _pendingData = PdfConstants.EmptyBytes;
                    }
                }
                else
                {
                    int[] bytesRead = new int[1];
                    output.WriteBytes(ReadSourceBytes(bytesRead));
                    // A short read from the source is treated as invalid data rather than writing
                    // a truncated body.
                    if (bytesRead[0] != _sourceLength)
                    {
                        throw new EngineException(1009, "Invalid stream data.");
                    }
                    output.WriteBytes(_tailBytes);
                }
            }
        }

        /// <summary class="internalapi">
        /// Accesses the decompressed/decrypted stream data.
        /// </summary>
        /// <returns>Decoded and decrypted stream data, which may be cached from a previous call to the method.</returns>
        public byte[] GetDecodedData()
        {
            // An empty cache counts as not decoded, so a stream that decodes to nothing is decoded
            // again on every call.
            if (_decodedData.Length != 0)
            {
                return _decodedData;
            }
            PdfObject filter = null;
            // Filter may be a single name or an array; for an array only the first filter is
            // considered.
            string filterName = _dictionary.GetStringValue("Filter", "", false);
            if (filterName.Length == 0)
            {
                filter = _dictionary.ResolveValue("Filter", true);
                if (PdfObject.IsType(filter, 1) && ((PdfArray)filter).GetCount() > 0)
                {
                    filter = ((PdfArray)filter).Get(0);
                }
                if (PdfObject.IsType(filter, 9))
                {
                    filterName = ((PdfName)filter).GetName();
                }
            }
            byte[] data = ExtractData();
            // Only FlateDecode is decoded and cached; other filters, or none, return the extracted
            // bytes uncached.
            if (filterName.Equals("FlateDecode"))
            {
                if (data != null && data.Length != 0)
                {
                    _decodedData = StringHelper.CloneBytes(PdfHelper.DecodeFlateStream(data, _dictionary));
                }
                else
                {
                    _decodedData = new byte[0];
                }
                return _decodedData;
            }
            return data;
        }

        /// <summary class="internalapi">
        /// Extracts decrytped stream data.
        /// </summary>
        /// <returns>Decrypted stream data.</returns>
        public byte[] GetRawData()
        {
            if (Document.HasSecurityHandler() && !_raw)
            {
                int[] bytesRead = new int[1];
                byte[] data = ReadSourceBytes(bytesRead);
                if (bytesRead[0] == _sourceLength)
                {
                    IsWellFormed = false;
                }
                return data;
            }
            // Outside of that path this returns a copy of whatever the handler last set, which is
            // empty once processing has finished.
            return StringHelper.CloneBytes(_pendingData);
        }

        /// <summary class="internalapi">
        /// Sets the pending body of the contents unless encryption/decryption is in progress.
        /// </summary>
        /// <param name="data">New body data.</param>
        public void SetPendingData(byte[] data)
        {
            // While processing, incoming data is ignored here; SetData is the method that captures
            // it during processing.
            if (!_processing)
            {
                _pendingData = StringHelper.CloneBytes(data);
            }
        }
        /// <summary class="internalapi">
        /// Reads the stream body from the source.
        /// </summary>
        /// <param name="bytesRead">Array of one, to receive the number of bytes read.</param>
        /// <returns>Raw body.</returns>
        private byte[] ReadSourceBytes(int[] bytesRead)
        {
            // The reader's position is saved and restored, so reading the body does not disturb a
            // parser sharing the same reader.
            long saved = _source.GetStreamOffset();
            _source.Rewind(_sourceOffset);
            // The length is cast to int, so bodies larger than int.MaxValue cannot be read here.
            int length = (int)_sourceLength;
            byte[] data = new byte[length];
            int count = _source.ReadBytes(data, 0, length);
            bytesRead[0] = count;
            _source.Rewind(saved);
            return data;
        }

        /// <summary class="internalapi">
        /// Sets true if the stream body is held in the raw bytes of the object.
        /// </summary>
        /// <param name="raw">True if the stream data is readily available.</param>
        public void SetRaw(bool raw)
        {
            _raw = raw;
        }

        /// <summary class="internalapi">
        /// Gets true if the stream body is held in the raw bytes of the object.
        /// </summary>
        /// <returns>True if the stream data is readily available.</returns>
        public bool IsRaw()
        {
            return _raw;
        }

        /// <summary class="internalapi">
        /// Sets the length of the stream body.
        /// </summary>
        /// <param name="length">Length in bytes.</param>
        public void SetSourceLength(long length)
        {
            _sourceLength = length;
        }

        /// <summary class="internalapi">
        /// Reads the length of the stream body.
        /// </summary>
        /// <returns>Length in bytes.</returns>
        public long GetSourceLength()
        {
            return _sourceLength;
        }

        /// <summary class="internalapi">
        /// Sets the access point of the stream body in the supplied random access source.
        /// </summary>
        /// <param name="offset">An offset in the random access file.</param>
        public void SetSourceOffset(long offset)
        {
            _sourceOffset = offset;
        }
        /// <summary class="internalapi">
        /// Gets the access point of the stream body in the supplied random access source.
        /// </summary>
        /// <returns>An offset in the random access file.</returns>
        public long GetSourceOffset()
        {
            return _sourceOffset;
        }

        /// <summary class="internalapi">
        /// Extracts decrytped stream data.
        /// </summary>
        /// <returns>Decrypted stream data.</returns>
        public byte[] ExtractData()
        {
            byte[] data = PdfConstants.EmptyBytes;
            IsWellFormed = true;
            if (_raw)
            {
                int length = RawBytes.Length;
                // 15 is the shortest possible raw form: "stream" (6) plus "endstream" (9).
                if (length < 15)
                {
                    return data;
                }
                if (RawBytes[0] != 's' || RawBytes[1] != 't' || RawBytes[2] != 'r' || RawBytes[3] != 'e' || RawBytes[4] != 'a' || RawBytes[5] != 'm')
                {
                    return data;
                }
                int start = 6;
                // Spaces after the keyword are skipped, then one CRLF, CR or LF end-of-line is
                // consumed.
                for (; start < length && RawBytes[start] == 32; start++)
                {
                }
                if (length - start < 9)
                {
                    return data;
                }
                byte ch = RawBytes[start];
                if (ch == 13 && RawBytes[start + 1] == '\n')
                {
                    start += 2;
                }
                else if (ch == '\n' || ch == 13)
                {
                    start++;
                }
                if (length - start < 9)
                {
                    return data;
                }
                if (RawBytes[length - 9] != 'e' || RawBytes[length - 8] != 'n' || RawBytes[length - 7] != 'd' || RawBytes[length - 6] != 's' || RawBytes[length - 5] != 't' || RawBytes[length - 4] != 'r' || RawBytes[length - 3] != 'e' || RawBytes[length - 2] != 'a' || RawBytes[length - 1] != 'm')
                {
                    return data;
                }
                // The body ends before "endstream", less one trailing CRLF, CR or LF. For example,
                // 30 bytes with start 7 and "\r\n" before endstream gives 30-9-2-7 = 12 bytes.
                int count = length - 9;
                ch = RawBytes[count - 1];
                if (RawBytes[count - 2] == 13 && ch == '\n')
                {
                    count -= 2;
                }
                else if (ch == 13 || ch == '\n')
                {
                    count--;
                }
                count -= start;
                if (_dictionary != null)
                {
                    int declared = _dictionary.GetInteger("Length", 0, false);
                    // A declared Length is used only if it is longer than the trimmed body and
                    // still fits before "endstream", so an end-of-line that belongs to the data
                    // is kept.
                    if (declared > count && declared <= length - 9 - start)
                    {
                        count = declared;
                    }
                }
                if (count > 0)
                {
                    data = StringHelper.SubArray(RawBytes, start, count);
                }
                IsWellFormed = false;
                return data;
            }
            if (_source == null)
            {
                return data;
            }
            // The _processing check stops recursion when the handler calls back into extraction
            // during decryption.
            if (Document.HasSecurityHandler() && !_processing)
            {
                try
                {
                    _processing = true;
                    Document.DecryptStream(this);
                    data = StringHelper.CloneBytes(_pendingData);
                }
                finally
                {
                    _processing = false;
                    _pendingData = PdfConstants.EmptyBytes;
                }
                return data;
            }
            int[] bytesRead = new int[1];
            data = ReadSourceBytes(bytesRead);
            if (bytesRead[0] == _sourceLength)
            {
                IsWellFormed = false;
            }
            return data;
        }

        /// <summary class="internalapi">
        /// Sets the given data as the clear content.
        /// </summary>
        /// <param name="contents">New content.</param>
        public void SetData(byte[] contents)
        {
            // During processing, the data is only captured for the handler; the object's bytes and
            // Length stay untouched.
            if (_processing)
            {
                _pendingData = StringHelper.CloneBytes(contents);
            }
            else
            {
                _raw = true;
                ByteBuffer buffer = new ByteBuffer();
                buffer.WriteString("stream");
                // ValueBytes holds the end-of-line between "stream" and the body, and _endPadding
                // the bytes before "endstream".
                buffer.WriteBytes(ValueBytes);
                buffer.WriteBytes(contents);
                buffer.WriteBytes(_endPadding);
                buffer.WriteString("endstream");
                base.SetBytes(buffer.ToArray());
                // The decode cache is dropped so the next GetDecodedData decodes the new content.
                _decodedData = PdfConstants.EmptyBytes;
                // Length is kept equal to the new body size. An indirect Length is resolved for
                // writing, which marks its object as changed; a Length that is not a number throws
                // error 820.
                PdfObject length = _dictionary.GetValue("Length");
                if (length == null)
                {
                    length = PdfReal.Create(Document);
                    _dictionary.SetValue("Length", length);
                }
                else if (PdfObject.IsType(length, 12))
                {
                    length = ((PdfReference)length).ResolveForWrite();
                }
                if (!(PdfObject.IsType(length, 11)))
                {
                    throw new EngineException(820, "Invalid stream dictionary.");
                }
                ((PdfReal)length).SetInt(contents.Length);
                // Rebuild is turned on so the dictionary's serial form picks up the new Length.
                _dictionary.SetAutoRebuild(true);
            }
        }

        /// <summary class="internalapi">
        /// Overrides the base class method to render itself into its serial form.
        /// </summary>
        /// <param name="output">Output buffer.</param>
        public override void Serialize(ByteBuffer output)
        {
            int chunkSize = 65536;
            byte[] encrypted = PdfConstants.EmptyBytes;
            // For a source-backed stream with a security handler, the handler's output is produced
            // first so Length can be set to its size before the dictionary is written.
            if (!_raw && Document.HasSecurityHandler())
            {
                try
                {
                    _processing = true;
                    Document.DecryptStream(this);
                    encrypted = _pendingData;
                }
                finally
                {
                    _processing = false;
                    _pendingData = PdfConstants.EmptyBytes;
                }
                if (_dictionary == null)
                {
                    throw new EngineException(820, "Invalid stream dictionary.");
                }
                PdfObject length = _dictionary.GetValue("Length");
                if (length == null)
                {
                    length = PdfReal.Create(Document);
                    _dictionary.SetValue("Length", length);
                }
                else if (PdfObject.IsType(length, 12))
                {
                    length = ((PdfReference)length).ResolveForWrite();
                }
                if (!(PdfObject.IsType(length, 11)))
                {
                    throw new EngineException(820, "Invalid stream dictionary.");
                }
                ((PdfReal)length).SetInt(encrypted.Length);
                _dictionary.SetAutoRebuild(true);
            }
            // The dictionary is written before the stream keyword and body in every case.
            _dictionary.Serialize(output);
            if (_raw)
            {
                base.Serialize(output);
                return;
            }
            NotifyChanged();
            // The start offset and DataLength count from the "stream" header within the output.
            StartOffset = output.GetLength();
            output.WriteBytes(RawBytes);
            DataLength = RawBytes.Length;
            if (_source == null)
            {
                throw new EngineException(1009, "Invalid stream data.");
            }
            if (!Document.HasSecurityHandler())
            {
                // Bodies up to 64 KiB are read in one piece; larger ones are copied in 64 KiB
                // chunks so the whole body is never held in memory.
                if (_sourceLength <= chunkSize)
                {
                    byte[] data = new byte[(int)_sourceLength];
                    long savedPosition = _source.GetStreamOffset();
                    _source.Rewind(_sourceOffset);
                    try
                    {
                        PdfHelper.ReadExactly(_source, (int)_sourceLength, data);
                    }
                    catch (Exception)
                    {
                        throw new EngineException(1009, "Invalid stream data.");
                    }
                    finally
                    {
                        _source.Rewind(savedPosition);
                    }
                    output.WriteBytes(data);
                    DataLength += data.Length;
                }
                else
                {
                    byte[] chunk = new byte[chunkSize];
                    int remaining = (int)_sourceLength;
                    long savedOffset = _source.GetStreamOffset();
                    _source.Rewind(_sourceOffset);
                    // The copy also stops when the reader reaches this position; any bytes left
                    // unread make the body count as invalid.
                    long end = _source.GetPosition();
                    while (remaining > 0 && _source.GetStreamOffset() < end)
                    {
                        int count = remaining > chunkSize ? chunkSize : remaining;
                        count = _source.ReadBytes(chunk, 0, count);
                        output.WriteRange(chunk, 0, count);
                        remaining -= count;
                    }
                    _source.Rewind(savedOffset);
                    if (remaining != 0)
                    {
                        throw new EngineException(1009, "Invalid stream data.");
                    }
                    DataLength += _sourceLength;
                }
            }
            else
            {
                output.WriteBytes(encrypted);
                DataLength += encrypted.Length;
            }
            // The source's tail bytes, then any suffix, follow the body so the written object
            // matches its original layout.
            output.WriteBytes(_tailBytes);
            DataLength += _tailBytes.Length;
            if (Suffix.Length != 0)
            {
                output.WriteBytes(Suffix);
            }
        }

        /// <summary class="internalapi">
        /// Sets the bytes written between the body and the "endstream" keyword.
        /// </summary>
        /// <param name="padding">New padding bytes.</param>
        public void SetEndPadding(byte[] padding)
        {
            _endPadding = StringHelper.CloneBytes(padding);
        }

        /// <summary class="internalapi">
        /// Sets the bytes written after a body read from the source.
        /// </summary>
        /// <param name="tail">New tail bytes.</param>
        public void SetTailBytes(byte[] tail)
        {
            _tailBytes = StringHelper.CloneBytes(tail);
        }

        /// <summary class="internalapi">
        /// Returns the number of tail bytes.
        /// </summary>
        /// <returns>Length of the tail bytes.</returns>
        public int GetTailLength()
        {
            return _tailBytes.Length;
        }

        /// <summary class="internalapi">
        /// Sets a dictionary for this stream.
        /// </summary>
        /// <param name="dict">New dictionary.</param>
        public void SetDictionary(PdfDictionary dict)
        {
            _dictionary = dict;
            // The stream becomes the dictionary's parent; passing null throws here.
            dict.SetParent(this);
        }
        /// <summary class="internalapi">
        /// Retrieves stream dictionary.
        /// </summary>
        /// <returns>Dictionary.</returns>
        public PdfDictionary GetDictionary()
        {
            return _dictionary;
        }

        /// <summary class="internalapi">
        /// Assigns a file accessor to the stream.
        /// </summary>
        /// <param name="src">File accessor.</param>
        public void SetSource(ByteStreamReader src)
        {
            _source = src;
        }
        /// <summary class="internalapi">
        /// Returns the length of the cached decoded data.
        /// </summary>
        /// <returns>Number of cached decoded bytes.</returns>
        public int GetDecodedLength()
        {
            return _decodedData.Length;
        }

        /// <summary class="internalapi">
        /// Sets the cached decoded stream data.
        /// </summary>
        /// <param name="data">Decoded stream data.</param>
        public void SetDecodedData(byte[] data)
        {
            _decodedData = StringHelper.CloneBytes(data);
        }

        /// <summary class="internalapi">
        /// Retrieves the number of an attached object by its zero-based index.
        /// </summary>
        /// <param name="index">Zero-based index of the desired object.</param>
        /// <returns>Object number.</returns>
        public int GetObjectNumber(int index)
        {
            // Takes the number from the attached indirect object; an index out of range throws.
            return GetObjectAt(index).ObjectNumber;
        }

        /// <summary class="internalapi">
        /// Retrieves the number of attached objects.
        /// </summary>
        /// <returns>Number of objects.</returns>
        public int GetObjectCount()
        {
            return _objects.Count;
        }

        /// <summary class="internalapi">
        /// Retrieves an attached object by zero-based index.
        /// </summary>
        /// <param name="index">Zero-based index of the desired object.</param>
        /// <returns>Indirect object.</returns>
        public PdfIndirectObject GetObjectAt(int index)
        {
            return _objects[index];
        }

        /// <summary class="internalapi">
        /// Attaches an indirect object to the stream.
        /// </summary>
        /// <param name="obj">Indirect object.</param>
        public void AddObject(PdfIndirectObject obj)
        {
            _objects.Add(obj);
        }
    }
}
