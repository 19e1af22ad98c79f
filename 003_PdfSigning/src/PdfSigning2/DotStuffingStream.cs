namespace PdfSigning2 {
    using System;

    using App.CertificateStorage;

    // Read from an inner stream, doubling each '.' found at the start of a line
    internal class DotStuffingStream : StreamAdapter {
        private const byte Dot = (byte) '.';
        private const byte LineFeed = (byte) '\n';

        private byte[] _buffer = new byte[0];

        // Index location of interest (read, write) in buffer
        private int _position;

        // Count of bytes available from location of interest
        // after that location (to end of buffer)
        private int _available;

        internal StreamAdapter Inner;
        // At start of line? Initially yes
        private bool _atLineStart = true;

        internal DotStuffingStream(StreamAdapter inner) {
            Inner = inner;
        }

        // Read a single byte
        public override int ReadByte() {
            // Each call allocates a one-byte array and goes through Read so the dot-doubling state
            // stays consistent.
            byte[] single = new byte[1];
            if (this.Read(single, 0, 1) != -1) {
                return single[0] & 0xFF;
            }
            else {
                return -1;
            }
        }

        // Read into given array
        public override int Read(byte[] buffer, int offset, int count) {
            int written;
            int end;
            // Refresh our buffer if count requested is more than we have
            if (count > _available) {
                byte[] old = _buffer;
                _buffer = new byte[count];
                ArrayUtil.Copy(old, _position, _buffer, 0, _available);
                int read = Inner.Read(_buffer, _available, count - _available);
                // The inner stream signals its end with -1. Leftover buffered bytes are still
                // returned first, and -1 comes only once nothing is left.
                if (read == -1) {
                    if (_available == 0) {
                        return -1;
                    }
                }
                else {
                    _available += read;
                }
                _position = 0;
            }

            written = 0; // Next index pos of given buffer to insert next value
            end = _position + _available; // First location in buffer we do NOT want to process

            // Output can fill up before the buffer is drained, for example when doubled dots make
            // it longer. The unprocessed tail stays buffered for the next call.
            while (written < count && _position < end) {
                var current = _buffer[_position];
                // A dot at line start is emitted once here without advancing _position, so the
                // next pass copies the same dot again and doubles it. For example, ".a\n.b"
                // becomes "..a\n..b".
                if (current == Dot && _atLineStart) {
                    buffer[written++] = (byte) '.';
                    _atLineStart = false;
                }
                else {
                    // Only '\n' counts as a line end, so a dot after a bare CR is not doubled.
                    this._atLineStart = (current == LineFeed);
                    buffer[written++] = _buffer[_position++];
                }
            }

            // All remaining values not processed from buffer are now available again
            _available = end - _position;

            return written;

        }

        // Flush the inner stream
        public override void Flush() {
            Inner.Flush();
        }
    }
}
