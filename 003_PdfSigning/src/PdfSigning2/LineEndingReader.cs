/*
 * Buffers reads from another StreamAdapter and can optionally rewrite each lone LF as CR LF. Reads
 * are served from an internal buffer that Fill reloads, and normalization happens there. Bytes
 * given to PushBack are placed in front of the unread data and are returned by the next reads.
 */
namespace PdfSigning2
{
    using System.IO;

    using App.CertificateStorage;

    internal class LineEndingReader : StreamAdapter
    {
        private const int BufferSize = 4096;

        private int position;
        private int count;
        private StreamAdapter source;

        /// <summary>
        /// Off by default; set only through the second constructor.
        /// </summary>
        private bool normalizeLineEndings;

        private byte[] buffer = new byte[4096];

        public LineEndingReader(StreamAdapter source)
        {
            this.source = source;
        }

        public LineEndingReader(StreamAdapter source, bool normalizeLineEndings)
            : this(source)
        {
            this.normalizeLineEndings = normalizeLineEndings;
        }

        public override int Available()
        {
            // Counts both unread buffered bytes and whatever the source reports; a negative sum is
            // reported as zero.
            int available = count - position + source.Available();
            if (available <= 0)
            {
                return 0;
            }

            return available;
        }

        /// <summary>
        /// Keeps refilling until length bytes are copied; a refill that yields nothing ends the
        /// read, returning the partial total, or -1 if nothing was read.
        /// </summary>
        public override int Read(byte[] data, int offset, int length)
        {
            int total = 0;
            while (total < length)
            {
                if (position >= count)
                {
                    Fill();
                    if (count == 0)
                    {
                        if (total != 0)
                        {
                            return total;
                        }

                        return -1;
                    }
                }

                int chunk = length - total;
                if (count - position < chunk)
                {
                    chunk = count - position;
                }

                ArrayUtil.Copy(buffer, position, data, offset, chunk);
                position += chunk;
                offset += chunk;
                total += chunk;
            }

            return total;
        }

        public override int Read(byte[] data)
        {
            return Read(data, 0, data.Length);
        }

        /// <summary>
        /// Unlike Read, running out of data raises an IOException instead of returning -1.
        /// </summary>
        public override int ReadByte()
        {
            if (position >= count)
            {
                Fill();
                if (count == 0)
                {
                    throw new IOException("No more data.");
                }
            }

            return buffer[position++] & 0xFF;
        }

        public override void Flush()
        {
            source.Flush();
        }

        /// <summary>
        /// Example: with 3 unread bytes and 5 pushed back, count becomes 8 in a fresh 4096-byte
        /// buffer; larger totals get a buffer of exactly that size.
        /// </summary>
        public void PushBack(byte[] data)
        {
            int newCount = data.Length + count - position;
            byte[] newBuffer = new byte[(newCount > BufferSize) ? newCount : BufferSize];
            ArrayUtil.Copy(data, 0, newBuffer, 0, data.Length);
            ArrayUtil.Copy(buffer, position, newBuffer, data.Length, count - position);
            buffer = newBuffer;
            position = 0;
            count = newCount;
        }

        private void Fill()
        {
            if (normalizeLineEndings)
            {
                position = count = 0;
                // Reading at most 4095 bytes leaves one slot for the extra byte fetched below.
                count = source.Read(buffer, position, 4095);
                if (count < 0)
                {
                    count = 0;
                }

                if (count > 0)
                {
                    // A trailing CR pulls in one more byte so a CR LF pair is not split between
                    // fills, where its LF would look like a lone LF at index 0.
                    if (buffer[count - 1] == 13 && source.Read(buffer, count, 1) == 1)
                    {
                        count++;
                    }

                    ByteBuffer2 converted = new ByteBuffer2(count);
                    int start = 0;
                    for (int i = 0; i < count; i++)
                    {
                        // Only an LF not preceded by CR is rewritten, so "a\nb" becomes "a\r\nb"
                        // while existing CR LF pairs are untouched.
                        if (buffer[i] == 10 && (i == 0 || (i > 0 && buffer[i - 1] != 13)))
                        {
                            converted.AppendRange(buffer, start, i);
                            converted.AppendString("\r\n");
                            start = i + 1;
                        }
                    }

                    if (start < count)
                    {
                        converted.AppendRange(buffer, start, count);
                    }

                    // Conversion can nearly double the data, so a result over BufferSize replaces
                    // the buffer instead of being copied into it.
                    if (converted.GetLength() <= BufferSize)
                    {
                        ArrayUtil.Copy(converted.GetBytes(), 0, buffer, 0, converted.GetLength());
                    }
                    else
                    {
                        buffer = converted.GetBytes();
                    }

                    count = converted.GetLength();
                }
            }
            else
            {
                position = count = 0;
                // Without normalization the full buffer size is read directly, with no byte held
                // back.
                count = source.Read(buffer, position, 4096);
                if (count < 0)
                {
                    count = 0;
                }
            }
        }
    }
}
