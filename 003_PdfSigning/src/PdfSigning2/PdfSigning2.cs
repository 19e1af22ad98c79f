/*
 * Provides a Triple-DES cipher through the .NET SymmetricAlgorithm and ICryptoTransform model, a
 * small BER/ASN.1 element decoder and encoder, and OCSP message structures read and written
 * through AsnParser and AsnBuilder. TripleDesAlgorithm builds a TripleDesTransform, which owns one
 * TripleDesNativeEngine. The engine's Initialize must run before EncryptBlocks or DecryptBlocks,
 * and Close releases its native handles. ASN.1 decoding is incremental: Decode returns the new
 * offset and sets complete only when the whole element was available, so a caller can call again
 * with a longer buffer. Constructed elements decode their children one at a time through
 * CreateChildElement, and the OCSP classes pair each Begin call with its matching End call on a
 * shared parser or builder.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using App.CertificateStorage;
using static PdfSigning2.StringHelper;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;


namespace PdfSigning2
{
	internal class TripleDesAlgorithm : ExtendedSymmetricAlgorithm
	{
		public TripleDesAlgorithm()
		{
			// Keys may be 128 or 192 bits (16 or 24 bytes), in steps of 64. The block size is
			// fixed at 64 bits, which is 8 bytes.
			base.LegalKeySizesValue = new KeySizes[] {new KeySizes(128, 192, 64)};
			base.LegalBlockSizesValue = new KeySizes[] {new KeySizes(0x40, 0x40, 0)};
			base.KeySizeValue = 192;
			base.BlockSizeValue = 0x40;
			base.FeedbackSizeValue = 0x40;
			base.ModeValue = CipherMode.CBC;
			base.PaddingValue = PaddingMode.None;
		}

		/// <summary>
		/// The transform receives the mode, padding and feedback size current at creation time, so
		/// changing them on the algorithm later does not affect a transform that already exists.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new TripleDesTransform(key, iv, encrypt: false, ModeValue, PaddingValue, FeedbackSize);
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new TripleDesTransform(key, iv, encrypt: true, ModeValue, PaddingValue, FeedbackSize);
		}

		public override void SetKey(byte[] key)
		{
			// A 16-byte two-key value K1|K2 is widened to the 24-byte form K1|K2|K1 by repeating
			// its first 8 bytes, so bytes 0..15 become 0..15 followed by 0..7.
			if (key.Length == 16)
			{
				byte[] expanded = new byte[24];
				Array.Copy(key, 0, expanded, 0, 16);
				Array.Copy(key, 0, expanded, 16, 8);
				key = expanded;
			}
			base.SetKey(key);
		}

		public override void GenerateIV()
		{
			// BlockSizeValue is 64 bits, so 64 / 8 gives an 8-byte random IV.
			SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override void GenerateKey()
		{
			// KeySizeValue defaults to 192 bits, so this generates 24 random bytes, which SetKey
			// passes through unchanged.
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}
	}


	internal class TripleDesTransform : ICryptoTransform, IDisposable
	{
		public int InputBlockSize => 0x40;

		public int OutputBlockSize => 0x40;

		public bool CanTransformMultipleBlocks => true;

		/// <summary>
		/// The native engine is created and keyed once in the constructor and is not reset, so each
		/// message needs a new transform.
		/// </summary>
		public bool CanReuseTransform => false;

		/// <summary>
		/// Owned exclusively by this transform. Dispose closes it and releases its native key and
		/// provider handles.
		/// </summary>
		private TripleDesNativeEngine engine = new TripleDesNativeEngine();

		private bool encrypting;

		public TripleDesTransform(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
			encrypting = encrypt;
			engine.Initialize(key, iv, encrypt, mode, padding, feedbackSize);
		}

		/// <summary>
		/// This is a non-final call. The engine throws unless the length is a whole number of
		/// blocks, except in the encrypt path with no padding and a 1-byte feedback size, where any
		/// length is accepted.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			if (encrypting)
			{
				return engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			}
			return engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			int written = 0;
			// CFB without padding can end on a partial block. The input is zero-filled up to the
			// next multiple of the feedback size, transformed, and cut back to the original
			// length. For example, with an 8-byte feedback size, 13 input bytes become 16, and the
			// first 13 output bytes are returned.
			if (engine.GetCipherMode() == CipherMode.CFB && engine.GetPaddingMode() == PaddingMode.None)
			{
				int blockSize = engine.GetFeedbackSize();
				if (inputCount % blockSize != 0)
				{
					byte[] padded = new byte[(inputCount / blockSize + 1) * blockSize];
					Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
					byte[] transformed = new byte[padded.Length];
					if (encrypting)
					{
						written = engine.EncryptBlocks(padded, 0, padded.Length, transformed, 0, true);
					}
					else
					{
						written = engine.DecryptBlocks(padded, 0, padded.Length, transformed, 0, true);
					}
					byte[] result = new byte[inputCount];
					Array.Copy(transformed, 0, result, 0, inputCount);
					return result;
				}
			}
			byte[] output;
			if (encrypting)
			{
				// Leaves room for one extra 8-byte block, because the engine's padding step always
				// appends a full padded block. With 16 input bytes, that block is pure padding and
				// the result is 24 bytes.
				output = new byte[inputCount + 8];
				written = engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, output, 0, true);
			}
			else
			{
				output = new byte[inputCount];
				written = engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, output, 0, true);
			}
			// Trims the buffer to the count the engine reports. This drops unused padding room
			// after encryption, or the removed padding after decryption.
			byte[] trimmed = new byte[written];
			Array.Copy(output, 0, trimmed, 0, written);
			return trimmed;
		}

		public void Dispose()
		{
			engine.Close();
			GC.SuppressFinalize(this);
		}
	}

	internal partial class TripleDesNativeEngine
	{
		/// <summary>
		/// Used as the cipher block length, and as the default feedback size, in bytes.
		/// </summary>
		public const int DesBlockSize = 8;

		/// <summary>
		/// Measured in bytes, not bits. In CFB mode it comes from the caller's feedback bits
		/// divided by 8. In every other mode it stays at 8.
		/// </summary>
		private int feedbackSize = 8;

		private CipherMode cipherMode;

		private PaddingMode paddingMode;

		/// <summary>
		/// Holds null in ECB mode and an 8-byte buffer otherwise. It is passed, together with
		/// ivLength, to every native encrypt and decrypt call.
		/// </summary>
		private byte[] ivBuffer;

		private int ivLength;

		/// <summary>
		/// These three handles stay non-zero between Initialize and release. keyObject is unmanaged
		/// memory that backs keyHandle.
		/// </summary>
		private IntPtr algorithmHandle = IntPtr.Zero;

		private IntPtr keyHandle = IntPtr.Zero;

		private IntPtr keyObject = IntPtr.Zero;

		/// <summary>
		/// The finalizer releases the native handles if Close was never called. Close suppresses
		/// the finalizer once it has done the same work.
		/// </summary>
		~TripleDesNativeEngine()
		{
			ReleaseResources(false);
		}

		public void Initialize(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackBits)
		{
			int status = 0;
			paddingMode = padding;
			cipherMode = mode;
			// Widens a 16-byte key the same way TripleDesAlgorithm.SetKey does. This also covers
			// keys passed straight to CreateEncryptor or CreateDecryptor, which never go through
			// SetKey.
			if (key.Length == 16)
			{
				byte[] expanded = new byte[24];
				Array.Copy(key, 0, expanded, 0, 16);
				Array.Copy(key, 0, expanded, 16, 8);
				key = expanded;
			}

			if (mode == CipherMode.ECB)
			{
				ivBuffer = null;
				ivLength = 0;
			}
			else
			{
				ivBuffer = new byte[8];
				ivLength = 8;
				// Copies iv.Length bytes into a fresh 8-byte buffer rather than keeping the
				// caller's array.
				SystemUtilities.CopyBytes(iv, 0, ivBuffer, 0, iv.Length);
			}
			// A status of 0 means success throughout this class. Any other value is turned into an
			// EngineException with its own code.
			status = BCryptNative.OpenAlgorithmProvider(out algorithmHandle, "3DES", null, 0);
			if (status != 0)
			{
				throw new EngineException(1003, "Cannot open 3DES algorithm provider.");
			}
			byte[] chainingMode;
			if (mode == CipherMode.CBC)
			{
				chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCbc);
			}
			else if (mode == CipherMode.ECB)
			{
				chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
			}
			else if (mode == CipherMode.CFB)
			{
				chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCfb);
			}
			else
			{
				// Besides CBC, ECB and CFB, only the raw mode value 6 is accepted, and it is given
				// ECB chaining. Every other mode is rejected with error 1001.
				if (mode != (CipherMode)6)
				{
					throw new EngineException(1001, "Invalid cipher mode.");
				}
				chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
			}
			BCryptNative.SetStringProperty(algorithmHandle, BCryptNative.ChainingModeProperty, chainingMode);
			if (mode == CipherMode.CFB)
			{
				// Converts the feedback size from bits to bytes. For example, 64 bits gives 8 and
				// 8 bits gives 1.
				feedbackSize = feedbackBits / 8;
				byte[] blockLength = BitConverter.GetBytes(feedbackSize);
				status = BCryptNative.SetProperty(algorithmHandle, BCryptNative.MessageBlockLengthProperty, blockLength, 0);
				switch (status)
				{
					// For this one status value, a feedback size of 8 bytes raises an error, while
					// any other size carries on with the provider's current setting. Any other
					// non-zero status always throws.
					case -1073741637:
					{
						if (feedbackSize == 8)
						{
							throw new EngineException(1001, "CFB 128 cipher mode is not supported.");
						}
						break;
					}
					default:
					{
						throw new EngineException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
					}
					case 0:
						{
							break;
						}
				}
			}
			else
			{
				feedbackSize = 8;
			}
			// Destroys any key from an earlier Initialize before a new key object is allocated, so
			// re-initialising does not leave the old handle and memory behind.
			ReleaseKey();
			// The provider reports how many bytes its key object needs. That buffer must remain
			// allocated for as long as keyHandle exists, and ReleaseKey frees it only after
			// destroying the key.
			int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
			keyObject = Marshal.AllocHGlobal(objectLength);
			// The blob consists of the fixed header, a 4-byte field, a 4-byte key length, and then
			// the key bytes. A 24-byte key gives the header length plus 32 bytes.
			byte[] keyBlob = new byte[BCryptNative.KeyDataBlobHeader.Length + 4 + 4 + key.Length];
			int offset = 0;
			SystemUtilities.CopyBytes(BCryptNative.KeyDataBlobHeader, 0, keyBlob, offset, BCryptNative.KeyDataBlobHeader.Length);
			offset += BCryptNative.KeyDataBlobHeader.Length;
			// Only the low byte of this 4-byte field is set to 1. The other three bytes keep the
			// array's zero value.
			keyBlob[offset] = 1;
			offset += 4;
			SystemUtilities.CopyBytes(BitConverter.GetBytes(key.Length), 0, keyBlob, offset, 4);
			offset += 4;
			SystemUtilities.CopyBytes(key, 0, keyBlob, offset, key.Length);
			status = (int)BCryptNative.ImportKey(algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlobType, out keyHandle, keyObject, objectLength, keyBlob, keyBlob.Length, 0u);
			if (status != 0)
			{
				throw new EngineException(1004, "Cannot import key. Error code: " + status.ToString());
			}
		}

		public CipherMode GetCipherMode() { return cipherMode; }

		public PaddingMode GetPaddingMode() { return paddingMode; }

		public int GetFeedbackSize() { return feedbackSize; }

		/// <summary>
		/// Returns the number of bytes written to output. This counts the whole blocks, plus the
		/// 8-byte padded block when final is set and padding is enabled.
		/// </summary>
		public int EncryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
		{
			int status = 0;
			int remainder;
			// With no padding and a 1-byte feedback size, every length counts as whole blocks.
			// Otherwise, any bytes beyond the last full 8-byte block are a remainder.
			if (paddingMode == PaddingMode.None && feedbackSize == 1)
			{
				remainder = 0;
			}
			else
			{
				remainder = inputCount % 8;
			}

			if (final)
			{
				if (remainder > 0 && paddingMode == PaddingMode.None)
				{
					throw new EngineException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				}
				// The output must hold the whole blocks plus one padded block. For 13 input bytes
				// with remainder 5 and a feedback size of 8, that is 13 + 8 - 5 = 16 bytes.
				if (paddingMode != PaddingMode.None && output.Length - outputOffset < inputCount + feedbackSize - remainder)
				{
					throw new EngineException(1005, "The output buffer is too small.");
				}
			}
			else if (remainder > 0)
			{
				throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
			}
			int processed = 0;
			int written = 0;
			int pending = inputCount - remainder;
			byte[] source = input;
			byte[] target = output;
			// Only whole blocks go through this loop. When an offset is non-zero, the data is
			// copied to or from temporary arrays that start at index 0, because the native call
			// receives bare arrays. After the first pass the offsets advance, so any further pass
			// uses those temporary copies.
			while (pending > processed)
			{
				pending = inputCount - remainder - processed;
				if (inputOffset > 0)
				{
					source = new byte[pending];
					Array.Copy(input, inputOffset, source, 0, source.Length);
				}
				if (outputOffset > 0)
				{
					target = new byte[pending];
				}
				status = BCryptNative.Encrypt(keyHandle, source, pending, IntPtr.Zero, ivBuffer, ivLength, target, target.Length, out written, 0);
				if (status != 0)
				{
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				if (outputOffset > 0)
				{
					Array.Copy(target, 0, output, outputOffset, written);
				}
				processed += written;
				inputOffset += written;
				outputOffset += written;
			}
			if (final && paddingMode != PaddingMode.None)
			{
				// The final remainder, which may be zero bytes, is padded out to a full 8-byte
				// block, encrypted in place, and appended after the whole blocks. A remainder of 0
				// therefore produces a block made entirely of padding.
				source = new byte[8];
				Array.Copy(input, inputOffset, source, 0, remainder);
				CngSymmetricProvider.ApplyPadding(source, remainder, 8 - remainder, paddingMode);
				status = BCryptNative.Encrypt(keyHandle, source, source.Length, IntPtr.Zero, ivBuffer, ivLength, source, source.Length, out written, 0);
				if (status != 0)
				{
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				Array.Copy(source, 0, output, outputOffset, written);
				processed += written;
			}
			return processed;
		}

		public int DecryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
		{
			// Empty input returns 0 immediately, before any size checks, even on a final call.
			if (inputCount == 0)
			{
				return 0;
			}
			int status = 0;
			if (final && output.Length - outputOffset < feedbackSize)
			{
				throw new EngineException(1005, "The output buffer is too small.");
			}
			// Ciphertext must be a whole number of feedback-size units. For CBC or ECB that means
			// multiples of 8 bytes, and for CFB with a 1-byte feedback size any length passes.
			if (inputCount % (feedbackSize) > 0)
			{
				throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
			}
			int processed = 0;
			int written = 0;
			int pending = inputCount;
			byte[] source = input;
			byte[] target = output;
			while (pending > processed)
			{
				pending = inputCount - processed;
				if (inputOffset > 0)
				{
					source = new byte[pending];
					Array.Copy(input, inputOffset, source, 0, source.Length);
				}
				if (outputOffset > 0)
				{
					target = new byte[pending];
				}
				status = BCryptNative.Decrypt(keyHandle, source, pending, IntPtr.Zero, ivBuffer, ivLength, target, target.Length, out written, 0);
				if (status != 0)
				{
					throw new EngineException(1005, "Decrypt Error: " + status.ToString());
				}
				if (outputOffset > 0)
				{
					// Unlike EncryptBlocks, outputOffset is not advanced. Each chunk is placed at
					// outputOffset + processed instead.
					Array.Copy(target, 0, output, outputOffset + processed, written);
				}
				processed += written;
				inputOffset += written;
			}
			if (final && paddingMode != PaddingMode.None)
			{
				// Padding is removed from the decrypted bytes at outputOffset, and the shorter
				// plaintext is copied back to the same place. The return value becomes the
				// plaintext length, not the ciphertext length.
				target = CngSymmetricProvider.RemovePadding(output, outputOffset, processed, paddingMode);
				Array.Copy(target, 0, output, outputOffset, target.Length);
				processed = target.Length;
			}
			return processed;
		}

		public void Close()
		{
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destroys the key and frees its key object; the algorithm provider is kept.
		/// </summary>
		private void ReleaseKey()
		{
			BCryptNative.DestroyKey(ref keyHandle);
			if (keyObject != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(keyObject);
				keyObject = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Releases the key and closes the algorithm provider, from Close and from the finalizer
		/// alike, since only native resources are held.
		/// </summary>
		private void ReleaseResources(bool disposing)
		{
			ReleaseKey();
			// The disposing flag is not consulted. Close and the finalizer perform the same
			// release.
			BCryptNative.CloseAlgorithmProvider(ref algorithmHandle);
		}
	}

	internal class Asn1Element
	{
		/// <summary>
		/// This error code is used when a decoded tag does not match expectedTag.
		/// </summary>
		public const int TypeMismatchErrorCode = 222;

		/// <summary>
		/// A static map from attribute OID strings to short labels, filled once in the static
		/// constructor and read through LookupOidName.
		/// </summary>
		public static Hashtable OidNames = new Hashtable();

		/// <summary>
		/// The number of tag and length bytes in the header. It is set only when a definite-length
		/// header finishes parsing, and HasRemainingContent relies on it.
		/// </summary>
		internal int headerLength;

		/// <summary>
		/// The tag byte actually read from the input. Compare expectedTag, which is used for
		/// encoding and for tag checks.
		/// </summary>
		internal int tag;

		/// <summary>
		/// The tag written by EncodeTo and expected by ValidateTag. Subclasses override the base
		/// value of 5 in their constructors.
		/// </summary>
		internal int expectedTag = 5;

		internal int contentLength;

		internal byte[] content = new byte[0];

		internal bool indefinite;

		internal bool headerParsed;

		internal bool complete;

		/// <summary>
		/// When false, Decode skips ValidateTag. Constructed parents clear this flag on each child
		/// before decoding it.
		/// </summary>
		internal bool checkTag = true;

		internal bool lengthKnown = true;

		/// <summary>
		/// The start and end offsets of the whole element, header included, within the buffer it
		/// was decoded from. GetEncodedSlice uses them.
		/// </summary>
		private int startOffset;

		private int endOffset;

		public virtual void EncodeTo(BerCodec writer)
		{
			writer.WriteBytes(content, expectedTag);
		}

		static Asn1Element()
		{
			SystemUtilities.SetSynchronized(OidNames, "1.2.840.113549.1.9.1", "E");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.3", "CN");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.6", "C");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.7", "L");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.8", "S");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.9", "STREET");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.10", "O");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.11", "OU");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.12", "T");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.17", "PostalCode");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.20", "Phone");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.4", "SN");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.42", "G");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.43", "I");
			SystemUtilities.SetSynchronized(OidNames, "0.9.2342.19200300.100.1.25", "DC");
			SystemUtilities.SetSynchronized(OidNames, "0.9.2342.19200300.100.1.1", "UID");
			SystemUtilities.SetSynchronized(OidNames, "2.5.4.5", "SERIALNUMBER");
		}

		public static string LookupOidName(string oid)
		{
			return (string)SystemUtilities.GetSynchronized(OidNames, oid);
		}

		/// <summary>
		/// Expects a complete element in one array. It takes the tag from byte 0 and treats
		/// everything after the length bytes as content, without checking the stated length. For 30
		/// 82 01 00 ..., the long form has 2 length bytes, so the content starts at index 4. This
		/// method does not set tag or complete.
		/// </summary>
		public void DecodeContents(byte[] encoded)
		{
			SetConstructed(true);
			SetTag(encoded[0] & 0xFF);
			int lengthByte = encoded[1] & 0xFF;
			if (lengthByte < 128)
			{
				content = SubArray(encoded, 2, encoded.Length - 2);
				return;
			}
			int lengthBytes = lengthByte & 127;
			content = SubArray(encoded, 2 + lengthBytes, encoded.Length - 2 - lengthBytes);
		}

		public void SetTag(int value)
		{
			expectedTag = value;
		}

		public void SetCheckTag(bool value)
		{
			checkTag = value;
		}

		public void SetConstructed(bool value)
		{
			lengthKnown = value;
		}

		public bool IsConstructed()
		{
			return lengthKnown;
		}

		/// <summary>
		/// Decodes from offset 0 and requires the whole element to be present. A truncated buffer
		/// raises error 447 instead of leaving a partial state.
		/// </summary>
		public void DecodeExact(byte[] data)
		{
			Decode(data, 0);
			if (!complete)
			{
				throw new EngineException(447, "No more data.");
			}
		}

		/// <summary>
		/// Can be called again on the same instance with a longer buffer. The header is parsed only
		/// once, and a finished element returns the offset unchanged. A definite zero-length
		/// element completes right after its header, without a tag check and without OnDecoded.
		/// </summary>
		public virtual int Decode(byte[] data, int offset)
		{
			if (complete)
			{
				return offset;
			}
			if (!headerParsed)
			{
				startOffset = offset;
				offset = DecodeHeader(data, offset);
				if (!headerParsed)
				{
					return offset;
				}
				if (!indefinite && contentLength == 0)
				{
					complete = true;
					endOffset = offset;
					return offset;
				}
				if (checkTag)
				{
					ValidateTag();
				}
			}
			offset = DecodeContent(data, offset);
			if (complete)
			{
				endOffset = offset;
				OnDecoded();
			}
			return offset;
		}

		/// <summary>
		/// The base element does not handle indefinite lengths. If the content is not yet fully in
		/// the buffer, the offset comes back unchanged and complete stays false, so the caller can
		/// retry with more data.
		/// </summary>
		protected internal virtual int DecodeContent(byte[] data, int offset)
		{
			if (indefinite)
			{
				throw new EngineException(PdfConstants.ErrorNotImplemented, "Not implemented.");
			}
			if (headerParsed && offset + contentLength <= data.Length)
			{
				content = SubArray(data, offset, contentLength);
				offset += contentLength;
				complete = true;
			}
			else
			{
				if (!headerParsed)
				{
					return offset;
				}
				if (contentLength + offset > data.Length)
				{
					return offset;
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		protected internal virtual void OnDecoded()
		{
		}

		/// <summary>
		/// Grows content by allocating a new array holding the old content followed by count bytes
		/// from data.
		/// </summary>
		protected internal void AppendContent(byte[] data, int offset, int count)
		{
			byte[] combined = new byte[content.Length + count];
			ArrayUtil.Copy(content, 0, combined, 0, content.Length);
			ArrayUtil.Copy(data, offset, combined, content.Length, count);
			content = combined;
		}

		/// <summary>
		/// Valid only after a complete decode from this same buffer, since the offsets refer to it.
		/// </summary>
		public byte[] GetEncodedSlice(byte[] data)
		{
			return SubArray(data, startOffset, endOffset - startOffset);
		}

		/// <summary>
		/// Returns the offset just past the header when the header is complete. With fewer than 2
		/// bytes available it returns the original offset. If the long-form length bytes are cut
		/// off, it steps back 2 bytes to the header start, so the next call reads the header again.
		/// </summary>
		public int DecodeHeader(byte[] data, int offset)
		{
			if (data.Length - offset < 2)
			{
				return offset;
			}
			tag = ReadByte(data, offset++);
			int headerSize = 1;
			// Multi-byte tags, where the low 5 bits of the tag byte are all set, are not
			// supported.
			if ((tag & 0x1F) == 31)
			{
				throw new EngineException(305, "Unsupported version.");
			}
			int lengthByte = ReadByte(data, offset++);
			headerSize++;
			// A tag byte and length byte that are both zero, ignoring bit 0x20, such as the pair
			// 00 00, mark the element complete at once with no content.
			complete = ((tag & -33) == 0 && (lengthByte & -33) == 0);
			if (complete)
			{
				return offset;
			}
			// Long form: the low 7 bits give the number of length bytes, with 0 meaning indefinite
			// length and at most 4 allowed. For 82 01 00, contentLength becomes 256 and headerSize
			// becomes 4.
			if ((lengthByte & 0x80) > 0)
			{
				lengthByte = (byte)(lengthByte & -129);
				indefinite = (lengthByte == 0);
				if (indefinite)
				{
					headerParsed = true;
					return offset;
				}
				if (lengthByte > 4)
				{
					throw new EngineException(446, "Error decoding.");
				}
				contentLength = 0;
				if (offset + lengthByte > data.Length)
				{
					return offset - 2;
				}
				for (int i = 0; i < lengthByte; i++)
				{
					contentLength = (contentLength << 8 | ReadByte(data, offset++));
					headerSize++;
				}
			}
			else
			{
				contentLength = lengthByte;
			}
			headerParsed = true;
			headerLength = headerSize;
			return offset;
		}

		protected internal int ReadByte(byte[] data, int offset)
		{
			return (int)data[offset] & 255;
		}

		/// <summary>
		/// Encodes through a new BerCodec on each call and returns the codec's Content bytes.
		/// </summary>
		public virtual byte[] GetEncoded()
		{
			return Serialize().Content;
		}

		public EncodeResult Serialize()
		{
			BerCodec asnWr = new BerCodec();
			EncodeTo(asnWr);
			return asnWr.EncodeToResult();
		}

		/// <summary>
		/// Bit 0x20 is ignored on both sides, so an expected tag of 0x10 also matches 0x30.
		/// </summary>
		protected internal void ValidateTag()
		{
			if ((tag & -33) != (expectedTag & -33))
			{
				throw new EngineException(TypeMismatchErrorCode, "ASN type mismatch. Expected: " + expectedTag.ToString() + " Found: " + tag.ToString());
			}
		}

		/// <summary>
		/// Adopts the tag that was read, so re-encoding writes the same tag the input had.
		/// </summary>
		public void UseReadTag()
		{
			expectedTag = tag;
		}

		/// <summary>
		/// For definite length this only marks the element complete. For indefinite length it needs
		/// two more bytes, stays incomplete if they are missing, and throws if they are not 00 00.
		/// </summary>
		public int ReadEndOfContents(byte[] data, int offset)
		{
			if (indefinite)
			{
				if (offset + 1 >= data.Length)
				{
					return offset;
				}
				if (ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0)
				{
					offset += 2;
				}
				else
				{
					throw new EngineException(446, "Error decoding.");
				}
			}
			complete = true;
			endOffset = offset;
			return offset;
		}

		public bool HasRemainingContent(byte[] data, int offset)
		{
			// For indefinite length, more children remain unless the next two bytes are 00 00; for
			// definite length, the check is the element's end offset.
			return indefinite ? (offset < data.Length && !(offset + 1 < data.Length && (int)data[offset] == 0 && (int)data[offset + 1] == 0)) : (offset < startOffset + headerLength + contentLength);
		}
	}

	internal class Asn1ImplicitElement : Asn1Element
	{
		/// <summary>
		/// Accepts any tag while decoding, and keeps the tag it read for later encoding.
		/// </summary>
		public Asn1ImplicitElement()
		{
			checkTag = false;
		}

		protected internal override void OnDecoded()
		{
			UseReadTag();
		}
	}

	internal class Asn1GenericElement : Asn1Element
	{
		public Asn1GenericElement()
		{
		}
	}

	internal class Asn1NullElement : Asn1Element
	{
		public Asn1NullElement()
		{
			expectedTag = 5;
		}

		public override void EncodeTo(BerCodec asnWr)
		{
			asnWr.WriteEmptyTag(expectedTag);
		}

		/// <summary>
		/// Reached only when the header did not complete the element, so any definite non-zero
		/// length is rejected as a malformed NULL.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			if (contentLength != 0)
			{
				throw new EngineException(446, "Error decoding: malformed NULL.");
			}
			return offset;
		}
	}

	internal class Asn1IntegerElement : Asn1Element
	{
		private const int MaxLength = 4;

		internal int intValue;

		public Asn1IntegerElement()
		{
			expectedTag = 2;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteIntegerWithTag(intValue, expectedTag);
		}

		/// <summary>
		/// Accepts at most 4 content bytes and sign-extends from the first one. For content FF 7F,
		/// the value starts at -1, stays -1 after FF, and becomes -129 after 7F.
		/// </summary>
		protected internal override void OnDecoded()
		{
			if (contentLength > 4)
			{
				throw new EngineException(446, "Error decoding.");
			}
			intValue = (content[0] & 0x80) != 0 ? -1 : 0;
			for (int i = 0; i < contentLength; i++)
			{
				intValue = intValue << 8 | (content[i] & 0xFF);
			}
		}
	}

	internal class Asn1BigIntegerElement : Asn1Element
	{
		public BigNumber ToBigInteger()
		{
			return new BigNumber(1, content);
		}

		public Asn1BigIntegerElement()
		{
			expectedTag = 2;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteBytesWithPadding(content, expectedTag);
		}
	}

	internal class Asn1ObjectIdentifierElement : Asn1Element
	{
		internal string oidString;

		public Asn1ObjectIdentifierElement()
		{
			expectedTag = 6;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteOidTagged(oidString, expectedTag);
		}

		protected internal override void OnDecoded()
		{
			oidString = FormatOid(DecodeSubidentifiers());
		}

		/// <summary>
		/// Each subidentifier is read in 7-bit groups, and a set high bit means more groups follow.
		/// Slot 0 is kept free, so the first value decoded is stored at index 1 and then split into
		/// the first two arcs. For content 2A 86 48, the values are 42 and 840, which become 1, 2,
		/// 840.
		/// </summary>
		private int[] DecodeSubidentifiers()
		{
			int count = 1;
			int[] values = new int[255];
			if (contentLength == 0)
			{
				throw new EngineException(446, "Error decoding.");
			}
			int position = 0;
			int remaining = contentLength;
			while (remaining > 0)
			{
				int value = 0;
				int current;
				do
				{
					current = (content[position++] & 0xFF);
					// This check runs before each 7-bit shift, so a subidentifier too long for an
					// int raises an error instead of wrapping.
					if ((value & 4261412864L) != 0L)
					{
						throw new EngineException(446, "Error decoding: subidentifier too loong.");
					}
					value = (value << 7) + (current & -129);
					remaining--;
				}
				while ((current & 128) != 0);
				// Index 0 is reserved, so at most 254 encoded subidentifiers fit into the 255
				// slots.
				if (count == 255)
				{
					throw new EngineException(446, "Error decoding: MaxObjID value (" + 255.ToString() + ") has been reached.");
				}
				values[count++] = value;
			}
			int[] result = new int[count];
			ArrayUtil.Copy(values, 0, result, 0, count);
			int first = result[1];
			result[0] = first / 40;
			result[1] = first % 40;
			return result;
		}

		private static string FormatOid(int[] parts)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = parts.Length;
			for (int i = 0; i < count; i++)
			{
				// Each arc is printed as an unsigned 32-bit value, so a negative int appears as a
				// large positive number.
				stringBuilder.Append(((long)(parts[i]) & 0xFFFFFFFFL));
				if (i < count - 1)
				{
					stringBuilder.Append('.');
				}
			}
			return stringBuilder.ToString();
		}
	}

	internal class Asn1PrintableStringElement : Asn1Element
	{
		internal string textValue = "";

		public Asn1PrintableStringElement()
		{
			expectedTag = 19;
		}

		public Asn1PrintableStringElement(string text)
		{
			expectedTag = 19;
			textValue = text;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteBytes(ToBytes(textValue), expectedTag);
		}

		protected internal override void OnDecoded()
		{
			textValue = FromBytes(content);
		}
	}

	internal class Asn1TimeElement : Asn1Element
	{
		internal string timeString = "";

		/// <summary>
		/// UTCTime (23) is the default tag, but tag checking is off, so GeneralizedTime (24) also
		/// decodes. OnDecoded then adopts whichever tag was read.
		/// </summary>
		public Asn1TimeElement()
		{
			expectedTag = 23;
			SetCheckTag(false);
		}

		public Asn1TimeElement(string time)
		{
			expectedTag = 23;
			timeString = time;
			SetCheckTag(false);
		}

		/// <summary>
		/// A 13-character value such as yyMMddHHmmssZ is encoded with tag 23. The longer
		/// four-digit-year form gets tag 24.
		/// </summary>
		public void SetToCurrentTime()
		{
			timeString = FormatCurrentTime();
			if (timeString.Length == 13)
			{
				expectedTag = 23;
				return;
			}
			expectedTag = 24;
		}

		private static string FormatCurrentTime()
		{
			string str = DateTime.UtcNow.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
			string str2 = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
			// Switches to the four-digit-year form once the current UTC year reaches 2050.
			if (DateTime.UtcNow.Year >= 2050)
			{
				return str2;
			}
			return str;
		}

		/// <summary>
		/// Returns the time with a four-digit year and no trailing Z. For UTCTime, two-digit years
		/// below 50 are placed in the 2000s and others in the 1900s, so 490101000000Z becomes
		/// 20490101000000. Any tag other than 23 or 24 throws.
		/// </summary>
		public string ToFullTimeString()
		{
			string text = "";
			if (expectedTag == 23 && timeString.Length == 13)
			{
				if (int.Parse(Substring(timeString, 0, 2)) < 50)
				{
					text = "20" + timeString;
				}
				else
				{
					text = "19" + timeString;
				}
			}
			else
			{
				if (expectedTag != 24)
				{
					throw new EngineException("Could not parse the ASN.1 Date.");
				}
				text = timeString;
			}
			if (!text.EndsWith("Z", StringComparison.Ordinal))
			{
				return text;
			}
			return TrimEnd(text, new char[] { 'Z' });
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteBytes(ToBytes(timeString), expectedTag);
		}

		protected internal override void OnDecoded()
		{
			timeString = FromBytes(content);
			expectedTag = tag;
		}
	}

	internal class Asn1OctetStringElement : Asn1Element
	{
		public Asn1OctetStringElement()
		{
			expectedTag = 4;
		}

		public Asn1OctetStringElement(byte[] value)
		{
			expectedTag = 4;
			content = value;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteBytes(content, expectedTag);
		}
	}

	internal class Asn1Ia5StringElement : Asn1OctetStringElement
	{
		public Asn1Ia5StringElement()
		{
			expectedTag = 22;
		}
	}

	internal class Asn1Utf8StringElement : Asn1Element
	{
		public Asn1Utf8StringElement()
		{
			expectedTag = 12;
		}

		public Asn1Utf8StringElement(byte[] value)
		{
			expectedTag = 12;
			content = value;
		}

		public override void EncodeTo(BerCodec writer)
		{
			writer.WriteBytes(content, expectedTag);
		}
	}

	internal class Asn1BitStringElement : Asn1Element
	{
		public Asn1BitStringElement()
		{
			expectedTag = 3;
		}

		public Asn1BitStringElement(byte[] value)
		{
			expectedTag = 3;
			content = value;
		}

		public override void EncodeTo(BerCodec writer)
		{
			// The first content byte must exist and be between 0 and 7. It gives the count of
			// unused bits in the last byte, so empty content cannot be encoded.
			if (content == null || content.Length == 0 || content[0] > 7)
			{
				throw new EngineException(445, "Error encoding.");
			}
			writer.WriteBytes(content, expectedTag);
		}
	}

	internal abstract class Asn1ConstructedElement : Asn1Element
	{
		internal ObjectList children = new ObjectList();

		/// <summary>
		/// consumedLength adds up the bytes taken by finished children across calls. childStart is
		/// the offset where the current child began.
		/// </summary>
		private int consumedLength;

		private int childStart;

		public Asn1ConstructedElement()
		{
			// Defaults to tag 49 (0x31). Subclasses supply their own encoding and child type.
			expectedTag = 49;
		}

		public abstract override void EncodeTo(BerCodec writer);

		public void AddChild(Asn1Element child)
		{
			children.Add(child);
		}

		public int ChildCount()
		{
			return children.Count;
		}

		public Asn1Element GetChild(int index)
		{
			return (Asn1Element)children[index];
		}

		/// <summary>
		/// Decoding resumes the last child if it was left incomplete by a short buffer. Otherwise
		/// it creates a new child through CreateChildElement. The children's tags are not checked;
		/// each child keeps the tag it read.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			while (!complete)
			{
				Asn1Element asn;
				int count = children.Count;
				if (count > 0 && !GetChild(count - 1).complete)
				{
					asn = GetChild(count - 1);
				}
				else
				{
					childStart = offset;
					asn = CreateChildElement();
					children.Add(asn);
				}
				asn.SetCheckTag(false);
				offset = asn.Decode(data, offset);
				if (!asn.complete)
				{
					return offset;
				}
				asn.UseReadTag();
				// The bytes the child actually took, including the end marker of an indefinite
				// child, count toward this element's length; completion is reached once the sum
				// covers contentLength, or on a 00 00 pair when the length is indefinite.
				offset = AdvanceChildLength(offset - childStart, data, offset);
			}
			return offset;
		}

		protected internal abstract Asn1Element CreateChildElement();

		/// <summary>
		/// The caller passes the length of the child just finished. For indefinite length, a
		/// following 00 00 pair is consumed and ends this element.
		/// </summary>
		protected internal int AdvanceChildLength(int length, byte[] data, int offset)
		{
			consumedLength += length;
			if (indefinite)
			{
				if (data.Length > offset + 1 && ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0)
				{
					complete = true;
					offset += 2;
				}
			}
			else if (consumedLength >= contentLength)
			{
				complete = true;
			}
			return offset;
		}
	}

	internal class OcspMessage
	{
		public OcspMessage()
		{
		}

		/// <summary>
		/// Reads an outer sequence whose children are context tags A0, A1 and A2, each wrapping a
		/// sequence of items. Each list is created on first use, so a repeated tag appends to the
		/// existing list. Any other tag raises error 446.
		/// </summary>
		public void Decode(AsnParser a)
		{
			a.BeginSequence();
			while (a.HasMoreChildren())
			{
				int elementTag = a.PeekTag();
				switch (elementTag)
				{
					case 0xA0:
					{
						if (CertIds == null)
						{
							CertIds = new System.Collections.Generic.List<OcspCertId>();
						}
						a.BeginElement(elementTag);
						a.BeginSequence();
						while (a.HasMoreChildren())
						{
							OcspCertId asnCRLEntry = new OcspCertId();
							asnCRLEntry.DecodeFrom(a);
							CertIds.Add(asnCRLEntry);
						}
						a.EndSequence();
						break;
					}
					case 0xA1:
					{
						if (Responses == null)
						{
							Responses = new System.Collections.Generic.List<OcspSingleResponse>();
						}
						a.BeginElement(elementTag);
						a.BeginSequence();
						while (a.HasMoreChildren())
						{
							OcspSingleResponse asnOCSPSingleResponse = new OcspSingleResponse();
							asnOCSPSingleResponse.DecodeFrom(a);
							Responses.Add(asnOCSPSingleResponse);
						}
						a.EndSequence();
						break;
					}
					case 0xA2:
					{
						if (Extensions == null)
						{
							Extensions = new System.Collections.Generic.List<OcspExtension>();
						}
						a.BeginElement(elementTag);
						a.BeginSequence();
						while (a.HasMoreChildren())
						{
							OcspExtension asnOCSPCertStatus = new OcspExtension();
							asnOCSPCertStatus.DecodeFrom(a);
							Extensions.Add(asnOCSPCertStatus);
						}
						a.EndSequence();
						break;
					}
					default:
					{
						throw new EngineException(446, "Invalid Asn tag.");
					}
				}
				a.EndElement();
			}
			a.EndSequence();
		}

		/// <summary>
		/// Only non-null lists are written, always in the order A0, A1, A2 (160, 161, 162). An
		/// empty but non-null list still produces an empty wrapped sequence.
		/// </summary>
		public void Encode(AsnBuilder a)
		{
			a.BeginSequence();
			if (CertIds != null)
			{
				a.BeginElement(160);
				a.BeginSequence();
				for (int i = 0; i < CertIds.Count; i++)
				{
					CertIds[i].EncodeTo(a);
				}
				a.EndSequence();
				a.EndElement();
			}
			if (Responses != null)
			{
				a.BeginElement(161);
				a.BeginSequence();
				for (int j = 0; j < Responses.Count; j++)
				{
					Responses[j].EncodeTo(a);
				}
				a.EndSequence();
				a.EndElement();
			}
			if (Extensions != null)
			{
				a.BeginElement(162);
				a.BeginSequence();
				for (int k = 0; k < Extensions.Count; k++)
				{
					Extensions[k].EncodeTo(a);
				}
				a.EndSequence();
				a.EndElement();
			}
			a.EndSequence();
		}

		public System.Collections.Generic.List<OcspCertId> CertIds;

		public System.Collections.Generic.List<OcspSingleResponse> Responses;

		public System.Collections.Generic.List<OcspExtension> Extensions;
	}

	internal class OcspCertId
	{
		public OcspCertId()
		{
		}

		/// <summary>
		/// The BeginRawData and EndRawData calls nest. The inner pair spans only
		/// hashAlgorithm.ReadFrom, and its result is stored in issuerNameHash. The outer pair spans
		/// the whole sequence, and its result is stored in rawBytes.
		/// </summary>
		public void DecodeFrom(AsnParser a)
		{
			a.BeginRawData();
			a.BeginSequence();
			a.BeginRawData();
			hashAlgorithm.ReadFrom(a);
			issuerNameHash = a.EndRawData();
			serialNumber.ReadFrom(a);
			issuerKeyHash = a.ReadBitString();
			a.EndSequence();
			rawBytes = a.EndRawData();
		}

		public void EncodeTo(AsnBuilder a)
		{
			// After a decode, rawBytes is non-empty, so the captured bytes are written back
			// verbatim instead of being rebuilt from the fields.
			if (rawBytes.Length != 0)
			{
				a.WriteRaw(rawBytes);
				return;
			}
			a.BeginSequence();
			hashAlgorithm.WriteTo(a);
			serialNumber.WriteTo(a);
			a.WriteBitString(issuerKeyHash);
			a.EndSequence();
		}

		public TbsRequest hashAlgorithm = new TbsRequest();

		public AlgorithmIdentifier serialNumber = new AlgorithmIdentifier();

		public byte[] issuerKeyHash = PdfConstants.EmptyBytes;

		public byte[] rawBytes = PdfConstants.EmptyBytes;

		public byte[] issuerNameHash = PdfConstants.EmptyBytes;
	}

	internal class OcspSingleResponse
	{
		public OcspResponseBytes ResponseBytes;

		public OcspSingleResponse()
		{
		}

		/// <summary>
		/// After the enumerated status, only an optional A0 element is read into ResponseBytes. A
		/// different next tag is left unread before EndSequence.
		/// </summary>
		public void DecodeFrom(AsnParser a)
		{
			a.BeginRawData();
			a.BeginSequence();
			status = a.ReadEnumerated();
			if (a.HasMoreChildren())
			{
				int elementTag = a.PeekTag();
				if (elementTag == 0xA0)
				{
					a.BeginElement(elementTag);
					ResponseBytes = new OcspResponseBytes();
					ResponseBytes.DecodeFrom(a);
					a.EndElement();
				}
			}
			a.EndSequence();
			rawEncoding = a.EndRawData();
		}

		public void EncodeTo(AsnBuilder a)
		{
			a.BeginSequence();
			a.WriteEnumerated(status);
			if (ResponseBytes != null)
			{
				a.BeginElement(0xA0);
				ResponseBytes.EncodeTo(a);
				a.EndElement();
			}
			a.EndSequence();
		}

		/// <summary>
		/// Maps status codes 0, 1, 2, 3, 5 and 6 to messages. Any other value, including 4 and the
		/// initial -1, gets the generic unknown-status text.
		/// </summary>
		public string GetStatusMessage()
		{
			switch (status)
			{
				case 0:
				return "OK";
				case 1:
				return "Illegal confirmation request";
				case 2:
				return "Internal error in issuer";
				case 3:
				return "Try again later";
				case 5:
				return "Must sign the request";
				case 6:
				return "Request unauthorized";
				default:
				return "Unknown response status: " + status.ToString();
			}
		}

		/// <summary>
		/// Stays -1 until DecodeFrom reads a status.
		/// </summary>
		public int status = -1;

		public byte[] rawEncoding = PdfConstants.EmptyBytes;
	}

	internal class OcspExtension
	{
		public string oid = "";

		public byte[] value = PdfConstants.EmptyBytes;

		public OcspExtension()
		{
		}

		public void DecodeFrom(AsnParser a)
		{
			a.BeginSequence();
			oid = a.ReadOid();
			// The extension value is kept as the raw next element and written back unchanged by
			// EncodeTo.
			value = a.ReadRawElement();
			a.EndSequence();
		}

		public void EncodeTo(AsnBuilder a)
		{
			a.BeginSequence();
			a.WriteOid(oid);
			a.WriteRaw(value);
			a.EndSequence();
		}
	}

	internal class OcspResponseBytes
	{
		public const string BasicOcspResponseType = "1.3.6.1.5.5.7.48.1.1";

		public BasicOcspResponse BasicResponse = new BasicOcspResponse();

		public string responseType = "";

		public OcspResponseBytes()
		{
		}

		/// <summary>
		/// Only the response type 1.3.6.1.5.5.7.48.1.1 is accepted. Its body is read from inside an
		/// element with tag 4, and any other type raises error 446.
		/// </summary>
		public void DecodeFrom(AsnParser a)
		{
			a.BeginSequence();
			responseType = a.ReadOid();
			if (responseType.Equals("1.3.6.1.5.5.7.48.1.1"))
			{
				a.BeginElement(4);
				BasicResponse.ReadFrom(a);
				a.EndElement();
			}
			else
			{
				throw new EngineException(446, "Unsupported OCSP response type: " + responseType);
			}
			a.EndSequence();
		}

		/// <summary>
		/// Always writes the basic response inside a tag-4 element, whatever responseType holds.
		/// </summary>
		public void EncodeTo(AsnBuilder a)
		{
			a.BeginSequence();
			a.WriteOid(responseType);
			a.BeginElement(4);
			BasicResponse.WriteTo(a);
			a.EndElement();
			a.EndSequence();
		}
	}
}
