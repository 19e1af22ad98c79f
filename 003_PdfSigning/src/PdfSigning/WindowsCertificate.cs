/*
 * Manages a certificate store on Windows for the PDF signing code. Store types below 6 are handled
 * natively, and types 6 and above are passed to the base class. WriteSection or
 * SetCertificateRange opens a store through OpenStore and keeps its handle in StoreHandle. The
 * lookup methods then record the matched certificate context in _certHandle, which the key,
 * property and export methods read, so a lookup must come before them. The generation methods
 * build a CERT_INFO from explicit dates or from a certificate request, then sign it with the
 * private key of an issuer found by the recorded subject and encoded data.
 */
using System;
using System.Text;
using System.Runtime;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using PdfSigning;
using App.Core;
using nsoftware.Sys.Internal.Public;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection.Emit;

namespace PdfSigning
{
	internal partial class WindowsCertificate : CertificateStoreBase, IPdfDocument, System.IDisposable
	{
		/// <summary>
		/// Set to true only after a PFX store has been opened successfully.
		/// </summary>
		public bool OwnsStore;
		/// <summary>
		/// Set by AddNode. SignAndEncode looks up the issuer in this certificate's store, and in
		/// this instance's own store while it is null.
		/// </summary>
		private Certificate2 _issuerCertificate;
		/// <summary>
		/// Caller-supplied bits that OpenStore ORs into the flags passed when importing a PFX
		/// store.
		/// </summary>
		private uint _storeFlags;
		/// <summary>
		/// Stays zero until OpenStore opens a store. It also stays zero when OpenStore is given
		/// null store data.
		/// </summary>
		protected IntPtr StoreHandle = System.IntPtr.Zero;
		/// <summary>
		/// Context of the last certificate found by FindCertificate. GetKeyType, Exists, GetValue,
		/// GetKeyMaterial, GetDatum and SignWithPlatformKey all read it.
		/// </summary>
		private IntPtr _certHandle = System.IntPtr.Zero;
		internal string DefaultPassword = "";
		private Utilities.ByteArrayList _entries = new Utilities.ByteArrayList();
		/// <summary>
		/// When false, OpenStore adds 32768 to the PFX import flags. When true, it adds nothing.
		/// </summary>
		private bool _persistKeys = true;
		public WindowsCertificate()
		{
		}

        /// <summary>
        /// Compact runs only on an explicit dispose; the base class still runs on both paths.
        /// </summary>
        public override void DisposeCore(bool disposing)
        {
			if (disposing)
			{
				Compact();
			}
			base.DisposeCore(disposing);
        }
        
        /// <summary>
        /// Accepts 0 through 23; for example, 24 or -1 throws error 202. It only records the type;
        /// no store is opened until certificate data is set.
        /// </summary>
        public void SetCertStoreType(int storeType)
        {
			if ((storeType < 0) || (storeType >= 24))
			{
				throw new PdfException(202, ("Invalid cert store type."));
			}
			ProviderType = storeType;
        }
        
        public int GetCertStoreType()
        {
			return ProviderType;
        }
        
        public void SetCertificate(byte[] data)
        {
			SetCertificateRange(data, 0, data.Length);
        }
        
        /// <summary>
        /// The copy is stored in RawData before the empty check. Empty data closes the current
        /// store and returns. Otherwise the store opens with the current ProviderType and password,
        /// so the type and password must be set before this call.
        /// </summary>
        public void SetCertificateRange(byte[] data, int offset, int length)
        {
			RawData = StringUtil.CopyOf(data, offset, length);
			if (((data == null) || (data.Length == 0)))
			{
				Compact();
				return;
			}
			WriteSection(ProviderType, RawData, SourceName);
        }
        
        public byte[] GetCertificate()
        {
			return RawData;
        }
        
        public void SetPassword(string password)
        {
			// The password is kept in SourceName, which OpenStore and WriteSection also pass on.
			SourceName = password;
        }
        
        public string GetPassword()
        {
			// A missing password reads back as an empty string, not null.
			if ((SourceName == null))
			{
				return ("");
			}
			return SourceName;
        }
        
        public void SetStoreFlags(uint flags)
        {
			_storeFlags = flags;
        }
        
        public uint GetStoreFlags()
        {
			return _storeFlags;
        }
        
        internal IntPtr GetStoreHandle()
        {
			return StoreHandle;
        }
        
        public override void WriteSection(int storeType, byte[] store, string password)
        {
			// Types 6 and above go to the base implementation. Lower types open a native store in
			// writable mode.
			if ((storeType >= 6))
			{
				base.WriteSection(storeType, store, password);
				return;
			}
			OpenStore(storeType, store, password, false);
        }
        
