/*
 * Keeps X509Certificate3 objects in Certificates. It decodes them one after another from a
 * SEQUENCE body and writes them back in list order inside a tag-48 wrapper built on a private
 * codec.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class CertificateSet : Asn1Element {
    internal ObjectList Certificates = new ObjectList();
    public CertificateSet() 
      : base() {
      this.expectedTag = 48;
    }
    /// <summary>
    /// Reads certificates until offset reaches the end of buffer, adding each one to the list, then
    /// passes the offset to ReadEndOfContents.
    /// </summary>
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      while (offset < buffer.Length) {
        X509Certificate3 certificate = new X509Certificate3();
        offset = certificate.Decode(buffer, offset);
        this.Certificates.Add(certificate);
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      for (int index = 0; index < this.Certificates.Count; index++) {
        ((X509Certificate3)this.Certificates[index]).EncodeTo(inner);
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
  }
}
