/*
 * Holds one CryptoAPI provider handle and one key handle, and wraps the native calls that fill
 * them. AcquireContextCore releases both handles, resolves the provider type from the name,
 * acquires the provider and, when the keyset is missing, retries once asking for it to be created.
 * Key retrieval, generation and import then work against that provider handle and store their
 * result in keyHandle. The finalizer and ReleaseHandles pass both handles to their release
 * methods.
 */
using nsoftware.Sys.Internal.Public;
using System;

namespace PdfSigning
{
	using System;
	/**
	 * Abstraction of a CryptoAPI crypto provider.
	 */
	internal partial class CspHandle
	{
		internal const uint ProviderKind1 = 1; // PROV_RSA_FULL
		internal const uint ProviderKind2 = 2; // PROV_RSA_SIG
		internal const uint ProviderKind3 = 3; // PROV_DSS
		internal const uint ProviderKind4 = 4; // PROV_FORTEZZA
		internal const uint ProviderKind5 = 5; // PROV_MS_EXCHANGE
		internal const uint ProviderKind6 = 6; // PROV_SSL
		internal const uint ProviderKind12 = 12; // PROV_RSA_SCHANNEL
		internal const uint ProviderKind13 = 13; // PROV_DSS_DH
		internal const uint ProviderKind14 = 14; // PROV_EC_ECDSA_SIG
		internal const uint ProviderKind15 = 15; // PROV_EC_ECNRA_SIG
		internal const uint ProviderKind16 = 16; // PROV_EC_ECDSA_FULL
		internal const uint ProviderKind17 = 17; // PROV_EC_ECNRA_FULL
		internal const uint ProviderKind18 = 18; // PROV_DH_SCHANNEL
		internal const uint ProviderKind20 = 20; // PROV_SPYRUS_LYNKS
		internal const uint ProviderKind21 = 21; // PROV_RNG
		internal const uint ProviderKind22 = 22; // PROV_INTEL_SEC
		internal const uint ProviderKind23 = 23; // PROV_REPLACE_OWF
		internal const uint ProviderKind24 = 24; // PROV_RSA_AES

		/// <summary>
		/// Written by reference inside CryptAcquireContext; zero until a context is acquired.
		/// </summary>
		private nint providerHandle; // HCRYPTPROV
		/// <summary>
		/// Overwritten by TryGetUserKey, GenerateKeyCore and ImportKeyCore; only TryGetUserKey
		/// releases the previous key first.
		/// </summary>
		private nint keyHandle; // HCRYPTKEY

		internal CspHandle() {
            providerHandle = IntPtr.Zero;
			keyHandle = IntPtr.Zero;
		}

		~CspHandle() {
			// Runs the same release path as an explicit ReleaseHandles call, so an object dropped
			// without that call still has both handles passed to the release methods.
			ReleaseHandles();
		}

		internal nint GetProviderHandle() {
			return providerHandle;
		}

		internal nint GetKeyHandle() {
			return keyHandle;
		}

		internal void ReleaseHandles() {
			ReleaseProviderHandle();
			ReleaseKeyHandle();
		}

		/**
	     * Returns a provider type from its name, stripping the name
	     * of everything inside and after ':'
	     */
		public static uint ParseProviderType(ref string provname) {
			// Null or empty names yield ProviderKind1 without changing provname.
			if (StringUtil.IsNullOrEmptyText(provname))
                return ProviderKind1; // specify default RSA provider type

			int t;
			// A colon at index 0 is ignored. With a numeric suffix, as in "MyProv:24", provname
			// becomes "MyProv" and 24 is returned; with a non-numeric suffix the parse exception
			// is swallowed and the whole name, colon included, goes on to the name comparisons.
			if ((t = provname.IndexOf(':')) > 0) {
				try {
					uint provtype = uint.Parse(provname.Substring(t + 1));
					provname = provname.Substring(0, t);
					return provtype;
				}
				catch (Exception) {
				}
			}

			// Comparisons ignore case, and both DSS and Diffie-Hellman provider names map to
			// ProviderKind13.
			if (String.Compare(provname, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true) == 0)
				return ProviderKind13;
			else if (String.Compare(provname, "Microsoft Base DSS Cryptographic Provider", true) == 0)
				return ProviderKind3;
			else if (String.Compare(provname, "Microsoft DH SChannel Cryptographic Provider", true) == 0)
				return ProviderKind18;
			else if (String.Compare(provname, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true) == 0)
				return ProviderKind13;
			else if (String.Compare(provname, "Microsoft Enhanced RSA and AES Cryptographic Provider", true) == 0)
				return ProviderKind24;
			else if (String.Compare(provname, "Microsoft RSA SChannel Cryptographic Provider", true) == 0)
				return ProviderKind12;

            return ProviderKind1; //Default case is RSA_FULL.
		}

