/*
 * Performs AES encryption and decryption through the Windows CNG (BCrypt) API in ECB, CBC and CFB
 * modes, in a counter mode built on ECB, and in XTS. Initialize opens the provider, sets the
 * chaining mode and imports the key. For XTS it hands off to SetKey, which either uses the
 * platform XTS-AES provider or splits the key into a data key and a tweak key and runs XTS with
 * ciphertext stealing in managed code over ECB. Encrypt and Decrypt route each call by the stored
 * mode: XTS to ProcessXts, CTR through ProcessCtr, and the rest to BCryptEncrypt or BCryptDecrypt,
 * with padding applied or removed on the final call. The IV buffer, the CTR counter with its
 * keystream position, and the XTS data unit number all carry over between calls, so calls on one
 * instance must follow stream order. EncryptSector and DecryptSector transform a whole sector in
 * place under its own sector number, without reading or changing that running data unit number.
 */
using System;
using System.Text;

namespace PdfSigning
{
    internal partial class AesCipherTransform
    {
        /// <summary>
        /// One AES block in bytes; it is also the fixed length of the IV buffer, of the CTR counter
        /// and keystream block, and of each XTS tweak.
        /// </summary>
        public const int AesBlockSize = 16;
        /// <summary>
        /// Bytes per XTS data unit unless a caller of SetKey or SetMessageBlockLength gives another
        /// size; with 512 bytes the managed XTS path derives a new starting tweak every 512 / 16 =
        /// 32 blocks.
        /// </summary>
        public const int DefaultMessageBlockLength = 512;

        /// <summary>
        /// CipherMode has no named member for this value, so it serves only inside this class as
        /// the marker for counter mode.
        /// </summary>
        private const System.Security.Cryptography.CipherMode CtrMode = (System.Security.Cryptography.CipherMode)6;
        /// <summary>
        /// Marker for XTS in the same way; once _cipherMode holds it, Encrypt and Decrypt send all
        /// data to ProcessXts.
        /// </summary>
        private const System.Security.Cryptography.CipherMode XtsMode = (System.Security.Cryptography.CipherMode)7;
        /// <summary>
        /// Initialize compares the provider's status against this value to tell an unsupported CFB
        /// segment size apart from other failures.
        /// </summary>
        private const int StatusNotSupported = -1073741637;

        /// <summary>
        /// Set by Initialize or SetKey and read on every Encrypt and Decrypt call to choose the
        /// processing path.
        /// </summary>
        private System.Security.Cryptography.CipherMode _cipherMode;
        private System.Security.Cryptography.PaddingMode _paddingMode;
        private nint _algorithmHandle = nint.Zero;
        private nint _keyHandle = nint.Zero;
        /// <summary>
        /// Unmanaged memory passed to BCryptImportKey as the key object; its size comes from the
        /// provider's object length property, and it must stay allocated while _keyHandle is in
        /// use.
        /// </summary>
        private nint _keyObject = nint.Zero;
        /// <summary>
        /// Second AES key, used only by managed XTS to encrypt each data unit number into its
        /// starting tweak; it is imported only when SetKey takes the non-CNG branch.
        /// </summary>
        private nint _tweakKeyHandle = nint.Zero;
        private nint _tweakKeyObject = nint.Zero;
        /// <summary>
        /// For CBC and CFB, the chaining state that CNG updates on each call; for CTR, the counter
        /// itself, which IncrementCounter advances after each used keystream block; null in ECB
        /// mode.
        /// </summary>
        private byte[] _iv;
        private int _ivLength;
        /// <summary>
        /// Keystream block for CTR: the encrypted counter, XORed byte by byte into the data.
        /// </summary>
        private byte[] _counterBlock = new byte[AesBlockSize];
        /// <summary>
        /// Index of the next unused byte of _counterBlock; zero means a new keystream block must be
        /// generated, so a CTR stream split across calls at any byte boundary stays continuous.
        /// </summary>
        private int _counterOffset;
        /// <summary>
        /// Bytes per cipher step: 16, except in CFB, where it is the feedback size in bytes, such
        /// as 1 for 8-bit feedback.
        /// </summary>
        private int _blockSize = AesBlockSize;
        /// <summary>
        /// Data unit number for the next XTS Encrypt or Decrypt; ProcessXts adds the number of
        /// whole data units it processed, so consecutive calls continue the numbering.
        /// </summary>
        private long _dataUnitNumber;
        /// <summary>
        /// XTS data unit size in bytes; dividing it by 16 gives how many blocks share one tweak
        /// chain, and dividing processed bytes by it gives how far _dataUnitNumber advances.
        /// </summary>
        private int _messageBlockLength;
        public static bool LegacyMode;
        /// <summary>
        /// Static and so shared by every instance; it selects between the platform XTS-AES provider
        /// and managed XTS over ECB in SetKey, SetMessageBlockLength, ProcessXts and the sector
        /// methods.
        /// </summary>
        private static bool _useCngXts;

        /// <summary>
        /// Runs only when no caller invoked Dispose; it passes false, whereas the public Dispose
        /// passes true and then suppresses this finalizer.
        /// </summary>
        ~AesCipherTransform()
        {
            Dispose(false);
        }