        internal void OpenStore(int storeType, byte[] store, string password, bool readOnly)
        {
			// Any store opened earlier is released before the new one is opened.
			Compact();
			if (((storeType == 4) || (storeType == 5)))
			{
				string message = ("Functionality not available: cannot open certificate store type \"" + (storeType + "\" in Windows."));
				throw new PdfException(ErrorPlatformUnavailable, message);
			}
			// With null store data nothing is opened, but the type, data and password below are
			// still recorded.
			if ((store != null))
			{
				// The unsigned cast lets one comparison accept types 0 and 1. Here the store bytes
				// are read as a string and passed to OpenCertStore.
				if ((((uint)(storeType)) <= 1))
				{
					int flags = 0;
					// Type 0 and type 1 set different flag bits. readOnly adds another bit, and
					// FlagCompactFormat is always added.
					if ((storeType == 0))
					{
						flags |= 65536;
					}
					else
					{
						flags |= 131072;
					}
					if (readOnly)
					{
						flags |= 32768;
					}
					flags |= FlagCompactFormat;
					StoreHandle = CryptoHelper.OpenCertStore(flags, StringUtil.GetString(store));
				}
				else
				{
					// The unsigned cast of storeType - 2 matches only types 2 and 3. Type 2 treats
					// the bytes as a file path to read, and type 3 treats them as the PFX content
					// itself.
					if ((((uint)((storeType - 2))) <= 1))
					{
						OperatingSystem os = System.Environment.OSVersion;
						if (((os.Platform == System.PlatformID.WinCE) && (os.Version.Major < 5)))
						{
							string unsupported = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
							throw new PdfException(ErrorPlatformUnavailable, unsupported);
						}
						byte[] pfxData = store;
						if ((storeType == 2))
						{
							pfxData = CertificateBuilder.ReadAllFileBytes(StringUtil.GetString(store));
						}
						// Data that is not DER is decoded first, using mode 1 of
						// StringUtil.DecodeEncoded.
						if (!StringUtil.IsDerEncoded(pfxData))
						{
							pfxData = StringUtil.DecodeEncoded(1, pfxData);
						}
						try
						{
							// Example: with _storeFlags 0 and _persistKeys false, the flags passed
							// are 32768.
							uint pfxFlags = (_storeFlags | (uint)((_persistKeys ? 0u : 32768u)));
							StoreHandle = nsoftware.Sys.Internal.Public.CertLib.OpenPFXStore(pfxData, password, pfxFlags);
						}
						catch (NSSystemException ex)
						{
							// Import failures are rethrown as error 271, keeping the inner
							// exception.
							throw new PdfException(ex, 271, ex.Message);
						}
						OwnsStore = true;
					}
				}
			}
			// These are recorded on every path that does not throw, including the null-store path.
			ProviderType = storeType;
			RawData = store;
			SourceName = password;
        }
        
        public override CertificateInfo GetNode(string thumbprint)
        {
			// A lookup by thumbprint only; the other criteria are left empty.
			return FindCertificate("", "", "", null, thumbprint);
        }
        
        public override CertificateInfo GetNodeWithData(string subject, byte[] encoded)
        {
			// A lookup by subject and encoded certificate, with no issuer, serial or thumbprint.
			return FindCertificate("", "", subject, encoded, null);
        }
        
        public override CertificateInfo GetNamed(string issuer, string serialNumber)
        {
			// A lookup by issuer and serial number.
			return FindCertificate(issuer, serialNumber, "", null, null);
        }
        
        protected internal override CertificateInfo FindCertificate(string issuer, string serialNumber, string subject, byte[] encoded, string thumbprint)
        {
			// The subject and a clone of the encoded bytes are stored first. The base path,
			// GetHandle and SignAndEncode read these values later.
			SelectedSubject = subject;
			LastFingerprint = StringUtil.Clone(encoded);
			if ((ProviderType >= 6))
			{
				return base.FindCertificate(issuer, serialNumber, SelectedSubject, LastFingerprint, thumbprint);
			}
			// A non-empty thumbprint takes precedence over every other criterion. It is decoded
			// from hex before the search.
			if (((thumbprint != null) && (thumbprint.Length > 0)))
			{
				byte[] hash = StringUtil.HexToBytes(thumbprint);
				_certHandle = nsoftware.Sys.Internal.Public.CertLib.FindCertThumbprint(StoreHandle, hash);
				// When nothing is found, the context is zero and an empty CertificateInfo is
				// returned.
				return CreateCertificateInfo(_certHandle);
			}
			_certHandle = FindCertHandle(issuer, serialNumber, SelectedSubject, LastFingerprint);
			return CreateCertificateInfo(_certHandle);
        }
        
