/*
 * Decodes and encodes a content wrapper: the OID in ContentTypeHeader followed by an optional [0]
 * (tag 160) content element. Once the OID is complete, DecodeContent picks a content parser by
 * exact OID string match and decodes it through ExplicitContent.DecodeWith. Parsers that accept a
 * stream writer receive the optional writer. Decoding can stop and resume, because each step
 * returns early while its element is incomplete.
 */
using System;
namespace PdfSigning2{
  internal class ContentInfo2 : Asn1Element {
    public const int UnsupportedContentCode = 224;
    internal Asn1Element Content;
    internal NullValue ContentTypeHeader;
    internal TaggedElement ExplicitContent;
    /// <summary>
    /// Passed to the content parsers that accept a stream writer; it is null when the parameterless
    /// constructor is used.
    /// </summary>
    private IStreamWriter writer;
    public ContentInfo2() 
      : base() {
      this.ContentTypeHeader = new NullValue();
      this.ExplicitContent = new TaggedElement(160);
      this.expectedTag = 48;
    }
    public ContentInfo2(IStreamWriter writer) 
      : base() {
      this.ContentTypeHeader = new NullValue();
      this.ExplicitContent = new TaggedElement(160);
      this.writer = writer;
      this.expectedTag = 48;
    }
    /// <summary>
    /// The content element is written only while ExplicitContent is marked constructed, so a
    /// wrapper decoded without content is re-encoded as the OID alone.
    /// </summary>
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.ContentTypeHeader.EncodeTo(inner);
      if (this.ExplicitContent.IsConstructed()) {
        this.ExplicitContent.EncodeTo(inner);
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      if (!this.ContentTypeHeader.complete) {
        offset = this.ContentTypeHeader.Decode(buffer, offset);
        if (!this.ContentTypeHeader.complete) {
          return offset;
        }
      }
      // headerEnd is the size of the whole OID element; in definite form, if it already fills
      // contentLength, no content follows. Example: an OID with a 2-byte header and 9-byte body
      // gives 11, and a contentLength of 11 marks the [0] element absent.
      int headerEnd = (this.ContentTypeHeader.headerLength + this.ContentTypeHeader.contentLength);
      // Two bytes are needed to see whether an end-of-contents marker, 00 00, follows the OID,
      // which would mean there is no content element.
      if (this.indefinite) {
        if ((offset + 1) >= buffer.Length) {
          return offset;
        }
        if (this.Content == null && this.ReadByte(buffer, offset) == 0 && this.ReadByte(buffer, offset + 1) == 0) {
          this.ExplicitContent.SetConstructed(false);
        }
      }
      else if (headerEnd >= this.contentLength) {
        this.ExplicitContent.SetConstructed(false);
      }
      if (this.ExplicitContent.IsConstructed()) {
        // Content is created once and kept, so a resumed call continues with the same parser; an
        // OID outside this list fails with UnsupportedContentCode.
        if (this.Content == null) {
          if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.7.3")) {
            this.Content = new SignedDataContent(this.writer);
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.7.2")) {
            this.Content = new TbsCertificate3(this.writer);
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.7.1")) {
            this.Content = new DataContentParser(this.writer);
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.9.16.1.9")) {
            this.Content = new SerialAndIssuer(this.writer);
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.9.16.0.11")) {
            this.Content = new CompressedDataParser(this.writer);
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.7.6")) {
            this.Content = new VersionedKeyHeader();
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.9.16.1.4")) {
            this.Content = new PrivateKeyContainer();
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.3.6.1.5.5.7.12.3")) {
            this.Content = new SkippedElement();
          }
          else if (this.ContentTypeHeader.oidString.Equals("1.2.840.113549.1.9.16.1.23")) {
            this.Content = new SignedDataWithAttributes(this.writer);
          }
          else {
            throw new EngineException(ContentInfo2.UnsupportedContentCode, "Unrecognized Content-Type object identifier " + this.ContentTypeHeader.oidString);
          }
        }
        if (!this.ExplicitContent.complete) {
          offset = this.ExplicitContent.DecodeWith(buffer, offset, this.Content);
          if (!this.ExplicitContent.complete) {
            return offset;
          }
        }
      }
      if (this.ExplicitContent.IsConstructed() && !this.ExplicitContent.complete) {
        return offset;
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
  }
}
