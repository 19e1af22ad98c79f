/*
 * Decrypting side of the transform family. Each mode routine moves data through workingBlock and
 * calls the subclass's DecryptBlock, while chaining state stays in initialVector between calls.
 * TransformFinalBlock finishes a stream in one of three ways. Single-shot transforms decrypt the
 * span as it is, CTS undoes ciphertext stealing on the held-back tail, and other modes check block
 * alignment, decrypt, then strip padding according to the padding mode. The stream modes use
 * DecryptBlock output as a keystream that is XORed with the input.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal abstract class DecryptionTransform : CipherTransformBase
    {
        protected abstract void DecryptBlock();

        protected DecryptionTransform(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
            : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
        {
        }
        /// <summary>
        /// count must be a whole number of blocks, which TransformBlock and TransformFinalBlock
        /// arrange.
        /// </summary>
        protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                Array.Copy(input, inputOffset, this.workingBlock, 0, this.inputBlockSize);
                inputOffset += this.inputBlockSize;

                this.DecryptBlock();

                Array.Copy(this.workingBlock, 0, output, outputOffset, this.inputBlockSize);
                outputOffset += this.inputBlockSize;
                count -= this.inputBlockSize;
            }
        }
        /// <summary>
        /// Each decrypted block is XORed with the previous ciphertext block held in initialVector,
        /// starting from the IV.
        /// </summary>
        protected override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                Array.Copy(input, inputOffset, this.workingBlock, 0, this.inputBlockSize);

                this.DecryptBlock();

                for (int i = 0; i < this.inputBlockSize; i++)
                {
                    this.workingBlock[i] ^= this.initialVector[i];
                    // The XOR reads the old value before this line stores the current ciphertext
                    // byte. Input bytes are also read before the block is written out, so input
                    // and output may share an array.
                    this.initialVector[i] = input[inputOffset++];
                }

                Array.Copy(this.workingBlock, 0, output, outputOffset, this.inputBlockSize);
                outputOffset += this.inputBlockSize;
                count -= this.inputBlockSize;
            }
        }
        /// <summary>
        /// OFB keystream: the register starts from initialVector and is run through DecryptBlock
        /// for each block, independent of the data. A short last block uses only the leading
        /// keystream bytes.
        /// </summary>
        protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);

            while (count > 0)
            {
                this.DecryptBlock();

                int segment = Math.Min(count, this.inputBlockSize);
                for (int i = 0; i < segment; i++)
                {
                    output[outputOffset++] = (byte)(this.workingBlock[i] ^ input[inputOffset++]);
                    count--;
                }
            }

            // Saving the register lets the next call continue the keystream.
            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// Reached for OFB with a feedback size of 8; each step uses only the first output byte as
        /// keystream.
        /// </summary>
        protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            byte[] previous = new byte[this.inputBlockSize];
            while (count > 0)
            {
                Array.Copy(this.workingBlock, 0, previous, 0, this.inputBlockSize);
                this.DecryptBlock();

                output[outputOffset++] = (byte)(this.workingBlock[0] ^ input[inputOffset++]);
                count--;

                // The register shifts left one byte and takes the cipher's own output byte at the
                // end, so the feedback never depends on the data.
                this.workingBlock[this.inputBlockSize - 1] = this.workingBlock[0];
                Array.Copy(previous, 1, this.workingBlock, 0, this.inputBlockSize - 1);
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }

        /// <summary>
        /// CFB with a feedback size of 8: the received ciphertext byte, not the cipher output, is
        /// shifted into the register, so each step depends on the earlier ciphertext.
        /// </summary>
        protected override void ProcessCfb8Feedback(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {

            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            byte[] previous = new byte[inputBlockSize];

            while (count > 0)
            {
                Array.Copy(this.workingBlock, 0, previous, 0, this.inputBlockSize);
                this.DecryptBlock();

                byte temp = (byte)(this.workingBlock[0] ^ input[inputOffset]);

                this.workingBlock[this.inputBlockSize - 1] = input[inputOffset++];
                output[outputOffset++] = temp;
                count--;

                Array.Copy(previous, 1, this.workingBlock, 0, this.inputBlockSize - 1);
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// Full-block CFB: the register holds the previous ciphertext block, starting from
        /// initialVector.
        /// </summary>
        protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);
            while (count > 0)
            {
                this.DecryptBlock();

                int segment = Math.Min(count, this.inputBlockSize);

                for (int i = 0; i < segment; i++)
                {
                    // temp keeps the plaintext, because the next line replaces the keystream byte
                    // with the ciphertext byte for the next DecryptBlock.
                    byte temp = (byte)(this.workingBlock[i] ^ input[inputOffset]);
                    this.workingBlock[i] = input[inputOffset++];
                    output[outputOffset++] = temp;
                    count--;
                }
            }

            Array.Copy(this.workingBlock, 0, this.initialVector, 0, this.inputBlockSize);
        }
        /// <summary>
        /// Whatever the length, the span is decrypted in one DecryptBlock call. workingBlock is
        /// reallocated when its size differs from count, for example from 64 to 20 for a 20-byte
        /// call.
        /// </summary>
        protected override void ProcessSingleBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {

            if (this.workingBlock == null || this.workingBlock.Length != count)
            {
                this.workingBlock = new byte[count];
            }

            Array.Copy(input, inputOffset, this.workingBlock, 0, count);

            this.DecryptBlock();

            Array.Copy(this.workingBlock, 0, output, outputOffset, count);
        }
        /// <summary>
        /// Undoes ciphertext stealing, where the encrypted tail holds a full block followed by the
        /// shortened earlier block. The full block is decrypted first, using the zero-filled short
        /// block as its chaining value, which recovers the plaintext end and the bytes cut from the
        /// short block. Those bytes rebuild the short block, which is then decrypted with the real
        /// chaining value.
        /// </summary>
        protected override byte[] ProcessCts(byte[] input, int inputOffset, int count)
        {
            byte[] leading = new byte[count + this.pendingLength];
            int lenProcessed = this.ProcessLeadingBlocks(input, inputOffset, count, leading, 0);

            // At least one byte beyond a full block must be pending; otherwise there is nothing to
            // steal from.
            if (this.pendingLength <= this.inputBlockSize)
            {
                throw new Exception("CTS require the cipher text to be longer than one block.");
            }

            byte[] savedIv = new byte[this.inputBlockSize];
            // ProcessCbc below overwrites initialVector, so the chaining value left by the leading
            // blocks is kept for the second decryption.
            Array.Copy(this.initialVector, 0, savedIv, 0, this.inputBlockSize);

            Array.Copy(this.pendingBuffer, this.inputBlockSize, this.initialVector, 0, this.pendingLength - this.inputBlockSize);

            // Zero out remaining bytes.
            for (int i = this.pendingLength - this.inputBlockSize; i < this.inputBlockSize; i++)
            {
                this.initialVector[i] = 0;
            }

            byte[] firstPlain = new byte[this.inputBlockSize];
            this.ProcessCbc(this.pendingBuffer, 0, this.inputBlockSize, firstPlain, 0);

            Array.Copy(savedIv, 0, this.initialVector, 0, this.inputBlockSize);

            byte[] rebuilt = new byte[this.inputBlockSize];
            Array.Copy(this.pendingBuffer, this.inputBlockSize, rebuilt, 0, this.pendingLength - this.inputBlockSize);
            // Example with 16-byte blocks and 20 pending bytes: the 4-byte short block is extended
            // with the last 12 bytes of firstPlain.
            Array.Copy(firstPlain, this.pendingLength - this.inputBlockSize, rebuilt, this.pendingLength - this.inputBlockSize, 2 * this.inputBlockSize - this.pendingLength);

            byte[] secondPlain = new byte[this.inputBlockSize];
            this.ProcessCbc(rebuilt, 0, this.inputBlockSize, secondPlain, 0);

            byte[] finalBytes = new byte[lenProcessed + this.pendingLength];
            Array.Copy(leading, 0, finalBytes, 0, lenProcessed);
            Array.Copy(secondPlain, 0, finalBytes, lenProcessed, secondPlain.Length);
            // The earlier block comes first, then the final partial one, giving lenProcessed plus
            // pendingLength bytes, for example 20 for a 20-byte tail.
            Array.Copy(firstPlain, 0, finalBytes, lenProcessed + secondPlain.Length, pendingLength - inputBlockSize);

            return finalBytes;
        }

        /// <summary>
        /// Counter mode: each keystream block comes from running initialVector, the counter,
        /// through DecryptBlock, and partialOffset carries the position inside that block across
        /// calls.
        /// </summary>
        protected override void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                if (this.partialOffset == 0)
                {
                    Array.Copy(this.initialVector, 0, this.workingBlock, 0, this.inputBlockSize);

                    this.DecryptBlock();
                }

                int offset = this.partialOffset;
                int segment = this.inputBlockSize - offset;
                // Example with 16-byte blocks and 20 bytes starting at offset 0: a full block is
                // used and the counter advances, then 4 bytes leave partialOffset at 4, so the
                // next call reuses the same keystream block.
                if (segment > count)
                {
                    segment = count;
                    this.partialOffset += segment;
                }
                else
                {
                    // The counter advances only once a keystream block is used up, including when
                    // the request ends exactly on its boundary.
                    this.IncrementCounter(this.initialVector);
                    this.partialOffset = 0;
                }

                for (int end = offset + segment; offset < end; offset++)
                {
                    output[outputOffset++] = (byte)(this.workingBlock[offset] ^ input[inputOffset++]);
                }

                count -= segment;
            }
        }
        // for GCM support.
        public virtual void UpdateAad(byte[] additionalData, byte[] tag, byte[] segment, int length)
        {
        }

        public override byte[] TransformFinalBlock(byte[] buff, int offset, int count)
        {
            if (offset + count > buff.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }

            // Single-shot transforms skip both the alignment check and padding removal.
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

            // OFB, and CFB or counter mode without padding, may end on a partial block; every
            // other case must be block-aligned.
            bool checkLength = true;
            if (this.mode == CipherMode.OFB)
                checkLength = false;
            else if ((this.mode == CipherMode.CFB)
                && (this.padding == PaddingMode.None))
                checkLength = false;
            else if ((this.mode == CtrMode)
               && (this.padding == PaddingMode.None))
                checkLength = false;

            if (checkLength && count % this.inputBlockSize != 0)
            {
                throw new Exception("Length must be a multiple of InputBlockSize.");
            }
            byte[] result = new byte[count];
            this.ProcessByMode(buff, offset, count, result, 0);

            // OFB output is returned as it is; all other modes strip padding.
            if (this.mode != CipherMode.OFB)
            {
                int pad = 0;
                switch (this.padding)
                {
                    case PaddingMode.PKCS7:
                    case PaddingMode.ANSIX923:
                    case PaddingMode.ISO10126:
                        // For these padding modes, the pad count is the value of the last byte,
                        // from 0 to 255.
                        pad = result[result.Length - 1];
                        break;
                    case PaddingMode.Zeros:
                        // Zero padding strips every trailing zero byte, so plaintext that itself
                        // ends in zeros loses them too: ...41 00 00 gives pad 2.
                        while (result.Length > pad && result[result.Length - (1 + pad)] == 0)
                            pad++;
                        break;
                }
                // A pad count larger than the result is rejected as a likely wrong key.
                if (pad < 0 || pad > result.Length)
                {
                    throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
                }

                if (pad > 0)
                {
                    byte[] unpadded = new byte[result.Length - pad];
                    Array.Copy(result, 0, unpadded, 0, unpadded.Length);
                    result = unpadded;
                }
            }
            return result;
        }
    }
}