        /// <summary>
        /// Configures the instance for one mode and imports the key; it must run before Encrypt or
        /// Decrypt. For XTS, iv and feedbackSize are not used, and the key goes to SetKey with the
        /// default 512-byte data unit.
        /// </summary>
        public void Initialize(byte[] key, byte[] iv, bool encrypt, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize)
        {
            int status = 0;

            _paddingMode = padding;
            _cipherMode = mode;
            if (_cipherMode == XtsMode)
            {
                SetKey(key, DefaultMessageBlockLength);
                return;
            }

            // ECB chains nothing, so no IV buffer is kept and every CNG call receives a null IV
            // with length 0.
            if (mode == System.Security.Cryptography.CipherMode.ECB)
            {
                _iv = null;
                _ivLength = 0;
            }
            else
            {
                // The IV buffer is always one block long and is a new array, so later chaining and
                // counter updates never write into the caller's iv.
                _iv = new byte[AesBlockSize];
                _ivLength = AesBlockSize;
                CoreUtilities.CopyBytes(iv, 0, _iv, 0, iv.Length);
            }

            // The provider handle must be open before the chaining mode and the object length can
            // be set or read on it.
            status = BCryptNative2.OpenAlgorithmProvider(out _algorithmHandle, "AES", null, 0);
            if (status != 0)
                throw new PdfException(1003, "Cannot open AES algorithm provider.");

            // CNG expects the chaining mode name as a UTF-16 string, which is why Encoding.Unicode
            // is used for every branch.
            byte[] chainingMode;
            if (mode == System.Security.Cryptography.CipherMode.CBC)
            {
                chainingMode = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeCbc);
            }
            else if (mode == System.Security.Cryptography.CipherMode.ECB)
            {
                chainingMode = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeEcb);
            }
            else if (mode == System.Security.Cryptography.CipherMode.CFB)
            {
                chainingMode = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeCfb);
            }
            else if (mode == CtrMode)
            {
                // Counter mode is built by hand in ProcessCtr, so the provider runs in plain ECB
                // and only ever encrypts single counter blocks.
                chainingMode = Encoding.Unicode.GetBytes(BCryptNative2.ChainModeEcb);
            }
            else
                throw new PdfException(1001, "Invalid cipher mode.");

            // Set on the provider before the key import below, so the key created from this handle
            // works in the chosen chaining mode.
            BCryptNative2.SetProperty(_algorithmHandle, BCryptNative2.ChainingModeProperty, chainingMode);

            int keyObjectLength;
            byte[] keyBlob;
            int offset;

            if (mode == System.Security.Cryptography.CipherMode.CFB)
            {
                // The CFB feedback size arrives in bits: 8 gives _blockSize 1, and 128 gives 16.
                _blockSize = feedbackSize / 8;

                byte[] blockLengthBytes = BitConverter.GetBytes(_blockSize);

                // The message block length property carries the CFB segment size to the provider.
                status = BCryptNative2.SetProperty(_algorithmHandle, BCryptNative2.MessageBlockLengthProperty, blockLengthBytes, 0);
                // An unsupported-property status stops setup only for a 16-byte segment; for any
                // other segment size this status is passed over and key import goes ahead.
                if (status == StatusNotSupported)
                {
                    if (_blockSize == AesBlockSize)
                        throw new PdfException(1001, "CFB 128 cipher mode is not supported.");
                }
                else if (status != 0)
                    throw new PdfException(1001, "Failed to set cipher mode. Error code: " + status);
            }
            else
                _blockSize = AesBlockSize;

            ReleaseHandles();
            // The object length property gives the byte size CNG needs for the key object buffer
            // allocated on the next line.
            keyObjectLength = BitConverter.ToInt32(BCryptNative2.GetPropertyBytes(_algorithmHandle, BCryptNative2.ObjectLengthProperty), 0);

            _keyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(keyObjectLength);
            // Key data blob layout: magic header, 4-byte version, 4-byte key length, then the key
            // bytes; a 32-byte key gives a blob of magic length + 4 + 4 + 32 bytes.
            keyBlob = new byte[BCryptNative2.KeyDataBlobMagic.Length + 4 + 4 + key.Length];
            offset = 0;
            CoreUtilities.CopyBytes(BCryptNative2.KeyDataBlobMagic, 0, keyBlob, offset, BCryptNative2.KeyDataBlobMagic.Length);
            offset += BCryptNative2.KeyDataBlobMagic.Length;
            // Only the low byte of the version field is written; the other three bytes stay zero
            // from array creation, which gives a little-endian 4-byte value of 1.
            keyBlob[offset] = 1; offset += 4;
            // BitConverter writes the key length in machine byte order.
            CoreUtilities.CopyBytes(BitConverter.GetBytes(key.Length), 0, keyBlob, offset, 4); offset += 4;
            CoreUtilities.CopyBytes(key, 0, keyBlob, offset, key.Length);

            // On success, _keyHandle becomes the handle that every BCryptEncrypt and BCryptDecrypt
            // call on this instance uses, backed by _keyObject.
            status = (int)BCryptNative2.BCryptImportKey(_algorithmHandle, nint.Zero, BCryptNative2.KeyDataBlob, out _keyHandle, _keyObject, keyObjectLength, keyBlob, keyBlob.Length, 0);
            if (status != 0)
                throw new PdfException(1004, "Cannot import key. Error code: " + status);

        }

        /// <summary>
        /// Sets an XTS key with the default 512-byte data unit.
        /// </summary>
        public void SetDefaultKey(byte[] key)
        {
            SetKey(key, DefaultMessageBlockLength);
        }

        /// <summary>
        /// Switches the instance to XTS and replaces any earlier mode and key. The key is double
        /// length: data key plus tweak key.
        /// </summary>
        public void SetKey(byte[] key, int messageBlockLength)
        {
            ReleaseHandles();
            _cipherMode = XtsMode;
            _messageBlockLength = messageBlockLength;

            // The platform provider takes the full double-length key and applies the data unit
            // size itself, so no separate tweak key is imported.
            if (_useCngXts)
            {
                if (BCryptNative2.OpenAlgorithmProvider(out _algorithmHandle, "XTS-AES", null, 0) != 0)
                    throw new PdfException(1003, "Cannot open XTS-AES algorithm provider.");

                if (BCryptNative2.GenerateSymmetricKey(_algorithmHandle, out _keyHandle, null, 0, key, key.Length, 0) != 0)
                    throw new PdfException(1004, "Failed to generate symmetric key.");

                byte[] blockLengthBytes = BitConverter.GetBytes(messageBlockLength);

                // In this path the data unit size is a property of the key handle, so it is set
                // right after the key is generated.
                if (BCryptNative2.SetKeyProperty(_keyHandle, BCryptNative2.MessageBlockLengthProperty, blockLengthBytes, blockLengthBytes.Length, 0) != 0)
                    throw new PdfException(1005, "Failed to set MessageBlockLength property.");
            }
            else
            {
                // Managed XTS: the first half encrypts the data, and the second half encrypts data
                // unit numbers into tweaks; a 64-byte key gives two 32-byte AES keys, and a
                // 32-byte key gives two 16-byte keys.
                byte[] dataKey = StringUtil.CopyRange(key, 0, key.Length / 2);
                byte[] tweakKey = StringUtil.CopyRange(key, key.Length / 2, key.Length / 2);
                int status = BCryptNative2.OpenAlgorithmProvider(out _algorithmHandle, "AES", null, 0);

                if (status != 0)
                    throw new PdfException(1003, "Cannot open AES algorithm provider.");

                // ECB, because the tweak XOR before and after each block happens in managed code,
                // and each block must be encrypted on its own.
                BCryptNative2.SetProperty(_algorithmHandle, BCryptNative2.ChainingModeProperty, System.Text.Encoding.Unicode.GetBytes(BCryptNative2.ChainModeEcb));

                // Both keys come from the same provider, so one object length serves both key
                // object buffers.
                int keyObjectLength = BitConverter.ToInt32(BCryptNative2.GetPropertyBytes(_algorithmHandle, BCryptNative2.ObjectLengthProperty), 0);

                _keyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(keyObjectLength);
                ByteBuffer dataKeyBlob = new ByteBuffer();
                dataKeyBlob.AppendAll(BCryptNative2.KeyDataBlobMagic);
                // Same blob layout as in Initialize: magic, version 1 as four little-endian bytes,
                // key length, key.
                dataKeyBlob.AppendAll(new byte[] { 1, 0, 0, 0 });
                dataKeyBlob.AppendRange(BitConverter.GetBytes(dataKey.Length), 0, 4);
                dataKeyBlob.AppendRange(dataKey, 0, dataKey.Length);

                status = (int)BCryptNative2.BCryptImportKey(_algorithmHandle, nint.Zero, BCryptNative2.KeyDataBlob, out _keyHandle, _keyObject, keyObjectLength, dataKeyBlob.ToByteArray(), dataKeyBlob.Size(), 0);

                if (status != 0)
                    throw new PdfException(1004, "Cannot import key. Error code: " + status);

                // The tweak key gets its own key object memory; the two imported keys never share
                // a buffer.
                _tweakKeyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(keyObjectLength);
                ByteBuffer tweakKeyBlob = new ByteBuffer();
                tweakKeyBlob.AppendAll(BCryptNative2.KeyDataBlobMagic);
                tweakKeyBlob.AppendAll(new byte[] { 1, 0, 0, 0 });
                tweakKeyBlob.AppendRange(BitConverter.GetBytes(tweakKey.Length), 0, 4);
                tweakKeyBlob.AppendRange(tweakKey, 0, tweakKey.Length);

                status = (int)BCryptNative2.BCryptImportKey(_algorithmHandle, nint.Zero, BCryptNative2.KeyDataBlob, out _tweakKeyHandle, _tweakKeyObject, keyObjectLength, tweakKeyBlob.ToByteArray(), tweakKeyBlob.Size(), 0);

                if (status != 0)
                    throw new PdfException(1004, "Cannot import key. Error code: " + status);
            }
        }

        public System.Security.Cryptography.CipherMode GetCipherMode()
        {
            return _cipherMode;
        }

        public System.Security.Cryptography.PaddingMode GetPaddingMode()
        {
            return _paddingMode;
        }

        public int GetBlockSize()
        {
            return _blockSize;
        }

        /// <summary>
        /// Encrypts inputCount bytes from input into output at outputOffset and returns the number
        /// of bytes written. Non-final calls must supply whole blocks; a final call with padding
        /// encrypts one extra padded block holding the remainder.
        /// </summary>
        public int Encrypt(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
        {
            if (_cipherMode == XtsMode)
                return ProcessXts(input, inputOffset, inputCount, output, outputOffset, _dataUnitNumber, true, final);

            // CTR with no padding acts as a pure stream, so any length is accepted on any call and
            // goes straight to ProcessCtr.
            bool isCtr = _cipherMode == CtrMode;
            if (isCtr && _paddingMode == System.Security.Cryptography.PaddingMode.None)
                return ProcessCtr(input, inputOffset, inputCount, output, outputOffset);

            int status = 0;
            int remainder;

            // With no padding and a 1-byte CFB segment, every length is a whole number of
            // segments, so no bytes are held back.
            if (_paddingMode == System.Security.Cryptography.PaddingMode.None && _blockSize == 1)
            {
                remainder = 0;
            }
            else
            {
                // Bytes after the last whole block: 40 input bytes give a remainder of 8. These
                // are handled only on a final call, through padding.
                remainder = inputCount % AesBlockSize;
            }

            if (final)
            {
                // CTR is exempt here because its keystream can be cut at any byte.
                if (remainder > 0 && _paddingMode == System.Security.Cryptography.PaddingMode.None && !isCtr)
                    throw new PdfException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");

                // Padded output needs the aligned part plus one padded block: 40 bytes with
                // remainder 8 need 40 + 16 - 8 = 48, and 32 bytes need 32 + 16 = 48, since a whole
                // block of padding is added.
                if (_paddingMode != System.Security.Cryptography.PaddingMode.None && output.Length - outputOffset < inputCount + _blockSize - remainder)
                    throw new PdfException(1005, "The output buffer is too small.");
            }
            else if (remainder > 0)
                throw new PdfException(1005, "Length must be a multiple of InputBlockSize.");

            int total = 0;
            int written = 0;
            // Only the block-aligned part enters the loop; when it is zero, as for input shorter
            // than a block, the loop is skipped and only the padding step runs.
            int chunkLength = inputCount - remainder;
            byte[] inputChunk = input, outputChunk = output;

            // The loop sends the whole aligned part in one pass; after it, total equals
            // chunkLength and the loop ends.
            while (chunkLength > total)
            {
                chunkLength = inputCount - remainder - total;
                if (isCtr)
                {
                    written = ProcessCtr(input, inputOffset, chunkLength, output, outputOffset);
                }
                else
                {
                    // The CNG call takes whole arrays with no offset, so a nonzero offset forces a
                    // temporary copy of the input, and the output is copied back into place after
                    // the call.
                    if (inputOffset > 0)
                    {
                        inputChunk = new byte[chunkLength];
                        Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
                    }
                    if (outputOffset > 0)
                    {
                        outputChunk = new byte[chunkLength];
                    }

                    // _iv is passed on every call so that CNG carries the chaining state in it
                    // from one call to the next; in ECB it is null with length 0.
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, inputChunk, chunkLength, nint.Zero, _iv, _ivLength, outputChunk, outputChunk.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);

                    if (outputOffset > 0)
                        Array.Copy(outputChunk, 0, output, outputOffset, written);
                }
                // Advancing the offsets leaves inputOffset at the first remainder byte, which the
                // padding step below reads from.
                total += written;
                inputOffset += written;
                outputOffset += written;
            }

            if (final && _paddingMode != System.Security.Cryptography.PaddingMode.None)
            {
                // The remainder is copied into a zeroed block, and padding fills it from index
                // remainder onward; with a remainder of 0, the whole block is padding.
                inputChunk = new byte[AesBlockSize];
                Array.Copy(input, inputOffset, inputChunk, 0, remainder);
                CngSymmetricCipher.ApplyPadding(inputChunk, remainder, AesBlockSize - remainder, _paddingMode);
                // Padded CTR also passes through ProcessCtr, here encrypting the padded block in
                // place.
                if (isCtr)
                    written = ProcessCtr(inputChunk, 0, inputChunk.Length, inputChunk, 0);
                else
                {
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, inputChunk, inputChunk.Length, nint.Zero, _iv, _ivLength, inputChunk, inputChunk.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                }
                // Exactly one padded block is appended right after the aligned output, and total
                // grows by its length.
                Array.Copy(inputChunk, 0, output, outputOffset, written);
                total += written;
            }
            return total;
        }

        /// <summary>
        /// Decrypts inputCount bytes into output at outputOffset and returns the number of bytes
        /// written; on a final call with padding, it returns the length after the padding is
        /// removed.
        /// </summary>
        public int Decrypt(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
        {
            if (_cipherMode == XtsMode)
                return ProcessXts(input, inputOffset, inputCount, output, outputOffset, _dataUnitNumber, false, final);

            // An empty call returns before the buffer-size and length checks below can reject it.
            if (inputCount == 0)
                return 0;

            bool isCtr = _cipherMode == CtrMode;
            if (isCtr && _paddingMode == System.Security.Cryptography.PaddingMode.None)
                return ProcessCtr(input, inputOffset, inputCount, output, outputOffset);

            int status = 0;

            // A final call needs room for at least one block in output.
            if (final && output.Length - outputOffset < _blockSize)
                throw new PdfException(1005, "The output buffer is too small.");

            // Every call, final or not, must supply whole units of _blockSize: 16 bytes, or the
            // CFB segment size.
            if (inputCount % _blockSize > 0)
                throw new PdfException(1005, "Length must be a multiple of InputBlockSize.");

            int total = 0, written = 0;
            int chunkLength = inputCount;
            byte[] inputChunk = input;
            byte[] outputChunk = output;

            // Same single-pass loop as in Encrypt; output lands at outputOffset + total, so it
            // begins exactly at outputOffset.
            while (chunkLength > total)
            {
                chunkLength = inputCount - total;
                if (isCtr)
                {
                    written = ProcessCtr(input, inputOffset, chunkLength, output, outputOffset + total);
                }
                else
                {
                    if (inputOffset > 0)
                    {
                        inputChunk = new byte[chunkLength];
                        Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
                    }
                    if (outputOffset > 0)
                    {
                        outputChunk = new byte[chunkLength];
                    }
                    // As in Encrypt, the IV buffer carries the CBC or CFB chaining state into the
                    // next call.
                    status = BCryptNative2.BCryptDecrypt(_keyHandle, inputChunk, chunkLength, nint.Zero, _iv, _ivLength, outputChunk, outputChunk.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Decrypt Error: " + status);

                    if (outputOffset > 0)
                        Array.Copy(outputChunk, 0, output, outputOffset + total, written);
                }
                // outputOffset itself never moves here; results are placed at outputOffset +
                // total, which the padding step relies on.
                total += written; inputOffset += written;
            }
            if (final && _paddingMode != System.Security.Cryptography.PaddingMode.None)
            {
                // Padding is stripped only after everything is decrypted, over total bytes
                // starting at outputOffset; the unpadded bytes are copied back to that start, and
                // total shrinks, so 48 decrypted bytes ending in a full padding block return 32.
                outputChunk = CngSymmetricCipher.RemovePadding(output, outputOffset, total, _paddingMode);
                Array.Copy(outputChunk, 0, output, outputOffset, outputChunk.Length);
                total = outputChunk.Length;
            }
            return total;
        }

        /// <summary>
        /// XORs count bytes with the keystream, continuing from _counterOffset, and returns count.
        /// From offset 0 with count 20: the first pass uses all 16 keystream bytes and advances the
        /// counter, and the second makes a new block, uses 4 bytes and leaves _counterOffset at 4
        /// for the next call.
        /// </summary>
        private int ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            int processed = 0;
            while (count > 0)
            {
                // The keystream is generated only when needed; a copy of the counter is encrypted,
                // so _iv keeps the plain counter for incrementing.
                if (_counterOffset == 0)
                {
                    int written = 0;
                    Array.Copy(_iv, 0, _counterBlock, 0, AesBlockSize);
                    int status = BCryptNative2.BCryptEncrypt(_keyHandle, _counterBlock, AesBlockSize, nint.Zero, null, 0, _counterBlock, AesBlockSize, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "ProcessCTR Error: " + status);
                }

                int start = _counterOffset;
                int length = AesBlockSize - start;

                // When fewer bytes are needed than remain in the keystream block, only those are
                // used and the position is kept; otherwise the block is used up, the counter
                // advances and the next block starts fresh.
                if (length > count)
                {
                    length = count;
                    _counterOffset += length;
                }
                else
                {
                    // The counter advances as soon as its block is fully used, even when count
                    // ends exactly here, so the next call starts on a new block.
                    IncrementCounter(_iv, 1);
                    _counterOffset = 0;
                }

                int end = start + length;
                for (int i = start; i < end; i++)
                {
                    output[outputOffset++] = (byte)(_counterBlock[i] ^ input[inputOffset++]);
                }

                count -= length; processed += length;
            }
            return processed;
        }

        /// <summary>
        /// Adds value to the counter, read as a big-endian unsigned number, and wraps around on
        /// overflow.
        /// </summary>
        private void IncrementCounter(byte[] counter, int value)
        {
            if (value == 1)
            {
                // Increment by one with carry: ...00 FF FF becomes ...01 00 00, and all FF bytes
                // wrap to all zero.
                for (int i = counter.Length - 1; i >= 0; i--)
                {
                    if ((counter[i] & 0xFF) == 0xFF)
                        counter[i] = 0;
                    else
                    {
                        counter[i]++;
                        break;
                    }
                }
                return;
            }

            // General path: adds value one low byte at a time from the last array byte, and turns
            // each byte overflow into an extra 1 on the remaining value; a last byte F0 plus 0x20
            // gives 10, and the byte before it gains 1.
            for (int i = counter.Length - 1; i >= 0; i--)
            {
                int addend = value & 0xFF;
                value >>= 8;
                int current = counter[i];
                if (current + addend > 0xff)
                {
                    counter[i] = (byte)((current + addend) & 0xFF);
                    value++;
                }
                else
                {
                    counter[i] += (byte)addend;
                    // Stops once no higher bytes of value and no carry remain.
                    if (value == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the data unit number that the next XTS Encrypt or Decrypt starts from; ProcessXts
        /// then advances it by itself.
        /// </summary>
        public void SetDataUnitNumber(long dataUnitNumber)
        {
            _dataUnitNumber = dataUnitNumber;
        }

        /// <summary>
        /// Changes the XTS data unit size; on the CNG path it also updates the key property, so a
        /// key from SetKey must already exist.
        /// </summary>
        public void SetMessageBlockLength(int messageBlockLength)
        {
            _messageBlockLength = messageBlockLength;
            if (_useCngXts)
            {
                byte[] blockLengthBytes = BitConverter.GetBytes(messageBlockLength);
                if (BCryptNative2.SetKeyProperty(_keyHandle, BCryptNative2.MessageBlockLengthProperty, blockLengthBytes, blockLengthBytes.Length, 0) != 0)
                    throw new PdfException(1005, "Failed to set MessageBlockLength property.");
            }
        }

        /// <summary>
        /// Runs XTS over count bytes from dataUnitNumber, using either the platform provider or
        /// managed xor-encrypt-xor with ciphertext stealing, and returns the number of bytes
        /// processed. It advances _dataUnitNumber by the whole data units processed.
        /// </summary>
        public int ProcessXts(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, long dataUnitNumber, bool encrypt, bool final)
        {
            if (count == 0)
                return 0;

            // XTS cannot take less than one block, because ciphertext stealing needs a full block
            // to borrow bytes from.
            if (count < AesBlockSize)
                throw new PdfException(1005, "Invalid Input.");

            int written = 0;
            byte[] source = input, target = output;

            // As in Encrypt, nonzero offsets force temporary arrays, because the CNG calls and the
            // index arithmetic below start at index 0.
            if (inputOffset > 0)
            {
                source = new byte[count];
                Array.Copy(input, inputOffset, source, 0, source.Length);
            }
            if (outputOffset > 0)
            {
                target = new byte[count];
            }

            int result;
            if (_useCngXts)
            {
                // On the CNG path, the data unit number in machine byte order is passed as the IV,
                // and the provider derives the tweaks itself.
                byte[] tweakBytes = BitConverter.GetBytes(dataUnitNumber);
                if (encrypt)
                    result = BCryptNative2.BCryptEncrypt(_keyHandle, source, count, nint.Zero, tweakBytes, tweakBytes.Length, target, count, out written, 0);
                else
                    result = BCryptNative2.BCryptDecrypt(_keyHandle, source, count, nint.Zero, tweakBytes, tweakBytes.Length, target, count, out written, 0);

                if (result != 0)
                    throw new PdfException(1005, "Encrypt Error: " + result);

                if (outputOffset > 0)
                    Array.Copy(target, 0, output, outputOffset, count);

                // Only whole data units advance the number: 1536 bytes with 512-byte units add 3,
                // and 100 bytes add 0.
                _dataUnitNumber += written / _messageBlockLength;

                return written;
            }

            long dataUnit = dataUnitNumber;
            int status = 0;

            int processed = 0;
            int blockCount = count / AesBlockSize;
            int tailLength = count % AesBlockSize;

            // A partial last block is allowed only on a final call, where ciphertext stealing
            // absorbs it.
            if (tailLength > 0 && !final)
                throw new PdfException(1005, "Length is not a multiple of InputBlockSize.");

            // With a tail, the last full block is kept out of the bulk pass because it takes part
            // in stealing: 40 bytes give blockCount 2, tailLength 8 and fullBlocks 1.
            int fullBlocks = (tailLength == 0) ? blockCount : blockCount - 1;
            byte[] tweak = new byte[AesBlockSize];
            // One 16-byte tweak slot per block, counting the tail as a block: 40 bytes give 48
            // bytes, which is slots 0 to 2.
            byte[] tweaks = new byte[((count + AesBlockSize - 1)/ AesBlockSize) * AesBlockSize];

            int i = 0;
            while (i < blockCount || i == 0)
            {
                // Every _messageBlockLength / 16 blocks (32 for 512 bytes), a new data unit
                // begins: the unit number is written into a zeroed block and encrypted with the
                // tweak key, and the post-increment readies the next unit's number.
                if (i % (_messageBlockLength / AesBlockSize) == 0)
                {
                    Array.Clear(tweak, 0, AesBlockSize);
                    StringUtil.WriteInt64(dataUnit++, tweak, 0, 8);
                    status = BCryptNative2.BCryptEncrypt(_tweakKeyHandle, tweak, tweak.Length, nint.Zero, null, 0, tweak, tweak.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                }

                Array.Copy(tweak, 0, tweaks, i * AesBlockSize, AesBlockSize);
                // After each slot is stored, the tweak advances to the next block's value, so slot
                // i always holds block i's tweak.
                MultiplyByAlpha(tweak);
                ++i;
            }
            // With a tail, the tweak advanced past the last full block fills the extra slot at
            // index blockCount, which is later used in stealing.
            if (tailLength > 0)
            {
                Array.Copy(tweak, 0, tweaks, i * AesBlockSize, AesBlockSize);
            }
            i = 0;
            // First XOR of xor-encrypt-xor, applied only to the bulk blocks that precede any
            // stealing pair.
            while (i < fullBlocks)
            {
                int offset = i * AesBlockSize;

                target[offset]  = (byte)(source[offset]  ^ tweaks[offset]);
                target[1 + offset] = (byte)(source[1 + offset] ^ tweaks[1 + offset]);
                target[2 + offset] = (byte)(source[2 + offset] ^ tweaks[2 + offset]);
                target[3 + offset] = (byte)(source[3 + offset] ^ tweaks[3 + offset]);
                target[4 + offset] = (byte)(source[4 + offset] ^ tweaks[4 + offset]);
                target[5 + offset] = (byte)(source[5 + offset] ^ tweaks[5 + offset]);
                target[6 + offset] = (byte)(source[6 + offset] ^ tweaks[6 + offset]);
                target[7 + offset] = (byte)(source[7 + offset] ^ tweaks[7 + offset]);
                target[8 + offset] = (byte)(source[8 + offset] ^ tweaks[8 + offset]);
                target[9 + offset] = (byte)(source[9 + offset] ^ tweaks[9 + offset]);
                target[10 + offset] = (byte)(source[10 + offset] ^ tweaks[10 + offset]);
                target[11 + offset] = (byte)(source[11 + offset] ^ tweaks[11 + offset]);
                target[12 + offset] = (byte)(source[12 + offset] ^ tweaks[12 + offset]);
                target[13 + offset] = (byte)(source[13 + offset] ^ tweaks[13 + offset]);
                target[14 + offset] = (byte)(source[14 + offset] ^ tweaks[14 + offset]);
                target[15 + offset] = (byte)(source[15 + offset] ^ tweaks[15 + offset]);

                ++i;
            }

            if (encrypt)
            {
                // All bulk blocks go through one in-place ECB call; ECB keeps blocks independent,
                // so each keeps its own tweak.
                status = BCryptNative2.BCryptEncrypt(_keyHandle, target, fullBlocks * AesBlockSize, nint.Zero, null, 0, target, fullBlocks * AesBlockSize, out written, 0);
            }
            else
            {
                status = BCryptNative2.BCryptDecrypt(_keyHandle, target, fullBlocks * AesBlockSize, nint.Zero, null, 0, target, fullBlocks * AesBlockSize, out written, 0);
            }

            if (status != 0)
                throw new PdfException(1005, "Encrypt Error: " + status);

            // processed counts the bulk bytes; the stealing step below adds to it.
            processed += written;

            i = 0;
            // The second XOR with the same tweak completes each bulk block.
            while (i < fullBlocks)
            {
                int offset = i * AesBlockSize;
                target[offset] ^= tweaks[offset];
                target[1 + offset] ^= tweaks[1 + offset];
                target[2 + offset] ^= tweaks[2 + offset];
                target[3 + offset] ^= tweaks[3 + offset];
                target[4 + offset] ^= tweaks[4 + offset];
                target[5 + offset] ^= tweaks[5 + offset];
                target[6 + offset] ^= tweaks[6 + offset];
                target[7 + offset] ^= tweaks[7 + offset];
                target[8 + offset] ^= tweaks[8 + offset];
                target[9 + offset] ^= tweaks[9 + offset];
                target[10 + offset] ^= tweaks[10 + offset];
                target[11 + offset] ^= tweaks[11 + offset];
                target[12 + offset] ^= tweaks[12 + offset];
                target[13 + offset] ^= tweaks[13 + offset];
                target[14 + offset] ^= tweaks[14 + offset];
                target[15 + offset] ^= tweaks[15 + offset];
                ++i;
            }

            if (tailLength != 0)
            {
                byte[] block = new byte[AesBlockSize];
                int lastTweakOffset, stealTweakOffset;

                // Encryption uses the earlier tweak for the last full block and the later one for
                // the stolen block; decryption swaps the pair. For 40 bytes encrypted, slot 1
                // serves bytes 16 to 31, and slot 2 serves the stolen block.
                if (encrypt)
                {
                    lastTweakOffset = fullBlocks * AesBlockSize;
                    stealTweakOffset = (fullBlocks + 1) * AesBlockSize;
                }
                else
                {
                    stealTweakOffset = fullBlocks * AesBlockSize;
                    lastTweakOffset = (fullBlocks + 1) * AesBlockSize;
                }

                for (int j = 0; j < AesBlockSize; j++)
                {
                    // The last full block is read from source rather than target, because the bulk
                    // pass did not touch that position.
                    target[j + fullBlocks * AesBlockSize] = (byte)(source[j + fullBlocks * AesBlockSize] ^ tweaks[j + lastTweakOffset]);
                }

                // Copied into a separate block so the single-block ECB call can run on a 16-byte
                // array.
                Array.Copy(target, fullBlocks * AesBlockSize, block, 0, AesBlockSize);

                if (encrypt)
                {
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, block, AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                }
                else
                {
                    status = BCryptNative2.BCryptDecrypt(_keyHandle, block, AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                }

                if (status != 0)
                    throw new PdfException(1005, "Encrypt Error: " + status);

                processed += written;

                for (int j = 0; j < AesBlockSize; j++)
                {
                    // This intermediate result sits at position fullBlocks only until the stolen
                    // block's result overwrites it.
                    target[j + fullBlocks * AesBlockSize] = (byte)(block[j] ^ tweaks[j + lastTweakOffset]);
                }

                // block is reused as the stolen buffer; its contents have already been written
                // into target above.
                byte[] stolenBlock = block;
                i = 0;
                // The first tailLength bytes of the processed block become the final partial
                // output, and the tail input bytes take their place: for 40 bytes, bytes 16 to 23
                // move to 32 to 39, and source bytes 32 to 39 fill stolenBlock 0 to 7.
                while (i < tailLength)
                {
                    stolenBlock[i] = source[i + (fullBlocks + 1) * AesBlockSize];
                    target[i + (fullBlocks + 1) * AesBlockSize] = target[i + fullBlocks * AesBlockSize];
                    ++i;
                }

                i = tailLength;
                // The rest of the processed block fills stolenBlock from index tailLength,
                // completing a full block.
                while (i < AesBlockSize)
                {
                    stolenBlock[i] = target[i + fullBlocks * AesBlockSize];
                    ++i;
                }

                for (int j = 0; j < AesBlockSize; j++)
                {
                    stolenBlock[j] ^= tweaks[j + stealTweakOffset];
                }

                if (encrypt)
                {
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, stolenBlock, AesBlockSize, nint.Zero, null, 0, stolenBlock, AesBlockSize, out written, 0);
                }
                else
                {
                    status = BCryptNative2.BCryptDecrypt(_keyHandle, stolenBlock, AesBlockSize, nint.Zero, null, 0, stolenBlock, AesBlockSize, out written, 0);
                }

                if (status != 0)
                    throw new PdfException(1005, "Encrypt Error: " + status);

                // Only the tail bytes are counted here, so processed equals count: for 40 bytes,
                // 16 + 16 + 8.
                processed += tailLength;

                for (int j = 0; j < AesBlockSize; j++)
                {
                    // The stolen block's result lands at position fullBlocks, so the output is the
                    // bulk blocks, then the stolen-block result, then the partial tail.
                    target[j + fullBlocks * AesBlockSize] = (byte)(stolenBlock[j] ^ tweaks[j + stealTweakOffset]);
                }
            }

            // Integer division again: 40 bytes with 512-byte units leave _dataUnitNumber
            // unchanged.
            _dataUnitNumber += (processed / _messageBlockLength);

            if (outputOffset > 0)
            {
                // When outputOffset is nonzero, results were built in the temporary target and are
                // copied out here.
                Array.Copy(target, 0, output, outputOffset, count);
            }

            return processed;
        }

        /// <summary>
        /// Encrypts a whole sector in place under sectorNumber; it neither reads nor updates
        /// _dataUnitNumber.
        /// </summary>
        public void EncryptSector(byte[] sector, long sectorNumber)
        {
            int written = 0;
            if (_useCngXts)
            {
                // CNG path: the sector number in machine byte order becomes the tweak input, and
                // the data unit size comes from the key property set in SetKey.
                byte[] tweakBytes = BitConverter.GetBytes(sectorNumber);
                int status = BCryptNative2.BCryptEncrypt(_keyHandle, sector, sector.Length, nint.Zero, tweakBytes, tweakBytes.Length, sector, sector.Length, out written, 0);
                if (status != 0)
                    throw new PdfException(1005, "Encrypt Error: " + status);
            }
            else
            {
                long dataUnit = sectorNumber;
                int status = 0;
                int blockCount = sector.Length / AesBlockSize;
                int tailLength = sector.Length % AesBlockSize;

                int fullBlocks = (tailLength == 0) ? blockCount : blockCount - 1;
                byte[] tweak = null;
                byte[] tweaks = new byte[sector.Length];
                byte[] fullData;

                int blockIndex = 0;
                // Tweaks are stored only for the bulk blocks, at least one; with a tail, tweak is
                // left holding the value for block fullBlocks, which the stealing step uses next.
                while (blockIndex < fullBlocks || blockIndex == 0)
                {
                    // A new tweak every 32 blocks, which is every 512 bytes, whatever
                    // _messageBlockLength holds; the unit number's 8 bytes go into the start of a
                    // zeroed block before encryption with the tweak key.
                    if (blockIndex % 32 == 0)
                    {
                        tweak = new byte[AesBlockSize];
                        byte[] tweakInput = new byte[AesBlockSize];
                        byte[] unitBytes = StringUtil.IntToBytes(dataUnit++, 8);
                        Array.Copy(unitBytes, 0, tweakInput, 0, unitBytes.Length);
                        status = BCryptNative2.BCryptEncrypt(_tweakKeyHandle, tweakInput, tweakInput.Length, nint.Zero, null, 0, tweak, tweak.Length, out written, 0);
                        if (status != 0)
                            throw new PdfException(1005, "Encrypt Error: " + status);
                    }
                    Array.Copy(tweak, 0, tweaks, blockIndex * AesBlockSize, AesBlockSize);
                    MultiplyByAlpha(tweak);
                    ++blockIndex;
                }
                for (int i = 0; i < fullBlocks; i++)
                {
                    int offset = i * AesBlockSize;
                    sector[offset] ^= tweaks[offset];
                    sector[1 + offset] ^= tweaks[1 + offset];
                    sector[2 + offset] ^= tweaks[2 + offset];
                    sector[3 + offset] ^= tweaks[3 + offset];
                    sector[4 + offset] ^= tweaks[4 + offset];
                    sector[5 + offset] ^= tweaks[5 + offset];
                    sector[6 + offset] ^= tweaks[6 + offset];
                    sector[7 + offset] ^= tweaks[7 + offset];
                    sector[8 + offset] ^= tweaks[8 + offset];
                    sector[9 + offset] ^= tweaks[9 + offset];
                    sector[10 + offset] ^= tweaks[10 + offset];
                    sector[11 + offset] ^= tweaks[11 + offset];
                    sector[12 + offset] ^= tweaks[12 + offset];
                    sector[13 + offset] ^= tweaks[13 + offset];
                    sector[14 + offset] ^= tweaks[14 + offset];
                    sector[15 + offset] ^= tweaks[15 + offset];
                }
                // The XORed bulk part is copied out and encrypted back into the start of sector;
                // bytes past it are left for the stealing step.
                fullData = StringUtil.CopyRange(sector, 0, fullBlocks * AesBlockSize);

                status = BCryptNative2.BCryptEncrypt(_keyHandle, fullData, fullData.Length, nint.Zero, null, 0, sector, sector.Length, out written, 0);
                if (status != 0)
                    throw new PdfException(1005, "Encrypt Error: " + status);

                // The second XOR finishes each bulk block.
                for (int i = 0; i < fullBlocks; i++)
                {
                    int offset = i * AesBlockSize;
                    sector[offset] ^= tweaks[offset];
                    sector[1 + offset] ^= tweaks[1 + offset];
                    sector[2 + offset] ^= tweaks[2 + offset];
                    sector[3 + offset] ^= tweaks[3 + offset];
                    sector[4 + offset] ^= tweaks[4 + offset];
                    sector[5 + offset] ^= tweaks[5 + offset];
                    sector[6 + offset] ^= tweaks[6 + offset];
                    sector[7 + offset] ^= tweaks[7 + offset];
                    sector[8 + offset] ^= tweaks[8 + offset];
                    sector[9 + offset] ^= tweaks[9 + offset];
                    sector[10 + offset] ^= tweaks[10 + offset];
                    sector[11 + offset] ^= tweaks[11 + offset];
                    sector[12 + offset] ^= tweaks[12 + offset];
                    sector[13 + offset] ^= tweaks[13 + offset];
                    sector[14 + offset] ^= tweaks[14 + offset];
                    sector[15 + offset] ^= tweaks[15 + offset];
                }

                // Encryption order for stealing: the last full block uses tweak as it stands, and
                // the stolen block uses tweak advanced once more.
                if (tailLength != 0)
                {
                    byte[] block = new byte[AesBlockSize];
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        sector[j + fullBlocks * AesBlockSize] ^= tweak[j];
                    }
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, StringUtil.CopyRange(sector, fullBlocks * AesBlockSize, AesBlockSize), AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        sector[j + fullBlocks * AesBlockSize] = (byte)(block[j] ^ tweak[j]);
                    }
                    // Advances tweak to the next block's value for the stolen block, matching slot
                    // fullBlocks + 1 in ProcessXts.
                    MultiplyByAlpha(tweak);
                    byte[] stolenBlock = new byte[AesBlockSize];
                    // The same swap as in ProcessXts: the processed block's first tailLength bytes
                    // become the partial tail, and the plaintext tail bytes start the stolen
                    // block.
                    for (int j = 0; j < tailLength; j++)
                    {
                        stolenBlock[j] = sector[j + (fullBlocks + 1) * AesBlockSize];
                        sector[j + (fullBlocks + 1) * AesBlockSize] = sector[j + fullBlocks * AesBlockSize];
                    }
                    for (int j = tailLength; j < AesBlockSize; j++)
                    {
                        stolenBlock[j] = sector[j + fullBlocks * AesBlockSize];
                    }
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        stolenBlock[j] ^= tweak[j];
                    }
                    status = BCryptNative2.BCryptEncrypt(_keyHandle, stolenBlock, AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        // The stolen block's result overwrites position fullBlocks, giving the
                        // same layout as ProcessXts.
                        sector[j + fullBlocks * AesBlockSize] = (byte)(block[j] ^ tweak[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts a whole sector in place under sectorNumber; it is the inverse of EncryptSector
        /// and uses the same tweak derivation every 32 blocks.
        /// </summary>
        public void DecryptSector(byte[] sector, long sectorNumber)
        {
            int written = 0;

            if (_useCngXts)
            {
                byte[] tweakBytes = BitConverter.GetBytes(sectorNumber);
                // The CNG path mirrors EncryptSector with BCryptDecrypt.
                int status = BCryptNative2.BCryptDecrypt(_keyHandle, sector, sector.Length, nint.Zero, tweakBytes, tweakBytes.Length, sector, sector.Length, out written, 0);
                if (status != 0)
                    throw new PdfException(1005, "Decrypt Error: " + status);
            }
            else
            {
                long dataUnit = sectorNumber;
                int status = 0;

                int blockCount = sector.Length / AesBlockSize;
                int tailLength = sector.Length % AesBlockSize;

                int fullBlocks = (tailLength == 0) ? blockCount : blockCount - 1;
                byte[] tweak = null;
                byte[] tweaks = new byte[sector.Length];
                byte[] fullData;

                int blockIndex = 0;
                // Tweak generation is identical to EncryptSector, so both sides derive the same
                // value for every block.
                while (blockIndex < fullBlocks || blockIndex == 0)
                {
                    if (blockIndex % 32 == 0)
                    {
                        tweak = new byte[AesBlockSize];
                        byte[] tweakInput = new byte[AesBlockSize];
                        byte[] unitBytes = StringUtil.IntToBytes(dataUnit++, 8);
                        Array.Copy(unitBytes, 0, tweakInput, 0, unitBytes.Length);
                        status = BCryptNative2.BCryptEncrypt(_tweakKeyHandle, tweakInput, tweakInput.Length, nint.Zero, null, 0, tweak, tweak.Length, out written, 0);
                        if (status != 0)
                            throw new PdfException(1005, "Encrypt Error: " + status);
                    }
                    Array.Copy(tweak, 0, tweaks, blockIndex * AesBlockSize, AesBlockSize);
                    MultiplyByAlpha(tweak);
                    ++blockIndex;
                }

                for (int i = 0; i < fullBlocks; i++)
                {
                    int offset = i * AesBlockSize;
                    sector[offset] ^= tweaks[offset];
                    sector[1 + offset] ^= tweaks[1 + offset];
                    sector[2 + offset] ^= tweaks[2 + offset];
                    sector[3 + offset] ^= tweaks[3 + offset];
                    sector[4 + offset] ^= tweaks[4 + offset];
                    sector[5 + offset] ^= tweaks[5 + offset];
                    sector[6 + offset] ^= tweaks[6 + offset];
                    sector[7 + offset] ^= tweaks[7 + offset];
                    sector[8 + offset] ^= tweaks[8 + offset];
                    sector[9 + offset] ^= tweaks[9 + offset];
                    sector[10 + offset] ^= tweaks[10 + offset];
                    sector[11 + offset] ^= tweaks[11 + offset];
                    sector[12 + offset] ^= tweaks[12 + offset];
                    sector[13 + offset] ^= tweaks[13 + offset];
                    sector[14 + offset] ^= tweaks[14 + offset];
                    sector[15 + offset] ^= tweaks[15 + offset];
                }

                fullData = StringUtil.CopyRange(sector, 0, fullBlocks * AesBlockSize);

                // The bulk part is decrypted from a copy and written to the start of sector,
                // between the two XOR passes.
                status = BCryptNative2.BCryptDecrypt(_keyHandle, fullData, fullData.Length, nint.Zero, null, 0, sector, sector.Length, out written, 0);
                if (status != 0)
                    throw new PdfException(1005, "Encrypt Error: " + status);
                for (int i = 0; i < fullBlocks; i++)
                {
                    int offset = i * AesBlockSize;
                    sector[offset] ^= tweaks[offset];
                    sector[1 + offset] ^= tweaks[1 + offset];
                    sector[2 + offset] ^= tweaks[2 + offset];
                    sector[3 + offset] ^= tweaks[3 + offset];
                    sector[4 + offset] ^= tweaks[4 + offset];
                    sector[5 + offset] ^= tweaks[5 + offset];
                    sector[6 + offset] ^= tweaks[6 + offset];
                    sector[7 + offset] ^= tweaks[7 + offset];
                    sector[8 + offset] ^= tweaks[8 + offset];
                    sector[9 + offset] ^= tweaks[9 + offset];
                    sector[10 + offset] ^= tweaks[10 + offset];
                    sector[11 + offset] ^= tweaks[11 + offset];
                    sector[12 + offset] ^= tweaks[12 + offset];
                    sector[13 + offset] ^= tweaks[13 + offset];
                    sector[14 + offset] ^= tweaks[14 + offset];
                    sector[15 + offset] ^= tweaks[15 + offset];
                }

                // The decryption order for stealing is reversed: the last full ciphertext block
                // needs the later tweak, so a copy is advanced, and tweak itself stays unchanged
                // for the stolen block.
                if (tailLength != 0)
                {
                    byte[] block = new byte[AesBlockSize];
                    byte[] nextTweak = new byte[tweak.Length];
                    Array.Copy(tweak, 0, nextTweak, 0, tweak.Length);
                    MultiplyByAlpha(nextTweak);

                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        sector[j + fullBlocks * AesBlockSize] ^= nextTweak[j];
                    }
                    status = BCryptNative2.BCryptDecrypt(_keyHandle, StringUtil.CopyRange(sector, fullBlocks * AesBlockSize, AesBlockSize), AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        sector[j + fullBlocks * AesBlockSize] = (byte)(block[j] ^ nextTweak[j]);
                    }
                    byte[] stolenBlock = new byte[AesBlockSize];
                    // The same byte swap as in encryption, now moving recovered plaintext bytes
                    // into the partial tail.
                    for (int j = 0; j < tailLength; j++)
                    {
                        stolenBlock[j] = sector[j + (fullBlocks + 1) * AesBlockSize];
                        sector[j + (fullBlocks + 1) * AesBlockSize] = sector[j + fullBlocks * AesBlockSize];
                    }
                    for (int j = tailLength; j < AesBlockSize; j++)
                    {
                        stolenBlock[j] = sector[j + fullBlocks * AesBlockSize];
                    }
                    // The stolen block uses the earlier tweak, which was kept unchanged because
                    // only the copy was advanced.
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        stolenBlock[j] ^= tweak[j];
                    }
                    status = BCryptNative2.BCryptDecrypt(_keyHandle, stolenBlock, AesBlockSize, nint.Zero, null, 0, block, block.Length, out written, 0);
                    if (status != 0)
                        throw new PdfException(1005, "Encrypt Error: " + status);
                    for (int j = 0; j < AesBlockSize; j++)
                    {
                        sector[j + fullBlocks * AesBlockSize] = (byte)(block[j] ^ tweak[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Advances the tweak in place to the next block's value by means of a library routine; the
        /// per-block loops and the stealing steps both depend on calling it once per block.
        /// </summary>
        private void MultiplyByAlpha(byte[] tweak)
        {
            nsoftware.Sys.Internal.Public.SystemCrypto.Mul2(tweak);
        }

        /// <summary>
        /// Passes true to Dispose and then suppresses the finalizer, so the cleanup does not run a
        /// second time from the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
