/*
 * Holds the reset, lookup and signing-setup logic for a PDF signing session. ResetState puts every
 * field and list back to its default. The index-based getters read from recipients (timestamp
 * entries) or chainLinks, and a negative index falls back to session-level fields. Signature field
 * wrappers in extensions are reconciled with context.Pages by SyncSignatureFields and rebuilt from
 * it by RebuildFieldList. CreateSigner and ConfigureSigner build an encryption writer from title,
 * permissions and related fields. EmbedCertificateChain fills sourceBuffers, signers and
 * recipients for one signature, and PopulateRevocationList later copies signers into a
 * RevocationInfo.
 */
namespace PdfSigning {
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps {
        /// <summary>
        /// Resets context and channelOptions first, then every scalar field, then empties every
        /// list, and ends with SetLogLevel(1) and _nbf(), so those two calls see the default
        /// values.
        /// </summary>
        protected internal virtual void ResetState() {
            context.ResetState();
            channelOptions.ResetToDefaults();

            // Key and nonce are set to SecurityProviderBase.EmptyBytes rather than null.
            keyBytes = SecurityProviderBase.EmptyBytes;
            nonceBytes = SecurityProviderBase.EmptyBytes;

            name = "";
            iv = "";
            sourceKey = null;
            targetKey = null;
            dataBuffer = null;
            nextBuffer = null;

            keySchedule = null;
            cipherMode = null;
            // ConfigureSigner reads title as the cipher choice; an empty title is also turned into
            // AES256 there.
            title = "AES256"; // default encryption algorithm

            contact = "SHA1";
            message = "";

            defaultName = "SHA256";
            anchor = "";
            displayName = "";
            reference = "";
            binding = "";
            salt = "";
            hint = "";
            tagLength = 0;
            nonceLength = 0;
            isFinal = false;
            // seed, counter, pepper and secret are parsed by ConfigureSignatureOptions into label
            // size, text size, X offset and Y offset, whose parse fallbacks (70, 70, 0, 0) match
            // these reset values.
            seed = "70";
            counter = "70";
            pepper = "0";
            secret = "0";
            comment = "";
            tag = "";
            author = "";
            owner = "SHA256";
            groupName = "SHA256";
            hash = "";

            label = "";
            header.ClearText();
            serial = "";
            issuer = "";
            fallbackName = "";
            description = "";
            alias = "";
            source = "";
            path = "";
            tracker.ResetState();
            region = "";
            url = "";
            blockCount = 0;
            host = "";
            subject = "%EUTL%";

            statistics.SetUserName("");
            statistics.SetPassword("");
            statistics.AuthorizationHeader = "";
            protocolOptions = new FirewallSettings();

            // ivLength = 1 makes IsUnrestrictedMode false after a reset and is what GetPolicyLevel
            // returns unless an RA policy alias is set.
            rounds = 3;
            keyLength = 6;
            ivLength = 1;

            version = -1;
            permissions = 0;
            depth = 2;
            isEnabled = false;
            isBound = false;
            isExtended = false;
            isLocked = false;
            isHidden = false;
            isReadOnly = false;
            // isSealed becomes writer.encryptMetadata in ConfigureSigner.
            isSealed = true;
            // With isTrusted true, an AES256 standard handler gets Revision 6 in ConfigureSigner.
            isTrusted = true;
            isPrimary = true;
            isRetained = true;
            isAvailable = true;
            isSigned = true;
            isVerified = true;
            isDeferred = false;
            isCompressed = false;
            isSynced = false;
            isCached = true;
            isLegacy = false;
            isStrict = false;
            needsReset = false;
            canRetry = false;
            isDirty = true;
            isPaused = true;
            isOpen = false;
            isClosed = true;
            isPending = false;

            paddingScheme = PadScheme.none;
            note = "";

            isEnforced = false;
            enforcementLevel = 0;
            sequenceNumber = 3;

            ratio = 0;
            elapsedSeconds = 0;
            mode = 1;
            priority = 0;
            timeout = 0;

            flagBits = PdfSignatureHandler.GetDefaultFlags();

            retryCount = 0;
            maxRetries = 0;
            windowSize = 0;
            flags = 0;
            // batchSize becomes the RC4 maximum key bits for streams and strings in
            // ConfigureSigner.
            batchSize = 128;
            offset = 0;
            length = 0;
            reserved = 60;
            chunkSize = 0;
            level = 0;
            checksum = -1;
            // slot = 1 sets bit 0, so ApplyPermissionFlags picks 0x02 or 0x04 from the signature
            // profile instead of copying slot bits.
            slot = 1;

            index = 1;
            rank = 0;

            currentBuffer = null;

            ((ICollection<AnnotationWriter>)containers).Clear();
            // These lists hold field wrappers, certificates, chain entries, timestamp entries and
            // revocation sources gathered by EmbedCertificateChain; clearing them keeps a later
            // document from inheriting entries.
            extensions.Clear();
            sourceBuffers.Clear();
            pendingBuffers.Clear();
            spareBuffers.Clear();
            targetBuffers.Clear();
            chainLinks.Clear();
            recipients.Clear();
            signers.Clear();

            SetLogLevel(1);
            _nbf();
        }

        public string GetTrustedListData() {
            return TrustedListCache.ExportCache();
        }

        /// <summary>
        /// Only a PdfException from ImportCache is caught; it is rethrown as code 834 with the
        /// inner message appended, and any other exception type passes through unchanged.
        /// </summary>
        public void SetTrustedListData(string data) {
            try {
                TrustedListCache.ImportCache(data);
            } catch (PdfException ex) {
                throw new PdfException(834, "Cannot parse Trusted List data. " + PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// ValidateRecipientIndex is called before recipients is indexed, and the text returned is
        /// the entry's serial number.
        /// </summary>
        public string GetEntryName(int entryIndex) {
            ValidateRecipientIndex(entryIndex);
            return recipients[entryIndex].GetSerialNumber();
        }

        /// <summary>
        /// header is reset with ClearText before the serial bytes are fed in, so output from an earlier
        /// call never leaks into this result.
        /// </summary>
        public string GetEntryDetails(int entryIndex) {
            // The entry's serial bytes are turned into text by passing them through the shared
            // header buffer.
            ValidateRecipientIndex(entryIndex);
            TimestampInfo info = recipients[entryIndex];
            header.ClearText();
            header.AppendBytes(info.GetSerialBytes());
            return header.GetText();
        }

        /// <summary>
        /// A negative index means no chain entry and gives an empty string; ValidateLinkIndex runs on every
        /// non-negative index before the chainLinks lookup.
        /// </summary>
        public string GetRevocationData(int entryIndex) {
            if (entryIndex >= 0) {
                ValidateLinkIndex(entryIndex);
                SignatureDetails details = chainLinks[entryIndex];
                header.ClearText();
                header.AppendBytes(details.GetRawCertificate());
                return header.GetText();
            }

            return "";
        }

        /// <summary>
        /// A negative index returns the session-level description, the same value ApplyFilterName
        /// passes to the writer.
        /// </summary>
        public string GetRevocationSource(int entryIndex) {
            if (entryIndex >= 0) {
                ValidateLinkIndex(entryIndex);
                return chainLinks[entryIndex].GetCertificateSubject();
            }

            return description;
        }

        /// <summary>
        /// A negative index reads GetSalt(), the value SetSignerName writes through SetSalt.
        /// </summary>
        public string GetSignatureField(int entryIndex) {
            if (entryIndex >= 0) {
                ValidateLinkIndex(entryIndex);
                return chainLinks[entryIndex].GetLocation();
            }

            return GetSalt();
        }

        /// <summary>
        /// Only a negative index writes anything; a non-negative index changes nothing.
        /// </summary>
        public void SetSignerName(int entryIndex, string value) {
            if (entryIndex < 0) {
                SetSalt(value);
            }
        }

        /// <summary>
        /// A negative index returns hint, which ConfigureSignatureOptions copies into
        /// signer.SigningDate.
        /// </summary>
        public string GetLocation(int entryIndex) {
            if (entryIndex >= 0) {
                ValidateLinkIndex(entryIndex);
                return chainLinks[entryIndex].GetSigner();
            }

            return hint;
        }

        /// <summary>
        /// Same rule as SetSignerName: only a negative index updates hint.
        /// </summary>
        public void SetLocation(int entryIndex, string value) {
            if (entryIndex < 0) {
                hint = value;
            }
        }

        /// <summary>
        /// An index of -1 searches by name and returns the first wrapper whose display name passes
        /// StringUtil._H5A against fieldName. Any other index is used directly when it is in range.
        /// An index below -1, one at or past the count, or a name with no match gives null; with
        /// three wrappers, index 3 returns null.
        /// </summary>
        private SignatureOptions FindSignatureField(int fieldIndex, string fieldName) {
            if (fieldIndex == -1) {
                for (int i = 0; i < extensions.Count; i++) {
                    if (StringUtil._H5A(extensions[i].GetDisplayName(), fieldName)) {
                        return extensions[i];
                    }
                }
            } else if (fieldIndex > -1 && fieldIndex < extensions.Count) {
                return extensions[fieldIndex];
            }

            return null;
        }

        /// <summary>
        /// An unresolved field yields an empty string, not an error; the value read is the
        /// wrapper's time server.
        /// </summary>
        public string GetFieldValue(int fieldIndex, string fieldName) {
            SignatureOptions options = FindSignatureField(fieldIndex, fieldName);
            if (options != null) {
                return options.GetTimeServer();
            }

            return "";
        }

        /// <summary>
        /// An unresolved field is silently ignored.
        /// </summary>
        public void SetFieldValue(int fieldIndex, string fieldName, string value) {
            SignatureOptions options = FindSignatureField(fieldIndex, fieldName);
            if (options != null) {
                options.SetTimeServer(value);
            }
        }

        /// <summary>
        /// Guard that throws PdfException 891 unless context reports the document as validated.
        /// </summary>
        private void EnsureDocumentOpened() {
            if (!context.IsValidated()) {
                throw new PdfException(891, "The document is not opened.");
            }
        }

        /// <summary>
        /// Guard that throws PdfException 803 when context reports no signature fields.
        /// </summary>
        private void EnsureDocumentSigned() {
            if (!context.HasSignatureFields()) {
                throw new PdfException(803, "The document is not signed.");
            }
        }

        /// <summary>
        /// Runs three passes. The first collects each wrapper's profile stream, and any dirty one
        /// marks isExtended. The second removes every entry of context.Pages that no wrapper
        /// references. The third creates and attaches a stream for every wrapper that has none.
        /// </summary>
        private void SyncSignatureFields() {
            List<PdfStream> fields = new List<PdfStream>();

            int optionCount = extensions.Count;
            for (int i = 0; i < optionCount;  i++) {
                PdfStream field = extensions[i].GetProfile();
                if (field != null) {
                    if (field.IsDirty) {
                        isExtended = true; // the signature form object is added or removed.
                    }

                    fields.Add(field);
                }
            }

            int pageCount = ((ICollection<PdfStream>) context.Pages).Count;
            int fieldCount = fields.Count;

            // Walks backwards so RemovePage(j) does not shift pages not yet visited. With pages A,
            // B, C and only B referenced: j=2 removes C, j=1 keeps B, j=0 removes A.
            for (int j = pageCount - 1; j >= 0; j--) {
                PdfStream existing = context.Pages[j];

                int k = 0;
                while(k < fieldCount) {
                    // The match is by object identity, so a stream that merely looks equal still
                    // counts as unreferenced and is removed.
                    if (ReferenceEquals(fields[k], existing)) {
                        break;
                    }

                    k++;
                }

                // k reaching fieldCount means the inner search found no wrapper holding this page.
                if (k == fieldCount) {
                    context.RemovePage(j);
                    isExtended = true; // the signature form object is added or removed.
                }
            }

            // New streams are added only after the removal pass, so they cannot be removed in the
            // same call.
            for (int n = 0; n < optionCount; n++) {
                SignatureOptions options = extensions[n];
                if (options.GetProfile() == null) {
                    PdfStream created = new PdfStream();
                    ((ICollection<PdfStream>) context.Pages).Add(created);

                    // ApplyToProfile receives the last element of Pages, the entry just added.
                    PdfStream added = context.Pages[((ICollection<PdfStream>)context.Pages).Count - 1];
                    options.ApplyToProfile(added);

                    isExtended = true; // the signature form object is added or removed.
                }
            }
        }

        /// <summary>
        /// Works in the opposite direction from SyncSignatureFields: wrappers are discarded and one
        /// is made per page in order, so extensions[i] corresponds to Pages[i] afterwards.
        /// </summary>
        private void RebuildFieldList() {
            extensions.Clear();

            int pageCount = ((ICollection<PdfStream>)context.Pages).Count;
            for (int i = 0; i < pageCount; i++) {
                AddFieldWrapper(context.Pages[i]);
            }
        }

        /// <summary>
        /// The wrapper is added to extensions before LoadFromProfile runs, so it stays in the list
        /// even if loading throws.
        /// </summary>
        private void AddFieldWrapper(PdfStream field) {
            SignatureOptions options = new SignatureOptions();
            extensions.Add(options);

            extensions[extensions.Count - 1].LoadFromProfile(field);
        }

        /// <summary>
        /// Maps the current signature's stringKeyVariant 1, 2 or 3 to RC4, AES128 or AES256, the
        /// reverse of ConfigureSigner. With no writer or any other variant, title stays empty, and
        /// ConfigureSigner later turns that into AES256.
        /// </summary>
        private void LoadEncryptionAlgorithm() {
            title = "";

            AnnotationWriter writer = context.GetCurrentSignature();

            if (writer != null) {

                if (writer.stringKeyVariant == 1) {
                    title = "RC4";
                } else if (writer.stringKeyVariant == 2) {
                    title = "AES128";
                } else if (writer.stringKeyVariant == 3) {
                    title = "AES256";
                }
            }
        }

        /// <summary>
        /// SetSize receives the annotation count first and the signature field count second.
        /// </summary>
        private void RefreshSignatureCount() {
            int lPermission = context.GetSignatureFieldCount();
            int lFieldCount = ((ICollection<Annotation>)context.Annotations).Count;

            SetSize(lFieldCount, lPermission);
        }

        /// <summary>
        /// Attachments is cleared first so recipients from an earlier call never carry over; with
        /// nextBuffer set, it becomes the single attachment and _db builds the writer, otherwise
        /// CreateStandardHandler does.
        /// </summary>
        private AnnotationWriter CreateSigner() {
            AnnotationWriter writer = null;
            bool noBuffer;

            noBuffer = nextBuffer == null;

            ((ICollection<Certificate2>)context.Attachments).Clear();

            if (noBuffer) {
                writer = CreateStandardHandler();
            } else {
                ((ICollection<Certificate2>)context.Attachments).Add(nextBuffer);
                writer = _db();
            }

            writer.Context = context;
            ConfigureSigner(writer);

            return writer;
        }

        private void ConfigureSigner(AnnotationWriter writer) {
            // HasObjectNumber(writer, 1) chooses between the standard path, where writer is cast
            // to StandardSecurityHandler, and the recipient path, where it is cast to
            // EncryptionHandler.
            bool isStandard = AnnotationWriter.HasObjectNumber(writer, 1);

            writer.encryptMetadata = isSealed;
            if (title.Length == 0) { // default encryption algorithm
                title = "AES256";
            }

            // Titles are tested in the order rc4, aes128, aes256; anything else throws 852 with
            // the title in the message. Only RC4 also caps key bits at batchSize (128 after a
            // reset).
            if (StringUtil._H5A(title, "rc4")) {
                writer.streamKeyVariant = 1; // rc4
                writer.stringKeyVariant = 1;

                writer.maxStreamKeyBits = batchSize;
                writer.maxStringKeyBits = batchSize;
            } else if (StringUtil._H5A(title, "aes128")) {
                writer.streamKeyVariant = 2; // aesCBC128
                writer.stringKeyVariant = 2;
            } else if (StringUtil._H5A(title, "aes256")) {
                writer.streamKeyVariant = 3; // aesCBC256
                writer.stringKeyVariant = 3;

                // Revision 6 is set only when both isStandard and isTrusted hold.
                if (isStandard && isTrusted) {
                    ((StandardSecurityHandler)writer).Revision = 6;
                }
            } else {
                throw new PdfException(852, "Unsupported EncryptionAlgorithm: " + title);
            }

            // Standard writers get permissions written into their KeyGenerator. Other writers get
            // them in a new FlagSet, which is passed to AddRecipient together with
            // context.Attachments and the cipher name.
            if (isStandard) {
                StandardSecurityHandler handler = (StandardSecurityHandler)writer;

                PdfDocument2.SetFlags(permissions, handler.KeyGenerator);
            } else {
                // The final else covers only aes256, because unsupported titles have already
                // thrown above.
                string cipherName;
                if (StringUtil._H5A(title, "rc4")) {
                    cipherName = "RC4";
                } else if (StringUtil._H5A(title, "aes128")) {
                    cipherName = "AESCBC128";
                } else {
                    cipherName = "AESCBC256";
                }
                EncryptionHandler encryption = (EncryptionHandler)writer;
                FlagSet flagSet = new FlagSet();
                PdfDocument2.SetFlags(permissions, flagSet);

                encryption.AddRecipient(context.Attachments, flagSet, cipherName);
                // isHidden, isReadOnly, owner, groupName and hash map onto IsPermissive,
                // IsProtected, Label, Alias and Tag; after a reset owner and groupName are both
                // "SHA256".
                encryption.IsPermissive = isHidden;
                encryption.IsProtected = isReadOnly;
                encryption.Label = owner;
                encryption.Alias = groupName;
                encryption.Tag = hash;
            }
        }

        /// <summary>
        /// Always clears 0x08 and changes only 0x02 and 0x04. When slot bit 0 is set, the profile
        /// decides: the default profile gives 0x04 on and 0x02 off, any other gives the reverse.
        /// Otherwise slot's own 0x04 and 0x02 bits are copied. For example, slot=6 sets both, and
        /// slot=1 with the default profile sets only 0x04.
        /// </summary>
        private void ApplyPermissionFlags(PdfSignatureHandler handler) {
            handler.Flags &= ~0x08;

            if ((slot & 1) != 0) {
                if (handler.SignatureProfile == default(PastLevel)) {
                    handler.Flags |= 0x04;

                    handler.Flags &= ~0x02;
                } else {
                    handler.Flags |= 0x02;

                    handler.Flags &= ~0x04;
                }
            } else {
                if ((slot & 0x04) != 0) {
                    handler.Flags |= 0x04;
                } else {
                    handler.Flags &= ~0x04;
                }

                if ((slot & 0x02) != 0) {
                    handler.Flags |= 0x02;
                } else {
                    handler.Flags &= ~0x02;
                }
            }
        }

        /// <summary>
        /// Each certificate goes through PdfUtil.AddUniqueEntry into sourceBuffers.
        /// </summary>
        private void AddCertificates(IList<Certificate2> certificates) {
            int count = ((ICollection<Certificate2>)certificates).Count;
            for (int i = 0; i < count; i++) {
                PdfUtil.AddUniqueEntry(sourceBuffers, certificates[i]);
            }
        }

        /// <summary>
        /// Gathers, for one signature, certificates into sourceBuffers, CRL and OCSP data into
        /// signers, and timestamp entries into recipients. Only handlers passing
        /// HasObjectNumber(handler, 6) are used as PdfSignatureHandler; any other handler
        /// contributes just its first certificate and Certificates.
        /// </summary>
        private void EmbedCertificateChain(SignatureDetails details, EncryptionHandler handler, int signatureIndex) {
            PdfSignatureHandler signatureHandler = null;
            if (AnnotationWriter.HasObjectNumber(handler, 6)) {
                signatureHandler = (PdfSignatureHandler)handler;
            }

            Certificate2 signer = handler.GetFirstCertificate();
            if (signer != null) {
                PdfUtil.AddUniqueEntry(sourceBuffers, signer);
                // details records the signing certificate's position in sourceBuffers.
                details.SetValidationIndex(PdfUtil.IndexOfEntry(sourceBuffers, signer));
            }

            AddCertificates(handler.Certificates);

            CmsSignedMessage cms = null;
            RevocationInfo revocation = null;
            if (signatureHandler != null) {
                cms = signatureHandler.CmsBuilder;
                revocation = signatureHandler.GetDocumentCertificates();
                if (revocation != null) {
                    AddCertificates(revocation.RawCrls);
                }

                if (signatureHandler.ParsedTimestamp.HasTimestampInfo()) {
                    AddCertificates(signatureHandler.ParsedTimestamp.GetCertificates());
                }
            }

            // AddRevocationResponses returns at once on null, so it is safe to call here even when
            // no revocation data was found.
            AddRevocationResponses(revocation);
            if (signatureHandler != null) {
                AddRevocationResponses(signatureHandler.CertificateChain);
            }

            AddRevocationData(cms);
            // IsDirty is reset to false and set to true only when a timestamp entry is added
            // below.
            details.SetIsDirty(false);

            if (cms != null) {
                List<byte[]> tokens = new List<byte[]>();
                cms.GetTimestampTokens(tokens);

                int tokenCount = tokens.Count;
                if (tokenCount > 0) {
                    details.SetIsDirty(true);
                    // Each embedded token is parsed and added with the same details and
                    // signatureIndex, which ties the recipients entries back to this signature.
                    for (int i = 0; i < tokenCount; i++) {
                        TimestampToken token = new TimestampToken();
                        byte[] rawToken = tokens[i];
                        token.Parse(rawToken);
                        AddSignatureEntry(token.GetPolicyName(), token.GetHashAlgorithm(), token.GetPolicyId(), token.GetSerialBytes(), token.GetSignerCertificate(), token.GetCertificates(), details, rawToken, signatureIndex);
                    }
                }
            }

            // The handler's own timestamp token is added after the embedded ones, and its raw
            // bytes come from GetTokenBytes.
            if (signatureHandler != null && signatureHandler.TimestampToken != null) {
                TimestampToken token = signatureHandler.TimestampToken;
                AddSignatureEntry(token.GetPolicyName(), token.GetHashAlgorithm(), token.GetPolicyId(), token.GetSerialBytes(), token.GetSignerCertificate(), token.GetCertificates(), details, token.GetTokenBytes(), signatureIndex);
                details.SetIsDirty(true);
            }
        }

        /// <summary>
        /// The TSA name is first set from authority and then replaced by the signer's subject
        /// identifier when a signer is present. The signer's sourceBuffers index is stored both as
        /// the entry's error code and as details' validation count.
        /// </summary>
        private void AddSignatureEntry(string entryName, Asn1Time time, string authority, byte[] serialBytes, Certificate2 signer, IList<Certificate2> certificates, SignatureDetails details, byte[] rawToken, int signatureIndex) {
            TimestampInfo info = new TimestampInfo();
            info.SetTimestampTime(entryName);
            info.SetTimeText(PdfUtil.FormatDate(time));
            info.SetTsaName(authority);
            info.SetSerialBytes(serialBytes);
            info.SetRawSerialBytes(rawToken);

            if (signer != null) {
                PdfUtil.AddUniqueEntry(sourceBuffers, signer);
                int signerIndex = PdfUtil.IndexOfEntry(sourceBuffers, signer);
                info.SetErrorCode(signerIndex);
                details.SetValidationCount(signerIndex);
                info.SetTsaName(signer.GetSubjectIdentifier());
            }

            AddCertificates(certificates);
            info.SetSignatureIndex(signatureIndex);
            recipients.Add(info);
        }

        /// <summary>
        /// A PdfException from any one CRL or OCSP entry is reported through OnError 829 with the
        /// entry's raw encoding in hex, and the loop continues; other exception types propagate.
        /// </summary>
        private void AddRevocationResponses(RevocationInfo info) {
            if (info == null) {
                return;
            }

            int count = info.GetCrlCount();
            for (int i = 0; i < count; i++) {
                OcspSingleRequest crl = info.GetCrl(i);
                try {
                    AddCrlResponse(crl);
                } catch (PdfException) {
                    OnError(829, "Ignoring bad CRL responses: " + StringUtil.BytesToHex(crl.RawEncoding));
                }
            }

            count = info.GetOcspCount();
            for (int j = 0; j < count; j++) {
                OcspResponse response = info.GetOcsp(j);
                try {
                    AddOcspResponse(response);
                } catch (PdfException) {
                    OnError(829, "Ignoring bad OCSP responses: " + StringUtil.BytesToHex(response.RawEncoding));
                }
            }
        }

        /// <summary>
        /// The response is skipped when an entry of kind 1 with identical bytes already exists.
        /// AddCrlResponse does the same for kind 0, and PopulateRevocationList relies on these two
        /// kinds.
        /// </summary>
        private void AddOcspResponse(OcspResponse response) {
            int count = signers.Count;
            for (int i = 0; i < count; i++) {
                SignatureDataSource existing = signers[i];
                if (existing.GetSourceKind() == 1 && StringUtil.BytesMatch(existing.GetContent(), response.RawEncoding)) {
                    return;
                }
            }

            SignatureDataSource entry = new SignatureDataSource();
            entry.LoadFromEntry(response);
            signers.Add(entry);
        }

        private void AddCrlResponse(OcspSingleRequest crl) {
            int count = signers.Count;
            for (int i = 0; i < count; i++) {
                SignatureDataSource existing = signers[i];
                if (existing.GetSourceKind() == 0 && StringUtil.BytesMatch(existing.GetContent(), crl.RawEncoding)) {
                    return;
                }
            }

            SignatureDataSource entry = new SignatureDataSource();
            entry.LoadFromRecord(crl);
            signers.Add(entry);
        }

        /// <summary>
        /// CRLs added here are not wrapped in a try, so a PdfException from them propagates; OCSP
        /// failures are reported as 837 and include the exception message.
        /// </summary>
        private void AddRevocationData(CmsSignedMessage cms) {
            if (cms == null) {
                return;
            }

            List<OcspSingleRequest> crls = new List<OcspSingleRequest>();
            cms.CollectCertificates(crls);
            for (int i = 0; i < crls.Count; i++) {
                AddCrlResponse(crls[i]);
            }

            IList<OcspResponse> responses = new List<OcspResponse>();
            cms.CollectCrls(responses);
            for (int j = 0; j < ((ICollection<OcspResponse>)responses).Count; j++) {
                OcspResponse response = responses[j];
                try {
                    AddOcspResponse(response);
                } catch (PdfException ex) {
                    OnError(837, "Ignoring bad OCSP responses: " + StringUtil.BytesToHex(response.RawEncoding) + ". " + PdfException.GetMessage(ex));
                }
            }
        }

        /// <summary>
        /// An empty server clears the timestamp client; a server rejected by IsRemotePath throws 815.
        /// </summary>
        private void SetTimestampAuthority(PdfSignatureHandler handler, string server) {
            if (StringUtil.IsNullOrEmptyText(server)) {
                handler.SetTimestampClient(null);
                return;
            }

            // The transport is built with watcher, and its hash algorithm comes from
            // GetFallbackName.
            if (IsRemotePath(server)) {
                RequestTransport transport = new RequestTransport(watcher);
                ConfigureTimestamp(transport, server, GetFallbackName());
                handler.SetTimestampClient(transport);
                return;
            }

            throw new PdfException(815, "Unsupported timestamp type.");
        }

        private void ConfigurePolicy(PdfSignatureHandler handler) {
            // The alias is replaced by the matching BR.* spelling, so the handler's policy
            // matching does not depend on the case the caller used.
            foreach (string policy in new string[] { "BR.AD_RB_v1_0", "BR.AD_RB_v1_1", "BR.AD_RT_v1_0", "BR.AD_RT_v1_1", "BR.AD_RC_v1_1", "BR.AD_RC_v1_2", "BR.AD_RA_v1_1", "BR.AD_RA_v1_2" }) {
                // All eight names are tested, and alias is normalised to whichever one matches.
                if (IsPolicy(policy)) {
                    alias = policy;
                }
            }
            handler.PolicyIdentifier = alias;

            // policyKind 1 or 2 turns validation embedding off, and 3 or 4 turns it on at the end;
            // the later assignment wins.
            int policyKind = GetNonceLength();
            if (policyKind == 1 || policyKind == 2 || alias.Length > 0 && (IsPolicy("BR.AD_RB_v1_0") || IsPolicy("BR.AD_RB_v1_1") || IsPolicy("BR.AD_RT_v1_0") || IsPolicy("BR.AD_RT_v1_1"))) {
                handler.EmbedValidationInfo = false;
            }

            // Only a default profile is raised to pastEnhanced; a profile already set by the
            // caller is kept.
            if (handler.SignatureProfile == default(PastLevel)) {
                if (policyKind == 1 || policyKind == 2 || policyKind == 3 || policyKind == 4 || alias.Length > 0 && (IsPolicy("BR.AD_RB_v1_0") || IsPolicy("BR.AD_RB_v1_1") || IsPolicy("BR.AD_RT_v1_0") || IsPolicy("BR.AD_RT_v1_1") || IsPolicy("BR.AD_RC_v1_1") || IsPolicy("BR.AD_RC_v1_2") || IsPolicy("BR.AD_RA_v1_1") || IsPolicy("BR.AD_RA_v1_2"))) {
                    handler.SignatureProfile = PastLevel.pastEnhanced;
                }
            }

            // A fixed timestamp server is set only when label is empty and the policy kind is 2 or
            // the alias is an RT, RC or RA policy.
            if (label.Length == 0) {
                if (policyKind == 2 || IsPolicy("BR.AD_RT_v1_0") || IsPolicy("BR.AD_RT_v1_1") || IsPolicy("BR.AD_RC_v1_1") || IsPolicy("BR.AD_RC_v1_2") || IsPolicy("BR.AD_RA_v1_1") || IsPolicy("BR.AD_RA_v1_2")) {
                    SetTimestampAuthority(handler, "https://freetsa.org/tsr");
                }
            }

            // Runs after the false assignment above, so kinds 3 and 4 always end with embedding
            // enabled.
            if (policyKind == 3 || policyKind == 4) {
                handler.EmbedValidationInfo = true;
            }
        }

        private bool IsPolicy(string policy) {
            return string.Equals(alias, policy, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RA aliases force level 1; otherwise ivLength is returned.
        /// </summary>
        private int GetPolicyLevel() {
            if (IsPolicy("BR.AD_RA_v1_1") || IsPolicy("BR.AD_RA_v1_2")) {
                return 1;
            } else {
                return ivLength;
            }
        }

        /// <summary>
        /// The signing time is displayName parsed as a PDF date, or Asn1Time.Create() when parsing
        /// yields a null date. Font sizes and offsets come from the string fields, with fallbacks
        /// of 70, 70, 0 and 0.
        /// </summary>
        private void ConfigureSignatureOptions(PdfDocument2 document, PdfSigner signer) {
            signer.Document = document;
            signer.Name = anchor;

            Asn1Time signingTime = PdfUtil.ParsePdfDate(displayName);
            if (PdfUtil.IsNullDate(signingTime)) {
                signingTime = Asn1Time.Create();
            }

            signer.Lock = signingTime;
            signer.ContactInfo = binding;
            signer.Reason = salt;
            signer.SigningDate = hint;
            signer.IsVerified = isFinal;

            signer.Tracker = new SignatureAppearance();
            signer.Tracker.CopyFrom(channelOptions);
            signer.Tracker.SetDocument(signer);
            signer.Tracker.TextFontSize = PdfUtil.ParseDoubleOrDefault(counter, 70d);
            signer.Tracker.LabelFontSize = PdfUtil.ParseDoubleOrDefault(seed, 70d);
            signer.Tracker.OffsetX = PdfUtil.ParseDoubleOrDefault(pepper, 0d);
            signer.Tracker.OffsetY = PdfUtil.ParseDoubleOrDefault(secret, 0d);

            // reference is read as a page list, checked against the document's annotation count,
            // and applied to the appearance.
            ParsePageList(reference, document.GetAnnotationCount(), signer.Tracker);
        }

        private void ApplyFilterName(AnnotationWriter writer) {
            if (description.Length > 0) {
                writer.SetFilterName(description);
            }
        }

        /// <summary>
        /// An empty hashAlgorithm falls back to SHA256. A connection built from blockCount, url,
        /// region and host is set only when url is non-empty; otherwise ClearConnection removes any
        /// earlier one.
        /// </summary>
        private void ConfigureTimestamp(RequestTransport transport, string server, string hashAlgorithm) {
            string algorithm = "SHA256";
            if (GetLength(hashAlgorithm) > 0) {
                algorithm = hashAlgorithm;
            }

            transport.SetHashAlgorithm(algorithm);
            transport.SetUrl(server);

            if (url.Length > 0) {
                Certificate2 connection = new Certificate2(blockCount, url, region, host);
                transport.SetConnection(connection);
                return;
            }

            transport.ClearConnection();
        }

        /// <summary>
        /// True only when ivLength is 0; a reset sets it to 1.
        /// </summary>
        private bool IsUnrestrictedMode() {
            return ivLength == 0;
        }

        /// <summary>
        /// info is cleared first. Kind 0 entries become CRLs, kind 1 entries become OCSP responses,
        /// and entries of any other kind are skipped.
        /// </summary>
        private void PopulateRevocationList(RevocationInfo info) {
            info.Clear();

            int count = signers.Count;
            for (int i = 0; i < count; i++) {
                SignatureDataSource entry = signers[i];

                if (entry.GetSourceKind() == 0) {
                    info.AddCrl(entry.GetSignatureRecord());
                } else if (entry.GetSourceKind() == 1) {
                    info.AddOcsp(entry.GetSignatureEntry());
                }
            }
        }

        /// <summary>
        /// A null writer is ignored. Writers passing HasObjectNumber(writer, 2) get dataBuffer as
        /// Resolver, and all others get path and source through OnPasswordSet.
        /// </summary>
        private void ApplyEncryption(AnnotationWriter writer) {
            if (writer == null) {
                return;
            }

            if (AnnotationWriter.HasObjectNumber(writer, 2)) {
                ((EncryptionHandler)writer).Resolver = dataBuffer;
            } else {
                writer.OnPasswordSet(path, source);
            }
        }

    }
}
