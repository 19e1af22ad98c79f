using nsoftware.Sys.Internal.Public;
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {
    internal partial class CspKeyContainer {

		// provider types
		internal const uint ProviderTypeRsaFull = 0x00000001;
		internal const uint ProviderTypeRsaSig = 0x00000002;
		internal const uint ProviderTypeDss = 0x00000003;
		internal const uint ProviderTypeFortezza = 0x00000004;
		internal const uint ProviderTypeMsExchange = 0x00000005;
		internal const uint ProviderTypeSsl = 0x00000006;
		internal const uint ProviderTypeRsaSchannel = 0x0000000c;
		internal const uint ProviderTypeDssDh = 0x0000000d;
		internal const uint ProviderTypeEcEcdsaSig = 0x0000000e;
		internal const uint ProviderTypeEcEcnraSig = 0x0000000f;
		internal const uint ProviderTypeEcEcdsaFull = 0x00000010;
		internal const uint ProviderTypeEcEcnraFull = 0x00000011;
		internal const uint ProviderTypeDhSchannel = 0x00000012;
		internal const uint ProviderTypeSpyrusLynks = 0x00000014;
		internal const uint ProviderTypeRng = 0x00000015;
		internal const uint ProviderTypeIntelSec = 0x00000016;
		internal const uint ProviderTypeReplacementScr = 0x00000017;
		internal const uint ProviderTypeAes = 0x00000018;

		private IntPtr providerHandle;
		private IntPtr keyHandle;

		internal CspKeyContainer() {
			providerHandle = IntPtr.Zero;
			keyHandle = IntPtr.Zero;
		}

        // releases the handles when the object is collected
        ~CspKeyContainer() {
			ReleaseHandles();
		}

		// returns the internal provider handle
		internal IntPtr GetProviderHandle() {
			return providerHandle;
		}

		// returns the internal key handle
		internal IntPtr GetKeyHandle() {
			return keyHandle;
		}

		// releases both handles if they are there
		internal void ReleaseHandles() {
			ReleaseProviderHandle();	// release providerHandle if necessary
			ReleaseKeyHandle();	// release keyHandle if neccessary
		}

		// releases the provider handle if there is one
		private void ReleaseProviderHandle() {
			if (providerHandle != IntPtr.Zero) {
				WinSSL.CryptReleaseContext.Invoke( providerHandle, 0 );
				providerHandle = IntPtr.Zero;
			}
		}

		// releases the key handle if there is one
		private void ReleaseKeyHandle() {
			if (keyHandle != IntPtr.Zero) {
				WinSSL.CryptDestroyKey( keyHandle );
				keyHandle = IntPtr.Zero;
			}
		}

		// returns the provider type from the provider string
		// takes the string by reference and removes the ":type" suffix from the string
		public static uint ParseProviderType( ref string provider ) {
			// An empty provider defaults to the full RSA provider type.
			if (StringHelper.IsNullOrEmptyText(provider)) {
				return ProviderTypeRsaFull;
			}

			// get the provider number from the end of the string
			int colon = provider.IndexOf(':');
			// colon > 0 ignores a colon at position 0, so a string starting with ":" is never treated
			// as carrying a type.
			if (colon>0) {
				try {
					uint number = uint.Parse(provider.Substring(colon+1));
					provider = provider.Substring(0,colon);
					return number;
				} catch (Exception ) {
				}
			}

			// just search the string
			if (string.Compare(provider, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeDssDh;
			if (string.Compare(provider, "Microsoft Base DSS Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeDss;
			if (string.Compare(provider, "Microsoft DH SChannel Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeDhSchannel;
			if (string.Compare(provider, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeDssDh;
			if (string.Compare(provider, "Microsoft Enhanced RSA and AES Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeAes;
			if (string.Compare(provider, "Microsoft RSA SChannel Cryptographic Provider", StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeRsaSchannel;

			// if we cannot parse it, we should assume it is the basic RSA provider
			return ProviderTypeRsaFull;
		}

		// opens the new provider
		internal void AcquireContext( string provider ) {
			AcquireContextCore( provider, null, 0x00000000 );
		}

		// opens the new provider
		internal void AcquireContextWithContainer( string provider, string container ) {
			AcquireContextCore( provider, container, 0x00000000 );
		}

		internal void AcquireContextCore( string provider, string container, uint flags ) {
			// releases the default provider and default container
			ReleaseHandles();

			// if we have a zero-length provider string, we should set it to null instead
			if (provider!=null && provider.Length==0)
				provider = null;

			// get the provider type and parse it from the string
			string message;
			uint provider_type = ParseProviderType( ref provider );

			// get the provider for this csp_type
			if (!WinSSL.CryptAcquireContext.Invoke( ref providerHandle, container, provider, provider_type, flags )) {

				// unless the keyset is being deleted, create a new keyset when it does not exist
				if ((flags & 0x10) == 0) {
					// Only a missing keyset triggers a retry with the new-keyset flag (8); every
					// other failure is reported immediately.
					if (NSSystem.GetLastError() == -2146893802) {
						if (!WinSSL.CryptAcquireContext.Invoke( ref providerHandle, container, provider, provider_type, 8u | flags )) {
							message = string.Format("Could not create new keyset: {0}", NSSystem.FormatLastError() );
							throw new EngineException (221, message);
						}
					}
					else {
						message = string.Format("Could not acquire CSP: {0}", NSSystem.FormatLastError() );
						throw new EngineException (221, message);
					}
				}
			}
		}

		// returns the key pointer to the users key, errors if the key doesnt exist
		internal IntPtr GetUserKey( int keySpec ) {
			if (!TryGetUserKey( keySpec )) {
				throw new EngineException (221, "Cannot find user key.");
			}
			return keyHandle;
		}

        // returns the key pointer to the users key, returns false if the key doesnt exist
        internal bool TryGetUserKey( int keySpec ) {
			// releases the current key handle
			ReleaseKeyHandle();

			return WinSSL.CryptGetUserKey.Invoke( providerHandle, keySpec, ref keyHandle );
		}

		// generates a new key with the bitlength supplied
		internal void GenerateKey( int keytype, uint bits ) {
			// Flag 1 marks the generated key as exportable.
			GenerateKeyCore( keytype, bits, 1 );
		}

		// generates a new key with the bitlength and flags supplied
		internal void GenerateKeyCore( int keytype, uint bits, int mKeyFlags ) {
			// generates the key
			if (!WinSSL.CryptGenKey.Invoke( providerHandle, keytype, (bits<<16) | (uint)mKeyFlags, ref keyHandle )) {
				throw new EngineException (222, "Could not generate key.");
			}
		}

		// imports a key blob into the cryptographic provider as exportable
		internal void ImportKey( byte[] certBytes ) {
			ImportKeyCore( certBytes, 1 );
		}

		// imports a key blob into the cryptographic provider with the
		// bitmask flags supplied
		internal void ImportKeyCore( byte[] certBytes, uint flags ) {

			// The blob is imported without a decryption key, so it must be a plaintext blob.
			if (!WinSSL.CryptImportKey.Invoke( providerHandle, certBytes, certBytes.Length,
				IntPtr.Zero, flags, ref keyHandle )) {
					throw new CryptoApiException (NSSystem.GetLastError(), "Could not import key.");
			}
		}

		// sets the property for the provider supplied
		internal void SetKeyProperty( IntPtr provider, string name,
			byte[] data, int count, uint flags )
		{
			var res = WinSSL.NCryptSetProperty.Invoke( provider, name, data, count, flags );

			// CNG calls report failure through a nonzero status, unlike the CryptoAPI calls above,
			// which return false.
			if (res != 0) {
				throw new CryptoApiException (NSSystem.GetLastError(), "Failed on invoking NCryptSetProperty.");
			}
		}

		// exports a key from the provider encrypted with the key supplied
		internal void ExportKey( IntPtr hKey, IntPtr exportkey, string blob, IntPtr param, byte[] buffer, int buflen, out int objlen, int flags ) {
			var res = WinSSL.NCryptExportKey.Invoke( hKey, exportkey, blob, param, buffer, buflen, out objlen, flags );

			if (res != 0) {
				throw new CryptoApiException (NSSystem.GetLastError(), "Failed on invoking NCryptExportKey.");
			}
		}

    }
}
