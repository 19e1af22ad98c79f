/*
 * Streams the payload of a Data value over repeated Decode calls, sending each piece to Sink when
 * one is set and otherwise appending it to the element's own content. A state field and a reused
 * AsnParser carry progress between calls. The first tag picks between a [0] wrapper (160), an
 * OCTET STRING (low four bits 4) and a primitive [0] body (128). Constructed strings are read
 * segment by segment.
 */
using App.CertificateStorage;
namespace PdfSigning2{
  internal class DataContentParser : Asn1OctetStringElement {
    /// <summary>
    /// StateStart inspects the first tag, and StateExplicit enters the [0] wrapper. StateChildren
    /// reads the wrapper's members, StateSegments reads the primitive segments of a constructed
    /// string, and StateOctetString handles a string met at the top.
    /// </summary>
    private const int StateStart = 0;
    private const int StateExplicit = 1;
    private const int StateChildren = 2;
    private const int StateSegments = 3;
    private const int StateOctetString = 4;
    internal IStreamWriter Sink;
    private int state;
    /// <summary>
    /// True when decoding began at an OCTET STRING, so running out of segments completes the
    /// element instead of returning to StateChildren.
    /// </summary>
    private bool primitiveWrapper;
    /// <summary>
    /// Created on the first call and given each later buffer through Reset, so the nesting opened
    /// with BeginElement stays on one parser object.
    /// </summary>
    private AsnParser parser;
    public DataContentParser() 
      : base() {
      this.expectedTag = 4;
    }
    public DataContentParser(IStreamWriter sink) 
      : base() {
      this.expectedTag = 4;
      this.Sink = sink;
    }
    public override void EncodeTo(BerCodec codec) {
      // An empty payload is written as a constructed (4 | 32 = 36) indefinite-length OCTET STRING
      // with no segments.
      if (this.content.Length == 0) {
        BerCodec inner = new BerCodec();
        inner.SetUseDefiniteLength(false);
        inner.SetExplicitTag(this.expectedTag | 32);
        codec.WriteEncoded(inner.EncodeToResult());
      }
      else {
        base.EncodeTo(codec);
      }
    }
    public override int Decode(byte[] buffer, int offset) {
      if (this.complete) {
        return offset;
      }
      if (this.parser == null) {
        this.parser = new AsnParser(buffer, offset);
      }
      else {
        this.parser.Reset(buffer, offset);
      }
      // When no full element is readable, the loop ends and the parser position is returned,
      // leaving state as it was for the next call.
      while (this.parser.CanReadElement()) {
        switch (this.state) {
          case DataContentParser.StateStart: {
            int tag = this.parser.PeekTag();
            if (tag == 160) {
              this.state = DataContentParser.StateExplicit;
            }
            else if ((tag & 15) == 4) {
              this.state = DataContentParser.StateOctetString;
              this.primitiveWrapper = true;
            }
            else if (tag == 128) {
              // The whole body of a primitive [0] is the payload and ends decoding; a null chunk
              // ends the call with state unchanged.
              byte[] chunk = this.parser.ReadContentBytes();
              if (chunk == null) {
                return this.parser.GetPosition();
              }
              if (this.Sink != null) {
                this.Sink.WriteStreamBytes(chunk, 0, chunk.Length);
              }
              else {
                this.AppendContent(chunk, 0, chunk.Length);
              }
              this.complete = true;
              return this.parser.GetPosition();
            }
            else {
              throw new EngineException(446, "invalid Data");
            }
            break;
          }
          case DataContentParser.StateExplicit: {
            int tag = this.parser.PeekTag();
            this.parser.BeginElement(tag);
            this.state = DataContentParser.StateChildren;
            break;
          }
          case DataContentParser.StateChildren: {
            if (this.parser.HasMoreChildren()) {
              int tag = this.parser.PeekTag();
              // Inside the wrapper, a constructed member is entered and read as segments, while a
              // primitive member is forwarded at once. When no members are left, the wrapper is
              // closed and decoding ends.
              if ((tag & 0x20) == 0x20) {
                this.parser.BeginElement(tag);
                this.state = DataContentParser.StateSegments;
              }
              else {
                byte[] chunk = this.parser.ReadContentBytes();
                if (chunk == null) {
                  return this.parser.GetPosition();
                }
                if (this.Sink != null) {
                  this.Sink.WriteStreamBytes(chunk, 0, chunk.Length);
                }
                else {
                  this.AppendContent(chunk, 0, chunk.Length);
                }
              }
            }
            else {
              this.parser.EndElement();
              this.complete = true;
              return this.parser.GetPosition();
            }
            break;
          }
          case DataContentParser.StateSegments: {
            if (this.parser.HasMoreChildren()) {
              int tag = this.parser.PeekTag();
              if ((tag & 0x20) == 0x20) {
                throw new EngineException(446, "Failed to ASN.1 decode Data");
              }
              byte[] chunk = this.parser.ReadContentBytes();
              if (chunk == null) {
                return this.parser.GetPosition();
              }
              if (this.Sink != null) {
                this.Sink.WriteStreamBytes(chunk, 0, chunk.Length);
              }
              else {
                this.AppendContent(chunk, 0, chunk.Length);
              }
            }
            else {
              // After the last segment, a top-level string is finished, while one inside the [0]
              // wrapper returns to StateChildren for the wrapper's next member.
              this.parser.EndElement();
              if (this.primitiveWrapper) {
                this.complete = true;
                return this.parser.GetPosition();
              }
              this.state = DataContentParser.StateChildren;
            }
            break;
          }
          case DataContentParser.StateOctetString: {
            int tag = this.parser.PeekTag();
            if ((tag & 0x20) == 0x20) {
              this.parser.BeginElement(tag);
              this.state = DataContentParser.StateSegments;
            }
            else {
              byte[] chunk = this.parser.ReadContentBytes();
              if (chunk == null) {
                return this.parser.GetPosition();
              }
              if (this.Sink != null) {
                this.Sink.WriteStreamBytes(chunk, 0, chunk.Length);
              }
              else {
                this.AppendContent(chunk, 0, chunk.Length);
              }
              this.complete = true;
              return this.parser.GetPosition();
            }
            break;
          }
        }
      }
      return this.parser.GetPosition();
    }
  }
}
