using System;
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2{
    /// <summary>
    /// Holds the details read for one signature. The Validity, Mode, Kind and Type constants name
    /// the integer codes stored in its fields.
    /// </summary>
    internal class SignatureInfo : CloneableBase{
        public const int ValidityUnknown = 0;
        public const int ValidityValid = 1;
        public const int ValidityInvalid = 2;
        public const int ValidityWarning = 3;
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
        private int signatureIndex;
        private int revisionIndex;
        private int pageIndex;
        private int timestampKind;
        private int chainStatus;
        private int updateIndex;
        private int revisionCount;
        private int timestampLength;
        private bool expired;
        private bool detached;
        private String issuerName = "";
        private String contactText = "";
        private String byteRangeText = "";
        private String signerName = "";
        private String signingTime = "";
        private String policyId = "";
        private String hashAlgorithm = "";
        private String certificateSerial = "";
        private String issuerDn = "";
        /// <summary>
        /// Starts as the shared empty array rather than null, so callers can read its length
        /// without a null check.
        /// </summary>
        private byte[] timestampToken = PdfConstants.EmptyBytes;
        private String issuerCN = "";
        private String subjectCN = "";
        private String validFromText = "";
        private String validToText = "";

        public SignatureInfo(){
            Reset();
        }

        public String GetSignerName(){
            return signerName;
        }

        public String GetSigningTime(){
            return signingTime;
        }

        public String GetIssuerName(){
            return issuerName;
        }

        public String GetPolicyId(){
            return policyId;
        }

        public String GetHashAlgorithm(){
            return hashAlgorithm;
        }

        public String GetCertificateSerial(){
            return certificateSerial;
        }

        public String GetIssuerDn(){
            return issuerDn;
        }

        public byte[] GetTimestampToken(){
            return timestampToken;
        }

        public String GetContactText(){
            return contactText;
        }

        public void SetContactText(String value){
            contactText = value;
        }

        public String GetByteRangeText(){
            return byteRangeText;
        }

        public void SetSignatureIndex(int value){
            signatureIndex = value;
        }

        public int GetSignatureIndex(){
            return signatureIndex;
        }

        public int GetRevisionIndex(){
            return revisionIndex;
        }

        public void SetRevisionIndex(int value){
            revisionIndex = value;
        }

        public int GetPageIndex(){
            return pageIndex;
        }

        public void SetPageIndex(int value){
            pageIndex = value;
        }

        public int GetTimestampKind(){
            return timestampKind;
        }

        public void SetTimestampKind(int value){
            timestampKind = value;
        }

        /// <summary>
        /// GetKind and SetKind use the same field as GetTimestampKind and SetTimestampKind.
        /// Changing one pair changes the other.
        /// </summary>
        public int GetKind(){
            return timestampKind;
        }

        public void SetKind(int value){
            timestampKind = value;
        }

        public int GetChainStatus(){
            return chainStatus;
        }

        public void SetChainStatus(int value){
            chainStatus = value;
        }

        public int GetUpdateIndex(){
            return updateIndex;
        }

        public void SetUpdateIndex(int value){
            updateIndex = value;
        }

        public int GetRevisionCount(){
            return revisionCount;
        }

        public void SetRevisionCount(int value){
            revisionCount = value;
        }

        public int GetTimestampLength(){
            return timestampLength;
        }

        public bool IsExpired(){
            return expired;
        }

        public void SetExpired(bool value){
            expired = value;
        }

        public String GetIssuerCN(){
            return issuerCN;
        }

        public String GetSubjectCN(){
            return subjectCN;
        }

        public String GetValidFromText(){
            return validFromText;
        }

        public String GetValidToText(){
            return validToText;
        }

        public bool IsDetached(){
            return detached;
        }

        /// <summary>
        /// The fields are filled from signature members whose names differ from the field names.
        /// For example, policyId takes ContactInfo and certificateSerial takes CertificateSubject.
        /// </summary>
        public void LoadFromSummary(PdfSignature signature){
            PublicKeySecurityHandler handler = null;
            signerName = signature.SignerName;
            signingTime = PdfHelper.FormatDate(signature.Policy);
            policyId = signature.ContactInfo;
            hashAlgorithm = signature.Location;
            certificateSerial = signature.CertificateSubject;
            issuerDn = signature.GetFilterName();
            // The token is taken only when a handler exists and HasNoKeyLength is true. In every
            // other case handler stays null.
            if (signature.GetSecurityHandler() != null && signature.GetSecurityHandler().HasNoKeyLength()){
                handler = (PublicKeySecurityHandler)signature.GetSecurityHandler();
                timestampToken = handler.GetContents();
            } else{
                timestampToken = PdfConstants.EmptyBytes;
            }
            // If computing the signed length throws, the length is recorded as 0 rather than
            // failing the whole load. A length above int.MaxValue is truncated by the cast.
            try{
                long length = signature.ComputeSignedLength();
                timestampLength = (int)length;
            } catch (Exception){
                timestampLength = 0;
            }
            SignatureAppearance appearance = signature.PageState;
            // The appearance padding and position values are stored as formatted text in the CN
            // and validity fields.
            issuerCN = PdfHelper.FormatDoubleValue(appearance.VerticalPadding);
            subjectCN = PdfHelper.FormatDoubleValue(appearance.HorizontalPadding);
            validFromText = PdfHelper.FormatDoubleValue(appearance.Left);
            validToText = PdfHelper.FormatDoubleValue(appearance.Top);
            byteRangeText = FormatByteRange(appearance);
            timestampKind = 0;
            // An encrypted signature is given kind 3 before any handler check is made.
            if (signature.IsEncrypted){
                timestampKind = 3;
            } else if (SecurityHandler.IsSameHandler(handler, 6)){
                PdfSignatureHandler signatureHandler = (PdfSignatureHandler)handler;
                if (signatureHandler.CurrentProfile == TimestampArchiveType.pastBasic){
                    timestampKind = 0;
                } else if (signatureHandler.CurrentProfile == TimestampArchiveType.pastEnhanced){
                    timestampKind = 1;
                    // chainStatus goes up in steps: 1 for the enhanced profile, 2 when
                    // certificates are present, and 3 when there is also a non-empty object table.
                    chainStatus = 1;
                    System.Collections.Generic.IList<OcspCertId> certificates = new System.Collections.Generic.List<OcspCertId>();
                    signatureHandler.SignatureEngine.GetCertificates(certificates);
                    if (certificates != null && certificates.Count > 0){
                        chainStatus = 2;
                        if (signatureHandler.Document != null && signatureHandler.Document.ObjectTable != null && !signatureHandler.Document.ObjectTable.IsEmpty()){
                            chainStatus = 3;
                        }
                    }
                } else if (signatureHandler.CurrentProfile == TimestampArchiveType.pastDocumentTimestamp){
                    timestampKind = 2;
                }
            } else{
                timestampKind = 0;
            }
            // With a null handler the name is left empty.
            issuerName = handler != null ? PdfHelper.HashAlgorithmName(handler.HashId) : "";
        }

        /// <summary>
        /// Marks the record as kind 3 and fills the rectangle text from the report. Fields that are
        /// not listed here keep their earlier values.
        /// </summary>
        public void LoadFromReport(CertificateDetails details){
            timestampKind = 3;
            detached = details.IsPrimary;
            issuerCN = PdfHelper.FormatDoubleValue(details.RectLeft);
            subjectCN = PdfHelper.FormatDoubleValue(details.RectBottom);
            validFromText = PdfHelper.FormatDoubleValue(details.RectRight);
            validToText = PdfHelper.FormatDoubleValue(details.RectTop);
            byteRangeText = details.KeyUsage.ToString();
            expired = false;
        }

        /// <summary>
        /// The index defaults are -1 for update and revision count, meaning none. The rectangle
        /// text defaults are "70" and "0".
        /// </summary>
        public void Reset(){
            issuerName = "";
            signerName = "";
            signingTime = "";
            policyId = "";
            hashAlgorithm = "";
            certificateSerial = "";
            issuerDn = "";
            contactText = "";
            timestampToken = PdfConstants.EmptyBytes;
            byteRangeText = "";
            signatureIndex = 0;
            revisionIndex = 0;
            pageIndex = 0;
            timestampKind = 0;
            chainStatus = 0;
            updateIndex = -1;
            revisionCount = -1;
            expired = false;
            detached = false;
            subjectCN = "70";
            issuerCN = "70";
            validFromText = "0";
            validToText = "0";
            timestampLength = 0;
        }

        /// <summary>
        /// Joins the appearance's page indexes with commas. For example, pages 0, 2 and 5 give
        /// "0,2,5", and an empty list gives "".
        /// </summary>
        public static String FormatByteRange(SignatureAppearance appearance){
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
