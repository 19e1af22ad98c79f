/*
 * Holds the state of one PDF signature: its metadata, its byte ranges, the Contents placeholder
 * and its digest references. It verifies and finalizes that signature through a pluggable
 * AnnotationWriter handler. Assign Document before calling SetHandler, because SetHandler copies
 * Document into the handler's Context. ValidateAsync streams each byte range through the handler
 * and then asks it to verify the result. IsByteRangeValidAsync and GetSignedLengthAsync both check
 * that the two ranges bracket the Contents string. ReadPermissionsAsync and FinalizeSignatureAsync
 * share the preconditions in CheckCanUpdate, and a successful finalize blocks any later update.
 */
namespace PdfSigning {
    internal class PdfSigner : DocumentBase {
        public const int StateNone = 0;
        public const int StateNoChanges = 1;
        public const int StateFormFill = 2;
        public const int StateAnnotate = 3;
        public const int StateOther = 4;
        public const int PermissionNoChanges = 1;
        public const int PermissionFormFill = 2;

        public PdfDocument2 Document;
        public string Name = "";
        public string Reason = "";
        public string Location = "";
        public string ContactInfo = "";
        public string SignerName = "";
        public string SigningDate = "";
        public FieldMatchAction Format = FieldMatchAction.fmaUnknown;
        /// <summary>
        /// ValidateAsync pairs a reference DigestCode of 24 with a 16-byte digest, so this default
        /// sits alongside that case.
        /// </summary>
        public int DigestAlgorithm = 24;
        public System.Collections.Generic.IList<string> ChainNames = new System.Collections.Generic.List<string>();
        public ValidationPipeline Writer = new ValidationPipeline();
        public bool IsDirty;
        public bool IsVerified;
        public int SizeMultiplier = 3;
        public int Version = 1;
        public bool HasTimestamp;
        public bool IsSigned;
        public SignatureAppearance Tracker = new SignatureAppearance();
        public bool IsEncrypted;
        public bool IsCertified;
        public int PageIndex;
        public bool IsFormFilled;
        public bool IsAnnotated;
        public PdfArray Appearance;
        public PdfString Contents;
        public int Generation;
        public PdfObject Timestamp;
        /// <summary>
        /// Receives the handler's output in FinalizeSignatureAsync, which first checks that it fits
        /// in the decoded Contents.
        /// </summary>
        public byte[] SignedBytes = SecurityProviderBase.EmptyBytes;
        public byte[] PendingBytes = SecurityProviderBase.EmptyBytes;
        public int SignatureMode;
        private AnnotationWriter handler;
        public Asn1Time Lock;
        /// <summary>
        /// rangeStarts and rangeLengths are parallel lists that only AddByteRange and
        /// ClearByteRanges change, so index i always pairs a start with its length. Most checks
        /// require exactly two pairs.
        /// </summary>
        private System.Collections.Generic.IList<int> rangeStarts = new System.Collections.Generic.List<int>();
        private System.Collections.Generic.IList<int> rangeLengths = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Per-reference digests, read only by ValidateAsync when SignatureMode is 1.
        /// </summary>
        private System.Collections.Generic.IList<SignatureReference> references = new System.Collections.Generic.List<SignatureReference>();
        public int ErrorCode;
        public ConfigNode Dictionary;
        public PdfSigner() {
            this.Tracker.SetDocument(this);
            this.Reset();
        }

        public void Reset() {
            IsDirty = false;
            IsVerified = false;
            HasTimestamp = false;
            IsSigned = false;
            DigestAlgorithm = 24;
            IsEncrypted = false;
            IsCertified = false;
            PageIndex = 0;
            IsFormFilled = false;
            IsAnnotated = false;
            Generation = 0;
            SizeMultiplier = 3;
            ErrorCode = 0;
            Format = FieldMatchAction.fmaUnknown;
            Version = 1;
            SignatureMode = 0;
            Dictionary = null;
            handler = null;
            Appearance = null;
            Contents = null;
            Timestamp = null;
            Tracker.ResetToDefaults();
            // Seeds Tracker.Pages with revision 0, which GetRevision reads back from index 0.
            Tracker.Pages.Add(0);
            Writer.ResetAll();
            Name = "";
            Reason = "";
            Location = "";
            ContactInfo = "";
            SignerName = "";
            SigningDate = "";
            ChainNames.Clear();
            SignedBytes = SecurityProviderBase.EmptyBytes;
            PendingBytes = SecurityProviderBase.EmptyBytes;
            rangeStarts.Clear();
            rangeLengths.Clear();
            Lock = null;
            references.Clear();
        }

