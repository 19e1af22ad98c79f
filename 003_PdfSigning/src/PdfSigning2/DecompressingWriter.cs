/*
 * Turns a stream of input chunks into inflated blocks for an IStreamSink, first unwrapping PEM
 * framing and base64 where present. ProcessChunk passes each chunk through the PEM parser and
 * base64 decoder. It then hands the bytes, prefixed by whatever the previous call left unconsumed,
 * to a ContentInfo2 parser constructed around this writer. Bytes given to WriteStreamBytes are
 * batched in a 64 KB buffer and inflated by the zlib codec when the batch would fill. Finish must
 * follow the last chunk: it drains the PEM parser, inflates the rest with the final flag set, and
 * requires the content parser to report completion.
 */
namespace PdfSigning2
{
    using System;

    using App.CertificateStorage;

    internal class DecompressingWriter : IStreamWriter
    {
        private IStreamSink sink;
        private ContentInfo2 contentInfo;
        /// <summary>
        /// Count of valid bytes at the start of pending; reset to zero after each batch is
        /// inflated.
        /// </summary>
        private int pendingLength;

        private Base64Decoder base64Decoder;
        private bool decodeBlocks;
        /// <summary>
        /// Bytes contentInfo did not consume on the last call, prepended to the next chunk.
        /// </summary>
        private byte[] remainder = new byte[0];

        private byte[] pending = new byte[65536];
        private ZlibCodec codec = new ZlibCodec();
        private PemBlockParser pemParser = new PemBlockParser();

        internal DecompressingWriter(IStreamSink sink, string headers, bool decodeBlocks)
        {
            this.sink = sink;
            this.decodeBlocks = decodeBlocks;
            contentInfo = new ContentInfo2(this);
            // Lower-casing with the invariant culture makes the header test case-insensitive, but
            // the match still needs exactly one space after the colon.
            headers = headers.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (headers.Contains("content-transfer-encoding: base64"))
            {
                base64Decoder = new Base64Decoder();
            }
        }

        /// <summary>
        /// Returns how many bytes of the combined remainder-plus-input buffer the content parser
        /// consumed, not how many input bytes were accepted.
        /// </summary>
        public int ProcessChunk(byte[] data, int offset, int length)
        {
            try
            {
                if (pemParser.Feed(data, offset, length))
                {
                    data = pemParser.GetBuffer();
                    offset = pemParser.GetOffset();
                    length = pemParser.GetLength();
                    if (length == 0)
                    {
                        return 0;
                    }

                    // A completed PEM block carries base64 text, so a decoder is created even when
                    // the headers did not ask for one.
                    if (base64Decoder == null && pemParser.IsComplete())
                    {
                        base64Decoder = new Base64Decoder();
                    }
                }

                if (base64Decoder != null)
                {
                    data = base64Decoder.Decode(data, offset, length);
                    offset = 0;
                    length = data.Length;
                }

                byte[] combined = new byte[remainder.Length + length];
                ArrayUtil.Copy(remainder, 0, combined, 0, remainder.Length);
                ArrayUtil.Copy(data, offset, combined, remainder.Length, length);
                // Anything past the consumed count is kept, so a structure split across chunks is
                // parsed once the rest of it arrives.
                int consumed = contentInfo.Decode(combined, 0);
                remainder = new byte[combined.Length - consumed];
                ArrayUtil.Copy(combined, consumed, remainder, 0, combined.Length - consumed);
                return consumed;
            }
            catch (Exception ex)
            {
                // Engine code 447 keeps its meaning as missing data; every other failure is
                // reported as 10501.
                if (ex is EngineException && ((EngineException)ex).GetCode() == 447)
                {
                    throw new SignatureException(ex, 447, "Missing data.");
                }

                throw new SignatureException(ex, 10501, "Decompression failed.");
            }
        }

        public void WriteStreamBytes(byte[] data, int offset, int length)
        {
            // Reaching the buffer size exactly also triggers a flush: with 65000 bytes pending and
            // 536 arriving, all 65536 bytes are inflated at once and pending is emptied.
            if (pendingLength + length >= pending.Length)
            {
                byte[] combined = new byte[pendingLength + length];
                ArrayUtil.Copy(pending, 0, combined, 0, pendingLength);
                ArrayUtil.Copy(data, offset, combined, pendingLength, length);
                Inflate(combined, 0, combined.Length, false);
                pendingLength = 0;
            }
            else
            {
                ArrayUtil.Copy(data, offset, pending, pendingLength, length);
                pendingLength += length;
            }
        }

        private void Inflate(byte[] data, int offset, int length, bool last)
        {
            codec.SetInput(data, offset, length);
            int produced = 0;
            byte[] output = new byte[65536];
            byte[] next = new byte[65536];
            produced = codec.ReadOutput(output, 0, output.Length);
            // With last set, the loop runs at least once even when no output was produced, so the
            // sink always sees a final block.
            while (produced > 0 || last)
            {
                // Reading one block ahead is what tells whether the current block is the final
                // one, so the final flag lands on the last non-empty block rather than on an extra
                // empty one.
                int following = produced > 0 ? codec.ReadOutput(next, 0, next.Length) : 0;
                bool final = last && following <= 0;
                if (decodeBlocks)
                {
                    // Math.Max keeps a negative codec return from becoming a negative length.
                    sink.DecodeStreamBlock(output, 0, Math.Max(produced, 0), final);
                }
                else
                {
                    sink.ReadStreamBlock(output, 0, Math.Max(produced, 0), final);
                }

                if (final)
                {
                    break;
                }

                // The buffers are swapped rather than copied, so the read-ahead block becomes the
                // current one without reallocation.
                byte[] swap = output;
                output = next;
                next = swap;
                produced = following;
            }
        }

        public void Finish()
        {
            byte[] block = pemParser.TakeBlock();
            if (block != null)
            {
                ProcessChunk(block, 0, block.Length);
            }

            if (pendingLength > 0)
            {
                Inflate(pending, 0, pendingLength, true);
            }
            else
            {
                // Even with nothing buffered this call runs, giving the sink a zero-length block
                // marked final.
                Inflate(pending, 0, 0, true);
            }

            // Completion is checked only after all buffered data has been inflated.
            if (!contentInfo.complete)
            {
                throw new SignatureException(447, "No more data.");
            }

            codec.Flush();
        }
    }
}
