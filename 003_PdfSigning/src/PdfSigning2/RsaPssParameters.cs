/*
 * Holds four optional parameter members, each behind its own context tag [0] to [3] (160 to 163):
 * HashAlgorithm, MaskGen, SaltLength and TrailerField. Both constructors start from hash and
 * mask-hash OID 1.3.14.3.2.26, salt length 20 and trailer 1. The second constructor then applies
 * the given OIDs and salt length. Decoding fills only the tagged members that are present and
 * keeps the start values for the rest.
 */
using System;
using App.CertificateStorage;
namespace PdfSigning2{
  internal class RsaPssParameters : Asn1Element {
    internal DigestAlgorithmIdentifier HashAlgorithm;
    internal MaskGenAlgorithm MaskGen;
    internal Asn1IntegerElement SaltLength;
    internal Asn1IntegerElement TrailerField;
    public RsaPssParameters() 
      : base() {
      this.HashAlgorithm = new DigestAlgorithmIdentifier();
      this.MaskGen = new MaskGenAlgorithm();
      this.SaltLength = new Asn1IntegerElement();
      this.TrailerField = new Asn1IntegerElement();
      this.HashAlgorithm.AlgorithmOid.oidString = "1.3.14.3.2.26";
      this.HashAlgorithm.Parameters.SetConstructed(false);
      this.SaltLength.intValue = 20;
      this.TrailerField.intValue = 1;
      this.expectedTag = 48;
    }
    public RsaPssParameters(string hashOid, string maskHashOid, int saltLength) {
      this.HashAlgorithm = new DigestAlgorithmIdentifier();
      this.MaskGen = new MaskGenAlgorithm();
      this.SaltLength = new Asn1IntegerElement();
      this.TrailerField = new Asn1IntegerElement();
      this.HashAlgorithm.AlgorithmOid.oidString = "1.3.14.3.2.26";
      this.HashAlgorithm.Parameters.SetConstructed(false);
      this.SaltLength.intValue = 20;
      this.TrailerField.intValue = 1;
      this.expectedTag = 48;
      this.HashAlgorithm.AlgorithmOid.oidString = hashOid;
      this.MaskGen.HashAlgorithm.AlgorithmOid.oidString = maskHashOid;
      // A negative saltLength is replaced by the value CryptoProvider.GetHashSizeByName returns
      // for the name that ObjectIdentifiers.HashNameFromOid gives hashOid; zero or more is kept as
      // given.
      if (saltLength < 0) {
        saltLength = CryptoProvider.GetHashSizeByName(ObjectIdentifiers.HashNameFromOid(hashOid));
      }
      this.SaltLength.intValue = saltLength;
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      // Each member is an explicit wrapper: a temporary element with the tag is decoded, then its
      // content is decoded exactly into the member. Members must appear in tag order, because each
      // test looks at the byte left after the previous one.
      if (this.ReadByte(buffer, offset) == 160) {
        Asn1Element tagged = new Asn1Element();
        tagged.SetTag(160);
        offset = tagged.Decode(buffer, offset);
        this.HashAlgorithm.DecodeExact(tagged.content);
      }
      if (this.ReadByte(buffer, offset) == 161) {
        Asn1Element tagged = new Asn1Element();
        tagged.SetTag(161);
        offset = tagged.Decode(buffer, offset);
        this.MaskGen.DecodeExact(tagged.content);
      }
      if (this.ReadByte(buffer, offset) == 162) {
        Asn1Element tagged = new Asn1Element();
        tagged.SetTag(162);
        offset = tagged.Decode(buffer, offset);
        this.SaltLength.DecodeExact(tagged.content);
      }
      if (this.ReadByte(buffer, offset) == 163) {
        Asn1Element tagged = new Asn1Element();
        tagged.SetTag(163);
        offset = tagged.Decode(buffer, offset);
        this.TrailerField.DecodeExact(tagged.content);
      }
      // Completion is set once the four tests are done, without a ReadEndOfContents call.
      this.complete = true;
      return offset;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      // A hash or mask hash that still holds 1.3.14.3.2.26 is left out entirely; any other OID is
      // encoded and wrapped in tag 160 or 161 respectively.
      if (this.HashAlgorithm != null && !this.HashAlgorithm.AlgorithmOid.oidString.Equals("1.3.14.3.2.26")) {
        BerCodec hashCodec = new BerCodec();
        this.HashAlgorithm.EncodeTo(hashCodec);
        hashCodec.SetExplicitTag(160);
        inner.WriteEncoded(hashCodec.EncodeToResult());
      }
      if (this.MaskGen != null && this.MaskGen.HashAlgorithm != null && !this.MaskGen.HashAlgorithm.AlgorithmOid.oidString.Equals("1.3.14.3.2.26")) {
        BerCodec maskCodec = new BerCodec();
        this.MaskGen.EncodeTo(maskCodec);
        maskCodec.SetExplicitTag(161);
        inner.WriteEncoded(maskCodec.EncodeToResult());
      }
      // SaltLength and TrailerField are written every time, even when they hold 20 and 1.
      BerCodec saltCodec = new BerCodec();
      this.SaltLength.EncodeTo(saltCodec);
      saltCodec.SetExplicitTag(162);
      inner.WriteEncoded(saltCodec.EncodeToResult());
      BerCodec trailerCodec = new BerCodec();
      this.TrailerField.EncodeTo(trailerCodec);
      trailerCodec.SetExplicitTag(163);
      inner.WriteEncoded(trailerCodec.EncodeToResult());
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
  }
}
