/*
 * Encrypting side of the transform family, mirroring the decrypting one. Mode routines pass blocks
 * through the subclass's EncryptBlock and save chaining state in initialVector, so successive
 * calls form one stream. TransformFinalBlock finishes the stream in one of three ways. Single-shot
 * transforms encrypt the span as it is, CTS encrypts the held-back tail with ciphertext stealing
 * so the output is as long as the input, and other modes pad the last block according to the
 * padding mode before encrypting. ISO10126 padding is refused unless weak algorithms are allowed.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal abstract class EncryptionTransform : CipherTransformBase
    {
        protected abstract void EncryptBlock();

        protected EncryptionTransform(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
            : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
        {
        }
        /// <summary>
        /// count must be a whole number of blocks; each block is encrypted on its own, with no
        /// chaining.
        /// </summary>
        protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                Array.Copy(input, inputOffset, this.workingBlock, 0, this.inputBlockSize);
                inputOffset += this.inputBlockSize;

                this.EncryptBlock();

                Array.Copy(this.workingBlock, 0, output, outputOffset, this.inputBlockSize);
                outputOffset += this.inputBlockSize;
                count -= this.inputBlockSize;
            }
        }
        protected 
        override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // workingBlock starts as the IV and then holds each ciphertext block, so XORing the
            // next plaintext into it chains the blocks.
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);

            while (count > 0)
            {
                for (int i = 0; i < this.inputBlockSize; i++)
                {
                    // Input is read into the register before any output is written, so input and
                    // output may be the same array, as CipherMac's buffer is.
                    this.workingBlock[i] ^= input[inputOffset++];
                }

                this.EncryptBlock();

                Array.Copy(this.workingBlock, 0, output, outputOffset, this.inputBlockSize);
                outputOffset += this.inputBlockSize;
                count -= this.inputBlockSize;
            }

            // The last ciphertext block becomes the chaining value for the next call.
            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// OFB keystream from repeatedly encrypting the register; it has the same structure as the
        /// decrypting routine, apart from the block function.
        /// </summary>
        protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            while (count > 0)
            {
                this.EncryptBlock();

                int segment = Math.Min(count, this.inputBlockSize);
                for (int i = 0; i < segment; i++)
                {
                    output[outputOffset++] = (byte)(this.workingBlock[i] ^ input[inputOffset++]);
                    count--;
                }
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// OFB with a feedback size of 8: one keystream byte per cipher call, with the cipher's own
        /// output byte shifted into the register.
        /// </summary>
        protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            byte[] previous = new byte[this.inputBlockSize];
            while (count > 0)
            {
                Array.Copy(this.workingBlock, 0, previous, 0, this.inputBlockSize);
                this.EncryptBlock();

                output[outputOffset++] = (byte)(this.workingBlock[0] ^ input[inputOffset++]);
                count--;

                this.workingBlock[this.inputBlockSize - 1] = this.workingBlock[0];
                Array.Copy(previous, 1, this.workingBlock, 0, this.inputBlockSize - 1);
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }

        /// <summary>
        /// CFB with a feedback size of 8: each new ciphertext byte is shifted into the end of the
        /// register, so each step depends on all earlier output.
        /// </summary>
        protected override void ProcessCfb8Feedback(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {

            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            byte[] previous = new byte[inputBlockSize];

            while (count > 0)
            {
                Array.Copy(this.workingBlock, 0, previous, 0, this.inputBlockSize);
                this.EncryptBlock();

                byte temp = (byte)(this.workingBlock[0] ^ input[inputOffset++]);

                this.workingBlock[this.inputBlockSize - 1] = temp;
                output[outputOffset++] = temp;
                count--;

                Array.Copy(previous, 1, this.workingBlock, 0, this.inputBlockSize - 1);
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// Full-block CFB: each ciphertext byte replaces its keystream byte, so the register holds
        /// the ciphertext block for the next EncryptBlock. A short last block leaves old keystream
        /// in the register's tail.
        /// </summary>
        protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            while (count > 0)
            {
                this.EncryptBlock();

                int segment = Math.Min(count, this.inputBlockSize);
                for (int i = 0; i < segment; i++)
                {
                    byte temp = (byte)(this.workingBlock[i] ^ input[inputOffset++]);
                    this.workingBlock[i] = temp;
                    output[outputOffset++] = temp;
                    count--;
                }
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// One EncryptBlock call covers the whole span; workingBlock is replaced when its length
        /// differs from count.
        /// </summary>
        protected override void ProcessSingleBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (this.workingBlock == null || this.workingBlock.Length != count)
            {
                this.workingBlock = new byte[count];
            }
            Array.Copy(input, inputOffset, this.workingBlock, 0, count);

            this.EncryptBlock();

            Array.Copy(this.workingBlock, 0, output, outputOffset, count);
        }

        /// <summary>
        /// Ciphertext stealing: the last full block and the partial block after it are
        /// CBC-encrypted, with the partial block zero-filled. They are written in swapped order,
        /// and the earlier block's ciphertext is cut to the partial length. With 16-byte blocks and
        /// 20 pending bytes, the output is 16 bytes of the last ciphertext block followed by the
        /// first 4 bytes of the earlier one, 20 in all.
        /// </summary>
        protected override byte[] ProcessCts(byte[] input, int inputOffset, int count)
        {
            byte[] leading = new byte[count + this.pendingLength];
            int lenProcessed = this.ProcessLeadingBlocks(input, inputOffset, count, leading, 0);

            // Stealing needs more than one block of data in the tail; a single block or less is
            // refused.
            if (this.pendingLength <= this.inputBlockSize)
            {
                throw new Exception("CTS require the plaintext to be longer than one block.");
            }

            byte[] penultimate = new byte[this.inputBlockSize];
            // ProcessCbc sets initialVector to this ciphertext, so the next call chains from it.
            this.ProcessCbc(this.pendingBuffer, 0, this.inputBlockSize, penultimate, 0);

            // Zero out remaining bytes.
            for (int i = this.pendingLength; i < this.pendingBuffer.Length; i++)
            {
                this.pendingBuffer[i] = 0;
            }

            byte[] last = new byte[this.inputBlockSize];
            this.ProcessCbc(this.pendingBuffer, this.inputBlockSize, this.inputBlockSize, last, 0);

            byte[] finalBytes = new byte[lenProcessed + this.pendingLength];
            Array.Copy(leading, 0, finalBytes, 0, lenProcessed);
            Array.Copy(last, 0, finalBytes, lenProcessed, last.Length);
            Array.Copy(penultimate, 0, finalBytes, lenProcessed + last.Length, pendingLength - inputBlockSize);

            return finalBytes;
        }

        /// <summary>
        /// Counter mode: initialVector is the counter, which is encrypted to give each keystream
        /// block, and partialOffset resumes inside a block on the next call. With 16-byte blocks,
        /// 20 bytes use one full block and advance the counter, then 4 bytes of the next block
        /// leave partialOffset at 4.
        /// </summary>
        protected override void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                if (this.partialOffset == 0)
                {
                    Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);

                    this.EncryptBlock();
                }

                int offset = this.partialOffset;
                int available = this.inputBlockSize - offset;
                if (available > count)
                {
                    available = count;
                    this.partialOffset += available;
                }
                else
                {
                    // The counter steps only when the current keystream block is fully used.
                    this.IncrementCounter(this.initialVector);
                    this.partialOffset = 0;
                }
            
                for (int end = offset + available; offset < end; offset++)
                {
                    output[outputOffset++] = (byte)(this.workingBlock[offset] ^ input[inputOffset++]);
                }

                count -= available;
            }
        }
        // for GCM support.
        public virtual void UpdateAad(byte[] additionalData, byte[] segment, int length)
        { 
        }
        public override byte[] TransformFinalBlock(byte[] buff, int offset, int count)
        {
            if (offset + count > buff.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }

            // Single-shot transforms take any length and add no padding.
            if (this.singleShot)
            {
                byte[] lut = new byte[count];
                this.ProcessSingleBlock(buff, offset, count, lut, 0);
                return lut;
            }

            if (this.mode == CipherMode.CTS)
            {
                return this.ProcessCts(buff, offset, count);
            }

            // The number of bytes in the last partial block, for example 4 when count is 20 with
            // 16-byte blocks.
            int pad = count % this.inputBlockSize;
            if (this.mode != CipherMode.OFB)
            {
                // Without padding, a partial block is allowed only in CFB and counter mode; OFB
                // never reaches this check.
                if (pad > 0 && this.padding == PaddingMode.None &&
                        this.mode != CipherMode.CFB && this.mode != CtrMode)
                {
                    throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
                }
                if (this.padding != PaddingMode.None)
                {
                    // padLength is never zero, because a whole-block length still gets a full block of
                    // padding. With 16-byte blocks, 32 bytes become 48.
                    int padLength = this.inputBlockSize - pad;
                    if (padLength > 0)
                    {
                        // For example, 20 bytes with 16-byte blocks get 12 pad bytes, making 32.
                        byte[] temp = new byte[count + padLength];
                        Array.Copy(buff, offset, temp, 0, count);
                        byte padValue = 0;
                        switch (this.padding)
                        {
                            case PaddingMode.PKCS7:
                            case PaddingMode.ANSIX923:
                            case PaddingMode.ISO10126:
                                // PKCS7 fills every pad byte with the count, such as 12 bytes of
                                // 0x0C. ANSIX923 and ISO10126 keep the count only in the final
                                // byte.
                                padValue = (byte)padLength;
                                break;
                            case PaddingMode.Zeros:
                                padValue = 0;
                                break;
                        }

                        byte[] rndPadding = null;
                        if (this.padding == PaddingMode.ISO10126)
                        {
                            // ISO10126 requires SecurityProviderBase.AllowWeakAlgorithms to be
                            // set; otherwise PdfException 702 is thrown before any output is
                            // produced.
                            if (!SecurityProviderBase.AllowWeakAlgorithms)
                            {
                                throw new PdfException(702, "ISO10126 is deprecated.");
                            }
                            rndPadding = CryptoHelper2.GenerateRandomBytes(this.inputBlockSize);
                        }
                        for (int i = count; i < count + padLength; i++)
                        {
                            byte v = padValue;
                            // Every byte except the last follows the mode's filler: zeros for
                            // ANSIX923 and Zeros, random bytes for ISO10126, and the count for
                            // PKCS7.
                            if (i < ((count + padLength) - 1))
                            {
                                if (this.padding == PaddingMode.ANSIX923)
                                    v = 0;
                                if (this.padding == PaddingMode.ISO10126)
                                    v = rndPadding[(i % this.inputBlockSize)];
                            }
                            temp[i] = v;
                        }
                        // Later steps read the padded copy, so offset restarts at 0.
                        buff = temp;
                        offset = 0;
                        count += padLength;
                    }
                }
            }

            byte[] output = new byte[count];
            // The return value of ProcessByMode is ignored, because padding has already made block
            // modes whole.
            this.ProcessByMode(buff, offset, count, output, 0);
            return output;
        }
    }
}
