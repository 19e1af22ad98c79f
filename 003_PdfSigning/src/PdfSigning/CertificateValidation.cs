/*
 * Plain holder of a chain as a PdfString and a status PdfObject, both starting null.
 */
namespace PdfSigning {
  internal class CertificateValidation {
    public PdfString Chain = null;

    public PdfObject Status = null;
  }
}
