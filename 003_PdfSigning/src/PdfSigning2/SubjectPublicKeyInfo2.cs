/*
 * Decodes a SEQUENCE of an algorithm identifier and a bit string, then builds PublicKey from the
 * key bits according to the algorithm OID. OIDs 1.2.840.113549.1.1.1 and 1.2.840.113549.1.1.10
 * parse the bits as RsaPublicKey2, and 1.2.840.10040.4.1 parses them as one big integer. The other
 * accepted OIDs keep them in a bit-string element. Encoding writes only Algorithm and
 * KeyBitString, so changes to PublicKey are not written.
 */
using System;
using App.CertificateStorage;
namespace PdfSigning2{
  internal class SubjectPublicKeyInfo2 : Asn1Element {
    public const int UnsupportedKeyCode = 225;
    internal Asn1Element PublicKey;
    internal AlgorithmIdentifier2 Algorithm;
    internal Asn1BitStringElement KeyBitString;
    public SubjectPublicKeyInfo2() 
      : base() {
      this.Algorithm = new AlgorithmIdentifier2();
      this.KeyBitString = new Asn1BitStringElement();
      this.expectedTag = 48;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.Algorithm.EncodeTo(inner);
      this.KeyBitString.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      offset = this.Algorithm.Decode(buffer, offset);
      if (!this.Algorithm.complete) {
        return offset;
      }
      offset = this.KeyBitString.Decode(buffer, offset);
      if (!this.KeyBitString.complete) {
        return offset;
      }
      byte[] bits = this.KeyBitString.content;
      // In a BER bit string, the first content byte counts the unused bits of the last byte, and
      // only 0 is accepted. Example: 271 content bytes starting with 00 leave a 270-byte keyBytes.
      if (bits[0] != 0) {
        throw new EngineException(SubjectPublicKeyInfo2.UnsupportedKeyCode, "Unrecognized public key format.");
      }
      byte[] keyBytes = new byte[bits.Length - 1];
      ArrayUtil.Copy(bits, 1, keyBytes, 0, keyBytes.Length);
      if (this.Algorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.1") || this.Algorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.10")) {
        this.PublicKey = new RsaPublicKey2();
        // The key is decoded from offset 0 of its own array, and the returned offset is dropped;
        // the outer offset stays just past the bit string.
        this.PublicKey.Decode(keyBytes, 0);
      }
      else if (this.Algorithm.AlgorithmOid.oidString.Equals("1.2.840.10040.4.1")) {
        this.PublicKey = new Asn1BigIntegerElement();
        this.PublicKey.Decode(keyBytes, 0);
      }
      else if (this.Algorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.2.1")) {
        this.PublicKey = new Asn1BitStringElement(keyBytes);
      }
      else if (this.Algorithm.AlgorithmOid.oidString.Equals("1.3.101.112") || this.Algorithm.AlgorithmOid.oidString.Equals("1.3.101.113")) {
        this.PublicKey = new Asn1BitStringElement(keyBytes);
      }
      else if (this.Algorithm.AlgorithmOid.oidString.Equals("1.3.101.110") || this.Algorithm.AlgorithmOid.oidString.Equals("1.3.101.111")) {
        this.PublicKey = new Asn1BitStringElement(keyBytes);
      }
      else {
        throw new EngineException(SubjectPublicKeyInfo2.UnsupportedKeyCode, "Unrecognized public key format (algorithm: " + this.Algorithm.AlgorithmOid.oidString + ").");
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
