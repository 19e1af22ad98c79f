/*
 * Subclasses Asn1OctetStringElement unchanged; SignerInfo3 uses it for its Signature member.
 */
namespace PdfSigning2{
  internal class SignatureOctets : Asn1OctetStringElement {
    public SignatureOctets() 
      : base() {
    }
  }
}
