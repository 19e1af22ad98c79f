/*
 * Reads a PDF byte source into a cross-reference table and a table of object references, and
 * writes the document back either by appending changed objects or by rewriting every object.
 * ReadDocument drives loading: ReadHeaderVersion checks the header comments, LocateCrossReferences
 * follows startxref and the Prev chain through classic tables and cross-reference streams, and
 * RebuildXRefTable scans the whole data when that chain fails. BuildObjectTable then turns the
 * entries into references, and LoadIndirectObject and LoadFromObjectStream read single objects by
 * number. ParseObject is the one tokenizer under all of these and records the whitespace around
 * each token on the objects it creates. SaveTo depends on the state that loading leaves behind:
 * Trailer, StartXRefOffset, XRefEntries, LineEnding and the cross-reference flags.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// Holds the parsed state of one document in public fields; SaveTo reads several of them
    /// (Trailer, XRefEntries, WriteMode, LineEnding), so changing them after loading changes what
    /// gets written.
    /// </summary>
    internal class PdfDocument : CloneableBase
    {
        /// <summary>
        /// Reader for the whole input. This class uses GetPosition on it as the end of the data and
        /// GetStreamOffset as one past the current byte, so Rewind(x) followed by ReadNext makes
        /// byte x current.
        /// </summary>
        public ByteStreamReader Source;
        /// <summary>
        /// Set whenever the input departs from the expected layout: a bad header, a missing line
        /// break after obj, a misspelled endobj, a rebuilt table or a changed version. Only Reset
        /// and ReadDocument clear it.
        /// </summary>
        public bool NeedsRepair = false;
        /// <summary>
        /// When true, LoadIndirectObject returns null for objects stored inside object streams
        /// instead of unpacking them.
        /// </summary>
        public bool ObjStreamsBlocked = false;
        /// <summary>
        /// Set by RebuildXRefTableUpTo. While it is true, LoadIndirectObject no longer rebuilds on
        /// error, and the full rewrite in SaveTo stops resolving objects.
        /// </summary>
        public bool IsReconstructed = false;
        /// <summary>
        /// True once a cross-reference stream has been read as a section. The incremental save then
        /// appends a stream instead of a table, and a full rewrite with no known version writes a
        /// 1.5 header.
        /// </summary>
        public bool UsesXRefStreams = false;
        /// <summary>
        /// Set when a cross-reference stream holds a type-2 row, that is, an object stored in an
        /// object stream.
        /// </summary>
        public bool HasCompressedObjects = false;
        /// <summary>
        /// Set in LocateCrossReferences for a newest classic section whose trailer also carries a
        /// numeric XRefStm. SaveTo passes its negation to WriteXRefTable as e, so the table written
        /// after the hybrid stream ends with startxref only when this is set.
        /// </summary>
        public bool IsHybridXRef = false;
        /// <summary>
        /// Optional handler used by DecryptStream; when it is null, no stream can be decrypted.
        /// </summary>
        public IDigestPipeline SecurityHandler = null;
        /// <summary>
        /// During LocateCrossReferences or a rebuild, this holds the carrier of the last
        /// cross-reference stream read. ResolveHybridXRefStream then replaces it with the indirect
        /// object at the trailer's XRefStm offset, or with null.
        /// </summary>
        public PdfObject HybridXRefStream = null;
        /// <summary>
        /// References to the document's objects, searched by object and generation number.
        /// BuildObjectTable and AddIndirectObject fill it.
        /// </summary>
        public ReferenceTable ObjectTable = null;
        /// <summary>
        /// Trailer dictionary of the newest section read, or one found while rebuilding.
        /// BuildObjectTable requires it to hold a Root reference, and SaveTo adds Prev and XRefStm
        /// to it.
        /// </summary>
        public PdfDictionary Trailer = null;
        /// <summary>
        /// Offset read after startxref, or -1 when that line held no number. The incremental save
        /// writes it as Prev, so the appended section chains back to the loaded one.
        /// </summary>
        public int StartXRefOffset = 0;
        /// <summary>
        /// 0 appends changed objects and a new section after a copy of the source. 1 writes the
        /// whole document anew. For any other value SaveTo writes nothing.
        /// </summary>
        public int WriteMode = 0;
        /// <summary>
        /// Text after "%PDF-" in the header, such as "1.7"; it is empty when the header could not
        /// be read.
        /// </summary>
        public string Version = "";
        /// <summary>
        /// Bytes appended after each written object, and used as default whitespace wherever parsed
        /// whitespace is missing.
        /// </summary>
        public byte[] LineEnding = PdfConstants.SpaceEOL;
        /// <summary>
        /// Cross-reference entries keyed by object and generation number. For an object inside an
        /// object stream, GetPriority is used as the containing stream's number and GetDepth is
        /// written as the third field of its row.
        /// </summary>
        public EntryList XRefTable = new EntryList();
        /// <summary>
        /// Every object passed to RegisterParsedObject, in order. RebuildXRefTableUpTo looks at the
        /// ones added during its own scan to find cross-reference streams.
        /// </summary>
        public System.Collections.Generic.IList<PdfObject> ParsedObjects = new System.Collections.Generic.List<PdfObject>();
        /// <summary>
        /// Entries for saving, one per changed or deleted object. An offset of 0 keeps the object
        /// out of the output: the incremental save lists it as a free entry in a classic table, and
        /// the full rewrite skips it.
        /// </summary>
        public System.Collections.Generic.IList<ListEntry> XRefEntries = new System.Collections.Generic.List<ListEntry>();

        /// <summary>
        /// Binds a fresh reference table to this document and sets its separator before any object
        /// is added.
        /// </summary>
        public PdfDocument()
        {
            ObjectTable = new ReferenceTable();
            ObjectTable.SetDocument(this);
            ObjectTable.SetSeparatorData(PdfConstants.SpaceEOL);
            ObjectTable.ClearPrefix();
        }

        /// <summary>
        /// Returns every listed field to its constructed value; Source and ParsedObjects are kept.
        /// When a is true, the reference table is also rebound to this document and its prefix
        /// cleared, as the constructor does.
        /// </summary>
        public void Reset(bool a)
        {
            ObjectTable.Clear();
            Trailer = null;
            XRefEntries.Clear();
            ClearXRefTable();
            WriteMode = 0;
            NeedsRepair = false;
            IsReconstructed = false;
            UsesXRefStreams = false;
            HybridXRefStream = null;
            LineEnding = PdfConstants.SpaceEOL;
            HasCompressedObjects = false;
            ObjStreamsBlocked = false;
            IsHybridXRef = false;
            StartXRefOffset = 0;
            Version = "";
            SecurityHandler = null;
            if (a)
            {
                OnReset();
                ObjectTable.Document = this;
                ObjectTable.ClearPrefix();
            }
        }

        private void OnReset()
        {
        }

        public bool HasSecurityHandler()
        {
            return SecurityHandler != null;
        }

        public void SetSecurityHandler(IDigestPipeline a)
        {
            SecurityHandler = a;
        }

        /// <summary>
        /// Flags the document for repair only when the text actually changes, so setting the same
        /// version again has no effect.
        /// </summary>
        public void SetVersion(string a)
        {
            if (!Version.Equals(a))
            {
                Version = a;
                NeedsRepair = true;
            }
        }

        /// <summary>
        /// Sets version b only when the current code from ParseVersionCode is below a. At "1.4"
        /// (code 140), UpgradeVersion(150, "1.5") sets "1.5", while UpgradeVersion(140, "1.4") does
        /// nothing.
        /// </summary>
        public void UpgradeVersion(int a, string b)
        {
            if (ParseVersionCode() < a)
            {
                SetVersion(b);
            }
        }

        /// <summary>
        /// Turns Version into major × 100 plus a minor scaled to two digits: "1.4" gives 140,
        /// "1.10" gives 110, "2" gives 200 and an empty version gives 0.
        /// </summary>
        public int ParseVersionCode()
        {
            int a = 0;
            if (Version.Length > 0)
            {
                int b = Version.IndexOf(".", StringComparison.Ordinal);
                if (b < 0)
                {
                    a = StringHelper.ParseInt(Version) * 100;
                }
                else
                {
                    TextBuilder builder = new TextBuilder();
                    // A trailing dot leaves the minor part at 0, so "1." gives 100.
                    if (b < Version.Length - 1)
                    {
                        builder.Assign(StringHelper.SubstringFrom(Version, b + 1));
                        a = builder.ToInt();
                    }
                    // A single-digit minor is scaled to tens, so "1.4" and "1.40" both contribute
                    // 40.
                    if (a < 10)
                    {
                        a *= 10;
                    }
                    // AssignLeft with the dot index keeps only the major part before the dot.
                    builder.AssignLeft(Version, b);
                    a += builder.ToInt() * 100;
                }
            }
            return a;
        }

        /// <summary>
        /// Hands the stream to the security handler through AttachIntegrityHandler, and throws 891
        /// when no handler is set.
        /// </summary>
        public void DecryptStream(PdfStream a)
        {
            if (SecurityHandler == null)
            {
                throw new EngineException(891, "Cannot decrypt PDF: Crypto handler is null.");
            }
            SecurityHandler.AttachIntegrityHandler(a);
        }

        public bool IsEncrypted()
        {
            return GetEncryptDictionary() != null;
        }

        /// <summary>
        /// Resolves the trailer's Encrypt entry and returns it only when it is a dictionary. An
        /// Encrypt value of any other type counts as unencrypted in IsEncrypted. Trailer must
        /// already be loaded.
        /// </summary>
        public PdfDictionary GetEncryptDictionary()
        {
            PdfObject encrypt = Trailer.ResolveValue("Encrypt", true);
            if (encrypt != null && PdfObject.IsType(encrypt, 4))
            {
                return (PdfDictionary)encrypt;
            }
            return null;
        }

        public byte[] GetLineEnding()
        {
            return LineEnding;
        }

        public void SetSource(ByteStreamReader a)
        {
            Source = a;
        }

        public ByteStreamReader GetSource()
        {
            return Source;
        }

        /// <summary>
        /// Returns the cross-reference entry with the given object and generation number, or null if there is none.
        /// </summary>
        public ListEntry FindXRefEntry(int a, int b)
        {
            int index = XRefTable.Find(a, b);
            if (index < 0)
            {
                return null;
            }
            return XRefTable.GetEntry(index);
        }

        /// <summary>
        /// Loads in a fixed order: header, cross-reference chain, fallback rebuild, object table,
        /// then the hybrid stream. The flags reset first are the ones the later steps set again.
        /// </summary>
        public void ReadDocument()
        {
            // Rewinding and resetting the flags let ReadDocument run again on the same source.
            Source.Rewind(0);
            NeedsRepair = false;
            UsesXRefStreams = false;
            HasCompressedObjects = false;
            ObjStreamsBlocked = false;
            // Read in the PDF version
            ReadHeaderVersion(Source);
            // Find starting point of xrefs
            LocateCrossReferences(Source);
            // Build the list of xrefs
            if (Trailer == null)
            {
                // A missing startxref offset, or a walk that read no trailer, leaves Trailer null.
                // A scan of the whole data is then the only source of entries and of a trailer.
                RebuildXRefTable(Source);
            }

            // Both reading steps leave the reader wherever their last parse ended, and an earlier
            // load may have filled the reference table, so both are reset before the table is
            // built from XRefTable.
            Source.Rewind(0);
            if (ObjectTable.GetCount() > 0)
            {
                ObjectTable.Clear();
            }
            // Build the object table
            BuildObjectTable(Source);
            // Must run after BuildObjectTable, because it resolves the hybrid stream through the
            // references just created.
            ResolveHybridXRefStream();
        }

        /// <summary>
        /// Writes from position 0 of a. position tracks the byte count written so far, so each
        /// object's StartOffset and its cross-reference offset match the output.
        /// </summary>
        public void SaveTo(ByteStreamAdapter a)
        {
            if (!ReportProgress(0))
            {
                throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
            }
            ByteBuffer buffer = new ByteBuffer();
            long position = 0;
            int index = 0;
            a.SetPosition(0);
            // Incremental save: the source is copied unchanged, only the entries in XRefEntries
            // are appended, and a new section with Prev set to StartXRefOffset follows them.
            if (WriteMode == 0)
            {
                // copy the original file
                PdfHelper.CopyStreamFromOffset(Source, 0, a);
                position = Source.GetPosition();
                // read the EOL at the end of the original file
                Source.Rewind(Source.GetPosition() - 1);
                // Makes the appended data start on its own line: if the last source byte is not a
                // line break, a LF is written first and counted in position.
                if (PdfHelper.IsNotLineBreak(Source.ReadByte()))
                {
                    a.Write(new byte[] { 10 }, 0, 1);
                    position += 1;
                }
                a.Write(LineEnding, 0, LineEnding.Length);
                position += LineEnding.Length;

                // write the changed objects
                System.Collections.Generic.IList<ListEntry> written = new System.Collections.Generic.List<ListEntry>();
                // Each entry is looked up by its stored numbers; an entry with no matching
                // reference stops the save with 818.
                for (index = 0; index < XRefEntries.Count; index++)
                {
                    ListEntry entry = XRefEntries[index];
                    PdfReference reference = ObjectTable.FindReference(entry.GetFirst(), entry.GetSecond());
                    if (reference == null)
                    {
                        throw new EngineException(818, "Invalid object or generation number.");
                    }
                    PdfIndirectObject indirect = reference.ResolveTarget();
                    // Only entries with a positive offset are written out. An entry with offset 0
                    // stays in written, so the new section lists it as free.
                    if (entry.GetOffset() > 0)
                    {
                        indirect.NotifyChanged();
                    }
                    // The entry's keys are refreshed from the resolved object before its new
                    // offset is recorded.
                    entry.SetKeys(indirect.ObjectNumber, indirect.Generation);
                    if (entry.GetOffset() > 0)
                    {
                        // The offset is where the object starts in the output. Serialize writes
                        // into a cleared buffer, so DataLength covers the object alone, before any
                        // trailing bytes are added.
                        entry.SetOffset(position);
                        indirect.StartOffset = position;
                        buffer.Clear();
                        indirect.Serialize(buffer);
                        indirect.DataLength = buffer.GetLength();
                        // Bytes recorded after the object are written back when there are any;
                        // otherwise LineEnding separates it from the next object.
                        if (indirect.GetSuffixLength() > 0)
                        {
                            indirect.WriteSuffix(buffer);
                        }
                        else
                        {
                            buffer.Append(LineEnding);
                        }
                        a.Write(buffer.ToArray(), 0, buffer.GetLength());
                        position += buffer.GetLength();
                    }
                    written.Add(entry);

                    // Progress runs from 0 toward 100 over the entries; a false result from
                    // ReportProgress stops the save with the interruption code.
                    if (!ReportProgress((index * 100) / XRefEntries.Count))
                    {
                        throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                    }
                }

                // hang the new trailer off of the old trailer.
                PdfReal prevOffset = PdfReal.Create(this);
                // Prev receives the offset of the section that the new one chains to, written with
                // a space as its separator.
                prevOffset.SetInt(StartXRefOffset);

                prevOffset.SetSeparator(' ');
                Trailer.SetValue("Prev", prevOffset);
                Trailer.NotifyChanged();

                buffer.Clear();
                // The new section follows the loaded file's form: a cross-reference stream for a
                // stream file, and otherwise a classic table. When a hybrid stream is known and
                // the trailer's XRefStm is a number, both are written.
                if (!UsesXRefStreams)
                {
                    if (HybridXRefStream != null)
                    {
                        // a hybrid file
                        if (PdfObject.IsType(Trailer.GetValue("XRefStm"), 11))
                        {
                            // XRefStm is removed before WriteXRefStream copies the trailer, so the
                            // new stream does not carry the old pointer; it is set again to
                            // streamOffset afterwards.
                            Trailer.RemoveKey("XRefStm");
                            long streamOffset = position;
                            buffer.Clear();
                            // The stream is written first, without startxref. Its return value is
                            // its own object number: one above the larger of the highest listed
                            // number and Size - 1.
                            index = WriteXRefStream(buffer, (int)position, written, true);
                            Trailer.SetInteger("Size", index + 1, true);
                            long tableOffset = position + buffer.GetLength();
                            // one extra entry that points to the cross-reference stream itself
                            ListEntry streamEntry = new ListEntry();
                            // With offset 0, the classic table written next lists this entry as
                            // free, with generation 65535.
                            streamEntry.SetKeys(index, 0xffff);
                            streamEntry.SetOffset(0);
                            XRefEntries.Add(streamEntry);
                            written.Add(streamEntry);
                            // This table starts at tableOffset, right after the stream in the
                            // buffer. It lists the changed objects plus the stream's entry.
                            WriteXRefTable(buffer, tableOffset, written, false, !IsHybridXRef);
                            a.Write(buffer.ToArray(), 0, buffer.GetLength());
                            position += buffer.GetLength();
                            // The trailer then points at the stream and at the table just written.
                            // A second table with no entries is built, so the output ends with a
                            // section whose Prev leads to that table.
                            Trailer.SetInteger("XRefStm", (int)streamOffset, true);
                            Trailer.SetInteger("Prev", (int)tableOffset, true);
                            written.Clear();
                            buffer.Clear();
                            WriteXRefTable(buffer, position, written, false, false);
                        }
                    }
                    else
                    {
                        WriteXRefTable(buffer, position, written, false, false);
                    }
                }
                else
                {
                    // A stream file gets only a cross-reference stream, with startxref pointing at
                    // position, where the stream begins.
                    WriteXRefStream(buffer, (int)position, written, false);
                }

                // The section built last is written here; in the hybrid branch this is the final
                // empty table.
                a.Write(buffer.ToArray(), 0, buffer.GetLength());
                written.Clear();
                ReportProgress(100);
            }
            else if (WriteMode == 1)
            {
                // write the version
                if (Version.Length > 0)
                {
                    // Full rewrite: the header uses the loaded version text, or 1.5 for a stream
                    // file and 1.4 otherwise when no version was read.
                    buffer.AppendString("%PDF-");
                    buffer.AppendString(Version);
                }
                else if (UsesXRefStreams)
                {
                    buffer.AppendString("%PDF-1.5");
                }
                else
                {
                    buffer.AppendString("%PDF-1.4");
                }
                buffer.Append(LineEnding);

                // binaryMarker is written as the second header line, directly after the version
                // line.
                byte[] binaryMarker = { 0x25, 0xe2, 0xe3, 0xcf, 0xd3 };
                buffer.AppendRange(binaryMarker, 0, binaryMarker.Length);
                buffer.Append(LineEnding);
                a.Write(buffer.ToArray(), 0, buffer.GetLength());
                position = buffer.GetLength();
                // read in all the objects
                if (!IsReconstructed)
                {
                    // Resolving every reference first may set off a rebuild that replaces the
                    // reference table, which is why the loop checks IsReconstructed after each
                    // resolve.
                    for (index = 0; index < ObjectTable.GetCount(); index++)
                    {
                        ((PdfReference)ObjectTable.Get(index)).ResolveTarget();
                        if (IsReconstructed)
                            // the table was rebuilt during a read attempt
                            break;
                    }
                }

                // a full rewrite is not a hybrid file
                PdfObject value = Trailer.GetValue("XRefStm");
                if (PdfObject.IsType(value, 11))
                {
                    Trailer.RemoveKey("XRefStm");
                }

                // writing objects
                System.Collections.Generic.IList<ListEntry> written = new System.Collections.Generic.List<ListEntry>();
                // Objects are written in reference-table order, and each one's start offset in the
                // output goes into a new entry for the classic table that follows.
                for (index = 0; index < ObjectTable.GetCount(); index++)
                {
                    value = ObjectTable.Get(index);
                    if (!PdfObject.IsType(value, 12)) return;
                    PdfIndirectObject indirect = ((PdfReference)value).ResolveTarget();
                    if (indirect != null)
                    {
                        bool skip = false;
                        // A matching XRefEntries entry with offset 0 marks the object as deleted,
                        // and it is skipped. A match with any other offset, or no match at all,
                        // lets the object be written.
                        for (int i = 0; i < XRefEntries.Count; i++)
                        {
                            ListEntry existing = XRefEntries[i];
                            if (existing.GetFirst() == indirect.ObjectNumber && existing.GetSecond() == indirect.Generation)
                            {
                                if (existing.GetOffset() != 0) break;
                                else { skip = true; break; }
                            }
                        }
                        if (!skip)
                        {
                            ListEntry entry = new ListEntry();
                            // Each written object gets a fresh entry holding its numbers and its
                            // start offset in the output.
                            indirect.NotifyChanged();
                            entry.SetKeys(indirect.ObjectNumber, indirect.Generation);
                            entry.SetOffset(position);
                            entry.SetState(0);
                            indirect.StartOffset = position;
                            buffer.Clear();
                            indirect.Serialize(buffer);
                            indirect.DataLength = buffer.GetLength();
                            if (indirect.GetSuffixLength() > 0)
                            {
                                indirect.WriteSuffix(buffer);
                            }
                            else
                            {
                                buffer.Append(LineEnding);
                            }
                            a.Write(buffer.ToArray(), 0, buffer.GetLength());
                            position += buffer.GetLength();
                            written.Add(entry);

                            if (!ReportProgress(index * 100 / ObjectTable.GetCount()))
                            {
                                throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                            }
                        }
                    }
                }

                // build an xref table.
                buffer.Clear();
                // A full rewrite always ends with one classic table starting at object 0, with
                // duplicates merged and gaps filled with free entries, even for a stream file.
                WriteXRefTable(buffer, position, written, true, false);
                a.Write(buffer.ToArray(), 0, buffer.GetLength());
                position += buffer.GetLength();
                written.Clear();
            }
        }

        /// <summary>
        /// Registers a new object: a reference that carries the object's numbers and points at it
        /// is marked changed and appended to ObjectTable.
        /// </summary>
        public void AddIndirectObject(PdfIndirectObject a)
        {
            PdfReference reference = PdfReference.Create(this);
            reference.SetReference(a.ObjectNumber, a.Generation);
            reference.SetTarget(a);
            reference.NotifyChanged();
            ObjectTable.Add(reference);
        }

        /// <summary>
        /// Returns the highest object number in the cross-reference table.
        /// </summary>
        public int GetMaxObjectNumber()
        {
            // Returns 0 when the table is empty.
            int max = 0;
            int count = XRefTable.GetCount();
            for (int i = 0; i < count; i++)
            {
                ListEntry entry = XRefTable.GetEntry(i);
                if (entry.GetFirst() > max)
                {
                    max = entry.GetFirst();
                }
            }
            return max;
        }

        /// <summary>
        /// Returns the index in the object table of the object behind the given value, or -1 if not found.
        /// </summary>
        public int IndexOfObject(PdfObject a)
        {
            // A reference is compared by its resolved value and an indirect object by its value,
            // so any of the three forms finds the same slot. The comparison is by identity, not
            // content.
            PdfObject target;
            if (PdfObject.IsType(a, 12))
            {
                target = ((PdfReference)a).GetResolvedValue();
            }
            else if (PdfObject.IsType(a, 8))
            {
                target = ((PdfIndirectObject)a).GetValue();
            }
            else
            {
                target = a;
            }
            for (int i = 0; i < ObjectTable.GetCount(); i++)
            {
                PdfIndirectObject indirect = ((PdfReference)ObjectTable.Get(i)).ResolveTarget();
                if (indirect != null)
                {
                    if ((object)indirect.GetValue() == (object)target)
                        return i;
                }
            }
            return -1;
        }

        public bool IsXRefStreamMode()
        {
            return UsesXRefStreams;
        }

        /// <summary>
        /// The document counts as hybrid only outside stream mode, when either a hybrid stream was
        /// resolved or the trailer's XRefStm resolves to a number.
        /// </summary>
        public bool HasHybridXRef()
        {
            if (!UsesXRefStreams && HybridXRefStream != null)
            {
                return true;
            }
            if (!UsesXRefStreams)
            {
                PdfObject value = Trailer.ResolveValue("XRefStm", true);
                if (PdfObject.IsType(value, 11))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends a and returns the element just stored, which is a itself.
        /// </summary>
        public PdfObject RegisterParsedObject(PdfObject a)
        {
            int index = ParsedObjects.Count;
            ParsedObjects.Add(a);
            return ParsedObjects[index];
        }

        /// <summary>
        /// Seeks backwards from the end of the file for startxref and reads the chain of cross-reference sections.
        /// </summary>
        private void LocateCrossReferences(ByteStreamReader a)
        {
            // brokenTable ends up in NeedsRepair. needsRebuild throws away what was read and
            // rebuilds the table from a scan of the whole data.
            bool brokenTable = false;
            bool needsRebuild = false;
            ByteBuffer line = new ByteBuffer();
            int index;
            // read the end of the file in 1k chunks, and look for "startxref", followed later by "%%EOF"
            int length = (int)a.GetPosition();
            if (length > 1024) length = 1024;
            a.Rewind(a.GetPosition() - length);
            long blockStart = a.GetStreamOffset();
            byte[] block = new byte[length];

            PdfHelper.ReadExactly(a, block.Length, block);
            // length now indexes the last byte of the block, and cursor walks backwards from
            // there.
            length -= 1;

            int lineStart;
            int lineLength;
            int[] cursor = { length };
            do
            {
                int previous = length;
                // A result within two bytes of the previous position means only a line break pair
                // was passed, so one more step back reaches a real line.
                lineStart = FindPreviousLineStart(block, cursor);
                if ((previous - lineStart) <= 2)
                {
                    lineStart = FindPreviousLineStart(block, cursor);
                }
                // A line starting in the first 64 bytes of the block may be cut off, so the window
                // moves back over earlier data. When the block already begins within 64 bytes of
                // the data start, the method returns before StartXRefOffset is set.
                if (lineStart < 64)
                {
                    if (blockStart <= 64) return;
                    if (previous > 128)
                    {
                        if (lineStart >= 0) previous = lineStart + 2;
                        else previous = 0;
                    }
                    length = (1024 - 1) - previous;
                    if (blockStart <= length) length = (int)blockStart;
                    blockStart -= length;
                    a.Rewind(blockStart);
                    PdfHelper.ReadExactly(a, block.Length, block);
                    length = 1024 - 1;
                }
                else
                {
                    // The line runs from its first non-break byte to the next break, and
                    // FinishWriting is applied before it is compared with the marker.
                    lineStart = SkipLineBreaks(block, lineStart);
                    lineLength = lineStart;
                    lineLength = FindLineEnd(block, lineLength);
                    lineLength -= lineStart;
                    line.SetRange(block, lineStart, lineLength);
                    PdfHelper.FinishWriting(line);
                    if (line.EqualsString("%%EOF"))
                    {
                        break;
                    }
                    // A truncated marker such as "%%EO" is accepted as the end, but it marks the
                    // table as broken.
                    if (IsEofMarker(line))
                    {
                        brokenTable = true;
                        break;
                    }
                }
            } while (length > 0);

            // The line before the end marker holds the offset given by startxref.
            lineStart = FindPreviousLineStart(block, cursor);
            if (lineStart < 0) return;
            lineStart = SkipLineBreaks(block, lineStart);
            lineLength = lineStart;
            lineLength = FindLineEnd(block, lineLength);
            lineLength -= lineStart;
            line.SetRange(block, lineStart, lineLength);
            line.Trim();
            lineStart = PdfHelper.ReadIntOrDefault(line, -1);
            // When the line is not a bare number, as in "startxref 1234", the text after its last
            // space is parsed instead. When neither parses, StartXRefOffset becomes -1 and no
            // chain is read.
            if (lineStart < 0)
            {
                index = line.LastIndexOf(' ');
                if (index >= 0)
                {
                    line.RemoveFirst(index + 1);
                    lineStart = PdfHelper.ReadIntOrDefault(line, -1);
                }
            }
            StartXRefOffset = lineStart;

            if (lineStart < 0) return;

            // Any exception inside the walk, including those thrown by the checks below, only
            // switches to a full rebuild.
            try
            {
                // visited collects every section offset read so far and stops a Prev chain that
                // loops back on itself.
                System.Collections.Generic.IList<int> visited = new System.Collections.Generic.List<int>();
                for (; ; )
                {
                    visited.Add(lineStart);
                    int visitedCount = visited.Count;
                    a.Rewind(lineStart);

                    // A classic table parses as a carrier because it starts with its xref keyword.
                    // A stream section starts with its object number, so it is read again as a
                    // whole cross-reference stream, whose parse already adds its entries.
                    PdfObject section = ParseObject(a);
                    if (PdfObject.IsType(section, 11))
                    {
                        // a cross-reference stream
                        UsesXRefStreams = true;
                        section = ReadXRefStreamAt(a, lineStart);
                        HybridXRefStream = section;
                    }
                    // Anything that is not a carrier by now, including a stream that
                    // ReadXRefStreamAt could not read, throws and so leads to a rebuild.
                    if (!PdfObject.IsType(section, 15))
                    {
                        throw new EngineException(809, "Unsupported document version.");
                    }

                    length = 0;

                    // The carrier's body is copied into block, and the code below walks it line by
                    // line, expecting a classic table to begin with its keyword line.
                    ByteBuffer body = new ByteBuffer();
                    section.WriteBody(body);
                    block = body.ToArray();

                    // Only the newest section, which is read first, supplies the trailer.
                    if (Trailer == null)
                    {
                        Trailer = ((PdfStreamCarrier)section).GetDictionary();
                    }

                    int prev = -1;
                    PdfObject prevValue = ((PdfStreamCarrier)section).GetDictionary().GetValue("Prev");
                    if (prevValue != null)
                    {
                        // A Prev that is not a number ends the walk at once, keeping the entries
                        // read so far without a rebuild when there are any.
                        if (!PdfObject.IsType(prevValue, 11) || !((PdfReal)prevValue).IsNumeric())
                        {
                            break;
                        }
                        prev = ((PdfReal)prevValue).GetInt();
                    }
                    // Carriers from ParseXRefStream are flagged and have already added their
                    // entries, so only classic tables are parsed here.
                    if (!((PdfStreamCarrier)section).IsFlagged())
                    {
                        // Get the line with 'xref' at the beginning
                        cursor[0] = length;
                        // NextLineOrSpace also stops at a space, so a keyword followed by numbers
                        // on the same line is still recognised.
                        lineStart = NextLineOrSpace(block, cursor);
                        length = cursor[0];
                        line.SetRange(block, 0, lineStart + 1);
                        PdfHelper.FinishWriting(line);
                        if (line.EqualsString("xref"))
                        {
                            // This is an xref table, process it
                            int initialCount = XRefTable.GetCount();
                            while (true)
                            {
                                // Get the next xref section
                                lineStart = length;
                                cursor[0] = length;
                                int lineEnd = NextLine(block, cursor);
                                length = cursor[0];
                                line.SetRange(block, lineStart, lineEnd - lineStart + 1);
                                PdfHelper.FinishWriting(line);
                                // Blank lines are skipped, and a line containing "trailer" ends
                                // the table. Any other line is a subsection header such as "0 6":
                                // first object number, then entry count.
                                if (line.GetLength() != 0)
                                {
                                    ByteBuffer field = new ByteBuffer();
                                    field.Assign(line.ToArray());
                                    if (field.IndexOf("trailer") >= 0)
                                    {
                                        break;
                                    }
                                    int space = field.IndexOfChar(' ');
                                    // A header with no space, or with a first number that does not
                                    // parse, invalidates the whole table.
                                    if (space < 0)
                                    {
                                        ClearXRefTable();
                                        needsRebuild = true;
                                        break;
                                    }
                                    field.Crop(0, space);
                                    int first = PdfHelper.ReadIntOrDefault(field, -1);
                                    if (first < 0)
                                    {
                                        ClearXRefTable();
                                        needsRebuild = true;
                                        break;
                                    }
                                    field.Assign(line.ToArray());
                                    field.RemoveFirst(space + 1);
                                    int count = PdfHelper.ReadIntOrDefault(field, -1);
                                    // A count of zero or less is checked against nearby markers.
                                    // With no end-of-file marker in the 16 bytes before this
                                    // section, the table is rebuilt unless there is a positive
                                    // Prev and no marker between it and this section. With a
                                    // marker there, the newest section whose trailer has a numeric
                                    // XRefStm sets IsHybridXRef.
                                    if (count <= 0)
                                    {
                                        // the file may have extra bytes at its beginning without a Prev entry
                                        int sectionStart = visited[visitedCount - 1];
                                        if (FindEofOffset(a, sectionStart, sectionStart - 16) > sectionStart)
                                        {
                                            if (prev <= 0 || FindEofOffset(a, sectionStart, prev) <= sectionStart)
                                            {
                                                ClearXRefTable();
                                                needsRebuild = true;
                                                break;
                                            }
                                        }
                                        else if (visitedCount == 1 && Trailer != null && PdfObject.IsType(Trailer.GetValue("XRefStm"), 11))
                                        {
                                            // a hybrid file
                                            IsHybridXRef = true;
                                        }
                                    }
                                    // initialCount holds the entry count before this section;
                                    // entries already added within the section while there is no
                                    // Prev to chain from mark the table as broken.
                                    if (XRefTable.GetCount() > initialCount && prev == -1)
                                    {
                                        brokenTable = true;
                                    }
                                    // Entry lines cover object numbers first, first + 1, and so
                                    // on, up to first + count - 1.
                                    int number = first;
                                    while (number < first + count)
                                    {
                                        lineStart = length;
                                        cursor[0] = length;
                                        lineEnd = NextLine(block, cursor);
                                        length = cursor[0];
                                        line.SetRange(block, lineStart, lineEnd - lineStart + 1);
                                        // An empty line does not use up an object number.
                                        if (line.GetLength() == 0)
                                        {
                                            brokenTable = false;
                                        }
                                        else
                                        {
                                            // A classic entry is 18 bytes before its line break,
                                            // as in "0000000000 65535 f". A line that reaches 18
                                            // only after FinishWriting is accepted but marks the
                                            // table broken; any other length throws, which ends in
                                            // a rebuild.
                                            if (line.GetLength() != 18)
                                            {
                                                PdfHelper.FinishWriting(line);
                                                if (line.GetLength() != 18)
                                                {
                                                    throw new EngineException(817, "Bad cross-reference entry.");
                                                }
                                                brokenTable = true;
                                            }
                                            // The table counts as intact only when each entry ends
                                            // in exactly CR LF; the cursor is then three bytes
                                            // past lineEnd.
                                            if (length - lineEnd != 3 || block[length - 2] != 13 || block[length - 1] != 10)
                                            {
                                                brokenTable = true;
                                            }
                                            bool isFree = false;
                                            byte[] entryBytes = line.ToArray();
                                            // Byte 17 is the type: f for free, n for in use. Any
                                            // other letter skips the entry but still uses up its
                                            // number.
                                            if (entryBytes[17] == 'f')
                                            {
                                                isFree = true;
                                            }
                                            else if (entryBytes[17] != 'n')
                                            {
                                                number++;
                                                continue;
                                            }

                                            // Bytes 0-9 hold the offset and bytes 11-15 the
                                            // generation, each trimmed before parsing; "0000001234
                                            // 00000 n" gives offset 1234 and generation 0.
                                            field.AssignFirst(entryBytes, 10);
                                            field.Trim();
                                            int offset = PdfHelper.ReadIntOrDefault(field, -1);
                                            field.SetRange(entryBytes, 11, 5);
                                            field.Trim();
                                            int generation = PdfHelper.ReadIntOrDefault(field, -1);
                                            if (generation < 0 || offset < 0)
                                            {
                                                // bad entry: drop the table and rebuild it
                                                ClearXRefTable();
                                                needsRebuild = true;
                                                break;
                                            }
                                            long entryOffset;
                                            // Free entries are stored with offset 0, the value
                                            // that BuildObjectTable and LoadIndirectObject treat
                                            // as absent.
                                            if (isFree)
                                            {
                                                entryOffset = 0;
                                            }
                                            else
                                            {
                                                entryOffset = offset;
                                            }
                                            XRefTable.AddEntry(number, generation, entryOffset, false, false);
                                            number++;
                                        }
                                    }
                                    if (needsRebuild)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // malformed xref
                            needsRebuild = true;
                        }
                    }

                    // Resolve a possible XRefStm of this section.
                    PdfDictionary dictionary = ((PdfStreamCarrier)section).GetDictionary();
                    // A positive XRefStm in any section's dictionary points at a cross-reference
                    // stream, and that stream's entries are added as well.
                    if (dictionary != null)
                    {
                        int xrefStreamOffset = dictionary.GetInteger("XRefStm", 0, false);
                        if (xrefStreamOffset > 0)
                        {
                            ReadXRefStreamAt(a, xrefStreamOffset);
                        }
                    }

                    // The walk ends when a rebuild is requested or a section has no positive Prev.
                    // Otherwise it continues at Prev, after checking that this offset was not
                    // visited before.
                    if (needsRebuild || prev <= 0)
                    {
                        break;
                    }
                    for (index = 0; index < visitedCount; index++)
                    {
                        if (visited[index] == prev)
                        {
                            throw new EngineException(817, "Cycle previous cross-reference.");
                        }
                    }
                    lineStart = prev;
                }
            }
            catch (Exception)
            {
                needsRebuild = true;
            }

            // An empty table after the walk is handled the same way as a broken one.
            if (needsRebuild || XRefTable.GetCount() == 0)
                RebuildXRefTable(a);

            if (brokenTable)
            {
                NeedsRepair = true;
            }
        }

        /// <summary>
        /// Finds the table entry whose offset equals the trailer's XRefStm, then resolves the
        /// reference with the same numbers. If either lookup fails, the field stays null.
        /// </summary>
        private void ResolveHybridXRefStream()
        {
            HybridXRefStream = null;
            int offset = Trailer.GetInteger("XRefStm", 0, false);
            if (offset > 0)
            {
                for (int i = 0; i <= XRefTable.GetCount() - 1; i++)
                {
                    if (XRefTable.GetEntry(i).GetOffset() == offset)
                    {
                        for (int j = 0; j <= ObjectTable.GetCount() - 1; j++)
                        {
                            PdfReference reference = (PdfReference)ObjectTable.Get(j);
                            ListEntry entry = XRefTable.GetEntry(i);
                            if ((reference.GetObjectNumber() == entry.GetFirst()) && (reference.GetGeneration() == entry.GetSecond()))
                            {
                                HybridXRefStream = reference.ResolveTarget();
                                return;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Read an indirect object (or direct object) from the file's current position.
        /// </summary>
        internal protected PdfObject ParseObject(ByteStreamReader a)
        {
            PdfObject result = null;
            ByteBuffer buffer = new ByteBuffer();
            ByteBuffer token = new ByteBuffer();

            // Returns null when the reader is past or at the end of the data; ParseContainerBody
            // and ReadHeaderVersion use this to detect that the input is exhausted.
            if (a.GetStreamOffset() > a.GetPosition())
            {
                return null;
            }
            a.ReadNext();
            if (a.IsEof())
            {
                return null;
            }
            // byte order marks (UTF-8, UTF-16BE, UTF-16LE) are recognised but not converted
            int current = a.CurrentByte;
            // A byte that can begin a byte order mark must start a complete one, or
            // CheckByteOrderMark throws; a valid mark is skipped and flags the document for
            // repair.
            if (current == 239 || current == 254 || current == 255)
            {
                CheckByteOrderMark(a, current);
                NeedsRepair = true;
                a.ReadNext();
                if (a.IsEof())
                {
                    return null;
                }
            }

            // Leading whitespace is skipped and not kept. start is then the offset of the object's
            // first byte, and later becomes its EndOffset.
            ReadWhitespace(a, false, false, buffer);
            if (a.IsEof())
            {
                return null;
            }
            long start = a.GetStreamOffset() - 1;
            current = a.CurrentByte;
            // Each branch reads its token and then the whitespace after it, which is stored on the
            // new object with SetPrefix.
            if (current == '/')
            {
                buffer.AppendByte((byte)current);
                a.ReadNextRequired();
                ReadToken(a, true, false, buffer);
                PdfName name = PdfName.Create(this);
                name.SetBytes(buffer.ToArray());
                buffer.Clear();
                ReadWhitespace(a, true, false, buffer);
                name.SetPrefix(buffer.ToArray());
                result = name;
            }
            else if (current == '%')
            {
                // A comment runs to the end of its line and keeps the CR, LF or CR LF that ends
                // it.
                buffer.AppendByte((byte)current);
                a.ReadNextRequired();
                ReadToLineEnd(a, true, false, buffer);
                int lineBreak = a.CurrentByte;
                buffer.AppendByte((byte)lineBreak);
                if (!a.IsEof())
                {
                    a.ReadNext();
                    current = a.CurrentByte;
                    // A CR followed by a LF is kept as one two-byte break.
                    if (lineBreak == 13 && !a.IsEof() && current == 10)
                    {
                        buffer.AppendByte((byte)current);
                        if (!a.IsEof())
                        {
                            a.ReadNext();
                        }
                    }
                }
                PdfComment comment = PdfComment.Create(this);
                comment.SetBytes(buffer.ToArray());
                buffer.Clear();
                ReadWhitespace(a, true, false, buffer);
                comment.SetPrefix(buffer.ToArray());
                result = comment;
            }
            else if ((current >= '0' && current <= '9') || current == '.' || current == '+' || current == '-')
            {
                // A number is read as one run of regular characters that starts with a digit, dot,
                // plus or minus, so "-12.5" becomes a single PdfReal.
                PdfReal number = PdfReal.Create(this);
                ReadToken(a, true, false, buffer);
                number.SetBytes(buffer.ToArray());
                buffer.Clear();
                ReadWhitespace(a, true, false, buffer);
                number.SetPrefix(buffer.ToArray());
                result = number;
            }
            else if (current == '(')
            {
                PdfString text = PdfString.Create(this);
                ReadLiteralString(a, this, buffer);
                text.SetBytes(buffer.ToArray());
                buffer.Clear();
                ReadWhitespace(a, true, false, buffer);
                text.SetPrefix(buffer.ToArray());
                result = text;
            }
            else if (current == '<')
            {
                a.ReadNextRequired();
                current = a.CurrentByte;
                // A second '<' opens a dictionary. The whitespace after "<<" goes to
                // ReadDictionaryBody, and Unread(1) lets the body's first ParseObject read the
                // next byte again.
                if (current == '<')
                {
                    a.ReadNextRequired();
                    ReadWhitespace(a, true, false, token);
                    a.Unread(1);
                    PdfDictionary dictionary = PdfDictionary.Create(this);
                    ReadDictionaryBody(this, a, token.ToArray(), dictionary);
                    result = dictionary;
                }
                else
                {
                    // A single '<' starts a hex string. ReadHexChars stores only hex digits up to
                    // the closing byte, which is appended afterwards, so "<4 1>" is stored as
                    // "<41>".
                    buffer.AppendChar('<');
                    ReadHexChars(a, true, true, buffer);
                    buffer.AppendByte((byte)a.CurrentByte);
                    a.ReadNextRequired();
                    token.Clear();
                    ReadWhitespace(a, true, false, token);
                    // hex string
                    PdfString hexText = PdfString.Create(this);
                    hexText.SetBytes(buffer.ToArray());
                    hexText.SetPrefix(token.ToArray());
                    result = hexText;
                }
            }
            else if (current == '[')
            {
                // Arrays follow the same pattern as dictionaries, with the whitespace after '['
                // handed to ReadArrayBody.
                a.ReadNextRequired();
                ReadWhitespace(a, true, false, token);
                a.Unread(1);
                PdfArray array = PdfArray.Create(this);
                ReadArrayBody(this, a, token.ToArray(), array);
                result = array;
            }
            else if (current == ']')
            {
                // A closing bracket is consumed and returned as a PdfNull2 object.
                if (!a.IsEof())
                {
                    a.ReadNext();
                }
                result = PdfNull2.Create(this);
            }
            else if (current == '>')
            {
                // A '>' must be followed by a second '>'; the pair becomes a PdfKeyword, and any
                // other byte throws 0x3E9.
                a.ReadNextRequired();
                if (a.CurrentByte != '>')
                {
                    throw new EngineException(0x3E9, "Bad object.");
                }
                if (!a.IsEof())
                {
                    a.ReadNext();
                }
                result = PdfKeyword.Create(this);
            }
            else
            {
                // Check for keywords
                ReadToken(a, true, false, token);
                PdfHelper.FinishWriting(token);
                // After "obj" the value is parsed recursively. The whitespace right after the
                // keyword must begin with CR or LF; otherwise LineEnding replaces it and the
                // document is flagged.
                if (token.EqualsString("obj"))
                {
                    ReadWhitespace(a, true, false, buffer);
                    if (buffer.GetLength() == 0 || (buffer.GetLength() > 0 && buffer.CharAt(0) != '\n' && buffer.CharAt(0) != '\r'))
                    {
                        buffer.Assign(LineEnding);
                        NeedsRepair = true;
                    }
                    a.Unread(1);
                    PdfObject value = ParseObject(a);
                    a.ReadNextAndCheckEof();
                    // Comments between "obj" and the value are skipped.
                    while (PdfObject.IsType(value, 3))
                    {
                        buffer.Clear();
                        ReadWhitespace(a, true, false, buffer);
                        a.Unread(1);
                        value = ParseObject(a);
                        a.ReadNextAndCheckEof();
                    }
                    // A type-7 value is replaced by a PdfNull, and the reader moves back to that
                    // value's first byte, so the same text is read again as the keyword that
                    // should follow.
                    if (PdfObject.IsType(value, 7))
                    {
                        a.Rewind(value.EndOffset);
                        value = PdfNull.Create(this);
                        a.ReadNextAndCheckEof();
                    }
                    long afterValue = a.GetStreamOffset();
                    token.Clear();
                    ReadToken(a, true, false, token);
                    PdfHelper.FinishWriting(token);
                    // A "stream" keyword turns a dictionary value into a PdfStream whose data
                    // ReadStreamBody locates; any other value before "stream" throws 0x3EB.
                    if (token.EqualsString("stream"))
                    {
                        if (PdfObject.IsType(value, 4))
                        {
                            PdfStream stream = PdfStream.Create(this);
                            ReadStreamBody(this, a, (PdfDictionary)value, stream);
                            value = stream;
                        }
                        else
                        {
                            throw new EngineException(0x3EB, "Illegal stream dictionary.");
                        }
                        afterValue = a.GetStreamOffset();
                        token.Clear();
                        ReadToken(a, true, false, token);
                    }
                    PdfHelper.FinishWriting(token);
                    if (token.GetLength() > 6)
                    {
                        // "endobj" directly followed by other text
                        if (token.StartsWith("endobj"))
                        {
                            // Moves the reader back so the byte right after the six letters of
                            // "endobj" is read next; for "endobj12" that byte is '1'.
                            a.Rewind(a.GetStreamOffset() - token.GetLength() + 5);
                            a.ReadNext();
                            token.Truncate(6);
                        }
                    }
                    if (!token.EqualsString("endobj"))
                    {
                        // The misspelling "enbobj" is accepted as the end keyword and only flags
                        // the document for repair.
                        if (token.EqualsString("enbobj"))
                        {
                            NeedsRepair = true;
                        }
                        else
                        {
                            // tolerate a missing 'endobj'
                            a.Rewind(a.GetStreamOffset() - 1);

                            // The reader was stepped back one byte, so the unexpected token is
                            // parsed again as the start of whatever follows. A parse failure on a
                            // "startxref" token is tolerated.
                            bool recovered = false;
                            PdfObject next = null;
                            try
                            {
                                next = ParseObject(a);
                                while (PdfObject.IsType(next, 3))
                                {
                                    buffer.Clear();
                                    ReadWhitespace(a, true, false, buffer);
                                    a.Unread(1);
                                    next = ParseObject(a);
                                    a.ReadNextAndCheckEof();
                                }
                            }
                            catch (Exception)
                            {
                                if (token.EqualsString("startxref"))
                                {
                                    recovered = true;
                                }
                                next = null;
                            }
                            // A type-7 result is stepped back over. A number must be followed by
                            // either another number and an indirect object, or a carrier. A type-6
                            // result is checked further below.
                            if (PdfObject.IsType(next, 7))
                            {
                                a.Rewind(next.EndOffset);
                                a.ReadNextAndCheckEof();
                            }
                            else if (PdfObject.IsType(next, 11))
                            {
                                // look for the next object number, generation and "obj".
                                next = ParseObject(a);
                                if (PdfObject.IsType(next, 11))
                                {
                                    next = ParseObject(a);
                                    if (PdfObject.IsType(next, 8))
                                    {
                                        recovered = true;
                                    }
                                }
                                else if (PdfObject.IsType(next, 15))
                                {
                                    recovered = true;
                                }
                                else if (PdfObject.IsType(next, 6))
                                {
                                    // After a type-6 value the next token must be "endobj". When
                                    // it is, the reader ends just past it and the document is
                                    // flagged; otherwise the object is rejected with 0x3E9.
                                    a.ReadNext();
                                    ReadWhitespace(a, true, false, token);
                                    token.Clear();
                                    ReadToken(a, true, false, token);
                                    if (token.EqualsString("endobj"))
                                    {
                                        recovered = true;
                                        afterValue = a.GetStreamOffset() + 1;
                                    }
                                    a.Rewind(afterValue - 1);
                                    if (recovered)
                                    {
                                        NeedsRepair = true;
                                    }
                                    else
                                    {
                                        throw new EngineException(0x3E9, "Bad object.");
                                    }
                                }
                            }
                        }
                    }
                    // The whitespace after endobj becomes the new object's prefix, and the
                    // whitespace after obj its value bytes. Its object and generation numbers are
                    // set later by callers from the two numbers that came before.
                    token.Clear();
                    ReadWhitespace(a, true, false, token);
                    PdfIndirectObject indirect = PdfIndirectObject.Create(this);
                    indirect.SetPrefix(token.ToArray());
                    indirect.SetValueBytes(buffer.ToArray());
                    indirect.SetValue(value);

                    result = indirect;
                }
                else if (token.EqualsString("R"))
                {
                    // An "R" records only its own bytes; ParseContainerBody sets its object and
                    // generation numbers from the two numbers before it.
                    PdfReference reference = PdfReference.Create(this);
                    buffer.Clear();
                    ReadWhitespace(a, true, false, buffer);
                    reference.SetPrefix(buffer.ToArray());
                    reference.SetBytes(token.ToArray());
                    result = reference;
                }
                else if (token.EqualsString("null"))
                {
                    PdfNull nullValue = PdfNull.Create(this);
                    buffer.Clear();
                    ReadWhitespace(a, true, false, buffer);
                    nullValue.SetPrefix(buffer.ToArray());
                    nullValue.SetBytes(token.ToArray());
                    result = nullValue;
                }
                else if (token.EqualsString("true") || token.EqualsString("false"))
                {
                    PdfBoolean boolean = PdfBoolean.Create(this);
                    buffer.Clear();
                    ReadWhitespace(a, true, false, buffer);
                    boolean.SetPrefix(buffer.ToArray());
                    boolean.SetBytes(token.ToArray());
                    result = boolean;
                }
                else if (token.EqualsString("xref"))
                {
                    // The xref and trailer keywords produce carriers whose section text
                    // ReadTrailerSection captures.
                    PdfStreamCarrier carrier = PdfStreamCarrier.Create(this);
                    ReadTrailerSection(this, a, true, carrier);
                    result = carrier;
                }
                else if (token.EqualsString("trailer"))
                {
                    PdfStreamCarrier carrier = PdfStreamCarrier.Create(this);
                    ReadTrailerSection(this, a, false, carrier);
                    result = carrier;
                }
                else if (token.EqualsString("endobj"))
                {
                    // A stray "endobj" is returned as a PolicyNodeWrapper object.
                    result = PolicyNodeWrapper.Create(this);
                }
                else
                {
                    // Any other word, such as "startxref", throws with the current offset;
                    // RebuildXRefTableUpTo relies on this to recognise the text after a
                    // cross-reference stream.
                    throw new EngineException(0x3F2, "Unexpected character at position " + a.GetStreamOffset().ToString());
                }
            }
            // Every branch stops with the byte after the object as current. Stepping back one byte
            // lets the next ReadNext make that byte current again.
            a.Unread(1);
            if (result != null)
            {
                result.SetDocument(this);
                // EndOffset receives the offset of the object's first byte, which is where callers
                // rewind to. A non-raw stream's DataLength adds its data and tail to the bytes
                // before them.
                result.EndOffset = start;
                result.DataLength = result.RawBytes.Length;
                if (PdfObject.IsType(result, 13))
                {
                    // a stream's length includes its data
                    if (!((PdfStream)result).IsRaw())
                    {
                        PdfStream stream = (PdfStream)result;
                        result.DataLength += stream.GetSourceLength() + stream.GetTailLength();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Tries to figure out this document's PDF version.
        /// </summary>
        private void ReadHeaderVersion(ByteStreamReader a)
        {
            // Expects the data to open with a comment "%PDF-x.y" followed by a second comment. Any
            // deviation only sets NeedsRepair; Version stays empty when the first comment is
            // missing or malformed.
            Version = "";
            a.Rewind(0);
            PdfObject header = null;
            // A parse error at the start is swallowed, so an unreadable header only flags the
            // document.
            try
            {
                header = ParseObject(a);
            }
            catch (EngineException)
            {
            }
            TextBuilder text = new TextBuilder();
            if (PdfObject.IsType(header, 3))
            {
                ((PdfComment)header).ReadCommentText(text);
                text.Trim();
                if (!text.StartsWith("PDF-"))
                {
                    NeedsRepair = true;
                    return;
                }
                // For "%PDF-1.7", the comment text after "PDF-" gives Version "1.7".
                text.RemoveFirst(4);
                Version = text.GetText();
                if (Version.Length == 0)
                {
                    NeedsRepair = true;
                }
                try
                {
                    header = ParseObject(a);
                }
                catch (EngineException)
                {
                    header = null;
                    NeedsRepair = true;
                }
                if (PdfObject.IsType(header, 3))
                {
                    text.Clear();
                    ((PdfComment)header).ReadCommentText(text);
                    // The second comment must have at least four characters, and every one of them
                    // other than CR and LF must be at or above 128.
                    if (text.GetLength() < 4)
                    {
                        NeedsRepair = true;
                    }
                    string marker = text.GetText();
                    for (int i = 0; i < text.GetLength(); i++)
                    {
                        if (((marker[i] & 255) < 128) && (marker[i] != '\n' && marker[i] != '\r'))
                        {
                            NeedsRepair = true;
                            return;
                        }
                    }
                    return;
                }
                NeedsRepair = true;
                return;
            }
            NeedsRepair = true;
        }

        /// <summary>
        /// Parse the body of a dictionary or array into the given container.
        /// </summary>
        internal protected void ParseContainerBody(ByteStreamReader a, bool b, PdfValueObject c)
        {
            // pendingNumbers holds up to two numbers not yet stored, because "3 0 R" is only known
            // to be a reference when the R arrives. hasKey is an array so that helper methods can
            // clear it.
            int pendingNumbers = 0;
            bool[] hasKey = { false };
            string key = "";
            byte[] keySuffix = PdfConstants.EmptyBytes;
            PdfObject value = null;
            PdfReal firstNumber = null;
            PdfReal secondNumber = null;
            while (!a.IsEof())
            {
                // The loop ends at the end of data, at a null parse, or at the closing value: type
                // 6 in a dictionary, type 5 in an array. The other one throws 0x3E9.
                value = ParseObject(a);
                if (value == null)
                {
                    break;
                }
                // Comments are skipped entirely.
                if (!PdfObject.IsType(value, 3))
                {
                    if (PdfObject.IsType(value, 5))
                    {
                        if (!b)
                        {
                            break;
                        }
                        throw new EngineException(0x3E9, "Bad object.");
                    }
                    if (PdfObject.IsType(value, 6))
                    {
                        if (b)
                            break;
                        throw new EngineException(0x3E9, "Bad object.");
                    }
                    // pending numbers that do not form a reference are stored
                    if (pendingNumbers > 0)
                    {
                        // Pending numbers are stored as soon as anything other than a number,
                        // indirect object or reference arrives; "/W 5 /H" stores W = 5 when /H is
                        // read.
                        if (!PdfObject.IsType(value, 11) || !((PdfReal)value).IsNumeric())
                        {
                            if (!PdfObject.IsType(value, 8) && !PdfObject.IsType(value, 12))
                            {
                                FlushPendingNumbers(pendingNumbers, c, key, firstNumber, secondNumber, keySuffix, hasKey, b);
                                pendingNumbers = 0;
                            }
                        }
                    }

                    // In a dictionary with no current key, the value must be a name. It becomes
                    // the key, and its suffix bytes become the entry's separator.
                    if (b && !hasKey[0])
                    {
                        if (!PdfObject.IsType(value, 9))
                        {
                            throw new EngineException(0x3E9, "Bad object.");
                        }
                        if (pendingNumbers > 0)
                        {
                            FlushPendingNumbers(pendingNumbers, c, key, firstNumber, secondNumber, keySuffix, hasKey, b);
                            pendingNumbers = 0;
                        }
                        key = ((PdfName)value).GetName();
                        keySuffix = value.GetSuffix();
                        hasKey[0] = true;
                    }
                    else if (PdfObject.IsType(value, 11) && ((PdfReal)value).IsNumeric())
                    {
                        // Up to two numbers are held. In an array a third pushes the oldest into
                        // the container, so "[1 2 3 0 R]" ends as 1, 2 and a reference 3 0.
                        if (pendingNumbers == 0)
                        {
                            firstNumber = (PdfReal)value;
                            pendingNumbers += 1;
                        }
                        else if (pendingNumbers == 1)
                        {
                            secondNumber = (PdfReal)value;
                            pendingNumbers += 1;
                        }
                        else if (pendingNumbers == 2)
                        {
                            AddContainerEntry(c, key, firstNumber, keySuffix, hasKey, b);
                            firstNumber = secondNumber;
                            secondNumber = (PdfReal)value;
                        }
                    }
                    else
                    {
                        // An indirect object or reference needs exactly two pending numbers, which
                        // become its object and generation numbers; fewer throws 1007.
                        if (PdfObject.IsType(value, 8))
                        {
                            if (pendingNumbers != 2)
                            {
                                throw new EngineException(1007, "Invalid reference.");
                            }
                            if (firstNumber != null && secondNumber != null)
                                ((PdfIndirectObject)value).SetReference(firstNumber.GetInt(), secondNumber.GetInt());
                            pendingNumbers = 0;
                        }
                        else if (PdfObject.IsType(value, 12))
                        {
                            if (pendingNumbers != 2)
                            {
                                throw new EngineException(1007, "Invalid reference.");
                            }
                            if (firstNumber != null && secondNumber != null)
                                ((PdfReference)value).SetReference(firstNumber.GetInt(), secondNumber.GetInt());
                            pendingNumbers = 0;
                        }
                        else if (pendingNumbers > 0)
                        {
                            FlushPendingNumbers(pendingNumbers, c, key, firstNumber, secondNumber, keySuffix, hasKey, b);
                            pendingNumbers = 0;
                        }
                        AddContainerEntry(c, key, value, keySuffix, hasKey, b);
                    }
                }
            }
            // Numbers still pending at the end are stored, so "[1 2]" keeps both.
            if (pendingNumbers > 0)
                FlushPendingNumbers(pendingNumbers, c, key, firstNumber, secondNumber, keySuffix, hasKey, b);
        }

        /// <summary>
        /// Stores pending numbers that did not form a reference. Two go into an array in order but
        /// are an error in a dictionary, where a key takes one value. One number is stored under
        /// the current key or appended.
        /// </summary>
        private void FlushPendingNumbers(int a, PdfValueObject b, string c, PdfReal d, PdfReal e, byte[] o, bool[] p, bool isDictionary)
        {
            if (a == 2)
            {
                if (isDictionary)
                {
                    throw new EngineException(0x3E9, "Bad object.");
                }

                PdfArray array = (PdfArray)b;
                array.Add(d);
                array.Add(e);
                return;
            }
            if (a == 1)
            {
                AddContainerEntry(b, c, d, o, p, isDictionary);
            }
        }

        /// <summary>
        /// Adds c to the dictionary under b, with d as its separator data, and clears the key flag
        /// so the next item must be a key; for an array, c is appended. A null value adds nothing.
        /// </summary>
        private void AddContainerEntry(PdfValueObject a, string b, PdfObject c, byte[] d, bool[] e, bool o)
        {
            if (c == null) return;
            if (o)
            {
                PdfDictionary dictionary = (PdfDictionary)a;
                c.SetSeparatorData(d);
                dictionary.AddEntry(b, c);
                e[0] = false;
            }
            else
            {
                ((PdfArray)a).Add(c);
            }
        }

        /// <summary>
        /// Reads the indirect object with the given number and generation.
        /// </summary>
        public PdfIndirectObject LoadIndirectObject(ByteStreamReader a, int b, int c)
        {
            // Looks up the entry, then either unpacks the containing object stream or parses "n g
            // obj" at the entry's offset and checks that the numbers match. The reader's position
            // is restored on success.
            try
            {
                int index = XRefTable.Find(b, c);
                if (index < 0)
                {
                    return null;
                }
                PdfObject value = null;
                ListEntry entry = XRefTable.GetEntry(index);
                if (entry.IsInObjectStream())
                {
                    // part of a compressed object stream
                    if (ObjStreamsBlocked)
                    {
                        return null;
                    }
                    return LoadFromObjectStream(b, entry.GetPriority(), entry.GetDepth());
                }
                long offset = entry.GetOffset();
                // Free entries (offset 0) and offsets at or past the end of the data give null,
                // not an error.
                if ((offset <= 0) || (offset >= a.GetPosition()))
                {
                    return null;
                }
                long savedOffset = a.GetStreamOffset();
                a.Rewind(offset);
                value = ParseObject(a);
                // object number
                if (!PdfObject.IsType(value, 11) || !((PdfReal)value).IsNumeric())
                {
                    throw new EngineException(0x3ED, "Indirect object expected.");
                }
                int number = ((PdfReal)value).GetInt();
                // generation
                value = ParseObject(a);
                if (!PdfObject.IsType(value, 11) || !((PdfReal)value).IsNumeric())
                {
                    throw new EngineException(0x3ED, "Indirect object expected.");
                }
                int generation = ((PdfReal)value).GetInt();
                // A mismatch, such as entry 12 0 pointing at "13 0 obj", throws 0x3F4 with both
                // pairs in the message.
                if (number != b || generation != c)
                {
                    TextBuilder message = new TextBuilder();
                    message.Assign("Possible error in Xref table: indirect expected ");
                    message.AppendInt(b);
                    message.AppendChar(':');
                    message.AppendInt(c);
                    message.AppendString(", got ");
                    message.AppendInt(number);
                    message.AppendChar(':');
                    message.AppendInt(generation);
                    throw new EngineException(0x3F4, message.GetText());
                }
                // read the object keyword
                value = ParseObject(a);
                if (!PdfObject.IsType(value, 8))
                {
                    throw new EngineException(0x3ED, "Indirect object expected.");
                }
                PdfIndirectObject indirect = (PdfIndirectObject)value;
                indirect.SetReference(b, c);
                // The value is detached from any parent before the object is returned.
                indirect.GetValue().Parent = null;
                a.Rewind(savedOffset);
                return indirect;
            }
            catch (EngineException ex)
            {
                int code = ex.GetCode();
                // errors that a rebuilt cross-reference table may resolve
                if (!IsReconstructed)
                {
                    // Only codes that PdfHelper picks out lead to a rebuild and a retry. A
                    // successful rebuild sets IsReconstructed, so a second failure is rethrown.
                    if (PdfHelper.IsCodeInRange(code) || PdfHelper.IsSpecialCode(code))
                    {
                        RebuildXRefTable(a);
                        return LoadIndirectObject(a, b, c);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the data length as the limit, so the whole data is scanned.
        /// </summary>
        private bool RebuildXRefTable(ByteStreamReader a)
        {
            return RebuildXRefTableUpTo(a, a.GetPosition());
        }

        /// <summary>
        /// Create the table of cross references from scratch, object by object.
        /// </summary>
        private bool RebuildXRefTableUpTo(ByteStreamReader a, long b)
        {
            bool result = false;

            // end is the end of the last end-of-file marker line at or before b. With no marker
            // before b, FindEofOffset returns the data length, so a limit short of the data end
            // makes the method return false with the table untouched.
            long end = FindLastStartXRef(a, b);
            // A %%EOF position beyond the limit means the limit cuts into the last section, so
            // nothing is rebuilt and the table is left as it was.
            if (b < end) return result;

            if (XRefTable.GetCount() > 0)
            {
                ClearXRefTable();
            }

            // Entries in ParsedObjects from this index on are the ones created during this scan,
            // checked at the end for cross-reference streams.
            int firstNew = ParsedObjects.Count;

            a.Rewind(0);

            long position = 0;
            long offset1 = 0;
            long offset2 = 0;
            long offset3 = 0;
            PdfObject current = null;
            PdfObject previous = null;
            PdfObject beforePrevious = null;
            bool headerSearched = false;

            // Objects are parsed one after another from the start, keeping the last three results
            // and their offsets. "12 0 obj" at offset 500 is recognised when the indirect object
            // follows two numbers, and its entry gets offset2, which is 500, the offset of the
            // object number.
            while (position < end)
            {
                try
                {
                    current = ParseObject(a);
                }
                catch (EngineException)
                {
                    // A failure in the first 1024 bytes restarts the scan once, at the first
                    // "%PDF"; when there is none, the error is rethrown.
                    if (position < 1024 && !headerSearched)
                    {
                        headerSearched = true;
                        // restart at the next "%PDF" if there is one
                        if (XRefTable.GetCount() > 0)
                        {
                            ClearXRefTable();
                        }
                        position = FindPdfHeader(a, b);
                        if (position < 0)
                        {
                            throw;
                        }
                        a.Rewind(position);
                        continue;
                    }

                    // Otherwise the failing text is read back. Anything other than "startxref"
                    // after an indirect object or comment starts a rebuild limited to the failure
                    // offset, which either returns true or rethrows.
                    int length = (int)(a.GetStreamOffset() - position - 1);
                    byte[] text = new byte[length];
                    a.Rewind(position);
                    PdfHelper.ReadExactly(a, length, text);
                    if (!StringHelper.BytesToString(text).Equals("startxref") || (!PdfObject.IsType(previous, 8) && !PdfObject.IsType(previous, 3)))
                    {
                        if (!RebuildXRefTableUpTo(a, position))
                        {
                            throw;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    // After "startxref", the last object read was a cross-reference stream. The
                    // last entry added is dropped, and the object starting at offset3 is read as a
                    // stream whose entries are added; it also supplies the trailer when none is
                    // known.
                    XRefTable.RemoveEntry(XRefTable.GetCount() - 1);
                    UsesXRefStreams = true;
                    current = ReadXRefStreamAt(a, (int)offset3);
                    HybridXRefStream = current;
                    if (Trailer == null && PdfObject.IsType(current, 15))
                    {
                        Trailer = ((PdfStreamCarrier)current).GetDictionary();
                    }
                }

                if (PdfObject.IsType(beforePrevious, 11) && PdfObject.IsType(previous, 11) && PdfObject.IsType(current, 8))
                {
                    XRefTable.AddEntry(((PdfReal)beforePrevious).GetInt(), ((PdfReal)previous).GetInt(), offset2, false, true);
                }
                beforePrevious = previous;
                previous = current;
                offset3 = offset2;
                offset2 = offset1;
                offset1 = position;
                position = a.GetStreamOffset();
            }
            // A trailer section at the end of the scan supplies the trailer when none was read.
            if (Trailer == null && PdfObject.IsType(previous, 15))
            {
                Trailer = ((PdfStreamCarrier)previous).GetDictionary();
            }

            // Data after the last marker is scanned as well, stopping quietly at the first parse
            // error; objects found there still get entries.
            while (position < a.GetPosition())
            {
                try
                {
                    current = ParseObject(a);
                    if (PdfObject.IsType(beforePrevious, 11) && PdfObject.IsType(previous, 11) && PdfObject.IsType(current, 8))
                    {
                        XRefTable.AddEntry(((PdfReal)beforePrevious).GetInt(), ((PdfReal)previous).GetInt(), offset2, false, true);
                    }
                }
                catch (EngineException)
                {
                    break;
                }
                beforePrevious = previous;
                previous = current;
                offset2 = offset1;
                offset1 = position;
                position = a.GetStreamOffset();
            }

            // Streams with Type XRef found during this scan are parsed newest first, adding their
            // entries to the scanned ones.
            for (int i = ParsedObjects.Count - 1; i >= firstNew; i--)
            {
                // objects with /Type /XRef are cross-reference streams
                current = ParsedObjects[i];
                if (PdfObject.IsType(current, 13))
                {
                    PdfDictionary dictionary = ((PdfStream)current).GetDictionary();
                    if (dictionary != null)
                    {
                        if (dictionary.GetStringValue("Type", "", false).Equals("XRef"))
                        {
                            ParseXRefStream((PdfStream)current);
                        }
                    }
                }
            }

            // IsReconstructed stops LoadIndirectObject from rebuilding again.
            NeedsRepair = true;
            IsReconstructed = true;

            if (ObjectTable.GetCount() > 0)
            {
                // objects read before this point have to be read again
                ObjectTable.Clear();
                BuildObjectTable(a);
            }
            return true;
        }

        /// <summary>
        /// Returns the position of the first occurrence of '%PDF', otherwise -1.
        /// </summary>
        private long FindPdfHeader(ByteStreamReader a, long b)
        {
            // Searches no further than the smaller of the data length and b; less than 64 bytes is
            // not searched at all.
            long limit = System.Math.Min(a.GetPosition(), b);
            if (limit < 64)
            {
                return -1;
            }
            int blockSize;
            if (limit > 1024)
            {
                blockSize = 1024;
            }
            else
            {
                blockSize = (int)limit;
            }
            long blockStart = 0;
            byte[] block = new byte[blockSize];
            byte[] header = StringHelper.StringToBytes("%PDF");

            // Read each block looking for the %PDF header
            while ((blockStart + blockSize) <= limit)
            {
                a.Rewind(blockStart);

                PdfHelper.ReadExactly(a, blockSize, block);
                int found = PdfHelper.IndexOfBytes(block, header);
                if (found >= 0)
                {
                    return blockStart + found;
                }
                // Blocks overlap by four bytes, so a header split across two blocks is still
                // found; with 1024-byte blocks the reads start at 0, 1020, 2040 and so on.
                blockStart += (blockSize - 4);
            }

            return -1;
        }

        /// <summary>
        /// Reads a cross-reference stream object at the given offset.
        /// </summary>
        private PdfObject ReadXRefStreamAt(ByteStreamReader a, int b)
        {
            // The reader's position is restored even when parsing throws, so the caller's walk
            // continues from where it was.
            long saved = a.GetStreamOffset();
            PdfObject number = null;
            PdfObject generation = null;
            PdfObject value = null;
            try
            {
                a.Rewind(b);
                number = ParseObject(a);
                generation = ParseObject(a);
                value = ParseObject(a);
            }
            finally
            {
                a.Rewind(saved);
            }
            // Only "n g obj" holding a stream is accepted. Anything else gives null, which
            // LocateCrossReferences treats as an unsupported section.
            if (PdfObject.IsType(number, 11) && PdfObject.IsType(generation, 11) && PdfObject.IsType(value, 8))
            {
                PdfIndirectObject indirect = (PdfIndirectObject)value;
                if (PdfObject.IsType(indirect.GetValue(), 13))
                {
                    indirect.SetReference(((PdfReal)number).GetInt(), ((PdfReal)generation).GetInt());
                    return ParseXRefStream((PdfStream)indirect.GetValue());
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the table of object references from the cross-reference table.
        /// </summary>
        private void BuildObjectTable(ByteStreamReader a)
        {
            // A missing trailer, or a Root that is not a reference, stops loading with 1002.
            if (Trailer == null)
            {
                throw new EngineException(1002, "Bad document trailer.");
            }
            PdfObject root = Trailer.GetValue("Root");
            if (root == null || !PdfObject.IsType(root, 12))
            {
                throw new EngineException(1002, "Bad document trailer.");
            }
            if (!ReportProgress(0))
            {
                throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
            }

            int count = XRefTable.GetCount();
            // The first pass adds references for objects stored directly in the file with a
            // positive offset, and skips free entries. Progress covers 0 to 50 here and 50 to 100
            // in the second pass.
            for (int i = 0; i < count; i++)
            {
                ListEntry entry = XRefTable.GetEntry(i);
                if (!entry.IsInObjectStream())
                {
                    if (entry.GetOffset() <= 0)
                        continue;
                    PdfReference reference = PdfReference.Create(this);
                    reference.SetReference(entry.GetFirst(), entry.GetSecond());
                    reference.NotifyChanged();
                    ObjectTable.Add(reference);
                }
                if (!ReportProgress(i * 50 / XRefTable.GetCount()))
                {
                    throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                }
            }

            // Mismatched references are removed before object-stream members are added, so the
            // check only removes references to directly stored objects.
            RemoveMismatchedObjects(a);
            for (int i = 0; i < count; i++)
            {
                ListEntry entry = XRefTable.GetEntry(i);
                if (entry.IsInObjectStream())
                {
                    PdfReference reference = PdfReference.Create(this);
                    reference.SetReference(entry.GetFirst(), entry.GetSecond());
                    reference.NotifyChanged();
                    ObjectTable.Add(reference);
                }
                if (!ReportProgress(50 + i * 50 / XRefTable.GetCount()))
                {
                    throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                }
            }
            ReportProgress(100);
        }

        /// <summary>
        /// Removes references whose shared offset holds an object with another number or generation.
        /// </summary>
        private void RemoveMismatchedObjects(ByteStreamReader a)
        {
            System.Collections.Generic.IList<ListEntry> entries = new System.Collections.Generic.List<ListEntry>();
            int count = XRefTable.GetCount();
            for (int i = 0; i < count; i++)
            {
                ListEntry entry = XRefTable.GetEntry(i);
                if (!entry.IsInObjectStream())
                {
                    entries.Add(entry);
                }
            }
            // Sorting by offset puts entries that share an offset next to each other.
            EntryList.SortByOffset(entries);
            long offset = 0;
            long saved = 0;
            long number = 0;
            long generation = 0;
            long lastOffset = -1;
            long lastNumber = 0;
            long lastGeneration = 0;
            count = entries.Count;
            PdfObject value = null;
            for (int j = 0; j < count; j++)
            {
                ListEntry entry = entries[j];
                offset = entry.GetOffset();
                // Entries outside the data are ignored. Each shared offset is parsed once, and its
                // numbers are cached in lastOffset, lastNumber and lastGeneration.
                if (offset > 0 && offset < a.GetPosition())
                {
                    // only entries that share their offset with a neighbour are checked
                    if (((j > 0) && (offset == entries[j - 1].GetOffset())) || ((j < count - 1) && (offset == entries[j + 1].GetOffset())))
                    {
                        if (offset != lastOffset)
                        {
                            saved = a.GetStreamOffset();
                            a.Rewind(offset);
                            value = ParseObject(a);
                            // number
                            if (!PdfObject.IsType(value, 11) || !((PdfReal)value).IsNumeric())
                            {
                                throw new EngineException(0x3ED, "Indirect object expected.");
                            }
                            number = ((PdfReal)value).GetInt();
                            // generation
                            value = ParseObject(a);
                            if (!PdfObject.IsType(value, 11) || !((PdfReal)value).IsNumeric())
                            {
                                throw new EngineException(0x3ED, "Indirect object expected.");
                            }
                            generation = ((PdfReal)value).GetInt();
                            a.Rewind(saved);
                            lastOffset = offset;
                            lastNumber = number;
                            lastGeneration = generation;
                        }
                        else
                        {
                            number = lastNumber;
                            generation = lastGeneration;
                        }
                        int entryNumber = entry.GetFirst();
                        int entryGeneration = entry.GetSecond();
                        // When entries 7 0 and 12 0 share an offset that holds "12 0 obj", the
                        // reference for 7 0 is removed. A header that is not two numbers throws
                        // 0x3ED.
                        if ((number != entryNumber) || (generation != entryGeneration))
                        {
                            value = GetObject(entryNumber, entryGeneration);
                            if (value != null)
                            {
                                ObjectTable.Remove(value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the reference with these numbers, not the object it points to.
        /// </summary>
        public PdfObject GetObject(int a, int b)
        {
            return ObjectTable.FindReference(a, b);
        }

        /// <summary>
        /// Searches back from b to the start of the data; the result is the end of the last marker
        /// line found, or the data length when there is none.
        /// </summary>
        public long FindLastStartXRef(ByteStreamReader a, long b)
        {
            return FindEofOffset(a, b, 0);
        }

        /// <summary>
        /// Seeks backwards from the given offset, not below the given lower bound, for the end of file marker.
        /// </summary>
        private long FindEofOffset(ByteStreamReader a, long b, long c)
        {
            // An empty source throws 0x338 before any search.
            int length = (int)a.GetPosition();
            if (length == 0)
            {
                throw new EngineException(0x338, "The input document is empty.");
            }

            // The window is at most 1024 bytes, ends at b and never goes below c; for b = 5000 and
            // c = 4984, only the 16 bytes from 4984 are read.
            if (length > 1024) length = 1024;
            if (b - length < c) length = (int)(b - c);
            a.Rewind(b - length);
            long blockStart = a.GetStreamOffset();
            // result defaults to the data length. Callers read that as "no marker", because a
            // marker that is found always ends at or before b.
            long result = a.GetPosition();
            ByteBuffer line = new ByteBuffer();
            int blockSize = length;
            byte[] block = new byte[blockSize];

            PdfHelper.ReadExactly(a, blockSize, block);
            length -= 1;

            while (length > 0)
            {
                int previous = length;
                int[] cursor = { length };
                int lineStart = FindPreviousLineStart(block, cursor);
                if ((previous - lineStart) <= 2)
                {
                    lineStart = FindPreviousLineStart(block, cursor);
                }
                length = cursor[0];
                // When a line starts near the window's start and the window can still move down
                // toward c, the window is reloaded further back. Once it begins within 64 bytes of
                // the data start, the default result is returned.
                if ((lineStart < 64) && (blockStart > c))
                {
                    if (blockStart <= 64) return result;
                    if (previous > 128)
                    {
                        if (lineStart >= 0) previous = lineStart + 2;
                        else previous = 0;
                    }
                    length = 1024 - 1 - previous;
                    if (blockStart <= length) length = (int)blockStart;
                    if ((blockStart - length) < c) length = (int)(blockStart - c);
                    blockStart -= length;
                    a.Rewind(blockStart);
                    PdfHelper.ReadExactly(a, blockSize, block);
                    length = 1024 - 1;
                }
                else
                {
                    // With no line break before it, the line starts at the window's first byte.
                    if (lineStart < 0) lineStart = 0;
                    lineStart = SkipLineBreaks(block, lineStart);
                    int lineLength = lineStart;
                    lineLength = FindLineEnd(block, lineLength);
                    lineLength -= lineStart;
                    line.SetRange(block, lineStart, lineLength);
                    PdfHelper.FinishWriting(line);

                    // A marker, whole or truncated, gives the offset just past the end of its
                    // line.
                    if (line.EqualsString("%%EOF") || IsEofMarker(line))
                    {
                        result = blockStart + lineStart + lineLength;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the index of the first line-break byte at or after b, or the array length.
        /// </summary>
        private int FindLineEnd(byte[] a, int b)
        {
            for (; (b < a.Length) && (PdfHelper.IsNotLineBreak(a[b])); b++) { }
            return b;
        }

        /// <summary>
        /// Returns the index of the first byte at or after b that is not a line break, or the array
        /// length.
        /// </summary>
        private int SkipLineBreaks(byte[] a, int b)
        {
            for (; (b < a.Length) && !(PdfHelper.IsNotLineBreak(a[b])); b++) { }
            return b;
        }

        /// <summary>
        /// Goes backwards to the previous line break and returns the start of the line after it.
        /// </summary>
        private int FindPreviousLineStart(byte[] a, int[] b)
        {
            // Moves b[0] back to the nearest CR or LF and returns the index after it, or -1 when
            // none is left. For a LF preceded by a CR (or by a LF when PdfHelper.ShowDiagnostics
            // is set), the cursor also steps over that byte. In "ab\r\ncd" with the cursor at 5,
            // the result is 4 and the cursor ends at 1.
            int result = -1;
            while (b[0] >= 0)
            {
                if (a[b[0]] == 13)
                {
                    result = b[0] + 1;
                    break;
                }
                if (a[b[0]] == 10)
                {
                    result = b[0] + 1;
                    if (b[0] > 0 && (a[b[0] - 1] == 13 || (PdfHelper.ShowDiagnostics && a[b[0] - 1] == 10)))
                    {
                        b[0]--;
                    }
                    break;
                }
                else
                {
                    b[0]--;
                }
            }

            b[0]--;

            return result;
        }

        private int NextLine(byte[] a, int[] b)
        {
            return ScanToLineEnd(a, b, true, false);
        }

        private int NextLineOrSpace(byte[] a, int[] b)
        {
            return ScanToLineEnd(a, b, true, true);
        }

        /// <summary>
        /// Seeks forward to the next line break (or space if requested) and returns the position before it.
        /// </summary>
        private int ScanToLineEnd(byte[] a, int[] b, bool c, bool d)
        {
            // Moves b[0] forward to the next LF, or space when d is set, or CR when c is set, and
            // returns the index before it, or -1 when there is none. A CR LF pair counts as one
            // break, and b[0] ends just past it: for "xref\r\n0 6" from 0, the result is 3 and the
            // cursor ends at 6.
            int result = -1;
            while (b[0] < a.Length)
            {
                if ((a[b[0]] == 10) || (d && (a[b[0]] == ' ')))
                {
                    result = b[0] - 1;
                    break;
                }
                if (c && (a[b[0]] == 13))
                {
                    result = b[0] - 1;
                    if ((b[0] + 1 < a.Length) && (a[b[0] + 1] == 10))
                    {
                        b[0]++;
                    }
                    break;
                }
                b[0]++;
            }

            b[0]++;

            return result;
        }

        private PdfIndirectObject LoadFromObjectStream(int a, int b, int c)
        {
            // Finds the object stream numbered b with generation 0, unpacks it on first use, then
            // returns the member whose object number is a.
            PdfReference reference = ObjectTable.FindReference(b, 0);
            PdfStream stream = null;
            PdfObject value = null;
            int index;
            int count;
            if (reference != null)
            {
                PdfObject target = reference.GetResolvedValue();
                if (PdfObject.IsType(target, 13))
                {
                    stream = (PdfStream)target;
                }
            }
            if (stream == null)
            {
                return null;
            }
            // A decoded length of 0 means the stream has not been unpacked yet. Afterwards its
            // members are cached on the stream, and later calls only search them.
            if (stream.GetDecodedLength() == 0)
            {
                PdfDictionary dictionary = stream.GetDictionary();
                if (dictionary == null)
                {
                    throw new EngineException(819, "Invalid object stream.");
                }
                if (!dictionary.GetStringValue("Type", "", true).Equals("ObjStm"))
                {
                    throw new EngineException(819, "Invalid object stream.");
                }
                int objectCount = dictionary.GetInteger("N", 0, true);
                int first = dictionary.GetInteger("First", 0, true);
                // The filter name comes from a plain name or from the first element of a Filter
                // array. Only FlateDecode data is inflated; anything else is used as stored.
                string filter = dictionary.GetStringValue("Filter", "", false);
                if (filter.Length == 0)
                {
                    value = dictionary.GetValue("Filter");
                    if (PdfObject.IsType(value, 1) && ((PdfArray)value).GetCount() > 0)
                    {
                        value = ((PdfArray)value).Get(0);
                    }
                    if (PdfObject.IsType(value, 9))
                    {
                        filter = ((PdfName)value).GetName();
                    }
                }
                byte[] data = stream.ExtractData();
                if (filter.Equals("FlateDecode"))
                {
                    data = PdfHelper.InflateBytes(data);
                }
                stream.SetDecodedData(data);
                // N and First must both lie within the decoded data before any member is read.
                if (objectCount < 0 || objectCount > data.Length || first < 0 || first > data.Length)
                {
                    throw new EngineException(819, "Invalid object stream.");
                }
                ByteStreamReader reader = ByteStreamReader.FromBytes(data, 0, data.Length);
                int[] numbers = new int[objectCount];
                int[] offsets = new int[objectCount];
                // The header holds N pairs of object number and offset relative to First; with
                // First 12 and header "10 0 11 25", object 10 starts at byte 12 and object 11 at
                // byte 37.
                for (index = 0; index < objectCount; index++)
                {
                    value = ParseObject(reader);
                    if (PdfObject.IsType(value, 11) && ((PdfReal)value).IsNumeric())
                    {
                        numbers[index] = ((PdfReal)value).GetInt();
                    }
                    else
                    {
                        throw new EngineException(819, "Invalid object stream.");
                    }
                    value = ParseObject(reader);
                    if (PdfObject.IsType(value, 11) && ((PdfReal)value).IsNumeric())
                    {
                        offsets[index] = ((PdfReal)value).GetInt();
                        if (offsets[index] < 0 || (long)first + (long)offsets[index] > data.Length)
                        {
                            throw new EngineException(819, "Invalid object stream.");
                        }
                    }
                    else
                    {
                        throw new EngineException(819, "Invalid object stream.");
                    }
                }
                for (index = 0; index < objectCount; index++)
                {
                    reader.Rewind((long)first + (long)offsets[index]);
                    value = ParseObject(reader);
                    // ignore the comments
                    while (PdfObject.IsType(value, 3))
                    {
                        value = ParseObject(reader);
                    }
                    // Each member's trailing whitespace is adjusted with SetPrefix: an empty
                    // suffix is replaced by LineEnding, and a suffix that lacks the LineEnding
                    // bytes gets them appended.
                    if (value != null)
                    {
                        byte[] suffix = value.GetSuffix();
                        if (value.GetSuffixLength() == 0)
                        {
                            value.SetPrefix(LineEnding);
                        }
                        else if (PdfHelper.IndexOfBytes(LineEnding, suffix) < 0)
                        {
                            TextBuilder text = new TextBuilder();
                            text.AppendBytes(value.GetSuffix(), value.GetSuffixLength());
                            text.Append(LineEnding);
                            value.SetPrefix(text.ToBytes());
                        }

                        // Members are wrapped as generation-0 indirect objects flagged IsFree,
                        // with Offset holding the stream number and Length the member's index.
                        PdfIndirectObject indirect = PdfIndirectObject.Create(this);
                        indirect.SetReference(numbers[index], 0);
                        indirect.Value = value;
                        indirect.IsFree = true;
                        indirect.Offset = b;
                        indirect.Length = index;
                        value.SetParent(indirect);
                        stream.AddObject(indirect);
                    }
                }
            }
            count = stream.GetObjectCount();
            for (index = 0; index < count; index++)
            {
                if (stream.GetObjectNumber(index) == a)
                {
                    return stream.GetObjectAt(index);
                }
            }
            return null;
        }

        private void ClearXRefTable()
        {
            XRefTable.Clear4();
        }

        /// <summary>
        /// Process a cross-reference stream (PDF 1.5).
        /// </summary>
        private PdfStreamCarrier ParseXRefStream(PdfStream a)
        {
            int index;
            PdfDictionary dictionary = a.GetDictionary();
            if (dictionary == null)
            {
                throw new EngineException(817, "Invalid cross-reference stream: Illegal stream dictionary.");
            }

            // Only unfiltered or FlateDecode streams are accepted. Flate data is decoded with the
            // stream dictionary passed along; any other filter throws 807.
            string filter = dictionary.GetStringValue("Filter", "", false);
            byte[] data = PdfConstants.EmptyBytes;
            if (filter.Equals("FlateDecode"))
            {
                data = PdfHelper.DecodeFlateStream(a.ExtractData(), dictionary);
            }
            else
            {
                if (filter.Length > 0)
                    throw new EngineException(807, "Unsupported Encoding filter.");
                else
                    // no filter
                    data = a.ExtractData();
            }

            // The carrier is flagged, so LocateCrossReferences does not parse its text as a
            // classic table.
            PdfStreamCarrier carrier = PdfStreamCarrier.Create(this);
            carrier.SetDictionary(dictionary);
            carrier.SetFlagged(true);
            carrier.SetStream(a);

            try
            {
                // Without an Index entry, the range 0 to Size - 1 is assumed, and that default is
                // also added to the dictionary. A given Index must hold an even number of numeric
                // values, read as first/count pairs.
                int size = dictionary.GetInteger("Size", 0, true);
                PdfArray indexArray = dictionary.GetArray("Index", false);
                if (indexArray == null)
                {
                    indexArray = PdfArray.Create(this);
                    PdfHelper.WriteIntegerObject(indexArray, 0);
                    PdfHelper.WriteIntegerObject(indexArray, size);
                    dictionary.AddEntry("Index", indexArray);
                }
                else
                {
                    if ((indexArray.GetCount() % 2) == 1)
                    {
                        throw new EngineException(817, "Invalid index in cross-reference stream.");
                    }
                    for (index = 0; index < indexArray.GetCount(); index++)
                    {
                        if (!PdfObject.IsType(indexArray.Get(index), 11))
                        {
                            throw new EngineException(817, "Invalid value in cross-reference stream.");
                        }
                    }
                }

                // W must hold exactly three numbers: the byte widths of the type, offset and
                // generation fields of each row.
                PdfArray widths = dictionary.GetArray("W", true);
                if (widths.GetCount() != 3)
                {
                    throw new EngineException(817, "Invalid W entry in a cross-reference stream.");
                }
                PdfObject typeWidthValue = widths.Get(0);
                PdfObject offsetWidthValue = widths.Get(1);
                PdfObject generationWidthValue = widths.Get(2);
                if (PdfObject.IsType(typeWidthValue, 11) && PdfObject.IsType(offsetWidthValue, 11) && PdfObject.IsType(generationWidthValue, 11))
                {
                    int typeWidth = ((PdfReal)typeWidthValue).GetInt();
                    int offsetWidth = ((PdfReal)offsetWidthValue).GetInt();
                    int generationWidth = ((PdfReal)generationWidthValue).GetInt();
                    int[] position = new int[1];
                    int subsections = indexArray.GetCount() >> 1;
                    for (index = 0; index < subsections; index++)
                    {
                        int number = ((PdfReal)indexArray.Get(index << 1)).GetInt();
                        int count = ((PdfReal)indexArray.Get((index << 1) + 1)).GetInt();
                        // Each row is read field by field at position; with W [1 2 1], the bytes
                        // 01 01 F4 00 give type 1, offset 500 and generation 0. A type width of 0
                        // makes the type default to 1.
                        for (int i = 0; i < count; i++)
                        {
                            int type = ReadIntField(data, position, typeWidth, 1);
                            long offset = ReadLongField(data, position, offsetWidth, 0);
                            int generation = ReadIntField(data, position, generationWidth, 0);
                            // Type 0 adds a free entry with generation and offset 0, and type 1 a
                            // normal entry. Type 2 adds an object-stream member whose middle field
                            // is the stream number and whose last field is its index. Other types
                            // are skipped but still use up a number.
                            if (type == 0)
                            {
                                XRefTable.AddEntry(number, 0, 0, false, false);
                            }
                            else if (type == 1)
                            {
                                XRefTable.AddEntry(number, generation, offset, false, false);
                            }
                            else if (type == 2)
                            {
                                // a member of an object stream
                                XRefTable.SetEntry(number, 0, (int)offset, generation, false, false);
                                HasCompressedObjects = true;
                            }
                            number++;
                        }
                    }
                }
                else
                {
                    throw new EngineException(817, "Invalid W entry in a cross-reference stream.");
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as 817 with the cause's message appended.
                string message = "Invalid cross-reference stream: ";
                message += EngineException.GetErrorMessage(ex);
                throw new EngineException(ex, 817, message);
            }
            return carrier;
        }

        /// <summary>
        /// Get an unsigned numeric field in a cross-reference stream.
        /// </summary>
        private long ReadLongField(byte[] a, int[] b, int c, long d)
        {
            // Reads c bytes big-endian from a at b[0] and advances b[0]. A width of 0 reads
            // nothing and returns d; widths above 8 or below 0 throw 806, and too few remaining
            // bytes throw 817.
            if (a.Length - b[0] < c)
            {
                throw new EngineException(817, "Invalid cross-reference stream data.");
            }
            if (c > 8 || c < 0)
            {
                throw new EngineException(806, "Unsupported field size.");
            }
            if (c == 0) return d;

            long value = 0;
            for (; c > 0; c--)
            {
                value = (value << 8) | (a[b[0]] & 255);
                b[0]++;
            }
            return value;
        }

        /// <summary>
        /// Get an unsigned numeric field in a cross-reference stream; d is the default for an empty field.
        /// </summary>
        private int ReadIntField(byte[] a, int[] b, int c, int d)
        {
            // Works like ReadLongField but returns an int: widths 5 to 8 are read through
            // ReadLongField and rejected above Int32.MaxValue, and a width of 0 returns the
            // default d.
            if (a.Length - b[0] < c)
            {
                throw new EngineException(817, "Invalid cross-reference stream data.");
            }
            if (c > 4 && c <= 8)
            {
                long wide = ReadLongField(a, b, c, d);
                if (wide > Int32.MaxValue)
                {
                    throw new EngineException(806, "Unsupported field size.");
                }
                return (int)wide;
            }
            if (c > 4 || c < 0)
            {
                throw new EngineException(806, "Unsupported field size.");
            }
            if (c == 0) return d;

            int value = 0;
            for (; c > 0; c--)
            {
                value = (value << 8) | (a[b[0]] & 255);
                b[0]++;
            }
            return value;
        }

        /// <summary>
        /// Write the entries as a cross-reference stream (PDF 1.5).
        /// </summary>
        private int WriteXRefStream(ByteBuffer a, int b, System.Collections.Generic.IList<ListEntry> c, bool d)
        {
            // Builds a cross-reference stream that lists each entry in c as its own one-entry
            // subsection, plus one entry for the stream itself. It writes the stream as an object
            // into a and returns its object number; d leaves out the startxref lines.
            PdfStream stream = PdfStream.Create(this);
            PdfDictionary dictionary = PdfDictionary.Create(this);
            dictionary.SetParent(stream);
            stream.SetDictionary(dictionary);
            PdfArray indexArray = PdfArray.Create(this);
            indexArray.SetSeparator(' ');
            ByteBuffer savedLineEnding = new ByteBuffer();
            savedLineEnding.Assign(LineEnding);
            // LineEnding is emptied while the rows and Index numbers are produced, and is restored
            // before the stream's end padding is set.
            LineEnding = PdfConstants.EmptyBytes;
            int maxNumber = 0;
            int value;
            ByteBuffer data = new ByteBuffer();
            byte[] row = new byte[6];
            // Sorting c first makes Index list the object numbers in order.
            EntryList.SortByPrimary(c);
            foreach (ListEntry entry in c)
            {
                if (maxNumber < entry.GetFirst())
                {
                    maxNumber = entry.GetFirst();
                }

                PdfHelper.WriteIntegerObject(indexArray, entry.GetFirst());
                PdfHelper.WriteIntegerObject(indexArray, 1);
                // Rows are six bytes, matching W [1 4 1]: a type, a four-byte big-endian field and
                // one byte. Offset 70000 is written as 00 01 11 70.
                if (entry.IsInObjectStream())
                {
                    value = entry.GetPriority();
                    row[0] = 2;
                    row[1] = (byte)((value >> 24));
                    row[2] = (byte)((value >> 16) & 255);
                    row[3] = (byte)((value >> 8) & 255);
                    row[4] = (byte)(value & 255);
                    row[5] = (byte)(entry.GetDepth() & 255);
                }
                else
                {
                    value = (int)entry.GetOffset();
                    row[0] = 1;
                    row[1] = (byte)((value >> 24));
                    row[2] = (byte)((value >> 16) & 255);
                    row[3] = (byte)((value >> 8) & 255);
                    row[4] = (byte)(value & 255);
                    row[5] = 0;
                }
                data.Append(row);
            }
            LineEnding = savedLineEnding.ToArray();
            stream.SetEndPadding(LineEnding);
            // Trailer keys are copied into the stream dictionary, except the ones the stream sets
            // itself. Size only raises maxNumber, so the stream's number is at least the old Size.
            for (int i = 0; i < Trailer.GetCount(); i++)
            {
                string key = Trailer.GetKeyAt(i);
                if (key.Equals("Size"))
                {
                    PdfObject sizeValue = Trailer.GetObjectAt(i);
                    if (PdfObject.IsType(sizeValue, 11) &&
                            maxNumber < ((PdfReal)sizeValue).GetInt() - 1)
                    {
                        maxNumber = ((PdfReal)sizeValue).GetInt() - 1;
                    }
                }
                else if (!key.Equals("Index") && !key.Equals("W") &&
                        !key.Equals("Length") && !key.Equals("DecodeParms") &&
                        !key.Equals("Filter") && !key.Equals("Type"))
                {
                    PdfObject entryValue = Trailer.GetObjectAt(i);
                    dictionary.AddEntry(key, entryValue);
                }
            }

            // another entry, referencing this very stream.
            maxNumber++;
            // The stream's own entry uses maxNumber, which is now one above the larger of the
            // highest listed number and Size - 1. With Size 20 and entries up to 5, the stream
            // becomes object 20 and Size becomes 21.
            PdfHelper.WriteIntegerObject(indexArray, maxNumber);
            PdfHelper.WriteIntegerObject(indexArray, 1);

            // type, offset, generation
            row[0] = 1;
            // The stream's own row points at b, the position the stream is written at, in the same
            // six-byte layout.
            row[1] = (byte)((b >> 24));
            row[2] = (byte)((b >> 16) & 255);
            row[3] = (byte)((b >> 8) & 255);
            row[4] = (byte)(b & 255);
            row[5] = 0;
            data.Append(row);
            stream.SetData(data.ToArray());
            dictionary.AddEntry("Index", indexArray);
            PdfArray widths = PdfArray.Create(this);
            widths.SetSeparator(' ');
            LineEnding = new byte[0];
            PdfHelper.WriteIntegerObject(widths, 1);
            PdfHelper.WriteIntegerObject(widths, 4);
            PdfHelper.WriteIntegerObject(widths, 1);
            LineEnding = savedLineEnding.ToArray();
            dictionary.AddEntry("W", widths);
            dictionary.SetName("Type", "XRef", true);
            dictionary.SetInteger("Size", maxNumber + 1, true);
            dictionary.SetAutoRebuild(true);
            stream.NotifyChanged();
            // The object is written as "n 0 obj", the serialized stream and endobj. Unless d is
            // set, startxref with offset b and the end marker follow.
            a.AppendInt(maxNumber);
            a.AppendString(" 0 obj");
            a.Append(LineEnding);
            stream.Serialize(a);
            a.AppendString("endobj");
            a.Append(LineEnding);
            if (!d)
            {
                a.AppendString("startxref");
                a.Append(LineEnding);
                a.AppendInt(b);
                a.Append(LineEnding);
                a.AppendString("%%EOF");
                a.AppendString("\r\n");
            }
            return maxNumber;
        }

        /// <summary>
        /// Write a cross-reference table followed by the trailer.
        /// </summary>
        private void WriteXRefTable(ByteBuffer a, long b, System.Collections.Generic.IList<ListEntry> c, bool d, bool e)
        {
            // Writes "xref", the entries and the trailer into a. b is the offset this table will
            // have in the output, and becomes the startxref value unless e leaves those lines out.
            long startXRef = b;
            a.AppendString("xref");
            a.AppendString("\r\n");
            int lengthBefore = a.GetLength();

            // With d, one section starting at object 0 is written; otherwise each run of
            // consecutive object numbers becomes its own subsection.
            if (d)
            {
                // merge duplicate object numbers, keeping the highest generation
                EntryList.SortByPrimary(c);
                int j = 0;
                // Of duplicates such as 5 0 and 5 2, only 5 2 is kept. The list is shortened in
                // place, so c also changes for the caller.
                while ((j) < (c.Count - 1))
                {
                    ListEntry r = c[j];
                    ListEntry r2 = c[j + 1];
                    if (r.GetFirst() == r2.GetFirst())
                    {
                        if (r.GetSecond() < r2.GetSecond())
                        {
                            c.RemoveAt(j);
                        }
                        else
                        {
                            c.RemoveAt(j + 1);
                        }
                    }
                    else
                    {
                        j++;
                    }
                }
                WriteFullXRefSection(a, c);
                // A numeric XRefStm in the trailer is updated to the hybrid stream's start offset,
                // or removed when there is no such stream.
                PdfObject xrefStream = Trailer.GetValue("XRefStm");
                if (xrefStream != null && PdfObject.IsType(xrefStream, 11))
                {
                    if (HybridXRefStream != null)
                    {
                        // a hybrid file: keep pointing at the stream
                        ((PdfReal)xrefStream).SetInt((int)HybridXRefStream.StartOffset);
                    }
                    else
                    {
                        // there is no stream to update
                        Trailer.RemoveKey("XRefStm");
                    }
                }
            }
            else
            {
                // Runs end where the numbers stop rising by one: for 3, 4, 5, 9 the subsections
                // are "3 3", covering 3 to 5, and "9 1".
                EntryList.SortBySecondary(c);
                int j = 1;
                int i3 = 1;
                int prevObjNum = 0;
                while (j <= c.Count)
                {
                    ListEntry r = c[j - 1];

                    if (prevObjNum == 0)
                    {
                        i3 = j;
                        prevObjNum = r.GetFirst();
                    }
                    else
                    {
                        if (r.GetFirst() != (prevObjNum + 1))
                        {
                            // write the contiguous run and start a new one
                            prevObjNum = 0;
                            // j is not advanced here, so the entry that broke the run starts the
                            // next run.
                            WriteXRefSubsection(a, c, (i3 - 1), (j - 1) - 1);
                            continue;
                        }
                        else
                        {
                            prevObjNum += 1;
                        }
                    }
                    j++;
                }
                if (prevObjNum != 0)
                {
                    WriteXRefSubsection(a, c, (i3 - 1), (j - 1) - 1);
                }

            }
            // an empty table still gets a subsection header
            if (lengthBefore == a.GetLength())
            {
                a.AppendString("0 0\r\n");
            }

            a.AppendString("trailer");
            a.AppendString("\r\n");
            Trailer.WriteBody(a);
            if (!e)
            {
                a.AppendString("\r\n");
                a.AppendString("startxref");
                a.AppendString("\r\n");
                a.AppendLong(startXRef);
                a.AppendString("\r\n");
                a.AppendString("%%EOF");
            }
            a.AppendString("\r\n");
        }

        private void WriteFullXRefSection(ByteBuffer a, System.Collections.Generic.IList<ListEntry> b)
        {
            // Writes one subsection starting at 0; entry 0 and every missing number become free
            // entries. For entries 1, 2 and 5, the header is "0 6" and 3 and 4 are free. Entries
            // must be sorted and unique, which WriteXRefTable ensures before calling.
            int nextNumber = 1;
            int index = 0;
            int firstNumber = 0;
            ByteBuffer lines = new ByteBuffer();
            lines.AppendString("0000000000 65535 f\r\n");
            int lineCount = 1;
            PdfNumberFormatter formatter = new PdfNumberFormatter();
            while (index < b.Count)
            {
                ListEntry r = b[index];
                while (nextNumber < r.GetFirst())
                {
                    lines.AppendString("0000000000 65535 f\r\n");
                    nextNumber++;
                    lineCount += 1;
                }
                WriteXRefLine(lines, (int)r.GetOffset(), r.GetSecond(), 'n', formatter);
                nextNumber++;
                lineCount += 1;
                index++;
            }
            a.AppendInt(firstNumber);
            a.AppendChar(' ');
            a.AppendInt(lineCount);
            a.AppendString("\r\n");
            a.Append(lines.ToArray());
        }

        /// <summary>
        /// Writes one 20-byte classic entry: a 10-digit offset, a 5-digit generation, the type
        /// letter and CR LF, as in "0000001234 00000 n".
        /// </summary>
        private void WriteXRefLine(ByteBuffer a, int b, int c, char d, PdfNumberFormatter e)
        {
            e.Clear();
            e.PadLeft(b, 10, '0');
            a.AppendString(e.GetText());
            a.AppendChar(' ');
            e.Clear();
            e.PadLeft(c, 5, '0');
            a.AppendString(e.GetText());
            a.AppendChar(' ');
            a.AppendChar(d);
            a.AppendString("\r\n");
        }

        /// <summary>
        /// Writes entries c to d of b as one subsection. A run starting at object 1 is widened to
        /// include the free entry for 0, and offsets of 0 are written as free entries.
        /// </summary>
        private void WriteXRefSubsection(ByteBuffer a, System.Collections.Generic.IList<ListEntry> b, int c, int d)
        {
            ListEntry r = b[c];

            PdfNumberFormatter formatter = new PdfNumberFormatter();
            int first = r.GetFirst();
            int count = d - c + 1;
            if (first == 1)
            {
                // include the zero entry
                first = 0;
                count++;
            }

            a.AppendInt(first);
            a.AppendChar(' ');
            a.AppendInt(count);
            a.Append(PdfConstants.LineBreak);

            if (first == 0)
            {
                a.AppendString("0000000000 65535 f\r\n");
            }
            for (int e = c; e <= d; e++)
            {
                r = b[e];
                if (r.GetOffset() == 0)
                {
                    WriteXRefLine(a, 0, r.GetSecond(), 'f', formatter);
                }
                else
                {
                    WriteXRefLine(a, (int)r.GetOffset(), r.GetSecond(), 'n', formatter);
                }
            }
        }

        /// <summary>
        /// Always returns true, so the interruption checks that call it never throw.
        /// </summary>
        private bool ReportProgress(int a)
        {
            return true;
        }

        /// <summary>
        /// Accepts truncated forms of the end-of-file marker; callers compare with the full "%%EOF"
        /// separately.
        /// </summary>
        public static bool IsEofMarker(ByteBuffer a)
        {
            return (a.EqualsString("%%EOFEO") || a.EqualsString("%%EO") || a.EqualsString("%%"));
        }

        /// <summary>
        /// Reads until a '&gt;' or the end of data, leaving the '&gt;' as the current byte. b turns
        /// on storing into d, and c limits the stored bytes to hex digits.
        /// </summary>
        private void ReadHexChars(ByteStreamReader a, bool b, bool c, ByteBuffer d)
        {
            while (!a.IsEof())
            {
                bool accept = PdfHelper.IsNotClosingAngle(a.CurrentByte);
                if (!accept)
                {
                    break;
                }
                if (b)
                {
                    if (c)
                    {
                        accept = PdfHelper.IsHexDigitCode(a.CurrentByte);
                    }
                    if (accept)
                    {
                        d.AppendByte((byte)(a.CurrentByte & 255));
                    }
                }
                a.ReadNext();
            }
        }

        /// <summary>
        /// Reads until a line break, which stays current; b and c control storing in the same way
        /// as in ReadHexChars.
        /// </summary>
        private void ReadToLineEnd(ByteStreamReader a, bool b, bool c, ByteBuffer d)
        {
            while (!a.IsEof())
            {
                bool accept = PdfHelper.IsNotLineBreak(a.CurrentByte);
                if (!accept)
                {
                    break;
                }
                if (b)
                {
                    if (c)
                    {
                        accept = PdfHelper.IsHexDigitCode(a.CurrentByte);
                    }
                    if (accept)
                    {
                        d.AppendByte((byte)(a.CurrentByte & 255));
                    }
                }
                a.ReadNext();
            }
        }

        private void ReadSeparators(ByteStreamReader a, bool b, bool c, ByteBuffer d)
        {
            ReadChars(a, b, true, true, c, d);
        }

        private void ReadWhitespace(ByteStreamReader a, bool b, bool c, ByteBuffer d)
        {
            ReadChars(a, b, true, false, c, d);
        }

        private void ReadToken(ByteStreamReader a, bool b, bool c, ByteBuffer d)
        {
            ReadChars(a, b, false, false, c, d);
        }

        /// <summary>
        /// Consumes a run of bytes of one class: whitespace or delimiters when c and d are both
        /// set, whitespace when only c is set, regular characters when neither is. They are stored
        /// in o when b is set, limited to hex digits when e is also set. The first byte outside the
        /// run stays current.
        /// </summary>
        private void ReadChars(ByteStreamReader a, bool b, bool c, bool d, bool e, ByteBuffer o)
        {
            while (!a.IsEof())
            {
                bool accept = false;
                if (d & c)
                {
                    accept = PdfHelper.IsWhiteOrDelimiter(a.CurrentByte);
                }
                else if (c)
                {
                    accept = PdfHelper.IsWhiteSpaceCode(a.CurrentByte);
                }
                else if (!d && !c)
                {
                    accept = PdfHelper.IsRegularCharCode(a.CurrentByte);
                }
                if (!accept)
                {
                    break;
                }
                if (b)
                {
                    if (e)
                    {
                        accept = PdfHelper.IsHexDigitCode(a.CurrentByte);
                    }
                    if (accept)
                    {
                        o.AppendByte((byte)(a.CurrentByte & 255));
                    }
                }
                a.ReadNext();
            }
        }

        private void ReadLiteralString(ByteStreamReader a, PdfDocument b, ByteBuffer c)
        {
            // Reads a string in parentheses, outer parentheses included, into c. depth counts
            // unescaped parentheses and a backslash escapes the next byte, so "(a\)b)" closes only
            // at its final parenthesis.
            int depth = 0;
            long lineOffset = a.GetStreamOffset();
            bool broken = false;
            bool retrying = false;
            bool notEscaped;
            bool closed;
            ByteBuffer skipped = new ByteBuffer();
            ByteBuffer text = new ByteBuffer();
            for (; ; )
            {
                notEscaped = true;
                closed = false;
                while (!a.IsEof() && !closed)
                {
                    if (notEscaped)
                    {
                        if (a.CurrentByte == '\\')
                        {
                            notEscaped = false;
                        }
                        else if (a.CurrentByte == '(')
                        {
                            depth++;
                        }
                        else if (a.CurrentByte == ')')
                        {
                            if (depth > 1)
                            {
                                depth--;
                            }
                            else
                            {
                                depth--;
                                closed = true;
                            }
                        }
                    }
                    else
                    {
                        notEscaped = true;
                    }
                    // In retry mode each line break is a candidate end. If the text after it
                    // parses as an object, the string is cut at the break and closed by appending
                    // one ')' for each open level.
                    if (retrying)
                    {
                        if (a.CurrentByte == '\n' || a.CurrentByte == '\r')
                        {
                            lineOffset = a.GetStreamOffset();
                            ReadWhitespace(a, false, false, skipped);
                            broken = false;
                            if (!a.IsEof())
                            {
                                a.Rewind(a.GetStreamOffset() - 1);
                                try
                                {
                                    if (b.ParseObject(a) == null)
                                    {
                                        broken = true;
                                    }
                                }
                                catch (EngineException)
                                {
                                    broken = true;
                                }
                            }
                            a.Rewind(lineOffset - 1);
                            a.ReadNext();
                            if (!broken)
                            {
                                // the next line holds an object: close the string here
                                closed = true;
                                while (depth > 0)
                                {
                                    text.AppendChar(')');
                                    depth--;
                                }
                                break;
                            }
                        }
                    }

                    text.AppendChar((char)(a.CurrentByte & 255));
                    a.ReadNext();
                }
                // A string that closes at depth 0 is accepted unless its text contains ">>"
                // followed later by "endobj". That case, and a string that never closes, is read
                // again from lineOffset in retry mode.
                if (retrying)
                    break;
                // check for string breaking
                if (depth == 0)
                {
                    // check for end of dict
                    int end = text.IndexOf(">>");
                    if (end < 0 || text.IndexOf("endobj", end) < 0)
                    {
                        break;
                    }
                }
                // read the string again, line by line
                a.Rewind(lineOffset - 1);
                a.ReadNext();
                text.Clear();
                depth = 0;
                retrying = true;
            }

            // A string that never closes, ends inside an escape or still has open levels throws
            // 0x3EC.
            if (!closed || !notEscaped || (depth > 0))
            {
                throw new EngineException(0x3EC, "Illegal string.");
            }
            c.Assign(text.ToArray());
        }

        /// <summary>
        /// Stores the whitespace after '[' as value bytes and parses items up to the closing value.
        /// It then steps past that value and stores the whitespace after it as the prefix.
        /// </summary>
        private void ReadArrayBody(PdfDocument a, ByteStreamReader b, byte[] c, PdfArray d)
        {
            d.SetValueBytes(c);
            a.ParseContainerBody(b, false, d);
            b.ReadNext();
            if (!b.IsEof())
            {
                ByteBuffer whitespace = new ByteBuffer();
                ReadWhitespace(b, true, false, whitespace);
                d.SetPrefix(whitespace.ToArray());
            }
            d.SetFormatted(true);
        }

        /// <summary>
        /// Stores the whitespace after "&lt;&lt;" as value bytes and parses entries up to the
        /// closing value. It then steps past that value and replaces the prefix with the whitespace
        /// after it.
        /// </summary>
        private void ReadDictionaryBody(PdfDocument a, ByteStreamReader b, byte[] c, PdfDictionary d)
        {
            d.SetValueBytes(c);
            a.ParseContainerBody(b, true, d);
            b.ReadNext();
            if (!b.IsEof())
            {
                d.ClearPrefix();
                ByteBuffer whitespace = new ByteBuffer();
                ReadWhitespace(b, true, false, whitespace);
                d.SetPrefix(whitespace.ToArray());
            }
            d.SetAutoRebuild(true);
        }

        /// <summary>
        /// Captures the raw text of an xref table or trailer section into d's bytes, and parses the
        /// trailer dictionary into d. With c, the subsection headers and entry lines are read
        /// first.
        /// </summary>
        private void ReadTrailerSection(PdfDocument a, ByteStreamReader b, bool c, PdfStreamCarrier d)
        {
            ByteBuffer text = new ByteBuffer();
            ByteBuffer token = new ByteBuffer();
            if (c)
            {
                text.AppendString("xref");
                ReadWhitespace(b, true, false, text);
                while (true)
                {
                    token.Clear();
                    ReadToken(b, true, false, token);
                    // Subsection headers are read until a token is not an integer. Each header's
                    // count gives the number of entry lines that follow, each taken as one line
                    // plus the whitespace after it.
                    if (PdfHelper.ReadIntOrDefault(token, -1) == -1)
                    {
                        break;
                    }
                    text.Append(token.ToArray());
                    ReadWhitespace(b, true, false, text);
                    token.Clear();
                    ReadToken(b, true, false, token);
                    text.Append(token.ToArray());
                    ReadWhitespace(b, true, false, text);
                    int count = PdfHelper.ReadIntOrDefault(token, -1);
                    if (count < 0)
                    {
                        throw new EngineException(0x3F0, "Invalid reference table.");
                    }
                    while (count > 0)
                    {
                        ReadToLineEnd(b, true, false, text);
                        ReadWhitespace(b, true, false, text);
                        count--;
                    }
                }
                PdfHelper.FinishWriting(token);
                // The token that ended the headers must be "trailer", or 0x3F0 is thrown.
                if (!token.EqualsString("trailer"))
                {
                    throw new EngineException(0x3F0, "Invalid reference table.");
                }
                text.Append(token.ToArray());
            }
            else
            {
                text.AppendString("trailer");
            }
            ReadWhitespace(b, true, false, text);
            b.Rewind(b.GetStreamOffset() - 1);
            PdfObject dictionary = a.ParseObject(b);
            if (!PdfObject.IsType(dictionary, 4))
            {
                throw new EngineException(0x3F0, "Invalid reference table.");
            }
            b.ReadNext();
            dictionary.WriteBody(text);
            dictionary.WriteSuffix(text);
            ReadWhitespace(b, true, false, text);
            // Everything after the dictionary is skipped up to "startxref", which is appended to
            // the text together with its offset line.
            do
            {
                ReadSeparators(b, false, false, token);
                token.Clear();
                ReadToken(b, true, false, token);
                PdfHelper.FinishWriting(token);
            } while (!b.IsEof() && !token.EqualsString("startxref"));
            text.Append(token.ToArray());
            ReadWhitespace(b, true, false, text);
            ReadToLineEnd(b, true, false, text);
            ReadWhitespace(b, true, false, text);
            long markerOffset = b.GetStreamOffset();
            token.Clear();
            ReadToLineEnd(b, true, false, token);
            // A truncated marker is written out as "%%EOF". For "%%EOF" with text right after it,
            // the reader moves to the byte after the five marker characters so that text is parsed
            // next.
            if (IsEofMarker(token))
            {
                text.AppendString("%%EOF");
                text.Append(PdfConstants.LineBreak);
            }
            else if ((token.GetLength() > 5) && token.StartsWith("%%EOF"))
            {
                // "%%EOF" followed by other text
                b.Rewind(markerOffset + 5);
                text.AppendString("%%EOF");
                text.Append(PdfConstants.LineBreak);
            }
            else
            {
                text.Append(token.ToArray());
                ReadWhitespace(b, true, false, text);
            }
            d.SetDictionary((PdfDictionary)dictionary);
            d.SetBytes(text.ToArray());
        }

        private void ReadStreamBody(PdfDocument a, ByteStreamReader b, PdfDictionary c, PdfStream d)
        {
            // Spaces after "stream" are skipped; then one optional CR and one optional LF are
            // recorded as the break before the data.
            b.CheckNotEof();
            while (!b.IsEof() && b.CurrentByte == ' ')
            {
                b.ReadNext();
            }
            b.CheckNotEof();
            ByteBuffer whitespace = new ByteBuffer();
            byte[] lineEnding = a.GetLineEnding();

            if (b.CurrentByte == '\r')
            {
                whitespace.AppendChar((char)b.CurrentByte);
                b.ReadNext();
            }
            b.CheckNotEof();
            if (b.CurrentByte == '\n')
            {
                whitespace.AppendChar((char)b.CurrentByte);
                b.ReadNext();
            }

            PdfObject lengthValue = c.GetValue("Length");
            bool noLength = false;
            // An indirect Length is read through LoadIndirectObject, which restores the reader's
            // position. A Length that is missing or cannot be loaded sets the data length to 0 and
            // leads to a search for the end keyword.
            if (PdfObject.IsType(lengthValue, 12))
            {
                // the length is stored in another object
                PdfReference lengthReference = (PdfReference)lengthValue;
                PdfIndirectObject lengthObject = a.LoadIndirectObject(b, lengthReference.GetObjectNumber(), lengthReference.GetGeneration());
                if (lengthObject != null)
                {
                    lengthValue = lengthObject.GetValue();
                }
                else
                {
                    noLength = true;
                }
            }
            else if (lengthValue == null)
            {
                noLength = true;
            }
            // A Length that is present but not a number throws 0x3EB.
            if (!PdfObject.IsType(lengthValue, 11) || !((PdfReal)lengthValue).IsNumeric())
            {
                if (!noLength)
                {
                    throw new EngineException(0x3EB, "Illegal stream dictionary.");
                }
            }

            ByteBuffer over = new ByteBuffer();
            ByteBuffer ore = new ByteBuffer();
            over.AppendString("stream");
            over.Append(whitespace.ToArray());
            d.SetBytes(over.ToArray());
            d.SetRaw(false);

            if (noLength)
            {
                d.SetSourceLength(0);
            }
            else
            {
                d.SetSourceLength(((PdfReal)lengthValue).GetInt());
            }
            // SourceOffset is the offset of the first data byte, which is the current byte here.
            d.SetSourceOffset(b.GetStreamOffset() - 1);
            // When the declared data ends inside the source, the reader jumps to that point and
            // reads the end padding and the next token, which should be "endstream". Missing
            // padding is recorded as LineEnding.
            if (b.GetStreamOffset() + d.GetSourceLength() < b.GetPosition())
            {
                b.Rewind(d.GetSourceOffset() + d.GetSourceLength());
                over.Clear();
                b.ReadNext();
                d.SetValueBytes(whitespace.ToArray());
                whitespace.Clear();
                ReadWhitespace(b, true, false, whitespace);
                if (whitespace.GetLength() == 0)
                {
                    whitespace.Assign(lineEnding);
                }
                d.SetEndPadding(whitespace.ToArray());
                over.Append(whitespace.ToArray());
                ore.Clear();
                ReadToken(b, true, false, ore);
                PdfHelper.FinishWriting(ore);
            }
            else
            {
                // reached EOF
                over.Clear();
                noLength = true;
                d.SetSourceLength(0);
            }
            // A wrong Length is corrected by searching: first near the declared length, then from
            // the data start. A Length of 100 on 95 data bytes followed by CR LF and the keyword
            // gives 95. Only when "endobj" came next and no match is found is the stream kept with
            // an assumed "endstream" tail.
            if (!ore.EqualsString("endstream"))
            {
                // The Length value is wrong: search for "endstream" to fix it
                long length = -1;
                if (ore.EqualsString("endobj"))
                {
                    if (!noLength)
                    {
                        length = FindEndStream(b, d.GetSourceOffset(), d.GetSourceLength() - 1000, d.GetSourceLength());
                    }
                    if (length < 0)
                    {
                        length = FindEndStream(b, d.GetSourceOffset(), 0, d.GetSourceLength());
                    }
                }
                else
                {
                    if (!noLength)
                    {
                        length = FindEndStream(b, d.GetSourceOffset(), d.GetSourceLength() - 1000, d.GetSourceLength() + 1000);
                    }
                    if (length < 0)
                    {
                        length = FindEndStream(b, d.GetSourceOffset(), 0, b.GetPosition() - d.GetSourceOffset() - 10);
                    }
                    if (length < 0)
                    {
                        throw new EngineException(0x3F1, "Invalid stream data.");
                    }
                }
                // The corrected length is checked by reading the padding and the token again; a
                // mismatch throws 0x3F1.
                if (length >= 0)
                {
                    d.SetSourceLength(length);
                    b.Rewind(d.GetSourceOffset() + d.GetSourceLength());
                    over.Clear();
                    ore.Clear();
                    whitespace.Clear();
                    b.ReadNext();
                    ReadWhitespace(b, true, false, whitespace);
                    if (whitespace.GetLength() == 0)
                    {
                        whitespace.Assign(lineEnding);
                    }
                    d.SetEndPadding(whitespace.ToArray());
                    over.Append(whitespace.ToArray());
                    ReadToken(b, true, false, ore);
                    PdfHelper.FinishWriting(ore);
                    if (!ore.EqualsString("endstream"))
                    {
                        throw new EngineException(0x3F1, "Invalid stream data.");
                    }
                }
                else
                {
                    b.Rewind(d.GetSourceOffset() + d.GetSourceLength());
                    over.Clear();
                    b.ReadNext();
                    d.SetValueBytes(lineEnding);
                    d.SetEndPadding(lineEnding);
                    over.Append(lineEnding);
                    ore.AssignString("endstream");
                }
            }
            // The padding and end keyword are stored as the stream's tail, and the whitespace
            // after them becomes its prefix.
            over.Append(ore.ToArray());

            d.SetTailBytes(over.ToArray());
            whitespace.Clear();
            ReadWhitespace(b, true, false, whitespace);
            d.SetPrefix(whitespace.ToArray());
            d.SetDictionary(c);
            c.Parent = d;
            d.SetSource(b);
        }

        private void CheckByteOrderMark(ByteStreamReader a, int b)
        {
            // Accepts EF BB BF, FE FF or FF FE beginning with b, leaving the last byte of the mark
            // consumed; any other sequence throws 1010.
            switch (b)
            {
                case 0xEF: // EF BB BF - UTF-8
                    a.ReadNext();
                    if (!a.IsEof() && a.GetLastByte() == 187)
                    {
                        a.ReadNext();
                        if (!a.IsEof() && a.GetLastByte() == 191)
                        {
                            return;
                        }
                    }
                    break;
                case 0xFE: // FE FF - UTF-16BE
                    a.ReadNext();
                    if (!a.IsEof() && a.CurrentByte == 255)
                    {
                        return;
                    }
                    break;
                case 0xFF: // FF FE - UTF-16LE
                    a.ReadNext();
                    if (!a.IsEof() && a.CurrentByte == 254)
                    {
                        return;
                    }
                    break;
            }
            // anything else is unexpected.
            throw new EngineException(1010, "Unexpected character.");
        }

        /// <summary>
        /// Searches for "endstream" followed by "endobj" and returns the stream data length, or -1.
        /// </summary>
        private long FindEndStream(ByteStreamReader a, long b, long c, long d)
        {
            // Scans from offset b + c for at most d - c bytes for the keyword, and returns the
            // data length before it. A negative d, or a range past the end, is cut to the end of
            // the data; -1 means no match.
            byte[] keyword = { 0x65, 0x6E, 0x64, 0x73, 0x74, 0x72, 0x65, 0x61, 0x6D };
            int keywordLength = keyword.Length;
            ByteBuffer token = new ByteBuffer();
            if (c < 0)
            {
                c = 0;
            }
            if (d < 0 || (b + d) > a.GetPosition())
            {
                d = a.GetPosition() - b;
            }
            a.Rewind(b + c);
            int matched = 0;
            for (int i = 0; i <= d - c; i++)
            {
                a.ReadNext();
                if (a.IsEof())
                {
                    break;
                }
                // A mismatch restarts the match, and the same byte may then begin a new one.
                if (matched > 0 && a.CurrentByte != keyword[matched])
                {
                    matched = 0;
                }
                if (a.CurrentByte == keyword[matched])
                {
                    matched++;
                    if (matched == keywordLength)
                    {
                        // "endstream" was found: calculate the length
                        long length = a.GetStreamOffset() - b - matched;
                        long afterKeyword = a.GetStreamOffset();
                        a.Rewind(afterKeyword - keywordLength - 1);
                        a.ReadNext();
                        if (!a.IsEof() && a.GetLastByte() == 10)
                        {
                            // drop the EOL before the keyword
                            length--;
                            a.Rewind(afterKeyword - keywordLength - 2);
                            a.ReadNext();
                            if (!a.IsEof() && a.GetLastByte() == 13)
                            {
                                length--;
                            }
                        }
                        if (length < 0)
                            length = 0;
                        a.Rewind(afterKeyword);
                        a.ReadNext();
                        if (a.IsEof())
                        {
                            break;
                        }
                        // Whitespace after the keyword is skipped before the following token is
                        // read and compared.
                        ReadWhitespace(a, false, false, token);
                        token.Clear();
                        ReadToken(a, true, false, token);
                        if (token.EqualsString("endobj"))
                        {
                            return length;
                        }
                        // not followed by "endobj": continue seeking
                        matched = 0;
                    }
                }
            }

            return -1;
        }
    }
}
