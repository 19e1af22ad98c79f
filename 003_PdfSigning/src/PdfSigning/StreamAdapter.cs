/*
 * Presents either a disk file opened read-write or a ByteStream as one readable, writable,
 * seekable target, and each operation tries the file first and then the stream. I/O failures in
 * the operations become PdfException 813, while those in opening the file and in FlushAsync become
 * 812. When neither backing is set, GetPosition, GetLength, Read and ReadAsync throw 813, whereas
 * SetPosition, SetLength, Write and FlushAsync do nothing. Instances come from OpenFile,
 * CreateInMemory and Wrap, since both constructors are private.
 */
namespace PdfSigning {
    using System;
    using System.IO;
    using System.Threading.Tasks;
    internal class StreamAdapter : DocumentBase {
        private App.Core.DiskFile _file;
        private App.Core.ByteStream _stream;

        /// <summary>
        /// With temp false the file is truncated to zero length right after opening; with temp true
        /// its existing bytes stay.
        /// </summary>
        private StreamAdapter(string fileName, bool temp) {
            try {
                this._file = new App.Core.DiskFile(fileName, "rw");
                if (!temp) {
                    this._file.SetLength(0L);
                }
            }
            catch (System.IO.FileNotFoundException e) {
                // FileNotFoundException derives from IOException, so this branch and the next give
                // the same 812 result.
                throw new PdfException(812, PdfException.DescribeError(e));
            }
            catch (System.IO.IOException e2) {
                throw new PdfException(812, PdfException.DescribeError(e2));
            }
        }

        private StreamAdapter(App.Core.ByteStream stream) {
            this._stream = stream;
        }

        /// <summary>
        /// Returns the buffer's bytes only for a ByteBuffer2 stream, as CreateInMemory makes;
        /// file-backed and other stream-backed adapters get the shared EmptyBytes array.
        /// </summary>
        public byte[] ToArray() {
            if ((object)this._stream is App.Core.ByteBuffer2) {
                return ((App.Core.ByteBuffer2)(object)this._stream).ToArray();
            }
            return SecurityProviderBase.EmptyBytes;
        }

        public long GetPosition() {
            try {
                if (this._file != null) {
                    return this._file.GetPosition();
                }
                if (this._stream != null) {
                    return this._stream.GetPosition();
                }
                throw new PdfException(813, "GetPosition is not supported.");
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        public void SetPosition(long pos) {
            try {
                if (this._file != null) {
                    this._file.Seek(pos);
                    return;
                }
                if (this._stream != null) {
                    this._stream.SetPosition(pos);
                }
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        public long GetLength() {
            try {
                if (this._file != null) {
                    return this._file.Length;
                }
                if (this._stream != null) {
                    return this._stream.GetLength();
                }
                throw new PdfException(813, "Length is not supported.");
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// The file path calls SetSize and the stream path SetLength; the parameter is an int, so
        /// lengths above int.MaxValue cannot be requested here.
        /// </summary>
        public void SetLength(int length) {
            try {
                if (this._file != null) {
                    this._file.SetSize(length);
                    return;
                }
                if (this._stream != null) {
                    this._stream.SetLength(length);
                }
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        public void Write(byte[] data, int offset, int length) {
            try {
                if (this._file != null) {
                    this._file.Write(data, offset, length);
                    return;
                }
                if (this._stream != null) {
                    this._stream.Write(data, offset, length);
                }
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Returns true for either backing, and even after Close.
        /// </summary>
        public bool CanSeek() {
            return true;
        }

        public int Read(byte[] data, int offset, int length) {
            try {
                if (this._file != null) {
                    return this._file.Read(data, offset, length);
                }
                if (this._stream != null) {
                    return this._stream.Read(data, offset, length);
                }
                throw new PdfException(813, "Read is not supported.");
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Only the file path awaits an asynchronous read; the stream path calls the synchronous
        /// Read and returns its count.
        /// </summary>
        public async Task<int> ReadAsync(byte[] data, int offset, int length) {
            try {
                int num;
                if (this._file != null) {
                    num = await this._file.ReadAsync(data, offset, length);
                }
                else {
                    if (this._stream != null) {
                        num = this._stream.Read(data, offset, length);
                        return num;
                    }
                    throw new PdfException(813, "Read is not supported.");
                }
                return num;
            }
            catch (System.IO.IOException e) {
                throw new PdfException(813, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion synchronously and returns a finished task.
        /// </summary>
        public async Task FlushAsync() {
            try {
                if (this._file != null) {
                    this._file.Flush();
                    return;
                }
                if (this._stream != null) {
                    this._stream.Flush();
                }
            }
            catch (System.IO.IOException e) {
                throw new PdfException(812, PdfException.DescribeError(e));
            }
        }

        /// <summary>
        /// Closes a file opened by OpenFile; a wrapped stream is left open for its owner.
        /// </summary>
        public void Close() {
            // Clearing _file sends later calls to the stream branch; for a file-backed adapter
            // that is null too, so IsClosed becomes true and GetPosition, GetLength and Read then
            // throw 813.
            if (this._file != null) {
                this._file.Close();
                this._file = null;
            }
        }

        /// <summary>
        /// A wrapped or in-memory adapter keeps its stream after Close, so it reports false here.
        /// </summary>
        public bool IsClosed() {
            return this._file == null && this._stream == null;
        }

        public static StreamAdapter OpenFile(string fileName, bool temp) {
            return new StreamAdapter(fileName, temp);
        }

        /// <summary>
        /// The new ByteBuffer2 is reachable only through this adapter, and ToArray returns its
        /// contents.
        /// </summary>
        public static StreamAdapter CreateInMemory() {
            return new StreamAdapter(new App.Core.ByteBuffer2());
        }

        /// <summary>
        /// The caller's stream is used as it is; Close leaves it open, while Write and SetLength
        /// change it directly.
        /// </summary>
        public static StreamAdapter Wrap(App.Core.ByteStream stream) {
            return new StreamAdapter(stream);
        }
    }
}
