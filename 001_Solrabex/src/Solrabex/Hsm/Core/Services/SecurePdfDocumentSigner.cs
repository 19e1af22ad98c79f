/*
 * Signs PDF documents with a key held in an HSM by driving the PDFSign component through a
 * remote-signing exchange. The main SignAsync first re-encrypts the input with AES-256, the
 * caller's password, the stored owner password and the current permission flags. It then presigns
 * the file to get a digest, hashes that with SHA-512, wraps it as a DigestInfo and has the HSM
 * sign it. A second Sign pass embeds that signature, and a third Update pass adds a timestamp when
 * a server was set. The other SignAsync overloads only resolve files, certificates or appearances
 * and end in that method, and permissions, owner password and timestamp settings must be set on
 * the instance before signing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using nsoftware.SecurePDF;
using Solrabex.Hsm.Domain.Models;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Net.Http;
using Certificate = Solrabex.Hsm.Domain.Models.Certificate;

namespace Solrabex.Hsm.Core.Services
{
    /// <summary>
    /// hsmService and CreateDigestInfo come from BaseDocumentSigner; because the settings are
    /// instance members, every signing call on one instance uses whatever permissions, owner
    /// password and timestamp server were last set.
    /// </summary>
    internal class SecurePdfDocumentSigner : BaseDocumentSigner, ISecurePdfDocumentSigner
    {
        /// <summary>
        /// Matches a token such as {timestamp:[dd/MM/yyyy HH:mm](th-TH)}: group 1 is the date
        /// format inside the brackets and needs at least two characters, and group 2 is the
        /// optional two-letter-dash-two-letter culture, parentheses included.
        /// </summary>
        public static readonly Regex timestampFormat = new Regex(@"{timestamp:\[([\s\S].+)\](\([a-zA-Z]{2}-[a-zA-Z]{2}\))?}");
        /// <summary>
        /// Replaced in the display text by the name taken from the signer subject through
        /// ExtractCompanyName.
        /// </summary>
        private const string SignatureTextSubjectPlaceholder = "{subject}";
        
        // Default permission for sign only (no modification allowed)
        public PdfPermission PdfPermissions { get; private set; } = PdfPermission.DefaultSign;
        /// <summary>
        /// Used both to open input that is already encrypted and as the owner password of the
        /// re-encrypted output; SetOwnerPassword replaces it.
        /// </summary>
        private string ownerPassword = "OWNER_PASSWORD_PLACEHOLDER";

        public SecurePdfDocumentSigner(IHsmService hsmService)
            : base(hsmService)
        {
        }

        private string TimestampServiceUrl { get; set; }
        private bool TimestampServiceEnable { get; set; }

        public bool IgnorePdfAEncryptionStandard { get; set; }
        
        /// <summary>
        /// ORs one flag into the current set and keeps the others; a flag that is already present
        /// returns early, which leaves the set just as OR-ing it again would.
        /// </summary>
        public void AddPdfPermission(PdfPermission pdfPermission)
        {
            if (this.PdfPermissions.HasFlag(pdfPermission))
                return;

            this.PdfPermissions |= pdfPermission;
        }

        /// <summary>
        /// Replaces the whole set, unlike AddPdfPermission; EncryptPdf reads the new value each
        /// time it builds its encrypter.
        /// </summary>
        public void SetPdfPermission(PdfPermission pdfPermission)
        {
            this.PdfPermissions = pdfPermission;
        }

        public void SetOwnerPassword(string password)
        {
            this.ownerPassword = password;
        }
        
        /// <summary>
        /// Returns the input re-encrypted for signing. An encrypted input is first decrypted with
        /// the owner password, and then the plain bytes are encrypted with AES-256, the given user
        /// password, ownerPassword and PdfPermissions.
        /// </summary>
        private byte[] EncryptPdf(byte[] pdfBytes, string password)
        {
            byte[] encryptedText = pdfBytes;
            using (PDFDecrypt decrypter = new PDFDecrypt())
            {
                decrypter.InputData = pdfBytes;
                // Any failure while opening or decrypting, such as a wrong owner password, is
                // swallowed, and the original bytes are encrypted instead.
                try
                {
                    decrypter.Open();
                    // Only encrypted input is decrypted; an unencrypted file goes to the encrypter
                    // as it came.
                    if (decrypter.Encrypted())
                    {
                        decrypter.Config("OwnerPassword=" + ownerPassword);
                        decrypter.RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER";
                        decrypter.Decrypt();
                        encryptedText = decrypter.OutputData;
                    }

                    decrypter.Close();
                }
                catch
                {
                    // If decryption fails, use original bytes
                    encryptedText = pdfBytes;
                }
                
                // A new encrypter is built on each call, so the permissions in effect at this
                // moment are the ones applied.
                SecurePdfEncrypter encrypter = new SecurePdfEncrypter(EncryptAlgorithm.ALGORITHM_AES256, this.PdfPermissions);
                return encrypter.Encrypt(encryptedText, password, ownerPassword);
            }
        }

        /// <summary>
        /// Needs cert.PartitionNo and cert.CertificateLabel to reach the HSM key;
        /// signatureAppearanceId selects the visible box, and an id with no page displays gives an
        /// invisible signature.
        /// </summary>
        public async Task<byte[]> SignAsync(byte[] pdfBytes, Certificate cert, string password, int signatureAppearanceId)
        {
            try
            {
                // Encryption runs before signing, so the signature covers the encrypted file, and
                // every later pass must supply the same password to open it.
                byte[] encryptedPdfBytes = EncryptPdf(pdfBytes, password);
                
                // Get certificate bytes from HSM
                var certBytes = await hsmService.GetCertificateDataAsync(cert.PartitionNo, cert.CertificateLabel);
                // Only the public certificate bytes from the HSM are loaded, so the private-key
                // step is done by the HSM through the remote-signature config entries below.
                var nsoftwareCert = new nsoftware.SecurePDF.Certificate(
                    CertStoreTypes.cstAuto,
                    certBytes,
                    "",
                    "*");
                
                // First pass: prepare PDF for remote signing
                var pdfSign = new PDFSign
                {
                    InputData = encryptedPdfBytes,
                    SignatureHashAlgorithm = "SHA512",
                    SigningCert = nsoftwareCert,
                    SignatureProfile = TimestampServiceEnable && !string.IsNullOrEmpty(TimestampServiceUrl)
                        ? PDFSignSignatureProfiles.pfBaselineLT
                        : PDFSignSignatureProfiles.pfBaselineB,
                    ValidationPolicy = PDFSignValidationPolicies.vpBestEffort,
                    Password = password, //SetOwnerPassword and SetAllowedPermissions cannot make locked pdf when used password. and owner password can preloaded pdf document only.
                    RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER"
                };
                
                // The profile chosen above is Baseline-LT only when SetTimestampServer has set a
                // non-empty URL, which is the same test that gates the third pass; otherwise it is
                // Baseline-B.
                using (pdfSign)
                {

                    // ✅ Set Signature Metadata (Invisible signing)
                    pdfSign.SignatureAuthorName = nsoftwareCert.Subject;
                    // UTC time is written without a zone designator;
                    // ApplyNSoftwareSignatureAppearance overwrites it with a slightly later UTC
                    // time when a visible box is used.
                    pdfSign.SignatureClaimedSigningTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                    
                    // ✅ Set Signature Appearance (Visible Signature)
                    var signatureAppearance = await hsmService.GetSignatureAppearanceAsync(signatureAppearanceId);
                    // The null-conditional chain makes a missing appearance, missing PageDisplays
                    // and an empty list all compare as not greater than zero, so each of them
                    // gives an invisible signature.
                    if (signatureAppearance?.PageDisplays?.Count > 0)
                    {
                        ApplyNSoftwareSignatureAppearance(pdfSign, signatureAppearance);
                    }
                    else
                    {
                        pdfSign.SetWidgetProperty("Invisible", "true");
                    }
                    
                    // First pass: prepare for remote signing to get digest
                    pdfSign.Config("RemoteSignatureMethod=pkcs1");
                    // With RemoteSignatureMethod set, this pass does not finish the signature:
                    // OutputData holds the presigned file and RemoteSignatureDigest holds the hex
                    // digest to be signed.
                    pdfSign.Sign();
                    
                    // Keep the presigned PDF and get digest
                    byte[] presignedPdf = pdfSign.OutputData;

                    string digestToSign = pdfSign.Config("RemoteSignatureDigest");
                    
                    // An empty digest means the presign pass did not work; the
                    // InvalidOperationException thrown here passes the outer catch filter
                    // unwrapped.
                    if (string.IsNullOrEmpty(digestToSign))
                    {
                        throw new InvalidOperationException("Failed to generate digest for remote signing");
                    }
                    
                    // Convert hex to bytes
                    var signedAttributes = Convert.FromHexString(digestToSign);
                    
                    // Hash the signed attributes
                    var hash = SHA512.HashData(signedAttributes);
                    
                    // Create digest info with algorithm identifier
                    var digestInfo = CreateDigestInfo(hash);
                    
                    // Send digest info to HSM for signing
                    var signedHash = await hsmService.SignHash(digestInfo, cert.PartitionNo, cert.CertificateLabel, 1);
                    
                    // Convert HSM signature back to hex string
                    var signedHashHex = Convert.ToHexString(signedHash);
                    
                    // Second pass: finalize PDF signing with the signature from HSM
                    pdfSign.Reset();
                    // After Reset, the presigned bytes and the password are supplied again,
                    // because the presigned file is the encrypted one; the HSM signature goes in
                    // as an upper-case hex string.
                    pdfSign.InputData = presignedPdf;
                    pdfSign.Password = password;
                    pdfSign.Config("RemoteSignatureData=" + signedHashHex);
                    pdfSign.Sign();

                    // Kept as input for the timestamp pass; without timestamping, OutputData still
                    // holds these bytes when it is returned below.
                    var signedPdf = pdfSign.OutputData;
                    
                    // Third pass: upgrade to LTV with timestamp if timestamping is enabled
                    if (TimestampServiceEnable && !string.IsNullOrEmpty(TimestampServiceUrl))
                    {
                        pdfSign.Reset();
                        pdfSign.InputData = signedPdf;
                        pdfSign.Password = password;
                        // This pass keeps the existing signature and, through Update, only adds
                        // timestamp and validation data using the URL from SetTimestampServer.
                        pdfSign.TimestampServer = TimestampServiceUrl;
                        pdfSign.ValidationPolicy = PDFSignValidationPolicies.vpBestEffort;
                        pdfSign.Config("TimestampHashAlgorithm=SHA512"); // If you need a specific algorithm other than the default one SHA256, you can configure it with this entry.
                        pdfSign.Update(); // Use Update() instead of Sign() to upgrade to LTV
            
                    }
                    // Returns the output of the last pass that ran: the second, or the third when
                    // timestamping is on.
                    return pdfSign.OutputData;
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Network failures and timeouts from any HSM call are rewrapped as
                // InvalidOperationException, with the original kept as the inner exception.
                throw new InvalidOperationException($"HSM API call failed: {httpEx.Message}", httpEx);
            }
            catch (TaskCanceledException tcEx)
            {
                throw new InvalidOperationException("HSM API call timed out", tcEx);
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                // Every other exception is wrapped as well, except InvalidOperationException,
                // which the filter lets through so messages such as the digest failure above are
                // not wrapped twice.
                throw new InvalidOperationException($"Failed to sign PDF document: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Signs with no password and with appearance id 0.
        /// </summary>
        public Task<byte[]> SignAsync(int partitionNo, string certLabel, byte[] inputBinary) => SignAsync(inputBinary, new Certificate() { CertificateLabel = certLabel, PartitionNo = partitionNo}, null, 0);
        public Task<bool> SignAsync(int partitionNo, string certLabel, string inputPath, string outputPath) => SignAsync(partitionNo, certLabel, inputPath, outputPath, null);
        
        /// <summary>
        /// Reads the whole file, signs it with appearance 0 and writes the result; it returns true
        /// whenever no exception escaped, so the return value itself never reports a failure.
        /// </summary>
        public async Task<bool> SignAsync(int partitionNo, string certLabel, string inputPath, string outputPath, string password)
        {
            var input = await File.ReadAllBytesAsync(inputPath);
            var signed = await SignAsync(input, new Certificate() { PartitionNo = partitionNo, CertificateLabel = certLabel }, password, 0);
            await File.WriteAllBytesAsync(outputPath, signed);
            return true;
        }
        
        /// <summary>
        /// A null appearance is replaced by appearance 0; only its id is passed on, so the core
        /// method loads the appearance again from the HSM service.
        /// </summary>
        public async Task<byte[]> SignAsync(byte[] bytes, Certificate cert, string password, SignatureAppearance? sap)
        {
            sap ??= await hsmService.GetSignatureAppearanceAsync(0);
            return await SignAsync(bytes, cert, password, sap.SignatureAppearanceId);
        }
        /// <summary>
        /// Resolves the certificate from the customer code before signing.
        /// </summary>
        public async Task<byte[]> SignAsync(byte[] bytes, string customerCode, string password, int signatureAppearanceId)
        {
            var cert = await hsmService.FindCertificateInfoByCustomerCode(customerCode);
            return await SignAsync(bytes, cert, password, signatureAppearanceId);
        }
        /// <summary>
        /// File variant of the customer-code path, always with appearance 0; it returns true
        /// whenever no exception escaped.
        /// </summary>
        public async Task<bool> SignAsync(string customerCode, string inputPath, string outputPath, string password)
        {
            var input = await File.ReadAllBytesAsync(inputPath);
            var cert = await hsmService.FindCertificateInfoByCustomerCode(customerCode);

            var signed = await SignAsync(input, cert, password, 0);
            await File.WriteAllBytesAsync(outputPath, signed);
            return true;
        }
        
        // Apply signature appearance using nSoftware PDFSign native properties
        private static void ApplyNSoftwareSignatureAppearance(PDFSign pdfSign, SignatureAppearance sap)
        {
            // Repeats the caller's check, so a direct call with no page displays also gives an
            // invisible signature.
            if (sap?.PageDisplays == null || sap.PageDisplays.Count == 0)
            {
                // Invisible signature if no appearance configuration
                pdfSign.SetWidgetProperty("Invisible", "true");
                return;
            }

            // Only the first page display is used; any further entries are ignored.
            var page = sap.PageDisplays[0];

            // Page 0 sets an empty Pages value, and Page 2 or more is passed as Page minus one, so
            // Page 3 gives 2. Page 1 or a negative number leaves Pages at the component default.
            if (page.Page == 0)
            {
                pdfSign.SetWidgetProperty("Pages", "");
            }
            else if (page.Page > 1)
            {
                pdfSign.SetWidgetProperty("Pages", $"{page.Page - 1}");
            }

            pdfSign.SetWidgetProperty("OffsetX", $"{(int)page.PosX}");
            pdfSign.SetWidgetProperty("OffsetY", $"{(int)page.PosY}");
            // Width and Height of the display are read as the right and top edges, so the box size
            // is edge minus offset: PosX 100 with Width 300 gives a width of 200.
            pdfSign.SetWidgetProperty("Width", $"{(int)page.Width - (int)page.PosX}");
            pdfSign.SetWidgetProperty("Height", $"{(int)page.Height - (int)page.PosY}");
            pdfSign.SetWidgetProperty("PositionAnchor", $"BottomLeft");

            pdfSign.SignatureClaimedSigningTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
#pragma warning disable CS8604 // Possible null reference argument.
            // Font size defaults to 10 when the appearance has none; it also sets the line spacing
            // below.
            double textSize = sap.FontSize.GetValueOrDefault(10);
            // Text starts 2 units from the left edge of the box unless a picture moves it to the
            // right.
            int signatureTextX = 2;
            // The certificate subject set in SignAsync is cut to its CN when it contains C=TH;
            // other subjects are used whole.
            var subject = ExtractCompanyName(pdfSign.SignatureAuthorName ?? "");
            // With no DisplayTextFormat, the text is just the subject; the literal four-character
            // sequence backslash-r backslash-n in the stored format becomes a real line break.
            string displayText = (page.DisplayTextFormat ?? subject)
                                    .Replace(SignatureTextSubjectPlaceholder, subject)
                                    .Replace("\\r\\n", Environment.NewLine);
            
            // Format and culture come from the first token only, but the Replace below puts that
            // same text in place of every token in the string.
            var timestampRegex = timestampFormat.Match(displayText);
            if (timestampRegex.Success)
            {
                var format = timestampRegex.Result("$1");
                var filler = timestampRegex.Result("$2").Trim();
                
                System.Globalization.CultureInfo? ci;
                // With no culture token, ci stays null, so ToString uses the current culture.
                if (string.IsNullOrWhiteSpace(filler)) ci = null;
                else
                {
                    // Group 2 includes the parentheses, so the range strips them: (th-TH) becomes
                    // th-TH.
                    filler = filler[1..^1];
                    ci = System.Globalization.CultureInfo.GetCultureInfo(filler);
                }

                int timeZoneOffset = 0;
                // Only the zone name ICT shifts the time, by plus 7 hours; any other or missing
                // value prints UTC.
                if (page.TimeZone == "ICT") timeZoneOffset = 7;
                var timestampInput = DateTime.UtcNow.AddHours(timeZoneOffset);
                var timestampText = timestampInput.ToString(format, ci);

                displayText = timestampFormat.Replace(displayText, timestampText);
            }
            
            if (page.Picture != null && page.Picture.Length > 0)
            {
                // The picture is a square whose side is the box height minus 6. With Height 80 and
                // PosY 20 the box is 60 high, so the image is 54 by 54 at 2,2 and the text then
                // starts at X 60.
                int foregroundWidth = (int)page.Height - (int)page.PosY - 6;
                try
                {
                    using var ms = new MemoryStream(page.Picture);
                    // If decoding fails, SKBitmap.Decode returns null and the Encode that follows
                    // throws; the catch then sets no background and leaves the text at X 2.
                    using var bitmap = SkiaSharp.SKBitmap.Decode(ms);
                    using var msJpg = new MemoryStream();
                    // The picture is re-encoded as JPEG at quality 80, whatever its source format,
                    // to match the JPEG type declared below.
                    bitmap.Encode(msJpg, SkiaSharp.SKEncodedImageFormat.Jpeg, 80);
                    string base64 = Convert.ToBase64String(msJpg.ToArray());

                    pdfSign.SetWidgetProperty("BackgroundStyle", "Image");
                    pdfSign.SetWidgetProperty("BackgroundImageType", "JPEG"); //GIF, JPEG, PNG, and TIFF.
                    pdfSign.SetWidgetProperty("BackgroundData", base64);
                    pdfSign.SetWidgetProperty("BackgroundPosition", "2,2");
                    pdfSign.SetWidgetProperty("BackgroundWidth", $"{foregroundWidth}");
                    pdfSign.SetWidgetProperty("BackgroundHeight", $"{foregroundWidth}");
                    signatureTextX = (int)page.Height - (int)page.PosY;
                }
                catch { pdfSign.SetWidgetProperty("BackgroundStyle", "None"); }
            }
            else 
            {
                // Without a picture, every background property is cleared.
                pdfSign.SetWidgetProperty("BackgroundStyle", "None");
                pdfSign.SetWidgetProperty("BackgroundImageType", "");
                pdfSign.SetWidgetProperty("BackgroundData", "");
                pdfSign.SetWidgetProperty("BackgroundPosition", "");
                pdfSign.SetWidgetProperty("BackgroundWidth", "");
                pdfSign.SetWidgetProperty("BackgroundHeight", "");
            }

            // Lines are reversed so that index 0 is the last line and gets the lowest Y; with Y
            // growing upward from the bottom-left anchor, the first line appears on top.
            var mulDisplayText = displayText.Split(Environment.NewLine).Reverse().ToArray();
            int lineCount = mulDisplayText.Length;

            int foregroundHeightAll = ((int)page.Height - (int)page.PosY);
            // Centers the text block: a box 60 high with 3 lines of size 10 gives (60 - 30) / 2 =
            // 15, so the lines sit at Y 16, 26 and 36; integer division drops any half.
            int signatureTextY = (foregroundHeightAll - (int)(textSize * lineCount)) / 2; //center vertically

            pdfSign.SetWidgetProperty("CustomTextCount", lineCount.ToString());
            for (int i = 0; i < lineCount; i++)
            {
                pdfSign.SetWidgetProperty($"CustomText[{i}]", mulDisplayText[i]);
                pdfSign.SetWidgetProperty($"CustomTextX[{i}]", (signatureTextX + 1).ToString());
                pdfSign.SetWidgetProperty($"CustomTextY[{i}]", (i * textSize + signatureTextY + 1 ).ToString());
                pdfSign.SetWidgetProperty($"CustomTextFontSizeX[{i}]", textSize.ToString());
                pdfSign.SetWidgetProperty($"CustomTextFontSizeY[{i}]", textSize.ToString());
            }
            
            // Fonts are looked up under SignatureExtensions.FontLocation; FontName defaults to
            // angsau and always gets a .ttf extension.
            pdfSign.Config("FontPaths=" + SignatureExtensions.FontLocation);
            pdfSign.SetWidgetProperty("FontName", $"{sap.FontName ?? "angsau"}.ttf");

            // The component's default text is hidden, so only the custom lines set above are drawn
            // as text.
            pdfSign.SetWidgetProperty("HideDefaultText", "true");
            pdfSign.SetWidgetProperty("ShowDate", "true");
            pdfSign.SetWidgetProperty("SignerInfo", "#auto");
            pdfSign.SetWidgetProperty("Header", "#auto");
            pdfSign.SetWidgetProperty("AlgorithmInfo", "#auto");
#pragma warning restore CS8604 // Possible null reference argument.
        }

        /// <summary>
        /// Returns the trimmed text after the first CN= up to the next comma, but only for names
        /// containing C=TH; null, empty and other names, or a name without CN=, come back
        /// unchanged. For example, CN=Example Company, C=TH gives Example Company.
        /// </summary>
        private static string ExtractCompanyName(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
                return distinguishedName;

            if (!distinguishedName.Contains("C=TH"))
                return distinguishedName;

            // Look for CN= followed by the company name until the next comma
            var match = System.Text.RegularExpressions.Regex.Match(distinguishedName, @"CN=([^,]+)");
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }

            return distinguishedName;
        }

        /// <summary>
        /// Rejects null or empty URLs; once called, timestamping stays enabled for this instance,
        /// and later calls only change the URL.
        /// </summary>
        public void SetTimestampServer(string url)
        {
            if(string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));

            TimestampServiceUrl = url;
            TimestampServiceEnable = true;
        }
    }
}
