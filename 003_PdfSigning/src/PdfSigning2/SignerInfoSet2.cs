/*
 * Holds a SET (tag 49) of SignerInfo3 entries: CreateChildElement yields a SignerInfo3 for each
 * decoded child. EncodeTo writes them in list order and aborts with TypeMismatchErrorCode if any
 * child has another type.
 */
namespace PdfSigning2{
  internal class SignerInfoSet2 : Asn1ConstructedElement {
    public SignerInfoSet2() 
      : base() {
      this.expectedTag = 49;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      for (int index = 0; index < this.children.Count; index++) {
        if (!(this.children[index] is SignerInfo3)) {
          throw new EngineException(TypeMismatchErrorCode, "Type validation error in SignerInfos.");
        }
        ((SignerInfo3)this.children[index]).EncodeTo(inner);
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override Asn1Element CreateChildElement() {
      return new SignerInfo3();
    }
  }
}
