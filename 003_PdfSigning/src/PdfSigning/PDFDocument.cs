/*
 * Reads PDF syntax from a LineReader into typed PdfObject instances and holds the document-wide
 * state that parsing changes: the cross-reference table, the trailer, the Modified and XrefRebuilt
 * flags and the ObjectStore. ParseObject reads one token or object and attaches the whitespace
 * that follows it. ParseObjects builds dictionaries and arrays from repeated ParseObject calls,
 * pairing loose numbers with the R and obj keywords. ReadIndirectObject jumps to an Xref offset to
 * read one numbered object, and on certain error codes it first rebuilds the table once by
 * scanning the whole file for "number number obj" patterns. The parsing methods have Async twins
 * that follow largely the same steps and await only their recursive parse calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel.Design;
using System.Collections;
using System.Linq;

namespace PdfSigning {
internal partial class PdfDocument : DocumentBase {
    // Data members
    public LineReader Source = null;
    /// <summary>
    /// Raised whenever parsing had to normalise the input: a possible byte order mark, a replaced
    /// separator after "obj", a misspelt or repaired endobj, a version change or a rebuilt Xref
    /// table. It tells callers that bytes written back may differ from those read.
    /// </summary>
    public bool Modified = false;
    /// <summary>
    /// While true, ReadIndirectObject returns null for entries stored in object streams instead of
    /// calling ResolveObjectInStream.
    /// </summary>
    public bool IsRecovering = false;
    /// <summary>
    /// Set only when RebuildXrefTable runs to its end. ReadIndirectObject attempts a rebuild only
    /// while this is false, so a lookup that fails again after a finished rebuild rethrows instead
    /// of rebuilding again.
    /// </summary>
    public bool XrefRebuilt = false;
    /// <summary>
    /// Set by RebuildXrefTable when its scan reaches the startxref keyword right after an indirect
    /// object or a type 3 object.
    /// </summary>
    public bool StartXrefFound = false;
    public bool IsValidated = false;
    public bool IsFinalized = false;
    /// <summary>
    /// DecryptObject and DecryptObjectAsync throw error 891 while this is null; HasCryptoHandler
    /// reports whether it is set.
    /// </summary>
    public IPdfSaver CryptoHandler = null;
    /// <summary>
    /// Assigned by RebuildXrefTable to the object it re-reads just before the startxref keyword.
    /// </summary>
    public PdfObject LastObject = null;
    /// <summary>
    /// An empty string means no version is known, and GetVersionNumber then returns 0.
    /// </summary>
    public string VersionString = "";
    /// <summary>
    /// Starts as SecurityProviderBase.LineFeedBytes and Reset restores that value. GetNewLineBytes
    /// returns it. ParseObject uses it as the separator after "obj" when the whitespace found there
    /// is empty or does not begin with CR or LF.
    /// </summary>
    public byte[] DecryptionKey = SecurityProviderBase.LineFeedBytes;
    /// <summary>
    /// RegisterIndirect adds one Tile per call. RebuildXrefTable clears the store and calls
    /// RepairDocument when it is not empty.
    /// </summary>
    public RootObjectList ObjectStore = null;
    /// <summary>
    /// GetEncryptDictionary dereferences this without a null check, so it must be set before
    /// encryption is queried. RebuildXrefTable fills it from a Marker only while it is still null.
    /// </summary>
    public ConfigNode Trailer = null;
    public int ReadDepth = 0;
    /// <summary>
    /// Looked up by object number and generation in GetXrefEntry and ReadIndirectObject.
    /// RebuildXrefTable fills it with InsertSorted from the offsets found by scanning.
    /// </summary>
    public XrefTable Xref = new XrefTable();
    /// <summary>
    /// AddIndirectObject appends here. RebuildXrefTable examines only the entries appended after
    /// its scan began, looking for XRef streams.
    /// </summary>
    public System.Collections.Generic.IList<PdfObject> IndirectObjects = new System.Collections.Generic.List<PdfObject>();
    public System.Collections.Generic.IList<XrefEntry> XrefEntries = new System.Collections.Generic.List<XrefEntry>();
    public int Revision = 0;
    /// <summary>
    /// Ties the store to this document and gives it the same starting separator bytes as
    /// DecryptionKey before clearing its encoded data. A full Reset repeats the last two of these
    /// steps.
    /// </summary>
    public PdfDocument () {
        ObjectStore = new RootObjectList();
        ObjectStore.SetSource (this);
        ObjectStore.SetPrefix (SecurityProviderBase.LineFeedBytes);
        ObjectStore.ClearEncodedData ();
    }

    /// <summary>
    /// Returns parsing state to its starting values. Source and IndirectObjects are left as they
    /// are. With full set, the store is also re-pointed at this document and its encoded data
    /// cleared, as in the constructor; ClearState itself does nothing.
    /// </summary>
    public void Reset (bool full) {
        ObjectStore.Clear ();
        Trailer = null;
        ((System.Collections.Generic.ICollection<XrefEntry>) XrefEntries).Clear (  );
        ResetXref ();
        Revision = 0;
        Modified = false;
        XrefRebuilt = false;
        StartXrefFound = false;
        LastObject = null;
        DecryptionKey = SecurityProviderBase.LineFeedBytes;
        IsValidated = false;
        IsRecovering = false;
        IsFinalized = false;
        ReadDepth = 0;
        VersionString = "";
        CryptoHandler = null;
        if (full) {
            ClearState ();
            ObjectStore.source = this;
            ObjectStore.ClearEncodedData ();
        }
    }

    private void ClearState () {
        // Nothing to do
    }

    public bool HasCryptoHandler () {
        return (CryptoHandler != null);
    }

    public void SetCryptoHandler (IPdfSaver handler) {
        CryptoHandler = handler;
    }

    /// <summary>
    /// Modified is raised only when the string actually changes, so setting the current version
    /// again leaves the flag as it was.
    /// </summary>
    public void SetVersion (string version) {
        if (!VersionString.Equals (version)) {
            VersionString = version;
            Modified = true;
        }
    }

    /// <summary>
    /// Only ever raises the version. number must use the scale of GetVersionNumber, e.g. 170 for
    /// "1.7", so UpdateVersion(160, "1.6") on a "1.7" document changes nothing while
    /// UpdateVersion(200, "2.0") does.
    /// </summary>
    public void UpdateVersion (int number, string version) {
        if (number > GetVersionNumber ()) {
            SetVersion (version);
        }
    }

    /// <summary>
    /// Encodes the version as major times 100 plus minor, where a one-digit minor counts as tenths
    /// and is multiplied by 10. This makes "1.7" and "1.12" comparable as plain integers: 170 and
    /// 112.
    /// </summary>
    public int GetVersionNumber () {
        int result = 0;
        if (VersionString.Length > 0) {
            // An ordinal search, so the result does not depend on the current culture.
            int dot = VersionString.IndexOf (".", StringComparison.Ordinal);
            if (dot < 0) {
                // No dot: the whole string is the major part, e.g. "2" gives 2 * 100 = 200.
                result = StringUtil.ParseInt (VersionString)*100;
            }
            else {
                // 0.1 should give return value of 10
                TextBuilder text = new TextBuilder();
                // A trailing dot leaves the minor part at 0, so "1." gives 0 + 100 = 100.
                if (dot < VersionString.Length-1) { // make sure '.' is not the last character
                    text.SetText (StringUtil.SubstringFrom (VersionString, dot + 1));
                    result = text.ToInt ();
                }
                // Single-digit minors are scaled to tenths: "7" becomes 70 and "0.1" becomes 10. A
                // two-digit minor such as "12" stays 12.
                if (result < 10) {
                    result = result * 10;
                }
                // The text before the dot is read as the major part and added times 100. For "1.7"
                // that is 70 + 1 * 100 = 170.
                text.SetSubstring (VersionString, dot);
                result = result + (text.ToInt () * 100);
            }
        }
        return result;
    }

    /// <summary>
    /// The null check comes first, so a document without a handler fails with code 891 before the
    /// stream is touched. Otherwise the stream is passed to the handler's SaveTo.
    /// </summary>
    public void DecryptObject (PdfStream2 stream) {
        if (CryptoHandler == null) {
            // No decryption or encryption information: cannot be correct
            throw new PdfException (891, "Cannot decrypt PDF: Crypto handler is null.");
        }
        CryptoHandler.SaveTo (stream);
    }

    /// <summary>
    /// Contains no await, so it runs to completion synchronously and behaves exactly like
    /// DecryptObject.
    /// </summary>
    public async Task DecryptObjectAsync (PdfStream2 stream) {
        if (CryptoHandler == null) {
            // No decryption or encryption information: cannot be correct
            throw new PdfException (891, "Cannot decrypt PDF: Crypto handler is null.");
        }
        CryptoHandler.SaveTo (stream);
    }

    /// <summary>
    /// True only when the trailer's Encrypt entry resolves to a dictionary. Any other kind of value
    /// counts as not encrypted. Trailer must already be set.
    /// </summary>
    public bool IsEncrypted () {
        return (GetEncryptDictionary () != null);
    }

    /// <summary>
    /// Contains no await; it gives the same result as IsEncrypted synchronously.
    /// </summary>
    public async Task<bool> CheckEncryptionAsync () {
        return (GetEncryptDictionary () != null);
    }
    
    /// <summary>
    /// Resolves the trailer's Encrypt entry, passing true as the second argument of ResolveValue,
    /// and keeps the result only if it is type 4. That is the same code ParseObject requires of a
    /// stream dictionary, and the cast to ConfigNode depends on it. A missing entry and a value of
    /// any other type both give null.
    /// </summary>
    public ConfigNode GetEncryptDictionary () {
        PdfObject encrypt = (PdfObject)Trailer.ResolveValue ("Encrypt", true);
        if (encrypt != null) {
            if (PdfObject.IsType (encrypt, 4)) {
                return (ConfigNode)encrypt;
            } else {
                // If encrypt is not a dictionary, then we have a reference to a dictionary
                return null;
            }
        } else {
            return null;
        }
    }

    /// <summary>
    /// Same rules as GetEncryptDictionary, but awaits ResolveValueAsync on the trailer.
    /// </summary>
    public async Task<ConfigNode> GetEncryptDictionaryAsync () {
        PdfObject encrypt = (PdfObject)(await Trailer.ResolveValueAsync ("Encrypt", true));
        if (encrypt != null) {
            if (PdfObject.IsType (encrypt, 4)) {
                return (ConfigNode)encrypt;
            } else {
                // If encrypt is not a dictionary, then we have a reference to a dictionary
                return null;
            }
        } else {
            return null;
        }
    }

    /// <summary>
    /// Returns the DecryptionKey array itself, so a caller that writes into it changes the
    /// separator ParseObject uses afterwards.
    /// </summary>
    public byte[] GetNewLineBytes () {
        return DecryptionKey;
    }

    public void SetSource (LineReader reader) {
        Source = reader;
    }

    public LineReader GetSource () {
        return Source;
    }

    /// <summary>
    /// Gives null when the table has no entry for this number and generation pair. Unlike
    /// ReadIndirectObject, it never triggers a rebuild.
    /// </summary>
    public XrefEntry GetXrefEntry (int objectNumber, int generation) {
        int index = Xref.FindIndex (objectNumber, generation);
        if (index < 0) {
            return null;
        } else {
            return Xref.GetEntry (index);
        }
    }

    public async Task ParseAllAsync () {
        return;
    }

    public async Task ProcessChunkAsync (StreamAdapter adapter) {
        this.RegisterIndirect(adapter._l2d());
    }

    /// <summary>
    /// Creates a Tile at the stream's object number and generation, links it to the stream and
    /// prepares it for writing before adding it to ObjectStore. This method does not check for an
    /// existing entry, so each call adds one more Tile.
    /// </summary>
    public void RegisterIndirect (PdfStream4 stream) {
        Tile reference = Tile.CreateTile (this);
        reference.SetPosition (stream.ObjectNumber, stream.GenerationNumber);
        reference.SetLink (stream);
        reference.PrepareWrite ();
        ObjectStore.Add (reference);
    }

    /// <summary>
    /// Contains no await; it registers the stream synchronously through RegisterIndirect.
    /// </summary>
    public async Task RegisterIndirectAsync (PdfStream4 stream) {
        this.RegisterIndirect(stream);
    }
    
    /// <summary>
    /// A linear scan over every Xref entry. An empty table gives 0.
    /// </summary>
    public int GetMaxObjectNumber () {
        int max = 0;
        int count = Xref.GetCount ();
        for (int i = 0; i < count; i++) {
            XrefEntry tmp = Xref.GetEntry (i);
            if (tmp.GetObjectNumber () > max) {
                max = tmp.GetObjectNumber ();
            }
        }
        return max;
    }

    /// <summary>
    /// A non-negative index from PdfUtil._gud raises an InvalidOperationException built from that
    /// index. Otherwise the value returned by ResetXref is passed back.
    /// </summary>
    public async Task<int> GetIndirectNumberAsync (PdfObject target) {
        int index = PdfUtil._gud (target);
        if (index >= 0) {
            InvalidOperationException error = new InvalidOperationException (_7a.FormatString (SecurityProviderBase._oJe._FbB (_216._AYc._pse), index.ToString()));
            throw SecurityProviderBase._FFF (error);
        }
        return ResetXref ();
    }

    public bool IsStartXrefFound () {
        return StartXrefFound;
    }

    /// <summary>
    /// Indexing with the count taken before the Add returns the item just appended. With three
    /// items already present, the new one is stored and returned at index 3.
    /// </summary>
    public PdfObject AddIndirectObject (PdfObject item) {
        int count = ((System.Collections.Generic.ICollection<PdfObject>) IndirectObjects).Count;
        ((System.Collections.Generic.ICollection<PdfObject>) IndirectObjects).Add (item);
        return IndirectObjects[count];
    }

    // We return PdfObject so it can be put in and returned from vectors,
    // if it is memeber data we can just set it.
    protected internal PdfObject ParseObject (LineReader reader) {
        // Reads one object starting at the byte after the reader's current position, dispatching
        // on its first byte as an ASCII character. For most kinds, the token's bytes become the
        // object's data and the whitespace run copied after it becomes its encoded data. Compound
        // values recurse through ParseDictionaryBody, ParseIndirectBody or ParseObject itself.
        // Null means end of input. Malformed input throws PdfException with codes 1001, 1003 or
        // 1010, and some endobj repairs set Modified.
        PdfObject result = null;
        ByteBuffer2 buffer = new ByteBuffer2 ();
        ByteBuffer2 token = new ByteBuffer2 ();
        // A position beyond the length is treated as end of input, and this check runs before
        // Advance can move the reader any further.
        if (reader.GetPosition () > reader.GetLength ()) {
            return null;
        }
        // Advance loads CurrentByte and leaves the position one past it, which is why startPos
        // below subtracts one.
        reader.Advance ();
        if (reader.IsEndOfFile ()) {
            return null;
        }

        long startPos;
        // skip UTF-8 BOM sequence, if any
        switch (reader.CurrentByte) {
        // A first byte of 0xEF, 0xFE or 0xFF is handed to SkipByteOrderMark. Modified is set even
        // when nothing turns out to be removed.
        case 0xEF:
        case 0xFE:
        case 0xFF:
            SkipByteOrderMark (reader, reader.CurrentByte);
            Modified = true; // not necessarily - only if actually removed
            reader.Advance ();
            if (reader.IsEndOfFile ()) {
                return null;
            }
            break;
        }

        // skip whitespace and comments
        CopyLineRemainder (reader, false, false, buffer);
        if (reader.IsEndOfFile ()) {
            return null;
        }
        // The offset recorded for the object, later stored in result.offset, is the position of
        // its first significant byte.
        startPos = reader.GetPosition () - 1L;
        int ch = reader.CurrentByte;
        // Names
        if (ch == 47) {
            buffer.AppendByte ((byte)ch);
            reader.ReadNextOrThrow ();
            CopyDelimitedRun (reader, true, false, buffer);
            RoutePath name = RoutePath.Create (this);
            name.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            name.SetEncodedData (buffer.ToByteArray ());
            result = name;
        }
        // Comments
        else if (ch == 37) {
            buffer.AppendByte ((byte)ch);
            reader.ReadNextOrThrow ();
            CopyWhitespaceRun (reader, true, false, buffer);
            // leave termination EOL in the buffer
            // Terminate the string
            int eol = reader.CurrentByte;
            buffer.AppendByte ((byte)eol);
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
                ch = reader.CurrentByte;
                if ((eol == 13) && (!reader.IsEndOfFile ()) && (ch == 10)) {
                    buffer.AppendByte ((byte)ch);
                    if (!reader.IsEndOfFile ()) {
                        reader.Advance ();
                    }
                }
            }
            SearchQuery comment = SearchQuery.Create (this);
            comment.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            comment.SetEncodedData (buffer.ToByteArray ());
            result = comment;
        }
        // Numbers
        else if ((ch >= 48 && ch <= 57) || (ch == 46) || (ch == 43) || (ch == 45)) {
            NumericField number = NumericField.Create (this);
            CopyDelimitedRun (reader, true, false, buffer);
            number.SetData (buffer.ToByteArray ());
            // Meaningless for other than 'numbers'
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            number.SetEncodedData (buffer.ToByteArray ());
            result = number;
        }
        // Strings
        else if (ch == 40) {
            PdfString str = PdfString.Read (this);
            ReadLiteralString (reader, this, buffer);
            str.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            str.SetEncodedData (buffer.ToByteArray ());
            result = str;
        }
        // Hex strings and dictionaries
        else if (ch == 60) {
            reader.ReadNextOrThrow ();
            ch = reader.CurrentByte;
            if (ch == 60) {
                // Dictionary
                reader.ReadNextOrThrow ();
                // The whitespace after "<<" is collected into token and handed to
                // ParseDictionaryBody, which reads entries until the dictionary ends.
                CopyLineRemainder (reader, true, false, token);
                reader.SkipBytes (1);
                ConfigNode dictionary = ConfigNode.Create (this);
                ParseDictionaryBody (this, reader, token.ToByteArray (), dictionary);
                result = dictionary;
            } else {
                // Hex string data is '<' followed by the run copied by CopyNumericRun and then the
                // byte that stopped that run, whatever that byte is.
                buffer.WriteChar ('<');
                CopyNumericRun (reader, true, true, buffer);
                buffer.AppendByte ((byte)reader.CurrentByte);
                reader.ReadNextOrThrow ();
                token.ResetLength ();
                CopyLineRemainder (reader, true, false, token);
                PdfString hexString = PdfString.Read (this);
                hexString.SetData (buffer.ToByteArray ());
                hexString.SetEncodedData (token.ToByteArray ());
                result = hexString;
            }
        }
        // Arrays
        else if (ch == 91) {
            reader.ReadNextOrThrow ();
            CopyLineRemainder (reader, true, false, token);
            reader.SkipBytes (1);
            PdfArray array = PdfArray.Create (this);
            ParseIndirectBody (this, reader, token.ToByteArray (), array);
            result = array;
        }
        // Right square bracket is sometimes wrongly placed after a number - very bad
        else if (ch == 93) {
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
            }
            result = PdfPagesObject.CreatePages (this);
        }
        // Double right angle brackets are possibly a result of encoding damage - very bad
        else if (ch == 62) {
            reader.ReadNextOrThrow ();
            if (reader.CurrentByte != 62) {
                throw new PdfException (1001, "Bad object.");
            }
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
            }
            result = PdfResourcesObject.CreateResources (this);
        }

        //Special handling of keywords and objectss
        else {
            // Every remaining byte starts a bare keyword, read up to the next delimiter.
            CopyDelimitedRun (reader, true, false, token);
            PdfUtil.FinishBuffer (token);
            // "obj" is reached after the object number and generation have already been returned
            // as two separate numbers. ParseObjects and RebuildXrefTable pair those numbers with
            // the object returned here.
            if (token.EqualsString ("obj"))
            {
                CopyLineRemainder (reader, true, false, buffer);
                // The characters of the previous whitespace sequence, with the exception of the first EOL,
                // need to be included in the buffer but are not included if the buffer is empty.
                if ((buffer.ByteCount () == 0) || ((buffer.ByteCount () > 0) && (buffer.CharAt (0) != '\n') && (buffer.CharAt (0) != '\r'))) {
                    buffer.Assign (DecryptionKey);
                    Modified = true; // We could take a look at actual size of EOLs
                            // but we do not care - there must be no more than 2
                }
                reader.SkipBytes (1);
                // The body is parsed recursively. Each type 3 object in front of it is skipped,
                // and buffer then takes the whitespace after the skipped object.
                PdfObject value = ParseObject (reader);
                reader.AdvanceAndCheckEof ();
                while (PdfObject.IsType (value, 3)) { 
                    buffer.ResetLength ();
                    CopyLineRemainder (reader, true, false, buffer);
                    reader.SkipBytes (1);
                    value = ParseObject (reader);
                    reader.AdvanceAndCheckEof ();
                }
                // The body parsed as a type 7 object: the reader goes back to where that object
                // began so its token is read again as the closing keyword below, and the value
                // becomes a null object. For example "5 0 obj endobj" gives a null value.
                if (PdfObject.IsType (value, 7)) {
                    reader.SetPosition (value.offset);
                    value = PdfNull.Read (this);
                    reader.AdvanceAndCheckEof ();
                }
                // The buffer contains the whole stuff including stream if one exists
                long endPos = reader.GetPosition ();
                token.ResetLength ();
                CopyDelimitedRun (reader, true, false, token);
                PdfUtil.FinishBuffer (token);
                // "stream" after the body is valid only when the body is a dictionary (type 4).
                // ReadStream then consumes the stream data, and the value becomes a PdfStream2.
                if (token.EqualsString ("stream")) {
                    // Dictionary type must be dictionary
                    if (PdfObject.IsType (value, 4)) {
                        PdfStream2 stream = PdfStream2.CreateFor (this);
                        ReadStream (this, reader, (ConfigNode)value, stream);
                        value = stream;
                    } else {
                        throw new PdfException (1003, "Illegal stream dictionary.");
                    }

                    // After a stream, the end offset and the next keyword are taken from after the
                    // stream data.
                    endPos = reader.GetPosition ();
                    token.ResetLength ();
                    CopyDelimitedRun (reader, true, false, token);
                }
                PdfUtil.FinishBuffer (token);
                // A keyword longer than six bytes that starts with "endobj", such as "endobj2"
                // with no space before the next token, is cut to "endobj". The reader is moved
                // back so the extra bytes are read again as the start of the next token.
                if (token.ByteCount () > 6 && token.StartsWith ("endobj"))
                {
                    reader.SetPosition (reader.GetPosition () - token.ByteCount () + 5L);
                    reader.Advance ();
                    token.Truncate (6);
                }
                if (!token.EqualsString ("endobj"))
                {
                    //must be endobj
                    if (token.EqualsString ("enbobj")) {
                        Modified = true;
                    } else {
                        // The end of the object is corrupted (typically missing "endobj").
                        reader.SetPosition (reader.GetPosition () - 1L);
                        bool repaired = false;
                        PdfObject next = null;
                        try {
                            next = ParseObject (reader);
                            while (PdfObject.IsType (next, 3)) {
                                buffer.ResetLength ();
                                CopyLineRemainder (reader, true, false, buffer);
                                reader.SkipBytes (1);
                                next = ParseObject (reader);
                                reader.AdvanceAndCheckEof ();
                            }
                        } catch (Exception) {
                            if (token.EqualsString ("startxref")) {
                                repaired = true;
                            }
                            next = null;
                        }
                        // The look-ahead hit a type 7 object: the reader is moved back to its
                        // start so that token is seen again by the caller.
                        if (PdfObject.IsType (next, 7)) {
                            reader.SetPosition (next.offset);
                            reader.AdvanceAndCheckEof ();
                        } else if (PdfObject.IsType (next, 11)) {
                            next = ParseObject (reader);
                            if (PdfObject.IsType (next, 11)) {
                                next = ParseObject (reader);
                                if (PdfObject.IsType (next, 8)) { // we are uncertain what is correct so far
                                     repaired = true;
                                }
                            } else if (PdfObject.IsType (next, 15)) { // Significantly incorrect PDF
                                repaired = true;
                            } else if (PdfObject.IsType (next, 6)) {
                                // Many PDF files from Springer Verlag miss the entire endobj tag.
                                // The additional 2 characters waste needs to be clarified.
                                // The following code works for such a PDF.
                                // There may be some more PDFs in various places
                                // of which its structure could break something.
                                reader.Advance ();
                                CopyLineRemainder (reader, true, false, token);
                                token.ResetLength ();
                                CopyDelimitedRun (reader, true, false, token); // We have probably 'endobj' here
                                if (token.EqualsString ("endobj")) {
                                    repaired = true;
                                    endPos = reader.GetPosition () + 1L;
                                }
                                reader.SetPosition (endPos - 1L);
                                if (repaired) {
                                    Modified = true; // Part of endobj was missing (2 extra characters)
                                } else {
                                    throw new PdfException (1001, "Bad object.");
                                }
                            }
                        }
                    }
                }
                // The whitespace after the closing keyword becomes the separator stored on the
                // indirect object.
                token.ResetLength ();
                CopyLineRemainder (reader, true, false, token);

                // The indirect object keeps three pieces: the separator after endobj as encoded
                // data, the whitespace after "obj" as stream data, and the parsed value. Its
                // number and generation are assigned later by the caller.
                PdfStream4 indirect = PdfStream4.CreateStream (this);
                indirect.SetEncodedData (token.ToByteArray ()); // object separator
                indirect.SetStreamData (buffer.ToByteArray ()); // object body
                indirect.AttachLength (value); // object itself
                result = indirect;
            }
            // References
            else if (token.EqualsString ("R")) {
                Tile reference = Tile.CreateTile (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                reference.SetEncodedData (buffer.ToByteArray ());
                reference.SetData (token.ToByteArray ());
                result = reference;
            }
            // Nulls
            else if (token.EqualsString ("null")) {
                PdfNull nullObject = PdfNull.Read (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                nullObject.SetEncodedData (buffer.ToByteArray ());
                nullObject.SetData (token.ToByteArray ());
                result = nullObject;
            }
            else if ((token.EqualsString ("true")) || (token.EqualsString ("false"))) {
                PdfBoolean boolean = PdfBoolean.Read (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                boolean.SetEncodedData (buffer.ToByteArray ());
                boolean.SetData (token.ToByteArray ());
                result = boolean;
            }
            // Cross refs
            else if (token.EqualsString ("xref")) {
                Marker xref = Marker.Create (this);
                WriteCrossReferenceSection (this, reader, true, xref);
                result = xref;
            }
            // PDF's trailer
            else if (token.EqualsString ("trailer")) {
                Marker trailer = Marker.Create (this);
                WriteCrossReferenceSection (this, reader, false, trailer);
                result = trailer;
            }
            else if (token.EqualsString ("endobj")) {
                result = PdfInfoObject.CreateInfo (this);
            }
            else {
                // it is bad
                throw new PdfException (1010, "Unexpected character at position " + reader.GetPosition ().ToString ());
            }
        }

        // We will leave this whitespace handling to xref parser
        // It appears in indirect objects only in this manner
        reader.SkipBytes (1);

        // Every result is tied to this document and records where it began. Its size starts as the
        // length of its data.
        if (result != null) {
            result.SetSource (this);
            result.offset = startPos;
            result.size = result.data.Length;

            // If there is a stream dictionary
            if (PdfObject.IsType (result, 13)) {
                PdfStream2 streamObject = (PdfStream2)result;
                if (!streamObject.GetPlainFlag ()) {
                    result.size += streamObject.GetRawLength () + streamObject.GetSuffixLength ();
                }
            }
        }

        return result;
    }

    protected internal async Task<PdfObject> ParseObjectAsync (LineReader reader) {
        // Matches ParseObject branch for branch. The only difference is that the recursive parses
        // of the body and of the look-ahead after a missing endobj are awaited, so any change to
        // one method needs the same change in the other.
        PdfObject result = null;
        ByteBuffer2 buffer = new ByteBuffer2 ();
        ByteBuffer2 token = new ByteBuffer2 ();
        if (reader.GetPosition () > reader.GetLength ()) {
            return null;
        }
        reader.Advance ();
        if (reader.IsEndOfFile ()) {
            return null;
        }

        long startPos;
        // skip UTF-8 BOM sequence, if any
        switch (reader.CurrentByte) {
            case 0xEF:
            case 0xFE:
            case 0xFF:
                SkipByteOrderMark (reader, reader.CurrentByte);
                Modified = true; // not necessarily - only if actually removed
                reader.Advance ();
                if (reader.IsEndOfFile ()) {
                    return null;
                }
                break;
        }

        // skip whitespace and comments
        CopyLineRemainder (reader, false, false, buffer);
        if (reader.IsEndOfFile ()) {
            return null;
        }
        startPos = reader.GetPosition () - 1L;
        int ch = reader.CurrentByte;
        // Names
        if (ch == 47) {
            buffer.AppendByte ((byte)ch);
            reader.ReadNextOrThrow ();
            CopyDelimitedRun (reader, true, false, buffer);
            RoutePath name = RoutePath.Create (this);
            name.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            name.SetEncodedData (buffer.ToByteArray ());
            result = name;
        }
        // Comments
        else if (ch == 37) {
            buffer.AppendByte ((byte)ch);
            reader.ReadNextOrThrow ();
            CopyWhitespaceRun (reader, true, false, buffer);
            // leave termination EOL in the buffer
            // Terminate the string
            int eol = reader.CurrentByte;
            buffer.AppendByte ((byte)eol);
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
                ch = reader.CurrentByte;
                if ((eol == 13) && (!reader.IsEndOfFile ()) && (ch == 10)) {
                    buffer.AppendByte ((byte)ch);
                    if (!reader.IsEndOfFile ()) {
                        reader.Advance ();
                    }
                }
            }
            SearchQuery comment = SearchQuery.Create (this);
            comment.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            comment.SetEncodedData (buffer.ToByteArray ());
            result = comment;
        }
        // Numbers
        else if ((ch >= 48 && ch <= 57) || (ch == 46) || (ch == 43) || (ch == 45)) {
            NumericField number = NumericField.Create (this);
            CopyDelimitedRun (reader, true, false, buffer);
            number.SetData (buffer.ToByteArray ());
            // Meaningless for other than 'numbers'
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            number.SetEncodedData (buffer.ToByteArray ());
            result = number;
        }
        // Strings
        else if (ch == 40) {
            PdfString str = PdfString.Read (this);
            ReadLiteralString (reader, this, buffer);
            str.SetData (buffer.ToByteArray ());
            buffer.ResetLength ();
            CopyLineRemainder (reader, true, false, buffer);
            str.SetEncodedData (buffer.ToByteArray ());
            result = str;
        }
        // Hex strings and dictionaries
        else if (ch == 60) {
            reader.ReadNextOrThrow ();
            ch = reader.CurrentByte;
            if (ch == 60) {
                // Dictionary
                reader.ReadNextOrThrow ();
                CopyLineRemainder (reader, true, false, token);
                reader.SkipBytes (1);
                ConfigNode dictionary = ConfigNode.Create (this);
                ParseDictionaryBody (this, reader, token.ToByteArray (), dictionary);
                result = dictionary;
            } else {
                buffer.WriteChar ('<');
                CopyNumericRun (reader, true, true, buffer);
                buffer.AppendByte ((byte)reader.CurrentByte);
                reader.ReadNextOrThrow ();
                token.ResetLength ();
                CopyLineRemainder (reader, true, false, token);
                PdfString hexString = PdfString.Read (this);
                hexString.SetData (buffer.ToByteArray ());
                hexString.SetEncodedData (token.ToByteArray ());
                result = hexString;
            }
        }
        // Arrays
        else if (ch == 91) {
            reader.ReadNextOrThrow ();
            CopyLineRemainder (reader, true, false, token);
            reader.SkipBytes (1);
            PdfArray array = PdfArray.Create (this);
            ParseIndirectBody (this, reader, token.ToByteArray (), array);
            result = array;
        }
        // Right square bracket is sometimes wrongly placed after a number - very bad
        else if (ch == 93) {
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
            }
            result = PdfPagesObject.CreatePages (this);
        }
        // Double right angle brackets are possibly a result of encoding damage - very bad
        else if (ch == 62) {
            reader.ReadNextOrThrow ();
            if (reader.CurrentByte != 62) {
                throw new PdfException (1001, "Bad object.");
            }
            if (!reader.IsEndOfFile ()) {
                reader.Advance ();
            }
            result = PdfResourcesObject.CreateResources (this);
        }

        //Special handling of keywords and objectss
        else {
            CopyDelimitedRun (reader, true, false, token);
            PdfUtil.FinishBuffer (token);
            if (token.EqualsString ("obj"))
            {
                CopyLineRemainder (reader, true, false, buffer);
                // The characters of the previous whitespace sequence, with the exception of the first EOL,
                // need to be included in the buffer but are not included if the buffer is empty.
                if ((buffer.ByteCount () == 0) || ((buffer.ByteCount () > 0) && (buffer.CharAt (0) != '\n') && (buffer.CharAt (0) != '\r'))) {
                    buffer.Assign (DecryptionKey);
                    Modified = true; // We could take a look at actual size of EOLs
                            // but we do not care - there must be no more than 2
                }
                reader.SkipBytes (1);
                // The body is parsed by an awaited recursive call; type 3 objects before it are
                // skipped as in ParseObject.
                PdfObject value = await ParseObjectAsync (reader);
                reader.AdvanceAndCheckEof ();
                while (PdfObject.IsType (value, 3)) { 
                    buffer.ResetLength ();
                    CopyLineRemainder (reader, true, false, buffer);
                    reader.SkipBytes (1);
                    value = await ParseObjectAsync (reader);
                    reader.AdvanceAndCheckEof ();
                }
                if (PdfObject.IsType (value, 7)) {
                    reader.SetPosition (value.offset);
                    value = PdfNull.Read (this);
                    reader.AdvanceAndCheckEof ();
                }
                // The buffer contains the whole stuff including stream if one exists
                long endPos = reader.GetPosition ();
                token.ResetLength ();
                CopyDelimitedRun (reader, true, false, token);
                PdfUtil.FinishBuffer (token);
                if (token.EqualsString ("stream")) {
                    // Dictionary type must be dictionary
                    if (PdfObject.IsType (value, 4)) {
                        PdfStream2 stream = PdfStream2.CreateFor (this);
                        ReadStream (this, reader, (ConfigNode)value, stream);
                        value = stream;
                    } else {
                        throw new PdfException (1003, "Illegal stream dictionary.");
                    }

                    endPos = reader.GetPosition ();
                    token.ResetLength ();
                    CopyDelimitedRun (reader, true, false, token);
                }
                PdfUtil.FinishBuffer (token);
                if (token.ByteCount () > 6 && token.StartsWith ("endobj"))
                {
                    reader.SetPosition (reader.GetPosition () - token.ByteCount () + 5L);
                    reader.Advance ();
                    token.Truncate (6);
                }
                if (!token.EqualsString ("endobj"))
                {
                    //must be endobj
                    if (token.EqualsString ("enbobj")) {
                        Modified = true;
                    } else {
                        // The end of the object is corrupted (typically missing "endobj").
                        reader.SetPosition (reader.GetPosition () - 1L);
                        bool repaired = false;
                        PdfObject next = null;
                        try {
                            next = await ParseObjectAsync (reader);
                            while (PdfObject.IsType (next, 3)) {
                                buffer.ResetLength ();
                                CopyLineRemainder (reader, true, false, buffer);
                                reader.SkipBytes (1);
                                next = await ParseObjectAsync (reader);
                                reader.AdvanceAndCheckEof ();
                            }
                        } catch (Exception) {
                            if (token.EqualsString ("startxref")) {
                                repaired = true;
                            }
                            next = null;
                        }
                        if (PdfObject.IsType (next, 7)) {
                            reader.SetPosition (next.offset);
                            reader.AdvanceAndCheckEof ();
                        } else if (PdfObject.IsType (next, 11)) {
                            next = await ParseObjectAsync (reader);
                            if (PdfObject.IsType (next, 11)) {
                                next = await ParseObjectAsync (reader);
                                if (PdfObject.IsType (next, 8)) { // we are uncertain what is correct so far
                                     repaired = true;
                                }
                            } else if (PdfObject.IsType (next, 15)) { // Significantly incorrect PDF
                                repaired = true;
                            } else if (PdfObject.IsType (next, 6)) {
                                // Many PDF files from Springer Verlag miss the entire endobj tag.
                                // The additional 2 characters waste needs to be clarified.
                                // The following code works for such a PDF.
                                // There may be some more PDFs in various places
                                // of which its structure could break something.
                                reader.Advance ();
                                CopyLineRemainder (reader, true, false, token);
                                token.ResetLength ();
                                CopyDelimitedRun (reader, true, false, token); // We have probably 'endobj' here
                                if (token.EqualsString ("endobj")) {
                                    repaired = true;
                                    endPos = reader.GetPosition () + 1L;
                                }
                                reader.SetPosition (endPos - 1L);
                                if (repaired) {
                                    Modified = true; // Part of endobj was missing (2 extra characters)
                                } else {
                                    throw new PdfException (1001, "Bad object.");
                                }
                            }
                        }
                    }
                }
                token.ResetLength ();
                CopyLineRemainder (reader, true, false, token);

                PdfStream4 indirect = PdfStream4.CreateStream (this);
                indirect.SetEncodedData (token.ToByteArray ()); // object separator
                indirect.SetStreamData (buffer.ToByteArray ()); // object body
                indirect.AttachLength (value); // object itself
                result = indirect;
            }
            // References
            else if (token.EqualsString ("R")) {
                Tile reference = Tile.CreateTile (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                reference.SetEncodedData (buffer.ToByteArray ());
                reference.SetData (token.ToByteArray ());
                result = reference;
            }
            // Nulls
            else if (token.EqualsString ("null")) {
                PdfNull nullObject = PdfNull.Read (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                nullObject.SetEncodedData (buffer.ToByteArray ());
                nullObject.SetData (token.ToByteArray ());
                result = nullObject;
            }
            else if ((token.EqualsString ("true")) || (token.EqualsString ("false"))) {
                PdfBoolean boolean = PdfBoolean.Read (this);
                buffer.ResetLength ();
                CopyLineRemainder (reader, true, false, buffer);
                boolean.SetEncodedData (buffer.ToByteArray ());
                boolean.SetData (token.ToByteArray ());
                result = boolean;
            }
            // Cross refs
            else if (token.EqualsString ("xref")) {
                Marker xref = Marker.Create (this);
                WriteCrossReferenceSection (this, reader, true, xref);
                result = xref;
            }
            // PDF's trailer
            else if (token.EqualsString ("trailer")) {
                Marker trailer = Marker.Create (this);
                WriteCrossReferenceSection (this, reader, false, trailer);
                result = trailer;
            }
            else if (token.EqualsString ("endobj")) {
                result = PdfInfoObject.CreateInfo (this);
            }
            else {
                // it is bad
                throw new PdfException (1010, "Unexpected character at position " + reader.GetPosition ().ToString ());
            }
        }

        // We will leave this whitespace handling to xref parser
        // It appears in indirect objects only in this manner
        reader.SkipBytes (1);

        if (result != null) {
            result.SetSource (this);
            // The offset and size bookkeeping is the same as in ParseObject, including the extra
            // stream bytes when the plain flag is false.
            result.offset = startPos;
            result.size = result.data.Length;

            // If there is a stream dictionary
            if (PdfObject.IsType (result, 13)) {
                PdfStream2 streamObject = (PdfStream2)result;
                if (!streamObject.GetPlainFlag ()) {
                    result.size += streamObject.GetRawLength () + streamObject.GetSuffixLength ();
                }
            }
        }

        return result;
    }


    protected internal void ParseObjects (LineReader reader, bool isDictionary, PdfStream3 container) {
        // Count of valid numbers read but not yet stored, from 0 to 2. Numbers are held back
        // because two of them may turn out to be the number and generation of a following R or
        // obj.
        int pending = 0;
        // A one-element array so StoreObject can clear the flag for this loop. It is true between
        // reading a dictionary key and storing its value.
        bool[] keyRead = new bool[1];
        String key = "";
        // The encoded data of the last key read, i.e. the whitespace after it, which StoreObject
        // sets as the value's prefix.
        byte[] keyPrefix = SecurityProviderBase.EmptyBytes;
        PdfObject item = null;
        NumericField first = null;
        NumericField second = null;
        while (!reader.IsEndOfFile ()) {
            // Reads the container's members one at a time until a terminator, end of input or a
            // null result.
            item = ParseObject (reader);    // object
            if (item == null) {
                break;
            }
            // Type 3 objects are dropped entirely and do not disturb the pending numbers.
            if (!PdfObject.IsType (item,3)) {
                // Type 5 ends an array and type 6 ends a dictionary. The wrong terminator for the
                // container kind throws 1001.
                if (PdfObject.IsType (item,5)) {
                    if (!isDictionary) {
                        break;
                    }
                    throw new PdfException (1001, "Bad object.");
                } 
                else if (PdfObject.IsType (item,6)) {
                    if (isDictionary) {
                        break;
                    }
                    throw new PdfException (1001, "Bad object.");
                }
                // Any item that is neither a valid number nor an R or obj object means the held
                // numbers were plain values, so they are stored now.
                if (pending > 0) {
                    if (!PdfObject.IsType (item,11) || !((NumericField)item).IsValidNumber ()) {
                        if (!PdfObject.IsType (item,8) && !PdfObject.IsType (item,12)) {
                            FlushPendingEntry (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                            pending = 0;
                        }
                    }
                }
                // In a dictionary, an item read while no key is pending must be a name (type 9),
                // which becomes the key. Anything else throws 1001.
                if (isDictionary && !keyRead[0]) {
                    if (PdfObject.IsType (item,9)) {
                        if (pending > 0) {
                            FlushPendingEntry (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                            pending = 0;
                        }
                        key = ((RoutePath)item).Path ();
                        keyPrefix = item.GetEncodedData ();
                    } else {
                        throw new PdfException (1001, "Bad object.");
                    }
                    keyRead[0] = true;
                }
                else if (PdfObject.IsType (item,11) && ((NumericField)item).IsValidNumber ()) {
                    if (pending == 0) {
                        first = (NumericField)item;
                        pending++;
                    } else if (pending == 1) {
                        second = (NumericField)item;
                        pending++;
                    } else if (pending == 2) {
                        StoreObject (container, key, first, keyPrefix, keyRead, isDictionary);
                        first = second;
                        second = (NumericField)item;
                    }
                }
                else {
                    // An obj object (type 8) needs exactly two pending numbers, which become its
                    // number and generation. Fewer throw 1007.
                    if (PdfObject.IsType (item,8)) {
                        if (pending != 2) {
                            throw new PdfException (1007, "Invalid reference.");
                        }
                        if (first != null && second != null) {
                            ((PdfStream4)item).SetIdentity (first.AsInt (), second.AsInt ());
                        }
                        pending = 0;
                    } else if (PdfObject.IsType (item,12)) {
                        if (pending != 2) {
                            throw new PdfException (1007, "Invalid reference.");
                        }
                        if (first != null && second != null) {
                            ((Tile)item).SetPosition (first.AsInt (), second.AsInt ());
                        }
                        pending = 0;
                    }
                    else if (pending > 0) {
                        FlushPendingEntry (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                        pending = 0;
                    }

                    // The item itself is stored. In a dictionary this also clears keyRead, so the
                    // next item must again be a key.
                    StoreObject (container, key, item, keyPrefix, keyRead, isDictionary);
                }
            }
        }
        // Numbers still held at the end are stored. For "[4 5]", two numbers are pending when the
        // terminator arrives, and both are added here.
        if (pending > 0) {
            FlushPendingEntry (pending, container, key, first, second, keyPrefix, keyRead, isDictionary);
        }
    }

    /// <summary>
    /// Same state machine as ParseObjects. Parsing, flushing and storing are awaited here, but the
    /// helpers themselves contain no await.
    /// </summary>
    protected internal async Task ParseObjectsAsync (LineReader reader, bool isDictionary, PdfStream3 container) {
        int pending = 0;
        bool[] keyRead = new bool[1];
        String key = "";
        byte[] keyPrefix = SecurityProviderBase.EmptyBytes;
        PdfObject item = null;
        NumericField first = null;
        NumericField second = null;
        while (!reader.IsEndOfFile ()) {
            item = await ParseObjectAsync (reader);    // object
            if (item == null) {
                break;
            }
            if (!PdfObject.IsType (item,3)) {
                if (PdfObject.IsType (item,5)) {
                    if (!isDictionary) {
                        break;
                    }
                    throw new PdfException (1001, "Bad object.");
                } 
                else if (PdfObject.IsType (item,6)) {
                    if (isDictionary) {
                        break;
                    }
                    throw new PdfException (1001, "Bad object.");
                }
                if (pending > 0) {
                    if (!PdfObject.IsType (item,11) || !((NumericField)item).IsValidNumber ()) {
                        if (!PdfObject.IsType (item,8) && !PdfObject.IsType (item,12)) {
                            await FlushPendingAsync (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                            pending = 0;
                        }
                    }
                }
                if (isDictionary && !keyRead[0]) {
                    if (PdfObject.IsType (item,9)) {
                        if (pending > 0) {
                            await FlushPendingAsync (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                            pending = 0;
                        }
                        key = ((RoutePath)item).Path ();
                        keyPrefix = item.GetEncodedData ();
                    } else {
                        throw new PdfException (1001, "Bad object.");
                    }
                    keyRead[0] = true;
                }
                else if (PdfObject.IsType (item,11) && ((NumericField)item).IsValidNumber ()) {
                    if (pending == 0) {
                        first = (NumericField)item;
                        pending++;
                    } else if (pending == 1) {
                        second = (NumericField)item;
                        pending++;
                    } else if (pending == 2) {
                        await StoreObjectAsync (container, key, first, keyPrefix, keyRead, isDictionary);
                        first = second;
                        second = (NumericField)item;
                    }
                }
                else {
                    if (PdfObject.IsType (item,8)) {
                        if (pending != 2) {
                            throw new PdfException (1007, "Invalid reference.");
                        }
                        if (first != null && second != null) {
                            ((PdfStream4)item).SetIdentity (first.AsInt (), second.AsInt ());
                        }
                        pending = 0;
                    } else if (PdfObject.IsType (item,12)) {
                        if (pending != 2) {
                            throw new PdfException (1007, "Invalid reference.");
                        }
                        if (first != null && second != null) {
                            ((Tile)item).SetPosition (first.AsInt (), second.AsInt ());
                        }
                        pending = 0;
                    }
                    else if (pending > 0) {
                        await FlushPendingAsync (pending, container, key, first, second, keyPrefix, keyRead, isDictionary); 
                        pending = 0;
                    }

                    await StoreObjectAsync (container, key, item, keyPrefix, keyRead, isDictionary);
                }
            }
        }
        if (pending > 0) {
            await FlushPendingAsync (pending, container, key, first, second, keyPrefix, keyRead, isDictionary);
        }
    }


    /// <summary>
    /// Two held numbers not followed by R or obj are just two array members. In a dictionary they
    /// are invalid, since a key takes one value, so "/A 1 2 /B" throws 1001. A single held number
    /// becomes the current key's value or an array member.
    /// </summary>
    private void FlushPendingEntry (int count, PdfStream3 container, String key,
                           NumericField first, NumericField second,
                           byte[] keyPrefix, bool[] keyRead,
                           bool isDictionary) {
        if (count == 2) {
            if (isDictionary) {
                throw new PdfException (1001, "Bad object.");
            }
            PdfArray array = (PdfArray)container;
            array.Add (first);
            array.Add (second);
        }
        else if (count == 1) {
            StoreObject (container, key, first, keyPrefix, keyRead, isDictionary);
        }
    }

    /// <summary>
    /// Contains no await, so it completes synchronously with the same results as FlushPendingEntry.
    /// </summary>
    private async Task FlushPendingAsync (int count, PdfStream3 container, String key,
                           NumericField first, NumericField second,
                           byte[] keyPrefix, bool[] keyRead,
                           bool isDictionary) {
        if (count == 2) {
            if (isDictionary) {
                throw new PdfException (1001, "Bad object.");
            }
            PdfArray array = (PdfArray)container;
            array.Add (first);
            array.Add (second);
        }
        else if (count == 1) {
            StoreObject (container, key, first, keyPrefix, keyRead, isDictionary);
        }
    }

    /// <summary>
    /// A null value is ignored. In a dictionary, the value takes the key's trailing whitespace as
    /// its prefix and clearing keyRead makes the next item a key. In an array, the value is
    /// appended.
    /// </summary>
    private void StoreObject (PdfStream3 container, String key, PdfObject value, byte[] keyPrefix, bool[] keyRead, bool isDictionary) {
        if (value != null) { 
            if (isDictionary) {
                ConfigNode dictionary = (ConfigNode)container;
                value.SetPrefix (keyPrefix);
                dictionary.AddEntry (key, value);
                keyRead[0] = false;
            } else {
                PdfArray array = (PdfArray)container;
                array.Add (value);
            }
        }
    }
    
    /// <summary>
    /// Contains no await; it behaves exactly like StoreObject.
    /// </summary>
    private async Task StoreObjectAsync (PdfStream3 container, String key, PdfObject value, byte[] keyPrefix, bool[] keyRead, bool isDictionary) {
        if (value != null) { 
            if (isDictionary) {
                ConfigNode dictionary = (ConfigNode)container;
                value.SetPrefix (keyPrefix);
                dictionary.AddEntry (key, value);
                keyRead[0] = false;
            } else {
                PdfArray array = (PdfArray)container;
                array.Add (value);
            }
        }
    }

    /// <summary>
    /// Looks up the object in Xref, then reads "number generation obj" at the recorded offset and
    /// checks that both numbers match the request. It returns null for unknown objects and for
    /// offsets not inside the file, and defers objects held in object streams to
    /// ResolveObjectInStream unless recovering. The reader's position is restored after a
    /// successful read.
    /// </summary>
    public PdfStream4 ReadIndirectObject (LineReader reader, int objectNumber, int generation) {
        try {
            int index = Xref.FindIndex (objectNumber, generation);
            if (index < 0) {
                return null;
            } else {
                PdfObject value = null;
                XrefEntry entry = Xref.GetEntry (index);
                if (entry.IsInObjectStream ()) {
                    if (IsRecovering) {
                        return null;
                    } else {
                        return ResolveObjectInStream (objectNumber, entry.GetLink (), entry.GetTag ());
                    }
                }
                long offset = entry.GetOffset ();
                // An offset of 0 or below, or at or past the end of the file, cannot hold an
                // object, so the lookup gives null instead of parsing.
                if (offset <= 0L || (offset >= reader.GetLength ())) {
                    return null;
                }
                long originalPos = reader.GetPosition ();
                reader.SetPosition (offset);
                value = ParseObject (reader);
                if (!PdfObject.IsType (value, 11) || !((NumericField)value).IsValidNumber ()) {
                    throw new PdfException (1005, "Indirect object expected.");
                }
                int foundNumber = ((NumericField)value).AsInt ();
                value = ParseObject (reader);
                if (!PdfObject.IsType (value, 11) || !((NumericField)value).IsValidNumber ()) {
                    throw new PdfException (1005, "Indirect object expected.");
                }
                int foundGeneration = ((NumericField)value).AsInt ();
                // A different pair at the offset means the table points to the wrong object, e.g.
                // asking for 12 0 but finding 13 0 gives error 1012 "expected 12:0, got 13:0".
                if ((foundNumber != objectNumber) || (foundGeneration != generation)) {
                    TextBuilder message = new TextBuilder();
                    message.SetText ("Possible error in Xref table: indirect expected ");
                    message.AppendInt (objectNumber);
                    message.AppendChar (':');
                    message.AppendInt (generation);
                    message.AppendText (", got ");
                    message.AppendInt (foundNumber);
                    message.AppendChar (':');
                    message.AppendInt (foundGeneration);
                    throw new PdfException (1012, message.GetText ());
                }
                // The third parse must be the obj object itself. ParseObject has already read its
                // body and closing keyword at this point.
                value = ParseObject (reader);
                if (!PdfObject.IsType (value, 8)) {
                    throw new PdfException (1005, "Indirect object expected.");
                }
                PdfStream4 indirect = (PdfStream4)value;
                indirect.SetIdentity (objectNumber, generation);
                // The parent of the object returned by GetLength is cleared before the object is
                // handed out.
                indirect.GetLength ().parent = null;
                reader.SetPosition (originalPos);
                return indirect;
            }
        } catch (PdfException error) {
            // Only the error codes accepted by PdfUtil.IsInExtendedRange or IsSpecialCode trigger
            // a rebuild. The table is rebuilt from the file and the same request is retried once
            // the rebuild has set XrefRebuilt.
            int code = error.GetCode ();
            if (!XrefRebuilt) {
                // There was no attempt to repair an invalid file
                if (PdfUtil.IsInExtendedRange (code) || PdfUtil.IsSpecialCode (code)) {
                    RebuildXrefAll (reader);
                    return ReadIndirectObject (reader, objectNumber, generation);
                }
            } 
            throw error;
        }
    }

    /// <summary>
    /// Follows ReadIndirectObject step for step, with one addition: a null result from the first
    /// parse returns null instead of failing the number check.
    /// </summary>
    public async Task<PdfStream4> ReadIndirectObjectAsync (LineReader reader, int objectNumber, int generation) {
        try {
            int xrefIndex = Xref.FindIndex (objectNumber, generation);
            if (xrefIndex < 0) {
                return null;
            }
            PdfObject value = null;
            XrefEntry xrefEntry = Xref.GetEntry (xrefIndex);
            if (xrefEntry.IsInObjectStream ()) {
                if (IsRecovering) {
                    return null;
                } else {
                    return ResolveObjectInStream (objectNumber, xrefEntry.GetLink (), xrefEntry.GetTag ());
                }
            }
            long xrefObjPos = xrefEntry.GetOffset ();
            if (xrefObjPos <= 0L || (xrefObjPos >= reader.GetLength ())) {
                return null;
            }
            long originalPos = reader.GetPosition ();   // store the original position
            reader.SetPosition (xrefObjPos);            // set the position to the beginning of the xref object
            value = await ParseObjectAsync (reader);
            // A null first parse means the offset reached end of input; only this async version
            // checks for it.
            if (value == null) {
                return null;
            }
            if (!PdfObject.IsType (value, 11) || !((NumericField) value).IsValidNumber ()) {
                throw new PdfException (1005, "Indirect object expected.");
            }
            int objIndex = ((NumericField) value).AsInt ();     // first digits (id of object)
            value = await ParseObjectAsync (reader);
            if (!PdfObject.IsType (value, 11) || !((NumericField) value).IsValidNumber ()) {
                throw new PdfException (1005, "Indirect object expected.");
            }
            int objRevision = ((NumericField) value).AsInt ();  // second digits (revision of object)
            if ((objIndex != objectNumber) || (objRevision != generation)) {
                TextBuilder tmp = new TextBuilder();
                tmp.SetText ("Possible error in Xref table: indirect expected ");
                tmp.AppendInt (objectNumber);
                tmp.AppendChar (':');
                tmp.AppendInt (generation);
                tmp.AppendText (", got ");
                tmp.AppendInt (objIndex);
                tmp.AppendChar (':');
                tmp.AppendInt (objRevision);
                throw new PdfException (1012, tmp.GetText ());
            }
            value = await ParseObjectAsync (reader);
            if (!PdfObject.IsType (value, 8)) {
                throw new PdfException (1005, "Indirect object expected.");
            }
            PdfStream4 indirect = (PdfStream4)value;
            indirect.SetIdentity (objectNumber, generation);
            indirect.GetLength ().parent = null;
            reader.SetPosition (originalPos);           // set the position back as it was in the beginning
            return indirect;
        } catch (PdfException error) {
            int code = error.GetCode ();
            if (!XrefRebuilt) {
                // There was no attempt to repair an invalid file
                if (PdfUtil.IsInExtendedRange (code) || PdfUtil.IsSpecialCode (code)) {
                    // The rebuild is awaited so that the retry below reads the finished table.
                    await RebuildXrefAllAsync(reader);
                    return await ReadIndirectObjectAsync(reader, objectNumber, generation);
                }
            } 
            throw error;
        }
    }

    // Index of last offset, or if not found index of previous xref table
    private bool RebuildXrefAll (LineReader reader) {
        // Rebuilds from the whole file, using its length as the limit. ReadIndirectObject ignores
        // the returned flag and simply retries the lookup.
        return RebuildXrefTable (reader, reader.GetLength ());
    }

    // We read each cross-table section and its trailer
    private bool RebuildXrefTable (LineReader reader, long limit) {
        // Scans the file from the start with ParseObject and keeps the last three objects in a
        // sliding window. Whenever two numbers are followed by an obj object, their pair and the
        // first number's offset are inserted into Xref. It then parses any XRef streams met during
        // the scan, records the trailer, and sets Modified and XrefRebuilt. It returns false,
        // leaving the table untouched, only when the startxref offset lies beyond the limit.
        bool found = false;
        // The scan for indirect objects runs only up to this offset; the second loop below
        // continues to the end of the file.
        long startXref = FindStartXrefOffset (reader, limit);
        // If the startxref offset lies beyond the limit, nothing is rebuilt, the table is left as
        // it was and false is returned, and the caller decides what to do.
        if (limit < startXref) {
            return found;
        }
        // Entries from the damaged table are dropped before the scan so that only offsets found by
        // this scan stay in the table.
        if (Xref.GetCount () > 0) {
            ResetXref ();
        }
        // Entries at this index and above in IndirectObjects were added during this scan, and only
        // those are checked for XRef streams at the end.
        int firstNew = ((System.Collections.Generic.ICollection<PdfObject>) IndirectObjects).Count;
        reader.SetPosition (0L);
        // Start offsets for the window: startPrevStart belongs to earlier, previousStart to
        // previous and position to the object about to be parsed. objStart lags one further step
        // behind.
        long startPrevStart = 0L;
        long position = 0L;
        long previousStart = 0L;
        long objStart = 0L;
        PdfObject current = null;
        PdfObject previous = null;
        PdfObject earlier = null;
        // The header search below is tried once, on the first failure within the first 1024 bytes.
        bool hadProblems = false;
        while (position < startXref) {
            try {
                current = ParseObject (reader);
            }
            catch (PdfException error) {
                // An early failure may come from bytes in front of the "%PDF" header, so the table
                // is emptied and the scan restarts at the header. Without a header in range, the
                // original error is rethrown.
                if (position < 1024L && !hadProblems) {
                    hadProblems = true;
                    if (Xref.GetCount () > 0) {
                        ResetXref ();
                    }
                    position = FindPdfHeader (reader, limit);
                    if (position < 0L) {
                        throw error;
                    }

                    reader.SetPosition (position);
                    continue;
                }
                // The bytes between the failing object's start and the current position minus one
                // are read back, e.g. nine bytes when the parse stopped on "startxref".
                int length = (int) ((long) (reader.GetPosition () - position) - 1L);
                byte[] bytes = new byte[length];
                reader.SetPosition (position);
                PdfUtil.ReadExactly (reader, length, bytes);
                // "startxref" after an indirect object or a type 3 object marks the end of the
                // body. The last table entry is dropped, and the object starting at objStart is
                // read again as a stream.
                if ((StringUtil.ToLatin1Text (bytes).Equals ("startxref")) && (PdfObject.IsType (previous, 8) || PdfObject.IsType (previous, 3))) {
                    Xref.RemoveEntry (Xref.GetCount () - 1);
                    StartXrefFound = true;

                    // The re-read object becomes LastObject and, when it is a Marker and no
                    // trailer is known yet, supplies the trailer.
                    current = ReadIndirectStreamAt (reader, (int)objStart);
                    LastObject = current;
                    if (Trailer == null && PdfObject.IsType (current, 15)) {
                        Trailer = ((Marker)current).GetHolder ();
                    }
                } else {
                    // Any other failure retries with the limit set to where the failing object
                    // began. If that retry gives false, the original error is rethrown; a
                    // successful retry makes this call succeed.
                    if (!RebuildXrefTable (reader, position)) {
                        throw error;
                    }
                    return true;
                }
            }

            // Example: for "12 0 obj", earlier is 12, previous is 0 and current is the obj object,
            // so entry 12 0 is inserted at the offset where "12" was read.
            if (PdfObject.IsType (earlier, 11) && PdfObject.IsType (previous, 11) && PdfObject.IsType (current, 8)) {
                Xref.InsertSorted (((NumericField)earlier).AsInt (), ((NumericField)previous).AsInt (), startPrevStart, false, true);
            }
            // The window moves on by one object, and each start offset moves with it.
            earlier = previous;
            previous = current;
            objStart = startPrevStart;
            startPrevStart = previousStart;
            previousStart = position;
            position = reader.GetPosition ();
        }

        // A Marker found just before startxref provides the trailer when none is known.
        if ((Trailer == null) && PdfObject.IsType (previous, 15)) {
            Trailer = ((Marker)previous).GetHolder ();
        }

        // Objects after startxref, such as later revisions, are added by the same pattern. The
        // first parse error ends this loop quietly instead of failing the rebuild.
        while (position < reader.GetLength ()) {
            try {
                current = ParseObject (reader);
                if (PdfObject.IsType (earlier, 11) && PdfObject.IsType (previous, 11) && PdfObject.IsType (current, 8)) {
                    Xref.InsertSorted (((NumericField)earlier).AsInt (), ((NumericField)previous).AsInt (), startPrevStart, false, true);
                }
            } catch(PdfException) {
                // Most likely a binary section at the end of the file.
                break;
            }
            earlier = previous;
            previous = current;
            startPrevStart = previousStart;
            previousStart = position;
            position = reader.GetPosition ();
        }

        // Streams whose dictionary has Type XRef hold cross-reference data that the scan cannot
        // see as text, so each one is parsed into the table, newest first.
        for (int n = ((System.Collections.Generic.ICollection<PdfObject>) IndirectObjects).Count - 1; n >= firstNew; n--) {
            current = IndirectObjects[n];
            if (PdfObject.IsType (current, 13)) {
                ConfigNode dictionary = ((PdfStream2)current).GetDictionary ();
                if (dictionary != null) {
                    if (dictionary.GetTextOr ("Type", "", false).Equals ("XRef")) {
                        ParseXrefStream ((PdfStream2)current);
                    }
                }
            }
        }

        // Both flags are set only here, after a completed scan, so the early return at the top
        // leaves XrefRebuilt false.
        Modified = true;
        XrefRebuilt = true;
        // Objects already held in the store may refer to the old table, so the store is emptied
        // and RepairDocument works from the rebuilt table.
        if (ObjectStore.Count2 () > 0) {
            ObjectStore.Clear ();
            RepairDocument (reader);
        }
        return true;
    }

    // Valid files only: it is okay to search for %PDF string (which should appear at the beginning of the file)
    private long FindPdfHeader (LineReader reader, long limit) {
        // Looks for "%PDF" in blocks of at most 1024 bytes within the smaller of the file length
        // and limit, returning its offset or -1. Ranges under 64 bytes are not searched at all.
        long searchLength = Math.Min (reader.GetLength (), limit);
        if (searchLength < 64L) {
            return -1L;
        }
        int blockSize;
        if (searchLength > 1024L) {
            blockSize = 1024;
        } else {
            blockSize = (int) searchLength;
        }
        long blockStart = 0L;
        byte[] block = new byte[blockSize];
        byte[] header = StringUtil.ToBytes ("%PDF");
        // Blocks overlap by four bytes so that a header split across a block border is still
        // found. The loop runs only while a whole block fits: with 3000 bytes, it reads blocks at
        // 0 and 1020, and a '%' at index 5 of the second block returns 1025.
        for (; (blockStart + (blockSize)) <= searchLength; blockStart += blockSize - 4) {
            // - 4: "%PDF" may be located at the border between blocks
            reader.SetPosition (blockStart);
            PdfUtil.ReadExactly (reader, blockSize, block);
            int index = PdfUtil.IndexOfBytes (block, header);
            if (index >= 0) {
                return (blockStart + (index));
            }
        }
        return -1L;
    }
}
}
