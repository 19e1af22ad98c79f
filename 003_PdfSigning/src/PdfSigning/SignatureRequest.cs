/*
 * Links a signing document with replace options; the constructor leaves Info null.
 */
namespace PdfSigning {
  internal class SignatureRequest : DocumentBase {
    public PdfSigner Document;

    public SignatureFieldInfo Info;

    public ReplaceOptions Target;

    public SignatureRequest(PdfSigner document, ReplaceOptions target)
    {
      Document = document;
      Target = target;
    }
  }
}
