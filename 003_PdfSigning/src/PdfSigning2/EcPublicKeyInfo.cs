/*
 * Only encodes: a SEQUENCE whose first member is a SEQUENCE of the fixed OID 1.2.840.10045.2.1 and
 * CurveOid, followed by PublicPoint from WriteUnsignedBytes; SubjectPublicKeyInfo2 accepts that
 * OID when decoding.
 */
namespace PdfSigning2{
  internal class EcPublicKeyInfo : Asn1Element {
    internal string CurveOid;
    internal byte[] PublicPoint;
    public EcPublicKeyInfo() 
      : base() {
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec algorithm = new BerCodec();
      algorithm.SetSequenceTag();
      algorithm.WriteOid("1.2.840.10045.2.1");
      algorithm.WriteOid(this.CurveOid);
      BerCodec inner = new BerCodec();
      inner.SetSequenceTag();
      inner.WriteEncoded(algorithm.EncodeToResult());
      inner.WriteUnsignedBytes(this.PublicPoint, 3);
      codec.WriteEncoded(inner.EncodeToResult());
    }
  }
}
