/*
 * Manages certificates and keys on behalf of a host component: it creates, issues, imports,
 * exports and deletes certificates and keys, builds and signs CSRs, lists stores, key containers
 * and chain members, and runs CRL/OCSP checks. ProcessOption is the settings entry point and fills
 * the fields that the operations later read. The current certificate lives in _certificate and its
 * parsed extensions in _extensions, and SetCertificate keeps the two in step. _storeLocation,
 * _storeContent and _storePassword together say where a store is and how to open it, so they must
 * be set before CreateCertificate, ImportCertificate, OpenStore and the listing calls. Listing
 * methods rebuild _output, and the Write* helpers both raise an ICertificateEvents event and
 * append a tab-separated row to it. Logging goes through Log, which drops any message above
 * _logLevel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.CertificateStorage;
using Microsoft.Win32;
using static PdfSigning2.NetworkNativeApi;
using static Microsoft.Win32.Registry;
namespace PdfSigning2
{
    internal partial class CertificateManager : PdfConstants
    {
        /// <summary>
        /// Registry subkey that ListRegistryStores opens under CurrentUser or LocalMachine when the
        /// native API is off. Each subkey name under it is reported as one store name.
        /// </summary>
        private const string SystemCertificatesRegistryPath = "Software\\Microsoft\\SystemCertificates";

        private static Hashtable _sharedTable = new Hashtable();

        public const string InfoLogCategory = "Info";

        public const int DefaultKeyBits = 2048;

        /// <summary>
        /// Only 1 or 2 can get in through SetKeyType, and ResetDefaults sets it to 1. It is passed
        /// on to ImportCngKey in GenerateKey and to AddDocumentBlob in ImportSignedCsr.
        /// </summary>
        private int _keyType;
        private int _publicExponent;
        /// <summary>
        /// Chooses the store kind for every operation. From the code: 0 and 1 are the Windows user
        /// and machine stores, 2 and 6 write to a file whose path is _storeContent, 3 and 7 keep
        /// the bytes in _storeContent, 11 and 12 open a Pkcs7Store, and 20 and 23 go through
        /// PKCS#11 in ListStoreCertificates.
        /// </summary>
        private int _storeLocation;
        /// <summary>
        /// Stays 0 unless the CertValidityOffset setting changes it. It is passed next to
        /// _validityTime to CreateCertificate, IssueCertificate and SignCsr.
        /// </summary>
        private int _validityOffset;
        /// <summary>
        /// When on, GenerateKey skips the duplicate-name refusal and adds flag 128 to the CNG
        /// import flags.
        /// </summary>
        private bool _replaceKey;
        private bool _encodeExportedCert;
        /// <summary>
        /// Each listing method starts a new writer here, and the Write* helpers append to it.
        /// Because it is one shared field, two listings running at once on the same instance would
        /// write into the same output.
        /// </summary>
        private StringWriter _output;
        private ICertificateEvents _events;
        /// <summary>
        /// Only a value above 0 adds a key usage extension to the request built by CreateCsr, so 0
        /// or a negative value leaves it out.
        /// </summary>
        private int _requestUsageFlags;
        public bool UseInternalSecurityApi;
        private bool _jwkExportX5c;
        /// <summary>
        /// Created on first use by the PKCS11DllPath setting with SyncRoot as its lock.
        /// ResetDefaults closes its library but keeps the object.
        /// </summary>
        private Pkcs11Manager _pkcs11;
        private event NetworkNativeApi.CertEnumStoreCallback _storeEnumCallback;

        internal bool CanUseNativeApi()
        {
            // Native use needs RunningOnWindows(), PlatformApiEnabled and the internal API switched off. CreateCertificate
            // can switch the internal API on for a single call.
            return RunningOnWindows() && PlatformApiEnabled && !UseInternalSecurityApi;
        }

        private void InitStoreEnumCallback()
        {
            // The delegate is kept in a field so it stays reachable while native store enumeration
            // may call it. A lambda passed inline could be collected while unmanaged code still
            // holds its pointer. It is created only when the constructor sees
            // useInternalSecurityApi false and RunningOnWindows() true.
            _storeEnumCallback = (storeName, flags, storeInfo, reserved, arg) => OnStoreEnumerated(storeName, flags, storeInfo, reserved, arg);
        }

        /// <summary>
        /// Same as the three-argument constructor with useInternalSecurityApi false, so on Windows
        /// the store enumeration callback is created.
        /// </summary>
        internal CertificateManager(object events, object owner) : this(events, owner, false)
        {
        }

        /// <summary>
        /// The constructor calls ResetDefaults, which replaces this starting instance with null. A
        /// new manager therefore has no certificate until one is loaded.
        /// </summary>
        private Certificate2 _certificate = new Certificate2();
        /// <summary>
        /// Holds the extensions loaded from _certificate and is replaced by every SetCertificate
        /// call. CreateCsr copies all of them into the request.
        /// </summary>
        private ObjectList _extensions = new ObjectList();
        /// <summary>
        /// Holds the extensions built from the settings: CertCustomExtension*, and the usage,
        /// alternative-name, extended-usage and basic-constraints settings when no certificate is
        /// set. CreateCertificate and IssueCertificate use this list when it has at least one entry
        /// and use _extensions otherwise.
        /// </summary>
        private ObjectList _customExtensions = new ObjectList();
        /// <summary>
        /// Matches DefaultKeyBits. Key generation and certificate creation pass it through
        /// unchanged.
        /// </summary>
        private int _keyLength = 2048;
        /// <summary>
        /// Passed as the add disposition to every Windows store import. GetImportActionName maps
        /// the default 3 to CERT_STORE_ADD_REPLACE_EXISTING for the log.
        /// </summary>
        private int _importCertAction = 3;
        /// <summary>
        /// 99 means no check: ImportCertificate calls CheckImportStoreType only when the value is
        /// anything else.
        /// </summary>
        private int _importCertStoreType = 99;
        private int _validityTime = 365;
        private string _certComment = "";
        private string _subject = "";
        /// <summary>
        /// Holds the text after SetSerialNumber has encoded it. ResetDefaults refills it from the
        /// current clock ticks.
        /// </summary>
        private string _serialNumber = "";
        private string _signatureAlgorithm = "SHA256";
        private string _publicKeyAlgorithm = "";
        private string _storePassword = "";
        private string _cspName = "Microsoft Base Cryptographic Provider v1.0";
        private string _kspName = "Microsoft Software Key Storage Provider";
        /// <summary>
        /// Its meaning depends on _storeLocation. It is the system store name for 0 and 1, a
        /// Latin-1 file path for 2 and 6, and raw store bytes for 3 and 7, which CreateCertificate
        /// overwrites with the new PFX or PEM bytes.
        /// </summary>
        private byte[] _storeContent = StringHelper.GetBytes("MY");
        /// <summary>
        /// Result of the last SaveCertificateFile or ExportCertificate. The ExportedCert and
        /// SavedCert settings read it back as text.
        /// </summary>
        private byte[] _exportedContent = PdfConstants.EmptyBytes;
        /// <summary>
        /// Can hold a PBES name or an OID. ResolveAlgorithmOid turns it into an OID each time it is
        /// used. ResetDefaults replaces this starting value with a value that depends on the
        /// platform.
        /// </summary>
        private string _pfxKeyEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
        private string _pfxCertEncryptionAlgorithm = "2.16.840.1.101.3.4.1.42";
        /// <summary>
        /// A ';'-separated list of CA bundle file paths. It goes to ValidateChain in
        /// ListChainCertificates and to the ChainValidator in CheckCrl and CheckOcsp.
        /// </summary>
        private string _caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
        private string _requestSubjectAltNames = "";
        private string _requestExtendedKeyUsage = "";
        private string _exportFormat = "PFX";
        /// <summary>
        /// Read through GetOutputFormat, which maps the "OpenSSHPublicKey" alias to "OpenSSH"
        /// before SaveCertificateFile uses it.
        /// </summary>
        private string _certificateOutputFormat = "PEM";
        private bool _exportPrivateKey = true;
        private CertificateStore _keys = new CertificateStore();
        /// <summary>
        /// Log drops any message whose level is above this value. LogContent writes nothing unless
        /// this is at least 3.
        /// </summary>
        private int _logLevel = 1;
        private bool _maskSensitiveData = true;
        private bool _searchMachineStore = true;
        private string _validateTimePoint = "";
        private string _pkcs11SlotId = "";
        /// <summary>
        /// Empty by default. A non-empty value is passed to TPM imports and turns on the key
        /// re-creation path in ExportCertificate.
        /// </summary>
        private string _tpmMigrationPassword = "";

        /// <summary>
        /// An events object that does not implement ICertificateEvents is ignored, and all Write*
        /// and log calls then only fill _output or do nothing. ResetDefaults runs last so that the
        /// certificate, store settings, PFX algorithms and serial number start from their defaults.
        /// </summary>
        internal CertificateManager(object events, object owner, bool useInternalSecurityApi) : base(owner)
        {

            if (events is ICertificateEvents)
            {

                _events = (ICertificateEvents)(events);
            }

            UseInternalSecurityApi = useInternalSecurityApi;

            if (!useInternalSecurityApi && RunningOnWindows())
            {

                InitStoreEnumCallback();
            }

            ResetDefaults();
        }

        /// <summary>
        /// Returns Latin-1 text of data encoded with mode 8, the same mode that SetSerialNumber and
        /// the ExportedCert setting use for binary content.
        /// </summary>
        private string ToHexString(byte[] data)
        {
            return StringHelper.ToLatin1Text(StringHelper.EncodeAs(8, data));
        }

        internal ObjectList GetCertificateExtensions()
        {
            return _extensions;
        }

        internal Certificate2 GetCertificate()
        {
            return _certificate;
        }

        internal void SetCertificate(Certificate2 certificate)
        {

            // Extensions are reloaded for a non-null certificate. Clearing the certificate
            // clears the list, which CreateCsr and CreateCertificate read.
            _certificate = certificate;

            if (certificate != null)
            {

                _extensions = certificate.LoadExtensions();
            }
            else
            {
                _extensions = new ObjectList();
            }
        }

        internal void SetStoreLocation(int value)
        {
            _storeLocation = value;
        }

        internal int GetStoreLocation()
        {
            return _storeLocation;
        }

        /// <summary>
        /// Keeps the whole array through SetStoreContentRange. A null value throws a
        /// NullReferenceException when value.Length is read.
        /// </summary>
        internal void SetStoreContent(byte[] value)
        {
            SetStoreContentRange(value, 0, value.Length);
        }

        /// <summary>
        /// Keeps length bytes starting at offset. For example, offset 2 and length 3 on a 10-byte
        /// array keep bytes 2 to 4.
        /// </summary>
        internal void SetStoreContentRange(byte[] value, int offset, int length)
        {
            _storeContent = StringHelper.SliceBytes(value, offset, length);
        }

        internal byte[] GetStoreContent()
        {
            return _storeContent;
        }

        internal void SetStorePassword(string value)
        {
            _storePassword = value;
        }

        internal string GetStorePassword()
        {
            return _storePassword;
        }

        internal int GetValidityTime()
        {
            return _validityTime;
        }

        internal void SetValidityTime(int value)
        {
            _validityTime = value;
        }

        internal int GetKeyLength()
        {
            return _keyLength;
        }

        internal void SetKeyLength(int value)
        {
            _keyLength = value;
        }

        internal int GetKeyType()
        {
            return _keyType;
        }

        internal void SetKeyType(int value)
        {

            // Any value other than 1 or 2 is refused with code 202 and leaves the current key type
            // unchanged.
            if (value != 2 && value != 1)
            {

                throw new EngineException(202, "KeyType must be either 1 or 2.");
            }

            _keyType = value;
        }

        internal string GetCspName()
        {
            return _cspName;
        }

        internal void SetCspName(string value)
        {
            _cspName = value;
        }

        internal string GetKspName()
        {
            return _kspName;
        }

        internal void SetKspName(string value)
        {
            _kspName = value;
        }

        internal int GetPublicExponent()
        {
            return _publicExponent;
        }

        internal void SetPublicExponent(int value)
        {
            _publicExponent = value;
        }

        internal void SetSubjectName(string value)
        {
            // Null is stored as an empty string, so readers never see null.
            _subject = value != null ? value : "";
        }

        /// <summary>
        /// Null becomes an empty string, and the text is then encoded with mode 8 before it is
        /// stored. ResetDefaults passes the decimal string of the current clock ticks here.
        /// </summary>
        internal void SetSerialNumber(string value)
        {

            if (value == null)
            {

                value = "";
            }

            _serialNumber = StringHelper.EncodeText(8, value);
        }

        internal void SetSignatureAlgorithm(string value)
        {
            _signatureAlgorithm = value != null ? value : "";
        }

        internal string GetSignatureAlgorithm()
        {
            return _signatureAlgorithm;
        }

        internal void SetPublicKeyAlgorithm(string value)
        {
            _publicKeyAlgorithm = value != null ? value : "";
        }

        internal string GetPublicKeyAlgorithm()
        {
            return _publicKeyAlgorithm;
        }

        internal string GetCaCertFilePaths()
        {
            return _caCertFilePaths;
        }

        internal void SetCaCertFilePaths(string value)
        {
            _caCertFilePaths = value;
        }

        internal string GetExportFormat()
        {
            return _exportFormat;
        }

        internal void SetExportFormat(string value)
        {
            _exportFormat = value;
        }

        internal bool GetExportPrivateKey()
        {
            return _exportPrivateKey;
        }

        internal void SetExportPrivateKey(bool value)
        {
            _exportPrivateKey = value;
        }

        internal byte[] GetExportedContent()
        {
            return _exportedContent;
        }

        /// <summary>
        /// Only the exact ordinal string "OpenSSHPublicKey" is rewritten, to "OpenSSH"; every other
        /// value, including other casings, comes back as stored.
        /// </summary>
        internal string GetOutputFormat()
        {

            if (StringHelper.EqualsOrdinal(_certificateOutputFormat, "OpenSSHPublicKey"))
            {

                return "OpenSSH";
            }

            return _certificateOutputFormat;
        }

        internal void SetMaskSensitiveData(bool value)
        {
            _maskSensitiveData = value;
        }

        internal bool GetMaskSensitiveData()
        {
            return _maskSensitiveData;
        }

        /// <summary>
        /// Every branch follows one pattern. When IsReadRequest() is true, the current value is returned as
        /// text; otherwise the new value is stored and an empty string is returned. Names not
        /// handled here fall through to the base class.
        /// </summary>
        protected internal override string ProcessOption(SettingsReader setting)
        {

            if (setting.IsSetting("CertValidityTime"))
            {

                if (setting.IsReadRequest())
                {

                    return GetValidityTime().ToString() + "";
                }

                SetValidityTime(setting.GetInteger());
                return "";
            }

            if (setting.IsSetting("CertValidityOffset"))
            {

                if (setting.IsReadRequest())
                {

                    return _validityOffset.ToString() + "";
                }

                _validityOffset = setting.GetInteger();
                return "";
            }

            if (setting.IsSetting("CertKeyLength"))
            {

                if (setting.IsReadRequest())
                {

                    return GetKeyLength().ToString() + "";
                }

                SetKeyLength(setting.GetInteger());
                return "";
            }

            if (setting.IsSetting("CSP"))
            {

                if (setting.IsReadRequest())
                {

                    return GetCspName();
                }

                SetCspName(setting.GetValueText());
                return "";
            }

            if (setting.IsSetting("KSP"))
            {

                if (setting.IsReadRequest())
                {

                    return GetKspName();
                }

                SetKspName(setting.GetValueText());
                return "";
            }

            if (setting.IsSetting("CertKeyType"))
            {

                if (setting.IsReadRequest())
                {

                    return GetKeyType().ToString() + "";
                }

                SetKeyType(setting.GetInteger());
                return "";
            }

            // Only a read returns something, the certificate's friendly name. A read without a
            // certificate, and every write, returns an empty string and changes nothing.
            if (setting.IsSetting("CertFriendlyName"))
            {

                if (setting.IsReadRequest())
                {

                    if (_certificate != null)
                    {

                        return _certificate.GetCertFriendlyName();
                    }
                }

                return "";
            }

            if (setting.IsSetting("CertificateOutputFormat"))
            {

                if (setting.IsReadRequest())
                {

                    return _certificateOutputFormat;
                }

                _certificateOutputFormat = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("ExportFormat"))
            {

                if (setting.IsReadRequest())
                {

                    return _exportFormat;
                }

                _exportFormat = setting.GetSettingValue();
                // Setting a new export format also turns private key export back on, whatever
                // SetExportPrivateKey chose before.
                _exportPrivateKey = true;
                return "";
            }

            if (setting.IsSetting("CertComment"))
            {

                if (setting.IsReadRequest())
                {

                    return _certComment;
                }

                _certComment = setting.GetValueText();
                return "";
            }

            if (setting.IsSetting("ImportCertAction"))
            {

                if (setting.IsReadRequest())
                {

                    return _importCertAction.ToString() + "";
                }

                _importCertAction = setting.GetInteger();
                return "";
            }

            if (setting.IsSetting("CertSignatureAlgorithm"))
            {

                if (setting.IsReadRequest())
                {

                    return GetSignatureAlgorithm();
                }

                SetSignatureAlgorithm(setting.GetValueText());
                return "";
            }

            if (setting.IsSetting("CertPublicKeyAlgorithm"))
            {

                if (setting.IsReadRequest())
                {

                    return GetPublicKeyAlgorithm();
                }

                SetPublicKeyAlgorithm(setting.GetValueText());
                return "";
            }

            if (setting.IsSetting("ReplaceKey"))
            {

                if (setting.IsReadRequest())
                {

                    return _replaceKey + "";
                }

                _replaceKey = setting.GetBoolean();
                return "";
            }

            if (setting.IsSetting("KeyFormat"))
            {

                if (setting.IsReadRequest())
                {

                    return CertificateHelper.DefaultFlags + "";
                }

                // DefaultFlags is reached through the CertificateHelper type, so this value is
                // shared by every user of that helper in the process and not kept per manager.
                CertificateHelper.DefaultFlags = setting.GetInteger();
                return "";
            }

            if (setting.IsSetting("RequestSubjectAltNames"))
            {

                if (setting.IsReadRequest())
                {

                    return _requestSubjectAltNames;
                }

                _requestSubjectAltNames = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("RequestUsageFlags"))
            {

                if (setting.IsReadRequest())
                {

                    return _requestUsageFlags + "";
                }

                _requestUsageFlags = setting.GetInteger();
                return "";
            }

            if (setting.IsSetting("RequestExtendedKeyUsage"))
            {

                if (setting.IsReadRequest())
                {

                    return _requestExtendedKeyUsage;
                }

                _requestExtendedKeyUsage = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("CertUsageFlags"))
            {

                if (setting.IsReadRequest())
                {

                    // The key usage extension is read from the certificate when one is set and
                    // from the custom extension list otherwise. ComputeChecksumByte turns the
                    // encoded value into the number that is returned.
                    return CertificateHelper.ComputeChecksumByte(_certificate != null ? _certificate.GetExtensionValue("2.5.29.15") : GetCustomExtension("2.5.29.15")) + "";
                }

                if (_certificate != null)
                {

                    // The certificate's edit flag is forced on only for this change. The finally
                    // block restores the earlier state even when SetKeyUsageFlags throws.
                    bool wasEditable = _certificate.CanEdit();

                    try
                    {

                        _certificate.SetCanEdit(true);
                        _certificate.SetKeyUsageFlags(setting.GetInteger());
                    }
                    finally
                    {

                        _certificate.SetCanEdit(wasEditable);
                    }
                }
                else
                {

                    // A value of 0 leaves this null. SetCustomExtension then removes an existing
                    // key usage entry, or adds one with a null value if none exists yet.
                    var value = (byte[])null;

                    if (setting.GetInteger() != 0)
                    {

                        // The integer flags are turned into named bits and wrapped in a DER bit
                        // string, and that encoding is what the custom extension holds.
                        value = new Asn1BitStringElement() { content = StringHelper.FlagsToNamedBits(setting.GetInteger(), 2) }.GetEncoded();
                    }

                    SetCustomExtension("2.5.29.15", value);
                }

                return "";
            }

            if (setting.IsSetting("CertUsage"))
            {

                if (setting.IsReadRequest())
                {

                    // Reads the same key usage value as CertUsageFlags and formats it as purpose
                    // text with FormatPurposes.
                    return CertificateHelper.FormatPurposes(CertificateHelper.ComputeChecksumByte(_certificate != null ? _certificate.GetExtensionValue("2.5.29.15") : GetCustomExtension("2.5.29.15")));
                }

                if (_certificate != null)
                {

                    bool wasEditable = _certificate.CanEdit();

                    try
                    {

                        _certificate.SetCanEdit(true);
                        _certificate.SetKeyUsageText(setting.GetValueText());
                    }
                    finally
                    {

                        _certificate.SetCanEdit(wasEditable);
                    }
                }
                else
                {

                    // Without a certificate this branch stores the same bit-string encoding as
                    // CertUsageFlags, built from the integer value of the setting.
                    var value = (byte[])null;

                    if (setting.GetInteger() != 0)
                    {

                        value = new Asn1BitStringElement() { content = StringHelper.FlagsToNamedBits(setting.GetInteger(), 2) }.GetEncoded();
                    }

                    SetCustomExtension("2.5.29.15", value);
                }

                return "";
            }

            // Both setting names share one branch, so they read and write the same subject
            // alternative name extension.
            if (setting.IsSetting("SubjectAltNames") || setting.IsSetting("CertSubjectAltNames"))
            {

                if (setting.IsReadRequest())
                {

                    var encoded = _certificate != null ? _certificate.GetExtensionValue("2.5.29.17") : GetCustomExtension("2.5.29.17");

                    if (encoded != null)
                    {

                        return CertificateHelper.FormatSubjectAltNames(encoded);
                    }

                    return "";
                }

                if (_certificate != null)
                {

                    bool wasEditable = _certificate.CanEdit();

                    try
                    {

                        _certificate.SetCanEdit(true);
                        _certificate.SetSubjectAltNames(setting.GetValueText());
                    }
                    finally
                    {

                        _certificate.SetCanEdit(wasEditable);
                    }
                }
                else
                {

                    // Empty text gives a null value, and that removes any stored alternative-name
                    // entry from the custom list.
                    bool isEmpty = StringHelper.IsNullOrEmptyText(setting.GetValueText());

                    var value = isEmpty ? null : CertificateHelper.ParseSubjectAltNames(setting.GetValueText()).GetEncoded();

                    SetCustomExtension("2.5.29.17", value);
                }

                return "";
            }

            if (setting.IsSetting("CertExtendedKeyUsage"))
            {

                if (setting.IsReadRequest())
                {

                    // The extended key usage extension comes from the certificate, or from the
                    // custom list when there is none, and is formatted by FormatNameList.
                    return CertificateHelper.FormatNameList(_certificate != null ? _certificate.GetExtensionValue("2.5.29.37") : GetCustomExtension("2.5.29.37"));
                }

                if (_certificate != null)
                {

                    bool wasEditable = _certificate.CanEdit();

                    try
                    {

                        _certificate.SetCanEdit(true);
                        _certificate.SetExtendedKeyUsage(setting.GetValueText());
                    }
                    finally
                    {

                        _certificate.SetCanEdit(wasEditable);
                    }
                }
                else
                {

                    bool isEmpty = StringHelper.IsNullOrEmptyText(setting.GetValueText());

                    var value = isEmpty ? null : CertificateHelper.ParseNameList(setting.GetValueText());

                    SetCustomExtension("2.5.29.37", value);
                }

                return "";
            }

            // Read and written as hex text of the raw extension value. A missing extension, or
            // text that cannot be formed, reads as an empty string.
            if (setting.IsSetting("BasicConstraints"))
            {

                if (setting.IsReadRequest())
                {

                    var encoded = _certificate != null ? _certificate.GetExtensionValue("2.5.29.19") : GetCustomExtension("2.5.29.19");

                    string text;

                    if (encoded != null)
                    {

                        text = StringHelper.ToHexText(encoded);

                        if (text == null)
                        {

                            return "";
                        }
                    }
                    else
                    {

                        text = "";
                    }

                    return text;
                }

                if (_certificate != null)
                {

                    bool wasEditable = _certificate.CanEdit();

                    try
                    {

                        _certificate.SetCanEdit(true);
                        // The setting value is hex-decoded and stored as raw extension bytes
                        // without being checked.
                        _certificate.SetExtensionValue("2.5.29.19", StringHelper.HexDecode(setting.GetSettingValue()));
                    }
                    finally
                    {

                        _certificate.SetCanEdit(wasEditable);
                    }
                }
                else
                {

                    var value = StringHelper.HexDecode(setting.GetSettingValue());

                    SetCustomExtension("2.5.29.19", value);
                }

                return "";
            }

            // Read-only. Reports True only when a certificate is set and it has a private key.
            if (setting.IsSetting("CertIsGenerated") && setting.IsReadRequest())
            {

                return (_certificate != null && _certificate.HasPrivateKey()) + "";
            }

            // Answers reads and writes alike and never stores anything. Content that looks binary
            // is first encoded with mode 8, so text formats such as PEM come back unchanged.
            if (setting.IsSetting("ExportedCert"))
            {

                return StringHelper.BytesAsText(StringHelper.LooksBinary(_exportedContent) ? StringHelper.EncodeAs(8, _exportedContent) : _exportedContent);
            }

            if (setting.IsSetting("SavedCert") && setting.IsReadRequest())
            {

                return StringHelper.BytesAsText(StringHelper.LooksBinary(_exportedContent) ? StringHelper.EncodeAs(8, _exportedContent) : _exportedContent);
            }

            // JWK members are kept in the certificate's store attributes under keys such as
            // "JWK_2_alg". ExportCertificate drops the first six characters when it logs them, so
            // "JWK_2_alg" is logged as "alg". Writes need a certificate and fail with 202 without
            // one.
            if (setting.IsSetting("JWKAlgorithm"))
            {

                if (setting.IsReadRequest())
                {

                    if (_certificate != null)
                    {

                        return (string)SystemUtilities.GetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_alg");
                    }

                    return "";
                }

                if (_certificate == null)
                {

                    throw new EngineException(202, "Cert must be set before attempting to set this configuration setting.");
                }

                SystemUtilities.SetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_alg", setting.GetSettingValue());
                return "";
            }

            if (setting.IsSetting("JWKKeyId"))
            {

                if (setting.IsReadRequest())
                {

                    if (_certificate != null)
                    {

                        return (string)SystemUtilities.GetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_kid");
                    }

                    return "";
                }

                if (_certificate == null)
                {

                    throw new EngineException(202, "Cert must be set before attempting to set this configuration setting.");
                }

                SystemUtilities.SetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_kid", setting.GetSettingValue());
                return "";
            }

            // The key is "JWK_1_key_ops", whose prefix differs from the other JWK members. After
            // the six-character prefix is dropped it is still logged as "key_ops".
            if (setting.IsSetting("JWKKeyOps"))
            {

                if (setting.IsReadRequest())
                {

                    if (_certificate != null)
                    {

                        return (string)SystemUtilities.GetSynchronized(_certificate.GetStoreAttributes(), "JWK_1_key_ops");
                    }

                    return "";
                }

                if (_certificate == null)
                {

                    throw new EngineException(202, "Cert must be set before attempting to set this configuration setting.");
                }

                SystemUtilities.SetSynchronized(_certificate.GetStoreAttributes(), "JWK_1_key_ops", setting.GetSettingValue());
                return "";
            }

            if (setting.IsSetting("JWKUse"))
            {

                if (setting.IsReadRequest())
                {

                    if (_certificate != null)
                    {

                        return (string)SystemUtilities.GetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_use");
                    }

                    return "";
                }

                if (_certificate == null)
                {

                    throw new EngineException(202, "Cert must be set before attempting to set this configuration setting.");
                }

                SystemUtilities.SetSynchronized(_certificate.GetStoreAttributes(), "JWK_2_use", setting.GetSettingValue());
                return "";
            }

            // When on, ExportCertificate adds the certificate chain as an x5c array to JWK output.
            if (setting.IsSetting("JWKExportX5C"))
            {

                if (setting.IsReadRequest())
                {

                    return _jwkExportX5c + "";
                }

                _jwkExportX5c = setting.GetBoolean();
                return "";
            }

            if (setting.IsSetting("CACertFilePaths"))
            {

                if (setting.IsReadRequest())
                {

                    return _caCertFilePaths;
                }

                _caCertFilePaths = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("ImportCertFormat") && setting.IsReadRequest())
            {

                return "";
            }

            // The stored key must include private material and is saved under the name "CSRKey",
            // replacing any earlier one. CreateCsr uses it first. A read exports it as PKCS#8
            // text, or returns empty when none is set.
            if (setting.IsSetting("CSRKey"))
            {

                KeyStore key;

                if (setting.IsReadRequest())
                {

                    KeyStore existing = _keys.FindKey("CSRKey");

                    if (existing != null)
                    {

                        return CertificateHelper.ExportPkcs8(existing);
                    }

                    return "";
                }

                key = new KeyStore();

                try
                {

                    CertificateHelper.ParsePemKey(key, setting.GetSettingValue());
                }
                catch (Exception ex)
                {

                    // Any parser exception is rethrown as code 202, with its text appended to
                    // "Invalid key: ".
                    throw new EngineException(202, "Invalid key: " + EngineException.TextOf(ex));
                }

                if (!key.HasPrivateKeyMaterial())
                {

                    throw new EngineException(202, "Invalid key. Private key is required.");
                }

                // The old entry is removed before the new one is added, so at most one "CSRKey"
                // exists in _keys.
                _keys.RemoveKey("CSRKey");
                key.SetKeyName("CSRKey");
                _keys.AddKey(key);
                return "";
            }

            if (setting.IsSetting("CreatedKey"))
            {

                // Both get and set return text: the active key as encrypted PKCS#8, then CrLfText,
                // then unencrypted PKCS#8. Get uses an empty password and set uses the given value
                // as the password.
                if (!_keys.HasAnyKey())
                {

                    return "";
                }

                if (setting.IsReadRequest())
                {

                    return CertificateHelper.ExportEncryptedPkcs8(_keys.ActiveKey(), "") + CrLfText + CertificateHelper.ExportUnencryptedPkcs8(_keys.ActiveKey());
                }

                return CertificateHelper.ExportEncryptedPkcs8(_keys.ActiveKey(), setting.GetSettingValue()) + CrLfText + CertificateHelper.ExportUnencryptedPkcs8(_keys.ActiveKey());
            }

            if (setting.IsSetting("LogLevel"))
            {

                if (setting.IsReadRequest())
                {

                    return _logLevel + "";
                }

                _logLevel = setting.GetInteger();
                return "";
            }

            if (setting.IsSetting("EncodeExportedCert"))
            {

                if (setting.IsReadRequest())
                {

                    return _encodeExportedCert + "";
                }

                _encodeExportedCert = setting.GetBoolean();
                return "";
            }

            if (setting.IsSetting("ImportCertStoreType"))
            {

                if (setting.IsReadRequest())
                {

                    return _importCertStoreType + "";
                }

                _importCertStoreType = setting.GetInteger();
                return "";
            }

            // A write clears the list and adds that many empty records, which the
            // CertCustomExtensionOID, Value and Critical settings then fill by subscript. A count
            // of 0 or less leaves the list empty.
            if (setting.IsSetting("CertCustomExtensionCount"))
            {

                if (setting.IsReadRequest())
                {

                    var count = _customExtensions.ItemCount();

                    return count + "";
                }

                _customExtensions.Clear();

                for (int i = 0; i < setting.GetInteger(); i++)
                {

                    _customExtensions.Add(new PayloadRecord());
                }

                return "";
            }

            if (setting.IsSetting("CertCustomExtensionCritical"))
            {

                // A subscript above the current count is refused with code 202 before ItemAt is
                // read.
                if (setting.GetSubscriptIndex() > _customExtensions.ItemCount())
                {

                    throw new EngineException(202, "Index out of Extensions boundary");
                }

                // The critical flag of an entry is stored through the record's active flag.
                var extension = (PayloadRecord)_customExtensions.ItemAt(setting.GetSubscriptIndex());

                if (setting.IsReadRequest())
                {

                    return extension.GetIsActive() + "";
                }

                extension.SetIsActive(setting.GetBoolean());
                return "";
            }

            if (setting.IsSetting("CertCustomExtensionOID"))
            {

                if (setting.GetSubscriptIndex() > _customExtensions.ItemCount())
                {

                    throw new EngineException(202, "Index out of Extensions boundary");
                }

                var extension = (PayloadRecord)_customExtensions.ItemAt(setting.GetSubscriptIndex());

                if (setting.IsReadRequest())
                {

                    return extension.GetLabel();
                }

                extension.SetLabel(setting.GetSettingValue());
                return "";
            }

            if (setting.IsSetting("CertCustomExtensionValue"))
            {

                if (setting.GetSubscriptIndex() > _customExtensions.ItemCount())
                {

                    throw new EngineException(202, "Index out of Extensions boundary");
                }

                var extension = (PayloadRecord)_customExtensions.ItemAt(setting.GetSubscriptIndex());

                if (setting.IsReadRequest())
                {

                    return StringHelper.ToHexText(extension.GetPayload());
                }

                // The value arrives as hex text and is stored decoded. A read returns it as hex
                // again.
                extension.SetPayload(StringHelper.HexDecode(setting.GetSettingValue()));
                return "";
            }

            if (setting.IsSetting("X509Algorithm") && setting.IsReadRequest())
            {

                if (_certificate != null)
                {

                    // Read-only. Returns the common name of the certificate's issuer, or empty
                    // with no certificate.
                    return _certificate.GetIssuerCommonName();
                }

                return "";
            }

            if (setting.IsSetting("X509SignatureAlgorithm") && setting.IsReadRequest())
            {

                if (_certificate != null)
                {

                    // Read-only. Returns the common name of the certificate's subject, or empty
                    // with no certificate.
                    return _certificate.GetSubjectCommonName();
                }

                return "";
            }

            if (setting.IsSetting("SearchMachineStore"))
            {

                if (setting.IsReadRequest())
                {

                    return _searchMachineStore + "";
                }

                _searchMachineStore = setting.GetBoolean();
                return "";
            }

            // The PKCS#11 settings are recognised only when RunningOnWindows() is true; otherwise they fall
            // through to the base class.
            if (RunningOnWindows() && setting.IsSetting("PKCS11DllPath"))
            {

                // The manager is created on first use, even for a read, so reading the DLL path
                // also creates it.
                if (_pkcs11 == null)
                {

                    _pkcs11 = new Pkcs11Manager(null, SyncRoot);
                }

                if (setting.IsReadRequest())
                {

                    return _pkcs11.GetDllPath();
                }

                _pkcs11.SetDllPath(setting.GetSettingValue());
                return "";
            }

            // Without a manager, which only PKCS11DllPath creates, there are no slots to report
            // and the result is empty. Otherwise the slot list is refreshed before it is read.
            if (RunningOnWindows() && setting.IsSetting("PKCS11ListSlots"))
            {

                if (_pkcs11 == null)
                {

                    return "";
                }

                _pkcs11.RefreshSlots();
                var slots = "";

                var slotList = _pkcs11.GetSlotList();

                for (var i = 0; i < slotList.Count; i++)
                {

                    var slot = slotList[i];

                    // Each slot gives one row: number, label, address, active flag, model,
                    // manufacturer and serial number, separated by ';' and ended by CrLfText.
                    slots = slots + slot.Number + ";" + slot.Label + ";" + slot.Address + ";" + slot.IsActive + ";" + slot.Model + ";" + slot.Manufacturer + ";" + slot.SerialNumber + CrLfText;
                }

                return slots;
            }

            if (RunningOnWindows() && setting.IsSetting("PKCS11ParseStore"))
            {

                // The value needs at least two ';'-separated parts. The first goes through HexDecode
                // and the second is passed as the store password. The result is "dllPath;slotId".
                var parts = StringHelper.SplitUntrimmed(setting.GetSettingValue(), ";");

                // Store type 20 is also what ListStoreCertificates treats as PKCS#11. For example,
                // the value "AB;secret" hex-decodes "AB" as store content and passes "secret" as
                // the password, with "*" as the subject.
                var store = new Certificate2(20, StringHelper.HexDecode(parts[0]), parts[1], "*");

                var dllPath = (string)SystemUtilities.GetSynchronized(store.GetStoreAttributes(), "PKCS11_DLL_PATH");

                var slotId = (int)SystemUtilities.GetSynchronized(store.GetStoreAttributes(), "PKCS11_SLOT_ID");

                // Returns the DLL path and slot id that the store recorded in its attributes,
                // joined by ';'.
                return dllPath + ";" + slotId + "";
            }

            if (RunningOnWindows() && setting.IsSetting("PKCS11SlotId"))
            {

                if (setting.IsReadRequest())
                {

                    return _pkcs11SlotId;
                }

                _pkcs11SlotId = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("HasOCSP") && setting.IsReadRequest())
            {

                // With no certificate this reports True. With one it reports True only when the
                // authority information access extension is present and not empty.
                var hasOcsp = _certificate == null;

                if (_certificate != null)
                {

                    var value = _certificate.GetExtensionValue("1.3.6.1.5.5.7.1.1");

                    hasOcsp = value != null && value.Length != 0;
                }

                return hasOcsp + "";
            }

            if (setting.IsSetting("HasCRL") && setting.IsReadRequest())
            {

                // Same rule as HasOCSP, applied to the CRL distribution points extension.
                var hasCrl = _certificate == null;

                if (_certificate != null)
                {

                    var value = _certificate.GetExtensionValue("2.5.29.31");

                    hasCrl = value != null && value.Length != 0;
                }

                return hasCrl + "";
            }

            // Any access, read or write, runs the OCSP check and returns an empty string if it
            // does not throw.
            if (setting.IsSetting("CheckOCSP"))
            {

                CheckOcsp();
                return "";
            }

            if (setting.IsSetting("CheckCRL"))
            {

                CheckCrl();
                return "";
            }

            // Passed as the validation time to GetValidityStatusAt, CheckCrlChain and
            // CheckOcspForChain. Empty by default.
            if (setting.IsSetting("CertValidateTimePoint"))
            {

                if (setting.IsReadRequest())
                {

                    return _validateTimePoint;
                }

                _validateTimePoint = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("PFXKeyEncryptionAlgorithm"))
            {

                if (setting.IsReadRequest())
                {

                    return _pfxKeyEncryptionAlgorithm;
                }

                // PBES1 choices are refused only when FipsEnabled is set. The value is stored as given
                // and resolved to an OID each time it is used.
                if (FipsEnabled && IsPbes1Algorithm(setting.GetSettingValue()))
                {

                    throw new EngineException(ErrorFipsUnsupported, "PBES1 Algorithm " + setting.GetSettingValue() + " is not supported in FIPS mode.");
                }

                _pfxKeyEncryptionAlgorithm = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("PFXCertEncryptionAlgorithm"))
            {

                if (setting.IsReadRequest())
                {

                    return _pfxCertEncryptionAlgorithm;
                }

                // Same FIPS rule as PFXKeyEncryptionAlgorithm, applied to the algorithm that
                // protects the certificates in a PFX.
                if (FipsEnabled && IsPbes1Algorithm(setting.GetSettingValue()))
                {

                    throw new EngineException(ErrorFipsUnsupported, "PBES1 Algorithm " + setting.GetSettingValue() + " is not supported in FIPS mode.");
                }

                _pfxCertEncryptionAlgorithm = setting.GetSettingValue();
                return "";
            }

            if (setting.IsSetting("TPMMigrationPassword"))
            {

                if (setting.IsReadRequest())
                {

                    return _tpmMigrationPassword;
                }

                _tpmMigrationPassword = setting.GetSettingValue();
                return "";
            }

            // Both setting names share one branch and set the same mask flag.
            if (setting.IsSetting("MaskSensitiveData") || setting.IsSetting("MaskSensitive"))
            {

                if (setting.IsReadRequest())
                {

                    return GetMaskSensitiveData() + "";
                }

                SetMaskSensitiveData(setting.GetBoolean());
                return "";
            }

            // Any name not matched above, and the read-only names when they are written, are
            // handled by the base class.
            return base.ProcessOption(setting);
        }

        internal void LoadCertificate(string data)
        {
            SetCertificate(new Certificate2(data));
        }

        /// <summary>
        /// Exports the current certificate without its private key into _exportedContent, then
        /// writes the bytes to path when a path is given. A null or empty path only fills
        /// _exportedContent.
        /// </summary>
        internal void SaveCertificateFile(string path)
        {

            if (_certificate == null)
            {

                var message = "A certificate must be specified prior to this operation.";

                throw new EngineException(272, message);
            }

            var format = GetOutputFormat();
            var options = new Hashtable();

            // For JWK output the certificate's store attributes, which hold the JWK_* members set
            // through ProcessOption, are passed as the CertAttrs option.
            if (StringHelper.EqualsOrdinal("JWK", format))
            {

                SystemUtilities.SetSynchronized(options, "CertAttrs", _certificate.GetStoreAttributes());
            }

            if (_certComment.Length > 0)
            {

                SystemUtilities.SetSynchronized(options, "Comment", _certComment);
            }

            try
            {

                // P7B output is the certificate chain as PKCS#7. Every other format goes through
                // ExportKey with private key export off and an empty password.
                if (StringHelper.EqualsOrdinal("P7B", format))
                {

                    _exportedContent = _certificate.GetPkcs7Chain();
                }
                else
                {

                    _exportedContent = CertificateHelper.ExportKey(_certificate.GetPfxContainer(), format, false, "", options, ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
                }
            }
            catch (EngineException ex)
            {

                // Code 292 from the exporter means the format is not supported. It is rethrown as
                // 202 with the format as the user set it, so "OpenSSHPublicKey" is named and not
                // "OpenSSH".
                if (ex.GetCode() == 292)
                {

                    var message = string.Format("CertificateOutputFormat \"{0}\" not supported.", _certificateOutputFormat);

                    throw new EngineException(202, message);
                }

                throw ex;
            }

            if (StringHelper.IsNullOrEmptyText(path))
            {

                return;
            }

            App.CertificateStorage.FileHandleStream stream = null;

            try
            {

                stream = new App.CertificateStorage.FileHandleStream(path);

                stream.WriteBuffer(_exportedContent);
            }
            catch (EngineException)
            {

                // A null stream means the file could not be opened. Once the stream exists, a
                // failure is reported as a read error code.
                if (stream == null)
                {

                    throw new EngineException(ErrorCannotOpenFile, "Cannot open certificate file.");
                }

                throw new EngineException(ReadErrorCode, "Cannot read from certificate file.");
            }
            finally
            {

                // The stream is closed on every path once it has been opened.
                if (stream != null)
                {

                    stream.CloseStream();
                }
            }
        }

        /// <summary>
        /// Builds a new certificate and key through CertificateHelper, stores it where
        /// _storeLocation points, and reloads it as _certificate. Store locations other than 0, 1,
        /// 2, 3, 6 and 7 fail with ErrorNotAvailable.
        /// </summary>
        internal void CreateCertificate(string subject, int serialNumber)
        {
            var previousUseInternal = UseInternalSecurityApi;
            // The name is upper-cased before matching, so "ecdsa_p256" becomes "ECDSA_P256" and
            // matches the ECDSA_ prefix.
            var keyAlgorithm = _publicKeyAlgorithm.ToUpper();

            if (_kspName.Equals("Microsoft Platform Crypto Provider"))
            {

                if (!CanUseNativeApi())
                {

                    var message = "TPM functionality is not supported when UseInternalSecurityAPI=true";

                    throw new EngineException(ErrorNotAvailable, message);
                }
            }
            else if (keyAlgorithm.Equals("ED25519") || keyAlgorithm.Equals("ED448") || keyAlgorithm.StartsWith("ECDSA_", StringComparison.Ordinal))
            {

                // Ed25519, Ed448 and ECDSA keys force the internal API for this call only. The
                // finally block restores the caller's setting even when creation fails.
                UseInternalSecurityApi = true;
            }

            try
            {

                // The internal API choice in force for this call is passed as store settings when
                // the result is reloaded as a Certificate2.
                var storeSettings = "UseInternalSecurityAPI=" + UseInternalSecurityApi.ToString();

                LogInfo("Creating certificate:\n\tSubject: " + subject + "\n\tSerial Number: " + serialNumber.ToString() + "\n\tValidity Offset: " + _validityOffset.ToString() + "\n\tValidity Time: " + _validityTime.ToString() + "\n\tIssuer: null\n\tCSP: " + _cspName + "\n\tKSP: " + _kspName + "\n\tKey Length: " + _keyLength.ToString() + "\n\tSignature Algorithm: " + _signatureAlgorithm + "\n\tPublic Key Algorithm: " + _publicKeyAlgorithm);

                if (_storeLocation == 0 || _storeLocation == 1 || _storeLocation == 2 || _storeLocation == 3 || _storeLocation == 6 || _storeLocation == 7)
                {

                    LogInfo("Creating PFX certificate and setting it to the Certificate property.");

                    // Produces PFX bytes protected by _storePassword. A null issuer is passed, and
                    // the current certificate's data is passed when one exists. Custom extensions
                    // win over the loaded extensions when the custom list is not empty.
                    var certData = CertificateHelper.ExportPrivateKey(subject, serialNumber, _storePassword, _validityOffset, _validityTime, null, _certificate == null ? null : _certificate.GetCertificateData(), _customExtensions.ItemCount() > 0 ? _customExtensions : GetCertificateExtensions(), _keyLength, _signatureAlgorithm, _publicKeyAlgorithm, ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));

                    if (_storeLocation == 1 || _storeLocation == 0)
                    {

                        string message = "Adding newly created certificate into Windows " + (_storeLocation == 1 ? "machine" : "user") + " store.";

                        LogInfo(message);

                        var store = new CertificateStore();

                        // The new PFX is parsed so that ImportIntoSystemStore can check which kind
                        // of entry it holds.
                        store.LoadBytes(certData, false, _storePassword);

                        ImportIntoSystemStore(store, _storePassword, subject, _kspName, _tpmMigrationPassword);
                    }
                    else if (_storeLocation == 2)
                    {

                        // Store location 2: _storeContent is read as a Latin-1 file path and the
                        // PFX bytes are written there.
                        var file = new App.CertificateStorage.FileHandleStream(StringHelper.Latin1Text(_storeContent));

                        file.WriteBuffer(certData);
                        file.CloseStream();
                    }
                    else if (_storeLocation == 3)
                    {

                        // Store location 3: the PFX bytes themselves become the store content.
                        _storeContent = StringHelper.DuplicateBytes(certData);
                    }
                    else
                    {

                        // Store locations 6 and 7: the PFX is reloaded as type 3 so that the
                        // certificate can be exported as X509 and the key as PKCS1 for RSA or DSA,
                        // or as PKCS8 otherwise. The two texts are concatenated certificate first.
                        var created = new Certificate2(3, certData, _storePassword, "*", storeSettings);

                        var container = created.GetPfxContainer();
                        var certPart = CertificateHelper.ExportKey(container, "X509", false, "", new Hashtable(), ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
                        var keyPart = CertificateHelper.ExportKey(container, container.ActiveKey().IsRsa() || container.ActiveKey().IsDsa() ? "PKCS1" : "PKCS8", true, "", new Hashtable(), ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
                        var pem = StringHelper.BytesAsText(certPart) + StringHelper.BytesAsText(keyPart);

                        // Location 6 writes the PEM text to the path in _storeContent. Location 7
                        // keeps it as the store content.
                        if (_storeLocation == 6)
                        {

                            var file = new App.CertificateStorage.FileHandleStream(StringHelper.Latin1Text(_storeContent));

                            file.WriteBuffer(StringHelper.GetBytes(pem));
                            file.CloseStream();
                        }
                        else
                        {

                            _storeContent = StringHelper.GetBytes(pem);
                        }
                    }
                }
                else
                {

                    throw new EngineException(ErrorNotAvailable, "Functionality not available");
                }

                LogInfo("Successfully created certificate, setting it to the Certificate property.");

                LogContent(_storeContent, "Created certificate content");

                // Reloads from the configured store so that _certificate and _extensions reflect
                // what was stored. For locations 0 and 1, _storeContent is the store name and the
                // subject selects the entry.
                SetCertificate(new Certificate2(_storeLocation, _storeContent, _storePassword, subject, storeSettings));
            }
            finally
            {

                UseInternalSecurityApi = previousUseInternal;
            }
        }

        /// <summary>
        /// Issues a certificate signed by the current _certificate and imports it into the Windows
        /// user or machine store. Other store locations fail with ErrorNotAvailable. The import
        /// always uses the software KSP and no migration password, whatever _kspName holds.
        /// </summary>
        internal void IssueCertificate(string subject, int serialNumber)
        {

            LogInfo("Issuing a certificate:\n\tSubject: " + subject + "\n\tSerial Number: " + serialNumber.ToString() + "\n\tValidity Offset: " + _validityOffset.ToString() + "\n\tValidity Time: " + _validityTime.ToString() + "\n\tIssuer Subject: " + _certificate.GetSubjectDn() + "\n\tCSP: " + _cspName + "\n\tKey Length: " + _keyLength.ToString() + "\n\tSignature Algorithm: " + _signatureAlgorithm);

            if (_storeLocation == 0 || _storeLocation == 1)
            {

                LogInfo("Issuing certificate and setting it to the Certificate property.");

                // Same builder as CreateCertificate, but the current certificate goes in as issuer
                // as well as certificate data.
                var certData = CertificateHelper.ExportPrivateKey(subject, serialNumber, _storePassword, _validityOffset, _validityTime, _certificate, _certificate.GetCertificateData(), _customExtensions.ItemCount() > 0 ? _customExtensions : GetCertificateExtensions(), _keyLength, _signatureAlgorithm, _publicKeyAlgorithm, ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));

                string message = "Adding newly issued certificate into Windows " + (_storeLocation == 1 ? "machine" : "user") + " store.";

                LogInfo(message);

                var store = new CertificateStore();

                store.LoadBytes(certData, false, _storePassword);

                ImportIntoSystemStore(store, _storePassword, subject, "Microsoft Software Key Storage Provider", "");
            }
            else
            {

                throw new EngineException(ErrorNotAvailable, "Functionality not available");
            }

            LogInfo("Issued the certificate successfully, setting it to the Certificate property.");

            SetCertificate(new Certificate2(_storeLocation, _storeContent, _storePassword, subject));
        }

        /// <summary>
        /// Removes the current certificate from its store and then clears _certificate and
        /// _extensions. With no certificate it fails with 272.
        /// </summary>
        internal void ReleaseCertificate()
        {

            if (_certificate == null)
            {

                var message = "A certificate must be specified prior to this operation.";

                throw new EngineException(272, message);
            }

            _certificate.DeleteFromStore();
            SetCertificate(null);
        }

        /// <summary>
        /// Parses data, whose Latin-1 bytes are passed to the store loader, selects the entry
        /// matching subject, optionally checks its store type, and imports it into the Windows
        /// store named by the current settings.
        /// </summary>
        internal void ImportCertificate(string data, string password, string subject)
        {

            if (_kspName.Equals("Microsoft Platform Crypto Provider") && !CanUseNativeApi())
            {

                var message = "TPM functionality is not supported when UseInternalSecurityAPI=true";

                throw new EngineException(ErrorNotAvailable, message);
            }

            // With MaskSensitiveData on, PasswordMask is logged in place of the password.
            LogInfo("Parsing the input certificate. (data: " + data + ", password: " + (GetMaskSensitiveData() ? PasswordMask : password) + ", subject: " + subject + ")");
            LogContent(StringHelper.Latin1Bytes(data), "Input certificate");
            var store = new CertificateStore();

            try
            {
                store.LoadBytes(StringHelper.Latin1Bytes(data), true, password);
                store.SelectBySubject(subject);
            }
            finally
            {
                // The loader's trace is logged in the finally block, so it appears even when
                // parsing or selection fails.
                LogInfo(store.GetTraceText());
            }

            if (_importCertStoreType != 99)
            {
                CheckImportStoreType(_importCertStoreType, store.LastResultCode());
            }

            ImportIntoSystemStore(store, password, subject, _kspName, _tpmMigrationPassword);
        }

        /// <summary>
        /// Compares the expected store type with the type the loader found. Expected types 0, 1, 4
        /// and 5, and any type not listed in the switch, always pass. Types 6, 8 and 13 accept each
        /// other, and so do 7, 9 and 10. Each remaining listed type must match exactly. For
        /// example, expected 8 and actual 6 passes, but expected 2 and actual 3 throws 271.
        /// </summary>
        private void CheckImportStoreType(int expected, int actual)
        {

            if (expected == 0 || expected == 1)
            {

                return;
            }

            // The error is built in advance with both format names and is thrown only when a case
            // finds a mismatch.
            var error = new EngineException(271, "Cannot open certificate store: invalid CertStoreType(expected: " + CertificateHelper.GetFormatName(expected) + ", actual: " + CertificateHelper.GetFormatName(actual) + ")");

            switch (expected)
            {

                case 2:

                    if (actual != 2)
                    {

                        throw error;
                    }

                    break;

                case 3:

                    if (actual != 3)
                    {

                        throw error;
                    }

                    break;

                case 6:
                case 8:
                case 13:

                    if (actual != 8 && actual != 6 && actual != 13)
                    {

                        throw error;
                    }

                    break;

                case 7:
                case 9:
                case 10:

                    if (actual != 9 && actual != 7 && actual != 10)
                    {

                        throw error;
                    }

                    break;

                case 11:

                    if (actual != 11)
                    {

                        throw error;
                    }

                    break;

                case 12:

                    if (actual != 12)
                    {

                        throw error;
                    }

                    break;

                case 14:

                    if (actual != 14)
                    {

                        throw error;
                    }

                    break;

                case 15:

                    if (actual != 15)
                    {

                        throw error;
                    }

                    break;

                case 16:

                    if (actual != 16)
                    {

                        throw error;
                    }

                    break;

                case 17:

                    if (actual != 17)
                    {

                        throw error;
                    }

                    break;

                case 18:

                    if (actual != 18)
                    {

                        throw error;
                    }

                    break;

                case 19:

                    if (actual != 19)
                    {

                        throw error;
                    }

                    break;

                case 4:
                case 5:

                    break;
            }
        }

        /// <summary>
        /// Puts the parsed store's content into the Windows user or machine store. Any other store
        /// location fails with 282. The target store is opened from _storeLocation, _storeContent
        /// and _storePassword, while password is used only to read the source content.
        /// </summary>
        private void ImportIntoSystemStore(CertificateStore certStore, string password, string subject, string kspName, string migrationPassword)
        {

            if (_storeLocation != 1 && _storeLocation != 0)
            {

                var message = "Cannot import certificates into a " + CertificateHelper.GetFormatName(_storeLocation) + " store.";

                throw new EngineException(282, message);
            }

            LogInfo("Importing the certificate into Windows " + (_storeLocation == 1 ? "machine" : "user") + " store.");
            LogInfo("Import Certificate Action: " + _importCertAction.ToString() + " (" + GetImportActionName(_importCertAction) + ")");

            if (CanUseNativeApi())
            {

                var store = new CertificateStore2();

                store.WriteDocumentPage(_storeLocation, _storeContent, _storePassword);

                try
                {

                    // A TPM KSP imports the active key and the selected certificate's encoding
                    // through the platform store, together with the migration password. The other
                    // branches pick the import path by what the parsed store holds.
                    if (kspName.Equals("Microsoft Platform Crypto Provider"))
                    {

                        store.CreateInPlatformStore(certStore.ActiveKey(), certStore.SelectedCertificate().GetEncoded(), _importCertAction, migrationPassword);
                    }

                    // PKCS12
                    else if (certStore.HasPkcs12Entry())
                    {

                        store.ImportFromPfx(certStore.GetSelectedRawBytes(), subject, password, _importCertAction);
                    }

                    // PFX
                    else if (certStore.HasCertPackEntry())
                    {

                        store.ImportFromPkcs7(certStore.StoredBytes(), subject, _importCertAction);
                    }

                    // X509
                    else if (certStore.HasCertEntry())
                    {

                        store.ImportEncoded(certStore.GetCertificateHash(), _importCertAction);
                    }

                    // Unsupported
                    else
                    {

                        throw new EngineException(271, "Cannot import certificate of type (" + CertificateHelper.GetFormatName(certStore.LastResultCode()) + ") to the Windows certificate store.");
                    }
                }
                finally
                {

                    // The target store is closed in the finally block, whether or not the import
                    // succeeds.
                    store.CloseDocument();
                }
            }
            else if (!CanUseNativeApi())
            {

                var store = new StoreManager();

                store.WriteDocumentPage(_storeLocation, _storeContent, _storePassword);

                try
                {

                    // PKCS12
                    if (certStore.HasPkcs12Entry())
                    {

                        // On the managed path PKCS#12 content is imported from the stored bytes.
                        // Single certificates and certificate packs go through the same
                        // ImportPfxData call with the certificate hash.
                        store.ImportPfxData(certStore.StoredBytes(), password, subject);
                    }

                    // PFX or X509
                    else if (certStore.HasCertPackEntry() || certStore.HasCertEntry())
                    {

                        store.ImportPfxData(certStore.GetCertificateHash(), password, subject);
                    }

                    else
                    {

                        throw new EngineException(271, "Cannot import certificate of type (" + CertificateHelper.GetFormatName(certStore.LastResultCode()) + ") to the Windows certificate store.");
                    }
                }
                finally
                {

                    store.CloseDocument();
                }
            }
            else
            {

                throw new EngineException(282, "Cannot import certificate to System Certificate Store: IPWSSL_UNMANAGED is not defined.");
            }
        }

        /// <summary>
        /// Exports the current certificate in _exportFormat into _exportedContent, optionally with
        /// its private key and password. It may Base64 or PEM-wrap the result and writes it to path
        /// when one is given.
        /// </summary>
        internal void ExportCertificate(string path, string password)
        {

            if (_certificate == null)
            {

                var message = "A certificate must be specified prior to this operation.";

                throw new EngineException(272, message);
            }

            string format = _exportFormat;
            bool exportPrivateKey = _exportPrivateKey;
            CertificateStore container = _certificate.GetPfxContainer();

            // The check runs only when FipsEnabled is set, a private key is exported and a password is
            // given. password.Length is read only when the first two are true.
            if (FipsEnabled & exportPrivateKey && password.Length > 0)
            {

                // && binds tighter than ||, so PKCS1 is always refused here, while PEM is refused
                // only for RSA or DSA keys. For example, PEM with an ECDSA key passes this check.
                if (StringHelper.EqualsOrdinal(format, "PKCS1") || StringHelper.EqualsOrdinal(format, "PEM") && (container.ActiveKey().IsRsa() || container.ActiveKey().IsDsa()))
                {

                    throw new EngineException(288, "Cannot export certificate: PKCS1 format is not supported in FIPS compliant mode.");
                }
            }

            LogInfo("Exporting certificate: \n\tExport Format: " + format + "\n\tExport Private Key: " + exportPrivateKey.ToString() + "\n\tPFXFile: " + path + "\n\tPassword: " + (GetMaskSensitiveData() ? PasswordMask : password) + "\n\tCurrent Certificate Type: " + CertificateHelper.GetFormatName(container.LastResultCode()));
            bool recreated = false;

            // On Windows, for a certificate in the user or machine store whose container has no
            // private key, and only when a TPM migration password is set, the container is rebuilt
            // through the store so that the key can be exported.
            if (PdfConstants.RunningOnWindows() && container.SelectedCertificate() != null && (_certificate.GetStoreType() == 0 || _certificate.GetStoreType() == 1) && exportPrivateKey && !container.HasAnyKey() && _tpmMigrationPassword.Length > 0)
            {
                IPdfDocumentHandle store = _certificate.GetStore();

                if (store is CertificateStore2)
                {

                    container = ((CertificateStore2)(store)).CreateSignedRequest(container.SelectedCertificate().Certificate.Certificate, password, CertificateHelper.GetPublicKeyAlgorithmName(_certificate.GetKeyAlgorithmId()), _tpmMigrationPassword, ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
                }

                // recreated is set even when the store is not a CertificateStore2. In both cases
                // it stops the direct PFX export from the store below.
                recreated = true;
            }

            bool exportedFromStore = false;

            // A PKCS#12 container exported as PFX or PKCS12 with its private key is taken straight
            // from the store. Every other case goes through ExportKey.
            if (container.HasPkcs12Entry() && exportPrivateKey)
            {

                if (StringHelper.EqualsOrdinal("PFX", format) || StringHelper.EqualsOrdinal("PKCS12", format))
                {

                    if (!recreated)
                    {

                        _exportedContent = ExportPfxFromStore(password);

                        exportedFromStore = true;
                    }
                }
            }

            if (!exportedFromStore)
            {

                Hashtable options = new Hashtable();

                if (StringHelper.EqualsOrdinal("JWK", format))
                {

                    if (_jwkExportX5c)
                    {

                        var chain = _certificate.GetChainFromStore();

                        // Don't embed empty lists
                        if (chain != null && chain.Length != 0)
                        {

                            // Builds a JSON array of Base64 DER certificates. A chain of two gives
                            // ["A", "B"], with the certificates separated by ", ".
                            var x5c = "[";

                            for (int i = 0; i < chain.Length; i++)
                            {

                                if (i > 0)
                                {

                                    x5c += ", ";
                                }

                                var encoded = StringHelper.BytesAsText(StringHelper.EncodeBase64All(chain[i].GetDerBytes(), false));

                                x5c = x5c + "\"" + encoded + "\"";
                            }

                            x5c += "]";

                            // The x5c array is saved on the certificate's attributes and stays
                            // there for later exports.
                            SystemUtilities.SetSynchronized(_certificate.GetStoreAttributes(), "JWK_6_x5c", x5c);
                        }
                    }

                    var attributes = "";
                    var keys = SystemUtilities.GetDictionaryKeyEnumerator(_certificate.GetStoreAttributes());

                    while (keys.MoveNext())
                    {

                        // Drops the six-character prefix from each attribute key before logging
                        // it, for example "JWK_6_x5c" becomes "x5c".
                        var name = ((string)(keys.Current)).Substring(6);
                        attributes = attributes + "\n\t" + name + ": " + SystemUtilities.GetSynchronized(_certificate.GetStoreAttributes(), keys.Current)?.ToString();
                    }

                    if (attributes.Length > 0)
                    {

                        LogInfo(attributes);
                    }

                    SystemUtilities.SetSynchronized(options, "CertAttrs", _certificate.GetStoreAttributes());
                }

                if (_certComment.Length > 0)
                {

                    LogInfo("\n\tComment: " + _certComment);
                    SystemUtilities.SetSynchronized(options, "Comment", _certComment);
                }

                if (StringHelper.EqualsOrdinal("PFX", format) || StringHelper.EqualsOrdinal("PKCS12", format))
                {
                    // PFX and PKCS12 output get the certificate's subject DN as the
                    // FakeCertSubject option.
                    SystemUtilities.SetSynchronized(options, "FakeCertSubject", _certificate.GetSubjectDn());
                }

                _exportedContent = CertificateHelper.ExportKey(container, format, exportPrivateKey, password, options, ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
            }

            LogInfo("Successfully exported certificate.");
            LogContent(_exportedContent, "Exported certificate content");

            // Encoding applies only to P7B, which is PEM-wrapped with the PKCS7 label, and to PFX
            // and PKCS12, which are Base64-encoded. Every other format is left as it is even when
            // the flag is on.
            if (_encodeExportedCert)
            {

                if (StringHelper.EqualsOrdinal(format, "P7B") || StringHelper.EqualsOrdinal(format, "PKCS12") || StringHelper.EqualsOrdinal(format, "PFX"))
                {

                    LogInfo("Encoding the exported certificate data in Base64 format.");
                }

                if (StringHelper.EqualsOrdinal(format, "P7B"))
                {

                    _exportedContent = StringHelper.ToPemBytes(_exportedContent, "PKCS7");
                }
                else if (StringHelper.EqualsOrdinal(format, "PFX") || StringHelper.EqualsOrdinal(format, "PKCS12"))
                {

                    _exportedContent = StringHelper.EncodeBase64Bytes(_exportedContent);
                }
            }

            try
            {

                // The file is written only for a non-empty path, and any exception while writing
                // is rethrown as code 288.
                if (!StringHelper.IsNullOrEmptyText(path))
                {

                    LogInfo("Writing exported certificate data to file: " + path + ".");

                    File.WriteAllBytes(path, _exportedContent);
                }
            }
            catch (Exception ex)
            {

                var message = "Cannot export certificate: " + EngineException.TextOf(ex);

                throw new EngineException(288, message);
            }
        }

        internal void GenerateKey(string keyName)
        {

            // When RunningOnWindows() is true and ReplaceKey is off, a name that already exists in the KSP is
            // refused with 221. With ReplaceKey on, flag 128 is passed to the import below
            // instead.
            if (RunningOnWindows() && CngKeyExists(keyName, _kspName) && !_replaceKey)
            {

                var message = "Could not generate key: A key with that name already exists.";

                throw new EngineException(221, message);
            }

            if (_kspName.Equals("Microsoft Platform Crypto Provider") && !CanUseNativeApi())
            {

                var message = "TPM functionality is not supported when UseInternalSecurityAPI=true";

                throw new EngineException(ErrorNotAvailable, message);
            }

            // _keys is reset before the new key is made. The key is added only after any provider
            // import has succeeded, and every exception is rethrown as code 202.
            _keys.Reset();

            try
            {

                // An empty algorithm means RSA, and any CSP name containing "DSS" forces DSA
                // whatever algorithm is configured.
                string algorithm = StringHelper.IsNullOrEmptyText(_publicKeyAlgorithm) ? "RSA" : _publicKeyAlgorithm;

                KeyStore key = CertificateHelper.CreateKeyFromAlgorithm(_cspName.Contains("DSS") ? "DSA" : algorithm, _keyLength);

                // EdDSA keys, and every key when RunningOnWindows() is false, are kept only in _keys and never
                // imported into a CNG provider.
                if (RunningOnWindows() && !key.IsEdDsa())
                {

                    if (_kspName.Equals("Microsoft Platform Crypto Provider"))
                    {

                        // The TPM provider gets a private key blob with its algorithm name and the
                        // migration password.
                        byte[] keyBlob = CertificateHelper.ExportPrivateKeyBlob(key);

                        // Flag 32 is added for store location 1, the machine store as the log
                        // messages name it. For example, ReplaceKey on with location 1 gives 128 |
                        // 32 = 160.
                        uint flags = (uint)((_replaceKey ? 128 : 0) | (_storeLocation == 1 ? 32 : 0));

                        ImportCngKey(keyName, keyBlob, flags, _keyType, _kspName, CertificateHelper.GetPublicKeyAlgorithmName(key.KeyType), _tpmMigrationPassword);
                    }
                    else
                    {

                        // Other providers get the key exported as PEM with an empty password. The
                        // body under the PRIVATE KEY label is passed with the PKCS8_PRIVATEKEY
                        // blob type.
                        string pem = CertificateHelper.ExportEncryptedPkcs8(key, "");

                        uint flags = (uint)((_replaceKey ? 128 : 0) | (_storeLocation == 1 ? 32 : 0));

                        ImportCngKey(keyName, CertificateHelper.GetPemContent(pem, "PRIVATE KEY"), flags, _keyType, _kspName, "PKCS8_PRIVATEKEY", "");
                    }
                }

                key.SetKeyName(keyName);
                _keys.AddKey(key);
            }
            catch (Exception ex)
            {

                throw new EngineException(202, "Key creation failed: " + EngineException.TextOf(ex));
            }
        }

        /// <summary>
        /// Builds a PEM certificate request for subject with the configured signature algorithm. It
        /// chooses a private key and adds the extensions from the current certificate and the
        /// Request* settings as one extension request attribute. Any failure is rethrown with
        /// CsrErrorCode.
        /// </summary>
        internal string CreateCsr(string subject, string keyName)
        {

            try
            {

                ObjectList attributes = new ObjectList();
                BerCodec extensionSequence = null;

                for (int i = 0; i < _extensions.ItemCount(); i++)
                {

                    // Each extension is written as a SEQUENCE of its OID and its value in an OCTET
                    // STRING. No critical flag is written.
                    PayloadRecord extension = (PayloadRecord)(_extensions[i]);

                    BerCodec encoded = new BerCodec();
                    encoded.SetSequenceTag();
                    encoded.WriteOid(extension.GetLabel());
                    encoded.WriteOctets(extension.GetPayload());

                    // The outer SEQUENCE is created only when the first extension is added, so a
                    // request with no extensions carries no attribute at all.
                    if (extensionSequence == null)
                    {

                        extensionSequence = new BerCodec();
                        extensionSequence.SetSequenceTag();
                    }

                    extensionSequence.WriteEncodedChild(encoded);
                }

                if (!StringHelper.IsNullOrEmptyText(_requestSubjectAltNames))
                {

                    GeneralNameSequence altNames = CertificateHelper.ParseSubjectAltNames(_requestSubjectAltNames);

                    BerCodec encoded = new BerCodec();
                    encoded.SetSequenceTag();
                    encoded.WriteOid("2.5.29.17");
                    encoded.WriteOctets(altNames.GetEncoded());

                    if (extensionSequence == null)
                    {

                        extensionSequence = new BerCodec();
                        extensionSequence.SetSequenceTag();
                    }

                    extensionSequence.WriteEncodedChild(encoded);
                }

                // Only a positive flag value adds key usage, encoded as named bits the same way as
                // the CertUsageFlags setting.
                if (_requestUsageFlags > 0)
                {

                    Asn1BitStringElement usageBits = new Asn1BitStringElement();
                    usageBits.content = StringHelper.FlagsToNamedBits(_requestUsageFlags, 2);

                    BerCodec encoded = new BerCodec();
                    encoded.SetSequenceTag();
                    encoded.WriteOid("2.5.29.15");
                    encoded.WriteOctets(usageBits.GetEncoded());

                    if (extensionSequence == null)
                    {

                        extensionSequence = new BerCodec();
                        extensionSequence.SetSequenceTag();
                    }

                    extensionSequence.WriteEncodedChild(encoded);
                }

                if (!StringHelper.IsNullOrEmptyText(_requestExtendedKeyUsage))
                {

                    BerCodec encoded = new BerCodec();
                    encoded.SetSequenceTag();
                    encoded.WriteOid("2.5.29.37");
                    encoded.WriteOctets(CertificateHelper.ParseNameList(_requestExtendedKeyUsage));

                    if (extensionSequence == null)
                    {

                        extensionSequence = new BerCodec();
                        extensionSequence.SetSequenceTag();
                    }

                    extensionSequence.WriteEncodedChild(encoded);
                }

                if (extensionSequence != null)
                {

                    Attribute2 attribute = new Attribute2();

                    Asn1ImplicitElement value = new Asn1ImplicitElement();

                    // The encoded SEQUENCE is decoded back into an element so that it can be added
                    // as the attribute's single value.
                    value.DecodeExact(extensionSequence.EncodeToBytes());

                    // This is the PKCS#9 extension request attribute OID, which holds the
                    // requested extensions in a certificate request.
                    attribute.Oid.oidString = "1.2.840.113549.1.9.14";
                    attribute.Values.AddChild(value);

                    attributes.Add(attribute);
                }

                // Key precedence is: the CSRKey setting first, then an existing key named keyName
                // in the software KSP (checked only when RunningOnWindows() is true), then a newly generated
                // key of the configured algorithm and length.
                KeyStore key = _keys.FindKey("CSRKey");

                // if a 'CSRKey' setting is specified, the private key will be that key rather than a new one.
                if (key != null)
                {

                    LogInfo("Using private key specified by the CSRKey setting.");
                }

                if (key == null)
                {

                    if (RunningOnWindows() && CngKeyExists(keyName, "Microsoft Software Key Storage Provider"))
                    {

                        key = new KeyStore();

                        // An existing software-KSP key with this name is exported as PKCS#8 and
                        // parsed with an empty password. The KSP in _kspName is not consulted
                        // here.
                        byte[] keyData = ExportCngPkcs8Key(keyName);

                        CertificateHelper.ParsePkcs8Key(key, keyData, false, false, "");
                    }
                    else
                    {
                        // The same algorithm fallback as GenerateKey applies: RSA when empty, and
                        // DSA when the CSP name contains "DSS". A key made here is not stored in
                        // _keys.
                        string algorithm = StringHelper.IsNullOrEmptyText(_publicKeyAlgorithm) ? "RSA" : _publicKeyAlgorithm;

                        key = CertificateHelper.CreateKeyFromAlgorithm(_cspName.Contains("DSS") ? "DSA" : algorithm, _keyLength);
                    }
                }

                return StringHelper.BytesAsText(StringHelper.ToPemBytes(CertificateHelper.CreateCertificateRequest(key, subject, _signatureAlgorithm, attributes).GetEncoded(), "CERTIFICATE REQUEST"));
            }
            catch (Exception ex)
            {

                throw new EngineException(ex, CsrErrorCode, ex.Message);
            }
        }

        /// <summary>
        /// Signs a CSR with the current certificate as issuer. The store's own signing is tried
        /// first, and an empty result or any exception falls back to CertificateHelper. A failure
        /// in the fallback is rethrown as code 202.
        /// </summary>
        internal string SignCsr(byte[] csr, int serialNumber)
        {

            string result = "";
            IPdfDocumentHandle store = _certificate.GetStore();

            try
            {

                result = store.ExtractDocumentText(csr, serialNumber, _validityOffset, _validityTime, _signatureAlgorithm);

                if (!StringHelper.IsNullOrEmptyText(result))
                {

                    return result;
                }
            }
            catch (Exception ex)
            {

                // The native failure is only logged, so the fallback can still produce a result.
                LogInfo("CSR signing via Windows API failed: " + EngineException.TextOf(ex));
            }

            try
            {

                result = CertificateHelper.SignCertificateRequest(csr, serialNumber, _validityOffset, _validityTime, _certificate, _signatureAlgorithm);
            }
            catch (Exception ex)
            {

                throw new EngineException(202, "CSR signing failed: " + EngineException.TextOf(ex));
            }

            return result;
        }

        /// <summary>
        /// The helper fills result[0] as an output slot, and that text is returned. _certificate is
        /// assigned directly, so _extensions keeps whatever it held before.
        /// </summary>
        internal string LoadCertificateWithPassword(string data)
        {

            string[] result = new string[1];
            _certificate = CertificateHelper.ImportCertificateRequest(data, result);

            return result[0];
        }

        /// <summary>
        /// Adds a signed certificate to the store opened from the current settings and links it to
        /// keyName, _cspName and _keyType.
        /// </summary>
        internal void ImportSignedCsr(byte[] signedCsr, string keyName)
        {

            // Only available when RunningOnWindows() is true; otherwise error ErrorNotAvailable names the platform.
            if (!RunningOnWindows())
            {

                throw new EngineException(ErrorNotAvailable, "Functionality not available on " + PlatformInfo.PlatformName() + ".");
            }

            IPdfDocumentHandle store = OpenStore();

            // PEM input that begins with the PKCS7 header is loaded as store type 12, and only its
            // leaf certificate is imported.
            if (ByteBuffer2.StartsWith(signedCsr, StringHelper.GetBytes("-----BEGIN PKCS7-----")))
            {

                LogInfo("Decoding signed CSR from PKCS#7 format.");

                Pkcs7Store pkcs7 = new Pkcs7Store();

                pkcs7.WriteDocumentPage(12, signedCsr, "");

                signedCsr = pkcs7.FindLeafCertificate();
            }

            try
            {

                LogInfo("Importing signed CSR into current certificate store.");

                store.AddDocumentBlob(signedCsr, keyName, _cspName, _keyType);
            }
            finally
            {

                // The store opened above is closed in the finally block even when the import
                // fails.
                store.CloseDocument();
            }

            LogInfo("Successfully imported signed CSR into current certificate store.");
        }

        /// <summary>
        /// Lists CSP key containers, then CNG keys for _kspName, as rows in _output and as KeyList
        /// events. Only the native path is supported, and otherwise it fails with
        /// ErrorNotAvailable.
        /// </summary>
        internal string ListKeyContainers()
        {

            if (CanUseNativeApi())
            {

                uint contextFlags = 4026531840; // 0xf0000000
                uint enumFlags = 1;

                var buffer = new byte[1000];
                var length = buffer.Length - 1;

                _output = new StringWriter();

                CspKeyContainer provider = new CspKeyContainer();

                provider.AcquireContextCore(_cspName, null, contextFlags);

                var containerName = "";

                // Each successful call fills buffer with one null-terminated container name. The
                // loop ends when the provider reports no more names.
                while (cryptGetProvParam(provider.GetProviderHandle(), 2, buffer, ref length, enumFlags))
                {

                    ThrowPendingError();

                    // The flag goes from 1 to 0 after the first success, so the first call differs
                    // from all later ones.
                    enumFlags = 0;

                    containerName = ReadNullTerminatedString(buffer);

                    // length is passed by reference and overwritten by each call, so it is reset
                    // before the next one.
                    length = buffer.Length - 1;

                    CspKeyContainer container = new CspKeyContainer();

                    try
                    {

                        container.AcquireContextCore(_cspName, containerName, 0);

                        WriteCspKeyList(container, 1, containerName);
                        WriteCspKeyList(container, 2, containerName);
                    }
                    catch
                    {

                        // A container that cannot be opened, or whose keys cannot be read, still
                        // gets one row with key type 0, an empty algorithm and length 0.
                        WriteKeyList(containerName, 0, "", 0);
                    }
                }

                WriteCngKeyList(_kspName);

                return _output + "";
            }

            var message = "Functionality not available on " + PlatformInfo.PlatformName() + ".";

            throw new EngineException(ErrorNotAvailable, message);
        }

        // Writes one KeyList row for the container's key of the given spec (1 AT_KEYEXCHANGE,
        // 2 AT_SIGNATURE), with its ALG_ID (KP_ALGID) and bit length (KP_KEYLEN); nothing when the
        // container holds no key of that spec.
        private void WriteCspKeyList(CspKeyContainer container, int keySpec, string containerName)
        {
            if (!container.TryGetUserKey(keySpec))
            {
                return;
            }
            byte[] value = new byte[4];
            int valueLength = value.Length;
            // The 4-byte result is read as an Int32. A failed query gives 0 for both the algorithm
            // id and the length.
            int algorithmId = cryptGetKeyParam(container.GetKeyHandle(), 7, value, ref valueLength, 0) ? BitConverter.ToInt32(value, 0) : 0;
            valueLength = value.Length;
            int keyLength = cryptGetKeyParam(container.GetKeyHandle(), 9, value, ref valueLength, 0) ? BitConverter.ToInt32(value, 0) : 0;
            string algorithm;
            switch (algorithmId)
            {
                case 0xA400: algorithm = "RSA_KEYX"; break;
                case 0x2400: algorithm = "RSA_SIGN"; break;
                case 0x2200: algorithm = "DSS_SIGN"; break;
                case 0xAA01: algorithm = "DH_SF"; break;
                case 0xAA02: algorithm = "DH_EPHEM"; break;
                // Unknown ids are written as four upper-case hex digits. For example, 0x6610
                // becomes "6610".
                default: algorithm = algorithmId.ToString("X4"); break;
            }
            WriteKeyList(containerName, keySpec, algorithm, keyLength);
        }

        // Writes one KeyList row per key of a CNG key storage provider.
        private void WriteCngKeyList(string providerName)
        {
            IntPtr provider = IntPtr.Zero;
            try
            {
                // The provider handle is closed in the finally block only when it was opened,
                // including when enumeration throws.
                provider = OpenCngStorageProvider(providerName);
                IntPtr enumState = IntPtr.Zero;
                string keyName = "", algorithm = "";
                int keyLength = 0, keySpec = 0;
                while (nsoftware.Sys.Internal.Public.CertLib.CngEnumKeys(provider, ref enumState, 0, ref keyName, ref algorithm, ref keyLength, ref keySpec))
                {
                    // A pending error recorded during the native call is thrown before the row is
                    // written.
                    ThrowPendingError();
                    WriteKeyList(keyName, keySpec, algorithm, keyLength);
                }
            }
            finally
            {
                if (provider != IntPtr.Zero)
                {
                    CloseCngStorageProvider(provider);
                }
            }
        }

        // True where Windows can read AES-256 protected PFX files (Windows 10 1709, build 16299,
        // and later); older systems get the legacy PBES1 defaults.
        private static bool SupportsAes256Pfx()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(10, 0, 16299);
        }

        // Deletes a key by name: from the CNG key storage provider when it is there, otherwise
        // the CSP key container of that name (CRYPT_DELETEKEYSET).
        internal void DeleteKey(string keyName)
        {
            if (!RunningOnWindows())
            {
                throw new EngineException(ErrorNotAvailable, "Functionality not available on " + PlatformInfo.PlatformName() + ".");
            }
            if (CngKeyExists(keyName, _kspName))
            {
                DeleteCngKey(keyName, (uint)(_storeLocation == 1 ? 32 : 0), _kspName);
                return;
            }
            CspKeyContainer container = new CspKeyContainer();
            container.AcquireContextCore(_cspName, keyName, 0x10);
        }

        /// <summary>
        /// Cuts buffer at its first zero byte and reads the bytes before it as Latin-1. For
        /// example, the bytes of "KeyA" followed by 0 give "KeyA".
        /// </summary>
        private string ReadNullTerminatedString(byte[] buffer)
        {

            int length = ByteBuffer2.PositionOf(buffer, new byte[1]);

            return StringHelper.ToLatin1String(buffer, 0, length);
        }

        internal void Reset()
        {
            ResetDefaults();
        }

        private void ResetDefaults()
        {

            // Only the fields set here go back to defaults. Key length, validity, formats,
            // algorithms, log level, custom extensions and keys keep their current values.
            // SetCertificate(null) also clears the loaded extension list.
            _publicExponent = 65537;
            _keyType = 1;

            SetCertificate(null);

            _storeLocation = 0;
            _storeContent = StringHelper.GetBytes("MY");
            _storePassword = "";
            // When RunningOnWindows() is true and SupportsAes256Pfx() is false, PFX keys default to PBES1 3-key triple DES
            // and certificates to PBES1 RC2-40, per the ResolveAlgorithmOid table. Otherwise both
            // default to AES-256-CBC.
            _pfxKeyEncryptionAlgorithm = (RunningOnWindows() && !SupportsAes256Pfx()) ? "1.2.840.113549.1.12.1.3" : "2.16.840.1.101.3.4.1.42";
            _pfxCertEncryptionAlgorithm = (RunningOnWindows() && !SupportsAes256Pfx()) ? "1.2.840.113549.1.12.1.6" : "2.16.840.1.101.3.4.1.42";
            _subject = "";

            // A new serial number is taken from the current clock ticks on every reset.
            SetSerialNumber(DateTime.Now.Ticks.ToString());

            // The PKCS#11 library is closed, but the manager object stays so that the DLL path
            // setting can be read again.
            if (_pkcs11 != null)
            {

                _pkcs11.CloseLibrary();
            }
        }

        /// <summary>
        /// Returns the current user's store names, one per line, and raises StoreList for each. On
        /// the native path the names come from the callback. Otherwise they come from the registry.
        /// </summary>
        internal string ListCurrentUserStores()
        {

            if (!RunningOnWindows())
            {

                var message = "Functionality not available on " + PlatformInfo.PlatformName() + ".";

                throw new EngineException(ErrorNotAvailable, message);
            }

            _output = new StringWriter();

            if (CanUseNativeApi())
            {

                // 65536 selects the current-user enumeration here, and ListLocalMachineStores
                // passes 131072. The callback writes each store name.
                if (!EnumSystemStores(65536, IntPtr.Zero, IntPtr.Zero, _storeEnumCallback))
                {

                    // Any error recorded during enumeration is thrown first. Otherwise the last
                    // native error is reported with code 279.
                    ThrowPendingError();

                    var message = string.Format("Error enumerating certificate stores: {0}", FormatLastError());

                    throw new EngineException(279, message);
                }
            }
            else
            {

                ListRegistryStores(CurrentUser);
            }

            return _output + "";
        }

        internal string ListLocalMachineStores()
        {

            if (!RunningOnWindows())
            {

                var message = "Functionality not available on " + PlatformInfo.PlatformName() + ".";

                throw new EngineException(ErrorNotAvailable, message);
            }

            _output = new StringWriter();

            if (CanUseNativeApi())
            {

                if (!EnumSystemStores(131072, IntPtr.Zero, IntPtr.Zero, _storeEnumCallback))
                {

                    ThrowPendingError();

                    var message = string.Format("Error enumerating certificate stores: {0}", FormatLastError());

                    throw new EngineException(279, message);
                }
            }
            else
            {

                ListRegistryStores(LocalMachine);
            }

            return _output + "";
        }

        /// <summary>
        /// A missing SystemCertificates key produces no rows and no error. Each subkey name is
        /// trimmed before it is written.
        /// </summary>
        private void ListRegistryStores(RegistryKey root)
        {

            RegistryKey storesKey = root.OpenSubKey(SystemCertificatesRegistryPath);

            if (storesKey == null)
            {

                return;
            }

            foreach (string subKeyName in storesKey.GetSubKeyNames())
            {

                string storeName = StringHelper.SafeTrim(subKeyName);

                WriteStoreName(storeName);
            }
        }

        /// <summary>
        /// Splits value on "," and joins the parts back with ",".
        /// </summary>
        private string NormalizeList(string value)
        {

            return StringHelper.JoinParts(StringHelper.Split(value, ",", true, false), ",");
        }

        /// <summary>
        /// Lists the certificates of the configured store into _output. Store locations 20 and 23
        /// read a PKCS#11 token, using _storeContent as the DLL path and _pkcs11SlotId with
        /// _storePassword. Every other location uses OpenStore.
        /// </summary>
        internal string ListStoreCertificates()
        {

            _output = new StringWriter();

            if (_storeLocation == 20 || _storeLocation == 23)
            {

                var manager = new Pkcs11Manager(null, new object());

                try
                {

                    manager.LoadFromDllSlot(StringHelper.Latin1Text(_storeContent), _pkcs11SlotId, _storePassword);

                    ObjectList certificates = manager.GetCertificateStore();

                    for (int i = 0; i < certificates.ItemCount(); i++)
                    {

                        Certificate2 certificate = (Certificate2)(certificates.ItemAt(i));

                        WriteCertList(certificate.GetStoreNameBytes(), certificate.GetSubjectDn(), certificate.GetIssuerDn(), certificate.GetSerialNumber(), certificate.HasStoredKey());
                    }
                }
                finally
                {

                    // The temporary PKCS#11 library is closed in the finally block even when
                    // loading or listing fails.
                    manager.CloseLibrary();
                }

                return _output + "";
            }

            IPdfDocumentHandle store = OpenStore();

            try
            {

                // The store is handed this manager as its handler and is then closed. _output is
                // returned with whatever it holds at that point.
                store.SetDocumentHandler(this);
            }
            finally
            {

                store.CloseDocument();
            }

            return _output + "";
        }

        /// <summary>
        /// Picks the store class for _storeLocation and opens it with the store content and
        /// password. The caller must close it. Locations 11 and 12 always use Pkcs7Store. Next, the
        /// native store takes every other location, so location 7 with native use allowed opens a
        /// CertificateStore2. Locations such as 4 or 5 without native use fail with 271.
        /// </summary>
        private IPdfDocumentHandle OpenStore()
        {

            // MaskSensitiveData puts PasswordMask in place of the store password in this log line.
            LogInfo("Opening certificate store: \nStore Type: " + CertificateHelper.GetFormatName(_storeLocation) + "\nPassword: " + (GetMaskSensitiveData() ? PasswordMask : _storePassword));
            LogContent(_storeContent, "Store content");
            IPdfDocumentHandle store = null;

            if (_storeLocation == 11 || _storeLocation == 12)
            {

                store = new Pkcs7Store();
            }
            else if (CanUseNativeApi())
            {

                store = new CertificateStore2();
            }
            else if (_storeLocation == 0 || _storeLocation == 1)
            {

                store = new StoreManager();
            }
            else if (_storeLocation >= 6)
            {

                store = new CertificateStoreBase();
            }
            else if (_storeLocation == 3 || _storeLocation == 2)
            {

                store = new Pkcs12Store();
            }
            else
            {

                throw new EngineException(271, "Store type not supported.");
            }

            store.WriteDocumentPage(_storeLocation, _storeContent, _storePassword);

            LogInfo("Successfully opened certificate store.");

            return store;
        }

        /// <summary>
        /// Lists the current certificate's chain with trust status and info. A missing certificate
        /// or an empty chain both fail with 272.
        /// </summary>
        internal string ListChainCertificates()
        {

            if (_certificate == null)
            {

                var message = "A certificate must be specified prior to this operation.";

                throw new EngineException(272, message);
            }

            _output = new StringWriter();
            var trustStatus = new int[1];
            var trustInfo = new int[1];

            Certificate2[] chain = _certificate.GetChainFromStore();

            if (chain == null || chain.Length == 0)
            {

                var message = "A certificate must be specified prior to this operation.";

                throw new EngineException(272, message);
            }

            // On Windows without the native API, bit 0x01 of the status is set when any member is
            // not valid at _validateTimePoint. ValidateChain then adds its own results to the same
            // slots.
            if (RunningOnWindows() && !CanUseNativeApi())
            {

                for (int i = 0; i < chain.Length; i++)
                {

                    if (chain[i].GetValidityStatusAt(_validateTimePoint) != 0)
                    {

                        trustStatus[0] |= 0x01;
                    }
                }
            }

            CertificateHelper.ValidateChain(chain, PlatformApiEnabled && !UseInternalSecurityApi, _searchMachineStore, _caCertFilePaths, trustStatus, trustInfo);

            foreach (Certificate2 certificate in chain)
            {

                // Every row carries the same chain-wide status and info values, not values for
                // each certificate.
                WriteCertChain(certificate.GetRawCertificate(), certificate.GetSubjectDn(), certificate.GetIssuerDn(), certificate.GetSerialNumber(), trustStatus[0], trustInfo[0]);
            }

            return _output + "";
        }

        /// <summary>
        /// Builds the chain of the current certificate, with _caCertFilePaths as the store for
        /// intermediates, and checks it against CRLs at _validateTimePoint.
        /// </summary>
        internal void CheckCrl()
        {
            ChainValidator validator = new ChainValidator();
            validator.SetIntermediateStorePath(_caCertFilePaths);

            List<Certificate2> chain = validator.BuildCertificateList(_certificate);

            validator.CheckCrlChain(chain, true, _validateTimePoint);
        }

        /// <summary>
        /// Same chain building as CheckCrl, but the chain is checked through OCSP.
        /// </summary>
        internal void CheckOcsp()
        {
            ChainValidator validator = new ChainValidator();
            validator.SetIntermediateStorePath(_caCertFilePaths);

            List<Certificate2> chain = validator.BuildCertificateList(_certificate);

            validator.CheckOcspForChain(chain, true, _validateTimePoint);
        }

        /// <summary>
        /// The native and managed stores export their own PFX with password. A PKCS#12 store is
        /// exported again through ExportKey with the current export settings. Any other store fails
        /// with 288.
        /// </summary>
        private byte[] ExportPfxFromStore(string password)
        {
            IPdfDocumentHandle store = _certificate.GetStore();

            if (store is CertificateStore2)
            {

                return store.ReadDocumentData(password);
            }
            else if (store is StoreManager)
            {

                return store.ReadDocumentData(password);
            }
            else if (store is Pkcs12Store)
            {

                return CertificateHelper.ExportKey(_certificate.GetPfxContainer(), _exportFormat, _exportPrivateKey, password, new Hashtable(), ResolveAlgorithmOid(_pfxKeyEncryptionAlgorithm), ResolveAlgorithmOid(_pfxCertEncryptionAlgorithm));
            }
            else
            {

                throw new EngineException(288, "Cannot export certificate to PFX.");
            }
        }

        private bool OnStoreEnumerated(IntPtr storeName, uint flags, IntPtr storeInfo, IntPtr reserved, IntPtr arg)
        {

            WriteStoreName(Marshal.PtrToStringUni(storeName));
            // Enumeration continues while DeferredException is null. Returning false stops the native
            // enumeration after the current store.
            return (DeferredException == null);
        }

        /// <summary>
        /// The event is raised first, then the row is appended with trust status and info in
        /// lower-case hex. For example, status 26 is written as "1a".
        /// </summary>
        internal virtual void WriteCertChain(byte[] certEncoded, string subject, string issuer, string serialNumber, int trustStatus, int trustInfo)
        {

            if (_events != null)
            {

                _events.FireCertChain(certEncoded, subject, issuer, serialNumber, trustStatus, trustInfo);
            }

            _output.WriteLine("{0}\t{1}\t{2}\t{3:x}\t{4:x}", new object[] { subject, issuer, serialNumber, trustStatus, trustInfo });
        }

        /// <summary>
        /// Raises CertList and appends subject, issuer, serial number and the private-key flag as a
        /// tab-separated row.
        /// </summary>
        internal virtual void WriteCertList(byte[] certEncoded, string subject, string issuer, string serialNumber, bool hasPrivateKey)
        {

            if (_events != null)
            {

                _events.FireCertList(certEncoded, subject, issuer, serialNumber, hasPrivateKey);
            }

            _output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[] { subject, issuer, serialNumber, hasPrivateKey });
        }

        /// <summary>
        /// Raises KeyList and appends container name, key spec, algorithm and length as a
        /// tab-separated row.
        /// </summary>
        internal virtual void WriteKeyList(string keyContainer, int keyType, string algorithmId, int keyLength)
        {

            if (_events != null)
            {

                _events.FireKeyList(keyContainer, keyType, algorithmId, keyLength);
            }

            _output.WriteLine("{0}\t{1}\t{2}\t{3}", new object[] { keyContainer, keyType, algorithmId, keyLength });
        }

        /// <summary>
        /// Errors are only passed to the event sink. Nothing is written to _output.
        /// </summary>
        public override void ReportError(int code, string description)
        {

            if (_events != null)
            {

                _events.FireError(code, description);
            }
        }

        /// <summary>
        /// Raises StoreList and appends the store name alone on its line.
        /// </summary>
        internal virtual void WriteStoreName(string store)
        {

            if (_events != null)
            {

                _events.FireStoreList(store);
            }

            _output.WriteLine(store);
        }

        /// <summary>
        /// Messages are raised only to the event sink. Without one, log output is dropped.
        /// </summary>
        internal virtual void RaiseLog(int level, string message, string logType)
        {

            if (_events != null)
            {

                _events.FireLog(level, message, logType);
            }
        }

        /// <summary>
        /// Logs content at level 3 only. When content is the Latin-1 text of a path to an existing
        /// file, the file's bytes are logged in its place, and binary bytes are first encoded with
        /// mode 1.
        /// </summary>
        public void LogContent(byte[] content, string label)
        {

            if (_logLevel < 3)
            {

                return;
            }

            if (File.Exists(StringHelper.Latin1Text(content)))
            {

                content = CertificateHelper.ReadFileBytes(StringHelper.Latin1Text(content));
            }

            if (StringHelper.LooksBinary(content))
            {

                content = StringHelper.EncodeAs(1, content);
            }

            Log(3, label + ": \n" + StringHelper.BytesAsText(content), "Certificate Store");
        }

        public void LogInfo(string message)
        {

            // Every info message goes out at level 1 under the "Info" category, so it shows
            // whenever _logLevel is 1 or more.
            Log(1, message, InfoLogCategory);
        }

        /// <summary>
        /// Messages above _logLevel are dropped, so level 0 silences Info and content logging
        /// alike.
        /// </summary>
        public void Log(int level, string message, string logType)
        {

            if (level > _logLevel)
            {

                return;
            }

            // A message ending with CrLfText loses its last two characters before it is raised.
            if (message.EndsWith(CrLfText, StringComparison.Ordinal))
            {

                message = message.Substring(0, message.Length - 2);
            }

            RaiseLog(level, message, logType);
        }

        private string GetImportActionName(int action)
        {

            switch (action)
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
        /// Maps the PBES names accepted by the PFX settings to OIDs. Anything else, including an
        /// OID, is returned unchanged, so the AES-256 default OID passes straight through.
        /// </summary>
        private string ResolveAlgorithmOid(string algorithm)
        {

            switch (algorithm)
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

                    return algorithm;
            }
        }

        /// <summary>
        /// Resolves the name first, so both names and OIDs are recognised. For example,
        /// "PBES1-RC4-40" resolves to 1.2.840.113549.1.12.1.2 and gives true, while
        /// "PBES2-AES-128-CBC" gives false.
        /// </summary>
        private bool IsPbes1Algorithm(string algorithm)
        {

            string oid = ResolveAlgorithmOid(algorithm);

            if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2") || oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4") || oid.Equals("1.2.840.113549.1.12.1.5") || oid.Equals("1.2.840.113549.1.12.1.6"))
            {

                return true;
            }

            return false;
        }

        /// <summary>
        /// Changes only the first entry whose OID matches. A null or empty value removes that
        /// entry, and any other value replaces its payload. With no match, a new record is added
        /// with false as its third argument, even when value is null.
        /// </summary>
        private void SetCustomExtension(string oid, byte[] value)
        {

            for (int i = 0; i < _customExtensions.ItemCount(); i++)
            {

                PayloadRecord extension = (PayloadRecord)(_customExtensions.GetAt(i));

                if (oid.Equals(extension.GetLabel()))
                {

                    if (value == null || value.Length == 0)
                    {

                        _customExtensions.RemoveItemAt(i);

                        // Done
                        return;
                    }

                    (((PayloadRecord)_customExtensions.ItemAt(i))).SetPayload(value);

                    // Done
                    return;
                }
            }

            _customExtensions.Add(new PayloadRecord(oid, value, false));
        }

        /// <summary>
        /// Returns the payload of the first entry with a matching OID, or null when there is none.
        /// </summary>
        private byte[] GetCustomExtension(string oid)
        {

            for (int i = 0; i < _customExtensions.ItemCount(); i++)
            {

                PayloadRecord extension = (PayloadRecord)(_customExtensions.ItemAt(i));

                if (oid.Equals(extension.GetLabel()))
                {

                    return extension.GetPayload();
                }
            }

            // Not found
            return null;
        }

        private class StoreCursor
        {

            public CertificateStoreBase Store;
            public long Ticks;
        }
    }
}
