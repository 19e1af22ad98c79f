/*
 * Wraps one certificate together with the store it was read from, and exposes the certificate's
 * names, validity, extensions, chain, export forms and key fingerprints. The main constructor runs
 * ApplyConfig first and Load second. Load copies its inputs into fields and builds a backend in
 * CreateStore, chosen from the store type, the platform and the config. It then selects the
 * certificate by thumbprint or by subject, and it can also keep a second CertificateStore parse of
 * the same bytes for export and chain building. The Set* methods offer a step-by-step way to load,
 * and they are locked once `loaded` is true. Extensions are read lazily and cached, and their
 * setters only work on a certificate built as new.
 */
using System;
using System.Text;
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
#pragma warning disable

    internal class Certificate2 : DocumentBase, IDescriptive, IDisposable
    {
        /// <summary>
        /// Six placeholders. The D2 slots pad to two digits (7 becomes "07"), the second slot is
        /// written unpadded, and the third is padded to four digits.
        /// </summary>
        public const string DateTimeFormat = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";

        /// <summary>
        /// GetKeyAlgorithmKind compares the certificate's key algorithm name against these four
        /// names and maps them to kinds 1 to 4 in this order.
        /// </summary>
        public const string RsaAlgorithmName = "RSA_RSA";

        public const string DsaAlgorithmName = "X957_DSA";

        public const string EcAlgorithmName = "IdEcPublicKey";

        public const string EdDsaAlgorithmName = "EdDSA";

        /// <summary>
        /// Of these three kinds, only StoreKindPem (1) is compared in the code shown, against
        /// dnFormat, and it selects the alternate subject and issuer strings.
        /// </summary>
        public const int StoreKindPfx = 0;

        public const int StoreKindPem = 1;

        public const int StoreKindOther = 2;

        /// <summary>
        /// These two values are compared against storeType. Store types 0 and 1 get a
        /// WindowsCertificateStore unless the platform API path is taken, and they skip the second
        /// CertificateStore parse in Load and SetSubject.
        /// </summary>
        public const int EncodingDer = 0;

        public const int EncodingPem = 1;

        /// <summary>
        /// One single-bit mask per bit of a byte, from 0x80 down to 0x01, paired by index with
        /// KeyUsageNames. For example, 0x80 pairs with "Digital Signature" and 0x04 with
        /// "Certificate Signing". The name array holds one more entry than this mask array.
        /// </summary>
        protected internal static int[] KeyUsageBitValues = new int[] { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };

        protected internal static string[] KeyUsageNames = new string[] { "Digital Signature", "Non-Repudiation", "Key Encipherment", "Data Encipherment", "Key Agreement", "Certificate Signing", "CRL Signing", "Encipher Only", "Decipher Only" };

        /// <summary>
        /// Holds the store kind code used by CreateStore. The codes handled there are 11 and 12, 0
        /// and 1, anything from 6 up, and 2 and 3; any other code reaching the last branch throws
        /// 271.
        /// </summary>
        private int storeType;

        /// <summary>
        /// Holds the selected certificate. Most getters test it for null and return an empty value,
        /// but some, such as GetSerialNumber, use it directly.
        /// </summary>
        private CertificateInfo certificate;

        /// <summary>
        /// Stays null until LoadExtensions copies the list from the certificate. SetExtensionValue
        /// and SetKeyUsageBits then edit this cached list in place.
        /// </summary>
        private ObjectList extensions;

        /// <summary>
        /// Holds the backend built by CreateStore, or by SetNativeHandle. Dispose compacts it,
        /// disposes it and clears it.
        /// </summary>
        private IPdfDocument store;

        /// <summary>
        /// Holds a second parse of the store bytes. Load and SetSubject fill it when
        /// initMyCertStore is set and the type is not DER or PEM, and ExportMessage fills it on
        /// demand. BuildChain only walks its certificates when it is present.
        /// </summary>
        private CertificateStore certificateStore;

        /// <summary>
        /// Only the parameterless constructor and SetNewCertificate make this true. Every
        /// extension, key usage and key name setter throws 202 while it is false.
        /// </summary>
        private bool isNew;

        /// <summary>
        /// Becomes true at the end of Load, SetSubject and the SetPrivateKey* methods. After that,
        /// every store-related setter throws 290.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Set from the DNFormat config line. The value 1 makes GetSubjectIdentifier and
        /// GetIssuerIdentifier return the alternate forms.
        /// </summary>
        private int dnFormat;

        /// <summary>
        /// Passed to Pkcs12KeyStore. When true, it also makes Load and SetSubject call
        /// RefreshPrivateKey on the second parse.
        /// </summary>
        private bool loadAnyPfxKey;

        /// <summary>
        /// Reports four property names through IDescriptive. These are names only, and nothing here
        /// reads their values.
        /// </summary>
        string[] IDescriptive.GetDescriptiveProps()
        {
            return new string[] { "StoreType", "Store", "StorePassword", "Subject" };
        }

        bool IDescriptive.GetShouldSerialize()
        {
            return true;
        }

        /// <summary>
        /// Compacts the store before disposing it. Setting the field to null makes a second call do
        /// nothing, and it also makes the store-based getters return empty values afterwards.
        /// </summary>
        public void Dispose()
        {
            if (store != null)
            {
                store.Compact();
                store.Dispose();
                store = null;
            }
        }

        /// <summary>
        /// Holds a copy of the data passed to Load, or the bytes from SetPrivateKey*. GetPemData
        /// also writes its cached result here when this is empty.
        /// </summary>
        private byte[] encodedData = ProtocolConstants.EmptyBytes;

        /// <summary>
        /// Holds whatever bytes were passed as the store argument, which is the same buffer
        /// LoadBytes parses. Before any load it holds the bytes of "MY".
        /// </summary>
        private byte[] storeName = StringUtil.ToBytes("MY");

        /// <summary>
        /// Load and SetStorePassword set this to the password. SetAlias can override it, and
        /// GetAlias maps null to "".
        /// </summary>
        private string alias = "";

        /// <summary>
        /// Keeps the subject exactly as Load received it. The constructor may already have
        /// rewritten a thumbprint request to "*" at that point.
        /// </summary>
        private string storedSubject = "";

        private string storePassword = "";

        private string subject = "";

        /// <summary>
        /// The value -1 means the kind has not been computed yet. GetKeyAlgorithmKind replaces it
        /// with the cached result once a store exists.
        /// </summary>
        private int keyAlgorithmKind = -1;

        /// <summary>
        /// Starts as the inverse of the platform API flag. Store-type detection for EC or EdDSA
        /// keys, or the UseInternalSecurityAPI config line, can set it later.
        /// </summary>
        private bool useInternalApi = !SecurityProviderBase.UsePlatformSecurityApi;

        /// <summary>
        /// From PersistPFXKey. CreateStore hands it to WindowsCertificate.SetPersistKeys.
        /// </summary>
        private bool persistPfxKey = true;

        /// <summary>
        /// When this is non-empty, Load selects the certificate with GetNode by this value and
        /// ignores the subject and data lookup.
        /// </summary>
        private string thumbprint = "";

        /// <summary>
        /// Holds the last config given to ApplyConfig. It is stored before the empty check, so an
        /// empty config also replaces it.
        /// </summary>
        private string configText = "";

        /// <summary>
        /// From InitMyCertStore. When false, Load and SetSubject leave certificateStore null until
        /// ExportMessage needs it.
        /// </summary>
        private bool initMyCertStore = true;

        /// <summary>
        /// Builds an empty certificate that may still be edited, because isNew is true. The store
        /// stays null until SetStorePassword or SetSubject creates it.
        /// </summary>
        public Certificate2()
        {
            this.isNew = true;
            this.certificate = new CertificateInfo();
        }

        /// <summary>
        /// Wraps an existing certificate without any store, so store-based getters such as
        /// GetPrivateKey return null or empty values.
        /// </summary>
        public Certificate2(CertificateInfo info)
        {
            this.certificate = info;
            this.isNew = false;
        }

        public Certificate2(int type, byte[] storeBytes, string password, string subjectName, byte[] data)
            : this(type, storeBytes, password, subjectName, data, "")
        {

        }

        /// <summary>
        /// Main path. It can detect the store type, then moves a thumbprint given as the subject
        /// into the config, applies the config, and finally loads. ApplyConfig must run before Load
        /// so that thumbprint and the API flags are set before CreateStore and the lookup use them.
        /// </summary>
        public Certificate2(int type, byte[] storeBytes, string password, string subjectName, byte[] data, string config)
            : this()
        {
            this.isNew = false;
            // Type 99 asks for detection: the parsed store's error code becomes the type. Any
            // exception is swallowed, so the type stays 99, which reaches CreateStore as a code of
            // 6 or more.
            if (type == 99)
            {
                try
                {
                    CertificateStore detector = new CertificateStore();
                    detector.LoadBytes(storeBytes, true, password);
                    type = detector.GetErrorCode();
                    if (detector.HasCertificate())
                    {
                        // EC and EdDSA keys force the internal API. UseInternalApi then returns
                        // true, and CreateStore skips the WindowsCertificate branch.
                        if (detector.GetActiveKey().IsEdDsa() || detector.GetActiveKey().IsEc())
                        {
                            this.useInternalApi = true;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            // Spaces are removed and the text is lowercased only for this test. For example,
            // "Thumbprint = 0A1B" tests as "thumbprint=0a1b" and matches. The original line is
            // then parsed by ApplyConfig as a Thumbprint setting, and the subject becomes "*".
            if (subjectName.Replace(" ", "").Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("thumbprint=", System.StringComparison.Ordinal))
            {
                config = subjectName + "\n" + config;
                subjectName = "*";
            }

            // Uses reload false because Load runs right after with the constructor's own
            // arguments.
            this.ApplyConfig(config, false);
            this.Load(type, storeBytes, password, subjectName, data);
        }

        public Certificate2(int type, byte[] storeBytes, string password, string subjectName)
            : this(type, storeBytes, password, subjectName, ProtocolConstants.EmptyBytes)
        {

        }

        public Certificate2(int type, byte[] storeBytes, string password, string subjectName, string config)
            : this(type, storeBytes, password, subjectName, ProtocolConstants.EmptyBytes, config)
        {
        }

        public Certificate2(int type, string storeText, string password, string subjectName)
            : this(type, StringUtil.EncodeString(storeText), password, subjectName, ProtocolConstants.EmptyBytes)
        {

        }

        public Certificate2(int type, string storeText, string password, string subjectName, string config)
            : this(type, StringUtil.EncodeString(storeText), password, subjectName, ProtocolConstants.EmptyBytes, config)
        {
        }

        public Certificate2(int type, string storeText, string password, byte[] data)
            : this(type, StringUtil.EncodeString(storeText), password, "", data)
        {

        }

        public Certificate2(int type, byte[] storeBytes, string password, byte[] data)
            : this(type, storeBytes, password, "", data)
        {

        }

        /// <summary>
        /// Raw bytes are loaded with type 9 and subject "*". As a code of 6 or more, this gives a
        /// CertificateStoreBase when the platform API path is not taken.
        /// </summary>
        public Certificate2(byte[] data)
            : this(9, data, "", "*", ProtocolConstants.EmptyBytes)
        {

        }

        /// <summary>
        /// Text is encoded to bytes and loaded with type 8 and subject "*". The store is chosen by
        /// the same rules as for type 9.
        /// </summary>
        public Certificate2(string data)
            : this(8, StringUtil.EncodeString(data), "", "*", ProtocolConstants.EmptyBytes)
        {

        }

        /// <summary>
        /// Reads one setting per line. Lines may end in CRLF, because the trailing "\r" is removed
        /// before parsing. Settings are applied in order, so a later line for the same name
        /// overrides an earlier one. With reload set, Load runs again with the stored type, store
        /// bytes, password, subject and data.
        /// </summary>
        private void ApplyConfig(string config, bool reload)
        {
            this.configText = config;
            if (StringUtil.IsNullOrEmpty(config))
            {
                return;
            }

            foreach (string entry in StringUtil.Split(config, "\n", true, false))
            {
                string line = entry;
                if (line.EndsWith("\r", System.StringComparison.Ordinal))
                {
                    line = StringUtil.Substring(line, 0, line.Length - 1);
                }

                ConfigLine setting = new ConfigLine(line);
                if (setting.HasName("PersistPFXKey"))
                {
                    this.persistPfxKey = setting.GetBoolValue();
                }
                else if (setting.HasName("UseInternalSecurityAPI"))
                {
                    this.useInternalApi = setting.GetBoolValue();
                }
                else if (setting.HasName("DNFormat"))
                {
                    this.dnFormat = setting.GetIntValue();
                }
                else if (setting.HasName("InitMyCertStore"))
                {
                    this.initMyCertStore = setting.GetBoolValue();
                }
                else if (setting.HasName("Thumbprint"))
                {
                    this.thumbprint = setting.GetRawValue();
                }
                else if (setting.HasName("LoadAnyPFXKey"))
                {
                    this.loadAnyPfxKey = setting.GetBoolValue();
                }
                else
                {
                    // An unknown name stops the loop with error 202. Settings from the earlier
                    // lines stay applied, and configText already holds the full text.
                    throw new PdfException(202, "Unknown config property name \"" + setting.GetName() + "\".");
                }
            }

            // Runs only after every line has parsed. An empty config returns earlier and never
            // reloads.
            if (reload)
            {
                this.Load(this.storeType, this.storeName, this.storePassword, this.subject, this.encodedData);
            }
        }

        /// <summary>
        /// Records the inputs, builds the backend, selects the certificate and, for most types,
        /// parses the store a second time. It ends by setting loaded, which locks all store
        /// setters.
        /// </summary>
        private void Load(int type, byte[] storeBytes, string password, string subjectName, byte[] data)
        {
            this.storeType = type;
            // Copies the byte arrays so that later changes by the caller to their buffers do not
            // change the stored state.
            this.storeName = StringUtil.CopyBytes(storeBytes);
            this.storePassword = password;
            this.subject = subjectName;
            this.encodedData = StringUtil.CopyBytes(data);
            // The alias starts out equal to the password. SetAlias can change it afterwards.
            this.alias = password;
            this.CreateStore();
            if (this.thumbprint != null && this.thumbprint.Length > 0)
            {
                // A configured thumbprint takes priority over the subject and data when selecting
                // the certificate.
                this.certificate = this.store.GetNode(this.thumbprint);
            }
            else
            {
                this.certificate = this.store.GetNodeWithData(subjectName, data);
            }

            // Off Windows, a DER or PEM store whose selected certificate reports an empty key
            // algorithm counts as not found and throws 272.
            if (SecurityProviderBase.IsWindows() == false)
            {
                if (type == EncodingDer || type == EncodingPem)
                {
                    if (StringUtil.IsNullOrEmpty(this.certificate.GetKeyAlgorithm()))
                    {
                        throw new PdfException(272, "Cannot find specified certificate.");
                    }
                }
            }

            // The second parse keeps its own selection by subject. ExportMessage and BuildChain
            // use this parse instead of the backend.
            if (this.initMyCertStore && type != EncodingDer && type != EncodingPem)
            {
                this.certificateStore = new CertificateStore();
                this.certificateStore.LoadBytes(storeBytes, CertificateBuilder.IsStringTag(type), password);
                this.certificateStore.SelectBySubject(subjectName);
                if (this.loadAnyPfxKey)
                {
                    this.certificateStore.RefreshPrivateKey();
                }
            }

            this.storedSubject = subjectName;
            this.loaded = true;
        }

        /// <summary>
        /// The order of checks decides the backend. Types 11 and 12 always get Pkcs7Importer. Next,
        /// Windows with the platform API gets WindowsCertificate for any other type. Only after
        /// that do 0 and 1, then 6 and above, then 2 and 3 get their own stores. For example, type
        /// 3 on Windows with the platform API becomes a WindowsCertificate, not a Pkcs12KeyStore.
        /// Off that path, type 4 throws 271. Every branch ends with WriteSection on the chosen
        /// store.
        /// </summary>
        private void CreateStore()
        {
            if (this.storeType == 11 || this.storeType == 12)
            {
                this.store = new Pkcs7Importer();
            }
            else if (this.UseInternalApi() == false && SecurityProviderBase.IsWindows())
            {
                this.store = new WindowsCertificate();
                ((WindowsCertificate)this.store).SetPersistKeys(this.persistPfxKey);
                if (SecurityProviderBase.UseFipsCompliantApi && (this.storeType == 3 || this.storeType == 2))
                {
                    // With the FIPS flag, a separate Pkcs12KeyStore receives the same section
                    // first. That instance is not kept, and the field still holds the
                    // WindowsCertificate.
                    new Pkcs12KeyStore(this.loadAnyPfxKey).WriteSection(this.storeType, this.storeName, this.storePassword);
                }
            }
            else if (this.storeType == EncodingDer || this.storeType == EncodingPem)
            {
                this.store = new WindowsCertificateStore();
            }
            else if (this.storeType >= 6)
            {
                this.store = new CertificateStoreBase();
            }
            else if (this.storeType == 3 || this.storeType == 2)
            {
                this.store = new Pkcs12KeyStore(this.loadAnyPfxKey);
            }
            else
            {
                throw new PdfException(271, "Store type not supported.");
            }

            this.store.WriteSection(this.storeType, this.storeName, this.storePassword);
        }

        /// <summary>
        /// Replaces the selected certificate by a named lookup in the backend, so a store must
        /// already exist.
        /// </summary>
        public void LoadFromStore(string name, string value)
        {
            this.certificate = this.store.GetNamed(name, value);
        }

        public string GetConfigText()
        {
            return this.configText;
        }

        public CertificateInfo GetCertificate()
        {
            return this.certificate;
        }

        /// <summary>
        /// Removes the selected certificate from the backend by its identifier. It does nothing
        /// when no certificate is selected.
        /// </summary>
        public void DeleteFromStore()
        {
            if (this.certificate != null)
            {
                this.store.RemoveNode(this.certificate.GetIdentifier());
            }
        }

        public IPdfDocument GetStore()
        {
            return this.store;
        }

        /// <summary>
        /// Returns a fresh empty table when there is no store, so callers such as ExportBlob always
        /// get a table.
        /// </summary>
        public System.Collections.Hashtable GetStoreProperties()
        {
            if (this.store != null)
            {
                return this.store.GetTable();
            }

            return new System.Collections.Hashtable();
        }

        public bool IsNewCertificate()
        {
            return this.isNew;
        }

        public void SetNewCertificate(bool value)
        {
            this.isNew = value;
        }

        /// <summary>
        /// Returns the field itself rather than a copy, so changes made to the returned array
        /// change this object's store bytes.
        /// </summary>
        public byte[] GetStoreNameBytes()
        {
            return this.storeName;
        }

        public string GetStorePassword()
        {
            return this.storePassword;
        }

        public int GetStoreType()
        {
            return this.storeType;
        }

        /// <summary>
        /// Returns the certificate's subject info, not the requested subject field. It calls the
        /// certificate directly, so a null certificate raises an exception.
        /// </summary>
        public string GetSubject()
        {
            return this.GetSubjectInfo();
        }

        /// <summary>
        /// Like every store setter here, this throws 290 once loaded is true. To have any effect,
        /// it must run before CreateStore is triggered.
        /// </summary>
        public void SetStoreType(int type)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.storeType = type;
        }

        public void SetStoreNameBytes(byte[] value)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.storeName = StringUtil.CopyBytes(value);
        }

        public void SetStoreNameRange(byte[] buffer, int offset, int length)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.storeName = StringUtil.CopyRange(buffer, offset, length);
        }

        /// <summary>
        /// After the parameterless constructor, storeType is still 0. Calling this without
        /// SetStoreType therefore builds the store for type 0, the EncodingDer value.
        /// </summary>
        public void SetStorePassword(string password)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.storePassword = password;
            this.alias = password;
            // Setting the password rebuilds the store at once, so it must follow SetStoreType and the
            // store name bytes if those are used.
            this.CreateStore();
        }

        /// <summary>
        /// Selects the certificate by subject and the current encodedData, which is empty unless
        /// set earlier, and ignores any thumbprint. It then repeats Load's second parse and sets
        /// loaded.
        /// </summary>
        public void SetSubject(string subjectName)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.subject = subjectName;
            // The store is created lazily here, so SetSubject also works when no store name
            // was set before.
            if (this.store == null)
            {
                this.CreateStore();
            }

            this.certificate = this.store.GetNodeWithData(subjectName, this.encodedData);
            if (this.initMyCertStore && this.storeType != EncodingDer && this.storeType != EncodingPem)
            {
                this.certificateStore = new CertificateStore();
                this.certificateStore.LoadBytes(this.storeName, CertificateBuilder.IsStringTag(this.storeType), this.storePassword);
                this.certificateStore.SelectBySubject(subjectName);
                if (this.loadAnyPfxKey)
                {
                    this.certificateStore.RefreshPrivateKey();
                }
            }

            this.loaded = true;
        }

        /// <summary>
        /// Looks the certificate up again by the stored subject, this time with the new bytes, and
        /// then locks further setters.
        /// </summary>
        public void SetPrivateKeyBytes(byte[] data)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            // This method needs a store that already exists, so SetStorePassword or SetSubject
            // must run first. Otherwise it throws error 271.
            if (this.store == null)
            {
                throw new PdfException(271, "This field cannot be set if a certificate is not loaded yet.");
            }

            this.encodedData = StringUtil.CopyBytes(data);
            this.certificate = this.store.GetNodeWithData(this.subject, data);
            this.loaded = true;
        }

        /// <summary>
        /// Copies only length bytes starting at offset, and then looks the certificate up by the
        /// stored subject just as SetPrivateKeyBytes does.
        /// </summary>
        public void SetPrivateKeyRange(byte[] buffer, int offset, int length)
        {
            if (this.loaded)
            {
                throw new PdfException(290, "This field cannot be set if a certificate is already loaded.");
            }

            this.encodedData = StringUtil.CopyRange(buffer, offset, length);
            this.certificate = this.store.GetNodeWithData(this.subject, this.encodedData);
            this.loaded = true;
        }

        /// <summary>
        /// Applies the config and then reruns Load with the current fields. An empty config clears
        /// configText and returns without reloading.
        /// </summary>
        public void LoadConfig(string config)
        {
            this.ApplyConfig(config, true);
        }

        /// <summary>
        /// Returns the cached parse when there is one. Otherwise it rebuilds the parse from the
        /// bytes that a WindowsCertificate or WindowsCertificateStore backend exports with the
        /// store password, and selects by subject. Failures in either branch are swallowed. When no
        /// branch succeeds, the field is reset to null and 288 is thrown, so the next call tries
        /// again. A Pkcs12KeyStore backend with no earlier parse therefore always throws here.
        /// </summary>
        public CertificateStore ExportMessage()
        {
            if (this.certificateStore == null)
            {
                this.certificateStore = new CertificateStore();
                if (this.store is WindowsCertificate)
                {
                    WindowsCertificate windowsCertificate = (WindowsCertificate)this.store;
                    try
                    {
                        byte[] storeBytes = windowsCertificate.GetBytes(this.storePassword);
                        this.certificateStore.LoadBytes(storeBytes, false, this.storePassword);
                        this.certificateStore.SelectBySubject(this.subject);
                        return this.certificateStore;
                    }
                    catch (System.Exception)
                    {
                    }
                }

                if (this.store is WindowsCertificateStore)
                {
                    WindowsCertificateStore windowsStore = (WindowsCertificateStore)this.store;
                    try
                    {
                        byte[] storeBytes = windowsStore.GetBytes(this.storePassword);
                        this.certificateStore.LoadBytes(storeBytes, false, this.storePassword);
                        this.certificateStore.SelectBySubject(this.subject);
                        return this.certificateStore;
                    }
                    catch (System.Exception)
                    {
                    }
                }

                this.certificateStore = null;
                throw new PdfException(288, "Cannot export certificate.");
            }
            else
            {
                return this.certificateStore;
            }
        }

        /// <summary>
        /// A WindowsCertificate backend, or a missing second parse, defers to GetChain. Otherwise,
        /// every certificate in the parse is wrapped by the byte constructor, the caller's extras
        /// are appended, and CertificateBuilder picks the chain from these candidates. Any failure,
        /// including an extra that is not a Certificate2, is rethrown as 274 with the inner
        /// message.
        /// </summary>
        public Certificate2[] BuildChain(ObjectList extraCertificates)
        {
            if (this.store is WindowsCertificate)
            {
                return this.GetChain();
            }

            if (this.certificateStore == null)
            {
                return this.GetChain();
            }

            try
            {
                List<Certificate2> candidates = new List<Certificate2>();
                ObjectList chain = new ObjectList();
                ObjectList storeCertificates = this.certificateStore.GetAllCertificates();
                for (int i = 0; i < storeCertificates.Count; i++)
                {
                    candidates.Add(new Certificate2(((CertificateParser)storeCertificates[i]).GetData()));
                }

                if (extraCertificates != null && extraCertificates.Count > 0)
                {
                    for (int i = 0; i < extraCertificates.Count; i++)
                    {
                        candidates.Add((Certificate2)extraCertificates[i]);
                    }
                }

                CertificateBuilder.AppendChainCandidates(this, candidates, chain);
                return (Certificate2[])chain.ToArray(typeof(Certificate2));
            }
            catch (System.Exception ex)
            {
                throw new PdfException(274, "Unable to retrieve certificate chain: " + PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Returns null when there is no store. The lookup by the selected certificate's identifier
        /// runs inside the try block, so any exception there, including a null certificate, becomes
        /// error 274.
        /// </summary>
        public Certificate2[] GetChain()
        {
            if (this.store == null)
            {
                return null;
            }

            try
            {
                return this.store.GetElements(this.certificate.GetIdentifier());
            }
            catch (System.Exception ex)
            {
                throw new PdfException(274, "Unable to retrieve certificate chain: " + PdfException.GetMessage(ex));
            }
        }

        public void SetAlias(string value)
        {
            this.alias = value;
        }

        /// <summary>
        /// Never returns null. A null alias comes back as "".
        /// </summary>
        public string GetAlias()
        {
            if (this.alias == null)
            {
                return "";
            }

            return this.alias;
        }

        /// <summary>
        /// CertificateBuilder.DefaultFlags equal to 1 selects the XML form, which includes the
        /// private key when one exists. Any other value selects PEM.
        /// </summary>
        public byte[] GetRawData()
        {
            if (CertificateBuilder.DefaultFlags == 1)
            {
                return this.GetXmlData();
            }
            else
            {
                return this.GetPemData();
            }
        }

        /// <summary>
        /// Computes the result once and caches it in encodedData. Data already given to Load is
        /// returned unchanged. Otherwise the certificate's DER is kept raw for types 13 and 10, or
        /// wrapped as a PEM "CERTIFICATE" block for the others. An empty DER leaves the cache
        /// empty, so the next call tries again.
        /// </summary>
        public byte[] GetPemData()
        {
            if (this.encodedData == null || this.encodedData.Length == 0)
            {
                byte[] encoded = this.GetEncodedData();
                if (this.storeType == 13 || this.storeType == 10)
                {
                    this.encodedData = encoded;
                }
                else if (encoded.Length != 0)
                {
                    this.encodedData = StringUtil.PemEncode(encoded, "CERTIFICATE");
                }
            }

            return this.encodedData;
        }

        /// <summary>
        /// Adds each chain member's DER to an empty message in chain order. With no store, the
        /// chain is null and the message is encoded with no certificates.
        /// </summary>
        public byte[] GetPkcs7Data()
        {
            Certificate2[] chain = this.GetChain();
            ContentInfoDecoder message = Pkcs7Importer.CreateEmptyMessage();
            for (int i = 0; chain != null && i < chain.Length; i++)
            {
                byte[] encoded = chain[i].GetEncodedData();
                Pkcs7Importer.AddCertificate(message, encoded);
            }

            return message.GetEncodedBytes();
        }

        public byte[] GetXmlData()
        {
            return this.GetDataForm(true);
        }

        /// <summary>
        /// A null certificate gives empty bytes. A self-signed certificate, or one with an empty
        /// subject, is exported as KeyValue XML. The private form is tried first when requested,
        /// and the public form is used when that comes back empty. Other certificates are exported
        /// as an X509Data element holding base64 of the DER, so includePrivate has no effect there.
        /// </summary>
        public byte[] GetDataForm(bool includePrivate)
        {
            if (this.certificate == null)
            {
                return ProtocolConstants.EmptyBytes;
            }

            byte[] encoded = this.GetEncodedData();
            string xml = "";
            if (this.certificate.IsSelfSigned() || StringUtil.IsNullOrEmpty(this.GetSubjectIdentifier()))
            {
                if (includePrivate)
                {
                    xml = this.GetExportedXml();
                }

                if (StringUtil.IsNullOrEmpty(xml))
                {
                    xml = this.GetExportedXmlPublic();
                }
            }
            else
            {
                xml = "<X509Data><X509Certificate>";
                xml += StringUtil.BytesToString(StringUtil.Base64Encode(encoded, 0, encoded.Length, true, 72));
                xml += "</X509Certificate></X509Data>";
            }

            return StringUtil.ToBytes(xml);
        }

        /// <summary>
        /// Takes the PEM with or without private material, loads it into a KeyStoreEntry, attaches
        /// the store properties and returns the JWK text as bytes.
        /// </summary>
        public byte[] ExportBlob(bool includePrivate)
        {
            string pem = includePrivate ? this.GetExportedPem() : this.GetExportedCertPem();
            KeyStoreEntry entry = new KeyStoreEntry();
            CertificateBuilder.LoadPemKey(entry, pem);
            entry.Properties = this.GetStoreProperties();
            return StringUtil.GetBytes(CertificateBuilder.ExportJwk(entry, includePrivate));
        }

        public byte[] GetBlob()
        {
            return this.ExportBlob(true);
        }

        /// <summary>
        /// Returns empty bytes, never null, when no certificate is selected. Callers such as
        /// GetPemData and MatchesCertificate rely on this.
        /// </summary>
        public byte[] GetEncodedData()
        {
            if (this.certificate == null)
            {
                return ProtocolConstants.EmptyBytes;
            }

            return this.certificate.GetEncoded();
        }

        public string GetSubjectAltNames()
        {
            string names = "";
            byte[] value = this.GetExtensionValue("2.5.29.17");
            if (value != null && value.Length != 0)
            {
                GeneralNameSet nameSet = new GeneralNameSet();
                nameSet.DecodeComplete(value);
                for (int i = 0; i < nameSet.ChildCount(); i++)
                {
                    GeneralName2 name = (GeneralName2)nameSet.GetChild(i);
                    if (name.Value != null)
                    {
                        if (names.Length > 0)
                        {
                            names += ", ";
                        }

                        names += name.Value;
                    }
                }
            }

            return names;
        }

        public byte[] GetSubjectKeyIdentifier()
        {
            byte[] value = this.GetExtensionValue("2.5.29.14");
            if (value != null && value.Length != 0)
            {
                if (value.Length > 1)
                {
                    Asn1OctetString octets = new Asn1OctetString();
                    octets.DecodeComplete(value);
                    return octets.Content;
                }
                else
                {
                    throw new PdfException("Unrecognized subject key identifier");
                }
            }

            return value;
        }

        public string GetSubjectAltNameString()
        {
            byte[] value = this.GetExtensionValue("2.5.29.17");
            if (value != null && value.Length != 0)
            {
                return CertificateBuilder.FormatSubjectAltNames(value);
            }

            return "";
        }

        /// <summary>
        /// Parses the text into names and stores their encoding under subjectAltName.
        /// SetExtensionValue enforces isNew.
        /// </summary>
        public void SetSubjectAltNames(string names)
        {
            GeneralNameSet nameSet = CertificateBuilder.ParseSubjectAltNames(names);
            this.SetExtensionValue("2.5.29.17", nameSet.GetEncodedBytes());
        }

        /// <summary>
        /// Loads the extensions on first use and returns the value of the first extension whose OID
        /// string matches exactly. It returns empty bytes when there is no match or no certificate.
        /// With no certificate the cache stays null, so the load is tried again on every call.
        /// </summary>
        public byte[] GetExtensionValue(string oid)
        {
            byte[] value = ProtocolConstants.EmptyBytes;
            if (this.extensions == null)
            {
                this.LoadExtensions();
            }

            if (this.extensions != null)
            {
                for (int i = 0; i < this.extensions.Count; i++)
                {
                    X509Extension extension = (X509Extension)this.extensions[i];
                    if (oid.Equals(extension.GetOid()))
                    {
                        value = extension.GetValue();
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Throws 202 unless the certificate is new. The first extension with a matching OID gets
        /// the new value in place. Otherwise a new extension is appended with a copy of the value.
        /// With no certificate, the list is null and nothing is stored.
        /// </summary>
        public void SetExtensionValue(string oid, byte[] value)
        {
            if (this.isNew == false)
            {
                throw new PdfException(202, "This property may not be set when a certificate is loaded.");
            }

            if (this.extensions == null)
            {
                this.LoadExtensions();
            }

            if (this.extensions != null)
            {
                for (int i = 0; i < this.extensions.Count; i++)
                {
                    X509Extension extension = (X509Extension)this.extensions[i];
                    if (oid.Equals(extension.GetOid()))
                    {
                        extension.SetValue(value);
                        return;
                    }
                }

                this.extensions.Add(new X509Extension(oid, StringUtil.CopyBytes(value), false));
            }
        }

        /// <summary>
        /// Fills the cache only once and only from a selected certificate. It returns null when
        /// there is none.
        /// </summary>
        public ObjectList LoadExtensions()
        {
            if (this.extensions == null && this.certificate != null)
            {
                this.extensions = this.certificate.GetExtensions();
            }

            return this.extensions;
        }

        public BasicConstraints GetBasicConstraints()
        {
            byte[] value = this.GetExtensionValue("2.5.29.19");
            BasicConstraints constraints = new BasicConstraints();
            if (value != null && value.Length != 0)
            {
                constraints.Read(new Asn1Reader(value));
            }

            return constraints;
        }

        public ObjectList GetCrlDistributionPoints()
        {
            ObjectList points = new ObjectList();
            byte[] value = this.GetExtensionValue("2.5.29.31");
            if (value.Length == 0)
            {
                return points;
            }

            DerStream sequence = new DerStream(value);
            sequence.ParseAll();
            for (int i = 0; i < sequence.GetChildCount(); i++)
            {
                DerStream distributionPoint = sequence.GetChild(i);
                for (int j = 0; j < distributionPoint.GetChildCount(); j++)
                {
                    DerStream field = distributionPoint.GetChild(j);
                    if (field.GetTag() == 0xa0)
                    {
                        DerStream pointName = field.GetChild(0);
                        if (pointName.GetTag() == 0xa0)
                        {
                            DerStream fullName = pointName;
                            for (int k = 0; k < fullName.GetChildCount(); k++)
                            {
                                points.Add(StringUtil.BytesToString(fullName.GetChild(k).ReadBytesAt(0)));
                            }
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// 1.3.6.1.5.5.7.1.1 is authorityInfoAccess. The result is a flat list alternating method
        /// OID string and GeneralName2, such as [oid0, loc0, oid1, loc1], so callers step through
        /// it by two.
        /// </summary>
        public ObjectList GetAuthorityInfoAccess()
        {
            ObjectList entries = new ObjectList();
            byte[] value = this.GetExtensionValue("1.3.6.1.5.5.7.1.1");
            if (value != null && value.Length != 0)
            {
                DerStream sequence = new DerStream(value);
                sequence.ParseAll();
                for (int i = 0; i < sequence.GetChildCount(); i++)
                {
                    DerStream accessDescription = sequence.GetChild(i);
                    string method = accessDescription.GetChild(0).ReadOidString();
                    GeneralName2 location = new GeneralName2();
                    location.DecodeComplete(accessDescription.GetChild(1).Data);
                    entries.Add(method);
                    entries.Add(location);
                }
            }

            return entries;
        }

        /// <summary>
        /// 1.3.6.1.5.5.7.48.1.5 is id-pkix-ocsp-nocheck. Only the presence of the extension is
        /// tested, and its content is not read.
        /// </summary>
        public bool HasOcspNoCheck()
        {
            byte[] value = this.GetExtensionValue("1.3.6.1.5.5.7.48.1.5");
            return value != null && value.Length != 0;
        }

        public List<string> GetCrlUrls()
        {
            ObjectList points = this.GetCrlDistributionPoints();
            List<string> urls = new List<string>();
            for (int i = 0; i < points.Count; i++)
            {
                string point = ((string)points[i]).Trim();
                if (point.StartsWith("http://", System.StringComparison.Ordinal) || point.StartsWith("https://", System.StringComparison.Ordinal))
                {
                    urls.Add(point);
                }
            }

            return urls;
        }

        /// <summary>
        /// 1.3.6.1.5.5.7.48.1 is id-ad-ocsp. It returns the first such entry with an http or https
        /// location, or "" when there is none.
        /// </summary>
        public string GetOcspUrl()
        {
            ObjectList entries = this.GetAuthorityInfoAccess();
            for (int i = 0; i < entries.Count; i += 2)
            {
                string method = (string)entries[i];
                GeneralName2 location = (GeneralName2)entries[i + 1];
                if (method.Equals("1.3.6.1.5.5.7.48.1"))
                {
                    if (location.Value.StartsWith("http://", System.StringComparison.Ordinal) || location.Value.StartsWith("https://", System.StringComparison.Ordinal))
                    {
                        return location.Value;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Same search as GetOcspUrl, but for 1.3.6.1.5.5.7.48.2, id-ad-caIssuers.
        /// </summary>
        public string GetCaIssuersUrl()
        {
            ObjectList entries = this.GetAuthorityInfoAccess();
            for (int i = 0; i < entries.Count; i += 2)
            {
                string method = (string)entries[i];
                GeneralName2 location = (GeneralName2)entries[i + 1];
                if (method.Equals("1.3.6.1.5.5.7.48.2"))
                {
                    if (location.Value.StartsWith("http://", System.StringComparison.Ordinal) || location.Value.StartsWith("https://", System.StringComparison.Ordinal))
                    {
                        return location.Value;
                    }
                }
            }

            return "";
        }

        public string GetExtendedKeyUsage()
        {
            return CertificateBuilder.FormatNameList(this.GetExtensionValue("2.5.29.37"));
        }

        public void SetExtendedKeyUsage(string usages)
        {
            if (this.isNew == false)
            {
                throw new PdfException(202, "This property may not be set when a certificate is loaded.");
            }

            this.SetExtensionValue("2.5.29.37", CertificateBuilder.ParseNameList(usages));
        }

        public string GetCommonName()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetCommonName();
        }

        public string GetValidFrom()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetValidFrom();
        }

        public string GetValidTo()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetValidTo();
        }

        public int CheckValidityNow()
        {
            return this.CheckValidityAt("");
        }

        /// <summary>
        /// The default moment comes from Asn1Time.FormatWith with a day-month-year pattern and is
        /// parsed back by ParseDate. A non-empty date replaces it. The result is -1 before
        /// validFrom, 1 after validTo and 0 otherwise, so a moment exactly equal to validTo still
        /// gives 0.
        /// </summary>
        public int CheckValidityAt(string date)
        {
            System.DateTime moment = Asn1Time.ParseDate(Asn1Time.FormatWith("dd-MMM-yyyy HH:mm:ss"));
            if (!StringUtil.IsNullOrEmpty(date))
            {
                moment = Asn1Time.ParseDate(date);
            }

            System.DateTime validFrom = Asn1Time.ParseDate(this.GetValidFrom());
            System.DateTime validTo = Asn1Time.ParseDate(this.GetValidTo());
            if (moment.CompareTo(validFrom) < 0)
            {
                return -1;
            }

            if (moment.CompareTo(validTo) > 0)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Without a certificate, this returns the requested subject. With DNFormat 1 it returns
        /// the certificate's alternate subject form.
        /// </summary>
        public string GetSubjectIdentifier()
        {
            if (this.certificate == null)
            {
                return this.subject;
            }

            if (this.dnFormat == StoreKindPem)
            {
                return this.certificate.GetSubjectAlt();
            }
            else
            {
                return this.certificate.GetSubject();
            }
        }

        public string GetStoredSubject()
        {
            return this.storedSubject;
        }

        /// <summary>
        /// Mirrors GetSubjectIdentifier for the issuer, but returns "" without a certificate.
        /// </summary>
        public string GetIssuerIdentifier()
        {
            if (this.certificate == null)
            {
                return "";
            }

            if (this.dnFormat == StoreKindPem)
            {
                return this.certificate.GetIssuerAlt();
            }
            else
            {
                return this.certificate.GetIssuer();
            }
        }

        /// <summary>
        /// Reads the certificate's alternate issuer string. It splits that string at commas outside
        /// double quotes, reverses the parts, renames S= to ST= and E= to emailAddress=, and joins
        /// them with ",". For example, CN=X, O="A, B", S=Z gives ST=Z,O="A, B",CN=X. A name with no
        /// comma comes back unchanged, without renaming.
        /// </summary>
        public string FormatSubjectName()
        {
            string name = this.certificate.GetIssuerAlt();
            if (StringUtil.IsNullOrEmpty(name) || !name.Contains(","))
            {
                return name;
            }

            // Tracks whether the scan is inside double quotes, so commas inside quoted values stay
            // part of the value. The quote characters themselves are kept.
            bool inQuotes = false;
            System.Text.StringBuilder part = new System.Text.StringBuilder();
            ObjectList parts = new ObjectList();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        inQuotes = false;
                        part.Append(ch);
                    }
                    else
                    {
                        part.Append(ch);
                    }
                }
                else
                {
                    if (ch == '"')
                    {
                        inQuotes = true;
                        part.Append(ch);
                    }
                    else if (ch == ',')
                    {
                        // Consecutive commas produce no empty part, because a part is only added
                        // when it has characters.
                        if (part.Length > 0)
                        {
                            parts.Add(part.ToString());
                            part = new System.Text.StringBuilder();
                        }
                    }
                    else
                    {
                        part.Append(ch);
                    }
                }
            }

            if (part.Length > 0)
            {
                parts.Add(part.ToString());
            }

            System.Text.StringBuilder result = new System.Text.StringBuilder();
            // Walks the parts from last to first. A comma follows every kept part except the one
            // at index 0.
            for (int index = parts.Count - 1; index >= 0; index--)
            {
                string component = parts[index].ToString().Trim();
                if (!StringUtil.IsNullOrEmpty(component))
                {
                    if (component.StartsWith("S=", System.StringComparison.Ordinal))
                    {
                        component = "ST=" + StringUtil.SubstringFrom(component, 2);
                    }
                    else if (component.StartsWith("E=", System.StringComparison.Ordinal))
                    {
                        component = "emailAddress=" + StringUtil.SubstringFrom(component, 2);
                    }

                    result.Append(component);
                    if (index > 0)
                    {
                        result.Append(",");
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns "" off Windows or without a store. Otherwise it asks the backend for the value
        /// under the certificate's identifier.
        /// </summary>
        public string GetPrivateKeyContainer()
        {
            if (!SecurityProviderBase.IsWindows() || this.store == null)
            {
                return "";
            }

            return this.store.GetValue(this.certificate.GetIdentifier());
        }

        /// <summary>
        /// Reports false without a store. Otherwise it asks the backend whether an entry exists for
        /// the certificate's identifier.
        /// </summary>
        public bool HasPrivateKey()
        {
            if (this.store == null)
            {
                return false;
            }

            return this.store.Exists(this.certificate.GetIdentifier());
        }

        /// <summary>
        /// DefaultFlags equal to 1 selects XML, and any other value selects PEM. This one exports
        /// the private form, while GetBlobText below returns the public counterpart.
        /// </summary>
        public string GetExportText()
        {
            if (CertificateBuilder.DefaultFlags == 1)
            {
                return this.GetExportedXml();
            }
            else
            {
                return this.GetExportedPem();
            }
        }

        public string GetBlobText()
        {
            if (CertificateBuilder.DefaultFlags == 1)
            {
                return this.GetExportedXmlPublic();
            }
            else
            {
                return this.GetExportedCertPem();
            }
        }

        /// <summary>
        /// Returns "" without a store, and also when the backend lookup throws any exception.
        /// </summary>
        public string GetExportedPem()
        {
            if (this.store == null)
            {
                return "";
            }

            try
            {
                return this.store.GetName(this.certificate.GetIdentifier());
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Looks up by requested subject and data rather than by identifier. Unlike GetExportedPem,
        /// it does not catch failures.
        /// </summary>
        public string GetExportedCertPem()
        {
            if (this.store == null)
            {
                return "";
            }

            return this.store.GetText(this.subject, this.encodedData);
        }

        /// <summary>
        /// Gives private XML only when a store exists and HasPrivateKey is true. Otherwise it gives
        /// "", and GetDataForm then falls back to the public form.
        /// </summary>
        public string GetExportedXml()
        {
            if (this.store == null || !this.HasPrivateKey())
            {
                return "";
            }

            return CertificateBuilder.ExportKeyValueXml(this, true);
        }

        public string GetExportedXmlPublic()
        {
            if (this.store == null)
            {
                return "";
            }

            return CertificateBuilder.ExportKeyValueXml(this, false);
        }

        /// <summary>
        /// Returns 0 without a store, and that result is not cached. Otherwise the backend's count
        /// is asked first, and any value other than -1 is used as is. If it is -1, the key
        /// algorithm name is mapped instead: "" gives 0, the RSA name 1, the DSA name 2, the EC
        /// name 3, the EdDSA name 4, and any other name 255. The result is then cached.
        /// </summary>
        public int GetKeyAlgorithmKind()
        {
            if (this.store == null)
            {
                return 0;
            }

            if (this.keyAlgorithmKind == -1)
            {
                this.keyAlgorithmKind = this.store.GetCount();
                if (this.keyAlgorithmKind == -1)
                {
                    string algorithm = this.GetKeyAlgorithmName();
                    if (algorithm == null || algorithm.Length == 0)
                    {
                        this.keyAlgorithmKind = 0;
                    }
                    else if (algorithm.Equals(RsaAlgorithmName))
                    {
                        this.keyAlgorithmKind = 1;
                    }
                    else if (algorithm.Equals(DsaAlgorithmName))
                    {
                        this.keyAlgorithmKind = 2;
                    }
                    else if (algorithm.Equals(EcAlgorithmName))
                    {
                        this.keyAlgorithmKind = 3;
                    }
                    else if (algorithm.Equals(EdDsaAlgorithmName))
                    {
                        this.keyAlgorithmKind = 4;
                    }
                    else
                    {
                        this.keyAlgorithmKind = 255;
                    }
                }
            }

            return this.keyAlgorithmKind;
        }

        public string GetKeyAlgorithmName()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetKeyAlgorithm();
        }

        /// <summary>
        /// Throws 202 unless the certificate is new, and does nothing when no certificate is
        /// selected.
        /// </summary>
        public void SetPrivateKeyName(string name)
        {
            if (this.isNew == false)
            {
                throw new PdfException(202, "This property may not be set when a certificate is loaded.");
            }

            if (this.certificate != null)
            {
                this.certificate.SetKeyName(name);
            }
        }

        public int GetVersion()
        {
            if (this.certificate == null)
            {
                return 0;
            }

            return this.certificate.GetVersion();
        }

        public string GetSignatureAlgorithmName()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetSignatureAlgorithm();
        }

        public string GetPublicKeyHash()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetPublicKeyHash();
        }

        /// <summary>
        /// These three getters call the certificate without a null check. GetThumbprintSha256
        /// returns CertificateInfo.GetIssuerInfo.
        /// </summary>
        public string GetSerialNumber()
        {
            return this.certificate.GetSerialNumber();
        }

        public string GetSubjectInfo()
        {
            return this.certificate.GetSubjectInfo();
        }

        public string GetThumbprintSha256()
        {
            return this.certificate.GetIssuerInfo();
        }

        /// <summary>
        /// Converts the key usage bits to names through CertificateBuilder. SetKeyUsageText does
        /// the reverse, and then SetKeyUsageBits applies the result.
        /// </summary>
        public string GetKeyUsageText()
        {
            return CertificateBuilder.FlagsToPurposeNames(this.GetKeyUsageBits());
        }

        public void SetKeyUsageText(string usages)
        {
            if (this.isNew == false)
            {
                throw new PdfException(202, "This property may not be set when a certificate is loaded.");
            }

            this.SetKeyUsageBits(CertificateBuilder.PurposeNamesToFlags(usages));
        }

        public int GetKeyUsageBits()
        {
            byte[] value = this.GetExtensionValue("2.5.29.15");
            if (value == null || value.Length == 0)
            {
                return 0;
            }

            Asn1BitString bits = new Asn1BitString();
            bits.DecodeComplete(value);
            return StringUtil.BytesToInt(bits.Content, 0, bits.Content.Length) & 0xff;
        }

        /// <summary>
        /// Throws 202 unless the certificate is new. A positive value is written as a two-byte bit
        /// string under keyUsage. Zero or a negative value removes the first keyUsage extension,
        /// and does nothing if there is none.
        /// </summary>
        public void SetKeyUsageBits(int flags)
        {
            if (this.isNew == false)
            {
                throw new PdfException(202, "This property may not be set when a certificate is loaded.");
            }

            if (flags > 0)
            {
                Asn1BitString bits = new Asn1BitString();
                bits.Content = StringUtil.IntToBytes(flags, 2);
                this.SetExtensionValue("2.5.29.15", bits.GetEncodedBytes());
                return;
            }

            if (this.extensions == null)
            {
                this.LoadExtensions();
            }

            if (this.extensions != null)
            {
                for (int i = 0; i < this.extensions.Count; i++)
                {
                    X509Extension extension = (X509Extension)this.extensions[i];
                    if ("2.5.29.15".Equals(extension.GetOid()))
                    {
                        this.extensions.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        public string GetFriendlyName()
        {
            if (this.certificate == null)
            {
                return "";
            }

            return this.certificate.GetFriendlyName();
        }

        /// <summary>
        /// Asks the backend for the key under the certificate's identifier. It returns null without
        /// a store.
        /// </summary>
        public AsymmetricKey GetPrivateKey()
        {
            if (this.store == null)
            {
                return null;
            }

            return this.store.GetLeaf(this.certificate.GetIdentifier());
        }

        /// <summary>
        /// Unlike GetPrivateKey, this looks up by the requested subject and data.
        /// ComputeFingerprint uses it as the source of the key material.
        /// </summary>
        public IPublicKeyInfo GetPrivateKeyObject()
        {
            if (this.store == null)
            {
                return null;
            }

            return this.store.GetDatum(this.subject, this.encodedData);
        }

        /// <summary>
        /// The key must be an IDocumentNode, otherwise error 0 is thrown. Because `is` is false for
        /// null, a missing key also throws.
        /// </summary>
        private IDocumentNode GetRsaKey()
        {
            AsymmetricKey key = this.GetPrivateKey();
            if (!(key is IDocumentNode))
            {
                throw new PdfException(0, "Private key found with algorithm other than RSA.");
            }

            return (IDocumentNode)key;
        }

        /// <summary>
        /// Modulus and exponent come from the key's GetNode and GetRoot values, each returned as a
        /// byte array.
        /// </summary>
        public byte[] GetRsaModulus()
        {
            return this.GetRsaKey().GetNode().ToByteArray();
        }

        public byte[] GetRsaExponent()
        {
            return this.GetRsaKey().GetRoot().ToByteArray();
        }

        /// <summary>
        /// Returns IntPtr.Zero without a store.
        /// </summary>
        public IntPtr GetNativeHandle()
        {
            if (this.store == null)
            {
                return IntPtr.Zero;
            }

            return this.store.GetHandle();
        }

        /// <summary>
        /// Has no effect off Windows. On Windows it creates a WindowsCertificate only when no store
        /// exists, and otherwise hands the handle to whatever backend is already present.
        /// </summary>
        public void SetNativeHandle(IntPtr handle)
        {
            if (SecurityProviderBase.IsWindows())
            {
                if (this.store == null)
                {
                    this.store = new WindowsCertificate();
                }

                this.store.SetHandle(handle);
            }
        }

        public string GetMd5Fingerprint()
        {
            return this.ComputeFingerprint("MD5");
        }

        public string GetSha1Fingerprint()
        {
            return this.ComputeFingerprint("SHA1");
        }

        public string GetSha256Fingerprint()
        {
            return this.ComputeFingerprint("SHA256");
        }

        /// <summary>
        /// Builds an SSH-style public key blob: a type name string followed by the key fields as
        /// blobs. The blob is hashed, and the resulting characters are joined in pairs with colons.
        /// If GetPrivateKeyObject returns nothing, the certificate's PEM is parsed into a new
        /// Certificate2 and its key object is used. No key, an unhandled kind, or a PdfException
        /// gives "".
        /// </summary>
        public string ComputeFingerprint(string algorithm)
        {
            string fingerprint = "";
            try
            {
                TlsBuffer buffer = new TlsBuffer();
                IPublicKeyInfo key = this.GetPrivateKeyObject();
                if (key == null && this.GetExportedCertPem().Length > 0)
                {
                    Certificate2 pemCertificate = new Certificate2(StringUtil.GetBytes(this.GetExportedCertPem()));
                    key = pemCertificate.GetPrivateKeyObject();
                }

                if (key != null)
                {
                    // The branches follow GetKeyAlgorithmKind: 1 writes "ssh-rsa", 2 "ssh-dss", 3
                    // an "ecdsa-sha2-" name and 4 an EdDSA name.
                    if (this.GetKeyAlgorithmKind() == 1)
                    {
                        ISignatureNode rsaKey = (ISignatureNode)key;
                        if (rsaKey == null && this.GetExportedCertPem().Length > 0)
                        {
                            Certificate2 rsaCertificate = new Certificate2(StringUtil.GetBytes(this.GetExportedCertPem()));
                            rsaKey = (ISignatureNode)rsaCertificate.GetPrivateKeyObject();
                        }

                        if (rsaKey != null)
                        {
                            buffer.WriteString("ssh-rsa");
                            buffer.WriteBlob(rsaKey.GetSignatureNode().ToByteArray());
                            buffer.WriteBlob(rsaKey.GetRoot().ToByteArray());
                        }
                    }
                    else if (this.GetKeyAlgorithmKind() == 2)
                    {
                        IElementProvider dsaKey = (IElementProvider)key;
                        if (dsaKey != null)
                        {
                            buffer.WriteString("ssh-dss");
                            buffer.WriteBlob(dsaKey.GetFontProvider().GetP().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetFontProvider().GetQ().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetFontProvider().GetG().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetElement().ToByteArray());
                        }
                    }
                    else if (this.GetKeyAlgorithmKind() == 3)
                    {
                        IAnnotationProvider ecKey = (IAnnotationProvider)key;
                        if (ecKey != null)
                        {
                            // X and Y are padded to the curve's field size before the point is
                            // encoded. The curve name is written twice: once inside the type
                            // string and once on its own.
                            EccCurveParams curve = new EccCurveParams();
                            curve.CurveId = EcKeyData.GetCurveIdFromParameters(ecKey.GetProvider());
                            curve.X = EccCurveParams.PadToLength(EcKeyData.ToBytesOrNull(ecKey.GetAnnotation().GetX()), curve.GetFieldSize());
                            curve.Y = EccCurveParams.PadToLength(EcKeyData.ToBytesOrNull(ecKey.GetAnnotation().GetY()), curve.GetFieldSize());
                            string curveName = EcKeyData.GetCurveName(curve.CurveId);
                            buffer.WriteString("ecdsa-sha2-" + curveName);
                            buffer.WriteString(curveName);
                            buffer.WriteBlob(curve.Encode(false));
                        }
                    }
                    else if (this.GetKeyAlgorithmKind() == 4)
                    {
                        EdDsaPublicKey edKey = (EdDsaPublicKey)key;
                        if (edKey != null)
                        {
                            EccCurveParams edParams = new EccCurveParams();
                            edParams.CurveId = edKey.GetAlgorithm().GetCurveId();
                            edParams.PublicKey = edKey.GetKeyBytes();
                            // Curve id 3 is written as "ssh-ed25519", and any other id as
                            // "ssh-ed448".
                            if (edParams.CurveId == 3)
                            {
                                buffer.WriteString("ssh-ed25519");
                            }
                            else
                            {
                                buffer.WriteString("ssh-ed448");
                            }

                            buffer.WriteBlob(edParams.PublicKey);
                        }
                    }
                }

                if (buffer.GetLength() > 0)
                {
                    byte[] keyBlob = buffer.ToArray();
                    // The algorithm name is compared without regard to case. Any name other than
                    // SHA1 or SHA256 takes the last branch, and GetMd5Fingerprint depends on that
                    // by passing "MD5".
                    int hashAlgorithm;
                    if (StringUtil.EqualsIgnoreCase(algorithm, "SHA1"))
                    {
                        hashAlgorithm = 7;
                    }
                    else if (StringUtil.EqualsIgnoreCase(algorithm, "SHA256"))
                    {
                        hashAlgorithm = 15;
                    }
                    else
                    {
                        hashAlgorithm = 6;
                    }

                    // The key blob is transformed with the chosen code, then transformed again
                    // with 8. The resulting bytes are read two at a time as characters, so
                    // characters a, b, c, d give "ab:cd".
                    byte[] hex = StringUtil.Transform(8, StringUtil.Transform(hashAlgorithm, keyBlob));
                    int index = 0;
                    while (index < hex.Length)
                    {
                        fingerprint += ((char)hex[index++]).ToString();
                        fingerprint += ((char)hex[index++]).ToString();
                        if (index < hex.Length)
                        {
                            fingerprint += ":";
                        }
                    }
                }
            }
            catch (PdfException)
            {
            }

            return fingerprint;
        }

        /// <summary>
        /// Returns false, not an exception, when no certificate is selected.
        /// </summary>
        public bool IsSelfSigned()
        {
            return this.certificate != null && this.certificate.IsSelfSigned();
        }

        /// <summary>
        /// Only kind 4 is handled. The private key is cast to EdDsaPrivateKey, and its key name is
        /// returned; a null key gives "".
        /// </summary>
        public string GetEdPublicKeyText()
        {
            if (this.GetKeyAlgorithmKind() == 4)
            {
                EdDsaPrivateKey privateKey = (EdDsaPrivateKey)this.GetPrivateKey();
                if (privateKey != null)
                {
                    return privateKey.GetKeyName();
                }
            }

            return "";
        }

        /// <summary>
        /// Goes through ExportMessage, so it can throw 288. It returns "" when the parse has no
        /// current certificate.
        /// </summary>
        public string GetSubjectDistinguishedName()
        {
            CertificateStore exported = this.ExportMessage();
            if (exported.GetCurrentCertificate() != null)
            {
                return exported.GetCurrentCertificate().Certificate.Body.TbsCertificate.Subject.Inner.Value.Text;
            }

            return "";
        }

        /// <summary>
        /// Same as above, but reads the issuer text of the current certificate.
        /// </summary>
        public string GetIssuerDistinguishedName()
        {
            CertificateStore exported = this.ExportMessage();
            if (exported.GetCurrentCertificate() != null)
            {
                return exported.GetCurrentCertificate().Certificate.Body.TbsCertificate.Issuer.Value.Text;
            }

            return "";
        }

        /// <summary>
        /// Scans at most the first 5000 bytes. Any byte below 43 ('+') other than space, tab, CR or
        /// LF, or any byte above 122 ('z'), marks the data as binary, and it is returned unchanged.
        /// For example, DER starting 0x30 0x82 stops at 0x82 (130). Otherwise, the data is
        /// base64-decoded.
        /// </summary>
        internal static byte[] DecodeBase64IfText(byte[] data)
        {
            int limit = 5000;
            if (data.Length < 5000)
            {
                limit = data.Length;
            }

            for (int i = 0; i < limit; i++)
            {
                if (data[i] < 43 && data[i] != 32 && data[i] != 13 && data[i] != 10 && data[i] != 9 || data[i] > 122)
                {
                    return data;
                }
            }

            return StringUtil.Base64Decode(data);
        }

        /// <summary>
        /// Takes effect only for stores created afterwards, because CreateStore reads
        /// UseInternalApi when it runs.
        /// </summary>
        public void SetUseInternalApi(bool value)
        {
            this.useInternalApi = value;
        }

        /// <summary>
        /// True when the field is set or when the platform API flag is off.
        /// </summary>
        public bool UseInternalApi()
        {
            return this.useInternalApi || !SecurityProviderBase.UsePlatformSecurityApi;
        }

        /// <summary>
        /// Tests for store types 20 and 23 only.
        /// </summary>
        public bool IsEdDsaStore()
        {
            return this.storeType == 20 || this.storeType == 23;
        }

        /// <summary>
        /// Treats other as the candidate issuer of this certificate. The issuer DN here must equal
        /// other's subject DN, and the signature check over both encodings must pass. Any exception
        /// gives false.
        /// </summary>
        public bool MatchesCertificate(Certificate2 other)
        {
            try
            {
                return CertificateBuilder.DnEquals(this.GetIssuerIdentifier(), other.GetSubjectIdentifier()) && CertificateBuilder.VerifyPemCertificateSignature(this.GetEncodedData(), other.GetEncodedData());
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the certificate with itself, so the result is true only when it is self-issued
        /// and its signature checks out against its own encoding.
        /// </summary>
        public bool IsSameCertificate()
        {
            return this.MatchesCertificate(this);
        }

        /// <summary>
        /// Parses the DER into a SignedCertificate, or returns null when there is no DER.
        /// </summary>
        public SignedCertificate GetCertificateProperties()
        {
            byte[] encoded = this.GetEncodedData();
            if (encoded == null || encoded.Length == 0)
            {
                return null;
            }

            Asn1Reader reader = new Asn1Reader(encoded);
            SignedCertificate signedCertificate = new SignedCertificate();
            signedCertificate.Read(reader);
            return signedCertificate;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the store, certificate, second parse, extension
        /// list and byte arrays are shared. Disposing either copy therefore disposes the shared
        /// store.
        /// </summary>
        public override object Clone()
        {
            return this.MemberwiseClone();
        }
#pragma warning restore
    }
}
