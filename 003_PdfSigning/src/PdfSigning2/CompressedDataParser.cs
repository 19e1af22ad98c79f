/*
 * Decodes a tag-4 OCTET STRING in pieces over repeated Decode calls, covering the
 * indefinite-length, definite primitive and definite constructed forms. Each call returns the
 * offset where it stopped, and encoding always throws.
 */
using System;
using App.CertificateStorage;
namespace PdfSigning2{
  /// <summary>
  /// Streams the octet string of compressed content straight into Output and counts the payload
  /// bytes in TotalLength. Without an Output the chunks are kept in the content instead.
  /// </summary>
  internal class CompressedDataParser : Asn1OctetStringElement {
    internal IStreamWriter Output;
    internal int TotalLength;
    private long bytesRead;
    /// <summary>
    /// Holds -2 until the header has been read; -1 is treated as an indefinite length, and any
    /// other value as the body length.
    /// </summary>
    private long declaredLength;
    private bool primitiveContent;
    public CompressedDataParser() 
      : base() {
      this.expectedTag = 4;
      this.declaredLength = -2;
    }
    public CompressedDataParser(IStreamWriter output) 
      : base() {
      this.expectedTag = 4;
      this.declaredLength = -2;
      this.Output = output;
      this.TotalLength = 0;
    }
    public override int Decode(byte[] buffer, int offset) {
      if (this.complete) {
        return offset;
      }
      AsnParser parser = new AsnParser(buffer, offset);
      if (this.declaredLength == -2) {
        try {
          // Bit 0x20 of the identifier byte is the BER constructed flag. If the header cannot be
          // read, declaredLength stays at -2 and the next call retries from the same offset.
          this.primitiveContent = (buffer[offset] & 0x20) == 0;
          parser.ReadTag();
          this.declaredLength = parser.ReadLength();
        }
        catch (Exception) {
          return offset;
        }
      }
      if (this.declaredLength == -1) {
        // A segment that fails to read leaves offset at its start, so it is read whole on a later
        // call; the added 2 skips the 00 00 end-of-contents marker.
        while (!parser.IsEndOfContents()) {
          try {
            offset = parser.GetPosition();
            byte[] chunk = parser.ReadContentBytes();
            this.TotalLength += chunk.Length;
            this.WriteChunk(chunk);
          }
          catch (Exception) {
            return offset;
          }
        }
        this.complete = true;
        return parser.GetPosition() + 2;
      }
      if (this.primitiveContent) {
        // A primitive octet string holds the payload itself, so its bytes are passed on as they
        // arrive.
        offset = parser.GetPosition();
        // With declaredLength 100, bytesRead 60 and 25 bytes available, count is min(40, 25) = 25
        // and bytesRead becomes 85, so completion waits for a later call.
        int count = (int)Math.Min(this.declaredLength - this.bytesRead, (long)(buffer.Length - offset));
        byte[] raw = new byte[count];
        Array.Copy(buffer, offset, raw, 0, count);
        this.bytesRead += count;
        this.TotalLength += count;
        this.WriteChunk(raw);
        if (this.bytesRead >= this.declaredLength) {
          this.complete = true;
        }
        return offset + count;
      }
      // Here bytesRead grows by the whole distance the parser moved, segment headers included,
      // because declaredLength covers them; TotalLength counts payload only.
      while (this.bytesRead < this.declaredLength) {
        try {
          offset = parser.GetPosition();
          byte[] chunk = parser.ReadContentBytes();
          this.bytesRead += (parser.GetPosition() - offset);
          this.TotalLength += chunk.Length;
          this.WriteChunk(chunk);
        }
        catch (Exception) {
          return offset;
        }
      }
      this.complete = true;
      return parser.GetPosition();
    }
    public override void EncodeTo(BerCodec codec) {
      throw new EngineException(PdfConstants.ErrorNotSupported, "CompressedDataContent.append() is not supported.");
    }
    private void WriteChunk(byte[] chunk) {
      if (this.Output != null) {
        this.Output.WriteStreamBytes(chunk, 0, chunk.Length);
      }
      else {
        this.AppendContent(chunk, 0, chunk.Length);
      }
    }
  }
}
