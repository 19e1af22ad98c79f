/*
 * Builds, validates and orders certificate chains, and manages an in-memory store of certificates
 * and keys. CertificateBuilder splits PEM text into certificates and turns option bits into a
 * revocation mode before passing paths and flags to a CertificateChainValidator. It also reorders
 * certificates by matching subject and issuer names. CertificateStore holds a list of StoreEntry
 * objects, each wrapping one kind of certificate or key container. A selected index, or a
 * container's own selected certificate, decides which certificate and key the getters and
 * exporters use. Loading goes through CertificateBuilder.LoadKeyInput, and LinkKeysToCertificates
 * can later pair keys with matching certificates and move those pairs to the front.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	partial class CertificateBuilder
	{
		/// <summary>
		/// Splits text into blocks that each start at a "-----BEGIN CERTIFICATE-----" marker and
		/// parses each block into a Certificate2. Null or empty text yields an empty list. Any text
		/// before the first marker is skipped when certificates follow it.
		/// </summary>
		static public System.Collections.Generic.List<Certificate2> SplitPemCertificates(string text)
		{
			if (StringUtil.IsNullOrEmpty(text))
				return new System.Collections.Generic.List<Certificate2>();
			System.Collections.Generic.List<string> blocks = new System.Collections.Generic.List<string>();
			// start marks where the block being collected begins, and next is where the marker
			// search resumes. When the text opens with a marker, both stay 0, so no empty leading
			// block is created.
			int start = 0;
			int next = 0;
			while (true)
			{
				next = text.IndexOf("-----BEGIN CERTIFICATE-----", next, System.StringComparison.Ordinal); // scan for next opening cert

				// Example: for "junk" followed by markers at 5 and 40, the first pass adds "junk"
				// and sets start to 5. The second adds the 5..40 block, and the final pass finds
				// no marker and adds everything from 40.
				if (next > start)
				{
					blocks.Add(StringUtil.SubstringRange(text, start, next));
					start = next;
				}
				else if (next < 0)
				{
					// no more opening certs...
					if (start < 0)
						break;
					blocks.Add(StringUtil.SubstringFrom(text, start));
					break;
				}

				// Stepping past the found position makes the next search find the following marker
				// rather than the same one; with a marker at position 0 this step is what moves
				// the search on.
				next++;
			}
			System.Collections.Generic.List<Certificate2> ret = new System.Collections.Generic.List<Certificate2>();
			for (int i = 0; i < blocks.Count; i++)
			{
				// With several blocks, only blocks containing a marker are parsed, which drops
				// leading text. A lone block is parsed even without a marker, so text with no
				// marker at all goes whole to Certificate2.
				if (blocks.Count > 1 && blocks[i].IndexOf("-----BEGIN CERTIFICATE-----", System.StringComparison.Ordinal) < 0) continue;
				ret.Add(new Certificate2(7, blocks[i], "", "*"));
			}
			return ret;
		}

		/// <summary>
		/// Validates with options 0, so no revocation-mode bits are set; see RunValidation.
		/// </summary>
		static public async Task<uint> ValidateChainAsync(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string storePath, int validationFlags, string[] purposes, string[] policies)
		{
			return await ValidateChainWithOptionsAsync(certificate, rootCertificatesPath, intermediateCertificatesPath, storePath, validationFlags, purposes, policies, 0);
		}
		/// <summary>
		/// Synchronous counterpart of ValidateChainAsync, also with options 0.
		/// </summary>
		static public uint ValidateChain(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string storePath, int validationFlags, string[] purposes, string[] policies)
		{
			return ValidateChainWithOptions(certificate, rootCertificatesPath, intermediateCertificatesPath, storePath, validationFlags, purposes, policies, 0);
		}

		/// <summary>
		/// Passes no excluded subjects, an empty validation time and the local-machine store flag
		/// set to true.
		/// </summary>
		static public async Task<uint> ValidateChainWithOptionsAsync(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string storePath, int validationFlags, string[] purposes, string[] policies, int options)
		{
			return await RunValidationAsync(certificate, rootCertificatesPath, intermediateCertificatesPath, "", storePath, validationFlags, purposes, policies, options, true, "");
		}
		/// <summary>
		/// Synchronous counterpart of ValidateChainWithOptionsAsync with the same fixed arguments.
		/// </summary>
		static public uint ValidateChainWithOptions(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string storePath, int validationFlags, string[] purposes, string[] policies, int options)
		{
			return RunValidation(certificate, rootCertificatesPath, intermediateCertificatesPath, "", storePath, validationFlags, purposes, policies, options, true, "");
		}
		/// <summary>
		/// Async twin of RunValidation: both map options and configure the validator in the same
		/// way, so a change to one must be made to the other.
		/// </summary>
		static public async Task<uint> RunValidationAsync(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string excludedSubjects, string storePath, int validationFlags, string[] purposes, string[] policies, int options, bool useLocalMachineStore, string validationTime)
		{
			// Bit 1 takes precedence over bit 2, and bit 4 over bit 8. Example: options 3 gives
			// 256, and options 6 gives 512 | 1024 = 1536.
			int revocationMode = 0;
			if ((options & 1) != 0)
				revocationMode |= 256;
			else if ((options & 2) != 0)
				revocationMode |= 512;
			if ((options & 4) != 0)
				revocationMode |= 1024;
			else if ((options & 8) != 0)
				revocationMode |= 2048;
			// A new validator is made per call, so no settings carry over between validations.
			// SetUseSystemVerifier follows the process-wide
			// SecurityProviderBase.UsePlatformSecurityApi value.
			CertificateChainValidator xfer = new CertificateChainValidator();
			xfer.SetRootCertificatesPath(rootCertificatesPath);
			xfer.SetIntermediateCertificatesPath(intermediateCertificatesPath);
			xfer.SetExcludedSubjects(excludedSubjects);
			xfer.SetStorePath(storePath);
			xfer.SetValidationFlags(validationFlags);
			xfer.SetRevocationMode(revocationMode);
			xfer.SetUseLocalMachineStore(useLocalMachineStore);
			xfer.SetValidationTime(validationTime);
			xfer.SetUseSystemVerifier(SecurityProviderBase.UsePlatformSecurityApi);
			return await xfer.VerifyChainAsync(certificate, purposes, policies);
		}
		static public uint RunValidation(Certificate2 certificate, string rootCertificatesPath, string intermediateCertificatesPath, string excludedSubjects, string storePath, int validationFlags, string[] purposes, string[] policies, int options, bool useLocalMachineStore, string validationTime)
		{
			// Same mapping as the async version: options 9 gives 256 | 2048 = 2304.
			int revocationMode = 0;
			if ((options & 1) != 0)
				revocationMode |= 256;
			else if ((options & 2) != 0)
				revocationMode |= 512;
			if ((options & 4) != 0)
				revocationMode |= 1024;
			else if ((options & 8) != 0)
				revocationMode |= 2048;
			CertificateChainValidator xfer = new CertificateChainValidator();
			xfer.SetRootCertificatesPath(rootCertificatesPath);
			xfer.SetIntermediateCertificatesPath(intermediateCertificatesPath);
			xfer.SetExcludedSubjects(excludedSubjects);
			xfer.SetStorePath(storePath);
			xfer.SetValidationFlags(validationFlags);
			xfer.SetRevocationMode(revocationMode);
			xfer.SetUseLocalMachineStore(useLocalMachineStore);
			xfer.SetValidationTime(validationTime);
			xfer.SetUseSystemVerifier(SecurityProviderBase.UsePlatformSecurityApi);
			return xfer.VerifyChain(certificate, purposes, policies);
		}

		/// <summary>
		/// On Windows, returns the trusted roots from the Windows store. On Unix, when
		/// IsCfAvailable is false and certStore is non-empty, loads from certStore. Any other case
		/// returns an empty list.
		/// </summary>
		static public System.Collections.Generic.List<Certificate2> LoadPlatformCertificates(string certStore, bool useLocalMachine)
		{
			System.Collections.Generic.List<Certificate2> ret = new System.Collections.Generic.List<Certificate2>();
			if (SecurityProviderBase.IsWindows())
			{
				// Windows
				ret = GetWindowsTrustedRootCas(useLocalMachine);
			}
			else if (!IsCfAvailable() && Environment.OSVersion.Platform == PlatformID.Unix && !StringUtil.IsNullOrEmpty(certStore))
			{
				// Linux (.NET Core)
				ret = LoadCertificatesFromPaths(certStore);
			}
			return ret;
		}

		// Returns a string describing the reasons a certificate is invalid
		static public string DescribeChainStatus(uint status)
		{
			// status is compared by equality, not tested as bit flags; a status equal to neither
			// constant returns an empty string.
			string description = "";
			if (status == TlsConstants.ErrorCodeInternal)
				description += "The certificate or one of the certificates in the certificate chain has expired.";
			if (status == TlsConstants.ErrorCodeUnsupported)
			{
				if (description.Length > 0)
					description += "\r\n";
				description += "The certificate or certificate chain is based on an untrusted root.";
			}
			return description;
		}

		// Sort a collection of certificates based on how they relate to each other.
		static public void SortItemsByKey(Utilities.ByteArrayList items)
		{
			// create a copy of the original list of certs
			Utilities.ByteArrayList l = new Utilities.ByteArrayList();
			// certsList2 holds the bare certificates to sort, while l keeps the original entries
			// so they can still be found after items is overwritten.
			Utilities.ByteArrayList certsList2 = new Utilities.ByteArrayList();
			for (int i = 0; i < items.Count; i++)
			{
				certsList2.Add(((CertificateEntry)items[i]).Certificate);
				l.Add(items[i]);
			}

			// sort the copy
			OrderCertificateChain(certsList2);

			// sort the original based on the sort order of the copy
			for (int i = 0; i < items.Count; i++)
			{
				// Each entry moves to the position its certificate reached in the sorted copy.
				// This needs every entry to hold a distinct certificate object for IndexOf to
				// find, and each certificate must be a CertificateChoice3 for
				// OrderCertificateChain's casts.
				int j = certsList2.IndexOf(((CertificateEntry)l[i]).Certificate);
				items.SetAt(l[i], j);
			}
		}

		// given a list of certificates, sort them in logical order for use in a cert store
		static public void OrderCertificateChain(Utilities.ByteArrayList certs)
		{
			// Zero or one certificate is already in order.
			if (certs.Count <= 1)
				return;
			Utilities.ByteArrayList ordered = new Utilities.ByteArrayList();
			// first cert
			CertificateChoice3 cert = (CertificateChoice3)certs[0];
			// The first certificate anchors both walks; from here certs holds only certificates
			// not yet placed.
			certs.RemoveAt(0);
			ordered.Add(cert);
			while (true)
			{
				// Walks up toward the root, putting each issuer in front, so ordered runs from the
				// top issuer down to the anchor. The loop ends because FindChainNeighbor removes
				// each match, so a self-signed certificate cannot be found twice.
				CertificateChoice3 issuer = FindChainNeighbor(cert, certs, true);
				if (issuer == null)
					break;
				cert = issuer;
				ordered.InsertAt(cert, 0);
				certs.Remove(issuer);
			}
			// The anchor is still last here, since issuers were only inserted in front. Example:
			// [Intermediate, Leaf, Root] becomes [Root, Intermediate] after the first walk and
			// [Root, Intermediate, Leaf] after this one.
			cert = (CertificateChoice3)ordered[ordered.Count - 1];
			while (true)
			{
				CertificateChoice3 issued = FindChainNeighbor(cert, certs, false);
				if (issued == null)
					break;
				cert = issued;
				ordered.Add(cert);
				certs.Remove(issued);
			}
			// Certificates unrelated to the anchor's chain keep their relative order at the end.
			for (int i = 0; i < certs.Count; i++)
			{
				ordered.Add(certs[i]);
			}
			// The result is written back into the caller's list, so callers holding that list see
			// the new order.
			certs.Clear();
			for (int i = 0; i < ordered.Count; i++)
			{
				certs.Add(ordered[i]);
			}
		}
		/// <summary>
		/// Finds and removes from candidates the first certificate whose subject equals current's
		/// issuer (findIssuer true), or whose issuer equals current's subject (false); returns null
		/// when none matches. Names are compared as the strings EncodeBuffer makes from the raw
		/// encoded names, so two different encodings of one name do not match.
		/// </summary>
		static private CertificateChoice3 FindChainNeighbor(CertificateChoice3 current, Utilities.ByteArrayList candidates, bool findIssuer)
		{
			string subjDN = EncodeBuffer(current.SequenceOption.TbsCertificate.Subject.Value);
			string issuerDN = EncodeBuffer(current.SequenceOption.TbsCertificate.Issuer.Value);
			if (findIssuer)
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					CertificateChoice3 cert = (CertificateChoice3)candidates[i];
					string thisSubject = EncodeBuffer(cert.SequenceOption.TbsCertificate.Subject.Value);
					if (issuerDN.Equals(thisSubject))
					{
						candidates.RemoveAt(i);
						return cert;
					}
				}
			}
			else
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					CertificateChoice3 cert = (CertificateChoice3)candidates[i];
					string thisIssuer = EncodeBuffer(cert.SequenceOption.TbsCertificate.Issuer.Value);
					if (subjDN.Equals(thisIssuer))
					{
						candidates.RemoveAt(i);
						return cert;
					}
				}
			}

			return null;
		}

		public static int[] KeyUsageBits = new int[] { 128, 64, 32, 16, 8, 4, 2, 1 };
		public static string[] KeyUsageNames = new string[] { "Digital Signature", "Non-Repudiation", "Key Encipherment", "Data Encipherment", "Key Agreement", "Certificate Signing", "CRL Signing", "Encipher Only", "Decipher Only" };
		public static string KeyPasswordError = "Error decoding key: The specified password is not correct.";
		public static string CipherUnavailableMessage = "Cannot open certificate store: PPK version 3 is not supported in FIPS compliance mode.";
		public static string KeyDerivationUnavailableMessage = "Cannot open certificate store: PPK version 3 is not supported with platform crypto API.";
		public static int DefaultFlags = 0;
		private static object LockObject = new object();
		private static ResponseCache CertificateCache = new ResponseCache();
	}

	/// <summary>
	/// Keeps a list of StoreEntry objects plus the data and source name of the last load. Selection
	/// is by selectedIndex across entries, or, in a store with one entry, by the container's own
	/// selected certificate.
	/// </summary>
	class CertificateStore
	{
		// get the currently selected entry, either a key or a cert
		private StoreEntry GetSelectedEntry()
		{
			// An out-of-range index, including the -1 set by Reset and SelectBySubject, falls back
			// to the first entry; only an empty store gives null.
			if (selectedIndex >= 0 && selectedIndex < entries.Count)
				return (StoreEntry)entries[selectedIndex];
			if (entries.Count <= 0)
				return null;
			return (StoreEntry)entries[0];
		}

		private StoreEntry GetEntry(int index)
		{
			return (StoreEntry)entries[index];
		}

		// get the first certificate in the currently selected chain
		public CertificateParser GetCurrentCertificate()
		{
			// The first non-null container in this fixed order wins. GetActiveKey checks a
			// standalone Key first, so for an entry with several fields set the certificate and
			// key can come from different fields.
			StoreEntry csp = GetSelectedEntry();
			if (csp == null)
				return null;
			if (csp.Subjects != null)
				return csp.Subjects.SelectedCertificate;
			if (csp.Pair != null)
				return csp.Pair.Certificate;
			if (csp.List != null)
				return csp.List.SelectedCertificate;
			if (csp.Pem != null)
				return csp.Pem.Certificate;
			if (csp.Set != null)
				return csp.Set.SelectedCertificate;
			return csp.Certificate; // might return null
		}

		// Change which cert or key is selected
		public void SelectBySubject(string subject)
		{
			// Clearing the index first means a null, empty or "*" subject, or an empty store,
			// leaves the first entry selected.
			selectedIndex = -1;
			selectedSubject = subject;
			if (string.IsNullOrEmpty(subject) || subject.Equals("*") || entries.Count == 0)
				return;
			// With one entry, selection happens inside the entry's container and selectedIndex
			// stays -1. Only Subjects, List and Set containers are searched; a single entry of
			// another kind is left as it is and nothing throws.
			if (entries.Count == 1)
			{
				if (((StoreEntry)entries[0]).Subjects != null)
				{
					PfxData disk = ((StoreEntry)entries[0]).Subjects;
					int i = CertificateBuilder.FindMatchingEntry(disk.Certificates, subject);
					if (i >= 0)
					{
						disk.SelectedCertificate = new CertificateParser((CertificateChoice3)disk.Certificates[i]); // make that first cert the selected cert
						// load the key that belongs to the selected certificate
						if (!StringUtil.IsNullOrEmpty((string)disk.KeyIds[i]))
							CertificateBuilder.LoadPemKey(disk.Key, disk.GetKeyText((string)disk.KeyIds[i]));
					}
					else
					{
						throw new PdfException(271, "No certificate in the store matches the given subject.");
					}
				}
				if (((StoreEntry)entries[0]).List != null)
				{
					CertList chdr = ((StoreEntry)entries[0]).List;
					int i = CertificateBuilder.FindMatchingEntry(chdr.Certificates, subject);
					if (i >= 0)
					{
						chdr.SelectedCertificate = new CertificateParser((CertificateChoice3)chdr.Certificates[i]);
					}
                    else
                    {
                        throw new PdfException(271, "No certificate in the store matches the given subject.");
                    }
                }
				// As with the other kinds, a missing match here throws.
				if (((StoreEntry)entries[0]).Set != null)
				{
					BcfksData x509 = ((StoreEntry)entries[0]).Set;
					int i = CertificateBuilder.FindMatchingEntry(x509.Certificates, subject);
					if (i >= 0)
					{
						x509.SelectedCertificate = new CertificateParser((CertificateChoice3)x509.Certificates[i]);
						// load the key that belongs to the selected certificate
						CertificateBuilder.LoadPemKey(x509.Key, (string)x509.KeyTexts[i]);
					}
					else
					{
						throw new PdfException(271, "No certificate in the store matches the given subject.");
					}
				}
			}
			else
			{
				// loop all entries to find one matching the given cert
				Utilities.ByteArrayList candidates = new Utilities.ByteArrayList();
				// candidates gets one item per non-null field, with null for keys so they never
				// match. The returned index is then used directly as an entries index, which holds
				// only while each entry has exactly one of these fields set.
				for (int i = 0; i < entries.Count; i++)
				{
					StoreEntry csp = (StoreEntry)entries[i];
					if (csp.Subjects != null)
						candidates.Add(csp.Subjects.SelectedCertificate.Parsed);
					if (csp.Pair != null)
						candidates.Add(csp.Pair.Certificate.Parsed);
					if (csp.List != null)
						candidates.Add(csp.List.SelectedCertificate.Parsed);
					if (csp.Certificate != null)
						candidates.Add(csp.Certificate.Parsed);
					if (csp.Key != null)
						candidates.Add(null); // keys don't do this
					if (csp.Pem != null)
						candidates.Add(csp.Pem.Certificate != null ? csp.Pem.Certificate.Parsed : null);
					if (csp.Set != null)
						candidates.Add(csp.Set.SelectedCertificate.Parsed);
				}
				selectedIndex = CertificateBuilder.FindMatchingEntry(candidates, subject);
				// A miss throws error 271 and leaves selectedIndex at -1.
				if (selectedIndex < 0)
				{
					throw new PdfException(271, "No certificate in the store matches the given subject.");
				}
			}
		}

		public byte[] GetRawData()
		{
			// GetSelectedEntry can return null on an empty store, in which case empty bytes are
			// returned.
			if (GetSelectedEntry() != null && GetSelectedEntry().Subjects != null)
				return GetSelectedEntry().Subjects.RawData;
			return SecurityProviderBase.EmptyBytes;
		}

		/// <summary>
		/// Returns the public key bytes of the current certificate, or empty bytes when there is
		/// none.
		/// </summary>
		public byte[] GetCertificateData()
		{
			if (GetCurrentCertificate() != null)
				return GetCurrentCertificate().GetPublicKey();
			return SecurityProviderBase.EmptyBytes;
		}

		public byte[] GetStoredData()
		{
			return storedData;
		}

		public string GetSourceName()
		{
			return sourceName;
		}

		public int GetErrorCode()
		{
			return errorCode;
		}

		public bool IsEmpty()
		{
			return entries.Count == 0;
		}
		
		/// <summary>
		/// These Has checks look only at the selected entry, which is the first entry when nothing
		/// is selected.
		/// </summary>
		public bool HasCertificate()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Subjects != null;
		}

		public bool HasLinkedKey()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Pair != null;
		}

		public bool HasCertList()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().List != null;
		}

		public bool HasCertRecord()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Certificate != null;
		}

		public bool HasCustomKey()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Key != null;
		}

		public bool HasPemEntry()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Pem != null;
		}

		public bool HasCertSet()
		{
			return GetSelectedEntry() != null && GetSelectedEntry().Set != null;
		}

		/// <summary>
		/// The key-type checks go through GetActiveKey, so they describe whichever key it picks for
		/// the selected entry.
		/// </summary>
		public bool HasRsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsRsa();
		}

		public bool HasDsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsDsa();
		}

		public bool HasEcdsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsEc();
		}

		public bool HasEdDsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsEdDsa();
		}

		/// <summary>
		/// True whenever the active key reports HasRequiredValues, whatever its type.
		/// </summary>
		public bool HasOtherKey()
		{
			return GetActiveKey() != null && GetActiveKey().HasRequiredValues();
		}

		/// <summary>
		/// Each export throws error 288 unless the active key has the requested type; public and
		/// private variants differ only in the KeyStoreEntry method called.
		/// </summary>
		public System.Security.Cryptography.RSAParameters ExportRsaParameters()
		{
			if (!HasRsaKey())
				throw new PdfException(288, "Cannot export RSA key.");
			return GetActiveKey().ExportRsaPublicParameters();
		}

		public System.Security.Cryptography.RSAParameters ExportRsaPrivateParameters()
		{
			if (!HasRsaKey())
				throw new PdfException(288, "Cannot export RSA key.");
			return GetActiveKey().ExportRsaPrivateParameters();
		}

		public System.Security.Cryptography.DSAParameters ExportDsaParameters()
		{
			if (!HasDsaKey())
				throw new PdfException(288, "Cannot export DSA key.");
			return GetActiveKey().ExportDsaPublicParameters();
		}


		public System.Security.Cryptography.DSAParameters ExportDsaPrivateParameters()
		{
			if (!HasDsaKey())
				throw new PdfException(288, "Cannot export DSA key.");
			return GetActiveKey().ExportDsaPrivateParameters();
		}

		public EccCurveParams ExportEcdsaParameters()
		{
			if (!HasEcdsaKey())
				throw new PdfException(288, "Cannot export ECDSA key.");
			return GetActiveKey().ExportEcPublicParameters();
		}

		public EccCurveParams ExportEcdsaPrivateParameters()
		{
			if (!HasEcdsaKey())
				throw new PdfException(288, "Cannot export ECDSA key.");
			return GetActiveKey().ExportEcPrivateParameters();
		}

		public EccCurveParams ExportEdDsaParameters()
		{
			if (!HasEdDsaKey())
				throw new PdfException(288, "Cannot export EdDSA key.");
			return GetActiveKey().ExportEdPublicParameters();
		}

		public EccCurveParams ExportEdDsaPrivateParameters()
		{
			if (!HasEdDsaKey())
				throw new PdfException(288, "Cannot export EdDSA key.");
			return GetActiveKey().ExportEdPrivateParameters();
		}

		/// <summary>
		/// Precedence runs from a standalone Key through Subjects, Pair, the list's selected
		/// certificate, a certificate record, and Pem to Set. Returns null when the selected entry
		/// has none of these or the store is empty.
		/// </summary>
		public KeyStoreEntry GetActiveKey()
		{
			if (HasCustomKey())
				return GetSelectedEntry().Key;
			if (HasCertificate())
				return GetSelectedEntry().Subjects.GetKey();
			if (HasLinkedKey())
				return GetSelectedEntry().Pair.Key;
			if (HasCertList())
				return GetSelectedEntry().List.SelectedCertificate.Key;
			if (HasCertRecord())
				return GetSelectedEntry().Certificate.Key;
			if (HasPemEntry())
				return GetSelectedEntry().Pem.Key;
			if (HasCertSet())
				return GetSelectedEntry().Set.Key;
			return null;
		}

		/// <summary>
		/// Returns the store to its constructed state except errorCode, which keeps the value from
		/// the last load.
		/// </summary>
		public void Reset()
		{
			entries.Clear();
			selectedSubject = "";
			storedData = SecurityProviderBase.EmptyBytes;
			sourceName = "";
			messages.Clear();
			selectedIndex = -1;
		}

		public void LoadFromText(string text)
		{
			// Text input is passed with isText true and an empty password.
			LoadBytes(StringUtil.ToBytes(text), true, "");
		}

		public void LoadBytes(byte[] data, bool isText, string password)
		{
			// LoadKeyInput fills the store through this instance and reports back through
			// one-element arrays: isPath tells whether the bytes named a file, and code carries
			// the error code.
			int[] code = new int[1];
			bool[] isPath = new bool[1];
			CertificateBuilder.LoadKeyInput(this, data, isText, password, messages, isPath, code);

			errorCode = code[0];
			// For a path, data is read as text to get the file name and storedData holds that
			// file's bytes; otherwise storedData is the input itself.
			if (isPath[0])
			{
				// the input names a file, read its contents
				sourceName = StringUtil.ToText(data);
				storedData = CertificateBuilder.ReadFileBytes(sourceName);
			}
			else
			{
				// no conversion necessary
				storedData = data;
			}
		}

		public void AddEntry(StoreEntry entry)
		{
			entries.Add(entry);
		}

		/// <summary>
		/// Each key gets its own entry with only Key set, which keeps the one-field-per-entry
		/// layout that the multi-entry search in SelectBySubject relies on.
		/// </summary>
		public void AddKey(KeyStoreEntry key)
		{
			StoreEntry csp = new StoreEntry();
			csp.Key = key;
			entries.Add(csp);
		}

		/// <summary>
		/// Removes only the first key entry whose name equals name, using case-sensitive Equals;
		/// later entries shift down one place.
		/// </summary>
		public void RemoveKeyBySubject(string name)
		{
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry csp = (StoreEntry)entries[i];
				if (csp.Key != null && csp.Key.GetKeyName().Equals(name))
				{
					entries.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// Returns the key of the first key entry whose name equals name, or null.
		/// </summary>
		public KeyStoreEntry FindKeyBySubject(string name)
		{
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry csp = (StoreEntry)entries[i];
				if (csp.Key != null && csp.Key.GetKeyName().Equals(name))
				{
					return csp.Key;
				}
			}
			return null;
		}

		/// <summary>
		/// Each entry contributes from its first non-null source in this order, so an entry with
		/// several fields set adds certificates from one source only. Containers add every
		/// certificate they hold, not just the selected one.
		/// </summary>
		public Utilities.ByteArrayList GetAllCertificates()
		{
			Utilities.ByteArrayList certs = new Utilities.ByteArrayList();
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry csp = (StoreEntry)entries[i];
				if (csp.Subjects != null)
				{
					for (int j = 0; j < csp.Subjects.Certificates.Count; j++)
						certs.Add(new CertificateParser((CertificateChoice3)csp.Subjects.Certificates[j]));
				}
				else if (csp.List != null)
				{
					for (int j = 0; j < csp.List.Certificates.Count; j++)
						certs.Add(new CertificateParser((CertificateChoice3)csp.List.Certificates[j]));
				}
				else if (csp.Certificate != null)
				{
					certs.Add(csp.Certificate);
				}
				else if (csp.Pair != null)
				{
					certs.Add(csp.Pair.Certificate);
				}
				else if (csp.Pem != null && csp.Pem.Certificate != null)
				{
					certs.Add(csp.Pem.Certificate);
				}
				else if (csp.Set != null)
				{
					for (int j = 0; j < csp.Set.Certificates.Count; j++)
						certs.Add(new CertificateParser((CertificateChoice3)csp.Set.Certificates[j]));
				}
				else if (csp.Key != null && CoreUtilities.SyncContains(csp.Key.Properties, "JWK-CertChain"))
				{
					// special case for keys with an embedded certificate chain
					string[] v = (string[])CoreUtilities.SyncGet(csp.Key.Properties, "JWK-CertChain");
					// Each chain element is passed to GetPemPayload with the CERTIFICATE label and
					// parsed into its own CertificateParser.
					for (int j = 0; j < v.Length; j++)
					{
						certs.Add(new CertificateParser(CertificateBuilder.GetPemPayload(v[j], "CERTIFICATE")));
					}
				}
			}
			return certs;
		}

		public string GetLoadMessage()
		{
			return messages.GetText();
		}

		/// <summary>
		/// Only a selected Subjects entry refreshes its key; any other selection does nothing.
		/// </summary>
		public void RefreshPrivateKey()
		{
			if (HasCertificate())
				GetSelectedEntry().Subjects.RefreshKey();
		}

		/// <summary>
		/// Pairs each key entry that HasRequiredValues with every certificate entry whose key
		/// IsSameKey as a clone of it. A matched certificate moves into a new KeyCertPair and its
		/// Certificate becomes null, so only the first matching key in entry order claims it. Key
		/// entries stay in place.
		/// </summary>
		public bool LinkKeysToCertificates()
		{
			StringList2 t = new StringList2();
			for (int i = 0; i < entries.Count; i++)
			{
				if (GetEntry(i).Key != null && GetEntry(i).Key.HasRequiredValues())
				{
					KeyStoreEntry pub = GetEntry(i).Key.Clone();
					for (int j = 0; j < entries.Count; j++)
					{
						if (GetEntry(j).Certificate != null && GetEntry(j).Certificate.Key.IsSameKey(pub))
						{
							KeyCertPair pub2 = new KeyCertPair();
							pub2.Key = GetEntry(i).Key;
							pub2.Certificate = GetEntry(j).Certificate;
							GetEntry(j).Pair = pub2;
							GetEntry(j).Certificate = null;
							// Indices are recorded before anything moves, so they all refer to the
							// original positions.
							t.AddInt(j);
						}
					}
				}
			}
			// Example: entries [KeyA, CertB, CertA], with KeyA matching CertA, record index 2 and
			// end as [pair of KeyA and CertA, KeyA, CertB].
			Utilities.ByteArrayList moved = new Utilities.ByteArrayList();
			for (int i = 0; i < t.ItemCount(); i++)
				moved.Add(GetEntry(t.ParseIntAt(i)));
			// reverse iterate so the first linked entry ends up at the front:
			for (int i = moved.Count - 1; i >= 0; i--)
			{
				StoreEntry j = (StoreEntry)moved[i];
				entries.Remove(j);
				entries.InsertAt(j, 0);
			}
			// True when at least one pair was made. selectedIndex is not changed, so after the
			// reordering it may point at a different entry.
			return t.ItemCount() > 0;
		}

		/// <summary>
		/// StoreEntry items; the multi-entry search in SelectBySubject relies on each one having a
		/// single field set.
		/// </summary>
		private Utilities.ByteArrayList entries = new Utilities.ByteArrayList();
		private string selectedSubject = "";
		private byte[] storedData = SecurityProviderBase.EmptyBytes;
		private string sourceName = "";
		private TextBuilder messages = new TextBuilder();
		/// <summary>
		/// -1 means no explicit choice, which GetSelectedEntry treats as the first entry.
		/// </summary>
		private int selectedIndex = -1;
		/// <summary>
		/// Stays -1 until the first LoadBytes stores the code from LoadKeyInput.
		/// </summary>
		private int errorCode = -1;
	}

	// A store entry can point to a certificate, a key pair,
	// or an entire certificate chain, depending on what is available when
	// loading a particular cert store.
	class StoreEntry
	{
		public KeyStoreEntry Key = null; // pointer to a crypto key
		public CertificateParser Certificate = null; // pointer to a certificate
		/// <summary>
		/// Holds several certificates, a selected one, and key ids indexed like the certificates;
		/// for a single-entry store, SelectBySubject picks within it.
		/// </summary>
		public PfxData Subjects = null;
		public KeyCertPair Pair = null; // pointer to a certificate+key combo
		/// <summary>
		/// Holds a Certificates list and a SelectedCertificate that carries the key.
		/// </summary>
		public CertList List = null;
		public PemEntry Pem = null;
		/// <summary>
		/// Holds key texts indexed like its Certificates, and loads the matching one on selection.
		/// </summary>
		public BcfksData Set = null;

		public byte[] Data = SecurityProviderBase.EmptyBytes;
	}

	/// <summary>
	/// Created by LinkKeysToCertificates when a key matches a certificate record; GetActiveKey,
	/// GetCurrentCertificate and GetAllCertificates read its fields.
	/// </summary>
	class KeyCertPair
	{
		public CertificateParser Certificate = null;
		public KeyStoreEntry Key = null;
	}
}
