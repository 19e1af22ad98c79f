/*
 * Computes a CBC-MAC by gathering input bytes into a one-block buffer and running each full block
 * through a CBC encryptor, whose chaining carries the state while the ciphertext is written back
 * over the buffer. The last block, full or partial, is always held back, so HashFinal can pass it
 * to TransformFinalBlock with padding. HashFinal then calls Initialize, which readies the object
 * for the next message.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class CbcMacHash : HashAlgorithm
	{
		private ExtendedSymmetricAlgorithm cipher;
		private ICryptoTransform transform;
		private byte[] key;
		private byte[] iv;
		private byte[] buffer;
		private int bufferLength;

		private CbcMacHash()
			: base()
		{
		}

		/// <summary>
		/// Defaults are a 16-byte zero IV, Zeros padding and a hash size of half the block size,
		/// e.g. 64 bits for a 128-bit block.
		/// </summary>
		public CbcMacHash(ExtendedSymmetricAlgorithm algorithm, byte[] keyBytes) :this(algorithm, keyBytes, new byte[16], algorithm.GetBlockSize()/2, PaddingMode.Zeros)
		{
		}

		public CbcMacHash(ExtendedSymmetricAlgorithm algorithm, byte[] keyBytes, byte[] ivBytes, int hashSize, PaddingMode padding)
			: base()
		{
			HashSizeValue = hashSize;

			cipher = algorithm;
			cipher.Mode = CipherMode.CBC;
			cipher.Padding = padding;
			key = keyBytes;
			iv = ivBytes;

			buffer = new byte[algorithm.GetBlockSize() / 8];
			Initialize();
		}

		public override void Initialize()
		{
			bufferLength = 0;

			for (int i = 0; i < buffer.Length; i++)
				buffer[i] = 0;
			
			// The encryptor is created on first use, and afterwards only when the current one
			// reports that it cannot be reused.
			if (transform == null || !transform.CanReuseTransform)
			{
				transform = cipher.CreateEncryptor(key, iv);
			}
		}

		public void HashByte(byte value)
		{
			// A full buffer is flushed only when another byte arrives, so the last block stays
			// buffered for HashFinal.
			if (bufferLength == buffer.Length)
			{
				try
				{
					transform.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
				}
				catch (Exception e)
				{
					throw new CryptographicException(e.ToString());
				}
				bufferLength = 0;
			}
			buffer[bufferLength++] = value;
		}

		protected override void HashCore(byte[] data, int offset, int count)
		{
			int blockSize = buffer.Length;
			int space = blockSize - bufferLength;
            if (count > space)
			{
				Array.Copy(data, offset, buffer, bufferLength, space);
				try
				{
                    transform.TransformBlock(buffer, 0, blockSize, buffer, 0);
				}
				catch (Exception e)
				{
					throw new CryptographicException(e.ToString());
				}
                bufferLength = 0;
                count -= space;
                offset += space;
                // The test uses > so that an exactly full final block is copied below rather than
                // encrypted. E.g. block 16, 10 bytes buffered, 40 bytes in: 6 bytes complete and
                // flush the buffer, two blocks go straight from data, and 2 bytes stay buffered.
                while (count > blockSize)
                {
					try
					{
                        transform.TransformBlock(data, offset, blockSize, buffer , 0);
					}
					catch (Exception e)
					{
						throw new CryptographicException(e.ToString());
					}
                    count -= blockSize;
                    offset += blockSize;
                }
			}
            Array.Copy(data, offset, buffer, bufferLength, count);
            bufferLength += count;
		}

		protected override byte[] HashFinal()
		{
			byte[] result;
			try
			{
                result = transform.TransformFinalBlock(buffer, 0, bufferLength);
			}
			catch (Exception e)
			{
				throw new CryptographicException(e.ToString());
			}
            // When the buffer held a whole block, the padded final output can span more than one
            // block, and only its first block is kept.
            if (bufferLength == cipher.GetBlockSize() / 8)
            {
                byte[] truncated = new byte[cipher.GetBlockSize() / 8];
                Array.Copy(result, 0, truncated, 0, truncated.Length);
                result = truncated;
            }
			Initialize();
			return result;
		}
	}
}
