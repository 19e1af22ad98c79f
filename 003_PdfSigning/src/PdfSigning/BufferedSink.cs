/*
 * Buffers outgoing bytes and sends them to a byte stream, a block writer, or both. Single bytes
 * collect in a 1000-byte array. Every bulk write, flush or lock first drains that array, so output
 * order is kept. When only a seekable stream is present, named positions can be recorded and
 * jumped to later, and the spot the jump started from is saved for a return.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using App.Core;

namespace PdfSigning {
    internal class BufferedSink : IBufferedStream {
        /// <summary>
        /// Stream position saved by HasName just before it jumps, so Unlock can seek back to it.
        /// </summary>
        internal long MarkPosition;
        private ByteStream stream;
        private IBlockWriter blockWriter;
        /// <summary>
        /// Number of pending bytes at the front of buffer, from 0 to buffer.Length.
        /// </summary>
        internal int bufferedCount;
        private bool closeOnLock;
        public void SetFlag(bool value) {
            closeOnLock = value;
        }
        /// <summary>
        /// Parallel to markerPositions: entry i of each list forms one name and offset pair, and
        /// duplicate names are allowed.
        /// </summary>
        internal ObjectList markerNames = new ObjectList();
        internal ObjectList markerPositions = new ObjectList();
        internal byte[] buffer = new byte[1000];
        public BufferedSink(ByteStream output, IBlockWriter writer) {
            stream = output;
            blockWriter = writer;
        }
        /// <summary>
        /// Pending buffered bytes go out before data, so the targets receive bytes in call order. A
        /// call with count 0 only drains the buffer, which is how the other methods flush.
        /// </summary>
        public void WriteBuffer(byte[] data, int offset, int count) {
            if (bufferedCount != 0) {
                if (stream != null) {
                    stream.Write(buffer, 0, bufferedCount);
                }
                if (blockWriter != null) {
                    blockWriter.WriteBlock(buffer, 0, bufferedCount);
                }

                bufferedCount = 0;
            }
            if (count != 0) {
                if (stream != null) {
                    stream.Write(data, offset, count);
                }
                if (blockWriter != null) {
                    blockWriter.WriteBlock(data, offset, count);
                }
            }
        }
        public async Task WriteBufferAsync(byte[] data, int offset, int count) {
            if (bufferedCount != 0) {
                if (stream != null) {
                    await stream.WriteAsync(buffer, 0, bufferedCount);
                }
                if (blockWriter != null) {
                    blockWriter.WriteBlock(buffer, 0, bufferedCount);
                }

                bufferedCount = 0;
            }
            if (count != 0) {
                if (stream != null) {
                    await stream.WriteAsync(data, offset, count);
                }
                if (blockWriter != null) {
                    blockWriter.WriteBlock(data, offset, count);
                }
            }
        }
        /// <summary>
        /// Appends one byte, the low 8 bits of value, to the buffer. When the buffer is already
        /// full, it is written out first. For example, the 1001st call writes 1000 bytes and then
        /// stores its byte at index 0.
        /// </summary>
        public void SeekTo(int value) {
            if (bufferedCount == buffer.Length) {
                if (stream != null) {
                    stream.Write(buffer, 0, buffer.Length);
                }
                if (blockWriter != null) {
                    blockWriter.WriteBlock(buffer, 0, buffer.Length);
                }

                bufferedCount = 0;
            }
            buffer[bufferedCount++] = (byte) value;
        }
        public void Reset() {
            WriteBuffer(null, 0, 0);
            if (stream != null) {
                stream.Flush();
            }
        }
        public async Task ResetAsync() {
            await WriteBufferAsync(null, 0, 0);
            if (stream != null) {
                await stream.FlushAsync();
            }
        }
        /// <summary>
        /// Drains the buffer, and closes the stream only if SetFlag(true) was called earlier.
        /// </summary>
        public void Lock() {
            WriteBuffer(null, 0, 0);
            if (stream != null && closeOnLock) {
                stream.Close();
            }
        }
        /// <summary>
        /// The buffer is drained before the position is read; otherwise the offset would miss bytes
        /// still held in memory.
        /// </summary>
        public void SetName(string name) {
            if (stream != null && blockWriter == null && stream.BaseStream.CanSeek) {
                WriteBuffer(null, 0, 0);
                markerNames.Add(name);
                markerPositions.Add(stream.BaseStream.Position);
            }
        }
        /// <summary>
        /// The current position is saved even when no name matches, so a later Unlock still returns
        /// here.
        /// </summary>
        public bool HasName(string name) {
            if (blockWriter != null || stream == null || !stream.BaseStream.CanSeek) {
                return false;
            }
            WriteBuffer(null, 0, 0);
            MarkPosition = stream.BaseStream.Position;
            // The search runs from the end, so the most recently recorded position for a
            // duplicated name wins.
            for (int i = markerNames.Count() - 1; i >= 0; i--) {
                if (((String) markerNames.Get(i)).Equals(name)) {
                    stream.BaseStream.Seek((long) markerPositions.Get(i), SeekOrigin.Begin);
                    return true;
                }
            }
            return false;
        }
        public void Unlock() {
            if (blockWriter != null || stream == null || !stream.BaseStream.CanSeek) {
                return;
            }
            WriteBuffer(null, 0, 0);
            stream.BaseStream.Seek(MarkPosition, SeekOrigin.Begin);
        }
        /// <summary>
        /// Returns true whenever markers cannot work: a block writer is attached, there is no
        /// stream, or the stream cannot seek.
        /// </summary>
        public bool IsLocked() {
            if (blockWriter == null && stream != null && stream.BaseStream.CanSeek) {
                return false;
            }
            return true;
        }
    }
}