        /// <summary>
        /// An issuer and serial number, when both are non-empty, win over the other criteria.
        /// Otherwise the search uses the subject and encoded data, and the final argument is true
        /// only for the PFX types 2 and 3. Library failures become error 272.
        /// </summary>
        public IntPtr FindCertHandle(string issuer, string serialNumber, string subject, byte[] encoded)
        {
			try
			{
				if (((issuer.Length > 0) && (serialNumber.Length > 0)))
				{
					return nsoftware.Sys.Internal.Public.CertLib.FindCertIssuer(StoreHandle, issuer, serialNumber);
				}
				if (((encoded != null) && (encoded.Length != 0)))
				{
					// Passes the encoded data through CertificateBuilder.StripPrivateKeyWrapper
					// before it is used as a search criterion.
					encoded = CertificateBuilder.StripPrivateKeyWrapper(encoded);
				}
				return nsoftware.Sys.Internal.Public.CertLib.FindCert(StoreHandle, subject, encoded, ((ProviderType == 3) || (ProviderType == 2)));
			}
			catch (NSSystemException ex)
			{
				throw new PdfException(ex, 272, ex.Message);
			}
        }
        
        /// <summary>
        /// A zero context yields an empty info object. The MD5, SHA1 and SHA256 thumbprints are
        /// computed here from the DER bytes as hex, not read from the store.
        /// </summary>
        private static CertificateInfo CreateCertificateInfo(IntPtr context)
        {
			CertificateInfo info = new CertificateInfo();
			if ((context == System.IntPtr.Zero))
			{
				return info;
			}
			byte[] encoded = nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(context);
			info.SetEncoded(encoded);
			info.SetEffectiveDate(nsoftware.Sys.Internal.Public.CertLib.GetEffectiveDate(context));
			info.SetExpirationDate(nsoftware.Sys.Internal.Public.CertLib.GetExpirationDate(context));
			info.SetExtensions(GetExtensions(context));
			info.SetIssuer(nsoftware.Sys.Internal.Public.CertLib.GetIssuer(context));
			info.SetIssuerAsn(CertificateBuilder.EncodeBytes(nsoftware.Sys.Internal.Public.CertLib.GetIssuerAsn(context), true));
			info.SetPublicKeyAlgorithm(nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyAlgorithm(context));
			info.SetPublicKeyLength(nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyLength(context));
			info.SetSerialNumber(nsoftware.Sys.Internal.Public.CertLib.GetSerialNumber(context));
			info.SetSignatureAlgorithm(nsoftware.Sys.Internal.Public.CertLib.GetSignatureAlgorithm(context));
			info.SetSubject(nsoftware.Sys.Internal.Public.CertLib.GetSubject(context));
			info.SetSubjectAsn(CertificateBuilder.EncodeBytes(nsoftware.Sys.Internal.Public.CertLib.GetSubjectAsn(context), true));
			info.SetThumbprintMD5(CertificateBuilder.ComputeHexHash("MD5", encoded));
			info.SetThumbprintSHA1(CertificateBuilder.ComputeHexHash("SHA1", encoded));
			info.SetThumbprintSHA256(CertificateBuilder.ComputeHexHash("SHA256", encoded));
			info.SetVersion(nsoftware.Sys.Internal.Public.CertLib.GetVersion(context));
			info.SetFriendlyName(nsoftware.Sys.Internal.Public.CertLib.GetFriendlyName(context));
			return info;
        }
        
        public int GetKeyType()
        {
			return GetKeyTypeOf(_certHandle);
        }
        
        private int GetKeyTypeOf(IntPtr context)
        {
			// A value from GetCount is used as-is unless it is -1. Only then is the key type
			// derived from the algorithm name.
			int keyType = GetCount();
			if ((keyType == -1))
			{
				// The mapping is: null gives 0, "RSA_RSA" gives 1, "X957_DSA" gives 2,
				// "IdEcPublicKey" gives 3, "EdDSA" gives 4, and any other name gives 255.
				string algorithm = nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyAlgorithm(context);
				if ((algorithm == null))
				{
					keyType = 0;
				}
				else
				{
					if (algorithm.Equals("RSA_RSA"))
					{
						keyType = 1;
					}
					else
					{
						if (algorithm.Equals("X957_DSA"))
						{
							keyType = 2;
						}
						else
						{
							if (algorithm.Equals("IdEcPublicKey"))
							{
								keyType = 3;
							}
							else
							{
								if (algorithm.Equals("EdDSA"))
								{
									keyType = 4;
								}
								else
								{
									keyType = 255;
								}
							}
						}
					}
				}
			}
			return keyType;
        }
        
