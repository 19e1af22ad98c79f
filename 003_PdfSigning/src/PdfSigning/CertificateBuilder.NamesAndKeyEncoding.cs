/*
 * Helpers for certificate handling in the signing code check a server name against a certificate's
 * subject and alternative names, test hash/signature pairs against a comma-separated allow list,
 * map OIDs to display names, and encode RSA, DSA and elliptic-curve keys as DER or PEM. Name
 * matching runs through ParseDistinguishedName, which splits both the subject and the
 * alternative-name string on unquoted, unescaped commas. The key encoders build nested DerStream
 * objects, writing inner structures before embedding them in the outer sequence, and pass the
 * result through StringUtil.PemEncode with a label chosen by whether private fields are present.
 * ParseSubjectAltNames and FormatSubjectAltNames convert between a "type:value" string form and a
 * GeneralNameSet. All methods are static and keep no shared state.
 */
using App.Core;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
	internal partial class CertificateBuilder
	{
		/// <summary>
		/// Returns TlsConstants.ErrorCodeNone when serverName is null or empty, so an empty name
		/// skips checking entirely. Otherwise the name must match the first CN of the subject or a
		/// dns:/ip: entry of the alternative names. On failure the message is written to errors[0],
		/// so a non-null array needs at least one slot, and 275 is returned.
		/// </summary>
		public static uint ValidateServerCertificate(string serverName, Certificate2 certificate, string[] errors)
		{
			if (StringUtil.IsNullOrEmpty(serverName))
			{
				return TlsConstants.ErrorCodeNone;
			}
			// The common name is tried first, and the alternative names are consulted only when
			// the CN does not match.
			if (!CertificateBuilder.MatchesCommonName(certificate.GetSubjectIdentifier(), serverName) && !CertificateBuilder.MatchesSubjectAltName(certificate.GetSubjectAltNameString(), serverName))
			{
				if (errors != null)
				{
					errors[0] = "Server name does not match server certificate";
				}
				return 275u;
			}
			return TlsConstants.ErrorCodeNone;
		}

		/// <summary>
		/// Each comma-separated entry has the form "hash-signature", e.g. "sha256-rsa, all-ecdsa".
		/// Names in the list are lowercased, but hashAlgorithm and signatureAlgorithm are compared
		/// as given, so they must already be lowercase to match. The two flags are set
		/// independently, so hash and signature may be accepted by different entries: with ("sha1",
		/// "ecdsa") the first entry above matches neither, the second sets both through "all" and
		/// "ecdsa", and the result is true.
		/// </summary>
		private static bool CheckCertificateAlgorithms(string allowedAlgorithms, string hashAlgorithm, string signatureAlgorithm)
		{
			string[] array = StringUtil.Split(allowedAlgorithms, ",", true, true);
			bool hashAllowed = false;
			bool signatureAllowed = false;
			for (int i = 0; i < array.Length; i++)
			{
				string[] pair = StringUtil.Split(array[i], "-", true, true);
				// Entries that do not split into exactly two parts are skipped without error.
				if (pair.Length == 2)
				{
					string hashName = pair[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
					string signatureName = pair[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
					if (!hashAllowed)
					{
						// Each branch requires the listed name to be one of the known names and
						// equal to the requested one; unknown names in the list never match except
						// through "all".
						if (hashName.Equals("none") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("md5") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("sha1") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("sha224") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("sha256") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("sha384") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("sha512") && hashName.Equals(hashAlgorithm))
						{
							hashAllowed = true;
						}
						else if (hashName.Equals("all"))
						{
							// "all" accepts any hash, whatever hashAlgorithm holds.
							hashAllowed = true;
						}
					}
					if (!signatureAllowed)
					{
						if (signatureName.Equals("anonymous") && signatureName.Equals(signatureAlgorithm))
						{
							signatureAllowed = true;
						}
						else if (signatureName.Equals("rsa") && signatureName.Equals(signatureAlgorithm))
						{
							signatureAllowed = true;
						}
						else if (signatureName.Equals("dsa") && signatureName.Equals(signatureAlgorithm))
						{
							signatureAllowed = true;
						}
						else if (signatureName.Equals("ecdsa") && signatureName.Equals(signatureAlgorithm))
						{
							signatureAllowed = true;
						}
						else if (signatureName.Equals("all"))
						{
							signatureAllowed = true;
						}
					}
					// Stops early once both sides are accepted; later entries cannot undo an
					// acceptance.
					if (hashAllowed && signatureAllowed)
					{
						break;
					}
				}
			}
			return hashAllowed && signatureAllowed;
		}

		/// <summary>
		/// Only the first component starting with "cn=" is tested, so a subject with several CN
		/// components is judged by the first alone; false is returned when there is none.
		/// </summary>
		private static bool MatchesCommonName(string subject, string hostName)
		{
			ObjectList parts = CertificateBuilder.ParseDistinguishedName(subject);
			for (int i = 0; i < parts.Count; i++)
			{
				// Lowercasing makes the "cn=" prefix test case-insensitive, and the pattern passed
				// to WildcardMatch is the lowercased value after the three-character prefix.
				string text = ((string)parts[i]).ToLower(System.Globalization.CultureInfo.InvariantCulture);
				if (text.StartsWith("cn=", StringComparison.Ordinal))
				{
					return WildcardMatch.IsMatchWithCase(hostName, StringUtil.SubstringFrom(text, 3), true);
				}
			}
			return false;
		}

		/// <summary>
		/// Expects the comma-separated "type:value" form that FormatSubjectAltNames produces, e.g.
		/// "dns:host,ip:addr"; entries of other types such as email: or uri: are ignored. Null or
		/// empty input on either side gives false.
		/// </summary>
		private static bool MatchesSubjectAltName(string subjectAltNames, string hostName)
		{
			if (StringUtil.IsNullOrEmpty(subjectAltNames) || StringUtil.IsNullOrEmpty(hostName))
			{
				return false;
			}
			ObjectList parts = CertificateBuilder.ParseDistinguishedName(subjectAltNames);
			for (int i = 0; i < parts.Count; i++)
			{
				string text = ((string)parts[i]).ToLower(System.Globalization.CultureInfo.InvariantCulture);
				// The prefix (4 characters for "dns:", 3 for "ip:") is cut off before matching,
				// and the first matching entry ends the search with true.
				if (text.StartsWith("dns:", StringComparison.Ordinal) && WildcardMatch.IsMatchWithCase(hostName, StringUtil.SubstringFrom(text, 4), true))
				{
					return true;
				}
				if (text.StartsWith("ip:", StringComparison.Ordinal) && WildcardMatch.IsMatchWithCase(hostName, StringUtil.SubstringFrom(text, 3), true))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Characters that may follow a backslash literally in a distinguished name; any other
		/// character after a backslash starts a two-character hex escape in ParseDistinguishedName.
		/// </summary>
		private static bool IsSpecialDnChar(char c)
		{
			return c == ',' || c == '=' || c == '+' || c == '<' || c == '>' || c == '#' || c == ':' || c == ';' || c == '\\' || c == '"';
		}

		/// <summary>
		/// Splits a name at commas that are neither escaped nor inside double quotes, trimming each
		/// part. Quote characters are dropped and backslash escapes resolved, so CN=a\,b, O="x,y"
		/// yields "CN=a,b" and "O=x,y". Consecutive commas give an empty part, while a trailing
		/// comma adds nothing because the last part is kept only when non-empty.
		/// </summary>
		private static ObjectList ParseDistinguishedName(string name)
		{
			string text = "";
			ObjectList parts = new ObjectList();
			bool escaped = false;
			bool quoted = false;
			string hex = "";
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				// Inside quotes only backslash and the closing quote are special; an escaped
				// character, including a quote, is copied as is.
				if (quoted)
				{
					if (escaped)
					{
						text += c.ToString();
						escaped = false;
					}
					else if (c == '\\')
					{
						escaped = true;
					}
					else if (c == '"')
					{
						quoted = false;
					}
					else
					{
						text += c.ToString();
					}
				}
				else if (escaped)
				{
					// A special character after a backslash is taken literally; otherwise the
					// first character is held in hex and the second completes the pair, which
					// ParseRadix16 turns into one character.
					if (CertificateBuilder.IsSpecialDnChar(c))
					{
						text += c.ToString();
						escaped = false;
					}
					else if (hex.Length == 0)
					{
						hex += c.ToString();
					}
					else
					{
						hex += c.ToString();
						text += ((char)CertificateBuilder.ParseRadix16(hex)).ToString();
						escaped = false;
					}
				}
				else if (c == ',')
				{
					parts.Add(text.Trim());
					text = "";
				}
				else if (c == '\\')
				{
					escaped = true;
					// hex is reset at each backslash so a previous escape cannot leak into the
					// next one.
					hex = "";
				}
				else if (c == '"')
				{
					quoted = true;
				}
				else
				{
					text += c.ToString();
				}
			}
			// Text after the last comma becomes the final part; an empty name returns an empty
			// list.
			if (text.Length > 0)
			{
				parts.Add(text.Trim());
			}
			return parts;
		}

		/// <summary>
		/// Converts the collected escape characters with Convert.ToInt32 using the radix held in
		/// BrainpoolP384CurveId; Convert.ToInt32 throws when the characters are not valid digits,
		/// so a malformed escape aborts the whole parse.
		/// </summary>
		private static int ParseRadix16(string hex)
		{
			return Convert.ToInt32(hex, CertificateBuilder.BrainpoolP384CurveId);
		}

		/// <summary>
		/// True only for digit groups joined by single dots with at least one dot: "1.2.840" is
		/// true, while "12", "1..2", ".1", "1." and "" are false. num counts digits in the current
		/// group and num2 counts dots.
		/// </summary>
		public static bool IsNumericDotted(string value)
		{
			int num = 0;
			int num2 = 0;
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c >= '0' && c <= '9')
				{
					num++;
				}
				else
				{
					if (c != '.')
					{
						return false;
					}
					// A dot with no digits before it, a leading dot or two dots in a row, fails at
					// once.
					if (num == 0)
					{
						return false;
					}
					num = 0;
					num2++;
				}
			}
			// Requires at least one dot and at least one digit after the last dot.
			return num2 > 0 && num > 0;
		}

		/// <summary>
		/// Names a handful of signature-algorithm OIDs directly and hands every other OID to
		/// GetOidName, so an unknown OID comes back unchanged. The first check means
		/// "1.3.14.3.2.29" is returned as "sha1RSA" here, whereas GetOidName alone would give
		/// "OIWSEC_sha1RSASign".
		/// </summary>
		public static string GetSignatureAlgorithmName(string oid)
		{
			if (oid.Equals("1.3.14.3.2.29"))
			{
				return "sha1RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.5"))
			{
				return "RSA_SHA1RSA";
			}
			if (oid.Equals("1.2.840.10040.4.3"))
			{
				return "DATA_STRUCTURE";
			}
			if (oid.Equals("1.2.840.113549.1.1.4"))
			{
				return "RSA_MD5";
			}
			if (oid.Equals("1.2.840.10045.4.1"))
			{
				return "ECDSA_SHA1";
			}
			if (oid.Equals("1.2.840.10045.4.3.1"))
			{
				return "ECDSA_SHA224";
			}
			if (oid.Equals("1.2.840.10045.4.3.2"))
			{
				return "ECDSA_SHA256";
			}
			if (oid.Equals("1.2.840.10045.4.3.3"))
			{
				return "ECDSA_SHA384";
			}
			if (oid.Equals("1.2.840.10045.4.3.4"))
			{
				return "ECDSA_SHA512";
			}
			if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113"))
			{
				return "EdDSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.10"))
			{
				return "RSASSA_PSS";
			}
			return CertificateBuilder.GetOidName(oid);
		}

		/// <summary>
		/// Exact string lookup with no prefix or hierarchy handling, so an OID resolves only when
		/// listed verbatim; any other input, including an empty string, is returned as it came in.
		/// </summary>
		public static string GetOidName(string oid)
		{
			if (oid.Equals("1.2.840.113549"))
			{
				return "RSA";
			}
			if (oid.Equals("1.2.840.113549.1"))
			{
				return "PKCS";
			}
			if (oid.Equals("1.2.840.113549.2"))
			{
				return "RSA_HASH";
			}
			if (oid.Equals("1.2.840.113549.3"))
			{
				return "RSA_ENCRYPT";
			}
			if (oid.Equals("1.2.840.113549.1.1"))
			{
				return "PKCS_1";
			}
			if (oid.Equals("1.2.840.113549.1.2"))
			{
				return "PKCS_2";
			}
			if (oid.Equals("1.2.840.113549.1.3"))
			{
				return "PKCS_3";
			}
			if (oid.Equals("1.2.840.113549.1.4"))
			{
				return "PKCS_4";
			}
			if (oid.Equals("1.2.840.113549.1.5"))
			{
				return "PKCS_5";
			}
			if (oid.Equals("1.2.840.113549.1.6"))
			{
				return "PKCS_6";
			}
			if (oid.Equals("1.2.840.113549.1.7"))
			{
				return "PKCS_7";
			}
			if (oid.Equals("1.2.840.113549.1.8"))
			{
				return "PKCS_8";
			}
			if (oid.Equals("1.2.840.113549.1.9"))
			{
				return "PKCS_9";
			}
			if (oid.Equals("1.2.840.113549.1.10"))
			{
				return "PKCS_10";
			}
			if (oid.Equals("1.2.840.113549.1.12"))
			{
				return "PKCS_12";
			}
			if (oid.Equals("1.2.840.113549.1.1.2"))
			{
				return "RSA_MD2";
			}
			if (oid.Equals("1.2.840.113549.1.1.3"))
			{
				return "RSA_MD4";
			}
			if (oid.Equals("1.2.840.113549.1.1.4"))
			{
				return "RSA_MD5";
			}
			if (oid.Equals("1.2.840.113549.1.1.1"))
			{
				return "RSA_RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.5"))
			{
				return "RSA_SHA1RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.6"))
			{
				return "RSA_SETOAEP_RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.11"))
			{
				return "RSA_SHA256RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.12"))
			{
				return "RSA_SHA384RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.13"))
			{
				return "RSA_SHA512RSA";
			}
			if (oid.Equals("1.2.840.113549.1.1.14"))
			{
				return "RSA_SHA224RSA";
			}
			if (oid.Equals("1.2.840.113549.1.3.1"))
			{
				return "RSA_DH";
			}
			if (oid.Equals("1.2.840.113549.1.7.1"))
			{
				return "RSA_data";
			}
			if (oid.Equals("1.2.840.113549.1.7.2"))
			{
				return "RSA_signedData";
			}
			if (oid.Equals("1.2.840.113549.1.7.3"))
			{
				return "RSA_envelopedData";
			}
			if (oid.Equals("1.2.840.113549.1.7.4"))
			{
				return "RSA_signEnvData";
			}
			if (oid.Equals("1.2.840.113549.1.7.5"))
			{
				return "RSA_digestedData";
			}
			if (oid.Equals("1.2.840.113549.1.7.6"))
			{
				return "RSA_encryptedData";
			}
			if (oid.Equals("1.2.840.113549.1.9.1"))
			{
				return "RSA_emailAddr";
			}
			if (oid.Equals("1.2.840.113549.1.9.2"))
			{
				return "RSA_unstructName";
			}
			if (oid.Equals("1.2.840.113549.1.9.3"))
			{
				return "RSA_contentType";
			}
			if (oid.Equals("1.2.840.113549.1.9.4"))
			{
				return "RSA_messageDigest";
			}
			if (oid.Equals("1.2.840.113549.1.9.5"))
			{
				return "RSA_signingTime";
			}
			if (oid.Equals("1.2.840.113549.1.9.6"))
			{
				return "RSA_counterSign";
			}
			if (oid.Equals("1.2.840.113549.1.9.7"))
			{
				return "RSA_challengePwd";
			}
			if (oid.Equals("1.2.840.113549.1.9.8"))
			{
				return "RSA_unstructAddr";
			}
			if (oid.Equals("1.2.840.113549.1.9.9"))
			{
				return "RSA_extCertAttrs";
			}
			if (oid.Equals("1.2.840.113549.1.9.15"))
			{
				return "RSA_SMIMECapabilities";
			}
			if (oid.Equals("1.2.840.113549.1.9.15.1"))
			{
				return "RSA_preferSignedData";
			}
			if (oid.Equals("1.2.840.113549.3.2"))
			{
				return "RSA_RC2CBC";
			}
			if (oid.Equals("1.2.840.113549.3.4"))
			{
				return "RSA_RC4";
			}
			if (oid.Equals("1.2.840.113549.3.7"))
			{
				return "RSA_DES_EDE3_CBC";
			}
			if (oid.Equals("1.2.840.113549.3.9"))
			{
				return "RSA_RC5_CBCPad";
			}
			if (oid.Equals("1.2.840.10046"))
			{
				return "ANSI_x942";
			}
			if (oid.Equals("1.2.840.10046.2.1"))
			{
				return "ANSI_x942_DH";
			}
			if (oid.Equals("1.2.840.10040"))
			{
				return "X957";
			}
			if (oid.Equals("1.2.840.10040.4.1"))
			{
				return "X957_DSA";
			}
			if (oid.Equals("1.2.840.10040.4.3"))
			{
				return "DATA_STRUCTURE";
			}
			if (oid.Equals("2.16.840.1.101.3.4.3.2"))
			{
				return "dsa-with-sha256";
			}
			if (oid.Equals("2.5"))
			{
				return "DS";
			}
			if (oid.Equals("2.5.8"))
			{
				return "DSALG";
			}
			if (oid.Equals("2.5.8.1"))
			{
				return "DSALG_CRPT";
			}
			if (oid.Equals("2.5.8.2"))
			{
				return "DSALG_HASH";
			}
			if (oid.Equals("2.5.8.3"))
			{
				return "DSALG_SIGN";
			}
			if (oid.Equals("2.5.8.1.1"))
			{
				return "DSALG_RSA";
			}
			if (oid.Equals("1.3.14"))
			{
				return "OIW";
			}
			if (oid.Equals("1.3.14.3.2"))
			{
				return "OIWSEC";
			}
			if (oid.Equals("1.3.14.3.2.2"))
			{
				return "OIWSEC_md4RSA";
			}
			if (oid.Equals("1.3.14.3.2.3"))
			{
				return "OIWSEC_md5RSA";
			}
			if (oid.Equals("1.3.14.3.2.4"))
			{
				return "OIWSEC_md4RSA2";
			}
			if (oid.Equals("1.3.14.3.2.6"))
			{
				return "OIWSEC_desECB";
			}
			if (oid.Equals("1.3.14.3.2.7"))
			{
				return "OIWSEC_desCBC";
			}
			if (oid.Equals("1.3.14.3.2.8"))
			{
				return "OIWSEC_desOFB";
			}
			if (oid.Equals("1.3.14.3.2.9"))
			{
				return "OIWSEC_desCFB";
			}
			if (oid.Equals("1.3.14.3.2.10"))
			{
				return "OIWSEC_desMAC";
			}
			if (oid.Equals("1.3.14.3.2.11"))
			{
				return "OIWSEC_rsaSign";
			}
			if (oid.Equals("1.3.14.3.2.12"))
			{
				return "OIWSEC_dsa";
			}
			if (oid.Equals("1.3.14.3.2.13"))
			{
				return "OIWSEC_shaDSA";
			}
			if (oid.Equals("1.3.14.3.2.14"))
			{
				return "OIWSEC_mdc2RSA";
			}
			if (oid.Equals("1.3.14.3.2.15"))
			{
				return "OIWSEC_shaRSA";
			}
			if (oid.Equals("1.3.14.3.2.16"))
			{
				return "OIWSEC_dhCommMod";
			}
			if (oid.Equals("1.3.14.3.2.17"))
			{
				return "OIWSEC_desEDE";
			}
			if (oid.Equals("1.3.14.3.2.18"))
			{
				return "OIWSEC_sha";
			}
			if (oid.Equals("1.3.14.3.2.19"))
			{
				return "OIWSEC_mdc2";
			}
			if (oid.Equals("1.3.14.3.2.20"))
			{
				return "OIWSEC_dsaComm";
			}
			if (oid.Equals("1.3.14.3.2.21"))
			{
				return "OIWSEC_dsaCommSHA";
			}
			if (oid.Equals("1.3.14.3.2.22"))
			{
				return "OIWSEC_rsaXchg";
			}
			if (oid.Equals("1.3.14.3.2.23"))
			{
				return "OIWSEC_keyHashSeal";
			}
			if (oid.Equals("1.3.14.3.2.24"))
			{
				return "OIWSEC_md2RSASign";
			}
			if (oid.Equals("1.3.14.3.2.25"))
			{
				return "OIWSEC_md5RSASign";
			}
			if (oid.Equals("1.3.14.3.2.26"))
			{
				return "OIWSEC_sha1";
			}
			if (oid.Equals("1.3.14.3.2.27"))
			{
				return "OIWSEC_dsaSHA1";
			}
			if (oid.Equals("1.3.14.3.2.28"))
			{
				return "OIWSEC_dsaCommSHA1";
			}
			if (oid.Equals("1.3.14.3.2.29"))
			{
				return "OIWSEC_sha1RSASign";
			}
			if (oid.Equals("1.3.14.7.2"))
			{
				return "OIWDIR";
			}
			if (oid.Equals("1.3.14.7.2.1"))
			{
				return "OIWDIR_CRPT";
			}
			if (oid.Equals("1.3.14.7.2.2"))
			{
				return "OIWDIR_HASH";
			}
			if (oid.Equals("1.3.14.7.2.3"))
			{
				return "OIWDIR_SIGN";
			}
			if (oid.Equals("1.3.14.7.2.2.1"))
			{
				return "OIWDIR_md2";
			}
			if (oid.Equals("1.3.14.7.2.3.1"))
			{
				return "OIWDIR_md2RSA";
			}
			if (oid.Equals("2.16.840.1.101.2.1"))
			{
				return "INFOSEC";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.1"))
			{
				return "INFOSEC_sdnsSignature";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.2"))
			{
				return "INFOSEC_mosaicSignature";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.3"))
			{
				return "INFOSEC_sdnsConfidentiality";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.4"))
			{
				return "INFOSEC_mosaicConfidentiality";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.5"))
			{
				return "INFOSEC_sdnsIntegrity";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.6"))
			{
				return "INFOSEC_mosaicIntegrity";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.7"))
			{
				return "INFOSEC_sdnsTokenProtection";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.8"))
			{
				return "INFOSEC_mosaicTokenProtection";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.9"))
			{
				return "INFOSEC_sdnsKeyManagement";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.10"))
			{
				return "INFOSEC_mosaicKeyManagement";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.11"))
			{
				return "INFOSEC_sdnsKMandSig";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.12"))
			{
				return "INFOSEC_mosaicKMandSig";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.13"))
			{
				return "INFOSEC_SuiteASignature";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.14"))
			{
				return "INFOSEC_SuiteAConfidentiality";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.15"))
			{
				return "INFOSEC_SuiteAIntegrity";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.16"))
			{
				return "INFOSEC_SuiteATokenProtection";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.17"))
			{
				return "INFOSEC_SuiteAKeyManagement";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.18"))
			{
				return "INFOSEC_SuiteAKMandSig";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.19"))
			{
				return "INFOSEC_mosaicUpdatedSig";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.20"))
			{
				return "INFOSEC_mosaicKMandUpdSig";
			}
			if (oid.Equals("2.16.840.1.101.2.1.1.21"))
			{
				return "INFOSEC_mosaicUpdatedInteg";
			}
			return oid;
		}

		/// <summary>
		/// Encodes the key with RsaToDer in PEM mode and converts the resulting PEM bytes to ASCII
		/// text.
		/// </summary>
		public static string RsaToPem(RSAParameters parameters)
		{
			return StringUtil.ToAsciiString(CertificateBuilder.RsaToDer(parameters, true));
		}

		/// <summary>
		/// Writes one SEQUENCE of integers in the order modulus, exponent, D, P, Q, DP, DQ,
		/// InverseQ, skipping any null or empty field. A key counts as private when D is present or
		/// both P and Q are; then a leading version 0 is written and the PEM label is "RSA PRIVATE
		/// KEY", otherwise "RSA PUBLIC KEY". With pem false the raw DER bytes are returned.
		/// </summary>
		public static byte[] RsaToDer(RSAParameters parameters, bool pem)
		{
			DerStream stream = new DerStream();
			stream.SetSequenceTag();
			// RsaToSubjectPublicKeyPem repeats this same test, so the outer wrapper and the inner
			// structure agree on private or public.
			bool isPrivate = (parameters.D != null && parameters.D.Length != 0) || (parameters.P != null && parameters.P.Length != 0 && parameters.Q != null && parameters.Q.Length != 0);
			if (isPrivate)
			{
				stream.WriteInteger(0);
			}
			if (parameters.Modulus != null && parameters.Modulus.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.Modulus);
			}
			if (parameters.Exponent != null && parameters.Exponent.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.Exponent);
			}
			if (parameters.D != null && parameters.D.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.D);
			}
			if (parameters.P != null && parameters.P.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.P);
			}
			if (parameters.Q != null && parameters.Q.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.Q);
			}
			if (parameters.DP != null && parameters.DP.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.DP);
			}
			if (parameters.DQ != null && parameters.DQ.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.DQ);
			}
			if (parameters.InverseQ != null && parameters.InverseQ.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.InverseQ);
			}
			if (pem)
			{
				return StringUtil.PemEncode(stream.GetEncodedBytes(), "RSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
			}
			return stream.GetEncodedBytes();
		}

		public static string DsaToPem(DSAParameters parameters)
		{
			return StringUtil.ToAsciiString(CertificateBuilder.DsaToDer(parameters, true));
		}

		/// <summary>
		/// Same scheme as RsaToDer for DSA: P, Q, G, Y and X are each written only when present,
		/// with a version 0 and a "DSA PRIVATE KEY" label when X is present.
		/// </summary>
		public static byte[] DsaToDer(DSAParameters parameters, bool pem)
		{
			DerStream stream = new DerStream();
			stream.SetSequenceTag();
			bool isPrivate = parameters.X != null && parameters.X.Length != 0;
			if (isPrivate)
			{
				stream.WriteInteger(0);
			}
			if (parameters.P != null && parameters.P.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.P);
			}
			if (parameters.Q != null && parameters.Q.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.Q);
			}
			if (parameters.G != null && parameters.G.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.G);
			}
			if (parameters.Y != null && parameters.Y.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.Y);
			}
			if (parameters.X != null && parameters.X.Length != 0)
			{
				stream.WriteIntegerBytes(parameters.X);
			}
			if (pem)
			{
				return StringUtil.PemEncode(stream.GetEncodedBytes(), "DSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
			}
			return stream.GetEncodedBytes();
		}

		/// <summary>
		/// Wraps the RsaToDer structure in an outer SEQUENCE holding an AlgorithmIdentifier with
		/// the rsaEncryption OID and a NULL parameter. Private keys get a version 0 and carry the
		/// inner DER under tag 4 (OCTET STRING) with the label "PRIVATE KEY"; public keys carry it
		/// under tag 3 (BIT STRING) with "PUBLIC KEY".
		/// </summary>
		public static string RsaToSubjectPublicKeyPem(RSAParameters parameters)
		{
			DerStream stream = new DerStream();
			stream.SetSequenceTag();
			bool isPrivate = (parameters.D != null && parameters.D.Length != 0) || (parameters.P != null && parameters.P.Length != 0 && parameters.Q != null && parameters.Q.Length != 0);
			// The inner encoding is requested with pem false so it is raw DER, ready to embed in
			// the outer sequence.
			byte[] data = CertificateBuilder.RsaToDer(parameters, false);
			if (isPrivate)
			{
				stream.WriteInteger(0);
			}
			DerStream algorithm = new DerStream();
			algorithm.SetSequenceTag();
			algorithm.WriteOid("1.2.840.113549.1.1.1");
			algorithm.WriteNull();
			stream.WriteSubEncoding(algorithm);
			if (isPrivate)
			{
				stream.WriteTaggedBytes(data, 4);
			}
			else
			{
				stream.WriteUnsignedIntegerBytes(data, 3);
			}
			return StringUtil.ToAsciiString(StringUtil.PemEncode(stream.GetEncodedBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}

		/// <summary>
		/// Like RsaToSubjectPublicKeyPem, but the AlgorithmIdentifier carries the DSA OID plus a
		/// parameter SEQUENCE of P, Q and G, and the key body is a single INTEGER: X under tag 4
		/// for a private key, Y under tag 3 for a public one.
		/// </summary>
		public static string DsaToSubjectPublicKeyPem(DSAParameters parameters)
		{
			DerStream stream = new DerStream();
			stream.SetSequenceTag();
			bool isPrivate = parameters.X != null && parameters.X.Length != 0;
			if (isPrivate)
			{
				stream.WriteInteger(0);
			}
			DerStream algorithm = new DerStream();
			algorithm.SetSequenceTag();
			algorithm.WriteOid("1.2.840.10040.4.1");
			DerStream domain = new DerStream();
			domain.SetSequenceTag();
			// P, Q and G are written without the presence checks used in DsaToDer, so callers must
			// supply all three.
			domain.WriteIntegerBytes(parameters.P);
			domain.WriteIntegerBytes(parameters.Q);
			domain.WriteIntegerBytes(parameters.G);
			algorithm.WriteSubEncoding(domain);
			stream.WriteSubEncoding(algorithm);
			if (isPrivate)
			{
				DerStream privateKey = new DerStream();
				privateKey.WriteIntegerBytes(parameters.X);
				stream.WriteTaggedBytes(privateKey.GetEncodedBytes(), 4);
			}
			else
			{
				DerStream publicKey = new DerStream();
				publicKey.WriteIntegerBytes(parameters.Y);
				stream.WriteUnsignedIntegerBytes(publicKey.GetEncodedBytes(), 3);
			}
			return StringUtil.ToAsciiString(StringUtil.PemEncode(stream.GetEncodedBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}

		/// <summary>
		/// Handles only prime and binary curves and returns an empty string for any other curve;
		/// Edwards and Montgomery keys go through EcKeyDataToPem. publicOnly forces the public form
		/// even when a private key is held.
		/// </summary>
		public static string EcKeyToPem(EccCurveParams key, bool publicOnly)
		{
			if (!key.IsPrimeCurve() && !key.IsBinaryCurve())
			{
				return "";
			}
			bool isPrivate = !publicOnly && key.HasPrivateKey();
			DerStream stream = new DerStream();
			int fieldLength = key.GetFieldLength();
			stream.BeginSequence();
			if (isPrivate)
			{
				stream.WriteInteger(0);
			}
			// The AlgorithmIdentifier holds the generic EC public key OID followed by the named
			// curve OID, with no explicit curve parameters.
			stream.BeginSequence();
			stream.WriteOid("1.2.840.10045.2.1");
			stream.WriteOid(key.GetCurveOid());
			stream.EndSequence();
			if (isPrivate)
			{
				// Private form: version 1, the private scalar under tag 4 and, when known, the
				// public point under explicit tag 161, all inside the wrapper opened here; each
				// Begin call is closed by its End call in reverse order.
				stream.BeginExplicit(4);
				stream.BeginSequence();
				stream.WriteInteger(1);
				stream.WriteBytesCore(key.PrivateKeyBytes, 4);
				if (key.HasPublicKey())
				{
					ByteBuffer point = new ByteBuffer();
					// Uncompressed point form: prefix byte 4, then X and Y each padded to the
					// field length so both coordinates keep the same fixed width even when a value
					// has leading zeros.
					point.AppendByte(4);
					point.Append(EccCurveParams.PadCoordinate(key.PublicX, fieldLength));
					point.Append(EccCurveParams.PadCoordinate(key.PublicY, fieldLength));
					stream.BeginExplicit(161);
					stream.WriteUnsignedIntegerBytes(point.ToArray(), 3);
					stream.EndExplicit();
				}
				stream.EndSequence();
				stream.EndExplicit();
			}
			else
			{
				// The public-only form writes the same uncompressed point directly under tag 3
				// after the algorithm identifier.
				ByteBuffer point2 = new ByteBuffer();
				point2.AppendByte(4);
				point2.Append(EccCurveParams.PadCoordinate(key.PublicX, fieldLength));
				point2.Append(EccCurveParams.PadCoordinate(key.PublicY, fieldLength));
				stream.WriteUnsignedIntegerBytes(point2.ToArray(), 3);
			}
			stream.EndSequence();
			return StringUtil.ToAsciiString(StringUtil.PemEncode(stream.GetEncodedBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}

		/// <summary>
		/// Handles only Edwards and Montgomery curves, whose keys are raw byte strings, and returns
		/// an empty string otherwise. The AlgorithmIdentifier holds just the curve OID. A private
		/// key is written with version 1 when a public key is also present, which is then appended
		/// under tag 129, and version 0 otherwise; a public-only key goes under tag 3.
		/// </summary>
		public static string EcKeyDataToPem(EccCurveParams key, bool publicOnly)
		{
			if (!key.IsEdwardsCurve() && !key.IsMontgomeryCurve())
			{
				return "";
			}
			// publicOnly or an empty RawPrivateKey selects the public form, which then relies on
			// RawPublicKey.
			bool isPrivate = !publicOnly && key.RawPrivateKey != null && key.RawPrivateKey.Length != 0;
			bool hasPublic = key.RawPublicKey != null && key.RawPublicKey.Length != 0;
			DerStream stream = new DerStream();
			stream.BeginSequence();
			if (isPrivate)
			{
				stream.WriteInteger(hasPublic ? 1 : 0);
			}
			stream.BeginSequence();
			stream.WriteOid(key.GetCurveOid());
			stream.EndSequence();
			if (isPrivate)
			{
				stream.BeginExplicit(4);
				stream.WriteBytesCore(key.RawPrivateKey, 4);
				stream.EndExplicit();
				if (hasPublic)
				{
					stream.WriteBytesCore(key.RawPublicKey, 129);
				}
			}
			else
			{
				stream.WriteUnsignedIntegerBytes(key.RawPublicKey, 3);
			}
			stream.EndSequence();
			return StringUtil.ToAsciiString(StringUtil.PemEncode(stream.GetEncodedBytes(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
		}

		/// <summary>
		/// Parses text such as "DNS:host,email:a" into general names. Each token needs a colon
		/// after at least one character, else PdfException; the type before it is lowercased and
		/// matched by prefix, so "emailAddress" counts as email. The value after the first colon is
		/// kept verbatim, so "uri:a:b" keeps "a:b".
		/// </summary>
		public static GeneralNameSet ParseSubjectAltNames(string subjectAltNames)
		{
			GeneralNameSet names = new GeneralNameSet();
			string[] array = StringUtil.Tokenize(subjectAltNames, ",");
			foreach (string text in array)
			{
				int num = text.IndexOf(':');
				if (num <= 0 || num >= text.Length)
				{
					throw new PdfException("Bad format in SubjectAltNames");
				}
				string text2 = StringUtil.SubstringRange(text, 0, num).ToLower(System.Globalization.CultureInfo.InvariantCulture);
				string text3 = StringUtil.SubstringFrom(text, num + 1);
				int tag = 0;
				Asn1Element2 element = new GeneralName2 { Value = text3 };
				if (text2.StartsWith("email", StringComparison.Ordinal))
				{
					tag = 1;
				}
				else if (text2.StartsWith("uri", StringComparison.Ordinal))
				{
					tag = 6;
				}
				else if (text2.StartsWith("dns", StringComparison.Ordinal))
				{
					tag = 2;
				}
				else if (text2.StartsWith("rid", StringComparison.Ordinal))
				{
					tag = 8;
				}
				else if (text2.StartsWith("ip", StringComparison.Ordinal))
				{
					tag = 7;
				}
				else
				{
					// Unknown types, including dirname which FormatSubjectAltNames can emit, abort
					// the whole parse.
					throw new PdfException(text2 + " not supported.");
				}
				// Bit 128 marks the tag as context-specific; a dns entry, for example, gets 2 |
				// 128 = 130.
				element.SetTag(tag | 128);
				names.AddChild(element);
			}
			return names;
		}

		/// <summary>
		/// Reverses ParseSubjectAltNames by decoding DER general names into a comma-separated
		/// "type:value" string. Names without a value are skipped, tag 0 yields the bare value, and
		/// any unlisted tag throws PdfException. For dns, email, uri, ip and rid entries the output
		/// can be fed back to ParseSubjectAltNames.
		/// </summary>
		public static string FormatSubjectAltNames(byte[] data)
		{
			GeneralNameSet names = new GeneralNameSet();
			names.DecodeComplete(data);
			string text = "";
			for (int i = 0; i < names.ChildCount(); i++)
			{
				GeneralName2 name = (GeneralName2)names.GetChild(i);
				if (name.Value != null)
				{
					// The separator goes before every entry but the first, so the result has no
					// leading or trailing comma.
					if (text.Length > 0)
					{
						text += ",";
					}
					switch (name.Tag2)
					{
					case 1:
						text += "email:";
						break;
					case 2:
						text += "dns:";
						break;
					case 4:
						text += "dirname:";
						break;
					case 6:
						text += "uri:";
						break;
					case 7:
						text += "ip:";
						break;
					case 8:
						text += "rid:";
						break;
					case 0:
						break;
					default:
						throw new PdfException("SubjectAltName type is not supported.");
					}
					text += name.Value;
				}
			}
			return text;
		}

		public static PrivateKeyAttribute CreateSubjectAltNameExtension(string subjectAltNames)
		{
			GeneralNameSet names = CertificateBuilder.ParseSubjectAltNames(subjectAltNames);
			return new PrivateKeyAttribute
			{
				AttributeType = 
				{
					ObjectId = "2.5.29.17"
				},
				AttributeValue = 
				{
					Content = names.GetEncodedBytes()
				}
			};
		}

		/// <summary>
		/// Reads the bytes as a positive number and rounds its bit length up to a multiple of 8, so
		/// a leading zero sign byte does not count. A modulus whose top bit is clear, bit length
		/// 2047, gives (2047 + 7) / 8 * 8 = 2048.
		/// </summary>
		public static int GetPaddedKeyBits(byte[] data)
		{
			BigNumber number = new BigNumber(1, data);
			int num = number.BitLength();
			return (num + 7) / 8 * 8;
		}

		/// <summary>
		/// Chooses the size source by the type of the key parser: the RSA modulus, the P value
		/// decoded from the algorithm parameters for raw-integer keys, or the curve key size for
		/// bit-string keys. Any other parser type gives 0.
		/// </summary>
		public static int GetPublicKeySize(SubjectPublicKeyInfo keyInfo)
		{
			Asn1Element2 key = keyInfo.keyParser;
			if (key is RsaPublicKeyInfo)
			{
				return CertificateBuilder.GetPaddedKeyBits((key as RsaPublicKeyInfo).modulus.Content);
			}
			if (key is Asn1RawInteger)
			{
				DerReaderHelper reader = new DerReaderHelper();
				reader.Decode(keyInfo.algorithmIdentifier.Parameters.GetEncodedBytes());
				return CertificateBuilder.GetPaddedKeyBits(reader.P.Content);
			}
			if (key is Asn1BitString)
			{
				string text;
				// When the parameters are not encoded the algorithm OID itself serves as the curve
				// identifier; otherwise the parameters must be an OID naming the curve.
				if (!keyInfo.algorithmIdentifier.Parameters.IsEncoded)
				{
					text = (keyInfo.algorithmIdentifier.Algorithm as Asn1ObjectIdentifier).ObjectId;
				}
				else
				{
					text = (keyInfo.algorithmIdentifier.Parameters as Asn1ObjectIdentifier).ObjectId;
				}
				return EccCurveParams.GetKeySize(EccCurveParams.FromOid(text));
			}
			return 0;
		}

		/// <summary>
		/// rsaEncryption and RSASSA-PSS keys are both reported as "RSA_RSA" and both EdDSA OIDs as
		/// "EdDSA"; unknown OIDs give an empty string rather than the OID.
		/// </summary>
		public static string GetKeyAlgorithmName(SubjectPublicKeyInfo keyInfo)
		{
			string oid = keyInfo.algorithmIdentifier.Algorithm.ObjectId;
			if (oid.Equals("1.2.840.113549.1.1.1") || oid.Equals("1.2.840.113549.1.1.10"))
			{
				return "RSA_RSA";
			}
			if (oid.Equals("1.2.840.10040.4.1"))
			{
				return "X957_DSA";
			}
			if (oid.Equals("1.2.840.10045.2.1"))
			{
				return "IdEcPublicKey";
			}
			if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113"))
			{
				return "EdDSA";
			}
			return "";
		}

		/// <summary>
		/// When the FIPS provider is active the instance is requested explicitly from the named
		/// FIPS provider, otherwise the default lookup is used. Any failure is rethrown as
		/// CryptographicException carrying only the message, so the original exception type and
		/// stack are not kept.
		/// </summary>
		public static AsymmetricKeyFactory GetHashAlgorithmInstance(string algorithm)
		{
			try
			{
				if (CryptoProviderBase.IsFipsProviderActive())
				{
					return AsymmetricKeyFactory.GetInstance(algorithm, "BCFIPS");
				}
				return AsymmetricKeyFactory.GetInstance(algorithm);
			}
			catch (Exception ex)
			{
				throw new CryptographicException(ex.Message);
			}
		}
	}
}
