/*
 * Builds, in a private codec, an outer SEQUENCE holding a SEQUENCE with only AlgorithmOid,
 * followed by KeyBits from WriteUnsignedBytes, then hands the finished bytes to the caller's
 * codec; no decoding is defined here.
 */
namespace PdfSigning2{
  internal class AlgorithmWithBitString : Asn1Element {
    internal string AlgorithmOid;
    internal byte[] KeyBits;
    public AlgorithmWithBitString() 
      : base() {
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      inner.BeginSequence();
      inner.BeginSequence();
      inner.WriteOid(this.AlgorithmOid);
      inner.EndSequence();
      inner.WriteUnsignedBytes(this.KeyBits, 3);
      inner.EndSequence();
      codec.WriteEncoded(inner.EncodeToResult());
    }
  }
}
