/*
 * Holds a SET (tag 49) whose decoded children come from CreateChildElement as CertificateChoice
 * objects. EncodeTo writes each child in list order through CertificateChoice.EncodeTo, inside the
 * SET built on a private codec.
 */
namespace PdfSigning2{
  internal class ExtendedCertificatesSet : Asn1ConstructedElement {
    public ExtendedCertificatesSet() 
      : base() {
      this.expectedTag = 49;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      for (int index = 0; index < this.children.Count; index++) {
        if (!(this.children[index] is Asn1Element)) {
          throw new EngineException(TypeMismatchErrorCode, "Type validation error in ExtendedCertificatesAndCertificates.");
        }
        ((CertificateChoice)this.children[index]).EncodeTo(inner);
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override Asn1Element CreateChildElement() {
      return new CertificateChoice();
    }
  }
}
