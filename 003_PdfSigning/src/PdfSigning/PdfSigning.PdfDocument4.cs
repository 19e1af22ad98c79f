/*
 * Updates an existing signature in place, and checks every signature of an opened document,
 * writing per-signature results into chainLinks entries and per-timestamp results into recipients
 * entries. UpdateSignatureAsync resolves an index, with a negative value meaning the last
 * signature, and configures that signature's handler from instance settings. When windowSize is 1
 * it attaches a timestamp and finalizes the signature; otherwise it reads permissions and may add
 * a document timestamp. ValidateSignaturesAsync resets the shared tracker once and verifies
 * signatures in index order. VerifySignatureAsync checks the signature and its byte range, checks
 * each of its timestamps, picks a validation time from those timestamps and the signing date, and
 * validates the signer chain at that time.
 */
using System.Collections.Generic;
namespace PdfSigning {
    internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps {
        public async System.Threading.Tasks.Task UpdateSignatureAsync(int Index)
        {
            // The document must be open before it is checked for a signature, so the two checks
            // run in this order.
            this.EnsureDocumentOpened();
            this.EnsureDocumentSigned();
            // This flag is set before the index and handler checks, so it stays true even if one
            // of the exceptions below is thrown.
            this.isExtended = true;
            int target = Index;
            // A negative index selects the last signature: with 3 signatures, -1 becomes 2. With
            // no signatures it becomes -1, and the next check rejects it.
            if (target < 0) {
                target = this.context.GetSignatureCount() - 1;
            }
            // Both bounds are checked here because an explicit index such as 5, with only 3
            // signatures, skips the branch above.
            if (target >= this.context.GetSignatureCount() || target < 0) {
                throw new PdfException(815, "Index out of bounds.");
            }
            PdfSigner SignatureField = this.context.GetSignature(target);
            // Only a handler that passes this check with 6 is cast to PdfSignatureHandler on the
            // next line; any other handler is refused before the cast.
            if (!AnnotationWriter.HasObjectNumber(SignatureField.GetHandler(), 6)) {
                throw new PdfException(831, "Cannot update this type of signature.");
            }
            PdfSignatureHandler handler = (PdfSignatureHandler)SignatureField.GetHandler();
            this.ConfigureHandler(handler);
            // Extra certificates held in spareBuffers are appended to the handler's own
            // certificate list.
            if (this.spareBuffers.Count > 0) {
                StringUtil.AddAll(handler.Certificates, this.spareBuffers);
            }
            int level = this.GetNonceLength();
            // Only levels 3 and 4 turn on embedding of validation info. Level 4 also receives a
            // default timestamp server below.
            if (level == 3 || level == 4) {
                handler.EmbedValidationInfo = true;
            }
            if (this.isDeferred) {
                this.PopulateRevocationList(handler.SignerCertificates);
            }
            // When no server is set at level 4, a fixed server is written into the label field. It
            // therefore stays set for later calls on this instance.
            if (this.label.Length == 0 && level == 4) {
                this.label = "https://freetsa.org/tsr";
            }
            // When windowSize is 1, the update only adds a signature timestamp and then finalizes.
            // This is refused when no server is known, or when the handler already reports signer
            // info.
            if (this.windowSize == 1) {
                if (this.label.Length == 0) {
                    throw new PdfException(801, "No timestamp server specified.");
                }
                if (handler.GetSignerInfoCount() > 0) {
                    throw new PdfException(831, "Cannot update this type of signature. The timestamp is already present.");
                }
                this.SetTimestampAuthority(handler, this.label);
                // These settings are copied onto the context and the signer before
                // FinalizeSignatureAsync, which runs after all of them.
                this.context.Mode = this.mode;
                SignatureField.ErrorCode = this.retryCount;
                SignatureField.IsSigned = this.maxRetries == 2;
                SignatureField.PageIndex = this.priority;
                this.ApplyFilterName(handler);
                await SignatureField.FinalizeSignatureAsync();
                return;
            }
            // When windowSize is not 1, permissions are read first, and a document timestamp is
            // added only when a server label is present. Lock is set last.
            await SignatureField.ReadPermissionsAsync();
            if (this.label.Length > 0) {
                await this.AddDocumentTimestampAsync();
            }
            SignatureField.Lock = Asn1Time.Create();
        }
        public async System.Threading.Tasks.Task ValidateSignaturesAsync()
        {
            int count = this.context.GetSignatureCount();
            // The count of result slots must equal the number of signatures plus the number of
            // timestamps. For example, 2 signatures and 1 timestamp require 3 chainLinks entries.
            if (this.chainLinks.Count != count + this.context.GetTimestampCount()) {
                throw new PdfException(891, "Invalid signature count.");
            }
            // The tracker is reset once, not once per signature, so any state it keeps carries
            // from one signature to the next.
            this.tracker.Reset();
            int position;
            for (position = 0; position < count; position++) {
                this.PrepareNextSignature();
                await this.VerifySignatureAsync(position);
            }
        }
        private async System.Threading.Tasks.Task VerifySignatureAsync(
          int SignatureIndex)
        {
            PdfSigner entry = this.context.GetSignature(SignatureIndex);
            SignatureDetails outcome = this.chainLinks[SignatureIndex];
            // The mode starts at 0. It stays 0 when verification is skipped or when the handler
            // passes neither type check below.
            outcome.SetExtensionIdentifierMode(0);
            Asn1Time bestTime = null;
            // These single-element arrays act as out-parameters for ResolveCheckFlags. Both
            // default to true.
            bool[] verifyFlags = new bool[] { true };
            bool[] checkFlags = new bool[] { true };
            if (AnnotationWriter.HasObjectNumber(entry.GetHandler(), 6))
            {
                PdfSignatureHandler signature = (PdfSignatureHandler)entry.GetHandler();
                this.ResolveCheckFlags(SignatureIndex, verifyFlags, checkFlags);
                int resultCode = 0;
                if (verifyFlags[0])
                {
                    this.PrepareVerification(signature);
                    try
                    {
                        bool signatureValid;
                        bool byteRangeValid;
                        signatureValid = await entry.ValidateAsync(true);
                        byteRangeValid = await entry.IsByteRangeValidAsync();
                        this.CollectHandlerCertificates(signature);
                        // The mode is 1 only when both the signature and the byte range pass. A
                        // failure is mapped from ValidationResult: code 3 for casvSignerNotFound,
                        // code 2 otherwise. A thrown PdfException gives code 4.
                        if (signatureValid && byteRangeValid) {
                            outcome.SetExtensionIdentifierMode(1);
                        } else {
                            switch (signature.ValidationResult)
                            {
                                case SignatureValidity.casvSignerNotFound:
                                    outcome.SetExtensionIdentifierMode(3);
                                    break;
                                case SignatureValidity.casvSignatureCorrupted:
                                    outcome.SetExtensionIdentifierMode(2);
                                    break;
                                default:
                                    outcome.SetExtensionIdentifierMode(2);
                                    break;
                            }
                        }
                    }
                    catch (PdfException)
                    {
                        outcome.SetExtensionIdentifierMode(4);
                    }
                    // A document timestamp that validated is named by its parsed timestamp date. A
                    // trusted timestamp found below can replace this name.
                    if (signature.SignatureProfile == PastLevel.pastDocumentTimestamp
                      && outcome.GetExtensionIdentifierMode() == 1)
                    {
                        outcome.SetSignatureName(PdfUtil.FormatDate(signature.ParsedTimestamp.GetHashAlgorithm()));
                    }
                    // entryIndex counts only the recipients that belong to this signature, and it
                    // indexes into the tokens collected from the CMS data.
                    int entryIndex = 0;
                    IList<byte[]> timestampTokens = new List<byte[]>();
                    signature.CmsBuilder.CollectTimestampTokens(timestampTokens);
                    int tokenCount = timestampTokens.Count;
                    TimestampToken parsedToken = null;
                    byte[] tokenBytes = null;
                    TimestampToken tokenParser = new TimestampToken();
                    // The signing date is parsed once from GetMessage. It is used as a chain time
                    // for timestamps and as a candidate time for the signer check.
                    Asn1Time signingTime = PdfUtil.ParsePdfDate(this.GetMessage());
                    for (int timestampIndex = 0; timestampIndex < this.recipients.Count; timestampIndex++)
                    {
                        TimestampInfo timestampCheck = this.recipients[timestampIndex];
                        if (timestampCheck.GetSignatureIndex() != SignatureIndex)
                        {
                            continue;
                        }
                        // After all collected tokens are used, one more matching recipient may
                        // take the handler's own TimestampToken. With 2 collected tokens,
                        // recipients 0 and 1 use the list and recipient 2 uses TimestampToken. A
                        // fourth recipient reaches the throw.
                        if (entryIndex == tokenCount && signature.TimestampToken != null)
                        {
                            parsedToken = signature.TimestampToken;
                        }
                        else
                        {
                            if (entryIndex >= tokenCount)
                            {
                                throw new PdfException(891, "Inconsistent state.");
                            }
                            // Clearing parsedToken forces a parse of the raw bytes. A token from
                            // an earlier iteration is therefore never reused for this entry.
                            parsedToken = null;
                            tokenBytes = timestampTokens[entryIndex];
                        }
                        timestampCheck.SetTimestampResult(0);
                        Certificate2 tokenSigner = null;
                        if (parsedToken == null)
                        {
                            try
                            {
                                tokenParser.Parse(tokenBytes);
                                parsedToken = tokenParser;
                            }
                            catch (PdfException ex)
                            {
                                // A parse failure is logged instead of thrown. parsedToken then
                                // stays null, and the timestamp gets result 4.
                                this.WriteEntry(2,
                                  "Failed to parse CMS timestamp. " + PdfException.Describe(ex),
                                  "Timestamp");
                            }
                        }
                        Asn1Time tokenTime = null;
                        if (parsedToken != null)
                        {
                            tokenSigner = parsedToken.GetSignerCertificate();
                            tokenTime = parsedToken.GetHashAlgorithm();
                        }
                        // A negative error code counts as unassigned. The token signer is added to
                        // sourceBuffers at most once, and its position there is stored.
                        if (tokenSigner != null && timestampCheck.GetErrorCode() < 0)
                        {
                            PdfUtil.AddUniqueEntry(this.sourceBuffers, tokenSigner);
                            timestampCheck.SetErrorCode(PdfUtil.IndexOfEntry(this.sourceBuffers, tokenSigner));
                        }
                        bool timestampValid = false;
                        // Timestamp results are set as follows: 4 when the token is unparsed or
                        // verification throws, 3 when there is no signer certificate, 2 when the
                        // token carries an error message or fails verification, and 1 when it
                        // verifies.
                        if (parsedToken == null)
                        {
                            timestampCheck.SetTimestampResult(4);
                        }
                        else
                        {
                            if (tokenSigner == null)
                            {
                                timestampCheck.SetTimestampResult(3);
                            }
                            else
                            {
                                try
                                {
                                    if (parsedToken.GetErrorMessage().Length > 0)
                                    {
                                        timestampCheck.SetTimestampResult(2);
                                    }
                                    else
                                    {
                                        timestampValid = signature.CmsBuilder.VerifyTimestamp(parsedToken);
                                        if (timestampValid)
                                        {
                                            timestampCheck.SetTimestampResult(1);
                                        }
                                        else
                                        {
                                            timestampCheck.SetTimestampResult(2);
                                        }
                                    }
                                }
                                catch (PdfException)
                                {
                                    timestampValid = false;
                                    timestampCheck.SetTimestampResult(4);
                                }
                            }
                        }
                        int chainResult = 0;
                        if (tokenSigner != null && timestampValid)
                        {
                            Asn1Time validationTime;
                            // The token's own time is used for the chain check only when isClosed
                            // is set and the token has a time; otherwise the signing date is used.
                            if (this.isClosed && tokenTime != null) {
                                validationTime = tokenTime;
                            } else {
                                validationTime = signingTime;
                            }
                            int[] chainStatus = new int[1];
                            int[] chainDetail = new int[1];
                            TextBuilder chainLog = new TextBuilder();
                            await this.tracker.ValidateChainAsync(tokenSigner, parsedToken.GetCertificates(), validationTime, chainStatus, chainDetail, chainLog);
                            chainResult = chainStatus[0];
                            timestampCheck.SetChainResult(chainStatus[0]);
                        }
                        // Only a timestamp that verified, has a time and has chain result 1 can
                        // set bestTime. bestTime is replaced whenever CompareDates(bestTime,
                        // tokenTime) is positive.
                        if (timestampValid && tokenTime != null && chainResult == 1)
                        {
                            if (PdfUtil.IsNullDate(bestTime) || PdfUtil.CompareDates(bestTime, tokenTime) > 0) {
                                bestTime = tokenTime;
                            }
                        }
                        this.ReportTimestamp(timestampCheck);
                        entryIndex++;
                    }
                    if (!PdfUtil.IsNullDate(bestTime))
                    {
                        outcome.SetSignatureName(PdfUtil.FormatDate(bestTime));
                    }
                    // When isClosed is set, a present signing date overrides any timestamp time.
                    // When it is not set, the signing date is used only if bestTime is unset or
                    // CompareDates ranks bestTime above it. With no signing date and no timestamp
                    // time, the time comes from the date parsed from GetDocumentPath (only when
                    // isClosed) or else from Asn1Time.Create().
                    if (checkFlags[0])
                    {
                        Asn1Time messageTime = signingTime;
                        if (!PdfUtil.IsNullDate(messageTime))
                        {
                            if (this.isClosed)
                            {
                                bestTime = messageTime;
                            }
                            else if (PdfUtil.IsNullDate(bestTime) || PdfUtil.CompareDates(bestTime, messageTime) > 0)
                            {
                                bestTime = messageTime;
                            }
                        }
                        else if (PdfUtil.IsNullDate(bestTime))
                        {
                            if (this.isClosed)
                            {
                                bestTime = PdfUtil.ParsePdfDate(outcome.GetDocumentPath());
                                if (PdfUtil.IsNullDate(bestTime)) {
                                    bestTime = Asn1Time.Create();
                                }
                            }
                            else
                            {
                                bestTime = Asn1Time.Create();
                            }
                        }
                        // The first status goes into the permissions; the second goes into extra
                        // space and is reported through SetBounds.
                        int[] statusCodes = new int[1];
                        int[] secondaryStatus = new int[1];
                        TextBuilder validationLog = new TextBuilder();
                        await this.tracker.ValidateChainAsync(signature.Resolver, null, bestTime, statusCodes, secondaryStatus, validationLog);
                        resultCode = secondaryStatus[0];
                        outcome.SetPermissions(statusCodes[0]);
                        outcome.SetExtraSpace(resultCode);
                    }
                    // resultCode stays 0 when the chain check is skipped, so SetBounds then
                    // receives 0 as its last argument.
                    this.SetBounds(SignatureIndex, outcome.GetExtensionIdentifierMode(), outcome.GetPermissions(), resultCode);
                }
                else
                {
                    outcome.SetExtensionIdentifierMode(0);
                }
                return;
            }
            // Handlers that pass the check with 2 are treated as EncryptionHandler. They get no
            // timestamp processing, and bestTime is rebuilt only from dates.
            if (!AnnotationWriter.HasObjectNumber(entry.GetHandler(), 2))
            {
                return;
            }
            EncryptionHandler legacySignature = (EncryptionHandler)entry.GetHandler();
            int legacyResultCode = 0;
            this.ResolveCheckFlags(SignatureIndex, verifyFlags, checkFlags);
            if (verifyFlags[0])
            {
                try
                {
                    bool legacyValid;
                    bool legacyByteRangeValid;
                    legacyValid = await entry.ValidateAsync(true);
                    legacyByteRangeValid = await entry.IsByteRangeValidAsync();
                    this.AddCertificates(legacySignature.Certificates);
                    if (legacyValid && legacyByteRangeValid)
                    {
                        outcome.SetExtensionIdentifierMode(1);
                    }
                    else
                    {
                        outcome.SetExtensionIdentifierMode(2);
                    }
                }
                catch (PdfException)
                {
                    outcome.SetExtensionIdentifierMode(4);
                }
                // Unlike the branch above, a present signing date is always used here, whatever
                // isClosed is. Without one, the time falls back to the date from GetDocumentPath
                // and then to Asn1Time.Create().
                bestTime = null;
                if (checkFlags[0])
                {
                    Asn1Time legacyTime = PdfUtil.ParsePdfDate(this.GetMessage());
                    if (!PdfUtil.IsNullDate(legacyTime))
                    {
                        bestTime = legacyTime;
                    }
                    else if (PdfUtil.IsNullDate(bestTime))
                    {
                        bestTime = PdfUtil.ParsePdfDate(outcome.GetDocumentPath());
                        if (PdfUtil.IsNullDate(bestTime)) {
                            bestTime = Asn1Time.Create();
                        }
                    }
                    int[] legacyStatusCodes = new int[1];
                    int[] legacySecondaryStatus = new int[1];
                    TextBuilder legacyLog = new TextBuilder();
                    await this.tracker.ValidateChainAsync(legacySignature.Resolver, null, bestTime, legacyStatusCodes, legacySecondaryStatus, legacyLog);
                    legacyResultCode = legacySecondaryStatus[0];
                    outcome.SetPermissions(legacyStatusCodes[0]);
                    outcome.SetExtraSpace(legacyResultCode);
                }
                this.SetBounds(SignatureIndex, outcome.GetExtensionIdentifierMode(), outcome.GetPermissions(), legacyResultCode);
            }
            else
            {
                outcome.SetExtensionIdentifierMode(0);
            }
        }
    }
}
