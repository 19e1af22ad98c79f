/*
 * Produces an S/MIME multipart/signed body as a pull stream. Reads first return the opening
 * boundary, then the source's content unchanged, then a signature part and the closing boundary.
 * In sign-whole mode the source is drained and only the encoded signature is returned. The
 * signature is a PKCS#7 structure built by the static helpers: BuildSignedData creates one signer
 * info per certificate through BuildSignerInfo, which signs either the source digest or the hash
 * of the signed attributes. Setters must be called before the first read, because the state and
 * the signing options are only read when FillBuffer runs.
 */
using App.CertificateStorage;
using System;

namespace PdfSigning2
{
  class SignedMimeStream : StreamAdapter
  {
    // The various states this object steps though while processing
    private const int StatePreamble = 0;
    private const int StateReadContent = 1;
    private const int StateOutputSignature = 3;
    /// <summary>
    /// In this state FillBuffer leaves the buffer empty, so the stream ends: ReadByte returns -1
    /// and Read returns only what it has already copied.
    /// </summary>
    private const int StateOutputEpilogue = 4;
    private const int StateSignWhole = 5;
    private const int StateDone = 6;

    private DataSource _source;
    /// <summary>
    /// Codes accepted by CreateDigestAlgorithm are 1 to 6; any other value makes signing throw. In
    /// multipart mode, 0 also skips fetching the source digest.
    /// </summary>
    private int _hashAlgorithm;
    /// <summary>
    /// True writes the signature as raw DER with binary transfer encoding; false writes it
    /// base64-encoded.
    /// </summary>
    private bool _binary;
    private bool _includeSignedAttributes;
    private bool _includeCertificates;
    private bool _signerOption;
    private bool _usePss;
    /// <summary>
    /// 0 identifies the signer by issuer and serial number; 1 identifies it by subject key
    /// identifier.
    /// </summary>
    private int _signerIdType;
    private bool _signWholeMessage;
    /// <summary>
    /// The first _bufferLength bytes of _buffer are valid. _bufferPos is the next unread index, and
    /// once it reaches _bufferLength the next read calls FillBuffer.
    /// </summary>
    private int _bufferLength;
    private byte[] _buffer;
    private int _bufferPos;
    /// <summary>
    /// Starts at 0 (StatePreamble) unless SetSignWholeMessage(true) is called.
    /// </summary>
    private int _state;
    private bool _includeChain = true;
    /// <summary>
    /// Written into the content-type signed attribute and into the SignedData's encapsulated
    /// content header.
    /// </summary>
    private string _contentType = "1.2.840.113549.1.7.1";
    private string _boundary = "";
    private ObjectList _certificates = new ObjectList();
    private IDataStream _logger;
    /// <summary>
    /// A comma-separated list of "oid" or "oid-keyLength" entries. It is used only when
    /// BuildSignerInfo generates the signed attributes itself.
    /// </summary>
    private string _smimeCapabilities = "";

    internal SignedMimeStream(DataSource source, string boundary, bool binary, bool includeSignedAttributes, bool includeCertificates, bool includeChain, int hashAlgorithm, ObjectList certificates, bool signerOption, bool usePss, int signerIdType)
    {
      _source = source;
      // The stored boundary already carries the "--" delimiter prefix. For example, "abc" opens
      // with "--abc" and closes with "--abc--".
      _boundary = "--" + boundary;
      _binary = binary;
      _includeSignedAttributes = includeSignedAttributes;
      _includeCertificates = includeCertificates;
      _includeChain = includeChain;
      _hashAlgorithm = hashAlgorithm;
      _certificates = certificates;
      _signerOption = signerOption;
      _usePss = usePss;
      _signerIdType = signerIdType;
    }

