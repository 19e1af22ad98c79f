/*
 * Wraps a source stream and serves its bytes quoted-printable encoded. FillBuffer pulls source
 * bytes one at a time and builds the current line in lineBuffer. It moves finished lines, ended
 * with CR LF, into outputBuffer until more than 16284 bytes are waiting. The Read methods drain
 * outputBuffer and refill only when it is empty. A source byte read but not yet encoded is kept in
 * pendingChar across refills, and a partial line stays in lineBuffer unless the source has ended.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
    internal class QuotedPrintableEncoder : StreamAdapter
    {
        private const int BufferSize = 16384;

        /// <summary>
        /// Filling stops once outputCount passes this, which leaves 100 bytes of headroom in the
        /// 16384-byte buffer.
        /// </summary>
        private const int MaxFill = 16284;

        /// <summary>
        /// readPosition is the next unread index in outputBuffer, and outputCount is how many bytes
        /// remain from there.
        /// </summary>
        private int readPosition;
        private int outputCount;
        /// <summary>
        /// Counts the encoded bytes of the current line; a line is flushed once it exceeds 76.
        /// </summary>
        private int lineLength;
        private StreamAdapter source;
        private byte[] outputBuffer = new byte[16384];
        /// <summary>
        /// -1 means no byte is carried over from the previous fill.
        /// </summary>
        private int pendingChar = -1;
        private byte[] lineBuffer = new byte[128];

        public QuotedPrintableEncoder(StreamAdapter a)
        {
            this.source = a;
        }

        /// <summary>
        /// Returns up to c buffered bytes, refilling only when the buffer is empty; the end of the
        /// stream is reported as -1.
        /// </summary>
        public override int Read(byte[] a, int b, int c)
        {
            if (this.outputCount == 0)
            {
                this.readPosition = 0;
                this.FillBuffer();
                if (this.outputCount == 0)
                {
                    return -1;
                }
            }
            int count = (this.outputCount > c) ? c : this.outputCount;
            ArrayUtil.Copy(this.outputBuffer, this.readPosition, a, b, count);
            this.readPosition += count;
            this.outputCount -= count;
            return count;
        }

        public override int Read(byte[] a)
        {
            return this.Read(a, 0, a.Length);
        }

        public override int ReadByte()
        {
            if (this.outputCount == 0)
            {
                this.readPosition = 0;
                this.FillBuffer();
                if (this.outputCount == 0)
                {
                    return -1;
                }
            }
            this.outputCount--;
            return this.outputBuffer[this.readPosition++] & 0xFF;
        }

        public override void Flush()
        {
            this.source.Flush();
        }

        /// <summary>
        /// Ends the current line. Over 76 bytes this is a soft break: 75 bytes move out, or fewer
        /// if an '=' is found from index 73 on, so that escape starts the next line intact. Then
        /// '=' is appended and the rest slides to the front of lineBuffer. Otherwise the whole line
        /// moves out, and a trailing space or tab is rewritten as an escape, e.g. a final space
        /// becomes '=20'. Both paths end with CR LF.
        /// </summary>
        private void FlushLine()
        {
            int splitAt = 75;
            if (this.lineLength > 76)
            {
                for (int i = 73; i < this.lineLength - 2; i++)
                {
                    if (this.lineBuffer[i] == 61)
                    {
                        splitAt = i;
                        break;
                    }
                }
                ArrayUtil.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputCount, splitAt);
                this.outputCount += splitAt;
                this.lineLength -= splitAt;
                this.outputBuffer[this.outputCount++] = 61;
                ArrayUtil.Copy(this.lineBuffer, splitAt, this.lineBuffer, 0, this.lineLength);
            }
            else if (this.lineLength > 0)
            {
                ArrayUtil.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputCount, this.lineLength);
                this.outputCount += this.lineLength;
                this.lineLength = 0;
                byte last = this.outputBuffer[this.outputCount - 1];
                if (last == 32 || last == 9)
                {
                    this.outputBuffer[this.outputCount - 1] = 61;
                    this.outputBuffer[this.outputCount++] = QuotedPrintableEncoder.HexDigits[last >> 4 & 15];
                    this.outputBuffer[this.outputCount++] = QuotedPrintableEncoder.HexDigits[last & 15];
                }
            }
            this.outputBuffer[this.outputCount++] = 13;
            this.outputBuffer[this.outputCount++] = 10;
        }

        private void FillBuffer()
        {
            int current = -1;
            int next = -1;
            if (this.pendingChar == -1)
            {
                current = this.source.ReadByte();
            }
            else
            {
                current = this.pendingChar;
                this.pendingChar = -1;
            }

            while (current != -1)
            {
                // An input CR LF is a hard line break, written as a line end rather than encoded.
                // After it, the fill may stop with the following byte saved in pendingChar.
                if (current == 13)
                {
                    if ((next = this.source.ReadByte()) == 10)
                    {
                        this.FlushLine();
                        next = -1;
                        current = this.source.ReadByte();
                        if (this.outputCount <= MaxFill)
                        {
                            continue;
                        }
                        this.pendingChar = current;
                        break;
                    }
                }
                // Printable bytes other than '=' (61), plus tab, are kept literally. Everything
                // else, including a CR not followed by LF, becomes '=' and two characters from
                // HexDigits; byte 0xE9 uses HexDigits[14] then HexDigits[9].
                if ((current >= 32 && current <= 60) || (current >= 62 && current <= 126) || current == 9)
                {
                    this.lineBuffer[this.lineLength++] = (byte)current;
                }
                else
                {
                    this.lineBuffer[this.lineLength++] = 61;
                    this.lineBuffer[this.lineLength++] = QuotedPrintableEncoder.HexDigits[current >> 4 & 15];
                    this.lineBuffer[this.lineLength++] = QuotedPrintableEncoder.HexDigits[current & 15];
                }
                if (this.lineLength > 76)
                {
                    this.FlushLine();
                }
                // A byte read ahead while checking for LF after a CR is handled before the source
                // is read again.
                if (next == -1)
                {
                    current = this.source.ReadByte();
                }
                else
                {
                    current = next;
                    next = -1;
                }
                // The byte just read is saved rather than lost when the fill stops early.
                if (this.outputCount > MaxFill)
                {
                    this.pendingChar = current;
                    break;
                }
            }

            // A partial line is emitted, without CR LF, only when the source has ended; otherwise
            // it waits in lineBuffer for the next fill.
            if (this.pendingChar == -1 && this.lineLength > 0)
            {
                ArrayUtil.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputCount, this.lineLength);
                this.outputCount += this.lineLength;
                this.lineLength = 0;
            }
        }

        /// <summary>
        /// Looked up by each 4-bit half of a byte, high half first, to write the two characters
        /// after '='.
        /// </summary>
        private static byte[] HexDigits = new byte[]
        {
            48, 49, 50, 51, 52, 53, 54, 55, 56, 57,
            65, 66, 67, 68, 69, 70
        };
    }
}
