/*
 * Converts between the ASN.1 structures of public keys, certificate requests and request
 * attributes and the key objects, report text and key files used elsewhere in the signing code.
 * ImportPublicKey, FormatKeyDetails and GetPublicKeyParameters each pick the key kind from the
 * runtime type of keyParser. ParseCertificateRequest chains PEM or file loading, DER parsing, a
 * signature check through GetPublicKeyParameters and HashAlgorithmFromOid, and then builds a
 * Certificate2 whose extensions come from GetCertificateAttributes and BuildExtensionList. The
 * Format methods build an indented text report on top of FormatHexGrouped. The key-file methods
 * import a KeyStoreEntry, turn it into a key record with BuildKeyRecord, and write PEM, encrypted
 * PKCS#8 or a line-based key file with its own MAC and optional AES-256-CBC layer.
 */
using System;
using App.Core;

namespace PdfSigning {

internal partial class CertificateBuilder  {

	/// <summary>
	/// Builds a key object from a parsed SubjectPublicKeyInfo and picks RSA, DSA or EC/EdDSA by the
	/// runtime type of keyParser: an RSA sequence, a bare integer or a bit string. Any exception
	/// inside a branch becomes PdfException 280 with a generic message, so the original cause is
	/// not passed on. A keyParser of any other type also fails with 280.
	/// </summary>
	public static IPublicKeyInfo ImportPublicKey(SubjectPublicKeyInfo keyInfo)
	{
		IPublicKeyInfo result = null;
		Asn1Element2 keyData = keyInfo.keyParser;
		if ((object)keyData is RsaPublicKeyInfo) {
			try {
				AsymmetricKeyFactory factory = GetHashAlgorithmInstance("RSA");
				BigNumber modulus = new BigNumber(1, ((RsaPublicKeyInfo)keyData).modulus.Content);
				BigNumber exponent = new BigNumber(1, ((RsaPublicKeyInfo)keyData).exponent.Content);
				result = factory.CreatePublicKey(new RsaKeyParameters(modulus, exponent));
			} catch (System.Exception) {
				string message = "Could not validate key data.";
				throw new PdfException(280, message);
			}
		} else if ((object)keyData is Asn1RawInteger) {
			try {
				DerReaderHelper parameters = new DerReaderHelper();
				// In the integer form, P, Q and G are not in the key itself but in the algorithm
				// identifier parameters, which are re-encoded and decoded as a separate structure.
				parameters.DecodeComplete(keyInfo.algorithmIdentifier.parameters.GetEncodedBytes());
				BigNumber publicValue = new BigNumber(1, ((Asn1RawInteger)keyData).Content);
				BigNumber primeP = new BigNumber(1, parameters.DomainPrime.Content);
				BigNumber primeQ = new BigNumber(1, parameters.DomainSubPrime.Content);
				BigNumber generator = new BigNumber(1, parameters.DomainGenerator.Content);
				KeyParameters dsaKey = new DsaPublicKeySpec(publicValue, primeP, primeQ, generator);
				result = GetHashAlgorithmInstance("DSA").CreatePublicKey(dsaKey);
			} catch (System.Exception) {
				string message = "Could not validate key data.";
				throw new PdfException(280, message);
			}
		} else if ((object)keyData is Asn1BitString) {
			try {
				string oid = "";
				// The curve OID comes from the algorithm parameters when they are encoded. When
				// they are absent, the algorithm OID itself is used instead.
				Asn1Element2 element = keyInfo.algorithmIdentifier.parameters;
				if (element.IsEncoded) {
					oid = ((Asn1ObjectIdentifier)element).ObjectId;
				}
				if (!element.IsEncoded) {
					element = keyInfo.algorithmIdentifier.algorithmId;
					oid = ((Asn1ObjectIdentifier)element).ObjectId;
				}
				int curveId = EccCurveParams.GetCurveId(oid);
				// The four listed OIDs take the EdDSA path, where the bit string content is used
				// as the raw public key. Every other OID is treated as an EC curve whose point is
				// split into X and Y.
				if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113") || oid.Equals("1.3.101.110") || oid.Equals("1.3.101.111")) {
					EdDsaAlgorithm algorithm = new EdDsaAlgorithm(curveId);
					result = new EdDsaPublicKey(keyData.Content, algorithm);
				} else {
					EcDomainParameters domain = EcKeyData.GetCurveParameters(curveId);
					// A leading zero octet is trimmed from the point before curve._lid receives
					// it, and PointX and PointY are read only after that call.
					byte[] point = CryptoHelper2.TrimLeadingZero(keyData.Content);
					EccCurveParams curve = new EccCurveParams();
					curve.SetCurveOid(oid);
					curve._lid(point);
					result = new EcPublicKey(new BigNumber(1, curve.PointX), new BigNumber(1, curve.PointY), domain, oid);
				}
			} catch (System.Exception) {
				string message = "Could not validate key data.";
				throw new PdfException(280, message);
			}
		} else {
			throw new PdfException(280, "Unrecognized public key format.");
		}
		return result;
	}

	/// <summary>
	/// Wraps the DER of the whole SubjectPublicKeyInfo, not only the key bits, as PEM with the
	/// PUBLIC KEY label and returns it as Latin-1 text.
	/// </summary>
	public static string PublicKeyToPem(SubjectPublicKeyInfo keyInfo)
	{
		return StringUtil.ToLatin1Text(StringUtil.ToPem(keyInfo.GetEncodedBytes(), "PUBLIC KEY"));
	}

