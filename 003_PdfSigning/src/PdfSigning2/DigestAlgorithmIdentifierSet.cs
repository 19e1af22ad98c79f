/*
 * Holds a SET (tag 49) of digest algorithm identifiers: CreateChildElement yields a
 * DigestAlgorithmIdentifier for each child, and EncodeTo writes the children in list order.
 */
namespace PdfSigning2{
  internal class DigestAlgorithmIdentifierSet : Asn1ConstructedElement {
    public DigestAlgorithmIdentifierSet() 
      : base() {
      this.expectedTag = 49;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      for (int index = 0; index < this.children.Count; index++) {
        // A child of any other type aborts with TypeMismatchErrorCode before the private codec's
        // bytes reach the caller's codec.
        if (!(this.children[index] is DigestAlgorithmIdentifier)) {
          throw new EngineException(TypeMismatchErrorCode, "Type validation error in DigestAlgorithmIdentifiers.");
        }
        ((DigestAlgorithmIdentifier)this.children[index]).EncodeTo(inner);
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override Asn1Element CreateChildElement() {
      return new DigestAlgorithmIdentifier();
    }
  }
}
