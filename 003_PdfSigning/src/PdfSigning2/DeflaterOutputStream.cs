namespace PdfSigning2
{
    using App.CertificateStorage;

    /// <summary>
    /// Deflates what is written and passes it on to Output. A subclass adds its framing through
    /// WriteHeader (before the first deflated byte) and WriteTrailer (after the last), unless
    /// SetNoWrap(true) asks for bare deflate data.
    /// </summary>
    internal abstract class DeflaterOutputStream : StreamAdapter
    {
        /// <summary>Where the deflated bytes and the framing go.</summary>
        protected internal IStreamState Output;

        private readonly StreamAdapter target;
        private readonly DeflateCompressor compressor = new DeflateCompressor();
        private readonly byte[] chunk = new byte[4096];
        private bool noWrap;
        private bool leaveOpen;
        private bool started;
        private bool closed;

        protected DeflaterOutputStream(StreamAdapter target)
        {
            this.target = target;
            Output = new BookmarkingWriter(target, null);
        }

        /// <summary>With true, Close finishes the deflate data but leaves the target open.</summary>
        protected internal void Initialize(bool leaveOpen) { this.leaveOpen = leaveOpen; }

        public void SetNoWrap(bool value) { noWrap = value; }

        public void SetLevel(int level) { compressor.SetLevel(level); }

        protected internal abstract void WriteHeader();

        protected internal abstract void WriteTrailer();

        private void Start()
        {
            if (closed) throw new System.IO.IOException("The stream is closed.");
            if (started) return;
            started = true;
            if (!noWrap) WriteHeader();
        }

        public override void Write(byte[] data, int offset, int count)
        {
            Start();
            while (count > 0) {
                int part = count < 1000 ? count : 1000;
                compressor.SetInputRange(data, offset, part);
                while (!compressor.IsInputExhausted()) {
                    if (Drain() <= 0 && !compressor.IsInputExhausted()) throw new System.IO.IOException("Failed to deflate input.");
                }
                offset += part;
                count -= part;
            }
        }

        public override void WriteByte(int value) { Write(new byte[] { (byte)value }, 0, 1); }

        private int Drain()
        {
            int produced = compressor.Process(chunk, 0, chunk.Length);
            if (produced > 0) Output.WriteStateBytes(chunk, 0, produced);
            return produced;
        }

        /// <summary>Pushes out everything written so far, ending on a byte boundary (a sync flush).</summary>
        public void FlushOutput()
        {
            Start();
            SyncFlush();
            Output.CommitState();
            target.Flush();
        }

        private void SyncFlush()
        {
            compressor.MarkDone();
            while (!compressor.IsStart()) {
                if (Drain() <= 0 && !compressor.IsStart()) throw new EngineException(199, "Unable to deflate all input.");
            }
            int remaining = compressor.FlushBits(chunk, 0, chunk.Length);
            if (remaining > 0) Output.WriteStateBytes(chunk, 0, remaining);
        }

        public override void Flush() { FlushOutput(); }

        /// <summary>Ends the deflate data with its final block and the trailer, then closes the target unless asked not to.</summary>
        public override void Close()
        {
            if (closed) return;
            Start();
            SyncFlush();
            compressor.MarkHeader();
            while (!compressor.IsFinalized()) Drain();
            if (!noWrap) WriteTrailer();
            Output.CommitState();
            closed = true;
            if (leaveOpen) target.Flush();
            else target.Close();
        }
    }
}
