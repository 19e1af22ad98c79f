/*
 * Presets OID 1.2.840.113549.1.1.8, with Parameters set to an inner digest identifier of OID
 * 1.3.14.3.2.26 whose own Parameters are marked not constructed.
 */
namespace PdfSigning2{
  internal class MaskGenAlgorithm : AlgorithmIdentifier2 {
    internal DigestAlgorithmIdentifier HashAlgorithm;
    public MaskGenAlgorithm() 
      : base() {
      this.HashAlgorithm = new DigestAlgorithmIdentifier();
      this.AlgorithmOid.oidString = "1.2.840.113549.1.1.8";
      this.Parameters = this.HashAlgorithm;
      this.HashAlgorithm.Parameters.SetConstructed(false);
      this.HashAlgorithm.AlgorithmOid.oidString = "1.3.14.3.2.26";
    }
  }
}
