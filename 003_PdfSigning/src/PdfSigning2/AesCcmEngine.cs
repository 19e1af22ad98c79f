/*
 * Implements AES-CCM authenticated encryption over a caller's buffer, changing it in place.
 * ProcessCcm checks the nonce and tag sizes and builds the first counter block from the nonce. It
 * then uses AES in the mode held in CounterMode, plus a separate AesEngine inside a CbcMacHash
 * under the same key. ComputeMac lays out the CCM header block, length-prefixed and padded
 * associated data, and the payload, and returns the CBC-MAC. On encryption the MAC is taken over
 * the plaintext before the buffer is overwritten. On decryption the tag is unmasked first, then
 * the MAC is recomputed over the recovered plaintext and compared.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
    internal class AesCcmEngine : CcmAlgorithm
    {
        private const CipherMode CounterMode = (CipherMode)6;

        internal static void ProcessCcm(CcmState key, byte[] buffer, int offset, int count, bool encrypt)
        {
            // The nonce must be 7 to 13 bytes so that the length-field size L = 15 - nonce length
            // stays between 2 and 8.
            if (key.Nonce == null || key.Nonce.Length < 7 || key.Nonce.Length > 13)
            {
                throw new CryptographicException("Invalid nonce.");
            }
            if (key.Tag == null || key.Tag.Length != key.TagSize)
            {
                throw new CryptographicException("Invalid parameter: tag.");
            }
            // num is L, the number of bytes that encode the payload length, e.g. an 11-byte nonce
            // gives L = 4.
            int num = 15 - key.Nonce.Length;
            // For L below 4, count must fit in L bytes, e.g. L = 2 caps it at 65535. For L of 4 or
            // more any int fits, and the guard also keeps the int shift below 32.
            if (num < 4 && count >= 1 << 8 * num)
                throw new CryptographicException("The data is too large.");
            // Counter block zero: flags byte L-1, then the nonce, with the counter bytes left at
            // zero; it becomes the IV of the counter transform.
            byte[] array = new byte[16];
            array[0] = (byte)((num - 1) & 7);
            Array.Copy(key.Nonce, 0, array, 1, key.Nonce.Length);
            AesEngine symmetricAlgorithm = new AesEngine();
            symmetricAlgorithm.SetKey(key.Key);
            symmetricAlgorithm.SetIV(array);
            symmetricAlgorithm.Mode = CounterMode;
            symmetricAlgorithm.Padding = PaddingMode.None;
            // A second AES instance under the same key, used only for the CBC-MAC.
            CbcMacHash encryptedBuffer = new CbcMacHash(new AesEngine(), key.Key);
            encryptedBuffer.Initialize();
            int num2 = offset;
            // num3 is the block size in bytes, 16 for AES.
            int num3 = symmetricAlgorithm.GetBlockSize() / 8;
            if (encrypt)
            {
                ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor();
                // The MAC is computed over the plaintext before the in-place encryption below
                // overwrites it.
                byte[] inputBuffer = ComputeMac(key, encryptedBuffer, buffer, offset, count);
                try
                {
                    // The first keystream block masks the MAC; only the first TagSize bytes of the
                    // result become the tag.
                    cryptoTransform.TransformBlock(inputBuffer, 0, inputBuffer.Length, inputBuffer, 0);
                }
                catch (Exception e)
                {
                    throw new CryptographicException(e.ToString());
                }
                Array.Copy(inputBuffer, 0, key.Tag, 0, key.TagSize);
                // Whole blocks are encrypted in place, leaving the last 1 to 16 bytes for the
                // final call. With offset 0 and count 40, blocks at 0 and 16 are done, num2 ends
                // at 32 and 8 bytes remain; with count 32 only one block is done here.
                while (num2 < offset + count - num3)
                {
                    try
                    {
                        cryptoTransform.TransformBlock(buffer, num2, inputBuffer.Length, buffer, num2);
                    }
                    catch (Exception e)
                    {
                        throw new CryptographicException(e.ToString());
                    }
                    num2 += num3;
                }
                // Nothing remains only when count is 0.
                if (count + offset - num2 <= 0)
                {
                    inputBuffer = new byte[0];
                }
                else
                {
                    // A short tail is zero-padded to a full block for TransformFinalBlock, and
                    // only the tail's length is copied back.
                    inputBuffer = new byte[num3];
                    Array.Copy(buffer, num2, inputBuffer, 0, count + offset - num2);
                }
                try
                {
                    inputBuffer = cryptoTransform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
                }
                catch (Exception e)
                {
                    throw new CryptographicException(e.ToString());
                }
                Array.Copy(inputBuffer, 0, buffer, num2, count + offset - num2);
            }
            else
            {
                ICryptoTransform cryptoTransform2 = symmetricAlgorithm.CreateDecryptor();
                byte[] array2 = new byte[num3];
                try
                {
                    // The received tag, zero-padded to a block, is run through the first keystream
                    // block to recover the MAC sent with the data.
                    Array.Copy(key.Tag, 0, array2, 0, key.TagSize);
                    cryptoTransform2.TransformBlock(array2, 0, array2.Length, array2, 0);
                    // num2 advances by the byte count TransformBlock reports; the remaining num4
                    // bytes are zero-padded and run through TransformFinalBlock.
                    num2 += cryptoTransform2.TransformBlock(buffer, offset, count, buffer, offset);
                    int num4 = count - num2 + offset;
                    byte[] array3 = new byte[num3];
                    Array.Copy(buffer, num2, array3, 0, num4);
                    Array.Copy(cryptoTransform2.TransformFinalBlock(array3, 0, num3), 0, buffer, num2, num4);
                }
                catch (Exception e)
                {
                    throw new CryptographicException(e.ToString());
                }
                // The MAC is recomputed over the decrypted plaintext now in buffer.
                byte[] array4 = ComputeMac(key, encryptedBuffer, buffer, offset, count);
                bool flag2 = true;
                // Every tag byte is checked; the loop does not stop at the first mismatch.
                for (int i = 0; i < key.TagSize; i++)
                {
                    if (array4[i] != array2[i])
                    {
                        flag2 = false;
                    }
                }
                if (!flag2)
                {
                    throw new CryptographicException("Failed to decrypt. Invalid Mac.");
                }
            }
        }

        /// <summary>
        /// Returns the full CBC-MAC hash; callers use only its first TagSize bytes.
        /// </summary>
        internal static byte[] ComputeMac(CcmState key, CbcMacHash encryptedBuffer, byte[] buffer, int offset, int count)
        {
            byte[] array = new byte[16];
            bool flag = key.AssociatedData != null && key.AssociatedData.Length != 0;
            if (flag)
            {
                // Flag bit 64 marks that associated data follows.
                array[0] |= 64;
            }
            // The tag size is encoded as (TagSize - 2) / 2 in bits 3 to 5, and L - 1 in bits 0 to
            // 2. With a 12-byte tag, an 11-byte nonce and associated data, the byte is 64 | 40 | 3
            // = 107.
            array[0] |= (byte)(((key.TagSize - 2) / 2 & 7) << 3);
            array[0] |= (byte)((15 - key.Nonce.Length - 1) & 7);
            Array.Copy(key.Nonce, 0, array, 1, key.Nonce.Length);
            int num = count;
            int num2 = 1;
            // count is written big-endian from the last byte backwards, e.g. 300 fills the last
            // two bytes with 0x01 0x2C; a count of 0 leaves them zero.
            while (num > 0)
            {
                array[array.Length - num2] = (byte)(num & 0xFF);
                num >>= 8;
                num2++;
            }
            encryptedBuffer.TransformBlock(array, 0, array.Length, null, 0);
            if (flag)
            {
                int num3;
                // Associated data under 65280 bytes gets a 2-byte length prefix; longer data gets
                // the marker bytes 0xFF 0xFE followed by a 4-byte big-endian length.
                if (key.AssociatedData.Length < 65280)
                {
                    num3 = 2;
                    encryptedBuffer.HashByte((byte)(key.AssociatedData.Length >> 8));
                    encryptedBuffer.HashByte((byte)key.AssociatedData.Length);
                }
                else
                {
                    num3 = 6;
                    encryptedBuffer.HashByte(byte.MaxValue);
                    encryptedBuffer.HashByte(254);
                    encryptedBuffer.HashByte((byte)(key.AssociatedData.Length >> 24));
                    encryptedBuffer.HashByte((byte)(key.AssociatedData.Length >> 16));
                    encryptedBuffer.HashByte((byte)(key.AssociatedData.Length >> 8));
                    encryptedBuffer.HashByte((byte)key.AssociatedData.Length);
                }
                encryptedBuffer.TransformBlock(key.AssociatedData, 0, key.AssociatedData.Length, null, 0);
                // num3 tracks the prefix plus data length modulo 16 so the zero bytes complete the
                // last block. For 20 bytes of data, 2 + 20 = 22 gives 6, and 10 zeros are hashed.
                num3 = (num3 + key.AssociatedData.Length) % 16;
                if (num3 != 0)
                {
                    for (int i = num3; i != 16; i++)
                    {
                        encryptedBuffer.HashByte(0);
                    }
                }
            }
            encryptedBuffer.TransformFinalBlock(buffer, offset, count);
            return encryptedBuffer.Hash;
        }
    }
}