		/**
         * Acquire and verify a CryptoAPI crypto provider.
         */
		internal void AcquireContext(string provname) {
			AcquireContextCore(provname, null, 0);
		}

		/**
         * Acquire and verify a CryptoAPI crypto provider given a container name.
	     */
		internal void AcquireContextWithContainer(string provname, string containername) {
			AcquireContextCore(provname, containername, 0);
		}

		/**
	     * Acquire and verify a CryptoAPI crypto provider given a container name.
	     */
		internal void AcquireContextCore(string provname, string containername, uint f) {
			// Releases any earlier provider and key before the new acquire writes providerHandle.
			ReleaseHandles();

			// An empty name becomes null, which ParseProviderType maps to ProviderKind1 and which
			// the native call receives as null.
			if (provname != null && 0 == provname.Length)
				provname = null;

			uint provtype = ParseProviderType(ref provname);

			if (!WinSSL.CryptAcquireContext(ref providerHandle, containername, provname, provtype, f)) {
                // ProviderKind16 serves here as the bit-16 mask on f; when that bit is set a
                // failed acquire returns without throwing. AcquireContext and
                // AcquireContextWithContainer pass 0, so they always reach the error handling.
                if ((f & ProviderKind16) != ProviderKind16) {
                    // Only a missing keyset triggers the retry, which adds flag 8 to f; any other
                    // error code throws 221 with the formatted last error.
                    if (CryptoApiException.KeysetDoesNotExist == NSSystem.GetLastError()) {
						if (!WinSSL.CryptAcquireContext(ref providerHandle, containername, provname,
							provtype, 8u | f)) {
							string message = "Could not create new keyset: " + NSSystem.FormatLastError();
							throw new PdfException(221, message);
						}
					}
					else {
						string message = String.Format("Could not acquire CSP: {0}", NSSystem.FormatLastError());
						throw new PdfException(221, message);
					}
				}
			}
		}

		internal nint GetRequiredUserKey(int keytype) {
			if (!TryGetUserKey(keytype)) {
				throw new PdfException(221, "Cannot find user key.");
			}

			// Returns the same value this object keeps in keyHandle.
			return keyHandle;
		}

		/**
	     * Retrieves a <i>keytype</i> key.
	     */
		internal bool TryGetUserKey(int keytype) {
			// The current key is released before CryptGetUserKey writes the new handle, so a
			// second call does not leave the first key handle in this object.
			ReleaseKeyHandle();
			return WinSSL.CryptGetUserKey(providerHandle, keytype, ref keyHandle);
		}

		/**
	     * Creates a new keypair.
	     */
		internal void GenerateKey(int keytype, uint keylen) {
			GenerateKeyCore(keytype, keylen, 1);
		}

		/**
	     * Creates a new keypair.
	     */
		internal void GenerateKeyCore(int keytype, uint keylen, int f) {
			// keylen goes into the upper 16 bits and f into the lower ones: keylen 2048 with f 1
			// gives 134217729; key lengths above 65535 lose their high bits in the shift.
			if (!WinSSL.CryptGenKey(providerHandle, keytype, (keylen << 16) | (uint)f, ref keyHandle))
				throw new PdfException(222, "Could not generate key.");
		}

		/**
	     * Imports a key into the current provider.
	     */
		internal void ImportKey(byte[] keydata) {
			ImportKeyCore(keydata, 1);
		}

		/**
	     * Imports a key into the current provider.
	     */
		internal void ImportKeyCore(byte[] keydata, uint flags) {
			// No wrapping key is passed; a null keydata throws NullReferenceException before the
			// native call.
			if (!WinSSL.CryptImportKey(providerHandle, keydata, keydata.Length, IntPtr.Zero, flags, ref keyHandle))
				throw new CryptoApiException(NSSystem.GetLastError(), "Could not import key.");
		}

		internal void SetKeyProperty(nint kph, string property, byte[] value, int o, uint flags) {
			// Any nonzero status from NCryptSetProperty counts as failure.
			if (WinSSL.NCryptSetProperty(kph, property, value, o, flags) != 0)
				throw new CryptoApiException(NSSystem.GetLastError(), "Failed on invoking NCryptSetProperty.");
		}

		internal void ExportKeyData(nint hKey, nint hWrappingKey, string blobType, nint pParameterList, byte[] pbOutput, int cbOutput,
						   out int pcbResult, int dwFlags) {
			// Any nonzero status throws; on success pcbResult holds the byte count reported by
			// NCryptExportKey.
			if (WinSSL.NCryptExportKey(hKey, hWrappingKey, blobType, pParameterList, pbOutput, cbOutput, out pcbResult, dwFlags) != 0)
				throw new CryptoApiException(NSSystem.GetLastError(), "Failed on invoking NCryptExportKey.");
		}
	}
}
