/*
 * Subclasses AlgorithmIdentifier2 unchanged, giving signature algorithm entries their own type.
 */
namespace PdfSigning2{
  internal class SignatureAlgorithmIdentifier : AlgorithmIdentifier2 {
    public SignatureAlgorithmIdentifier() 
      : base() {
    }
  }
}
