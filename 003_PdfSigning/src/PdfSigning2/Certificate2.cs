/*
 * Wraps one certificate, found in a certificate store, a key container or raw encoded bytes, and
 * exposes its identity, validity, extensions, chain and key material. A constructor first applies
 * newline-separated config settings. Load then records the store type, store bytes, password and
 * subject, builds a store through CreateStore and fetches the certificate data (certData) from it.
 * It may also open a CertificateStore over the same bytes as pfxContainer. A default-constructed
 * object is filled instead through the Set* methods, which refuse once isLoaded is true. Extension
 * readers all go through GetExtensionValue, which caches the extension list from certData; editing
 * setters work only while canEdit is true.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning2 {
	internal class Certificate2
	: CloneableBase, IDescribable, IDisposable {
		/// <summary>
		/// Composite format with six placeholders: day padded to two digits, a month text, a
		/// four-digit year, then hours, minutes and seconds padded to two digits.
		/// </summary>
		public const string DateFormat = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";
		/// <summary>
		/// Compared with certData's public key algorithm name in GetKeyAlgorithmId to pick the
		/// numeric id 1.
		/// </summary>
		public const string AlgorithmRsa = "RSA_RSA";
		public const string AlgorithmDsa = "X957_DSA";
		public const string AlgorithmEcPublicKey = "IdEcPublicKey";
		public const string AlgorithmEdDsa = "EdDSA";
		/// <summary>
		/// These store type constants equal the raw numbers 0, 1 and 2 that CreateStore and Load
		/// test directly.
		/// </summary>
		public const int StoreTypeFileUser = 0x00;
		public const int StoreTypeFileMachine = 0x01;
		public const int StoreTypeDirectory = 0x02;
		public const int KeyStorageDefault = 0x00;
		public const int KeyStorageExportable = 0x01;
		/// <summary>
		/// Set by Load or SetStoreType and read by CreateStore to choose the store implementation.
		/// </summary>
		private int storeType;
		/// <summary>
		/// The loaded certificate's data. It is replaced by Load, SetSubject, SetPrivateKeyBytes
		/// and SelectCertificate, and it is the source of every identity getter.
		/// </summary>
		private Pkcs12Options certData;
		/// <summary>
		/// Cached extension list from certData. It stays null until first needed and is not
		/// refreshed when certData changes later.
		/// </summary>
		private App.CertificateStorage.ObjectList extensions;
		/// <summary>
		/// Owned store implementation created by CreateStore and released by Dispose. Many getters
		/// return an empty value while it is null.
		/// </summary>
		private IPdfDocumentHandle store;
		/// <summary>
		/// Secondary container over the same store bytes, opened during loading or lazily by
		/// GetPfxContainer. Its presence makes BuildChain assemble the chain locally.
		/// </summary>
		private CertificateStore pfxContainer;
		/// <summary>
		/// Gates the editing setters. It stays true only for the parameterless constructor and
		/// whatever SetCanEdit sets later.
		/// </summary>
		private bool canEdit;
		/// <summary>
		/// Set at the end of Load, SetSubject and the private key setters. Once true, all store and
		/// subject setters throw 290.
		/// </summary>
		private bool isLoaded;
		/// <summary>
		/// The value 1 makes the subject and issuer getters use certData's ASN form; any other
		/// value uses the plain form.
		/// </summary>
		private int dnFormat;
		/// <summary>
		/// Passed to Pkcs12Store and, when true, makes the pfx container ensure a key container
		/// after selecting the subject.
		/// </summary>
		private bool loadAnyPfxKey;

		string[] IDescribable.GetDescriptiveProps() {
			// The four property names reported through IDescribable.
			return new string[] { "StoreType", "Store", "StorePassword", "Subject" };
		}

		bool IDescribable.GetShouldSerialize() {
			return true;
		}

		/// <summary>
		/// Closes and then disposes the store and clears the field, so a second call does nothing.
		/// Afterwards the store-dependent getters return their empty defaults.
		/// </summary>
		public void Dispose() {
			if (store != null) {
				store.CloseDocument();
				store.Dispose();
				store = null;
			}
		}

		/// <summary>
		/// Starts empty. GetRawCertificate fills it lazily when nothing was supplied.
		/// </summary>
		private byte[] encodedCertificate = new byte[0];
		/// <summary>
		/// Default store name bytes, used when no store data is given before CreateStore runs.
		/// </summary>
		private byte[] storeName = StringHelper.GetBytes("MY");
		private String alias = "";
		private String loadedSubject = "";
		private String storePassword = "";
		private String subject = "";
		/// <summary>
		/// -1 means "not computed yet" for GetKeyAlgorithmId; any other value is a cached result.
		/// </summary>
		private int keyAlgorithmId = -1;
		/// <summary>
		/// Defaults to the internal API whenever the platform API is disabled. Config or the type
		/// 99 probe may change it before the store is built.
		/// </summary>
		private bool useInternalApi = !PdfConstants.PlatformApiEnabled;
		private bool persistPfxKey = true;
		private String thumbprint = "";
		private String configText = "";
		private bool initMyCertStore = true;
		/// <summary>
		/// Eight single-bit masks from the highest bit (128) down to the lowest (1).
		/// </summary>
		protected internal static int[] KeyUsageBitValues = new int[8] {
			128,
			64,
			32,
			16,
			8,
			4,
			2,
			1
		};

		/// <summary>
		/// Nine usage names. This is one more entry than KeyUsageBitValues has.
		/// </summary>
		protected internal static string[] KeyUsageNames = new string[9] {
			"Digital Signature",
			"Non-Repudiation",
			"Key Encipherment",
			"Data Encipherment",
			"Key Agreement",
			"Certificate Signing",
			"CRL Signing",
			"Encipher Only",
			"Decipher Only"
		};

		/// <summary>
		/// Only this constructor leaves canEdit true, so only objects built empty, or unlocked by
		/// SetCanEdit, accept the editing setters.
		/// </summary>
		public Certificate2() {
			canEdit = true;
			certData = new Pkcs12Options();
		}

		/// <summary>
		/// Wraps existing certificate data without a store and cannot be edited.
		/// </summary>
		public Certificate2(Pkcs12Options data) {
			certData = data;
			canEdit = false;
		}

		public Certificate2(int type, byte[] storeData, String password, String subjectName, byte[] encoded)
		: this(type, storeData, password, subjectName, encoded, "") {
		}

		public Certificate2(int type, byte[] storeData, String password, String subjectName, byte[] encoded, String config)
		: this() {
			// The chained parameterless constructor set canEdit to true; a loaded certificate is
			// made read-only again here.
			canEdit = false;
			// Type 99 asks a probe container to determine the real type from the bytes. If probing
			// throws, the type stays 99 and loading continues with it.
			if (type == 99) {
				try {
					CertificateStore probe = new CertificateStore();
					probe.LoadBytes(storeData, true, password);
					type = probe.LastResultCode();
					// A container holding an EdDSA or ECDSA key forces the internal API. This
					// happens before ApplyConfig, so an explicit UseInternalSecurityAPI line still
					// overrides it.
					if (probe.HasPkcs12Entry() && (probe.ActiveKey().IsEdDsa() || probe.ActiveKey().IsEcdsa())) {
						useInternalApi = true;
					}
				} catch (Exception) {
				}
			}
			// The prefix check ignores spaces and case. For example, "Thumbprint = AB" becomes
			// "thumbprint=ab" and matches. The whole subject text then becomes the first config
			// line, and the subject becomes "*".
			if (subjectName.Replace(" ", "").Trim().ToLower(CultureInfo.InvariantCulture).StartsWith("thumbprint=", StringComparison.Ordinal)) {
				config = subjectName + "\n" + config;
				subjectName = "*";
			}
			// Config must be applied before Load, because thumbprint, initMyCertStore,
			// loadAnyPfxKey and the API choice all affect how the store is built and searched.
			ApplyConfig(config, false);
			Load(type, storeData, password, subjectName, encoded);
		}

		public Certificate2(int type, byte[] storeData, String password, String subjectName)
		: this(type, storeData, password, subjectName, new byte[0]) {
		}

		public Certificate2(int type, byte[] storeData, String password, String subjectName, String config)
		: this(type, storeData, password, subjectName, new byte[0], config) {
		}

		public Certificate2(int type, String storeData, String password, String subjectName)
		: this(type, StringHelper.Latin1Bytes(storeData), password, subjectName, new byte[0]) {
		}

		public Certificate2(int type, String storeData, String password, String subjectName, String config)
		: this(type, StringHelper.Latin1Bytes(storeData), password, subjectName, new byte[0], config) {
		}

		public Certificate2(int type, String storeData, String password, byte[] encoded)
		: this(type, StringHelper.Latin1Bytes(storeData), password, "", encoded) {
		}

		public Certificate2(int type, byte[] storeData, String password, byte[] encoded)
		: this(type, storeData, password, "", encoded) {
		}

		/// <summary>
		/// Raw bytes load as type 9 with subject "*". BuildChain uses this constructor for every
		/// certificate it finds in the container.
		/// </summary>
		public Certificate2(byte[] data)
		: this(9, data, "", "*", new byte[0]) {
		}

		/// <summary>
		/// Text is turned into Latin-1 bytes and loaded as type 8 with subject "*".
		/// </summary>
		public Certificate2(String data)
		: this(8, StringHelper.Latin1Bytes(data), "", "*", new byte[0]) {
		}

		/// <summary>
		/// Accepts one setting per line with an optional trailing carriage return. reload re-runs
		/// Load with the stored fields so new settings take effect on an already loaded
		/// certificate.
		/// </summary>
		private void ApplyConfig(String config, bool reload) {
			// Recorded before validation, so after an unknown setting throws, GetConfigText still
			// returns the rejected text.
			configText = config;
			if (StringHelper.IsNullOrEmptyText(config)) {
				return;
			}
			foreach (String entry in StringHelper.Split(config, "\n", true, false)) {
				String line = entry;
				if (line.EndsWith("\r", StringComparison.Ordinal)) {
					line = StringHelper.SubstringBetween(line, 0, line.Length - 1);
				}
				SettingsReader setting = new SettingsReader(line);
				if (setting.IsSetting("PersistPFXKey")) {
					persistPfxKey = setting.GetBoolean();
				}
				else if (setting.IsSetting("UseInternalSecurityAPI")) {
					useInternalApi = setting.GetBoolean();
				}
				else if (setting.IsSetting("DNFormat")) {
					dnFormat = setting.GetInteger();
				}
				else if (setting.IsSetting("InitMyCertStore")) {
					initMyCertStore = setting.GetBoolean();
				}
				else if (setting.IsSetting("Thumbprint")) {
					thumbprint = setting.GetSettingValue();
				}
				else if (setting.IsSetting("LoadAnyPFXKey")) {
					loadAnyPfxKey = setting.GetBoolean();
				}
				else {
					// Any setting name not matched above stops processing with error 202. Lines
					// before it have already been applied.
					throw new EngineException(202, "Unknown config property name \"" + setting.GetName() + "\".");
				}
			}
			if (reload) {
				Load(storeType, storeName, storePassword, subject, encodedCertificate);
			}
		}

		/// <summary>
		/// Stores copies of the input arrays, so later changes by the caller do not affect the
		/// loaded state. The password is also kept as the alias.
		/// </summary>
		private void Load(int type, byte[] storeData, String password, String subjectName, byte[] encoded) {
			storeType = type;
			storeName = StringHelper.DuplicateBytes(storeData);
			storePassword = password;
			subject = subjectName;
			encodedCertificate = StringHelper.DuplicateBytes(encoded);
			alias = password;
			// The store must exist before the lookup below. CreateStore uses the fields assigned
			// just above.
			CreateStore();
			// A configured thumbprint takes priority over the subject name and any encoded bytes.
			if (thumbprint != null && thumbprint.Length > 0) {
				certData = store.LoadDocument(thumbprint);
			}
			else {
				certData = store.LoadDocumentBytes(subjectName, encoded);
			}
			// For store types 0 and 1, a result with no public key algorithm counts as "not found".
			if (!PdfConstants.RunningOnWindows() && (type == 0 || type == 1) && StringHelper.IsNullOrEmptyText(certData.GetPublicKeyAlgorithm())) {
				throw new EngineException(272, "Cannot find specified certificate.");
			}
			// Types 0 and 1 never get a pfx container here. Every other type is reopened from the
			// raw store bytes, and the private key flag comes from IsPrivateKeyCode.
			if (initMyCertStore && type != 0 && type != 1) {
				pfxContainer = new CertificateStore();
				pfxContainer.LoadBytes(storeData, CertificateHelper.IsPrivateKeyCode(type), password);
				pfxContainer.SelectBySubject(subjectName);
				if (loadAnyPfxKey) {
					pfxContainer.EnsureKeyContainer();
				}
			}
			// Marked loaded only after every step succeeds, so a throwing Load leaves the setters
			// usable.
			loadedSubject = subjectName;
			isLoaded = true;
		}

		/// <summary>
		/// Chooses the store implementation, then hands it the type, name and password. Types 11
		/// and 12 always get Pkcs7Store, whichever API is selected.
		/// </summary>
		private void CreateStore() {
			if (storeType == 11 || storeType == 12) {
				store = new Pkcs7Store();
			}
			else if (ShouldUseInternalApi() || !PdfConstants.RunningOnWindows()) {
				// Internal path: 0 and 1 use StoreManager, 6 and above use CertificateStoreBase, 2
				// and 3 use Pkcs12Store. Any other type, such as 4, 5 or a negative value, throws
				// 271.
				if (storeType == 0 || storeType == 1) {
					store = new StoreManager();
				}
				else if (storeType >= 6) {
					store = new CertificateStoreBase();
				}
				else if (storeType == 3 || storeType == 2) {
					store = new Pkcs12Store(loadAnyPfxKey);
				}
				else {
					throw new EngineException(271, "Store type not supported.");
				}
			}
			else {
				store = new CertificateStore2();
				((CertificateStore2) store).SetExportable(persistPfxKey);
				// With FIPS enabled, store types 2 and 3 also pass their data through a separate
				// Pkcs12Store that is not kept. The platform store is still initialized
				// afterwards.
				if (PdfConstants.FipsEnabled && (storeType == 3 || storeType == 2)) {
					new Pkcs12Store(loadAnyPfxKey).WriteDocumentPage(storeType, storeName, storePassword);
				}
			}
			store.WriteDocumentPage(storeType, storeName, storePassword);
		}

		public void SelectCertificate(String name, String password) {
			// Replaces certData using a name and password, without changing isLoaded or the cached
			// extensions.
			certData = store.LoadDocumentWithPassword(name, password);
		}

		public String GetConfigText() {
			return configText;
		}

		public Pkcs12Options GetCertificateData() {
			return certData;
		}

		public void DeleteFromStore() {
			// Passes the certificate name to the store's OpenDocument. Nothing happens when no
			// certificate data exists.
			if (certData != null) {
				store.OpenDocument(certData.GetCertificateName());
			}
		}

		public IPdfDocumentHandle GetStore() {
			return store;
		}

		public Hashtable GetStoreAttributes() {
			// Without a store this returns a fresh empty table rather than null.
			if (store != null) {
				return store.GetDocumentProperties();
			}
			return new Hashtable();
		}

		public bool CanEdit() {
			return canEdit;
		}

		public void SetCanEdit(bool value) {
			canEdit = value;
		}

		public byte[] GetStoreNameBytes() {
			return storeName;
		}

		public String GetStorePassword() {
			return storePassword;
		}

		public int GetStoreType() {
			return storeType;
		}

		public String GetThumbprint() {
			// Always the SHA-1 thumbprint from certData.
			return GetSha1Thumbprint();
		}

		/// <summary>
		/// Like the other Set* methods, this is only allowed before loading. Type and name must be
		/// set before SetStorePassword, which builds the store from them.
		/// </summary>
		public void SetStoreType(int type) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			storeType = type;
		}

		public void SetStoreNameBytes(byte[] storeData) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			storeName = StringHelper.DuplicateBytes(storeData);
		}

		public void SetStoreNameSegment(byte[] storeData, int offset, int length) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			// Stores a slice of the input, taking the given length starting at the given offset.
			storeName = StringHelper.SliceBytes(storeData, offset, length);
		}

		public void SetStorePassword(String password) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			// The password doubles as the alias, and the store is rebuilt immediately with the
			// current type and name.
			storePassword = password;
			alias = password;
			CreateStore();
		}

		public void SetSubject(String subjectName) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			subject = subjectName;
			// A store is built only if SetStorePassword has not already built one.
			if (store == null) {
				CreateStore();
			}
			// Looks up the certificate by subject together with any encoded bytes set earlier,
			// then opens the pfx container under the same rules as Load.
			certData = store.LoadDocumentBytes(subjectName, encodedCertificate);
			if (initMyCertStore && storeType != 0 && storeType != 1) {
				pfxContainer = new CertificateStore();
				pfxContainer.LoadBytes(storeName, CertificateHelper.IsPrivateKeyCode(storeType), storePassword);
				pfxContainer.SelectBySubject(subjectName);
				if (loadAnyPfxKey) {
					pfxContainer.EnsureKeyContainer();
				}
			}
			isLoaded = true;
		}

		/// <summary>
		/// Needs a store from an earlier SetStorePassword or load, or it throws 271.
		/// </summary>
		public void SetPrivateKeyBytes(byte[] encoded) {
			// Finishes loading from encoded bytes, looked up under the current subject.
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			if (store == null) {
				throw new EngineException(271, "This field cannot be set if a certificate is not loaded yet.");
			}
			encodedCertificate = StringHelper.DuplicateBytes(encoded);
			certData = store.LoadDocumentBytes(subject, encoded);
			isLoaded = true;
		}

		public void SetPrivateKeySegment(byte[] data, int offset, int length) {
			if (isLoaded) {
				throw new EngineException(290, "This field cannot be set if a certificate is already loaded.");
			}
			// Same as SetPrivateKeyBytes but takes a slice of the input. It does not check for a
			// missing store.
			encodedCertificate = StringHelper.SliceBytes(data, offset, length);
			certData = store.LoadDocumentBytes(subject, encodedCertificate);
			isLoaded = true;
		}

		public void LoadConfig(String config) {
			// Re-parses the config and reloads the certificate with the stored type, name,
			// password, subject and encoded bytes.
			ApplyConfig(config, true);
		}

		/// <summary>
		/// Built lazily. The platform store or StoreManager exports its data with the store
		/// password, and that data is loaded and filtered by subject.
		/// </summary>
		public CertificateStore GetPfxContainer() {
			if (pfxContainer == null) {
				pfxContainer = new CertificateStore();
				if (store is CertificateStore2) {
					CertificateStore2 systemStore = (CertificateStore2) store;
					try {
						byte[] data = systemStore.ReadDocumentData(storePassword);
						pfxContainer.LoadBytes(data, false, storePassword);
						pfxContainer.SelectBySubject(subject);
						return pfxContainer;
					}
					catch (Exception) {
					}
				}
				if (store is StoreManager) {
					StoreManager manager = (StoreManager) store;
					try {
						byte[] data = manager.ReadDocumentData(storePassword);
						pfxContainer.LoadBytes(data, false, storePassword);
						pfxContainer.SelectBySubject(subject);
						return pfxContainer;
					}
					catch (Exception) {
					}
				}
				// Both export attempts failed or the store was of another kind. The field is reset
				// so a later call tries again, and 288 is thrown.
				pfxContainer = null;
				throw new EngineException(288, "Cannot export certificate.");
			}
			return pfxContainer;
		}

		/// <summary>
		/// The platform store builds its own chain. Otherwise, if a pfx container exists, the chain
		/// is assembled from its certificates plus the extra ones; failing both, the store is
		/// asked.
		/// </summary>
		public Certificate2[] BuildChain(App.CertificateStorage.ObjectList extraCertificates) {
			if (store is CertificateStore2) {
				return GetChainFromStore();
			}
			if (pfxContainer != null) {
				try {
					// combine certificates into single collection
					List<Certificate2> candidates = new List<Certificate2>();
					App.CertificateStorage.ObjectList chain = new App.CertificateStorage.ObjectList();
					App.CertificateStorage.ObjectList contained = pfxContainer.GetAllCertificates();
					for (int i = 0; i < contained.Count; i++) {
						// Each container entry is re-wrapped through the raw-bytes constructor so
						// CertificateHelper can compare them with this certificate.
						candidates.Add(new Certificate2(((TrustedCertificateEntry) contained[i]).GetEncoded()));
					}
					if (extraCertificates != null && extraCertificates.Count > 0) {
						for (int i = 0; i < extraCertificates.Count; i++) {
							// Extra entries must already be Certificate2 objects. Any other type
							// fails the cast, which is reported as error 274.
							candidates.Add((Certificate2) extraCertificates[i]);
						}
					}
					CertificateHelper.BuildChainInto(this, candidates, chain);
					return (Certificate2[]) chain.ToArray(typeof(Certificate2));
				}
				catch (Exception ex) {
					// Any failure while assembling the chain is wrapped with error 274, and the
					// cause's text is appended.
					throw new EngineException(274, "Unable to retrieve certificate chain: " + EngineException.TextOf(ex));
				}
			}
			return GetChainFromStore();
		}

		public Certificate2[] GetChainFromStore() {
			// Null rather than an empty array when no store exists.
			if (store == null) {
				return null;
			}
			try {
				return store.GetPageList(certData.GetCertificateName());
			}
			catch (Exception ex) {
				throw new EngineException(274, "Unable to retrieve certificate chain: " + EngineException.TextOf(ex));
			}
		}

		public void SetAlias(String value) {
			alias = value;
		}

		public String GetAlias() {
			// An alias set to null reads back as an empty string.
			if (alias == null) {
				return "";
			}
			return alias;
		}

		public byte[] GetEncodedCertificate() {
			// A flags value of 1 switches output to the XML-based form from GetPemData(true);
			// otherwise raw stored bytes are returned.
			if (CertificateHelper.DefaultFlags == 1) {
				return GetPemCertificate();
			}
			return GetRawCertificate();
		}

		/// <summary>
		/// Caches its result in encodedCertificate. Types 13 and 10 keep plain DER; other types
		/// wrap DER in a CERTIFICATE PEM block. Empty DER is not cached for those types, so it is
		/// recomputed on the next call.
		/// </summary>
		public byte[] GetRawCertificate() {
			if (encodedCertificate == null || encodedCertificate.Length == 0) {
				byte[] der = GetDerBytes();
				if (storeType == 13 || storeType == 10) {
					encodedCertificate = der;
				}
				else if (der.Length > 0) {
					encodedCertificate = StringHelper.ToPemBytes(der, "CERTIFICATE");
				}
			}
			return encodedCertificate;
		}

		public byte[] GetPkcs7Chain() {
			// return all certificates in chain, encoded together
			Certificate2[] chain = GetChainFromStore();
			// Each certificate in the store's chain is added to one signed-data structure. With no
			// store the chain is null and the structure has no certificates.
			ContentInfo2 signedData = Pkcs7Store.CreateSignedData();
			for (int i = 0; chain != null && i < chain.Length; i++) {
				byte[] der = chain[i].GetDerBytes();
				Pkcs7Store.AppendCertificate(signedData, der);
			}
			return signedData.GetEncoded();
		}

		public byte[] GetPemCertificate() {
			return GetPemData(true);
		}

		/// <summary>
		/// Returns XML text as bytes. If the certificate is enabled or has no subject DN, it uses
		/// key XML or certificate XML; otherwise it embeds the DER as base64 in an X509Data
		/// element.
		/// </summary>
		public byte[] GetPemData(bool includeKey) {
			if (certData == null) {
				return new byte[0];
			}

			byte[] der = GetDerBytes();

			String xml = "";

			if (certData.GetIsEnabled() || StringHelper.IsNullOrEmptyText(GetSubjectDn())) {
				if (includeKey) {
					// Key XML can come back empty, for example when the store holds no key for the
					// certificate. The plain certificate XML below is used then.
					xml = GetXmlWithChain();
				}
				if (StringHelper.IsNullOrEmptyText(xml)) {
					xml = GetXmlCertificate();
				}
			}
			else {
				// Construct a partial public key in XmlData form
				xml = "<X509Data><X509Certificate>";
				xml += StringHelper.ToLatin1Text(StringHelper.EncodeBase64Lines(der, 0, der.Length, true, 72));
				xml += "</X509Certificate></X509Data>";
			}

			return StringHelper.GetBytes(xml);
		}

		/// <summary>
		/// The source text comes from the store tag when fromStore is true, or from the store's
		/// hashing of subject and bytes otherwise. It is parsed into a key, tagged with store
		/// attributes, then exported.
		/// </summary>
		public byte[] GetSignedPayload(bool fromStore) {
			String pem;
			if (fromStore) {
				pem = GetBase64Certificate();
			}
			else {
				pem = GetStoredCertificate();
			}
			KeyStore key = new KeyStore();
			CertificateHelper.ParsePemKey(key, pem);
			key.Attributes = GetStoreAttributes();         // set provider-specific params
			return StringHelper.GetBytes(CertificateHelper.ExportJwk(key, fromStore));
		}

		public byte[] GetPkcs7Signed() {
			return GetSignedPayload(true);
		}

		public byte[] GetDerBytes() {
			if (certData == null) {
				return new byte[0];
			}
			// Empty array when no certificate data is loaded, which callers such as
			// GetRawCertificate and ParseCertificateIdentity treat as "nothing to encode".
			return certData.GetPayload();
		}

		public String GetSubjectAlternativeNames() {
			String result = "";
			byte[] value = GetExtensionValue("2.5.29.17");
			if (value != null && value.Length > 0) {
				GeneralNameSequence names = new GeneralNameSequence();
				names.DecodeExact(value);
				for (int i = 0; i < names.ChildCount(); i++) {
					GeneralName name = (GeneralName) names.GetChild(i);
					if (name.nameValue != null) {
						if (result.Length > 0) {
							result += ", ";
						}
						result += name.nameValue;
					}
				}
			}
			return result;
		}

		public byte[] GetSubjectKeyIdentifier() {
			// returns octet string identifying the public key
			byte[] value = GetExtensionValue("2.5.29.14");
			if (value != null && value.Length > 0) {
				if (value.Length > 1) {
					Asn1OctetStringElement octets = new Asn1OctetStringElement();
					octets.DecodeExact(value);
					return octets.content;
				}
				throw new EngineException("Unrecognized subject key identifier");
			}
			return value;
		}

		public String GetSubjectAltNameText() {
			byte[] value = GetExtensionValue("2.5.29.17");
			if (value != null && value.Length > 0) {
				return CertificateHelper.FormatSubjectAltNames(value);
			}
			return "";
		}

		public void SetSubjectAltNames(String names) {
			GeneralNameSequence sequence = CertificateHelper.ParseSubjectAltNames(names);
			// Parses the text into a sequence of general names and stores its encoding, which
			// SetExtensionValue allows only while editable.
			SetExtensionValue("2.5.29.17", sequence.GetEncoded());
		}

		/// <summary>
		/// Returns the payload of the first extension whose OID matches exactly, or an empty array
		/// (never null) when none matches or no certificate data is loaded.
		/// </summary>
		public byte[] GetExtensionValue(String oid) {
			byte[] result = new byte[0];
			if (extensions == null) {
				LoadExtensions();
			}
			if (extensions != null) {
				for (int i = 0; i < extensions.Count; i++) {
					PayloadRecord extension = (PayloadRecord) extensions[i];
					if (oid.Equals(extension.GetLabel(), StringComparison.Ordinal)) {
						result = extension.GetPayload();
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Updates the first matching extension in place or appends a new non-critical-flagged
		/// record. Without certificate data the list stays null and the call silently does nothing.
		/// </summary>
		public void SetExtensionValue(String oid, byte[] content) {
			if (canEdit) {
				if (extensions == null) {
					LoadExtensions();
				}
				if (extensions != null) {
					for (int i = 0; i < extensions.Count; i++) {
						PayloadRecord extension = (PayloadRecord) extensions[i];
						if (oid.Equals(extension.GetLabel(), StringComparison.Ordinal)) {
							extension.SetPayload(content);
							return;
						}
					}
					extensions.Add(new PayloadRecord(oid, StringHelper.DuplicateBytes(content), false));
				}
			}
			else {
				throw new EngineException(202, "This property may not be set when a certificate is loaded.");
			}
		}

		public App.CertificateStorage.ObjectList LoadExtensions() {
			// Reads the list from certData once. Later calls return the same cached list even if
			// certData is replaced.
			if (extensions == null && certData != null) {
				extensions = certData.GetExtensions();
			}
			return extensions;
		}

		public DefaultedFlags GetBasicConstraints() {
			byte[] value = GetExtensionValue("2.5.29.19");
			DefaultedFlags constraints = new DefaultedFlags();
			// An absent extension yields default-constructed constraints instead of an error.
			if (value != null && value.Length > 0) {
				constraints.ReadFrom(new AsnParser(value));
			}
			return constraints;
		}

		public App.CertificateStorage.ObjectList GetCrlDistributionPoints() {
			// returns list of URLs defined in CRLDistributionPoints extension
			App.CertificateStorage.ObjectList result = new App.CertificateStorage.ObjectList();
			byte[] value = GetExtensionValue("2.5.29.31");
			// GetExtensionValue never returns null, so a length check is enough here.
			if (value.Length == 0) {
				return result;
			}
			// Walks each distribution point. Only a field tagged [0] (160) whose first child is
			// also tagged 160 contributes, and each child of that inner element is added as
			// Latin-1 text.
			BerCodec points = new BerCodec(value);
			points.ParseRecursively();
			for (int i = 0; i < points.GetChildCount(); i++) {
				BerCodec point = points.GetChild(i); // DistributionPoint (SEQ)

				// get fullName OID (optional)
				for (int j = 0; j < point.GetChildCount(); j++) {
					BerCodec field = point.GetChild(j);
					if (field.GetTag() == 160) {
						BerCodec pointName = field.GetChild(0); // DistributionPointName ([0] CONSTRUCTED, DEFINED)
						if (pointName.GetTag() == 160) {
							BerCodec fullName = pointName;
							for (int k = 0; k < fullName.GetChildCount(); k++) {
								result.Add(StringHelper.ToLatin1Text(fullName.GetChild(k).ReadBytesAt(0)));
							}
						}
					}
				}
			}

			return result;
		}

		public App.CertificateStorage.ObjectList GetAuthorityInfoAccess() {
			// returns list of URLs defined in AuthorityInfoAccess extension
			App.CertificateStorage.ObjectList accessList = new App.CertificateStorage.ObjectList();
			// The result alternates between an access method OID string and its GeneralName
			// location, so consumers read it in pairs with a step of 2.
			byte[] value = GetExtensionValue("1.3.6.1.5.5.7.1.1");
			if (value != null && value.Length > 0) {
				BerCodec descriptions = new BerCodec(value);
				descriptions.ParseRecursively();
				for (int i = 0; i < descriptions.GetChildCount(); i++) {
					BerCodec description = descriptions.GetChild(i);
					String method = description.GetChild(0).ReadOid();
					GeneralName location = new GeneralName();
					location.DecodeExact(description.GetChild(1).Data);
					accessList.Add(method);
					accessList.Add(location);
				}
			}
			return accessList;
		}

		public bool HasOcspNoCheck() {
			// The extension's presence alone decides the result; its content is never decoded.
			byte[] value = GetExtensionValue("1.3.6.1.5.5.7.48.1.5");
			if (value != null && value.Length > 0) {
				return true;
			}
			return false;
		}

		public List<String> GetCrlUrls() {
			// returns list of URLs defined in CRLDistributionPoints extension
			App.CertificateStorage.ObjectList points = GetCrlDistributionPoints();
			List<String> urls = new List<String>();
			for (int i = 0; i < points.Count; i++) {
				String url = ((String) points[i]).Trim();
				if (url.StartsWith("http://", StringComparison.Ordinal) || url.StartsWith("https://", StringComparison.Ordinal)) {
					urls.Add(url);
				}
			}
			return urls;
		}

		public String GetOcspUrl() {
			// returns OCSP URL contained in AuthorityInformationAccess extension
			App.CertificateStorage.ObjectList accessList = GetAuthorityInfoAccess();
			for (int i = 0; i < accessList.Count; i = i + 2) {
				String method = (String) accessList[i];
				GeneralName location = (GeneralName) accessList[i + 1];
				if (method.Equals("1.3.6.1.5.5.7.48.1")) {
					// find URL starting with HTTP
					if (location.nameValue.StartsWith("http://", StringComparison.Ordinal) || location.nameValue.StartsWith("https://", StringComparison.Ordinal)) {
						return location.nameValue;
					}
				}
			}
			return "";
		}

		public String GetCaIssuersUrl() {
			// returns CA issuers URL contained in AuthorityInformationAccess extension
			App.CertificateStorage.ObjectList accessList = GetAuthorityInfoAccess();
			// Same pairwise scan as GetOcspUrl, but it looks for the CA issuers method
			// 1.3.6.1.5.5.7.48.2.
			for (int i = 0; i < accessList.Count; i = i + 2) {
				String method = (String) accessList[i];
				GeneralName location = (GeneralName) accessList[i + 1];
				if (method.Equals("1.3.6.1.5.5.7.48.2")) {
					// find URL starting with HTTP
					if (location.nameValue.StartsWith("http://", StringComparison.Ordinal) || location.nameValue.StartsWith("https://", StringComparison.Ordinal)) {
						return location.nameValue;
					}
				}
			}
			return "";
		}

		public String GetExtendedKeyUsage() {
			return CertificateHelper.FormatNameList(GetExtensionValue("2.5.29.37"));            // extended key usage
		}

		public void SetExtendedKeyUsage(String usages) {
			if (canEdit) {
				SetExtensionValue("2.5.29.37", CertificateHelper.ParseNameList(usages));     // extended key usage
			}
			else {
				throw new EngineException(202, "This property may not be set when a certificate is loaded.");
			}
		}

		public String GetCertFriendlyName() {
			if (certData == null)
				return "";
			return certData.GetFriendlyName();
		}

		public String GetValidFrom() {
			if (certData == null)
				return "";
			return certData.GetEffectiveDate();
		}

		public String GetValidTo() {
			if (certData == null)
				return "";
			return certData.GetExpirationDate();
		}

		public int GetValidityStatus() {
			return GetValidityStatusAt("");
		}

		public int GetValidityStatusAt(String date) {
			// With no date given, the current time is formatted to whole seconds and parsed back,
			// which drops any fraction of a second.
			DateTime moment = DateTimeValue.ParseDateTime(DateTimeValue.FormatNow("dd-MMM-yyyy HH:mm:ss"));
			if (!StringHelper.IsNullOrEmptyText(date)) {
				moment = DateTimeValue.ParseDateTime(date);
			}
			DateTime validFrom = DateTimeValue.ParseDateTime(GetValidFrom());
			DateTime validTo = DateTimeValue.ParseDateTime(GetValidTo());
			// Returns -1 before the start date and 1 after the end date. Both bounds are inclusive
			// and give 0.
			if (moment.CompareTo(validFrom) < 0) {
				return -1;
			}
			else if (moment.CompareTo(validTo) > 0) {
				return 1;
			}
			return 0;
		}

		public String GetSubjectDn() {
			if (certData != null) {
				// dnFormat 1 selects the ASN-style subject. Without certificate data, the subject
				// string originally requested is returned.
				if (dnFormat == 1) {
					return certData.GetSubjectAsn();
				}
				return certData.GetSubject();
			}
			return subject;
		}

		public String GetLoadedSubject() {
			return loadedSubject;
		}

		public String GetIssuerDn() {
			if (certData != null) {
				if (dnFormat == 1) {
					return certData.GetIssuerAsn();
				}
				return certData.GetIssuer();
			}
			return "";
		}

		/// <summary>
		/// Splits the issuer DN on commas outside double quotes and reverses the order. S= becomes
		/// ST= and E= becomes emailAddress=. For example, "CN=A, O=B, S=X" becomes "ST=X,O=B,CN=A".
		/// </summary>
		public String GetNormalizedDn() {
			String dn = certData.GetIssuerAsn();
			// A DN with no comma has a single attribute, so it is returned unchanged.
			if (StringHelper.IsNullOrEmptyText(dn) || !dn.Contains(",")) {
				return dn;
			}
			bool quoted = false;
			StringBuilder part = new StringBuilder();
			App.CertificateStorage.ObjectList parts = new App.CertificateStorage.ObjectList();
			for (int i = 0; i < dn.Length; i++) {
				var ch = dn[i];
				if (quoted) {
					if (ch == '\"') {
						quoted = false;
						part.Append(ch);
					}
					else {
						part.Append(ch);
					}
				}
				else {
					if (ch == '\"') {
						quoted = true;
						part.Append(ch);
					}
					else if (ch == ',') {
						// note: the Split() method could be used instead, but this constitutes a more explicit parsing
						// in accordance with the spec (does not make assumptions about consecutive commas):
						// https://tools.ietf.org/html/rfc1779#page-3
						if (part.Length > 0) {
							parts.Add(part.ToString());
							part = new StringBuilder();
						}
					}
					else {
						part.Append(ch);
					}
				}
			}
			if (part.Length > 0) {
				parts.Add(part.ToString());
			}
			StringBuilder result = new StringBuilder();
			for (int i = parts.Count - 1; i >= 0; i--) {
				String attribute = parts[i].ToString().Trim();
				if (!StringHelper.IsNullOrEmptyText(attribute)) {
					// for convenience, handle RFC 1779 variations of the spec
					if (attribute.StartsWith("S=", StringComparison.Ordinal)) {
						attribute = "ST=" + StringHelper.RestFrom(attribute, 2);
					}
					else if (attribute.StartsWith("E=", StringComparison.Ordinal)) {
						attribute = "emailAddress=" + StringHelper.RestFrom(attribute, 2);
					}
					result.Append(attribute);
					if (i > 0) {
						result.Append(",");
					}
				}
			}
			return result.ToString();
		}

		public String GetStoreAlias() {
			// Always empty off Windows, even if a store exists.
			if (!PdfConstants.RunningOnWindows() || store == null) {
				return "";
			}
			return store.GetDocumentValue(certData.GetCertificateName());
		}

		public bool HasStoredKey() {
			if (store == null) {
				return false;
			}
			return store.HasDocumentTag(certData.GetCertificateName());
		}

		public String GetCertificateBase64() {
			if (CertificateHelper.DefaultFlags == 1) {
				return GetXmlWithChain();
			}
			return GetBase64Certificate();
		}

		public String GetCertificateXmlData() {
			if (CertificateHelper.DefaultFlags == 1) {
				return GetXmlCertificate();
			}
			return GetStoredCertificate();
		}

		public String GetBase64Certificate() {
			if (store == null) {
				return "";
			}
			try {
				return store.GetDocumentTag(certData.GetCertificateName());
			}
			catch (Exception) {
				return "";
			}
		}

		public String GetStoredCertificate() {
			if (store == null) {
				return "";
			}
			// Asks the store to produce text from the current subject and encoded bytes; SSH
			// fingerprinting and the signed payload both rely on this.
			return store.HashDocumentData(subject, encodedCertificate);
		}

		public String GetXmlWithChain() {
			// Key XML is produced only when the store reports a stored key for this certificate.
			if (store == null || !HasStoredKey()) {
				return "";
			}
			return CertificateHelper.ToXmlKey(this, true);
		}

		public String GetXmlCertificate() {
			if (store == null) {
				return "";
			}
			return CertificateHelper.ToXmlKey(this, false);
		}

		/// <summary>
		/// Computed once and cached, except that without a store 0 is returned and nothing is
		/// cached. The store's own answer is used unless it is -1; in that case the algorithm name
		/// is mapped to 0 (empty), 1 to 4, or 255.
		/// </summary>
		public int GetKeyAlgorithmId() {
			if (store == null) {
				return 0;
			}
			if (keyAlgorithmId == -1) {
				keyAlgorithmId = store.GetPageCount();
				if (keyAlgorithmId == -1) {
					String algorithm = GetKeyAlgorithmName();
					if (algorithm == null || algorithm.Length == 0) {
						keyAlgorithmId = 0;
					}
					else if (algorithm.Equals(AlgorithmRsa)) {
						keyAlgorithmId = 1;
					}
					else if (algorithm.Equals(AlgorithmDsa)) {
						keyAlgorithmId = 2;
					}
					else if (algorithm.Equals(AlgorithmEcPublicKey)) {
						keyAlgorithmId = 3;
					}
					else if (algorithm.Equals(AlgorithmEdDsa)) {
						keyAlgorithmId = 4;
					}
					else {
						keyAlgorithmId = 255; // unknown public key algo
					}
				}
			}
			return keyAlgorithmId;
		}

		public String GetKeyAlgorithmName() {
			if (certData == null) {
				return "";
			}
			return certData.GetPublicKeyAlgorithm();
		}

		public void SetKeyAlgorithmName(String value) {
			// Only the editable state may change the algorithm name; without certificate data
			// nothing happens.
			if (canEdit) {
				if (certData != null) {
					certData.SetPublicKeyAlgorithm(value);
				}
			}
			else {
				throw new EngineException(202, "This property may not be set when a certificate is loaded.");
			}
		}

		public int GetKeySizeInBits() {
			if (certData == null)
				return 0;
			return certData.GetPublicKeyLength();
		}

		public String GetSerialNumber() {
			if (certData == null) {
				return "";
			}
			return certData.GetSerialNumber();
		}

		public String GetSigningAlgorithm() {
			if (certData == null) {
				return "";
			}
			return certData.GetSignatureAlgorithm();
		}

		public String GetMd5Thumbprint() {
			return certData.GetMd5Thumbprint();
		}

		public String GetSha1Thumbprint() {
			return certData.GetSha1Thumbprint();
		}

		public String GetSha256Thumbprint() {
			return certData.GetSha256Thumbprint();
		}

		public String GetKeyUsageText() {
			return CertificateHelper.FormatPurposes(GetKeyUsageFlags());
		}

		public void SetKeyUsageText(String usages) {
			if (canEdit) {
				SetKeyUsageFlags(CertificateHelper.ParsePurposes(usages));
			}
			else {
				throw new EngineException(202, "This property may not be set when a certificate is loaded.");
			}
		}

		/// <summary>
		/// Decodes the key usage bit string, reads its content as a big-endian integer and keeps
		/// the low 8 bits. Content 05 A0 reads as 0x05A0, giving 160.
		/// </summary>
		public int GetKeyUsageFlags() {
			// return key usage bits
			byte[] value = GetExtensionValue("2.5.29.15");
			if (value == null || value.Length == 0) {
				return 0;
			}
			Asn1BitStringElement bits = new Asn1BitStringElement();
			bits.DecodeExact(value);
			return StringHelper.ReadBigEndian(bits.content, 0, bits.content.Length) & 255;
		}

		public void SetKeyUsageFlags(int flags) {
			// set key usage bits
			if (canEdit) {
				// Positive flags are encoded as a named bit string. Zero or negative flags remove
				// the first key usage extension found.
				if (flags > 0) {
					Asn1BitStringElement bits = new Asn1BitStringElement();
					bits.content = StringHelper.FlagsToNamedBits(flags, 2);
					SetExtensionValue("2.5.29.15", bits.GetEncoded());
				}
				else {
					// remove attribute
					if (extensions == null) {
						LoadExtensions();
					}
					if (extensions != null) {
						for (int i = 0; i < extensions.Count; i++) {
							PayloadRecord extension = (PayloadRecord) extensions[i];
							if ("2.5.29.15".Equals(extension.GetLabel(), StringComparison.Ordinal)) {
								extensions.RemoveAt(i);
								break;
							}
						}
					}
				}
			}
			else {
				throw new EngineException(202, "This property may not be set when a certificate is loaded.");
			}
		}

		public String GetVersionText() {
			if (certData == null)
				return "";
			return certData.GetCertificateVersion();
		}

		public IPdfObject GetPrivateKey() {
			if (store == null) {
				return null;
			}
			return store.GetNamedItem(certData.GetCertificateName());
		}

		public EcParameters GetPrivateKeyHandle() {
			if (store == null) {
				return null;
			}
			return store.CreateDocumentPart(subject, encodedCertificate);
		}

		/// <summary>
		/// Throws code 0 unless the store's key is an IPdfObjectWrapper, which includes the case
		/// where the key is null.
		/// </summary>
		private IPdfObjectWrapper GetRsaKey() {
			IPdfObject key = GetPrivateKey();
			if ((object) (key) is IPdfObjectWrapper) {
				return (IPdfObjectWrapper) key;
			}
			throw new EngineException(0, "Private key found with algorithm other than RSA.");
		}

		public byte[] GetRsaModulus() {
			return GetRsaKey().GetContainerResult().ToUnsignedBytes();
		}

		public byte[] GetRsaExponent() {
			return GetRsaKey().GetResourceHandle().ToUnsignedBytes();
		}

		public IntPtr GetNativeHandle() {
			if (store == null) {
				return IntPtr.Zero;
			}
			return store.GetDocumentHandle();
		}

		/// <summary>
		/// Has effect only on Windows. A platform store is created if none exists, then the handle
		/// is passed to it.
		/// </summary>
		public void SetNativeHandle(IntPtr handle) {
			if (PdfConstants.RunningOnWindows()) {
				if (store == null) {
					store = new CertificateStore2();
				}
				store.ReleaseDocument(handle);
			}
		}

		public String GetMd5Fingerprint() {
			return GetSshFingerprint("MD5");
		}

		public String GetSha1Fingerprint() {
			return GetSshFingerprint("SHA1");
		}

		public String GetSha256Fingerprint() {
			return GetSshFingerprint("SHA256");
		}

		/// <summary>
		/// Builds an SSH public key blob for the key algorithm and hashes it. The hash is then
		/// turned into character pairs separated by colons. Unknown algorithms or EngineExceptions
		/// give ""; other exceptions are not caught.
		/// </summary>
		public String GetSshFingerprint(String hashAlgorithm) {
			String fingerprint = "";
			try {
				// Build the OpenSSH public key blob - refer to RFC4253, sections 6.6, 8, and 10
				PacketBuffer blob = new PacketBuffer();
				EcParameters publicKey = GetPrivateKeyHandle();
				// When the store gives no public key, a temporary certificate is built from the
				// stored certificate text and its key is used.
				if (publicKey == null && GetStoredCertificate().Length > 0) {
					Certificate2 alu = new Certificate2(StringHelper.GetBytes(GetStoredCertificate()));
					publicKey = alu.GetPrivateKeyHandle();
				}

				if (publicKey != null) {
					if (GetKeyAlgorithmId() == 1) {
						ISignatureParts rsaKey = (ISignatureParts) publicKey;
						if (rsaKey == null && GetStoredCertificate().Length > 0) {
							Certificate2 alt = new Certificate2(StringHelper.GetBytes(GetStoredCertificate()));
							rsaKey = (ISignatureParts) alt.GetPrivateKeyHandle();
						}
						if (rsaKey != null) {
							blob.WriteString("ssh-rsa");
							blob.WriteBlob(rsaKey.GetPartsResult().ToUnsignedBytes());           // the public exponent 
							blob.WriteBlob(rsaKey.GetResourceHandle().ToUnsignedBytes());           // the modulus
						}
					}
					else if (GetKeyAlgorithmId() == 2) {
						IPdfDocumentPart dsaKey = (IPdfDocumentPart) publicKey;
						if (dsaKey != null) {
							blob.WriteString("ssh-dss");
							blob.WriteBlob(dsaKey.GetColorSpace().GetPrimaryProfile().ToUnsignedBytes()); //p
							blob.WriteBlob(dsaKey.GetColorSpace().GetSecondaryProfile().ToUnsignedBytes()); //q
							blob.WriteBlob(dsaKey.GetColorSpace().GetDeviceProfile().ToUnsignedBytes()); //g
							blob.WriteBlob(dsaKey.GetPartResult().ToUnsignedBytes()); //y
						}
					}
					else if (GetKeyAlgorithmId() == 3) {
						ISignedContent ecKey = (ISignedContent) publicKey;
						if (ecKey != null) {
							// OpenSSH notation for ECDSA algorithms, as defined in RFC 5656, sections 6 - 8
							CurveNames point = new CurveNames();
							point.Curve = EcKeyData.GetCurveIdFromParams(ecKey.GetElement());
							point.X = CurveNames.LeftPad(EcKeyData.GetBytesOrNull(ecKey.GetSignedData().GetAffineXCoord()), point.CoordinateLength()); // Qx
							point.Y = CurveNames.LeftPad(EcKeyData.GetBytesOrNull(ecKey.GetSignedData().GetAffineYCoord()), point.CoordinateLength()); // Qy
							String curveName = EcKeyData.GetCurveName(point.Curve);
							blob.WriteString("ecdsa-sha2-" + curveName);
							blob.WriteString(curveName);
							blob.WriteBlob(point.GetEncodedPoint(false));
						}
					}
					else if (GetKeyAlgorithmId() == 4) {
						EdDsaPublicKey edKey = (EdDsaPublicKey) publicKey;
						// https://tools.ietf.org/html/draft-ietf-curdle-pkix-10#section-4
						if (edKey != null) {
							CurveNames point = new CurveNames();
							point.Curve = edKey.GetAlgorithmParams().GetAlgorithmId();
							point.PublicValue = edKey.GetPublicKeyBytes();
							// Curve id 3 writes the ssh-ed25519 name; any other curve id writes
							// ssh-ed448.
							if (point.Curve == 3) {
								blob.WriteString("ssh-ed25519");
							}
							else {
								blob.WriteString("ssh-ed448");
							}
							blob.WriteBlob(point.PublicValue);
						}
					}
				}
				if (blob.GetDataLength() > 0) {
					// calculate the fingerprint - typical format: da:c0:dd:ab:b7:15:dc:96:8f:ab:a4:f3:7e:be:9d:33:6b:db:de:66
					byte[] keyBlob = blob.ToArray();
					int hashId;
					// Names are compared ordinally: "SHA1" gives 7 and "SHA256" gives 15. Anything
					// else, including lowercase names, falls back to 6.
					if (StringHelper.EqualsOrdinal(hashAlgorithm, "SHA1")) {
						hashId = 7;
					}
					else if (StringHelper.EqualsOrdinal(hashAlgorithm, "SHA256")) {
						hashId = 15;
					}
					else {
						hashId = 6; // MD5
					}
					byte[] hex = StringHelper.EncodeAs(8, StringHelper.EncodeAs(hashId, keyBlob));
					int index = 0;
					// Takes two characters per step and puts a colon between pairs but not after
					// the last. Four characters abcd become "ab:cd".
					while (index < hex.Length) {
						fingerprint += ((char) hex[index++]).ToString();
						fingerprint += ((char) hex[index++]).ToString();
						if (index < hex.Length) {
							fingerprint += ":";
						}
					}
				}
			}
			catch (EngineException) {
			}
			return fingerprint;
		}

		public bool HasPrivateKey() {
			// Depends on certData's enabled flag, the same flag GetPemData uses to choose key XML.
			return certData != null && certData.GetIsEnabled();
		}

		public String GetEdCurveName() {
			// EdDSA curve name (Ed25519, etc.)
			if (GetKeyAlgorithmId() == 4) {
				EdDsaPrivateKey edKey = (EdDsaPrivateKey) GetPrivateKey();
				if (edKey != null) {
					return edKey.GetCurveName();
				}
			}
			return "";
		}

		public String GetIssuerCommonName() {
			// Goes through GetPfxContainer, which may throw 288. It returns the OID string of the
			// selected certificate's subject public key algorithm.
			CertificateStore container = GetPfxContainer();
			if (container.SelectedCertificate() != null) {
				return container.SelectedCertificate().Certificate
						  .Certificate
						  .Tbs
						  .SubjectPublicKey
						  .Algorithm
						  .AlgorithmOid
						  .oidString;
			}
			return "";
		}

		public String GetSubjectCommonName() {
			// Also goes through GetPfxContainer and returns the OID string of the selected
			// certificate's signature algorithm.
			CertificateStore container = GetPfxContainer();
			if (container.SelectedCertificate() != null) {
				return container.SelectedCertificate().Certificate
						 .Certificate
						 .Tbs
						 .SignatureAlgorithm
						 .AlgorithmOid
						 .oidString;
			}
			return "";
		}

		/// <summary>
		/// Looks at up to the first 5000 bytes. Any byte below 43 ('+') other than space, tab, CR
		/// or LF, or any byte above 122 ('z'), marks the data as binary and returns it unchanged.
		/// For example, a byte of 130 does this. Otherwise the data is decoded as armored base64.
		/// </summary>
		internal static byte[] NormalizeCertificateBytes(byte[] data) {
			// check to see if first 5000 bytes are binary or ascii
			int limit = 5000;
			if (data.Length < 5000) {
				limit = data.Length;
			}
			for (int i = 0; i < limit; i++) {
				if ((data[i] < 43 &&
					 data[i] != 32 &&
					 data[i] != 13 &&
					 data[i] != 10 &&
					 data[i] != 9) ||
					data[i] > 122) // any non-text byte: assume binary DER
				{
					return data;
				}
			}
			return StringHelper.DecodeArmoredBase64(data);
		}

		public void SetUseInternalApi(bool value) {
			useInternalApi = value;
		}

		/// <summary>
		/// The internal API is also used whenever PdfConstants.PlatformApiEnabled is false, whatever the flag
		/// says.
		/// </summary>
		public bool ShouldUseInternalApi() {
			// The platform API is disabled everywhere when PlatformApiEnabled is false, so then
			// the internal API is chosen whatever the flag says.
			return useInternalApi || !PdfConstants.PlatformApiEnabled;
		}

		public bool IsSmartCardStore() {
			return storeType == 20 || storeType == 23;
		}

		public bool MatchesCertificate(Certificate2 other) {
			try {
				// True when this certificate's issuer name equals the other's subject name and the
				// DER signature check passes. Any exception yields false.
				return CertificateHelper.SameName(GetIssuerDn(), other.GetSubjectDn()) &&
				CertificateHelper.VerifyCertificate(GetDerBytes(), other.GetDerBytes());
			}
			catch (Exception) {
				return false;
			}
		}

		public bool MatchesThis() {
			// Compares the certificate with itself, which tests whether it is self-issued and
			// self-verifying.
			return MatchesCertificate(this);
		}

		public Certificate4 ParseCertificateIdentity() {
			byte[] der = GetDerBytes();
			if (der == null || der.Length == 0) {
				return null;
			}
			AsnParser parser = new AsnParser(der);
			Certificate4 identity = new Certificate4();
			identity.ReadFrom(parser);
			return identity;
		}

		public override Object Clone() {
			// Shallow copy: the clone shares store, certData, extensions and pfxContainer, so
			// disposing either copy closes the store both use.
			return MemberwiseClone();
		}
	}
}