        private byte[] GetPublicKeyBytes(IntPtr context)
        {
			// Returns the shared empty array when GetPublicKey finds no key.
			byte[] result = SecurityProviderBase.EmptyBytes;
			IPublicKeyInfo key = GetPublicKey(context);
			if ((key != null))
			{
				result = key.GetEncoded();
			}
			return result;
        }
        
        public IPublicKeyInfo GetKeyMaterial()
        {
			return GetPublicKey(_certHandle);
        }
        
        /// <summary>
        /// Walks the extensions by passing the previous extension pointer back in,
        /// GetExtensionCount times. A count of zero returns an empty list.
        /// </summary>
        private static Utilities.ByteArrayList GetExtensions(IntPtr context)
        {
			Utilities.ByteArrayList extensions = new Utilities.ByteArrayList();
			IntPtr extension = System.IntPtr.Zero;
			int count = nsoftware.Sys.Internal.Public.CertLib.GetExtensionCount(context);
			int index = 0;
			while ((index < count))
			{
				extension = nsoftware.Sys.Internal.Public.CertLib.GetNextExtension(context, extension);
				string oid = nsoftware.Sys.Internal.Public.CertLib.GetExtensionOid(extension);
				byte[] value = nsoftware.Sys.Internal.Public.CertLib.GetExtensionValue(extension);
				bool critical = nsoftware.Sys.Internal.Public.CertLib.GetExtensionCritical(extension);
				extensions.Add(new X509Extension(oid, value, critical));
				index = (index + 1);
			}
			return extensions;
        }
        
        /// <summary>
        /// The native path returns the leaf key as PEM under "PRIVATE KEY", in ASCII. With no key,
        /// it returns PEM wrapping of empty bytes.
        /// </summary>
        public override string GetName(string name)
        {
			if ((ProviderType >= 6))
			{
				return base.GetName(name);
			}
			byte[] bytes = SecurityProviderBase.EmptyBytes;
			AsymmetricKey key = GetLeaf(name);
			if ((key != null))
			{
				bytes = key.GetEncoded();
			}
			return StringUtil.GetAsciiString(StringUtil.ToPem(bytes, "PRIVATE KEY"));
        }
        
        /// <summary>
        /// Copies the range and then reverses the copy, leaving the input untouched. Example:
        /// {1,2,3,4} with offset 1 and length 2 gives {3,2}.
        /// </summary>
        private byte[] ReverseRange(byte[] data, int offset, int length)
        {
			byte[] result = StringUtil.CopyOf(data, offset, length);
			System.Array.Reverse(((System.Array)(result)));
			return result;
        }
        
        public bool IsPersistKeys()
        {
			return _persistKeys;
        }
        
        public void SetPersistKeys(bool persistKeys)
        {
			_persistKeys = persistKeys;
        }
        
        public override bool Exists(string name)
        {
			if ((ProviderType >= 6))
			{
				return base.Exists(name);
			}
			// With no certificate selected, the answer is false.
			if ((_certHandle == System.IntPtr.Zero))
			{
				return false;
			}
			int size = 0;
			// A size query with a null buffer. A non-zero size means property 6 is present, the
			// same test AddContext uses for its key flag.
			nsoftware.Sys.Internal.Public.WinSSL.CertGetCertificateContextProperty(_certHandle, 6, System.IntPtr.Zero, ref size);
			return (size > 0);
        }
        
        public override string GetValue(string name)
        {
			if ((ProviderType >= 6))
			{
				return base.GetValue(name);
			}
			// Returns the private key container of the selected certificate. SignWithPlatformKey
			// uses this to name the key it exports.
			return nsoftware.Sys.Internal.Public.CertLib.GetPrivateKeyContainer(_certHandle);
        }
        
        internal void AddToStore(IntPtr context, int disposition)
        {
			// Add failures become error 282.
			try
			{
				nsoftware.Sys.Internal.Public.CertLib.AddCertificateToStore(StoreHandle, context, disposition);
			}
			catch (NSSystemException ex)
			{
				throw new PdfException(ex, 282, ex.Message);
			}
        }
        
