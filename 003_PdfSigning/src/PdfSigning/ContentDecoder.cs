/*
 * Encodes and decodes gzip and deflate content, and provides stream adapters that move bytes
 * between a producer and a SecureStream. ContentDecoder is set up by SetDecompressing and then
 * SetEncoding. After that, each TryDecodeChunk call strips a gzip or zlib header once, keeping
 * bytes until the header is complete, and runs the remaining bytes through a DeflateReader or
 * Deflater into a reused output buffer. WrapStream compresses a prefix plus a source, either at
 * once into memory or lazily through DecompressStream. ThreadedChunkStream and BackpressureStream
 * queue chunks between a caller and a background thread, sharing the queue and counters only under
 * the lock object passed in.
 */
using System;
using System.IO;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// Holds the codec state for one body at a time: the header buffer still being parsed, the
    /// inflater or deflater, and the output buffer that each TryDecodeChunk call refills.
    /// </summary>
    internal class ContentDecoder
    {

        /// <summary>
        /// Drops the codec and header state, so the next body must go through SetEncoding again.
        /// The output buffer is only emptied and the 64 KB chunk buffer is kept, so both are
        /// reused. The decompressing and keepSource flags are left as they are.
        /// </summary>
        public void ReleaseResources()
        {
            this.deflater = null;
            this.inflater = null;

            this.gzipHeader = null;
            if (this.output != null) this.output.ResetLength();
            this.encoding = null;
            this.decodedStream = null;
            this.zlibHeader = null;
        }

        /// <summary>
        /// Read by SetEncoding to pick the inflater or deflater, and again by TryDecodeChunk to
        /// pick which one to call, so it must be set before SetEncoding and left unchanged until
        /// the body is done.
        /// </summary>
        private bool decompressing = true;
        public bool GetDecompressing()
        {
            return this.decompressing;
        }

        public void SetDecompressing(bool value)
        {
            this.decompressing = value;
        }

        public string GetEncoding()
        {
            return this.encoding;
        }

        /// <summary>
        /// Acts only on the exact lowercase values gzip and deflate; any other value, including one
        /// differing only in case, leaves every field unchanged, encoding included. A null value
        /// throws at the Equals call. Exactly one header buffer is created, which tells
        /// TryDecodeChunk which header to strip first.
        /// </summary>
        public void SetEncoding(string value)
        {
            if (value.Equals("gzip") || value.Equals("deflate"))
            {
                this.gzipHeader = value.Equals("gzip") ? new ByteBuffer() : null;
                this.zlibHeader = value.Equals("deflate") ? new ByteBuffer() : null;
                // The chunk and output buffers are created once and reused across encodings; a
                // later call only empties the output.
                if (this.chunkBuffer == null)
                {
                    this.chunkBuffer = new byte[65536];
                }
                if (this.output == null)
                {
                    this.output = new ByteBuffer(65536);
                }
                else
                {
                    this.output.ResetLength();
                }
                if (this.decompressing)
                {
                    this.inflater = new DeflateReader();
                }
                else
                {
                    this.deflater = new Deflater();
                }
                this.encoding = value;
            }
        }

        /// <summary>
        /// Returns true once this block's result is in the output buffer. False means the gzip or
        /// zlib header is not complete yet: the bytes have been kept in the header buffer, and the
        /// caller should pass the next block. Output is replaced, not appended, on each true
        /// return, so it must be read before the next call. SetEncoding must have run first, since
        /// the output buffer and codec are created there.
        /// </summary>
        public bool TryDecodeChunk(byte[] data, int offset, int count)
        {
            if (this.gzipHeader != null)
            {
                // The header is parsed from the start of all bytes gathered so far, so a header
                // split across calls is re-read from byte 0 each time.
                this.gzipHeader.AppendRange(data, offset, count);
                int i = 0;
                byte[] lineBuffer = this.gzipHeader.ToByteArray();
                if (i + 3 > lineBuffer.Length) return false;
                // The first three bytes must be the gzip magic 31, 139 and the compression method
                // 8 (deflate), as the gzip format defines.
                if (lineBuffer[i++] != 31 || lineBuffer[i++] != 139 || lineBuffer[i++] != 8)
                {
                    throw new PdfException(102, "The GZIP header is invalid.");
                }
                // With i at 3, this needs 10 bytes in all: the flag byte plus the six fixed bytes
                // skipped below (four of modification time, one of extra flags, one of OS).
                if (i + 7 > lineBuffer.Length) return false;
                int flg = lineBuffer[i++];
                // The top three flag bits are reserved in gzip and must be zero.
                if ((flg & 0xE0) != 0)
                {
                    throw new PdfException(
                        102,
                        "The GZIP header is invalid.");
                }
                i += 6;
                // FEXTRA flag: a two-byte little-endian length follows, and then that many bytes
                // are skipped; for example, bytes 6 and 1 give 6 + (1 << 8) = 262.
                if ((flg & 4) != 0)
                {
                    if (i + 2 > lineBuffer.Length) return false;
                    int b1 = lineBuffer[i++];
                    if (b1 == -1)
                    {
                        throw new PdfException(
                            102,
                            "The GZIP header is invalid.");
                    }
                    b1 = (byte)(b1 & 0xFF);
                    int b2 = lineBuffer[i++];
                    if (b2 == -1)
                    {
                        throw new PdfException(
                            102,
                            "The GZIP header is invalid.");
                    }
                    b2 = (byte)(b2 & 0xFF);
                    int lenExtra = b1 + (b2 << 8);
                    if (i + lenExtra > lineBuffer.Length) return false;
                    for (int ii = 0; ii < lenExtra; ++ii)
                    {
                        i++;
                    }
                }
                // FNAME here and FCOMMENT below are zero-terminated strings. If the buffer ends
                // before the terminator or right after it, false is returned so that more bytes
                // are gathered and the header is parsed again.
                if ((flg & 8) != 0)
                {
                    do 
                    {
                        if (i >= lineBuffer.Length) break;
                    }
                    while (lineBuffer[i++] != 0);
                    if (i >= lineBuffer.Length) return false;
                }
                if ((flg & 16) != 0)
                {
                    do 
                    {
                        if (i >= lineBuffer.Length) break;
                    }
                    while (lineBuffer[i++] != 0);
                    if (i >= lineBuffer.Length) return false;
                }
                // FHCRC flag: the two-byte header CRC is skipped, not checked.
                if ((flg & 2) != 0)
                {
                    if (i + 2 > lineBuffer.Length) return false;
                    i++;
                    i++;
                }
                // Whatever follows the header becomes this call's input. Both header buffers are
                // cleared so later calls go straight to the codec.
                data = StringUtil.CopyRange(lineBuffer, i, (lineBuffer.Length - i));
                count = data.Length;
                offset = 0;
                this.gzipHeader = null;
                this.zlibHeader = null;
            }
            // For deflate, the first two bytes are checked. If they are 120 followed by 1, 94, 156
            // or 218 (the usual zlib header byte pairs), they are stripped. Otherwise all gathered
            // bytes are treated as raw deflate data.
            if (this.zlibHeader != null)
            {
                this.zlibHeader.AppendRange(data, offset, count);
                // A single byte cannot be judged yet, so it is kept and false is returned.
                if (this.zlibHeader.Size() < 2) return false;
                int zlibh1 = (this.zlibHeader.ByteAt(0) & 255);
                int zlibh2 = (this.zlibHeader.ByteAt(1) & 255);
                if (zlibh1 == 120 && (
                    zlibh2 == 1 || zlibh2 == 94 || zlibh2 == 156 || 
                    zlibh2 == 218))
                {
                    data = this.zlibHeader.GetFrom(2);
                } 
                else 
                {
                    data = this.zlibHeader.ToByteArray();
                }
                count = data.Length;
                offset = 0;
                this.zlibHeader = null;
            }
            int totalOut = 0;
            // Emptied before each codec pass so the buffer holds only this call's result.
            this.output.ResetLength();
            if (this.decompressing)
            {
                this.inflater.WriteInput(data, offset, count);
                // Reads decoded bytes through the 64 KB chunk buffer. DeflateReader reports no
                // more output only after a read comes back empty, so the loop ends on the first
                // empty read.
                do 
                {
                    totalOut = this.inflater.ReadOutput(this.chunkBuffer, 0, this.chunkBuffer.Length);
                    this.output.AppendRange(this.chunkBuffer, 0, totalOut);
                } 
                while (this.inflater.GetOutputLength() > 0);
            } 
            else 
            {
                // Compression follows the same pattern with the Deflater, looping until it reports
                // no pending bytes.
                this.deflater.PrepareInput(data, offset, count);
                do 
                {
                    totalOut = this.deflater.ReadDeflated(this.chunkBuffer, 0, this.chunkBuffer.Length);
                    this.output.AppendRange(this.chunkBuffer, 0, totalOut);
                }
                while (this.deflater.GetPendingLength() > 0);
            }
            return true;
        }

        /// <summary>
        /// GetOutput returns the array from GetBuffer, GetOutputLength the number of bytes produced
        /// by the last codec pass, and GetOutputBuffer the result of ToByteArray. All three throw
        /// if SetEncoding never ran, because output is still null then.
        /// </summary>
        public byte[] GetOutput()
        {
            return this.output.GetBuffer();
        }

        public int GetOutputLength()
        {
            return this.output.Size();
        }

        public byte[] GetOutputBuffer()
        {
            return this.output.ToByteArray();
        }

        Deflater deflater;
        DeflateReader inflater;    
        /// <summary>
        /// Non-null only until the gzip header has been parsed; its presence is what makes
        /// TryDecodeChunk parse a header.
        /// </summary>
        private ByteBuffer gzipHeader;
        private ByteBuffer output;
        /// <summary>
        /// 64 KB scratch array that each codec read fills before its bytes are appended to output.
        /// </summary>
        private byte[] chunkBuffer;    
        string encoding;
    
        /// <summary>
        /// Last stream built by WrapStream or WrapStreamAsync; reset to null at the start of each
        /// call and by ReleaseResources.
        /// </summary>
        private ByteStream decodedStream;
        public ByteStream GetDecodedStream()
        {
            return this.decodedStream;
        }
    
        private bool keepSource;
        public bool GetKeepSource()
        {
            return this.keepSource;
        }

        public void SetKeepSource(bool value)
        {
            this.keepSource = value;
        }
    
        /// <summary>
        /// Returns a stream holding the compressed form of prefix followed by source. With
        /// streaming set, compression is left to a DecompressStream that reads source as it is
        /// consumed. Otherwise all of source is read now and compressed into memory. An encoding of
        /// deflate in any letter case gives raw deflate; any other value, null included, gives
        /// gzip.
        /// </summary>
        public ByteStream WrapStream(byte[] prefix, ByteStream source, bool streaming)
        {
            this.decodedStream = null;
            if (streaming) 
            {
                this.decodedStream = new DecompressStream(this.encoding, prefix, source);
                return this.decodedStream;
            }
            ByteBuffer2 ms = new ByteBuffer2();        
            System.IO.Stream stream = null;
            if (this.encoding != null && this.encoding.Equals("deflate", StringComparison.OrdinalIgnoreCase))
            {
                stream = new System.IO.Compression.DeflateStream(ByteStream.ToSystemStream(ms), System.IO.Compression.CompressionMode.Compress);
            }
            else
            {
                stream = new System.IO.Compression.GZipStream(ByteStream.ToSystemStream(ms), System.IO.Compression.CompressionMode.Compress);
            }
    
            if (prefix != null && prefix.Length != 0)
            {
                stream.Write(prefix, 0, prefix.Length);
            }
            if (source != null)
            {
                int len = 0;
                byte[] tb = new byte[4096];
                while ((len = source.Read(tb, 0, tb.Length)) > 0)
                {
                    stream.Write(tb, 0, len);
                }
            }
            // Closing the compressor writes its final block, plus the trailer for gzip, before the
            // bytes are taken from memory; taking them earlier would give a truncated stream.
            stream.Close();
            this.decodedStream = new ByteArrayContent(ms.ToArray());
            return this.decodedStream;
        }

        /// <summary>
        /// Same steps as WrapStream, but source is read through _GvG and written with WriteAsync;
        /// the final Close is synchronous.
        /// </summary>
        public async System.Threading.Tasks.Task<ByteStream> WrapStreamAsync(byte[] prefix, ByteStream source, bool streaming)
        {
            this.decodedStream = null;
            if (streaming)
            {
                this.decodedStream = new DecompressStream(this.encoding, prefix, source);
                return this.decodedStream;
            }
            ByteBuffer2 ms = new ByteBuffer2();
            System.IO.Stream stream = null;
            if (this.encoding != null && this.encoding.Equals("deflate", StringComparison.OrdinalIgnoreCase))
            {
                stream = new System.IO.Compression.DeflateStream(ByteStream.ToSystemStream(ms), System.IO.Compression.CompressionMode.Compress);
            }
            else
            {
                stream = new System.IO.Compression.GZipStream(ByteStream.ToSystemStream(ms), System.IO.Compression.CompressionMode.Compress);
            }

            if (prefix != null && prefix.Length != 0)
            {
                await stream.WriteAsync(prefix, 0, prefix.Length);
            }
            if (source != null)
            {
                int len = 0;
                byte[] tb = new byte[4096];
                while ((len = await source._GvG(tb, 0, tb.Length)) > 0)
                {
                    await stream.WriteAsync(tb, 0, len);
                }
            }
            stream.Close();
            this.decodedStream = new ByteArrayContent(ms.ToArray());
            return this.decodedStream;
        }

        private ByteBuffer zlibHeader;
    }
    /// <summary>
    /// Readable stream that yields the gzip or raw deflate form of a prefix followed by its source,
    /// pulling from source only when the reader has drained the pending bytes.
    /// </summary>
    internal class DecompressStream : ByteStream
    {
        private ByteStream source;
        /// <summary>
        /// Sink of the compressor; its bytes are moved into pending after each flush, and it is
        /// then reset.
        /// </summary>
        private ByteBuffer2 compressed = new ByteBuffer2();
        /// <summary>
        /// Compressed bytes not yet returned; the ones from pendingPosition up to pendingLength are
        /// still to be read.
        /// </summary>
        private byte[] pending = SecurityProviderBase.EmptyBytes;
        private byte[] singleByte = new byte[1];
        private int pendingLength;
        private int pendingPosition;
        private Stream compressor;
        
        /// <summary>
        /// Any exception while building the compressor or writing the prefix is ignored. If the
        /// compressor was never assigned, the FillBuffer loop does not run and every read returns
        /// 0.
        /// </summary>
        public DecompressStream(string encoding, byte[] prefix, ByteStream source)
        {
            this.source = source;
            try 
            {
                if (encoding != null && StringUtil._H5A(encoding, "deflate"))
                {
                    this.compressor = new System.IO.Compression.DeflateStream(ByteStream.ToSystemStream(this.compressed), System.IO.Compression.CompressionMode.Compress);
                }
                else
                {
                    this.compressor = new System.IO.Compression.GZipStream(ByteStream.ToSystemStream(this.compressed), System.IO.Compression.CompressionMode.Compress);
                }
                if (prefix != null && prefix.Length != 0)
                {
                    this.compressor.Write(prefix, 0, prefix.Length);
                }
            }
            catch (Exception) 
            {
            }
        }

        /// <summary>
        /// Returns -1 at end, or else the byte as a value from 0 to 255.
        /// </summary>
        public override int ReadByte()
        {
            if (this.Read(this.singleByte) == 0) return -1;
            return (int)this.singleByte[0] & 0xFF;
        }
    
        public override int Read(byte[] buffer)
        {        
            return this.Read(buffer, 0, buffer.Length);
        }

        public async override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer)
        {
            return await this._GvG(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Copies from pending and calls FillBuffer whenever pending runs out. It returns fewer
        /// than count bytes only when FillBuffer produces nothing, which happens once the
        /// compressor is finished. For example, count 100 with 30 pending copies 30, refills, then
        /// copies up to 70 more.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int len = 0;
            while (len < count)
            {
                if (this.BufferedCount() == 0) this.FillBuffer();
                if (this.BufferedCount() == 0) break;
                int cnt = System.Math.Min((count - len), this.BufferedCount());
                Array.Copy(this.pending, this.pendingPosition, buffer, offset + len, cnt);
                len += cnt;
                this.pendingPosition += cnt;
            }
            return len;
        }

        public async override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            int len = 0;
            while (len < count)
            {
                if (this.BufferedCount() == 0) await this.FillBufferAsync();
                if (this.BufferedCount() == 0) break;
                int cnt = System.Math.Min((count - len), this.BufferedCount());
                Array.Copy(this.pending, this.pendingPosition, buffer, offset + len, cnt);
                len += cnt;
                this.pendingPosition += cnt;
            }
            return len;
        }

        /// <summary>
        /// Adds the pending compressed bytes to the source's uncompressed count, so the result is
        /// an estimate, not the compressed length; a sum of zero or less is reported as 0.
        /// </summary>
        public override int Available()
        {
            int total = this.BufferedCount() + this.source.Available();
            if (total <= 0) return 0;
            return total;
        }

        public override void Close()
        {
            this.source.Close();
            this.source = null;
        }

        /// <summary>
        /// Empties pending, then feeds source to the compressor in blocks of up to 256 KB until a
        /// flush yields bytes. A read of 0 with source.Available() also 0 ends the input: the
        /// compressor is closed so its final bytes reach compressed, those become pending, and the
        /// compressor is nulled so later calls produce nothing. A read of 0 while Available() is
        /// nonzero just reads again.
        /// </summary>
        private void FillBuffer()
        {
            this.pendingLength = 0;
            this.pendingPosition = 0;
            while (this.compressor != null)
            {
                byte[] buf = new byte[262144];
                int total = this.source.Read(buf, 0, buf.Length);
                if (total > 0)
                {
                    this.compressor.Write(buf, 0, total);
                    // Flushing pushes out what the compressor holds for this block, so compressed
                    // can be checked right away.
                    this.compressor.Flush();
                    if (this.compressed.Size() > 0)
                    {
                        this.pending = this.compressed.ToArray();
                        this.pendingLength = this.pending.Length;
                        this.compressed.Reset();
                    }
                    // If the flush gave nothing yet, another block is read instead of returning an
                    // empty buffer, which Read would take as end of stream.
                    if (this.BufferedCount() > 0) break;
                }
                else 
                {
                    if (this.source.Available() == 0)
                    {
                        this.compressor.Flush();
                        this.compressor.Close();
                        this.compressor = null;
                        byte[] remaining = this.compressed.ToArray();
                        if (remaining.Length > 0)
                        {
                            this.pending = remaining;
                            this.pendingLength = remaining.Length;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as FillBuffer, using _GvG, WriteAsync and FlushAsync.
        /// </summary>
        private async System.Threading.Tasks.Task FillBufferAsync()
        {
            this.pendingLength = 0;
            this.pendingPosition = 0;
            while (this.compressor != null)
            {
                byte[] buf = new byte[262144];
                int total = await this.source._GvG(buf, 0, buf.Length);
                if (total > 0)
                {
                    await this.compressor.WriteAsync(buf, 0, total);
                    await this.compressor.FlushAsync();
                    if (this.compressed.Size() > 0)
                    {
                        this.pending = this.compressed.ToArray();
                        this.pendingLength = this.pending.Length;
                        this.compressed.Reset();
                    }
                    if (this.BufferedCount() > 0) break;
                }
                else
                {
                    if (this.source.Available() == 0)
                    {
                        await this.compressor.FlushAsync();
                        this.compressor.Close();
                        this.compressor = null;
                        byte[] remaining = this.compressed.ToArray();
                        if (remaining.Length > 0)
                        {
                            this.pending = remaining;
                            this.pendingLength = remaining.Length;
                        }
                        break;
                    }
                }
            }
        }

        private int BufferedCount()
        {
            return this.pendingLength - this.pendingPosition;
        }
    }
    /// <summary>
    /// Incremental raw-deflate decoder: input is appended to a MemoryStream that a DeflateStream
    /// reads from, so decoding continues across calls.
    /// </summary>
    internal class DeflateReader
    {
        private System.IO.Compression.DeflateStream inflater;
        private int lastCount;
        private System.IO.MemoryStream input = new System.IO.MemoryStream();
        public DeflateReader()
        {
            this.inflater = new System.IO.Compression.DeflateStream(this.input, System.IO.Compression.CompressionMode.Decompress);
        }

        public void WriteInput(byte[] buffer, int offset, int count)
        {
            this.input.Write(buffer, offset, count);
            // Writing moves the position to the end. Seeking back by count leaves it at the start
            // of the bytes just added, which are the next ones the DeflateStream reads.
            this.input.Seek(-count, System.IO.SeekOrigin.Current);
            // A non-zero value makes GetOutputLength ask for more reads until one comes back
            // empty.
            this.lastCount = count;
        }

        public int ReadOutput(byte[] buffer, int offset, int count)
        {
            this.lastCount = this.inflater.Read(buffer, offset, count);
            return this.lastCount;
        }

        /// <summary>
        /// Not a byte count: it is 0 once the last read returned 0, and otherwise the total length
        /// written so far, which TryDecodeChunk only uses as a keep-reading signal.
        /// </summary>
        public int GetOutputLength()
        {
            if (this.lastCount == 0) return 0;
            return (int)this.input.Length;
        }
    }
    /// <summary>
    /// Mutable holder for one flag, so a callee can set it and the caller sees the change.
    /// </summary>
    internal class ProbeFlag
    {
        public bool IsEnabled;
    }
    /// <summary>
    /// Write-side stream that queues copies of written blocks. Its own thread sends them to a
    /// SecureStream in HTTP chunked framing: the length in hex and CRLF, then the data, then CRLF.
    /// </summary>
    internal class ThreadedChunkStream : ByteStream
    {
        /// <summary>
        /// Bytes queued but not yet sent; changed only under syncRoot.
        /// </summary>
        long pendingBytes;
        object syncRoot;
        bool closed;
        SecureStream output;
        bool started;
        ObjectList chunks = new ObjectList();
        
        public ThreadedChunkStream(object syncRoot, SecureStream output)
        {
            this.syncRoot = syncRoot;
            this.output = output;
        }

        /// <summary>
        /// Peeks at the first byte of the oldest queued chunk without removing it, or returns -1
        /// when the queue is empty.
        /// </summary>
        public override int ReadByte()
        {
            if (chunks.ItemCount()<=0) return -1;
            return ((byte[])chunks.ItemAt(0))[0];
        }

        public long GetLength()
        {
            return pendingBytes;
        }

        /// <summary>
        /// The block is copied, so the caller may reuse buffer after Write returns. The first Write
        /// starts the sending thread.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                chunks.Add(StringUtil.CopyRange(buffer, offset, count));
                pendingBytes += count;
            }
            if (!started)
            {
                started = true;
                System.Threading.Thread thread = new System.Threading.Thread(this.PumpChunks);
                thread.Start();
            }
        }

        /// <summary>
        /// Only sets closed. The sending thread stops at its next loop check, and chunks still
        /// queued at that point are not sent.
        /// </summary>
        public override void Close()
        {
            lock (syncRoot) { closed = true; }
        }

        /// <summary>
        /// Sends one chunk per lock hold, oldest first; for example, a 300-byte chunk is preceded
        /// by its length in hex (12C) and CRLF. With an empty queue it calls
        /// CoreUtilities.DelayAsync on syncRoot with 20 before checking again.
        /// </summary>
        private void PumpChunks()
        {
            while (!closed)
            {
                lock (this.syncRoot)
                {
                    if (chunks.ItemCount() > 0)
                    {
                        byte[] ts = (byte[])chunks.ItemAt(0);
                        chunks.RemoveElementAt(0);
                        pendingBytes -= ts.Length;
                        byte[] lenb = StringUtil.ToBytes(StringUtil.ToHex(ts.Length) + "\r\n");
                        output.SendWithMode(lenb, 0, lenb.Length, 1);
                        output.SendWithMode(ts, 0, ts.Length, 2);
                        output.SendWithMode(SecurityProviderBase.CrLfBytes, 0, 2, 1);
                    } 
                    else 
                    {
                        CoreUtilities.DelayAsync(syncRoot, 20);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Queue between a writer and a reader. Write stalls while more than MaxBufferedBytes (8388608,
    /// i.e. 8 MiB) are queued. A thread started by the first Read keeps calling source.ProcessNow
    /// while the queue is below that limit.
    /// </summary>
    internal class BackpressureStream : ByteStream
    {
        const int MaxBufferedBytes = 8388608;
        /// <summary>
        /// Raised by Write and lowered only by Read, both under syncRoot.
        /// </summary>
        long bufferedBytes;
        object syncRoot;
        bool closed;
        SecureStream source;
        bool started;
        ObjectList chunks = new ObjectList();

        public BackpressureStream(object syncRoot, SecureStream source)
        {
            this.syncRoot = syncRoot;
            this.source = source;
        }

        public override void WriteByte(int value)
        {
            this.Write(new byte[] { (byte)(value & 0xFF) }, 0, 1);
        }

        /// <summary>
        /// Queues a copy of the block. Then, still inside the lock, it keeps calling
        /// CoreUtilities.DelayAsync on syncRoot while the total is over the limit, so it returns
        /// only after a Read lowers bufferedBytes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                chunks.Add(StringUtil.CopyRange(buffer, offset, count));
                bufferedBytes += count;

                while (bufferedBytes > MaxBufferedBytes)
                {
                    CoreUtilities.DelayAsync(syncRoot, 20);
                }
            }
        }

        public long GetBufferedBytes()
        {
            return bufferedBytes;
        }

        /// <summary>
        /// Returns no partial data: it loops until count bytes are copied or Close has been called.
        /// A chunk that fits is taken whole; a larger one is split, and its tail is put back at the
        /// head. For example, count 10 with chunks of 4 and 8 bytes copies 4, then 6 of the 8,
        /// leaving a 2-byte chunk queued.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int i = 0;
            if (!this.started)
            {
                this.started = true;
                System.Threading.Thread thread = new System.Threading.Thread(this.PumpSource);
                thread.Start();
            }
            lock (this.syncRoot)
            {
                while (!closed && i < count)
                {
                    if (this.chunks.ItemCount() > 0)
                    {
                        byte[] ts = (byte[])this.chunks.ItemAt(0);
                        int needLen = (count - i);
                        if (ts.Length <= needLen)
                        {
                            this.chunks.RemoveElementAt(0);
                            Clock.ArrayCopy(ts, 0, buffer, offset, ts.Length);
                            i += ts.Length;
                            offset += ts.Length;
                        }
                        else 
                        {
                            Clock.ArrayCopy(ts, 0, buffer, offset, needLen);
                            i += needLen;
                            offset += needLen;
                            this.chunks.SetAt(StringUtil.CopyRange(ts, needLen, (ts.Length - needLen)), 0);
                        }
                    }
                    else
                    {
                        // With an empty queue the reader waits and drives source.ProcessNow itself
                        // instead of relying only on the background thread.
                        CoreUtilities.DelayAsync(this.syncRoot, 20);
                        this.source.ProcessNow();
                    }
                }
                // Subtracted once per call for all bytes handed out, which is what lets a stalled
                // Write continue.
                bufferedBytes -= i;
            }
            return i;
        }

        public override void Close()
        {
            lock (syncRoot) { closed = true; }
        }

        /// <summary>
        /// Polls the source under the lock each cycle, skipping ProcessNow while the queue is at or
        /// above the limit.
        /// </summary>
        private void PumpSource()
        {
            while (!closed)
            {
                lock (this.syncRoot)
                {
                    if (bufferedBytes < MaxBufferedBytes) 
                    {
                        this.source.ProcessNow();
                    }
                    CoreUtilities.DelayAsync(syncRoot, 20);
                }
            }
        }
    }

}
