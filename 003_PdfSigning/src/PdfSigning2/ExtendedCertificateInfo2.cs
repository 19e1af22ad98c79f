/*
 * Decodes and encodes a SEQUENCE of Version, Certificate and Attributes, all three required and in
 * that order.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class ExtendedCertificateInfo2 : Asn1Element {
    internal VersionNumber Version;
    internal X509Certificate3 Certificate;
    internal Asn1ImplicitElement Attributes;
    public ExtendedCertificateInfo2() 
      : base() {
      this.Version = new VersionNumber();
      this.Certificate = new X509Certificate3();
      this.Attributes = new Asn1ImplicitElement();
      this.expectedTag = 48;
    }
    /// <summary>
    /// Attributes is always written, as an Asn1ImplicitElement with default settings.
    /// </summary>
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.Version.EncodeTo(inner);
      this.Certificate.EncodeTo(inner);
      this.Attributes.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    /// <summary>
    /// Decoding returns at the first incomplete member, so a later call with more data begins again
    /// with Version; end-of-contents is read only once Attributes is complete.
    /// </summary>
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.Version.Decode(buffer, offset);
      if (!this.Version.complete) {
        return offset;
      }
      offset = this.Certificate.Decode(buffer, offset);
      if (!this.Certificate.complete) {
        return offset;
      }
      offset = this.Attributes.Decode(buffer, offset);
      if (!this.Attributes.complete) {
        return offset;
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
