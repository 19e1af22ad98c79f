/*
 * Decodes and encodes a SEQUENCE of two time values, NotBefore then NotAfter. Decoding returns at
 * the first member still incomplete, with the offset it reached, and calls ReadEndOfContents only
 * after both finish. Encoding writes them in the same order inside a tag-48 wrapper.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class Validity2 : Asn1Element {
    internal Asn1TimeElement NotBefore;
    internal Asn1TimeElement NotAfter;
    public Validity2() 
      : base() {
      this.NotBefore = new Asn1TimeElement();
      this.NotAfter = new Asn1TimeElement();
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.NotBefore.EncodeTo(inner);
      this.NotAfter.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.NotBefore.Decode(buffer, offset);
      if (!this.NotBefore.complete) {
        return offset;
      }
      offset = this.NotAfter.Decode(buffer, offset);
      if (!this.NotAfter.complete) {
        return offset;
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
