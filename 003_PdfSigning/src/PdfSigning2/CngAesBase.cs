/*
 * Authenticated AES through CNG (BCrypt). The constructor opens an AES provider handle, and SetKey
 * imports the key into a native key object owned by this instance. CreateEncryptor and
 * CreateDecryptor store the key, IV, associated data and tag on the cipher, then return a
 * CngEncryptor or CngDecryptor. Each of these wraps a private CngTransform that holds the
 * authenticated-mode info and a chaining buffer. The transform feeds each piece to BCrypt with the
 * persist-state flag set and clears that flag for the final piece. All transforms of one cipher
 * share its key handle, so re-keying or disposing the cipher affects transforms still in use.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning2 {
internal abstract partial class CngAesBase : AuthenticatedCipher {

    /// <summary>
    /// Values for authInfo.dwFlags; FlagPersistState is set in InitializeAuthInfo and cleared in
    /// TransformFinalBlock.
    /// </summary>
    internal static int FlagNone = 0;
    internal static int FlagPersistState = 1;
    internal static int FlagClearState = 2;

    private bool disposed;
    /// <summary>
    /// Protected so that derived classes such as CngAesGcm can set provider properties, for example
    /// the chaining mode, on the same handle.
    /// </summary>
    protected nint algorithmHandle = IntPtr.Zero;
    private nint keyHandle = IntPtr.Zero;
    private nint keyObject = IntPtr.Zero;
    /// <summary>
    /// Starts as GCM, which makes UsesAuthenticatedMode true and turns on the tag-size check in
    /// TransformFinalBlock for decryptors.
    /// </summary>
    private string chainingMode = BCryptNative.ChainModeGcm;
    public static string ProviderName = "Microsoft Primitive Provider";

    public CngAesBase() {
        // AES uses 128-bit blocks and 128/192/256-bit keys. LegalTagSizes is set to 96 to 128 bits in 8-bit
        // steps.
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
        LegalTagSizes = new KeySizes[] { new KeySizes(96, 128, 8) };
        BlockSizeValue = 128;
        KeySizeValue = 128;
        FeedbackSizeValue = 128;

        // If the base rejects a 128-bit tag size, the exception is swallowed and the tag size the
        // base already had is kept.
        try {
            SetTagSizeInBits(128);
        }
        catch(CryptographicException) {
        }

        // The provider must be open before SetKey runs, because ImportKey queries the object
        // length from this handle.
        if(BCryptNative.OpenAlgorithm(out algorithmHandle, "AES", ProviderName, 0) != 0) {
            throw new EngineException(1003, "Cannot open AES algorithm provider.");
        }
    }

    /// <summary>
    /// True for every chaining mode except ChainModeNa.
    /// </summary>
    public bool UsesAuthenticatedMode {
    get {
      return chainingMode != BCryptNative.ChainModeNa;
    }
}

    /// <summary>
    /// A null argument leaves the value already stored on the cipher in place, so a caller can set
    /// key, IV or associated data earlier and pass null here.
    /// </summary>
    public override IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData) {
        if(key != null) {
            SetKey(key);
        }
        if(iv != null) {
            SetIV(iv);
        }
        if(associatedData != null) {
            SetAssociatedData(associatedData);
        }

        return new CngEncryptor(this);
    }

    public override IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag) {
        if(key != null) {
            SetKey(key);
        }
        if(iv != null) {
            SetIV(iv);
        }
        if(associatedData != null) {
            SetAssociatedData(associatedData);
        }
        if(tag != null) {
            SetExpectedTag(tag);
        }

        return new CngDecryptor(this);
    }

    public override void GenerateKey() {
        SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
    }

    /// <summary>
    /// The base must store the key first, because ImportKey reads it back through Key to build the
    /// blob.
    /// </summary>
    public override void SetKey(byte[] key) {
        base.SetKey(key);
        ImportKey();
    }

    ~CngAesBase()
	{
		Dispose(false);
    }

    /// <summary>
    /// Destroys the key and frees its key object; the algorithm provider is kept.
    /// </summary>
    private void ReleaseKey() {
        BCryptNative.DestroyKey(ref keyHandle);
        if(keyObject != IntPtr.Zero) {
            Marshal.FreeHGlobal(keyObject);
            keyObject = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Releases the key and closes the algorithm provider once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        // The flag stops the key and provider from being released twice when Dispose runs from
        // both the caller and the finalizer; base.Dispose is still called every time.
        if(!disposed) {
            ReleaseKey();
            BCryptNative.CloseAlgorithmProvider(ref algorithmHandle);
            disposed = true;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The provider reports how large a key object must be; any previous key is released, and a new
    /// object of that size is allocated for the key. The blob is the key-data magic, a 4-byte
    /// version, a 4-byte key length and the key bytes, so a 16-byte key adds 24 bytes after the
    /// magic.
    /// </summary>
    private void ImportKey() {
        int objectLength = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(algorithmHandle, BCryptNative.ObjectLengthName), 0);
        ReleaseKey();
        keyObject = Marshal.AllocHGlobal(objectLength);

        int versionLength = 4; // sizeof(uint)
        int keyLengthSize = 4;
        byte[] blob = new byte[BCryptNative.KeyDataMagic.Length + versionLength + keyLengthSize + Key.Length];
        int offset = 0;
        SystemUtilities.CopyBytes(BCryptNative.KeyDataMagic, 0, blob, offset, BCryptNative.KeyDataMagic.Length);
        offset += BCryptNative.KeyDataMagic.Length;
        // Only the low byte is written; the other three version bytes stay zero from array
        // creation, giving the value 1 as a little-endian uint.
        blob[offset] = 1; // KEY_DATA_BLOB_VERSION1
        offset += versionLength;
        SystemUtilities.CopyBytes(BitConverter.GetBytes(Key.Length), 0, blob, offset, keyLengthSize);
        offset += keyLengthSize;
        SystemUtilities.CopyBytes(Key, 0, blob, offset, Key.Length);

        // BCrypt keeps using keyObject for as long as keyHandle lives, which is why ReleaseKey
        // destroys the handle before freeing the memory.
        uint status = BCryptNative.ImportKeyBlob(algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlobName, out keyHandle, keyObject, objectLength, blob, blob.Length, 0);
        if(status != 0) {
            throw new EngineException(1004, string.Format("Cannot import key, status code:{0}", status));
        }
    }

    /// <summary>
    /// Holds per-message state for one direction; it reads the owner's key handle on every call
    /// instead of keeping its own copy.
    /// </summary>
    private class CngTransform : IIncrementalCryptoTransform {
        private CngAesBase owner;
        private BCryptNative.AuthenticatedCipherModeInfo authInfo;
        private byte[] ivBuffer;
		private bool isEncryptor;
        private bool finalCalled;

        public CngTransform(CngAesBase cipher, bool encrypt) {
            owner = cipher;
            isEncryptor = encrypt;
            if(encrypt) {
                // The encryptor passes an empty tag, so InitializeAuthInfo allocates a zero-filled
                // tag buffer for BCrypt to fill; the decryptor passes the expected tag to check
                // against.
                InitializeAuthInfo(cipher.IV, cipher.GetAssociatedData(), PdfConstants.EmptyBytes, cipher.GetTagSizeInBits());
            }
            else {
                InitializeAuthInfo(cipher.IV, cipher.GetAssociatedData(), cipher.GetExpectedTag(), cipher.GetTagSizeInBits());
            }
        }

        /// <summary>
        /// tagBits is in bits; when no tag is given, a zero-filled buffer of tagBits/8 bytes is used.
        /// </summary>
        private void InitializeAuthInfo(byte[] nonce, byte[] authData, byte[] tag, int tagBits) {
            // The IV buffer and the MAC context are sized by the largest auth tag length CNG reports.
            try {
                byte[] tagLengths = BCryptNative.GetPropertyBytes(owner.algorithmHandle, BCryptNative.AuthTagLengthProperty);
                // Bytes 4 to 7 of the auth-tag-length property (its maximum) are read as the length.
                int length = BitConverter.ToInt32(
                    new byte[] { tagLengths[4], tagLengths[5], tagLengths[6], tagLengths[7] }, 0);
                ivBuffer = new byte[length];

                // For example, tagBits 128 gives a 16-byte zero tag buffer.
                if(tag == null || tag.Length == 0) {
					tag = new byte[tagBits/8];
                }

				// Frees what an earlier initialization allocated before the struct is replaced;
				// this matters when Reinitialize starts a new message.
				authInfo.Dispose();
				authInfo = new BCryptNative.AuthenticatedCipherModeInfo(nonce, authData, tag, length);

                // With the persist-state flag, BCrypt carries the chaining state from one piece to
                // the next, so a message can be fed in several calls.
                if(owner.UsesAuthenticatedMode) {
                    authInfo.dwFlags |= CngAesBase.FlagPersistState;
                }
            }
            catch {
                // On any failure, the auth info built so far is freed before the exception is
                // passed on.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Copies the tag from the native buffer; after the final encrypt call, this holds the
        /// computed tag.
        /// </summary>
        public byte[] FinishTransform() {
            byte[] tag = new byte[authInfo.cbTag];
            Marshal.Copy(authInfo.pbTag, tag, 0, authInfo.cbTag);
            return tag;
        }

        public void SetTransformKey(byte[] tag) {
            authInfo.SetTag(tag);
        }

        public bool CanReuseTransform {
        get {
          return false;
        }
    }

        public bool CanTransformMultipleBlocks {
        get {
          return true;
        }
    }

        public int InputBlockSize {
        get {
          return owner.BlockSize;
        }
    }

        public int OutputBlockSize {
        get {
          return owner.BlockSize;
        }
    }

        /// <summary>
        /// Output is copied to outputOffset with the length BCrypt returned, so outputBuffer must
        /// have room for it.
        /// </summary>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
            if(owner.UsesAuthenticatedMode) {
                byte[] output = TransformData(inputBuffer, inputOffset, inputCount);
                Array.Copy(output, 0, outputBuffer, outputOffset, output.Length);
                return output.Length;
            }

            return 0;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
            // A second call returns an empty array and does no work.
            if(finalCalled) { // already called
                return PdfConstants.EmptyBytes;
            }
            finalCalled = true;

            // For a decryptor in GCM mode, the owner's tag size in bytes must equal the length of
            // the tag held in the auth info. For example, 128 bits requires 16 bytes; otherwise
            // error 2001 is thrown before any data is processed.
            if(!isEncryptor && owner.chainingMode == BCryptNative.ChainModeGcm) {
                string message = "Failed to decrypt: invalid cipher/tag.";
                if(owner.GetTagSizeInBits()/8 != FinishTransform().Length) {
                    throw new EngineException(2001, message);
                }
            }

            // Clear the flag for mode chaining after the very last block.
            authInfo.dwFlags &= ~CngAesBase.FlagPersistState;

            // This piece goes to BCrypt without the persist flag, so it is handled as the last
            // one.
            return TransformData(inputBuffer, inputOffset, inputCount);
        }

        private byte[] TransformData(byte[] input, int offset, int count) {
            byte[] data = null;
            try {
                // A sub-range is copied into a new array, and that copy is zeroed in the finally
                // block. When the whole array is passed, it is used directly and left as is.
                if(offset > 0 || count != input.Length) {
                    data = new byte[count];
                    Array.Copy(input, offset, data, 0, data.Length);
                }
                else {
                    data = input;
                }

                if(isEncryptor) {
                    return BCryptNative.EncryptAuthenticatedPiece(owner.keyHandle, data, ivBuffer, ref authInfo);
                }
                else {
                    return BCryptNative.DecryptAuthenticatedPiece(owner.keyHandle, data, ivBuffer, ref authInfo);
                }
            }
			finally
			{
				if (data != input)
				{
					Array.Clear(data, 0, data.Length);
				}
			}
		}

        ~CngTransform() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            authInfo.Dispose();
        }

        /// <summary>
        /// Rebuilds the auth info from a new nonce, associated data and tag for a new message, and sets
        /// the owner's tag size to tagBits.
        /// </summary>
        public void Reinitialize(byte[] nonce, byte[] authData, byte[] tag, int tagBits) {
            // Resetting finalCalled lets TransformFinalBlock run again for the next message.
            finalCalled = false;
            InitializeAuthInfo(nonce, authData, tag, tagBits);
            owner.SetTagSizeInBits(tagBits);
        }
    }

    internal class CngEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform {
		private CngAesBase.CngTransform transform;
		/// <summary>
		/// The base is given the block size in bytes (128 / 8 = 16), CBC and no padding, while the
		/// data itself goes through the CNG transform.
		/// </summary>
		public CngEncryptor(CngAesBase cipher) : base(cipher.IV, cipher.BlockSize/8, cipher.BlockSize/8, CipherMode.CBC, PaddingMode.None, cipher.FeedbackSize) {
			transform = new CngAesBase.CngTransform(cipher, true);
			usesAead = true;
        }

        public override void ProcessAad(byte[] aad, byte[] buffer, int length) {
            // The arguments are passed on as nonce, associated data and tag size in bits, with no
            // tag, so a new tag buffer is allocated.
            transform.Reinitialize(aad, buffer, PdfConstants.EmptyBytes, length);
        }

        protected override void EncryptBlock() {
            // Encrypts workBlock in place.
            transform.TransformBlock(workBlock, 0, workBlock.Length, workBlock, 0);
        }

        public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count) {
            return transform.TransformFinalBlock(input, inputOffset, count);
        }

        public byte[] FinishTransform() {
            return transform.FinishTransform();
        }

        public void SetTransformKey(byte[] tag) {
        }
    }

    internal class CngDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform {
		private CngAesBase.CngTransform transform;
		public CngDecryptor(CngAesBase cipher) : base(cipher.IV, cipher.BlockSize/8, cipher.BlockSize/8, CipherMode.CBC, PaddingMode.None, cipher.FeedbackSize) {
			transform = new CngAesBase.CngTransform(cipher, false);
			usesAead = true;
        }

        public override void ProcessAad(byte[] aad, byte[] buffer, byte[] tag, int length) {
            // Same as the encryptor's ProcessAad, but it also passes the expected tag to verify.
            transform.Reinitialize(aad, buffer, tag, length);
        }

        protected override void DecryptBlock() {
            // Decrypts workBlock in place.
            transform.TransformBlock(workBlock, 0, workBlock.Length, workBlock, 0);
        }

        public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count) {
            return transform.TransformFinalBlock(input, inputOffset, count);
        }

        public byte[] FinishTransform() {
            throw new NotSupportedException();
        }

        public void SetTransformKey(byte[] tag) {
            // Replaces the expected tag in the auth info, for example when the tag becomes known
            // only after the data.
            transform.SetTransformKey(tag);
        }
    }
}
}
