namespace PdfSigning2
{
    /// <summary>
    /// Shared state for bit-level codecs: the input window, the output bit buffer, and the state (0
    /// start, 1 header, 2 finished, 3 done).
    /// </summary>
    internal abstract class CodecBase
    {
        internal static short NoValue = -1;

        internal const int StateStart = 0;

        internal const int StateHeader = 1;

        internal const int StateFinished = 2;

        internal const int StateDone = 3;

        internal const int MaxStoredBlock = 0xffff;

        internal const int EndOfBlockSymbol = 257;

        public const int Threshold = 1000;
        
        internal byte[] window;

        internal int flags;

        internal int level;

        internal byte[] InputBuffer;

        internal int InputOffset;

        internal int InputEnd;

        internal long TotalBytes;

        internal BitBuffer Bits;

        internal int State;

        public abstract int Process(byte[] buffer, int offset, int count);

        /// <summary>
        /// Clears the state and pending output; InputBuffer and the offsets are kept.
        /// </summary>
        public virtual void Reset()
        {
            this.State = 0;
            this.TotalBytes = 0L;
            this.Bits.Clear();
            this.flags = 1;
            this.level = 1;
        }

        public long GetTotalBytes()
        {
            return this.TotalBytes;
        }

        public bool IsInputExhausted()
        {
            return ((this.InputOffset == this.InputEnd) && this.Bits.IsEmpty());
        }

        public bool IsFinalized()
        {
            return ((this.State == 2) && this.Bits.IsEmpty());
        }

        public bool IsStart()
        {
            return ((this.State == 0) && this.Bits.IsEmpty());
        }

        /// <summary>
        /// Moves finished output bytes to the caller; TotalBytes counts only bytes delivered this
        /// way.
        /// </summary>
        public int DrainOutput(byte[] buffer, int offset, int count)
        {
            int read = this.Bits.ReadBytes(buffer, offset, count);
            this.TotalBytes += read;
            return read;
        }

        /// <summary>
        /// Pads the pending bits with an empty stored block (3 header bits, alignment, then LEN 0
        /// and NLEN 0xffff) so the output ends on a byte boundary and can be decoded.
        /// </summary>
        public int FlushBits(byte[] buffer, int offset, int count)
        {
            if (this.Bits.BitCount > 0)
            {
                this.Bits.WriteBits(0, 3);
                this.Bits.FlushBits();
                this.Bits.WriteBits(0, 16);
                this.Bits.WriteBits(0xffff, 16);
            }
            return this.Bits.ReadBytes(buffer, offset, count);
        }

        public void SetInput(byte[] buffer)
        {
            this.SetInputRange(buffer, 0, buffer.Length);
        }

        public void SetInputRange(byte[] buffer, int offset, int count)
        {
            this.InputBuffer = buffer;
            this.InputOffset = offset;
            this.InputEnd = offset + count;
        }

        public void MarkHeader()
        {
            this.State = 1;
        }

        public void MarkDone()
        {
            this.State = 3;
        }

        /// <summary>
        /// Returns -1 when the input is used up; otherwise the next input byte as 0 to 255.
        /// </summary>
        internal int ReadInputByte()
        {
            if (this.InputOffset < this.InputEnd)
            {
                return (this.InputBuffer[this.InputOffset++] & 0xff);
            }
            return -1;
        }

        protected CodecBase()  { }
    }
}
