namespace PdfSigning2
{
    using System.IO;

    /// <summary>
    /// Zlib data (header, deflate data, Adler-32 trailer, as FlateDecode wants it), at level 4
    /// unless SetLevel is called. The inflater does not insist on the trailer. The writer and the
    /// inflater are created lazily and reused across calls.
    /// </summary>
    internal class ZlibCodec
    {
        private MemoryStream outputStream;
        private ByteBufferStream inputBuffer;
        private ZlibWriter writer;
        private ZlibInflateStream inflater;
        private int level = 4;

        public ZlibCodec()  { }

        public byte[] Compress(byte[] data)
        {
            return this.CompressRange(data, 0, data.Length);
        }

        /// <summary>
        /// Each call flushes and returns only the bytes produced since the last call, because the
        /// output stream is emptied after it is read.
        /// </summary>
        public byte[] CompressRange(byte[] data, int offset, int count)
        {
            // SetLevel affects only the first compression call; after that the writer already
            // exists.
            try
            {
                if (this.outputStream == null)
                {
                    this.outputStream = new MemoryStream();
                    this.writer = new ZlibWriter(App.CertificateStorage.StreamAdapter.FromStream(this.outputStream));
                    this.writer.SetLevel(this.level);
                }
                this.writer.Write(data, offset, count);
                this.writer.FlushOutput();
                byte[] result = this.outputStream.ToArray();
                this.outputStream.SetLength(0L);
                return result;
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
        }

        /// <summary>
        /// Closes the writer and returns whatever remains; it must follow at least one compress
        /// call, or the writer is null.
        /// </summary>
        public byte[] Finish()
        {
            try
            {
                this.writer.Close();
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
            return this.outputStream.ToArray();
        }

        /// <summary>
        /// Inflates until the inflater produces nothing more; partial input lets a stream be fed
        /// across several calls.
        /// </summary>
        public byte[] Decompress(byte[] data, int offset, int count)
        {
            this.SetInput(data, offset, count);
            byte[] chunk = new byte[2000];
            ByteBuffer2 buffer = new ByteBuffer2();
            int read;
            while ((read = this.ReadOutput(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AppendRange(chunk, 0, read);
            }
            return buffer.ToArray();
        }

        public void SetInput(byte[] data, int offset, int count)
        {
            try
            {
                if (this.inputBuffer == null)
                {
                    this.inputBuffer = new ByteBufferStream(StringHelper.CopyRange(data, offset, count));
                    this.inflater = new ZlibInflateStream(this.inputBuffer);
                    this.inflater.SetNoWrap(true);
                    this.inflater.SetPartialInput(true);
                }
                else
                {
                    this.inputBuffer.Write(data, offset, count);
                }
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
        }

        public int ReadOutput(byte[] buffer, int offset, int count)
        {
            try
            {
                return this.inflater.Read(buffer, offset, count);
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
        }

        public void Flush()
        {
            try
            {
                if (this.writer != null)
                {
                    this.writer.Close();
                }
                if (this.inflater != null)
                {
                    this.inflater.Close();
                }
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
        }

        public void SetLevel(int level)
        {
            this.level = level;
        }
    }
}
