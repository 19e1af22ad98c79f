namespace Apple.NativeInterop {
using System;
using System.Collections;
using System.Text;
using nsoftware.Sys.Internal.Public;

/// <summary>
/// Static helpers over CryptoAPI and CNG handles. Each failing native call becomes an
/// NSSystemException that carries the system error text where one is read.
/// </summary>
internal class CertStoreHelper {
	internal const string DateFormatPattern = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";

	/// <summary>
	/// certContext must point to a CERT_CONTEXT. addDisposition is passed to the native add call
	/// unchanged.
	/// </summary>
	internal unsafe static void AddCertificateToStore(IntPtr msgAndCertEncodingType, IntPtr certContext, int addDisposition) {
		CERT_CONTEXT* context = (CERT_CONTEXT*)certContext;
		if (!CryptApi._vSE(msgAndCertEncodingType, context, addDisposition, null)) {
			// The last error is read right after the failed call, before any other native call can
			// overwrite it.
			throw new NSSystemException("Can't add certificate to store: " + QosNativeMethods.FormatErrorMessage(QosNativeMethods.GetLastErrorCode()));
		}
	}

	/// <summary>
	/// Splits off and returns one distinguished-name token and leaves the rest in s. The result is
	/// null when only whitespace remains or when a quote is never closed. A token is either a
	/// single '=' or ',', a quoted value kept with its quotes, or a run up to the next unescaped
	/// '=' or ','.
	/// </summary>
	private static String NextDnToken(ref string s) {
		s = s.Trim();
		if (s.Length == 0) {
			return null;
		}
		// Separators become tokens of their own so the caller can check the key '=' value ','
		// sequence.
		if (s[0] == '=' || s[0] == ',') {
			string str = s.Substring(0, 1);
			s = s.Substring(1);
			return str;
		} else if (s[0] == '"') {
			for (int i = 1; i < s.Length; i++) {
				// A backslash skips the next character, so an escaped quote does not end the
				// value.
				if (s[i] == '\\') {
					i++;
					continue;
				} else if (s[i] == '"') {
					string str2 = s.Substring(0, i + 1);
					s = s.Substring(i + 1);
					return str2;
				}
			}
			// An unterminated quote returns null without consuming s.
			return null;
		} else {
			for (int j = 0; j < s.Length; j++) {
				if (s[j] == '\\') {
					// Skipping past an escaped character keeps "\," and "\=" inside the token.
					j++;
					continue;
				} else if (s[j] == ',' || s[j] == '=') {
					string str3 = s.Substring(0, j);
					s = s.Substring(j);
					return str3;
				}
			}
			// With no separator left, the whole remainder is the last token and s becomes empty.
			string str4 = s;
			s = "";
			return str4;
		}
	}

	/// <summary>
	/// Builds a canonical form: upper-case keys, alias keys mapped to one name, hex values decoded,
	/// pairs sorted. Example: "o=B, CN=A" gives "CN=A,O=B". Input that does not parse as key=value
	/// pairs joined by ',' comes back unchanged. So does input that makes any step throw.
	/// </summary>
	internal static String NormalizeDistinguishedName(string originalDn) {
		string dn = "";
		try {
			ArrayList keys = new ArrayList();
			ArrayList vals = new ArrayList();
			string th = originalDn;
			// Each round must read key, '=', value, and then either ',' or the end of input.
			while (th.Length > 0) {
				string token = NextDnToken(ref th);
				// A missing '=' means the text is not a DN this parser handles, so the caller gets
				// the original string.
				if (NextDnToken(ref th) != "=") {
					return originalDn;
				}
				string token3 = NextDnToken(ref th);
				keys.Add(token.ToUpper());
				vals.Add(token3);
				string token4 = NextDnToken(ref th);
				// A null token with nothing left marks the end of a well-formed name. Quoted
				// values keep their quotes in vals.
				if (token4 == null && th.Length == 0) {
					break;
				} else if (token4 != ",") {
					return originalDn;
				}
			}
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
				if (key.StartsWith("OID.", StringComparison.Ordinal)) {
					key = key.Substring(4);
					keys[i] = key;
				}
				// StartsWith also matches longer OIDs that begin with this one.
				if (key.StartsWith("0.9.2342.19200300.100.1.1", StringComparison.Ordinal)) {
					key = "UID";
					keys[i] = key;
				}
				string value = (string)vals[i];
				// A value of the form "#" + tag byte + length byte + content, all hex, is decoded.
				// Example: "#0C03414243" has tag 12 and length 3, and decodes as UTF-8 to "ABC".
				if (value.StartsWith("#", StringComparison.Ordinal)) {
					byte id = Convert.ToByte(value.Substring(1, 2), 16);
					byte length = Convert.ToByte(value.Substring(3, 2), 16);
					// The array is sized from the length byte. If there are more content bytes
					// than that, the index overflows and the catch returns the original DN.
					byte[] bytes = new byte[length];
					int index = 0;
					for (int j = 5; j < value.Length; j += 2) {
						byte b = Convert.ToByte(value.Substring(j, 2), 16);
						bytes[index] = b;
						index++;
					}
					// Tag 12 is decoded as UTF-8 and tag 30 as big-endian UTF-16. Any other tag
					// uses the platform default encoding.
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
			// Bubble sort by key, then by value, both ordinal. This gives the output a fixed order
			// no matter how the input was ordered, so two DNs can be compared as strings.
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
			// Pairs are joined with "," and no space.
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
	/// Copies cbData bytes from pbData into a managed array. pbData must still be valid at the time
	/// of the call.
	/// </summary>
	internal unsafe static byte[] GetPublicKeyBytes(CERT_PUBLIC_KEY_INFO value) {
		byte[] databytes = new byte[value.PublicKey.cbData];
		fixed (byte* buff = databytes) {
			KernelNativeMethods.MoveMemory(buff, (byte*)value.PublicKey.pbData, databytes.Length);
		}
		return databytes;
	}

	/// <summary>
	/// Walks the certificates in certStore. For each one that has key provider info, it calls
	/// CryptAcquireContext with flag 0x10 OR-ed into the provider flags.
	/// </summary>
	internal unsafe static void DeleteKeyContainers(IntPtr certStore) {
		NativeBuffer keyProvider;
		//enumerate certs
		CERT_CONTEXT* certContext=null;
		int enc = 65537;
		while ((IntPtr) (certContext = CryptApi._GSf(certStore, enc, 0, 0, (System.IntPtr) 0, null)) != IntPtr.Zero)
		{
			// This is the buffer size in bytes passed to the property query.
			int structLengthProvider = 512;
			IntPtr hProv = IntPtr.Zero;
			if (CryptApi._AQc(certContext, 2, &keyProvider, ref structLengthProvider))
			{
				WinSSL.CryptAcquireContext.Invoke(ref hProv, new string(keyProvider.Name), new string(keyProvider.Path), keyProvider.Attributes, keyProvider.Reserved0 | unchecked((uint)0x10));
			}
			// Runs for every certificate, whether or not it had provider info.
			CryptApi._ufe(certContext);
		}
	}

	internal unsafe static IntPtr OpenBlobStore(CRYPT_BLOB inBlob, string storeName)
	{
		return OpenBlobStoreWithScope(inBlob, storeName, true);
	}
	
	/// <summary>
	/// Tries two open flags in turn and stops at the first non-zero handle. When openExisting is
	/// false, 32768 is OR-ed into both flags. Throws if every attempt fails.
	/// </summary>
	internal unsafe static IntPtr OpenBlobStoreWithScope(CRYPT_BLOB inBlob, string storeName, bool openExisting)
	{
		uint baseFlag = openExisting ? 0U : 32768U;
		uint[] array = new uint[]{1U | baseFlag, 33U | baseFlag};
		IntPtr intPtr = IntPtr.Zero;
		for (int i = 0; intPtr == IntPtr.Zero && i < array.Length; i++)
		{
			// https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certopenstore
			intPtr = CryptApi._fpH(&inBlob, storeName, array[i]);
			// An empty store name that fails is retried as null before the next flag is tried.
			if (storeName != null && storeName.Length == 0 && intPtr == IntPtr.Zero) {
				intPtr = CryptApi._fpH(&inBlob, null, array[i]);
			}
		}
		if (intPtr == IntPtr.Zero)
			throw new NSSystemException("Cannot open certificate store: " + QosNativeMethods.GetLastErrorMessage());
		return intPtr;
	}

    /// <summary>
    /// Maps an OID string to a symbolic name by exact ordinal match. The first matching line wins,
    /// so order matters where a string appears twice. Unknown OIDs come back unchanged. A null oid
    /// throws.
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
        return oid;
    }

	/// <summary>
	/// True when certSubject occurs in nameStr, either as given or with its comma-separated parts
	/// in reverse order.
	/// </summary>
	internal static bool MatchesDistinguishedName(string certSubject, string nameStr) {
		// Exact substring match, case-sensitive.
		if (nameStr.IndexOf(certSubject, StringComparison.Ordinal) >= 0) {
			return true;
		}
		StringBuilder formattedName = new StringBuilder();
		int pos = 0;
		bool isInsideQuote = false;
		// Rebuilds certSubject with its RDNs reversed and joined by ", ". Example: "CN=A,O=B"
		// becomes "O=B, CN=A". Leading spaces of each part are dropped. Commas inside quotes do
		// not split.
		for (int i = 0; i < certSubject.Length; i++) {
			char c = certSubject[i];
			if (pos == 0 && c == ' ') {
				continue;
			}
			if (!isInsideQuote && c == ',') {
				pos = 0;
				// The text built so far moves behind the new separator. The next part is then
				// written from position 0, so it lands in front.
				formattedName.Insert(0, ", ");
				continue;
			}
			if (c == '"') {
				isInsideQuote = !isInsideQuote;
			}
			formattedName.Insert(pos++, c);
		}
		return nameStr.IndexOf(formattedName.ToString(), StringComparison.Ordinal) >= 0;
	}

	/// <summary>
	/// Maps a CALG_ name to its numeric ALG_ID. The match ignores case and surrounding whitespace.
	/// On a match it sets algId and returns true. Otherwise algId is left untouched and the result
	/// is false.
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
		// CALG_SHA and CALG_SHA1 share one value.
		if (str.Equals("CALG_SHA")) {
			algId = 32772U;
			return true;
		}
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
	/// Opens a CNG key storage provider by name. The caller owns the handle and releases it with
	/// FreeCryptObject.
	/// </summary>
	internal unsafe static IntPtr OpenStorageProvider(string storageProviders) {
		IntPtr handle = IntPtr.Zero;
		uint status = WinSSL.NCryptOpenStorageProvider(ref handle, storageProviders);
		// NCrypt returns a status code rather than setting the last error, so the status itself is
		// formatted.
		if (status != 0) {
			throw new NSSystemException("Could not open storage provider: " + QosNativeMethods.FormatErrorMessage((int) status));
		}
		return handle;
	}

	internal static unsafe void FreeCryptObject(IntPtr storageProviderHandle) {
		WinSSL.NCryptFreeObject(storageProviderHandle);
	}
}
}
