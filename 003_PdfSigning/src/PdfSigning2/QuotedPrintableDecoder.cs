/*
 * Decodes quoted-printable bytes incrementally. Each call prepends the bytes left over from the
 * previous call and decodes everything it can. Any trailing escape that is not yet complete is
 * kept in pendingBytes for the next call. Plain bytes pass through unchanged, '=' with two hex
 * digits becomes one byte, and '=' followed by CR LF is dropped as a soft line break.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
    internal class QuotedPrintableDecoder
    {
        /// <summary>
        /// Starts empty, and holds the unfinished tail, beginning at an '=', that is carried into
        /// the next Decode.
        /// </summary>
        internal byte[] pendingBytes = new byte[0];

        /// <summary>
        /// Decodes c bytes of a from offset b. A malformed escape throws EngineException, and
        /// whatever that call had already decoded is not returned.
        /// </summary>
        public byte[] Decode(byte[] a, int b, int c)
        {
            byte[] single = new byte[1];
            byte[] data = new byte[this.pendingBytes.Length + c];
            ArrayUtil.Copy(this.pendingBytes, 0, data, 0, this.pendingBytes.Length);
            ArrayUtil.Copy(a, b, data, this.pendingBytes.Length, c);
            ByteBuffer2 output = new ByteBuffer2();

            int current;
            int position = 0;
            byte[] hexPair = new byte[2];
            while (position < data.Length)
            {
                int j = position;
                current = data[j++];
                // 61 is '='. When the escape runs past the end of data, the loop breaks with
                // position still on the '=', so the whole escape is carried over.
                if (current == 61)
                {
                    if (j >= data.Length)
                    {
                        break;
                    }
                    int first = data[j++];
                    // A second '=' must be followed by CR LF, after which the next byte is taken
                    // as the first hex digit; three more bytes must be present for this.
                    if (first == 61)
                    {
                        if (j + 2 >= data.Length)
                        {
                            break;
                        }
                        if (data[j++] == 13 && data[j++] == 10)
                        {
                            first = data[j++];
                        }
                        else
                        {
                            throw new EngineException(1, "Protocol error.");
                        }
                    }
                    hexPair[0] = (byte)first;
                    if (j >= data.Length)
                    {
                        break;
                    }
                    hexPair[1] = data[j++];
                    // '=' followed by CR LF is a soft line break and emits nothing.
                    if (hexPair[0] == 13 && hexPair[1] == 10)
                    {
                        position = j;
                        continue;
                    }
                    if (((hexPair[0] >= 48 && hexPair[0] <= 57) || (hexPair[0] >= 65 && hexPair[0] <= 70) || (hexPair[0] >= 97 && hexPair[0] <= 102))
                        && ((hexPair[1] >= 48 && hexPair[1] <= 57) || (hexPair[1] >= 65 && hexPair[1] <= 70) || (hexPair[1] >= 97 && hexPair[1] <= 102)))
                    {
                        // Each digit is mapped by subtracting 87 for lowercase, 55 for uppercase
                        // and 48 for numerals, so '=4f' gives (4<<4)|15 = 0x4F.
                        byte value = (byte)((hexPair[0] - ((hexPair[0] > 96) ? 87 : ((hexPair[0] > 64) ? 55 : 48))) << 4 & 0xF0);
                        value |= (byte)((hexPair[1] - ((hexPair[1] > 96) ? 87 : ((hexPair[1] > 64) ? 55 : 48))) & 15);
                        single[0] = (byte)(value & 0xFF);
                        output.Write(single, 0, 1);
                    }
                    else
                    {
                        throw new EngineException(1, "Protocol error.");
                    }
                }
                else
                {
                    output.WriteByte(current);
                }
                position = j;
            }
            // Whatever follows position becomes the carried tail; it is empty when the loop
            // consumed all of data.
            this.pendingBytes = StringHelper.CopyOfRange(data, position, data.Length - position);
            return output.ToArray();
        }
    }
}