        internal void AddEncodedToStore(byte[] encoded, int disposition, ref IntPtr context)
        {
			try
			{
				// The resulting context is returned through the ref parameter; failures become
				// error 282.
				nsoftware.Sys.Internal.Public.CertLib.AddEncodedCertToStore(StoreHandle, encoded, disposition, ref context);
			}
			catch (NSSystemException ex)
			{
				throw new PdfException(ex, 282, ex.Message);
			}
        }
        
        internal IntPtr FindNextInStore(int encodingType, int findType, IntPtr previous)
        {
			// With no open store, the enumeration yields _certHandle once, then zero once it has
			// been returned as previous. If _certHandle is zero, it yields zero at once.
			if ((StoreHandle == System.IntPtr.Zero))
			{
				if ((previous != _certHandle))
				{
					return _certHandle;
				}
				return System.IntPtr.Zero;
			}
			return nsoftware.Sys.Internal.Public.WinSSL.CertFindCertificateInStore(StoreHandle, encodingType, 0u, findType, System.IntPtr.Zero, previous);
        }
        
        internal void DeleteFromStore(IntPtr context)
        {
			// A false result is reported as error 287.
			if ((!nsoftware.Sys.Internal.Public.WinSSL.CertDeleteCertificateFromStore(context)))
			{
				throw new PdfException(287, "Can't delete certificate.");
			}
        }
        
        /// <summary>
        /// The native path reports every certificate in the store to the manager as PEM, with its
        /// subject, issuer and serial number. The final flag is true when property 6 exists, which
        /// is the same test Exists uses.
        /// </summary>
        public override void AddContext(CertificateManager manager)
        {
			if ((ProviderType >= 6))
			{
				base.AddContext(manager);
				return;
			}
			SetError(null);
			int encodingType = 65537;
			IntPtr current = System.IntPtr.Zero;
			IntPtr previous = System.IntPtr.Zero;
			while (true)
			{
				// Checked before each step of the enumeration, so a pending error can stop the
				// loop between certificates.
				ThrowPendingException();
				current = FindNextInStore(encodingType, 0, previous);
				// The current context is passed back in as previous to move on to the next
				// certificate.
				previous = current;
				if ((current == System.IntPtr.Zero))
				{
					break;
				}
				ThrowPendingException();
				string subject = nsoftware.Sys.Internal.Public.CertLib.GetSubject(current);
				string issuer = nsoftware.Sys.Internal.Public.CertLib.GetIssuer(current);
				string serialNumber = nsoftware.Sys.Internal.Public.CertLib.GetSerialNumber(current);
				int keySize = 0;
				nsoftware.Sys.Internal.Public.WinSSL.CertGetCertificateContextProperty(current, 6, System.IntPtr.Zero, ref keySize);
				byte[] encoded = nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(current);
				encoded = StringUtil.ToPem(encoded, "CERTIFICATE");
				manager.ReportCertList(encoded, subject, issuer, serialNumber, ((keySize > 0)));
			}
        }
        
        /// <summary>
        /// Creates a context from the encoded certificate and generates a key name from 16 random
        /// bytes in hex. It links that name and the provider string to the context, imports the key
        /// blob under that name, and finally adds the context to the store.
        /// </summary>
        public void CreatePlatformCertificate(KeyStoreEntry key, byte[] encoded, int disposition, string password)
        {
			string providerName = "Microsoft Platform Crypto Provider";
			byte[] keyBlob = CertificateBuilder.ExportCryptoApiBlob(key);
			// Flag 32 applies only when ProviderType is 1. keySpec is 2 for EC keys and 1 for all
			// others.
			uint flags = ((ProviderType == 1) ? 32u : 0u);
			int keySpec = (key.IsEc() ? 2 : 1);
			IntPtr context = nsoftware.Sys.Internal.Public.WinSSL.CertCreateCertificateContext(65537, encoded, encoded.Length);
			TextBuilder keyName = new TextBuilder();
			byte[] random = CryptoEngine.GenerateRandomBytes(16);
			keyName.AppendHex(random);
			keyName.Finish();
			nsoftware.Sys.Internal.Public.CertMgrLib.CertSetCertificateContextProperty(keyName.GetText(), providerName, 0, 0, context);
			NetworkInterop.ImportCngKey(keyName.GetText(), keyBlob, flags, keySpec, providerName, CertificateBuilder.GetPublicKeyOid(key.KeyType), password);
			AddToStore(context, disposition);
        }
        