        /// <summary>
        /// Only modes 0, 1 and 2 do any hashing; any other mode returns false without touching the
        /// handler. When skipDigests is true, the per-reference digest comparison in mode 1 is
        /// skipped.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ValidateAsync(bool skipDigests) {
            if (handler == null) {
                throw new PdfException(891, "No security handler available.");
            }
            var valid = false;
            var buffer = new ByteBuffer2();
            if (SignatureMode == 0 || SignatureMode == 1 || SignatureMode == 2) {
                if (handler.Context == null || handler.Context.Document.GetSource() == null) {
                    throw new PdfException(891, "Document not found.");
                }
                var reader = handler.Context.Document.GetSource();
                // The reader position is saved here and restored in the finally block, so hashing
                // leaves the shared source where its other users expect it.
                var position = reader.GetPosition();
                try {
                    // Content is flushed and the handler state is reset before any range is fed,
                    // so the digest covers only these ranges.
                    handler.OnContentFlush(Document.Document);
                    handler.ResetState();
                    // Every stored range is hashed here, with no check for exactly two; if there
                    // are no ranges, nothing is fed to the handler.
                    var count = GetByteRangeCount();
                    for (var i = 0; i < count; i++) {
                        await HashRangeAsync(reader, rangeStarts[i], rangeLengths[i]);
                    }
                    // The handler writes its result into buffer, and VerifyKeyAsync later checks
                    // exactly those bytes.
                    handler.OnBufferWritten(buffer);
                }
                catch (System.Security.Cryptography.CryptographicException ex) {
                    // Cryptography failures are rewrapped as PdfException 838, keeping the
                    // original message.
                    throw new PdfException(838, PdfException.GetMessage(ex));
                }
                finally {
                    reader.SetPosition(position);
                }
                valid = await handler.VerifyKeyAsync(buffer.ToByteArray());
                // In mode 1, a positive key check also requires at least one reference and a
                // successful ApplySignaturesAsync.
                if (SignatureMode == 1 && valid) {
                    if (references.Count == 0) {
                        throw new PdfException(854, "Invalid signature reference.");
                    }
                    if (!await handler.Context.ApplySignaturesAsync()) {
                        throw new PdfException(883, "Invalid signature reference.");
                    }
                    if (!skipDigests) {
                        var digestLength = 0;
                        // Each reference is transformed into the reused buffer. Its stored digest
                        // must be 16 bytes for code 24 or 20 bytes for code 23, and any other code
                        // throws 851. Because valid is ANDed, one mismatch makes the result false
                        // while the loop continues.
                        for (var i = 0; i < references.Count; i++) {
                            var reference = references[i];
                            await handler.TransformBytesAsync(reference, buffer);
                            if (reference.DigestCode == 24) {
                                digestLength = 16;
                            }
                            else if (reference.DigestCode == 23) {
                                digestLength = 20;
                            }
                            else {
                                throw new PdfException(851, "Unsupported hash algorithm.");
                            }
                            if (reference.DigestBuffer.ByteCount() != digestLength) {
                                throw new PdfException(853, "Invalid digest.");
                            }
                            valid = valid && buffer.EqualsBytes(reference.DigestBuffer.ToByteArray());
                        }
                    }
                }
            }
            return valid;
        }
        /// <summary>
        /// Copies the signed revision from rangeStarts[0], which GetSignedLengthAsync has already
        /// required to be 0. Take ranges [0,1000] and [1200,500] with a 200-byte Contents: 1700
        /// bytes are copied.
        /// </summary>
        public async System.Threading.Tasks.Task WriteSignatureAsync(StreamAdapter output) {
            var length = await GetSignedLengthAsync();
            await PdfUtil.CopyRangeAsync(Document.Document.GetSource(), rangeStarts[0], length, output, true);
        }
        /// <summary>
        /// Boolean form of the checks in GetSignedLengthAsync. Modes 0 and 1 require the ranges to
        /// end and resume exactly at the Contents string. Other modes only require a gap between
        /// the ranges, so [0,1000] followed by a start of 1000 fails.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> IsByteRangeValidAsync() {
            if (Document == null || handler == null) {
                throw new PdfException(891, "Document not found.");
            }
            if (Contents == null || rangeStarts.Count != 2) {
                return false;
            }
            if (rangeStarts[0] != 0) {
                return false;
            }
            if (SignatureMode == 0 || SignatureMode == 1) {
                var contentsOffset = Contents.GetOffset();
                if (rangeStarts[0] + rangeLengths[0] != contentsOffset) {
                    return false;
                }
                if (rangeStarts[1] != contentsOffset + Contents.GetSize()) {
                    return false;
                }
            }
            else {
                if (rangeStarts[0] + rangeLengths[0] >= rangeStarts[1]) {
                    return false;
                }
            }
            var reader = Document.Document.GetSource();
            // When the second range stops short of the file length, a startxref offset is searched
            // for from the range end. The returned offset must lie within the second range; if the
            // range reaches the file length, this check is skipped.
            if (rangeStarts[1] + rangeLengths[1] < reader.GetLength()) {
                var position = reader.GetPosition();
                try {
                    var end = await handler.Context.Document.FindStartXrefOffsetAsync(reader, rangeStarts[1] + rangeLengths[1]);
                    if (end < rangeStarts[1] || end > rangeStarts[1] + rangeLengths[1]) {
                        return false;
                    }
                }
                finally {
                    reader.SetPosition(position);
                }
            }
            return true;
        }

        /// <summary>
        /// The handler fills a one-element array, and that flag becomes Document.Modified.
        /// </summary>
        public async System.Threading.Tasks.Task ReadPermissionsAsync() {
            CheckCanUpdate();
            var flags = new bool[1];
            await handler.ProcessFlagsAsync(flags);
            Document.Modified = flags[0];
        }

        /// <summary>
        /// The handler output must fit in the decoded Contents placeholder. For example, 9000 bytes
        /// of output against an 8192-byte placeholder throws 866. Setting Document.Signed makes
        /// every later CheckCanUpdate call throw 864.
        /// </summary>
        public async System.Threading.Tasks.Task FinalizeSignatureAsync() {
            CheckCanUpdate();
            var buffer = new ByteBuffer2();
            await handler.FlushBufferAsync(buffer);
            var space = Contents.DecodeValue();
            if (buffer.ByteCount() > space.Length) {
                throw new PdfException(866, "Not enough space for signature.");
            }
            SignedBytes = buffer.ToByteArray();
            Document.Signed = true;
        }

        /// <summary>
        /// Passing null clears the handler without touching any Context. A non-null handler gets
        /// the current Document, so assigning Document afterwards does not reach the handler.
        /// </summary>
        public void SetHandler(AnnotationWriter value) {
            handler = value;
            if (value != null) {
                value.Context = Document;
            }
        }
        public AnnotationWriter GetHandler() {
            return handler;
        }

        public async System.Threading.Tasks.Task<string> GetFilterNameAsync() {
            if (Dictionary != null) {
                return await Dictionary.GetTextOrAsync("Filter", "", false);
            }
            return "";
        }
        /// <summary>
        /// Checks run in this order: Document, Contents, exactly two byte ranges, handler,
        /// encryption with signature fields, and already signed. The first failing check decides
        /// the error code.
        /// </summary>
        private void CheckCanUpdate() {
            if (Document == null) {
                throw new PdfException(891, "Document not found.");
            }
            if (Contents == null) {
                throw new PdfException(855, "Invalid signature contents.");
            }
            if (rangeStarts.Count != 2) {
                throw new PdfException(856, "Invalid signature byte range.");
            }
            if (handler == null) {
                throw new PdfException(891, "No security handler available.");
            }
            if (Document.IsEncrypted() && Document.HasSignatureFields()) {
                throw new PdfException(863, "Cannot update encrypted document.");
            }
            if (Document.Signed) {
                throw new PdfException(864, "Cannot modify document after signature update.");
            }
        }
        /// <summary>
        /// The revision is the first entry of Tracker.Pages, or -1 when the list is empty.
        /// </summary>
        public int GetRevision() {
            if (Tracker.Pages.Count > 0) {
                return Tracker.Pages[0];
            }
            return -1;
        }
        /// <summary>
        /// The list is replaced by a single entry only when the value differs. Setting the current
        /// value leaves any further entries in place.
        /// </summary>
        public void SetRevision(int revision) {
            var previous = GetRevision();
            if (revision != previous) {
                Tracker.Pages.Clear();
                Tracker.Pages.Add(revision);
            }
        }

        public async System.Threading.Tasks.Task<long> GetSignedLengthAsync() {
            if (Document == null || handler == null) {
                throw new PdfException(891, "Document not found.");
            }
            if (Contents == null) {
                throw new PdfException(855, "Invalid signature contents.");
            }
            if (rangeStarts.Count != 2) {
                throw new PdfException(856, "Invalid signature byte range.");
            }
            // The first range must start at 0 and end exactly where Contents begins. The second
            // range must start right after Contents, so together they cover everything except the
            // signature value.
            var contentsOffset = Contents.GetOffset();
            if (rangeStarts[0] != 0 || rangeStarts[0] + rangeLengths[0] != contentsOffset) {
                throw new PdfException(857, "Byte range does not cover the entire document.");
            }
            if (rangeStarts[1] != contentsOffset + Contents.GetSize()) {
                throw new PdfException(857, "Byte range does not cover the entire document.");
            }
            var reader = Document.Document.GetSource();
            if (rangeStarts[1] + rangeLengths[1] < reader.GetLength()) {
                var position = reader.GetPosition();
                try {
                    var end = await handler.Context.Document.FindStartXrefOffsetAsync(reader, rangeStarts[1] + rangeLengths[1]);
                    if (end < rangeStarts[1] || end > rangeStarts[1] + rangeLengths[1]) {
                        throw new PdfException(857, "Byte range does not cover the entire document.");
                    }
                }
                finally {
                    reader.SetPosition(position);
                }
            }
            // With ranges [0,1000] and [1200,500] and a 200-byte Contents, the signed length is
            // 1000 + 200 + 500 = 1700.
            return rangeLengths[0] + Contents.GetSize() + rangeLengths[1];
        }
        /// <summary>
        /// Returns the newly stored instance so the caller can fill it in.
        /// </summary>
        public SignatureReference AddReference() {
            var index = references.Count;
            references.Add(new SignatureReference());
            return references[index];
        }
        public void ClearReferences() {
            references.Clear();
        }
        /// <summary>
        /// Any index outside 0 to Count-1 throws 815 rather than an argument exception.
        /// </summary>
        public SignatureReference GetReference(int index) {
            if (index >= 0 && index < references.Count) {
                return references[index];
            }
            throw new PdfException(815, "Index out of bounds.");
        }
        public int GetReferenceCount() { return references.Count; }
        public int GetByteRangeCount() { return rangeStarts.Count; }
        /// <summary>
        /// Start and length are stored without validation; IsByteRangeValidAsync,
        /// GetSignedLengthAsync and CheckCanUpdate check them later.
        /// </summary>
        public void AddByteRange(int start, int length) {
            rangeStarts.Add(start);
            rangeLengths.Add(length);
        }
        public void ClearByteRanges() {
            rangeStarts.Clear();
            rangeLengths.Clear();
        }

        /// <summary>
        /// Reads in chunks of at most 8192 bytes, each capped by what remains. A 20000-byte range
        /// is read as 8192, 8192 and then 3616 bytes.
        /// </summary>
        private async System.Threading.Tasks.Task HashRangeAsync(LineReader reader, int offset, int remaining) {
            var chunk = new byte[8192];
            reader.SetPosition(offset);
            while (remaining > 0) {
                var size = chunk.Length;
                if (size > remaining) { size = remaining; }
                var read = await reader.ReadBytesAsync(chunk, 0, size);
                // A negative read count ends the loop early, leaving the rest of the range
                // unhashed.
                if (read < 0) { break; }
                handler.TryProcessBytes(chunk, 0, read);
                remaining -= read;
            }
        }
    }
}
