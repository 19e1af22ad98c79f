namespace PdfSigning2
{
    using System;
    using App.CertificateStorage;

    /// <summary>
    /// Reads deflate data from Input and returns it inflated. A subclass reads its framing
    /// (header, trailer) itself: the trailer check runs through VerifyChecksum once the deflate
    /// data has ended, unless SetNoWrap(true) was called.
    /// </summary>
    internal abstract class InflaterInputStream : StreamAdapter
    {
        /// <summary>The compressed source.</summary>
        protected internal StreamAdapter Input;

        protected internal Inflater Inflater;

        /// <summary>Bytes taken from Input so far, framing included.</summary>
        protected internal long TotalIn;

        private readonly byte[] inputBuffer;
        private bool noWrap;
        private bool partialInput;
        private bool endHandled;
        private bool closed;

        protected InflaterInputStream(StreamAdapter source, Inflater inflater, int bufferSize)
        {
            Input = source;
            Inflater = inflater;
            inputBuffer = new byte[bufferSize];
        }

        /// <summary>With true the data has no trailer, so nothing is checked at its end.</summary>
        public void SetNoWrap(bool value) { noWrap = value; }

        /// <summary>
        /// With true the input may arrive in parts: a read that finds no more input returns 0
        /// instead of failing, and a later read goes on.
        /// </summary>
        public void SetPartialInput(bool value) { partialInput = value; }

        /// <summary>Checks the trailer that follows the deflate data.</summary>
        protected internal abstract void VerifyChecksum();

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (closed) throw new System.IO.IOException("The stream is closed.");
            if (count == 0) return 0;
            while (true) {
                int n = Inflater.Inflate(buffer, offset, count);
                if (n > 0) return n;
                if (Inflater.IsFinished()) {
                    if (!endHandled) {
                        endHandled = true;
                        if (!noWrap) VerifyChecksum();
                    }
                    return -1;
                }
                if (!Inflater.NeedsInput()) throw new EngineException(199, "The inflater made no progress.");
                int read = Input.Read(inputBuffer, 0, inputBuffer.Length);
                if (read <= 0) {
                    if (partialInput) return 0;
                    throw new EngineException(102, "The compressed data ended unexpectedly.");
                }
                TotalIn += read;
                Inflater.SetInput(inputBuffer, 0, read);
            }
        }

        public override int ReadByte()
        {
            byte[] one = new byte[1];
            int n = Read(one, 0, 1);
            return n == 1 ? one[0] : -1;
        }

        public override int Available() { return Inflater.IsFinished() ? 0 : 1; }

        /// <summary>The count bytes after the deflate data: those the inflater holds unused, then more from Input.</summary>
        protected internal byte[] ReadTrailerBytes(int count)
        {
            byte[] result = new byte[count];
            byte[] held = Inflater.TakeRemaining(count);
            Buffer.BlockCopy(held, 0, result, 0, held.Length);
            for (int i = held.Length; i < count; i++) {
                int b = Input.ReadByte();
                if (b < 0) throw new EngineException(127, "The trailer is truncated or missing.");
                TotalIn++;
                result[i] = (byte)b;
            }
            return result;
        }

        public override void Close()
        {
            if (closed) return;
            closed = true;
            Input.Close();
        }
    }
}
