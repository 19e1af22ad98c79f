/*
 * Static helpers that wrap CryptoAPI, CNG and Schannel calls for certificate work. They open
 * stores from PFX, PKCS #7 or blob data and find a certificate by its encoding, subject,
 * thumbprint, or issuer and serial. They read certificate fields straight out of a certificate
 * context through CertLayout offsets, and they import, export, delete and enumerate CNG keys.
 * Distinguished names are compared through NormalizeDistinguishedName and
 * MatchesDistinguishedName, so lookups accept names written in another order or alias spelling. No
 * state is kept between calls: temporary provider and key handles are released inside each method,
 * while returned stores and contexts belong to the caller. Native failures are raised as
 * NSSystemException with the system error text appended.
 */
namespace Apple.NativeInterop {
using System;
using System.Collections;
using System.Text;
using nsoftware.Sys.Internal.Public;

internal class CertStoreHelper {
	/// <summary>
	/// Composite format with six placeholders, filled by KernelNativeMethods.FormatFileTime for
	/// GetEffectiveDate and GetExpirationDate. The first and the last three are padded to two
	/// digits, the third to four, and the second is inserted as given.
	/// </summary>
	internal const string DateFormatPattern = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";

	/// <summary>
	/// The context is added with addDisposition and a null output pointer, so no further context is
	/// handed back. On failure the last error code is read and formatted into the exception text.
	/// </summary>
	internal unsafe static void AddCertificateToStore(IntPtr certStore, IntPtr certContext, int addDisposition) {
		CERT_CONTEXT* context = (CERT_CONTEXT*)certContext;
		if (!CryptApi.CertAddCertificateContextToStore(certStore, context, addDisposition, null)) {
			throw new NSSystemException("Can't add certificate to store: " + QosNativeMethods.FormatErrorMessage(QosNativeMethods.GetLastErrorCode()));
		}
	}

	/// <summary>
	/// Tokenizer for NormalizeDistinguishedName. It trims s, cuts one token off its front and
	/// leaves the rest in s. For "CN=A, O=B", successive calls give "CN", "=", "A", ",", "O", "=",
	/// "B", and then null once s is empty.
	/// </summary>
	private static String NextDnToken(ref string s) {
		s = s.Trim();
		if (s.Length == 0) {
			return null;
		}
		// The separators '=' and ',' are each returned as a one-character token, so the caller can
		// check the structure.
		if (s[0] == '=' || s[0] == ',') {
			string str = s.Substring(0, 1);
			s = s.Substring(1);
			return str;
		} else if (s[0] == '"') {
			for (int i = 1; i < s.Length; i++) {
				if (s[i] == '\\') {
					i++;
					continue;
				} else if (s[i] == '"') {
					string str2 = s.Substring(0, i + 1);
					s = s.Substring(i + 1);
					return str2;
				}
			}
			return null;
		} else {
			// An unquoted token runs up to the first unescaped ',' or '=', which stays in s for
			// the next call. Escapes are kept as written, and spaces before the delimiter stay in
			// the token: "CN =X" yields "CN ".
			for (int j = 0; j < s.Length; j++) {
				if (s[j] == '\\') {
					j++;
					continue;
				} else if (s[j] == ',' || s[j] == '=') {
					string str3 = s.Substring(0, j);
					s = s.Substring(j);
					return str3;
				}
			}
			// With no delimiter left, the whole remainder is the token and s becomes empty, which
			// tells the caller the name has ended.
			string str4 = s;
			s = "";
			return str4;
		}
	}

	/// <summary>
	/// Rewrites a distinguished name into one canonical text so that equal names compare equal.
	/// Keys are upper-cased and aliased, hex values are decoded, pairs are sorted and then joined
	/// by "," without spaces. For example, "O=Org, cn=Name" becomes "CN=Name,O=Org". Any input it
	/// cannot parse is returned unchanged.
	/// </summary>
	internal static String NormalizeDistinguishedName(string originalDn) {
		string dn = "";
		try {
			ArrayList keys = new ArrayList();
			ArrayList vals = new ArrayList();
			string th = originalDn;
			// Each pass consumes one key, the '=' separator, one value and the following
			// separator.
			while (th.Length > 0) {
				string token = NextDnToken(ref th);
				// A missing '=' returns the input untouched. For "CN=A;O=B", the value token is
				// "A;O" and the next token is "=", not ",", so the original comes back.
				if (NextDnToken(ref th) != "=") {
					return originalDn;
				}
				string token3 = NextDnToken(ref th);
				// ToUpper uses the current culture. Values keep their case.
				keys.Add(token.ToUpper());
				vals.Add(token3);
				string token4 = NextDnToken(ref th);
				// The name ends when no token is left and s is empty. A trailing comma also ends
				// the loop, because it leaves s empty.
				if (token4 == null && th.Length == 0) {
					break;
				} else if (token4 != ",") {
					return originalDn;
				}
			}
			// Aliases are folded to one spelling: S to ST, EMAIL and EMAILADDRESS to E, TITLE to
			// T. The first four tests use the key as parsed.
			for (int i = 0; i < keys.Count; i++) {
				string key = (string)keys[i];
				if (key.Equals("S")) {
					keys[i] = "ST";
				}
				if (key.Equals("EMAIL")) {
					keys[i] = "E";
				}
				if (key.Equals("EMAILADDRESS")) {
					keys[i] = "E";
				}
				if (key.Equals("TITLE")) {
					keys[i] = "T";
				}
				// An "OID." prefix is dropped first, so "OID.0.9.2342.19200300.100.1.1" and the
				// bare dotted form both become UID.
				if (key.StartsWith("OID.", StringComparison.Ordinal)) {
					key = key.Substring(4);
					keys[i] = key;
				}
				if (key.StartsWith("0.9.2342.19200300.100.1.1", StringComparison.Ordinal)) {
					key = "UID";
					keys[i] = key;
				}
				string value = (string)vals[i];
				// A hex value has the form '#', a two-digit tag, a two-digit length, then the
				// content bytes. "#0C03414243" gives tag 12, length 3 and the bytes 41 42 43,
				// which decode to "ABC". More content bytes than the length allows, or invalid
				// hex, throws, and the outer catch then returns the original name.
				if (value.StartsWith("#", StringComparison.Ordinal)) {
					byte id = Convert.ToByte(value.Substring(1, 2), 16);
					byte length = Convert.ToByte(value.Substring(3, 2), 16);
					byte[] bytes = new byte[length];
					int index = 0;
					for (int j = 5; j < value.Length; j += 2) {
						byte b = Convert.ToByte(value.Substring(j, 2), 16);
						bytes[index] = b;
						index++;
					}
					// Tags 12 and 30 are the ASN.1 UTF8String and BMPString types. Every other tag
					// is decoded with Encoding.Default, so that result depends on the platform's
					// default encoding.
					if (id == 12) {
						value = Encoding.UTF8.GetString(bytes);
					} else if (id == 30) {
						value = Encoding.BigEndianUnicode.GetString(bytes);
					} else {
						value = Encoding.Default.GetString(bytes);
					}
					vals[i] = value;
				}
			}
			// Bubble sort with ordinal comparison, by key and then by value for equal keys. The
			// same set of pairs therefore yields the same text in any input order.
			for (int k = 0; k < keys.Count; k++) {
				for (int l = keys.Count - 1; l > k; l--) {
					string key2 = (string)keys[l - 1];
					string key3 = (string)keys[l];
					string val = (string)vals[l - 1];
					string val2 = (string)vals[l];
					if (string.CompareOrdinal(key2, key3) > 0 || string.CompareOrdinal(key2, key3) == 0 && string.CompareOrdinal(val, val2) > 0) {
						keys[l - 1] = key3;
						vals[l - 1] = val2;
						keys[l] = key2;
						vals[l] = val;
					}
				}
			}
			// Pairs are joined with a bare ","; values are written as parsed, so quoted values
			// keep their quotes.
			for (int m = 0; m < keys.Count; m++) {
				if (dn.Length > 0) {
					dn += ",";
				}
				dn = dn + keys[m]?.ToString() + "=" + vals[m]?.ToString();
			}
		} catch {
			dn = originalDn;
		}
		return dn;
	}

	/// <summary>
	/// Copies PublicKey.cbData bytes from the bit blob into a managed array. cUnusedBits is not
	/// applied, and Algorithm.Parameters is left out (see GetParameterBytes).
	/// </summary>
	internal unsafe static byte[] GetPublicKeyBytes(CERT_PUBLIC_KEY_INFO value) {
		byte[] databytes = new byte[value.PublicKey.cbData];
		fixed (byte* buff = databytes) {
			KernelNativeMethods.MoveMemory(buff, value.PublicKey.pbData, databytes.Length);
		}
		return databytes;
	}

