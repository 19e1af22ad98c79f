/*
 * Wraps Windows certificate stores for a PDF signing library, reached through the base class's
 * document-style methods. Store types 0 to 5 are handled here through CryptoAPI, and types 6 and
 * above are passed to the base class. OpenStore opens a system store by name or a PFX blob or file
 * and keeps the store handle. SelectCertificate then picks a certificate context that later key,
 * property and handle queries read. The same state drives creating and importing certificates and
 * signing requests: the store handle, the current context, and SelectedId and LastResult, which
 * name an issuer.
 */
using System;
using System.Text;
using nsoftware.Sys.Internal.Public;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Holds one open native store handle and one current certificate context at a time; both are
	/// replaced, not accumulated, as stores are reopened and certificates selected.
	/// </summary>
	internal class CertificateStore2 : CertificateStoreBase, IPdfDocumentHandle, IDisposable
	{
		/// <summary>
		/// Set to true in OpenStore once a PFX store opens; opening a system store leaves it
		/// unchanged.
		/// </summary>
		public bool IsOpened;
		/// <summary>
		/// Set by CreateSignatureField; SignCertificate searches this certificate's store for the
		/// issuer, or this store when it is null.
		/// </summary>
		private Certificate2 issuerCertificate;
		/// <summary>
		/// ORed into the import flags each time OpenStore opens a PFX store.
		/// </summary>
		private uint pfxFlags;
		/// <summary>
		/// Stays zero until OpenStore opens a type 0 to 3 store; FindInStore treats zero as "no
		/// store" and enumerates only the current context.
		/// </summary>
		protected nint storeHandle = IntPtr.Zero; // the certificate store handle (HCERTSTORE)
		/// <summary>
		/// Replaced by SelectCertificate, GetDocumentHandle and ReleaseDocument; only
		/// ReleaseDocument frees the context it replaces.
		/// </summary>
		private nint currentCertificate = IntPtr.Zero; // effective cert
		internal string displayName = "";
		private ObjectList items = new ObjectList();
		/// <summary>
		/// When false, OpenStore adds 0x8000 to the PFX import flags; it has no effect on system
		/// stores.
		/// </summary>
		private bool exportable = true;
		// CERT_STORE_OPEN_EXISTING_FLAG: a system store is opened, never created.
		private const int StoreLocation = 0x00004000;

		#region Constructors

		public CertificateStore2() : base()
		{
			// no action needed
		}

		/// <summary>
		/// The store is closed only on an explicit dispose; the base class is disposed either way.
		/// </summary>
		public override void Dispose(bool disposing)
		{
			if (disposing)
			{
				CloseDocument();
			}
			base.Dispose(disposing);
		}

		#endregion

		public void SetStoreType(int storeType)
		{
			// Accepts 0 to 23; for example 24 or -1 raises error 202 and leaves ContentType as it
			// was.
			if (storeType < 0 || storeType >= 24)
			{
				throw new EngineException(202, "Invalid cert store type.");
			}
			ContentType = storeType;
		}

		public int GetStoreType()
		{
			return ContentType;
		}

		public void SetCertificate(byte[] data)
		{
			SetCertificateRange(data, 0, data.Length);
		}

		public void SetCertificateRange(byte[] data, int offset, int length)
		{
			// RawData is recorded before the check, so an empty range still replaces it. Opening
			// uses the current ContentType and Password, so SetStoreType and SetPassword must be
			// called before this.
			RawData = StringHelper.Range(data, offset, length);
			// Empty data closes the open store instead of opening one.
			if (data == null || data.Length == 0)
			{
				CloseDocument();
				return;
			}
			WriteDocumentPage(ContentType, RawData, Password);
		}

		public byte[] GetCertificate()
		{
			return RawData;
		}

		public void SetPassword(string password)
		{
			Password = password;
		}

		public string GetPassword()
		{
			// A null password is reported as an empty string; FindPrivateKey relies on this when
			// building a PFX.
			if (Password == null)
			{
				return "";
			}
			return Password;
		}

		public void SetFlags(uint flags)
		{
			pfxFlags = flags;
		}

		public uint GetFlags()
		{
			return pfxFlags;
		}

		internal nint GetStoreHandle()
		{
			return storeHandle;
		}

		public override void WriteDocumentPage(int storeType, byte[] storeB, string storePassword)
		{
			// Types 0 to 5 are native CryptoAPI stores handled here; every higher type belongs to
			// the base class.
			if (storeType < 6)
			{
				OpenStore(storeType, storeB, storePassword, false);
			}
			else
			{
				base.WriteDocumentPage(storeType, storeB, storePassword);
			}
		}

		internal void OpenStore(int storeType, byte[] storeData, string storePassword, bool openExisting)
		{
			// The previous store is closed first, so a failed open leaves no store from an earlier
			// call.
			CloseDocument();

			// Types 4 and 5 are rejected before the data is examined.
			if (storeType == 4 || storeType == 5)
			{
				string ba = "Functionality not available: cannot open certificate store type \"" + storeType.ToString() + "\" in Windows.";
				throw new EngineException(ErrorNotSupported, ba);
			}

			// With null data no handle is opened, but the type, data and password below are still
			// recorded.
			if (storeData != null)
			{
				switch (storeType)
				{
					case 0:
					case 1:
						// For system stores, storeData holds the store name. Types 0 and 1 each
						// set their own location bit, openExisting adds one more, and
						// StoreLocation is always included.
						int temp = 0;
						if (storeType == 0)
						{
							temp |= 0x00010000;
						}
						else
						{
							temp |= 0x00020000;
						}
						if (openExisting)
						{
							temp |= 0x00008000;
						}
						temp |= StoreLocation;

						// Open the system store						
						storeHandle = CryptoApi.OpenCertStore(temp, StringHelper.DecodeString(storeData));
						break;
					case 2:
					case 3:
						// PFX types are refused on Windows CE below major version 5.
						if (Environment.OSVersion.Platform == PlatformID.WinCE && Environment.OSVersion.Version.Major < 5)
						{
							string bb = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
							throw new EngineException(ErrorNotSupported, bb);
						}

						// A PFX store can be a raw PKCS12 data block, or it can be Base64 encoded with optional PEM header/footer.  Try to ensure the data is Base64 encoded.    
						byte[] pfxData = storeData;
						// For type 2, storeData names a file whose bytes are read; for type 3,
						// storeData is the PFX itself.
						if (storeType == 2)
						{
							pfxData = CertificateHelper.ReadAllFileBytes(StringHelper.DecodeString(storeData));
						}
						// Binary input is Base64-encoded here, so CertLib receives Base64 in both
						// cases.
						if (!StringHelper.IsBase64(pfxData))
						{
							pfxData = StringHelper.Encode(1, pfxData); //convert Binary to Base64 encoding if not already Base64
						}

						try
						{
							// Example: pfxFlags 0x1 with exportable false gives 0x8001; with
							// exportable true the value passes unchanged.
							uint tempFlags = pfxFlags | (exportable ? (uint)0x00000000 : (uint)0x00008000);
							storeHandle = CertLib.OpenPFXStore(pfxData, storePassword, tempFlags);
						}
						catch (NSSystemException exc)
						{
							// Import failures are reported as error 271 with the inner exception
							// kept.
							throw new EngineException(exc, 271, exc.Message);
						}
						IsOpened = true;
						break;
				}
			}
			// Reached only when no exception was thrown, so the recorded settings always describe
			// the store just opened.
			ContentType = storeType;
			RawData = storeData;
			Password = storePassword;
		}

		/// <summary>
		/// Each entry point fills one search criterion and leaves the others empty; the thumbprint
		/// variant outranks all others in SelectCertificate.
		/// </summary>
		public override Pkcs12Options LoadDocument(string thumbprint)
		{
			return SelectCertificate("", "", "", null, thumbprint);
		}

		public override Pkcs12Options LoadDocumentBytes(string subject, byte[] encoded)
		{
			return SelectCertificate("", "", subject, encoded, null);
		}

		public override Pkcs12Options LoadDocumentWithPassword(string issuer, string serialNumber)
		{
			return SelectCertificate(issuer, serialNumber, "", null, null);
		}

		/// <summary>
		/// SelectedId and LastResult are kept for every store type, because GetDocumentHandle and
		/// SignCertificate read them later.
		/// </summary>
		protected internal override Pkcs12Options SelectCertificate(string issuer, string serialNumber, string subject, byte[] encoded, string thumbprint)
		{
			SelectedId = subject;
			LastResult = StringHelper.Copy(encoded);
			if (ContentType >= 6)
			{
				return base.SelectCertificate(issuer, serialNumber, SelectedId, LastResult, thumbprint);
			}
			// A non-empty thumbprint wins over issuer, serial and subject. The hex text becomes
			// bytes, for example "A1B2" becomes {0xA1, 0xB2}.
			if (thumbprint != null && thumbprint.Length > 0)
			{
				byte[] ca = StringHelper.FromHex(thumbprint);
				currentCertificate = CertLib.FindCertThumbprint(storeHandle, ca);
				// A zero handle from a failed search gives an empty Pkcs12Options, not an
				// exception.
				return CreateCertificateInfo(currentCertificate);
			}
			currentCertificate = FindCertificateHandle(issuer, serialNumber, SelectedId, LastResult);
			return CreateCertificateInfo(currentCertificate);
		}

		public IntPtr FindCertificateHandle(string issuer, string serialNumber, string subject, byte[] encoded)
		{
			try
			{
				// Issuer and serial number are used together only when both are non-empty;
				// otherwise the search falls through to subject and encoded bytes.
				if (issuer.Length > 0 && serialNumber.Length > 0)
				{
					return CertLib.FindCertIssuer(storeHandle, issuer, serialNumber);
				}

				if (encoded != null && encoded.Length != 0)
				{
					// Non-empty encoded input goes through UnwrapEnvelope before matching.
					encoded = CertificateHelper.UnwrapEnvelope(encoded);
				}

				// The last argument is true for PFX types 2 and 3; it is the same flag
				// ImportFoundCertificate passes as preferPrivateKey.
				return CertLib.FindCert(storeHandle, subject, encoded, ContentType == 3 || ContentType == 2);
			}
			catch (NSSystemException exc)
			{
				// Search failures become error 272.
				throw new EngineException(exc, 272, exc.Message);
			}
		}

		/// <summary>
		/// Copies every field the info object carries from the native context; a zero handle
		/// returns the object unfilled.
		/// </summary>
		private static Pkcs12Options CreateCertificateInfo(IntPtr certificateHandle)
		{
			Pkcs12Options info = new Pkcs12Options();
			if (certificateHandle == IntPtr.Zero)
			{
				return info;
			}

			byte[] derEncoded = CertLib.GetDEREncoded(certificateHandle);
			info.SetPayload(derEncoded);
			info.SetEffectiveDate(CertLib.GetEffectiveDate(certificateHandle));
			info.SetExpirationDate(CertLib.GetExpirationDate(certificateHandle));
			info.SetExtensions(ReadExtensions(certificateHandle));
			info.SetIssuer(CertLib.GetIssuer(certificateHandle));
			info.SetIssuerAsn(CertificateHelper.BytesToBase64(CertLib.GetIssuerAsn(certificateHandle), true));
			info.SetPublicKeyAlgorithm(CertLib.GetPublicKeyAlgorithm(certificateHandle));
			info.SetPublicKeyLength(CertLib.GetPublicKeyLength(certificateHandle));
			info.SetSerialNumber(CertLib.GetSerialNumber(certificateHandle));
			info.SetSignatureAlgorithm(CertLib.GetSignatureAlgorithm(certificateHandle));
			info.SetSubject(CertLib.GetSubject(certificateHandle));
			info.SetSubjectAsn(CertificateHelper.BytesToBase64(CertLib.GetSubjectAsn(certificateHandle), true));
			// All three thumbprints are computed over the same DER bytes read above.
			info.SetMd5Thumbprint(CertificateHelper.DecryptToText("MD5", derEncoded));
			info.SetSha1Thumbprint(CertificateHelper.DecryptToText("SHA1", derEncoded));
			info.SetSha256Thumbprint(CertificateHelper.DecryptToText("SHA256", derEncoded));
			info.SetCertificateVersion(CertLib.GetVersion(certificateHandle));
			info.SetFriendlyName(CertLib.GetFriendlyName(certificateHandle));
			return info;
		}

		public int GetPublicKeyType()
		{
			return DetectKeyType(currentCertificate);
		}

		/// <summary>
		/// A page count other than -1 is returned as is. Only -1 triggers mapping the algorithm
		/// name: null gives 0, "RSA_RSA" 1, "X957_DSA" 2, "IdEcPublicKey" 3, "EdDSA" 4, and any
		/// other name 255.
		/// </summary>
		private int DetectKeyType(IntPtr certificate)
		{
			int num = GetPageCount();
			if (num == -1)
			{
				string pubKeyAlg = CertLib.GetPublicKeyAlgorithm(certificate);
				if (pubKeyAlg == null)
				{
					num = 0;
				}
				else if (pubKeyAlg.Equals("RSA_RSA"))
				{
					num = 1;
				}
				else if (pubKeyAlg.Equals("X957_DSA"))
				{
					num = 2;
				}
				else if (pubKeyAlg.Equals("IdEcPublicKey"))
				{
					num = 3;
				}
				else if (pubKeyAlg.Equals("EdDSA"))
				{
					num = 4;
				}
				else
				{
					num = 255;
				}
			}
			return num;
		}

		private byte[] GetKeyBytes(IntPtr certificate)
		{
			byte[] empty = PdfConstants.EmptyBytes;
			EcParameters key = GetKey(certificate);
			if (key != null)
			{
				empty = key.GetEncoded();
			}
			return empty;
		}

		// The public key of a native certificate context, read from its DER encoding the same way
		// the base class reads its own entries (GetPublicKeyOf); null for no certificate.
		private EcParameters GetKey(IntPtr certificate)
		{
			if (certificate == IntPtr.Zero)
			{
				return null;
			}
			return GetPublicKeyOf(new TrustedCertificateEntry(CertLib.GetDEREncoded(certificate)).Certificate);
		}

		public EcParameters GetPrivateKey()
		{
			return GetKey(currentCertificate);
		}

		/// <summary>
		/// Runs once per reported extension, feeding each returned handle back into
		/// GetNextExtension. The first call gets zero and so starts at the first extension.
		/// </summary>
		private static ObjectList ReadExtensions(nint certificate)
		{
			ObjectList list = new ObjectList();
			nint num = IntPtr.Zero;
			int extensionCount = CertLib.GetExtensionCount(certificate);
			for (int i = 0; i < extensionCount; i++)
			{
				num = CertLib.GetNextExtension(certificate, num);
				string extensionOid = CertLib.GetExtensionOid(num);
				byte[] extensionValue = CertLib.GetExtensionValue(num);
				bool extensionCritical = CertLib.GetExtensionCritical(num);
				list.Add(new PayloadRecord(extensionOid, extensionValue, extensionCritical));
			}
			return list;
		}

		/// <summary>
		/// For native types, the named item's encoding is wrapped in a "PRIVATE KEY" PEM block. A
		/// missing item yields a PEM block around empty bytes.
		/// </summary>
		public override string GetDocumentTag(string name)
		{
			if (ContentType >= 6)
			{
				return base.GetDocumentTag(name);
			}
			byte[] keyBytes = PdfConstants.EmptyBytes;
			IPdfObject key = GetNamedItem(name);
			if (key != null)
			{
				keyBytes = key.GetEncoded();
			}
			return StringHelper.BytesToString(StringHelper.PemEncode(keyBytes, "PRIVATE KEY"));
		}

		private byte[] CopyReversed(byte[] data, int offset, int length)
		{
			byte[] array = StringHelper.Range(data, offset, length);
			Array.Reverse(array);
			return array;
		}

		public bool GetExportable()
		{
			return exportable;
		}

		public void SetExportable(bool value)
		{
			exportable = value;
		}

		/// <summary>
		/// For native types, no current certificate means false. Otherwise the property is queried
		/// with a null buffer, which only reports its size, and a non-zero size counts as true.
		/// </summary>
		public override bool HasDocumentTag(string name)
		{
			if (ContentType >= 6)
			{
				return base.HasDocumentTag(name);
			}

			if (currentCertificate == IntPtr.Zero)
			{
				return false;
			}
			int pcbComputedHash = 0;
			WinSSL.CertGetCertificateContextProperty(currentCertificate, 6, IntPtr.Zero, ref pcbComputedHash);
			return pcbComputedHash > 0;
		}

		public override string GetDocumentValue(string name)
		{
			if (ContentType >= 6)
			{
				return base.GetDocumentValue(name);
			}
			// Returns the key container name of the current certificate; CreateSignedRequest
			// passes this name to ExportCngKey.
			return CertLib.GetPrivateKeyContainer(currentCertificate);
		}

		internal void AddToStore(nint certificate, int addDisposition)
		{
			try
			{
				CertLib.AddCertificateToStore(storeHandle, certificate, addDisposition);
			}
			catch (NSSystemException exc)
			{
				// Add failures here and in AddEncodedToStore are both reported as error 282.
				throw new EngineException(exc, 282, exc.Message);
			}
		}

		internal void AddEncodedToStore(byte[] encoded, int addDisposition, ref nint context)
		{
			try
			{
				CertLib.AddEncodedCertToStore(storeHandle, encoded, addDisposition, ref context);
			}
			catch (NSSystemException exc)
			{
				throw new EngineException(exc, 282, exc.Message);
			}
		}

		internal nint FindInStore(int encodingType, int findType, nint previous)
		{
			// Without a store, this acts as a one-item enumeration of the current context. With
			// current H, previous zero returns H and previous H returns zero. With current zero it
			// returns zero straight away.
			if (storeHandle == IntPtr.Zero)
			{
				return previous == currentCertificate ? IntPtr.Zero : currentCertificate;
			}
			
			// Passing the last returned context as previous continues the enumeration; zero ends
			// it.
			return WinSSL.CertFindCertificateInStore(storeHandle, encodingType, 0, findType, IntPtr.Zero, previous);
		}

		internal void DeleteFromStore(nint certificate)
		{
			// A failed delete raises error 287.
			if (!WinSSL.CertDeleteCertificateFromStore(certificate))
			{
				throw new EngineException(287, "Can't delete certificate.");
			}
		}

		// Imports the certificate matching subject, with its private key, from PKCS#12 data.
		internal void ImportFromPfx(byte[] pkcs12, string subject, string password, int addDisposition)
		{
			nint pfxStore;
			try
			{
				// PFX open failures are raised as 282, matching the add errors.
				pfxStore = CertLib.OpenPFXStore(pkcs12, password, true);
			}
			catch (NSSystemException exc)
			{
				throw new EngineException(exc, 282, exc.Message);
			}
			ImportFoundCertificate(pfxStore, subject, true, addDisposition);
		}

		// Imports the certificate matching subject from a PKCS#7 certificate collection.
		internal void ImportFromPkcs7(byte[] pkcs7, string subject, int addDisposition)
		{
			nint p7bStore;
			try
			{
				p7bStore = CertLib.OpenP7BCertStore(pkcs7);
			}
			catch (NSSystemException exc)
			{
				throw new EngineException(exc, 282, exc.Message);
			}
			ImportFoundCertificate(p7bStore, subject, false, addDisposition);
		}

		// Imports one DER-encoded certificate.
		internal void ImportEncoded(byte[] encoded, int addDisposition)
		{
			nint context = IntPtr.Zero;
			AddEncodedToStore(encoded, addDisposition, ref context);
		}

		/// <summary>
		/// Copies the one matching certificate into this store; no match raises 282 with the
		/// subject in the message.
		/// </summary>
		private void ImportFoundCertificate(nint sourceStore, string subject, bool preferPrivateKey, int addDisposition)
		{
			nint certificate = CertLib.FindCert(sourceStore, subject, null, preferPrivateKey);
			if (certificate == IntPtr.Zero)
			{
				throw new EngineException(282, "No certificate matching the subject \"" + subject + "\" was found.");
			}
			AddToStore(certificate, addDisposition);
		}

		public override void SetDocumentHandler(CertificateManager manager)
		{
			if (ContentType >= 6)
			{
				base.SetDocumentHandler(manager);
				return;
			}
			// Clears any earlier pending exception before the walk; the manager is checked for a
			// pending error before each find and each report, so an error stops the walk.
			SetPendingException(null);
			int num = 65537;
			IntPtr intPtr = IntPtr.Zero;
			IntPtr intPtr2 = IntPtr.Zero;
			string serialNumber;
			while (true)
			{
				manager.ThrowPendingError();
				// Each found context is fed back as previous, so the loop visits every certificate
				// once and ends when zero comes back.
				intPtr = FindInStore(num, 0, intPtr2);
				intPtr2 = intPtr;
				if (intPtr == IntPtr.Zero)
				{
					break;
				}

				manager.ThrowPendingError();
				string subject = CertLib.GetSubject(intPtr);
				string issuer = CertLib.GetIssuer(intPtr);
				serialNumber = CertLib.GetSerialNumber(intPtr);
				int pcbComputedHash = 0;
				// The same null-buffer size query as HasDocumentTag; a non-zero size is passed to
				// WriteCertList as its last flag.
				WinSSL.CertGetCertificateContextProperty(intPtr, 6, IntPtr.Zero, ref pcbComputedHash);
				byte[] derEncoded = CertLib.GetDEREncoded(intPtr);
				// Each certificate is reported as a PEM "CERTIFICATE" block with its subject,
				// issuer and serial number.
				derEncoded = StringHelper.PemEncode(derEncoded, "CERTIFICATE");
				manager.WriteCertList(derEncoded, subject, issuer, serialNumber, pcbComputedHash > 0);
			}
		}

		public void CreateInPlatformStore(KeyStore key, byte[] certificate, int addDisposition, string keyOptions)
		{
			// The key is imported through CNG into a container named from 16 random bytes.
			// ContentType 1 adds 32 to the import flags, and an ECDSA key passes kind 2 instead of
			// 1. The container is linked to the context before the key import, and the context is
			// then added to this store.
			string providerName = "Microsoft Platform Crypto Provider";
			byte[] dwPublicKeyBlobType = CertificateHelper.ExportPrivateKeyBlob(key);
			uint num = (ContentType == 1) ? 32u : 0u;
			int num2 = (key.IsEcdsa() ? 2 : 1);
			IntPtr context = WinSSL.CertCreateCertificateContext(65537, certificate, certificate.Length);
			TextBuilder containerName = new TextBuilder();
			byte[] bytes = CryptoProvider.GenerateRandomBytes(16);
			containerName.SetBytes(bytes);
			containerName.Build();
			CertMgrLib.CertSetCertificateContextProperty(containerName.GetText(), providerName, 0u, 0, context);
			NetworkNativeApi.ImportCngKey(containerName.GetText(), dwPublicKeyBlobType, num, num2, providerName, CertificateHelper.GetPublicKeyAlgorithmName(key.KeyType), keyOptions);
			AddToStore(context, addDisposition);
		}

		public CertificateStore CreateSignedRequest(X509Certificate3 certificate, string password, string keyArg1, string keyArg2, string pfxArg1, string pfxArg2)
		{
			string providerName = "Microsoft Platform Crypto Provider";
			// Exports the key named by the current certificate's container from the same provider,
			// then packs certificate and key into a PFX. That PFX is loaded into a new
			// CertificateStore.
			KeyStore key = CertificateHelper.ImportPublicKeyBlob(NetworkNativeApi.ExportCngKey(GetDocumentValue(""), providerName, keyArg1, keyArg2));
			byte[] array = CertificateHelper.EncodePfx(certificate, password, key, null, pfxArg1, pfxArg2);
			CertificateStore store = new CertificateStore();
			store.LoadBytes(array, true, password);
			return store;
		}

		public override void CreateFormField(string subject, int serialNumber, int daysOffset, int validityDays, Certificate2 issuer, Pkcs12Options options, ObjectList extensions, string keyName, int keyLength, string hashAlgorithm, string arg1, string arg2, string arg3)
		{
			// Produces a self-signed certificate from subject, serial, dates, key name, key length
			// and hash name.
			CreateCertificate(subject, serialNumber, daysOffset, validityDays, keyName, keyLength, true, hashAlgorithm);
		}

		public override void CreateSignatureField(string subject, int serialNumber, int daysOffset, int validityDays, Certificate2 issuer, Pkcs12Options options, ObjectList extensions, string keyName, int keyLength, string hashAlgorithm, string arg1, string arg2)
		{
			// Points SelectedId and LastResult at the issuer, so SignCertificate finds it by
			// subject and encoding.
			SelectedId = issuer.GetSubjectDn();
			LastResult = issuer.GetRawCertificate();
			issuerCertificate = issuer;
			CreateCertificate(subject, serialNumber, daysOffset, validityDays, keyName, keyLength, false, hashAlgorithm);
		}

		private CERT_INFO CreateDefaultCertInfo(CRYPT_BLOB subject, int serialNumber, int daysOffset, int validityDays)
		{
			return CreateCertInfo(subject, serialNumber, daysOffset, validityDays, "1.2.840.113549.1.1.5");
		}

		/// <summary>
		/// Builds the to-be-signed fields. A serial of zero becomes the low 32 bits of the current
		/// local tick count.
		/// </summary>
		private CERT_INFO CreateCertInfo(CRYPT_BLOB subject, int serialNumber, int daysOffset, int validityDays, string signatureOid)
		{
			CERT_INFO result = default(CERT_INFO);
			result.dwVersion = 2u;
			result.cExtension = 0u;
			result.Subject = subject;
			if (serialNumber == 0)
			{
				serialNumber = (int)DateTime.Now.Ticks;
			}
			// The serial goes in as 4 machine-order bytes; on a little-endian machine, 258 becomes
			// {0x02, 0x01, 0, 0}.
			byte[] bytes = BitConverter.GetBytes(serialNumber);
			result.SerialNumber.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
			System.Runtime.InteropServices.Marshal.Copy(bytes, 0, result.SerialNumber.pbData, bytes.Length);
			result.SerialNumber.cbData = bytes.Length;
			// The OID is passed as NUL-terminated bytes.
			CertMgrLib.SetCertInfoSignatureAlg(StringHelper.GetBytes(signatureOid + "\0"), ref result);
			// NotBefore is UTC now plus daysOffset. For example, daysOffset -1 with validityDays
			// 365 runs from yesterday to 364 days from now.
			DateTime dateTime = DateTime.UtcNow.AddDays(daysOffset);
			MYFILETIME fileTime = default(MYFILETIME);
			SYSTEMTIME systemTime = default(SYSTEMTIME);
			systemTime.wYear = (short)dateTime.Year;
			systemTime.wMonth = (short)dateTime.Month;
			systemTime.wDay = (short)dateTime.Day;
			systemTime.wHour = (short)dateTime.Hour;
			systemTime.wMinute = (short)dateTime.Minute;
			systemTime.wSecond = (short)dateTime.Second;
			systemTime.wMilliseconds = (short)dateTime.Millisecond;
			systemTime.wDayOfWeek = (short)dateTime.DayOfWeek;
			RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			result.NotBefore = fileTime;
			DateTime dateTime2 = dateTime.AddDays(validityDays);
			systemTime.wYear = (short)dateTime2.Year;
			systemTime.wMonth = (short)dateTime2.Month;
			systemTime.wDay = (short)dateTime2.Day;
			systemTime.wHour = (short)dateTime2.Hour;
			systemTime.wMinute = (short)dateTime2.Minute;
			systemTime.wSecond = (short)dateTime2.Second;
			systemTime.wMilliseconds = (short)dateTime2.Millisecond;
			systemTime.wDayOfWeek = (short)dateTime2.DayOfWeek;
			// systemTime and fileTime are reused; NotBefore already holds a copy, so overwriting
			// them here does not change it.
			RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			result.NotAfter = fileTime;
			return result;
		}

		public override string ExtractDocumentText(byte[] request, int serialNumber, int daysOffset, int validityDays, string hashAlgorithm)
		{
			byte[] array;
			try
			{
				// Tries the "NEW CERTIFICATE REQUEST" PEM label first and falls back to
				// "CERTIFICATE REQUEST".
				array = StringHelper.PemDecode(request, "NEW CERTIFICATE REQUEST");
			}
			catch
			{
				array = StringHelper.PemDecode(request, "CERTIFICATE REQUEST");
			}
			int num = 2048;
			byte[] array2 = new byte[num];
			// The request is decoded into a fixed 2048-byte buffer; a failed decode throws
			// CSystemException.
			if (!WinSSL.CryptDecodeObject(65537, 4, array, array.Length, 0, array2, ref num))
			{
				throw new CSystemException();
			}
			CERT_REQUEST_INFO requestInfo = CertMgrLib.SetCSR(array2);
			string signatureOid = "1.2.840.113549.1.1.5";
			// Hash names are lowercased but hyphens are kept, so "SHA-256" or an unknown name
			// keeps the SHA-1 OID.
			if (hashAlgorithm.ToLower().Equals("md2"))
			{
				signatureOid = "1.2.840.113549.1.1.2";
			}
			else if (hashAlgorithm.ToLower().Equals("md5"))
			{
				signatureOid = "1.2.840.113549.1.1.4";
			}
			else if (hashAlgorithm.ToLower().Equals("sha1"))
			{
				signatureOid = "1.2.840.113549.1.1.5";
			}
			else if (hashAlgorithm.ToLower().Equals("sha256"))
			{
				signatureOid = "1.2.840.113549.1.1.11";
			}
			else if (hashAlgorithm.ToLower().Equals("sha384"))
			{
				signatureOid = "1.2.840.113549.1.1.12";
			}
			else if (hashAlgorithm.ToLower().Equals("sha512"))
			{
				signatureOid = "1.2.840.113549.1.1.13";
			}
			CERT_INFO certInfo = CreateCertInfo(requestInfo.Subject, serialNumber, daysOffset, validityDays, signatureOid);
			// Subject and public key come from the request; SignCertificate supplies the issuer
			// and signature.
			certInfo.SubjectPublicKeyInfo = requestInfo.SubjectPublicKeyInfo;
			return StringHelper.BytesToString(StringHelper.PemEncode(SignCertificate(certInfo), "CERTIFICATE"));
		}

		private byte[] SignCertificate(CERT_INFO certInfo)
		{
			int num = 3000;
			byte[] array = new byte[num];
			// With no issuer certificate set, this store itself is searched for the issuer named
			// by SelectedId and LastResult.
			CertificateStore2 issuerStore = ((issuerCertificate == null) ? this : (issuerCertificate.GetStore() as CertificateStore2));
			IntPtr intPtr = IntPtr.Zero;
			if (issuerStore != null)
			{
				intPtr = issuerStore.FindCertificateHandle("", "", SelectedId, LastResult);
			}
			// A missing issuer or one without certificate info raises 144 before any key is
			// acquired.
			if (intPtr == IntPtr.Zero || CertMgrLib.GetCertInfo(intPtr) == IntPtr.Zero)
			{
				throw new EngineException(144, "Can't find Issuer certificate.");
			}
			certInfo.Issuer = CertMgrLib.GetIssuerBlob(intPtr);
			IntPtr ppKeyHProv = IntPtr.Zero;
			int pdwKeySpec = 0;
			bool pfCallerFreeProv = false;
			// Failure to get the issuer's private key raises 286.
			if (!WinSSL.CryptAcquireCertificatePrivateKey(intPtr, 1u, ref ppKeyHProv, ref pdwKeySpec, ref pfCallerFreeProv))
			{
				string message = "Cannot acquire Issuer private key.";
				throw new EngineException(286, message);
			}
			try
			{
				CertMgrLib.CryptSignAndEncodeCertificate(ppKeyHProv, pdwKeySpec, certInfo, certInfo.SignatureAlgorithm, array, ref num);
			}
			catch (NSSystemException exc)
			{
				throw new EngineException(exc, 283, exc.Message);
			}
			// The result is cut to the length reported by the signing call, out of the 3000-byte
			// buffer.
			byte[] array2 = new byte[num];
			Array.Copy(array, 0, array2, 0, num);
			return array2;
		}

		public override EcParameters CreateDocumentPart(string name, byte[] data)
		{
			if (ContentType >= 6)
			{
				return base.CreateDocumentPart(name, data);
			}
			// For native types, returns the public key read from the current certificate; with
			// none selected, GetKey returns null.
			return GetKey(currentCertificate);
		}

		protected internal static nint DecodeCertificatePem(string source)
		{
			return DecodeCertificate(CertificateHelper.ReadAllFileBytes(source));
		}

		/// <summary>
		/// Empty input raises 280. Otherwise the data is unwrapped and turned into a native
		/// context, and a zero context raises 280 with the last system error text.
		/// </summary>
		protected internal static nint DecodeCertificate(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				string message = "The certificate could not be decoded: certificate data is empty.";
				throw new EngineException(280, message);
			}

			data = CertificateHelper.UnwrapEnvelope(data);
			var context = WinSSL.CertCreateCertificateContext(65537, data, data.Length);
			if (context == IntPtr.Zero)
			{
				string message = "The certificate could not be decoded: " + NSSystem.FormatLastError();
				throw new EngineException(280, message);
			}
			return context;
		}

		public override IntPtr GetDocumentHandle()
		{
            // Only base-class types with no current context are resolved lazily. The first entry
            // whose subject equals SelectedId is decoded, and the result is cached in
            // currentCertificate.
            if (currentCertificate == IntPtr.Zero && ContentType >= 6)
            {
	            CertificateEntry entry = null;
	            for (int i = 0; i<Certificates.Count; i++)
	            {
		            CertificateEntry candidate = (CertificateEntry) Certificates.GetItem(i);
		            if (GetSubjectName(candidate.Certificate).Equals(SelectedId))
		            {
			            entry = candidate;
			            break;
		            }
	            }
	            if (entry != null)
	            {
		            // Acquire the Cert
		            currentCertificate = DecodeCertificate(GetRawData(entry.Certificate));

		            // If FindPrivateKey returns a new key-bearing context, ReleaseDocument frees
		            // the plain one just decoded; if it returns the same one, nothing is freed.
		            ReleaseDocument(FindPrivateKey(GetSubjectName(entry.Certificate)));
	            }
            }
            return currentCertificate;
		}

		/// <summary>
		/// Sets the certificate context this store hands out as its document handle; an earlier
		/// context is freed.
		/// </summary>
		public override void ReleaseDocument(nint handle)
		{
			// Passing the context already held does not free it, so it stays in use.
			if (currentCertificate != IntPtr.Zero && currentCertificate != handle)
			{
				Apple.NativeInterop.CryptApi.CertFreeCertificateContext(currentCertificate);
			}
			currentCertificate = handle;
		}

		/// <summary>
		/// A context of the certificate named subject with this store's private key attached: the
		/// certificate and key go into a PKCS #12 block that CryptoAPI imports, and the certificate
		/// is taken from there with its key. Without a private key, or without such a certificate,
		/// the current context is given back unchanged.
		/// </summary>
		private nint FindPrivateKey(string subject)
		{
			// With no private key in PrimaryKey, the context decoded by GetDocumentHandle is kept.
			if (PrimaryKey == null || PrimaryKey.GetPrivateKey() == null)
			{
				return currentCertificate;
			}
			CertificateEntry entry = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry candidate = (CertificateEntry)Certificates.GetItem(i);
				if (GetSubjectName(candidate.Certificate).Equals(subject))
				{
					entry = candidate;
					break;
				}
			}
			if (entry == null || entry.Certificate.Certificate == null)
			{
				return currentCertificate;
			}
			// The PFX uses the store password, so OpenPFXStore below can read it back with the
			// same password.
			KeyStore key = new KeyStore();
			CertificateHelper.ImportKeyData(key, PrimaryKey);
			string password = GetPassword();
			// AES-256-CBC for key and certificates, as the certificate manager uses by default.
			byte[] pfx = CertificateHelper.EncodePfx(entry.Certificate.Certificate, password, key, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
			nint context;
			try
			{
				nint pfxStore = CertLib.OpenPFXStore(pfx, password, false);
				context = CertLib.FindCert(pfxStore, subject, null, true);
			}
			catch (NSSystemException exc)
			{
				throw new EngineException(exc, 271, exc.Message);
			}
			// When the PFX search finds nothing, the current context is returned, so the caller
			// frees nothing.
			return context == IntPtr.Zero ? currentCertificate : context;
		}

		/// <summary>
		/// Creates an exportable RSA key pair of keyLength bits (AT_KEYEXCHANGE) in the CSP key
		/// container keyName (a new container when the name is empty) and a certificate for
		/// subject holding its public key, signed by that key (selfSigned) or by the issuer that
		/// SelectedId and LastResult name. The certificate goes into the store with its key
		/// linked, and becomes the current one.
		/// </summary>
		private void CreateCertificate(string subject, int serialNumber, int daysOffset, int validityDays, string keyName, int keyLength, bool selfSigned, string hashAlgorithm)
		{
			// A native store must be open, because the new certificate is added to it.
			if (storeHandle == IntPtr.Zero)
			{
				throw new EngineException(271, "Error opening certificate store.");
			}
			if (StringHelper.IsNullOrEmptyText(keyName))
			{
				keyName = Guid.NewGuid().ToString();
			}
			// A key length of zero or less becomes 2048 bits.
			if (keyLength <= 0)
			{
				keyLength = 2048;
			}
			const int keySpec = 1;
			CspKeyContainer container = new CspKeyContainer();
			try
			{
				container.AcquireContextWithContainer(null, keyName);
				container.GenerateKey(keySpec, (uint)keyLength);

				CAPIBlob subjectName = new CAPIBlob();
				try
				{
					subjectName.EncodeName(subject);
				}
				catch (NSSystemException exc)
				{
					throw new EngineException(exc, 283, exc.Message);
				}
				CERT_INFO certInfo = CreateCertInfo(subjectName.GetBlob(), serialNumber, daysOffset, validityDays, SignatureOid(hashAlgorithm));
				CERT_PUBLIC_KEY_INFO publicKey = default(CERT_PUBLIC_KEY_INFO);
				// The public key exported from the new container becomes the certificate's key.
				CertMgrLib.CryptExportPublicKeyInfo(2048, container.GetProviderHandle(), keySpec, ref publicKey);
				certInfo.SubjectPublicKeyInfo = publicKey;

				byte[] encoded;
				if (selfSigned)
				{
					// A self-signed certificate names its own subject as issuer and is signed into
					// an 8192-byte buffer with the new key.
					certInfo.Issuer = certInfo.Subject;
					int length = 8192;
					byte[] buffer = new byte[length];
					try
					{
						CertMgrLib.CryptSignAndEncodeCertificate(container.GetProviderHandle(), keySpec, certInfo, certInfo.SignatureAlgorithm, buffer, ref length);
					}
					catch (NSSystemException exc)
					{
						throw new EngineException(exc, 283, exc.Message);
					}
					encoded = StringHelper.Range(buffer, 0, length);
				}
				else
				{
					encoded = SignCertificate(certInfo);
				}

				nint context = DecodeCertificate(encoded);
				// Links the key container to the context, so the stored certificate carries its
				// private key.
				CertMgrLib.CertSetCertificateContextProperty(keyName, null, 0u, keySpec, CspKeyContainer.ProviderTypeRsaFull, context);
				// CERT_STORE_ADD_REPLACE_EXISTING
				AddToStore(context, 3);
				// Makes the new context current and frees the earlier one.
				ReleaseDocument(context);
			}
			finally
			{
				// Provider handles are released even when signing or adding fails.
				container.ReleaseHandles();
			}
		}

		/// <summary>
		/// The RSA signature OID for a hash name; SHA-1 unless another known hash is named.
		/// </summary>
		private static string SignatureOid(string hashAlgorithm)
		{
			// Null becomes an empty name. Hyphens are removed, so "SHA-256" and "sha256" both give
			// the SHA-256 OID.
			string name = hashAlgorithm == null ? "" : hashAlgorithm.ToLower().Replace("-", "");
			if (name.Equals("md2")) return "1.2.840.113549.1.1.2";
			if (name.Equals("md5")) return "1.2.840.113549.1.1.4";
			if (name.Equals("sha256")) return "1.2.840.113549.1.1.11";
			if (name.Equals("sha384")) return "1.2.840.113549.1.1.12";
			if (name.Equals("sha512")) return "1.2.840.113549.1.1.13";
			return "1.2.840.113549.1.1.5";
		}

		private void WritePadded(ByteBuffer2 buffer, byte[] data, int offset, int count)
		{
			int num = 0;
			if (data.Length - offset < count)
			{
				num = count - (data.Length - offset);
				count -= num;
			}
			buffer.Write(data, offset, count);
			for (int i = 0; i < num; i++)
			{
				buffer.WriteByte(0);
			}
		}

		private static byte[] ReverseBytes(byte[] data)
		{
			Array.Reverse(data, 0, data.Length);
			return data;
		}
	}
}
