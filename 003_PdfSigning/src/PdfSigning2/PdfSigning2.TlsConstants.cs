/*
 * Holds the TLS protocol constants, labels and lookup helpers, plus the per-connection
 * SecurityParameters state: negotiated version, randoms, certificates, secrets and the read and
 * write record states. TlsConstants maps scheme and group names to numeric IDs and back, turns
 * alert codes into text, and joins byte arrays. SecurityParameters uses those labels to build
 * Finished and CertificateVerify inputs, and uses Concat to form PRF seeds. IsClient decides which
 * side's keys go into ReadState and which into WriteState. PrfHashType, set by InitializeCiphers,
 * selects both the handshake hash and the PRF, so it has to be set before either HashHandshake or
 * DeriveMasterSecret runs.
 */
using System;
using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
/// <summary>
/// Static holder for protocol numbers, label byte arrays and name/ID conversion helpers. Several
/// constants share a value under different names (for example ModeFortyEight and ModeFortyEightAlt,
/// VersionTls10 and VersionTls10Alt), so comparisons by value cannot tell those names apart.
/// </summary>
internal class TlsConstants {
	/// <summary>
	/// Two-bit masks at rising positions: 0xC covers bits 2–3, 0x30 bits 4–5, and so on up to
	/// 0x3000 for bits 12–13. 0xFC0 is the union of 0xC0, 0x300 and 0xC00, and MaskHighBits has the
	/// same value as 0xC00.
	/// </summary>
	public const int MaskTwelve = 0xC;
	public const int MaskFortyEight = 0x30;
	public const int MaskOneNinetyTwo = 0xC0;
	public const int MaskSevenSixtyEight = 0x300;
	public const int MaskThreeThousandSeventyTwo = 0xC00;
	public const int MaskTwelveThousandTwoEightyEight = 0x3000;
	public const int MaskFourThousandThirtyTwo = 0xFC0;
	public const int MaskHighBits = 0xC00;
	public const string InternalLabel = "Internal";
	public const string InternalThisInstanceLabel = "InternalThisInstance";
	public const int CodeZero = 0;
	public const int CodeOne = 1;
	public const int CodeTwo = 2;
	public const int CodeThree = 3;
	public const int CodeFour = 4;
	public const int CodeFive = 5;
	/// <summary>
	/// Version codes put the major version in the high byte and the minor version in the low byte,
	/// so 0x0303 is 3.3. SecurityParameters compares its short Version against these values
	/// directly.
	/// </summary>
	public const int VersionSsl3 = 0x300;
	public const int VersionTls10 = 0x301;
	public const int VersionTls11 = 0x302;
	public const int VersionTls12 = 0x303;
	public const int VersionTls13Draft = 0x304;
	public const int VersionGreaseLow = 0xFEFD;
	public const int VersionTls10Alt = 0x0301;
	public const int ModeNull = 0;
	public const int ModeOne = 1;
	public const int ModeTwo = 2;
	public const int ModeFortyEight = 0x30;
	public const int ModeFive = 5;
	public const int ModeFour = 4;
	public const int ModeThirtyTwo = 0x20;
	public const int ModeFortyEightAlt = 0x30;
	public const int ModeFiveTwelve = 0x200;
	public const int CompressionNull = 0x0000;
	public const int CompressionNullAlt = 0;
	public const int CompressionDeflate = 1;
	public const int CompressionReserved = 2;
	/// <summary>
	/// Record content-type bytes. IsKnownContentType accepts exactly this range, 20 through 23
	/// inclusive.
	/// </summary>
	public const byte ContentChangeCipher = 20;
	public const byte ContentAlert = 21;
	public const byte ContentHandshake = 22;
	public const byte ContentApplication = 23;
	public const byte AlertCloseNotifyCode = 0;
	public const byte AlertWarningCode = 1;
	public const byte HandshakeHelloRequest = 2;
	public const byte HandshakeFinishedCode = 4;
	public const byte HandshakeClientHelloCode = 3;
	public const byte HandshakeServerHelloCode = 5;
	public const byte HandshakeCertificateCode = 8;
	public const byte HandshakeKeyExchangeCode = 24;
	public const int ExtensionPadding = 0xFE;
	public const int ExtensionOne = 1;
	public const int ExtensionTwo = 2;
	public const int ExtensionThree = 3;
	public const int ExtensionFour = 4;
	public const int ExtensionFive = 5;
	public const int ExtensionSix = 6;
	public const int ExtensionSeven = 7;
	public const int ExtensionEight = 8;
	public const int ExtensionNine = 9;
	public const int ExtensionTen = 10;
	public const int ExtensionEleven = 11;
	public const int ExtensionTwelve = 12;
	public const int ExtensionThirteen = 13;
	public const int ExtensionFourteen = 14;
	public const int ExtensionFifteen = 15;
	public const int ExtensionSixteen = 16;
	public const int ExtensionSeventeen = 17;
	public const int ExtensionEighteen = 18;
	public const int ExtensionNineteen = 19;
	public const int ExtensionTwenty = 20;
	public const int ExtensionTwentyOne = 21;
	public const int ExtensionTwentyTwo = 22;
	public const int ExtensionTwentyThree = 23;
	public const int ExtensionTwentyFour = 24;
	public const int ExtensionTwentyFive = 25;
	public const int ExtensionTwentyNine = 29;
	public const int ExtensionThirty = 30;
	public const int ExtensionRenegotiationGrease = 0xFF01;
	public const int ExtensionGreaseAlt = 0xFF02;
	public const byte KeyShareEleven = 11;
	public const byte KeyShareTwelve = 12;
	public const byte KeyShareThirteen = 13;
	public const byte KeyShareFourteen = 14;
	public const byte KeyShareFifteen = 15;
	public const byte KeyShareSixteen = 16;
	public const byte KeyShareTwenty = 20;
	public const int StatusRequestOne = 1;
	public const int StatusRequestTwo = 2;
	public const int StatusRequestZero = 0;
	public const int NamedCurveTen = 10;
	public const int NamedCurveTwenty = 20;
	public const int NamedCurveTwentyOne = 21;
	public const int NamedCurveTwentyTwo = 22;
	public const int NamedCurveThirty = 30;
	public const int AlertCodeForty = 40;
	public const int AlertFortyOneCode = 41;
	public const int AlertFortyTwoCode = 42;
	public const int AlertFortyThreeCode = 43;
	public const int AlertFortyFourCode = 44;
	public const int AlertFortyFiveCode = 45;
	public const int AlertFortySixCode = 46;
	public const int AlertFortySevenCode = 47;
	public const int AlertFortyEightCode = 48;
	public const int AlertFortyNineCode = 49;
	public const int AlertFiftyCode = 50;
	public const int AlertFiftyOneCode = 51;
	public const int AlertSixtyCode = 60;
	public const int AlertSeventyCode = 70;
	public const int AlertSeventyOneCode = 71;
	public const int AlertEightyCode = 80;
	public const int AlertEightySixCode = 86;
	public const int AlertNinetyCode = 90;
	public const int AlertOneHundredCode = 100;
	public const int AlertOneHundredNineCode = 109;
	public const int AlertOneHundredTenCode = 110;
	public const int AlertOneHundredElevenCode = 111;
	public const int AlertOneHundredTwelveCode = 112;
	public const int AlertOneHundredThirteenCode = 113;
	public const int AlertOneHundredFourteenCode = 114;
	public const int AlertOneHundredFifteenCode = 115;
	public const int AlertOneHundredSixteenCode = 116;
	public const int AlertOneHundredTwentyCode = 120;
	public const int ServerNameOne = 1;
	public const int ServerNameTwo = 2;
	public const int ServerNameThree = 3;
	public const int ServerNameFour = 4;
	public const int ServerNameFive = 5;
	public const int ServerNameSix = 6;
	public const int MaxFragmentTwenty = 0x14;
	public const int MaxFragmentSixtyFour = 0x40;
	public const int SignatureZero = 0;
	public const int SignatureOne = 1;
	public const int SignatureTen = 0xA;
	public const int SignatureEleven = 0xb;
	public const int SignatureThirteen = 0xd;
	public const int SignatureFourteen = 0xe;
	public const int SignatureFifteen = 0xf;
	public const int SignatureSixteen = 0x10;
	public const int SignatureNineteen = 0x13;
	public const int SignatureTwenty = 0x14;
	public const int SignatureTwentyThree = 0x17;
	public const int SignatureThirtyFive = 0x23;
	public const int SignatureFortyOne = 41;
	public const int SignatureFortyTwo = 42;
	public const int SignatureFortyThree = 43;
	public const int SignatureFortyFour = 44;
	public const int SignatureFortyFive = 45;
	public const int SignatureFortySeven = 47;
	public const int SignatureFortyEight = 48;
	public const int SignatureFortyNine = 49;
	public const int SignatureFifty = 50;
	public const int SignatureFiftyOne = 51;
	public const int SignatureRenegotiationGrease = 0xFF01;
	public const int SignatureFiftySeven = 0x39;
	public const int GroupTwentyThree = 23;
	public const int GroupTwentyFour = 24;
	public const int GroupTwentyFive = 25;
	public const int GroupTwentyNine = 29;
	public const int GroupThirty = 30;
	public const string GroupNameSecp256r1 = "ecdhe_secp256r1";
	public const string GroupNameSecp384r1 = "ecdhe_secp384r1";
	public const string GroupNameSecp521r1 = "ecdhe_secp521r1";
	public const string GroupNameX25519 = "ecdhe_x25519";
	public const string GroupNameX448 = "ecdhe_x448";
	/// <summary>
	/// Finite-field group IDs run consecutively from 256; 0x104 is 260, the fifth in the run,
	/// written in hex. GetGroupId, GetGroupName and GetGroupKeySize all rely on these exact values.
	/// </summary>
	public const int GroupFfdhe2048Id = 256;
	public const int GroupFfdhe3072Id = 257;
	public const int GroupFfdhe4096Id = 258;
	public const int GroupFfdhe6144Id = 259;
	public const int GroupFfdhe8192Id = 0x104;
	public const string GroupNameFfdhe2048 = "ffdhe_2048";
	public const string GroupNameFfdhe3072 = "ffdhe_3072";
	public const string GroupNameFfdhe4096 = "ffdhe_4096";
	public const string GroupNameFfdhe6144 = "ffdhe_6144";
	public const string GroupNameFfdhe8192 = "ffdhe_8192";
	public const int HashNone = 0;
	public const int HashMd5 = 1;
	/// <summary>
	/// In these IDs the high byte is the hash and the low byte is the signature algorithm. For
	/// example, 0x0401 is hash 4 (SHA-256) with signature 1 (RSA), and 0x0503 is hash 5 (SHA-384)
	/// with signature 3 (ECDSA). GetSchemeHashName follows the same pairing.
	/// </summary>
	public const int SigRsaPkcs1Sha256Id = 0x401;
	public const int SigRsaPkcs1Sha384Id = 0x501;
	public const int SigRsaPkcs1Sha512Id = 0x601;
	public const string SigRsaPkcs1Sha256 = "rsa_pkcs1_sha256";
	public const string SigRsaPkcs1Sha384 = "rsa_pkcs1_sha384";
	public const string SigRsaPkcs1Sha512 = "rsa_pkcs1_sha512";
	public const int SigEcdsaSecp256r1Sha256Id = 0x403;
	public const int SigEcdsaSecp384r1Sha384Id = 0x503;
	public const int SigEcdsaSecp521r1Sha512Id = 0x603;
	public const string SigEcdsaSecp256r1Sha256 = "ecdsa_secp256r1_sha256";
	public const string SigEcdsaSecp384r1Sha384 = "ecdsa_secp384r1_sha384";
	public const string SigEcdsaSecp521r1Sha512 = "ecdsa_secp521r1_sha512";
	public const int SigRsaPssSha256Id = 0x804;
	public const int SigRsaPssSha384Id = 0x805;
	public const int SigRsaPssSha512Id = 0x806;
	/// <summary>
	/// The 0x809 to 0x80b IDs have hash mappings in GetSchemeHashName but no name mapping in
	/// GetSignatureSchemeId or GetSignatureSchemeName, and IsPssScheme does not recognise them.
	/// </summary>
	public const int SigRsaPssPssSha256Id = 0x809;
	public const int SigRsaPssPssSha384Id = 0x80a;
	public const int SigRsaPssPssSha512Id = 0x80b;
	public const string SigRsaPssSha256 = "rsa_pss_sha256";
	public const string SigRsaPssSha384 = "rsa_pss_sha384";
	public const string SigRsaPssSha512 = "rsa_pss_sha512";
	public const int SigEd25519Id = 0x807;
	public const int SigEd448Id = 0x808;
	public const string SigEd25519 = "ed25519";
	public const string SigEd448 = "ed448";
	/// <summary>
	/// 0x201 is 513 and 0x203 is 515, so the names carry the decimal value. GetSchemeHashName maps
	/// both to SHA1 using the literal hex values.
	/// </summary>
	public const int HashSha1Sig513 = 0x201;
	public const int HashSha1Sig515 = 0x203;
	public const int ProtocolNull = 0;
	public const int ProtocolOne = 1;
	public const int ProtocolZero = 0;
	/// <summary>
	/// Built with StringHelper.ToBytes rather than ToAsciiBytes, unlike the label arrays below.
	/// </summary>
	public static byte[] AnyCertificate = StringHelper.ToBytes("*");
	/// <summary>
	/// These static arrays are shared across all callers, so any code that writes into one changes
	/// it everywhere; treat them as read-only. The TLS 1.2 style labels here are passed to Prf as
	/// its label argument.
	/// </summary>
	public static byte[] MasterSecretLabel = StringHelper.ToAsciiBytes("master secret");
	public static byte[] ExtendedMasterSecretLabel = StringHelper.ToAsciiBytes("extended master secret");
	public static byte[] ClientFinishedLabel = StringHelper.ToAsciiBytes("client finished");
	public static byte[] ServerFinishedLabel = StringHelper.ToAsciiBytes("server finished");
	public static byte[] KeyExpansionLabel = StringHelper.ToAsciiBytes("key expansion");
	public static byte[] ClientWriteKeyLabel = StringHelper.ToAsciiBytes("client write key");
	public static byte[] ServerWriteKeyLabel = StringHelper.ToAsciiBytes("server write key");
	public static byte[] IvBlockLabel = StringHelper.ToAsciiBytes("IV block");
	public static byte[] ClientSenderLabel = StringHelper.ToAsciiBytes("CLNT");
	public static byte[] ServerSenderLabel = StringHelper.ToAsciiBytes("SRVR");
	/// <summary>
	/// Static uint result codes, kept as mutable statics rather than const.
	/// </summary>
	public static uint ValidationOk = 0;
	public static uint CertExpired = 0x800B0101;
	public static uint CertUntrusted = 0x800B0109;
	/// <summary>
	/// TLS 1.3 key-schedule labels. In TLS 1.3 each label goes on the wire after LabelPrefix, for
	/// example "tls13 derived".
	/// </summary>
	public static byte[] ExternalPskBinderLabel = StringHelper.ToAsciiBytes("external psk binder key");
	public static byte[] ResumptionPskBinderLabel = StringHelper.ToAsciiBytes("resumption psk binder key");
	public static byte[] ClientEarlyTrafficLabel = StringHelper.ToAsciiBytes("client early traffic secret");
	public static byte[] EarlyExporterLabel = StringHelper.ToAsciiBytes("early exporter master secret");
	public static byte[] ExporterLabel = StringHelper.ToAsciiBytes("exporter master secret");
	public static byte[] ResumptionMasterLabel = StringHelper.ToAsciiBytes("resumption master secret");
	public static byte[] FinishedLabel = StringHelper.ToAsciiBytes("finished");
	public static byte[] ServerCertificateVerifyLabel = StringHelper.ToAsciiBytes("TLS 1.3, server CertificateVerify");
	public static byte[] ClientCertificateVerifyLabel = StringHelper.ToAsciiBytes("TLS 1.3, client CertificateVerify");
	public static byte[] ClientHandshakeLabel = StringHelper.ToAsciiBytes("c hs traffic");
	public static byte[] ServerHandshakeLabel = StringHelper.ToAsciiBytes("s hs traffic");
	public static byte[] ClientApplicationLabel = StringHelper.ToAsciiBytes("c ap traffic");
	public static byte[] ServerApplicationLabel = StringHelper.ToAsciiBytes("s ap traffic");
	public static byte[] ClientEarlyLabel = StringHelper.ToAsciiBytes("c e traffic");
	public static byte[] DerivedLabel = StringHelper.ToAsciiBytes("derived");
	public static byte[] ResumptionLabel = StringHelper.ToAsciiBytes("resumption");
	public static byte[] ResumptionBinderLabel = StringHelper.ToAsciiBytes("res binder");
	public static byte[] ResMasterLabel = StringHelper.ToAsciiBytes("res master");
	public static byte[] LabelPrefix = StringHelper.ToAsciiBytes("tls13 ");
	/// <summary>
	/// Two 8-byte tables that differ only in their final byte.
	/// </summary>
	public static byte[] Tls12DowngradeSentinel = new byte[] {
		0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x01
	};
	public static byte[] Tls11DowngradeSentinel = new byte[] {
		0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x00
	};
	/// <summary>
	/// A fixed 32-byte value, the same length as a hello random field.
	/// </summary>
	public static byte[] HelloRetryRandom = new byte[] {
		0xCF, 0x21, 0xAD, 0x74, 0xE5, 0x9A, 0x61, 0x11, 0xBE, 0x1D, 0x8C, 0x02, 0x1E, 0x65, 0xB8, 0x91,
		0xC2, 0xA2, 0x11, 0x16, 0x7A, 0xBB, 0x8C, 0x5E, 0x07, 0x9E, 0x09, 0xE2, 0xC8, 0xA8, 0x33, 0x9C
	};
	/// <summary>
	/// Joins two arrays, a first then b. When either one is empty, the other array itself is
	/// returned without a new allocation, so the caller may get back the same instance it passed
	/// in. Example: Concat({1,2}, {}) returns the very {1,2} array, while Concat({1}, {2}) returns
	/// a new {1,2}.
	/// </summary>
	internal static byte[] Concat(byte[] a, byte[] b) {
		if (b.Length == 0) {
			return a;
		}
		if (a.Length == 0) {
			return b;
		}
		// The result is sized to both lengths. b is then written starting at offset a.Length,
		// directly after a.
		byte[] c = new byte[a.Length + b.Length];
		App.CertificateStorage.ArrayUtil.Copy(a, 0, c, 0, a.Length);
		App.CertificateStorage.ArrayUtil.Copy(b, 0, c, a.Length, b.Length);
		return c;
	}
	/// <summary>
	/// Unlike Concat, this always allocates a new array, even when some inputs are empty. It writes
	/// a, b and c back to back at offsets 0, a.Length and a.Length + b.Length.
	/// </summary>
	internal static byte[] Concat3(byte[] a, byte[] b, byte[] c) {
		byte[] d = new byte[a.Length + b.Length + c.Length];
		App.CertificateStorage.ArrayUtil.Copy(a, 0, d, 0, a.Length);
		App.CertificateStorage.ArrayUtil.Copy(b, 0, d, a.Length, b.Length);
		App.CertificateStorage.ArrayUtil.Copy(c, 0, d, a.Length + b.Length, c.Length);
		return d;
	}
	/// <summary>
	/// Turns an alert code into its text name. Any code without a case, such as 86 (which has a
	/// constant above), returns the fallback string rather than throwing.
	/// </summary>
	internal static String GetAlertDescription(int a) {
		switch (a) {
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
	/// True for 20, 21, 22 and 23 only; any other byte, including 0, returns false.
	/// </summary>
	internal static bool IsKnownContentType(byte a) {
		if (a >= 20 && a <= 23) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Maps a scheme name to its ID through a chain of StringHelper.AreEqual checks. An
	/// unrecognised name throws EngineException with the name in the message, so callers must
	/// either handle that exception or pass only the names listed here.
	/// </summary>
	internal static int GetSignatureSchemeId(string a) {
		if (StringHelper.AreEqual(a, "rsa_pkcs1_sha256")) {
			return SigRsaPkcs1Sha256Id;
		}
		if (StringHelper.AreEqual(a, "rsa_pkcs1_sha384")) {
			return SigRsaPkcs1Sha384Id;
		}
		if (StringHelper.AreEqual(a, "rsa_pkcs1_sha512")) {
			return SigRsaPkcs1Sha512Id;
		}
		if (StringHelper.AreEqual(a, "ecdsa_secp256r1_sha256")) {
			return SigEcdsaSecp256r1Sha256Id;
		}
		if (StringHelper.AreEqual(a, "ecdsa_secp384r1_sha384")) {
			return SigEcdsaSecp384r1Sha384Id;
		}
		if (StringHelper.AreEqual(a, "ecdsa_secp521r1_sha512")) {
			return SigEcdsaSecp521r1Sha512Id;
		}
		if (StringHelper.AreEqual(a, "rsa_pss_sha256")) {
			return SigRsaPssSha256Id;
		}
		if (StringHelper.AreEqual(a, "rsa_pss_sha384")) {
			return SigRsaPssSha384Id;
		}
		if (StringHelper.AreEqual(a, "rsa_pss_sha512")) {
			return SigRsaPssSha512Id;
		}
		if (StringHelper.AreEqual(a, "ed25519")) {
			return SigEd25519Id;
		}
		if (StringHelper.AreEqual(a, "ed448")) {
			return SigEd448Id;
		}

		throw new EngineException("Not supported signature scheme:" + a);
	}

	/// <summary>
	/// Reverse of GetSignatureSchemeId. An unknown ID does not throw; it returns the decimal string
	/// instead, so 0x809 comes back as "2057".
	/// </summary>
	internal static String GetSignatureSchemeName(int a) {
		if (a == SigRsaPkcs1Sha256Id) {
			return "rsa_pkcs1_sha256";
		}
		if (a == SigRsaPkcs1Sha384Id) {
			return "rsa_pkcs1_sha384";
		}
		if (a == SigRsaPkcs1Sha512Id) {
			return "rsa_pkcs1_sha512";
		}
		if (a == SigEcdsaSecp256r1Sha256Id) {
			return "ecdsa_secp256r1_sha256";
		}
		if (a == SigEcdsaSecp384r1Sha384Id) {
			return "ecdsa_secp384r1_sha384";
		}
		if (a == SigEcdsaSecp521r1Sha512Id) {
			return "ecdsa_secp521r1_sha512";
		}
		if (a == SigRsaPssSha256Id) {
			return "rsa_pss_sha256";
		}
		if (a == SigRsaPssSha384Id) {
			return "rsa_pss_sha384";
		}
		if (a == SigRsaPssSha512Id) {
			return "rsa_pss_sha512";
		}
		if (a == SigEd25519Id) {
			return "ed25519";
		}
		if (a == SigEd448Id) {
			return "ed448";
		}
		return a.ToString();
	}

	/// <summary>
	/// Returns the hash name for a signature scheme ID. Ed25519 and Ed448 return an empty string,
	/// because their hash is not chosen separately. Any ID without a case throws EngineException.
	/// </summary>
	internal static string GetSchemeHashName(int a) {
		string b = "";
		switch (a) {
			case SigRsaPkcs1Sha256Id:
				b = "SHA256";
				break;
			case SigRsaPkcs1Sha384Id:
				b = "SHA384";
				break;
			case SigRsaPkcs1Sha512Id:
				b = "SHA512";
				break;
			case SigEcdsaSecp256r1Sha256Id:
				b = "SHA256";
				break;
			case SigEcdsaSecp384r1Sha384Id:
				b = "SHA384";
				break;
			case SigEcdsaSecp521r1Sha512Id:
				b = "SHA512";
				break;
			case SigRsaPssSha256Id:
			case SigRsaPssPssSha256Id:
				b = "SHA256";
				break;
			case SigRsaPssSha384Id:
			case SigRsaPssPssSha384Id:
				b = "SHA384";
				break;
			case SigRsaPssSha512Id:
			case SigRsaPssPssSha512Id:
				b = "SHA512";
				break;
			case SigEd25519Id:
			case SigEd448Id:
				b = "";
				break;
			// Both legacy IDs map to SHA1; their high byte is 2.
			case 0x0201:
				b = "SHA1";
				break;
			case 0x0203:
				b = "SHA1";
				break;
			default:
				throw new EngineException("Unknown signature scheme:" + a.ToString());
		}

		return b;
	}
	/// <summary>
	/// Maps a group name to its numeric ID. The elliptic-curve results are returned as literals
	/// (23, 24, 25, 29, 30) that equal GroupTwentyThree through GroupThirty, so changing either
	/// side means changing both. An unknown name throws.
	/// </summary>
	internal static int GetGroupId(string a) {
		if (StringHelper.AreEqual(a, "ffdhe_2048")) {
			return GroupFfdhe2048Id;
		}
		if (StringHelper.AreEqual(a, "ffdhe_3072")) {
			return GroupFfdhe3072Id;
		}
		if (StringHelper.AreEqual(a, "ffdhe_4096")) {
			return GroupFfdhe4096Id;
		}
		if (StringHelper.AreEqual(a, "ffdhe_6144")) {
			return GroupFfdhe6144Id;
		}
		if (StringHelper.AreEqual(a, "ffdhe_8192")) {
			return GroupFfdhe8192Id;
		}
		if (StringHelper.AreEqual(a, "ecdhe_secp256r1")) {
			return 23;
		}
		if (StringHelper.AreEqual(a, "ecdhe_secp384r1")) {
			return 24;
		}
		if (StringHelper.AreEqual(a, "ecdhe_secp521r1")) {
			return 25;
		}
		if (StringHelper.AreEqual(a, "ecdhe_x25519")) {
			return 29;
		}
		if (StringHelper.AreEqual(a, "ecdhe_x448")) {
			return 30;
		}

		throw new EngineException("Not supported group:" + a);
	}
	/// <summary>
	/// An unknown ID does not throw; it returns a descriptive message instead. A caller therefore
	/// cannot tell a failed lookup from a real name just by catching exceptions.
	/// </summary>
	internal static string GetGroupName(int a) {
		if (a == GroupFfdhe2048Id) {
			return "ffdhe_2048";
		}
		if (a == GroupFfdhe3072Id) {
			return "ffdhe_3072";
		}
		if (a == GroupFfdhe4096Id) {
			return "ffdhe_4096";
		}
		if (a == GroupFfdhe6144Id) {
			return "ffdhe_6144";
		}
		if (a == GroupFfdhe8192Id) {
			return "ffdhe_8192";
		}
		if (a == 23) {
			return "ecdhe_secp256r1";
		}
		if (a == 24) {
			return "ecdhe_secp384r1";
		}
		if (a == 25) {
			return "ecdhe_secp521r1";
		}
		if (a == 29) {
			return "ecdhe_x25519";
		}
		if (a == 30) {
			return "ecdhe_x448";
		}

		return "Unknown group name for id: " + a.ToString();
	}
	/// <summary>
	/// Returns the key size in bits: the finite-field sizes, or 256, 384 and 521 for the NIST
	/// curves. IDs 29 and 30 have names in GetGroupName but no size here, so they throw
	/// EngineException like any other unlisted ID.
	/// </summary>
	internal static int GetGroupKeySize(int a) {
		if (a == GroupFfdhe2048Id) {
			return 2048;
		}
		if (a == GroupFfdhe3072Id) {
			return 3072;
		}
		if (a == GroupFfdhe4096Id) {
			return 4096;
		}
		if (a == GroupFfdhe6144Id) {
			return 6144;
		}
		if (a == GroupFfdhe8192Id) {
			return 8192;
		}
		if (a == 23) {
			return 256;
		}
		if (a == 24) {
			return 384;
		}
		if (a == 25) {
			return 521;
		}

		throw new EngineException("Not supported gid:" + a.ToString());
	}

}
/// <summary>
/// Mutable per-connection state that holds the negotiated version, randoms, certificates, secrets
/// and TLS 1.3 traffic keys. It routes client and server keys into ReadState or WriteState
/// according to IsClient.
/// </summary>
internal class SecurityParameters {
	public bool CertificateRequested;
	public int[] CipherSuites;
	public short Version;
	public short ClientVersion;
	public byte[] MasterSecret;
	public byte[] SessionId;
	public byte[] ClientRandom;
	public byte[] ServerRandom;
	public Certificate2 PeerCertificate;
	public int PrfHashType;
	public Certificate2 LocalCertificate;
	/// <summary>
	/// Kept private. It is set only through SetRsaKey or CopyFrom, and HasLocalRsaParameters
	/// records whether it holds a value, since a struct cannot be null.
	/// </summary>
	private System.Security.Cryptography.RSAParameters LocalRsaParameters;
	private bool HasLocalRsaParameters;
	public KeyExchangeBase KeyExchange;
	public byte[] ExporterSecret;
	public byte[] ResumptionMasterSecret;
	public byte[] PreSharedKey;
	public byte[] ClientEarlyKey;
	public byte[] ClientEarlyIv;
	public byte[] ClientHandshakeKey;
	public byte[] ClientHandshakeIv;
	public byte[] ClientFinishedKey;
	public byte[] ClientTrafficKey;
	public byte[] ClientTrafficIv;
	public byte[] ServerTrafficKey;
	public byte[] ServerTrafficIv;
	public int PeerSignatureScheme;
	public byte[] CertificateRequestContext;
	public int LocalSignatureScheme;
	public bool HelloRetrySent;
	public int RetryGroup;
	public byte[] Cookie;
	/// <summary>
	/// Defaults to the client role. Every key-routing and label-choosing method below branches on
	/// this flag, so a server must set it to false before keys are installed.
	/// </summary>
	public bool IsClient = true;
	/// <summary>
	/// Each instance creates its own read and write record states; CopyFrom does not copy them.
	/// </summary>
	public RecordState ReadState = new RecordState();
	public RecordState WriteState = new RecordState();
	public bool IsSsl3() {
		return Version == 0x0300;
	}
	public bool IsTls() {
		return Version >= 0x0301;
	}
	public bool UsesExplicitIv() {
		// Version is a short, so 0xFEFD is stored as -259 and fails the >= 0x0302 test. Masking
		// the sign-extended value with 0xFFFF recovers 0xFEFD, which is what makes the second test
		// match.
		return Version >= 0x0302 || ((Version & 0xFFFF) == 0xFEFD);
	}
	public bool IsTls12() {
		return Version == 0x0303;
	}
	public bool IsTls13() {
		return IsTls13Version(Version);
	}
	/// <summary>
	/// Passing true selects the write-side cipher and false selects the read-side cipher.
	/// </summary>
	public CipherSuite GetFinishedCipher(bool a) {
		if (!a) {
			return ReadState.cipher;
		}
		return WriteState.cipher;
	}

	public bool IsWriteEncrypted() {
		return WriteState.IsEnabled();
	}
	public bool IsReadEncrypted() {
		return ReadState.IsEnabled();
	}
	public void SetRsaKey(System.Security.Cryptography.RSAParameters a) {
		LocalRsaParameters = a;
		HasLocalRsaParameters = true;
	}
	/// <summary>
	/// Checks three sources in order. The key-exchange object's size wins; otherwise 512 is
	/// returned for export RSA; otherwise the certificate size is used, the peer's on a client and
	/// the local one on a server.
	/// </summary>
	public int GetKeyExchangeStrength() {
		if (KeyExchange != null) {
			return KeyExchange.GetKeySize();
		}
		if (IsExportRsa()) {
			return 512;
		}
		// Any exception in the certificate lookup gives 0, including the NullReferenceException
		// raised when the relevant certificate is null.
		try {
			return IsClient ? PeerCertificate.GetKeySizeInBits() : LocalCertificate.GetKeySizeInBits();
		}
		catch (Exception) {
			return 0;
		}
	}
	/// <summary>
	/// The client's keys encrypt what the client sends. A client therefore installs them on its
	/// write state, and a server installs them on its read state.
	/// </summary>
	public void SetClientKeys(byte[] a, byte[] b) {
		if (IsClient) {
			WriteState.Initialize(a, b);
			return;
		}
		ReadState.Initialize(a, b);
	}
	public void SetServerKeys(byte[] a, byte[] b) {
		if (IsClient) {
			ReadState.Initialize(a, b);
			return;
		}
		WriteState.Initialize(a, b);

	}
	/// <summary>
	/// a is the client-side value and b the server-side value. On a client, b goes to the read
	/// state and a to the write state; a server reverses this.
	/// </summary>
	public void SetMacKeys(byte[] a, byte[] b) {
		if (IsClient) {
			ReadState.Process(b);
			WriteState.Process(a);
			return;
		}
		ReadState.Process(a);
		WriteState.Process(b);
	}
	/// <summary>
	/// Uses the same client/server split as SetMacKeys: a belongs to the client, b to the server.
	/// </summary>
	public void SetIvs(byte[] a, byte[] b) {
		if (IsClient) {
			ReadState.Update(b);
			WriteState.Update(a);
			return;
		}
		ReadState.Update(a);
		WriteState.Update(b);
	}
	public static bool IsTls13Version(int a) {
		return a == 0x0304;
	}
	/// <summary>
	/// Sets PrfHashType from the read-state cipher for the current Version. Call it only after
	/// ReadState.cipher and Version are set, because HashHandshake and DeriveMasterSecret branch on
	/// the result.
	/// </summary>
	public void InitializeCiphers() {
		PrfHashType = ReadState.cipher.GetRecordIvSize(Version);
	}
	/// <summary>
	/// PrfHashType 2 uses SHA384, 1 uses SHA256 and 0 uses the combined MD5SHA1 digest. Any other
	/// value throws EngineException with code 276.
	/// </summary>
	public byte[] HashHandshake(byte[] a) {
		switch (PrfHashType) {
			case 2:
				return CryptoProvider.ComputeHash("SHA384", a);
			case 1:
				return CryptoProvider.ComputeHash("SHA256", a);
			case 0:
				return CryptoProvider.ComputeHash("MD5SHA1", a);
		}
		throw new EngineException(276, "Unsupported TLS version.");
	}
	/// <summary>
	/// Builds the signed content in the order: 64 bytes of 0x20, a context label, one zero byte,
	/// then the transcript hash. With a 32-byte SHA-256 hash, the buffer is 64 + label length + 1 +
	/// 32 bytes long.
	/// </summary>
	public byte[] BuildCertificateVerifyContent(byte[] a, bool b) {
		byte[] c = HashHandshake(a);
		ByteBuffer2 d = new ByteBuffer2();
		for (int e = 0; e < 64; e++) {
			d.AppendByte(0x20);
		}

		// b set to true picks this side's own label, and false picks the peer's. A client with b
		// true uses the client label, and a server with b true uses the server label.
		if (IsClient) {
			if (b) {
				d.Append(TlsConstants.ClientCertificateVerifyLabel);
			}
			else {
				d.Append(TlsConstants.ServerCertificateVerifyLabel);
			}
		}
		else {
			if (b) {
				d.Append(TlsConstants.ServerCertificateVerifyLabel);
			}
			else {
				d.Append(TlsConstants.ClientCertificateVerifyLabel);
			}
		}

		// This single zero byte separates the label from the hash.
		d.AppendByte(0x0);
		d.Append(c);
		return d.ToArray();
	}
	/// <summary>
	/// Passing true returns the label for this side's own Finished message, and false returns the
	/// peer's. SSL 3.0 uses the four-byte sender labels, while later versions use the "client
	/// finished" and "server finished" labels.
	/// </summary>
	public byte[] GetFinishedLabel(bool a) {
		if (a) {
			if (IsSsl3()) {
				if (!IsClient) {
					return TlsConstants.ServerSenderLabel;
				}
				return TlsConstants.ClientSenderLabel;
			}
			if (!IsClient) {
				return TlsConstants.ServerFinishedLabel;
			}
			return TlsConstants.ClientFinishedLabel;
		}
		if (IsSsl3()) {
			if (!IsClient) {
				return TlsConstants.ClientSenderLabel;
			}
			return TlsConstants.ServerSenderLabel;
		}
		if (!IsClient) {
			return TlsConstants.ClientFinishedLabel;
		}
		return TlsConstants.ServerFinishedLabel;
	}
	/// <summary>
	/// Copies the session-level fields only. Arrays and certificates are assigned by reference, so
	/// both objects share the same instances afterwards. KeyExchange, IsClient, the TLS 1.3 keys
	/// and the record states are not copied.
	/// </summary>
	public void CopyFrom(SecurityParameters a) {
		ClientRandom = a.ClientRandom;
		ClientVersion = a.ClientVersion;
		CertificateRequested = a.CertificateRequested;
		CipherSuites = a.CipherSuites;
		SessionId = a.SessionId;
		LocalRsaParameters = a.LocalRsaParameters;
		HasLocalRsaParameters = a.HasLocalRsaParameters;
		LocalCertificate = a.LocalCertificate;
		PeerCertificate = a.PeerCertificate;
		Version = a.Version;
		ServerRandom = a.ServerRandom;
		MasterSecret = a.MasterSecret;
		PrfHashType = a.PrfHashType;
	}
	/// <summary>
	/// True only when the read cipher is an export suite and there is either no local certificate
	/// or one larger than 512 bits.
	/// </summary>
	public bool IsExportRsa() {
		return ReadState.cipher.IsExport() && (LocalCertificate == null || LocalCertificate.GetKeySizeInBits() > 512);
	}
	/// <summary>
	/// Produces fresh 512-bit RSA parameters through CryptoProvider.
	/// </summary>
	public static System.Security.Cryptography.RSAParameters GenerateRsaKey() {
		return CryptoProvider.GenerateRsaParameters(512);
	}
	/// <summary>
	/// Forms the seed as label b followed by c, then derives d bytes from secret a. An empty b
	/// leaves c as the seed unchanged, and because Concat returns b itself when c is empty, neither
	/// case allocates.
	/// </summary>
	public byte[] Prf(byte[] a, byte[] b, byte[] c, int d) {
		byte[] e = c;
		if (b.Length != 0) {
			e = TlsConstants.Concat(b, c);
		}
		return DeriveMasterSecret(a, e, d);
	}
	/// <summary>
	/// The SSL 3.0 check comes first, so PrfHashType is ignored for that version. PrfHashType 1 and
	/// 2 pick the SHA-256 and SHA-384 PRFs. Every other value, including 0, falls through to
	/// ComputeTlsPrf.
	/// </summary>
	public byte[] DeriveMasterSecret(byte[] a, byte[] b, int c) {
		if (IsSsl3()) {
			return KeyDerivation.DeriveSsl3Key(a, b, c);
		}
		if (PrfHashType == 1) {
			return KeyDerivation.ComputeTlsPrfSha256(a, b, c);
		}
		if (PrfHashType == 2) {
			return KeyDerivation.ComputeTlsPrfSha384(a, b, c);
		}
		return KeyDerivation.ComputeTlsPrf(a, b, c);
	}
	/// <summary>
	/// RSA parameters installed with SetRsaKey take priority over the peer certificate for
	/// encryption. Without them, the peer certificate must be present.
	/// </summary>
	public byte[] EncryptPremaster(byte[] a) {
		if (HasLocalRsaParameters) {
			CryptoProvider b = new CryptoProvider();
			b.ImportRsaParameters(LocalRsaParameters);
			return b.EncryptRsaPkcs1(a);
		}
		return SignatureHelper.EncryptWithPublicKey(PeerCertificate, a);
	}
	/// <summary>
	/// Uses the same precedence as EncryptPremaster: the installed RSA parameters come first, and
	/// otherwise the local certificate's private key is used.
	/// </summary>
	public byte[] DecryptPremaster(byte[] a) {
		if (HasLocalRsaParameters) {
			CryptoProvider b = new CryptoProvider();
			b.ImportRsaParameters(LocalRsaParameters);
			return b.DecryptRsaPkcs1(a);
		}
		return SignatureHelper.DecryptWithPrivateKey(LocalCertificate, a);
	}
	/// <summary>
	/// Verifies against the peer certificate. Note that b is passed to the helper ahead of a, so
	/// the argument order here differs from the helper's.
	/// </summary>
	public bool VerifySignature(byte[] a, byte[] b, string c, bool d) {
		return SignatureHelper.VerifyDataWithOptions(PeerCertificate, b, a, c, d, -1, true);
	}
	/// <summary>
	/// Signs a with the local certificate, so LocalCertificate has to be set first.
	/// </summary>
	public byte[] Sign(byte[] a, string b, bool c) {
		return SignatureHelper.SignDataWithOptions(LocalCertificate, a, b, c, true, 1);
	}

	/// <summary>
	/// Examines only the first byte and drops it if it is zero. {0x00, 0x7F} becomes {0x7F}, but
	/// {0x00, 0x00, 0x05} becomes {0x00, 0x05}. An empty array throws IndexOutOfRangeException on
	/// a[0].
	/// </summary>
	public static byte[] StripLeadingZeros(byte[] a) {
		if (a[0] == 0) {
			byte[] b = new byte[a.Length - 1];
			App.CertificateStorage.ArrayUtil.Copy(a, 1, b, 0, b.Length);
			return b;
		}
		return a;
	}
	/// <summary>
	/// True only under TLS 1.3 and only for 0x0804, 0x0805 or 0x0806. The same IDs under TLS 1.2
	/// return false.
	/// </summary>
	public bool IsPssScheme(int a) {
		return IsTls13() && (a == 0x0804 || a == 0x0805 || a == 0x0806);
	}
}

}
