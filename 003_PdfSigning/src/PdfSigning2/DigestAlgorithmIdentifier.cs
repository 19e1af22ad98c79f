/*
 * Subclasses AlgorithmIdentifier2 unchanged, so digest algorithm entries have their own type.
 */
namespace PdfSigning2{
  internal class DigestAlgorithmIdentifier : AlgorithmIdentifier2 {
    public DigestAlgorithmIdentifier() 
      : base() {
    }
  }
}
