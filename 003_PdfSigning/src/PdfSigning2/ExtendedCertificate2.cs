/*
 * Decodes and encodes a SEQUENCE of Info, SignatureAlgorithm and Signature, in that order,
 * building the encoding on a private codec before wrapping it in tag 48.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class ExtendedCertificate2 : Asn1Element {
    internal ExtendedCertificateInfo2 Info;
    internal SignatureAlgorithmIdentifier SignatureAlgorithm;
    internal Asn1BitStringElement Signature;
    public ExtendedCertificate2() 
      : base() {
      this.Info = new ExtendedCertificateInfo2();
      this.SignatureAlgorithm = new SignatureAlgorithmIdentifier();
      this.Signature = new Asn1BitStringElement();
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.Info.EncodeTo(inner);
      this.SignatureAlgorithm.EncodeTo(inner);
      this.Signature.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    /// <summary>
    /// Each member is decoded in turn, and the method returns at the first one still incomplete, so
    /// a later call with more data starts again at Info; end-of-contents is read only after all
    /// three finish.
    /// </summary>
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.Info.Decode(buffer, offset);
      if (!this.Info.complete) {
        return offset;
      }
      offset = this.SignatureAlgorithm.Decode(buffer, offset);
      if (!this.SignatureAlgorithm.complete) {
        return offset;
      }
      offset = this.Signature.Decode(buffer, offset);
      if (!this.Signature.complete) {
        return offset;
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
