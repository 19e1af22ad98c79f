/*
 * Encrypts and decrypts with AES through the Windows CNG (BCrypt) API. ECB, CBC and CFB run
 * natively, CTR runs as ECB over a counter held in _iv, and XTS uses either the native XTS-AES
 * provider or a software scheme built from two AES-ECB keys. A caller first sets up a key with
 * InitializeKey, InitializeXtsKey or SetKeyWithBlockLength, then streams data through
 * EncryptBlocks or DecryptBlocks, which send XTS to TransformSectors; EncryptSector and
 * DecryptSector transform one buffer in place. Native handles and key-object memory live in
 * fields, so chaining state (IV, CTR keystream and offset, XTS sector position) carries over
 * between calls on one instance. ReleaseKey runs before each new key is imported, and Dispose or
 * the finalizer frees the rest.
 */
using nsoftware.Sys.Internal.Public;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace PdfSigning2 {
	internal partial class AesCngCipher {
		/// <summary>
		/// AES block size in bytes; it is also the IV length, the keystream block size and the XTS
		/// tweak size.
		/// </summary>
		public const int BlockSize = 16;
		/// <summary>
		/// Default XTS data-unit size in bytes, which InitializeKey and InitializeXtsKey pass to
		/// SetKeyWithBlockLength; with 16-byte blocks one unit spans 32 blocks.
		/// </summary>
		public const int XtsBlockLength = 512;
		/// <summary>
		/// CipherMode defines no members with the values 6 and 7, so these casts let CTR and XTS be
		/// chosen through the same CipherMode parameter as the built-in modes.
		/// </summary>
		private const CipherMode CtrMode = (CipherMode)6;
		private const CipherMode XtsMode = (CipherMode)7;
		/// <summary>
		/// Compared against the status returned when setting the CFB message block length, where
		/// the provider may reject the requested feedback size.
		/// </summary>
		private const int StatusNotSupported = -1073741637;
		private CipherMode _cipherMode;
		private PaddingMode _paddingMode;
		/// <summary>
		/// IV buffer passed to the BCrypt encrypt and decrypt calls; CNG writes the chaining value
		/// back into it, so CBC and CFB chains continue across calls. In CTR mode it is the counter
		/// that ProcessCtr encrypts and increments.
		/// </summary>
		private byte[] _iv;
		private int _ivLength;
		/// <summary>
		/// XTS sector (data-unit) number that EncryptBlocks and DecryptBlocks start from;
		/// TransformSectors advances it by the whole units it processed.
		/// </summary>
		private long _position;
		/// <summary>
		/// Bytes per XTS data unit; the software path in TransformSectors regenerates the tweak
		/// every _messageBlockLength / BlockSize blocks.
		/// </summary>
		private int _messageBlockLength;
		/// <summary>
		/// Granularity in bytes that callers must feed: the CFB feedback size in bytes for CFB,
		/// otherwise BlockSize.
		/// </summary>
		private int _inputBlockSize = BlockSize;
		private IntPtr _algorithmHandle = IntPtr.Zero;
		private IntPtr _keyHandle = IntPtr.Zero;
		/// <summary>
		/// Unmanaged memory that CNG uses as storage for _keyHandle; it has to stay allocated until
		/// the key is destroyed, which is why ReleaseKey destroys keys before freeing it.
		/// </summary>
		private IntPtr _keyObject = IntPtr.Zero;
		/// <summary>
		/// Second AES-ECB key, used only by the software XTS path to encrypt sector numbers into
		/// tweaks; it has its own key-object memory below.
		/// </summary>
		private IntPtr _tweakKeyHandle = IntPtr.Zero;
		private IntPtr _tweakKeyObject = IntPtr.Zero;
		/// <summary>
		/// Current CTR keystream block; together with _counterOffset it lets one block's keystream
		/// be split across calls of any length.
		/// </summary>
		private byte[] _keystream = new byte[16];
		public static bool IsAvailable;
		/// <summary>
		/// Static, so the choice between the native XTS-AES provider and the two-key software XTS
		/// applies to every instance.
		/// </summary>
		private static bool _nativeXts;
		/// <summary>
		/// Number of bytes of _keystream already consumed; zero means the next CTR byte needs a
		/// fresh keystream block.
		/// </summary>
		private int _counterOffset;

		/// <summary>
		/// Releases the native handles and memory if Dispose was never called.
		/// </summary>
		~AesCngCipher() {
			Dispose(false);
		}

		/// <summary>
		/// Holds no key until InitializeKey, InitializeXtsKey or SetKeyWithBlockLength has run;
		/// every transform needs one of these first.
		/// </summary>
		public AesCngCipher() {
		}
		/// <summary>
		/// Sets up a non-XTS key. It stores mode and padding, copies the IV into a 16-byte buffer
		/// (ECB keeps none), opens an AES provider, selects the chaining mode and imports the raw
		/// key as a key data blob. XTS goes to SetKeyWithBlockLength with the default 512-byte
		/// unit, and iv and feedbackSize are then not used.
		/// </summary>
		public void InitializeKey(byte[] key, byte[] iv, bool encrypting, CipherMode mode, PaddingMode padding, int feedbackSize) {
			int status = 0;
			_paddingMode = padding;
			_cipherMode = mode;
			if (_cipherMode == XtsMode) {
				SetKeyWithBlockLength(key, XtsBlockLength);
				return;
			}
			if (mode == CipherMode.ECB) {
				_iv = null;
				_ivLength = 0;
			}
			else {
				// Non-ECB modes read iv.Length, so they need a non-null IV.
				_iv = new byte[BlockSize];
				_ivLength = BlockSize;
				SystemUtilities.CopyBytes(iv, 0, _iv, 0, iv.Length);
			}
			status = BCryptNative.OpenAlgorithmProvider(out _algorithmHandle, "AES", null, 0);
			if (status != 0) {
				throw new EngineException(1003, "Cannot open AES algorithm provider.");
			}
			byte[] chainMode;
			if (mode == CipherMode.CBC) {
				chainMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCbc);
			}
			else if (mode == CipherMode.ECB) {
				chainMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
			}
			else if (mode == CipherMode.CFB) {
				chainMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCfb);
			}
			else if (mode == CtrMode) {
				chainMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
			}
			else {
				throw new EngineException(1001, "Invalid cipher mode.");
			}
			BCryptNative.SetProperty(_algorithmHandle, BCryptNative.ChainingModeProperty, chainMode);
			// For CFB the feedback size in bits becomes the message block length in bytes; e.g.
			// feedbackSize 8 gives 1-byte CFB and 128 gives 16.
			if (mode == CipherMode.CFB) {
				_inputBlockSize = feedbackSize / 8;
				byte[] blockLengthBytes = BitConverter.GetBytes(_inputBlockSize);
				status = BCryptNative.SetAlgorithmProperty(_algorithmHandle, BCryptNative.MessageBlockLengthProperty, blockLengthBytes, 0);
				// If the provider reports the size as unsupported, only a 16-byte request throws.
				// For other sizes that status is ignored and setup goes on, with _inputBlockSize
				// keeping the requested value.
				if (status == StatusNotSupported) {
					if (_inputBlockSize == BlockSize) {
						throw new EngineException(1001, "CFB 128 cipher mode is not supported.");
					}
				}
				else if (status != 0) {
					throw new EngineException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
				}
			}
			else {
				_inputBlockSize = BlockSize;
			}
			// Frees any key left from an earlier call on this instance before a new key object is
			// allocated.
			ReleaseKey();
			// The provider reports how many bytes its key object needs; that block is allocated
			// unmanaged and handed to ImportKey.
			int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(_algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
			_keyObject = Marshal.AllocHGlobal(objectLength);
			// Blob layout: magic, a 4-byte version field set to 1, the 4-byte key length, then the
			// key bytes; e.g. a 32-byte key adds 4 + 4 + 32 = 40 bytes after the magic.
			byte[] keyBlob = new byte[BCryptNative.KeyDataBlobMagic.Length + 4 + 4 + key.Length];
			int offset = 0;
			SystemUtilities.CopyBytes(BCryptNative.KeyDataBlobMagic, 0, keyBlob, offset, BCryptNative.KeyDataBlobMagic.Length);
			offset += BCryptNative.KeyDataBlobMagic.Length;
			// Only the low byte of the version field is written; the other three stay zero from
			// the array allocation, so the field reads as 1 in little-endian order.
			keyBlob[offset] = 1;
			offset += 4;
			SystemUtilities.CopyBytes(BitConverter.GetBytes(key.Length), 0, keyBlob, offset, 4);
			offset += 4;
			SystemUtilities.CopyBytes(key, 0, keyBlob, offset, key.Length);
			status = (int)BCryptNative.ImportKey(_algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out _keyHandle, _keyObject, objectLength, keyBlob, keyBlob.Length, 0u);
			if (status != 0) {
				throw new EngineException(1004, "Cannot import key. Error code: " + status.ToString());
			}
		}
		/// <summary>
		/// Sets up XTS with the default 512-byte data unit.
		/// </summary>
		public void InitializeXtsKey(byte[] key) {
			SetKeyWithBlockLength(key, XtsBlockLength);
		}
		/// <summary>
		/// Imports an XTS key and records blockLength as the data-unit size. With native XTS the
		/// whole key goes to the XTS-AES provider. Otherwise the first half becomes the data key
		/// and the second half the tweak key, both AES-ECB keys on one provider; e.g. a 64-byte key
		/// gives two 32-byte keys.
		/// </summary>
		public void SetKeyWithBlockLength(byte[] key, int blockLength) {
			ReleaseKey();
			// Setting the mode here makes EncryptBlocks and DecryptBlocks route every call to
			// TransformSectors.
			_cipherMode = XtsMode;
			_messageBlockLength = blockLength;
			if (_nativeXts) {
				if (BCryptNative.OpenAlgorithmProvider(out _algorithmHandle, "XTS-AES", null, 0) != 0) {
					throw new EngineException(1003, "Cannot open XTS-AES algorithm provider.");
				}
				if (BCryptNative.GenerateSymmetricKey(_algorithmHandle, out _keyHandle, null, 0, key, key.Length, 0) != 0) {
					throw new EngineException(1004, "Failed to generate symmetric key.");
				}
				byte[] lengthBytes = BitConverter.GetBytes(blockLength);
				// The data-unit size is a key property here, so it can only be set after the key
				// has been generated.
				if (BCryptNative.SetKeyProperty(_keyHandle, BCryptNative.MessageBlockLengthProperty, lengthBytes, lengthBytes.Length, 0) != 0) {
					throw new EngineException(1005, "Failed to set MessageBlockLength property.");
				}
			}
			else {
				byte[] dataKey = StringHelper.CopyRange(key, 0, key.Length / 2);
				byte[] tweakKey = StringHelper.CopyRange(key, key.Length / 2, key.Length / 2);
				int status = BCryptNative.OpenAlgorithmProvider(out _algorithmHandle, "AES", null, 0);
				if (status != 0) {
					throw new EngineException(1003, "Cannot open AES algorithm provider.");
				}
				BCryptNative.SetProperty(_algorithmHandle, BCryptNative.ChainingModeProperty, Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb));
				int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(_algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
				// Both keys use the provider's single object length, but each gets its own
				// unmanaged key object, which ReleaseKey frees.
				_keyObject = Marshal.AllocHGlobal(objectLength);
				ByteBuffer2 keyBlob = new ByteBuffer2();
				keyBlob.Append(BCryptNative.KeyDataBlobMagic);
				keyBlob.Append(new byte[] {
					1,
					0,
					0,
					0
				});
				// Same blob layout as in InitializeKey, built here for the data-key half.
				keyBlob.Write(BitConverter.GetBytes(dataKey.Length), 0, 4);
				keyBlob.Write(dataKey, 0, dataKey.Length);
				status = (int)BCryptNative.ImportKey(_algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out _keyHandle, _keyObject, objectLength, keyBlob.ToArray(), keyBlob.GetLength(), 0u);
				if (status != 0) {
					throw new EngineException(1004, "Cannot import key. Error code: " + status.ToString());
				}
				// The tweak key is imported the same way into its own handle; the software XTS
				// methods use it only to encrypt sector numbers.
				_tweakKeyObject = Marshal.AllocHGlobal(objectLength);
				ByteBuffer2 tweakBlob = new ByteBuffer2();
				tweakBlob.Append(BCryptNative.KeyDataBlobMagic);
				tweakBlob.Append(new byte[] {
					1,
					0,
					0,
					0
				});
				tweakBlob.Write(BitConverter.GetBytes(tweakKey.Length), 0, 4);
				tweakBlob.Write(tweakKey, 0, tweakKey.Length);
				status = (int)BCryptNative.ImportKey(_algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out _tweakKeyHandle, _tweakKeyObject, objectLength, tweakBlob.ToArray(), tweakBlob.GetLength(), 0u);
				if (status != 0) {
					throw new EngineException(1004, "Cannot import key. Error code: " + status.ToString());
				}
			}
		}
		public CipherMode GetCipherMode() {
			return _cipherMode;
		}
		public PaddingMode GetPaddingMode() {
			return _paddingMode;
		}
		/// <summary>
		/// Returns 16 for every mode except CFB, where it equals the feedback size in bytes.
		/// </summary>
		public int GetInputBlockSize() {
			return _inputBlockSize;
		}
		/// <summary>
		/// Encrypts count bytes from input into output and returns the bytes written. XTS goes to
		/// TransformSectors at the stored position, and unpadded CTR is a pure stream. Otherwise
		/// whole blocks go through BCrypt; on the final call with padding, the trailing partial
		/// block is padded to 16 bytes and encrypted too. E.g. count 37 gives 32 bytes from the
		/// loop plus one padded block, 48 in all.
		/// </summary>
		public int EncryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool final) {
			if (_cipherMode == XtsMode) {
				return TransformSectors(input, inputOffset, count, output, outputOffset, _position, true, final);
			}
			bool isCtr = _cipherMode == CtrMode;
			if (isCtr && _paddingMode == PaddingMode.None) {
				return ProcessCtr(input, inputOffset, count, output, outputOffset);
			}
			int status = 0;
			int remainder;
			// Unpadded 1-byte CFB accepts any length, so nothing is held back as a remainder.
			if (_paddingMode == PaddingMode.None && _inputBlockSize == 1) {
				remainder = 0;
			}
			else {
				remainder = count % BlockSize;
			}
			if (final) {
				if (remainder > 0 && _paddingMode == PaddingMode.None && !isCtr) {
					throw new EngineException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				}
				// The padded output needs room for count rounded up past the remainder; e.g. count
				// 37 (remainder 5) needs 37 + 16 - 5 = 48 bytes.
				if (_paddingMode != PaddingMode.None && output.Length - outputOffset < count + _inputBlockSize - remainder) {
					throw new EngineException(1005, "The output buffer is too small.");
				}
			}
			else if (remainder > 0) {
				throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
			}
			int processed = 0;
			int written = 0;
			int pending = count - remainder;
			byte[] source = input;
			byte[] target = output;
			// Normally one pass covers all pending bytes; if a call writes fewer, the loop goes on
			// from the advanced offsets.
			while (pending > processed) {
				pending = count - remainder - processed;
				if (isCtr) {
					written = ProcessCtr(input, inputOffset, pending, output, outputOffset);
				}
				else {
					// The native calls take arrays from index zero. An input with an offset is
					// therefore copied into a temporary array, and output for an offset is
					// collected in one and copied back.
					if (inputOffset > 0) {
						source = new byte[pending];
						Array.Copy(input, inputOffset, source, 0, source.Length);
					}
					if (outputOffset > 0) {
						target = new byte[pending];
					}
					status = BCryptNative.Encrypt(_keyHandle, source, pending, IntPtr.Zero, _iv, _ivLength, target, target.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
					if (outputOffset > 0) {
						Array.Copy(target, 0, output, outputOffset, written);
					}
				}
				processed += written;
				inputOffset += written;
				outputOffset += written;
			}
			// Padding step: the leftover bytes, possibly none, go into a zeroed 16-byte block.
			// ApplyPadding fills the rest, and the block is encrypted in place and appended after
			// the bulk output; with remainder 0, ApplyPadding gets all 16 bytes of room.
			if (final && _paddingMode != PaddingMode.None) {
				source = new byte[BlockSize];
				Array.Copy(input, inputOffset, source, 0, remainder);
				CngSymmetricProvider.ApplyPadding(source, remainder, BlockSize - remainder, _paddingMode);
				if (isCtr) {
					written = ProcessCtr(source, 0, source.Length, source, 0);
				}
				else {
					status = BCryptNative.Encrypt(_keyHandle, source, source.Length, IntPtr.Zero, _iv, _ivLength, source, source.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
				}
				Array.Copy(source, 0, output, outputOffset, written);
				processed += written;
			}
			return processed;
		}
		/// <summary>
		/// Reverses EncryptBlocks. count must be a multiple of _inputBlockSize and all of it is
		/// decrypted; on the final padded call RemovePadding trims the plaintext, so the return
		/// value is the unpadded length. Zero bytes return 0 before any check, and XTS and unpadded
		/// CTR return early as in EncryptBlocks.
		/// </summary>
		public int DecryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool final) {
			if (_cipherMode == XtsMode) {
				return TransformSectors(input, inputOffset, count, output, outputOffset, _position, false, final);
			}
			if (count == 0) {
				return 0;
			}
			bool isCtr = _cipherMode == CtrMode;
			if (isCtr && _paddingMode == PaddingMode.None) {
				return ProcessCtr(input, inputOffset, count, output, outputOffset);
			}
			int status = 0;
			// A final call must leave at least _inputBlockSize bytes of output space.
			if (final && output.Length - outputOffset < _inputBlockSize) {
				throw new EngineException(1005, "The output buffer is too small.");
			}
			if (count % _inputBlockSize > 0) {
				throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
			}
			int processed = 0;
			int written = 0;
			int pending = count;
			byte[] source = input;
			byte[] target = output;
			while (pending > processed) {
				pending = count - processed;
				if (isCtr) {
					// Output positions move by processed here, while outputOffset itself stays
					// fixed for the padding step below.
					written = ProcessCtr(input, inputOffset, pending, output, outputOffset + processed);
				}
				else {
					if (inputOffset > 0) {
						source = new byte[pending];
						Array.Copy(input, inputOffset, source, 0, source.Length);
					}
					if (outputOffset > 0) {
						target = new byte[pending];
					}
					status = BCryptNative.Decrypt(_keyHandle, source, pending, IntPtr.Zero, _iv, _ivLength, target, target.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Decrypt Error: " + status.ToString());
					}
					if (outputOffset > 0) {
						Array.Copy(target, 0, output, outputOffset + processed, written);
					}
				}
				processed += written;
				inputOffset += written;
			}
			if (final && _paddingMode != PaddingMode.None) {
				// RemovePadding reads the decrypted bytes at outputOffset and returns them without
				// padding; they are written back to the same place, and only their count is
				// reported.
				target = CngSymmetricProvider.RemovePadding(output, outputOffset, processed, _paddingMode);
				Array.Copy(target, 0, output, outputOffset, target.Length);
				processed = target.Length;
			}
			return processed;
		}
		/// <summary>
		/// XORs count bytes with the CTR keystream, taking at most the rest of the current
		/// keystream block per pass. _counterOffset and _keystream persist, so split calls continue
		/// mid-block; e.g. offset 10 and count 20 use 6 bytes, bump the counter, then use 14 bytes
		/// of a new block and leave the offset at 14.
		/// </summary>
		private int ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			int total = 0;
			while (count > 0) {
				// A fresh keystream block is the ECB encryption of a copy of the counter, so only
				// IncrementCounter ever changes _iv.
				if (_counterOffset == 0) {
					int written = 0;
					Array.Copy(_iv, 0, _keystream, 0, BlockSize);
					int status = BCryptNative.Encrypt(_keyHandle, _keystream, BlockSize, IntPtr.Zero, null, 0, _keystream, BlockSize, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "ProcessCTR Error: " + status.ToString());
					}
				}
				int start = _counterOffset;
				int chunk = BlockSize - start;
				// If the request ends inside this block, its keystream is kept for the next call.
				// If the request reaches the block end exactly or goes beyond it, the counter
				// moves on and the offset resets.
				if (chunk > count) {
					chunk = count;
					_counterOffset += chunk;
				}
				else {
					IncrementCounter(_iv, 1);
					_counterOffset = 0;
				}
				int end = start + chunk;
				for (int i = start; i < end; i++) {
					output[outputOffset++] = (byte)(_keystream[i] ^ input[inputOffset++]);
				}
				count -= chunk;
				total += chunk;
			}
			return total;
		}
		/// <summary>
		/// Adds amount to counter as one big-endian number spanning the whole array, wrapping to
		/// zero past all 0xFF bytes. The general branch adds one byte of amount per position and
		/// folds any carry back into amount; e.g. a last byte of 0xFF plus 2 gives 0x01, with a
		/// carry of 1 into the byte before it.
		/// </summary>
		private void IncrementCounter(byte[] counter, int amount) {
			if (amount == 1) {
				for (int i = counter.Length - 1; i >= 0; i--) {
					if ((counter[i] & 255) == 255) {
						counter[i] = 0;
					}
					else {
						counter[i] = (byte)(counter[i] + 1);
						break;
					}
				}
			}
			else {
				for (int i = counter.Length - 1; i >= 0; i--) {
					int addend = amount & 255;
					amount >>= 8;
					int current = counter[i];
					if (current + addend > 255) {
						counter[i] = (byte)(current + addend & 255);
						amount++;
					}
					else {
						counter[i] = (byte)(counter[i] + addend);
						if (amount == 0) {
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Sets the sector number that the next XTS EncryptBlocks or DecryptBlocks call starts at.
		/// </summary>
		public void SetPosition(long position) {
			_position = position;
		}
		/// <summary>
		/// Changes the data-unit size used for tweak regeneration and position counting. The native
		/// key gets the new value as well, so with native XTS the key must already exist.
		/// </summary>
		public void SetMessageBlockLength(int length) {
			_messageBlockLength = length;
			if (_nativeXts) {
				byte[] lengthBytes = BitConverter.GetBytes(length);
				if (BCryptNative.SetKeyProperty(_keyHandle, BCryptNative.MessageBlockLengthProperty, lengthBytes, lengthBytes.Length, 0) != 0) {
					throw new EngineException(1005, "Failed to set MessageBlockLength property.");
				}
			}
		}
		/// <summary>
		/// Encrypts or decrypts count bytes as XTS starting at data unit sector, and returns the
		/// bytes processed. _position advances by whole units only; e.g. 2048 bytes with 512-byte
		/// units add 4, while 256 bytes add 0. A trailing partial block is allowed only on the
		/// final call and is handled by ciphertext stealing.
		/// </summary>
		public int TransformSectors(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, long sector, bool encrypt, bool final) {
			if (count == 0) {
				return 0;
			}
			// XTS needs at least one full block, even when stealing.
			if (count < BlockSize) {
				throw new EngineException(1005, "Invalid Input.");
			}
			int written = 0;
			byte[] source = input;
			byte[] target = output;
			if (inputOffset > 0) {
				source = new byte[count];
				Array.Copy(input, inputOffset, source, 0, source.Length);
			}
			if (outputOffset > 0) {
				target = new byte[count];
			}
			if (_nativeXts) {
				// The native provider takes the starting sector as an 8-byte IV in BitConverter's
				// machine byte order.
				byte[] sectorBytes = BitConverter.GetBytes(sector);
				int nativeStatus;
				if (encrypt) {
					nativeStatus = BCryptNative.Encrypt(_keyHandle, source, count, IntPtr.Zero, sectorBytes, sectorBytes.Length, target, count, out written, 0);
				}
				else {
					nativeStatus = BCryptNative.Decrypt(_keyHandle, source, count, IntPtr.Zero, sectorBytes, sectorBytes.Length, target, count, out written, 0);
				}
				if (nativeStatus != 0) {
					throw new EngineException(1005, "Encrypt Error: " + nativeStatus.ToString());
				}
				if (outputOffset > 0) {
					Array.Copy(target, 0, output, outputOffset, count);
				}
				_position += written / _messageBlockLength;
				return written;
			}
			// Software XTS: tweaks for all blocks are computed first, then the full blocks go
			// through XOR, one ECB call and XOR again.
			long unit = sector;
			int status = 0;
			int processed = 0;
			int blockCount = count / BlockSize;
			int tailLength = count % BlockSize;
			if (tailLength > 0 && !final) {
				throw new EngineException(1005, "Length is not a multiple of InputBlockSize.");
			}
			// With a partial tail, the last full block joins the stealing step and is left out of
			// the bulk pass; e.g. count 40 gives blockCount 2, tailLength 8, fullBlocks 1.
			int fullBlocks = tailLength == 0 ? blockCount : blockCount - 1;
			byte[] tweak = new byte[BlockSize];
			// One tweak slot per started block: count 40 rounds up to 48 bytes, which is three
			// slots.
			byte[] tweaks = new byte[(count + BlockSize - 1) / BlockSize * BlockSize];
			int i = 0;
			// At each data-unit start (every 32 blocks for 512-byte units) the unit number is
			// written into a cleared block and encrypted with the tweak key. Each following block
			// uses the previous tweak advanced by MultiplyTweak.
			while (i < blockCount || i == 0) {
				if (i % (_messageBlockLength / BlockSize) == 0) {
					Array.Clear(tweak, 0, BlockSize);
					StringHelper.WriteInt64(unit++, tweak, 0, 8);
					status = BCryptNative.Encrypt(_tweakKeyHandle, tweak, tweak.Length, IntPtr.Zero, null, 0, tweak, tweak.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
				}
				Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);
				MultiplyTweak(tweak);
				i++;
			}
			// With a tail, the next tweak fills the extra slot after the full blocks, for the
			// stealing step.
			if (tailLength > 0) {
				Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);
			}
			i = 0;
			while (i < fullBlocks) {
				int blockOffset = i * BlockSize;
				for (int k = 0; k < BlockSize; k++) {
					target[blockOffset + k] = (byte)(source[blockOffset + k] ^ tweaks[blockOffset + k]);
				}
				i++;
			}
			if (encrypt) {
				status = BCryptNative.Encrypt(_keyHandle, target, fullBlocks * BlockSize, IntPtr.Zero, null, 0, target, fullBlocks * BlockSize, out written, 0);
			}
			else {
				status = BCryptNative.Decrypt(_keyHandle, target, fullBlocks * BlockSize, IntPtr.Zero, null, 0, target, fullBlocks * BlockSize, out written, 0);
			}
			if (status != 0) {
				throw new EngineException(1005, "Encrypt Error: " + status.ToString());
			}
			processed += written;
			i = 0;
			while (i < fullBlocks) {
				int blockOffset = i * BlockSize;
				for (int k = 0; k < BlockSize; k++) {
					target[blockOffset + k] ^= tweaks[blockOffset + k];
				}
				i++;
			}
			// Ciphertext stealing: the last full block is transformed with one tweak and its
			// leading tailLength bytes move to the tail position. The tail input plus that block's
			// remaining bytes then form a block, which is transformed with the other tweak and
			// stored in the last full block's place.
			if (tailLength != 0) {
				byte[] block = new byte[BlockSize];
				int firstTweakOffset;
				int secondTweakOffset;
				// Decryption uses the two final tweaks in the opposite order from encryption, so
				// it can undo the stealing.
				if (encrypt) {
					firstTweakOffset = fullBlocks * BlockSize;
					secondTweakOffset = (fullBlocks + 1) * BlockSize;
				}
				else {
					secondTweakOffset = fullBlocks * BlockSize;
					firstTweakOffset = (fullBlocks + 1) * BlockSize;
				}
				for (int k = 0; k < BlockSize; k++) {
					target[k + fullBlocks * BlockSize] = (byte)(source[k + fullBlocks * BlockSize] ^ tweaks[k + firstTweakOffset]);
				}
				Array.Copy(target, fullBlocks * BlockSize, block, 0, BlockSize);
				if (encrypt) {
					status = BCryptNative.Encrypt(_keyHandle, block, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out written, 0);
				}
				else {
					status = BCryptNative.Decrypt(_keyHandle, block, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out written, 0);
				}
				if (status != 0) {
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				processed += written;
				for (int k = 0; k < BlockSize; k++) {
					target[k + fullBlocks * BlockSize] = (byte)(block[k] ^ tweaks[k + firstTweakOffset]);
				}
				byte[] stolen = block;
				i = 0;
				while (i < tailLength) {
					stolen[i] = source[i + (fullBlocks + 1) * BlockSize];
					target[i + (fullBlocks + 1) * BlockSize] = target[i + fullBlocks * BlockSize];
					i++;
				}
				i = tailLength;
				while (i < BlockSize) {
					stolen[i] = target[i + fullBlocks * BlockSize];
					i++;
				}
				for (int k = 0; k < BlockSize; k++) {
					stolen[k] ^= tweaks[k + secondTweakOffset];
				}
				if (encrypt) {
					status = BCryptNative.Encrypt(_keyHandle, stolen, BlockSize, IntPtr.Zero, null, 0, stolen, BlockSize, out written, 0);
				}
				else {
					status = BCryptNative.Decrypt(_keyHandle, stolen, BlockSize, IntPtr.Zero, null, 0, stolen, BlockSize, out written, 0);
				}
				if (status != 0) {
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				// Counts the tail bytes; the full block written above was already counted, so
				// processed ends up equal to count.
				processed += tailLength;
				for (int k = 0; k < BlockSize; k++) {
					target[k + fullBlocks * BlockSize] = (byte)(stolen[k] ^ tweaks[k + secondTweakOffset]);
				}
			}
			_position += processed / _messageBlockLength;
			// Results built in the temporary array are copied to the caller's offset only now,
			// after every step has finished.
			if (outputOffset > 0) {
				Array.Copy(target, 0, output, outputOffset, count);
			}
			return processed;
		}
		/// <summary>
		/// Encrypts one whole sector in place with XTS, starting the tweak from sector and
		/// regenerating it every 32 blocks regardless of _messageBlockLength; _position is left
		/// unchanged.
		/// </summary>
		public void EncryptSector(byte[] data, long sector) {
			int written = 0;
			if (_nativeXts) {
				byte[] sectorBytes = BitConverter.GetBytes(sector);
				int status = BCryptNative.Encrypt(_keyHandle, data, data.Length, IntPtr.Zero, sectorBytes, sectorBytes.Length, data, data.Length, out written, 0);
				if (status != 0) {
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
			}
			else {
				long unit = sector;
				int status = 0;
				int blockCount = data.Length / BlockSize;
				int tailLength = data.Length % BlockSize;
				int fullBlocks = tailLength == 0 ? blockCount : blockCount - 1;
				byte[] tweak = null;
				byte[] tweaks = new byte[data.Length];
				// Tweaks are stored only for the full blocks, with at least one slot. After the
				// loop, tweak already holds the next value, which the stealing step below uses for
				// the last full block.
				for (int i = 0; i < fullBlocks || i == 0; i++) {
					if (i % 32 == 0) {
						tweak = new byte[BlockSize];
						byte[] tweakInput = new byte[BlockSize];
						// The sector number fills the first 8 bytes of a zeroed block, which is
						// then encrypted with the tweak key.
						byte[] unitBytes = StringHelper.ToLittleEndianBytes(unit++, 8);
						Array.Copy(unitBytes, 0, tweakInput, 0, unitBytes.Length);
						status = BCryptNative.Encrypt(_tweakKeyHandle, tweakInput, tweakInput.Length, IntPtr.Zero, null, 0, tweak, tweak.Length, out written, 0);
						if (status != 0) {
							throw new EngineException(1005, "Encrypt Error: " + status.ToString());
						}
					}
					Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);
					MultiplyTweak(tweak);
				}
				for (int i = 0; i < fullBlocks; i++) {
					int blockOffset = i * BlockSize;
					for (int k = 0; k < BlockSize; k++) {
						data[blockOffset + k] ^= tweaks[blockOffset + k];
					}
				}
				// The XORed full blocks are copied out and ECB-encrypted back into data from
				// offset zero.
				byte[] body = StringHelper.CopyRange(data, 0, fullBlocks * BlockSize);
				status = BCryptNative.Encrypt(_keyHandle, body, body.Length, IntPtr.Zero, null, 0, data, data.Length, out written, 0);
				if (status != 0) {
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				for (int i = 0; i < fullBlocks; i++) {
					int blockOffset = i * BlockSize;
					for (int k = 0; k < BlockSize; k++) {
						data[blockOffset + k] ^= tweaks[blockOffset + k];
					}
				}
				// Stealing as in TransformSectors, with the tweak advanced by MultiplyTweak
				// between the last full block and the stolen block.
				if (tailLength != 0) {
					byte[] buffer = new byte[BlockSize];
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] ^= tweak[k];
					}
					status = BCryptNative.Encrypt(_keyHandle, StringHelper.CopyRange(data, fullBlocks * BlockSize, BlockSize), BlockSize, IntPtr.Zero, null, 0, buffer, buffer.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] = (byte)(buffer[k] ^ tweak[k]);
					}
					MultiplyTweak(tweak);
					byte[] stolen = new byte[BlockSize];
					for (int k = 0; k < tailLength; k++) {
						stolen[k] = data[k + (fullBlocks + 1) * BlockSize];
						data[k + (fullBlocks + 1) * BlockSize] = data[k + fullBlocks * BlockSize];
					}
					for (int k = tailLength; k < BlockSize; k++) {
						stolen[k] = data[k + fullBlocks * BlockSize];
					}
					for (int k = 0; k < BlockSize; k++) {
						stolen[k] ^= tweak[k];
					}
					status = BCryptNative.Encrypt(_keyHandle, stolen, BlockSize, IntPtr.Zero, null, 0, buffer, buffer.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] = (byte)(buffer[k] ^ tweak[k]);
					}
				}
			}
		}
		/// <summary>
		/// Inverse of EncryptSector, in place and with the same 32-block tweak schedule.
		/// </summary>
		public void DecryptSector(byte[] data, long sector) {
			int written = 0;
			if (_nativeXts) {
				byte[] sectorBytes = BitConverter.GetBytes(sector);
				int status = BCryptNative.Decrypt(_keyHandle, data, data.Length, IntPtr.Zero, sectorBytes, sectorBytes.Length, data, data.Length, out written, 0);
				if (status != 0) {
					throw new EngineException(1005, "Decrypt Error: " + status.ToString());
				}
			}
			else {
				long unit = sector;
				int status = 0;
				int blockCount = data.Length / BlockSize;
				int tailLength = data.Length % BlockSize;
				int fullBlocks = tailLength == 0 ? blockCount : blockCount - 1;
				byte[] tweak = null;
				byte[] tweaks = new byte[data.Length];
				for (int i = 0; i < fullBlocks || i == 0; i++) {
					if (i % 32 == 0) {
						tweak = new byte[BlockSize];
						byte[] tweakInput = new byte[BlockSize];
						byte[] unitBytes = StringHelper.ToLittleEndianBytes(unit++, 8);
						Array.Copy(unitBytes, 0, tweakInput, 0, unitBytes.Length);
						status = BCryptNative.Encrypt(_tweakKeyHandle, tweakInput, tweakInput.Length, IntPtr.Zero, null, 0, tweak, tweak.Length, out written, 0);
						if (status != 0) {
							throw new EngineException(1005, "Encrypt Error: " + status.ToString());
						}
					}
					Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);
					MultiplyTweak(tweak);
				}
				for (int i = 0; i < fullBlocks; i++) {
					int blockOffset = i * BlockSize;
					for (int k = 0; k < BlockSize; k++) {
						data[blockOffset + k] ^= tweaks[blockOffset + k];
					}
				}
				byte[] body = StringHelper.CopyRange(data, 0, fullBlocks * BlockSize);
				status = BCryptNative.Decrypt(_keyHandle, body, body.Length, IntPtr.Zero, null, 0, data, data.Length, out written, 0);
				if (status != 0) {
					throw new EngineException(1005, "Encrypt Error: " + status.ToString());
				}
				for (int i = 0; i < fullBlocks; i++) {
					int blockOffset = i * BlockSize;
					for (int k = 0; k < BlockSize; k++) {
						data[blockOffset + k] ^= tweaks[blockOffset + k];
					}
				}
				if (tailLength != 0) {
					byte[] buffer = new byte[BlockSize];
					// Decryption swaps the final two tweaks: the advanced copy undoes the last
					// full ciphertext block, and the original tweak then undoes the rebuilt stolen
					// block.
					byte[] nextTweak = new byte[tweak.Length];
					Array.Copy(tweak, 0, nextTweak, 0, tweak.Length);
					MultiplyTweak(nextTweak);
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] ^= nextTweak[k];
					}
					status = BCryptNative.Decrypt(_keyHandle, StringHelper.CopyRange(data, fullBlocks * BlockSize, BlockSize), BlockSize, IntPtr.Zero, null, 0, buffer, buffer.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] = (byte)(buffer[k] ^ nextTweak[k]);
					}
					byte[] stolen = new byte[BlockSize];
					for (int k = 0; k < tailLength; k++) {
						stolen[k] = data[k + (fullBlocks + 1) * BlockSize];
						data[k + (fullBlocks + 1) * BlockSize] = data[k + fullBlocks * BlockSize];
					}
					for (int k = tailLength; k < BlockSize; k++) {
						stolen[k] = data[k + fullBlocks * BlockSize];
					}
					for (int k = 0; k < BlockSize; k++) {
						stolen[k] ^= tweak[k];
					}
					status = BCryptNative.Decrypt(_keyHandle, stolen, BlockSize, IntPtr.Zero, null, 0, buffer, buffer.Length, out written, 0);
					if (status != 0) {
						throw new EngineException(1005, "Encrypt Error: " + status.ToString());
					}
					for (int k = 0; k < BlockSize; k++) {
						data[k + fullBlocks * BlockSize] = (byte)(buffer[k] ^ tweak[k]);
					}
				}
			}
		}
		/// <summary>
		/// The per-block tweak step shared by all software XTS paths; the callers rely on
		/// SystemCrypto.Mul2 updating the array in place.
		/// </summary>
		private void MultiplyTweak(byte[] tweak) {
			SystemCrypto.Mul2(tweak);
		}
		/// <summary>
		/// Frees native resources now and removes this instance from finalization, since nothing is
		/// left for the finalizer.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Destroys the data and tweak keys and frees their key objects; the algorithm provider is
		/// kept for the next key.
		/// </summary>
		private void ReleaseKey() {
			BCryptNative.DestroyKey(ref _keyHandle);
			BCryptNative.DestroyKey(ref _tweakKeyHandle);
			if (_keyObject != IntPtr.Zero) {
				Marshal.FreeHGlobal(_keyObject);
				_keyObject = IntPtr.Zero;
			}
			if (_tweakKeyObject != IntPtr.Zero) {
				Marshal.FreeHGlobal(_tweakKeyObject);
				_tweakKeyObject = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Releases the keys and closes the algorithm provider; the same from Dispose and from the
		/// finalizer, since only native resources are held.
		/// </summary>
		private void Dispose(bool disposing) {
			ReleaseKey();
			BCryptNative.CloseAlgorithmProvider(ref _algorithmHandle);
		}
	}
}
