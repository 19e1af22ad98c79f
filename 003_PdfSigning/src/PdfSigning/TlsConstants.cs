/*
 * Holds the numeric codes for the TLS protocol and the label byte arrays used when deriving keys,
 * plus static helpers that convert between textual names and numeric IDs for signature schemes and
 * key-exchange groups. Name-to-ID lookups compare names case-insensitively and throw PdfException
 * for anything they don't know. The reverse lookups fall back to a text form of the ID. TlsContext
 * uses the label arrays when it builds PRF seeds and CertificateVerify input.
 */
namespace PdfSigning
{
	/// <summary>
	/// A static holder only: the constants are compiled into their callers, while the static label
	/// arrays below are built once, when the type is first used.
	/// </summary>
	internal class TlsConstants
	{
		public const int Mask0x0C = 12;
		public const int Mask0x30 = 48;
		public const int Mask0xC0 = 192;
		public const int Mask0x300 = 768;
		public const int Mask0xC00 = 3072;
		public const int Mask0x3000 = 12288;
		public const int Mask0xFC0 = 4032;
		public const int Mask0xC00Alt = 3072;
		public const string InternalName = "Internal";
		public const string InternalThisInstanceName = "InternalThisInstance";
		public const int ChangeCipherSpecNone = 0;
		public const int StateOne = 1;
		public const int StateTwo = 2;
		public const int StateThree = 3;
		public const int StateFour = 4;
		public const int StateFive = 5;
		/// <summary>
		/// The versions are the protocol's 16-bit version numbers held as ints. TlsContext.IsSsl30
		/// compares against 768 and TlsContext.IsTls13Version against 772, so those checks go by
		/// these values and not by these constant names.
		/// </summary>
		public const int LegacyTls10Version = 768;
		public const int Tls11Version = 769;
		public const int Tls12Version = 770;
		public const int Tls13Version = 771;
		public const int Tls13DraftVersion = 772;
		/// <summary>
		/// TlsContext.IsTls11OrLater matches this value after masking with 65535, because a short
		/// holding it reads as negative.
		/// </summary>
		public const int DtlsVersionMask = 65277;
		public const int LegacyTls10VersionAlt = 769;
		public const int FlagNone = 0;
		public const int FlagOne = 1;
		public const int FlagTwo = 2;
		public const int FlagMask48 = 48;
		public const int FlagFive = 5;
		public const int FlagFour = 4;
		public const int Flag32 = 32;
		public const int Flag48 = 48;
		public const int Flag512 = 512;
		public const int ZeroValue = 0;
		public const int ZeroValueAlt = 0;
		public const int OneValue = 1;
		public const int TwoValue = 2;
		/// <summary>
		/// These four values form the range accepted by IsRecordContentType, which checks 20 to 23
		/// inclusive. The heartbeat type, 24, falls outside it.
		/// </summary>
		public const byte ContentTypeChangeCipherSpec = 20;
		public const byte ContentTypeAlert = 21;
		public const byte ContentTypeHandshake = 22;
		public const byte ContentTypeApplicationData = 23;
		public const byte AlertLevelWarning = 0;
		public const byte AlertLevelFatal = 1;
		public const byte AlertLevelTwo = 2;
		public const byte AlertLevelFour = 4;
		public const byte AlertLevelThree = 3;
		public const byte AlertLevelFive = 5;
		public const byte AlertLevelEight = 8;
		public const byte ContentTypeHeartbeat = 24;
		public const int MaxFragmentOverhead = 254;
		public const int HandshakeHelloRequest = 1;
		public const int HandshakeClientHello = 2;
		public const int HandshakeServerHello = 3;
		public const int HandshakeNewSessionTicket = 4;
		public const int HandshakeEndOfEarlyData = 5;
		public const int HandshakeEncryptedExtensions = 6;
		public const int HandshakeCertificate = 7;
		public const int HandshakeServerKeyExchange = 8;
		public const int HandshakeCertificateRequest = 9;
		public const int HandshakeServerHelloDone = 10;
		public const int HandshakeCertificateVerify = 11;
		public const int HandshakeClientKeyExchange = 12;
		public const int HandshakeFinished = 13;
		public const int HandshakeCertificateUrl = 14;
		public const int HandshakeCertificateStatus = 15;
		public const int HandshakeSupplementalData = 16;
		public const int HandshakeKeyUpdate = 17;
		public const int HandshakeMessageHash = 18;
		public const int HandshakeNextProtocol = 19;
		public const int HandshakeMessageHashAlt = 20;
		public const int HandshakeMessageHashTwo = 21;
		public const int HandshakeMessageHashThree = 22;
		public const int HandshakeMessageHashFour = 23;
		public const int HandshakeMessageHashFive = 24;
		public const int HandshakeMessageHashSix = 25;
		public const int HandshakeMessageHashSeven = 29;
		public const int HandshakeMessageHashEight = 30;
		public const int RenegotiationInfoExtension = 65281;
		public const int RenegotiationInfoExtensionAlt = 65282;
		public const byte AlertTypeUnusedEleven = 11;
		public const byte AlertTypeUnusedTwelve = 12;
		public const byte AlertTypeUnusedThirteen = 13;
		public const byte AlertTypeUnusedFourteen = 14;
		public const byte AlertTypeUnusedFifteen = 15;
		public const byte AlertTypeUnusedSixteen = 16;
		public const byte AlertTypeUnusedTwenty = 20;
		public const int CompressionNoneOne = 1;
		public const int CompressionDeflateTwo = 2;
		public const int CompressionNone = 0;
		public const int ExtensionSupportedGroups = 10;
		public const int ExtensionSignatureAlgorithms = 20;
		public const int ExtensionAlpnTwentyOne = 21;
		public const int ExtensionTwentyTwo = 22;
		public const int ExtensionThirty = 30;
		public const int ErrorCodeForty = 40;
		public const int ErrorCodeFortyOne = 41;
		public const int ErrorCodeFortyTwo = 42;
		public const int ErrorCodeFortyThree = 43;
		public const int ErrorCodeFortyFour = 44;
		public const int ErrorCodeFortyFive = 45;
		public const int ErrorCodeFortySix = 46;
		public const int ErrorCodeFortySeven = 47;
		public const int ErrorCodeFortyEight = 48;
		public const int ErrorCodeFortyNine = 49;
		public const int ErrorCodeFifty = 50;
		public const int ErrorCodeFiftyOne = 51;
		public const int ErrorCodeSixty = 60;
		public const int ErrorCodeSeventy = 70;
		public const int ErrorCodeSeventyOne = 71;
		public const int ErrorCodeEighty = 80;
		public const int ErrorCodeEightySix = 86;
		public const int ErrorCodeNinety = 90;
		public const int ErrorCodeOneHundred = 100;
		public const int ErrorCodeOneHundredNine = 109;
		public const int ErrorCodeOneHundredTen = 110;
		public const int ErrorCodeOneHundredEleven = 111;
		public const int ErrorCodeOneHundredTwelve = 112;
		public const int ErrorCodeOneHundredThirteen = 113;
		public const int ErrorCodeOneHundredFourteen = 114;
		public const int ErrorCodeOneHundredFifteen = 115;
		public const int ErrorCodeOneHundredSixteen = 116;
		public const int ErrorCodeOneHundredTwenty = 120;
		public const int KeyUpdateNotRequested = 1;
		public const int KeyUpdateRequested = 2;
		public const int KeyUpdateThree = 3;
		public const int KeyUpdateFour = 4;
		public const int KeyUpdateFive = 5;
		public const int KeyUpdateSix = 6;
		public const int PskKeyExchangeModeTwenty = 20;
		public const int PskKeyExchangeMode64 = 64;
		public const int EcPointFormatUncompressed = 0;
		public const int EcPointFormatCompressed = 1;
		public const int NamedCurveTen = 10;
		public const int NamedCurveEleven = 11;
		public const int NamedCurveThirteen = 13;
		public const int NamedCurveFourteen = 14;
		public const int NamedCurveFifteen = 15;
		public const int NamedCurveSixteen = 16;
		public const int NamedCurveNineteen = 19;
		public const int NamedCurveTwenty = 20;
		public const int NamedCurveTwentyThree = 23;
		public const int NamedCurveThirtyFive = 35;
		public const int SignatureAlgorithmFortyOne = 41;
		public const int SignatureAlgorithmFortyTwo = 42;
		public const int SignatureAlgorithmFortyThree = 43;
		public const int SignatureAlgorithmFortyFour = 44;
		public const int SignatureAlgorithmFortyFive = 45;
		public const int SignatureAlgorithmFortySeven = 47;
		public const int SignatureAlgorithmFortyEight = 48;
		public const int SignatureAlgorithmFortyNine = 49;
		public const int SignatureAlgorithmFifty = 50;
		public const int SignatureAlgorithmFiftyOne = 51;
		public const int ExtensionTypeSignatureDefault = 65281;
		public const int SignatureAlgorithmFiftySeven = 57;
		public const int EcCurveTwentyThree = 23;
		public const int EcCurveTwentyFour = 24;
		public const int EcCurveTwentyFive = 25;
		public const int EcCurveTwentyNine = 29;
		public const int EcCurveThirty = 30;
		/// <summary>
		/// The EC group names below pair with IDs 23, 24, 25, 29 and 30 in GetGroupId and
		/// GetGroupName. They are matched case-insensitively, so "ECDHE_X25519" also resolves to
		/// 29.
		/// </summary>
		public const string NamedGroupSecp256r1 = "ecdhe_secp256r1";
		public const string NamedGroupSecp384r1 = "ecdhe_secp384r1";
		public const string NamedGroupSecp521r1 = "ecdhe_secp521r1";
		public const string NamedGroupX25519 = "ecdhe_x25519";
		public const string NamedGroupX448 = "ecdhe_x448";
		/// <summary>
		/// The finite-field group IDs 256 to 260 pair with the GroupName strings below.
		/// GetGroupBitLength returns 2048 to 8192 for them.
		/// </summary>
		public const int NamedGroupFfdhe2048 = 256;
		public const int NamedGroupFfdhe3072 = 257;
		public const int NamedGroupFfdhe4096 = 258;
		public const int NamedGroupFfdhe6144 = 259;
		public const int NamedGroupFfdhe8192 = 260;
		public const string GroupNameFfdhe2048 = "ffdhe_2048";
		public const string GroupNameFfdhe3072 = "ffdhe_3072";
		public const string GroupNameFfdhe4096 = "ffdhe_4096";
		public const string GroupNameFfdhe6144 = "ffdhe_6144";
		public const string GroupNameFfdhe8192 = "ffdhe_8192";
		public const int SignatureNone = 0;
		public const int SignatureAnonymous = 1;
		/// <summary>
		/// Each scheme ID here pairs with the name constant that follows it, and
		/// GetSignatureSchemeId and GetSignatureSchemeName translate between the two. The PssPss
		/// IDs 2057 to 2059 and the SHA1 IDs 513 and 515 have no name constant, so only
		/// GetSignatureHashName recognises them.
		/// </summary>
		public const int SignatureSchemeRsaPkcs1Sha256 = 1025;
		public const int SignatureSchemeRsaPkcs1Sha384 = 1281;
		public const int SignatureSchemeRsaPkcs1Sha512 = 1537;
		public const string SignatureNameRsaPkcs1Sha256 = "rsa_pkcs1_sha256";
		public const string SignatureNameRsaPkcs1Sha384 = "rsa_pkcs1_sha384";
		public const string SignatureNameRsaPkcs1Sha512 = "rsa_pkcs1_sha512";
		public const int SignatureSchemeEcdsaSecp256r1Sha256 = 1027;
		public const int SignatureSchemeEcdsaSecp384r1Sha384 = 1283;
		public const int SignatureSchemeEcdsaSecp521r1Sha512 = 1539;
		public const string SignatureNameEcdsaSecp256r1Sha256 = "ecdsa_secp256r1_sha256";
		public const string SignatureNameEcdsaSecp384r1Sha384 = "ecdsa_secp384r1_sha384";
		public const string SignatureNameEcdsaSecp521r1Sha512 = "ecdsa_secp521r1_sha512";
		public const int SignatureSchemeRsaPssSha256 = 2052;
		public const int SignatureSchemeRsaPssSha384 = 2053;
		public const int SignatureSchemeRsaPssSha512 = 2054;
		public const int SignatureSchemeRsaPssPssSha256 = 2057;
		public const int SignatureSchemeRsaPssPssSha384 = 2058;
		public const int SignatureSchemeRsaPssPssSha512 = 2059;
		public const string SignatureNameRsaPssSha256 = "rsa_pss_sha256";
		public const string SignatureNameRsaPssSha384 = "rsa_pss_sha384";
		public const string SignatureNameRsaPssSha512 = "rsa_pss_sha512";
		public const int SignatureSchemeEd25519 = 2055;
		public const int SignatureSchemeEd448 = 2056;
		public const string SignatureNameEd25519 = "ed25519";
		public const string SignatureNameEd448 = "ed448";
		public const int SignatureSchemeSha1Dsa = 513;
		public const int SignatureSchemeSha1Ecdsa = 515;
		public const int SignatureFormatZero = 0;
		public const int SignatureFormatOne = 1;
		public const int SignatureFormatDefault = 0;
		/// <summary>
		/// When one input is empty, the other array itself is returned rather than a copy, so the
		/// caller may get back an array it already holds. For example, first of length 3 and second
		/// of length 0 returns first. Only when both are non-empty is a new array allocated, with
		/// second starting at index first.Length. A null argument throws NullReferenceException
		/// when its Length is read, unless the other argument's check returns first.
		/// </summary>
		internal static byte[] ConcatBytes(byte[] first, byte[] second)
		{
			if (second.Length == 0)
			{
				return first;
			}
			if (first.Length == 0)
			{
				return second;
			}
			byte[] result = new byte[first.Length + second.Length];
			System.Array.Copy(first, 0, result, 0, first.Length);
			System.Array.Copy(second, 0, result, first.Length, second.Length);
			return result;
		}
		/// <summary>
		/// Always allocates, even when every part is empty. With lengths 2, 3 and 4 the result has
		/// 9 bytes, second starts at offset 2 and third at offset 5.
		/// </summary>
		internal static byte[] ConcatBytesThree(byte[] first, byte[] second, byte[] third)
		{
			byte[] result = new byte[first.Length + second.Length + third.Length];
			System.Array.Copy(first, 0, result, 0, first.Length);
			System.Array.Copy(second, 0, result, first.Length, second.Length);
			System.Array.Copy(third, 0, result, first.Length + second.Length, third.Length);
			return result;
		}
		/// <summary>
		/// Maps an alert description code to a display name for messages. Any code without a case
		/// falls through to the fallback string instead of throwing. For example, 86, which has an
		/// ErrorCode constant above, has no case here.
		/// </summary>
		internal static string GetAlertName(int alert)
		{
			switch (alert)
			{
				case 0:
					return "CLOSE_NOTIFY";
				case 10:
					return "UNEXPECTED_MESSAGE";
				case 20:
					return "BAD_RECORD_MAC";
				case 21:
					return "DECRYPTION_FAILED";
				case 22:
					return "RECORD_OVERFLOW";
				case 30:
					return "DECOMPRESSION_FAILURE";
				case 40:
					return "HANDSHAKE_FAILURE";
				case 41:
					return "NO_CERTIFICATE_RESERVED";
				case 42:
					return "BAD_CERTIFICATE";
				case 43:
					return "UNSUPPORTED_CERTIFICATE";
				case 44:
					return "CERTIFICATE_REVOKED";
				case 45:
					return "CERTIFICATE_EXPIRED";
				case 46:
					return "CERTIFICATE_UNKNOWN";
				case 47:
					return "ILLEGAL_PARAMETER";
				case 48:
					return "UNKNOWN_CA";
				case 49:
					return "ACCESS_DENIED";
				case 50:
					return "DECODE_ERROR";
				case 51:
					return "DECRYPT_ERROR";
				case 60:
					return "EXPORT_RESTRICTION_RESERVED";
				case 70:
					return "PROTOCOL_VERSION";
				case 71:
					return "INSUFFICIENT_SECURITY";
				case 80:
					return "INTERNAL_ERROR";
				case 90:
					return "USER_CANCELED";
				case 100:
					return "NO_RENEGOTIATION";
				case 109:
					return "MISSING_EXTENSION";
				case 110:
					return "UNSUPPORTED_EXTENSION";
				case 111:
					return "CERTIFICATE_UNOBTAINABLE_RESERVED";
				case 112:
					return "UNRECOGNIZED NAME";
				case 113:
					return "BAD_CERTIFICATE_STATUS_RESPONSE";
				case 114:
					return "BAD_CERTIFICATE_HASH_VALUE_RESERVED";
				case 115:
					return "UNKNOWN_PSK_IDENTITY";
				case 116:
					return "CERTIFICATE_REQUIRED";
				case 120:
					return "NO_APPLICATION_PROTOCOL";
			}
			return "UNKOWN_ALERT";
		}
		/// <summary>
		/// Only the four record types from ContentTypeChangeCipherSpec to
		/// ContentTypeApplicationData pass. For example, 19 and 24 both return false.
		/// </summary>
		internal static bool IsRecordContentType(byte contentType)
		{
			if (contentType >= 20 && contentType <= 23)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Tries each known name in turn with a case-insensitive comparison and returns the first
		/// matching ID. Eleven names are recognised. Any other name throws PdfException with the
		/// name appended, so callers can't get a sentinel value back. There is no name path to 2057
		/// to 2059, 513 or 515.
		/// </summary>
		internal static int GetSignatureSchemeId(string name)
		{
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPkcs1Sha256))
			{
				return 1025;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPkcs1Sha384))
			{
				return 1281;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPkcs1Sha512))
			{
				return 1537;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameEcdsaSecp256r1Sha256))
			{
				return 1027;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameEcdsaSecp384r1Sha384))
			{
				return 1283;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameEcdsaSecp521r1Sha512))
			{
				return 1539;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPssSha256))
			{
				return 2052;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPssSha384))
			{
				return 2053;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameRsaPssSha512))
			{
				return 2054;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameEd25519))
			{
				return 2055;
			}
			if (StringUtil.EqualsIgnoreCase(name, SignatureNameEd448))
			{
				return 2056;
			}
			throw new PdfException("Not supported signature scheme:" + name);
		}
		/// <summary>
		/// This is the inverse of GetSignatureSchemeId for the same eleven IDs. Any other ID comes
		/// back as its decimal text, for example 2057 gives "2057", so the result is never null and
		/// never throws. Passing that text back to GetSignatureSchemeId throws.
		/// </summary>
		internal static string GetSignatureSchemeName(int scheme)
		{
			if (scheme == 1025)
			{
				return SignatureNameRsaPkcs1Sha256;
			}
			if (scheme == 1281)
			{
				return SignatureNameRsaPkcs1Sha384;
			}
			if (scheme == 1537)
			{
				return SignatureNameRsaPkcs1Sha512;
			}
			if (scheme == 1027)
			{
				return SignatureNameEcdsaSecp256r1Sha256;
			}
			if (scheme == 1283)
			{
				return SignatureNameEcdsaSecp384r1Sha384;
			}
			if (scheme == 1539)
			{
				return SignatureNameEcdsaSecp521r1Sha512;
			}
			if (scheme == 2052)
			{
				return SignatureNameRsaPssSha256;
			}
			if (scheme == 2053)
			{
				return SignatureNameRsaPssSha384;
			}
			if (scheme == 2054)
			{
				return SignatureNameRsaPssSha512;
			}
			if (scheme == 2055)
			{
				return SignatureNameEd25519;
			}
			if (scheme == 2056)
			{
				return SignatureNameEd448;
			}
			return scheme.ToString() ?? "";
		}
		/// <summary>
		/// Gives the hash name paired with a scheme ID. Pairs of cases share a hash, so 2053 and
		/// 2058 both yield "SHA384", and 513 and 515 yield "SHA1". Ed25519 (2055) and Ed448 (2056)
		/// yield an empty string rather than an error. Any ID not listed throws PdfException
		/// carrying the number.
		/// </summary>
		internal static string GetSignatureHashName(int scheme)
		{
			string hashName = "";

			switch (scheme)
			{
				case 1025:
					hashName = "SHA256";
					break;
				case 1281:
					hashName = "SHA384";
					break;
				case 1537:
					hashName = "SHA512";
					break;
				case 1027:
					hashName = "SHA256";
					break;
				case 1283:
					hashName = "SHA384";
					break;
				case 1539:
					hashName = "SHA512";
					break;
				case 2052:
				case 2057:
					hashName = "SHA256";
					break;
				case 2053:
				case 2058:
					hashName = "SHA384";
					break;
				case 2054:
				case 2059:
					hashName = "SHA512";
					break;
				case 2055:
				case 2056:
					hashName = "";
					break;
				case 513:
					hashName = "SHA1";
					break;
				case 515:
					hashName = "SHA1";
					break;
				default:
					throw new PdfException("Unknown signature scheme:" + scheme.ToString());
			}

			return hashName;
		}
		/// <summary>
		/// Checks the finite-field names first, then the EC names, and returns the matching group
		/// ID. An unknown name throws PdfException, which differs from GetGroupName, which returns
		/// text instead.
		/// </summary>
		internal static int GetGroupId(string name)
		{
			if (StringUtil.EqualsIgnoreCase(name, GroupNameFfdhe2048))
			{
				return 256;
			}
			if (StringUtil.EqualsIgnoreCase(name, GroupNameFfdhe3072))
			{
				return 257;
			}
			if (StringUtil.EqualsIgnoreCase(name, GroupNameFfdhe4096))
			{
				return 258;
			}
			if (StringUtil.EqualsIgnoreCase(name, GroupNameFfdhe6144))
			{
				return 259;
			}
			if (StringUtil.EqualsIgnoreCase(name, GroupNameFfdhe8192))
			{
				return 260;
			}
			if (StringUtil.EqualsIgnoreCase(name, NamedGroupSecp256r1))
			{
				return 23;
			}
			if (StringUtil.EqualsIgnoreCase(name, NamedGroupSecp384r1))
			{
				return 24;
			}
			if (StringUtil.EqualsIgnoreCase(name, NamedGroupSecp521r1))
			{
				return 25;
			}
			if (StringUtil.EqualsIgnoreCase(name, NamedGroupX25519))
			{
				return 29;
			}
			if (StringUtil.EqualsIgnoreCase(name, NamedGroupX448))
			{
				return 30;
			}
			throw new PdfException("Not supported group:" + name);
		}
		/// <summary>
		/// For an unknown ID this returns a message containing the ID, for example "Unknown group
		/// name for id: 31", rather than throwing. Callers therefore can't tell failure from
		/// success by null or by an exception.
		/// </summary>
		internal static string GetGroupName(int groupId)
		{
			if (groupId == 256)
			{
				return GroupNameFfdhe2048;
			}
			if (groupId == 257)
			{
				return GroupNameFfdhe3072;
			}
			if (groupId == 258)
			{
				return GroupNameFfdhe4096;
			}
			if (groupId == 259)
			{
				return GroupNameFfdhe6144;
			}
			if (groupId == 260)
			{
				return GroupNameFfdhe8192;
			}
			if (groupId == 23)
			{
				return NamedGroupSecp256r1;
			}
			if (groupId == 24)
			{
				return NamedGroupSecp384r1;
			}
			if (groupId == 25)
			{
				return NamedGroupSecp521r1;
			}
			if (groupId == 29)
			{
				return NamedGroupX25519;
			}
			if (groupId == 30)
			{
				return NamedGroupX448;
			}
			return "Unknown group name for id: " + groupId.ToString();
		}
		/// <summary>
		/// Covers the five finite-field groups and the three secp curves only. IDs 29 and 30
		/// resolve through GetGroupId but throw here, as does any other ID. For example, 25 gives
		/// 521 and 24 gives 384.
		/// </summary>
		internal static int GetGroupBitLength(int groupId)
		{
			if (groupId == 256)
			{
				return 2048;
			}
			if (groupId == 257)
			{
				return 3072;
			}
			if (groupId == 258)
			{
				return 4096;
			}
			if (groupId == 259)
			{
				return 6144;
			}
			if (groupId == 260)
			{
				return 8192;
			}
			if (groupId == 23)
			{
				return 256;
			}
			if (groupId == 24)
			{
				return 384;
			}
			if (groupId == 25)
			{
				return 521;
			}
			throw new PdfException("Not supported gid:" + groupId.ToString());
		}
		/// <summary>
		/// Each label is one shared array instance. TlsContext writes these arrays directly into
		/// buffers and PRF seeds, so their contents must never be modified in place, or every later
		/// derivation changes.
		/// </summary>
		public static byte[] WildcardLabel = StringUtil.GetBytes("*");
		public static byte[] MasterSecretLabel = StringUtil.ToAsciiBytes("master secret");
		public static byte[] ExtendedMasterSecretLabel = StringUtil.ToAsciiBytes("extended master secret");
		public static byte[] ClientFinishedLabel = StringUtil.ToAsciiBytes("client finished");
		public static byte[] ServerFinishedLabel = StringUtil.ToAsciiBytes("server finished");
		public static byte[] KeyExpansionLabel = StringUtil.ToAsciiBytes("key expansion");
		public static byte[] ClientWriteKeyLabel = StringUtil.ToAsciiBytes("client write key");
		public static byte[] ServerWriteKeyLabel = StringUtil.ToAsciiBytes("server write key");
		public static byte[] IvBlockLabel = StringUtil.ToAsciiBytes("IV block");
		public static byte[] ClntSenderLabel = StringUtil.ToAsciiBytes("CLNT");
		public static byte[] SrvrSenderLabel = StringUtil.ToAsciiBytes("SRVR");
		/// <summary>
		/// These error codes are fixed uint values kept as static fields rather than constants.
		/// </summary>
		public static uint ErrorCodeNone = 0u;
		public static uint ErrorCodeInternal = 2148204801u;
		public static uint ErrorCodeUnsupported = 2148204809u;
		public static byte[] ExternalPskBinderKeyLabel = StringUtil.ToAsciiBytes("external psk binder key");
		public static byte[] ResumptionPskBinderKeyLabel = StringUtil.ToAsciiBytes("resumption psk binder key");
		public static byte[] ClientEarlyTrafficSecretLabel = StringUtil.ToAsciiBytes("client early traffic secret");
		public static byte[] EarlyExporterMasterSecretLabel = StringUtil.ToAsciiBytes("early exporter master secret");
		public static byte[] ExporterMasterSecretLabel = StringUtil.ToAsciiBytes("exporter master secret");
		public static byte[] ResumptionMasterSecretLabel = StringUtil.ToAsciiBytes("resumption master secret");
		public static byte[] FinishedLabel = StringUtil.ToAsciiBytes("finished");
		public static byte[] ServerCertificateVerifyLabel = StringUtil.ToAsciiBytes("TLS 1.3, server CertificateVerify");
		public static byte[] ClientCertificateVerifyLabel = StringUtil.ToAsciiBytes("TLS 1.3, client CertificateVerify");
		public static byte[] ClientHandshakeTrafficLabel = StringUtil.ToAsciiBytes("c hs traffic");
		public static byte[] ServerHandshakeTrafficLabel = StringUtil.ToAsciiBytes("s hs traffic");
		public static byte[] ClientApplicationTrafficLabel = StringUtil.ToAsciiBytes("c ap traffic");
		public static byte[] ServerApplicationTrafficLabel = StringUtil.ToAsciiBytes("s ap traffic");
		public static byte[] ClientEarlyTrafficLabel = StringUtil.ToAsciiBytes("c e traffic");
		public static byte[] DerivedLabel = StringUtil.ToAsciiBytes("derived");
		public static byte[] ResumptionLabel = StringUtil.ToAsciiBytes("resumption");
		public static byte[] ResBinderLabel = StringUtil.ToAsciiBytes("res binder");
		public static byte[] ResMasterLabel = StringUtil.ToAsciiBytes("res master");
		/// <summary>
		/// The trailing space is part of the bytes, so this label is six bytes long.
		/// </summary>
		public static byte[] Tls13Label = StringUtil.ToAsciiBytes("tls13 ");
		/// <summary>
		/// The two markers are eight bytes long and differ only in their final byte, 1 versus 0.
		/// </summary>
		public static byte[] DowngradeTls12Marker = new byte[] { 68, 79, 87, 78, 71, 82, 68, 1 };
		public static byte[] DowngradeTls11Marker = new byte[] { 68, 79, 87, 78, 71, 82, 68, 0 };
		public static byte[] HelloRetryRequestRandom = new byte[] { 207, 33, 173, 116, 229, 154, 97, 17, 190, 29, 140, 2, 30, 101, 184, 145, 194, 162, 17, 22, 122, 187, 140, 94, 7, 158, 9, 226, 200, 168, 51, 156 };
	}
}
