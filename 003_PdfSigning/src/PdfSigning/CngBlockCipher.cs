/*
 * Implements AES authenticated encryption on a CNG algorithm handle. The constructor opens the AES
 * provider, and SetKey imports the key bytes into a native key handle that every transform uses
 * later. CreateEncryptor and CreateDecryptor first store any non-null key, IV, associated data and
 * tag on the cipher. They then build a wrapper whose inner CngCipherTransform copies those values
 * into an auth-info struct when it is constructed. Pieces passed to TransformBlock keep the
 * chaining flag set in that struct. TransformFinalBlock clears the flag for the last piece, and
 * GetFinal copies the tag out. Reset lets one transform start again with a new IV and associated
 * data.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal abstract partial class CngBlockCipher : AuthenticatedCipherBase
    {
        /// <summary>
        /// Holds the native auth-mode state for one run. The direction is fixed in the constructor
        /// and decides both where the tag comes from and which native call Process makes.
        /// </summary>
        private class CngCipherTransform : IDisposableTransform, ICryptoTransform, IDisposable
        {
            private CngBlockCipher owner;

            /// <summary>
            /// Passed by ref to every native call, so any change the native side makes to it
            /// carries over to the next piece.
            /// </summary>
            private BCryptNative2.AuthCipherModeInfo authInfo;

            /// <summary>
            /// A scratch buffer, sized in Setup from the provider's tag-length property and handed
            /// to each native call.
            /// </summary>
            private byte[] workBuffer;

            private bool encrypting;

            /// <summary>
            /// Set by the first TransformFinalBlock. Later final calls return an empty array until
            /// Reset clears it.
            /// </summary>
            private bool finalized;

            public CngCipherTransform(CngBlockCipher owner, bool encrypting)
            {
                this.owner = owner;
                this.encrypting = encrypting;
                // Encryption starts with an empty tag, so Setup allocates a zeroed buffer.
                // Decryption uses the expected tag stored on the owner.
                if (encrypting)
                {
                    Setup(owner.IV, owner.GetAssociatedData(), SecurityProviderBase.EmptyBytes, owner.GetTagSizeInBits());
                }
                else
                {
                    Setup(owner.IV, owner.GetAssociatedData(), owner.GetExpectedTag(), owner.GetTagSizeInBits());
                }
            }

            private void Setup(byte[] iv, byte[] aad, byte[] tag, int tagBits)
            {
                try
                {
                    byte[] array = BCryptNative2.GetPropertyBytes(owner.algorithmHandle, BCryptNative2.AuthTagLengthProperty);
                    // Takes the second 4-byte field of the property bytes (offsets 4 to 7) in
                    // machine byte order. That value sizes workBuffer and is also passed to the
                    // auth-info struct.
                    int cbInput = BitConverter.ToInt32(new byte[4] { array[4], array[5], array[6], array[7] }, 0);
                    workBuffer = new byte[cbInput];
                    // A missing tag becomes a zeroed buffer of tagBits/8 bytes; for example, 128
                    // bits gives 16 bytes. GetFinal later copies the tag out of this struct.
                    if (tag == null || tag.Length == 0)
                    {
                        tag = new byte[tagBits / 8];
                    }
                    // Releases the struct built by an earlier Setup, which Reset triggers, before
                    // it is replaced.
                    authInfo.Dispose();
                    authInfo = new BCryptNative2.AuthCipherModeInfo(iv, aad, tag, cbInput);
                    // Marks the pieces as chained. TransformFinalBlock removes this flag before
                    // the last piece.
                    if (owner.IsAuthenticatedMode)
                    {
                        authInfo.dwFlags |= CngBlockCipher.KeyFlagAuthenticated;
                    }
                }
                catch
                {
                    // On any failure the auth-info struct is released before the exception is
                    // rethrown.
                    Dispose();
                    throw;
                }
            }

            public byte[] GetFinal()
            {
                // Copies cbTag bytes out of the unmanaged tag buffer that authInfo points to.
                byte[] array = new byte[authInfo.cbTag];
                Marshal.Copy(authInfo.pbTag, array, 0, authInfo.cbTag);
                return array;
            }

            public void SetFinal(byte[] tag)
            {
                authInfo.SetTag(tag);
            }

            public bool CanReuseTransform
            {
                get
                {
                    return false;
                }
            }

            public bool CanTransformMultipleBlocks
            {
                get
                {
                    return true;
                }
            }

            public int InputBlockSize
            {
                get
                {
                    return owner.BlockSize;
                }
            }

            public int OutputBlockSize
            {
                get
                {
                    return owner.BlockSize;
                }
            }

            /// <summary>
            /// Outside authenticated mode, nothing is written and 0 is returned. Otherwise the
            /// whole input range is processed in one call, and outputBuffer must have room for the
            /// returned bytes at outputOffset.
            /// </summary>
            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                if (owner.IsAuthenticatedMode)
                {
                    byte[] array = Process(inputBuffer, inputOffset, inputCount);
                    Array.Copy(array, 0, outputBuffer, outputOffset, array.Length);
                    return array.Length;
                }
                return 0;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // Only the first final call does any work; repeated calls return an empty array.
                if (finalized)
                {
                    return SecurityProviderBase.EmptyBytes;
                }
                finalized = true;
                // For GCM decryption, the tag held in authInfo must be exactly the configured tag
                // size, or PdfException 2001 is thrown. For example, a 12-byte tag fails against a
                // 128-bit setting.
                if (!encrypting && owner.chainingMode == BCryptNative2.ChainModeGcm)
                {
                    string message = "Failed to decrypt: invalid cipher/tag.";
                    if (owner.GetTagSizeInBits() / 8 != GetFinal().Length)
                    {
                        throw new PdfException(2001, message);
                    }
                }
                // Clearing the chaining flag that Setup set makes this the last piece of the
                // chain.
                authInfo.dwFlags &= ~CngBlockCipher.KeyFlagAuthenticated;
                return Process(inputBuffer, inputOffset, inputCount);
            }

            private byte[] Process(byte[] input, int offset, int count)
            {
                byte[] array = null;
                try
                {
                    // The native call gets an array holding exactly the requested range. For
                    // example, offset 16 and count 16 of a 32-byte buffer copies those 16 bytes.
                    // The caller's array is passed as it is only when offset is 0 and count equals
                    // its length.
                    if (offset > 0 || count != input.Length)
                    {
                        array = new byte[count];
                        Array.Copy(input, offset, array, 0, array.Length);
                    }
                    else
                    {
                        array = input;
                    }
                    if (encrypting)
                    {
                        return BCryptNative2.EncryptAuthenticatedPiece(owner.keyHandle, array, workBuffer, ref authInfo);
                    }
                    return BCryptNative2.DecryptAuthenticatedPiece(owner.keyHandle, array, workBuffer, ref authInfo);
                }
                finally
                {
                    // Only the temporary copy is wiped; the caller's input array is left as it
                    // was.
                    if (array != input)
                    {
                        Array.Clear(array, 0, array.Length);
                    }
                }
            }

            ~CngCipherTransform()
            {
                ReleaseResources(false);
            }

            public void Dispose()
            {
                ReleaseResources(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Both the finalizer and Dispose release the same struct; the disposing argument is
            /// not consulted.
            /// </summary>
            private void ReleaseResources(bool disposing)
            {
                authInfo.Dispose();
            }

            /// <summary>
            /// Clears the finalized guard and rebuilds the auth-info with the new IV, associated
            /// data and tag. It then records the tag size on the owner, so the next GCM tag-length
            /// check compares against it.
            /// </summary>
            public void Reset(byte[] iv, byte[] aad, byte[] tag, int tagBits)
            {
                finalized = false;
                Setup(iv, aad, tag, tagBits);
                owner.SetTagSizeInBits(tagBits);
            }
        }

        internal static int KeyFlagNone = 0;

        /// <summary>
        /// The chaining flag, set in Setup and cleared by TransformFinalBlock.
        /// </summary>
        internal static int KeyFlagAuthenticated = 1;

        internal static int KeyFlagReserved = 2;

        private bool disposed;

        /// <summary>
        /// Opened by the constructor. Subclasses such as CngAesGcm set properties on it, such as
        /// the chaining mode.
        /// </summary>
        protected IntPtr algorithmHandle = IntPtr.Zero;

        /// <summary>
        /// Created by ImportKey from the current Key and used by every Process call. It is zero
        /// until a key is set.
        /// </summary>
        private IntPtr keyHandle = IntPtr.Zero;

        /// <summary>
        /// Unmanaged memory for the key object, allocated in ImportKey with the size given by the
        /// provider's object-length property.
        /// </summary>
        private IntPtr keyObject = IntPtr.Zero;

        /// <summary>
        /// Starts as GCM. IsAuthenticatedMode and the decryption tag-length check both compare
        /// against it.
        /// </summary>
        private string chainingMode = BCryptNative2.ChainModeGcm;

        /// <summary>
        /// Wraps an inner transform created with encrypting set to true, so it takes no expected
        /// tag and its pieces go through EncryptAuthenticatedPiece. The base receives the IV,
        /// 16-byte block sizes for the 128-bit block, CBC and no padding.
        /// </summary>
        internal class CngDecryptor : EncryptionTransform, IDisposableTransform, ICryptoTransform, IDisposable
        {
            private CngCipherTransform transform;

            public CngDecryptor(CngBlockCipher owner)
                : base(owner.IV, owner.BlockSize / 8, owner.BlockSize / 8, CipherMode.CBC, PaddingMode.None, owner.FeedbackSize)
            {
                transform = new CngCipherTransform(owner, true);
                singleShot = true;
            }

            public override void UpdateAad(byte[] iv, byte[] aad, int tagBits)
            {
                // Restarts the inner transform with an empty tag, so Setup allocates a fresh
                // zeroed tag buffer.
                transform.Reset(iv, aad, SecurityProviderBase.EmptyBytes, tagBits);
            }

            protected override void EncryptBlock()
            {
                // Transforms the working block in place, writing the result back into the same
                // array at offset 0.
                transform.TransformBlock(workingBlock, 0, workingBlock.Length, workingBlock, 0);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return transform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetFinal()
            {
                return transform.GetFinal();
            }

            /// <summary>
            /// Ignores the tag; this wrapper only exposes GetFinal.
            /// </summary>
            public void SetFinal(byte[] tag)
            {
            }
        }

        /// <summary>
        /// Wraps an inner transform created with encrypting set to false, so it starts from the
        /// owner's expected tag and its pieces go through DecryptAuthenticatedPiece.
        /// </summary>
        internal class CngEncryptor : DecryptionTransform, IDisposableTransform, ICryptoTransform, IDisposable
        {
            private CngCipherTransform transform;

            public CngEncryptor(CngBlockCipher owner)
                : base(owner.IV, owner.BlockSize / 8, owner.BlockSize / 8, CipherMode.CBC, PaddingMode.None, owner.FeedbackSize)
            {
                transform = new CngCipherTransform(owner, false);
                singleShot = true;
            }

            public override void UpdateAad(byte[] iv, byte[] aad, byte[] tag, int tagBits)
            {
                // Unlike CngDecryptor.UpdateAad, passes a caller-supplied tag into the restarted
                // transform.
                transform.Reset(iv, aad, tag, tagBits);
            }

            protected override void DecryptBlock()
            {
                transform.TransformBlock(workingBlock, 0, workingBlock.Length, workingBlock, 0);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return transform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
            }

            public void SetFinal(byte[] tag)
            {
                // Replaces the tag stored in the inner auth-info struct, and the GCM tag-length
                // check in TransformFinalBlock then sees the new tag.
                transform.SetFinal(tag);
            }
        }

        /// <summary>
        /// The provider name passed when the AES algorithm handle is opened. As a static field,
        /// changing it affects only ciphers constructed afterwards.
        /// </summary>
        public static string ProviderName = "Microsoft Primitive Provider";

        public CngBlockCipher()
        {
            LegalBlockSizesValue = new KeySizes[1]
            {
        new KeySizes(128, 128, 0)
            };
            LegalKeySizesValue = new KeySizes[1]
            {
        new KeySizes(128, 256, 64)
            };
            _ti = new KeySizes[1]
            {
        new KeySizes(96, 128, 8)
            };
            BlockSizeValue = 128;
            // A new cipher defaults to 128-bit keys, block and feedback size.
            KeySizeValue = 128;
            FeedbackSizeValue = 128;
            // A CryptographicException from setting the default 128-bit tag size is swallowed, and
            // construction continues.
            try
            {
                SetTagSizeInBits(128);
            }
            catch (CryptographicException)
            {
            }
            // A non-zero status from opening the provider aborts construction with PdfException
            // 1003.
            if (BCryptNative2.OpenAlgorithmProvider(out algorithmHandle, "AES", ProviderName, 0) != 0)
            {
                throw new PdfException(1003, "Cannot open AES algorithm provider.");
            }
        }

        /// <summary>
        /// True for any chaining mode other than ChainModeNa, including the default GCM.
        /// </summary>
        public bool IsAuthenticatedMode => chainingMode != BCryptNative2.ChainModeNa;

        /// <summary>
        /// Null arguments keep the values already stored, so a later transform can reuse an earlier
        /// key and IV. A non-null key is imported before the transform is created.
        /// </summary>
        public override IDisposableTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV, byte[] rgbAAD)
        {
            if (rgbKey != null)
            {
                SetKey(rgbKey);
            }
            if (rgbIV != null)
            {
                SetIV(rgbIV);
            }
            if (rgbAAD != null)
            {
                SetAssociatedData(rgbAAD);
            }
            // The transform reads the IV, associated data and tag size once, when it is
            // constructed, not on each block.
            return new CngDecryptor(this);
        }

        public override IDisposableTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV, byte[] rgbAAD, byte[] rgbTag)
        {
            if (rgbKey != null)
            {
                SetKey(rgbKey);
            }
            if (rgbIV != null)
            {
                SetIV(rgbIV);
            }
            if (rgbAAD != null)
            {
                SetAssociatedData(rgbAAD);
            }
            if (rgbTag != null)
            {
                // Stored so that the inner transform, built with encrypting set to false, starts
                // from this tag.
                SetExpectedTag(rgbTag);
            }
            return new CngEncryptor(this);
        }

        public override void GenerateKey()
        {
            // The key length comes from KeySizeValue, which gives 16 bytes at the 128-bit default.
            // SetKey then imports the key.
            SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void SetKey(byte[] key)
        {
            // The base must store the key first, because ImportKey builds the blob from the Key
            // property.
            base.SetKey(key);
            ImportKey();
        }

        ~CngBlockCipher()
        {
            Dispose(false);
        }

        private void ImportKey()
        {
            // The first 4 bytes of the object-length property give the size of the unmanaged key
            // object.
            int objectLength = BitConverter.ToInt32(BCryptNative2.GetPropertyBytes(algorithmHandle, BCryptNative2.ObjectLengthProperty), 0);
            // ReleaseKey runs before keyObject is reassigned.
            ReleaseKey();
            keyObject = Marshal.AllocHGlobal(objectLength);
            int offset = 4;
            int offset2 = 4;
            // The blob layout is the magic, then a 4-byte field whose first byte is 1 and whose
            // other bytes are 0, then the key length as a 4-byte integer, then the key. A 16-byte
            // key gives a blob of the magic length plus 24 bytes.
            byte[] array = new byte[BCryptNative2.KeyDataBlobMagic.Length + offset + offset2 + Key.Length];
            int dstOffset = 0;
            CoreUtilities.CopyBytes(BCryptNative2.KeyDataBlobMagic, 0, array, dstOffset, BCryptNative2.KeyDataBlobMagic.Length);
            dstOffset += BCryptNative2.KeyDataBlobMagic.Length;
            array[dstOffset] = 1;
            dstOffset += offset;
            // BitConverter writes the length in machine byte order. On a little-endian machine, a
            // 32-byte key puts 32 in the first of the four bytes.
            CoreUtilities.CopyBytes(BitConverter.GetBytes(Key.Length), 0, array, dstOffset, offset2);
            dstOffset += offset2;
            CoreUtilities.CopyBytes(Key, 0, array, dstOffset, Key.Length);
            uint status = BCryptNative2.BCryptImportKey(algorithmHandle, IntPtr.Zero, BCryptNative2.KeyDataBlob, out keyHandle, keyObject, objectLength, array, array.Length, 0u);
            // A failed import throws PdfException 1004 with the native status in the message.
            if (status != 0)
            {
                throw new PdfException(1004, $"Cannot import key, status code:{status}");
            }
        }
    }
}
