using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class TripleDesTransform : ICryptoTransform, IDisposable
    {
		/// <summary>
		/// Gets the input block size, which is always the same as the output block.
		/// </summary>
		public int InputBlockSize {
			// ICryptoTransform callers read this value as bytes. 64 is a multiple of the engine's
			// 8-byte block, so chunks of that size pass the whole-block check.
			get { return 64;	}
		}
		/// <summary>
		/// Gets the output block size, which is always the same as the input block.
		/// </summary>
		public int OutputBlockSize {
			get { return 64;	}
		}
		/// <summary>
		/// Test whether this object can transform more than one block.
		/// </summary>
		public bool CanTransformMultipleBlocks { 
			get { return true; }
		}
		/// <summary>
		/// Test whether this instance can be reused.
		/// </summary>
		public bool CanReuseTransform { 
			// The engine is initialised once with the IV given to the constructor, so this
			// instance is not reused after its final block.
			get { return false; }
		}

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the 
		/// <b>TripleDesTransform</b> class.
		/// </summary>
		/// <param name="key">The key used for the Triple DES algorithm.</param>
		/// <param name="iv">The initial vector to use.</param>
		/// <param name="forEncrypt">A parameter that indicates whether to create an 
		/// encrypter.</param>
		/// <param name="mode">The Cipher Mode to use.</param>
		/// <param name="padding">The Padding mode to use.</param>
		/// <param name="feedbackSize">The Feedback Size to use.</param>
		public TripleDesTransform(byte[] key, byte[] iv, bool forEncrypt, CipherMode mode, PaddingMode padding, int feedbackSize) {
			encrypt = forEncrypt;

			// Native setup happens here, so provider and key failures throw PdfException from the
			// constructor.
			algorithm.Initialize(key, iv, forEncrypt, mode, padding, feedbackSize);
		}
		#endregion

		#region Public Functions
		/// <summary>
		/// Transforms the specified region of the input byte array and copies the 
		/// resulting transform to the specified region of the output byte array.
		/// Returns the number of bytes written.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			//use the internal functions
			if (encrypt)
				return algorithm.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			else
				return algorithm.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}
		/// <summary>
		/// Transforms the specified region of the input byte array and copies the 
		/// resulting transform to the specified region of the output byte array.
		/// Returns the transform.
		/// </summary>
		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			int byteswrote = 0;
			byte[] returnBytes, tempBuffer;

			// For CFB with no padding, a partial final block is zero-filled up to the feedback
			// size, transformed, then cut back. With 8-byte feedback and 13 input bytes, 16 bytes
			// are transformed and 13 are returned.
			if (algorithm.GetCipherMode() == CipherMode.CFB && algorithm.GetPaddingMode() == PaddingMode.None) {
				int blockSize = algorithm.GetFeedbackSize();

				if (inputCount % blockSize != 0) {
					byte[] tempInput = new byte[(inputCount / blockSize + 1) * blockSize];
					Array.Copy(inputBuffer, inputOffset, tempInput, 0, inputCount);

					tempBuffer = new byte[tempInput.Length];
					if (encrypt)
						byteswrote = algorithm.EncryptBlocks(tempInput, 0, tempInput.Length, tempBuffer, 0, true);
					else
						byteswrote = algorithm.DecryptBlocks(tempInput, 0, tempInput.Length, tempBuffer, 0, true);
					
					returnBytes = new byte[inputCount];
					Array.Copy(tempBuffer, 0, returnBytes, 0, inputCount);

					return returnBytes;
				}
			}

			if (encrypt) {
				// The extra 8 bytes hold the one padding block. This covers the engine's
				// requirement of count plus 8 minus remainder.
				tempBuffer = new byte[inputCount + 8];
				byteswrote = algorithm.EncryptBlocks(inputBuffer, inputOffset, inputCount, tempBuffer, 0, true);

			} else {
				// Decrypted output is never longer than its input.
				tempBuffer = new byte[inputCount]; 
				byteswrote = algorithm.DecryptBlocks(inputBuffer, inputOffset, inputCount, tempBuffer, 0, true);

			}

			// The result is trimmed to the bytes actually written, which after decryption is the
			// length with padding removed.
			returnBytes = new byte[byteswrote];
			Array.Copy(tempBuffer, 0, returnBytes, 0, byteswrote);

			return returnBytes;

		}
		/// <summary>
		/// Free up all unmanaged memory used by this object
		/// </summary>
		public void Dispose() {
			// Dispose releases the engine's handles. The engine keeps its own finalizer in case
			// Dispose is never called.
			algorithm.ReleaseNativeHandles();
			GC.SuppressFinalize(this);
		}
		#endregion
		#region Private members
		private bool encrypt;
		private NativeTripleDesEngine algorithm = new NativeTripleDesEngine();
		#endregion
    }
}
