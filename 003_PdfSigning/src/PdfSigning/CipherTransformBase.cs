/*
 * Base ICryptoTransform shared by the encrypting and decrypting transforms. It keeps the block
 * sizes, chaining vector, working block and mode state, checks bounds, and dispatches each call to
 * a mode routine that a subclass implements. Single-shot transforms skip mode handling and pass
 * the whole span to ProcessSingleBlock. For ciphertext stealing, pendingBuffer carries trailing
 * bytes between calls until TransformFinalBlock finishes them, and partialOffset lets counter mode
 * resume inside a keystream block on the next call. Chaining modes write their last feedback value
 * back to initialVector, so consecutive calls continue one stream.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal abstract class CipherTransformBase : ICryptoTransform, IDisposable
    {
        // Counter mode.
        protected const CipherMode CtrMode = (CipherMode)6;

        protected bool canReuseTransform;
        protected bool canTransformMultipleBlocks;
        protected int inputBlockSize;
        protected int outputBlockSize;
        protected int feedbackSize;
        /// <summary>
        /// Holds the data given to the subclass's block function. Single-shot processing may
        /// replace it with an array of a different length.
        /// </summary>
        protected byte[] workingBlock;
        /// <summary>
        /// After each chaining-mode call, this holds the feedback value for the next call.
        /// </summary>
        protected byte[] initialVector;
        /// <summary>
        /// When set, TransformBlock and both subclasses' TransformFinalBlock hand the whole input
        /// to ProcessSingleBlock and ignore mode and padding.
        /// </summary>
        protected bool singleShot;

        protected CipherMode mode = CipherMode.ECB;
        protected PaddingMode padding = PaddingMode.None;
        #region ciphertext stealing

        // Used to implement ciphertext stealing.
        protected byte[] pendingBuffer;
        // Used to implement ciphertext stealing.
        protected int pendingLength;

        private bool disposed;
        #endregion

        #region ctr

        /// <summary>
        /// Counts how many bytes of the current counter-mode keystream block are already used; zero
        /// means a new block must be generated.
        /// </summary>
        protected int partialOffset;
        #endregion
        protected CipherTransformBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
        {
            this.inputBlockSize = inputBlockSize;
            this.outputBlockSize = outputBlockSize;
            this.feedbackSize = feedbackSize;
            this.mode = mode;
            this.padding = padding;

            // The IV is cloned so chaining never alters the caller's array. A null IV stays null,
            // so only modes that never read initialVector can run without one.
            this.initialVector = iv != null ? (byte[])iv.Clone() : null;
            this.workingBlock = new byte[this.inputBlockSize];
            // Two blocks is enough room for the tail that ciphertext stealing holds back.
            this.pendingBuffer = new byte[this.inputBlockSize * 2];
            this.pendingLength = 0;
            this.partialOffset = 0;
        }
        public abstract byte[] TransformFinalBlock(byte[] buff, int offset, int count);

        public virtual bool IsReusable()
        {
            return canReuseTransform;
        }
        public virtual bool SupportsMultipleBlocks()
        {
            return canTransformMultipleBlocks;
        }

        public virtual int GetInputBlockSize()
        {
            return this.inputBlockSize;
        }

        public virtual int GetOutputBlockSize()
        {
            return this.outputBlockSize;
        }
        public virtual bool CanReuseTransform
        {
            get
            {
                return this.IsReusable();
            }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get
            {
                return this.SupportsMultipleBlocks();
            }
        }

        public virtual int InputBlockSize
        {
            get
            {
                return this.GetInputBlockSize();
            }
        }

        public virtual int OutputBlockSize
        {
            get
            {
                return this.GetOutputBlockSize();
            }
        }

        /// <summary>
        /// Only records that disposal happened; a second call returns at once.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (disposed)
                return;

            this.disposed = true;
        }

        ~CipherTransformBase()
        {
            this.Dispose2(false);
        }

        public void Dispose()
        {
            this.Dispose2(true);
        }

        public virtual int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if ((inputOffset + count) > input.Length)
                throw new Exception("Input offset and length combination goes beyond bounds of array.");
            if (outputOffset + count > output.Length)
                throw new Exception("Output offset and length combination goes beyond bounds of array.");
            // A single-shot transform reports the whole count as processed, whatever its mode.
            if (this.singleShot)
            {
                this.ProcessSingleBlock(input, inputOffset, count, output, outputOffset);
                return count;
            }
            // Block modes are trimmed to whole blocks, so 40 bytes with 16-byte blocks becomes 32,
            // and the return value reports only the bytes handled. OFB, CFB and unpadded counter
            // mode keep any length.
            if ((this.mode != CipherMode.CFB) && (this.mode != CipherMode.OFB))
            {
                if ((this.mode != CtrMode) || (this.padding != PaddingMode.None))
                    // Make sure we're multiple of blocksize.
                    count = (count / this.inputBlockSize) * this.inputBlockSize;
            }
            return this.ProcessByMode(input, inputOffset, count, output, outputOffset);
        }
        /// <summary>
        /// Returns count for most modes, but CTS returns only the bytes it released, which can be
        /// fewer. A feedback size of 8 selects the one-byte shift variants for OFB and CFB.
        /// </summary>
        public int ProcessByMode(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (this.mode == CipherMode.ECB)
                this.ProcessEcb(input, inputOffset, count, output, outputOffset);
            else if (this.mode == CipherMode.CBC)
                this.ProcessCbc(input, inputOffset, count, output, outputOffset);
            else if (this.mode == CipherMode.OFB)
            {
                if (this.feedbackSize == 8)
                    this.ProcessCfb8(input, inputOffset, count, output, outputOffset);
                else
                    this.ProcessOfb(input, inputOffset, count, output, outputOffset);
            }
            else if (this.mode == CipherMode.CFB)
            {
                if (this.feedbackSize == 8)
                    this.ProcessCfb8Feedback(input, inputOffset, count, output, outputOffset);
                else
                    this.ProcessCfb(input, inputOffset, count, output, outputOffset);
            }
            else if (this.mode == CipherMode.CTS)
                return this.ProcessLeadingBlocks(input, inputOffset, count, output, outputOffset);
            else if (this.mode == CtrMode)
                this.ProcessCtr(input, inputOffset, count, output, outputOffset);
            return count;
        }
        /// <summary>
        /// Holds back more than one and at most two blocks whenever over two blocks have arrived,
        /// and CBC-processes everything before them. Example with 16-byte blocks: 50 new bytes with
        /// nothing pending release 32 bytes and keep 18.
        /// </summary>
        protected int ProcessLeadingBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            int processed = 0;

            while ((this.pendingLength + count - processed) > (2 * this.inputBlockSize))
                processed += this.inputBlockSize;

            if (processed > 0)
            {
                // Assume we are always multiple of inputBlockSize.
                byte[] combined = new byte[this.pendingLength + count];
                Array.Copy(this.pendingBuffer, 0, combined, 0, this.pendingLength);
                Array.Copy(input, inputOffset, combined, this.pendingLength, count);
                this.ProcessCbc(combined, 0, processed, output, outputOffset);

                // The unprocessed tail moves to the front of pendingBuffer, ready for the next
                // call or for ProcessCts.
                this.pendingLength = combined.Length - processed;
                Array.Copy(combined, processed, this.pendingBuffer, 0, this.pendingLength);
            }
            else
            {
                // When nothing is released, the input is appended to the pending tail, which stays
                // within two blocks.
                Array.Copy(input, inputOffset, this.pendingBuffer, this.pendingLength, count);
                this.pendingLength += count;
            }

            return processed;
        }
        /// <summary>
        /// Adds one to the counter as a big-endian number, carrying leftwards: ...00 FF becomes
        /// ...01 00, and all FF wraps to all zero.
        /// </summary>
        protected void IncrementCounter(byte[] counter)
        {
            for (int i = counter.Length - 1; i >= 0; i--)
            {
                counter[i] = (byte)((counter[i] + 1) & 0xff);
                if (counter[i] != 0)
                    break;
            }
        }

        protected abstract void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
        #region cfb

        protected abstract void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void ProcessCfb8Feedback(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
        #endregion
        #region gcm

        /// <summary>
        /// Used when singleShot is set; the subclass passes the whole span to its block function in
        /// one call.
        /// </summary>
        protected abstract void ProcessSingleBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
        #endregion
        #region cts

        /// <summary>
        /// Finishes ciphertext stealing on the last input together with the bytes held in
        /// pendingBuffer.
        /// </summary>
        protected abstract byte[] ProcessCts(byte[] input, int inputOffset, int count);
        #endregion
        #region ctr

        protected abstract void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
        #endregion
    }
}
