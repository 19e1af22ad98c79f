/*
 * Adapts a PDF document base class to a signing component in two directions. Named configuration
 * lines are routed to the base class's typed getters and setters, and the base class's overridable
 * callbacks are relayed to the owner as events. The constructor attaches a private PdfDocument2,
 * keeps the owner only when it implements IPdfSignCore, and then resets. ResetState and RunAsync
 * both reapply a fixed description string after the base call. Every callback does nothing when no
 * IPdfSignCore owner was supplied.
 */
using System;
#pragma warning disable
namespace PdfSigning
{
	class SecurePdfEventForwarder : PdfDocument4
	{
		/// <summary>
		/// Assigned only in the constructor, so if the owner does not implement IPdfSignCore the
		/// callbacks stay silent for the object's whole lifetime.
		/// </summary>
		private IPdfSignCore events;
		private PdfDocument2 document = new PdfDocument2();
		public SecurePdfEventForwarder(object owner, object config) : base(config)
		{
			Attach(document);
			if (owner is IPdfSignCore)
			{
				events = (IPdfSignCore)owner;
			}
			ResetState();
		}
		/// <summary>
		/// The description is set after base.ResetState so that the base reset cannot replace it.
		/// </summary>
		protected internal override void ResetState()
		{
			base.ResetState();
			SetDescription("nsoftware.SecurePDF");
		}
		/// <summary>
		/// Reapplied after the base run finishes, so whatever description the run left behind is
		/// replaced with the fixed string.
		/// </summary>
		protected internal override async System.Threading.Tasks.Task RunAsync()
		{
			await base.RunAsync();
			SetDescription("nsoftware.SecurePDF");
		}
		/// <summary>
		/// A bare key reads a base value and returns it as text; a key with a value writes it and
		/// returns an empty string. Names not matched here fall through to the base. Setting names
		/// differ from the accessors they map to (ExtraSpace uses Priority, for example), so any
		/// change must follow each branch's own mapping.
		/// </summary>
		protected internal override async System.Threading.Tasks.Task<string> ProcessConfigAsync(ConfigLine line)
		{
			string retval = "";
			// Permissions is read-only: a key carrying a value returns an empty string without
			// calling any setter.
			if (line.HasName("Permissions"))
			{
				if (!line.IsBareKey())
				{
					return "";
				}
				else
				{
					return GetPermissions().ToString() ?? "";
				}
			}
			else if (line.HasName("ExtraSpace"))
			{
				if (line.IsBareKey())
				{
					return GetPriority().ToString() ?? "";
				}
				else
				{
					SetPriority(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("ExtensionIdentifierMode"))
			{
				if (line.IsBareKey())
				{
					return GetTimeout().ToString() ?? "";
				}
				else
				{
					SetTimeout(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("CompressDSS"))
			{
				// Boolean settings read back as bool.ToString text, so true shows as "True";
				// writes are parsed with GetBoolValue.
				if (line.IsBareKey())
				{
					return GetHeaderFlag().ToString() ?? "";
				}
				else
				{
					SetHeaderFlag(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("PreferEmbeddedRevocationInfo"))
			{
				if (line.IsBareKey())
				{
					return GetPrimary().ToString() ?? "";
				}
				else
				{
					SetPrimary(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("UsePSS"))
			{
				if (line.IsBareKey())
				{
					return GetReadOnly().ToString() ?? "";
				}
				else
				{
					SetReadOnly(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("CacheRevocationInfo"))
			{
				if (line.IsBareKey())
				{
					return GetDirty().ToString() ?? "";
				}
				else
				{
					SetDirty(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("DetachedPDFSignature"))
			{
				if (line.IsBareKey())
				{
					return GetSigned().ToString() ?? "";
				}
				else
				{
					SetSigned(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("IgnoreTimestampFailure"))
			{
				if (line.IsBareKey())
				{
					return GetCompressed().ToString() ?? "";
				}
				else
				{
					SetCompressed(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("AutoRotateSignature"))
			{
				if (line.IsBareKey())
				{
					return GetVerified().ToString() ?? "";
				}
				else
				{
					SetVerified(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("IncludeSigningChain"))
			{
				// Unlike the boolean settings around it, this setting reads and writes an int
				// through GetIndex and SetIndex.
				if (line.IsBareKey())
				{
					return GetIndex().ToString() ?? "";
				}
				else
				{
					SetIndex(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("IncludeKnownRevocationInfo"))
			{
				if (line.IsBareKey())
				{
					return GetDeferred().ToString() ?? "";
				}
				else
				{
					SetDeferred(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("IncludeRevocationInfo"))
			{
				if (line.IsBareKey())
				{
					retval = GetSlot().ToString() ?? "";
				}
				else
				{
					SetSlot(line.GetIntValue());
					retval = "";
				}
				return retval;
			}
			else if (line.HasName("FilterName"))
			{
				// Reads use the key's subscript to choose a GetRevocationSource entry. Writes
				// ignore the subscript and replace the single description, and ResetState and
				// RunAsync later overwrite that same description.
				if (line.IsBareKey())
				{
					return GetRevocationSource(line.GetSubscriptAsInt());
				}
				else
				{
					SetDescription(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("ContactInfo"))
			{
				// ContactInfo and FullSignatureName are indexed both ways. The subscript picks the
				// entry for reads and writes, and writes pass GetRawValue text.
				if (line.IsBareKey())
				{
					return GetSignatureField(line.GetSubscriptAsInt());
				}
				else
				{
					SetSignerName(line.GetSubscriptAsInt(), line.GetRawValue());
					return "";
				}
			}
			else if (line.HasName("FullSignatureName"))
			{
				if (line.IsBareKey())
				{
					return GetLocation(line.GetSubscriptAsInt());
				}
				else
				{
					SetLocation(line.GetSubscriptAsInt(), line.GetRawValue());
					return "";
				}
			}
			else if (line.HasName("CustomProfile"))
			{
				if (line.IsBareKey())
				{
					retval = GetAlias();
				}
				else
				{
					SetAlias(line.GetValue());
					retval = "";
				}
				return retval;
			}
			else if (line.HasName("FontDir"))
			{
				if (line.IsBareKey())
				{
					retval = GetIssuer();
				}
				else
				{
					SetIssuer(line.GetValue());
					retval = "";
				}
				return retval;
			}
			else if (line.HasName("SystemFontNames"))
			{
				// Reading this key awaits ExportDocumentAsync and returns its text; a write is
				// accepted and has no effect.
				if (line.IsBareKey())
				{
					string text = await ExportDocumentAsync();
					retval = text;
				}
				else
				{
					retval = "";
				}
				return retval;
			}
			else if (line.HasName("TimestampHashAlgorithm"))
			{
				if (line.IsBareKey())
				{
					return GetFallbackName();
				}
				else
				{
					SetFallbackName(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("PolicyId"))
			{
				if (line.IsBareKey())
				{
					return GetComment();
				}
				else
				{
					SetComment(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("PolicyHash"))
			{
				if (line.IsBareKey())
				{
					return GetTag();
				}
				else
				{
					SetTag(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("PolicyHashAlgorithm"))
			{
				if (line.IsBareKey())
				{
					return GetAuthor();
				}
				else
				{
					SetAuthor(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("OCSPHashAlgorithm"))
			{
				if (line.IsBareKey())
				{
					return GetContact();
				}
				else
				{
					SetContact(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("TSATLSClientCertStorePassword"))
			{
				// The TSA client certificate store, password and subject settings hand GetRawValue
				// to their setters, while most other string settings here use GetValue.
				if (line.IsBareKey())
				{
					return GetRegion();
				}
				else
				{
					SetRegion(line.GetRawValue());
					return "";
				}
			}
			else if (line.HasName("TSATLSClientCertStore"))
			{
				if (line.IsBareKey())
				{
					return GetUrl();
				}
				else
				{
					SetUrl(line.GetRawValue());
					return "";
				}
			}
			else if (line.HasName("TSATLSClientCertStoreType"))
			{
				if (line.IsBareKey())
				{
					return GetBlockCount().ToString() ?? "";
				}
				else
				{
					SetBlockCount(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("TSATLSClientCertSubject"))
			{
				if (line.IsBareKey())
				{
					return GetHost();
				}
				else
				{
					SetHost(line.GetRawValue());
					return "";
				}
			}
			else if (line.HasName("HTTPRetryCount"))
			{
				if (line.IsBareKey())
				{
					return GetOffset().ToString() ?? "";
				}
				else
				{
					SetOffset(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("HTTPRetryInterval"))
			{
				if (line.IsBareKey())
				{
					return GetLength().ToString() ?? "";
				}
				else
				{
					SetLength(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("GracePeriod"))
			{
				if (line.IsBareKey())
				{
					return GetChunkSize().ToString() ?? "";
				}
				else
				{
					SetChunkSize(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("AssemblyOptions"))
			{
				if (line.IsBareKey())
				{
					return GetMode().ToString() ?? "";
				}
				else
				{
					SetMode(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("AddOutputIntents"))
			{
				// Reads use GetFlags but writes go to SetFlags2, because SetFlags in this class is
				// overridden as the password callback.
				if (line.IsBareKey())
				{
					return GetFlags().ToString() ?? "";
				}
				else
				{
					SetFlags2(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("UpdateKind"))
			{
				if (line.IsBareKey())
				{
					return GetWindowSize().ToString() ?? "";
				}
				else
				{
					SetWindowSize(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("UpdateIndex"))
			{
				if (line.IsBareKey())
				{
					return GetChecksum().ToString() ?? "";
				}
				else
				{
					SetChecksum(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("UseUndefBEREncoding"))
			{
				if (line.IsBareKey())
				{
					return GetChecksumFlag().ToString() ?? "";
				}
				else
				{
					SetChecksumFlag(line.GetBoolValue());
					return "";
				}
			}
			else if (line.HasName("SignatureOptions"))
			{
				if (line.IsBareKey())
				{
					return GetRetryCount().ToString() ?? "";
				}
				else
				{
					SetRetryCount(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("SignatureData"))
			{
				// SignatureData and RemoteSignatureDigest are read-only. Reading returns the
				// subscripted revocation data or the certificate text respectively, and writes
				// return an empty string with no effect.
				if (line.IsBareKey())
				{
					return GetRevocationData(line.GetSubscriptAsInt());
				}
				else
				{
					return "";
				}
			}
			else if (line.HasName("TextObjEncoding"))
			{
				if (line.IsBareKey())
				{
					return GetMaxRetries().ToString() ?? "";
				}
				else
				{
					SetMaxRetries(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("ReassembleMode"))
			{
				if (line.IsBareKey())
				{
					return GetRank().ToString() ?? "";
				}
				else
				{
					SetRank(line.GetIntValue());
					return "";
				}
			}
			else if (line.HasName("TrustedListDataCache"))
			{
				if (line.IsBareKey())
				{
					return GetTrustedListData();
				}
				else
				{
					SetTrustedListData(line.GetValue());
					return "";
				}
			}
			else if (line.HasName("RemoteSignatureMethod"))
			{
				if (line.IsBareKey())
				{
					retval = GetPadding();
				}
				else
				{
					SetPadding(line.GetValue());
					retval = "";
				}
				return retval;
			}
			else if (line.HasName("RemoteSignatureDigest"))
			{
				if (line.IsBareKey())
				{
					return GetCertificateText();
				}
				else
				{
					return "";
				}
			}
			else if (line.HasName("RemoteSignatureData"))
			{
				if (line.IsBareKey())
				{
					return GetNote();
				}
				else
				{
					SetNote(line.GetValue());
					return "";
				}
			}
			// Only names unmatched above reach the base handler, so a name added here hides any
			// base handling of the same name.
			string text2 = await base.ProcessConfigAsync(line);
			return text2;
		}
		/// <summary>
		/// Each override below relays one base callback, with its arguments unchanged, to the
		/// owner's matching Fire method; here that is the chain certificate and its trust arrays.
		/// </summary>
		public override void WriteEmbeddedFont(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int[] trustStatus, int[] trustInfo)
		{
			if (events != null)
			{
				events.FireChainCert(certEncoded, certSubject, certIssuer, certSerialNumber, trustStatus, trustInfo);
			}
		}
		public override void OnError(int errorCode, string description)
		{
			if (events != null)
			{
				events.FireError(errorCode, description);
			}
		}
		/// <summary>
		/// Relays the page and signature counts through FireDocumentInfo.
		/// </summary>
		public override void SetSize(int pageCount, int signatureCount)
		{
			if (events != null)
			{
				events.FireDocumentInfo(pageCount, signatureCount);
			}
		}
		/// <summary>
		/// The cancel array is passed as the same object, so an element the owner sets is visible
		/// to the caller. With no owner, the array keeps the caller's initial values.
		/// </summary>
		public override void WriteCMap(string issuer, string serialNumber, string keyIdentifier, bool isEncrypted, bool[] cancel)
		{
			if (events != null)
			{
				events.FireRecipientInfo(issuer, serialNumber, keyIdentifier, isEncrypted, cancel);
			}
		}
		public override void WriteEntry(int logLevel, string message, string logType)
		{
			if (events != null)
			{
				events.FireLog(logLevel, message, logType);
			}
		}
		/// <summary>
		/// As with the other array arguments, the owner signals cancellation by writing into the
		/// shared cancel array.
		/// </summary>
		public override void SetFlags(bool available, bool[] cancel)
		{
			if (events != null)
			{
				events.FirePassword(available, cancel);
			}
		}
		/// <summary>
		/// Both validate and cancel are shared arrays, so the owner's writes decide what the caller
		/// reads back for this signature index.
		/// </summary>
		public override void WriteGlyphMask(int signatureIndex, bool[] validate, bool[] cancel)
		{
			if (events != null)
			{
				events.FireSignatureInfo(signatureIndex, validate, cancel);
			}
		}
		/// <summary>
		/// Passes the result codes for one signature in the order chain, signature, timestamp.
		/// </summary>
		public override void SetBounds(int signatureIndex, int chainResult, int signatureResult, int timestampResult)
		{
			if (events != null)
			{
				events.FireSignatureProcessed(signatureIndex, chainResult, signatureResult, timestampResult);
			}
		}
		public override void WriteTitle(string message)
		{
			if (events != null)
			{
				events.FireSSLStatus(message);
			}
		}
		/// <summary>
		/// The accept array is shared with the owner, and the caller reads back whatever the owner
		/// writes into it.
		/// </summary>
		public override void WriteProfileData(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			if (events != null)
			{
				events.FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
			}
		}
	}
}
