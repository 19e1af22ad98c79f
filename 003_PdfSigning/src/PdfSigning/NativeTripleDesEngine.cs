/*
 * Wraps the Windows CNG 3DES provider for block encryption and decryption. Initialize must run
 * first: it opens the provider, sets the chaining mode and, for CFB, the feedback size, then
 * imports the key. EncryptBlocks and DecryptBlocks then share that key handle, the IV buffer and
 * the padding and feedback settings. EncryptBlocks pads only the final block and DecryptBlocks
 * strips padding only on the last call. ReleaseNativeHandles, or the finalizer, frees the native
 * handles.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfSigning
{
	/// <summary>
	/// Internal class that acts as Wrapper for cryptography.
	/// </summary>
	internal partial class NativeTripleDesEngine
	{
		#region Constructor / Destructor
		/// <summary>
		/// Dispose pointers on destructor.
		/// </summary>
		~NativeTripleDesEngine() {
			//free resources
			ReleaseResources(false);
		}
		#endregion

		#region Members
		/// <summary>
		/// Internal block size of the algorithm.
		/// </summary>
		public const int DefaultFeedbackSize = 8;

		/// <summary>
		/// Provider status compared against the result of setting the CFB message block length.
		/// </summary>
		private const int StatusNotSupported = unchecked((int)0xC00000BB);
	    #endregion

		#region Internal members
		/// <summary>
		/// Initializes the Algorithm for Encryption / Decryption.
		/// </summary>
		public void Initialize(byte[] key, byte[] iv, bool forEncrypt, CipherMode mode, PaddingMode padding, int feedbackBits) {
			int retVal = 0;
			//set the mode and padding
			paddingMode = padding;
			cipherMode = mode;

			// A 16-byte two-key value becomes 24 bytes laid out K1 K2 K1: bytes 0–15 are copied,
			// then bytes 0–7 again fill bytes 16–23. Keys of any other length pass through
			// unchanged.
			if (key.Length == 16) {
				//convert this to a 192 bit key by repeating the first 8 bytes of the 128 bit key as the last 8 bytes
				byte[] _24ByteKey = new byte[24];
				Array.Copy(key, 0, _24ByteKey, 0, 16);
				Array.Copy(key, 0, _24ByteKey, 16, 8);
				key = _24ByteKey;
			}

			if (mode == CipherMode.ECB) {
				//no use of IV in ECB
				ivBuffer = null;
				ivLength = 0;
			} else {
				//for eveything but ECB we need an IV
				ivBuffer = new byte[8];
				ivLength = 8;

				// The IV buffer is always 8 bytes; a shorter iv leaves the trailing bytes zero.
				CoreUtilities.CopyBytes(iv, 0, ivBuffer, 0, iv.Length);
			}


			//Open the 3DES provider
			retVal = BCryptNative2.OpenAlgorithmProvider(out providerHandle, "3DES", null, 0);

			if (retVal != 0) {
				//Failed to open 3DES algorithm provider
				throw new PdfException(1003, "Cannot open 3DES algorithm provider.");
			}

			//set the chaining mode of the provider
			byte[] modeBytes;
			// CNG takes the chaining mode as a UTF-16 string, so the mode name is encoded with
			// Encoding.Unicode.
			if (mode == CipherMode.CBC) {
				modeBytes = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeCbc);
			} else if (mode == CipherMode.ECB) {
				modeBytes = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeEcb);
			} else if (mode == CipherMode.CFB) {
				modeBytes = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeCfb);
			} else if (mode == (CipherMode)6) {
				modeBytes = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeEcb);
            } else {
				throw new PdfException(1001, "Invalid cipher mode.");
			}
			BCryptNative2.SetProperty(providerHandle, BCryptNative2.ChainingModeProperty, modeBytes);			

			if (mode == CipherMode.CFB) {
				// The feedback size is stored in bytes: 8 bits gives 1 and 64 bits gives 8.
				feedbackSize = feedbackBits / 8;
				byte[] feedbackBytes = BitConverter.GetBytes(feedbackSize);
				retVal = BCryptNative2.SetProperty(providerHandle, BCryptNative2.MessageBlockLengthProperty, feedbackBytes, 0);
				// When the provider reports the block length as unsupported, only a requested size
				// equal to the default block size is an error; any other size continues with the
				// stored feedbackSize.
				if (retVal == StatusNotSupported) {
					if (feedbackSize == DefaultFeedbackSize)
						throw new PdfException(1001, "CFB 128 cipher mode is not supported.");
				} 
				else if (retVal != 0) {
					//can't set cipher mode
					throw new PdfException(1001, "Failed to set cipher mode. Error code: " + retVal.ToString());
				}
			} 
			else
				feedbackSize = DefaultFeedbackSize;

			// Runs before the new key object and key handle are assigned, so a repeated Initialize
			// doesn't reuse the earlier key.
			ReleaseKey();

			//allocate unmanaged memory for key blob
			//Setup the key
			int keyLen = BitConverter.ToInt32(BCryptNative2.GetPropertyBytes(providerHandle, BCryptNative2.ObjectLengthProperty), 0);
			keyObject = Marshal.AllocHGlobal(keyLen);

            // Key blob layout: magic, a 4-byte version, a 4-byte key length and the key bytes. A
            // 24-byte key adds 32 bytes after the magic.
            byte[] bStruct = new byte[BCryptNative2.KeyDataBlobMagic.Length + 4 + 4 + key.Length];
            int offset = 0;

            CoreUtilities.CopyBytes(BCryptNative2.KeyDataBlobMagic, 0, bStruct, offset, BCryptNative2.KeyDataBlobMagic.Length);
            offset += BCryptNative2.KeyDataBlobMagic.Length;

            // Only the first byte of the 4-byte version field is set, to 1; the other three stay
            // zero.
            bStruct[offset] = 0x01;  // Version of the key blob
            offset += 4;  // Version is 4-bytes.

            CoreUtilities.CopyBytes(BitConverter.GetBytes(key.Length), 0, bStruct, offset, sizeof (Int32));
            offset += sizeof (Int32);

            CoreUtilities.CopyBytes(key, 0, bStruct, offset, key.Length);

			//import the key into the provider
			retVal = (int)BCryptNative2.BCryptImportKey(providerHandle, IntPtr.Zero, BCryptNative2.KeyDataBlob, out keyHandle, keyObject, keyLen, bStruct, bStruct.Length, 
				0u);

			if (retVal != 0) {
				//can't import the key
				throw new PdfException(1004, "Cannot import key. Error code: " + retVal.ToString());
			}
		}

		/// <summary>
		/// Get the Cipher Mode
		/// </summary>
		public CipherMode GetCipherMode() {
			return cipherMode;
		}

		/// <summary>
		/// Get the Padding Mode
		/// </summary>
		public PaddingMode GetPaddingMode() {
			return paddingMode;
		}

		/// <summary>
        /// Gets the feedback size of the algorithm
		/// </summary>
		public int GetFeedbackSize() {
			return feedbackSize;
		}

		/// <summary>
		/// Partially Encrypt / Fully encrypt the data using the native provider.
		/// </summary>
		/// <returns>The total number of bytes written to the output</returns>
		public int EncryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool lastBlock) {
			int retVal = 0;
			int remainder;

			// An unpadded CFB stream with a 1-byte feedback accepts any length, so nothing is held
			// back for a final block.
			if(paddingMode == PaddingMode.None && feedbackSize == 1)
				remainder = 0;
			else
				remainder = count % DefaultFeedbackSize;

			if (lastBlock) {
				if (remainder > 0 && paddingMode == PaddingMode.None) {
					throw new PdfException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				} else if (paddingMode != PaddingMode.None && output.Length - outputOffset < (count + feedbackSize - remainder)) {
					throw new PdfException(1005, "The output buffer is too small.");
				}
			} else {
				if (remainder > 0) {
					throw new PdfException(1005, "Length must be a multiple of InputBlockSize.");
				}
			}

			int byteswrote = 0;
			int bytesProcessed = 0;

			// Only whole blocks go through the loop. For count 20 the loop encrypts 16 bytes and
			// the final 4 wait for the padding step.
			int dataleft = count - remainder;

			byte[] tempInput = input;
			byte[] tempOutput = output;

			// Repeats until the provider has consumed every whole-block byte. When count is under
			// 8, dataleft is 0 and the loop is skipped.
			while (dataleft > byteswrote) {
				dataleft = count - remainder - byteswrote;

				// The native call reads from index 0, so a nonzero offset forces a copy of the
				// remaining input into a fresh array.
				if (inputOffset>0) {
					tempInput = new byte[dataleft];
					Array.Copy(input, inputOffset, tempInput, 0, tempInput.Length);
				}
				if (outputOffset > 0) {
					tempOutput = new byte[dataleft];
				}

				// ivBuffer is passed on every call so chaining carries on across calls and blocks.
				retVal = BCryptNative2.BCryptEncrypt(keyHandle, tempInput, dataleft, IntPtr.Zero, ivBuffer, ivLength, tempOutput, tempOutput.Length, out bytesProcessed, 0);

				if (retVal != 0) {
					throw new PdfException(1005, "Encrypt Error: " + retVal.ToString());
				}

				// With a zero offset the provider wrote straight into the caller's output;
				// otherwise the result is copied in. Both offsets then advance so the padded block
				// lands right after.
				if (outputOffset > 0) {
					Array.Copy(tempOutput, 0, output, outputOffset, bytesProcessed);
				}

                byteswrote += bytesProcessed;
                inputOffset += bytesProcessed;
                outputOffset += bytesProcessed;
			}

            //encrypt the final padded block
			if (lastBlock && paddingMode != PaddingMode.None) {
				tempInput = new byte[DefaultFeedbackSize];
				// inputOffset now points at the trailing remainder bytes, which start the final
				// padded block.
				Array.Copy(input, inputOffset, tempInput, 0, remainder);

				CngSymmetricCipher.ApplyPadding(tempInput, remainder, DefaultFeedbackSize - remainder, paddingMode);

				// Encrypts the padded block in place, reusing tempInput as the output buffer.
				retVal = BCryptNative2.BCryptEncrypt(keyHandle, tempInput, tempInput.Length, IntPtr.Zero, ivBuffer, ivLength, tempInput, tempInput.Length, out bytesProcessed, 0);

				if (retVal != 0) {
					throw new PdfException(1005, "Encrypt Error: " + retVal.ToString());
				}
				Array.Copy(tempInput, 0, output, outputOffset, bytesProcessed);

				byteswrote += bytesProcessed;
			}

			return byteswrote;
		}
		/// <summary>
		/// Partially Decrypt / Fully decrypt the data using the native provider.
		/// </summary>
		/// <returns>The total number of bytes written to the output</returns>
		public int DecryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool lastBlock) {
            // Empty input returns 0 before any size checks or native calls.
            if (count == 0)
                return 0;

			int retVal = 0;

			// On the last call the output must hold at least one feedback-sized block.
			if (lastBlock && (output.Length - outputOffset < feedbackSize)) {
				throw new PdfException(1005, "The output buffer is too small.");
			} if ((count % feedbackSize) > 0) {
				throw new PdfException(1005, "Length must be a multiple of InputBlockSize.");
			}

			int dataleft = count;
			int byteswrote = 0;
			int byteswritten = 0;

			byte[] tempInput = input;
			byte[] tempOutput = output;

			// Decrypts whole blocks. As in EncryptBlocks, nonzero offsets route data through
			// temporary arrays.
			while (dataleft > byteswrote) {
				dataleft = count - byteswrote;

				if (inputOffset>0) {
					tempInput = new byte[dataleft];
					Array.Copy(input, inputOffset, tempInput, 0, tempInput.Length);
				}

				if (outputOffset>0) {
					tempOutput = new byte[dataleft];
				}

				retVal = BCryptNative2.BCryptDecrypt(keyHandle, tempInput, dataleft, IntPtr.Zero, ivBuffer, ivLength, tempOutput, tempOutput.Length, out byteswritten, 0);

				if (retVal != 0) {
					throw new PdfException(1005, "Decrypt Error: " + retVal.ToString());
				}
				if (outputOffset>0) {
					// Decrypted bytes are placed at outputOffset plus the bytes written so far.
					Array.Copy(tempOutput, 0, output, outputOffset + byteswrote, byteswritten);
        		}

				byteswrote += byteswritten;
                inputOffset += byteswritten;
			}

			if (lastBlock && (paddingMode != PaddingMode.None)) {
				// Strips the padding from the decrypted region and copies the shorter result back
				// to outputOffset. For example, 24 decrypted bytes carrying 4 pad bytes return 20.
				tempOutput = CngSymmetricCipher.RemovePadding(output, outputOffset, byteswrote, paddingMode);
				Array.Copy(tempOutput, 0, output, outputOffset, tempOutput.Length);
				byteswrote = tempOutput.Length;
			}

			return byteswrote;
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		public void ReleaseNativeHandles() {
			// Suppressing finalization afterwards keeps the destructor from releasing the same
			// resources a second time.
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Private members
		private CipherMode cipherMode;
		private PaddingMode paddingMode;
		/// <summary>
		/// Null with length 0 in ECB; an 8-byte buffer in every other mode.
		/// </summary>
		private byte[] ivBuffer;

		private int ivLength;
        /// <summary>
        /// Stays at the 8-byte block size unless CFB sets it from feedbackBits.
        /// </summary>
        private int feedbackSize = DefaultFeedbackSize;

		/// <summary>
		/// Native handles, zero until Initialize assigns them.
		/// </summary>
		private IntPtr providerHandle = IntPtr.Zero;
		private IntPtr keyHandle = IntPtr.Zero;
		private IntPtr keyObject = IntPtr.Zero;
		#endregion
	}
}
