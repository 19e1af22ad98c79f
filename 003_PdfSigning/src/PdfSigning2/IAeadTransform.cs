/*
 * Encrypts data in sectors, XTS-style, with two AES keys cut from one key: the first half encrypts
 * data and the second makes tweaks. A sector's tweak is its number, written little-endian into 16
 * bytes and encrypted with the tweak key. Each 16-byte block is XORed with the tweak, run through
 * AES, XORed again, and then the tweak is doubled in GF(2^128). The sector number advances every
 * SectorSize / 16 blocks and carries across calls. A trailing partial block is handled by
 * ciphertext stealing, allowed only in final or sector calls.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class IAeadTransform : ICryptoTransform, IDisposable
	{
		private const int BlockSize = 16;

		private uint[] tweakKeys;

		private byte[] tweak;

		/// <summary>
		/// The current sector number that ComputeTweak encrypts into the tweak.
		/// </summary>
		private long sectorNumber;

		/// <summary>
		/// Counts blocks done since the tweak was last rebuilt; ComputeTweak resets it to 0.
		/// </summary>
		private int sectorBlock;

		private bool encrypting = false;

		private uint[] encKeys = new uint[64];

		private uint[] decKeys = new uint[64];

		private int rounds = 10;

		protected byte[] workBlock;

		/// <summary>
		/// Bytes per sector; the default 512 gives 32 blocks per sector. Below 16, SectorSize / 16
		/// is 0 and the modulo in Transform divides by zero.
		/// </summary>
		public int SectorSize = 512;

		private bool disposed = false;

		internal IAeadTransform(byte[] key)
		{
			// The key is split in half, e.g. a 64-byte key gives two 32-byte AES keys.
			int num = key.Length / 2;
			tweakKeys = new uint[64];
			uint[] array = new uint[64];
			workBlock = new byte[16];
			// The data key sets rounds, which is also used with the tweak key since both halves
			// are the same length.
			rounds = AesEngine.ExpandKey(key, 0, num, encKeys, decKeys);
			AesEngine.ExpandKey(key, num, num, tweakKeys, array);
		}

		internal IAeadTransform(byte[] key, bool encrypt)
			: this(key)
		{
			encrypting = encrypt;
		}

		public bool IsReusable()
		{
			return true;
		}

		public bool SupportsMultipleBlocks()
		{
			return true;
		}

		public int GetInputBlockSize()
		{
			return 16;
		}

		public int GetOutputBlockSize()
		{
			return 16;
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			// Rounds down to whole blocks, e.g. 40 becomes 32, and reports that count; the
			// trailing bytes are not processed.
			inputCount = inputCount / BlockSize * BlockSize;
			Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, last: false);
			return inputCount;
		}

		/// <summary>
		/// Accepts a partial tail, which is encrypted by ciphertext stealing; inputCount must be 0
		/// or at least 16.
		/// </summary>
		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			byte[] array = new byte[inputCount];
			Transform(inputBuffer, inputOffset, inputCount, array, 0, last: true);
			return array;
		}

		public void EncryptSector(byte[] data, long sector)
		{
			// Sets the direction and restarts the tweak at the given sector, then transforms data
			// in place as a final call.
			encrypting = true;
			SetSector(sector);
			Transform(data, 0, data.Length, data, 0, last: true);
		}

		public void DecryptSector(byte[] data, long sector)
		{
			encrypting = false;
			SetSector(sector);
			Transform(data, 0, data.Length, data, 0, last: true);
		}

		public void SetSector(long sector)
		{
			sectorNumber = sector;
			// A fresh tweak array is built, and ComputeTweak resets sectorBlock.
			tweak = new byte[16];
			ComputeTweak();
		}

		public void SetSectorSize(int size)
		{
			SectorSize = size;
		}

		/// <summary>
		/// The "initial tweak" option of SymmetricTransformFactory: the first sector number.
		/// </summary>
		public void SetInitialTweak(long tweakValue)
		{
			SetSector(tweakValue);
		}

		/// <summary>
		/// The "data unit length" option of SymmetricTransformFactory: the sector size in bytes.
		/// </summary>
		public void SetDataUnitLength(int length)
		{
			SetSectorSize(length);
		}

		/// <summary>
		/// The XTS message block length CryptoProvider passes (as AesCngCipher's
		/// SetKeyWithBlockLength does to CNG): the sector size in bytes.
		/// </summary>
		public void SetBlockLength(int length)
		{
			SetSectorSize(length);
		}

		private void ComputeTweak()
		{
			sectorBlock = 0;
			// StringHelper.WriteLittleEndian writes the sector number into 16 bytes, which are
			// then AES-encrypted with the tweak key.
			StringHelper.WriteLittleEndian(sectorNumber, tweak, 0, 16);
			AesEngine.EncryptBlock(tweak, tweakKeys, rounds);
		}

		/// <summary>
		/// Multiplies the tweak by x: the 16-byte little-endian value shifts left one bit, with
		/// carries moving from lower to higher index. A bit carried out of byte 15 XORs 135 (0x87)
		/// into byte 0, e.g. only tweak[15] = 0x80 becomes only tweak[0] = 0x87.
		/// </summary>
		private void MultiplyTweak()
		{
			byte b = 0;
			byte b2 = 0;
			for (int i = 0; i < 16; i++)
			{
				b2 = (byte)((tweak[i] >> 7) & 1);
				tweak[i] = (byte)(((tweak[i] << 1) + b) & 0xFF);
				b = b2;
			}
			if (b2 != 0)
			{
				tweak[0] ^= 135;
			}
		}

		private void CryptBlock()
		{
			if (encrypting)
			{
				AesEngine.EncryptBlock(workBlock, encKeys, rounds);
			}
			else
			{
				AesEngine.DecryptBlock(workBlock, decKeys, rounds);
			}
		}

		private void Transform(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool last)
		{
			if (count == 0)
			{
				return;
			}
			// Ciphertext stealing needs at least one full block.
			if (count < 16)
			{
				throw new CryptographicException("Invalid Input.");
			}
			int num = count / 16;
			int num2 = count % 16;
			if (!last && num2 > 0)
			{
				throw new CryptographicException("Invalid Input.");
			}
			// With a tail, the last full block is held back for stealing. For count 40: num = 2,
			// num2 = 8, num3 = 1, so one block is done in the loop and the rest below.
			int num3 = ((num2 != 0) ? (num - 1) : num);
			// Without an earlier SetSector, the tweak starts from sector number 0.
			if (tweak == null)
			{
				tweak = new byte[16];
				ComputeTweak();
			}
			int i = 0;
			for (int num4 = count; i < num3 && num4 > 0; num4 -= 16, i++)
			{
				Array.Copy(input, inputOffset, workBlock, 0, 16);
				inputOffset += 16;
				// Every SectorSize / 16 blocks (32 for 512) the sector number advances and the
				// tweak is rebuilt. The blocks of a sector are counted across calls.
				if (sectorBlock % (SectorSize / 16) == 0 && sectorBlock != 0)
				{
					sectorNumber++;
					ComputeTweak();
				}
				for (int j = 0; j < 16; j++)
				{
					workBlock[j] ^= tweak[j];
				}
				CryptBlock();
				for (int k = 0; k < 16; k++)
				{
					workBlock[k] ^= tweak[k];
				}
				MultiplyTweak();
				sectorBlock++;
				Array.Copy(workBlock, 0, output, outputOffset, 16);
				outputOffset += 16;
			}
			// Repeats the boundary check so the stolen blocks use the next sector's tweak when the
			// loop ended exactly on a boundary.
			if (sectorBlock % (SectorSize / 16) == 0 && sectorBlock != 0)
			{
				sectorNumber++;
				ComputeTweak();
			}
			if (num2 <= 0)
			{
				return;
			}
			byte[] array = new byte[16];
			// For decryption the tweak order is swapped: the current tweak is saved and advanced,
			// the held-back block is decrypted with the advanced tweak, and the saved one is
			// restored for the recombined block.
			if (!encrypting)
			{
				Array.Copy(tweak, 0, array, 0, 16);
				MultiplyTweak();
			}
			Array.Copy(input, inputOffset, workBlock, 0, 16);
			inputOffset += 16;
			for (int l = 0; l < 16; l++)
			{
				workBlock[l] ^= tweak[l];
			}
			CryptBlock();
			for (int m = 0; m < 16; m++)
			{
				workBlock[m] ^= tweak[m];
			}
			if (encrypting)
			{
				MultiplyTweak();
			}
			// The first num2 bytes of this result become the short last output. Overwriting
			// workBlock's first num2 bytes with the input tail keeps the stolen remainder in its
			// last bytes.
			byte[] array2 = new byte[num2];
			Array.Copy(workBlock, 0, array2, 0, num2);
			Array.Copy(input, inputOffset, workBlock, 0, num2);
			if (!encrypting)
			{
				Array.Copy(array, 0, tweak, 0, 16);
			}
			for (int n = 0; n < 16; n++)
			{
				workBlock[n] ^= tweak[n];
			}
			CryptBlock();
			for (int num5 = 0; num5 < 16; num5++)
			{
				workBlock[num5] ^= tweak[num5];
			}
			// The recombined full block goes out first, followed by the short piece.
			Array.Copy(workBlock, 0, output, outputOffset, 16);
			outputOffset += 16;
			Array.Copy(array2, 0, output, outputOffset, num2);
		}

		public virtual bool CanTransformMultipleBlocks
		{
			get { return SupportsMultipleBlocks(); }
		}

		public virtual bool CanReuseTransform
		{
			get { return IsReusable(); }
		}

		public virtual int InputBlockSize
		{
			get { return GetInputBlockSize(); }
		}

		public virtual int OutputBlockSize
		{
			get { return GetOutputBlockSize(); }
		}

		/// <summary>
		/// Only records disposal; no key material is cleared.
		/// </summary>
		protected virtual void DisposeCore(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~IAeadTransform()
		{
			DisposeCore(false);
		}

		public void Dispose()
		{
			DisposeCore(true);
		}
	}

}
