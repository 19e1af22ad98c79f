/*
 * Prepares signing and verification objects for PdfDocument4 and edits its signature fields,
 * pages, embedded files and signature-widget appearance. Verification settings move from instance
 * fields through ConfigureValidator into the shared CertificateValidator held in tracker.
 * ConfigureVerifier and GetFields first empty tracker of certificates, CRLs and OCSP responses so
 * that no earlier run leaks into the next. Structural edits set isExtended, which HasPendingWork
 * reports. Each asynchronous member stores its arguments in a state-machine struct and starts it.
 * The public members at the end answer callbacks, either by forwarding to writer methods or by
 * building a security handler chosen by filter name.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps {
        /// <summary>
        /// Stores this instance as owner, sets state -1 and starts ProcessSignaturesStateMachine
        /// through its task builder, then returns the builder's task. The signature processing
        /// itself runs inside that struct. Every async wrapper below follows this same pattern and
        /// differs only in the struct it starts and the arguments it stores.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ProcessSignaturesStateMachine))]
        private Task ProcessSignaturesAsync() {
            PdfDocument4.ProcessSignaturesStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.ProcessSignaturesStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Lets only one kind of stored failure escape. The pending exception is rethrown only when
        /// its code equals ErrorInvalidKey. With no stored error, or an error carrying any other
        /// code, the method returns quietly.
        /// </summary>
        private void ThrowIfInvalidKey() {
            PdfException error = GetException();
            if (error != null && PdfException.GetCode(error) == ErrorInvalidKey) {
                throw error;
            }
        }

        /// <summary>
        /// Starts FlushStateMachine2 with this instance as owner. It takes no arguments.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.FlushStateMachine2))]
        private Task FlushPendingAsync() {
            PdfDocument4.FlushStateMachine2 stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.FlushStateMachine2>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Checks that the document is opened and signed before touching any field. It marks the
        /// document as changed so that HasPendingWork reports true. The index and mode rules are
        /// applied by RemoveSignatureFieldsCore.
        /// </summary>
        private void RemoveSignatureFields(int index, int mode) {
            EnsureDocumentOpened();
            EnsureDocumentSigned();
            isExtended = true;
            RemoveSignatureFieldsCore(index, mode);
        }

        /// <summary>
        /// Stores the index of the signature to check in VerifyStateMachine alongside the owner.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.VerifyStateMachine))]
        private Task VerifySignatureAsync(int signatureIndex) {
            PdfDocument4.VerifyStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.SignatureIndex = signatureIndex;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.VerifyStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Prepares tracker to verify the signature held by handler. The five Clear calls come
        /// first so that certificates and revocation data from an earlier verification are not
        /// reused. ConfigureValidator then applies the instance settings. Embedded revocation data
        /// is added only after that, so the data from this signature is what the validator holds at
        /// the end.
        /// </summary>
        private void ConfigureVerifier(PdfSignatureHandler handler) {
            handler.IgnoreChainErrors = IsUnrestrictedMode();
            handler.SignaturePolicy = GetMessage();
            tracker.ClearTrustedCertificates();
            tracker.ClearBlockedCertificates();
            tracker.ClearAddedCertificates();
            tracker.ClearCrls();
            tracker.ClearOcspResponses();
            ConfigureValidator(tracker);
            // Each signer source adds one revocation item, chosen by its kind. Kind 0 adds a CRL
            // and kind 1 adds an OCSP response. Sources of any other kind add nothing.
            for (int count = signers.Count, i = 0; i < count; i++) {
                SignatureDataSource source = signers[i];
                if (source.GetSourceKind() == 0) {
                    tracker.AddCrl(source.GetSignatureRecord());
                } else if (source.GetSourceKind() == 1) {
                    tracker.AddOcspResponse(source.GetSignatureEntry());
                }
            }
            // Adds the handler's certificates, followed by revocation data from both the
            // signature's certificate chain and the document-level store. AddRevocationInfo skips
            // either one when it is null.
            tracker.AddCertificates(handler.Certificates);
            AddRevocationInfo(handler.CertificateChain, tracker);
            AddRevocationInfo(handler.GetDocumentCertificates(), tracker);
        }

        /// <summary>
        /// Copies every CRL and then every OCSP response from info into validator, in index order.
        /// A null info adds nothing. An info with zero counts does the same.
        /// </summary>
        private void AddRevocationInfo(RevocationInfo info, CertificateValidator validator) {
            if (info != null) {
                int i = 0;
                for (; i < info.GetCrlCount(); i++) {
                    OcspSingleRequest crl = info.GetCrl(i);
                    validator.AddCrl(crl);
                }
                i = 0;
                for (; i < info.GetOcspCount(); i++) {
                    OcspResponse ocsp = info.GetOcsp(i);
                    validator.AddOcspResponse(ocsp);
                }
            }
        }

        /// <summary>
        /// Pushes five configuration fields and the current locked state into watcher.
        /// ConfigureValidator and ConfigureSigner both call this first, so the watcher reflects the
        /// latest settings before a validator or handler is set up.
        /// </summary>
        private void UpdateWatcher() {
            watcher.Configure(reserved, offset, length, protocolOptions, statistics);
            watcher.SetLocked(GetLocked());
        }

        /// <summary>
        /// Copies every verification-related instance field into validator. It calls UpdateWatcher
        /// first. The trusted, extra and blocked certificate buffers are added on top of whatever
        /// validator already holds, which is why the callers clear it beforehand.
        /// </summary>
        private void ConfigureValidator(CertificateValidator validator) {
            UpdateWatcher();
            validator.SetLogLevel(GetLogLevel());
            validator.AddTrustedCertificates(pendingBuffers);
            validator.AddCertificates(spareBuffers);
            validator.BlockCertificates(targetBuffers);
            validator.SetCacheAgeLimit(chunkSize);
            validator.SetRevocationCheckKind(GetKeyLength());
            validator.SetValidationPolicy(ivLength);
            validator.SetUseEmbeddedRevocation(isPrimary);
            // The nine options below always switch together. They are all true when either
            // needsReset or canRetry is set. They are all false when neither is set.
            if (needsReset || canRetry) {
                validator.SetRequireCertSigningUsage(true);
                validator.SetSkipIssuerCheck(true);
                validator.SetAllowWeakHash(true);
                validator.SetCachedOnly(true);
                validator.SetAllowRevokedChain(true);
                validator.SetAllowUnlistedRoots(true);
                validator.SetSkipBasicConstraintsCheck(true);
                validator.SetAllowMissingRevocation(true);
                validator.SetStopOnBlocked(true);
            } else {
                validator.SetRequireCertSigningUsage(false);
                validator.SetSkipIssuerCheck(false);
                validator.SetAllowWeakHash(false);
                validator.SetCachedOnly(false);
                validator.SetAllowRevokedChain(false);
                validator.SetAllowUnlistedRoots(false);
                validator.SetSkipBasicConstraintsCheck(false);
                validator.SetAllowMissingRevocation(false);
                validator.SetStopOnBlocked(false);
            }
            validator.SetUseSystemRoots(isPaused);
            validator.SetTrustSources(rounds);
            validator.SetTrustListSource(subject);
            validator.SetFetchOnline(isOpen);
            validator.SetImplicitlyTrustSelfSigned(isSynced);
            // The bits of level act as separate switches. Bit 4 turns on ignoring the revocation
            // flag, and bit 1 turns on full chain validation. For example, level 5 sets both,
            // level 4 sets only the first, and level 2 sets neither.
            validator.SetIgnoreRevocationFlag((level & 4) != 0);
            validator.SetHashAlgorithm(contact);
            validator.SetCacheEnabled(isCached);
            validator.SetFullChainValidation((level & 1) != 0);
            validator.SetUseCache(isDirty);
            validator.SetStrictTrust(isLegacy);
            validator.SetAllowUnknownCa(isStrict);
        }

        /// <summary>
        /// Collects the raw CRL data of the signature's certificate chain in two places: this
        /// instance, through AddCertificates, and tracker. The document-level store's raw data goes
        /// to tracker only when that store exists. The parsed CRLs and OCSP responses from both
        /// sources then go to tracker through AddRevocationInfo, which handles a null store on its
        /// own.
        /// </summary>
        private void CollectCertificates(PdfSignatureHandler handler) {
            AddCertificates(handler.CertificateChain.RawCrls);
            RevocationInfo documentInfo = handler.GetDocumentCertificates();
            tracker.AddCertificates(handler.CertificateChain.RawCrls);
            if (documentInfo != null) {
                tracker.AddCertificates(documentInfo.RawCrls);
            }
            AddRevocationInfo(handler.CertificateChain, tracker);
            AddRevocationInfo(handler.GetDocumentCertificates(), tracker);
        }

        /// <summary>
        /// Stores the index in DeferredStateMachine alongside the owner.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.DeferredStateMachine))]
        private Task RunDeferredAsync(int index) {
            PdfDocument4.DeferredStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Index = index;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.DeferredStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Removes one signature field, or all of them when index is negative. A non-negative index
        /// at or beyond the field count fails with error 815. Negative indexes skip that check.
        /// </summary>
        private void RemoveSignatureFieldsCore(int index, int mode) {
            if (index >= 0 && context.GetSignatureFieldCount() <= index) {
                throw new PdfException(815, "Index out of bounds.");
            }
            ReplaceOptions options;
            // Mode 1 keeps the field and mode 2 keeps its appearance. Every other value, such as 0
            // or 3, removes the field completely.
            if (mode == 1) {
                options = ReplaceOptions.sroKeepField;
            } else if (mode == 2) {
                options = ReplaceOptions.sroKeepAppearance;
            } else {
                options = ReplaceOptions.sroFull;
            }
            if (index >= 0) {
                context.RemoveSignatureField(index, options);
                return;
            }
            // Removes all fields by taking the first one again and again. The loop ends only when
            // the count reaches zero, so each removal must shrink the count.
            while (context.GetSignatureFieldCount() > 0) {
                context.RemoveSignatureField(0, options);
            }
        }

        /// <summary>
        /// Stores the index in ContentsFlusher alongside the owner.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ContentsFlusher))]
        private Task FlushContentsAsync(int index) {
            PdfDocument4.ContentsFlusher stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Index = index;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.ContentsFlusher>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Adds a new stream entry to context.Pages and then works on the last element of that
        /// list, which is the entry just added. It records the path, the source, the path text
        /// stripped by PdfUtil as both Notes and Comments, and the alias "Data". The entry is then
        /// wrapped by AddFieldWrapper and the document is marked as changed.
        /// </summary>
        private void AddEmbeddedFile(string filePath, string source) {
            isExtended = true;
            PdfStream stream = new PdfStream();
            context.Pages.Add(stream);
            PdfStream added = context.Pages[context.Pages.Count - 1];
            added.SetFilePath(filePath);
            added.Source = source;
            added.Notes = PdfUtil.StripPathText(filePath);
            added.Comments = added.Notes;
            added.Alias = "Data";
            AddFieldWrapper(added);
        }

        /// <summary>
        /// Removes the same index from context and from extensions, which keeps the two lists lined
        /// up. It then marks the document as changed.
        /// </summary>
        private void RemovePageAt(int index) {
            isExtended = true;
            context.RemovePage(index);
            extensions.RemoveAt(index);
        }

        private bool IsRemotePath(string path) {
            string lower = path.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            return lower.StartsWith("http://", StringComparison.Ordinal) || lower.StartsWith("https://", StringComparison.Ordinal) || lower.StartsWith("virtual://", StringComparison.Ordinal);
        }

        /// <summary>
        /// Fills handler with the settings needed to sign. The default digest name must map to a
        /// known algorithm id; -1 means it does not, and the call fails with error 815 before
        /// anything else is set.
        /// </summary>
        private void ConfigureSigner(PdfSignatureHandler handler) {
            handler.HashAlgorithmId = PdfUtil.DigestAlgorithmId(GetDefaultName());
            if (handler.HashAlgorithmId == -1) {
                throw new PdfException(815, "Unsupported HashAlgorithm.");
            }
            handler.OmitEmptyDss = true;
            UpdateWatcher();
            // Flags is assigned before the PAdES check so that bit 256 is added on top of flagBits
            // and not replaced by it. Only the exact, case-sensitive description "PBAD_PAdES" sets
            // that bit and the enhanced profile.
            handler.Flags = flagBits;
            if (description.Equals("PBAD_PAdES")) {
                handler.Flags |= 256;
                handler.SignatureProfile = PastLevel.pastEnhanced;
            }
            handler.ExtensionLevel = timeout;
            handler.ContinueOnTspError = isCompressed;
            int policy = ivLength;
            // Validation info is embedded for every policy value except 3 and 0. For example, an
            // ivLength of 2 turns embedding on, while 0 turns it off.
            if (policy == 3 || policy == 0) {
                handler.EmbedValidationInfo = false;
            } else {
                handler.EmbedValidationInfo = true;
            }
            handler.IgnoreChainErrors = IsUnrestrictedMode();
            handler.SetSignatureFormat(paddingScheme);
        }

        /// <summary>
        /// Clears the stored error and resets watcher, so that ThrowIfInvalidKey and later checks
        /// start from no failure.
        /// </summary>
        private void ResetErrors() {
            SetError(null);
            watcher.Reset();
        }

        /// <summary>
        /// Picks the input reader. Without a source stream, the reader opens the file in name when
        /// that name is non-empty, and otherwise reads all of keyBytes. hasHeader is then true so
        /// that CloseInput will release it. With a source stream, hasHeader copies isRetained and
        /// decides whether CloseInput releases the stream reader.
        /// </summary>
        private void OpenInput() {
            hasHeader = false;
            if (sourceKey == null) {
                hasHeader = true;
                if (name.Length > 0) {
                    keySchedule = LineReader.FromFile(name, "r");
                    return;
                }
                keySchedule = LineReader.FromBytes(keyBytes, 0, keyBytes.Length);
                return;
            }
            keySchedule = LineReader.FromStream(sourceKey);
            hasHeader = isRetained;
        }

        /// <summary>
        /// Chooses where output goes. Error 814 is raised before anything opens, and only when four
        /// conditions hold together: there is no target stream, the iv path is non-empty, isEnabled
        /// is false, and PdfUtil accepts the path text.
        /// </summary>
        private void OpenOutput() {
            if (targetKey == null && iv.Length > 0 && !isEnabled && PdfUtil.IsValidPathText(iv)) {
                throw new PdfException(814, "OutputFile already exists and Overwrite is False.");
            }
            isAborted = false;
            // A file or an in-memory stream opened here sets isAborted to true. A wrapped caller
            // stream takes its isAborted value from isAvailable.
            if (targetKey == null) {
                isAborted = true;
                if (iv.Length > 0) {
                    cipherMode = StreamAdapter.OpenFile(iv, false);
                    return;
                }
                cipherMode = StreamAdapter.CreateInMemory();
                return;
            }
            cipherMode = StreamAdapter.Wrap(targetKey);
            isAborted = isAvailable;
        }

        /// <summary>
        /// Flushes the reader and drops it only when hasHeader is set. A reader over a source
        /// stream that OpenInput left with hasHeader false stays open.
        /// </summary>
        private void CloseInput() {
            if (hasHeader && keySchedule != null) {
                keySchedule.Flush();
                keySchedule = null;
            }
        }

        /// <summary>
        /// Starts ReleaseStateMachine with this instance as owner.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ReleaseStateMachine))]
        private Task ReleaseAsync() {
            PdfDocument4.ReleaseStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.ReleaseStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Stores the signer as the context of FontStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.FontStateMachine))]
        private Task RenderSignerAsync(PdfSigner signer) {
            PdfDocument4.FontStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Context = signer;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.FontStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Static, so no owner is stored. The font path, the font name and the target appearance go
        /// into EmbedFontStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.EmbedFontStateMachine))]
        public static Task EmbedFontAsync(string fontPath, string fontName, SignatureAppearance appearance) {
            PdfDocument4.EmbedFontStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.fontPath = fontPath;
            stateMachine.fontName = fontName;
            stateMachine.stack = appearance;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.EmbedFontStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Fails with error 815 when index is at or beyond the number of chain links. This method
        /// checks only that upper bound.
        /// </summary>
        private void ValidateLinkIndex(int index) {
            if (index >= chainLinks.Count) {
                throw new PdfException(815, "Index out of bounds.");
            }
        }

        /// <summary>
        /// Fails with error 815 when index is negative or at or beyond the number of recipients.
        /// </summary>
        private void ValidateRecipientIndex(int index) {
            if (index >= recipients.Count || index < 0) {
                throw new PdfException(815, "Index out of bounds.");
            }
        }

        /// <summary>
        /// Static wrapper that stores the writer and encoding name in EncodingReader.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.EncodingReader))]
        private static Task ReadEncodingAsync(CidFontWriter writer, string name) {
            PdfDocument4.EncodingReader stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Writer = writer;
            stateMachine.Name = name;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.EncodingReader>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Static wrapper that stores a source writer, a target writer and a content name in
        /// ContentWriterStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ContentWriterStateMachine))]
        private static Task WriteContentAsync(CidFontWriter2 source, CidFontWriter target, string contentName) {
            PdfDocument4.ContentWriterStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Source = source;
            stateMachine.Target = target;
            stateMachine.ContentName = contentName;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.ContentWriterStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Unlike the other wrappers, this one completes with a LayoutSession, using the generic
        /// task builder.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.FindFontStateMachine))]
        private Task<LayoutSession> FindFontAsync(string fontName) {
            PdfDocument4.FindFontStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder<LayoutSession>.Create();
            stateMachine.Document = this;
            stateMachine.FontName = fontName;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.FindFontStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts ReportMissingFontsStateMachine with this instance as owner.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ReportMissingFontsStateMachine))]
        private Task ReportMissingFontsAsync() {
            PdfDocument4.ReportMissingFontsStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.ReportMissingFontsStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Static wrapper that stores the lists of font paths and names and the log builder.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.LoadFontsStateMachine))]
        public static Task LoadFontsAsync(System.Collections.Generic.List<string> fontPaths, System.Collections.Generic.List<string> fontNames, TextBuilder log) {
            PdfDocument4.LoadFontsStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.FontPaths = fontPaths;
            stateMachine.FontNames = fontNames;
            stateMachine.Log = log;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.LoadFontsStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// labels and revisions are parallel lists. AddRevision appends one entry to each, so
        /// position i in labels names the session at position i in revisions.
        /// </summary>
        private int IndexOfLabel(string label) {
            return labels.IndexOf(label);
        }

        private LayoutSession GetRevision(int index) {
            return revisions[index];
        }

        /// <summary>
        /// Appends the label and a new session together, which keeps the two lists the same length.
        /// It returns the newly added session, read back as the last element.
        /// </summary>
        private LayoutSession AddRevision(string label) {
            labels.Add(label);
            LayoutSession session = new LayoutSession();
            revisions.Add(session);
            return revisions[revisions.Count - 1];
        }

        /// <summary>
        /// Stores the document to check as the context of ConformanceStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ConformanceStateMachine))]
        private Task CheckConformanceAsync(PdfDocument2 document) {
            PdfDocument4.ConformanceStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Context = document;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.ConformanceStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Stores the profile name and the source document in OutputIntentStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.OutputIntentStateMachine))]
        protected internal Task AddOutputIntentAsync(string profileName, PdfDocument2 source) {
            PdfDocument4.OutputIntentStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.profileName = profileName;
            stateMachine.source = source;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.OutputIntentStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Stores the key and value strings in FontStreamLoader.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.FontStreamLoader))]
        private Task LoadFontStreamAsync(string key, string value) {
            PdfDocument4.FontStreamLoader stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Key = key;
            stateMachine.Value = value;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.FontStreamLoader>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Stores the page index, the property name and the output builder in
        /// SetPagePropertyStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.SetPagePropertyStateMachine))]
        protected internal virtual Task WritePageEntryAsync(int index, string propertyName, TextBuilder writer) {
            PdfDocument4.SetPagePropertyStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Document = this;
            stateMachine.PageIndex = index;
            stateMachine.PropertyName = propertyName;
            stateMachine.Writer = writer;
            stateMachine.State = -1;
            stateMachine.Builder.Start<PdfDocument4.SetPagePropertyStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Writes one property of a signature field's widget into result as text. Names are matched
        /// without regard to case. A field index at or beyond the count fails with error 815 before
        /// result is cleared. Each name reads one appearance member, for example Width reads
        /// LabelFontSize and Invisible reads signer.IsVerified.
        /// </summary>
        private void GetWidgetProperty(int index, string propertyName, TextBuilder result) {
            int count = context.GetSignatureFieldCount();
            if (index >= count) {
                throw new PdfException(815, "Index out of bounds.");
            }
            result.Clear();
            PdfSigner signer = context.GetSignatureField(index);
            SignatureAppearance appearance = signer.Tracker;
            if (CompareIgnoreCase("Width", propertyName) == 0) {
                result.Set(PdfUtil.NumberToText(appearance.LabelFontSize));
                return;
            }
            if (CompareIgnoreCase("Height", propertyName) == 0) {
                result.Set(PdfUtil.NumberToText(appearance.TextFontSize));
                return;
            }
            if (CompareIgnoreCase("Pages", propertyName) == 0) {
                result.Set(SignatureDetails.JoinIntegers(appearance));
                return;
            }
            if (CompareIgnoreCase("CompressWidgetData", propertyName) == 0) {
                result.Set(appearance.HasText ? "True" : "False");
                return;
            }
            if (CompareIgnoreCase("CustomAppearance", propertyName) == 0) {
                result.SetBytes(appearance.ImageBytes);
                return;
            }
            if (CompareIgnoreCase("CustomBackgroundContentStream", propertyName) == 0) {
                result.Set(appearance.ContentTag);
                return;
            }
            // With no mask image present, InvertMask reports "False".
            if (CompareIgnoreCase("InvertMask", propertyName) == 0) {
                PdfImage mask = appearance.Graphics.Mask;
                if (mask != null) {
                    result.Set(mask.GetImageType() == ImageType.pitMaskInverted ? "True" : "False");
                    return;
                }
                result.Set("False");
                return;
            }
            if (CompareIgnoreCase("Invisible", propertyName) == 0) {
                result.Set(signer.IsVerified ? "True" : "False");
                return;
            }
            if (CompareIgnoreCase("OffsetX", propertyName) == 0) {
                result.Set(PdfUtil.NumberToText(appearance.OffsetX));
                return;
            }
            if (CompareIgnoreCase("OffsetY", propertyName) == 0) {
                result.Set(PdfUtil.NumberToText(appearance.OffsetY));
                return;
            }
            if (CompareIgnoreCase("Rotation", propertyName) == 0) {
                result.SetInt(appearance.Rotation);
                return;
            }
            if (CompareIgnoreCase("BackgroundWidth", propertyName) == 0) {
                PdfUtil.AppendDoubleText(appearance.SignerFontSize, result);
                return;
            }
            if (CompareIgnoreCase("BackgroundHeight", propertyName) == 0) {
                PdfUtil.AppendDoubleText(appearance.PublicKeyFontSize, result);
                return;
            }
            if (CompareIgnoreCase("CustomTextCount", propertyName) == 0) {
                result.SetInt(appearance.ContentStreams.Count);
                return;
            }
            // This compares only the first 10 characters, exactly the length of "CustomText", so
            // indexed names such as CustomTextX[0] land here. It must stay after the
            // CustomTextCount check, because that name shares the same prefix.
            if (CompareIgnoreCaseLimit("CustomText", propertyName, 10) == 0) {
                GetCustomTextProperty(appearance, propertyName, result);
                return;
            }
            // Any name not matched above fails with error 815 and quotes the name.
            throw new PdfException(815, "Unknown widget property \"" + propertyName + "\".");
        }

        /// <summary>
        /// Trims the value and then sets where the background content sits. Empty, "center" and
        /// "centre" all choose centered placement.
        /// </summary>
        private void SetBackgroundPosition(SignatureAppearance appearance, TextBuilder value) {
            value.Trim();
            if (value.Length() == 0 || value.EqualsIgnoreCase("center") || value.EqualsIgnoreCase("centre")) {
                appearance.ContentAlignment = BitmapPosition.pbpCenter;
                return;
            }
            // Any other value must split into exactly two parts, or the call fails with error 815.
            // For example, "10 20" sets Width to 10 and Height to 20 with custom placement, while
            // "10" alone fails.
            string[] parts = StringUtil.Split(value.GetText(), " ", true, false);
            if (parts.Length != 2) {
                throw new PdfException(815, "Invalid BackgroundPosition.");
            }
            // A part that fails to parse and throws a PdfException becomes 0, so a bad number
            // never stops custom placement from being set.
            try {
                appearance.Width = PdfUtil.ParseDoubleOrDefault(parts[0], 0);
            } catch (PdfException) {
                appearance.Width = 0;
            }
            try {
                appearance.Height = PdfUtil.ParseDoubleOrDefault(parts[1], 0);
            } catch (PdfException) {
                appearance.Height = 0;
            }
            appearance.ContentAlignment = BitmapPosition.pbpCustom;
        }

        /// <summary>
        /// Appends one custom-text item whose metrics hold the text followed by NewLine. Its
        /// position in ContentStreams is the subscript that the CustomText properties use for it.
        /// </summary>
        private void AddCustomText(SignatureAppearance appearance, string text) {
            TextFontInfo item = new TextFontInfo();
            item.Metrics.Set(text);
            item.Metrics.Append(NewLine);
            appearance.ContentStreams.Add(item);
        }

        /// <summary>
        /// Stores the appearance, as sink, and the text in ParseLinesStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ParseLinesStateMachine))]
        private Task ParseLinesAsync(SignatureAppearance appearance, string text) {
            PdfDocument4.ParseLinesStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.sink = appearance;
            stateMachine.text = text;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.ParseLinesStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Stores the item and both text buffers in ApplyPropertyStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.ApplyPropertyStateMachine))]
        private Task ApplyPropertyAsync(TextFontInfo item, TextBuilder keyBuffer, TextBuilder valueReader) {
            PdfDocument4.ApplyPropertyStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.item = item;
            stateMachine.keyBuffer = keyBuffer;
            stateMachine.valueReader = valueReader;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.ApplyPropertyStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Sets one field of an indexed custom-text item, with the index taken from the subscript
        /// of propertyName. Numeric values are parsed with a default of 0. FontSizeX and FontSizeY
        /// go to Width and Height, X and Y go to Ascent and Descent, and plain CustomText goes to
        /// Name.
        /// </summary>
        private void SetCustomTextProperty(SignatureAppearance appearance, string propertyName, string value) {
            ConfigLine line = new ConfigLine(propertyName);
            int index = line.GetSubscriptAsInt();
            if (index >= 0 && index < appearance.ContentStreams.Count) {
                TextFontInfo item = appearance.ContentStreams[index];
                if (line.HasName("CustomTextFontResourceName")) {
                    item.Description = value;
                    return;
                }
                if (line.HasName("CustomTextFontSizeX")) {
                    item.Width = PdfUtil.ParseDoubleOrDefault(value, 0);
                    return;
                }
                if (line.HasName("CustomTextFontSizeY")) {
                    item.Height = PdfUtil.ParseDoubleOrDefault(value, 0);
                    return;
                }
                if (line.HasName("CustomTextX")) {
                    item.Ascent = PdfUtil.ParseDoubleOrDefault(value, 0);
                    return;
                }
                if (line.HasName("CustomTextY")) {
                    item.Descent = PdfUtil.ParseDoubleOrDefault(value, 0);
                    return;
                }
                if (line.HasName("CustomText")) {
                    item.Name = value;
                    return;
                }
                // The error text is built in the shared header buffer and thrown below. An unknown
                // name on a valid index gets one message; an index outside the list gets another.
                header.Set("Unknown widget property \"");
                header.Append(propertyName + "\".");
            } else {
                header.Set("Invalid Index for widget property \"");
                header.Append(propertyName + "\".");
            }
            throw new PdfException(815, header.GetText());
        }

        /// <summary>
        /// Reads back the same field mapping that SetCustomTextProperty writes, so a value set for
        /// a given property and index is read from the same item member. result is cleared first.
        /// Numbers are appended through AppendDoubleText. An unknown name and an out-of-range index
        /// fail with different 815 messages.
        /// </summary>
        private void GetCustomTextProperty(SignatureAppearance appearance, string propertyName, TextBuilder result) {
            ConfigLine line = new ConfigLine(propertyName);
            int index = line.GetSubscriptAsInt();
            result.Clear();
            if (index >= 0 && index < appearance.ContentStreams.Count) {
                TextFontInfo item = appearance.ContentStreams[index];
                if (line.HasName("CustomTextFontResourceName")) {
                    result.Set(item.Description);
                    return;
                }
                if (line.HasName("CustomTextFontSizeX")) {
                    PdfUtil.AppendDoubleText(item.Width, result);
                    return;
                }
                if (line.HasName("CustomTextFontSizeY")) {
                    PdfUtil.AppendDoubleText(item.Height, result);
                    return;
                }
                if (line.HasName("CustomTextX")) {
                    PdfUtil.AppendDoubleText(item.Ascent, result);
                    return;
                }
                if (line.HasName("CustomTextY")) {
                    PdfUtil.AppendDoubleText(item.Descent, result);
                    return;
                }
                if (line.HasName("CustomText")) {
                    result.Set(item.Name);
                    return;
                }
                throw new PdfException(815, "Unknown widget property \"" + propertyName + "\".");
            }
            throw new PdfException(815, "Invalid Index for widget property \"" + propertyName + "\".");
        }

        /// <summary>
        /// Builds an image from lines of key=value pairs and adds it to the appearance. Keys are
        /// matched without regard to case, and unknown keys are ignored. X, Y, Width and Height
        /// stay 0 unless they are given.
        /// </summary>
        private void AddWidgetImage(SignatureAppearance appearance, string text) {
            string[] lines = StringUtil.Split(text, NewLine, true, false);
            if (lines == null || lines.Length == 0) {
                throw new PdfException(815, "Invalid WidgetText.");
            }
            PdfImage image = new PdfImage();
            int x = 0;
            int y = 0;
            int width = 0;
            int height = 0;
            for (int i = 0; i < lines.Length; i++) {
                int eq = lines[i].IndexOf('=');
                // A line that contains '=' is cut at its first '=' and both sides are trimmed, so
                // a value may itself contain '='. For example, "ImageData = abc==" yields the key
                // ImageData and the value "abc==". A line without '=' goes through
                // StringUtil.Split and must still give exactly two parts, or the call fails.
                string[] pair = eq < 0 ? StringUtil.Split(lines[i], "=", true, false) : new string[] { lines[i].Substring(0, eq).Trim(), lines[i].Substring(eq + 1).Trim() };
                if (pair.Length != 2) {
                    throw new PdfException(815, "Invalid WidgetText.");
                }
                if (CompareIgnoreCase("ImageData", pair[0]) == 0) {
                    string data = pair[1];
                    // Image data that passes the Base64 check is decoded. Any other data is stored
                    // as the bytes of the string itself.
                    if (CertificateBuilder.IsBase64Input(data)) {
                        image.Data.SetBytes(StringUtil.DecodeBase64(data));
                    } else {
                        image.Data.SetBytes(StringUtil.GetBytes(data));
                    }
                } else if (CompareIgnoreCase("ImageWidth", pair[0]) == 0) {
                    image.Width = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("ImageHeight", pair[0]) == 0) {
                    image.Height = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("ImageType", pair[0]) == 0) {
                    // Only jpeg2000, jpeg and custom are accepted; any other type fails with error
                    // 815. jpeg2000 is tested before jpeg, but both tests compare whole strings.
                    if (CompareIgnoreCase("jpeg2000", pair[1]) == 0) {
                        image.SetImageType(ImageType.pitJPEG2000);
                    } else if (CompareIgnoreCase("jpeg", pair[1]) == 0) {
                        image.SetImageType(ImageType.pitJPEG);
                    } else if (CompareIgnoreCase("custom", pair[1]) == 0) {
                        image.SetImageType(ImageType.pitCustom);
                    } else {
                        throw new PdfException(815, "Invalid ImageType.");
                    }
                } else if (CompareIgnoreCase("ImageBitsPerComponent", pair[0]) == 0) {
                    image.BitsPerComponent = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("ImageColorSpace", pair[0]) == 0) {
                    image.SetColorSpaceName(pair[1]);
                } else if (CompareIgnoreCase("ImageInterpolate", pair[0]) == 0) {
                    // Interpolation turns on for "true" or "1", ignoring case. Any other value
                    // turns it off.
                    image.Interpolate = CompareIgnoreCase(pair[1], "true") == 0 || CompareIgnoreCase(pair[1], "1") == 0;
                } else if (CompareIgnoreCase("X", pair[0]) == 0) {
                    x = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("Y", pair[0]) == 0) {
                    y = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("Width", pair[0]) == 0) {
                    width = StringUtil.ToInt(pair[1]);
                } else if (CompareIgnoreCase("Height", pair[0]) == 0) {
                    height = StringUtil.ToInt(pair[1]);
                }
            }
            appearance.AddImage(image, x, y, width, height);
        }

        /// <summary>
        /// Only "true", in any case, counts. Unlike ImageInterpolate, "1" gives false here.
        /// </summary>
        private bool IsTrue(string value) {
            return CompareIgnoreCase("true", value) == 0;
        }

        private void LogTimestamp(TimestampInfo info) {
            // The timestamp is written only when the log level is 2 or higher.
            if (GetLogLevel() >= 2) {
                WriteEntry(2, info.ToString(), "Timestamp");
            }
        }

        /// <summary>
        /// Appends a new handler to containers, reads it back as the last element and points its
        /// callbacks at this instance. Each call adds one more entry to containers.
        /// </summary>
        private AnnotationWriter CreateSignatureHandler() {
            PdfSignatureHandler handler = new PdfSignatureHandler();
            containers.Add(handler);
            PdfSignatureHandler added = (PdfSignatureHandler)containers[containers.Count - 1];
            added.SetCallbacks(this);
            return added;
        }

        /// <summary>
        /// Same pattern as CreateSignatureHandler, applied to an EncryptionHandler.
        /// </summary>
        private AnnotationWriter CreateEncryptionHandler() {
            EncryptionHandler handler = new EncryptionHandler();
            containers.Add(handler);
            EncryptionHandler added = (EncryptionHandler)containers[containers.Count - 1];
            added.SetCallbacks(this);
            return added;
        }

        /// <summary>
        /// Adds a standard handler to containers and returns it. This one is given no callbacks.
        /// </summary>
        private AnnotationWriter CreateStandardHandler() {
            StandardSecurityHandler handler = new StandardSecurityHandler();
            containers.Add(handler);
            return containers[containers.Count - 1];
        }

        /// <summary>
        /// Picks a handler from the subfilter when the filter name did not decide it. The signing
        /// checks run first, so when both flags are true a signing match takes priority. A null
        /// result means nothing matched, and GetField turns that into error 847.
        /// </summary>
        private AnnotationWriter CreateHandlerForSubFilter(string subFilter, bool forEncryption, bool forSigning) {
            if (forSigning) {
                if (PdfSignatureHandler.IsSupportedSubFilter(subFilter)) {
                    return CreateSignatureHandler();
                }
                if (EncryptionHandler.IsX509RsaSha1(subFilter)) {
                    return CreateEncryptionHandler();
                }
            }
            if (forEncryption) {
                if (StandardSecurityHandler.IsOwnerPasswordRequired(subFilter)) {
                    return CreateStandardHandler();
                }
                if (EncryptionHandler.IsPkcs7SubFilter(subFilter)) {
                    return CreateEncryptionHandler();
                }
                if (PdfSignatureHandler.IsDeprecatedFilter(subFilter)) {
                    return CreateSignatureHandler();
                }
            }
            return null;
        }

        /// <summary>
        /// Sets one appearance flag for each recognised token, ignoring case. Unrecognised tokens
        /// are skipped, and a flag is only ever turned on here, never off. The token-to-property
        /// pairs match FormatWidgetFlags, so formatting the result gives back the recognised tokens
        /// in a fixed order.
        /// </summary>
        private static void ParseWidgetFlags(SignatureAppearance appearance, string flags) {
            StringTokenizer tokenizer = new StringTokenizer();
            tokenizer.SetSkipDelimiters(true);
            tokenizer.SetText(flags);
            while (tokenizer.HasMoreTokens()) {
                string token = tokenizer.NextToken();
                if (StringUtil.EqualsIgnoreCase(token, "Print")) {
                    appearance.IsVisible = true;
                    continue;
                }
                if (StringUtil.EqualsIgnoreCase(token, "ToggleNoView")) {
                    appearance.ShowDate = true;
                    continue;
                }
                if (StringUtil.EqualsIgnoreCase(token, "NoRotate")) {
                    appearance.ShowSignerName = true;
                    continue;
                }
                if (StringUtil.EqualsIgnoreCase(token, "NoView")) {
                    appearance.IsInvisible = true;
                    continue;
                }
                if (StringUtil.EqualsIgnoreCase(token, "NoZoom")) {
                    appearance.IsSigned = true;
                } else if (StringUtil.EqualsIgnoreCase(token, "ReadOnly")) {
                    appearance.HasCustomAppearance = true;
                }
            }
        }

        /// <summary>
        /// Joins the names of the set flags with commas, in a fixed order. When no flag is set the
        /// result is "Unknown"; for example, IsVisible plus IsSigned gives "Print,NoZoom". The
        /// check only works when result starts out empty.
        /// </summary>
        private static void FormatWidgetFlags(SignatureAppearance appearance, TextBuilder result) {
            if (appearance.IsVisible) {
                AppendFlag("Print", result);
            }
            if (appearance.ShowDate) {
                AppendFlag("ToggleNoView", result);
            }
            if (appearance.ShowSignerName) {
                AppendFlag("NoRotate", result);
            }
            if (appearance.IsInvisible) {
                AppendFlag("NoView", result);
            }
            if (appearance.IsSigned) {
                AppendFlag("NoZoom", result);
            }
            if (appearance.HasCustomAppearance) {
                AppendFlag("ReadOnly", result);
            }
            if (result.Length() == 0) {
                result.Set("Unknown");
            }
        }

        /// <summary>
        /// Puts a comma before the flag only when result already has text, so the list never starts
        /// with a comma.
        /// </summary>
        private static void AppendFlag(string flag, TextBuilder result) {
            if (result.Length() > 0) {
                result.AppendChar(',');
            }
            result.Append(flag);
        }

        /// <summary>
        /// Parses a comma-separated page list into zero-based page numbers. "all" or "*", in any
        /// case, selects every page and returns without clearing Pages.
        /// </summary>
        private static void ParsePageList(string pageList, int pageCount, SignatureAppearance appearance) {
            string list = pageList.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (list.Equals("all") || list.Equals("*")) {
                appearance.SetAllPages(true);
                return;
            }
            appearance.Pages.Clear();
            // Keywords are replaced after lowercasing, so "First" and "LAST" also work. For
            // example, with 5 pages "first,last,7" becomes "0,4,7", which adds pages 0 and 4 and
            // drops 7 as out of range.
            list = list.Replace("first", "0");
            list = list.Replace("last", (pageCount - 1).ToString() ?? "");
            StringTokenizer tokenizer = new StringTokenizer();
            tokenizer.Initialize(list, ",");
            tokenizer.SetSkipDelimiters(true);
            TextBuilder token = new TextBuilder();
            while (tokenizer.HasMoreTokens()) {
                token.Set(tokenizer.NextToken());
                int page = token.ToInt();
                if (page >= 0 && page < pageCount) {
                    appearance.Pages.Add(page);
                }
            }
            // When no valid page survives, the list falls back to the first page alone.
            if (appearance.Pages.Count == 0) {
                appearance.Pages.Add(0);
            }
        }

        /// <summary>
        /// True once any structural edit in this class has set isExtended: removing signature
        /// fields, adding an embedded file or removing a page.
        /// </summary>
        protected internal virtual bool HasPendingWork() {
            return isExtended;
        }

        /// <summary>
        /// Empty in this class; being virtual, it lets a derived class add work at this point.
        /// </summary>
        protected internal virtual void OnCommitting() {

        }

        /// <summary>
        /// Starts FlushStateMachine with this instance as owner. Being virtual, a derived class can
        /// replace it.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.FlushStateMachine))]
        protected internal virtual Task CommitAsync() {
            PdfDocument4.FlushStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.FlushStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        protected internal virtual void OnCommitted() {

        }

        protected internal virtual void ClearItems() {

        }

        /// <summary>
        /// Starts EmptyStateMachine without storing this instance. It is virtual so that a derived
        /// class can supply real preparation.
        /// </summary>
        [AsyncStateMachine(typeof(PdfDocument4.EmptyStateMachine))]
        protected internal virtual Task PrepareAsync() {
            PdfDocument4.EmptyStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start<PdfDocument4.EmptyStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        protected internal virtual void OnPrepared() {

        }

        /// <summary>
        /// Calls ApplyCMap, which works through WriteCMap, with a one-element flag array that the
        /// writer can change. When the message already matches, it makes a single call with the
        /// flag false.
        /// </summary>
        public void SetField(string scope, string name, string value, string text) {
            bool[] flags = new bool[] {
                true
            };
            bool matched = RecipientRule.MatchesMessage(scope, name, dataBuffer);
            if (matched) {
                flags[0] = false;
                ApplyCMap(scope, name, value, matched, flags);
                return;
            }
            // Otherwise the flag is set to true before each call. The loop repeats only when the
            // call leaves the flag false and the message still does not match.
            do {
                flags[0] = true;
                ApplyCMap(scope, name, value, matched, flags);
                matched = RecipientRule.MatchesMessage(scope, name, dataBuffer);
            } while (!(flags[0] | matched));
        }

        public virtual void SetFieldBytes(string scope, string name, string value, byte[] data) {
        }

        /// <summary>
        /// Each of these interface members forwards its arguments unchanged to the matching
        /// internal writer or error method.
        /// </summary>
        public void SetNumber(int index, string propertyName) {
            OnError(index, propertyName);
        }

        public void SetNumeric(int index, string propertyName, string value) {
            WriteEntry(index, propertyName, value);
        }

        public void SetFieldName(string name) {
            WriteTitle(name);
        }

        public void SetBytesField(byte[] data, string name, string encoding, string registry, bool[] flags) {
            WriteProfileData(data, name, encoding, registry, flags);
        }

        public void SetFieldArrays(byte[] data, string name, string encoding, string registry, int[] widths, int[] glyphs) {
            WriteEmbeddedFont(data, name, encoding, registry, widths, glyphs);
        }

        /// <summary>
        /// Chooses a security handler by filter name first, using exact ordinal comparison.
        /// "Standard" always gives the standard handler. The encryption filter name counts only
        /// when forEncryption is true, and the other named filter gives a signature handler. Any
        /// other name falls back to the subfilter rules, and error 847 is raised when those match
        /// nothing too.
        /// </summary>
        public AnnotationWriter GetField(string filterName, string subFilter, bool forEncryption, bool forSigning) {
            AnnotationWriter handler = null;
            if (CompareOrdinal("Standard", filterName) == 0) {
                handler = CreateStandardHandler();
            } else if (forEncryption && CompareOrdinal("nsoftware.SecurePDF.Encrypt", filterName) == 0) {
                handler = CreateEncryptionHandler();
            } else if (CompareOrdinal("nsoftware.SecurePDF", filterName) == 0) {
                handler = CreateSignatureHandler();
            }
            if (handler == null) {
                handler = CreateHandlerForSubFilter(subFilter, forEncryption, forSigning);
                if (handler == null) {
                    throw new PdfException(847, "Unsupported SubFilter " + subFilter + " with filter name " + filterName);
                }
            }
            return handler;
        }

        /// <summary>
        /// Resets and configures the shared tracker and returns that same instance, not a copy. A
        /// later call therefore changes what an earlier caller holds. The validation policy from
        /// GetPolicyLevel replaces the value that ConfigureValidator set from ivLength.
        /// </summary>
        public CertificateValidator GetFields() {
            tracker.ClearAddedCertificates();
            tracker.ClearBlockedCertificates();
            tracker.ClearTrustedCertificates();
            tracker.ClearCrls();
            tracker.ClearOcspResponses();
            ConfigureValidator(tracker);
            tracker.SetValidationPolicy(GetPolicyLevel());
            return tracker;
        }

        public void ApplyFlags(bool enabled, bool[] result) {
            SetFlags(enabled, result);
        }

        public void ApplyGlyphMask(int index, bool[] used, bool[] mask) {
            WriteGlyphMask(index, used, mask);
        }

        public void ApplyCMap(string scope, string name, string value, bool matched, bool[] flags) {
            WriteCMap(scope, name, value, matched, flags);
        }
    }
}