    /// <summary>
    /// Call this before reading, because it overwrites the current state. Calling it mid-stream
    /// would restart at the preamble or jump straight to signing.
    /// </summary>
    public void SetSignWholeMessage(bool signWholeMessage)
    {
      _signWholeMessage = signWholeMessage;
      if (_signWholeMessage)
      {
        _state = StateSignWhole;
        return;
      }
      _state = StatePreamble;
    }

    public void SetContentType(string contentType)
    {
      _contentType = contentType;
    }

    public void SetLogger(IDataStream logger)
    {
      _logger = logger;
    }

    public void SetSmimeCapabilities(string smimeCapabilities)
    {
      _smimeCapabilities = smimeCapabilities;
    }

    /// <summary>
    /// Read a byte from the stream
    /// </summary>
    public override int ReadByte()
    {
      // Refill only when the buffer is used up. A refill of zero length means the state machine
      // has nothing more to emit.
      if (_bufferPos >= _bufferLength)
      {
        FillBuffer();
        if (_bufferLength == 0)
        {
          return -1;
        }
      }
      // Returns values 0 to 255, so -1 stays reserved for end of stream.
      return _buffer[_bufferPos++] & 0xff;
    }

    /// <summary>
    /// Read into the given buffer
    /// </summary>
    public override int Read(byte[] data)
    {
      return Read(data, 0, data.Length);
    }

    /// <summary>
    /// Read into the caller's buffer
    /// </summary>
    public override int Read(byte[] data, int offset, int count)
    {
      int total = 0;
      // Loops across refills so that one call can span states. At end of stream it returns 0, not
      // -1.
      while (total < count)
      {
        if (_bufferPos >= _bufferLength)
        {
          FillBuffer();
        }
        if (_bufferLength <= 0)
        {
          break;
        }
        // Copies whatever fits. For example, count 100 with total 40 and 30 bytes left copies 30,
        // then loops to refill for the remaining 30.
        int chunk = Math.Min(count - total, _bufferLength - _bufferPos);
        ArrayUtil.Copy(_buffer, _bufferPos, data, offset + total, chunk);
        total += chunk;
        _bufferPos += chunk;
      }
      return total;
    }

    /// <summary>
    /// Return the number of bytes available
    /// </summary>
    public override int Available()
    {
      // Counts bytes still buffered plus what the source reports. The signature part, which is not
      // yet built, is not included.
      int available = _bufferLength - _bufferPos + _source.Available();
      if (available <= 0)
      {
        return 0;
      }
      return available;
    }

    /// <summary>
    /// Flush the source stream
    /// </summary>
    public override void Flush()
    {
      _source.Flush();
    }

