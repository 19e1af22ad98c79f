/*
 * Adapts AesCipherTransform to ICryptoTransform, with the direction fixed at construction. Block
 * calls are forwarded with the final flag false, and the last call with it true. The final call
 * also handles CFB without padding: a trailing partial block is zero-filled to a full block,
 * transformed, and cut back to the input length.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class CngTransform : ICryptoTransform, IDisposable
    {
        private AesCipherTransform cipher = new AesCipherTransform();

        private bool encrypting;

        /// <summary>
        /// Both block sizes are fixed at 128, whatever the cipher's settings.
        /// </summary>
        public int InputBlockSize
        {
            get
            {
                return 128;
            }
        }

        public int OutputBlockSize
        {
            get
            {
                return 128;
            }
        }

        public bool CanTransformMultipleBlocks
        {
            get
            {
                return true;
            }
        }

        public bool CanReuseTransform
        {
            get
            {
                return false;
            }
        }

        public CngTransform(byte[] key, byte[] iv, bool encrypting, CipherMode mode, PaddingMode padding, int feedbackSize)
        {
            this.encrypting = encrypting;
            cipher.Initialize(key, iv, encrypting, mode, padding, feedbackSize);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (encrypting)
            {
                // Returns the byte count the cipher writes, and outputBuffer must have room for
                // it.
                return cipher.Encrypt(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            }
            return cipher.Decrypt(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            int length = 0;
            if (cipher.GetCipherMode() == CipherMode.CFB && cipher.GetPaddingMode() == PaddingMode.None)
            {
                int blockSize = cipher.GetBlockSize();
                // For example, with a block size of 16 and 20 input bytes, a 32-byte zero-filled
                // buffer is transformed and only the first 20 output bytes are returned.
                if (inputCount % blockSize != 0)
                {
                    byte[] array = new byte[(inputCount / blockSize + 1) * blockSize];
                    Array.Copy(inputBuffer, inputOffset, array, 0, inputCount);
                    byte[] array2 = new byte[array.Length];
                    if (encrypting)
                    {
                        length = cipher.Encrypt(array, 0, array.Length, array2, 0, true);
                    }
                    else
                    {
                        length = cipher.Decrypt(array, 0, array.Length, array2, 0, true);
                    }
                    byte[] array3 = new byte[inputCount];
                    Array.Copy(array2, 0, array3, 0, inputCount);
                    return array3;
                }
            }
            byte[] array4;
            if (encrypting)
            {
                // Encryption leaves 16 bytes beyond the input for padding, while decryption output
                // is sized to the input. Either way, the result is trimmed to the length the
                // cipher reports.
                array4 = new byte[inputCount + 16];
                length = cipher.Encrypt(inputBuffer, inputOffset, inputCount, array4, 0, true);
            }
            else
            {
                array4 = new byte[inputCount];
                length = cipher.Decrypt(inputBuffer, inputOffset, inputCount, array4, 0, true);
            }
            byte[] array5 = new byte[length];
            Array.Copy(array4, 0, array5, 0, length);
            return array5;
        }

        /// <summary>
        /// Forwards to the cipher's message block length, which CngSymmetricCipher sets from the
        /// AESXTSDataUnitLength option.
        /// </summary>
        public void SetDataUnitLength(int length)
        {
            cipher.SetMessageBlockLength(length);
        }

        /// <summary>
        /// Forwards the starting data unit number, which CngSymmetricCipher sets from the
        /// AESXTSInitialTweak option.
        /// </summary>
        public void SetTweak(long tweak)
        {
            cipher.SetDataUnitNumber(tweak);
        }

        public void Dispose()
        {
            cipher.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
