/*
 * Decodes and encodes a SEQUENCE of two big integers, Modulus then PublicExponent;
 * SubjectPublicKeyInfo2 decodes one from the key bits for OID 1.2.840.113549.1.1.1 or
 * 1.2.840.113549.1.1.10. Decoding returns at the first incomplete member and calls
 * ReadEndOfContents only after both are complete.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class RsaPublicKey2 : Asn1Element {
    internal Asn1BigIntegerElement Modulus;
    internal Asn1BigIntegerElement PublicExponent;
    public RsaPublicKey2() 
      : base() {
      this.Modulus = new Asn1BigIntegerElement();
      this.PublicExponent = new Asn1BigIntegerElement();
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.Modulus.EncodeTo(inner);
      this.PublicExponent.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.Modulus.Decode(buffer, offset);
      if (!this.Modulus.complete) {
        return offset;
      }
      offset = this.PublicExponent.Decode(buffer, offset);
      if (!this.PublicExponent.complete) {
        return offset;
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