	/// <summary>
	/// Only attributes whose type equals the OID tested below are read, and the first value of each
	/// is parsed as a run of extension entries. Entries from several matching attributes are all
	/// appended to one set, in order.
	/// </summary>
	public static ExtensionSet GetCertificateAttributes(Asn1Sequence attributes)
	{
		ExtensionSet result = new ExtensionSet();
		for (int index = 0; index < attributes.ChildCount(); index++) {
			PrivateKeyAttribute attribute = (PrivateKeyAttribute)attributes.GetChild(index);
			if (attribute.Type.ObjectId.Equals("1.2.840.113549.1.9.14")) {
				DerStream reader = new DerStream(attribute.Values.GetChild(0).Content);
				int position = 0;
				DerStream entry = null;
				// The loop has no count: it ends when GetSubReaderAt throws for a position past
				// the last entry, so an empty run gives no extensions.
				while (true) {
					try {
						entry = reader.GetSubReaderAt(position);
					} catch (System.Exception) {
						break;
					}
					string oid = entry.ReadOidStringAt(0);
					// When a third element is present, index 1 holds the critical flag and
					// index 2 holds the value. Otherwise the value is at index 1.
					DerStream value = entry.GetSubReaderAt(1);
					DerStream critical = null;
					// A failure reading index 2 only means the entry has two elements, so the
					// exception is swallowed and value stays at index 1.
					try {
						DerStream next = entry.GetSubReaderAt(2);
						critical = value;
						value = next;
					} catch (System.Exception) {
					}
					Extension4 extension = new Extension4();
					extension.ExtensionId.ObjectId = oid;
					extension.ExtensionValue.Content = value.Data;
					// The critical flag is kept only when the request encoded one. Otherwise the
					// extension is marked non-critical.
					extension.Critical.IsEncoded = critical != null;
					if (critical != null) {
						extension.Critical.Content = critical.Data;
					}
					result.AddChild(extension);
					position++;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Lists every attribute except the extension attribute that GetCertificateAttributes handles.
	/// Each one is written as an OID line followed by a hex dump of its first value only; further
	/// values are not printed.
	/// </summary>
	public static string FormatAttributes(string indent, Asn1Sequence attributes)
	{
		string text = "";
		for (int index = 0; index < attributes.ChildCount(); index++) {
			PrivateKeyAttribute attribute = (PrivateKeyAttribute)attributes.GetChild(index);
			string oid = attribute.Type.ObjectId;
			if (!oid.Equals("1.2.840.113549.1.9.14")) {
				text = text + indent + oid + ":\n";
				text += FormatHexGrouped(attribute.Values.GetChild(0).Content, indent + "    ", ":", false, BrainpoolP384CurveId, "\n");
			}
		}
		return text;
	}

	public static App.Core.ObjectList BuildExtensionList(ExtensionSet extensions)
	{
		App.Core.ObjectList result = new App.Core.ObjectList();
		for (int index = 0; index < extensions.ChildCount(); index++) {
			Extension4 extension = (Extension4)extensions.GetChild(index);
			// An extension is critical only when the flag was encoded and its first content byte
			// is nonzero. For example, content {0} and a missing flag both give false.
			result.Add(new X509Extension(extension.ExtensionId.ObjectId, extension.ExtensionValue.Content,
				extension.Critical.GetEncoded() && extension.Critical.Content[0] != 0));
		}
		return result;
	}

	/// <summary>
	/// Known OIDs get a readable title and unknown ones print the OID itself, each followed by a
	/// hex dump at the deeper indent. An empty list returns an empty string, so the heading line
	/// does not appear either.
	/// </summary>
	public static string FormatExtensions(string indent, App.Core.ObjectList extensions)
	{
		if (extensions.Count == 0) {
			return "";
		}
		string text = indent + "Requested Extension:\n";
		string nameIndent = indent + "    ";
		string valueIndent = indent + "        ";
		for (int index = 0; index < extensions.Count; index++) {
			X509Extension extension = (X509Extension)extensions[index];
			if (extension.GetOid().Equals("2.5.29.14")) {
				text = text + nameIndent + "X509v3 Subject Key Identifier:\n";
			} else if (extension.GetOid().Equals("2.5.29.15")) {
				text = text + nameIndent + "X509v3 Key Usage:\n";
			} else if (extension.GetOid().Equals("2.5.29.17")) {
				text = text + nameIndent + "X509 Subject Alternative Name:\n";
				// Subject alternative names are the one case decoded to text, and continue skips
				// the hex dump that every other extension gets.
				text = text + valueIndent + FormatSubjectAltNames(extension.GetValue()) + "\n";
				continue;
			} else if (extension.GetOid().Equals("2.5.29.19")) {
				text = text + nameIndent + "X509v3 Basic Constraints:\n";
			} else if (extension.GetOid().Equals("2.5.29.31")) {
				text = text + nameIndent + "X509v3 CRL Distribution Points:\n";
			} else if (extension.GetOid().Equals("2.5.29.32")) {
				text = text + nameIndent + "X509v3 Certificate Policies:\n";
			} else if (extension.GetOid().Equals("2.5.29.35")) {
				text = text + nameIndent + "X509v3 Authority Key Identifier:\n";
			} else if (extension.GetOid().Equals("2.5.29.37")) {
				text = text + nameIndent + "X509v3 Extended Key Usage:\n";
			} else {
				text = text + nameIndent + extension.GetOid() + ":\n";
			}
			text += FormatHexGrouped(extension.GetValue(), valueIndent, ":", false, BrainpoolP384CurveId, "\n");
		}
		return text;
	}

	/// <summary>
	/// Decodes a DER set of OIDs and joins their dotted strings with a comma and a space, so two
	/// entries give "a, b". Null or empty input returns an empty string without decoding.
	/// </summary>
	public static string FormatNameList(byte[] data) {
		if (data == null || data.Length == 0) {
			return "";
		}
		string text = "";
		ExtendedKeyUsageSet usages = new ExtendedKeyUsageSet();
		usages.DecodeComplete(data);
		for (int index = 0; index < usages.ChildCount(); index++) {
			text = text + (text.Length > 0 ? ", " : "") + ((Asn1ObjectIdentifier)usages.GetChild(index)).ObjectId;
		}
		return text;
	}

	/// <summary>
	/// Reverse of FormatNameList. Each comma-separated part is trimmed and stored as an OID, and
	/// the set is returned as DER, so "a, b" and "a,b" encode the same.
	/// </summary>
	public static byte[] ParseNameList(string list) {
		ExtendedKeyUsageSet usages = new ExtendedKeyUsageSet();
		string[] names = StringUtil.Split(list, ",");
		foreach (string name in names) {
			string trimmed = name.Trim();
			Asn1ObjectIdentifier oid = new Asn1ObjectIdentifier();
			oid.ObjectId = trimmed;
			usages.AddChild(oid);
		}
		return usages.GetEncodedBytes();
	}

	/// <summary>
	/// Decodes a DER bit string, reads its content bytes as an integer through
	/// StringUtil.BytesToInt and keeps only the ByteMask bits. Null or empty input gives 0 without
	/// decoding.
	/// </summary>
	public static int ComputeChecksum(byte[] data)
	{
		if (data == null || data.Length == 0) {
			return 0;
		}
		Asn1BitString bits = new Asn1BitString();
		bits.DecodeComplete(data);
		return StringUtil.BytesToInt(bits.Content, 0, bits.Content.Length) & ByteMask;
	}

	/// <summary>
	/// Each trimmed part is compared with every KeyUsageNames entry through StringUtil._H5A. Each
	/// match ORs in the KeyUsageBits value at the same index. Unmatched parts are ignored, and
	/// repeated names do not change the result.
	/// </summary>
	public static int PurposeNamesToFlags(string names)
	{
		int flags = 0;
		string[] parts = StringUtil.Split(names, ",");
		foreach (string part in parts) {
			string name = part.Trim();
			for (int index = 0; index < KeyUsageNames.Length; index++) {
				if (StringUtil._H5A(name, KeyUsageNames[index])) {
					flags |= KeyUsageBits[index];
				}
			}
		}
		return flags;
	}

	/// <summary>
	/// Reverse of PurposeNamesToFlags. KeyUsageNames and KeyUsageBits must be parallel arrays with
	/// a name and its bits at the same index.
	/// </summary>
	public static string FlagsToPurposeNames(int flags)
	{
		if (flags == 0) {
			return "";
		}
		string text = "";
		for (int index = 0; index < KeyUsageBits.Length; index++) {
			// A name is printed only when every bit of its entry is set in flags.
			if ((flags & KeyUsageBits[index]) == KeyUsageBits[index]) {
				if (text.Length > 0) {
					text += ", ";
				}
				text += KeyUsageNames[index];
			}
			// Each known entry's bits are cleared whether or not the entry matched, so after the
			// loop flags holds only bits that no entry covers.
			flags &= ~KeyUsageBits[index];
		}
		if (flags != 0) {
			if (text.Length > 0) {
				text += ", ";
			}
			// Leftover bits are appended as hex. A value with one known bit and one uncovered bit
			// therefore prints the name, a comma, then Other Purposes with the hex.
			text = text + "Other Purposes: " + StringUtil.ToHex(flags, 4);
		}
		return text;
	}

	/// <summary>
	/// Reads a whole file into memory in 64 KiB chunks. A path rejected by
	/// CoreUtilities.IsWellFormedPath returns SecurityProviderBase.EmptyBytes instead of throwing,
	/// and any read failure becomes PdfException 305 naming the file.
	/// </summary>
	public static byte[] ReadFileBytes(string path)
	{
		App.Core.FileInfoWrapper file = new App.Core.FileInfoWrapper(path);
		if (!CoreUtilities.IsWellFormedPath(path)) {
			return SecurityProviderBase.EmptyBytes;
		}
		ByteBuffer buffer = new ByteBuffer();
		byte[] chunk = new byte[65536];
		int read = 0;
		App.Core.ByteBuffer stream = null;
		try {
			stream = new App.Core.ByteBuffer(file);
			while ((read = stream.Read(chunk)) > 0) {
				buffer.AppendRange(chunk, 0, read);
			}
			stream.Close();
		} catch (System.Exception) {
			throw new PdfException(305, "Could not read file (" + file.GetName() + ").");
		} finally {
			// The finally block closes the stream again on every path, and close errors are
			// swallowed so they cannot replace an exception already being thrown.
			if (stream != null) {
				try {
					stream.Close();
				} catch (System.Exception) {
				}
			}
		}
		return buffer.ToByteArray();
	}

	/// <summary>
	/// Accepts PEM text, DER carried as text, or a path to a file holding either. It checks the
	/// request signature and returns a Certificate2 filled from the request key, subject and
	/// requested extensions. When details has at least one slot, details[0] receives a text report
	/// of the request.
	/// </summary>
	public static Certificate2 ParseCertificateRequest(string csr, string[] details)
	{
		Certificate2 result = null;
		byte[] der;
		CertificateRequest request;
		App.Core.ObjectList extensions;
		// Text that passes the path check is replaced by the file contents, and read errors are
		// rewrapped as PdfException 303.
		if (CoreUtilities.IsWellFormedPath(csr)) {
			try {
				csr = StringUtil.BytesAsText(ReadFileBytes(csr));
			} catch (System.Exception ex) {
				throw new PdfException(303, "Failed to open CSR file. (Error: " + PdfException.GetMessage(ex) + ")");
			}
		}
		// Both PEM labels are tried in turn; when neither is found, the string itself is converted
		// to the DER bytes.
		der = GetPemPayload(csr, "NEW CERTIFICATE REQUEST");
		if (der == null) {
			der = GetPemPayload(csr, "CERTIFICATE REQUEST");
		}
		if (der == null) {
			der = StringUtil.ToBytes(csr);
		}
		request = new CertificateRequest();
		try {
			request.DecodeComplete(der);
		} catch (System.Exception ex) {
			throw new PdfException(0, "Failed to parse CSR ASN.1 data. (Error: " + PdfException.GetMessage(ex) + ")");
		}
		try {
			// The signed span is cut from the raw DER rather than re-encoded from the parsed
			// request, so the hash covers the bytes exactly as received.
			DerStream reader = new DerStream(der);
			byte[] requestInfo = reader.ReadBytesAt(0);
			reader = new DerStream(requestInfo);
			reader.SeekToIndex(1);
			byte[] signedData = StringUtil.CopyRange(requestInfo, 0, reader.GetPosition());
			CryptoEngine verifier = new CryptoEngine();
			// GetPublicKeyParameters throws for keys other than RSA and DSA, and
			// HashAlgorithmFromOid throws for unlisted OIDs. Both are caught below, so such
			// requests fail with the CSR signature error.
			object publicKey = GetPublicKeyParameters(request.RequestInfo.SubjectKeyInfo);
			string hashAlgorithm = HashAlgorithmFromOid(request.SignatureAlgorithm.algorithmId.ObjectId);
			byte[] hash = CryptoEngine.ComputeHash(hashAlgorithm, signedData);
			if (publicKey is System.Security.Cryptography.RSAParameters) {
				verifier.ImportRsaParameters((System.Security.Cryptography.RSAParameters)publicKey);
				if (!verifier.VerifyHash(CryptoHelper2.TrimLeadingZero(request.SignatureValue.Content), hash, hashAlgorithm)) {
					throw new System.Exception("Verify Failed.");
				}
			} else if (publicKey is System.Security.Cryptography.DSAParameters) {
				verifier.ImportDsaParameters((System.Security.Cryptography.DSAParameters)publicKey);
				if (!verifier.VerifyDsa(CryptoHelper2.TrimLeadingZero(request.SignatureValue.Content), hash, hashAlgorithm)) {
					throw new System.Exception("Verify Failed.");
				}
			}
		} catch (System.Exception ex) {
			throw new PdfException(0, "Failed to verify CSR signature. (Error: " + PdfException.GetMessage(ex) + ")");
		}
		// The certificate is seeded with the request public key in PEM form and then filled from
		// the request fields.
		result = new Certificate2(StringUtil.ToBytes(PublicKeyToPem(request.RequestInfo.SubjectKeyInfo)));
		result.GetCertificate().SetIsEnabled(true);
		result.GetCertificate().SetVersion(request.RequestInfo.RequestVersion.Value + "");
		result.GetCertificate().SetSignatureAlgorithm(GetSignatureAlgorithmName(request.SignatureAlgorithm.algorithmId.ObjectId));
		result.GetCertificate().SetSubject(EncodeBuffer(request.RequestInfo.RequestSubject.NameEntries));
		result.GetCertificate().SetSubjectAsn(EncodeBufferWrapped(request.RequestInfo.RequestSubject.NameEntries, true));
		// The extension list is built once and reused for both the certificate and the report.
		extensions = BuildExtensionList(GetCertificateAttributes(request.RequestInfo.RequestAttributes));
		result.GetCertificate().SetExtensions(extensions);
		if (details != null && details.Length != 0) {
			// The template holds {0} to {5} placeholders that are filled after concatenation from
			// values read back from the certificate built above.
			details[0] = "Certificate Request:\n    Data:\n        Version: {0} (0x{1})\n        Subject: {2}\n        Subject Public Key Info:\n            Public Key Algorithm: {3}\n                Public-Key: ({4} bit)\n" +
				FormatKeyDetails(request.RequestInfo.SubjectKeyInfo, "                ", BrainpoolP384CurveId, "\n") +
				"        Attributes:\n" +
				FormatExtensions("        ", extensions) +
				FormatAttributes("        ", request.RequestInfo.RequestAttributes) +
				"    Signature Algorithm: {5}\n" +
				FormatHexGrouped(request.SignatureValue.Content, "         ", ":", false, BrainpoolP384CurveId, "\n");
			details[0] = details[0].Replace("{0}", result.GetFriendlyName());
			details[0] = details[0].Replace("{1}", StringUtil.ToHex(request.RequestInfo.RequestVersion.Value));
			details[0] = details[0].Replace("{2}", result.GetSubjectIdentifier());
			details[0] = details[0].Replace("{3}", result.GetKeyAlgorithmName() + " (" + request.RequestInfo.SubjectKeyInfo.algorithmIdentifier.algorithmId.ObjectId + ")");
			details[0] = details[0].Replace("{4}", result.GetVersion().ToString());
			details[0] = details[0].Replace("{5}", result.GetPublicKeyHash() + " (" + request.SignatureAlgorithm.algorithmId.ObjectId + ")");
		}
		return result;
	}

	/// <summary>
	/// Writes each byte as two hex digits followed by separator, including after the last byte.
	/// indent starts every line of bytesPerLine bytes, lineEnd separates full lines, and one
	/// lineEnd always ends the output, so empty data gives only lineEnd. For example, three bytes
	/// with bytesPerLine 2 give indent, two digit pairs, lineEnd, indent, one pair, lineEnd.
	/// bytesPerLine must not be zero, because the modulo would throw.
	/// </summary>
	public static string FormatHexGrouped(byte[] data, string indent, string separator, bool upperCase, int bytesPerLine, string lineEnd)
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		int index = 0;
		char[] digits;
		digits = upperCase ? new char[]{
		'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
		} : new char[]{
		'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'
		};
		for (; index < data.Length; index++) {
			if (index % bytesPerLine == 0) {
				builder.Append(indent);
			}
			builder.Append(digits[(data[index] & 240) >> 4]);
			builder.Append(digits[data[index] & CurveBrainpoolP320r1]);
			builder.Append(separator);
			// The index + 1 < data.Length test stops a full last line from getting a second
			// lineEnd on top of the one appended after the loop.
			if ((index + 1) % bytesPerLine == 0 && index + 1 < data.Length) {
				builder.Append(lineEnd);
			}
		}
		builder.Append(lineEnd);
		return builder + "";
	}

	/// <summary>
	/// Prints the RSA modulus and exponent, or the DSA public value with P, Q and G, or the raw
	/// content for any other key type. Errors in the first two cases append Error. to the text
	/// instead of throwing, so the rest of the report is still produced.
	/// </summary>
	public static string FormatKeyDetails(SubjectPublicKeyInfo keyInfo, string indent, int bytesPerLine, string lineEnd)
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		Asn1Element2 keyData = keyInfo.keyParser;
		if ((object)keyData is RsaPublicKeyInfo) {
			try {
				builder.Append(indent + "Modulus:\n");
				builder.Append(FormatHexGrouped(((RsaPublicKeyInfo)keyData).modulus.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
				builder.Append(indent + "Exponent: ");
				BigNumber exponent = new BigNumber(1, ((RsaPublicKeyInfo)keyData).exponent.Content);
				// The exponent is shown from its low 32 bits, first in decimal and then in hex.
				builder.Append(exponent.LowInt32() + " (0x");
				builder.Append(StringUtil.ToHex(exponent.LowInt32()));
				builder.Append(")\n");
			} catch (System.Exception) {
				builder.Append(indent + "Error.");
			}
		} else if ((object)keyData is Asn1RawInteger) {
			try {
				DerReaderHelper parameters = new DerReaderHelper();
				parameters.DecodeComplete(keyInfo.algorithmIdentifier.parameters.GetEncodedBytes());
				builder.Append(indent + "pub:\n");
				builder.Append(FormatHexGrouped(((Asn1RawInteger)keyData).Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
				builder.Append(indent + "P:\n");
				builder.Append(FormatHexGrouped(parameters.DomainPrime.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
				builder.Append(indent + "Q:\n");
				builder.Append(FormatHexGrouped(parameters.DomainSubPrime.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
				builder.Append(indent + "G:\n");
				builder.Append(FormatHexGrouped(parameters.DomainGenerator.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
			} catch (System.Exception) {
				builder.Append(indent + "Error.");
			}
		} else {
			builder.Append(indent + "Data:\n");
			builder.Append(FormatHexGrouped(keyData.Content, indent + "    ", ":", false, BrainpoolP384CurveId, "\n"));
		}
		return builder + "";
	}

	/// <summary>
	/// Returns a boxed RSAParameters or DSAParameters that callers test by type. Any other key type
	/// throws PdfException 0, and parse errors inside either branch are rewrapped with a
	/// type-specific message.
	/// </summary>
	public static object GetPublicKeyParameters(SubjectPublicKeyInfo keyInfo)
	{
		Asn1Element2 keyData = keyInfo.keyParser;
		object parameters = null;
		if ((object)keyData is RsaPublicKeyInfo) {
			try {
				parameters = new System.Security.Cryptography.RSAParameters {
					Modulus = ((RsaPublicKeyInfo)keyData).modulus.Content, Exponent = ((RsaPublicKeyInfo)keyData).exponent.Content
				};
			} catch (System.Exception) {
				throw new PdfException(0, "Failed to parse RSA public key.");
			}
		} else if ((object)keyData is Asn1RawInteger) {
			try {
				DerReaderHelper domain = new DerReaderHelper();
				domain.DecodeComplete(keyInfo.algorithmIdentifier.parameters.GetEncodedBytes());
				parameters = new System.Security.Cryptography.DSAParameters { Y = ((Asn1RawInteger)keyData).Content, P = domain.DomainPrime.Content, Q = domain.DomainSubPrime.Content, G = domain.DomainGenerator.Content };
			} catch (System.Exception) {
				throw new PdfException(0, "Failed to parse DSA public key.");
			}
		} else {
			throw new PdfException(0, "Failed to parse public key.");
		}
		return parameters;
	}

	/// <summary>
	/// Maps a signature algorithm OID to the hash name that CryptoEngine.ComputeHash takes. The six
	/// listed OIDs map to four names, and any other OID throws PdfException 0 with the OID in the
	/// message.
	/// </summary>
	public static string HashAlgorithmFromOid(string oid)
	{
		if (oid.Equals("1.2.840.10040.4.3")) {
			return "SHA1";
		} else if (oid.Equals("2.16.840.1.101.3.4.3.2")) {
			return "SHA256";
		} else if (oid.Equals("1.2.840.113549.1.1.5")) {
			return "SHA1";
		} else if (oid.Equals("1.2.840.113549.1.1.11")) {
			return "SHA256";
		} else if (oid.Equals("1.2.840.113549.1.1.12")) {
			return "SHA384";
		} else if (oid.Equals("1.2.840.113549.1.1.13")) {
			return "SHA512";
		}

		throw new PdfException(0, "Unknown signature Hash algorithm: " + oid + ".");
	}

	public static byte[] EncryptPkcs8Key(string password, byte[] keyData)
	{
		// AES-256-CBC with a salt and IV of BrainpoolP384CurveId bytes each.
		byte[] salt = CryptoEngine.GenerateRandomBytes(BrainpoolP384CurveId);
		string cipherOid = "2.16.840.1.101.3.4.1.42";
		int keyLength = 32, ivLength = BrainpoolP384CurveId;
		int iterations = 2048;
		string prf = "hmacsha256";
		byte[] key = new byte[keyLength];
		byte[] iv = new byte[ivLength];
		byte[] derived;
		Asn1Writer writer;
		try {
			// One PBKDF2 call with HMAC-SHA256 and 2048 iterations yields the key and IV bytes
			// together: the first 32 become the key and the rest the IV. Derivation failures
			// become PdfException 9999 with the original message.
			derived = CryptoEngine.DerivePbkdf2(prf, StringUtil.ToBytes(password), salt, iterations, key.Length + iv.Length);
		} catch (System.Exception ex) {
			throw new PdfException(9999, ex.Message);
		}
		System.Array.Copy(derived, 0, key, 0, key.Length);
		System.Array.Copy(derived, key.Length, iv, 0, iv.Length);
		EncryptedContent content = new EncryptedContent();
		content.Algorithm.AlgorithmOid = "1.2.840.113549.1.5.13";
		// The scheme parameters record the cipher OID, the PRF OID, the salt, the iteration count
		// and the IV, so a reader can repeat the derivation.
		content.Algorithm.ParsedParameters = CreatePbkdf2Scheme(cipherOid, "1.2.840.113549.2.9", salt, iterations, iv);
		content.Data = EncryptPrivateKeyBag(keyData, cipherOid, key, iv);
		writer = new Asn1Writer();
		content.WriteEncrypted(writer);
		return writer.ToArray();
	}

	/// <summary>
	/// Gives unencrypted PEM when password is null or empty and password-wrapped PEM otherwise.
	/// Only key types 1 and 2 are handled; any other type returns an empty string.
	/// </summary>
	public static string ExportPrivateKeyPem(string pem, string password)
	{
		KeyStoreEntry entry = new KeyStoreEntry();
		ImportPemPrivateKey(entry, pem);
		if (entry.KeyType == 1) {
			RsaKeyData rsaKey = (RsaKeyData)BuildKeyRecord(entry, "");
			System.Security.Cryptography.RSAParameters parameters;
			parameters = new System.Security.Cryptography.RSAParameters();
			// A component absent from the key record stays null in the parameters rather than
			// becoming an empty array.
			parameters.Exponent = rsaKey.PublicExponent == null ? null : rsaKey.PublicExponent.ToByteArrayUnsigned();
			parameters.Modulus = rsaKey.Modulus == null ? null : rsaKey.Modulus.ToByteArrayUnsigned();
			parameters.D = rsaKey.PrivateExponent == null ? null : rsaKey.PrivateExponent.ToByteArrayUnsigned();
			parameters.DP = rsaKey.ExponentP == null ? null : rsaKey.ExponentP.ToByteArrayUnsigned();
			parameters.DQ = rsaKey.ExponentQ == null ? null : rsaKey.ExponentQ.ToByteArrayUnsigned();
			parameters.P = rsaKey.PrimeP == null ? null : rsaKey.PrimeP.ToByteArrayUnsigned();
			parameters.Q = rsaKey.PrimeQ == null ? null : rsaKey.PrimeQ.ToByteArrayUnsigned();
			parameters.InverseQ = rsaKey.Coefficient == null ? null : rsaKey.Coefficient.ToByteArrayUnsigned();
			if (StringUtil.IsNullOrEmptyText(password)) {
				return RsaToPem(parameters);
			}
			// For the encrypted form, the PEM just produced is decoded back to DER, and
			// WrapPemEncrypted then encrypts that DER under the same label.
			return StringUtil.BytesAsText(WrapPemEncrypted(StringUtil.DecodePem(StringUtil.ToBytes(RsaToPem(parameters)), "RSA PRIVATE KEY"),
			"RSA PRIVATE KEY", password));
		} else if (entry.KeyType == 2) {
			DsaKeyData dsaKey = (DsaKeyData)BuildKeyRecord(entry, "");
			System.Security.Cryptography.DSAParameters parameters;
			parameters = new System.Security.Cryptography.DSAParameters();
			parameters.P = dsaKey.PrimeP == null ? null : dsaKey.PrimeP.ToByteArrayUnsigned();
			parameters.Q = dsaKey.PrimeQ == null ? null : dsaKey.PrimeQ.ToByteArrayUnsigned();
			parameters.G = dsaKey.Generator == null ? null : dsaKey.Generator.ToByteArrayUnsigned();
			parameters.X = dsaKey.PrivateValue == null ? null : dsaKey.PrivateValue.ToByteArrayUnsigned();
			parameters.Y = dsaKey.PublicValue == null ? null : dsaKey.PublicValue.ToByteArrayUnsigned();
			if (StringUtil.IsNullOrEmptyText(password)) {
				return DsaToPem(parameters);
			}
			return StringUtil.BytesAsText(WrapPemEncrypted(StringUtil.DecodePem(StringUtil.ToBytes(DsaToPem(parameters)), "DSA PRIVATE KEY"),
			"DSA PRIVATE KEY", password));
		}
		return "";
	}

	/// <summary>
	/// Without a password the PRIVATE KEY payload is re-wrapped unchanged. With one, it is
	/// encrypted by EncryptPkcs8Key and labelled ENCRYPTED PRIVATE KEY.
	/// </summary>
	public static string ExportPkcs8Pem(string pem, string password)
	{
		byte[] keyData = StringUtil.DecodePem(StringUtil.ToBytes(pem), "PRIVATE KEY");
		if (StringUtil.IsNullOrEmptyText(password)) {
			return StringUtil.BytesAsText(StringUtil.ToPem(keyData, "PRIVATE KEY"));
		}
		return StringUtil.BytesAsText(StringUtil.ToPem(EncryptPkcs8Key(password, keyData), "ENCRYPTED PRIVATE KEY"));
	}

	/// <summary>
	/// The RSA and DSA parameters are normalized in place through ref, so the caller's entry is
	/// changed as well.
	/// </summary>
	public static SubjectPublicKeyInfo ExtractPublicKey(KeyStoreEntry entry)
	{
		SubjectPublicKeyInfo result = new SubjectPublicKeyInfo();
		if (entry.IsRsa()) {
			CryptoHelper2.NormalizeRsaParameters(ref entry.RsaParameters);
		}
		if (entry.IsDsa()) {
			CryptoHelper2.NormalizeDsaParameters(ref entry.DsaParameters);
		}
		// The PEM text from ExportPkcs8Unencrypted is decoded with the PUBLIC KEY label and parsed
		// into the result.
		byte[] der = StringUtil.DecodePem(StringUtil.ToBytes(ExportPkcs8Unencrypted(entry)), "PUBLIC KEY");
		result.DecodeComplete(der);
		return result;
	}

	/// <summary>
	/// Reverse of ExtractPublicKey: the structure is re-encoded as PEM and loaded into the entry
	/// through LoadPemKey.
	/// </summary>
	public static void StorePublicKey(KeyStoreEntry entry, SubjectPublicKeyInfo keyInfo)
	{
		string pem = StringUtil.ToLatin1Text(StringUtil.ToPem(keyInfo.GetEncodedBytes(), "PUBLIC KEY"));
		LoadPemKey(entry, pem);
	}

	/// <summary>
	/// ParsePpkFromData and ParsePpkFromText run the same steps: import the text as a PEM private
	/// key, then build the record with an empty provider name.
	/// </summary>
	public static AsymmetricKeyBase ParsePpkFromData(string data)
	{
		KeyStoreEntry entry = new KeyStoreEntry();
		ImportPemPrivateKey(entry, data);
		return BuildKeyRecord(entry, "");
	}

	/// <summary>
	/// ParseOpenSshFromText and ParseOpenSshFromData run the same steps: load the text as a PEM
	/// public key, then build the record with an empty provider name.
	/// </summary>
	public static AsymmetricKeyBase ParseOpenSshFromText(string text)
	{
		KeyStoreEntry entry = new KeyStoreEntry();
		LoadPemPublicKey(entry, text);
		return BuildKeyRecord(entry, "");
	}

	public static AsymmetricKeyBase ParsePpkFromText(string text)
	{
		KeyStoreEntry entry = new KeyStoreEntry();
		ImportPemPrivateKey(entry, text);
		return BuildKeyRecord(entry, "");
	}

	public static AsymmetricKeyBase ParseOpenSshFromData(string data)
	{
		KeyStoreEntry entry = new KeyStoreEntry();
		LoadPemPublicKey(entry, data);
		return BuildKeyRecord(entry, "");
	}

	/// <summary>
	/// Dispatches on KeyType: 1 RSA, 2 DSA, 3 EC, 4 EdDSA. Null or empty components are left unset,
	/// so a public-only entry gives a public-only record. Any other KeyType returns null.
	/// </summary>
	public static AsymmetricKeyBase BuildKeyRecord(KeyStoreEntry entry, string provider)
	{
		AsymmetricKeyBase result = null;
		if (entry.KeyType == 1) {
			RsaKeyData rsaKey = new RsaKeyData();
			if (entry.RsaParameters.Modulus != null && entry.RsaParameters.Modulus.Length != 0) {
				rsaKey.Modulus = new BigNumber(1, entry.RsaParameters.Modulus);
			}
			if (entry.RsaParameters.Exponent != null && entry.RsaParameters.Exponent.Length != 0) {
				rsaKey.PublicExponent = new BigNumber(1, entry.RsaParameters.Exponent);
			}
			if (entry.RsaParameters.D != null && entry.RsaParameters.D.Length != 0) {
				rsaKey.PrivateExponent = new BigNumber(1, entry.RsaParameters.D);
			}
			if (entry.RsaParameters.P != null && entry.RsaParameters.P.Length != 0) {
				rsaKey.PrimeP = new BigNumber(1, entry.RsaParameters.P);
			}
			if (entry.RsaParameters.Q != null && entry.RsaParameters.Q.Length != 0) {
				rsaKey.PrimeQ = new BigNumber(1, entry.RsaParameters.Q);
			}
			if (entry.RsaParameters.DP != null && entry.RsaParameters.DP.Length != 0) {
				rsaKey.ExponentP = new BigNumber(1, entry.RsaParameters.DP);
			}
			if (entry.RsaParameters.DQ != null && entry.RsaParameters.DQ.Length != 0) {
				rsaKey.ExponentQ = new BigNumber(1, entry.RsaParameters.DQ);
			}
			if (entry.RsaParameters.InverseQ != null && entry.RsaParameters.InverseQ.Length != 0) {
				rsaKey.Coefficient = new BigNumber(1, entry.RsaParameters.InverseQ);
			}
			rsaKey.ImportWithProvider(provider);
			result = rsaKey;
		} else if (entry.KeyType == 3) {
			EcKeyData ecKey = new EcKeyData();
			ecKey.CurveId = entry.EcParameters.Curve;
			// When only the private scalar is present, the public point is computed first and
			// stored in the entry, which changes the caller's entry.
			if (entry.EcParameters.HasPrivateKey() && !entry.EcParameters.HasPublicKey()) {
				entry.EcParameters.ComputePublicKey();
			}
			if (entry.EcParameters.HasPublicKey()) {
				ecKey.PublicX = new BigNumber(1, entry.EcParameters.PointX);
				ecKey.PublicY = new BigNumber(1, entry.EcParameters.PointY);
			}
			if (entry.EcParameters.HasPrivateKey()) {
				ecKey.PrivateValue = new BigNumber(1, entry.EcParameters.PrivateScalar);
			}
			ecKey.ImportEcKey(provider);
			result = ecKey;
		} else if (entry.KeyType == 4) {
			// The EdDSA record carries the entry's comment property, and a missing comment becomes
			// an empty string.
			string comment = (string)CoreUtilities.SyncGet(entry.Properties, "comment");
			if (entry.EdParameters.HasPrivateKey() && !entry.EdParameters.HasPublicKey()) {
				entry.EdParameters.ComputePublicKey();
			}
			result = new EdDsaKeyData(entry.EdParameters.Curve,
			entry.EdParameters.PublicKey, entry.EdParameters.PrivateKey, comment == null ? "" : comment, provider);
		} else if (entry.KeyType == 2) {
			DsaKeyData dsaKey = new DsaKeyData();
			if (entry.DsaParameters.P != null && entry.DsaParameters.P.Length != 0) {
				dsaKey.PrimeP = new BigNumber(1, entry.DsaParameters.P);
			}
			if (entry.DsaParameters.Q != null && entry.DsaParameters.Q.Length != 0) {
				dsaKey.PrimeQ = new BigNumber(1, entry.DsaParameters.Q);
			}
			if (entry.DsaParameters.G != null && entry.DsaParameters.G.Length != 0) {
				dsaKey.Generator = new BigNumber(1, entry.DsaParameters.G);
			}
			if (entry.DsaParameters.Y != null && entry.DsaParameters.Y.Length != 0) {
				dsaKey.PublicValue = new BigNumber(1, entry.DsaParameters.Y);
			}
			if (entry.DsaParameters.X != null && entry.DsaParameters.X.Length != 0) {
				dsaKey.PrivateValue = new BigNumber(1, entry.DsaParameters.X);
			}
			dsaKey.ImportWithProvider(provider);
			result = dsaKey;
		}
		return result;
	}

	/// <summary>
	/// Writes a header naming the key type, encryption and comment, then the encoded public and
	/// private blobs with their line counts, then a MAC line. password and comment must not be
	/// null. An empty password writes the private blob unencrypted, with encryption none.
	/// </summary>
	public static byte[] ExportPuttyKeyFile(KeyStoreEntry entry, string password, string comment)
	{
		string keyType = "";
		string keyComment = comment;
		string mac = "";
		string encryption = password.Length > 0 ? "aes256-cbc" : "none";
		TlsBuffer privateBlob = new TlsBuffer();
		TlsBuffer publicBlob = new TlsBuffer();
		Asn1Time time = new Asn1Time();
		int algorithm = entry.KeyType;
		TextBuilder privateData;
		DigestWriter privateEncoder;
		string publicLines, privateLines;
		if (algorithm == 1) {
			keyType = RsaAlgorithmName;
			// An empty comment is replaced by a type prefix plus the current UTC date as yyyyMMdd,
			// and each branch applies the same rule.
			if (keyComment.Length == 0) {
				keyComment = "rsa-key-" + time.FormatUtc("yyyyMMdd");
			}
			// The public blob holds the type name followed by the public values in a fixed order,
			// and the private blob holds D, P, Q and the coefficient. Changing either order
			// changes the file layout.
			publicBlob.WriteString(RsaAlgorithmName);
			publicBlob.WriteBlob(entry.RsaParameters.Exponent);
			publicBlob.WriteBlob(entry.RsaParameters.Modulus);
			privateBlob.WriteBlob(entry.RsaParameters.D);
			privateBlob.WriteBlob(entry.RsaParameters.P);
			privateBlob.WriteBlob(entry.RsaParameters.Q);
			privateBlob.WriteBlob(entry.RsaParameters.InverseQ);
		} else if (algorithm == 2) {
			keyType = DssAlgorithmName;
			if (keyComment.Length == 0) {
				keyComment = "dsa-key-" + time.FormatUtc("yyyyMMdd");
			}
			publicBlob.WriteString(DssAlgorithmName);
			publicBlob.WriteBlob(entry.DsaParameters.P);
			publicBlob.WriteBlob(entry.DsaParameters.Q);
			publicBlob.WriteBlob(entry.DsaParameters.G);
			publicBlob.WriteBlob(entry.DsaParameters.Y);
			privateBlob.WriteBlob(entry.DsaParameters.X);
		} else if (algorithm == 3) {
			if (keyComment.Length == 0) {
				keyComment = "ecdsa-key-" + time.FormatUtc("yyyyMMdd");
			}
			int curve = entry.EcParameters.Curve;
			// Only curves 0, 1 and 2 can be written; any other EC curve fails with PdfException
			// 283.
			if (curve == 0) {
				keyType = EcdsaP256KeyType;
				publicBlob.WriteString(EcdsaP256KeyType);
				publicBlob.WriteString("nistp256");
			} else if (curve == 1) {
				keyType = EcdsaP384KeyType;
				publicBlob.WriteString(EcdsaP384KeyType);
				publicBlob.WriteString("nistp384");
			} else if (curve == 2) {
				keyType = EcdsaP521KeyType;
				publicBlob.WriteString(EcdsaP521KeyType);
				publicBlob.WriteString("nistp521");
			} else {
				throw new PdfException(283, "Unsupported algorithm.");
			}
			byte[] point = entry.EcParameters.EncodePoint(false);
			publicBlob.WriteBlob(point);
			privateBlob.WriteBigIntegerBytes(entry.EcParameters.PrivateScalar, 0, entry.EcParameters.PrivateScalar.Length);
		} else if (algorithm == 4) {
			byte[] publicKey = entry.EdParameters.PublicKey;
			// Curve 3 selects the Ed25519 key type and comment prefix, and any other curve value
			// is written as Ed448.
			string edKeyType = entry.EdParameters.Curve == 3 ? Ed25519KeyType : Ed448KeyType;
			keyType = edKeyType;
			if (keyComment.Length == 0) {
				keyComment = (entry.EdParameters.Curve == 3 ? "ed25519-key-" : "ed448-key-") + time.FormatUtc("yyyyMMdd");
			}
			publicBlob.WriteString(edKeyType);
			publicBlob.WriteBlob(publicKey);
			byte[] privateKey = entry.EdParameters.PrivateKey;
			// The Ed private key is written as its length followed by its raw bytes.
			privateBlob.WriteInt32(privateKey.Length);
			privateBlob.WriteBytes(privateKey);
		} else {
			throw new PdfException("Unsupported key algorithm.");
		}

		if (password.Length > 0) {
			// With a password, the private blob is padded up to the next multiple of
			// BrainpoolP384CurveId bytes so that CBC without a padding mode can encrypt it. A
			// length already on a multiple gets no padding. The pad bytes are the leading bytes of
			// the SHA-1 of the unpadded blob.
			int padding = (privateBlob.GetDataLength() + BrainpoolP384CurveId - 1) / BrainpoolP384CurveId * BrainpoolP384CurveId - privateBlob.GetDataLength();
			if (padding > 0) {
				try {
					byte[] hash = CryptoEngine.ComputeHash("SHA1", privateBlob.ToByteArray());
					privateBlob.WriteRange(hash, 0, padding);
				} catch (System.Exception ex) {
					throw new PdfException(283, PdfException.GetMessage(ex));
				}
			}
		}
		// The MAC is computed after padding and before encryption, so it covers the padded
		// plaintext blob together with the type, encryption name, comment and public blob. Its
		// HMAC-SHA1 key is the SHA-1 of the fixed label, followed by the password when one is
		// given.
		try {
			TextBuilder macKey = new TextBuilder();
			macKey.SetText("putty-private-key-file-mac-key");
			if (password.Length > 0) {
				macKey.AppendText(password);
			}
			TlsBuffer macData = new TlsBuffer();
			macData.WriteString(keyType);
			macData.WriteString(encryption);
			macData.WriteString(keyComment);
			macData.WriteBlob(publicBlob.ToByteArray());
			macData.WriteBlob(privateBlob.ToByteArray());
			CryptoEngine hmac = new CryptoEngine();
			hmac.InitializeHmac("HMACSHA1", CryptoEngine.ComputeHash("SHA1", macKey.ToBytes()));
			hmac.UpdateHmacRange(macData.ToByteArray(), 0, macData.GetDataLength(), true);
			mac = StringUtil.BytesToHex(hmac.FinishHmac());
		} catch (System.Exception ex) {
			throw new PdfException(283, PdfException.GetMessage(ex));
		}
		privateData = new TextBuilder();
		if (password.Length > 0) {
			try {
				// The AES-256 key comes from two SHA-1 hashes of a 32-bit counter, first 0 and
				// then 1, each followed by the password. CurveBrainpoolP224t1 bytes are taken from
				// the first hash and CurveBrainpoolP192r1 bytes from the second.
				byte[] key = new byte[32];
				byte[] iv = new byte[BrainpoolP384CurveId];
				byte[] data = privateBlob.ToByteArray();
				if (StringUtil._H5A(encryption, "aes256-cbc")) {
					CryptoEngine cipher = new CryptoEngine();
					TlsBuffer keyInput = new TlsBuffer();
					keyInput.WriteInt32(0);
					keyInput.WriteBytes(StringUtil.ToBytes(password));
					byte[] keyPart1 = CryptoEngine.ComputeHash("SHA1", keyInput.ToByteArray());
					keyInput.Clear();
					keyInput.WriteInt32(1);
					keyInput.WriteBytes(StringUtil.ToBytes(password));
					byte[] keyPart2 = CryptoEngine.ComputeHash("SHA1", keyInput.ToByteArray());
					System.Array.Copy(keyPart1, 0, key, 0, CurveBrainpoolP224t1);
					System.Array.Copy(keyPart2, 0, key, CurveBrainpoolP224t1, CurveBrainpoolP192r1);
					App.Core.ArrayHelper.Fill<byte>(iv, 0);
					// The IV is cleared and no cipher padding is used, so the blob must already be
					// a whole number of blocks, which the padding step above provides.
					cipher.InitializeSymmetric("aes", key, iv, false, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None);
					try {
						data = cipher.EncryptBlocks(data, 0, data.Length, true);
						privateData.AppendBytes(data);
					} catch (System.Exception ex) {
						throw new PdfException(283, PdfException.GetMessage(ex));
					}
				}
			} catch (System.Security.Cryptography.CryptographicException ex) {
				throw new PdfException(271, "Failed to encode PPK private key: " + PdfException.GetMessage(ex));
			}
		} else {
			privateData.AppendBytes(privateBlob.ToByteArray());
		}

		DigestWriter publicEncoder = new DigestWriter(null, new object());
		privateEncoder = new DigestWriter(null, new object());
		// Both blobs are encoded in 64-character lines. The trailing CRLF is cut from each result
		// because the file template adds its own line break after them.
		publicEncoder.SetInput(publicBlob.ToByteArray(), 0, publicBlob.GetDataLength());
		publicEncoder.SetFormat(1);
		publicEncoder.SetLineLength(64);
		publicEncoder.SetLineBreak(2);
		privateEncoder.SetInput(privateData.ToBytes(), 0, privateData.TextLength());
		privateEncoder.SetFormat(1);
		privateEncoder.SetLineLength(64);
		privateEncoder.SetLineBreak(2);
		publicLines = StringUtil.ToLatin1Text(publicEncoder.Encode());
		if (publicLines.EndsWith("\r\n", System.StringComparison.Ordinal)) {
			publicLines = StringUtil.SubstringRange(publicLines, 0, publicLines.Length - 2);
		}
		privateLines = StringUtil.ToLatin1Text(privateEncoder.Encode());
		if (privateLines.EndsWith("\r\n", System.StringComparison.Ordinal)) {
			privateLines = StringUtil.SubstringRange(privateLines, 0, privateLines.Length - 2);
		}
		// Each line count rounds the byte length up to whole 48-byte groups; for example, a
		// 279-byte public blob gives (279 + 47) / 48 = 6. With a password, the private count uses
		// the encrypted length.
		return StringUtil.ToBytes(
		"PuTTY-User-Key-File-2: " + keyType + "\r\nEncryption: " + encryption + "\r\nComment: " +
		keyComment + "\r\nPublic-Lines: " +
		((publicBlob.GetDataLength() + 47) / 48).ToString() + "\r\n" +
		publicLines + "\r\nPrivate-Lines: " + ((privateData.TextLength() + 47) / 48).ToString() + "\r\n" +
		privateLines + "\r\nPrivate-MAC: " + mac + "\r\n");
	}
}
}