        public CertificateStore SignWithPlatformKey(EncryptedContentInfo content, string password, string exportFormat, string exportPassword, string encryptionAlgorithm, string macAlgorithm)
        {
			string providerName = "Microsoft Platform Crypto Provider";
			// The key is exported from the container of the selected certificate, so a lookup must
			// have set _certHandle first.
			KeyStoreEntry key = CertificateBuilder.ImportPublicKey(NetworkInterop.ExportCngKey(GetValue(""), providerName, exportFormat, exportPassword));
			// The PFX bytes are built from the content, the password and the exported key, then
			// loaded into a new CertificateStore.
			byte[] pfx = CertificateBuilder.ExportPfx(content, password, key, null, encryptionAlgorithm, macAlgorithm);
			CertificateStore store = new CertificateStore();
			CertificateBuilder.LoadKeyData(store, pfx, password);
			return store;
        }
        
        public override void AddSignature(string subject, int serialNumber, int startDays, int validDays, Certificate2 issuer, CertificateInfo info, Utilities.ByteArrayList extensions, string signatureAlgorithm, int keyLength, string keyUsage, string friendlyName, string keyPassword, string provider)
        {
			// Only the subject, serial, dates, algorithm, key length and key usage are used here.
			// AddSignature passes true and AddNode passes false as the seventh argument.
			GenerateCertificate(subject, serialNumber, startDays, validDays, signatureAlgorithm, keyLength, true, keyUsage);
        }
        
        public override void AddNode(string subject, int serialNumber, int startDays, int validDays, Certificate2 issuer, CertificateInfo info, Utilities.ByteArrayList extensions, string signatureAlgorithm, int keyLength, string keyUsage, string friendlyName, string keyPassword)
        {
			// These values are what SignAndEncode later searches for in order to find the issuer
			// context and its private key.
			SelectedSubject = issuer.GetSubjectIdentifier();
			LastFingerprint = issuer.GetPemData();
			_issuerCertificate = issuer;
			GenerateCertificate(subject, serialNumber, startDays, validDays, signatureAlgorithm, keyLength, false, keyUsage);
        }
        
        private CERT_INFO CreateCertInfo(CRYPT_BLOB subject, int serialNumber, int startDays, int validDays)
        {
			return BuildCertInfo(subject, serialNumber, startDays, validDays, "1.2.840.113549.1.1.5");
        }
        
        /// <summary>
        /// Version field 2 with no extensions. A serial of 0 is replaced by the low 32 bits of the
        /// current tick count. The serial is written as 4 bytes in machine byte order from
        /// BitConverter.
        /// </summary>
        private CERT_INFO BuildCertInfo(CRYPT_BLOB subject, int serialNumber, int startDays, int validDays, string algorithmOid)
        {
			CERT_INFO info;
			info = default(CERT_INFO);
			info.dwVersion = 2u;
			info.cExtension = 0u;
			info.Subject = subject;
			if ((serialNumber == 0))
			{
				serialNumber = (int)System.DateTime.Now.Ticks;
			}
			byte[] serialBytes = System.BitConverter.GetBytes(serialNumber);
			info.SerialNumber.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(serialBytes.Length);
			System.Runtime.InteropServices.Marshal.Copy(serialBytes, 0, info.SerialNumber.pbData, serialBytes.Length);
			info.SerialNumber.cbData = serialBytes.Length;
			// The OID is passed with a trailing NUL terminator.
			nsoftware.Sys.Internal.Public.CertMgrLib.SetCertInfoSignatureAlg(StringUtil.StringToBytes((algorithmOid + "\0")), ref info);
			// Example: startDays -1 and validDays 365 make the certificate valid from one day ago
			// until 364 days from now, in UTC.
			System.DateTime notBefore = System.DateTime.UtcNow.AddDays(startDays);
			MYFILETIME fileTime;
			fileTime = default(MYFILETIME);
			SYSTEMTIME systemTime;
			systemTime = default(SYSTEMTIME);
			systemTime.wYear = ((short)(notBefore.Year));
			systemTime.wMonth = ((short)(notBefore.Month));
			systemTime.wDay = ((short)(notBefore.Day));
			systemTime.wHour = ((short)(notBefore.Hour));
			systemTime.wMinute = ((short)(notBefore.Minute));
			systemTime.wSecond = ((short)(notBefore.Second));
			systemTime.wMilliseconds = ((short)(notBefore.Millisecond));
			systemTime.wDayOfWeek = ((short)(notBefore.DayOfWeek));
			// Each date goes through a SYSTEMTIME to FILETIME conversion. The same structs are
			// reused for NotAfter, with every field overwritten.
			nsoftware.Sys.Internal.Public.RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotBefore = fileTime;
			System.DateTime notAfter = notBefore.AddDays(validDays);
			systemTime.wYear = ((short)(notAfter.Year));
			systemTime.wMonth = ((short)(notAfter.Month));
			systemTime.wDay = ((short)(notAfter.Day));
			systemTime.wHour = ((short)(notAfter.Hour));
			systemTime.wMinute = ((short)(notAfter.Minute));
			systemTime.wSecond = ((short)(notAfter.Second));
			systemTime.wMilliseconds = ((short)(notAfter.Millisecond));
			systemTime.wDayOfWeek = ((short)(notAfter.DayOfWeek));
			nsoftware.Sys.Internal.Public.RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotAfter = fileTime;
			return info;
        }
        
