/*
 * Decodes and encodes a certificate as a SEQUENCE of Tbs, SignatureAlgorithm and Signature.
 * Decoding returns at the first member still incomplete, so a later call with more data starts
 * again from Tbs, and end-of-contents is read only after all three.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class X509Certificate3 : Asn1Element {
    internal byte[] EncodedBytes;
    internal TbsCertificate Tbs;
    internal AlgorithmIdentifier2 SignatureAlgorithm;
    internal Asn1BitStringElement Signature;
    public X509Certificate3() 
      : base() {
      this.Tbs = new TbsCertificate();
      this.SignatureAlgorithm = new AlgorithmIdentifier2();
      this.Signature = new Asn1BitStringElement();
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      // When EncodedBytes is set, its bytes are written raw and the members are ignored.
      // DecodeContent does not fill it, so a decoded certificate is rebuilt from its members
      // unless EncodedBytes is assigned.
      if (this.EncodedBytes != null) {
        codec.WriteRaw(this.EncodedBytes);
      }
      else {
        BerCodec inner = new BerCodec();
        this.Tbs.EncodeTo(inner);
        this.SignatureAlgorithm.EncodeTo(inner);
        this.Signature.EncodeTo(inner);
        inner.SetExplicitTag(this.expectedTag);
        codec.WriteEncoded(inner.EncodeToResult());
      }
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.Tbs.Decode(buffer, offset);
      if (!this.Tbs.complete) {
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
