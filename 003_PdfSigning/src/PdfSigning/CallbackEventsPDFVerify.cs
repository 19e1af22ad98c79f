/*
 * Holds the details of one PDF signature and one timestamp as plain records that other code fills
 * and reads through get and set pairs. SignatureDetails starts from ResetState and is then filled
 * in one of two ways. LoadSignatureAsync copies a signer's text fields, turns appearance numbers
 * into text and derives a status and level from the signature handler. ApplySettings takes a
 * signature field instead, forces status 3 and overwrites the same four numeric text slots.
 * TimestampInfo is reset the same way, receives its values through setters, and FormatTimestamp
 * renders them as one report line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable
namespace PdfSigning
{
	/// <summary>
	/// The Validity, ChainStatus, RevocationMode and SignatureMode constants name int codes, but
	/// within this class status is only ever set from the literals 0 to 3.
	/// </summary>
	class SignatureDetails : DocumentBase
	{
		public const int ValidityUnknown = 0;
		public const int ValidityValid = 1;
		public const int ValidityInvalid = 2;
		public const int ValidityIndeterminate = 3;
		public const int ValidityExpired = 4;
		public const int ChainStatusNone = 0;
		public const int ChainStatusOk = 1;
		public const int ChainStatusWarning = 2;
		public const int ChainStatusError = 3;
		public const int ChainStatusCritical = 4;
		public const int RevocationModeNone = 0;
		public const int RevocationModeOnline = 1;
		public const int RevocationModeOffline = 2;
		public const int RevocationModeAuto = 3;
		public const int SignatureModeDefault = 0;
		public const int SignatureModeBasic = 1;
		public const int SignatureModeEnhanced = 2;
		public const int SignatureModeTimestamped = 3;
		public const int SignatureModeArchived = 4;
		private int permissions;
		private int extraSpace;
		private int extensionIdentifierMode;
		private int status;
		private int level;
		/// <summary>
		/// ResetState sets both validation fields to -1 to mean not set, while the other ints reset
		/// to 0.
		/// </summary>
		private int validationIndex;
		private int validationCount;
		private int timestampCount;
		private bool isDirty;
		private bool hasDocumentSignature;
		private string summary = "";
		private string signatureName = "";
		private string signingTime = "";
		private string documentName = "";
		private string documentPath = "";
		private string reason = "";
		private string location = "";
		private string signer = "";
		private string certificateSubject = "";
		/// <summary>
		/// LoadSignatureAsync puts the shared empty array back here whenever the handler is absent
		/// or not authenticated, so callers get an empty array rather than null.
		/// </summary>
		private byte[] rawCertificate = SecurityProviderBase.EmptyBytes;
		private string digestAlgorithm = "";
		private string signatureAlgorithm = "";
		private string keySize = "";
		private string hashAlgorithm = "";
		/// <summary>
		/// The field initializers already blank the strings; ResetState also sets the -1 sentinels
		/// and the non-empty defaults of the algorithm and size slots.
		/// </summary>
		public SignatureDetails()
		{
			ResetState();
		}
		public string GetDocumentName()
		{
			return documentName;
		}
		public string GetDocumentPath()
		{
			return documentPath;
		}
		public string GetSummary()
		{
			return summary;
		}
		public string GetReason()
		{
			return reason;
		}
		public string GetLocation()
		{
			return location;
		}
		public string GetSigner()
		{
			return signer;
		}
		public string GetCertificateSubject()
		{
			return certificateSubject;
		}
		public byte[] GetRawCertificate()
		{
			return rawCertificate;
		}
		public string GetSignatureName()
		{
			return signatureName;
		}
		public void SetSignatureName(string value)
		{
			signatureName = value;
		}
		public string GetSigningTime()
		{
			return signingTime;
		}
		public void SetPermissions(int value)
		{
			permissions = value;
		}
		public int GetPermissions()
		{
			return permissions;
		}
		public int GetExtraSpace()
		{
			return extraSpace;
		}
		public void SetExtraSpace(int value)
		{
			extraSpace = value;
		}
		public int GetExtensionIdentifierMode()
		{
			return extensionIdentifierMode;
		}
		public void SetExtensionIdentifierMode(int value)
		{
			extensionIdentifierMode = value;
		}
		public int GetStatus()
		{
			return status;
		}
		public void SetStatus(int value)
		{
			status = value;
		}
		/// <summary>
		/// These two methods share the status field with GetStatus and SetStatus, so either pair
		/// sees the other's writes.
		/// </summary>
		public int GetStatusValue()
		{
			return status;
		}
		public void SetStatusValue(int value)
		{
			status = value;
		}
		public int GetLevel()
		{
			return level;
		}
		public void SetLevel(int value)
		{
			level = value;
		}
		public int GetValidationIndex()
		{
			return validationIndex;
		}
		public void SetValidationIndex(int value)
		{
			validationIndex = value;
		}
		public int GetValidationCount()
		{
			return validationCount;
		}
		public void SetValidationCount(int value)
		{
			validationCount = value;
		}
		public int GetTimestampCount()
		{
			return timestampCount;
		}
		public bool GetIsDirty()
		{
			return isDirty;
		}
		public void SetIsDirty(bool value)
		{
			isDirty = value;
		}
		public string GetDigestAlgorithm()
		{
			return digestAlgorithm;
		}
		public string GetSignatureAlgorithm()
		{
			return signatureAlgorithm;
		}
		public string GetKeySize()
		{
			return keySize;
		}
		public string GetHashAlgorithm()
		{
			return hashAlgorithm;
		}
		public bool HasDocumentSignature()
		{
			return hasDocumentSignature;
		}
		/// <summary>
		/// Copies signer properties into the fields exactly as assigned below: ContactInfo goes
		/// into reason, Reason into location, SigningDate into signer, and Lock, formatted as a
		/// date, into documentPath. It then awaits the filter name and derives status and level.
		/// Level changes only on the enhanced branch, so every other branch keeps its earlier
		/// value.
		/// </summary>
		public async Task LoadSignatureAsync(PdfSigner pdfSigner)
		{
			// Stays null unless the signer's handler is authenticated, and the summary below
			// depends on that null.
			EncryptionHandler handler = null;
			documentName = pdfSigner.Name;
			documentPath = PdfUtil.FormatDate(pdfSigner.Lock);
			reason = pdfSigner.ContactInfo;
			location = pdfSigner.Reason;
			signer = pdfSigner.SigningDate;
			string text = await pdfSigner.GetFilterNameAsync();
			certificateSubject = text;
			if (pdfSigner.GetHandler() != null && pdfSigner.GetHandler().IsAuthenticated())
			{
				handler = (EncryptionHandler)pdfSigner.GetHandler();
				rawCertificate = handler.GetContents();
			}
			else
			{
				rawCertificate = SecurityProviderBase.EmptyBytes;
			}
			try
			{
				// Any exception from the length lookup is swallowed, so loading continues with a
				// count of 0; the long result is cast to int.
				long num = await pdfSigner.GetSignedLengthAsync();
				timestampCount = (int)num;
			}
			catch (Exception)
			{
				timestampCount = 0;
			}
			SignatureAppearance appearance = pdfSigner.Tracker;
			digestAlgorithm = PdfUtil.NumberToText(appearance.TextFontSize);
			signatureAlgorithm = PdfUtil.NumberToText(appearance.LabelFontSize);
			keySize = PdfUtil.NumberToText(appearance.OffsetX);
			hashAlgorithm = PdfUtil.NumberToText(appearance.OffsetY);
			signingTime = JoinIntegers(appearance);
			status = 0;
			// A filled form gives status 3 whatever the handler is. Otherwise status stays 0
			// unless AnnotationWriter.HasObjectNumber(handler, 6) holds and SignatureProfile is
			// pastEnhanced (1) or pastDocumentTimestamp (2).
			if (pdfSigner.IsFormFilled)
			{
				status = 3;
			}
			else if (AnnotationWriter.HasObjectNumber(handler, 6))
			{
				PdfSignatureHandler signatureHandler = (PdfSignatureHandler)handler;
				if (signatureHandler.SignatureProfile == PastLevel.notSigned)
				{
					status = 0;
				}
				else if (signatureHandler.SignatureProfile == PastLevel.pastEnhanced)
				{
					status = 1;
					level = 1;
					// Level rises in steps: 1 for an enhanced profile, 2 once CollectTimestamps
					// adds at least one entry, and 3 when Context.Options also exists and is not
					// empty. For example, one collected timestamp with empty options gives level
					// 2.
					IList<byte[]> list = new List<byte[]>();
					signatureHandler.CmsBuilder.CollectTimestamps(list);
					if (list != null && list.Count > 0)
					{
						level = 2;
						if (signatureHandler.Context != null && signatureHandler.Context.Options != null && !signatureHandler.Context.Options.IsEmpty())
						{
							level = 3;
						}
					}
				}
				else if (signatureHandler.SignatureProfile == PastLevel.pastDocumentTimestamp)
				{
					status = 2;
				}
			}
			else
			{
				status = 0;
			}
			// This runs on every path; with a null handler the summary is left empty.
			summary = handler != null ? PdfUtil.DigestAlgorithmName(handler.HashAlgorithmId) : "";
		}
		/// <summary>
		/// Overwrites only the fields assigned here. The rectangle edges fill the four algorithm
		/// and size slots in the order Left, Top, Right, Bottom, and Flags becomes signingTime.
		/// Document, signer and certificate fields keep their earlier values.
		/// </summary>
		public void ApplySettings(SignatureFieldInfo field)
		{
			status = 3;
			hasDocumentSignature = field.IsRequired;
			digestAlgorithm = PdfUtil.NumberToText(field.Left);
			signatureAlgorithm = PdfUtil.NumberToText(field.Top);
			keySize = PdfUtil.NumberToText(field.Right);
			hashAlgorithm = PdfUtil.NumberToText(field.Bottom);
			signingTime = field.Flags.ToString() ?? "";
			isDirty = false;
		}
		public void ResetState()
		{
			summary = "";
			documentName = "";
			documentPath = "";
			reason = "";
			location = "";
			signer = "";
			certificateSubject = "";
			signatureName = "";
			rawCertificate = SecurityProviderBase.EmptyBytes;
			signingTime = "";
			permissions = 0;
			extraSpace = 0;
			extensionIdentifierMode = 0;
			status = 0;
			level = 0;
			validationIndex = -1;
			validationCount = -1;
			isDirty = false;
			hasDocumentSignature = false;
			// These slots reset to "70" and "0" rather than to empty text, and the getters return
			// those texts until LoadSignatureAsync or ApplySettings replaces them.
			signatureAlgorithm = "70";
			digestAlgorithm = "70";
			keySize = "0";
			hashAlgorithm = "0";
			timestampCount = 0;
		}
		/// <summary>
		/// Builds the list by string concatenation and adds a comma only before the second and
		/// later entries. Pages 1, 3 and 5 give "1,3,5"; an empty list gives an empty string.
		/// </summary>
		public static string JoinIntegers(SignatureAppearance appearance)
		{
			string text = "";
			int count = appearance.Pages.Count;
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					text += ",";
				}
				text += appearance.Pages[i];
			}
			return text;
		}
	}
	/// <summary>
	/// ResetState sets signatureIndex and errorCode to -1, the other ints to 0 and every text field
	/// to empty.
	/// </summary>
	class TimestampInfo : DocumentBase
	{
		public const int TimestampStateNone = 0;
		public const int TimestampStateValid = 1;
		public const int TimestampStateExpired = 2;
		public const int TimestampStateRevoked = 3;
		public const int TimestampStateUnknown = 4;
		private int chainResult;
		private int reportIndex;
		private int timestampResult;
		private int signatureIndex;
		private int errorCode;
		private string timestampTime = "";
		private string timeText = "";
		private string tsaName = "";
		private string serialNumber = "";
		private byte[] serialBytes = SecurityProviderBase.EmptyBytes;
		public TimestampInfo()
		{
			ResetState();
		}
		public void ResetState()
		{
			reportIndex = 0;
			chainResult = 0;
			timestampResult = 0;
			signatureIndex = -1;
			errorCode = -1;
			timestampTime = "";
			timeText = "";
			tsaName = "";
			serialNumber = "";
			serialBytes = SecurityProviderBase.EmptyBytes;
		}
		public string GetTimestampTime()
		{
			return timestampTime;
		}
		public void SetTimestampTime(string value)
		{
			timestampTime = value;
		}
		public string GetTimeText()
		{
			return timeText;
		}
		public void SetTimeText(string value)
		{
			timeText = value;
		}
		public string GetTsaName()
		{
			return tsaName;
		}
		public void SetTsaName(string value)
		{
			tsaName = value;
		}
		public string GetSerialNumber()
		{
			return serialNumber;
		}
		/// <summary>
		/// Stores only the hex text in serialNumber. The raw array in serialBytes comes solely from
		/// SetRawSerialBytes, so the two stay out of step when only one setter is called.
		/// </summary>
		public void SetSerialBytes(byte[] value)
		{
			serialNumber = StringUtil.ToHexString(value);
		}
		public byte[] GetSerialBytes()
		{
			return serialBytes;
		}
		public void SetRawSerialBytes(byte[] value)
		{
			serialBytes = value;
		}
		public int GetReportIndex()
		{
			return reportIndex;
		}
		public void SetReportIndex(int value)
		{
			reportIndex = value;
		}
		public int GetChainResult()
		{
			return chainResult;
		}
		public void SetChainResult(int value)
		{
			chainResult = value;
		}
		public int GetTimestampResult()
		{
			return timestampResult;
		}
		public void SetTimestampResult(int value)
		{
			timestampResult = value;
		}
		public int GetSignatureIndex()
		{
			return signatureIndex;
		}
		public void SetSignatureIndex(int value)
		{
			signatureIndex = value;
		}
		public int GetErrorCode()
		{
			return errorCode;
		}
		public void SetErrorCode(int value)
		{
			errorCode = value;
		}
		/// <summary>
		/// Time and SignatureIndex always appear, TSAName and SerialNumber only when non-empty, and
		/// the two result codes only when non-zero. For example, time T, serial 0A, index 2 and
		/// timestamp result 1 give "[Timestamp] Time: T, SerialNumber: 0A, SignatureIndex: 2,
		/// TimestampValidationResult: 1"; after a reset the index prints as -1.
		/// </summary>
		public override string FormatTimestamp()
		{
			TextBuilder builder = new TextBuilder();
			builder.Append("[Timestamp] Time: ");
			builder.Append(timeText);
			if (tsaName.Length > 0)
			{
				builder.Append(", TSAName: ");
				builder.Append(tsaName);
			}
			if (serialNumber.Length > 0)
			{
				builder.Append(", SerialNumber: ");
				builder.Append(serialNumber);
			}
			builder.Append(", SignatureIndex: ");
			builder.AppendInt(signatureIndex);
			if (chainResult != 0)
			{
				builder.Append(", ChainValidationResult: ");
				builder.AppendInt(chainResult);
			}
			if (timestampResult != 0)
			{
				builder.Append(", TimestampValidationResult: ");
				builder.AppendInt(timestampResult);
			}
			return builder.ToString();
		}
	}
}