	/// <summary>
	/// Removes every certificate from the store. For each certificate that has key provider
	/// information, it first acquires a provider context on that key container.
	/// </summary>
	internal unsafe static void DeleteKeyContainers(IntPtr certStore) {
		NativeBuffer keyProvider;
		//enumerate certs
		CERT_CONTEXT* certContext=null;
		int enc = 65537;
		// Each pass asks for the first match with a null previous context, so progress depends on
		// the deletion at the end of the pass. The loop stops when the store yields no
		// certificate.
		while ((IntPtr) (certContext = CryptApi.FindCertificateInStore(certStore, enc, 0, 0, (System.IntPtr) 0, null)) != IntPtr.Zero)
		{
			// 512 is passed as the size of the stack NativeBuffer that receives property 2, the
			// key provider information.
			int structLengthProvider = 512;
			IntPtr hProv = IntPtr.Zero;
			if (CryptApi.GetCertificateContextProperty(certContext, 2, &keyProvider, ref structLengthProvider))
			{
				// The fields map as in CertEncodingHelper.SetKeyProviderInfo: Name is the
				// container, Path the provider, Attributes the provider type and Reserved0 the
				// provider flags. 0x10 is ORed into those flags, and hProv is not used after the
				// call.
				WinSSL.CryptAcquireContext.Invoke(ref hProv, new string(keyProvider.Name), new string(keyProvider.Path), keyProvider.Attributes, keyProvider.Reserved0 | unchecked((uint)0x10));
			}
			// The certificate is deleted whether or not provider information was found.
			CryptApi.CertDeleteCertificateFromStore(certContext);
		}
	}

	internal unsafe static IntPtr OpenBlobStore(CRYPT_BLOB inBlob, string storeName)
	{
		// The open is delegated with openExisting set to true, so 32768 is not added to either
		// flag set.
		return OpenBlobStoreWithScope(inBlob, storeName, true);
	}
	
	/// <summary>
	/// storeName is passed to PFXImportCertStore in its password position. The flag sets 1 and 33
	/// are tried in that order until a store handle comes back.
	/// </summary>
	internal unsafe static IntPtr OpenBlobStoreWithScope(CRYPT_BLOB inBlob, string storeName, bool openExisting)
	{
		// When openExisting is false, 32768 is added to both flag sets.
		uint baseFlag = openExisting ? 0U : 32768U;
		uint[] array = new uint[]{1U | baseFlag, 33U | baseFlag};
		IntPtr intPtr = IntPtr.Zero;
		for (int i = 0; intPtr == IntPtr.Zero && i < array.Length; i++)
		{
			// https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certopenstore
			intPtr = CryptApi.PFXImportCertStore(&inBlob, storeName, array[i]);
			// An empty string that fails is retried as a null password under the same flags,
			// before moving on to the next flag set.
			if (storeName != null && storeName.Length == 0 && intPtr == IntPtr.Zero) {
				intPtr = CryptApi.PFXImportCertStore(&inBlob, null, array[i]);
			}
		}
		// Both flag sets, and the null retries, failed; the last error becomes the exception text.
		if (intPtr == IntPtr.Zero)
			throw new NSSystemException("Cannot open certificate store: " + QosNativeMethods.GetLastErrorMessage());
		return intPtr;
	}