    /// <summary>
    /// Private method to refill our local buffer
    /// </summary>
    private void FillBuffer()
    {
      // Resetting first means any state that sets nothing, such as StateOutputEpilogue, leaves
      // length 0, which readers treat as end of stream.
      _bufferPos = 0;
      _bufferLength = 0;
      if (_state == StatePreamble)
      {
        // Write the opening multipart boundary
        _buffer = StringHelper.GetBytes(_boundary + "\r\n");
        _bufferLength = _buffer.Length;
        _state = StateReadContent;
        return;
      }
      if (_state == StateReadContent)
      {
        _buffer = new byte[65536];
        // A new 64 KiB buffer is allocated per chunk, and the source bytes are passed through
        // unchanged.
        _bufferLength = _source.Read(_buffer);
        if (_bufferLength > 0)
        {
          return;
        }
        // No return here, so execution falls straight into the signature block below. The same
        // call then delivers the signature part instead of a zero-length read that would end the
        // stream early.
        _state = StateOutputSignature;
      }
      if (_state == StateOutputSignature)
      {
        ByteBuffer2 output = new ByteBuffer2();
        // Write the multipart boundary value
        output.Write(PdfConstants.LineBreak);
        output.WriteString(_boundary);
        output.Write(PdfConstants.LineBreak);
        // Write the body part headers
        output.WriteString("Content-Type: application/pkcs7-signature;  \tname=\"smime.p7s\"\r\n");
        output.WriteString("Content-Disposition: attachment; filename=\"smime.p7s\"\r\n");
        if (_binary)
        {
          output.WriteString("Content-Transfer-Encoding: binary\r\n\r\n");
        }
        else
        {
          output.WriteString("Content-Transfer-Encoding: base64\r\n\r\n");
        }
        byte[] digest = null;
        // The digest is fetched only after the source has returned 0. It should then cover all the
        // content passed through above.
        if (_hashAlgorithm != 0)
        {
          digest = _source.GetDigest();
        }
        // Get the output from our ASN.1 encoding
        byte[] signature = SignChunk(digest);
        // The signature is placed directly after the part headers, either raw or as base64 text.
        output.Write(_binary ? signature : StringHelper.EncodeBase64(signature, 0, signature.Length, true));
        // Write the multipart terminator
        output.Write(PdfConstants.HeaderTerminator);
        output.WriteString(_boundary + "--");
        output.Write(PdfConstants.LineBreak);
        _buffer = output.ToArray();
        _bufferLength = _buffer.Length;
        _state = StateOutputEpilogue;
        Log(_logger, 1, "Signing complete", "INFO");
        return;
      }
      // Sign-whole output has no boundaries or part headers, only the signature bytes.
      if (_state == StateSignWhole)
      {
        // Swallow any remaining data
        int read;
        byte[] data = new byte[65536];
        // Drains the source to the end so that the digest covers the whole message, even if
        // nothing was passed through.
        do
        {
          read = _source.Read(data);
        }
        while (read > 0);
        data = _source.GetDigest();
        byte[] signature = SignChunk(data);
        _buffer = _binary ? signature : StringHelper.EncodeBase64(signature, 0, signature.Length, true);
        _bufferLength = _buffer.Length;
        _state = StateOutputEpilogue;
        Log(_logger, 1, "Signing complete", "INFO");
      }
    }

    /// <summary>
    /// Build the encoded signature for the given digest
    /// </summary>
    public byte[] SignChunk(byte[] digest)
    {
      // The last two arguments are null, so BuildSignerInfo builds its own signed attributes when
      // _includeSignedAttributes is set.
      return BuildSignedData(digest, _certificates, _hashAlgorithm, _includeSignedAttributes, _includeCertificates, _includeChain, _signerOption, _usePss, _signerIdType, _contentType, _logger, _smimeCapabilities, null, null);
    }

