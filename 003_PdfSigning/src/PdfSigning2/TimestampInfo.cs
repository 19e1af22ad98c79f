/*
 * Holds the result of checking one timestamp: its time text, authority name, serial number as hex,
 * token bytes, validation codes and the index of the signature it belongs to. Reset runs on
 * construction. ToString builds a one-line summary that leaves out empty names and zero results.
 */
using System;
using PdfSigning2;

namespace PdfSigning2{
    internal class TimestampInfo : CloneableBase{
        /// <summary>
        /// Named result codes; the result fields are plain integers that start at 0, the ResultNone
        /// value.
        /// </summary>
        public const int ResultNone = 0;
        public const int ResultValid = 1;
        public const int ResultInvalid = 2;
        public const int ResultWarning = 3;
        public const int ResultUnknown = 4;
        private int chainValidationResult;
        private int validationCount;
        private int timestampValidationResult;
        /// <summary>
        /// Signature index and last revision default to -1 rather than 0, as set in Reset.
        /// </summary>
        private int signatureIndex;
        private int lastRevision;
        private String rawTime = "";
        private String timestampTime = "";
        private String tsaName = "";
        private String serialNumber = "";
        private byte[] tokenData = PdfConstants.EmptyBytes;

        public TimestampInfo(){
            Reset();
        }

        public void Reset(){
            validationCount = 0;
            chainValidationResult = 0;
            timestampValidationResult = 0;
            signatureIndex = -1;
            lastRevision = -1;
            rawTime = "";
            timestampTime = "";
            tsaName = "";
            serialNumber = "";
            tokenData = PdfConstants.EmptyBytes;
        }

        public String GetRawTime(){
            return rawTime;
        }

        public void SetRawTime(String value){
            rawTime = value;
        }

        public String GetTimestampTime(){
            return timestampTime;
        }

        public void SetTimestampTime(String value){
            timestampTime = value;
        }

        public String GetTsaName(){
            return tsaName;
        }

        public void SetTsaName(String value){
            tsaName = value;
        }

        public String GetSerialNumber(){
            return serialNumber;
        }

        /// <summary>
        /// The serial arrives as bytes and is stored as hex text through StringHelper.ToHex, so
        /// GetSerialNumber returns text, not the original bytes.
        /// </summary>
        public void SetSerialNumber(byte[] value){
            serialNumber = StringHelper.ToHex(value);
        }

        public byte[] GetTokenData(){
            return tokenData;
        }

        /// <summary>
        /// Stores the caller's array as it is, so later changes to that array show through
        /// GetTokenData.
        /// </summary>
        public void SetTokenData(byte[] value){
            tokenData = value;
        }

        public int GetValidationCount(){
            return validationCount;
        }

        public void SetValidationCount(int value){
            validationCount = value;
        }

        public int GetChainValidationResult(){
            return chainValidationResult;
        }

        public void SetChainValidationResult(int value){
            chainValidationResult = value;
        }

        public int GetTimestampValidationResult(){
            return timestampValidationResult;
        }

        public void SetTimestampValidationResult(int value){
            timestampValidationResult = value;
        }

        public int GetSignatureIndex(){
            return signatureIndex;
        }

        public void SetSignatureIndex(int value){
            signatureIndex = value;
        }

        public int GetLastRevision(){
            return lastRevision;
        }

        public void SetLastRevision(int value){
            lastRevision = value;
        }

        /// <summary>
        /// Time and signature index always appear; TSA name and serial number appear only when
        /// non-empty, and the two result codes only when non-zero. Example: time T, serial 0A,
        /// index 2 and zero results give "[Timestamp] Time: T, SerialNumber: 0A, SignatureIndex:
        /// 2".
        /// </summary>
        public override String ToString(){
            TextBuilder builder = new TextBuilder();
            builder.Append("[Timestamp] Time: ");
            builder.Append(timestampTime);
            if (tsaName.Length > 0){
                builder.Append(", TSAName: ");
                builder.Append(tsaName);
            }
            if (serialNumber.Length > 0){
                builder.Append(", SerialNumber: ");
                builder.Append(serialNumber);
            }
            builder.Append(", SignatureIndex: ");
            // After Reset, the index prints as -1.
            builder.AppendInt(signatureIndex);
            if (chainValidationResult != 0){
                builder.Append(", ChainValidationResult: ");
                builder.AppendInt(chainValidationResult);
            }
            if (timestampValidationResult != 0){
                builder.Append(", TimestampValidationResult: ");
                builder.AppendInt(timestampValidationResult);
            }
            return builder.ToString();
        }
    }
}