    /// <summary>
    /// Maps a dotted OID to a fixed label using exact ordinal matches tested in order; the first
    /// match returns. Arcs are not prefix-matched: "1.2.840.113549.1.1.11" gives "RSA_SHA256RSA",
    /// not "PKCS_1". A null oid throws NullReferenceException.
    /// </summary>
    internal static string OidToAlgorithmName(string oid) {
        if (oid.Equals("1.2.840.113549"))
            return "RSA";
        if (oid.Equals("1.2.840.113549.1"))
            return "PKCS";
        if (oid.Equals("1.2.840.113549.2"))
            return "RSA_HASH";
        if (oid.Equals("1.2.840.113549.3"))
            return "RSA_ENCRYPT";
        if (oid.Equals("1.2.840.113549.1.1"))
            return "PKCS_1";
        if (oid.Equals("1.2.840.113549.1.2"))
            return "PKCS_2";
        if (oid.Equals("1.2.840.113549.1.3"))
            return "PKCS_3";
        if (oid.Equals("1.2.840.113549.1.4"))
            return "PKCS_4";
        if (oid.Equals("1.2.840.113549.1.5"))
            return "PKCS_5";
        if (oid.Equals("1.2.840.113549.1.6"))
            return "PKCS_6";
        if (oid.Equals("1.2.840.113549.1.7"))
            return "PKCS_7";
        if (oid.Equals("1.2.840.113549.1.8"))
            return "PKCS_8";
        if (oid.Equals("1.2.840.113549.1.9"))
            return "PKCS_9";
        if (oid.Equals("1.2.840.113549.1.10"))
            return "PKCS_10";
        if (oid.Equals("1.2.840.113549.1.12"))
            return "PKCS_12";
        if (oid.Equals("1.2.840.113549.1.1.2"))
            return "RSA_MD2";
        if (oid.Equals("1.2.840.113549.1.1.3"))
            return "RSA_MD4";
        if (oid.Equals("1.2.840.113549.1.1.4"))
            return "RSA_MD5";
        if (oid.Equals("1.2.840.113549.1.1.1"))
            return "RSA_RSA";
        if (oid.Equals("1.2.840.113549.1.1.2"))
            return "RSA_MD2RSA";
        if (oid.Equals("1.2.840.113549.1.1.3"))
            return "RSA_MD4RSA";
        if (oid.Equals("1.2.840.113549.1.1.4"))
            return "RSA_MD5RSA";
        if (oid.Equals("1.2.840.113549.1.1.5"))
            return "RSA_SHA1RSA";
        if (oid.Equals("1.2.840.113549.1.1.6"))
            return "RSA_SETOAEP_RSA";
        if (oid.Equals("1.2.840.113549.1.1.11"))
            return "RSA_SHA256RSA";
        if (oid.Equals("1.2.840.113549.1.1.12"))
            return "RSA_SHA384RSA";
        if (oid.Equals("1.2.840.113549.1.1.13"))
            return "RSA_SHA512RSA";
        if (oid.Equals("1.2.840.113549.1.1.14"))
            return "RSA_SHA224RSA";
        if (oid.Equals("1.2.840.113549.1.3.1"))
            return "RSA_DH";
        if (oid.Equals("1.2.840.113549.1.7.1"))
            return "RSA_data";
        if (oid.Equals("1.2.840.113549.1.7.2"))
            return "RSA_signedData";
        if (oid.Equals("1.2.840.113549.1.7.3"))
            return "RSA_envelopedData";
        if (oid.Equals("1.2.840.113549.1.7.4"))
            return "RSA_signEnvData";
        if (oid.Equals("1.2.840.113549.1.7.5"))
            return "RSA_digestedData";
        if (oid.Equals("1.2.840.113549.1.7.5"))
            return "RSA_hashedData";
        if (oid.Equals("1.2.840.113549.1.7.6"))
            return "RSA_encryptedData";
        if (oid.Equals("1.2.840.113549.1.9.1"))
            return "RSA_emailAddr";
        if (oid.Equals("1.2.840.113549.1.9.2"))
            return "RSA_unstructName";
        if (oid.Equals("1.2.840.113549.1.9.3"))
            return "RSA_contentType";
        if (oid.Equals("1.2.840.113549.1.9.4"))
            return "RSA_messageDigest";
        if (oid.Equals("1.2.840.113549.1.9.5"))
            return "RSA_signingTime";
        if (oid.Equals("1.2.840.113549.1.9.6"))
            return "RSA_counterSign";
        if (oid.Equals("1.2.840.113549.1.9.7"))
            return "RSA_challengePwd";
        if (oid.Equals("1.2.840.113549.1.9.8"))
            return "RSA_unstructAddr";
        if (oid.Equals("1.2.840.113549.1.9.9"))
            return "RSA_extCertAttrs";
        if (oid.Equals("1.2.840.113549.1.9.15"))
            return "RSA_SMIMECapabilities";
        if (oid.Equals("1.2.840.113549.1.9.15.1"))
            return "RSA_preferSignedData";
        if (oid.Equals("1.2.840.113549.3.2"))
            return "RSA_RC2CBC";
        if (oid.Equals("1.2.840.113549.3.4"))
            return "RSA_RC4";
        if (oid.Equals("1.2.840.113549.3.7"))
            return "RSA_DES_EDE3_CBC";
        if (oid.Equals("1.2.840.113549.3.9"))
            return "RSA_RC5_CBCPad";
        if (oid.Equals("1.2.840.10046"))
            return "ANSI_x942";
        if (oid.Equals("1.2.840.10046.2.1"))
            return "ANSI_x942_DH";
        if (oid.Equals("1.2.840.10040"))
            return "X957";
        if (oid.Equals("1.2.840.10040.4.1"))
            return "X957_DSA";
        if (oid.Equals("1.2.840.10040.4.3"))
            return "DATA_STRUCTURE";
        if (oid.Equals("2.5"))
            return "DS";
        if (oid.Equals("2.5.8"))
            return "DSALG";
        if (oid.Equals("2.5.8.1"))
            return "DSALG_CRPT";
        if (oid.Equals("2.5.8.2"))
            return "DSALG_HASH";
        if (oid.Equals("2.5.8.3"))
            return "DSALG_SIGN";
        if (oid.Equals("2.5.8.1.1"))
            return "DSALG_RSA";
        if (oid.Equals("1.3.14"))
            return "OIW";
        if (oid.Equals("1.3.14.3.2"))
            return "OIWSEC";
        if (oid.Equals("1.3.14.3.2.2"))
            return "OIWSEC_md4RSA";
        if (oid.Equals("1.3.14.3.2.3"))
            return "OIWSEC_md5RSA";
        if (oid.Equals("1.3.14.3.2.4"))
            return "OIWSEC_md4RSA2";
        if (oid.Equals("1.3.14.3.2.6"))
            return "OIWSEC_desECB";
        if (oid.Equals("1.3.14.3.2.7"))
            return "OIWSEC_desCBC";
        if (oid.Equals("1.3.14.3.2.8"))
            return "OIWSEC_desOFB";
        if (oid.Equals("1.3.14.3.2.9"))
            return "OIWSEC_desCFB";
        if (oid.Equals("1.3.14.3.2.10"))
            return "OIWSEC_desMAC";
        if (oid.Equals("1.3.14.3.2.11"))
            return "OIWSEC_rsaSign";
        if (oid.Equals("1.3.14.3.2.12"))
            return "OIWSEC_dsa";
        if (oid.Equals("1.3.14.3.2.13"))
            return "OIWSEC_shaDSA";
        if (oid.Equals("1.3.14.3.2.14"))
            return "OIWSEC_mdc2RSA";
        if (oid.Equals("1.3.14.3.2.15"))
            return "OIWSEC_shaRSA";
        if (oid.Equals("1.3.14.3.2.16"))
            return "OIWSEC_dhCommMod";
        if (oid.Equals("1.3.14.3.2.17"))
            return "OIWSEC_desEDE";
        if (oid.Equals("1.3.14.3.2.18"))
            return "OIWSEC_sha";
        if (oid.Equals("1.3.14.3.2.19"))
            return "OIWSEC_mdc2";
        if (oid.Equals("1.3.14.3.2.20"))
            return "OIWSEC_dsaComm";
        if (oid.Equals("1.3.14.3.2.21"))
            return "OIWSEC_dsaCommSHA";
        if (oid.Equals("1.3.14.3.2.22"))
            return "OIWSEC_rsaXchg";
        if (oid.Equals("1.3.14.3.2.23"))
            return "OIWSEC_keyHashSeal";
        if (oid.Equals("1.3.14.3.2.24"))
            return "OIWSEC_md2RSASign";
        if (oid.Equals("1.3.14.3.2.25"))
            return "OIWSEC_md5RSASign";
        if (oid.Equals("1.3.14.3.2.26"))
            return "OIWSEC_sha1";
        if (oid.Equals("1.3.14.3.2.27"))
            return "OIWSEC_dsaSHA1";
        if (oid.Equals("1.3.14.3.2.28"))
            return "OIWSEC_dsaCommSHA1";
        if (oid.Equals("1.3.14.3.2.29"))
            return "OIWSEC_sha1RSASign";
        if (oid.Equals("1.3.14.7.2"))
            return "OIWDIR";
        if (oid.Equals("1.3.14.7.2.1"))
            return "OIWDIR_CRPT";
        if (oid.Equals("1.3.14.7.2.2"))
            return "OIWDIR_HASH";
        if (oid.Equals("1.3.14.7.2.3"))
            return "OIWDIR_SIGN";
        if (oid.Equals("1.3.14.7.2.2.1"))
            return "OIWDIR_md2";
        if (oid.Equals("1.3.14.7.2.3.1"))
            return "OIWDIR_md2RSA";
        if (oid.Equals("2.16.840.1.101.2.1"))
            return "INFOSEC";
        if (oid.Equals("2.16.840.1.101.2.1.1.1"))
            return "INFOSEC_sdnsSignature";
        if (oid.Equals("2.16.840.1.101.2.1.1.2"))
            return "INFOSEC_mosaicSignature";
        if (oid.Equals("2.16.840.1.101.2.1.1.3"))
            return "INFOSEC_sdnsConfidentiality";
        if (oid.Equals("2.16.840.1.101.2.1.1.4"))
            return "INFOSEC_mosaicConfidentiality";
        if (oid.Equals("2.16.840.1.101.2.1.1.5"))
            return "INFOSEC_sdnsIntegrity";
        if (oid.Equals("2.16.840.1.101.2.1.1.6"))
            return "INFOSEC_mosaicIntegrity";
        if (oid.Equals("2.16.840.1.101.2.1.1.7"))
            return "INFOSEC_sdnsTokenProtection";
        if (oid.Equals("2.16.840.1.101.2.1.1.8"))
            return "INFOSEC_mosaicTokenProtection";
        if (oid.Equals("2.16.840.1.101.2.1.1.9"))
            return "INFOSEC_sdnsKeyManagement";
        if (oid.Equals("2.16.840.1.101.2.1.1.10"))
            return "INFOSEC_mosaicKeyManagement";
        if (oid.Equals("2.16.840.1.101.2.1.1.11"))
            return "INFOSEC_sdnsKMandSig";
        if (oid.Equals("2.16.840.1.101.2.1.1.12"))
            return "INFOSEC_mosaicKMandSig";
        if (oid.Equals("2.16.840.1.101.2.1.1.13"))
            return "INFOSEC_SuiteASignature";
        if (oid.Equals("2.16.840.1.101.2.1.1.14"))
            return "INFOSEC_SuiteAConfidentiality";
        if (oid.Equals("2.16.840.1.101.2.1.1.15"))
            return "INFOSEC_SuiteAIntegrity";
        if (oid.Equals("2.16.840.1.101.2.1.1.16"))
            return "INFOSEC_SuiteATokenProtection";
        if (oid.Equals("2.16.840.1.101.2.1.1.17"))
            return "INFOSEC_SuiteAKeyManagement";
        if (oid.Equals("2.16.840.1.101.2.1.1.18"))
            return "INFOSEC_SuiteAKMandSig";
        if (oid.Equals("2.16.840.1.101.2.1.1.19"))
            return "INFOSEC_mosaicUpdatedSig";
        if (oid.Equals("2.16.840.1.101.2.1.1.20"))
            return "INFOSEC_mosaicKMandUpdSig";
        if (oid.Equals("2.16.840.1.101.2.1.1.21"))
            return "INFOSEC_mosaicUpdatedInteg";
        if (oid.Equals("1.2.840.10045.2.1"))
            return "IdEcPublicKey";
        if (oid.Equals("1.3.101.112"))
            return "EdDSA";
        // An unknown OID is returned as it came in, so callers always get a printable string.
        return oid;
    }

	/// <summary>
	/// Checks whether the first argument's name occurs in the second: first as written, then with
	/// its components in reverse order. FindCertificate and FindIssuerCertificate pass the searched
	/// name first and the certificate's name second.
	/// </summary>
	internal static bool MatchesDistinguishedName(string certSubject, string nameStr) {
		if (nameStr.IndexOf(certSubject, StringComparison.Ordinal) >= 0) {
			return true;
		}
		// The rebuild moves each new component to the front with ", " after it. "CN=A,O=B" becomes
		// "CN=A", then ", CN=A", then "O=B, CN=A".
		StringBuilder formattedName = new StringBuilder();
		int pos = 0;
		bool isInsideQuote = false;
		for (int i = 0; i < certSubject.Length; i++) {
			char c = certSubject[i];
			// Spaces at the start of a component are dropped, so "CN=A, O=B" and "CN=A,O=B"
			// rebuild alike.
			if (pos == 0 && c == ' ') {
				continue;
			}
			if (!isInsideQuote && c == ',') {
				pos = 0;
				formattedName.Insert(0, ", ");
				continue;
			}
			// The quote flag keeps commas inside quoted values from being taken as separators.
			if (c == '"') {
				isInsideQuote = !isInsideQuote;
			}
			formattedName.Insert(pos++, c);
		}
		// The comparison is ordinal, so case differences in the rebuilt text make the match fail.
		return nameStr.IndexOf(formattedName.ToString(), StringComparison.Ordinal) >= 0;
	}

