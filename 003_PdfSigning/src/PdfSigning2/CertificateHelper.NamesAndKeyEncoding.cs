using System;
using System.Globalization;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal partial class CertificateHelper
	{
		/// <summary>
		/// Verifies that the server certificate matches the specified server name.
		/// </summary>
		public static uint CheckServerIdentity(String serverName, Certificate2 certificate, String[] errors)
		{
			//
			// Verify the certificate host name.
			//
			if (StringHelper.IsNullOrEmptyText(serverName))
			{
				// When StringHelper.IsNullOrEmptyText holds for the server name, no comparison is made and the
				// same value as a successful match is returned.
				return TlsConstants.ValidationOk;
			}

			// The name check passes if either the subject common name or a subjectAltName entry
			// matches. The common name is tried first, and the alternative names are parsed only
			// when it fails.
			if (!MatchesCommonName(certificate.GetSubjectDn(), serverName) &&
				!MatchesSubjectAltName(certificate.GetSubjectAltNameText(), serverName))
			{
				//
				// Server name did not match
				//
				if (errors != null)
				{
					// The message is written only when the caller passes an array, and that array
					// must have at least one slot. The return code is set either way.
					errors[0] = "Server name does not match server certificate";
				}
				// This code is returned only when neither the common name nor any alternative name
				// matched.
				return 275;
			}

			return TlsConstants.ValidationOk;
		}


		/// <summary>
		/// Checks whether a comma separated list of hash-signature pairs contains a pair
		/// that matches the specified hash and signature algorithms.
		/// </summary>
		private static bool HasMatchingAlgorithmPair(String pairList, String hashAlgorithm, String signatureAlgorithm)
		{
			// A hash and a signature may be satisfied by different pairs. For example,
			// "sha256-dsa,md5-rsa" matches sha256 with rsa.
			String[] pairs = StringHelper.Split(pairList, ",", true, true);
			bool hashMatched = false;
			bool signatureMatched = false;

			for (int i = 0; i < pairs.Length; i++)
			{
				// Entries that do not split into exactly two parts on "-" are skipped without
				// error.
				String[] parts = StringHelper.Split(pairs[i], "-", true, true);
				if (parts.Length == 2)
				{
					// Only the list side is lowercased. The hashAlgorithm and signatureAlgorithm
					// arguments are compared as given, so they must already be lowercase to match.
					String ns = parts[0].Trim().ToLower(CultureInfo.InvariantCulture);
					String rn = parts[1].Trim().ToLower(CultureInfo.InvariantCulture);

					if (!hashMatched)
					{
						if (ns.Equals("none") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("md5") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("sha1") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("sha224") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("sha256") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("sha384") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("sha512") && ns.Equals(hashAlgorithm)) { hashMatched = true; }
						else if (ns.Equals("all")) { hashMatched = true; }
					}

					if (!signatureMatched)
					{
						if (rn.Equals("anonymous") && rn.Equals(signatureAlgorithm)) { signatureMatched = true; }
						else if (rn.Equals("rsa") && rn.Equals(signatureAlgorithm)) { signatureMatched = true; }
						else if (rn.Equals("dsa") && rn.Equals(signatureAlgorithm)) { signatureMatched = true; }
						else if (rn.Equals("ecdsa") && rn.Equals(signatureAlgorithm)) { signatureMatched = true; }
						else if (rn.Equals("all")) { signatureMatched = true; }
					}
					// Stop as soon as both sides are satisfied; later pairs cannot change the
					// result.
					if (hashMatched && signatureMatched) { break; }
				}
			}

			return hashMatched && signatureMatched;
		}


		/// <summary>
		/// Compares the commons name part of the server name, as surfaced in the certificate
		/// to the name on the specified URL. If they match, then the certificate name check is passed.
		/// </summary>
		private static bool MatchesCommonName(String subjectDn, String hostName)
		{
			ObjectList components = ParseDnComponents(subjectDn); //* Split the subject name into its constituent RDN names.
			for (int i = 0; i < components.Count; i++)
			{
				String component = ((String)components[i]).ToLower(CultureInfo.InvariantCulture);
				// Only the first "cn=" component is compared. A later CN in the same name is never
				// consulted, even if the first one fails.
				if (component.StartsWith("cn=", StringComparison.Ordinal))
				{
					// Offset 3 drops the "cn=" prefix. Because the component was lowercased, the
					// certificate name is compared in lowercase.
					return WildcardMatcher.MatchWildcardIgnoreCase(hostName, StringHelper.RestFrom(component, 3), true);
				}
			}
			return false;
		}


		/// <summary>
		/// Compares both the DNS and the IP values in the SubjectAltName extension to the
		/// server name. If the server name matches any of the values, the cert check passes.
		/// </summary>
		private static bool MatchesSubjectAltName(String altNames, String hostName)
		{
			// Without alternative names or a host name there is nothing to compare, so this check
			// fails. The common name result still stands on its own.
			if (StringHelper.IsNullOrEmptyText(altNames) || StringHelper.IsNullOrEmptyText(hostName)) { return false; }

			ObjectList components = ParseDnComponents(altNames);
			for (int i = 0; i < components.Count; i++)
			{
				String component = ((String)components[i]).ToLower(CultureInfo.InvariantCulture);

				if (component.StartsWith("dns:", StringComparison.Ordinal))
				{
					// Offset 4 drops "dns:"; offset 3 below drops "ip:". Components with any other
					// prefix are ignored.
					if (WildcardMatcher.MatchWildcardIgnoreCase(hostName, StringHelper.RestFrom(component, 4), true))
					{
						return true;
					}
				}
				else if (component.StartsWith("ip:", StringComparison.Ordinal))
				{
					if (WildcardMatcher.MatchWildcardIgnoreCase(hostName, StringHelper.RestFrom(component, 3), true))
					{
						return true;
					}
				}
			}
			return false;
		}


		/// <summary>
		/// Is this character one of the special characters: ',=+&lt;&gt;#:;\" ?
		/// </summary>
		private static bool IsSpecialDnChar(char c)
		{
			if (c == ',' || c == '=' || c == '+' || c == '<' || c == '>' || c == '#'
			    || c == ':' || c == ';' || c == '\\' || c == '"')
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Splits a comma separated name list into its components, resolving quoted
		/// values and backslash escapes.
		/// </summary>
		private static ObjectList ParseDnComponents(String text)
		{
			// Commas split components only outside quotes. Inside quotes, text is kept as written
			// except that a backslash takes the next character literally. Each component is
			// trimmed, and an empty component between two commas is kept as an empty string.
			String current = "";
			ObjectList components = new ObjectList();
			bool escaped = false;
			bool quoted = false;
			String hexDigits = "";

			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (quoted)
				{
					if (escaped)
					{
						current += ch.ToString();
						escaped = false;
					}
					else if (ch == '\\')
					{
						escaped = true;
					}
					else if (ch == '"')
					{
						quoted = false;
					}
					else
					{
						current += ch.ToString();
					}
				}
				else if (escaped)
				{
					// Outside quotes, an escaped special character is taken literally. Any other
					// escape is read as two characters that ParseHexEscape turns into one
					// character.
					if (IsSpecialDnChar(ch))
					{
						current += ch.ToString();
						escaped = false;
					}
					else if (hexDigits.Length == 0)
					{   // First hex digit.
						hexDigits += ch.ToString();
					}
					else
					{   // Second hex digit.
						hexDigits += ch.ToString();
						current += ((char)ParseHexEscape(hexDigits)).ToString();
						escaped = false;
					}
				}
				else if (ch == ',')
				{
					components.Add(current.Trim());
					current = "";
				}
				else if (ch == '\\')
				{
					escaped = true;
					// The pending hex characters are reset for each new escape, so digits from an
					// earlier escape never carry over.
					hexDigits = "";
				}
				else if (ch == '"')
				{
					quoted = true;
				}
				else
				{
					current += ch.ToString();
				}
			}

			// A trailing component is added only if it is non-empty. For example, "a,b," yields
			// two components, not three.
			if (current.Length > 0)
			{
				components.Add(current.Trim());
			}
			return components;
		}


		/// <summary>
		/// Converts the specified hex string value into an integer value.
		/// </summary>
		private static int ParseHexEscape(String hex)
		{
			return Convert.ToInt32(hex, BlockLength);
		}


		/// <summary>
		/// A simple quick syntax check. Returns true if the supplied string consists of
		/// at least two dot separated groups of digits.
		/// </summary>
		public static bool IsOidString(String text)
		{
			// Worked cases: "1.2" and "10.20.30" are accepted, while "12", "1.", ".1", "1..2" and
			// "" are rejected.
			int digitCount = 0;
			int dotCount = 0;

			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (ch >= '0' && ch <= '9')
				{
					digitCount++;
					continue;
				}
				if (ch == '.')
				{
					// A dot with no digit before it (leading or doubled dot) is rejected.
					if (digitCount == 0)
					{
						return false;
					}
					digitCount = 0;
					dotCount++;
					continue;
				}
				return false;
			}
			// At least one dot is required, and the string must end in a digit.
			return dotCount > 0 && digitCount > 0;
		}


		/// <summary>
		/// map oid to friendly name
		/// </summary>
		public static String GetSignatureAlgorithmName(String oid)
		{
			// These entries are checked before GetOidName, so they take precedence. For example,
			// 1.3.14.3.2.29 yields "sha1RSA" here rather than the OIWSEC name.
			if (oid.Equals("1.3.14.3.2.29")) { return "sha1RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.5")) { return "RSA_SHA1RSA"; }
			if (oid.Equals("1.2.840.10040.4.3")) { return "DATA_STRUCTURE"; }
			if (oid.Equals("1.2.840.113549.1.1.4")) { return "RSA_MD5"; }
			if (oid.Equals("1.2.840.10045.4.1")) { return "ECDSA_SHA1"; }
			if (oid.Equals("1.2.840.10045.4.3.1")) { return "ECDSA_SHA224"; }
			if (oid.Equals("1.2.840.10045.4.3.2")) { return "ECDSA_SHA256"; }
			if (oid.Equals("1.2.840.10045.4.3.3")) { return "ECDSA_SHA384"; }
			if (oid.Equals("1.2.840.10045.4.3.4")) { return "ECDSA_SHA512"; }
			if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113")) { return "EdDSA"; }
			if (oid.Equals("1.2.840.113549.1.1.10")) { return "RSASSA_PSS"; }

			// Anything not listed falls through to the general table, which returns the OID text
			// itself when unknown.
			return GetOidName(oid);
		}


		/// <summary>
		/// map oid to friendly name
		/// </summary>
		public static String GetOidName(String oid)
		{
			// The first matching entry wins. An OID not found here is returned unchanged, so
			// callers cannot tell a known name from an unknown OID by the result type.
			if (oid.Equals("1.2.840.113549")) { return "RSA"; }
			if (oid.Equals("1.2.840.113549.1")) { return "PKCS"; }
			if (oid.Equals("1.2.840.113549.2")) { return "RSA_HASH"; }
			if (oid.Equals("1.2.840.113549.3")) { return "RSA_ENCRYPT"; }
			if (oid.Equals("1.2.840.113549.1.1")) { return "PKCS_1"; }
			if (oid.Equals("1.2.840.113549.1.2")) { return "PKCS_2"; }
			if (oid.Equals("1.2.840.113549.1.3")) { return "PKCS_3"; }
			if (oid.Equals("1.2.840.113549.1.4")) { return "PKCS_4"; }
			if (oid.Equals("1.2.840.113549.1.5")) { return "PKCS_5"; }
			if (oid.Equals("1.2.840.113549.1.6")) { return "PKCS_6"; }
			if (oid.Equals("1.2.840.113549.1.7")) { return "PKCS_7"; }
			if (oid.Equals("1.2.840.113549.1.8")) { return "PKCS_8"; }
			if (oid.Equals("1.2.840.113549.1.9")) { return "PKCS_9"; }
			if (oid.Equals("1.2.840.113549.1.10")) { return "PKCS_10"; }
			if (oid.Equals("1.2.840.113549.1.12")) { return "PKCS_12"; }
			if (oid.Equals("1.2.840.113549.1.1.2")) { return "RSA_MD2"; }
			if (oid.Equals("1.2.840.113549.1.1.3")) { return "RSA_MD4"; }
			if (oid.Equals("1.2.840.113549.1.1.4")) { return "RSA_MD5"; }
			if (oid.Equals("1.2.840.113549.1.1.1")) { return "RSA_RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.2")) { return "RSA_MD2RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.3")) { return "RSA_MD4RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.4")) { return "RSA_MD5RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.5")) { return "RSA_SHA1RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.6")) { return "RSA_SETOAEP_RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.11")) { return "RSA_SHA256RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.12")) { return "RSA_SHA384RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.13")) { return "RSA_SHA512RSA"; }
			if (oid.Equals("1.2.840.113549.1.1.14")) { return "RSA_SHA224RSA"; }
			if (oid.Equals("1.2.840.113549.1.3.1")) { return "RSA_DH"; }
			if (oid.Equals("1.2.840.113549.1.7.1")) { return "RSA_data"; }
			if (oid.Equals("1.2.840.113549.1.7.2")) { return "RSA_signedData"; }
			if (oid.Equals("1.2.840.113549.1.7.3")) { return "RSA_envelopedData"; }
			if (oid.Equals("1.2.840.113549.1.7.4")) { return "RSA_signEnvData"; }
			if (oid.Equals("1.2.840.113549.1.7.5")) { return "RSA_digestedData"; }
			if (oid.Equals("1.2.840.113549.1.7.5")) { return "RSA_hashedData"; }
			if (oid.Equals("1.2.840.113549.1.7.6")) { return "RSA_encryptedData"; }
			if (oid.Equals("1.2.840.113549.1.9.1")) { return "RSA_emailAddr"; }
			if (oid.Equals("1.2.840.113549.1.9.2")) { return "RSA_unstructName"; }
			if (oid.Equals("1.2.840.113549.1.9.3")) { return "RSA_contentType"; }
			if (oid.Equals("1.2.840.113549.1.9.4")) { return "RSA_messageDigest"; }
			if (oid.Equals("1.2.840.113549.1.9.5")) { return "RSA_signingTime"; }
			if (oid.Equals("1.2.840.113549.1.9.6")) { return "RSA_counterSign"; }
			if (oid.Equals("1.2.840.113549.1.9.7")) { return "RSA_challengePwd"; }
			if (oid.Equals("1.2.840.113549.1.9.8")) { return "RSA_unstructAddr"; }
			if (oid.Equals("1.2.840.113549.1.9.9")) { return "RSA_extCertAttrs"; }
			if (oid.Equals("1.2.840.113549.1.9.15")) { return "RSA_SMIMECapabilities"; }
			if (oid.Equals("1.2.840.113549.1.9.15.1")) { return "RSA_preferSignedData"; }
			if (oid.Equals("1.2.840.113549.3.2")) { return "RSA_RC2CBC"; }
			if (oid.Equals("1.2.840.113549.3.4")) { return "RSA_RC4"; }
			if (oid.Equals("1.2.840.113549.3.7")) { return "RSA_DES_EDE3_CBC"; }
			if (oid.Equals("1.2.840.113549.3.9")) { return "RSA_RC5_CBCPad"; }
			if (oid.Equals("1.2.840.10046")) { return "ANSI_x942"; }
			if (oid.Equals("1.2.840.10046.2.1")) { return "ANSI_x942_DH"; }
			if (oid.Equals("1.2.840.10040")) { return "X957"; }
			if (oid.Equals("1.2.840.10040.4.1")) { return "X957_DSA"; }
			if (oid.Equals("1.2.840.10040.4.3")) { return "DATA_STRUCTURE"; }
			if (oid.Equals("2.16.840.1.101.3.4.3.2")) { return "dsa-with-sha256"; }
			if (oid.Equals("2.5")) { return "DS"; }
			if (oid.Equals("2.5.8")) { return "DSALG"; }
			if (oid.Equals("2.5.8.1")) { return "DSALG_CRPT"; }
			if (oid.Equals("2.5.8.2")) { return "DSALG_HASH"; }
			if (oid.Equals("2.5.8.3")) { return "DSALG_SIGN"; }
			if (oid.Equals("2.5.8.1.1")) { return "DSALG_RSA"; }
			if (oid.Equals("1.3.14")) { return "OIW"; }
			if (oid.Equals("1.3.14.3.2")) { return "OIWSEC"; }
			if (oid.Equals("1.3.14.3.2.2")) { return "OIWSEC_md4RSA"; }
			if (oid.Equals("1.3.14.3.2.3")) { return "OIWSEC_md5RSA"; }
			if (oid.Equals("1.3.14.3.2.4")) { return "OIWSEC_md4RSA2"; }
			if (oid.Equals("1.3.14.3.2.6")) { return "OIWSEC_desECB"; }
			if (oid.Equals("1.3.14.3.2.7")) { return "OIWSEC_desCBC"; }
			if (oid.Equals("1.3.14.3.2.8")) { return "OIWSEC_desOFB"; }
			if (oid.Equals("1.3.14.3.2.9")) { return "OIWSEC_desCFB"; }
			if (oid.Equals("1.3.14.3.2.10")) { return "OIWSEC_desMAC"; }
			if (oid.Equals("1.3.14.3.2.11")) { return "OIWSEC_rsaSign"; }
			if (oid.Equals("1.3.14.3.2.12")) { return "OIWSEC_dsa"; }
			if (oid.Equals("1.3.14.3.2.13")) { return "OIWSEC_shaDSA"; }
			if (oid.Equals("1.3.14.3.2.14")) { return "OIWSEC_mdc2RSA"; }
			if (oid.Equals("1.3.14.3.2.15")) { return "OIWSEC_shaRSA"; }
			if (oid.Equals("1.3.14.3.2.16")) { return "OIWSEC_dhCommMod"; }
			if (oid.Equals("1.3.14.3.2.17")) { return "OIWSEC_desEDE"; }
			if (oid.Equals("1.3.14.3.2.18")) { return "OIWSEC_sha"; }
			if (oid.Equals("1.3.14.3.2.19")) { return "OIWSEC_mdc2"; }
			if (oid.Equals("1.3.14.3.2.20")) { return "OIWSEC_dsaComm"; }
			if (oid.Equals("1.3.14.3.2.21")) { return "OIWSEC_dsaCommSHA"; }
			if (oid.Equals("1.3.14.3.2.22")) { return "OIWSEC_rsaXchg"; }
			if (oid.Equals("1.3.14.3.2.23")) { return "OIWSEC_keyHashSeal"; }
			if (oid.Equals("1.3.14.3.2.24")) { return "OIWSEC_md2RSASign"; }
			if (oid.Equals("1.3.14.3.2.25")) { return "OIWSEC_md5RSASign"; }
			if (oid.Equals("1.3.14.3.2.26")) { return "OIWSEC_sha1"; }
			if (oid.Equals("1.3.14.3.2.27")) { return "OIWSEC_dsaSHA1"; }
			if (oid.Equals("1.3.14.3.2.28")) { return "OIWSEC_dsaCommSHA1"; }
			if (oid.Equals("1.3.14.3.2.29")) { return "OIWSEC_sha1RSASign"; }
			if (oid.Equals("1.3.14.7.2")) { return "OIWDIR"; }
			if (oid.Equals("1.3.14.7.2.1")) { return "OIWDIR_CRPT"; }
			if (oid.Equals("1.3.14.7.2.2")) { return "OIWDIR_HASH"; }
			if (oid.Equals("1.3.14.7.2.3")) { return "OIWDIR_SIGN"; }
			if (oid.Equals("1.3.14.7.2.2.1")) { return "OIWDIR_md2"; }
			if (oid.Equals("1.3.14.7.2.3.1")) { return "OIWDIR_md2RSA"; }
			if (oid.Equals("2.16.840.1.101.2.1")) { return "INFOSEC"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.1")) { return "INFOSEC_sdnsSignature"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.2")) { return "INFOSEC_mosaicSignature"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.3")) { return "INFOSEC_sdnsConfidentiality"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.4")) { return "INFOSEC_mosaicConfidentiality"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.5")) { return "INFOSEC_sdnsIntegrity"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.6")) { return "INFOSEC_mosaicIntegrity"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.7")) { return "INFOSEC_sdnsTokenProtection"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.8")) { return "INFOSEC_mosaicTokenProtection"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.9")) { return "INFOSEC_sdnsKeyManagement"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.10")) { return "INFOSEC_mosaicKeyManagement"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.11")) { return "INFOSEC_sdnsKMandSig"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.12")) { return "INFOSEC_mosaicKMandSig"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.13")) { return "INFOSEC_SuiteASignature"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.14")) { return "INFOSEC_SuiteAConfidentiality"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.15")) { return "INFOSEC_SuiteAIntegrity"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.16")) { return "INFOSEC_SuiteATokenProtection"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.17")) { return "INFOSEC_SuiteAKeyManagement"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.18")) { return "INFOSEC_SuiteAKMandSig"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.19")) { return "INFOSEC_mosaicUpdatedSig"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.20")) { return "INFOSEC_mosaicKMandUpdSig"; }
			if (oid.Equals("2.16.840.1.101.2.1.1.21")) { return "INFOSEC_mosaicUpdatedInteg"; }

			return oid;
		}


		public static String ExportRsaPem(System.Security.Cryptography.RSAParameters parms)
		{
			// This produces the PKCS#1 PEM text, labelled RSA PRIVATE KEY or RSA PUBLIC KEY.
			return StringHelper.ToLatin1Text(EncodeRsaKey(parms, true));
		}


		/// <summary>
		/// Returns the ASN1 RSA Private Key Structure or Public key for the specified RSA parameters.
		///
		/// RSAPublicKey ::= SEQUENCE
		///(
		///  modulus INTEGER, -- n
		///  publicExponent INTEGER  -- e
		///)
		///
		/// RSAPrivateKey ::= SEQUENCE 
		///(
		///  version Version, 
		///  modulus INTEGER, -- n
		///  publicExponent INTEGER, -- e
		///  privateExponent INTEGER, -- d
		///  prime1 INTEGER, -- p
		///  prime2 INTEGER, -- q
		///  exponent1 INTEGER, -- d mod (p - 1)
		///  exponent2 INTEGER, -- d mod (q - 1)
		///  coefficient INTEGER -- (inverse of q) mod p
		///)
		/// </summary>
		public static byte[] EncodeRsaKey(System.Security.Cryptography.RSAParameters rsaParams, bool pem)
		{
			BerCodec encoder = new BerCodec();
			encoder.SetSequenceTag();

			// The key counts as private when D is present, or when both primes are present.
			bool isPrivate = (rsaParams.D != null && rsaParams.D.Length > 0) ||
			            (rsaParams.P != null && rsaParams.P.Length > 0 && rsaParams.Q != null && rsaParams.Q.Length > 0);

			if (isPrivate)
			{
				// The version 0 integer is written only for a private key. That is what separates
				// the two layouts.
				encoder.WriteIntegerValue(0);
			}

			// modulus
			if (rsaParams.Modulus != null && rsaParams.Modulus.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.Modulus);
			}

			// public exponent
			if (rsaParams.Exponent != null && rsaParams.Exponent.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.Exponent);
			}

			// private key exponent
			if (rsaParams.D != null && rsaParams.D.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.D);
			}

			// prime p
			if (rsaParams.P != null && rsaParams.P.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.P);
			}

			// prime q
			if (rsaParams.Q != null && rsaParams.Q.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.Q);
			}

			// non-public keys
			if (rsaParams.DP != null && rsaParams.DP.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.DP);
			}

			// non-public keys
			if (rsaParams.DQ != null && rsaParams.DQ.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.DQ);
			}

			// inverse q
			if (rsaParams.InverseQ != null && rsaParams.InverseQ.Length > 0)
			{
				encoder.WriteBytesDefault(rsaParams.InverseQ);
			}

			if (pem)
			{
				// The PEM label follows the same private/public decision as the version field.
				return StringHelper.ToPemBytes(encoder.EncodeToBytes(), "RSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
			}
			else
			{
				return encoder.EncodeToBytes();
			}
		}


		public static String ExportDsaPem(System.Security.Cryptography.DSAParameters parms)
		{
			return StringHelper.ToLatin1Text(EncodeDsaKey(parms, true));
		}


		/// <summary>
		/// Returns the ASN1 DSA Private Key Structure or Public key for the specified DSA parameters.
		///
		/// DSAPublicKey ::= SEQUENCE
		///(
		///  p INTEGER,
		///  q INTEGER,
		///  g INTEGER, 
		///  y INTEGER
		///)
		///
		/// DSAPrivateKey ::= SEQUENCE 
		///(
		///  version Version, 
		///  p INTEGER,
		///  q INTEGER,
		///  g INTEGER,
		///  y INTEGER, 
		///  x INTEGER
		///)
		///  
		/// </summary>
		public static byte[] EncodeDsaKey(System.Security.Cryptography.DSAParameters dsaParams, bool pem)
		{
			BerCodec encoder = new BerCodec();
			encoder.SetSequenceTag();

			// For DSA, only the presence of X decides whether the key is private.
			bool isPrivate = dsaParams.X != null && dsaParams.X.Length > 0;

			if (isPrivate)
			{
				encoder.WriteIntegerValue(0);
			}

			// As with RSA, empty fields are skipped, and later fields move up.
			if (dsaParams.P != null && dsaParams.P.Length > 0)
			{
				encoder.WriteBytesDefault(dsaParams.P);
			}
			if (dsaParams.Q != null && dsaParams.Q.Length > 0)
			{
				encoder.WriteBytesDefault(dsaParams.Q);
			}
			if (dsaParams.G != null && dsaParams.G.Length > 0)
			{
				encoder.WriteBytesDefault(dsaParams.G);
			}
			if (dsaParams.Y != null && dsaParams.Y.Length > 0)
			{
				encoder.WriteBytesDefault(dsaParams.Y);
			}
			if (dsaParams.X != null && dsaParams.X.Length > 0)
			{
				encoder.WriteBytesDefault(dsaParams.X);
			}

			if (pem)
			{
				return StringHelper.ToPemBytes(encoder.EncodeToBytes(), "DSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
			}
			else
			{
				return encoder.EncodeToBytes();
			}
		}


		public static String ExportRsaKeyInfo(System.Security.Cryptography.RSAParameters parms)
		{
			// Sequence
			// ........Sequence( version dataAlg )
			// ................Integer( 1 ) : RSA version
			// ................oid : data algorithm
			// ........OctetStream( algo )
			BerCodec keyInfo = new BerCodec();
			keyInfo.SetSequenceTag();

			// This uses the same private test as EncodeRsaKey, so the outer version and wrapper
			// agree with the inner PKCS#1 structure.
			bool isPrivate = (parms.D != null && parms.D.Length > 0) ||
			            (parms.P != null && parms.P.Length > 0 && parms.Q != null && parms.Q.Length > 0);
			byte[] keyBytes = EncodeRsaKey(parms, false);

			if (isPrivate)
			{
				keyInfo.WriteIntegerValue(0);
			}

			// AlgorithmIdentifier
			BerCodec algorithmId = new BerCodec();
			algorithmId.SetSequenceTag();

			// This is the rsaEncryption OID followed by explicit NULL parameters.
			algorithmId.WriteOid("1.2.840.113549.1.1.1");
			algorithmId.WriteNull();

			keyInfo.WriteEncodedChild(algorithmId);

			if (isPrivate)
			{
				// Private keys are wrapped in an OCTET STRING (PKCS#8 form). Public keys are
				// wrapped in a BIT STRING (SubjectPublicKeyInfo form).
				keyInfo.WriteBytesWithTag(keyBytes, 0x04);
			}
			else
			{
				keyInfo.WriteUnsignedBytes(keyBytes, 0x03);
			}

			return StringHelper.ToLatin1Text(StringHelper.ToPemBytes(keyInfo.EncodeToBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}


		public static String ExportDsaKeyInfo(System.Security.Cryptography.DSAParameters parms)
		{
			// Sequence
			// ........Integer( 0 ) : version (private key only)
			// ........Sequence( oid parms ) : Algorithm identifier
			// ................OID : data algorithm
			// ................Sequence( p q g )
			// ........OctetStream( Integer ( x ) ) or BitString( Integer ( y ) )
			bool isPrivate = parms.X != null && parms.X.Length > 0;

			BerCodec keyInfo = new BerCodec();
			keyInfo.SetSequenceTag();

			if (isPrivate)
			{
				keyInfo.WriteIntegerValue(0);
			}

			BerCodec algorithmId = new BerCodec();
			algorithmId.SetSequenceTag();
			algorithmId.WriteOid("1.2.840.10040.4.1");

			BerCodec dssParams = new BerCodec();
			dssParams.SetSequenceTag();

			// Domain parameters go inside the algorithm identifier rather than beside the key
			// value.
			dssParams.WriteBytesDefault(parms.P);
			dssParams.WriteBytesDefault(parms.Q);
			dssParams.WriteBytesDefault(parms.G);

			algorithmId.WriteEncodedChild(dssParams);

			keyInfo.WriteEncodedChild(algorithmId);

			if (isPrivate)
			{
				BerCodec privateKey = new BerCodec();
				// The key value is encoded as its own INTEGER and then wrapped: in an OCTET STRING
				// for X, or in a BIT STRING for Y.
				privateKey.WriteBytesDefault(parms.X);

				keyInfo.WriteBytesWithTag(privateKey.EncodeToBytes(), 0x04);
			}
			else
			{
				BerCodec publicKey = new BerCodec();
				publicKey.WriteBytesDefault(parms.Y);

				keyInfo.WriteUnsignedBytes(publicKey.EncodeToBytes(), 0x03);
			}

			return StringHelper.ToLatin1Text(StringHelper.ToPemBytes(keyInfo.EncodeToBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}


		/// <summary>
		/// Returns the ASN1 EC Private Key Structure or Public key for the specified parameters
		/// Private key is retrieved when the private flag is specified and the parameters class has
		/// a valid private key.
		/// 
		/// http://tools.ietf.org/html/rfc5958
		/// http://tools.ietf.org/pdf/rfc5915.pdf
		/// 
		/// ECPrivateKey ::= SEQUENCE {
		///	version        INTEGER { ecPrivkeyVer1(1) } (ecPrivkeyVer1),
		///	privateKey     OCTET STRING,
		///	parameters [0] ECParameters {{ NamedCurve }} OPTIONAL,
		///	publicKey  [1] BIT STRING OPTIONAL 
		///}
		/// </summary>
		public static String ExportEcKey(CurveNames key, bool publicOnly)
		{
			//
			// Check that we have a key.
			//
			if (!key.IsWeierstrass() && !key.HasPublicPart())
			{
				// An empty string is returned when the key holds neither part. Callers see no
				// exception.
				return "";
			}

			// A private export also needs HoldsPrivateKey to hold; otherwise the public form is written even
			// when publicOnly is false.
			bool writePrivate = !publicOnly && key.HoldsPrivateKey();

			BerCodec encoder = new BerCodec();
			int coordinateLength = key.CoordinateLength();

			encoder.BeginSequence();

			if (writePrivate)
			{
				// The outer version 0 belongs to the PKCS#8 wrapper. The version 1 below belongs
				// to the inner ECPrivateKey.
				encoder.WriteIntegerValue(0);
			}

			encoder.BeginSequence();
			// This is id-ecPublicKey followed by the named curve OID as the algorithm parameters.
			encoder.WriteOid("1.2.840.10045.2.1");
			encoder.WriteOid(key.GetOid());
			encoder.EndSequence();

			if (writePrivate)
			{
				encoder.BeginTaggedContent(0x04);
				encoder.BeginSequence();

				// Version 1
				encoder.WriteIntegerValue(1);

				// Add private key
				encoder.WriteBytes(key.PrivateBytes, 0x04);

				//
				// Copy public key if it exist (some cases there's no public key).
				//
				if (key.HasPublicKey())
				{
					ByteBuffer2 point = new ByteBuffer2();

					// The point is written in uncompressed form: a 0x04 prefix, then X and Y, each
					// padded to coordinateLength. For a 32-byte coordinate that gives 65 bytes.
					point.AppendByte(0x04);
					point.AppendAll(CurveNames.LeftPad(key.X, coordinateLength));
					point.AppendAll(CurveNames.LeftPad(key.Y, coordinateLength));

					// 0xa1 is the explicit context tag [1] for the optional publicKey field.
					encoder.BeginTaggedContent(0xa0 | 0x01);
					encoder.WriteUnsignedBytes(point.ToArray(), 0x03);

					encoder.EndExplicitSequence();
				}

				encoder.EndSequence();
				encoder.EndExplicitSequence();
			}
			else
			{
				ByteBuffer2 point = new ByteBuffer2();

				point.AppendByte(0x04);
				point.AppendAll(CurveNames.LeftPad(key.X, coordinateLength));
				point.AppendAll(CurveNames.LeftPad(key.Y, coordinateLength));

				encoder.WriteUnsignedBytes(point.ToArray(), 0x03);
			}

			encoder.EndSequence();

			return StringHelper.ToLatin1Text(StringHelper.ToPemBytes(encoder.EncodeToBytes(), writePrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}


		/// <summary>
		/// Dump the EdDSA parameters.
		/// 
		/// EdDSAParams ::= SEQUENCE
		/// (
		///  priv OCTETSTRING OPTIONAL
		///  pub  OCTETSTRING
		/// )
		/// </summary>
		public static String ExportEdwardsKey(CurveNames key, bool publicOnly)
		{
			if (!key.HasPrivateValue() && !key.HasPublicValue())
			{
				return "";
			}

			// A private key is written only when bytes exist and publicOnly is false. Otherwise
			// the public key is exported.
			bool writePrivate = !publicOnly && key.PrivateValue != null && key.PrivateValue.Length > 0;
			bool hasPublicKey = key.PublicValue != null && key.PublicValue.Length > 0;

			BerCodec encoder = new BerCodec();
			encoder.BeginSequence();

			if (writePrivate)
			{
				// The version is 1 when the public key is included and 0 when it is not. This
				// keeps the version consistent with the optional field written below.
				encoder.WriteIntegerValue(hasPublicKey ? 1 : 0);
			}

			encoder.BeginSequence();
			// The algorithm identifier holds only the curve OID, with no parameters.
			encoder.WriteOid(key.GetOid());
			encoder.EndSequence();

			if (writePrivate)
			{
				encoder.BeginTaggedContent(0x04);
				encoder.WriteBytes(key.PrivateValue, 0x04);
				encoder.EndExplicitSequence();

				if (hasPublicKey)
				{
					// 0x81 is the implicit context tag [1] for the optional public key, written
					// after the private OCTET STRING.
					encoder.WriteBytes(key.PublicValue, 0x80 | 0x01);
				}
			}
			else
			{
				encoder.WriteUnsignedBytes(key.PublicValue, 0x03);
			}

			encoder.EndSequence();

			return StringHelper.ToLatin1Text(StringHelper.ToPemBytes(encoder.EncodeToBytes(), writePrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}


		/// <summary>
		/// Parses a comma separated list of "type:value" entries into a sequence of general names.
		/// </summary>
		public static GeneralNameSequence ParseSubjectAltNames(String altNames)
		{
			GeneralNameSequence names = new GeneralNameSequence();

			foreach (String entry in StringHelper.SplitUntrimmed(altNames, ","))
			{
				int colon = entry.IndexOf(':');
				// Zero rejects an entry with an empty type before the colon. An entry without a
				// colon gives -1 and is rejected too.
				if (colon <= 0 || colon >= entry.Length)
				{
					throw new EngineException("Bad format in SubjectAltNames");
				}

				String type = StringHelper.SubstringBetween(entry, 0, colon).ToLower(CultureInfo.InvariantCulture);
				String value = StringHelper.RestFrom(entry, colon + 1);

				int tag = 0;
				Asn1Element element = new GeneralName { nameValue = value };

				// Types are matched by prefix, so "dnsname:" counts as dns. The order matters:
				// "ip" is tested after the longer prefixes.
				if (type.StartsWith("email", StringComparison.Ordinal))
				{
					tag = 1; // rfc822Name
				}
				else if (type.StartsWith("uri", StringComparison.Ordinal))
				{
					tag = 6; // uniformResourceIdentifier
				}
				else if (type.StartsWith("dns", StringComparison.Ordinal))
				{
					tag = 2; // dNSName
				}
				else if (type.StartsWith("rid", StringComparison.Ordinal))
				{
					tag = 8; // registeredID
				}
				else if (type.StartsWith("ip", StringComparison.Ordinal))
				{
					tag = 7; // iPAddress
				}
				else if (type.StartsWith("dirname", StringComparison.Ordinal))
				{
					throw new EngineException(type + " not supported.");
				}
				else
				{
					throw new EngineException(type + " not supported.");
				}
				// 0x80 marks the tag as context-specific, giving the GeneralName choice numbers
				// listed in the comment of CreateSubjectAltNameExtension.
				element.SetTag(tag | 0x80);
				names.AddChild(element);
			}

			return names;
		}


		/// <summary>
		/// Formats the encoded general names as a comma separated list of "type:value" entries.
		/// </summary>
		public static String FormatSubjectAltNames(byte[] encoded)
		{
			GeneralNameSequence names = new GeneralNameSequence();
			names.DecodeExact(encoded);

			String result = "";

			for (int i = 0; i < names.ChildCount(); i++)
			{
				GeneralName name = (GeneralName)names.GetChild(i);
				// Entries without a value are skipped entirely, and no comma is added for them.
				if (name.nameValue != null)
				{
					if (result.Length > 0)
					{
						result += ",";
					}

					switch (name.nameType)
					{
						case 1:
							result += "email:";
							break;
						case 2:
							result += "dns:";
							break;
						case 4:
							result += "dirname:";
							break;
						case 6:
							result += "uri:";
							break;
						case 7:
							result += "ip:";
							break;
						case 8:
							result += "rid:";
							break;
						// Types 3 and 5 and anything above 8 end the whole formatting with an
						// exception rather than skipping the entry.
						default:
							throw new EngineException("SubjectAltName type is not supported.");
						// Type 0 is written as the bare value with no prefix, so it cannot be told
						// apart from other entries when parsed back.
						case 0:
							break;
					}
					result += name.nameValue;
				}
			}
			return result;
		}


		/// <summary>
		///     SubjectAltName ::= GeneralNames
		///
		///     GeneralNames ::= SEQUENCE SIZE (1..MAX) OF GeneralName
		///
		///     GeneralName ::= CHOICE {
		///          otherName                       [0]     OtherName,
		///          rfc822Name                      [1]     IA5String,
		///          dNSName                         [2]     IA5String,
		///          x400Address                     [3]     ORAddress,
		///          directoryName                   [4]     Name,
		///          ediPartyName                    [5]     EDIPartyName,
		///          uniformResourceIdentifier       [6]     IA5String,
		///          iPAddress                       [7]     OCTET STRING,
		///          registeredID                    [8]     OBJECT IDENTIFIER }
		/// </summary>
		public static Attribute2 CreateSubjectAltNameExtension(String altNames)
		{
			GeneralNameSequence names = ParseSubjectAltNames(altNames);

			return new Attribute2
			{
				Oid = { oidString = "2.5.29.17" },
				Values = { content = names.GetEncoded() }
			};
		}


		/// <summary>
		/// Determines the size in bits of an unsigned integer value, rounded up to whole bytes.
		/// </summary>
		public static int GetPaddedBitLength(byte[] value)
		{
			//
			//  For RSA keys the value is the modulus; the key size is based on the size of the modulus
			//  (similar to C# CryptoGraphic RSA key class).
			//
			int bitLength = new BigNumber(1, value).SizeInBits();
			const int bitsPerByte = 8;

			// Worked values: 2047 bits becomes 2048, 1 becomes 8, 1025 becomes 1032, and 0 stays
			// 0.
			bitLength = (bitLength + (bitsPerByte - 1)) / bitsPerByte * bitsPerByte; // rounds up bits to whole bytes

			return bitLength;
		}


		/// <summary>
		/// http://www.ietf.org/rfc/rfc3279.txt
		///
		/// Determines the key size based on the appropriate key type.
		/// </summary>
		public static int GetKeySizeInBits(SubjectPublicKeyInfo2 keyInfo)
		{
			Asn1Element publicKey = keyInfo.PublicKey;

			// For RSA the size comes from the modulus.
			if (publicKey is RsaPublicKey2)
				return GetPaddedBitLength(((RsaPublicKey2) publicKey).Modulus.content);

			// A bare integer public key is taken as DSA, and its size comes from the prime in the
			// algorithm parameters.
			if (publicKey is Asn1BigIntegerElement)
			{
				DssParameters dssParams = new DssParameters();
				dssParams.DecodeExact(keyInfo.Algorithm.Parameters.GetEncoded());
				return GetPaddedBitLength(dssParams.prime.content);
			}

			if (publicKey is Asn1BitStringElement)
			{
				Asn1Element curveOid;
				// For a bit-string key the curve OID is read from the parameters when their length
				// is known; otherwise the AlgorithmOid is used.
				if (keyInfo.Algorithm.Parameters.lengthKnown)
				{
					curveOid = keyInfo.Algorithm.Parameters;
				}
				else
				{
					curveOid = keyInfo.Algorithm.AlgorithmOid;
				}

				String curveOidString = ((Asn1ObjectIdentifierElement) curveOid).oidString;
				return CurveNames.GetKeyBitLength(CurveNames.GetCurveIdFromOid(curveOidString));
			}

			// Zero means the key type was not recognised. It is not a valid key size.
			return 0; // unsupported key algorithm
		}


		public static String GetPublicKeyAlgorithmName(SubjectPublicKeyInfo2 keyInfo)
		{
			String algorithmOid = keyInfo.Algorithm.AlgorithmOid.oidString;

			// The PSS OID is reported as plain RSA, so callers cannot tell the two apart from this
			// name.
			if (algorithmOid.Equals("1.2.840.113549.1.1.1") ||
			    algorithmOid.Equals("1.2.840.113549.1.1.10"))
			{
				return "RSA_RSA";
			}
			if (algorithmOid.Equals("1.2.840.10040.4.1"))
			{
				return "X957_DSA";
			}
			if (algorithmOid.Equals("1.2.840.10045.2.1"))
			{
				return "IdEcPublicKey";
			}
			if (algorithmOid.Equals("1.3.101.112") ||
			    algorithmOid.Equals("1.3.101.113"))
			{
				return "EdDSA";
			}
			// An empty string means the algorithm was not recognised.
			return "";
		}


		/// <summary>
		/// Returns hash object for the specified digest OID.
		/// </summary>
		public static KeyFactory CreateDigest(String oid)
		{
			try
			{
				// The named provider is used only when CryptoProviderFactory.UseFipsProvider holds; otherwise
				// the default lookup is used.
				return CryptoProviderFactory.UseFipsProvider() ? KeyFactory.GetInstance(oid, "BCFIPS") : KeyFactory.ForAlgorithm(oid);
			}
			catch (System.Exception ex)
			{
				// Only the message is kept. The original exception type and stack trace are not
				// passed to the caller.
				throw new System.Security.Cryptography.CryptographicException(ex.Message);
			}
		}
	}
}
