/*
 * Converts public and private keys between decoded ASN.1 structures, key objects, platform
 * parameter structs, PEM text and the PuTTY key-file format, and imports certificate requests.
 * Public-key work is chosen by the runtime type of the decoded key element: an RSA key, a bare
 * integer read as DSA, or a bit string read as an EC or EdDSA point. ImportCertificateRequest
 * chains several of these steps. It reads PEM, DER or a file, checks the signature using
 * GetPublicKeyParameters and GetHashAlgorithmName, and then fills a Certificate2 from
 * ToPemPublicKey, ReadExtensionRequests and BuildExtensionList, with an optional text dump built
 * from the Format helpers. Private-key work goes through a KeyStore that LoadPemKey or
 * ParsePublicPem fills. CreateKeyFromState, ExportPrivateKey and EncodePuttyKeyFile then read that
 * KeyStore.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using App.CertificateStorage;
#pragma warning disable 1591
namespace PdfSigning2
{
	partial class CertificateHelper
	{
		/// <summary>
		/// Builds a key object for verification from the subject public key info, choosing the
		/// branch by the element type. In every branch any parse or build failure is rethrown as
		/// EngineException 280 with the same generic message, and the original exception is not
		/// kept.
		/// </summary>
		public static EcParameters CreatePublicKeyParameter(SubjectPublicKeyInfo2 _subjectKeyInfo)
		{
			EcParameters _ret = null;
			Asn1Element _pubKeyInfo = _subjectKeyInfo.PublicKey;
			if (_pubKeyInfo is RsaPublicKey2)
			{
				try
				{
					// The RSA key factory is obtained through CreateDigest with the algorithm
					// name. Modulus and exponent come straight from the content bytes of the
					// decoded RSA key.
					KeyFactory _rsaKeyMath = CreateDigest("RSA");
					BigNumber _modulus = new BigNumber(1, ((RsaPublicKey2)_pubKeyInfo).Modulus.content);
					BigNumber _exponent = new BigNumber(1, ((RsaPublicKey2)_pubKeyInfo).PublicExponent.content);

					_ret = _rsaKeyMath.CreatePublicKey(new AsymmetricKeyPair(_modulus, _exponent));
				}
				catch (Exception)
				{
					string _message = "Could not validate key data.";
					throw new EngineException(280, _message);
				}
			}
			else if (_pubKeyInfo is Asn1BigIntegerElement)
			{
				try
				{
					DssParameters _params = new DssParameters();
					// For the integer-only key element, p, q and g are not in the key itself. They
					// are in the algorithm identifier's parameters, so those parameters are
					// re-encoded and decoded as DssParameters. A missing or malformed parameter
					// field ends in error 280.
					_params.DecodeExact(_subjectKeyInfo.Algorithm.Parameters.GetEncoded());

					BigNumber _pub = new BigNumber(1, ((Asn1BigIntegerElement)_pubKeyInfo).content);
					BigNumber _p = new BigNumber(1, _params.prime.content);
					BigNumber _q = new BigNumber(1, _params.subPrime.content);
					BigNumber _g = new BigNumber(1, _params.generator.content);

					AsymmetricKeyParameter _pubKey = new DsaPublicKeySpec(_pub, _p, _q, _g);

					_ret = CreateDigest("DSA").CreatePublicKey(_pubKey);
				}
				catch (Exception)
				{
					string _message = "Could not validate key data.";
					throw new EngineException(280, _message);
				}
			}
			else if (_pubKeyInfo is Asn1BitStringElement)
			{
				try
				{
					// The curve OID is taken from the algorithm parameters when they have a known
					// length, and otherwise from the algorithm OID itself. If the chosen element
					// is not an object identifier, the cast throws and the caller sees error 280.
					string _packageName = "";
					Asn1Element _keyInfo = _subjectKeyInfo.Algorithm.Parameters;
					if (_keyInfo.lengthKnown)
						_packageName = ((Asn1ObjectIdentifierElement)_keyInfo).oidString;
					if (!_keyInfo.lengthKnown)
					{
						_keyInfo = _subjectKeyInfo.Algorithm.AlgorithmOid;
						_packageName = ((Asn1ObjectIdentifierElement)_keyInfo).oidString;
					}
					// The curve number from GetCurveId is used by both the EdDSA branch and the
					// point-decoding branch below.
					int _curve = CurveNames.GetCurveId(_packageName);
					// These four OIDs take the EdDSA path, where the bit string content is handed
					// over whole as the raw public key. Every other OID is treated as an encoded
					// curve point with X and Y coordinates.
					if (_packageName.Equals("1.3.101.112") || _packageName.Equals("1.3.101.113") || _packageName.Equals("1.3.101.110") || _packageName.Equals("1.3.101.111"))
					{
						EdDsaAlgorithm _EdDSACurveInfo = new EdDsaAlgorithm(_curve);
						_ret = new EdDsaPublicKey(_pubKeyInfo.content, _EdDSACurveInfo);
					}
					else
					{
						EcDomainParameters _curveInfo = EcKeyData.GetDomainParams(_curve);
						// One leading zero byte is dropped from the bit string content before
						// point decoding. The EdDSA branch above passes the content unchanged.
						byte[] _publicFieldBytes = CryptoHelpers.TrimLeadingZeroByte(_pubKeyInfo.content);
						CurveNames _point = new CurveNames();
						_point.SetCurveOid(_packageName);
						// DecodePoint fills X and Y on this CurveNames instance, and the next line
						// reads them. SetCurveOid must run first so the point is read against the
						// right curve.
						_point.DecodePoint(_publicFieldBytes);
						_ret = new EcPublicKey(new BigNumber(1, _point.X), new BigNumber(1, _point.Y), _curveInfo, _packageName);
					}
				}
				catch (Exception)
				{
					string _message = "Could not validate key data.";
					throw new EngineException(280, _message);
				}
			}
			else
			{
				// Any other element type, for example an unrecognised key structure, is rejected
				// without trying to parse it.
				throw new EngineException(280, "Unrecognized public key format.");
			}
			return _ret;
		}

		/// <summary>
		/// Re-encodes the whole SubjectPublicKeyInfo to DER and wraps it in PUBLIC KEY armour.
		/// ImportCertificateRequest builds its Certificate2 from this text.
		/// </summary>
		public static string ToPemPublicKey(SubjectPublicKeyInfo2 _subjectKeyInfo)
		{
			return StringHelper.ToAsciiString(StringHelper.EncodePem(_subjectKeyInfo.GetEncoded(), "PUBLIC KEY"));
		}

		/// <summary>
		/// Collects extensions only from the extensionRequest attribute (1.2.840.113549.1.9.14).
		/// Each child of its first value becomes one extension. The criticality flag is kept when
		/// the request encoded one; otherwise the extension is not critical.
		/// </summary>
		public static ExtensionSequence ReadExtensionRequests(AttributeSet _attributes)
		{
			ExtensionSequence _ret = new ExtensionSequence();
			for (int i = 0; i < _attributes.ChildCount(); i++)
			{
				Attribute2 _attr = (Attribute2)_attributes.GetChild(i);
				if (_attr.Oid.oidString.Equals("1.2.840.113549.1.9.14"))
				{
					// Only the first value of the attribute is read, and its content holds the
					// list of extensions.
					BerCodec _reader = new BerCodec(_attr.Values.GetChild(0).content);
					int _index = 0;
					BerCodec _item = null;
					// The loop has no count. It stops when ReadChildAt throws past the last child,
					// so a read error on any child also ends the list quietly with the extensions
					// gathered so far.
					while (true)
					{
						try
						{
							_item = _reader.ReadChildAt(_index);
						}
						catch (Exception)
						{
							break;
						}
						// Index 0 of each extension is always read as its OID, and index 1 is the
						// value unless a third element exists.
						string _oid = _item.ReadOidStringAt(0);
						BerCodec _value = _item.ReadChildAt(1);
						BerCodec _critical = null;
						// With a third element, index 1 is the critical flag and index 2 the value.
						try
						{
							BerCodec _next = _item.ReadChildAt(2);
							_critical = _value;
							_value = _next;
						}
						catch (Exception)
						{
						}
						Extension2 _ext = new Extension2();
						_ext.extensionId.oidString = _oid;
						_ext.extensionValue.content = _value.Data;
						// lengthKnown records whether the request carried a critical flag. Without
						// a flag, content stays untouched.
						_ext.critical.lengthKnown = _critical != null;
						if (_critical != null)
						{
							_ext.critical.content = _critical.Data;
						}
						_ret.AddChild(_ext);
						_index++;
					}
				}
			}
			return _ret;
		}

		/// <summary>
		/// Lists every attribute except extensionRequest, which FormatExtensions shows instead.
		/// Each appears as "&lt;prefix&gt;&lt;oid&gt;:" followed by its first value as a hex block
		/// indented four more spaces. An empty set gives an empty string.
		/// </summary>
		public static string FormatAttributes(string _prefix, AttributeSet _attributes)
		{
			string _ret = "";
			for (int i = 0; i < _attributes.ChildCount(); i++)
			{
				Attribute2 _attr = (Attribute2)_attributes.GetChild(i);
				string _attrType = _attr.Oid.oidString;
				if (!_attrType.Equals("1.2.840.113549.1.9.14"))
				{
					_ret += _prefix + _attrType + ":\n";
					_ret += FormatHexBlock(_attr.Values.GetChild(0).content, _prefix + "    ", ":", false, BlockLength, "\n");
				}
			}
			return _ret;
		}

		/// <summary>
		/// Flattens each Extension2 into a PayloadRecord of OID, raw value bytes and a critical
		/// flag, keeping the order of the sequence.
		/// </summary>
		public static ObjectList BuildExtensionList(ExtensionSequence _extensions)
		{
			ObjectList _ret = new ObjectList();
			for (int i = 0; i < _extensions.ChildCount(); i++)
			{
				Extension2 _ext = (Extension2)_extensions.GetChild(i);
				// Critical is true only when the flag element reports IsConstructed and its first
				// content byte is non-zero. The && short-circuit keeps content[0] from being read
				// when the first test fails.
				_ret.Add(new PayloadRecord(_ext.extensionId.oidString, _ext.extensionValue.content, _ext.critical.IsConstructed() && _ext.critical.content[0] != 0));
			}
			return _ret;
		}

		public static string FormatExtensions(string _prefix, ObjectList _extensions)
		{
			// An empty list produces no text at all, not even the "Requested Extension" header.
			if (_extensions.Count == 0)
				return "";
			string _ret = _prefix + "Requested Extension:\n";
			string _first = _prefix + "    ";
			string _second = _prefix + "        ";
			for (int i = 0; i < _extensions.Count; i++)
			{
				PayloadRecord _ext = (PayloadRecord)_extensions[i];
				// Known extension OIDs get readable labels, and any other OID is printed as-is
				// with a colon.
				if (_ext.GetLabel().Equals("2.5.29.14"))
					_ret += _first + "X509v3 Subject Key Identifier:\n";
				else if (_ext.GetLabel().Equals("2.5.29.15"))
					_ret += _first + "X509v3 Key Usage:\n";
				else if (_ext.GetLabel().Equals("2.5.29.17"))
				{
					// Subject alternative names are decoded into text by FormatSubjectAltNames.
					// The continue skips the raw hex dump that every other extension gets.
					_ret += _first + "X509 Subject Alternative Name:\n";
					_ret += _second + FormatSubjectAltNames(_ext.GetPayload()) + "\n";
					continue;
				}
				else if (_ext.GetLabel().Equals("2.5.29.19"))
					_ret += _first + "X509v3 Basic Constraints:\n";
				else if (_ext.GetLabel().Equals("2.5.29.31"))
					_ret += _first + "X509v3 CRL Distribution Points:\n";
				else if (_ext.GetLabel().Equals("2.5.29.32"))
					_ret += _first + "X509v3 Certificate Policies:\n";
				else if (_ext.GetLabel().Equals("2.5.29.35"))
					_ret += _first + "X509v3 Authority Key Identifier:\n";
				else if (_ext.GetLabel().Equals("2.5.29.37"))
					_ret += _first + "X509v3 Extended Key Usage:\n";
				else
					_ret += _first + _ext.GetLabel() + ":\n";
				// All other extensions, labelled or not, show their raw value bytes as a hex block
				// at the deeper indent.
				_ret += FormatHexBlock(_ext.GetPayload(), _second, ":", false, BlockLength, "\n");
			}
			return _ret;
		}

		/// <summary>
		/// Decodes a DER sequence of OIDs into a comma-separated string; for example a sequence of
		/// two OIDs gives "oidA, oidB". Null or empty input returns an empty string without
		/// decoding.
		/// </summary>
		public static string FormatNameList(byte[] _data)
		{
			if (_data == null || _data.Length == 0)
				return "";
			string _ret = "";
			ExtKeyUsageSequence _sequence = new ExtKeyUsageSequence();
			_sequence.DecodeExact(_data);
			for (int i = 0; i < _sequence.ChildCount(); i++)
			{
				_ret += (_ret.Length > 0 ? ", " : "") + ((Asn1ObjectIdentifierElement)_sequence.GetChild(i)).oidString;
			}
			return _ret;
		}

		/// <summary>
		/// Does the reverse of FormatNameList by splitting on commas, trimming each piece and
		/// storing it as an OID. Because of the trimming, the ", " separator from FormatNameList
		/// parses back to the same OIDs.
		/// </summary>
		public static byte[] ParseNameList(string _names)
		{
			ExtKeyUsageSequence _sequence = new ExtKeyUsageSequence();
			foreach (string _part in StringHelper.Split(_names, ","))
			{
				string _name = _part.Trim();
				Asn1ObjectIdentifierElement _oid = new Asn1ObjectIdentifierElement();
				_oid.oidString = _name;
				_sequence.AddChild(_oid);
			}
			return _sequence.GetEncoded();
		}

		/// <summary>
		/// Decodes the bytes as a DER bit string and returns StringHelper.Checksum over its
		/// content, masked with ByteMask. Null or empty input returns 0 without decoding.
		/// </summary>
		public static int ComputeChecksumByte(byte[] _data)
		{
			if (_data == null || _data.Length == 0)
				return 0;
			Asn1BitStringElement _bits = new Asn1BitStringElement();
			_bits.DecodeExact(_data);
			return StringHelper.Checksum(_bits.content, 0, _bits.content.Length) & ByteMask;
		}

		/// <summary>
		/// ORs together the bit of every name in KeyUsageNames that matches a comma-separated input
		/// name, ignoring case. Unknown names add nothing, and repeated names are harmless because
		/// OR is idempotent. KeyUsageNames and KeyUsageBits must stay parallel, with entry i of one
		/// matching entry i of the other.
		/// </summary>
		public static int ParsePurposes(string _purposes)
		{
			int _ret = 0;
			foreach (string _part in StringHelper.Split(_purposes, ","))
			{
				string _name = _part.Trim();
				for (int i = 0; i < KeyUsageNames.Length; i++)
				{
					if (StringHelper.EqualsIgnoreCase(_name, KeyUsageNames[i]))
						_ret |= KeyUsageBits[i];
				}
			}
			return _ret;
		}

		public static string FormatPurposes(int _purposes)
		{
			if (_purposes == 0)
				return "";
			string _ret = "";
			for (int i = 0; i < KeyUsageBits.Length; i++)
			{
				// A name is written only when all of its bits are set in the value.
				if ((_purposes & KeyUsageBits[i]) == KeyUsageBits[i])
				{
					if (_ret.Length > 0)
						_ret += ", ";
					_ret += KeyUsageNames[i];
				}
				// The entry's bits are cleared whether or not it matched. After the loop, only
				// bits that appear in no KeyUsageBits entry remain.
				_purposes &= ~KeyUsageBits[i];
			}
			// Leftover bits are appended as "Other Purposes:" in hex, so no set bit is dropped
			// from the text.
			if (_purposes != 0)
			{
				if (_ret.Length > 0)
					_ret += ", ";
				_ret += "Other Purposes: " + StringHelper.ToHex(_purposes, 4);
			}
			return _ret;
		}

		/// <summary>
		/// A path that does not exist returns the shared empty array instead of throwing. Otherwise
		/// the file is read in 64 KiB chunks into a growing buffer until Read returns 0.
		/// </summary>
		public static byte[] ReadFileBytes(string _path)
		{
			TempFile _file = new TempFile(_path);
			if (!SystemUtilities.PathExists(_path))
				return PdfConstants.EmptyBytes;
			ByteBuffer2 _data = new ByteBuffer2();
			byte[] _buf = new byte[65536];
			int _cnt = 0;
			FileSource _fd = null;
			try
			{
				_fd = new FileSource(_file);
				while ((_cnt = _fd.Read(_buf)) > 0)
				{
					_data.Write(_buf, 0, _cnt);
				}
				_fd.Close();
			}
			catch (Exception)
			{
				// Any open or read failure becomes ErrorCannotReadFile naming the file. The
				// finally block below still closes the source, ignoring errors from that second
				// Close.
				throw new EngineException(PdfConstants.ErrorCannotReadFile, "Could not read file (" + _file.GetName() + ").");
			}
			finally
			{
				if (_fd != null)
				{
					try
					{
						_fd.Close();
					}
					catch (Exception)
					{
					}
				}
			}
			return _data.ToArray();
		}

		/// <summary>
		/// Accepts either a path to a CSR file or the request text itself. It returns a
		/// Certificate2 holding the request's key, subject, signature algorithm and requested
		/// extensions. When _details has at least one slot, a text dump is written into
		/// _details[0].
		/// </summary>
		public static Certificate2 ImportCertificateRequest(string _requestText, string[] _details)
		{
			// If the text names an existing path, the file contents replace the text, and read
			// errors are reported as ErrorCannotOpenFile.
			if (SystemUtilities.PathExists(_requestText))
			{
				try
				{
					_requestText = StringHelper.BytesToString(ReadFileBytes(_requestText));
				}
				catch (Exception _readError)
				{
					throw new EngineException(PdfConstants.ErrorCannotOpenFile, "Failed to open CSR file. (Error: " + EngineException.GetMessage(_readError) + ")");
				}
			}

			// Tries NEW CERTIFICATE REQUEST armour first and then CERTIFICATE REQUEST. If neither
			// is found, the text's bytes are treated as raw DER.
			byte[] _bytes = GetPemContent(_requestText, "NEW CERTIFICATE REQUEST");
			if (_bytes == null)
				_bytes = GetPemContent(_requestText, "CERTIFICATE REQUEST");
			if (_bytes == null)
				_bytes = StringHelper.ToBytes(_requestText);

			ExchangeBlock _reqInfo = new ExchangeBlock();
			try
			{
				_reqInfo.DecodeExact(_bytes);
			}
			catch (Exception _parseError)
			{
				throw new EngineException(0, "Failed to parse CSR ASN.1 data. (Error: " + EngineException.GetMessage(_parseError) + ")");
			}
			try
			{
				// Takes the bytes of the first element, then slices that buffer from offset 0 up
				// to the position where its element 1 starts. The slice is the encoding that is
				// hashed below to check the signature.
				BerCodec _seq = new BerCodec(_bytes);
				byte[] _signedCert = _seq.ReadBytesAt(0);
				_seq = new BerCodec(_signedCert);
				_seq.SeekElement(1);
				byte[] _tbsCert = StringHelper.Slice(_signedCert, 0, _seq.GetPosition());
				CryptoProvider _verifier = new CryptoProvider();
				// The request is checked against its own public key. Key types other than RSA and
				// DSA make GetPublicKeyParameters throw, which is reported here as a failed
				// signature check.
				object _pubKey = GetPublicKeyParameters(_reqInfo.first.third);
				string _sigOID = GetHashAlgorithmName(_reqInfo.second.AlgorithmOid.oidString);
				// The hash is computed here over the sliced bytes and passed to the verifier with
				// the hash name from GetHashAlgorithmName.
				byte[] _sig = CryptoProvider.ComputeHash(_sigOID, _tbsCert);
				if (_pubKey is RSAParameters)
				{
					_verifier.ImportRsaParameters((RSAParameters)_pubKey);
					// One leading zero byte is removed from the signature content before it is
					// checked.
					if (!_verifier.VerifyRsaSignature(CryptoHelpers.TrimLeadingZeroByte(_reqInfo.third.content), _sig, _sigOID))
						throw new Exception("Verify Failed.");
				}
				else if (_pubKey is DSAParameters)
				{
					_verifier.ImportDsaParameters((DSAParameters)_pubKey);
					if (!_verifier.VerifyDsaSignature(CryptoHelpers.TrimLeadingZeroByte(_reqInfo.third.content), _sig, _sigOID))
						throw new Exception("Verify Failed.");
				}
			}
			catch (Exception _verifyError)
			{
				throw new EngineException(0, "Failed to verify CSR signature. (Error: " + EngineException.GetMessage(_verifyError) + ")");
			}

			Certificate2 _req = new Certificate2(StringHelper.ToBytes(ToPemPublicKey(_reqInfo.first.third)));
			_req.GetCertificateData().SetIsEnabled(true);
			// The version is stored as a decimal string, and the signature algorithm is stored as
			// a name looked up from its OID.
			_req.GetCertificateData().SetVersion(_reqInfo.first.first.intValue.ToString());
			_req.GetCertificateData().SetSignatureAlgorithm(GetSignatureAlgorithmName(_reqInfo.second.AlgorithmOid.oidString));
			_req.GetCertificateData().SetSubject(ToBase64(_reqInfo.first.second.Entries));
			_req.GetCertificateData().SetSubjectAsn(ToBase64Wrapped(_reqInfo.first.second.Entries, true));
			// Requested extensions come only from the extensionRequest attribute. The same list is
			// used later in the text dump.
			ObjectList _csrattrs = BuildExtensionList(ReadExtensionRequests(_reqInfo.first.fourth));
			_req.GetCertificateData().SetExtensions(_csrattrs);
			if (_details != null && _details.Length != 0)
			{
				// The template keeps placeholders {0} to {5} that are filled by Replace
				// afterwards. This lets the hex blocks and extension text be concatenated in
				// first, while the values come from the finished Certificate2.
				string _text = "Certificate Request:\n" +
							"    Data:\n" +
							"        Version: {0} (0x{1})\n" +
							"        Subject: {2}\n" +
							"        Subject Public Key Info:\n" +
							"            Public Key Algorithm: {3}\n" +
							"                Public-Key: ({4} bit)\n" +
							FormatPublicKeyDetails(_reqInfo.first.third, "                ", BlockLength, "\n") +
							"        Attributes:\n" +
							FormatExtensions("        ", _csrattrs) +
							FormatAttributes("        ", _reqInfo.first.fourth) +
							"    Signature Algorithm: {5}\n" +
							FormatHexBlock(_reqInfo.third.content, "         ", ":", false, BlockLength, "\n");
				_details[0] = _text
					.Replace("{0}", _reqInfo.first.first.intValue.ToString())
					.Replace("{1}", StringHelper.ToHexString(_reqInfo.first.first.intValue))
					.Replace("{2}", _req.GetSubjectDn())
					.Replace("{3}", _req.GetKeyAlgorithmName() + " (" + _reqInfo.first.third.Algorithm.AlgorithmOid.oidString + ")")
					.Replace("{4}", _req.GetKeySizeInBits().ToString())
					.Replace("{5}", _req.GetSigningAlgorithm() + " (" + _reqInfo.second.AlgorithmOid.oidString + ")");
			}
			return _req;
		}

		/// <summary>
		/// Writes each byte as two hex digits followed by _elSep, starting a new line with _prefix
		/// every _elsPerLine bytes, and always ends with _lineSep. For example, bytes 0x0A, 0xFF,
		/// 0x10 with prefix "  ", ":", 2 per line and "\n" give "  0a:ff:\n  10:\n". An empty array
		/// yields only _lineSep, and _elsPerLine must be positive.
		/// </summary>
		public static string FormatHexBlock(byte[] _bytes, string _prefix, string _elSep, bool _uppercase, int _elsPerLine, string _lineSep)
		{
			StringBuilder _sb = new StringBuilder();
			int _i = 0;
			char[] _alphabet = (_uppercase) ?
				new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' } :
				new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
			while (_i < _bytes.Length)
			{
				if (_i % _elsPerLine == 0)
					_sb.Append(_prefix);
				_sb.Append(_alphabet[(_bytes[_i] & 0xf0) >> 4]);
				_sb.Append(_alphabet[(_bytes[_i] & 0x0f)]);
				_sb.Append(_elSep);
				_i++;
				// The line break is added only when more bytes follow, so the final line is closed
				// by the single _lineSep after the loop.
				if (_i % _elsPerLine == 0 && _i < _bytes.Length)
					_sb.Append(_lineSep);
			}
			_sb.Append(_lineSep);
			return _sb.ToString();
		}

		/// <summary>
		/// Uses the same branches as CreatePublicKeyParameter but only builds text, and it writes
		/// "Error." in place of a failed section instead of throwing.
		/// </summary>
		public static string FormatPublicKeyDetails(SubjectPublicKeyInfo2 _subjectKeyInfo, string _prefix, int _elsPerLine, string _lineSep)
		{
			StringBuilder _sb = new StringBuilder();
			Asn1Element _pubKeyInfo = _subjectKeyInfo.PublicKey;
			if (_pubKeyInfo is RsaPublicKey2)
			{
				try
				{
					_sb.Append(_prefix + "Modulus:\n");
					_sb.Append(FormatHexBlock(((RsaPublicKey2)_pubKeyInfo).Modulus.content, _prefix + "    ", ":", false, _elsPerLine, _lineSep));
					_sb.Append(_prefix + "Exponent: ");
					BigNumber _exponent = new BigNumber(1, ((RsaPublicKey2)_pubKeyInfo).PublicExponent.content);
					// The exponent is printed in decimal and then hex, for example "65537 (0x"
					// followed by ToHexString of 65537 and ")".
					_sb.Append(_exponent.IntValue().ToString() + " (0x");
					_sb.Append(StringHelper.ToHexString(_exponent.IntValue()));
					_sb.Append(")\n");
				}
				catch (Exception)
				{
					_sb.Append(_prefix + "Error.");
				}
			}
			else if (_pubKeyInfo is Asn1BigIntegerElement)
			{
				try
				{
					DssParameters _params = new DssParameters();
					_params.DecodeExact(_subjectKeyInfo.Algorithm.Parameters.GetEncoded());
					_sb.Append(_prefix + "pub:\n");
					_sb.Append(FormatHexBlock(((Asn1BigIntegerElement)_pubKeyInfo).content, _prefix + "    ", ":", false, _elsPerLine, _lineSep));
					_sb.Append(_prefix + "P:\n");
					_sb.Append(FormatHexBlock(_params.prime.content, _prefix + "    ", ":", false, _elsPerLine, _lineSep));
					_sb.Append(_prefix + "Q:\n");
					_sb.Append(FormatHexBlock(_params.subPrime.content, _prefix + "    ", ":", false, _elsPerLine, _lineSep));
					_sb.Append(_prefix + "G:\n");
					_sb.Append(FormatHexBlock(_params.generator.content, _prefix + "    ", ":", false, _elsPerLine, _lineSep));
				}
				catch (Exception)
				{
					_sb.Append(_prefix + "Error.");
				}
			}
			else
			{
				_sb.Append(_prefix + "Data:\n");
				// Any other key element, such as an EC or EdDSA bit string, is dumped raw using
				// BlockLength and "\n", whatever the caller passed.
				_sb.Append(FormatHexBlock(_pubKeyInfo.content, _prefix + "    ", ":", false, BlockLength, "\n"));
			}
			return _sb.ToString();
		}

		/// <summary>
		/// Returns an RSAParameters or DSAParameters struct boxed as object, so callers test its
		/// type. The fields take the content arrays of the decoded elements. Any other key type, or
		/// a parse failure, throws EngineException 0.
		/// </summary>
		public static object GetPublicKeyParameters(SubjectPublicKeyInfo2 _subjectKeyInfo)
		{
			Asn1Element _pubKeyInfo = _subjectKeyInfo.PublicKey;
			object _ret;
			if (_pubKeyInfo is RsaPublicKey2)
			{
				try
				{
					_ret = new RSAParameters
					{
						Modulus = ((RsaPublicKey2)_pubKeyInfo).Modulus.content,
						Exponent = ((RsaPublicKey2)_pubKeyInfo).PublicExponent.content
					};
				}
				catch (Exception)
				{
					throw new EngineException(0, "Failed to parse RSA public key.");
				}
			}
			else if (_pubKeyInfo is Asn1BigIntegerElement)
			{
				try
				{
					DssParameters _params = new DssParameters();
					_params.DecodeExact(_subjectKeyInfo.Algorithm.Parameters.GetEncoded());
					_ret = new DSAParameters
					{
						Y = ((Asn1BigIntegerElement)_pubKeyInfo).content,
						P = _params.prime.content,
						Q = _params.subPrime.content,
						G = _params.generator.content
					};
				}
				catch (Exception)
				{
					throw new EngineException(0, "Failed to parse DSA public key.");
				}
			}
			else
			{
				throw new EngineException(0, "Failed to parse public key.");
			}
			return _ret;
		}

		/// <summary>
		/// Maps a signature algorithm OID to the hash name given to CryptoProvider. Two OIDs map to
		/// SHA1 and two to SHA256. Any OID not listed throws, which ImportCertificateRequest
		/// reports as a failed signature check.
		/// </summary>
		public static string GetHashAlgorithmName(string _oid)
		{
			if (_oid.Equals("1.2.840.10040.4.3"))
				return "SHA1";
			if (_oid.Equals("2.16.840.1.101.3.4.3.2"))
				return "SHA256";
			if (_oid.Equals("1.2.840.113549.1.1.5"))
				return "SHA1";
			if (_oid.Equals("1.2.840.113549.1.1.11"))
				return "SHA256";
			if (_oid.Equals("1.2.840.113549.1.1.12"))
				return "SHA384";
			if (_oid.Equals("1.2.840.113549.1.1.13"))
				return "SHA512";
			throw new EngineException(0, "Unknown signature Hash algorithm: " + _oid + ".");
		}

		/// <summary>
		/// Output is PBES2 with AES-256-CBC and PBKDF2-HMAC-SHA256 over 2048 iterations. A single
		/// derived run is split into key then IV: 32 + block-length bytes. The salt is random for
		/// each call, so the output differs every time.
		/// </summary>
		public static byte[] EncryptPrivateKey(string _password, byte[] _data)
		{
			byte[] _salt = CryptoProvider.GenerateRandomBytes(BlockLength);
			string _cipherOid = "2.16.840.1.101.3.4.1.42";
			int _keyLength = 32, _ivLength = BlockLength;
			int _iterations = 2048;
			string _prf = "hmacsha256";
			byte[] _key = new byte[_keyLength];
			byte[] _iv = new byte[_ivLength];
			byte[] _derived;
			try
			{
				// The password is derived from as UTF-8 bytes. A failed derivation is rethrown as
				// EngineException 9999 with its message.
				_derived = CryptoProvider.DeriveKeyPbkdf2(_prf, StringHelper.GetUtf8Bytes(_password), _salt, _iterations, _key.Length + _iv.Length);
			}
			catch (Exception _deriveError)
			{
				throw new EngineException(9999, _deriveError.Message);
			}
			// The derived run is split into the key and IV in that order, so the length asked for
			// must equal the sum of both buffers.
			ArrayUtil.Copy(_derived, 0, _key, 0, _key.Length);
			ArrayUtil.Copy(_derived, _key.Length, _iv, 0, _iv.Length);
			EncryptedPayload _payload = new EncryptedPayload();
			_payload.Fields.Algorithm = "1.2.840.113549.1.5.13";
			// The salt, iteration count and IV are written into the parameters so that decryption
			// can derive the same key again.
			_payload.Fields.ParsedParameters = BuildPbeParameters(_cipherOid, "1.2.840.113549.2.9", _salt, _iterations, _iv);
			_payload.Payload = EncryptWithPbe(_data, _cipherOid, _key, _iv);
			AsnBuilder _builder = new AsnBuilder();
			_payload.WriteTo(_builder);
			return _builder.ToBytes();
		}

		/// <summary>
		/// Loads PEM key text and writes it back out as a traditional RSA or DSA private key,
		/// encrypted when a password is given. Key types other than 1 and 2 return an empty string.
		/// </summary>
		public static string ExportPrivateKey(string _keyText, string _password)
		{
			KeyStore _store = new KeyStore();
			LoadPemKey(_store, _keyText);
			if (_store.KeyType == 1)
			{
				RsaKeyData _rsaKey = (RsaKeyData)CreateKeyFromState(_store, "");
				RSAParameters _rsaParams = default(RSAParameters);
				// A component missing from the key data stays null in the parameter struct instead
				// of failing.
				_rsaParams.Exponent = _rsaKey.PublicExponent == null ? null : _rsaKey.PublicExponent.ToByteArray();
				_rsaParams.Modulus = _rsaKey.Modulus == null ? null : _rsaKey.Modulus.ToByteArray();
				_rsaParams.D = _rsaKey.PrivateExponent == null ? null : _rsaKey.PrivateExponent.ToByteArray();
				_rsaParams.DP = _rsaKey.PrimeExponentP == null ? null : _rsaKey.PrimeExponentP.ToByteArray();
				_rsaParams.DQ = _rsaKey.PrimeExponentQ == null ? null : _rsaKey.PrimeExponentQ.ToByteArray();
				_rsaParams.P = _rsaKey.PrimeP == null ? null : _rsaKey.PrimeP.ToByteArray();
				_rsaParams.Q = _rsaKey.PrimeQ == null ? null : _rsaKey.PrimeQ.ToByteArray();
				_rsaParams.InverseQ = _rsaKey.CrtCoefficient == null ? null : _rsaKey.CrtCoefficient.ToByteArray();
				if (StringHelper.IsNullOrEmpty(_password))
					return ExportRsaPem(_rsaParams);
				// With a password, the plain PEM is first decoded back to DER and then re-armoured
				// as encrypted under the same label.
				return StringHelper.BytesToString(EncodePemEncrypted(StringHelper.DecodePem(StringHelper.ToBytes(ExportRsaPem(_rsaParams)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", _password));
			}
			if (_store.KeyType == 2)
			{
				DsaKeyData _dsaKey = (DsaKeyData)CreateKeyFromState(_store, "");
				DSAParameters _dsaParams = default(DSAParameters);
				_dsaParams.P = _dsaKey.Prime == null ? null : _dsaKey.Prime.ToByteArray();
				_dsaParams.Q = _dsaKey.SubPrime == null ? null : _dsaKey.SubPrime.ToByteArray();
				_dsaParams.G = _dsaKey.Generator == null ? null : _dsaKey.Generator.ToByteArray();
				_dsaParams.X = _dsaKey.PrivateValue == null ? null : _dsaKey.PrivateValue.ToByteArray();
				_dsaParams.Y = _dsaKey.PublicValue == null ? null : _dsaKey.PublicValue.ToByteArray();
				if (StringHelper.IsNullOrEmpty(_password))
					return ExportDsaPem(_dsaParams);
				return StringHelper.BytesToString(EncodePemEncrypted(StringHelper.DecodePem(StringHelper.ToBytes(ExportDsaPem(_dsaParams)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", _password));
			}
			return "";
		}

		/// <summary>
		/// Takes PKCS#8 PRIVATE KEY text. Without a password it is re-armoured unchanged; with one
		/// it is encrypted by EncryptPrivateKey and labelled ENCRYPTED PRIVATE KEY.
		/// </summary>
		public static string ExportPkcs8Key(string _keyText, string _password)
		{
			byte[] _data = StringHelper.DecodePem(StringHelper.ToBytes(_keyText), "PRIVATE KEY");
			if (StringHelper.IsNullOrEmpty(_password))
				return StringHelper.BytesToString(StringHelper.EncodePem(_data, "PRIVATE KEY"));
			return StringHelper.BytesToString(StringHelper.EncodePem(EncryptPrivateKey(_password, _data), "ENCRYPTED PRIVATE KEY"));
		}

		/// <summary>
		/// Normalises the RSA or DSA parameters in place through ref, so the store itself changes.
		/// It then exports through ExportUnencryptedPkcs8 and decodes the PUBLIC KEY block it
		/// produces.
		/// </summary>
		public static SubjectPublicKeyInfo2 LoadPublicKey(KeyStore _store)
		{
			SubjectPublicKeyInfo2 _ret = new SubjectPublicKeyInfo2();
			if (_store.IsRsa())
				CryptoHelpers.NormalizeRsaParameters(ref _store.RsaKey);
			if (_store.IsDsa())
				CryptoHelpers.NormalizeDsaParameters(ref _store.DsaKey);
			byte[] _data = StringHelper.DecodePem(StringHelper.ToBytes(ExportUnencryptedPkcs8(_store)), "PUBLIC KEY");
			_ret.DecodeExact(_data);
			return _ret;
		}

		public static void SetPublicKey(KeyStore _store, SubjectPublicKeyInfo2 _subjectKeyInfo)
		{
			// Goes back through PEM text so that ParsePemKey can fill the store in the same way as
			// for loaded keys.
			string _pem = StringHelper.ToAsciiString(StringHelper.EncodePem(_subjectKeyInfo.GetEncoded(), "PUBLIC KEY"));
			ParsePemKey(_store, _pem);
		}

		/// <summary>
		/// Parses PEM key text into a fresh store and builds the key with no password.
		/// LoadKeyFromPemString runs exactly the same steps.
		/// </summary>
		public static KeyDataBase LoadKeyFromPem(string _keyText)
		{
			KeyStore _store = new KeyStore();
			LoadPemKey(_store, _keyText);
			return CreateKeyFromState(_store, "");
		}

		/// <summary>
		/// Parses the text with ParsePublicPem into a fresh store and builds the key with no
		/// password. LoadKeyFromSshText runs exactly the same steps.
		/// </summary>
		public static KeyDataBase LoadKeyFromSshBlob(string _keyText)
		{
			KeyStore _store = new KeyStore();
			ParsePublicPem(_store, _keyText);
			return CreateKeyFromState(_store, "");
		}

		public static KeyDataBase LoadKeyFromPemString(string _keyText)
		{
			KeyStore _store = new KeyStore();
			LoadPemKey(_store, _keyText);
			return CreateKeyFromState(_store, "");
		}

		public static KeyDataBase LoadKeyFromSshText(string _keyText)
		{
			KeyStore _store = new KeyStore();
			ParsePublicPem(_store, _keyText);
			return CreateKeyFromState(_store, "");
		}

		/// <summary>
		/// Builds key data from the store according to KeyType: 1 is RSA, 2 DSA, 3 EC and 4 EdDSA.
		/// Any other type returns null. The password goes to each build call.
		/// </summary>
		public static KeyDataBase CreateKeyFromState(KeyStore _store, string _password)
		{
			KeyDataBase _ret = null;
			if (_store.KeyType == 1)
			{
				RsaKeyData _rsaKey = new RsaKeyData();
				// Null or empty components are left unset on the key data, not set to zero, so a
				// public-only RSA key carries only a modulus and exponent.
				if (_store.RsaKey.Modulus != null && _store.RsaKey.Modulus.Length != 0)
					_rsaKey.Modulus = new BigNumber(1, _store.RsaKey.Modulus);
				if (_store.RsaKey.Exponent != null && _store.RsaKey.Exponent.Length != 0)
					_rsaKey.PublicExponent = new BigNumber(1, _store.RsaKey.Exponent);
				if (_store.RsaKey.D != null && _store.RsaKey.D.Length != 0)
					_rsaKey.PrivateExponent = new BigNumber(1, _store.RsaKey.D);
				if (_store.RsaKey.P != null && _store.RsaKey.P.Length != 0)
					_rsaKey.PrimeP = new BigNumber(1, _store.RsaKey.P);
				if (_store.RsaKey.Q != null && _store.RsaKey.Q.Length != 0)
					_rsaKey.PrimeQ = new BigNumber(1, _store.RsaKey.Q);
				if (_store.RsaKey.DP != null && _store.RsaKey.DP.Length != 0)
					_rsaKey.PrimeExponentP = new BigNumber(1, _store.RsaKey.DP);
				if (_store.RsaKey.DQ != null && _store.RsaKey.DQ.Length != 0)
					_rsaKey.PrimeExponentQ = new BigNumber(1, _store.RsaKey.DQ);
				if (_store.RsaKey.InverseQ != null && _store.RsaKey.InverseQ.Length != 0)
					_rsaKey.CrtCoefficient = new BigNumber(1, _store.RsaKey.InverseQ);
				_rsaKey.BuildRsaKeys(_password);
				_ret = _rsaKey;
			}
			else if (_store.KeyType == 3)
			{
				EcKeyData _ecKey = new EcKeyData();
				_ecKey.CurveId = _store.EcdsaKey.Curve;
				// When only the private value is present, the public point is computed first so
				// that X and Y can be filled.
				if (_store.EcdsaKey.HasPrivateKey() && !_store.EcdsaKey.HasPublicKey())
					_store.EcdsaKey.ComputePublicKey();
				if (_store.EcdsaKey.HasPublicKey())
				{
					_ecKey.PointX = new BigNumber(1, _store.EcdsaKey.X);
					_ecKey.PointY = new BigNumber(1, _store.EcdsaKey.Y);
				}
				if (_store.EcdsaKey.HasPrivateKey())
					_ecKey.PrivateValue = new BigNumber(1, _store.EcdsaKey.D);
				_ecKey.BuildEcKeys(_password);
				_ret = _ecKey;
			}
			else if (_store.KeyType == 4)
			{
				// The comment is read from the shared attribute map through GetSynchronized, and
				// null becomes an empty string.
				string _comment = (string)SystemUtilities.GetSynchronized(_store.Attributes, "comment");
				if (_store.EdDsaKey.HasPrivateKey() && !_store.EdDsaKey.HasPublicKey())
					_store.EdDsaKey.ComputePublicKey();
				_ret = new EdDsaKeyData(_store.EdDsaKey.Curve, _store.EdDsaKey.PublicKeyBytes, _store.EdDsaKey.PrivateKeyBytes, _comment == null ? "" : _comment, _password);
			}
			else if (_store.KeyType == 2)
			{
				DsaKeyData _dsaKey = new DsaKeyData();
				if (_store.DsaKey.P != null && _store.DsaKey.P.Length != 0)
					_dsaKey.Prime = new BigNumber(1, _store.DsaKey.P);
				if (_store.DsaKey.Q != null && _store.DsaKey.Q.Length != 0)
					_dsaKey.SubPrime = new BigNumber(1, _store.DsaKey.Q);
				if (_store.DsaKey.G != null && _store.DsaKey.G.Length != 0)
					_dsaKey.Generator = new BigNumber(1, _store.DsaKey.G);
				if (_store.DsaKey.Y != null && _store.DsaKey.Y.Length != 0)
					_dsaKey.PublicValue = new BigNumber(1, _store.DsaKey.Y);
				if (_store.DsaKey.X != null && _store.DsaKey.X.Length != 0)
					_dsaKey.PrivateValue = new BigNumber(1, _store.DsaKey.X);
				_dsaKey.BuildDsaKeys(_password);
				_ret = _dsaKey;
			}
			return _ret;
		}

		/// <summary>
		/// Builds a PuTTY version 2 key file as bytes. The file holds a header, the public blob,
		/// the private blob (encrypted when a password is given) and an HMAC-SHA1 over both.
		/// _password must not be null, because its Length decides encryption.
		/// </summary>
		public static byte[] EncodePuttyKeyFile(KeyStore _store, string _password, string _comment)
		{
			string _algorithm = "";
			string _keyComment = _comment;
			string _mac = "";
			string _encryption = _password.Length > 0 ? "aes256-cbc" : "none";
			PacketBuffer _privateBlob = new PacketBuffer();
			PacketBuffer _publicBlob = new PacketBuffer();
			DateTimeValue _now = new DateTimeValue();
			int _keyType = _store.KeyType;

			if (_keyType == 1)
			{
				_algorithm = RsaKeyType;
				// An empty comment is replaced by the key type and today's UTC date in yyyyMMdd
				// form; the EC and EdDSA branches do the same.
				if (_keyComment.Length == 0)
					_keyComment = "rsa-key-" + _now.FormatUtc("yyyyMMdd");
				// The public blob holds the type name, then the exponent and modulus. The private
				// blob holds D, P, Q and InverseQ in that order.
				_publicBlob.WriteString(RsaKeyType);
				_publicBlob.WriteBlob(_store.RsaKey.Exponent);
				_publicBlob.WriteBlob(_store.RsaKey.Modulus);
				_privateBlob.WriteBlob(_store.RsaKey.D);
				_privateBlob.WriteBlob(_store.RsaKey.P);
				_privateBlob.WriteBlob(_store.RsaKey.Q);
				_privateBlob.WriteBlob(_store.RsaKey.InverseQ);
			}
			else if (_keyType == 2)
			{
				_algorithm = DsaKeyType;
				if (_keyComment.Length == 0)
					_keyComment = "dsa-key-" + _now.FormatUtc("yyyyMMdd");
				_publicBlob.WriteString(DsaKeyType);
				_publicBlob.WriteBlob(_store.DsaKey.P);
				_publicBlob.WriteBlob(_store.DsaKey.Q);
				_publicBlob.WriteBlob(_store.DsaKey.G);
				_publicBlob.WriteBlob(_store.DsaKey.Y);
				_privateBlob.WriteBlob(_store.DsaKey.X);
			}
			else if (_keyType == 3)
			{
				if (_keyComment.Length == 0)
					_keyComment = "ecdsa-key-" + _now.FormatUtc("yyyyMMdd");
				int _curve = _store.EcdsaKey.Curve;
				// Curve numbers 0, 1 and 2 select the P-256, P-384 and P-521 names. Any other
				// curve ends in EngineException 283.
				if (_curve == 0)
				{
					_algorithm = EcdsaP256KeyType;
					_publicBlob.WriteString(EcdsaP256KeyType);
					_publicBlob.WriteString("nistp256");
				}
				else if (_curve == 1)
				{
					_algorithm = EcdsaP384KeyType;
					_publicBlob.WriteString(EcdsaP384KeyType);
					_publicBlob.WriteString("nistp384");
				}
				else if (_curve == 2)
				{
					_algorithm = EcdsaP521KeyType;
					_publicBlob.WriteString(EcdsaP521KeyType);
					_publicBlob.WriteString("nistp521");
				}
				else
				{
					throw new EngineException(283, "Unsupported algorithm.");
				}
				byte[] _point = _store.EcdsaKey.EncodePoint(false);
				_publicBlob.WriteBlob(_point);
				_privateBlob.WriteBigIntegerBytes(_store.EcdsaKey.D, 0, _store.EcdsaKey.D.Length);
			}
			else if (_keyType == 4)
			{
				byte[] _publicKey = _store.EdDsaKey.PublicKeyBytes;
				// Curve 3 selects the Ed25519 name; every other curve number is written as Ed448.
				string _keyName = _store.EdDsaKey.Curve == 3 ? Ed25519KeyType : Ed448KeyType;
				_algorithm = _keyName;
				if (_keyComment.Length == 0)
					_keyComment = (_store.EdDsaKey.Curve == 3 ? "ed25519-key-" : "ed448-key-") + _now.FormatUtc("yyyyMMdd");
				_publicBlob.WriteString(_keyName);
				_publicBlob.WriteBlob(_publicKey);
				byte[] _privateKey = _store.EdDsaKey.PrivateKeyBytes;
				_privateBlob.WriteInt32(_privateKey.Length);
				_privateBlob.WriteBytes(_privateKey);
			}
			else
			{
				throw new EngineException("Unsupported key algorithm.");
			}

			if (_password.Length > 0)
			{
				// Rounds the private blob up to a whole number of cipher blocks. For example, a
				// blob of 2×BlockLength+5 bytes needs BlockLength−5 bytes of padding. The padding
				// bytes are the first bytes of the SHA-1 of the unpadded blob.
				int _padding = (_privateBlob.GetDataLength() + BlockLength - 1) / BlockLength * BlockLength - _privateBlob.GetDataLength();
				if (_padding > 0)
				{
					try
					{
						byte[] _hash = CryptoProvider.ComputeHash("SHA1", _privateBlob.ToArray());
						_privateBlob.WriteRange(_hash, 0, _padding);
					}
					catch (Exception _padError)
					{
						throw new EngineException(283, EngineException.GetMessage(_padError));
					}
				}
			}

			// The MAC covers the padded but not yet encrypted private blob, so padding must come
			// before this step. The MAC key is the SHA-1 of the fixed label followed by the
			// password, if there is one.
			try
			{
				TextBuilder _macKey = new TextBuilder();
				_macKey.AppendAscii("putty-private-key-file-mac-key");
				if (_password.Length > 0)
					_macKey.AppendString(_password);
				PacketBuffer _macData = new PacketBuffer();
				_macData.WriteString(_algorithm);
				_macData.WriteString(_encryption);
				_macData.WriteString(_keyComment);
				_macData.WriteBlob(_publicBlob.ToArray());
				_macData.WriteBlob(_privateBlob.ToArray());
				CryptoProvider _hmac = new CryptoProvider();
				_hmac.InitializeHmac("HMACSHA1", CryptoProvider.ComputeHash("SHA1", _macKey.GetBytes()));
				_hmac.AppendHmacDataRange(_macData.ToArray(), 0, _macData.GetDataLength(), true);
				_mac = StringHelper.BytesToHex(_hmac.FinishHmac());
			}
			catch (Exception _macError)
			{
				throw new EngineException(283, EngineException.GetMessage(_macError));
			}

			TextBuilder _privateOut = new TextBuilder();
			if (_password.Length > 0)
			{
				try
				{
					byte[] _key = new byte[32];
					byte[] _iv = new byte[BlockLength];
					byte[] _plain = _privateBlob.ToArray();
					if (StringHelper.EqualsIgnoreCase(_encryption, "aes256-cbc"))
					{
						CryptoProvider _cipher = new CryptoProvider();
						PacketBuffer _keyData = new PacketBuffer();
						// The AES key is built from SHA-1 of a 32-bit counter 0 plus the password
						// and SHA-1 of counter 1 plus the password. Code20 bytes of the first hash
						// and Code12 bytes of the second fill the 32-byte key.
						_keyData.WriteInt32(0);
						_keyData.WriteBytes(StringHelper.GetUtf8Bytes(_password));
						byte[] _firstHash = CryptoProvider.ComputeHash("SHA1", _keyData.ToArray());
						_keyData.Clear();
						_keyData.WriteInt32(1);
						_keyData.WriteBytes(StringHelper.GetUtf8Bytes(_password));
						byte[] _secondHash = CryptoProvider.ComputeHash("SHA1", _keyData.ToArray());
						ArrayUtil.Copy(_firstHash, 0, _key, 0, Code20);
						ArrayUtil.Copy(_secondHash, 0, _key, Code20, Code12);
						// The IV is all zeros, and PaddingMode.None relies on the block padding
						// added earlier.
						ListUtil.Fill<byte>(_iv, 0);
						_cipher.InitializeSymmetric("aes", _key, _iv, false, CipherMode.CBC, PaddingMode.None);
						try
						{
							_plain = _cipher.EncryptBlocks(_plain, 0, _plain.Length, true);
							_privateOut.AppendBytes(_plain);
						}
						catch (Exception _encryptError)
						{
							throw new EngineException(283, EngineException.GetMessage(_encryptError));
						}
					}
				}
				catch (CryptographicException _cryptoError)
				{
					throw new EngineException(271, "Failed to encode PPK private key: " + EngineException.GetMessage(_cryptoError));
				}
			}
			else
			{
				_privateOut.AppendBytes(_privateBlob.ToArray());
			}

			// Both blobs are base64-encoded in 64-character lines, using the line-break setting 2.
			CopyContext _publicEncoder = new CopyContext(null, new object());
			CopyContext _privateEncoder = new CopyContext(null, new object());
			_publicEncoder.SetInput(_publicBlob.ToArray(), 0, _publicBlob.GetDataLength());
			_publicEncoder.SetFormat(CopyContext.FormatBase64);
			_publicEncoder.SetLineLength(64);
			_publicEncoder.SetLineBreak(2);
			_privateEncoder.SetInput(_privateOut.GetBytes(), 0, _privateOut.GetLength());
			_privateEncoder.SetFormat(CopyContext.FormatBase64);
			_privateEncoder.SetLineLength(64);
			_privateEncoder.SetLineBreak(2);

			string _publicLines = StringHelper.ToAsciiString(_publicEncoder.Encode());
			// A trailing CRLF is removed because the header assembly below adds its own line
			// breaks.
			if (_publicLines.EndsWith("\r\n", StringComparison.Ordinal))
				_publicLines = StringHelper.Substring(_publicLines, 0, _publicLines.Length - 2);
			string _privateLines = StringHelper.ToAsciiString(_privateEncoder.Encode());
			if (_privateLines.EndsWith("\r\n", StringComparison.Ordinal))
				_privateLines = StringHelper.Substring(_privateLines, 0, _privateLines.Length - 2);

			// Line counts are ceil(length/48), because 48 bytes encode to exactly 64 base64
			// characters. For example, a 100-byte blob gives (100+47)/48 = 3 lines.
			return StringHelper.ToBytes("PuTTY-User-Key-File-2: " + _algorithm +
				"\r\nEncryption: " + _encryption +
				"\r\nComment: " + _keyComment +
				"\r\nPublic-Lines: " + ((_publicBlob.GetDataLength() + 47) / 48).ToString() + "\r\n" + _publicLines +
				"\r\nPrivate-Lines: " + ((_privateOut.GetLength() + 47) / 48).ToString() + "\r\n" + _privateLines +
				"\r\nPrivate-MAC: " + _mac + "\r\n");
		}
	}
}
