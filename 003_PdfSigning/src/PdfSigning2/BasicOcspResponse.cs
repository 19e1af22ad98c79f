 /*
  * Reads and writes the DER layout of an OCSP basic response and of an X.509 certificate body
  * through the shared AsnParser and AsnBuilder. Each ReadFrom consumes exactly its own element
  * from the parser, so calls must follow the order in which elements appear. Each WriteTo emits
  * the same layout into the builder. BasicOcspResponse drives ResponseData, which drives
  * SingleResponse, CertId and RevokedInfo; embedded certificates go through Certificate4 into
  * TbsCertificate2, Validity and SubjectPublicKeyInfo. Optional elements are found by peeking at
  * the next tag and are left null, or at a sentinel such as 0 or -1, when absent.
  */
 #region Imports
using App.CertificateStorage;
using System;
using System.Collections.Generic; 
#endregion
namespace PdfSigning2 {
#region BasicOcspResponse
  /// <summary>
  /// Holds one basic response: response data, signature algorithm, signature bits and an optional
  /// certificate list. After ReadFrom, CertificatesEncoded holds the original bytes of the whole
  /// element and TbsResponseBytes the original bytes of the response data alone, both copied from
  /// the input rather than re-encoded.
  /// </summary>
  class BasicOcspResponse {
    public byte[] TbsResponseBytes;
    public List<Certificate4> Certificates;
    public PdfSigning2.ResponseData ResponseContent = new PdfSigning2.ResponseData();
    public PdfSigning2.AlgorithmIdentifier SignatureAlgorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] Signature = PdfConstants.EmptyBytes;
    /// <summary>
    /// Raw encoding of the entire response as read, not only of its certificates; while it is
    /// non-empty, WriteTo copies it out verbatim and ignores every other field.
    /// </summary>
    public byte[] CertificatesEncoded = PdfConstants.EmptyBytes;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      // The outer raw capture opens before the SEQUENCE, so the matching EndRawData at the end
      // returns the complete element, starting at its tag.
      parser.BeginRawData();
      parser.BeginSequence();
      // A nested raw capture around the response data only; it must close before the signature
      // algorithm is read, or those bytes would end up in TbsResponseBytes.
      parser.BeginRawData();
      this.ResponseContent.ReadFrom(parser);
      this.TbsResponseBytes = parser.EndRawData();
      this.SignatureAlgorithm.ReadFrom(parser);
      this.Signature = parser.ReadBitString();
      // Certificates are optional and arrive inside an explicit [0] (tag 160) holding a SEQUENCE
      // of certificates. If it is absent, Certificates stays null and WriteTo omits the wrapper.
      // If it is present but empty, Certificates is an empty list and the wrapper is still
      // written.
      if (parser.HasMoreChildren()) {
        parser.BeginElement(160);
        this.Certificates = new List<Certificate4>();
        parser.BeginSequence();
        while (parser.HasMoreChildren()) {
          PdfSigning2.Certificate4 certificate = new PdfSigning2.Certificate4();
          certificate.ReadFrom(parser);
          this.Certificates.Add(certificate);
        }
        parser.EndSequence();
        parser.EndElement();
      }
      parser.EndSequence();
      this.CertificatesEncoded = parser.EndRawData();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      // A parsed response keeps its original bytes, so writing it again gives an identical
      // encoding even if fields were changed later. Set CertificatesEncoded to an empty array to
      // have the fields encoded instead.
      if (this.CertificatesEncoded.Length != 0) {
        builder.WriteRaw(this.CertificatesEncoded);
        return;
      }
      builder.BeginSequence();
      this.ResponseContent.WriteTo(builder);
      this.SignatureAlgorithm.WriteTo(builder);
      builder.WriteBitString(this.Signature);
      if (this.Certificates != null) {
        builder.BeginElement(160);
        builder.BeginSequence();
        for (int i = 0; i < this.Certificates.Count; i++) {
          this.Certificates[i].WriteTo(builder);
        }
        builder.EndSequence();
        builder.EndElement();
      }
      builder.EndSequence();
    }
  }
  #endregion
  #region ResponseData
  /// <summary>
  /// The signed part of the response: an optional version, the responder identity as a name or a
  /// key hash, the production time, the single responses and optional extensions.
  /// </summary>
  class ResponseData {
    public string ProducedAt = "";
    public List<PdfSigning2.SingleResponse> Responses = new List<PdfSigning2.SingleResponse>();
    public int Version;
    public NameValue ResponderName;
    public byte[] ResponderKeyHash;
    public List<Extension3> Extensions;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      // The version is optional and sits in an explicit [0] (tag 160). When it is absent, the
      // peeked tag is kept and reused for the responder choice below.
      int tag = parser.PeekTag();
      if (tag == 160) {
        parser.BeginElement(tag);
        this.Version = parser.ReadInt32();
        parser.EndElement();
        tag = parser.PeekTag();
      } else {
        this.Version = 0;
      }
      // ResponderID is a choice: [1] (tag 161) wraps a name and [2] (tag 162) wraps the key hash.
      // Any other tag, for example when the time follows directly, raises error 446.
      if (tag == 161) {
        parser.BeginElement(tag);
        this.ResponderName = new PdfSigning2.NameValue();
        this.ResponderName.ReadFrom(parser);
        parser.EndElement();
      } else if (tag == 162) {
        parser.BeginElement(tag);
        // Stored as the content bytes of the element inside [2]; WriteTo puts them back inside an
        // OCTET STRING.
        this.ResponderKeyHash = parser.ReadContentBytes();
        parser.EndElement();
      } else {
        throw new EngineException(446, "Unsupported ResponderID type: " + tag.ToString());
      }
      this.ProducedAt = parser.ReadGeneralizedTimeString();
      parser.BeginSequence();
      while (parser.HasMoreChildren()) {
        PdfSigning2.SingleResponse response = new PdfSigning2.SingleResponse();
        response.ReadFrom(parser);
        this.Responses.Add(response);
      }
      parser.EndSequence();
      // Extensions are optional and are only looked for under an explicit [1] (tag 161); a
      // trailing element with any other tag is not read.
      if (parser.HasMoreChildren()) {
        tag = parser.PeekTag();
        if (tag == 161) {
          this.Extensions = new List<Extension3>();
          parser.BeginElement(tag);
          Extension3.ReadList(parser, this.Extensions);
          parser.EndElement();
        }
      }
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      // Version 0 is the default and is left out, so a response read with version 0 and one read
      // with no version both write without the [0] element.
      if (this.Version != 0) {
        builder.BeginElement(160);
        builder.WriteInt32(this.Version);
        builder.EndElement();
      }
      // The name takes priority over the key hash when both are set; if neither is set, no
      // responder element is written.
      if (this.ResponderName != null) {
        builder.BeginElement(161);
        this.ResponderName.WriteTo(builder);
        builder.EndElement();
      } else if (this.ResponderKeyHash != null) {
        builder.BeginElement(162);
        builder.WriteOctetString(this.ResponderKeyHash);
        builder.EndElement();
      }
      builder.WriteGeneralizedTime(this.ProducedAt);
      builder.BeginSequence();
      for (int i = 0; i < this.Responses.Count; i++) {
        this.Responses[i].WriteTo(builder);
      }
      builder.EndSequence();
      if (this.Extensions != null) {
        builder.BeginElement(161);
        Extension3.WriteList(this.Extensions, builder);
        builder.EndElement();
      }
      builder.EndSequence();
    }
  }
  #endregion
  #region SingleResponse
  /// <summary>
  /// Status of one certificate, identified by CertId, with this-update and next-update times.
  /// Status takes GoodStatus, RevokedStatus or UnknownStatus; the reason constants are names for
  /// values of RevokedInfo.RevocationReason.
  /// </summary>
  class SingleResponse {
    public const int GoodStatus = 0;
    public const int RevokedStatus = 1;
    public const int UnknownStatus = 2;
    public const int UnspecifiedReason = 0;
    public const int KeyCompromiseReason = 1;  
    public const int CaCompromiseReason = 2;  
    public const int AffiliationChangedReason = 3;  
    public const int SupersededReason = 4;  
    public const int CessationOfOperationReason = 5;  
    public const int CertificateHoldReason = 6;  
    public const int RemoveFromCrlReason = 8; 
    public const int PrivilegeWithdrawnReason = 9; 
    public const int AaCompromiseReason = 10; 
    public PdfSigning2.CertId CertId = new PdfSigning2.CertId();
    public string ThisUpdate = "";
    public int Status;
    public string NextUpdate;
    public List<Extension3> Extensions;
    public PdfSigning2.RevokedInfo RevokedInfo;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      this.CertId.ReadFrom(parser);
      // CertStatus is told apart by its tag: [0] primitive (128) is good, [1] constructed (161) is
      // revoked with a RevokedInfo body, and [2] primitive (130) is unknown. Good and unknown have
      // no content, so their element is only opened and closed.
      int tag = parser.PeekTag();
      if (tag == 128) {
        parser.BeginElement(tag);
        parser.EndElement();
        this.Status = 0;
      } else if (tag == 161) {
        this.Status = 1;
        this.RevokedInfo = new PdfSigning2.RevokedInfo();
        this.RevokedInfo.ReadFrom(parser, tag);
      } else if (tag == 130) {
        parser.BeginElement(tag);
        parser.EndElement();
        this.Status = 2;
      } else {
        throw new EngineException(446, "Unsupported CertStatus type " + tag.ToString());
      }
      // thisUpdate is required and always follows the status.
      this.ThisUpdate = parser.ReadGeneralizedTimeString();
      // Both optional parts follow in a fixed order: nextUpdate in an explicit [0] (160), then
      // extensions in an explicit [1] (161). If only nextUpdate is present, tag is still 160 after
      // the re-check, so the extensions branch is skipped.
      if (parser.HasMoreChildren()) {
        tag = parser.PeekTag();
        if (tag == 160) {
          parser.BeginElement(tag);
          this.NextUpdate = parser.ReadGeneralizedTimeString();
          parser.EndElement();
        }
        if (parser.HasMoreChildren()) {
          tag = parser.PeekTag();
        }
        if (tag == 161) {
          parser.BeginElement(tag);
          this.Extensions = new List<Extension3>();
          Extension3.ReadList(parser, this.Extensions);
          parser.EndElement();
        }
      }
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      this.CertId.WriteTo(builder);
      if (this.Status == 0) {
        builder.BeginElement(128);
        builder.EndElement();
      } else if (this.Status == 1) {
        // A revoked status needs its revocation time, so a missing RevokedInfo stops with error
        // 445 instead of writing an empty element.
        if (this.RevokedInfo == null) {
          throw new EngineException(445, "RevokedInfo must be specified.");
        }
        this.RevokedInfo.WriteTo(builder, 161);
      } else if (this.Status == 2) {
        // Unknown status is written with empty content, like good status.
        builder.BeginElement(130);
        builder.EndElement();
      } else {
        throw new EngineException(445, "Unsupported CertStatus " + this.Status.ToString());
      }
      builder.WriteGeneralizedTime(this.ThisUpdate);
      // Only null marks nextUpdate as absent; an empty string is still written.
      if (this.NextUpdate != null) {
        builder.BeginElement(160);
        builder.WriteGeneralizedTime(this.NextUpdate);
        builder.EndElement();
      }
      if (this.Extensions != null) {
        builder.BeginElement(161);
        Extension3.WriteList(this.Extensions, builder);
        builder.EndElement();
      }
      builder.EndSequence();
    }
  }
  #endregion
  #region RevokedInfo
  /// <summary>
  /// Revocation time plus an optional reason. A RevocationReason of -1 means no reason, so WriteTo
  /// writes the [0] reason only for values of 0 and above. The tag parameter lets SingleResponse
  /// use the implicit [1] tag 161 in place of the plain SEQUENCE tag 48 used by the one-argument
  /// overloads.
  /// </summary>
  class RevokedInfo {
    public string RevocationTime = "";
    public int RevocationReason = -1;
    public void ReadFrom(PdfSigning2.AsnParser parser, int tag) {
      parser.BeginElement(tag);
      this.RevocationTime = parser.ReadGeneralizedTimeString();
      if (parser.HasMoreChildren()) {
        // When present, the reason is an ENUMERATED inside an explicit [0] (tag 160).
        // BeginElement(160) is called without peeking, so any element after the time is expected
        // to be this one.
        parser.BeginElement(160);
        this.RevocationReason = parser.ReadEnumerated();
        parser.EndElement();
      }
      parser.EndElement();
    }
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      this.ReadFrom(parser, 48);
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      this.WriteTo(builder, 48);
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder, int tag) {
      builder.BeginElement(tag);
      builder.WriteGeneralizedTime(this.RevocationTime);
      if (this.RevocationReason >= 0) {
        builder.BeginElement(160);
        builder.WriteEnumerated(this.RevocationReason);
        builder.EndElement();
      }
      builder.EndElement();
    }
  }
  #endregion
  #region CertId
  /// <summary>
  /// Identifies the certificate a response is about: hash algorithm, issuer name hash, issuer key
  /// hash and serial number. All three byte fields are read as element contents. On write the two
  /// hashes go out as OCTET STRINGs and the serial number as an INTEGER.
  /// </summary>
  class CertId {
    public PdfSigning2.AlgorithmIdentifier HashAlgorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] IssuerNameHash = PdfConstants.EmptyBytes;
    public byte[] IssuerKeyHash = PdfConstants.EmptyBytes;
    public byte[] SerialNumber = PdfConstants.EmptyBytes;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      this.HashAlgorithm.ReadFrom(parser);
      this.IssuerNameHash = parser.ReadContentBytes();
      this.IssuerKeyHash = parser.ReadContentBytes();
      this.SerialNumber = parser.ReadContentBytes();
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      this.HashAlgorithm.WriteTo(builder);
      builder.WriteOctetString(this.IssuerNameHash);
      builder.WriteOctetString(this.IssuerKeyHash);
      builder.WriteInteger(this.SerialNumber);
      builder.EndSequence();
    }
  }
  #endregion
  #region TbsCertificate2
  /// <summary>
  /// Certificate body. ReadFrom takes the fixed elements in order, then loops over any remaining
  /// tagged parts, which may come in any order; an unexpected tag raises error 446. As in
  /// ResponseData, version 0 is left out on write.
  /// </summary>
  class TbsCertificate2 {
    public int Version;
    public byte[] SerialNumber = PdfConstants.EmptyBytes;
    public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
    public PdfSigning2.NameValue Issuer = new PdfSigning2.NameValue();
    public PdfSigning2.Validity Validity = new PdfSigning2.Validity();
    public PdfSigning2.NameValue Subject = new PdfSigning2.NameValue();
    public PdfSigning2.SubjectPublicKeyInfo SubjectPublicKeyInfo = new PdfSigning2.SubjectPublicKeyInfo();
    public byte[] IssuerUniqueId;
    public byte[] SubjectUniqueId;
    public List<Extension3> Extensions;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      int tag = parser.PeekTag();
      if (tag == 160) {
        parser.BeginElement(160);
        this.Version = parser.ReadInt32();
        parser.EndElement();
      } else {
        this.Version = 0;
      }
      this.SerialNumber = parser.ReadOctetString();
      this.SignatureAlgorithm.ReadFrom(parser);
      this.Issuer.ReadFrom(parser);
      this.Validity.ReadFrom(parser);
      this.Subject.ReadFrom(parser);
      this.SubjectPublicKeyInfo.ReadFrom(parser);
      // Trailing parts: [1] (129) and [2] (130) are implicit bit strings holding the issuer and
      // subject unique IDs, and [3] (163) wraps the extension list. A repeated tag overwrites the
      // earlier value.
      while (parser.HasMoreChildren()) {
        tag = parser.PeekTag();
        if (tag == 129) {
          this.IssuerUniqueId = parser.ReadBitString();
        } else if (tag == 130) {
          this.SubjectUniqueId = parser.ReadBitString();
        } else if (tag == 163) {
          parser.BeginElement(tag);
          this.Extensions = new List<Extension3>();
          Extension3.ReadList(parser, this.Extensions);
          parser.EndElement();
        } else {
          throw new EngineException(446, "Unsupported TBSCertificate tag " + tag.ToString());
        }
      }
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      if (this.Version != 0) {
        builder.BeginElement(160);
        builder.WriteInt32(this.Version);
        builder.EndElement();
      }
      builder.WriteInteger(this.SerialNumber);
      this.SignatureAlgorithm.WriteTo(builder);
      this.Issuer.WriteTo(builder);
      this.Validity.WriteTo(builder);
      this.Subject.WriteTo(builder);
      this.SubjectPublicKeyInfo.WriteTo(builder);
      if (this.IssuerUniqueId != null) {
        builder.WriteTaggedBitString(129, this.IssuerUniqueId);
      }
      if (this.SubjectUniqueId != null) {
        builder.WriteTaggedBitString(130, this.SubjectUniqueId);
      }
      if (this.Extensions != null) {
        builder.BeginElement(163);
        Extension3.WriteList(this.Extensions, builder);
        builder.EndElement();
      }
      builder.EndSequence();
    }
    public List<string> GetExtendedKeyUsage() {
      Extension3 extension = this.FindExtension("2.5.29.37");
      if (extension == null) {
        return null;
      }
      List<string> usages = new List<string>();
      PdfSigning2.AsnParser parser = new AsnParser(extension.ExtnValue);
      parser.BeginSequence();
      while (parser.HasMoreChildren()) {
        usages.Add(parser.ReadOid());
      }
      parser.EndSequence();
      return usages;
    }
    /// <summary>
    /// Linear search using exact, case-sensitive matching on the dotted OID string. Returns the
    /// first match, or null when nothing matches or there are no extensions.
    /// </summary>
    public Extension3 FindExtension(string oid) {
      if (this.Extensions == null) {
        return null;
      }
      for (int i = 0; i < this.Extensions.Count; i++) {
        Extension3 extension = this.Extensions[i];
        if (extension.ExtnId.Equals(oid)) {
          return extension;
        }
      }
      return null;
    }
    /// <summary>
    /// Two bodies count as the same when the serial number, both validity bounds, the public key
    /// (algorithm OID and key bits), the issuer and the subject all match. Version, signature
    /// algorithm, unique IDs and extensions are not compared. Validity bounds are compared as plain
    /// strings, and names through DistinguishedName.Equals, which ignores entry order.
    /// </summary>
    public bool IsSameAs(TbsCertificate2 other) {
      return StringHelper.BytesEqual(other.SerialNumber, this.SerialNumber) 
          && other.Validity.NotAfter.Equals(this.Validity.NotAfter) 
          && other.Validity.NotBefore.Equals(this.Validity.NotBefore) 
          && other.SubjectPublicKeyInfo.Equals(this.SubjectPublicKeyInfo) 
          && other.Issuer.Equals(this.Issuer) 
          && other.Subject.Equals(this.Subject);
    }
  }
  #endregion
  #region Validity
  /// <summary>
  /// Both bounds are kept as the time strings the parser returns and are written back through the
  /// builder's time writer.
  /// </summary>
  class Validity {
    public string NotBefore = "";
    public string NotAfter = "";
    public void ReadFrom(AsnParser parser) {
      parser.BeginSequence();
      this.NotBefore = parser.ReadTimeString();
      this.NotAfter = parser.ReadTimeString();
      parser.EndSequence();
    }
    public void WriteTo(AsnBuilder builder) {
      builder.BeginSequence();
      builder.WriteTime(this.NotBefore);
      builder.WriteTime(this.NotAfter);
      builder.EndSequence();
    }
  }
  #endregion
  #region SubjectPublicKeyInfo
  class SubjectPublicKeyInfo {
    public PdfSigning2.AlgorithmIdentifier Algorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] PublicKey = PdfConstants.EmptyBytes;
    public void ReadFrom(AsnParser parser) {
      parser.BeginSequence();
      this.Algorithm.ReadFrom(parser);
      this.PublicKey = parser.ReadBitString();
      parser.EndSequence();
    }
    public void WriteTo(AsnBuilder builder) {
      builder.BeginSequence();
      this.Algorithm.WriteTo(builder);
      builder.WriteBitString(this.PublicKey);
      builder.EndSequence();
    }
    /// <summary>
    /// Only the algorithm OID and the key bits are compared; algorithm parameters are ignored, so
    /// two keys that differ only in parameters compare equal.
    /// </summary>
    public override bool Equals(object obj) {
      if (!(obj is SubjectPublicKeyInfo)) {
        return false;
      }
      SubjectPublicKeyInfo other = (SubjectPublicKeyInfo)obj;
      return other.Algorithm.Algorithm.Equals(this.Algorithm.Algorithm) 
        && StringHelper.BytesEqual(other.PublicKey, this.PublicKey);
    }
  }
  #endregion
}
