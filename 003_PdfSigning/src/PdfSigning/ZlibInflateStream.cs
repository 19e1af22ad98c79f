/*
 * Reads a zlib-wrapped deflate stream. The two-byte header is checked either in the constructor or
 * lazily on the first read. Every decoded byte is fed into an Adler-32 sum. When the base class
 * signals the end of the compressed data, the 4-byte trailer is compared with that sum.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using App.Core;

namespace PdfSigning {
    internal class ZlibInflateStream : InflaterInputStream {
        private static int FooterLength = 4;
        private bool headerRead;
        private Adler32Checksum checksum;
        public ZlibInflateStream(ByteStream input) : this(input, true) {
        }
        public ZlibInflateStream(ByteStream input, bool readHeader) : base(input, new Deflater(), 4096) {
            checksum = new Adler32Checksum();
            if (readHeader) {
                ReadHeader();
            }
        }
        /// <summary>
        /// Byte i is CMF and byte j is FLG. Example: 0x78 0x9C passes every check, with method 8, a
        /// window field of 7, no dictionary bit, and 0x789C = 30876 = 31 × 996.
        /// </summary>
        public void ReadHeader() {
            int i = BaseStream.ReadByte();
            if (i == -1) {
                throw new IOException("The ZLIB header is invalid.");
            }
            int j = BaseStream.ReadByte();
            if (j == -1) {
                throw new IOException("The ZLIB header is invalid.");
            }
            if ((i & 15) != 8) {
                throw new IOException("Unsupported compression algorithm, or stream is not in zlib format.");
            }
            // Values above 127 mean the upper nibble, the window field, exceeds 7.
            if (i > 127) {
                throw new IOException("Unsupported LZ77 window size.");
            }
            if ((j & 32) == 32) {
                throw new IOException("Dictionaries are not supported.");
            }
            if (((i << 8) + j) % 31 != 0) {
                throw new IOException("FCHECK value is incorrect.");
            }
            // The two header bytes are counted in TotalIn.
            TotalIn += 2;
            headerRead = true;
        }
        /// <summary>
        /// Passing true skips header parsing, for input that starts directly with deflate data.
        /// </summary>
        public void SetHeaderRead(bool value) {
            headerRead = value;
        }
        public override int Read(byte[] buffer, int offset, int count) {
            if (!headerRead) {
                ReadHeader();
            }
            int i = base.Read(buffer, offset, count);
            // Only the bytes actually returned are added to the checksum, so partial reads keep it
            // correct.
            if (i > 0) {
                checksum.Write(buffer, offset, i);
            }
            return i;
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            if (!headerRead) {
                ReadHeader();
            }
            int i = await base.ReadAsync(buffer, offset, count, cancellationToken);
            if (i > 0) {
                checksum.Write(buffer, offset, i);
            }
            return i;
        }
        /// <summary>
        /// Any byte that differs between the trailer and the running checksum raises PdfException
        /// with code 127.
        /// </summary>
        protected internal override void OnStreamEnd() {
            byte[] array = ReadFooter(FooterLength);
            byte[] array2 = checksum.ToArray();
            for (int i = 0; i < array.Length; i++) {
                if (array[i] != array2[i]) {
                    throw new PdfException(127, "The Adler-32 checksum is incorrect.");
                }
            }
        }
    }
}
