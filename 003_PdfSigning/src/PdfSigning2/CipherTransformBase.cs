/*
 * Implements ICryptoTransform for block ciphers on top of a single abstract step, EncryptBlock or
 * DecryptBlock, which transforms workBlock in place. TransformBlock checks bounds, then either
 * passes the whole range to TransformAead when usesAead is set, or trims the count to whole blocks
 * and dispatches through TransformByMode to a per-mode method. EncryptionTransformBase and
 * DecryptionTransformBase supply those per-mode methods. Chaining state lives in iv, which each
 * mode reads at the start of a call and writes back at the end, so consecutive calls on one
 * transform continue one stream. ctsBuffer and segmentOffset carry partial data across calls for
 * ciphertext stealing and counter mode. TransformFinalBlock adds padding when encrypting and
 * strips it when decrypting.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal abstract class CipherTransformBase : ICryptoTransform
	{
		/// <summary>
		/// The CipherMode enum defines no member with this value, so it serves as a private tag for
		/// counter mode in the mode checks.
		/// </summary>
		protected const CipherMode CounterMode = (CipherMode)6;

        protected bool reuseTransform;
        protected bool multipleBlocks;
        protected int inputBlockSize;
        protected int outputBlockSize;
	
        protected int feedbackSize;

		protected byte[] workBlock;
		protected byte[] iv;
		protected bool usesAead = false;
		/// <summary>
		/// Name the AEAD transforms (GCM, CCM, EAX) use for usesAead: when set, TransformBlock hands
		/// each call whole to TransformAead.
		/// </summary>
		protected bool supportsAead { get => usesAead; set => usesAead = value; }
		/// <summary>
		/// Name the AEAD transforms use for workBlock, the buffer TransformAead fills from the input
		/// and copies to the output around EncryptBlock/DecryptBlock.
		/// </summary>
		protected byte[] blockBuffer { get => workBlock; set => workBlock = value; }
		/// <summary>
		/// Set by the AEAD transforms to mark that they buffer data and defer the transform to the
		/// final block (the tag needs all data); nothing here reads them.
		/// </summary>
		protected bool bufferData;
		protected bool deferTransform;
		/// <summary>
		/// Holds up to two blocks of CTS input that are not yet transformed, since stealing needs
		/// the last two blocks together; the constructor sizes it to twice the block size.
		/// </summary>
		protected byte[] ctsBuffer;
		protected int ctsBufferLength;

		/// <summary>
		/// Tracks how far into the current counter keystream block a transform has got, so calls
		/// that split mid-block can resume.
		/// </summary>
		protected int segmentOffset;

		protected CipherMode mode = CipherMode.ECB;
		protected PaddingMode padding = PaddingMode.None;

		public abstract byte[] TransformFinalBlock(byte[] buff, int offset, int count);
		protected abstract void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract void TransformAead(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
		protected abstract byte[] ApplyCts(byte[] input, int inputOffset, int count);
		protected abstract void TransformCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>
		/// General internal constructor.
		/// </summary>
		protected CipherTransformBase(byte[] initialIv, int blockSize, int outputSize, CipherMode cipherMode,
			PaddingMode paddingMode, int feedback) : base()
		{
			inputBlockSize = blockSize;
			outputBlockSize = outputSize;
			feedbackSize = feedback;

			mode = cipherMode;
			padding = paddingMode;

			// The IV is cloned, so chaining updates to iv never touch the caller's array. A null
			// IV stays null, which only ECB and the AEAD path tolerate because every other mode
			// copies from iv.
			iv = (initialIv != null ? (byte[])initialIv.Clone() : null);						
			workBlock = new byte[inputBlockSize];

			ctsBuffer = new byte[inputBlockSize * 2];
			ctsBufferLength = 0;
			segmentOffset = 0;
		}

		public virtual bool IsReusable()
		{
			return reuseTransform;
		}

		public virtual bool SupportsMultipleBlocks()
		{
			return multipleBlocks;
		}

		public virtual int GetInputBlockSize()
		{
			return inputBlockSize;
		}

		public virtual int GetOutputBlockSize()
		{
			return outputBlockSize;
		}

		// CanReuseTransform
		public virtual bool CanReuseTransform
		{
			get
			{
				return IsReusable();
			}
		}

		// CanTransformMultipleBlocks
		public virtual bool CanTransformMultipleBlocks
		{
			get
			{
				return SupportsMultipleBlocks();
			}
		}

		// InputBlockSize
		public virtual int InputBlockSize
		{
			get
			{
				return GetInputBlockSize();
			}
		}

		// OutputBlockSize
		public virtual int OutputBlockSize
		{
			get
			{
				return GetOutputBlockSize();
			}
		}



        private bool disposed;

		// Dispose
		protected virtual void Dispose4(bool disposing)
		{
            // Only records disposal, so repeat calls return at once; nothing else is released.
            if (disposed)
                return;

            disposed = true;
		}
		
		// Finalizer
		~CipherTransformBase()
		{
			Dispose4(false);
		}

		// IDisposable.Dispose
        public void Dispose()
		{
			Dispose4(true);
		}

        // ICryptoTransform
        public virtual int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
			// Bounds are checked against count before it is trimmed, so output must have room for
			// the untrimmed count.
			if (inputOffset + count > input.Length)
				throw new Exception("Input offset and length " +
					"combination goes beyond bounds of array.");

			if (outputOffset + count > output.Length)
				throw new Exception("Output offset and length " +
					"combination goes beyond bounds of array.");

			// AEAD transforms take any length, including partial blocks, and report the whole
			// count as consumed.
			if (usesAead)
			{
				TransformAead(input, inputOffset, count, output, outputOffset);
				return count;
			}

            // ECB, CBC, CTS and padded counter mode work only on whole blocks, so the count is
            // rounded down and the return value tells the caller how much was consumed. E.g. block
            // 16, count 40 gives 32, and the last 8 bytes must be sent again. CFB, OFB and
            // unpadded counter mode take any length.
            if (mode != CipherMode.CFB && mode != CipherMode.OFB)
            {
                if (mode != CounterMode || padding != PaddingMode.None)
                {
                    count = (count / inputBlockSize) * inputBlockSize; // make count a multiple of input block size
                }
            }

			return TransformByMode(input, inputOffset, count, output, outputOffset);
		}

		/// <summary>
		/// Returns count for every mode except CTS, which returns only the bytes actually written;
		/// that can be fewer, because the tail is held in ctsBuffer. A mode that matches no branch
		/// writes nothing but still returns count.
		/// </summary>
		public int TransformByMode(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{	
			if (mode == CipherMode.ECB)
			{
				TransformEcb(input, inputOffset, count, output, outputOffset);
			}
			else if (mode == CipherMode.CBC)
			{
				TransformCbc(input, inputOffset, count, output, outputOffset);
			}
			else if (mode == CipherMode.OFB)
			{
                // A feedbackSize of 8 selects the byte-wise variant; any other value uses
                // whole-block feedback.
                if (feedbackSize == 8)
                {
                    TransformOfb8(input, inputOffset, count, output, outputOffset);
                }
                else
                {
                    TransformOfb(input, inputOffset, count, output, outputOffset);
                }
            }
            else if (mode == CipherMode.CFB)
            {
				if (feedbackSize == 8)
				{
                    TransformCfb8(input, inputOffset, count, output, outputOffset);
				}
				else
				{
					TransformCfb(input, inputOffset, count, output, outputOffset);
				}
			}
            else if (mode == CipherMode.CTS)
            {
                return BufferCtsInput(input, inputOffset, count, output, outputOffset);
            }
            else if (mode == CounterMode)
            {
                TransformCounter(input, inputOffset, count, output, outputOffset);
            }
			return count;
		}

		protected int BufferCtsInput(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			int processed = 0;
			// Finds the largest multiple of the block size that still leaves at most two blocks
			// behind. E.g. block 16, nothing buffered, count 50: 50 > 32 gives 16, 34 > 32 gives
			// 32, and 18 stops the loop, so 32 bytes go through CBC and 18 stay buffered.
			for (; ctsBufferLength + count - processed > 2 * inputBlockSize; processed += inputBlockSize);

			if (processed > 0)
			{
				// The bytes buffered earlier must come first, so they are joined with the new
				// input before the processed prefix goes through TransformCbc and the remainder is
				// kept.
				byte[] combined = new byte[ctsBufferLength + count];
                Array.Copy(ctsBuffer, 0, combined, 0, ctsBufferLength);
                Array.Copy(input, inputOffset, combined, ctsBufferLength, count);
				TransformCbc(combined, 0, processed, output, outputOffset);
				ctsBufferLength = combined.Length - processed;
                Array.Copy(combined, processed, ctsBuffer, 0, ctsBufferLength);
			}
			else
			{
                // Nothing can be processed yet, and the total is at most two blocks, so it fits in
                // ctsBuffer.
                Array.Copy(input, inputOffset, ctsBuffer, ctsBufferLength, count);
				ctsBufferLength += count;
			}
			return processed;
		}

		protected void IncrementCounter(byte[] counter)
		{
		    // Treats the array as a big-endian number and adds one, carrying leftward while a byte
		    // wraps to zero. E.g. a counter ending 0x01, 0xFF becomes 0x02, 0x00, and an all-0xFF
		    // counter wraps to all zeros.
		    for (int i = counter.Length - 1; i >= 0 ; i--) 
		    {
				counter[i] = (byte)((counter[i] + 1) & 0xFF);
				if (counter[i] != 0)
					return;
		    }
		}
	}

	internal abstract class EncryptionTransformBase : CipherTransformBase
	{
		protected abstract void EncryptBlock();

		protected EncryptionTransformBase(byte[] initialIv, int blockSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback) : base(initialIv, blockSize, outputSize, cipherMode, paddingMode, feedback)
		{
		}

		protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// Expects count to be a whole number of blocks, which TransformBlock's rounding and
			// TransformFinalBlock's padding or length check provide. Each block is encrypted on
			// its own.
			while (count > 0)
			{
				Array.Copy(input, inputOffset, workBlock, 0, inputBlockSize);
				inputOffset += inputBlockSize;
				EncryptBlock();
				Array.Copy(workBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
		}

		protected override void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            // workBlock starts as the chaining value and after each EncryptBlock holds that
            // block's ciphertext, so XORing the next plaintext into it chains the blocks without a
            // separate buffer.
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			while (count > 0)
			{
                for (int i = 0; i < inputBlockSize; i++)
				{
					workBlock[i] ^= input[inputOffset++];
				}
				EncryptBlock();
                Array.Copy(workBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
            // The last ciphertext becomes the new iv, so the next call continues the same chain.
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			while (count > 0)
			{
				// Each EncryptBlock re-encrypts the previous keystream block in place, and a short
				// last block uses only the first bytes of it.
				EncryptBlock();
                int i = Math.Min(count, inputBlockSize);
				for (int j = 0; j < i; j++, count--)
					output[outputOffset++] = (byte)(workBlock[j] ^ input[inputOffset++]);
			}
            // The last keystream block is saved as iv, so the next call starts from the block
            // after it.
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
            byte[] shiftRegister = new byte[inputBlockSize];
			while (count > 0)
			{
                // Each output byte costs one block encryption. The register is saved and
                // encrypted, its first keystream byte is used, and the register is then shifted
                // left one byte with that keystream byte appended.
                Array.Copy(workBlock, 0, shiftRegister, 0, inputBlockSize);
				EncryptBlock();
                output[outputOffset++] = (byte)(workBlock[0] ^ input[inputOffset++]);
				count--;
				// The last byte is written first because the copy below overwrites workBlock[0],
				// which is still needed here.
				workBlock[inputBlockSize - 1] = workBlock[0];
                Array.Copy(shiftRegister, 1, workBlock, 0, inputBlockSize - 1);
			}
			Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}        

		protected override void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			byte[] shiftRegister = new byte[inputBlockSize];
			while (count > 0)
			{
                Array.Copy(workBlock, 0, shiftRegister, 0, inputBlockSize);
				EncryptBlock();
				byte value = (byte)(workBlock[0] ^ input[inputOffset++]);
				// In this byte-wise CFB it is the ciphertext byte, not the keystream byte, that is
				// fed into the register.
				workBlock[inputBlockSize - 1] = value;
				output[outputOffset++] = value;
				count--;
                Array.Copy(shiftRegister, 1, workBlock, 0, inputBlockSize - 1);
			}
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			while (count > 0)
			{
				EncryptBlock();
                int i = Math.Min(count, inputBlockSize);
				for (int j = 0; j < i; j++, count--)
				{
					// Ciphertext replaces the keystream bytes in workBlock, so it becomes the
					// input to the next EncryptBlock.
					byte value = (byte)(workBlock[j] ^ input[inputOffset++]);
					workBlock[j] = value;
					output[outputOffset++] = value;
				}
			}
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformAead(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// workBlock is resized to exactly count bytes, so EncryptBlock sees the whole call at
			// once; its length therefore follows the length of each call.
			if (workBlock == null || workBlock.Length != count)
				workBlock = new byte[count];
			Array.Copy(input, inputOffset, workBlock, 0, count);
			EncryptBlock();
			Array.Copy(workBlock, 0, output, outputOffset, count);
		}

		protected override byte[] ApplyCts(byte[] input, int inputOffset, int count)
		{
			// The array has room for every byte held plus the new input; BufferCtsInput fills only
			// the processed prefix and leaves the last one to two blocks in ctsBuffer.
			byte[] output = new byte[count + ctsBufferLength];
			int processed = BufferCtsInput(input, inputOffset, count, output, 0);
			// Ciphertext stealing needs a tail longer than one block; e.g. with 16-byte blocks, a
			// message of exactly 16 bytes throws, while one of 17 to 32 bytes is accepted.
			if (ctsBufferLength <= inputBlockSize)
				throw new Exception("CTS require the plaintext to be longer than one block.");
			
			byte[] firstBlock = new byte[inputBlockSize];
			// The full first tail block is CBC-encrypted, which also moves iv to its ciphertext,
			// the chaining value for the next step.
			TransformCbc(ctsBuffer, 0, inputBlockSize, firstBlock, 0);

			// Zero-pads the short last block so it can be encrypted as a full block chained on
			// firstBlock.
			for (int j = ctsBufferLength; j < ctsBuffer.Length; j++)
				ctsBuffer[j] = 0;
			
			byte[] secondBlock = new byte[inputBlockSize];
			TransformCbc(ctsBuffer, inputBlockSize, inputBlockSize, secondBlock, 0);

			// The output has the same length as the input: the last two ciphertext blocks are
			// swapped and the earlier one is cut to the tail's length. E.g. block 16 and a 20-byte
			// tail give 16 bytes of secondBlock, then the first 4 bytes of firstBlock.
			byte[] result = new byte[processed + ctsBufferLength];
			Array.Copy(output, 0, result, 0, processed);
			Array.Copy(secondBlock, 0, result, processed, secondBlock.Length);
			Array.Copy(firstBlock, 0, result, processed + secondBlock.Length, ctsBufferLength - inputBlockSize);
			return result;
		}

		protected override void TransformCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
                // A new keystream block is made only at a block boundary; otherwise workBlock
                // still holds the keystream left over from the previous call.
                if (segmentOffset == 0)
                {
                    Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
                    EncryptBlock();
                }

				int start = segmentOffset;
				int length = inputBlockSize - start;
				// A call that ends mid-block records how far it got and leaves the counter alone;
				// only a fully used keystream block increments it. E.g. block 16, two calls of 10
				// bytes: the first uses bytes 0 to 9 and sets segmentOffset to 10. The second uses
				// bytes 10 to 15, increments the counter, then makes a new block and uses 4 bytes
				// of it, leaving segmentOffset at 4.
				if (length > count)
				{
					length = count;
					segmentOffset += length;
				}
				else
				{
					IncrementCounter(iv);
					segmentOffset = 0;
				}

				for (int end = start + length, l = start; l < end; l++)
				{
					output[outputOffset++] = (byte)(workBlock[l] ^ input[inputOffset++]);
				}
				count -= length;
			}
		}

        /// <summary>
        /// Does nothing here; the AEAD encryptor overrides it to forward associated data to its
        /// engine.
        /// </summary>
        public virtual void ProcessAad(byte[] aad, byte[] buffer, int length)
        {
        }

        // ICryptoTransform
		public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
        {
			if (inputOffset + count > input.Length)
				throw new Exception("Offset and length combination goes " +
					"beyond bounds of array.");

			// AEAD data is neither padded nor length-checked and goes through TransformAead in one
			// piece.
			if (usesAead)
			{
				byte[] aeadOutput = new byte[count];
				TransformAead(input, inputOffset, count, aeadOutput, 0);
				return aeadOutput;
			}

			// CTS
			if (mode == CipherMode.CTS)
				return ApplyCts(input, inputOffset, count);

			// Padding

            int remainder = count % inputBlockSize;
			// OFB output always matches the input length and is never padded. The other modes
			// reject an unpadded partial block, except CFB and counter mode, which take any
			// length.
			if (mode != CipherMode.OFB)
			{
				if (remainder > 0 && padding == PaddingMode.None && mode != CipherMode.CFB && mode != CounterMode)
				{
					throw new Exception("Length is not a multiple of InputBlockSize " +
						"and Padding is set to None.");
				}

				if (padding != PaddingMode.None)
				{
					// padLength is a full block when the data already ends on a boundary, so
					// padding is always added. E.g. block 16: count 20 gets 12 bytes and count 32
					// gets 16.
					int padLength = inputBlockSize - remainder;
					if (padLength > 0)
					{
						byte[] padded = new byte[count + padLength];
                        Array.Copy(input, inputOffset, padded, 0, count);

                        byte padValue = 0;
						// PKCS7 fills every pad byte with the length. ANSIX923 pads with zeros and
						// ISO10126 with random bytes, both ending with the length byte. Zeros pads
						// with zeros throughout, and any other PaddingMode value also pads with
						// zeros.
						switch (padding) 
						{

							case PaddingMode.PKCS7 :
							case PaddingMode.ANSIX923 :
							case PaddingMode.ISO10126 :
								padValue = (byte)padLength;
								break;
							case PaddingMode.Zeros :
								padValue = 0;
								break;
						}

						byte[] randomBytes = null;
						if (padding == PaddingMode.ISO10126)
						{
                            // ISO10126 is refused unless PdfConstants allows weak algorithms.
                            if (!PdfConstants.AllowWeakAlgorithms)
                            {
                                throw new EngineException(PdfConstants.ErrorNotSupported, "ISO10126 is deprecated.");
                            }
							randomBytes = CryptoHelpers.GenerateRandomBytes(inputBlockSize);
						}

						for (int l = count; l < count + padLength; l ++)
						{
                            byte value = padValue;
							if (l < count + padLength - 1)
							{
								if (padding == PaddingMode.ANSIX923)
									value = 0;
								if (padding == PaddingMode.ISO10126)
									value = randomBytes[l % inputBlockSize];
							}
							padded[l] = value;
						}
						input = padded;
						inputOffset = 0;
						count +=padLength;
					}
				}
			}
			
            byte[] result = new byte[count];
			TransformByMode(input, inputOffset, count, result, 0);
			return result;
        }
	}

	internal abstract class DecryptionTransformBase : CipherTransformBase
	{
		protected abstract void DecryptBlock();

		protected DecryptionTransformBase(byte[] initialIv, int blockSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback) : base(initialIv, blockSize, outputSize, cipherMode, paddingMode, feedback)
		{
		}

		protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, workBlock, 0, inputBlockSize);
				inputOffset += inputBlockSize;
				DecryptBlock();
				Array.Copy(workBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
		}

		protected override void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
                // Each block is decrypted and XORed with the previous ciphertext held in iv. iv is
                // set from the input before the output is written, so decrypting in place in one
                // array still chains on the original ciphertext.
                Array.Copy(input, inputOffset, workBlock, 0, inputBlockSize);
                DecryptBlock();
                for (int i = 0; i < inputBlockSize; i++)
				{
                    workBlock[i] ^= iv[i];
					iv[i] = input[inputOffset++];
				}                
                Array.Copy(workBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
		}

		protected override void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			while (count > 0)
			{
				// The keystream comes from applying DecryptBlock repeatedly to workBlock, starting
				// from iv.
				DecryptBlock();
                int i = Math.Min(count, inputBlockSize);
				for (int j = 0; j < i; j++, count--)
					output[outputOffset++] = (byte)(workBlock[j] ^ input[inputOffset++]);
			}   
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize); 
		}

		protected override void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
            byte[] shiftRegister = new byte[inputBlockSize];
			while (count > 0)
			{
                Array.Copy(workBlock, 0, shiftRegister, 0, inputBlockSize);
				DecryptBlock();
                output[outputOffset++] = (byte)(workBlock[0] ^ input[inputOffset++]);
				count--;
				workBlock[inputBlockSize - 1] = workBlock[0];
                Array.Copy(shiftRegister, 1, workBlock, 0, inputBlockSize - 1);
			}
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			byte[] shiftRegister = new byte[inputBlockSize];
			while (count > 0)
			{
                Array.Copy(workBlock, 0, shiftRegister, 0, inputBlockSize);
				DecryptBlock();
				// The register is fed the incoming ciphertext byte, the same byte the encryptor
				// fed into its register, so both sides keep the same register.
				byte value = (byte)(workBlock[0] ^ input[inputOffset]);
				workBlock[inputBlockSize - 1] = input[inputOffset++];
				output[outputOffset++] = value;
				count--;
                Array.Copy(shiftRegister, 1, workBlock, 0, inputBlockSize - 1);
			}
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
            Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
			while (count > 0)
			{
				DecryptBlock();
                int i = Math.Min(count, inputBlockSize);
				for (int j = 0; j < i; j++, count--)
				{
					// The ciphertext byte replaces the keystream byte, matching what the encryptor
					// feeds back.
					byte value = (byte)(workBlock[j] ^ input[inputOffset]);
					workBlock[j] = input[inputOffset++];
					output[outputOffset++] = value;
				}
			}
            Array.Copy(workBlock, 0, iv, 0, inputBlockSize);
		}

		protected override void TransformAead(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (workBlock == null || workBlock.Length != count)
				workBlock = new byte[count];
			Array.Copy(input, inputOffset, workBlock, 0, count);
			DecryptBlock();
			Array.Copy(workBlock, 0, output, outputOffset, count);
		}

		protected override byte[] ApplyCts(byte[] input, int inputOffset, int count)
		{
			byte[] output = new byte[count + ctsBufferLength];
			int processed = BufferCtsInput(input, inputOffset, count, output, 0);
			if (ctsBufferLength <= inputBlockSize)
				throw new Exception("CTS require the cipher text to be longer than one block.");
			
			// The chaining value from before the tail is saved because the second decryption needs
			// it again.
			byte[] savedIv = new byte[inputBlockSize];
            Array.Copy(iv, 0, savedIv, 0, inputBlockSize);
            // The first tail block, a full ciphertext block, is decrypted with the zero-padded
            // short block as its chaining value. The first bytes of firstBlock are then the final
            // plaintext bytes, and the rest are the ciphertext bytes that the encryptor cut off.
            Array.Copy(ctsBuffer, inputBlockSize, iv, 0, ctsBufferLength - inputBlockSize);
			for (int j = ctsBufferLength - inputBlockSize; j < inputBlockSize; j++)
				iv[j] = 0;
			
			byte[] firstBlock = new byte[inputBlockSize];
			TransformCbc(ctsBuffer, 0, inputBlockSize, firstBlock, 0);

            Array.Copy(savedIv, 0, iv, 0, inputBlockSize);
			byte[] secondBlock = new byte[inputBlockSize];
            // Rebuilds the full earlier ciphertext block from the short block plus the stolen
            // bytes taken from firstBlock; e.g. block 16, tail 20: 4 bytes from ctsBuffer and 12
            // from firstBlock.
            Array.Copy(ctsBuffer, inputBlockSize, secondBlock, 0, ctsBufferLength - inputBlockSize);
            Array.Copy(firstBlock, ctsBufferLength - inputBlockSize, secondBlock, ctsBufferLength - inputBlockSize, 2 * inputBlockSize - ctsBufferLength);


			byte[] lastBlock = new byte[inputBlockSize];
			// Decrypted with the restored iv, this gives the earlier plaintext block, which comes
			// first in the result.
			TransformCbc(secondBlock, 0, inputBlockSize, lastBlock, 0);

			byte[] result = new byte[processed + ctsBufferLength];
            Array.Copy(output, 0, result, 0, processed);
            Array.Copy(lastBlock, 0, result, processed, lastBlock.Length);
            Array.Copy(firstBlock, 0, result, processed + lastBlock.Length, ctsBufferLength - inputBlockSize);
            return result;
		}

		protected override void TransformCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
                if (segmentOffset == 0)
                {
                    Array.Copy(iv, 0, workBlock, 0, inputBlockSize);
                    DecryptBlock();
                }

				int start = segmentOffset;
				int length = inputBlockSize - start;
				if (length > count)
				{
					length = count;
					segmentOffset += length;
				}
				else
				{
					IncrementCounter(iv);
					segmentOffset = 0;
				}

				for (int j = start, end = start + length; j < end; j++)
				{
					output[outputOffset++] = (byte)(workBlock[j] ^ input[inputOffset++]);
				}

				count -= length;
			}
		}

        public virtual void ProcessAad(byte[] aad, byte[] buffer, byte[] tag, int length)
        {
        }

        // ICryptoTransform
		public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
		{
			if (inputOffset + count > input.Length)
				throw new Exception("Offset and length combination goes " +
					"beyond bounds of array.");

			if (usesAead)
			{
				byte[] aeadOutput = new byte[count];
				TransformAead(input, inputOffset, count, aeadOutput, 0);
				return aeadOutput;
			}

			// CTS
			if (mode == CipherMode.CTS)
				return ApplyCts(input, inputOffset, count);
			
			// Padding
			bool checkLength = true;
			// Length is not checked for OFB, or for CFB and counter mode without padding, since
			// these accept any length.
			if (mode == CipherMode.OFB)
			{
				checkLength = false;
			}
			else if (mode == CipherMode.CFB && padding == PaddingMode.None)
			{
				checkLength = false;
			}
			else if (mode == CounterMode && padding == PaddingMode.None)
			{
				checkLength = false;
			}

			if (checkLength && count % inputBlockSize != 0)
				throw new Exception(
					"Length must be a multiple of InputBlockSize.");

			byte[] result = new byte[count];
			TransformByMode(input, inputOffset, count, result, 0);

            // OFB output is returned as it is; no padding is stripped, just as the encryptor adds
            // none.
            if (mode != CipherMode.OFB)
            {

                // strip padding
                int padLength = 0;

                switch (padding)
                {

                    case PaddingMode.PKCS7:
                    case PaddingMode.ANSIX923:
                    case PaddingMode.ISO10126:
                        // The last byte gives the pad length; e.g. a final byte of 5 removes five
                        // bytes. The other pad bytes are not checked.
                        padLength = result[result.Length - 1];
                        break;

                    case PaddingMode.Zeros:
                        // Counts zero bytes back from the end, stopping at the first non-zero byte
                        // or at the start of the data.
                        while (result.Length > padLength && result[result.Length - (1 + padLength)] == 0)
                        { 
                            padLength++;
                        }
                        break;
                }

                // A pad length larger than the decrypted data throws.
                if (padLength < 0 || padLength > result.Length)
                {
                    throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
                }

                if (padLength > 0)
                {
                    byte[] trimmed = new byte[result.Length - padLength];
                    Array.Copy(result, 0, trimmed, 0, trimmed.Length);
                    result = trimmed;
                }
            }
			return result;
		}
	}
}
