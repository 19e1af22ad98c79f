/*
 * Computes a MAC by feeding data through a CBC encryptor from the given symmetric algorithm and
 * returning the output of its final block. Input bytes collect in a one-block buffer, and full
 * blocks go through TransformBlock as more data arrives. The last block received, even when full,
 * stays in the buffer, so HashFinal can push it through TransformFinalBlock with the configured
 * padding. HashFinal then resets the buffer through Initialize, so the instance can hash again.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    #region CBC-MAC
    // Computes a MAC with the supplied symmetric cipher run in CBC mode.
    internal class CipherMac : HashAlgorithm
    {
        private ExtendedSymmetricAlgorithm cipher;
        private ICryptoTransform transform;
        private byte[] key;
        private byte[] iv;
        private byte[] buffer;
        private int bufferCount;

        private CipherMac() { }

        /// <summary>
        /// The defaults are a 16-byte IV of zeros, zero padding, and a hash size of half the
        /// cipher's block size in bits, for example 64 for a 128-bit block.
        /// </summary>
        public CipherMac(ExtendedSymmetricAlgorithm cipher, byte[] key)
            : this(cipher, key, new byte[16], cipher.GetBlockSize() / 2, PaddingMode.Zeros)
        {
        }

        public CipherMac(ExtendedSymmetricAlgorithm cipher, byte[] key, byte[] iv, int hashSize, PaddingMode padding)
        {
            this.HashSizeValue = hashSize;
            this.cipher = cipher;
            // Forcing CBC here also changes the caller's algorithm object, because the same
            // instance is stored.
            this.cipher.Mode = CipherMode.CBC;
            this.cipher.Padding = padding;
            this.key = key;
            this.iv = iv;
            // The buffer holds one cipher block in bytes, since GetBlockSize is in bits.
            this.buffer = new byte[cipher.GetBlockSize() / 8];
            this.Initialize();
        }
        public override void Initialize()
        {
            this.bufferCount = 0;

            for (int i = 0; i < this.buffer.Length; i++)
            {
                this.buffer[i] = 0;
            }

            // A reusable transform is kept across resets; otherwise a fresh encryptor is created
            // from the stored key and IV.
            if (this.transform == null || !this.transform.CanReuseTransform)
            {
                this.transform = this.cipher.CreateEncryptor(this.key, this.iv);
            }
        }

        public void HashByte(byte value)
        {
            // The check for a full buffer comes before the byte is stored, so the newest byte is
            // never flushed and the final block is left for HashFinal.
            if (this.bufferCount == this.buffer.Length)  // buffer is full so transform
            {
                try
                {
                    this.transform.TransformBlock(this.buffer, 0, this.buffer.Length, this.buffer, 0);
                }
                catch (Exception e)
                {
                    throw new CryptographicException(e.ToString());
                }
                this.bufferCount = 0;
            }
            this.buffer[this.bufferCount++] = value;
        }
        protected override void HashCore(byte[] data, int offset, int count)
        {
            int blockSize = this.buffer.Length;
            int free = blockSize - this.bufferCount;
            // The test is > rather than >=, so data that exactly fills the buffer is only stored
            // and waits for the next call or for HashFinal.
            if (count > free)
            {
                Array.Copy(data, offset, this.buffer, this.bufferCount, free);
                try
                {
                    this.transform.TransformBlock(this.buffer, 0, blockSize, this.buffer, 0);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.ToString());
                }
                this.bufferCount = 0;
                count -= free;
                offset += free;
                // Example with a 16-byte block, 10 bytes buffered and 40 incoming: 6 bytes fill
                // the buffer, two whole blocks go straight from data, and the last 2 bytes are
                // buffered. The strict test keeps the final block out of this loop.
                while (count > blockSize)
                {
                    try
                    {
                        // The output goes to the buffer only as scratch space. Later reads of the
                        // buffer cover just the bytes copied in after the loop.
                        this.transform.TransformBlock(data, offset, blockSize, this.buffer, 0);
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographicException(ex.ToString());
                    }
                    count -= blockSize;
                    offset += blockSize;
                }
            }

            // copy remaining to buffer
            Array.Copy(data, offset, this.buffer, this.bufferCount, count);
            this.bufferCount += count;
        }
        protected override byte[] HashFinal()
        {
            byte[] result;
            try
            {
                // Only the buffered bytes are passed, so padding to a block boundary is left to
                // the transform.
                result = this.transform.TransformFinalBlock(this.buffer, 0, this.bufferCount);
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.ToString());
            }

            // When the buffer held a full block, the result is cut to one block's length, dropping
            // any output beyond the first block.
            if (this.bufferCount == this.cipher.GetBlockSize() / 8)
            {
                byte[] truncated = new byte[cipher.GetBlockSize() / 8];
                Array.Copy(result, 0, truncated, 0, truncated.Length);
                result = truncated;
            }

            // Resetting here lets the same object compute another MAC.
            this.Initialize();
            return result;
        }
    }
    #endregion
}