    /// <summary>
    /// Builds a PKCS#7 signature over a precomputed digest. All certificates share one digest
    /// algorithm, and each certificate becomes its own signer info. Caller-supplied attribute sets
    /// are passed to every signer and are modified by BuildSignerInfo.
    /// </summary>
    public static byte[] BuildSignedData(byte[] digest, ObjectList certificates, int hashAlgorithm, bool includeSignedAttributes, bool includeCertificates, bool includeChain, bool signerOption, bool usePss, int signerIdType, string contentType, IDataStream logger, string smimeCapabilities, ExtensionSet signedAttributes, ExtensionSet unsignedAttributes)
    {
      try
      {
        DigestAlgorithmIdentifier digestAlgorithm = CreateDigestAlgorithm(hashAlgorithm); // this has the hash algorithm in it
        // Build the message structure
        TbsCertificate3 signedData = new TbsCertificate3();
        signedData.version.intValue = 1;
        signedData.serialNumber.AddChild(digestAlgorithm);
        Log(logger, 1, "Using signature hash algorithm: " + digestAlgorithm.AlgorithmOid.oidString + " (" + ObjectIdentifiers.HashNameFromOid(digestAlgorithm.AlgorithmOid.oidString) + ")", "SIGN");
        // The encapsulated content holds only an ASN.1 NULL, so no content bytes are embedded. The
        // signature is tied to the content only through the digest.
        signedData.issuer.ContentTypeHeader.oidString = contentType;
        signedData.issuer.ExplicitContent.Inner = new Asn1NullElement();
        signedData.issuer.ExplicitContent.SetConstructed(false);
        signedData.optionalFieldZero.SetConstructed(includeCertificates);
        ExtendedCertificatesSet certificateSet = new ExtendedCertificatesSet();
        // An empty certificate list produces a structure with no signer infos and no signature.
        for (int i = 0; i < certificates.Count; i++)
        {
          Certificate2 signer = (Certificate2)certificates[i];
          Log(logger, 1, "Signing with certificate \"" + CertificateHelper.NormalizeDn(signer.GetIssuerDn()) + "\"", "SIGN");
          X509Certificate3 certificate = LoadSignerCertificate(signer);
          SignerInfo3 signerInfo = BuildSignerInfo(digest, digestAlgorithm, includeSignedAttributes, certificate, signer, signerOption, usePss, signerIdType, smimeCapabilities, signedAttributes, unsignedAttributes, contentType);
          signedData.extensionsField.AddChild(signerInfo);
          if (includeCertificates)
          {
            AddCertificateChain(certificateSet, signer, certificate, includeChain);
          }
        }
        if (includeCertificates)
        {
          // The collected certificates replace the placeholder whose constructed flag was set
          // above.
          signedData.optionalFieldZero = certificateSet;
        }
        CmsSignatureVerifier.LogCertificates(logger, "SIGN", signedData);
        CmsSignatureVerifier.LogSignerInfos(logger, "SIGN", signedData);
        // Build the PKCS7 structure
        ContentInfo2 pkcs7 = new ContentInfo2();
        // The outer wrapper uses the standard PKCS#7 signedData content type.
        pkcs7.ContentTypeHeader.oidString = "1.2.840.113549.1.7.2";
        pkcs7.ExplicitContent.Inner = signedData;
        return pkcs7.GetEncoded();
      }
      catch (Exception ex)
      {
        // Engine errors pass through unchanged. Anything else, such as a FormatException from a
        // non-numeric capability key length, is wrapped with code 10220 and the original message.
        if (ex is EngineException)
        {
          throw;
        }
        else
        {
          throw new EngineException(ex, 10220, "Unable to prepare signature: " + EngineException.GetMessage(ex));
        }
      }
    }

