/*
 * Holds the details of one signature for reporting: signer, time, reason, field and filter text, a
 * token, the signed length, the widget rectangle as text, and integer codes for chain result,
 * validation status, type and profile. LoadFromSummary fills it from a PdfSignature and
 * LoadFromReport from a CertificateDetails. Reset restores the defaults and runs on construction.
 * Callers set the remaining fields one at a time through the setters.
 */
using System;
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2{
    internal class SignatureInfo : CloneableBase{
        public const int ValidityUnknown = 0;
        public const int ValidityValid = 1;
        public const int ValidityInvalid = 2;
        public const int ValiditySignerNotFound = 3;
        public const int ValidityError = 4;
        public const int ModeNone = 0;
        public const int ModeBasic = 1;
        public const int ModeStandard = 2;
        public const int ModeFull = 3;
        public const int ModeExtended = 4;
        public const int KindNone = 0;
        public const int KindFirst = 1;
        public const int KindSecond = 2;
        public const int KindThird = 3;
        public const int TypeNone = 0;
        public const int TypeFirst = 1;
        public const int TypeSecond = 2;
        public const int TypeThird = 3;
        public const int TypeFourth = 4;
        /// <summary>
        /// Chain result and chain details are set only from outside; neither load method touches
        /// them.
        /// </summary>
        private int chainResult;
        private int chainDetails;
        private int validationStatus;
        private int signatureType;
        private int signatureProfile;
        private int signerCertIndex;
        private int timestampCertIndex;
        private int signedLength;
        private bool timestamped;
        private bool detached;
        private String hashAlgorithmName = "";
        private String validatedSigningTime = "";
        private String widgetPages = "";
        private String signerName = "";
        private String signingTime = "";
        private String reason = "";
        private String contactInfo = "";
        private String fieldName = "";
        private String filterName = "";
        /// <summary>
        /// Starts as the shared empty array instead of null, so GetTimestampToken returns null only
        /// if a handler supplies null.
        /// </summary>
        private byte[] timestampToken = PdfConstants.EmptyBytes;
        private String widgetHeight = "";
        private String widgetWidth = "";
        private String widgetOffsetX = "";
        private String widgetOffsetY = "";

        public SignatureInfo(){
            Reset();
        }

        /// <summary>
        /// Strings are non-empty only after a loader or setter assigns them, and a null from the
        /// signature is stored as it is.
        /// </summary>
        public String GetSignerName(){
            return signerName;
        }

        public String GetSigningTime(){
            return signingTime;
        }

        public String GetHashAlgorithmName(){
            return hashAlgorithmName;
        }

        public String GetReason(){
            return reason;
        }

        public String GetSignerContactInfo(){
            return contactInfo;
        }

        public String GetFieldName(){
            return fieldName;
        }

        public String GetFilter(){
            return filterName;
        }

        /// <summary>
        /// Returns the stored array itself, so a caller that writes into it changes this record.
        /// </summary>
        public byte[] GetTimestampToken(){
            return timestampToken;
        }

        public String GetValidatedSigningTime(){
            return validatedSigningTime;
        }

        public void SetValidatedSigningTime(String value){
            validatedSigningTime = value;
        }

        public String GetWidgetPages(){
            return widgetPages;
        }

        public void SetChainResult(int value){
            chainResult = value;
        }

        public int GetChainResult(){
            return chainResult;
        }

        public int GetChainDetails(){
            return chainDetails;
        }

        public void SetChainDetails(int value){
            chainDetails = value;
        }

        public int GetValidationStatus(){
            return validationStatus;
        }

        public void SetValidationStatus(int value){
            validationStatus = value;
        }

        public int GetSignatureKind(){
            return signatureType;
        }

        public void SetSignatureKind(int value){
            signatureType = value;
        }

        /// <summary>
        /// GetSignatureType and SetSignatureType use the same field as GetSignatureKind and SetSignatureKind.
        /// Changing one pair changes the other.
        /// </summary>
        public int GetSignatureType(){
            return signatureType;
        }

        public void SetSignatureType(int value){
            signatureType = value;
        }

        public int GetSignatureProfile(){
            return signatureProfile;
        }

        public void SetSignatureProfile(int value){
            signatureProfile = value;
        }

        public int GetSignerCertIndex(){
            return signerCertIndex;
        }

        public void SetSignerCertIndex(int value){
            signerCertIndex = value;
        }

        public int GetTimestampCertIndex(){
            return timestampCertIndex;
        }

        public void SetTimestampCertIndex(int value){
            timestampCertIndex = value;
        }

        public int GetSignedLength(){
            return signedLength;
        }

        public bool IsTimestamped(){
            return timestamped;
        }

        public void SetTimestamped(bool value){
            timestamped = value;
        }

        public String GetWidgetHeight(){
            return widgetHeight;
        }

        public String GetWidgetWidth(){
            return widgetWidth;
        }

        public String GetWidgetOffsetX(){
            return widgetOffsetX;
        }

        public String GetWidgetOffsetY(){
            return widgetOffsetY;
        }

        public bool IsDetached(){
            return detached;
        }

        /// <summary>
        /// The fields are filled from signature members whose names differ from the field names.
        /// For example, fieldName takes FullFieldName.
        /// </summary>
        public void LoadFromSummary(PdfSignature signature){
            // handler stays null unless the security handler qualifies; both the type choice and
            // the hash name below depend on it.
            PublicKeySecurityHandler handler = null;
            signerName = signature.SignerName;
            signingTime = PdfHelper.FormatDate(signature.SigningTime);
            reason = signature.Reason;
            contactInfo = signature.ContactInfo;
            fieldName = signature.FullFieldName;
            filterName = signature.GetFilterName();
            // The handler is used only when it reports HasNoKeyLength. The explicit cast then
            // throws InvalidCastException if it is not a PublicKeySecurityHandler; otherwise its
            // contents become the token.
            if (signature.GetSecurityHandler() != null && signature.GetSecurityHandler().HasNoKeyLength()){
                handler = (PublicKeySecurityHandler)signature.GetSecurityHandler();
                timestampToken = handler.GetContents();
            } else{
                timestampToken = PdfConstants.EmptyBytes;
            }
            // Any exception while computing the length is swallowed and recorded as zero, so the
            // rest of the load still runs.
            try{
                long length = signature.ComputeSignedLength();
                // The long is narrowed to int; in the default unchecked context, a value above
                // int.MaxValue wraps around.
                signedLength = (int)length;
            } catch (Exception){
                signedLength = 0;
            }
            // PageState supplies the appearance, and a null value would throw on the first
            // property read.
            SignatureAppearance appearance = signature.PageState;
            // The appearance size and position values are stored as formatted text in the widget
            // size and offset fields.
            widgetHeight = PdfHelper.FormatDoubleValue(appearance.WidgetHeight);
            widgetWidth = PdfHelper.FormatDoubleValue(appearance.WidgetWidth);
            widgetOffsetX = PdfHelper.FormatDoubleValue(appearance.Left);
            widgetOffsetY = PdfHelper.FormatDoubleValue(appearance.Top);
            widgetPages = FormatWidgetPages(appearance);
            // signatureProfile is written only in the enhanced branch, so other types keep
            // whatever profile the record already held.
            signatureType = 0;
            // An encrypted signature is given signature type 3 before any handler check is made.
            if (signature.IsEncrypted){
                signatureType = 3;
            } else if (SecurityHandler.IsSameHandler(handler, 6)){
                PdfSignatureHandler signatureHandler = (PdfSignatureHandler)handler;
                // Basic gives type 0, enhanced gives 1 and document timestamp gives 2; any other
                // profile leaves the type at 0.
                if (signatureHandler.CurrentProfile == TimestampArchiveType.pastBasic){
                    signatureType = 0;
                } else if (signatureHandler.CurrentProfile == TimestampArchiveType.pastEnhanced){
                    signatureType = 1;
                    // signatureProfile goes up in steps: 1 for the enhanced profile, 2 when
                    // certificates are present, and 3 when there is also a non-empty object table.
                    signatureProfile = 1;
                    // Example: two certificates and a document with a non-empty object table give
                    // profile 3, while no certificates keep profile 1 whatever the table holds.
                    System.Collections.Generic.IList<OcspCertId> certificates = new System.Collections.Generic.List<OcspCertId>();
                    signatureHandler.SignatureEngine.GetCertificates(certificates);
                    if (certificates != null && certificates.Count > 0){
                        signatureProfile = 2;
                        if (signatureHandler.Document != null && signatureHandler.Document.ObjectTable != null && !signatureHandler.Document.ObjectTable.IsEmpty()){
                            signatureProfile = 3;
                        }
                    }
                } else if (signatureHandler.CurrentProfile == TimestampArchiveType.pastDocumentTimestamp){
                    signatureType = 2;
                }
            } else{
                signatureType = 0;
            }
            // With a null handler the name is left empty.
            hashAlgorithmName = handler != null ? PdfHelper.HashAlgorithmName(handler.HashId) : "";
        }

        /// <summary>
        /// Marks the record as type 3 and fills the rectangle text from the report. Fields that are
        /// not listed here keep their earlier values.
        /// </summary>
        public void LoadFromReport(CertificateDetails details){
            signatureType = 3;
            // detached follows details.IsPrimary, and widgetPages holds the KeyUsage value as text
            // rather than a page list.
            detached = details.IsPrimary;
            widgetHeight = PdfHelper.FormatDoubleValue(details.RectHeight);
            widgetWidth = PdfHelper.FormatDoubleValue(details.RectWidth);
            widgetOffsetX = PdfHelper.FormatDoubleValue(details.RectLeft);
            // The Y offset takes the rectangle's bottom here, whereas LoadFromSummary uses the
            // appearance's Top.
            widgetOffsetY = PdfHelper.FormatDoubleValue(details.RectBottom);
            widgetPages = details.KeyUsage.ToString();
            timestamped = false;
        }

        /// <summary>
        /// The signer and timestamp certificate indexes default to -1, meaning none. The rectangle
        /// text defaults are "70" and "0".
        /// </summary>
        public void Reset(){
            hashAlgorithmName = "";
            signerName = "";
            signingTime = "";
            reason = "";
            contactInfo = "";
            fieldName = "";
            filterName = "";
            validatedSigningTime = "";
            timestampToken = PdfConstants.EmptyBytes;
            widgetPages = "";
            chainResult = 0;
            chainDetails = 0;
            validationStatus = 0;
            signatureType = 0;
            signatureProfile = 0;
            signerCertIndex = -1;
            timestampCertIndex = -1;
            timestamped = false;
            detached = false;
            widgetWidth = "70";
            widgetHeight = "70";
            widgetOffsetX = "0";
            widgetOffsetY = "0";
            signedLength = 0;
        }

        /// <summary>
        /// Joins the page indexes with commas and no spaces; for example, indexes 0, 2 and 5 give
        /// "0,2,5", and an empty list gives "". The count is read once, and a null appearance or
        /// index list throws.
        /// </summary>
        public static String FormatWidgetPages(SignatureAppearance appearance){
            String result = "";
            for (int count = appearance.PageIndexes.Count, i = 0; i < count; i++){
                if (i > 0){
                    result += ",";
                }
                int index = appearance.PageIndexes[i];
                result += index.ToString();
            }
            return result;
        }
    }
}
