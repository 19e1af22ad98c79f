 /*
  * Decodes and encodes a certificate-choice element and the signed structures it can carry.
  * ReadFrom peeks at one tag, picks the variant and fills exactly one of the five fields. WriteTo
  * writes the first non-null field in a fixed order, so code that sets fields by hand should set
  * only one. The extended and attribute certificate classes take the tag as a parameter, so each
  * can be read under its implicit context tag or under the plain SEQUENCE tag 48.
  */
 #region Imports
using App.CertificateStorage;
using System;
#endregion
namespace PdfSigning2 {
#region CertificateChoice4
  class CertificateChoice4 {
    public Certificate4 CertificateValue;
    public ExtendedCertificate ExtendedCertificateChoice;
    public V1AttributeCertificate V1AttributeChoice;
    public AttributeCertificateV2 V2AttributeChoice;
    public OidAndValue OtherChoice;
    public void ReadFrom(AsnParser parser) {
      // Tags 160 to 163 are the implicit [0] to [3] alternatives; any other tag, normally a
      // SEQUENCE, is read as a plain certificate.
      int num = parser.PeekTag();
      if (num == 160) {
        this.ExtendedCertificateChoice = new ExtendedCertificate();
        this.ExtendedCertificateChoice.ReadFrom(parser, num);
        return;
      }
      // The [1] element is first copied out whole, so the main parser moves past it whatever
      // happens next. It is then parsed from the copy, and any exception is discarded.
      // V1AttributeChoice is assigned before parsing, so after a failure it holds a partly filled
      // object, and WriteTo will still pick it because it is non-null.
      if (num == 161) {
        byte[] encoded = parser.ReadRawElement();
        try {
          AsnParser source = new AsnParser(encoded);
          this.V1AttributeChoice = new V1AttributeCertificate();
          this.V1AttributeChoice.ReadFrom(source, num);
        } catch (Exception) {
        }
      } else {
        if (num == 162) {
          this.V2AttributeChoice = new AttributeCertificateV2();
          this.V2AttributeChoice.ReadTagged(parser, num);
          return;
        }
        if (num == 163) {
          this.OtherChoice = new OidAndValue();
          this.OtherChoice.ReadTagged(parser, num);
          return;
        }
        this.CertificateValue = new Certificate4();
        this.CertificateValue.ReadFrom(parser);
      }
    }
    /// <summary>
    /// Checks the variants in the same order as their tag values and writes the first one that is
    /// set; if none is set it throws error 445.
    /// </summary>
    public void WriteTo(AsnBuilder builder) {
      if (this.ExtendedCertificateChoice != null) {
        this.ExtendedCertificateChoice.WriteTo(builder, 160);
        return;
      }
      if (this.V1AttributeChoice != null){
        this.V1AttributeChoice.WriteTo(builder, 161);
        return;
      }
      if (this.V2AttributeChoice != null) {
        this.V2AttributeChoice.WriteTagged(builder, 162);
        return;
      }
      if (this.OtherChoice != null) {
        this.OtherChoice.WriteTagged(builder, 163);
        return;
      }
      if (this.CertificateValue != null) {
        this.CertificateValue.WriteTo(builder);
        return;
      }
      throw new EngineException(445, "Empty CertificateChoices");
    }
  }
#endregion
#region ExtendedCertificate
  /// <summary>
  /// Signed extended certificate: an info body, a signature algorithm and signature bits, read or
  /// written under the given tag, or 48 by default.
  /// </summary>
  class ExtendedCertificate {
    public  PdfSigning2.ExtendedCertificateInfo Info = new PdfSigning2.ExtendedCertificateInfo();
    public  PdfSigning2.AlgorithmIdentifier SignatureAlgorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] Signature = PdfConstants.EmptyBytes;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      this.ReadFrom(parser, 48);
    }
    public void ReadFrom(PdfSigning2.AsnParser parser, int tag) {
      parser.BeginElement(tag);
      this.Info.ReadFrom(parser);
      this.SignatureAlgorithm.ReadFrom(parser);
      this.Signature = parser.ReadBitString();
      parser.EndElement();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) { this.WriteTo(builder, 48); }
    public void WriteTo(PdfSigning2.AsnBuilder builder, int tag) {
      builder.BeginElement(tag);
      this.Info.WriteTo(builder);
      this.SignatureAlgorithm.WriteTo(builder);
      builder.WriteBitString(this.Signature);
      builder.EndElement();
    }
  }
#endregion
#region ExtendedCertificateInfo
  /// <summary>
  /// A version, the wrapped certificate and an attribute set; ExtensionSet is constructed with 49,
  /// the DER SET tag.
  /// </summary>
  class ExtendedCertificateInfo {
    public int Version;
    public PdfSigning2.Certificate4 Certificate = new PdfSigning2.Certificate4();
    public PdfSigning2.ExtensionSet Attributes = new PdfSigning2.ExtensionSet(49);
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      this.Version = parser.ReadInt32();
      this.Certificate.ReadFrom(parser);
      this.Attributes.ReadFrom(parser);
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      builder.WriteInt32(this.Version);
      this.Certificate.WriteTo(builder);
      this.Attributes.WriteTo(builder);
      builder.EndSequence();
    }
  }
#endregion
#region V1AttributeCertificate
  /// <summary>
  /// Same three-part signed layout as ExtendedCertificate, except that the field named Holder holds
  /// the whole AttributeCertificateInfoV1 body.
  /// </summary>
  class V1AttributeCertificate {
    public PdfSigning2.AttributeCertificateInfoV1 Holder = new PdfSigning2.AttributeCertificateInfoV1();
    public PdfSigning2.AlgorithmIdentifier SignatureAlgorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] Signature = PdfConstants.EmptyBytes;
    public void ReadFrom(PdfSigning2.AsnParser parser, int tag) {
      parser.BeginElement(tag);
      this.Holder.ReadFrom(parser);
      this.SignatureAlgorithm.ReadFrom(parser);
      this.Signature = parser.ReadBitString();
      parser.EndElement();
    }
    public void ReadFrom(PdfSigning2.AsnParser parser) { this.ReadFrom(parser, 48); }
    public void WriteTo(PdfSigning2.AsnBuilder builder) { this.WriteTo(builder, 48); }
    public void WriteTo(PdfSigning2.AsnBuilder builder, int tag) {
      builder.BeginElement(tag);
      this.Holder.WriteTo(builder);
      this.SignatureAlgorithm.WriteTo(builder);
      builder.WriteBitString(this.Signature);
      builder.EndElement();
    }
  }
#endregion
}