    /// <summary>
    /// Creates one signer info and signs. When signed attributes are present, the digest parameter
    /// is replaced by the hash of the encoded attribute set, and that hash is what gets signed.
    /// Otherwise the content digest itself is signed.
    /// </summary>
    public static SignerInfo3 BuildSignerInfo(byte[] digest, DigestAlgorithmIdentifier digestAlgorithm, bool includeSignedAttributes, X509Certificate3 certificate, Certificate2 signer, bool signerOption, bool usePss, int signerIdType, string smimeCapabilities, ExtensionSet signedAttributes, ExtensionSet unsignedAttributes, string contentType)
    {
      SignerInfo3 signerInfo = new SignerInfo3();
      // Caller-supplied signed attributes: add the content type and message digest if missing, then hash them
      if (signedAttributes != null)
      {
        // The caller's set is modified in place: the content-type and message-digest attributes
        // are added only if absent, so values the caller supplied are kept.
        if (!signedAttributes.ContainsObjectId("1.2.840.113549.1.9.3"))
        {
          signedAttributes.BeginExtension("1.2.840.113549.1.9.3").WriteOid(contentType);
          signedAttributes.EndExtension();
        }
        if (!signedAttributes.ContainsObjectId("1.2.840.113549.1.9.4"))
        {
          signedAttributes.BeginExtension("1.2.840.113549.1.9.4").WriteOctetString(digest);
          signedAttributes.EndExtension();
        }
        signerInfo.SignedAttributesValue = new ExtensionSet();
        // The attributes are stored under tag 160 (0xA0, context [0]) but hashed under tag 49
        // (0x31, SET OF), as CMS requires. The caller's set is left with tag 49.
        signedAttributes.Tag = 160;
        signerInfo.SignedAttributesValue.CopyFrom(signedAttributes);
        signedAttributes.Tag = 49;
        digest = ComputeDigest(signedAttributes.Encode(), digestAlgorithm.AlgorithmOid.oidString);
      }
      // Caller-supplied unsigned attributes
      if (unsignedAttributes != null)
      {
        signerInfo.UnsignedAttributesValue = new ExtensionSet();
        // Stored under tag 161 (0xA1, context [1]). Unsigned attributes are not hashed and are not
        // covered by the signature.
        unsignedAttributes.Tag = 161;
        signerInfo.UnsignedAttributesValue.CopyFrom(unsignedAttributes);
      }
      byte[] signature;
      // Internal attributes are generated only when requested and when the caller supplied none.
      // The caller's set always takes precedence.
      if (includeSignedAttributes && signedAttributes == null)
      {
        // If desired, add signed atributes
        signerInfo.SignedAttrs.SetConstructed(true);
        Attribute2 contentTypeAttr = new Attribute2();
        contentTypeAttr.Oid.oidString = "1.2.840.113549.1.9.3"; // content-type attribute
        Asn1ObjectIdentifierElement contentTypeOid = new Asn1ObjectIdentifierElement();
        contentTypeOid.oidString = contentType; // SignedData content type
        contentTypeAttr.Values.AddChild(contentTypeOid);
        signerInfo.SignedAttrs.AddChild(contentTypeAttr);
        Attribute2 signingTimeAttr = new Attribute2();
        signingTimeAttr.Oid.oidString = "1.2.840.113549.1.9.5"; // signing time attribute
        Asn1TimeElement signingTime = new Asn1TimeElement();
        // The signing time comes from the current clock, so the encoded bytes differ on each call.
        signingTime.SetToCurrentTime();
        signingTimeAttr.Values.AddChild(signingTime);
        signerInfo.SignedAttrs.AddChild(signingTimeAttr);
        Attribute2 digestAttr = new Attribute2();
        digestAttr.Oid.oidString = "1.2.840.113549.1.9.4"; // message digest attribute
        Asn1OctetStringElement digestValue = new Asn1OctetStringElement();
        // This attribute carries the content digest; the signature covers the attribute set rather
        // than this digest directly.
        digestValue.content = digest;
        digestAttr.Values.AddChild(digestValue);
        signerInfo.SignedAttrs.AddChild(digestAttr);
        if (!StringHelper.IsEmpty(smimeCapabilities))
        {
          string[] capabilities = StringHelper.Split(smimeCapabilities, ",");
          Attribute2 capabilitiesAttr = new Attribute2();
          capabilitiesAttr.Oid.oidString = "1.2.840.113549.1.9.15"; // capabilities attribute
          AlgorithmIdentifierSequence capabilitySequence = new AlgorithmIdentifierSequence();
          for (int i = 0; i < capabilities.Length; i++)
          {
            // Each entry is split on "-". For example, "1.2.3-128" gets integer parameter 128,
            // while "1.2.3" or "1.2.3-" gets an unconstructed parameter. A non-numeric length
            // makes int.Parse throw.
            string[] parts = StringHelper.Split(capabilities[i], "-");
            AlgorithmIdentifier2 algorithm = new AlgorithmIdentifier2();
            algorithm.AlgorithmOid.oidString = parts[0];
            if (parts.Length > 1 && !StringHelper.IsEmpty(parts[1]))
            {
              Asn1IntegerElement keyLength = new Asn1IntegerElement();
              keyLength.intValue = int.Parse(parts[1]);
              algorithm.Parameters = keyLength;
            }
            else
            {
              algorithm.Parameters.SetConstructed(false);
            }
            capabilitySequence.AddChild(algorithm);
          }
          capabilitiesAttr.Values.AddChild(capabilitySequence);
          signerInfo.SignedAttrs.AddChild(capabilitiesAttr);
        }
        byte[] encodedAttrs = signerInfo.SignedAttrs.GetEncoded();
        // The first byte is the tag of the encoded attribute block, which is overwritten with 49
        // (0x31, SET OF) before hashing, following the same rule as the caller-supplied path.
        encodedAttrs[0] = 49;
        digest = ComputeDigest(encodedAttrs, digestAlgorithm.AlgorithmOid.oidString);
      }
      try
      {
        string hashName = ObjectIdentifiers.HashNameFromOid(digestAlgorithm.AlgorithmOid.oidString);
        // Errors from signing are rewrapped with code 10220. Errors of other types propagate to
        // BuildSignedData.
        signature = SignatureHelper.SignDigestWithOptions(signer, digest, hashName, usePss, signerOption, 1);
      }
      catch (EngineException ex)
      {
        throw new EngineException(ex, 10220, "Unable to sign data");
      }
      // Build the signer info structure
      if (signerIdType == 0)
      {
        signerInfo.Version.intValue = 1;
        signerInfo.SignerIdentifier.Name = certificate.Tbs.Issuer;
        signerInfo.SignerIdentifier.Name.RawBytes = certificate.Tbs.Issuer.RawBytes;
        signerInfo.SignerIdentifier.SerialNumber = certificate.Tbs.Serial;
        signerInfo.SignerIdentifier.SerialNumber.RawData = certificate.Tbs.Serial.content;
      }
      else if (signerIdType == 1)
      {
        byte[] subjectKeyId = signer.GetSubjectKeyIdentifier();
        if (subjectKeyId == null || subjectKeyId.Length == 0)
        {
          // Signer identification by subject key identifier cannot work without the extension, so
          // an empty or missing value is rejected.
          throw new EngineException(10198, "Certificate not contain SubjectKeyIdentifier extension");
        }
        signerInfo.Version.intValue = 3;
        signerInfo.SubjectKeyId.content = subjectKeyId;
      }
      signerInfo.DigestAlgorithm = digestAlgorithm;
      // ECDSA keys use the EC public key algorithm; RSA keys use either RSA-PSS or PKCS#1 v1.5
      if (signer.GetKeyAlgorithmId() == 3)
      {
        signerInfo.SignatureAlgorithm.AlgorithmOid.oidString = "1.2.840.10045.2.1";
      }
      else if (usePss)
      {
        signerInfo.SignatureAlgorithm.AlgorithmOid.oidString = "1.2.840.113549.1.1.10";
        // For RSA-PSS, we need to explicitly specify the parameters that were used in the caller
        RsaPssParameters pssParams = new RsaPssParameters(digestAlgorithm.AlgorithmOid.oidString, digestAlgorithm.AlgorithmOid.oidString, -1); // specify "same as Hash" for MGF hash alg and salt length  
        signerInfo.SignatureAlgorithm.Parameters = pssParams;
      }
      else
      {
        signerInfo.SignatureAlgorithm.AlgorithmOid.oidString = "1.2.840.113549.1.1.1";
      }
      signerInfo.Signature.content = signature;
      return signerInfo;
    }

