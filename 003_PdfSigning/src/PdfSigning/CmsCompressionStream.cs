/*
 * Produces a CMS compressed-data encoding of a source stream on the fly, as the caller reads it.
 * The constructor encodes an envelope whose content is an indefinite-length octet stream and
 * splits that encoding into a header and a trailer. Reads then drive a stage machine that emits,
 * in order, the header, the optional prefix text compressed, the source compressed in chunks
 * framed as octet-string segments, and finally the trailer. The sync and async read paths share
 * the pending buffer and the stage field, so both advance the same output.
 */
namespace PdfSigning {
  using App.Core;
  using System;
  using System.Runtime.CompilerServices;
  internal class CmsCompressionStream: ByteStream {
    /// <summary>
    /// Stages run in order from 0 to 4, and FillBuffer switches on the raw numbers, which match
    /// these names.
    /// </summary>
    private const int StageHeader = 0;
    private const int StagePrefix = 1;
    private const int StageBody = 2;
    private const int StageTrailer = 3;
    private const int StageDone = 4;
    /// <summary>
    /// One tag byte, one 0x84 length prefix and four length bytes make the longest header
    /// WriteChunkHeader writes, which is why chunk buffers get 6 spare bytes.
    /// </summary>
    private const int MaxChunkHeaderLength = 6;
    private ByteStream source;
    /// <summary>
    /// pendingLength of -1 marks end of output, and pendingPosition indexes the next byte of
    /// pending to hand out.
    /// </summary>
    private int pendingLength = 0;
    private int pendingPosition = 0;
    private byte[] pending = new byte[0];
    private byte[] header;
    private byte[] trailer;
    private int stage = 0;
    private string prefixText = "";
    private ZlibCompressor compressor;
    private IFileWriter logger;
    internal CmsCompressionStream(ByteStream input, string prefix, IFileWriter writer) {
      this.source = input;
      this.prefixText = prefix;
      this.logger = writer;
      SignedEnvelope envelope = new SignedEnvelope();
      // Compression algorithm is the zlib OID, and the inner content type is id-data.
      envelope.EmptyField.Algorithm.Value = "1.2.840.113549.1.9.16.3.8";
      envelope.EmptyField.Parameters.SetEncoded(false);
      IndefiniteOctetStream content = new IndefiniteOctetStream();
      envelope.ContentInfo.contentTag.Content = content;
      envelope.ContentInfo.contentTypeOid.Value = "1.2.840.113549.1.7.1";
      // An outer ContentInfo typed as compressed data wraps the envelope. The first HeaderLength
      // bytes of its encoding go before the streamed chunks, and the rest goes after them.
      EncodedPart encoded = new ContentInfoDecoder(){contentTag= {Content=envelope}, contentTypeOid= {Value="1.2.840.113549.1.9.16.1.9"}}.EncodeToBuffer();
      this.header = StringUtil.CopyRange(encoded.Bytes, 0, encoded.HeaderLength);
      this.trailer = StringUtil.CopyRange(encoded.Bytes, encoded.HeaderLength, encoded.Bytes.Length - encoded.HeaderLength);
      this.compressor = new ZlibCompressor();
    }
    public override int ReadByte() {
      // Loops because a fill can leave zero bytes, for example when the compressor returns nothing
      // for a chunk. The next fill then moves on.
      while(pendingPosition >= pendingLength) {
        FillBuffer();
        if(pendingLength < 0) return -1;
      }
      return pending[pendingPosition++] & 255;
    }
    public override int Read(byte[] target) {
      return ReadBlock(target, 0, target.Length);
    }
    public override async System.Threading.Tasks.Task<int> ReadAsync(byte[] target) {
      int count = await ReadRangeAsync(target, 0, target.Length).ConfigureAwait(false);
      return count;
    }
    public override int ReadBlock(byte[] target, int offset, int count) {
      int total = 0;
      while(total < count) {
        // A fill that yields zero bytes makes chunk 0, so the loop simply calls FillBuffer again.
        // Only -1 stops it early, returning a short count.
        if(pendingPosition >= pendingLength) FillBuffer();
        if(pendingLength < 0) break;
        int chunk = Math.Min(count - total, pendingLength - pendingPosition);
        Array.Copy(pending, pendingPosition, target, offset + total, chunk);
        total += chunk;
        pendingPosition += chunk;
      }
      return total;
    }
    public override async System.Threading.Tasks.Task<int> ReadRangeAsync(byte[] target, int offset, int count, System.Threading.CancellationToken cancellationToken) {
      int total = 0;
      while(total < count) {
        if(pendingPosition >= pendingLength) await FillBufferAsync();
        if(pendingLength < 0) break;
        int chunk = Math.Min(count - total, pendingLength - pendingPosition);
        Array.Copy(pending, pendingPosition, target, offset + total, chunk);
        total += chunk;
        pendingPosition += chunk;
      }
      return total;
    }
    public override int Available() {
      // This adds unread uncompressed source bytes to buffered output, so it is an estimate. After
      // the end it computes -1 - 0 + 0 = -1, which is clamped to 0.
      int available = pendingLength - pendingPosition + source.Available();
      if(available <= 0) return 0;
      return available;
    }
    public override void Flush() {
      source.Flush();
    }
    private void FillBuffer() {
      // Resetting to 0 first means a stage that produces nothing leaves an empty buffer rather
      // than stale bytes.
      pendingPosition = (pendingLength = 0);
      switch(this.stage) {
        case 0:
          this.pending = StringUtil.CloneBytes(this.header);
          this.pendingLength = this.pending.Length;
          // An empty prefix skips stage 1 and goes straight to the body.
          if(this.prefixText.Length > 0) this.stage = 1;
          else this.stage = 2;
          break;
        case 1:
          this.stage = 2;
          // Stage advances before compressing, so the prefix is emitted once. It uses the same
          // compressor instance as the body.
          byte[] compressedPrefix = this.compressor.Compress(StringUtil.ToBytes(this.prefixText));
          if(compressedPrefix.Length != 0) {
            this.pending = new byte[compressedPrefix.Length + 6];
            int prefixHeaderLength = WriteChunkHeader(this.pending, compressedPrefix.Length);
            Array.Copy(compressedPrefix, 0, this.pending, prefixHeaderLength, compressedPrefix.Length);
            this.pendingLength = compressedPrefix.Length + prefixHeaderLength;
          }
          break;
        case 2:
          byte[] readBuffer = new byte[65536];
          // Each body step reads at most 64 KiB from the source. A count of zero or less ends the
          // body, and Finish drains what the compressor still holds.
          int readCount = this.source.Read(readBuffer);
          byte[] compressed = null;
          if(readCount > 0) {
            compressed = this.compressor.CompressRange(readBuffer, 0, readCount);
          } else {
            compressed = this.compressor.Finish();
            this.stage = 3;
          }
          // An empty compressed result emits no segment, since a zero-length octet-string chunk
          // would add nothing.
          if(compressed.Length != 0) {
            this.pending = new byte[compressed.Length + 6];
            int chunkHeaderLength = WriteChunkHeader(this.pending, compressed.Length);
            Array.Copy(compressed, 0, this.pending, chunkHeaderLength, compressed.Length);
            this.pendingLength = compressed.Length + chunkHeaderLength;
          }
          break;
        case 3:
          this.pending = StringUtil.CloneBytes(this.trailer);
          this.pendingLength = this.pending.Length;
          this.stage = 4;
          break;
        case 4:
          // Stage stays 4, so every later fill again yields -1 and calls Report.
          this.pending = new byte[0];
          this.pendingLength = -1;
          Report(this.logger, 1, "Compression complete", "INFO");
          break;
      }
    }
    async private System.Threading.Tasks.Task FillBufferAsync() {
      // Same stage machine as FillBuffer, using the async source and compressor calls.
      this.pendingPosition = (pendingLength = 0);
      switch(this.stage) {
        case 0:
          this.pending = StringUtil.CloneBytes(this.header);
          this.pendingLength = this.pending.Length;
          if(this.prefixText.Length > 0) this.stage = 1;
          else this.stage = 2;
          break;
        case 1:
          this.stage = 2;
          byte[] compressedPrefix = await this.compressor.CompressAsync(StringUtil.ToBytes(this.prefixText));
          if(compressedPrefix.Length != 0) {
            this.pending = new byte[compressedPrefix.Length + 6];
            int prefixHeaderLength = WriteChunkHeader(this.pending, compressedPrefix.Length);
            Array.Copy(compressedPrefix, 0, this.pending, prefixHeaderLength, compressedPrefix.Length);
            this.pendingLength = compressedPrefix.Length + prefixHeaderLength;
          }
          break;
        case 2:
          byte[] readBuffer = new byte[65536];
          int readCount = await this.source.ReadAsync(readBuffer);
          byte[] compressed = null;
          if(readCount > 0) {
            compressed = await this.compressor.CompressRangeAsync(readBuffer, 0, readCount);
          } else {
            compressed = await this.compressor.FinishAsync();
            this.stage = 3;
          }
          if(compressed.Length != 0) {
            this.pending = new byte[compressed.Length + 6];
            int chunkHeaderLength = WriteChunkHeader(this.pending, compressed.Length);
            Array.Copy(compressed, 0, this.pending, chunkHeaderLength, compressed.Length);
            this.pendingLength = compressed.Length + chunkHeaderLength;
          }
          break;
        case 3:
          this.pending = StringUtil.CloneBytes(this.trailer);
          this.pendingLength = this.pending.Length;
          this.stage = 4;
          break;
        case 4:
          this.pending = new byte[0];
          this.pendingLength = -1;
          Report(this.logger, 1, "Compression complete", "INFO");
          break;
      }
    }
    /// <summary>
    /// Writes an octet-string tag (4) and a BER definite length, returning the header size. For
    /// length 100 it writes 04 64 and returns 2. For 300 (0x012C) it writes 04 82 01 2C and returns
    /// 4.
    /// </summary>
    private static int WriteChunkHeader(byte[] target, int length) {
      int position = 0;
      target[position++] = 4;
      if(length < 128) {
        target[position++] = (byte)length;
        return position;
      }
      int lengthBytes = 0;
      // Finds the highest nonzero byte of length. For 300, bytes 0 and 1 are nonzero, so
      // lengthBytes is 2.
      for(int index = 0; index < 4; index++) {
        if((((long)length) >> (8 * index)) != 0) lengthBytes = index + 1;
      }
      target[position++] = (byte)(lengthBytes | 128);
      // Writes the length bytes most significant first.
      for(int remaining = lengthBytes; remaining > 0; remaining--)
        target[position++] = (byte)((((long)length) >> (8 * remaining - 8)) & 255);
      return position;
    }
    private static void Report(IFileWriter writer, int level, string message, string category) {
      // Writes only when a writer is present, its GetPosition is at least level, and IsComplete
      // returns true.
      if(writer != null && writer.GetPosition() >= level && writer.IsComplete()) writer.SetNamedValue(level, message, category);
    }
  }
}