        public override string FormatBytes(byte[] request, int serialNumber, int startDays, int validDays, string hashAlgorithm)
        {
			byte[] der;
			try
			{
				// Tries the "NEW CERTIFICATE REQUEST" PEM label first and falls back to
				// "CERTIFICATE REQUEST" if that throws.
				der = StringUtil.FromPem(request, "NEW CERTIFICATE REQUEST");
			}
			catch
			{
				der = StringUtil.FromPem(request, "CERTIFICATE REQUEST");
			}
			int size = 2048;
			byte[] decoded = new byte[size];
            // The decoded request must fit in 2048 bytes; a failed decode throws CSystemException.
            if (!nsoftware.Sys.Internal.Public.WinSSL.CryptDecodeObject(65537, 4u, der, der.Length, 0u, decoded, ref size)) { throw new CSystemException(); }
			nsoftware.Sys.Internal.Public.CERT_REQUEST_INFO requestInfo = nsoftware.Sys.Internal.Public.CertMgrLib.SetCSR(decoded);
			// The default is the same OID as the "sha1" case, so any unrecognised hash name falls
			// back to it. The comparison ignores case; for example, "SHA256" selects the ".11"
			// OID.
			string algorithmOid = "1.2.840.113549.1.1.5";
			if (((hashAlgorithm.ToLower().Equals("md2"))))
			{
				algorithmOid = "1.2.840.113549.1.1.2";
			}
			else
			{
				if (((hashAlgorithm.ToLower().Equals("md5"))))
				{
					algorithmOid = "1.2.840.113549.1.1.4";
				}
				else
				{
					if (((hashAlgorithm.ToLower().Equals("sha1"))))
					{
						algorithmOid = "1.2.840.113549.1.1.5";
					}
					else
					{
						if (((hashAlgorithm.ToLower().Equals("sha256"))))
						{
							algorithmOid = "1.2.840.113549.1.1.11";
						}
						else
						{
							if (((hashAlgorithm.ToLower().Equals("sha384"))))
							{
								algorithmOid = "1.2.840.113549.1.1.12";
							}
							else
							{
								if (((hashAlgorithm.ToLower().Equals("sha512"))))
								{
									algorithmOid = "1.2.840.113549.1.1.13";
								}
							}
						}
					}
				}
			}
			// The subject and public key come from the request. The issuer is filled in later by
			// SignAndEncode.
			CERT_INFO certInfo = BuildCertInfo(requestInfo.Subject, serialNumber, startDays, validDays, algorithmOid);
			certInfo.SubjectPublicKeyInfo = requestInfo.SubjectPublicKeyInfo;
			return StringUtil.GetAsciiString(StringUtil.ToPem(SignAndEncode(certInfo), "CERTIFICATE"));
        }
        