    /// <summary>
    /// Maps this class's numeric hash codes to algorithm OIDs. Codes 1 to 6 are accepted; 0 and any
    /// other value throw 10194.
    /// </summary>
    public static DigestAlgorithmIdentifier CreateDigestAlgorithm(int hashAlgorithm)
    {
      DigestAlgorithmIdentifier digestAlgorithm = new DigestAlgorithmIdentifier();
      if (hashAlgorithm == 1)
      {
        digestAlgorithm.AlgorithmOid.oidString = "1.3.14.3.2.26"; // SHA-1
      }
      else if (hashAlgorithm == 2)
      {
        digestAlgorithm.AlgorithmOid.oidString = "1.2.840.113549.2.5"; // MD5
      }
      else if (hashAlgorithm == 4)
      {
        digestAlgorithm.AlgorithmOid.oidString = "2.16.840.1.101.3.4.2.1"; // SHA-256
      }
      else if (hashAlgorithm == 5)
      {
        digestAlgorithm.AlgorithmOid.oidString = "2.16.840.1.101.3.4.2.2"; // SHA-384
      }
      else if (hashAlgorithm == 6)
      {
        digestAlgorithm.AlgorithmOid.oidString = "2.16.840.1.101.3.4.2.3"; // SHA-512
      }
      else if (hashAlgorithm == 3)
      {
        digestAlgorithm.AlgorithmOid.oidString = "2.16.840.1.101.3.4.2.4"; // SHA-224
      }
      else
      {
        throw new EngineException(10194, "Unrecognized hash algorithm.");
      }
      return digestAlgorithm;
    }

