/*
 * Decodes one entry of a certificate set that may be a Certificate, an Extended certificate or an
 * AttributeCertificate. The first tag byte picks the parser, and every later chunk goes to that
 * same parser. After each call the picked parser's header length, content length and completion
 * are copied onto this element. The bytes each call covers are also collected in encoding so
 * GetEncodedForm can return them unchanged. EncodeTo writes Certificate when it is set and
 * Extended otherwise.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class CertificateChoice : Asn1GenericElement {
    public const int UnsupportedChoiceCode = 226;
    internal X509Certificate3 Certificate;
    internal ExtendedCertificate2 Extended;
    internal Asn1ImplicitElement AttributeCertificate;
    /// <summary>
    /// Set once the first tag byte has been seen, so later calls go straight to the parser chosen
    /// then.
    /// </summary>
    private bool choiceSelected;
    internal ByteBuffer2 encoding;
    public CertificateChoice() 
      : base() {
      this.encoding = new ByteBuffer2(0);
    }
    /// <summary>
    /// A choice holding only AttributeCertificate also ends in the exception below, because only
    /// Certificate and Extended can be written.
    /// </summary>
    public override void EncodeTo(BerCodec codec) {
      if (this.Certificate == null && this.Extended == null) {
        throw new EngineException(CertificateChoice.UnsupportedChoiceCode, "None of the choices were specified in ExtendedCertificateOrCertificate.");
      }
      if (this.Certificate != null) {
        this.Certificate.EncodeTo(codec);
      }
      else if (this.Extended != null) {
        this.Extended.EncodeTo(codec);
      }
    }
    public override int Decode(byte[] buffer, int offset) {
      if (this.complete) {
        return offset;
      }
      int start = offset;
      if (this.Certificate != null && this.Certificate.complete) {
        this.Certificate = null;
      }
      if (this.Extended != null && this.Extended.complete) {
        this.Extended = null;
      }
      // With no byte to inspect, the choice cannot be made yet, and the call returns the offset
      // unchanged.
      if (!this.choiceSelected) {
        if (offset >= buffer.Length) {
          this.encoding.Append(buffer, start, offset);
          return offset;
        }
        // 160 is the constructed context tag [0], 48 the SEQUENCE tag and 161 the constructed
        // context tag [1]; any other first byte fails with TypeMismatchErrorCode.
        if (this.ReadByte(buffer, offset) == 160) {
          this.Extended = new ExtendedCertificate2();
          this.choiceSelected = true;
        }
        else if (this.ReadByte(buffer, offset) == 48) {
          this.Certificate = new X509Certificate3();
          this.choiceSelected = true;
        }
        else if (this.ReadByte(buffer, offset) == 161) {
          this.AttributeCertificate = new Asn1ImplicitElement();
          this.choiceSelected = true;
        }
        else {
          throw new EngineException(TypeMismatchErrorCode, "Unrecognized ASN type found in ExtendedCertificateOrCertificate.");
        }
      }
      if (this.Extended != null) {
        offset = this.Extended.Decode(buffer, offset);
        this.headerLength = this.Extended.headerLength;
        this.contentLength = this.Extended.contentLength;
        this.complete = this.Extended.complete;
      }
      else if (this.Certificate != null) {
        offset = this.Certificate.Decode(buffer, offset);
        this.headerLength = this.Certificate.headerLength;
        this.contentLength = this.Certificate.contentLength;
        this.complete = this.Certificate.complete;
      }
      else if (this.AttributeCertificate != null) {
        offset = this.AttributeCertificate.Decode(buffer, offset);
        this.headerLength = this.AttributeCertificate.headerLength;
        this.contentLength = this.AttributeCertificate.contentLength;
        this.complete = this.AttributeCertificate.complete;
      }
      this.encoding.Append(buffer, start, offset);
      return offset;
    }
    /// <summary>
    /// The collected bytes are used only after decoding finished and something was collected; an
    /// element built in code falls back to base.GetEncoded.
    /// </summary>
    public byte[] GetEncodedForm() {
      if (this.complete && this.encoding.GetLength() > 0) {
        return this.encoding.ToArray();
      }
      return base.GetEncoded();
    }
  }
}
