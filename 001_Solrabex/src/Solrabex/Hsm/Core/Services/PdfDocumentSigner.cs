/*
 * Signs PDF documents through an HSM service whose keys never enter this process: the public
 * SignAsync overloads gather the input bytes, a Certificate (by partition and label, or by
 * customer code) and a SignatureAppearance, then pass a stream to the stream overload. That
 * overload may re-encrypt the document with the owner password and the permission flags, adds one
 * signature entry, builds its widget with ApplyAppearance, and saves. During that save, a
 * remote-sign callback sends the digest to the HSM. Permissions, owner password and timestamp
 * settings are instance state read by every later signing, so set them before calling SignAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using Solrabex.Hsm.Domain.Models;
using iText.IO.Font;
using SBCertValidator;
using SBCRLStorage;
using SBCustomCertStorage;
using SBHTTPSClient;
using SBHTTPTSPClient;
using SBPAdES;
using SBPDF;
using SBPDFCore;
using SBPDFSecurity;
using SBX509;
using SBX509Ext;
using SkiaSharp;

namespace Solrabex.Hsm.Core.Services;

internal class PdfDocumentSigner : BaseDocumentSigner, IPdfDocumentSigner
{
    /// <summary>
    /// Certificates fetched by GetSigningCertificateAsync are kept here, and certLabelIndex maps
    /// each label to its position in this storage so that later signings with the same label skip
    /// the HSM round trip.
    /// </summary>
    private readonly TElMemoryCertStorage localCertStorage;
    private readonly ConcurrentDictionary<string, int> certLabelIndex;

    private const string SignatureTextSubjectPlaceholder = "{subject}";

    /// <summary>
    /// DecryptionModeDefault is used for the first Open; DecryptionModeUseHandler is set before
    /// every reopen that follows an encrypt-and-save step.
    /// </summary>
    private const short DecryptionModeDefault = 0;
    private const short DecryptionModeUseHandler = 2;
    private const int EncryptionAlgorithmAes256 = 28677;
    private const int HashAlgorithmSha256 = 28934;

    /// <summary>
    /// Stored by SetExternalSigner and only tested when the remote-sign event is wired.
    /// </summary>
    private IPdfExternalSigner externalSignInstance;

    /// <summary>
    /// TimestampServiceUrl and TimestampServiceEnable are set together by SetTimestampServer, and
    /// nothing in this class sets the flag back to false.
    /// </summary>
    private string TimestampServiceUrl { get; set; }

    private bool TimestampServiceEnable { get; set; }

    /// <summary>
    /// Checked against the catalog Metadata entry, which SignAsync treats as marking a PDF/A
    /// document, to decide whether such a document may still be encrypted.
    /// </summary>
    public bool IgnorePdfAEncryptionStandard { get; set; }
    
    /// <summary>
    /// Applied as owner password on every encryption in SignAsync and used again to decrypt the
    /// reopened document before the signature is added.
    /// </summary>
    private string ownerPassword = "PDF@dmin";

    /// <summary>
    /// Serializes adding a certificate to localCertStorage with recording its index, so the index
    /// stored for a label comes from the same add.
    /// </summary>
    private readonly object certLabelIndexLock = new();

    /// <summary>
    /// Read by SetPermission each time SignAsync encrypts; DefaultSign until AddPdfPermission or
    /// SetPdfPermission changes it.
    /// </summary>
    public PdfPermission PdfPermissions { get; private set; } = PdfPermission.DefaultSign;

    /// <summary>
    /// Initializes the PDF, PAdES and security units and registers HTTP retrievers for CRLs, OCSP
    /// and certificates. Both public-key handlers are unregistered and then registered again with
    /// exceptions swallowed, so a registration error does not stop construction. Dispose
    /// unregisters them again.
    /// </summary>
    public PdfDocumentSigner(IHsmService hsmService) : base(hsmService)
    {
        SBPDF.__Global.Initialize();
        SBPAdES.__Global.Initialize();
        SBPDFSecurity.__Global.Initialize();
        SBHTTPCRL.__Global.RegisterHTTPCRLRetrieverFactory();
        SBHTTPOCSPClient.__Global.RegisterHTTPOCSPClientFactory();
        SBHTTPCertRetriever.__Global.RegisterHTTPCertificateRetrieverFactory();
        SBPDF.__Global.UnregisterSecurityHandler(TElPDFPublicKeySecurityHandler.MetaClass.Instance);
        SBPDF.__Global.UnregisterSecurityHandler(TElPDFAdvancedPublicKeySecurityHandler.MetaClass.Instance);
        try
        {
            SBPDF.__Global.RegisterSecurityHandler(TElPDFPublicKeySecurityHandler.MetaClass.Instance);
        }
        catch
        {
        }

        try
        {
            SBPDF.__Global.RegisterSecurityHandler(TElPDFAdvancedPublicKeySecurityHandler.MetaClass.Instance);
        }
        catch
        {
        }

        // Makes legacy code page encodings available through Encoding.GetEncoding; the FontCache
        // result below is discarded and its failures are ignored.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            new FontCache();
        }
        catch
        {
        }

        localCertStorage = new TElMemoryCertStorage();
        certLabelIndex = new ConcurrentDictionary<string, int>();
    }

    /// <summary>
    /// Adds one flag with a bitwise OR, keeping the others; for example DefaultSign plus
    /// AllowModify leaves both set. Returns early when the flag is already present.
    /// </summary>
    public void AddPdfPermission(PdfPermission pdfPermission)
    {
        if (PdfPermissions.HasFlag(pdfPermission))
        {
            return;
        }

        PdfPermissions |= pdfPermission;
    }

    /// <summary>
    /// Replaces every flag at once, unlike AddPdfPermission.
    /// </summary>
    public void SetPdfPermission(PdfPermission pdfPermission)
    {
        PdfPermissions = pdfPermission;
    }
    
    /// <summary>
    /// Set the owner password for PDF. Default is "PDF@dmin"
    /// </summary>
    /// <param name="password"></param>
    public void SetOwnerPassword(string password)
    {
        ownerPassword = password;
    }

    /// <summary>
    /// Only the first PageDisplays entry is used. Page 0 shows the widget on every page, page 1
    /// keeps the default placement, and page n above 1 clears page index 0 and selects zero-based
    /// index n-1. Width and Height are treated as far-corner coordinates: PosX 50 with Width 250
    /// gives a widget 200 wide.
    /// </summary>
    private static void ApplyAppearance(TElPDFSignature sig, SignatureAppearance sap)
    {
        if (sap?.PageDisplays == null || sap.PageDisplays.Count == 0)
        {
            sig.Invisible = true;
            return;
        }

        sig.WidgetProps.AutoAdjustEncoding = true;

        SignatureAppearancePage display = sap.PageDisplays[0];
        if (display.Page == 0)
        {
            sig.WidgetProps.ShowOnAllPages = true;
        }
        else if (display.Page > 1)
        {
            sig.WidgetProps.SetPagesToPlaceOn(0, false);
            sig.WidgetProps.SetPagesToPlaceOn(display.Page - 1, true);
        }

        sig.WidgetProps.OffsetX = (int)display.PosX;
        sig.WidgetProps.OffsetY = (int)display.PosY;
        sig.WidgetProps.Width = (int)display.Width - (int)display.PosX;
        sig.WidgetProps.Height = (int)display.Height - (int)display.PosY;

        sig.WidgetProps.SaveStringsInUnicodeEncoding = true;
        // Overrides the time set in SignAsync so that the timestamp text below is formatted from
        // this exact value.
        sig.SigningTime = DateTime.UtcNow;

        double fontSize = sap.FontSize.GetValueOrDefault(10d);
        // y is passed as the first coordinate of every text line: 2 with no logo, or the widget
        // height when a logo sits at the left.
        int y = 2;

        // Falls back to the author name when no format is given. The four literal characters
        // backslash, r, backslash, n become real line breaks, so configured text can hold several
        // lines.
        string displayText = (display.DisplayTextFormat ?? sig.AuthorName)
            .Replace(SignatureTextSubjectPlaceholder, sig.AuthorName)
            .Replace("\\r\\n", Environment.NewLine);

        
        // parse timestamp format
        Match results = timestampFormat.Match(displayText);
        // For "{timestamp:[HH:mm](en-US)}", group 1 is "HH:mm" and group 2 is "(en-US)", which
        // Substring trims to "en-US". Without a culture, ToString receives null and uses the
        // current culture. Only the first match supplies the format, but Replace substitutes every
        // match with that one text.
        if (results.Success)
        {
            string format = results.Result("$1");
            string cultureName = results.Result("$2").Trim();
            CultureInfo culture = null;
            if (!string.IsNullOrWhiteSpace(cultureName))
            {
                cultureName = cultureName.Substring(1, cultureName.Length - 2);
                culture = CultureInfo.GetCultureInfo(cultureName);
            }

            // Construct time zone adjustments according to config
            const string timeZoneICT = "ICT";
            // Only the exact value "ICT" shifts the time, by +7 hours, so 03:00 UTC is shown as
            // 10:00. Any other value, including null, leaves UTC.
            int timeZoneOffset = 0;
            if (display.TimeZone == timeZoneICT)
                timeZoneOffset = 7;

            string timestampDisplayText =
                sig.SigningTime.AddHours(timeZoneOffset).ToString(format, culture);
            displayText = timestampFormat.Replace(displayText, timestampDisplayText);
        }
        
        // parse logo
        if (display.Picture is { Length: > 0 })
        {
            int logoSize = sig.WidgetProps.Height - 6;
            // Add picture and text placeholders.
            var img = new TElPDFImage();
            using (var memoryInput = new MemoryStream(display.Picture))
            {
                using (SKBitmap input = SKBitmap.Decode(memoryInput))
                {
                    img.Width = input.Width;
                    img.Height = input.Height;
                    using (var output = new MemoryStream())
                    {
                        input.Encode(output, SKEncodedImageFormat.Jpeg, 80);
                        img.Data = output.ToArray();
                    }
                }
            }

            img.ImageType = TSBPDFImageType.itCompressed;
            sig.WidgetProps.AddImage(img, 2F, 2F, logoSize, logoSize);

            // remaining text will be displayed after image
            y = sig.WidgetProps.Height;
        }

        // parse default text
        string[] tokens = displayText.Split(Environment.NewLine, StringSplitOptions.None).Reverse().ToArray();
        int len = tokens.Length;
        int margin = (sig.WidgetProps.Height - (int)(fontSize * len)) / 2;
        for (int i = 0; i < len; i++)
        {
            sig.WidgetProps.CustomText.Add(tokens[i], y, i * fontSize + margin, fontSize);
        }

        // set font for all properties
        sig.WidgetProps.AddTrueTypeFont(sap.FontName ?? "angsau", displayText.Replace(Environment.NewLine, string.Empty));
    }

    /// <summary>
    /// No password and a null appearance, so ApplyAppearance makes the signature invisible.
    /// </summary>
    public async Task<byte[]> SignAsync(int partitionNo, string certLabel, byte[] inputBinary)
    {
        return await SignAsync(inputBinary, new Certificate { CertificateLabel = certLabel, PartitionNo = partitionNo }, null, (SignatureAppearance)null);
    }

    public Task<bool> SignAsync(int partitionNo, string certLabel, string inputPath, string outputPath)
    {
        return SignAsync(partitionNo, certLabel, inputPath, outputPath, null);
    }

    /// <summary>
    /// Reads the whole file and passes appearance id 0, which resolves to the certificate's default
    /// appearance. It writes the result to outputPath and returns true; any failure propagates as
    /// an exception instead of false.
    /// </summary>
    public async Task<bool> SignAsync(int partitionNo, string certLabel, string inputPath, string outputPath, string password)
    {
        byte[] input = await File.ReadAllBytesAsync(inputPath);

        byte[] signed = await SignAsync(input,
            new Certificate { PartitionNo = partitionNo, CertificateLabel = certLabel },
            password, 0);

        // save the result to a new file
        await File.WriteAllBytesAsync(outputPath, signed);
        return true;
    }

    /// <summary>
    /// The bytes are copied into a MemoryStream that the stream overload rewrites on each save, so
    /// ToArray returns the encrypted and signed document.
    /// </summary>
    public async Task<byte[]> SignAsync(byte[] bytes, Certificate cert, string password, SignatureAppearance sap)
    {
        TElX509Certificate signingCertificate = await GetSigningCertificateAsync(cert.PartitionNo, cert.CertificateLabel);
        using var io = new MemoryStream();
        await io.WriteAsync(bytes);
        await SignAsync(io, cert, signingCertificate, password, sap);
        return io.ToArray();
    }

    public async Task<byte[]> SignAsync(byte[] bytes, string customerCode, string password, int signatureAppearanceId)
    {
        Certificate cert = await hsmService.FindCertificateInfoByCustomerCode(customerCode);
        return await SignAsync(bytes, cert, password, signatureAppearanceId);
    }

    /// <summary>
    /// Id 0 falls back to the certificate's default id, or to 0 if it has none. Whatever the
    /// service returns is passed to ApplyAppearance, where null or no page displays means an
    /// invisible signature.
    /// </summary>
    public async Task<byte[]> SignAsync(byte[] bytes, Certificate cert, string password, int signatureAppearanceId)
    {
        if (signatureAppearanceId == 0)
        {
            // Using Default Signature Appearance
            signatureAppearanceId = cert.DefaultSignatureAppearanceId.GetValueOrDefault(0);
        }

        SignatureAppearance sap = await hsmService.GetSignatureAppearanceAsync(signatureAppearanceId);

        return await SignAsync(bytes, cert, password, sap);
    }

    public async Task<bool> SignAsync(string customerCode, string inputPath, string outputPath, string password)
    {
        byte[] input = await File.ReadAllBytesAsync(inputPath);
        byte[] signed = await SignAsync(input, await hsmService.FindCertificateInfoByCustomerCode(customerCode), password, 0);
        await File.WriteAllBytesAsync(outputPath, signed);
        return true;
    }

    public async Task SignAsync(Stream io, Certificate cert, TElX509Certificate signingCertificate, string password, SignatureAppearance sap)
    {
        // Signing encrypts unless the document is PDF/A and IgnorePdfAEncryptionStandard is unset:
        // when a user password is accepted that is used, otherwise only
        // the owner password with SetPermission's rights is applied.
        bool isPasswordSet = false;
        // Holds only the signing certificate, for the handler's CertStorage; both this storage and
        // the document are disposed when the method returns.
        using var certStorage = new TElMemoryCertStorage();
        certStorage.Add(signingCertificate, true);

        using var pdf = new TElPDFDocument();

        pdf.DecryptionMode = DecryptionModeDefault;
        pdf.Open(io);
        pdf.Compress = true;
        TElPDFObject metaData = pdf.DocumentCatalog.GetItemByName("Metadata");
        if (metaData == null || (IgnorePdfAEncryptionStandard && !string.IsNullOrEmpty(password)))
        {
            // An already encrypted input is decrypted with the supplied password set as its owner
            // password, then saved and reopened before the new encryption is applied.
            if (pdf.Encrypted)
            {
                (pdf.EncryptionHandler as TElPDFPasswordSecurityHandler).OwnerPassword = password;
                pdf.Decrypt();
                await pdf.CloseAsync(true);
                pdf.DecryptionMode = DecryptionModeUseHandler;
                pdf.Open(io);
            }

            // Encrypt followed by CloseAsync(true) writes the encrypted document back into io. The
            // reopen and Decrypt with ownerPassword then let the signature be added to content
            // that stays encrypted in the saved output.
            using (var encHandler = new TElPDFPasswordSecurityHandler())
            {
                pdf.EncryptionHandler = encHandler;
                encHandler.OwnerPassword = ownerPassword;
                encHandler.UserPassword = password;
                encHandler.StreamEncryptionAlgorithm = EncryptionAlgorithmAes256;
                encHandler.StringEncryptionAlgorithm = EncryptionAlgorithmAes256;
                encHandler.StreamEncryptionKeyBits = 0;
                encHandler.StringEncryptionKeyBits = 0;
                SetPermission(encHandler);
                pdf.Encrypt();
                await pdf.CloseAsync(true);

                pdf.DecryptionMode = DecryptionModeUseHandler;
            }

            pdf.Open(io);
            (pdf.EncryptionHandler as TElPDFPasswordSecurityHandler).OwnerPassword = ownerPassword;
            pdf.Decrypt();
            isPasswordSet = true;
        }
        else if (!string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("PDF/A standard does not allow Encryption");
        }
        
        // Reached only for a document with Metadata when IgnorePdfAEncryptionStandard is set and
        // no password was given; a document without Metadata already took the branch above even
        // with an empty password.
        if (!isPasswordSet && (metaData == null || IgnorePdfAEncryptionStandard))
        {
            using (var encHandler = new TElPDFPasswordSecurityHandler())
            {
                pdf.EncryptionHandler = encHandler;
                encHandler.OwnerPassword = ownerPassword;
                encHandler.StreamEncryptionAlgorithm = EncryptionAlgorithmAes256;
                encHandler.StringEncryptionAlgorithm = EncryptionAlgorithmAes256;
                encHandler.StreamEncryptionKeyBits = 0;
                encHandler.StringEncryptionKeyBits = 0;
                SetPermission(encHandler);
                pdf.Encrypt();
                await pdf.CloseAsync(true);

                pdf.DecryptionMode = DecryptionModeUseHandler;
            }

            pdf.Open(io);
            (pdf.EncryptionHandler as TElPDFPasswordSecurityHandler).OwnerPassword = ownerPassword;
            pdf.Decrypt();
        }

        using var handler = new TElPDFAdvancedPublicKeySecurityHandler();
        // The signature is produced during the final CloseAsync(true). Because RemoteSigningMode
        // is set, the handler raises OnRemoteSign there with the hash, and handler.Tag carries the
        // Certificate so the callback knows which HSM key to use.
        int sigIndex = pdf.AddSignature();
        TElPDFSignature sig = pdf.GetSignatureEntry(sigIndex);

        // Set before ApplyAppearance, which then supplies the widget's geometry, text, image and
        // font.
        sig.WidgetProps.IgnoreExistingAppearance = true;
        sig.SigningTime = DateTime.UtcNow;
        sig.WidgetProps.DisableAutoProperties();
        sig.AuthorName = signingCertificate.SubjectName.CommonName;

        ApplyAppearance(sig, sap);

        sig.Handler = handler;
        handler.Tag = cert;
        handler.HashAlgorithm = HashAlgorithmSha256;
        handler.CertStorage = certStorage;
        handler.RemoteSigningMode = true;
        
        if (externalSignInstance == null)
            handler.OnRemoteSign += SigHandler_OnRemoteSignAsync;
        else
            handler.OnRemoteSign += SigHandler_OnRemoteSignAsync;

        handler.PAdESSignatureType = TSBPAdESSignatureType.pastEnhanced;

        // Adds chain certificates from index 1 onwards as custom revocation info and has
        // revocation data collected with complete chain validation. The timestamp is requested
        // from TimestampServiceUrl. The using-declared clients stay alive until after the
        // CloseAsync that signs, and the early return skips the settings below.
        if (TimestampServiceEnable)
        {
            for (int i = 1; i < signingCertificate.Chain.Count; i++)
            {
                handler.CustomRevocationInfo.Certificates.Add(signingCertificate.Chain.GetCertificate(i), false);
            }

            handler.AutoCollectRevocationInfo = true;
            handler.ForceCompleteChainValidation = true;
            handler.IncludeRevocationInfoToAdbeAttribute = true;
            handler.CustomName = "Adobe.PPKLite";

            using var httpClient = new TElHTTPSClient();
            using var tspClient = new TElHTTPTSPClient
            {
                HTTPClient = httpClient,
                URL = TimestampServiceUrl,
                HashAlgorithm = HashAlgorithmSha256,
                CMSSignHashAlgorithm = HashAlgorithmSha256
            };

            handler.TSPClient = tspClient;
            handler.OnCertValidatorPrepared += Handler_OnCertValidatorPrepared;

            handler.ReuseCollectedRevocationInfo = true;
            await pdf.CloseAsync(true);
            return;
        }

        // Without a timestamp server no revocation data is gathered and chain validation errors
        // are ignored, so signing needs no network lookups.
        handler.IncludeRevocationInfoToAdbeAttribute = false;
        handler.AutoCollectRevocationInfo = false;
        handler.IgnoreChainValidationErrors = true;
        handler.CustomName = "Adobe.PPKMS";
        await pdf.CloseAsync(true);
    }

    /// <summary>
    /// On a cache miss the certificate is fetched from the HSM outside the lock, converted, given
    /// its PKCS11Label and added. TryAdd keeps whichever index was recorded first for a label.
    /// </summary>
    private async Task<TElX509Certificate> GetSigningCertificateAsync(int partitionNo, string certificateLabel)
    {
        if (certLabelIndex.TryGetValue(certificateLabel, out int index))
        {
            return localCertStorage.GetCertificates(index);
        }

        var certificate = await hsmService.GetCertificateAsync(partitionNo, certificateLabel);
        lock (certLabelIndexLock)
        {
            TElX509Certificate signingCertificate = certificate.ToTElX509Certificate();
            signingCertificate.PKCS11Label = certificateLabel;
            localCertStorage.Add(signingCertificate, true);
            certLabelIndex.TryAdd(certificateLabel, localCertStorage.IndexOf(signingCertificate));

            return signingCertificate;
        }
    }

    /// <summary>
    /// EnableAll grants everything; otherwise every right starts disabled and only the flagged ones
    /// are enabled, with Print turning on both print qualities. For example, Print combined with
    /// AllowModify enables Modify, HighQualityPrint and LowQualityPrint only.
    /// </summary>
    private void SetPermission(TElPDFPasswordSecurityHandler encHandler)
    {
        if (PdfPermissions.HasFlag(PdfPermission.EnableAll))
        {
            encHandler.Permissions.EnableAll();
        }
        else
        {
            encHandler.Permissions.DisableAll();
            encHandler.Permissions.Modify = PdfPermissions.HasFlag(PdfPermission.AllowModify);
            encHandler.Permissions.Extract = PdfPermissions.HasFlag(PdfPermission.AllowExtract);
            encHandler.Permissions.Annotations = PdfPermissions.HasFlag(PdfPermission.AllowAnnotations);
            encHandler.Permissions.FillInForms = PdfPermissions.HasFlag(PdfPermission.AllowFillInForms);
            encHandler.Permissions.ExtractAcc = PdfPermissions.HasFlag(PdfPermission.AllowExtractAcc);
            encHandler.Permissions.Assemble = PdfPermissions.HasFlag(PdfPermission.AllowAssemble);
            encHandler.Permissions.HighQualityPrint =
                PdfPermissions.HasFlag(PdfPermission.Print) || PdfPermissions.HasFlag(PdfPermission.AllowHighQualityPrint);
            encHandler.Permissions.LowQualityPrint =
                PdfPermissions.HasFlag(PdfPermission.Print) || PdfPermissions.HasFlag(PdfPermission.AllowLowQualityPrint);
        }
    }

    /// <summary>
    /// Raised by the signature handler during save. The hash is wrapped by CreateDigestInfo, and
    /// the result is signed by the HSM with the partition and label taken from the handler's Tag.
    /// Any sender other than the advanced handler throws NotSupportedException.
    /// </summary>
    private async Task<byte[]> SigHandler_OnRemoteSignAsync(object sender, byte[] hash)
    {
        var sigHandler = sender as TElPDFAdvancedPublicKeySecurityHandler;
        if (sigHandler == null)
            throw new NotSupportedException();

        Certificate cert = sigHandler.Tag as Certificate;
              
        byte[] digest = CreateDigestInfo(hash);

        return await hsmService.SignHash(digest, cert.PartitionNo, cert.CertificateLabel, 1);
    }

    public void SetExternalSigner(IPdfExternalSigner signer)
    {
        externalSignInstance = signer;
    }

    /// <summary>
    /// A null or empty url throws ArgumentNullException; otherwise every later SignAsync takes the
    /// timestamp and revocation path.
    /// </summary>
    public void SetTimestampServer(string url)
    {
        if (string.IsNullOrEmpty(url))
            throw new ArgumentNullException(nameof(url));

        TimestampServiceUrl = url;
        TimestampServiceEnable = true;
    }

    /// <summary>
    /// Attached in the timestamp path so that each validator fetches CRLs through the custom
    /// retriever and accepts self-signed certificates as trusted.
    /// </summary>
    private static void Handler_OnCertValidatorPrepared(object Sender, ref TElX509CertificateValidator CertValidator, TElX509Certificate Cert)
    {
        CertValidator.OnBeforeCRLRetrieverUse += CertValidator_OnBeforeCRLRetrieverUse;
        CertValidator.ImplicitlyTrustSelfSignedCertificates = true;
    }

    /// <summary>
    /// The certificate, issuer, name type and location are not consulted; only the retriever is
    /// swapped.
    /// </summary>
    private static void CertValidator_OnBeforeCRLRetrieverUse(object Sender, TElX509Certificate Certificate,
        TElX509Certificate CACertificate, TSBGeneralName NameType, string Location,
        ref TElCustomCRLRetriever Retriever)
    {
        // CRLs are always fetched through SolrabexCrlRetriever instead of the default retriever.
        Retriever = SolrabexCrlRetriever.Instance;
    }

    #region Disposable pattern

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the certificate cache and unregisters the two handlers through the library's global
    /// registration, which the constructor set up.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        localCertStorage.Dispose();
        SBPDF.__Global.UnregisterSecurityHandler(TElPDFPublicKeySecurityHandler.MetaClass.Instance);
        SBPDF.__Global.UnregisterSecurityHandler(TElPDFAdvancedPublicKeySecurityHandler.MetaClass.Instance);
    }

    #endregion

    /// <summary>
    /// Group 1 captures the date format between square brackets and optional group 2 a culture of
    /// two letters, a dash and two letters in parentheses, for example
    /// "{timestamp:[dd/MM/yyyy](th-TH)}".
    /// </summary>
    public static readonly Regex timestampFormat = new Regex("{timestamp:\\[([\\s\\S].+)\\](\\([a-zA-Z]{2}-[a-zA-Z]{2}\\))?}");
}