    public static X509Certificate3 LoadSignerCertificate(Certificate2 signer)
    {
      X509Certificate3 certificate = new X509Certificate3();
      try
      {
        certificate.EncodedBytes = signer.GetDerBytes();
        // Any failure while fetching or parsing the DER is replaced by error 10280, which names
        // the certificate's issuer and serial number.
        certificate.DecodeExact(certificate.EncodedBytes);
      }
      catch (Exception)
      {
        throw new EngineException(10280, "Unable to parse certificate.(Issuer=" + signer.GetIssuerDn() + ", SerialNum=" + signer.GetSerialNumber() + ")");
      }
      return certificate;
    }

    public static void AddCertificateChain(ExtendedCertificatesSet certificateSet, Certificate2 signer, X509Certificate3 certificate, bool includeChain)
    {
      CertificateChoice choice = new CertificateChoice();
      choice.Certificate = certificate;
      certificateSet.AddChild(choice);
      // Element 0 of the chain is skipped; the signer's own certificate is added just above. A
      // null chain, or includeChain false, adds only the signer's certificate.
      Certificate2[] chain = includeChain ? signer.GetChainFromStore() : null;
      if (chain != null)
      {
        for (int i = 1; i < chain.Length; i++)
        {
          CertificateChoice chainChoice = new CertificateChoice();
          X509Certificate3 chainCertificate = LoadSignerCertificate(chain[i]);
          chainChoice.Certificate = chainCertificate;
          certificateSet.AddChild(chainChoice);
        }
      }
    }

    /// <summary>
    /// Reverses CreateDigestAlgorithm for the same six OIDs, so any identifier built there resolves
    /// to a hash name. Other OIDs throw 10220.
    /// </summary>
    private static byte[] ComputeDigest(byte[] data, string oid)
    {
      string hashName = "";
      if (oid.Equals("1.2.840.113549.2.5"))
      {
        hashName = "md5";
      }
      else if (oid.Equals("1.3.14.3.2.26"))
      {
        hashName = "sha1";
      }
      else if (oid.Equals("2.16.840.1.101.3.4.2.1"))
      {
        hashName = "sha-256";
      }
      else if (oid.Equals("2.16.840.1.101.3.4.2.2"))
      {
        hashName = "sha-384";
      }
      else if (oid.Equals("2.16.840.1.101.3.4.2.3"))
      {
        hashName = "sha-512";
      }
      else if (oid.Equals("2.16.840.1.101.3.4.2.4"))
      {
        hashName = "sha-224";
      }
      else
      {
        throw new EngineException(10220, "Unable to compute message digest.");
      }
      return CryptoProvider.ComputeHash(hashName, data);
    }

    private static void Log(IDataStream logger, int level, string message, string category)
    {
      // Writes only when a logger is set, its position is at least the requested level, and
      // IsComplete returns true. Otherwise the message is dropped.
      if (logger != null && logger.GetPosition() >= level && logger.IsComplete())
      {
        logger.SetBlockName(level, message, category);
      }
    }
  }
}
