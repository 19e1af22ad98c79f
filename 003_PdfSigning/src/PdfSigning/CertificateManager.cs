/*
 * Manages certificates, keys and certificate stores for the signing code: ProcessConfigAsync reads
 * and writes named settings, and the other methods use those settings to create, issue, import,
 * export, list and check certificates. Most operations share the current certificate in
 * _certificate, the store type and store value in _storeType and _store, and the password, while
 * SetCurrentCertificate keeps _certExtensions in step with the certificate. Store access goes
 * through the native Windows store when UsesNativeStore is true, and otherwise through managed
 * store classes chosen by OpenStore or through registry reads. Each listing operation first
 * creates a fresh _output writer; the Report methods raise events on the optional sink and append
 * tab-separated lines to that writer, so each listing returns the text they wrote. Logging is
 * filtered by _logLevel, and certificate contents are only logged at level 3 or higher.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace PdfSigning
{
	internal partial class CertificateManager : SecurityProviderBase
	{
		/// <summary>
		/// Registry path whose subkeys ListRegistryStores reports as store names when the native
		/// store API is not in use.
		/// </summary>
		private const String SystemCertificatesKey = "Software\\Microsoft\\SystemCertificates";

		public const String InfoCategory = "Info";
		public const int DefaultKeySize = 2048;

		// Certificate object fields begin here
		private int _keyType;
		private int _publicExponent;
		/// <summary>
		/// Selects where created certificates go and which store class OpenStore builds; the log
		/// text treats 1 as the Windows machine store and 0 as the user store.
		/// </summary>
		private int _storeType = 0;
		/// <summary>
		/// Passed with _validityTime to certificate creation, issuing and CSR signing, and set
		/// through the CertValidityOffset setting.
		/// </summary>
		private int _validityOffset;
		private bool _replaceKey = false;
		private bool _encodeExportedCert = false;
		/// <summary>
		/// Collects the text returned by listing methods; each of them replaces it with a new
		/// writer before any Report method writes to it.
		/// </summary>
		private System.IO.StringWriter _output;
		private CertEventSink _eventSink;
		/// <summary>
		/// Read by CreateCsrAsync, which adds a key usage extension only when this value is
		/// positive.
		/// </summary>
		private int _requestUsageFlags = 0;
		/// <summary>
		/// Public switch read by UsesNativeStore; CreateCertificateAsync may turn it on for the
		/// length of one call and restores it afterwards.
		/// </summary>
		public bool UseInternalSecurityApi = false;
		private bool _jwkExportX5C = false;
		/// <summary>
		/// Created lazily by the PKCS11DllPath setting and closed by ApplyDefaults; PKCS11ListSlots
		/// returns empty text while it is null.
		/// </summary>
		TokenManager _tokenManager = null;
		/// <summary>
		/// Callback handed to EnumSystemStores; holding the delegate in a field keeps it reachable
		/// while native code calls it. It is only set when the manager is built on Windows without
		/// the internal security API.
		/// </summary>
		private event NetworkInterop.StoreEnumCallback _storeEnumCallback;
		/// <summary>
		/// True only on Windows, when the platform security API is enabled for the process and this
		/// instance has not opted into the internal API.
		/// </summary>
		internal bool UsesNativeStore()
		{
			return SecurityProviderBase.IsWindows() && SecurityProviderBase.UsePlatformSecurityApi && !UseInternalSecurityApi;
		}
		private void InitStoreEnumCallback()
		{
			_storeEnumCallback = new NetworkInterop.StoreEnumCallback(OnStoreEnumerated);
		}

		/// <summary>
		/// Same as the three-argument constructor with the internal security API switched off.
		/// </summary>
		internal CertificateManager(Object a, Object b)
			: this(a, b, false)
		{
		}
		/// <summary>
		/// Replaced with null by ApplyDefaults during construction, so a new manager starts with no
		/// current certificate.
		/// </summary>
		private Certificate2 _certificate = new Certificate2();
		private App.Core.ObjectList _certExtensions = new App.Core.ObjectList();
		private App.Core.ObjectList _customExtensions = new App.Core.ObjectList();
		private int _keyLength = 2048;
		/// <summary>
		/// Import action code passed to the Windows store import; GetImportActionName logs the
		/// default 3 as CERT_STORE_ADD_REPLACE_EXISTING.
		/// </summary>
		private int _importCertAction = 3;
		/// <summary>
		/// The value 99 makes ImportCertificateAsync skip ValidateStoreType; any other value is
		/// treated as the expected store type of imported data.
		/// </summary>
		private int _importCertStoreType = 99;
		private int _validityTime = 365;
		private String _certComment = "";
		private String _friendlyName = "";
		private String _serialNumber = "";
		private String _signatureAlgorithm = "SHA256";
		private String _publicKeyAlgorithm = "";
		private String _password = "";
		private String _csp = "Microsoft Base Cryptographic Provider v1.0";
		private String _ksp = "Microsoft Software Key Storage Provider";
		/// <summary>
		/// Its meaning depends on _storeType: it defaults to the store name MY, is read as a file
		/// path for types 2 and 6, is overwritten with produced content for types 3 and 7, and is
		/// passed as text to the token loader for types 20 and 23.
		/// </summary>
		private byte[] _store = StringUtil.ToBytes("MY");
		private byte[] _exportedData = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Both PFX algorithm fields hold either a name or an OID; ResolveEncryptionAlgorithmOid
		/// turns names into OIDs when they are used, and ApplyDefaults resets both depending on the
		/// Windows version.
		/// </summary>
		private String _pfxKeyEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
		private String _pfxCertEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
		/// <summary>
		/// Semicolon-separated list of CA bundle paths handed to chain verification and to the CRL
		/// and OCSP validators.
		/// </summary>
		private String _caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
		private String _requestSubjectAltNames = "";
		private String _requestExtendedKeyUsage = "";
		private String _exportFormat = "PFX";
		private String _certificateOutputFormat = "PEM";
		private bool _exportPrivateKey = true;
		/// <summary>
		/// In-memory key holder: GenerateKeyAsync puts its new key here, the CSRKey setting stores
		/// a key under the name CSRKey, and CreateCsrAsync looks that entry up.
		/// </summary>
		private CertificateStore _keyStore = new CertificateStore();
		/// <summary>
		/// Compared by LogMessage; messages whose level is above this value are dropped.
		/// </summary>
		private int _logLevel = 1;
		private bool _maskSensitiveData = true;
		private bool _searchMachineStore = true;
		private String _validateTimePoint = "";
		private String _pkcs11SlotId = "";
		/// <summary>
		/// A non-empty value enables the migration path in ExportCertificateAsync and is passed
		/// along to TPM key and certificate imports.
		/// </summary>
		private String _tpmMigrationPassword = "";

		/// <summary>
		/// Argument a only matters when it is a CertEventSink; anything else leaves the manager
		/// without event output. b goes to the base class and c sets UseInternalSecurityApi.
		/// </summary>
		internal CertificateManager(Object a, Object b, bool c)
			: base(b)
		{
			if (a is CertEventSink)
			{
				_eventSink = (CertEventSink)a;
			}
			UseInternalSecurityApi = c;
			if (!c && SecurityProviderBase.IsWindows())
			{
				// Only the native path uses the callback, so it is not created when the internal
				// API is requested or when not running on Windows.
				InitStoreEnumCallback();
			}
			// Runs after all field initializers, so its values override the initial ones, such as
			// the PFX algorithms and the placeholder certificate.
			ApplyDefaults();
		}
		private String EncodeToString(byte[] a)
		{
			return StringUtil.ToLatin1Text(StringUtil.Encode(8, a));
		}
		internal App.Core.ObjectList GetCertExtensions()
		{
			return _certExtensions;
		}
		internal Certificate2 GetCurrentCertificate()
		{
			return _certificate;
		}
		/// <summary>
		/// Every change of the current certificate in this class goes through here except
		/// ParseCertificateBlobAsync, so _certExtensions follows the certificate.
		/// </summary>
		internal void SetCurrentCertificate(Certificate2 a)
		{
			_certificate = a;
			// A null certificate clears the extension list, which CreateCsrAsync and
			// CreateCertificateAsync read.
			if (a != null)
			{
				_certExtensions = a.LoadExtensions();
			}
			else
			{
				_certExtensions = new App.Core.ObjectList();
			}
		}
		internal void SetStoreType(int a)
		{
			_storeType = a;
		}
		internal int GetStoreType()
		{
			return _storeType;
		}
		/// <summary>
		/// a must not be null, because its Length is read before anything is stored.
		/// </summary>
		internal void SetCertificateData(byte[] a)
		{
			SetCertificateDataRange(a, 0, a.Length);
		}
		internal void SetCertificateDataRange(byte[] a, int b, int c)
		{
			_store = StringUtil.CopyRange(a, b, c);
		}
		internal byte[] GetCertificateData()
		{
			return _store;
		}
		internal void SetPassword(String a)
		{
			_password = a;
		}
		internal String GetPassword()
		{
			return _password;
		}
		internal int GetValidityTime()
		{
			return _validityTime;
		}
		internal void SetValidityTime(int a)
		{
			_validityTime = a;
		}
		internal int GetKeyLength()
		{
			return _keyLength;
		}
		internal void SetKeyLength(int a)
		{
			_keyLength = a;
		}
		internal int GetKeyType()
		{
			return _keyType;
		}
		/// <summary>
		/// Only 1 and 2 are accepted; any other value throws code 202 and leaves the previous key
		/// type in place. ApplyDefaults resets it to 1.
		/// </summary>
		internal void SetKeyType(int a)
		{
			if (a != 2 && a != 1)
			{
				throw new PdfException(202, "KeyType must be either 1 or 2.");
			}
			_keyType = a;
		}
		internal String GetCsp()
		{
			return _csp;
		}
		internal void SetCsp(String a)
		{
			_csp = a;
		}
		internal String GetKsp()
		{
			return _ksp;
		}
		internal void SetKsp(String a)
		{
			_ksp = a;
		}
		internal int GetPublicExponent()
		{
			return _publicExponent;
		}
		internal void SetPublicExponent(int a)
		{
			_publicExponent = a;
		}
		internal void SetFriendlyName(String a)
		{
			_friendlyName = (a != null) ? a : "";
		}
		/// <summary>
		/// Null becomes the empty string before encoding, and the stored value is the result of
		/// StringUtil.EncodeText with mode 8, not the text as given. ApplyDefaults seeds it from
		/// the current clock ticks.
		/// </summary>
		internal void SetSerialNumber(String a)
		{
			if (a == null)
			{
				a = "";
			}
			_serialNumber = StringUtil.EncodeText(8, a);
		}
		internal void SetSignatureAlgorithm(String a)
		{
			_signatureAlgorithm = (a != null) ? a : "";
		}
		internal String GetSignatureAlgorithm()
		{
			return _signatureAlgorithm;
		}
		internal void SetPublicKeyAlgorithm(String a)
		{
			_publicKeyAlgorithm = (a != null) ? a : "";
		}
		internal String GetPublicKeyAlgorithm()
		{
			return _publicKeyAlgorithm;
		}

		internal String GetCaCertFilePaths()
		{
			return _caCertFilePaths;
		}
		internal void SetCaCertFilePaths(String a)
		{
			_caCertFilePaths = a;
		}

		internal String GetExportFormat()
		{
			return _exportFormat;
		}
		internal void SetExportFormat(String a)
		{
			_exportFormat = a;
		}

		internal bool GetExportPrivateKey()
		{
			return _exportPrivateKey;
		}
		internal void SetExportPrivateKey(bool a)
		{
			_exportPrivateKey = a;
		}
		internal byte[] GetExportedData()
		{
			return _exportedData;
		}
		/// <summary>
		/// Maps the OpenSSHPublicKey spelling to OpenSSH when _H5A matches it; every other stored
		/// value is returned unchanged.
		/// </summary>
		internal String GetCertificateOutputFormat()
		{
			if (StringUtil._H5A(_certificateOutputFormat, "OpenSSHPublicKey"))
			{
				return "OpenSSH";
			}
			return _certificateOutputFormat;
		}

		internal void SetMaskSensitiveData(bool a)
		{
			_maskSensitiveData = a;
		}
		internal bool GetMaskSensitiveData()
		{
			return _maskSensitiveData;
		}

		/// <summary>
		/// Handles one named setting: a bare key reads the current value as text, while a key with
		/// a value updates state and falls through to return the empty string. Names not matched
		/// here go to the base class. Several extension settings write to the loaded certificate
		/// when there is one and to _customExtensions otherwise, so the same setting can land in
		/// different places depending on whether a certificate is loaded.
		/// </summary>
		protected internal override async Task<String> ProcessConfigAsync(ConfigLine a)
		{
			int value;
			bool wasNewFlags;
			byte[] flagBits;
			bool wasNewUsage;
			byte[] usageBits;
			byte[] altNames;
			bool wasNewAltNames;
			byte[] altNamesValue;
			bool wasNewEku;
			byte[] ekuValue;
			byte[] constraints;
			bool wasNewConstraints;
			byte[] constraintsValue;
			bool flag;
			KeyStoreEntry newKey, csrKey;
			int i;
			X509Extension criticalExt, oidExt, valueExt;
			String slotList;
			System.Collections.Generic.List<DiskInfo> slots;
			int slotIndex;
			DiskInfo slot;
			String[] storeParts;
			String dllPath;
			int slotId;
			bool hasOcsp;
			byte[] ocspValue;
			bool hasCrl;
			byte[] crlValue;
			if (a.HasName("CertValidityTime"))
			{
				if (a.IsBareKey())
				{
					value = GetValidityTime();
					return value.ToString() ?? "";
				}
				SetValidityTime(a.GetIntValue());
			}
			else if (a.HasName("CertValidityOffset"))
			{
				if (a.IsBareKey())
				{
					return _validityOffset.ToString() ?? "";
				}
				_validityOffset = a.GetIntValue();
			}
			else if (a.HasName("CertKeyLength"))
			{
				if (a.IsBareKey())
				{
					value = GetKeyLength();
					return value.ToString() ?? "";
				}
				SetKeyLength(a.GetIntValue());
			}
			else if (a.HasName("CSP"))
			{
				if (a.IsBareKey())
				{
					return GetCsp();
				}
				SetCsp(a.GetValue());
			}
			else if (a.HasName("KSP"))
			{
				if (a.IsBareKey())
				{
					return GetKsp();
				}
				SetKsp(a.GetValue());
			}
			else if (a.HasName("CertKeyType"))
			{
				if (a.IsBareKey())
				{
					value = GetKeyType();
					return value.ToString() ?? "";
				}
				SetKeyType(a.GetIntValue());
			}
			else if (a.HasName("CertFriendlyName"))
			{
				// Reading returns the loaded certificate's common name; writing this setting
				// changes nothing and returns the empty string.
				if (a.IsBareKey() && _certificate != null)
				{
					return _certificate.GetCommonName();
				}
			}
			else if (a.HasName("CertificateOutputFormat"))
			{
				if (a.IsBareKey())
				{
					return _certificateOutputFormat;
				}
				_certificateOutputFormat = a.GetRawValue();
			}
			else if (a.HasName("ExportFormat"))
			{
				if (a.IsBareKey())
				{
					return _exportFormat;
				}
				_exportFormat = a.GetRawValue();
				// Every change of export format switches private key export back on.
				_exportPrivateKey = true;
			}
			else if (a.HasName("CertComment"))
			{
				if (a.IsBareKey())
				{
					return _certComment;
				}
				_certComment = a.GetValue();
			}
			else if (a.HasName("ImportCertAction"))
			{
				if (a.IsBareKey())
				{
					return _importCertAction.ToString() ?? "";
				}
				_importCertAction = a.GetIntValue();
			}
			else if (a.HasName("CertSignatureAlgorithm"))
			{
				if (a.IsBareKey())
				{
					return GetSignatureAlgorithm();
				}
				SetSignatureAlgorithm(a.GetValue());
			}
			else if (a.HasName("CertPublicKeyAlgorithm"))
			{
				if (a.IsBareKey())
				{
					return GetPublicKeyAlgorithm();
				}
				SetPublicKeyAlgorithm(a.GetValue());
			}
			else if (a.HasName("ReplaceKey"))
			{
				if (a.IsBareKey())
				{
					return _replaceKey.ToString() ?? "";
				}
				_replaceKey = a.GetBoolValue();
			}
			else if (a.HasName("KeyFormat"))
			{
				if (a.IsBareKey())
				{
					return CertificateBuilder.DefaultFlags.ToString() ?? "";
				}
				// DefaultFlags is a static member of CertificateBuilder, so this setting affects
				// every user of that class and not only this manager.
				CertificateBuilder.DefaultFlags = a.GetIntValue();
			}
			else if (a.HasName("RequestSubjectAltNames"))
			{
				if (a.IsBareKey())
				{
					return _requestSubjectAltNames;
				}
				_requestSubjectAltNames = a.GetRawValue();
			}
			else if (a.HasName("RequestUsageFlags"))
			{
				if (a.IsBareKey())
				{
					return _requestUsageFlags.ToString() ?? "";
				}
				_requestUsageFlags = a.GetIntValue();
			}
			else if (a.HasName("RequestExtendedKeyUsage"))
			{
				if (a.IsBareKey())
				{
					return _requestExtendedKeyUsage;
				}
				_requestExtendedKeyUsage = a.GetRawValue();
			}
			else if (a.HasName("CertUsageFlags"))
			{
				if (a.IsBareKey())
				{
					value = CertificateBuilder.ComputeChecksum((_certificate != null) ? _certificate.GetExtensionValue("2.5.29.15") : GetCustomExtension("2.5.29.15"));
					return value.ToString() ?? "";
				}
				if (_certificate != null)
				{
					// The certificate's new-certificate flag is forced on while the key usage is
					// written and restored in the finally block, so an exception still leaves the
					// flag as it was; the other extension settings below follow the same pattern.
					wasNewFlags = _certificate.IsNewCertificate();
					try
					{
						_certificate.SetNewCertificate(true);
						_certificate.SetKeyUsageBits(a.GetIntValue());
					}
					finally
					{
						_certificate.SetNewCertificate(wasNewFlags);
					}
				}
				else
				{
					// Without a certificate, a value of 0 leaves flagBits null, which makes
					// SetCustomExtension remove any stored key usage entry instead of storing an
					// empty bit string.
					flagBits = null;
					if (a.GetIntValue() != 0)
					{
						flagBits = new Asn1BitString { Content = StringUtil.FlagsToNamedBits(a.GetIntValue(), 2) }.GetEncodedBytes();
					}
					SetCustomExtension("2.5.29.15", flagBits);
				}
			}
			else if (a.HasName("CertUsage"))
			{
				if (a.IsBareKey())
				{
					value = CertificateBuilder.ComputeChecksum((_certificate != null) ? _certificate.GetExtensionValue("2.5.29.15") : GetCustomExtension("2.5.29.15"));
					return CertificateBuilder.FlagsToPurposeNames(value);
				}
				if (_certificate != null)
				{
					wasNewUsage = _certificate.IsNewCertificate();
					try
					{
						_certificate.SetNewCertificate(true);
						_certificate.SetKeyUsageText(a.GetValue());
					}
					finally
					{
						_certificate.SetNewCertificate(wasNewUsage);
					}
				}
				else
				{
					usageBits = null;
					if (a.GetIntValue() != 0)
					{
						usageBits = new Asn1BitString { Content = StringUtil.FlagsToNamedBits(a.GetIntValue(), 2) }.GetEncodedBytes();
					}
					SetCustomExtension("2.5.29.15", usageBits);
				}
			}
			else if (a.HasName("SubjectAltNames") || a.HasName("CertSubjectAltNames"))
			{
				if (a.IsBareKey())
				{
					// Missing extension data reads as the empty string instead of being handed to
					// the formatter.
					altNames = (_certificate != null) ? _certificate.GetExtensionValue("2.5.29.17") : GetCustomExtension("2.5.29.17");
					if (altNames == null)
					{
						return "";
					}
					return CertificateBuilder.FormatSubjectAltNames(altNames);
				}
				if (_certificate != null)
				{
					wasNewAltNames = _certificate.IsNewCertificate();
					try
					{
						_certificate.SetNewCertificate(true);
						_certificate.SetSubjectAltNames(a.GetValue());
					}
					finally
					{
						_certificate.SetNewCertificate(wasNewAltNames);
					}
				}
				else
				{
					// Empty input clears the stored subject alternative names extension; other
					// text is parsed and DER-encoded first.
					altNamesValue = StringUtil.IsNullOrEmptyText(a.GetValue()) ? null : CertificateBuilder.ParseSubjectAltNames(a.GetValue()).GetEncodedBytes();
					SetCustomExtension("2.5.29.17", altNamesValue);
				}
			}
			else if (a.HasName("CertExtendedKeyUsage"))
			{
				if (a.IsBareKey())
				{
					return CertificateBuilder.FormatNameList((_certificate != null) ? _certificate.GetExtensionValue("2.5.29.37") : GetCustomExtension("2.5.29.37"));
				}
				if (_certificate != null)
				{
					wasNewEku = _certificate.IsNewCertificate();
					try
					{
						_certificate.SetNewCertificate(true);
						_certificate.SetExtendedKeyUsage(a.GetValue());
					}
					finally
					{
						_certificate.SetNewCertificate(wasNewEku);
					}
				}
				else
				{
					ekuValue = StringUtil.IsNullOrEmptyText(a.GetValue()) ? null : CertificateBuilder.ParseNameList(a.GetValue());
					SetCustomExtension("2.5.29.37", ekuValue);
				}
			}
			else if (a.HasName("BasicConstraints"))
			{
				if (a.IsBareKey())
				{
					constraints = (_certificate != null) ? _certificate.GetExtensionValue("2.5.29.19") : GetCustomExtension("2.5.29.19");
					if (constraints != null)
						return StringUtil.BytesToHex(constraints) ?? "";
					return "";
				}
				if (_certificate != null)
				{
					wasNewConstraints = _certificate.IsNewCertificate();
					try
					{
						_certificate.SetNewCertificate(true);
						// The value is hex text decoded to raw bytes, and the bare-key read
						// returns the same hex form, so values round-trip unchanged.
						_certificate.SetExtensionValue("2.5.29.19", StringUtil.HexDecode(a.GetRawValue()));
					}
					finally
					{
						_certificate.SetNewCertificate(wasNewConstraints);
					}
				}
				else
				{
					constraintsValue = StringUtil.HexDecode(a.GetRawValue());
					SetCustomExtension("2.5.29.19", constraintsValue);
				}
			}
			else if (a.HasName("CertIsGenerated") && a.IsBareKey())
			{
				// True only when a certificate is loaded and IsSelfSigned is true for it; with no
				// certificate the answer is False.
				flag = ((_certificate != null) && _certificate.IsSelfSigned());
				return flag.ToString() ?? "";
			}
			else if (a.HasName("ExportedCert"))
			{
				// Exported data that LooksBinary flags is encoded with mode 8 before being
				// returned as text, while textual exports are returned as they are. This setting
				// returns the data even when a value is supplied.
				return StringUtil.BytesAsText(StringUtil.LooksBinary(_exportedData) ? StringUtil.Encode(8, _exportedData) : _exportedData);
			}
			else if (a.HasName("SavedCert") && a.IsBareKey())
			{
				return StringUtil.BytesAsText(StringUtil.LooksBinary(_exportedData) ? StringUtil.Encode(8, _exportedData) : _exportedData);
			}
			else if (a.HasName("JWKAlgorithm"))
			{
				if (a.IsBareKey())
				{
					return _certificate == null ? "" : (String)CoreUtilities.SyncGet(_certificate.GetStoreProperties(), "JWK_2_alg");
				}
				if (_certificate == null)
				{
					throw new PdfException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				// The JWK settings live in the certificate's store property table under keys such
				// as JWK_2_alg, which ExportCertificateAsync later logs and passes on for JWK
				// output; setting them with no certificate throws code 202.
				CoreUtilities.SyncSet(_certificate.GetStoreProperties(), "JWK_2_alg", a.GetRawValue());
			}
			else if (a.HasName("JWKKeyId"))
			{
				if (a.IsBareKey())
				{
					return _certificate == null ? "" : (String)CoreUtilities.SyncGet(_certificate.GetStoreProperties(), "JWK_2_kid");
				}
				if (_certificate == null)
				{
					throw new PdfException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				CoreUtilities.SyncSet(_certificate.GetStoreProperties(), "JWK_2_kid", a.GetRawValue());
			}
			else if (a.HasName("JWKKeyOps"))
			{
				if (a.IsBareKey())
				{
					return _certificate == null ? "" : (String)CoreUtilities.SyncGet(_certificate.GetStoreProperties(), "JWK_1_key_ops");
				}
				if (_certificate == null)
				{
					throw new PdfException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				CoreUtilities.SyncSet(_certificate.GetStoreProperties(), "JWK_1_key_ops", a.GetRawValue());
			}
			else if (a.HasName("JWKUse"))
			{
				if (a.IsBareKey())
				{
					return _certificate == null ? "" : (String)CoreUtilities.SyncGet(_certificate.GetStoreProperties(), "JWK_2_use");
				}
				if (_certificate == null)
				{
					throw new PdfException(202, "Cert must be set before attempting to set this configuration setting.");
				}
				CoreUtilities.SyncSet(_certificate.GetStoreProperties(), "JWK_2_use", a.GetRawValue());
			}
			else if (a.HasName("JWKExportX5C"))
			{
				if (a.IsBareKey())
				{
					return _jwkExportX5C.ToString() ?? "";
				}
				_jwkExportX5C = a.GetBoolValue();
			}
			else if (a.HasName("CACertFilePaths"))
			{
				if (a.IsBareKey())
				{
					return _caCertFilePaths;
				}
				_caCertFilePaths = a.GetRawValue();
			}
			else if (a.HasName("ImportCertFormat") && a.IsBareKey())
			{
				return "";
			}
			else if (a.HasName("CSRKey"))
			{
				if (a.IsBareKey())
				{
					// Returns the key stored earlier through this setting as PKCS#8, or empty text
					// when none was set.
					csrKey = _keyStore.FindKeyBySubject("CSRKey");
					if (csrKey == null)
						return "";
					return CertificateBuilder.ExportPkcs8(csrKey);
				}
				else
				{
					// The new key is parsed into a separate entry first, so a parse failure or a
					// key without private parts leaves any existing CSRKey entry in place.
					newKey = new KeyStoreEntry();
					try
					{
						CertificateBuilder.LoadPemKey(newKey, a.GetRawValue());
					}
					catch (Exception ex)
					{
						throw new PdfException(202, "Invalid key: " + PdfException.GetMessage(ex));
					}
					if (!newKey.HasRequiredValues())
					{
						throw new PdfException(202, "Invalid key. Private key is required.");
					}
					// Removing first keeps at most one entry named CSRKey in the key store.
					_keyStore.RemoveKeyBySubject("CSRKey");
					newKey.SetKeyName("CSRKey");
					_keyStore.AddKey(newKey);
				}
			}
			else if (a.HasName("CreatedKey"))
			{
				// Returns empty text when HasOtherKey reports false, whether or not a value was
				// given.
				if (!_keyStore.HasOtherKey())
				{
					return "";
				}
				if (a.IsBareKey())
				{
					// Both forms return the active key twice, joined by CRLF: first as PKCS#8
					// encrypted with the supplied value as password (empty for a bare key), then
					// unencrypted.
					return String.Concat(CertificateBuilder.ExportPkcs8Encrypted(_keyStore.GetActiveKey(), ""), "\r\n", CertificateBuilder.ExportPkcs8Unencrypted(_keyStore.GetActiveKey()));
				}
				return String.Concat(CertificateBuilder.ExportPkcs8Encrypted(_keyStore.GetActiveKey(), a.GetRawValue()), "\r\n", CertificateBuilder.ExportPkcs8Unencrypted(_keyStore.GetActiveKey()));
			}
			else if (a.HasName("LogLevel"))
			{
				if (a.IsBareKey())
				{
					return _logLevel.ToString() ?? "";
				}
				_logLevel = a.GetIntValue();
			}
			else if (a.HasName("EncodeExportedCert"))
			{
				if (a.IsBareKey())
				{
					return _encodeExportedCert.ToString() ?? "";
				}
				_encodeExportedCert = a.GetBoolValue();
			}
			else if (a.HasName("ImportCertStoreType"))
			{
				if (a.IsBareKey())
				{
					return _importCertStoreType.ToString() ?? "";
				}
				_importCertStoreType = a.GetIntValue();
			}
			else if (a.HasName("CertCustomExtensionCount"))
			{
				if (a.IsBareKey())
				{
					value = _customExtensions.ItemCount();
					return value.ToString() ?? "";
				}
				// Setting a count discards all existing custom extensions and creates that many
				// empty entries, whose OID, value and critical flag are then filled through the
				// subscripted settings below. For example, a count of 2 makes entries 0 and 1
				// available.
				_customExtensions.Clear();
				for (i = 0; i < a.GetIntValue(); i++)
				{
					_customExtensions.Add(new X509Extension());
				}
			}
			else
			{
				if (a.HasName("CertCustomExtensionCritical"))
				{
					// The subscript picks the entry by position in _customExtensions, which the
					// count setting or the usage and name settings above may have filled.
					if (a.GetSubscriptAsInt() > _customExtensions.ItemCount())
					{
						throw new PdfException(202, "Index out of Extensions boundary");
					}
					criticalExt = (X509Extension)_customExtensions.ItemAt(a.GetSubscriptAsInt());
					if (a.IsBareKey())
					{
						flag = criticalExt.IsCritical();
						return flag.ToString() ?? "";
					}
					criticalExt.SetCritical(a.GetBoolValue());
				}
				else if (a.HasName("CertCustomExtensionOID"))
				{
					if (a.GetSubscriptAsInt() > _customExtensions.ItemCount())
					{
						throw new PdfException(202, "Index out of Extensions boundary");
					}
					oidExt = (X509Extension)_customExtensions.ItemAt(a.GetSubscriptAsInt());
					if (a.IsBareKey())
					{
						return oidExt.GetOid();
					}
					oidExt.SetOid(a.GetRawValue());
				}
				else if (a.HasName("CertCustomExtensionValue"))
				{
					if (a.GetSubscriptAsInt() > _customExtensions.ItemCount())
					{
						throw new PdfException(202, "Index out of Extensions boundary");
					}
					valueExt = (X509Extension)_customExtensions.ItemAt(a.GetSubscriptAsInt());
					if (a.IsBareKey())
					{
						return StringUtil.BytesToHex(valueExt.GetValue());
					}
					valueExt.SetValue(StringUtil.HexDecode(a.GetRawValue()));
				}
				else if (a.HasName("X509Algorithm") && a.IsBareKey())
				{
					if (_certificate == null)
					{
						return "";
					}
					return _certificate.GetSubjectDistinguishedName();
				}
				else if (a.HasName("X509SignatureAlgorithm") && a.IsBareKey())
				{
					if (_certificate == null)
					{
						return "";
					}
					return _certificate.GetIssuerDistinguishedName();
				}
				else if (a.HasName("SearchMachineStore"))
				{
					if (a.IsBareKey())
					{
						return _searchMachineStore.ToString() ?? "";
					}
					_searchMachineStore = a.GetBoolValue();
				}
				else if (SecurityProviderBase.IsWindows() && a.HasName("PKCS11DllPath"))
				{
					if (_tokenManager == null)
					{
						// The token manager is created on first use of this setting, so
						// PKCS11ListSlots only has something to list after PKCS11DllPath has been
						// read or set.
						_tokenManager = new TokenManager(null, SyncRoot);
					}
					if (a.IsBareKey())
					{
						return _tokenManager.GetDllPath();
					}
					_tokenManager.SetDllPath(a.GetRawValue());
				}
				else if (SecurityProviderBase.IsWindows() && a.HasName("PKCS11ListSlots"))
				{
					if (_tokenManager == null)
					{
						return "";
					}
					_tokenManager.RefreshSlots();
					slotList = "";
					slots = _tokenManager.GetSlots();
					for (slotIndex = 0; slotIndex < slots.Count; slotIndex++)
					{
						slot = slots[slotIndex];
						// Each slot becomes one CRLF-terminated line of seven semicolon-separated
						// fields: index, identifier, location, enabled flag, name, model and
						// serial number.
						slotList += slot.Index.ToString() + ";" + slot.Identifier + ";" + slot.Location + ";" + slot.IsEnabled.ToString() + ";" + slot.Name + ";" + slot.Model + ";" + slot.SerialNumber + "\r\n";
					}
					return slotList;
				}
				else if (SecurityProviderBase.IsWindows() && a.HasName("PKCS11ParseStore"))
				{
					// Takes two semicolon-separated parts, a hex-encoded store value and a
					// password, and returns the DLL path and slot id read from the resulting
					// certificate's store properties, joined by a semicolon.
					storeParts = StringUtil.Split(a.GetRawValue(), ";");
					Certificate2 parsed = new Certificate2(20, StringUtil.HexDecode(storeParts[0]), storeParts[1], "*");
					dllPath = (String)CoreUtilities.SyncGet(parsed.GetStoreProperties(), "PKCS11_DLL_PATH");
					slotId = (int)CoreUtilities.SyncGet(parsed.GetStoreProperties(), "PKCS11_SLOT_ID");
					return dllPath + ";" + slotId.ToString();
				}
				else if (SecurityProviderBase.IsWindows() && a.HasName("PKCS11SlotId"))
				{
					if (a.IsBareKey())
					{
						return _pkcs11SlotId;
					}
					_pkcs11SlotId = a.GetRawValue();
				}
				else if (a.HasName("HasOCSP") && a.IsBareKey())
				{
					// With no certificate the flag starts as True; with one, it is True only when
					// the authority information access extension has a non-empty value. HasCRL
					// below follows the same rule with the CRL distribution points extension
					// 2.5.29.31.
					hasOcsp = (_certificate == null);
					if (_certificate != null)
					{
						ocspValue = _certificate.GetExtensionValue("1.3.6.1.5.5.7.1.1");
						hasOcsp = (ocspValue != null && ocspValue.Length > 0);
					}
					return hasOcsp.ToString() ?? "";
				}
				else if (a.HasName("HasCRL") && a.IsBareKey())
				{
					hasCrl = (_certificate == null);
					if (_certificate != null)
					{
						crlValue = _certificate.GetExtensionValue("2.5.29.31");
						hasCrl = (crlValue != null && crlValue.Length > 0);
					}
					return hasCrl.ToString() ?? "";
				}
				else if (a.HasName("CheckOCSP"))
				{
					await CheckOcspAsync();
				}
				else if (a.HasName("CheckCRL"))
				{
					await CheckCrlAsync();
				}
				else if (a.HasName("CertValidateTimePoint"))
				{
					if (a.IsBareKey())
					{
						return _validateTimePoint;
					}
					_validateTimePoint = a.GetRawValue();
				}
				else if (a.HasName("PFXKeyEncryptionAlgorithm"))
				{
					if (a.IsBareKey())
					{
						return _pfxKeyEncryptionAlgorithm;
					}
					// In FIPS mode PBES1 algorithms are refused whether given by name or by OID,
					// since IsPbes1Algorithm resolves names first; the stored value keeps the form
					// the caller used.
					if (SecurityProviderBase.UseFipsCompliantApi && IsPbes1Algorithm(a.GetRawValue()))
					{
						throw new PdfException(9999, "PBES1 Algorithm " + a.GetRawValue() + " is not supported in FIPS mode.");
					}
					_pfxKeyEncryptionAlgorithm = a.GetRawValue();
				}
				else if (a.HasName("PFXCertEncryptionAlgorithm"))
				{
					if (a.IsBareKey())
					{
						return _pfxCertEncryptionAlgorithm;
					}
					if (SecurityProviderBase.UseFipsCompliantApi && IsPbes1Algorithm(a.GetRawValue()))
					{
						throw new PdfException(9999, "PBES1 Algorithm " + a.GetRawValue() + " is not supported in FIPS mode.");
					}
					_pfxCertEncryptionAlgorithm = a.GetRawValue();
				}
				else if (a.HasName("TPMMigrationPassword"))
				{
					if (a.IsBareKey())
					{
						return _tpmMigrationPassword;
					}
					_tpmMigrationPassword = a.GetRawValue();
				}
				else if (a.HasName("MaskSensitiveData") || a.HasName("MaskSensitive"))
				{
					if (a.IsBareKey())
					{
						bool f = GetMaskSensitiveData();
						return f.ToString() ?? "";
					}
					SetMaskSensitiveData(a.GetBoolValue());
				}
				else

					return await base.ProcessConfigAsync(a);
			}
			return "";
		}
		/// <summary>
		/// Loads the certificate from the given text and makes it current, which also refreshes
		/// _certExtensions.
		/// </summary>
		internal async Task LoadCertificateAsync(String a)
		{
			SetCurrentCertificate(new Certificate2(a));
		}
		/// <summary>
		/// Creates a new certificate and key for subject a with serial number b from the current
		/// settings, delivers them according to _storeType, then reloads the result as the current
		/// certificate from _storeType and _store. Types 0 and 1 import into the Windows store, 2
		/// writes the created bytes to the file named by _store, 3 keeps a transformed copy in
		/// _store, and 6 and 7 produce exported certificate text followed by key text, written to a
		/// file or kept in _store. Any other type throws code 702.
		/// </summary>
		internal async Task CreateCertificateAsync(String a, int b)
		{
			// The caller's UseInternalSecurityApi value is saved here and restored in the finally
			// block, since the algorithm check below may switch it on for this call only.
			bool d = UseInternalSecurityApi;
			// The TPM provider needs the native store; this check runs before the try block and
			// before the API flag can be switched.
			if (_ksp.Equals("Microsoft Platform Crypto Provider"))
			{
				if (!UsesNativeStore())
				{
					throw new PdfException(702, "TPM functionality is not supported when UseInternalSecurityAPI=true");
				}
			}
			else
			{
				// Ed25519, Ed448 and any algorithm name starting with ECDSA_ force the internal
				// API; comparing after ToUpper makes the test case-insensitive.
				String c = _publicKeyAlgorithm.ToUpper();
				if (c.Equals("ED25519") || c.Equals("ED448") || c.StartsWith("ECDSA_", StringComparison.Ordinal))
				{
					UseInternalSecurityApi = true;
				}
			}
			// This text is passed to the Certificate2 constructors below and records the API
			// choice in effect after the switch above.
			String f = "UseInternalSecurityAPI=" + UseInternalSecurityApi.ToString();
			try
			{
				LogInfo("Creating certificate:\n\tSubject: " + a +
 "\n\tSerial Number: " + b.ToString() +
 "\n\tValidity Offset: " + _validityOffset.ToString() +
 "\n\tValidity Time: " + _validityTime.ToString() +
 "\n\tIssuer: null" +
 "\n\tCSP: " + _csp +
 "\n\tKSP: " + _ksp +
 "\n\tKey Length: " + _keyLength.ToString() +
 "\n\tSignature Algorithm: " + _signatureAlgorithm +
 "\n\tPublic Key Algorithm: " + _publicKeyAlgorithm);
				if (_storeType == 0 ||
 _storeType == 1 ||
 _storeType == 2 ||
 _storeType == 3 ||
 _storeType == 6 ||
 _storeType == 7)
				{
					LogInfo("Creating PFX certificate and setting it to the Certificate property.");
					// Custom extensions are used when any exist; otherwise the extensions read
					// from the current certificate are used. The issuer argument is null here,
					// while IssueCertificateAsync passes the current certificate.
					byte[] o = CertificateBuilder.CreateKeyBytes(a, b,
 _password, _validityOffset, _validityTime, null, ((_certificate == null) ? null : _certificate.GetCertificate()), ((_customExtensions.ItemCount() > 0) ? _customExtensions : GetCertExtensions()),
 _keyLength, _signatureAlgorithm, _publicKeyAlgorithm,
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
					// For types 0 and 1 the created bytes are loaded into a CertificateStore and
					// imported with the configured KSP and TPM migration password.
					if (_storeType == 1 ||
 _storeType == 0)
					{
						LogInfo("Adding newly created certificate into Windows " + ((_storeType == 1) ? "machine" : "user") + " store.");
						CertificateStore x = new CertificateStore();
						x.LoadBytes(o, false, _password);
						ImportIntoWindowsStore(x, _password, a, _ksp, _tpmMigrationPassword);
					}
					else if (_storeType == 2)
					{
						// Type 2 treats _store as a file path and writes the created bytes there
						// unchanged.
						App.Core.CertFileWriter p = new App.Core.CertFileWriter(StringUtil.Latin1Text(_store));
						p.WriteBuffer(o);
						p.Close();
					}
					else if (_storeType == 3)
					{
						// Type 3 replaces _store with the created bytes passed through
						// StringUtil._ecb, so afterwards the store value is content rather than a
						// name.
						_store = StringUtil._ecb(o);
					}
					else
					{
						// Types 6 and 7 reload the created bytes as type 3 with subject "*" so the
						// certificate and key can be exported separately.
						Certificate2 p = new Certificate2(3, o, _password, "*", f);
						CertificateStore x = p.ExportMessage();
						byte[] q = CertificateBuilder.ExportKey(x, "X509",
 false, "", new Hashtable(),
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
						// The first export leaves the key out and this one includes it; RSA and
						// DSA keys are written as PKCS1 and all others as PKCS8, both with an
						// empty password.
						byte[] r = CertificateBuilder.ExportKey(x,
 x.GetActiveKey().IsRsa() || x.GetActiveKey().IsDsa() ? "PKCS1" : "PKCS8",
 true, "", new Hashtable(),
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
						// The certificate text comes first and the key text follows, with nothing
						// inserted between them.
						String ek = StringUtil.BytesAsText(q) + StringUtil.BytesAsText(r);
						if (_storeType == 6)
						{
							App.Core.CertFileWriter s = new App.Core.CertFileWriter(StringUtil.Latin1Text(_store));
							s.WriteBuffer(StringUtil.ToBytes(ek));
							s.Close();
						}
						else
						{
							_store = StringUtil.ToBytes(ek);
						}
					}
				}
				else
				{
					throw new PdfException(702, "Functionality not available");
				}
				LogInfo("Successfully created certificate, setting it to the Certificate property.");
				LogCertificateContent(_store, "Created certificate content");
				// The result is reloaded from _storeType and _store rather than from the created
				// bytes.
				SetCurrentCertificate(new Certificate2(_storeType, _store, _password, a, f));
			}
			finally
			{
				// Restores the caller's setting even when creation throws.
				UseInternalSecurityApi = d;
			}
		}
		/// <summary>
		/// Issues a certificate for subject a signed by the current certificate, which must be
		/// loaded; only store types 0 and 1 are supported and others throw code 702. The result is
		/// imported with the software key storage provider and no TPM migration password, whatever
		/// _ksp holds, and is then reloaded as the current certificate.
		/// </summary>
		internal async Task IssueCertificateAsync(String a, int b)
		{
			LogInfo("Issuing a certificate:\n\tSubject: " + a +
 "\n\tSerial Number: " + b.ToString() +
 "\n\tValidity Offset: " + _validityOffset.ToString() +
 "\n\tValidity Time: " + _validityTime.ToString() +
 "\n\tIssuer Subject: " + _certificate.GetSubjectIdentifier() +
 "\n\tCSP: " + _csp +
 "\n\tKey Length: " + _keyLength.ToString() +
 "\n\tSignature Algorithm: " + _signatureAlgorithm);
			if (_storeType == 0 || _storeType == 1)
			{
				LogInfo("Issuing certificate and setting it to the Certificate property.");
				byte[] c = CertificateBuilder.CreateKeyBytes(a, b,
 _password, _validityOffset, _validityTime, _certificate, _certificate.GetCertificate(), ((_customExtensions.ItemCount() > 0) ? _customExtensions : GetCertExtensions()),
 _keyLength, _signatureAlgorithm, _publicKeyAlgorithm,
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
				LogInfo("Adding newly issued certificate into Windows " + ((_storeType == 1) ? "machine" : "user") + " store.");
				CertificateStore d = new CertificateStore();
				d.LoadBytes(c, false, _password);
				ImportIntoWindowsStore(d, _password, a, "Microsoft Software Key Storage Provider", "");
			}
			else
			{
				throw new PdfException(702, "Functionality not available");
			}
			LogInfo("Issued the certificate successfully, setting it to the Certificate property.");
			SetCurrentCertificate(new Certificate2(_storeType, _store, _password, a));
		}

		/// <summary>
		/// Creates a key pair named a with the configured algorithm and length and keeps it in
		/// _keyStore; on Windows, non-EdDSA keys are also imported into the CNG key storage
		/// provider named by _ksp.
		/// </summary>
		internal async Task GenerateKeyAsync(String a)
		{
			// An existing CNG key with this name blocks generation with code 221 unless ReplaceKey
			// is set; this and the TPM check run before the try block, so their error codes are
			// not rewrapped as 202.
			if (SecurityProviderBase.IsWindows() && NetworkInterop.CngKeyExists(a, _ksp) && !_replaceKey)
			{
				throw new PdfException(221, "Could not generate key: A key with that name already exists.");
			}
			if (_ksp.Equals("Microsoft Platform Crypto Provider") && !UsesNativeStore())
			{
				throw new PdfException(702, "TPM functionality is not supported when UseInternalSecurityAPI=true");
			}
			// Reset runs before the try block, so it has happened even when key creation then
			// fails.
			_keyStore.Reset();
			try
			{
				String b = (StringUtil.IsNullOrEmptyText(_publicKeyAlgorithm) ? "RSA" : _publicKeyAlgorithm);
				// An empty public key algorithm means RSA, and a CSP name containing DSS overrides
				// the choice with DSA. For example, the default CSP with no algorithm set gives an
				// RSA key of length _keyLength.
				KeyStoreEntry c = CertificateBuilder.CreateKeyByAlgorithm(_csp.Contains("DSS") ? "DSA" : b,
 _keyLength);
				if (SecurityProviderBase.IsWindows() && !c.IsEdDsa())
				{
					if (_ksp.Equals("Microsoft Platform Crypto Provider"))
					{
						byte[] o = CertificateBuilder.ExportCryptoApiBlob(c);
						// Flags add 128 when ReplaceKey is set and 32 when the store type is 1;
						// with both the value is 160, and with neither it is 0.
						uint p = (uint)(
 (_replaceKey ? 128 : 0) |
 (_storeType == 1 ? 32 : 0)
);
						NetworkInterop.ImportCngKey(a, o, p, _keyType,
 _ksp, CertificateBuilder.GetPublicKeyOid(c.KeyType), _tpmMigrationPassword);
					}
					else
					{
						// For other providers the key goes through ExportPkcs8Encrypted with an
						// empty password, and only the PEM payload under the PRIVATE KEY label is
						// imported, with the PKCS8_PRIVATEKEY blob type.
						String pem = CertificateBuilder.ExportPkcs8Encrypted(c, "");
						uint flags = (uint)(
 (_replaceKey ? 128 : 0) |
 (_storeType == 1 ? 32 : 0)
);
						NetworkInterop.ImportCngKey(a,
 CertificateBuilder.GetPemPayload(pem, "PRIVATE KEY"), flags, _keyType,
 _ksp, "PKCS8_PRIVATEKEY", "");
					}
				}
				c.SetKeyName(a);
				_keyStore.AddKey(c);
			}
			catch (Exception ex)
			{
				// Any failure inside the try, including PdfExceptions from the native import, is
				// rethrown as code 202 with the original message appended.
				throw new PdfException(202, "Key creation failed: " + PdfException.GetMessage(ex));
			}
		}
		internal async Task DeleteCertificateAsync()
		{
			if (_certificate == null)
			{
				String a = "A certificate must be specified prior to this operation.";
				throw new PdfException(272, a);
			}
			// DeleteFromStore runs first, so if it throws the certificate stays current.
			_certificate.DeleteFromStore();
			SetCurrentCertificate(null);
		}

		/// <summary>
		/// Checks that the actual store type b of imported data fits the expected type a, throwing
		/// code 271 with both format names when it does not. Expected types 0 and 1 accept
		/// anything; 6, 8 and 13 accept each other; 7, 9 and 10 accept each other; the other listed
		/// types must match exactly; values not listed are not checked. For example, expected 8
		/// with actual 6 passes, while expected 2 with actual 3 throws.
		/// </summary>
		private void ValidateStoreType(int a, int b)
		{
			if (a == 0 || a == 1)
			{
				return;
			}
			PdfException c = new PdfException(271, "Cannot open certificate store: invalid CertStoreType(expected: " + CertificateBuilder.GetFormatName(a) + ", actual: " + CertificateBuilder.GetFormatName(b) + ")");
			switch (a)
			{
				case 2:
				case 3:
				case 11:
				case 12:
				case 14:
				case 15:
				case 16:
				case 17:
				case 18:
				case 19:
					if (b != a)
					{
						throw c;
					}
					break;
				case 6:
				case 8:
				case 13:
					if (b != 8 && b != 6 && b != 13)
					{
						throw c;
					}
					break;
				case 7:
				case 9:
				case 10:
					if (b != 9 && b != 7 && b != 10)
					{
						throw c;
					}
					break;
			}
		}
		/// <summary>
		/// Imports the parsed store a into the Windows user or machine store chosen by _storeType,
		/// using password b, subject c, provider d and TPM migration password e. Store types other
		/// than 0 and 1 throw code 282. Both paths call Compact on their store object in a finally
		/// block, whether or not the import succeeds.
		/// </summary>
		private void ImportIntoWindowsStore(CertificateStore a, String b, String c, String d, String e)
		{
			if (_storeType != 1 && _storeType != 0)
			{
				String o = "Cannot import certificates into a " + CertificateBuilder.GetFormatName(_storeType) + " store.";
				throw new PdfException(282, o);
			}
			LogInfo("Importing the certificate into Windows " + ((_storeType == 1) ? "machine" : "user") + " store.");
			LogInfo("Import Certificate Action: " + _importCertAction.ToString() + " (" + GetImportActionName(_importCertAction) + ")");
			// The native path picks the import call by what the parsed store holds: the TPM
			// provider creates a platform certificate from the active key, otherwise a certificate
			// goes through the PFX import, a certificate list through PKCS#7 and a bare record as
			// encoded data.
			if (UsesNativeStore())
			{
				WindowsCertificate p = new WindowsCertificate();
				p.WriteSection(_storeType, _store, _password);
				try
				{
					if (d.Equals("Microsoft Platform Crypto Provider"))
					{
						p.CreatePlatformCertificate(a.GetActiveKey(), a.GetCurrentCertificate().GetEncoded(), _importCertAction, e);
					}
					else if (a.HasCertificate())
					{
						p.ImportFromPfx(a.GetRawData(), c, b, _importCertAction);
					}
					else if (a.HasCertList())
					{
						p.ImportFromPkcs7(a.GetStoredData(), c, _importCertAction);
					}
					else if (a.HasCertRecord())
					{
						p.ImportEncoded(a.GetCertificateData(), _importCertAction);
					}
					else
					{
						throw new PdfException(271, "Cannot import certificate of type (" + CertificateBuilder.GetFormatName(a.GetErrorCode()) + ") to the Windows certificate store.");
					}
				}
				finally
				{
					p.Compact();
				}
			}
			else
			{
				// Without the native API every supported content kind goes through ImportPfx; the
				// provider d and the import action are not used on this path.
				WindowsCertificateStore s = new WindowsCertificateStore();
				s.WriteSection(_storeType, _store, _password);
				try
				{
					if (a.HasCertificate())
					{
						s.ImportPfx(a.GetStoredData(), b, c);
					}
					else if (a.HasCertList() || a.HasCertRecord())
					{
						s.ImportPfx(a.GetCertificateData(), b, c);
					}
					else
					{
						throw new PdfException(271, "Cannot import certificate of type (" + CertificateBuilder.GetFormatName(a.GetErrorCode()) + ") to the Windows certificate store.");
					}
				}
				finally
				{
					s.Compact();
				}
			}
		}

		/// <summary>
		/// Builds the current certificate's chain, verifies it and reports one line per chain
		/// member, returning the collected text. Code 272 is thrown when no certificate is loaded
		/// or when its chain is null or empty.
		/// </summary>
		internal async Task<String> ListCertificateDetailsAsync()
		{
			if (_certificate == null)
			{
				String a = "A certificate must be specified prior to this operation.";
				throw new PdfException(272, a);
			}
			_output = new System.IO.StringWriter();
			// Single-element arrays act as out parameters: VerifyCertificateChain adds its result
			// flags to them, and every reported chain member carries the same two final values.
			int[] b = new int[1];
			int[] c = new int[1];
			Certificate2[] d = _certificate.GetChain();
			if (d == null || d.Length == 0)
			{
				String e = "A certificate must be specified prior to this operation.";
				throw new PdfException(272, e);
			}
			// On Windows with the managed API, bit 1 of the first flag word is set when any chain
			// member fails CheckValidityAt for _validateTimePoint.
			if (SecurityProviderBase.IsWindows() &&
 !UsesNativeStore())
			{
				for (int f = 0; f < d.Length; f++)
				{
					if (d[f].CheckValidityAt(_validateTimePoint) != 0)
					{
						b[0] = (b[0] | 1);
					}
				}
			}
			// The platform flag matches UsesNativeStore without its Windows check.
			CertificateBuilder.VerifyCertificateChain(
 d, SecurityProviderBase.UsePlatformSecurityApi && !UseInternalSecurityApi, _searchMachineStore, _caCertFilePaths,
 b, c);

			foreach (Certificate2 m in d)
			{
				ReportCertChain(m.GetPemData(), m.GetSubjectIdentifier(), m.GetIssuerIdentifier(), m.GetSignatureAlgorithmName(),
 b[0], c[0]);
			}
			return _output.ToString();
		}
		/// <summary>
		/// Parses certificate text a with password b, selects the entry matching subject c, checks
		/// its type against _importCertStoreType unless that is 99, then imports it into the
		/// Windows store chosen by _storeType.
		/// </summary>
		internal async Task ImportCertificateAsync(String a, String b, String c)
		{
			if (_ksp.Equals("Microsoft Platform Crypto Provider") && !UsesNativeStore())
			{
				throw new PdfException(702, "TPM functionality is not supported when UseInternalSecurityAPI=true");
			}
			// The password appears in the log only when masking is off; otherwise six asterisks
			// are written.
			LogInfo("Parsing the input certificate. (data: " + a + ", password: " + (GetMaskSensitiveData() ? "******" : b) + ", subject: " + c + ")");
			LogCertificateContent(StringUtil._G8c(a), "Input certificate");
			CertificateStore store = new CertificateStore();
			try
			{
				store.LoadBytes(StringUtil._G8c(a), true, b);
				store.SelectBySubject(c);
			}
			finally
			{
				// The load message is logged in the finally block, so it also appears when loading
				// or subject selection throws.
				LogInfo(store.GetLoadMessage());
			}
			if (_importCertStoreType != 99)
			{
				ValidateStoreType(_importCertStoreType, store.GetErrorCode());
			}
			ImportIntoWindowsStore(store, b, c, _ksp, _tpmMigrationPassword);
		}
		/// <summary>
		/// Parses a certificate request from a and returns the text the parser leaves in the first
		/// slot of b. The result is assigned to _certificate directly, so _certExtensions keeps the
		/// list from the last SetCurrentCertificate call.
		/// </summary>
		internal async Task<String> ParseCertificateBlobAsync(String a)
		{
			String[] b = new String[1];
			_certificate = CertificateBuilder.ParseCertificateRequest(a, b);
			return b[0];
		}

		/// <summary>
		/// Imports the signed data a into the store built by OpenStore, with password b, the CSP
		/// and the key type; on other platforms than Windows it throws code 702.
		/// </summary>
		internal async Task ImportSignedCsrAsync(byte[] a, String b)
		{
			if (!SecurityProviderBase.IsWindows())
			{
				throw new PdfException(702, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");
			}
			IPdfDocument store = OpenStore();
			// Input that starts with the PKCS7 PEM header is reduced to its leaf certificate
			// first; any other input is passed on as is.
			if (ByteBuffer.StartsWithBytes(a, StringUtil.ToBytes("-----BEGIN PKCS7-----")))
			{
				LogInfo("Decoding signed CSR from PKCS#7 format.");
				Pkcs7Importer importer = new Pkcs7Importer();
				importer.WriteSection(12, a, "");
				a = importer.ExtractLeaf();
			}
			try
			{
				LogInfo("Importing signed CSR into current certificate store.");
				store.WriteHeader(a, b, _csp, _keyType);
			}
			finally
			{
				store.Compact();
			}
			LogInfo("Successfully imported signed CSR into current certificate store.");
		}
		/// <summary>
		/// Exports the current certificate in _exportFormat, with its private key when
		/// _exportPrivateKey is set and protected by password b, into _exportedData, then writes
		/// that to file a when a is non-empty. PFX or PKCS12 with a key goes through ExportToPfx,
		/// the migration case through SignWithPlatformKey, and every other case through
		/// CertificateBuilder.ExportKey.
		/// </summary>
		internal async Task ExportCertificateAsync(String a, String b)
		{
			if (_certificate == null)
			{
				String message = "A certificate must be specified prior to this operation.";
				throw new PdfException(272, message);
			}
			String format = _exportFormat;
			bool exportKey = _exportPrivateKey;
			CertificateStore store = _certificate.ExportMessage();
			// In FIPS mode, exporting a key under a non-empty password is refused with code 288
			// for PKCS1, and for PEM when the active key is RSA or DSA; both cases give the same
			// PKCS1 error.
			if (SecurityProviderBase.UseFipsCompliantApi && exportKey && b.Length > 0)
			{
				if (StringUtil._H5A(format, "PKCS1") || (StringUtil._H5A(format, "PEM") && (store.GetActiveKey().IsRsa() || store.GetActiveKey().IsDsa())))
				{
					throw new PdfException(288, "Cannot export certificate: PKCS1 format is not supported in FIPS compliant mode.");
				}
			}
			LogInfo("Exporting certificate: \n\tExport Format: " + format + "\n\tExport Private Key: " + exportKey.ToString() + "\n\tPFXFile: " + a + "\n\tPassword: " + (GetMaskSensitiveData() ? "******" : b) + "\n\tCurrent Certificate Type: " + CertificateBuilder.GetFormatName(store.GetErrorCode()));
			bool migrated = false;
			// The migration path applies only on Windows for store types 0 and 1, with key export
			// on, a migration password set and HasOtherKey false for the exported store.
			if ((SecurityProviderBase.IsWindows() && store.GetCurrentCertificate() != null && (_certificate.GetStoreType() == 0 || _certificate.GetStoreType() == 1)) && exportKey && !store.HasOtherKey() && _tpmMigrationPassword.Length > 0)
			{
				IPdfDocument s = _certificate.GetStore();
				if (s is WindowsCertificate)
				{
					store = ((WindowsCertificate)s).SignWithPlatformKey(store.GetCurrentCertificate().Certificate.SequenceOption, b, CertificateBuilder.GetPublicKeyOid(_certificate.GetKeyAlgorithmKind()), _tpmMigrationPassword,
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
				}
				// Set even when the store is not a WindowsCertificate, which then skips
				// ExportToPfx and leaves the unchanged store to the generic export below.
				migrated = true;
			}
			bool exported = false;
			// ExportToPfx is used only for PFX or PKCS12 with the key included and no migration;
			// in every other case exported stays false and ExportKey runs.
			if (store.HasCertificate() && exportKey)
			{
				if (StringUtil._H5A("PFX", format) || StringUtil._H5A("PKCS12", format))
				{
					if (!migrated)
					{
						_exportedData = ExportToPfx(b);
						exported = true;
					}
				}
			}
			if (!exported)
			{
				System.Collections.Hashtable by = new System.Collections.Hashtable();
				if (StringUtil._H5A("JWK", format))
				{
					// With JWKExportX5C on, the chain is written into JWK_6_x5c as a bracketed
					// list of quoted base64 DER strings, such as ["<cert1>", "<cert2>"] for two
					// certificates, so it is exported with the other JWK properties.
					if (_jwkExportX5C)
					{
						Certificate2[] ps = _certificate.GetChain();
						if (ps != null && ps.Length > 0)
						{
							String k = "[";
							for (int y = 0; y < ps.Length; y++)
							{
								if (y > 0)
								{
									k += ", ";
								}
								String c9 = StringUtil.BytesAsText(StringUtil.EncodeBase64All(ps[y].GetEncodedData(), false));
								k += "\"" + c9 + "\"";
							}
							k += "]";
							CoreUtilities.SyncSet(_certificate.GetStoreProperties(), "JWK_6_x5c", k);
						}
					}
					String ce = "";
					System.Collections.IEnumerator cb = CoreUtilities.GetDictionaryKeyEnumerator(_certificate.GetStoreProperties());
					while (cb.MoveNext())
					{
						// Property keys carry a six-character prefix that is cut off for logging,
						// so JWK_2_alg is logged as alg.
						String cd = ((String)cb.Current).Substring(6);
						ce = ce + "\n\t" + cd + ": " + CoreUtilities.SyncGet(_certificate.GetStoreProperties(), cb.Current)?.ToString();
					}
					if (ce.Length > 0)
					{
						LogInfo(ce);
					}
					CoreUtilities.SyncSet(by, "CertAttrs", _certificate.GetStoreProperties());
				}
				if (_certComment.Length > 0)
				{
					LogInfo("\n\tComment: " + _certComment);
					CoreUtilities.SyncSet(by, "Comment", _certComment);
				}
				if (StringUtil._H5A("PFX", format) || StringUtil._H5A("PKCS12", format))
				{
					// PFX or PKCS12 exports that reach this path pass the certificate's subject
					// identifier under FakeCertSubject.
					CoreUtilities.SyncSet(by, "FakeCertSubject", _certificate.GetSubjectIdentifier());
				}
				_exportedData = CertificateBuilder.ExportKey(store, format,
 exportKey, b,
 by, ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
			}
			LogInfo("Successfully exported certificate.");
			LogCertificateContent(_exportedData, "Exported certificate content");
			// Only P7B, PFX and PKCS12 are changed here: P7B becomes PEM text labelled PKCS7 and
			// PFX or PKCS12 becomes base64; other formats stay as exported.
			if (_encodeExportedCert)
			{
				if (StringUtil._H5A(format, "P7B") || StringUtil._H5A(format, "PKCS12") || StringUtil._H5A(format, "PFX"))
				{
					LogInfo("Encoding the exported certificate data in Base64 format.");
				}
				if (StringUtil._H5A(format, "P7B"))
				{
					_exportedData = StringUtil.ToPem(_exportedData, "PKCS7");
				}
				else if (StringUtil._H5A(format, "PFX") || StringUtil._H5A(format, "PKCS12"))
				{
					_exportedData = StringUtil.Base64Encode(_exportedData);
				}
			}
			// Any failure while creating or writing the file is rethrown as code 288;
			// _exportedData already holds the result, so it stays readable through the
			// ExportedCert setting.
			try
			{
				if (!StringUtil.IsNullOrEmptyText(a))
				{
					LogInfo("Writing exported certificate data to file: " + a + ".");
					System.IO.FileStream stmb = new System.IO.FileStream(a, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
					try
					{
						await stmb.WriteAsync(_exportedData, 0, _exportedData.Length);
					}
					finally
					{
						stmb.Dispose();
					}
				}
			}
			catch (Exception c)
			{
				String ce = "Cannot export certificate: " + PdfException.GetMessage(c);
				throw new PdfException(288, ce);
			}
		}
		/// <summary>
		/// Builds a PEM certificate request for subject a. Extensions come from the current
		/// certificate's list followed by the RequestSubjectAltNames, RequestUsageFlags and
		/// RequestExtendedKeyUsage settings; the key is the CSRKey entry, else the CNG key named b,
		/// else a newly generated one. Any failure is rethrown as code 285 with the original
		/// exception attached.
		/// </summary>
		internal async Task<String> CreateCsrAsync(String a, String b)
		{
			try
			{
				App.Core.ObjectList attributes = new App.Core.ObjectList();
				DerStream extensions = null;
				// Each extension is DER-encoded as a SEQUENCE of its OID and an OCTET STRING
				// holding its value; the outer SEQUENCE is created on first use, so extensions
				// stays null when there is nothing to add.
				for (int i = 0; i < _certExtensions.ItemCount(); i++)
				{
					X509Extension ext = (X509Extension)_certExtensions[i];
					DerStream entry = new DerStream();
					entry.SetSequenceTag();
					entry.WriteOid(ext.GetOid());
					entry.WriteOctetString(ext.GetValue());
					if (extensions == null)
					{
						extensions = new DerStream();
						extensions.SetSequenceTag();
					}
					extensions.WriteSubEncoding(entry);
				}
				if (!StringUtil.IsNullOrEmptyText(_requestSubjectAltNames))
				{
					GeneralNameSet names = CertificateBuilder.ParseSubjectAltNames(_requestSubjectAltNames);
					DerStream entry = new DerStream();
					entry.SetSequenceTag();
					entry.WriteOid("2.5.29.17");
					entry.WriteOctetString(names.GetEncodedBytes());
					if (extensions == null)
					{
						extensions = new DerStream();
						extensions.SetSequenceTag();
					}
					extensions.WriteSubEncoding(entry);
				}
				// Usage flags of 0 or below add nothing; positive flags become a named bit string
				// under the key usage OID 2.5.29.15.
				if (_requestUsageFlags > 0)
				{
					Asn1BitString bits = new Asn1BitString();
					bits.Content = StringUtil.FlagsToNamedBits(_requestUsageFlags, 2);
					DerStream entry = new DerStream();
					entry.SetSequenceTag();
					entry.WriteOid("2.5.29.15");
					entry.WriteOctetString(bits.GetEncodedBytes());
					if (extensions == null)
					{
						extensions = new DerStream();
						extensions.SetSequenceTag();
					}
					extensions.WriteSubEncoding(entry);
				}
				if (!StringUtil.IsNullOrEmptyText(_requestExtendedKeyUsage))
				{
					DerStream entry = new DerStream();
					entry.SetSequenceTag();
					entry.WriteOid("2.5.29.37");
					entry.WriteOctetString(CertificateBuilder.ParseNameList(_requestExtendedKeyUsage));
					if (extensions == null)
					{
						extensions = new DerStream();
						extensions.SetSequenceTag();
					}
					extensions.WriteSubEncoding(entry);
				}
				// When any extension was collected, the sequence is wrapped as a PKCS#9 extension
				// request attribute 1.2.840.113549.1.9.14; otherwise the request carries no
				// attributes.
				if (extensions != null)
				{
					PrivateKeyAttribute attribute = new PrivateKeyAttribute();
					Asn1Any content = new Asn1Any();
					content.DecodeComplete(extensions.GetEncodedBytes());
					attribute.Type.ObjectId = "1.2.840.113549.1.9.14";
					attribute.Values.AddChild(content);
					attributes.Add(attribute);
				}
				// A key set through the CSRKey setting takes precedence over every other key
				// source.
				KeyStoreEntry key = _keyStore.FindKeyBySubject("CSRKey");
				if (key != null)
				{
					LogInfo("Using private key specified by the CSRKey setting.");
				}
				if (key == null)
				{
					// On Windows an existing CNG key named b in the software key storage provider
					// is exported as PKCS#8 and loaded; _ksp is not consulted here.
					if (SecurityProviderBase.IsWindows() && NetworkInterop.CngKeyExists(b, "Microsoft Software Key Storage Provider"))
					{
						key = new KeyStoreEntry();
						byte[] keyData = NetworkInterop.ExportPkcs8Key(b);
						CertificateBuilder.LoadPkcs8PrivateKey(key, keyData, false, false, "");
					}
					else
					{
						// Same choice as GenerateKeyAsync: RSA when no algorithm is set, DSA when
						// the CSP name contains DSS.
						String algorithm = (StringUtil.IsNullOrEmptyText(_publicKeyAlgorithm) ? "RSA" : _publicKeyAlgorithm);
						key = CertificateBuilder.CreateKeyByAlgorithm(_csp.Contains("DSS") ? "DSA" : algorithm, _keyLength);
					}
				}
				// The DER request is wrapped as PEM with the CERTIFICATE REQUEST label and
				// returned as text.
				return StringUtil.BytesAsText(StringUtil.ToPem(CertificateBuilder.CreateCertificateRequest(key,
 a, _signatureAlgorithm, attributes).
 GetEncodedBytes(),
 "CERTIFICATE REQUEST"));
			}
			catch (Exception ex)
			{
				throw new PdfException(ex, 285, ex.Message);
			}
		}
		/// <summary>
		/// Only the fields set in ApplyDefaults are reset; settings such as key length, KSP, log
		/// level and export format keep their values.
		/// </summary>
		internal async Task ResetToDefaultsAsync()
		{
			ApplyDefaults();
		}
		/// <summary>
		/// Writes the current certificate, without its private key, in the format from
		/// GetCertificateOutputFormat into _exportedData, then to file a when a is non-empty; code
		/// 272 when no certificate is loaded.
		/// </summary>
		internal async Task SaveCertificateFileAsync(String a)
		{
			if (_certificate == null)
			{
				String message = "A certificate must be specified prior to this operation.";
				throw new PdfException(272, message);
			}
			String format = GetCertificateOutputFormat();
			System.Collections.Hashtable attributes = new System.Collections.Hashtable();
			if (StringUtil._H5A("JWK", format))
			{
				CoreUtilities.SyncSet(attributes, "CertAttrs", _certificate.GetStoreProperties());
			}
			if (_certComment.Length > 0)
			{
				CoreUtilities.SyncSet(attributes, "Comment", _certComment);
			}
			try
			{
				// P7B uses the certificate's own PKCS#7 data; other formats go through ExportKey
				// with key export off and an empty password.
				if (StringUtil._H5A("P7B", format))
				{
					_exportedData = _certificate.GetPkcs7Data();
				}
				else
				{
					_exportedData = CertificateBuilder.ExportKey(_certificate.ExportMessage(), format,
 false, "", attributes,
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
				}
			}
			catch (PdfException ex)
			{
				// Code 292 is rewritten as code 202 naming the format as configured, before the
				// OpenSSHPublicKey mapping; other codes are rethrown unchanged.
				if (ex.GetCode() == 292)
				{
					String message = string.Format("CertificateOutputFormat \"{0}\" not supported.", _certificateOutputFormat);
					throw new PdfException(202, message);
				}
				else
				{
					throw ex;
				}
			}
			if (StringUtil.IsNullOrEmptyText(a))
				return;
			App.Core.CertFileWriter writer = null;
			try
			{
				try
				{
					writer = new App.Core.CertFileWriter(a);
					await writer.WriteRangeAsync(_exportedData, 0, _exportedData.Length);
				}
				catch (PdfException)
				{
					// A null writer means opening the file failed, giving code 303; otherwise the
					// write failed, giving 305. Only PdfExceptions are mapped this way.
					if (writer == null)
					{
						throw new PdfException(303, "Cannot open certificate file.");
					}
					else
					{
						throw new PdfException(305, "Cannot read from certificate file.");
					}
				}
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
		}
		/// <summary>
		/// Reads the bytes up to the first zero byte as Latin-1 text; the container enumeration
		/// below fills its buffer this way.
		/// </summary>
		private string ReadNullTerminatedString(byte[] a)
		{
			int b = ByteBuffer.IndexOf(a, new byte[1]);
			return StringUtil.ToLatin1String(a, 0, b);
		}
		/// <summary>
		/// Lists machine-level certificate stores: the native path enumerates them through the
		/// callback with flag 131072, and the managed path reads registry subkeys under
		/// LocalMachine. On other platforms than Windows it throws code 702.
		/// </summary>
		internal async Task<String> EnumerateMachineStoresAsync()
		{
			if (!SecurityProviderBase.IsWindows())
			{
				throw new PdfException(702, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");
			}
			_output = new System.IO.StringWriter();
			if (UsesNativeStore())
			{
				if (!NetworkInterop.EnumSystemStores(131072, System.IntPtr.Zero,
 System.IntPtr.Zero, _storeEnumCallback))
				{
					// An exception raised inside the callback is rethrown first, so it takes
					// priority over the generic enumeration error 279.
					ThrowPendingException();
					String a = string.Format("Error enumerating certificate stores: {0}", NetworkInterop.GetLastErrorText());
					throw new PdfException(279, a);
				}
			}
			else
			{
				ListRegistryStores(Microsoft.Win32.Registry.LocalMachine);
			}
			return _output.ToString();
		}
		internal async Task<String> ListCertificatesAsync()
		{
			_output = new System.IO.StringWriter();
			// Store types 20 and 23 list certificates from a token library: _store supplies the
			// library path, with the configured slot id and the password; the library is closed
			// even when loading fails.
			if (_storeType == 20 ||
 _storeType == 23)
			{
				TokenManager token = new TokenManager(null, new object());
				try
				{
					token.LoadCertificatesWithPin(StringUtil.Latin1Text(_store), _pkcs11SlotId, _password);
					App.Core.ObjectList certificates = token.GetCertificates();
					for (int i = 0; i < certificates.ItemCount(); i++)
					{
						Certificate2 cert = (Certificate2)certificates.ItemAt(i);
						ReportCertList(cert.GetStoreNameBytes(), cert.GetSubjectIdentifier(), cert.GetIssuerIdentifier(),
 cert.GetSignatureAlgorithmName(), cert.HasPrivateKey());
					}
				}
				finally
				{
					token.CloseLibrary();
				}
				return _output.ToString();
			}
			IPdfDocument store = OpenStore();
			try
			{
				store.AddContext(this);
			}
			finally
			{
				store.Compact();
			}
			return _output.ToString();
		}
		/// <summary>
		/// Lists CryptoAPI key containers of _csp and then CNG keys of _ksp; only available with
		/// the native store, otherwise code 702.
		/// </summary>
		internal async Task<String> ListKeyContainersAsync()
		{
			if (UsesNativeStore())
			{
				uint flags = 0xF0000000;
				uint enumFlags = 1;
				byte[] buffer = new byte[1000];
				int length = buffer.Length - 1;
				_output = new System.IO.StringWriter();
				CspHandle provider = new CspHandle();
				provider.AcquireContextCore(_csp, null, flags);
				String container = "";
				// The first call passes enumeration flag 1 and later calls pass 0; length is reset
				// to the buffer size less one before each call because it is passed by reference
				// and may be changed by the call.
				while (NetworkInterop.GetProvParamFn(provider.GetProviderHandle(), 2, buffer, ref length, enumFlags))
				{
					ThrowPendingException();
					enumFlags = 0;
					container = ReadNullTerminatedString(buffer);
					length = buffer.Length - 1;
					CspHandle handle = new CspHandle();
					try
					{
						handle.AcquireContextCore(_csp, container, 0);
						ReportCspKeyList(handle, 1, container);
						ReportCspKeyList(handle, 2, container);
					}
					catch
					{
						// Each container is reported with the values 1 and 2; if opening or
						// reporting fails, one line with zeros and empty text is reported for it
						// instead.
						ReportKeyList(container, 0, "", 0);
					}
				}
				ReportCngKeyList(_ksp);
				return _output.ToString();
			}
			else
			{
				throw new PdfException(702, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");
			}
		}
		/// <summary>
		/// Builds the store object for _storeType and loads _store and _password into it; callers
		/// in this class call Compact on it when done. Order of the tests matters: types 11 and 12
		/// use Pkcs7Importer even with the native API, any other type uses WindowsCertificate when
		/// the native API is in use, and otherwise types 0 and 1, 6 and above, and 2 and 3 each get
		/// their own class. On the managed path type 13 gets CertificateStoreBase, while types 4
		/// and 5 throw code 271.
		/// </summary>
		private IPdfDocument OpenStore()
		{
			LogInfo("Opening certificate store: " + "\nStore Type: " +
 CertificateBuilder.GetFormatName(_storeType)
 + "\nPassword: " +
 ((GetMaskSensitiveData()) ? MaskedValue : _password));
			LogCertificateContent(_store, "Store content");
			IPdfDocument store = null;
			if (_storeType == 11 ||
 _storeType == 12)
			{
				store = new Pkcs7Importer();
			}
			else if (UsesNativeStore())
			{
				store = new WindowsCertificate();
			}
			else if (_storeType == 0 ||
 _storeType == 1)
			{
				store = new WindowsCertificateStore();
			}
			else if (_storeType >= 6)
			{
				store = new CertificateStoreBase();
			}
			else if (_storeType == 3 ||
 _storeType == 2)
			{
				store = new Pkcs12KeyStore();
			}
			else
			{
				throw new PdfException(271, "Store type not supported.");
			}
			store.WriteSection(_storeType, _store, _password);
			LogInfo("Successfully opened certificate store.");
			return store;
		}
		/// <summary>
		/// Same as EnumerateMachineStoresAsync for user-level stores, with flag 65536 on the native
		/// path and the CurrentUser hive otherwise.
		/// </summary>
		internal async Task<String> EnumerateStoresAsync()
		{
			if (!SecurityProviderBase.IsWindows())
			{
				throw new PdfException(702, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");
			}
			_output = new System.IO.StringWriter();
			if (UsesNativeStore())
			{
				if (!NetworkInterop.EnumSystemStores(65536, System.IntPtr.Zero,
 System.IntPtr.Zero, _storeEnumCallback))
				{
					ThrowPendingException();
					String a = string.Format("Error enumerating certificate stores: {0}", NetworkInterop.GetLastErrorText());
					throw new PdfException(279, a);
				}
			}
			else
			{
				ListRegistryStores(Microsoft.Win32.Registry.CurrentUser);
			}
			return _output.ToString();

		}
		/// <summary>
		/// A missing SystemCertificates key reports nothing; otherwise each subkey name is trimmed
		/// and reported as a store.
		/// </summary>
		private void ListRegistryStores(Microsoft.Win32.RegistryKey a)
		{
			Microsoft.Win32.RegistryKey key = a.OpenSubKey(SystemCertificatesKey);
			if (key == null)
			{
				return;
			}
			foreach (String name in key.GetSubKeyNames())
			{
				String storeName = StringUtil.SafeTrim(name);
				ReportStoreList(storeName);
			}
		}
		/// <summary>
		/// Splits a on commas with the split options true and false, then joins the parts again
		/// with commas.
		/// </summary>
		private String NormalizeCommaList(String a)
		{
			return StringUtil.JoinParts(StringUtil.Split(a, ",", true, false), ",");
		}
		/// <summary>
		/// Signs request a with serial b using the current certificate, which must be loaded. The
		/// store's FormatBytes is tried first; an empty result or an exception falls through to
		/// CertificateBuilder.SignCertificateRequest, and only a failure there is reported, as code
		/// 202.
		/// </summary>
		internal async Task<String> SignCsrAsync(byte[] a, int b)
		{
			String result = "";
			IPdfDocument store = _certificate.GetStore();
			try
			{
				result = store.FormatBytes(a, b, _validityOffset, _validityTime, _signatureAlgorithm);
				if (!StringUtil.IsNullOrEmptyText(result))
				{
					return result;
				}
			}
			catch (Exception ex)
			{
				LogInfo("CSR signing via Windows API failed: " + PdfException.GetMessage(ex));
			}
			try
			{
				result = CertificateBuilder.SignCertificateRequest(a, b, _validityOffset, _validityTime, _certificate, _signatureAlgorithm);
			}
			catch (Exception ex)
			{
				throw new PdfException(202, "CSR signing failed: " + PdfException.GetMessage(ex));
			}
			return result;
		}
		/// <summary>
		/// Builds a chain for the current certificate from the CA bundles in _caCertFilePaths and
		/// checks its CRLs at _validateTimePoint; CheckOcspAsync below does the same with OCSP.
		/// </summary>
		internal async Task CheckCrlAsync()
		{
			CertificateChainValidator validator = new CertificateChainValidator();
			validator.SetStorePath(_caCertFilePaths);
			System.Collections.Generic.List<Certificate2> chain = validator.BuildChain(_certificate);
			await validator.CheckCrlsAsync(chain, true, _validateTimePoint);
		}
		internal async Task CheckOcspAsync()
		{
			CertificateChainValidator validator = new CertificateChainValidator();
			validator.SetStorePath(_caCertFilePaths);
			System.Collections.Generic.List<Certificate2> chain = validator.BuildChain(_certificate);
			await validator.TryCheckOcspAsync(chain, true, _validateTimePoint);
		}
		/// <summary>
		/// Resets the certificate, key type, public exponent, store type and value, password, PFX
		/// algorithms, friendly name and serial number, and closes any open token library.
		/// </summary>
		private void ApplyDefaults()
		{
			_publicExponent = 65537;
			_keyType = 1;
			// Clearing the certificate here also clears the extension list from the last
			// certificate.
			SetCurrentCertificate(null);
			_storeType = 0;
			_store = StringUtil.ToBytes("MY");
			_password = "";
			// Non-Windows systems and modern Windows get PBES2-AES-256-CBC for both PFX
			// algorithms; older Windows gets PBES1-RC2-40-CBC, per the table in
			// ResolveEncryptionAlgorithmOid.
			if (!SecurityProviderBase.IsWindows() ||
 SecurityProviderBase.IsModernWindowsVersion())
			{
				_pfxKeyEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
				_pfxCertEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
			}
			else
			{
				_pfxKeyEncryptionAlgorithm = "1.2.840.113549.1.12.1.6";
				_pfxCertEncryptionAlgorithm = "1.2.840.113549.1.12.1.6";
			}
			_friendlyName = "";
			// The serial number comes from the current clock ticks, so each reset gives a new
			// value.
			SetSerialNumber(System.DateTime.Now.Ticks.ToString() ?? "");
			// The token manager is closed but kept, so the PKCS11 settings reuse the same object
			// afterwards.
			if (_tokenManager != null)
			{
				_tokenManager.CloseLibrary();
			}
		}
		/// <summary>
		/// Returns PFX bytes for the current certificate protected by password a, chosen by the
		/// class of its store; any other store class throws code 288.
		/// </summary>
		private byte[] ExportToPfx(String a)
		{
			IPdfDocument store = _certificate.GetStore();
			if (store is WindowsCertificate)
			{
				return store.GetBytes(a);
			}
			if (store is WindowsCertificateStore)
			{
				return store.GetBytes(a);
			}
			if (store is Pkcs12KeyStore)
			{
				return CertificateBuilder.ExportKey(_certificate.ExportMessage(), _exportFormat, _exportPrivateKey, a, new System.Collections.Hashtable(),
 ResolveEncryptionAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveEncryptionAlgorithmOid(_pfxCertEncryptionAlgorithm));
			}
			throw new PdfException(288, "Cannot export certificate to PFX.");
		}
		/// <summary>
		/// Reports each store name the native enumeration passes in; it returns false once
		/// PendingException is set, and the enumerating methods then rethrow that exception through
		/// ThrowPendingException.
		/// </summary>
		private bool OnStoreEnumerated(nint a, uint b, nint c, nint d, nint e)
		{
			ReportStoreList(System.Runtime.InteropServices.Marshal.PtrToStringUni(a));
			return PendingException == null;
		}
		/// <summary>
		/// Raises the event when a sink exists and appends one line to _output, so the calling
		/// listing method must have created _output. The two flag words are written in hexadecimal,
		/// for example 26 appears as 1a.
		/// </summary>
		internal virtual void ReportCertChain(byte[] a, String b, String c, String d, int e, int o)
		{
			if (_eventSink != null)
			{
				_eventSink.FireCertChain(a, b, c, d, e, o);
			}
			_output.WriteLine("{0}\t{1}\t{2}\t{3:x}\t{4:x}", new object[] { b, c, d, e, o });
		}
		internal virtual void ReportCertList(byte[] a, String b, String c, String d, bool e)
		{
			if (_eventSink != null)
			{
				_eventSink.FireCertList(a, b, c, d, e);
			}
			_output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[] { b, c, d, e });
		}
		internal virtual void ReportKeyList(String a, int b, String c, int d)
		{
			if (_eventSink != null)
			{
				_eventSink.FireKeyList(a, b, c, d);
			}
			_output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[] { a, b, c, d });
		}
		/// <summary>
		/// Errors only go to the event sink; nothing is written to _output.
		/// </summary>
		public override void OnError(int a, String b)
		{
			if (_eventSink != null)
			{
				_eventSink.FireError(a, b);
			}
		}
		internal virtual void ReportStoreList(String a)
		{
			if (_eventSink != null)
			{
				_eventSink.FireStoreList(a);
			}
			_output.WriteLine(a);
		}
		/// <summary>
		/// Log entries only go to the event sink and never into _output.
		/// </summary>
		internal virtual void ReportLog(int a, String b, String c)
		{
			if (_eventSink != null)
			{
				_eventSink.FireLog(a, b, c);
			}
		}
		/// <summary>
		/// Logs certificate bytes at level 3, so nothing happens while _logLevel is below 3. If the
		/// bytes, read as Latin-1 text, name an existing file, the file contents are logged
		/// instead; binary content is encoded with mode 1 first.
		/// </summary>
		public void LogCertificateContent(byte[] a, String b)
		{
			if (_logLevel < 3)
			{
				return;
			}
			if (System.IO.File.Exists(StringUtil.Latin1Text(a)))
			{
				a = CertificateBuilder.ReadFileBytes(StringUtil.Latin1Text(a));
			}
			if (StringUtil.LooksBinary(a))
			{
				a = StringUtil.Encode(1, a);
			}
			LogMessage(3, b + ": \n" + StringUtil.BytesAsText(a), "Certificate Store");
		}
		public void LogInfo(String a)
		{
			LogMessage(1, a, InfoCategory);
		}
		/// <summary>
		/// Drops messages whose level is above _logLevel, so level 1 info messages appear at the
		/// default level 1 while certificate contents need LogLevel 3. A trailing NewLine is cut
		/// off before reporting.
		/// </summary>
		public void LogMessage(int a, String b, String c)
		{
			if (a > _logLevel)
			{
				return;
			}
			if (b.EndsWith(NewLine, StringComparison.Ordinal))
			{
				b = b.Substring(0, b.Length - 2);
			}
			ReportLog(a, b, c);
		}
		/// <summary>
		/// Gives the logged name for an import action code; codes outside 1 to 7 produce a fixed
		/// message instead of throwing.
		/// </summary>
		private String GetImportActionName(int a)
		{
			switch (a)
			{
				case 1:
					return "CERT_STORE_ADD_NEW";
				case 2:
					return "CERT_STORE_ADD_USE_EXISTING ";
				case 3:
					return "CERT_STORE_ADD_REPLACE_EXISTING";
				case 4:
					return "CERT_STORE_ADD_ALWAYS";
				case 5:
					return "CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES";
				case 6:
					return "CERT_STORE_ADD_NEWER";
				case 7:
					return "CERT_STORE_ADD_NEWER_INHERIT_PROPERTIES";
				default:
					return "Unknown import certificate action value.";
			}
		}
		/// <summary>
		/// Maps the supported PBES1 and PBES2 names to their OIDs; any other input, including an
		/// OID, is returned unchanged. For example PBES2-AES-128-CBC becomes
		/// 2.16.840.1.101.3.4.1.2.
		/// </summary>
		private String ResolveEncryptionAlgorithmOid(String a)
		{
			switch (a)
			{
				case "PBES2-AES-256-CBC":
					return "2.16.840.1.101.3.4.1.42";
				case "PBES2-AES-128-CBC":
					return "2.16.840.1.101.3.4.1.2";
				case "PBES2-DES-EDE3-CBC":
					return "1.2.840.113549.3.7";
				case "PBES1-RC4-128":
					return "1.2.840.113549.1.12.1.1";
				case "PBES1-RC4-40":
					return "1.2.840.113549.1.12.1.2";
				case "PBES1-3-KeyTripleDES-CBC":
					return "1.2.840.113549.1.12.1.3";
				case "PBES1-2-KeyTripleDES-CBC":
					return "1.2.840.113549.1.12.1.4";
				case "PBES1-RC2-128-CBC":
					return "1.2.840.113549.1.12.1.5";
				case "PBES1-RC2-40-CBC":
					return "1.2.840.113549.1.12.1.6";
				default:
					return a;
			}
		}
		/// <summary>
		/// True when the resolved OID is one of the six PBES1 OIDs in the table above, so
		/// PBES1-RC4-40 and 1.2.840.113549.1.12.1.2 both count.
		/// </summary>
		private bool IsPbes1Algorithm(String a)
		{
			String b = ResolveEncryptionAlgorithmOid(a);
			if (b.Equals("1.2.840.113549.1.12.1.1") || b.Equals("1.2.840.113549.1.12.1.2") || b.Equals("1.2.840.113549.1.12.1.3") || b.Equals("1.2.840.113549.1.12.1.4") || b.Equals("1.2.840.113549.1.12.1.5") || b.Equals("1.2.840.113549.1.12.1.6"))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Updates the first custom extension whose OID equals a: a null or empty value removes it,
		/// and any other value replaces its value. When no entry matches, a new non-critical entry
		/// is appended with the given value.
		/// </summary>
		private void SetCustomExtension(String a, byte[] b)
		{
			for (int c = 0; c < _customExtensions.ItemCount(); c++)
			{
				X509Extension d = (X509Extension)_customExtensions.GetAt(c);
				if (a.Equals(d.GetOid()))
				{
					if (b == null || b.Length == 0)
					{
						_customExtensions.RemoveElementAt(c);
						return;
					}
					((X509Extension)_customExtensions.ItemAt(c)).SetValue(b);
					return;
				}
			}
			_customExtensions.Add(new X509Extension(a, b, false));
		}
		/// <summary>
		/// Returns the value of the first custom extension whose OID equals a, or null when none
		/// matches.
		/// </summary>
		private byte[] GetCustomExtension(String a)
		{
			for (int b = 0; b < _customExtensions.ItemCount(); b++)
			{
				X509Extension c = (X509Extension)_customExtensions.ItemAt(b);
				if (a.Equals(c.GetOid()))
				{
					return c.GetValue();
				}
			}
			return null;
		}
		private static System.Collections.Hashtable _storeContexts = new System.Collections.Hashtable();
		private class StoreContext
		{
			public CertificateStoreBase Store;
			public long LastUsed;
		}
	}
}