	/// <summary>
	/// Turns a CALG_ name into its numeric algorithm id. The input is trimmed and upper-cased with
	/// the current culture, so "calg_aes_256 " matches. An unknown name returns false and leaves
	/// algId unchanged; AcquireCredentials skips such names.
	/// </summary>
	internal static bool TryGetCryptAlgorithmId(string inString, ref uint algId) {
		string str = inString.Trim().ToUpper();
		if (str.Equals("CALG_3DES")) {
			algId = 26115U;
			return true;
		}
		if (str.Equals("CALG_3DES_112")) {
			algId = 26121U;
			return true;
		}
		if (str.Equals("CALG_AES")) {
			algId = 26129U;
			return true;
		}
		if (str.Equals("CALG_AES_128")) {
			algId = 26126U;
			return true;
		}
		if (str.Equals("CALG_AES_192")) {
			algId = 26127U;
			return true;
		}
		if (str.Equals("CALG_AES_256")) {
			algId = 26128U;
			return true;
		}
		if (str.Equals("CALG_AGREEDKEY_ANY")) {
			algId = 43523U;
			return true;
		}
		if (str.Equals("CALG_CYLINK_MEK")) {
			algId = 26124U;
			return true;
		}
		if (str.Equals("CALG_DES")) {
			algId = 26113U;
			return true;
		}
		if (str.Equals("CALG_DESX")) {
			algId = 26116U;
			return true;
		}
		if (str.Equals("CALG_DH_EPHEM")) {
			algId = 43522U;
			return true;
		}
		if (str.Equals("CALG_DH_SF")) {
			algId = 43521U;
			return true;
		}
		if (str.Equals("CALG_DSS_SIGN")) {
			algId = 8704U;
			return true;
		}
		if (str.Equals("CALG_ECDH")) {
			algId = 43525U;
			return true;
		}
		if (str.Equals("CALG_ECDH_EPHEM")) {
			algId = 44550U;
			return true;
		}
		if (str.Equals("CALG_ECDSA")) {
			algId = 8707U;
			return true;
		}
		if (str.Equals("CALG_ECMQV")) {
			algId = 40961U;
			return true;
		}
		if (str.Equals("CALG_HASH_REPLACE_OWF")) {
			algId = 32779U;
			return true;
		}
		if (str.Equals("CALG_HUGHES_MD5")) {
			algId = 40963U;
			return true;
		}
		if (str.Equals("CALG_HMAC")) {
			algId = 32777U;
			return true;
		}
		if (str.Equals("CALG_KEA_KEYX")) {
			algId = 43524U;
			return true;
		}
		if (str.Equals("CALG_MAC")) {
			algId = 32773U;
			return true;
		}
		if (str.Equals("CALG_MD2")) {
			algId = 32769U;
			return true;
		}
		if (str.Equals("CALG_MD4")) {
			algId = 32770U;
			return true;
		}
		if (str.Equals("CALG_MD5")) {
			algId = 32771U;
			return true;
		}
		if (str.Equals("CALG_NO_SIGN")) {
			algId = 8192U;
			return true;
		}
		// These two names map to uint.MaxValue and to one less than it.
		if (str.Equals("CALG_OID_INFO_CNG_ONLY")) {
			algId = 4294967295U;
			return true;
		}
		if (str.Equals("CALG_OID_INFO_PARAMETERS")) {
			algId = 4294967294U;
			return true;
		}
		if (str.Equals("CALG_PCT1_MASTER")) {
			algId = 19460U;
			return true;
		}
		if (str.Equals("CALG_RC2")) {
			algId = 26114U;
			return true;
		}
		if (str.Equals("CALG_RC4")) {
			algId = 26625U;
			return true;
		}
		if (str.Equals("CALG_RC5")) {
			algId = 26125U;
			return true;
		}
		if (str.Equals("CALG_RSA_KEYX")) {
			algId = 41984U;
			return true;
		}
		if (str.Equals("CALG_RSA_SIGN")) {
			algId = 9216U;
			return true;
		}
		if (str.Equals("CALG_SCHANNEL_ENC_KEY")) {
			algId = 19463U;
			return true;
		}
		if (str.Equals("CALG_SCHANNEL_MAC_KEY")) {
			algId = 19459U;
			return true;
		}
		if (str.Equals("CALG_SCHANNEL_MASTER_HASH")) {
			algId = 19458U;
			return true;
		}
		if (str.Equals("CALG_SEAL")) {
			algId = 26626U;
			return true;
		}
		if (str.Equals("CALG_SHA")) {
			algId = 32772U;
			return true;
		}
		// CALG_SHA and CALG_SHA1 map to the same id, 32772.
		if (str.Equals("CALG_SHA1")) {
			algId = 32772U;
			return true;
		}
		if (str.Equals("CALG_SHA_256")) {
			algId = 32780U;
			return true;
		}
		if (str.Equals("CALG_SHA_384")) {
			algId = 32781U;
			return true;
		}
		if (str.Equals("CALG_SHA_512")) {
			algId = 32782U;
			return true;
		}
		if (str.Equals("CALG_SKIPJACK")) {
			algId = 26122U;
			return true;
		}
		if (str.Equals("CALG_SSL2_MASTER")) {
			algId = 19461U;
			return true;
		}
		if (str.Equals("CALG_SSL3_MASTER")) {
			algId = 19457U;
			return true;
		}
		if (str.Equals("CALG_SSL3_SHAMD5")) {
			algId = 32776U;
			return true;
		}
		if (str.Equals("CALG_TEK")) {
			algId = 26123U;
			return true;
		}
		if (str.Equals("CALG_TLS1_MASTER")) {
			algId = 19462U;
			return true;
		}
		if (str.Equals("CALG_TLS1PRF")) {
			algId = 32778U;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The caller owns the returned handle and releases it with FreeCryptObject. A non-zero status
	/// throws with its formatted message.
	/// </summary>
	internal unsafe static IntPtr OpenStorageProvider(string storageProviders) {
		IntPtr handle = IntPtr.Zero;
		uint status = WinSSL.NCryptOpenStorageProvider(ref handle, storageProviders);
		if (status != 0) {
			throw new NSSystemException("Could not open storage provider: " + QosNativeMethods.FormatErrorMessage((int) status));
		}
		return handle;
	}

	/// <summary>
	/// The status of NCryptFreeObject is ignored.
	/// </summary>
	internal static unsafe void FreeCryptObject(IntPtr storageProviderHandle) {
		WinSSL.NCryptFreeObject(storageProviderHandle);
	}

	// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
	private const int CertEncoding = 65537;
	/// <summary>
	/// Encoding type passed to CertNameToStr in NameToString.
	/// </summary>
	private const int X509Encoding = 1;
	/// <summary>
	/// Name string type passed to CertNameToStr in NameToString.
	/// </summary>
	private const int X500NameString = 3;
	/// <summary>
	/// Property id read by GetPrivateKeyContainer.
	/// </summary>
	private const int KeyProviderInfoProperty = 2;
	/// <summary>
	/// Property id read by GetFriendlyName.
	/// </summary>
	private const int FriendlyNameProperty = 11;
	/// <summary>
	/// Find type used by FindCertificateByThumbprint.
	/// </summary>
	private const int FindSha1Hash = 0x10000;
	/// <summary>
	/// Find type used by FindCertificate when encoded bytes are given.
	/// </summary>
	private const int FindExisting = 0xD0000;
	/// <summary>
	/// Status that EnumerateCngKeys treats as the normal end of enumeration.
	/// </summary>
	private const uint NoMoreItems = 0x8009002A;
	/// <summary>
	/// Status that CngKeyExists reports as false instead of throwing.
	/// </summary>
	private const uint BadKeyset = 0x80090016;
	/// <summary>
	/// Buffer type for the key name passed to NCryptImportKey.
	/// </summary>
	private const int NCryptPkcsKeyName = 45;
	/// <summary>
	/// Buffer type for the password passed to NCryptExportKey.
	/// </summary>
	private const int NCryptPkcsSecret = 46;
	/// <summary>
	/// Added to the import flags so properties can be set before NCryptFinalizeKey.
	/// </summary>
	private const uint DoNotFinalize = 0x400;

	/// <summary>
	/// Sequential layout in the field order of SCHANNEL_CRED, since AcquireCredentials passes its
	/// address to native code. Fields it leaves unset stay zero.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	private struct SchannelCred {
		public int dwVersion;
		public int cCreds;
		public IntPtr paCred;
		public IntPtr hRootStore;
		public int cMappers;
		public IntPtr aphMappers;
		public int cSupportedAlgs;
		public IntPtr palgSupportedAlgs;
		public int grbitEnabledProtocols;
		public int dwMinimumCipherStrength;
		public int dwMaximumCipherStrength;
		public int dwSessionLifespan;
		public int dwFlags;
		public int dwCredFormat;
	}

	/// <summary>
	/// Direct ncrypt.dll bindings with UTF-16 strings. Each returns a status where zero means
	/// success, checked through CheckNCrypt or compared by the caller.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static unsafe extern uint NCryptImportKey(IntPtr provider, IntPtr importKey, string blobType, NCryptBufferDesc* parameters, out IntPtr key, byte[] data, int dataLength, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static unsafe extern uint NCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, NCryptBufferDesc* parameters, byte[] output, int outputLength, out int resultLength, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern uint NCryptOpenKey(IntPtr provider, out IntPtr key, string keyName, int legacyKeySpec, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern uint NCryptSetProperty(IntPtr handle, string property, byte[] data, int dataLength, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern uint NCryptGetProperty(IntPtr handle, string property, byte[] output, int outputLength, out int resultLength, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll")]
	private static extern uint NCryptFinalizeKey(IntPtr key, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll")]
	private static extern uint NCryptDeleteKey(IntPtr key, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern uint NCryptEnumKeys(IntPtr provider, string scope, out IntPtr keyName, ref IntPtr enumState, uint flags);

	[System.Runtime.InteropServices.DllImport("ncrypt.dll")]
	private static extern uint NCryptFreeBuffer(IntPtr buffer);

	/// <summary>
	/// Acquires Schannel credentials (SCHANNEL_CRED) for the given protocols, cipher suites
	/// (CALG_ names separated by ',' or ';') and minimum cipher strength. A client uses the given
	/// certificate only (or the default one when useDefaultCredentials is set) and validates the
	/// server itself; a server that authenticates clients leaves their certificates unmapped for the
	/// caller to check. credentials is filled when given, otherwise a new handle is returned.
	/// </summary>
	internal unsafe static SecHandle AcquireCredentials(int enabledProtocols, bool clientMode, bool authenticateClients, bool useDefaultCredentials, int cipherStrength, string enabledCipherSuites, string provider, IntPtr certificate, SecHandle credentials) {
		// Names are split on ',' or ';' with empty entries removed, and names that
		// TryGetCryptAlgorithmId does not know are dropped silently. "CALG_AES_128;bogus"
		// therefore yields a single id.
		System.Collections.Generic.List<int> algorithms = new System.Collections.Generic.List<int>();
		if (!string.IsNullOrEmpty(enabledCipherSuites)) {
			foreach (string name in enabledCipherSuites.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				uint algId = 0;
				if (TryGetCryptAlgorithmId(name, ref algId)) {
					algorithms.Add((int)algId);
				}
			}
		}
		int[] algorithmArray = algorithms.ToArray();
		// This local is the one-element certificate array that paCred points at. It lives on the
		// stack through the AcquireCredentialsHandle call.
		IntPtr certificateArray = certificate;
		SchannelCred cred = new SchannelCred();
		// SCHANNEL_CRED_VERSION
		cred.dwVersion = 4;
		cred.grbitEnabledProtocols = enabledProtocols;
		cred.dwMinimumCipherStrength = cipherStrength;
		// A server that does not authenticate clients keeps dwFlags at zero.
		if (clientMode) {
			// SCH_CRED_MANUAL_CRED_VALIDATION, then SCH_CRED_USE_DEFAULT_CREDS or SCH_CRED_NO_DEFAULT_CREDS
			cred.dwFlags = 0x8 | (useDefaultCredentials ? 0x40 : 0x10);
		}
		else if (authenticateClients) {
			// SCH_CRED_NO_SYSTEM_MAPPER
			cred.dwFlags = 0x2;
		}
		// A null credentials argument gets a fresh SecHandle, which is filled and returned.
		if (credentials == null) {
			credentials = new SecHandle();
		}
		ulong expiry = 0;
		int status;
		// The algorithm array stays pinned only while the native call runs. With no ids, the count
		// is zero and the pointer is zero.
		fixed (int* algorithmPointer = algorithmArray) {
			cred.cSupportedAlgs = algorithmArray.Length;
			cred.palgSupportedAlgs = algorithmArray.Length == 0 ? IntPtr.Zero : (IntPtr)algorithmPointer;
			// Without a certificate, cCreds stays zero and no certificate is passed.
			if (certificate != IntPtr.Zero) {
				cred.cCreds = 1;
				cred.paCred = (IntPtr)(&certificateArray);
			}
			// SECPKG_CRED_OUTBOUND for a client, SECPKG_CRED_INBOUND for a server
			status = SecurityBase.AcquireCredentialsHandle(null, string.IsNullOrEmpty(provider) ? "Microsoft Unified Security Protocol Provider" : provider, clientMode ? 2u : 1u, IntPtr.Zero, (IntPtr)(&cred), IntPtr.Zero, IntPtr.Zero, credentials, ref expiry);
		}
		// Any non-zero status throws; credentials is returned only on success.
		if (status != 0) {
			throw new NSSystemException("Cannot acquire security credentials: " + QosNativeMethods.FormatErrorMessage(status));
		}
		return credentials;
	}

	/// <summary>
	/// Decodes an encoded certificate, adds it to the store with addDisposition and returns the
	/// added context in certContext.
	/// </summary>
	internal static void AddEncodedCertificateToStore(IntPtr certStore, byte[] encoded, int addDisposition, ref IntPtr certContext) {
		// Decodes using the X.509 plus PKCS #7 encoding type. certContext is assigned only after
		// success, so on an exception the caller's value is unchanged.
		IntPtr added;
		if (!CryptApi.CertAddEncodedCertificateToStore(certStore, CertEncoding, encoded, encoded.Length, addDisposition, out added)) {
			throw new NSSystemException("Can't add certificate to store: " + QosNativeMethods.GetLastErrorMessage());
		}
		certContext = added;
	}

	/// <summary>
	/// Finds a certificate: by its encoded bytes when they are given, otherwise by subject ("" or "*"
	/// takes any). A subject whose normalized form equals the certificate's wins over one that only
	/// occurs in it; with preferPrivateKey a certificate with a private key wins over one without.
	/// The caller owns the returned context; zero means none matched.
	/// </summary>
	internal unsafe static IntPtr FindCertificate(IntPtr certStore, string subject, byte[] encoded, bool preferPrivateKey) {
		// The temporary context built from the bytes serves only as the search key for an exact
		// match. It is freed in finally whether or not a match is found, and the returned match is
		// a separate context.
		if (encoded != null && encoded.Length > 0) {
			IntPtr wanted = WinSSL.CertCreateCertificateContext(CertEncoding, encoded, encoded.Length);
			if (wanted == IntPtr.Zero) {
				throw new NSSystemException("The certificate could not be decoded: " + QosNativeMethods.GetLastErrorMessage());
			}
			try {
				return CryptApi.CertFindCertificateInStore(certStore, CertEncoding, 0, FindExisting, (void*)wanted, IntPtr.Zero);
			}
			finally {
				CryptApi.CertFreeCertificateContext(wanted);
			}
		}
		// With an empty subject or "*", every certificate scores as an exact match, so the first
		// one, or the first with a private key, wins.
		bool any = string.IsNullOrEmpty(subject) || subject == "*";
		string normalized = any ? "" : NormalizeDistinguishedName(subject);
		IntPtr best = IntPtr.Zero;
		int bestScore = 0;
		IntPtr current = IntPtr.Zero;
		// CertEnumCertificatesInStore releases the context passed back to it. The kept best is
		// therefore a duplicate, and every certificate is visited with no early exit.
		while ((current = CryptApi.CertEnumCertificatesInStore(certStore, current)) != IntPtr.Zero) {
			string name = GetSubject(current);
			int score = 0;
			// An exact normalized match scores 2 and an occurrence scores 1. "CN=Name, O=Org"
			// normalizes like "O=Org, CN=Name", so that pair scores 2.
			if (any || NormalizeDistinguishedName(name) == normalized) {
				score = 2;
			}
			else if (MatchesDistinguishedName(subject, name)) {
				score = 1;
			}
			if (score == 0) {
				continue;
			}
			// A private key adds 2. With preferPrivateKey, a mere occurrence with a key (3) beats
			// an exact match without one (2).
			if (preferPrivateKey && GetPrivateKeyContainer(current).Length > 0) {
				score += 2;
			}
			// Only a strictly higher score replaces the best, so the earliest certificate wins
			// ties. The replaced duplicate is freed.
			if (score > bestScore) {
				if (best != IntPtr.Zero) {
					CryptApi.CertFreeCertificateContext(best);
				}
				best = CryptApi.CertDuplicateCertificateContext(current);
				bestScore = score;
			}
		}
		return best;
	}

	/// <summary>
	/// The certificate whose SHA-1 thumbprint is given, or zero.
	/// </summary>
	internal unsafe static IntPtr FindCertificateByThumbprint(IntPtr certStore, byte[] thumbprint) {
		// thumbprint holds the raw hash bytes and stays pinned for the whole search. Zero comes
		// back when nothing matches.
		fixed (byte* data = thumbprint) {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = thumbprint.Length;
			blob.pbData = (IntPtr)data;
			return CryptApi.CertFindCertificateInStore(certStore, CertEncoding, 0, FindSha1Hash, &blob, IntPtr.Zero);
		}
	}

	/// <summary>
	/// The certificate with the given issuer name and serial number (hex), or zero.
	/// </summary>
	internal static IntPtr FindIssuerCertificate(IntPtr certStore, string issuer, string serialNumber) {
		// The issuer is normalized once; each certificate's issuer is normalized inside the loop.
		string normalized = NormalizeDistinguishedName(issuer);
		// Spaces and colons are removed, leading zeros trimmed and the result upper-cased.
		// "00:1a:2B" becomes "1A2B".
		string serial = serialNumber.Replace(" ", "").Replace(":", "").TrimStart('0').ToUpperInvariant();
		IntPtr current = IntPtr.Zero;
		while ((current = CryptApi.CertEnumCertificatesInStore(certStore, current)) != IntPtr.Zero) {
			// GetSerialNumber is trimmed the same way. Stored bytes 2B 1A 00 give "001A2B", which
			// trims to "1A2B" and matches.
			if (GetSerialNumber(current).TrimStart('0') != serial) {
				continue;
			}
			string name = GetIssuer(current);
			// The issuer must normalize equal, or its reversed form must occur in the
			// certificate's issuer text.
			if (NormalizeDistinguishedName(name) == normalized || MatchesDistinguishedName(issuer, name)) {
				// A duplicate is returned, so the caller owns it independently of the enumeration.
				return CryptApi.CertDuplicateCertificateContext(current);
			}
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// The subjects of the certificate's chain, from the certificate up to its root.
	/// </summary>
	internal static ArrayList GetChainSubjects(IntPtr certContext) {
		ArrayList subjects = new ArrayList();
		// Flags are zero. The chain context is released in finally, including on the early return
		// below.
		IntPtr chainContext = CertEncodingHelper.GetChainContext(certContext, 0);
		try {
			// A chain context with no simple chains yields an empty list.
			if (CertEncodingHelper.GetChainCount(chainContext) == 0) {
				return subjects;
			}
			IntPtr chain = CertEncodingHelper.GetFirstChain(chainContext);
			// Only the first simple chain is read. Its element array holds pointer-sized entries,
			// end certificate first.
			IntPtr elements = System.Runtime.InteropServices.Marshal.ReadIntPtr(chain, CertLayout.ChainArray);
			int count = CertEncodingHelper.GetChainElementCount(chain);
			for (int i = 0; i < count; i++) {
				IntPtr element = System.Runtime.InteropServices.Marshal.ReadIntPtr(elements, i * IntPtr.Size);
				subjects.Add(GetSubject(CertEncodingHelper.GetElementCertificate(element)));
			}
		}
		finally {
			WinSSL.CertFreeCertificateChain(chainContext);
		}
		return subjects;
	}

	internal static byte[] GetDerEncoded(IntPtr certContext) {
		// Reads the encoded length and data pointer from the CERT_CONTEXT. The returned array is a
		// managed copy that stays valid after the context is freed.
		int length = System.Runtime.InteropServices.Marshal.ReadInt32(certContext, CertLayout.ContextEncodedLength);
		byte[] encoded = new byte[length];
		System.Runtime.InteropServices.Marshal.Copy(System.Runtime.InteropServices.Marshal.ReadIntPtr(certContext, CertLayout.ContextEncoded), encoded, 0, length);
		return encoded;
	}

	/// <summary>
	/// The start of validity in local time, formatted with DateFormatPattern.
	/// </summary>
	internal static string GetEffectiveDate(IntPtr certContext) {
		return KernelNativeMethods.FormatFileTime(CertLayout.ReadFileTime(CertLayout.Info(certContext), CertLayout.InfoNotBefore), DateFormatPattern);
	}

	internal static string GetExpirationDate(IntPtr certContext) {
		return KernelNativeMethods.FormatFileTime(CertLayout.ReadFileTime(CertLayout.Info(certContext), CertLayout.InfoNotAfter), DateFormatPattern);
	}

	internal static int GetExtensionCount(IntPtr certContext) {
		return System.Runtime.InteropServices.Marshal.ReadInt32(CertLayout.Info(certContext), CertLayout.InfoExtensionCount);
	}

	/// <summary>
	/// The first CERT_EXTENSION for a zero extension, otherwise the one after it.
	/// </summary>
	internal static IntPtr GetNextExtension(IntPtr certContext, IntPtr extension) {
		// The walk has no end marker, so callers must stop after GetExtensionCount steps. A
		// certificate with no extensions returns whatever pointer InfoExtensions holds.
		if (extension == IntPtr.Zero) {
			return System.Runtime.InteropServices.Marshal.ReadIntPtr(CertLayout.Info(certContext), CertLayout.InfoExtensions);
		}
		return CertLayout.Offset(extension, CertLayout.ExtensionSize);
	}

	internal static string GetExtensionOid(IntPtr extension) {
		// The OID pointer sits at offset zero of CERT_EXTENSION, as it does in an algorithm
		// identifier, so the same reader serves both.
		return CertLayout.ReadAlgorithmOid(extension, 0);
	}

	internal static byte[] GetExtensionValue(IntPtr extension) {
		return CertLayout.ReadBlobBytes(extension, CertLayout.ExtensionValue);
	}

	internal static bool IsExtensionCritical(IntPtr extension) {
		// Any non-zero int counts as critical.
		return System.Runtime.InteropServices.Marshal.ReadInt32(extension, CertLayout.ExtensionCritical) != 0;
	}

	internal static string GetIssuer(IntPtr certContext) {
		return NameToString(CertLayout.Offset(CertLayout.Info(certContext), CertLayout.InfoIssuer));
	}

	internal static byte[] GetIssuerAsn(IntPtr certContext) {
		return CertLayout.ReadBlobBytes(CertLayout.Info(certContext), CertLayout.InfoIssuer);
	}

	internal static string GetSubject(IntPtr certContext) {
		return NameToString(CertLayout.Offset(CertLayout.Info(certContext), CertLayout.InfoSubject));
	}

	internal static byte[] GetSubjectAsn(IntPtr certContext) {
		return CertLayout.ReadBlobBytes(CertLayout.Info(certContext), CertLayout.InfoSubject);
	}

	/// <summary>
	/// The encoded algorithm parameters of a public key (for DSA the domain parameters, for EC
	/// the curve).
	/// </summary>
	internal unsafe static byte[] GetParameterBytes(CERT_PUBLIC_KEY_INFO value) {
		byte[] bytes = new byte[value.Algorithm.Parameters.cbData];
		// Marshal.Copy runs only for a non-empty blob, so absent parameters with a zero pointer
		// yield an empty array.
		if (bytes.Length > 0) {
			System.Runtime.InteropServices.Marshal.Copy(value.Algorithm.Parameters.pbData, bytes, 0, bytes.Length);
		}
		return bytes;
	}

	/// <summary>
	/// The key container name from the certificate's key provider info, or "" when the
	/// certificate has no private key attached.
	/// </summary>
	internal unsafe static string GetPrivateKeyContainer(IntPtr certContext) {
		int length = 0;
		// The first call asks only for the size. A missing property, or a zero size, means no key
		// provider information and returns "".
		if (!CryptApi.CertGetCertificateContextProperty(certContext, KeyProviderInfoProperty, null, ref length) || length == 0) {
			return "";
		}
		byte[] data = new byte[length];
		fixed (byte* buffer = data) {
			if (!CryptApi.CertGetCertificateContextProperty(certContext, KeyProviderInfoProperty, data, ref length)) {
				return "";
			}
			NativeBuffer* info = (NativeBuffer*)buffer;
			// Only the container name is read. A non-empty result is what FindCertificate counts
			// as having a private key.
			return info->Name == null ? "" : new string(info->Name);
		}
	}

	internal static int GetPublicKeyLength(IntPtr certContext) {
		// Passes the CERT_PUBLIC_KEY_INFO that sits inside CERT_INFO directly, with no copy.
		return CryptApi.CertGetPublicKeyLength(CertEncoding, CertLayout.Offset(CertLayout.Info(certContext), CertLayout.InfoPublicKey));
	}

	internal static string GetPublicKeyAlgorithm(IntPtr certContext) {
		return OidToAlgorithmName(CertLayout.ReadAlgorithmOid(CertLayout.Info(certContext), CertLayout.InfoPublicKey));
	}

	internal static string GetSignatureAlgorithm(IntPtr certContext) {
		return OidToAlgorithmName(CertLayout.ReadAlgorithmOid(CertLayout.Info(certContext), CertLayout.InfoSignatureAlgorithm));
	}

	/// <summary>
	/// The serial number in upper-case hex, most significant byte first (CryptoAPI keeps it
	/// little-endian).
	/// </summary>
	internal static string GetSerialNumber(IntPtr certContext) {
		byte[] serial = CertLayout.ReadBlobBytes(CertLayout.Info(certContext), CertLayout.InfoSerial);
		StringBuilder text = new StringBuilder();
		// The bytes are read from last to first: stored bytes 2B 1A 00 give "001A2B". Leading zero
		// bytes are kept.
		for (int i = serial.Length - 1; i >= 0; i--) {
			text.Append(serial[i].ToString("X2"));
		}
		return text.ToString();
	}

	internal unsafe static CERT_PUBLIC_KEY_INFO GetSubjectPublicKeyInfo(IntPtr certContext) {
		IntPtr info = CertLayout.Info(certContext);
		int key = CertLayout.InfoPublicKey;
		int p = IntPtr.Size;
		CERT_PUBLIC_KEY_INFO result = new CERT_PUBLIC_KEY_INFO();
		result.Algorithm = CertLayout.ReadAlgorithm(info, key);
		// The CRYPT_BIT_BLOB follows the 3P-byte algorithm identifier.
		result.PublicKey.cbData = System.Runtime.InteropServices.Marshal.ReadInt32(info, key + 3 * p);
		// The pointer is copied, not the key bytes, so the result must not outlive certContext.
		// GetPublicKeyBytes makes a managed copy.
		result.PublicKey.pbData = (byte*)System.Runtime.InteropServices.Marshal.ReadIntPtr(info, key + 4 * p);
		result.PublicKey.cUnusedBits = System.Runtime.InteropServices.Marshal.ReadInt32(info, key + 5 * p);
		return result;
	}

	/// <summary>
	/// "V1", "V2" or "V3"; "" for any other version.
	/// </summary>
	internal static string GetVersion(IntPtr certContext) {
		int version = System.Runtime.InteropServices.Marshal.ReadInt32(CertLayout.Info(certContext), CertLayout.InfoVersion);
		// Stored 0, 1 and 2 become "V1", "V2" and "V3".
		return (version >= 0 && version <= 2) ? "V" + (version + 1) : "";
	}

	/// <summary>
	/// Opens PFX data as a temporary store; persistKey keeps the imported keys after the store is
	/// closed.
	/// </summary>
	internal unsafe static IntPtr OpenPfxStore(byte[] pfx, string password, bool persistKey) {
		// PEM or Base64 input is decoded first. persistKey is passed as openExisting, so false
		// adds 32768 to both flag sets.
		byte[] data = DecodeArmoredData(pfx);
		fixed (byte* pointer = data) {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = data.Length;
			blob.pbData = (IntPtr)pointer;
			return OpenBlobStoreWithScope(blob, password, persistKey);
		}
	}

	/// <summary>
	/// Opens PFX data (raw, or Base64 with an optional PEM header) with the given import flags; an
	/// empty password that fails is retried as none.
	/// </summary>
	internal unsafe static IntPtr OpenPfxStoreWithFlags(byte[] pfx, string password, uint flags) {
		byte[] data = DecodeArmoredData(pfx);
		IntPtr store;
		fixed (byte* pointer = data) {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = data.Length;
			blob.pbData = (IntPtr)pointer;
			store = CryptApi.PFXImportCertStore(&blob, password, flags);
			// Only an empty password gets the retry as null; a null or non-empty password fails at
			// once.
			if (store == IntPtr.Zero && password != null && password.Length == 0) {
				store = CryptApi.PFXImportCertStore(&blob, null, flags);
			}
		}
		if (store == IntPtr.Zero) {
			throw new NSSystemException("Cannot open certificate store: " + QosNativeMethods.GetLastErrorMessage());
		}
		return store;
	}

	/// <summary>
	/// Opens PKCS #7 certificate data (raw or Base64) as an in-memory store.
	/// </summary>
	internal unsafe static IntPtr OpenP7bStore(byte[] store) {
		// Like the PFX openers, this accepts raw DER or Base64 with optional PEM lines.
		byte[] data = DecodeArmoredData(store);
		IntPtr handle;
		fixed (byte* pointer = data) {
			CRYPT_BLOB blob = new CRYPT_BLOB();
			blob.cbData = data.Length;
			blob.pbData = (IntPtr)pointer;
			// CERT_STORE_PROV_PKCS7
			handle = CryptApi.CertOpenStore(new IntPtr(5), CertEncoding, IntPtr.Zero, 0, &blob);
		}
		if (handle == IntPtr.Zero) {
			throw new NSSystemException("Cannot open certificate store: " + QosNativeMethods.GetLastErrorMessage());
		}
		return handle;
	}

	/// <summary>
	/// The certificate's friendly name, or "" when none is set.
	/// </summary>
	internal static string GetFriendlyName(IntPtr certContext) {
		int length = 0;
		if (!CryptApi.CertGetCertificateContextProperty(certContext, FriendlyNameProperty, null, ref length) || length == 0) {
			return "";
		}
		byte[] data = new byte[length];
		if (!CryptApi.CertGetCertificateContextProperty(certContext, FriendlyNameProperty, data, ref length)) {
			return "";
		}
		// The property is UTF-16 with a terminator, so the 10 bytes of "Name\0" give "Name" once
		// the NUL is trimmed.
		return Encoding.Unicode.GetString(data, 0, length).TrimEnd('\0');
	}

	/// <summary>
	/// Imports a key blob of blobType into the CNG provider under keyName, with keyUsage as its
	/// key usage property (when above zero) and the TPM migration password when one is given.
	/// </summary>
	internal unsafe static void ImportCngKey(string keyName, byte[] data, int dataLength, uint flags, int keyUsage, string providerName, string blobType, string migrationPassword) {
		// The provider is opened before the try, so a failure there leaves nothing to free.
		IntPtr provider = OpenStorageProvider(providerName);
		IntPtr key = IntPtr.Zero;
		try {
			// The name carries its own NUL, and cbBuffer counts it: "k1" becomes 3 chars, that is
			// 6 bytes.
			char[] name = (keyName + "\0").ToCharArray();
			fixed (char* namePointer = name) {
				BCryptBuffer buffer = new BCryptBuffer();
				buffer.BufferType = NCryptPkcsKeyName;
				buffer.cbBuffer = (uint)(name.Length * 2);
				buffer.pvBuffer = (IntPtr)namePointer;
				NCryptBufferDesc parameters = new NCryptBufferDesc();
				parameters.cBuffers = 1;
				parameters.pBuffers = &buffer;
				// DoNotFinalize is always added, so the key usage and migration password can be
				// set before the key is finalized below.
				CheckNCrypt(NCryptImportKey(provider, IntPtr.Zero, blobType, &parameters, out key, data, dataLength, flags | DoNotFinalize), "Cannot import key");
			}
			if (keyUsage > 0) {
				// keyUsage is written as a 4-byte integer in platform byte order. Zero or negative
				// values skip the property.
				byte[] usage = BitConverter.GetBytes(keyUsage);
				CheckNCrypt(NCryptSetProperty(key, "Key Usage", usage, usage.Length, 0), "Cannot set key usage");
			}
			if (!string.IsNullOrEmpty(migrationPassword)) {
				// The migration password is passed as UTF-16 including a terminating NUL.
				byte[] password = Encoding.Unicode.GetBytes(migrationPassword + "\0");
				CheckNCrypt(NCryptSetProperty(key, "PCP_MIGRATIONPASSWORD", password, password.Length, 0), "Cannot set migration password");
			}
			// The key is finalized only after every property is set; a failure at any step throws
			// before this point.
			CheckNCrypt(NCryptFinalizeKey(key, 0), "Cannot finalize key");
		}
		finally {
			// The key handle and the provider are released whether the import succeeded or threw.
			if (key != IntPtr.Zero) {
				WinSSL.NCryptFreeObject(key);
			}
			FreeCryptObject(provider);
		}
	}

	/// <summary>
	/// Exports the named key as blobType; a PKCS #8 export is encrypted with password when one is
	/// given.
	/// </summary>
	internal unsafe static byte[] ExportCngKey(string keyName, string providerName, string blobType, string password) {
		IntPtr provider = OpenStorageProvider(providerName);
		IntPtr key = IntPtr.Zero;
		try {
			CheckNCrypt(NCryptOpenKey(provider, out key, keyName, 0, 0), "Cannot open key");
			// The secret buffer is always built, but the parameter list is passed only when
			// password is non-empty; otherwise a null list goes to the export.
			char[] secret = ((password == null ? "" : password) + "\0").ToCharArray();
			fixed (char* secretPointer = secret) {
				BCryptBuffer buffer = new BCryptBuffer();
				buffer.BufferType = NCryptPkcsSecret;
				buffer.cbBuffer = (uint)(secret.Length * 2);
				buffer.pvBuffer = (IntPtr)secretPointer;
				NCryptBufferDesc parameters = new NCryptBufferDesc();
				parameters.cBuffers = 1;
				parameters.pBuffers = &buffer;
				NCryptBufferDesc* list = string.IsNullOrEmpty(password) ? null : &parameters;
				int length;
				// With a null output buffer, the first call only reports the needed size.
				CheckNCrypt(NCryptExportKey(key, IntPtr.Zero, blobType, list, null, 0, out length, 0), "Cannot export key");
				byte[] output = new byte[length];
				CheckNCrypt(NCryptExportKey(key, IntPtr.Zero, blobType, list, output, output.Length, out length, 0), "Cannot export key");
				// The second call may write fewer bytes than the first reported, so the array is
				// shortened to the actual length.
				if (length != output.Length) {
					Array.Resize(ref output, length);
				}
				return output;
			}
		}
		finally {
			if (key != IntPtr.Zero) {
				WinSSL.NCryptFreeObject(key);
			}
			FreeCryptObject(provider);
		}
	}

	/// <summary>
	/// Deletes the named key; flags go to the key lookup (for example the machine key flag).
	/// </summary>
	internal static void DeleteCngKey(string keyName, uint flags, string providerName) {
		IntPtr provider = OpenStorageProvider(providerName);
		try {
			IntPtr key;
			// flags affect only the lookup. A key that cannot be opened throws before any delete
			// is attempted.
			CheckNCrypt(NCryptOpenKey(provider, out key, keyName, 0, flags), "Cannot open key");
			// The key handle is freed by a successful delete.
			uint status = NCryptDeleteKey(key, 0);
			// Only a failed delete leaves the handle open, so it is freed here before the error is
			// thrown.
			if (status != 0) {
				WinSSL.NCryptFreeObject(key);
				CheckNCrypt(status, "Cannot delete key");
			}
		}
		finally {
			FreeCryptObject(provider);
		}
	}

	/// <summary>
	/// Reads the next key of the provider into keyName, keyAlg, keyLen (bits, 0 when the key
	/// cannot be opened) and keySpec (the legacy key spec). Returns false when no key is left;
	/// the enumeration state is then released.
	/// </summary>
	internal static bool EnumerateCngKeys(IntPtr provider, ref IntPtr enumState, uint flags, ref string keyName, ref string keyAlg, ref int keyLen, ref int keySpec) {
		IntPtr item;
		// enumState starts as zero and must be passed back unchanged on each call until this
		// method returns false.
		uint status = NCryptEnumKeys(provider, null, out item, ref enumState, flags);
		// The end of the keys is a normal result: the enumeration state is freed and zeroed, so
		// the caller's variable can start a new enumeration.
		if (status == NoMoreItems) {
			if (enumState != IntPtr.Zero) {
				NCryptFreeBuffer(enumState);
				enumState = IntPtr.Zero;
			}
			return false;
		}
		// Any other failure throws.
		CheckNCrypt(status, "Cannot enumerate keys");
		try {
			// NCryptKeyName: name, algorithm, legacy key spec, flags.
			int p = IntPtr.Size;
			// The strings are copied out before NCryptFreeBuffer releases the item. keySpec
			// follows the two string pointers.
			keyName = System.Runtime.InteropServices.Marshal.PtrToStringUni(System.Runtime.InteropServices.Marshal.ReadIntPtr(item, 0));
			keyAlg = System.Runtime.InteropServices.Marshal.PtrToStringUni(System.Runtime.InteropServices.Marshal.ReadIntPtr(item, p));
			keySpec = System.Runtime.InteropServices.Marshal.ReadInt32(item, 2 * p);
		}
		finally {
			NCryptFreeBuffer(item);
		}
		keyLen = 0;
		IntPtr key;
		// The key is reopened with the same flags to read its "Length" property. If the open or
		// the read fails, keyLen stays 0 and the key is still reported.
		if (NCryptOpenKey(provider, out key, keyName, 0, flags) == 0) {
			byte[] length = new byte[4];
			int size;
			if (NCryptGetProperty(key, "Length", length, length.Length, out size, 0) == 0) {
				keyLen = BitConverter.ToInt32(length, 0);
			}
			WinSSL.NCryptFreeObject(key);
		}
		return true;
	}

	internal static bool CngKeyExists(string keyName, string providerName) {
		IntPtr provider = OpenStorageProvider(providerName);
		try {
			IntPtr key;
			uint status = NCryptOpenKey(provider, out key, keyName, 0, 0);
			if (status == 0) {
				WinSSL.NCryptFreeObject(key);
				return true;
			}
			// A missing key yields false; any other non-zero status goes on to CheckNCrypt and
			// throws.
			if (status == BadKeyset) {
				return false;
			}
			CheckNCrypt(status, "Cannot open key");
			return false;
		}
		finally {
			FreeCryptObject(provider);
		}
	}

	/// <summary>
	/// Zero passes. Any other status becomes an exception whose text is the action followed by the
	/// formatted system message.
	/// </summary>
	private static void CheckNCrypt(uint status, string action) {
		if (status != 0) {
			throw new NSSystemException(action + ": " + QosNativeMethods.FormatErrorMessage((int)status));
		}
	}

	/// <summary>
	/// The X.500 text of a CERT_NAME_BLOB, in the order of its encoding ("C=US, O=Org, CN=Name").
	/// </summary>
	private static string NameToString(IntPtr nameBlob) {
		// The first call, with a null buffer, returns the needed length including the terminating
		// NUL. The second call fills the buffer.
		int length = CryptApi.CertNameToStr(X509Encoding, nameBlob, X500NameString, null, 0);
		char[] text = new char[length];
		length = CryptApi.CertNameToStr(X509Encoding, nameBlob, X500NameString, text, text.Length);
		// The NUL is dropped, and Math.Max keeps a zero length from becoming negative.
		return new string(text, 0, Math.Max(0, length - 1));
	}

	/// <summary>
	/// Store data may come as Base64 text, with or without PEM header and footer lines; such data
	/// is decoded, anything else is taken as it is.
	/// </summary>
	private static byte[] DecodeArmoredData(byte[] data) {
		StringBuilder text = new StringBuilder();
		// Lines are split on '\n' and trimmed, which also strips '\r'. Lines starting with "-----"
		// (PEM header and footer) are dropped before the rest is concatenated.
		foreach (string line in Encoding.ASCII.GetString(data).Split('\n')) {
			if (!line.TrimStart().StartsWith("-----", StringComparison.Ordinal)) {
				text.Append(line.Trim());
			}
		}
		try {
			// Binary DER read as ASCII turns into characters that are not Base64. The resulting
			// FormatException hands back the original bytes unchanged.
			return Convert.FromBase64String(text.ToString());
		}
		catch (FormatException) {
			return data;
		}
	}
}
}
