/*
 * Reads a PDF source one byte or one line at a time through a ByteSource built from a ByteStream,
 * a file name and mode, or a slice of a byte array. Advance and its checked variants keep the last
 * byte read in CurrentByte and raise an end-of-file flag when no byte can be read. The checked
 * variants turn that flag into PdfException 1011, and every caught source I/O failure is rethrown
 * as PdfException 812. All constructors are private, so instances come from the static From
 * methods.
 */
namespace PdfSigning {
    using System;
    using System.IO;
    using System.Threading.Tasks;

    internal class LineReader : DocumentBase {
        /// <summary>
        /// Last byte stored by Advance or AdvanceAsync, from 0 to 255; it keeps its old value when
        /// a read reaches the end.
        /// </summary>
        public int CurrentByte;
        /// <summary>
        /// Set by Advance when the position is at or past the length or the read gives a negative
        /// value, and cleared by each successful Advance.
        /// </summary>
        private bool _endOfFile;
        private ByteSource _source;

        private App.Core.ByteStream _stream;

        private LineReader(App.Core.ByteStream o) {
            _stream = o;
            try {
                _source = new ByteSource(o);
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        private LineReader(string fileName, string mode) {
            try {
                _source = new ByteSource(fileName, mode);
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// No try block here, so any exception ByteSource throws reaches the caller unchanged
        /// rather than as PdfException 812.
        /// </summary>
        private LineReader(byte[] data, int off, int len) {
            _source = new ByteSource(data, off, len);
        }

        public bool IsDisposed() {
            return this._source == null && this._stream == null;
        }

        public int GetCurrentByte() {
            return this.CurrentByte;
        }

        public bool IsEndOfFile() {
            return this._endOfFile;
        }

        /// <summary>
        /// Throws PdfException 1011 only when an earlier Advance already hit the end; it reads
        /// nothing and moves nothing.
        /// </summary>
        public void ThrowIfEndOfFile() {
            if (!this._endOfFile) {
            }
            else {
                throw new PdfException(1011, "Unexpected EOF.");
            }
        }

        /// <summary>
        /// Checks the flag before reading, so it throws only if an earlier call reached the end;
        /// the read it performs may itself reach the end without throwing.
        /// </summary>
        public void ReadNextOrThrow() {
            if (!this._endOfFile) {
                this.Advance();
            }
            else {
                throw new PdfException(1011, "Unexpected EOF.");
            }
        }

        public async Task ReadNextOrThrowAsync() {
            if (!this._endOfFile) {
                await this.AdvanceAsync();
            }
            else {
                throw new PdfException(1011, "Unexpected EOF.");
            }
        }
        /// <summary>
        /// Unlike ReadNextOrThrow, this reads first and then checks, so it throws when this very
        /// read finds no byte.
        /// </summary>
        public void AdvanceAndCheckEof() {
            this.Advance();
            if (this._endOfFile) {
                throw new PdfException(1011, "Unexpected EOF.");
            }
        }

        public async Task AdvanceAndCheckEofAsync() {
            await this.AdvanceAsync();
            if (this._endOfFile) {
                throw new PdfException(1011, "Unexpected EOF.");
            }
        }

        /// <summary>
        /// Compares length with position before reading, so at the end no read is attempted; with
        /// length 10 and position 10 it only sets the flag and leaves CurrentByte unchanged.
        /// </summary>
        public void Advance() {
            long length = this.GetLength();
            long filePos = this.GetPosition();
            if (length > filePos) {
                int i = this.ReadByte();
                if (i >= 0) {
                    this.CurrentByte = i;
                    this._endOfFile = false;
                    return;
                }
            }
            this._endOfFile = true;
        }

        public async Task AdvanceAsync() {
            long length = this.GetLength();
            long filePos = this.GetPosition();
            if (length > filePos) {
                int i = await this.ReadByteAsync();
                if (i >= 0) {
                    this.CurrentByte = i;
                    this._endOfFile = false;
                    return;
                }
            }
            this._endOfFile = true;
        }

        public void SkipBytes(int i) {
            if (this._endOfFile) {
            }
            else {
                this.SetPosition(this.GetPosition() - i);
            }
        }

        public int ReadByte() {
            try {
                return this._source.ReadByte();
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Calls the source's synchronous ReadByte and returns its result in a completed task, with
        /// the same 812 mapping as ReadByte.
        /// </summary>
        public async Task<int> ReadByteAsync() {
            try {
                return this._source.ReadByte();
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public int ReadBytes(byte[] data, int offset, int length) {
            try {
                return this._source.Read(data, offset, length);
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public async Task<int> ReadBytesAsync(byte[] data, int offset, int length) {
            try {
                return await this._source.ReadAsync(data, offset, length);
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Fills b with one line, ending it at LF, CR, CRLF or end of input; the terminator is
        /// consumed but not stored. Returns false only when input ended with nothing collected, so
        /// an empty line in the middle still returns true with an empty builder.
        /// </summary>
        public bool ReadLine(TextBuilder b) {
            int f = -1;
            bool flag = false;
            b.Clear();
            while (!flag) {
                f = this.ReadByte();
                if (f == -1 || f == 10) {
                    flag = true;
                    continue;
                }
                // One more byte is read to see whether LF follows; for bytes a, b, CR, c the
                // peeked c is not LF, so the saved position is restored and c starts the next
                // line, while for a, b, CR, LF both terminator bytes are consumed.
                if (f == 13) {
                    flag = true;
                    long filePos = this.GetPosition();
                    f = this.ReadByte();
                    if (f == 10) {
                        continue;
                    }
                    this.SetPosition(filePos);
                    continue;
                }
                // Each byte becomes the char with the same code, 0 to 255, with no text decoding.
                b.Append((char)f);
            }
            // A last line with no terminator, such as ab followed by end of input, returns true
            // with ab; only the following call returns false.
            if (f == -1 && b.GetLength() == 0) {
                return false;
            }
            return true;
        }

        public async Task<bool> ReadLineAsync(TextBuilder b) {
            int f = -1;
            bool flag = false;
            b.Clear();
            while (!flag) {
                f = await this.ReadByteAsync();
                if (f == -1 || f == 10) {
                    flag = true;
                    continue;
                }
                if (f == 13) {
                    flag = true;
                    long filePos = this.GetPosition();
                    f = await this.ReadByteAsync();
                    if (f == 10) {
                        continue;
                    }
                    this.SetPosition(filePos);
                    continue;
                }
                b.Append((char)f);
            }
            if (f == -1 && b.GetLength() == 0) {
                return false;
            }
            return true;
        }

        public long GetLength() {
            try {
                return this._source.Length;
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public void Flush() {
            try {
                this._source.Close();
                if (this._stream != null) {
                    this._stream.Flush();
                }
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public void Seek(long pos) {
            try {
                this._source.Seek(pos);
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public long GetPosition() {
            try {
                return this._source.GetPosition();
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        public void SetPosition(long pos) {
            this.Seek(pos);
        }

        public static LineReader FromStream(App.Core.ByteStream stream) {
            return new LineReader(stream);
        }

        public static LineReader FromFile(string fileName, string mode) {
            return new LineReader(fileName, mode);
        }

        public static LineReader FromBytes(byte[] data, int off, int len) {
            return new LineReader(data, off, len);
        }
    }
}