        private byte[] SignAndEncode(CERT_INFO certInfo)
        {
			// The signed certificate must fit in 3000 bytes. The result is trimmed to the size
			// returned.
			int size = 3000;
			byte[] buffer = new byte[size];
			// If _issuerCertificate belongs to a store that is not a WindowsCertificate,
			// issuerStore is null and the issuer lookup fails below.
			WindowsCertificate issuerStore = ((_issuerCertificate != null) ? (_issuerCertificate.GetStore() as WindowsCertificate) : this);
			IntPtr issuerContext = System.IntPtr.Zero;
			if ((issuerStore != null))
			{
				issuerContext = issuerStore.FindCertHandle("", "", SelectedSubject, LastFingerprint);
			}
			// A missing issuer context or issuer info is reported as error 144.
			if (((issuerContext == System.IntPtr.Zero) || (nsoftware.Sys.Internal.Public.CertMgrLib.GetCertInfo(issuerContext) == System.IntPtr.Zero)))
			{
				throw new PdfException(144, "Can't find Issuer certificate.");
			}
			certInfo.Issuer = nsoftware.Sys.Internal.Public.CertMgrLib.GetIssuerBlob(issuerContext);
			IntPtr provider = System.IntPtr.Zero;
			int keySpec = 0;
			bool callerFree = false;
			// Failing to acquire the issuer's private key raises error 286; signing failures
			// become error 283.
			if ((!nsoftware.Sys.Internal.Public.WinSSL.CryptAcquireCertificatePrivateKey(issuerContext, 1u, ref provider, ref keySpec, ref callerFree)))
			{
				string message = "Cannot acquire Issuer private key.";
				throw new PdfException(286, message);
			}
			try
			{
				nsoftware.Sys.Internal.Public.CertMgrLib.CryptSignAndEncodeCertificate(provider, keySpec, certInfo, certInfo.SignatureAlgorithm, buffer, ref size);
			}
			catch (NSSystemException ex)
			{
				throw new PdfException(ex, 283, ex.Message);
			}
			byte[] result = new byte[size];
			System.Array.Copy(((System.Array)(buffer)), 0, ((System.Array)(result)), 0, size);
			return result;
        }
        
        public override IPublicKeyInfo GetDatum(string name, byte[] data)
        {
			// The native path ignores name and data and returns the public key of the selected
			// certificate.
			if ((ProviderType >= 6))
			{
				return base.GetDatum(name, data);
			}
			return GetPublicKey(_certHandle);
        }
        
        protected internal static IntPtr DecodeCertificate(string path)
        {
			// Reads the file bytes and builds a context through CreateCertContext.
			return CreateCertContext(CertificateBuilder.ReadAllFileBytes(path));
        }
        
        protected internal static IntPtr CreateCertContext(byte[] encoded)
        {
			// Empty or null input and undecodable data both raise error 280. The decode failure
			// includes the last system error text.
			if (((encoded == null) || (encoded.Length == 0)))
			{
				string emptyMessage = "The certificate could not be decoded: certificate data is empty.";
				throw new PdfException(280, emptyMessage);
			}
			encoded = CertificateBuilder.StripPrivateKeyWrapper(encoded);
			IntPtr context = nsoftware.Sys.Internal.Public.WinSSL.CertCreateCertificateContext(65537, encoded, encoded.Length);
			if ((context == System.IntPtr.Zero))
			{
				string message = ("The certificate could not be decoded: " + nsoftware.Sys.Internal.Public.NSSystem.FormatLastError());
				throw new PdfException(280, message);
			}
			return context;
        }
        
        public override IntPtr GetHandle()
        {
			// Only for types 6 and above with no handle yet. It scans Certificates in order, and
			// the first entry whose subject name equals SelectedSubject gets a context created for
			// it.
			if (((_certHandle == System.IntPtr.Zero) && (ProviderType >= 6)))
			{
				CertificateEntry selected = null;
				int index = 0;
				while ((index < Certificates.Count))
				{
					CertificateEntry entry = ((CertificateEntry)Certificates.GetAt(index));
					if (CertificateStoreBase.GetSubjectName(entry.Certificate).Equals(SelectedSubject))
					{
						selected = entry;
						break;
					}
					index = (index + 1);
				}
				if ((selected != null))
				{
					_certHandle = CreateCertContext(GetRawBytes(selected.Certificate));
					SetHandle(FindHandle(CertificateStoreBase.GetSubjectName(selected.Certificate)));
				}
			}
			// On native types this is the context from the last lookup, or zero if there has been
			// none.
			return _certHandle;
        }
        
        /// <summary>
        /// Writes up to length bytes from offset and zero-fills any shortfall. Example: with 10
        /// bytes of data, offset 8 and length 5, it writes 2 bytes and then 3 zeros.
        /// </summary>
        private void WritePadded(ByteBuffer buffer, byte[] data, int offset, int length)
        {
			int padding = 0;
			if (((data.Length - offset) < length))
			{
				padding = (length - (data.Length - offset));
				length = (length - padding);
			}
			buffer.Write(data, offset, length);
			int index = 0;
			while ((index < padding))
			{
				buffer.WriteByte(0);
				index = (index + 1);
			}
        }
        
        /// <summary>
        /// Reverses the array in place and returns the same instance.
        /// </summary>
        private static byte[] ReverseBytes(byte[] data)
        {
			System.Array.Reverse(((System.Array)(data)), 0, data.Length);
			return data;
        }
    }
}
