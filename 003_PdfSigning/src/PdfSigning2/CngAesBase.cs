using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning2 {
internal abstract partial class CngAesBase : AuthenticatedCipher {

    /// <summary>
    /// Flag values for the auth-info flags field; the persist bit makes CNG carry the MAC state
    /// across calls.
    /// </summary>
    internal static int FlagNone = 0;
    internal static int FlagPersistState = 1;
    internal static int FlagClearState = 2;

    private bool disposed;
    protected nint algorithmHandle = IntPtr.Zero;
    private nint keyHandle = IntPtr.Zero;
    private nint keyObject = IntPtr.Zero;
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

        // Failure of this default setup is ignored so that construction still succeeds.
        try {
            SetTagSizeInBits(128);
        }
        catch(CryptographicException) {
        }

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

    public override IIncrementalCryptoTransform CreateEncryptor(byte[] a, byte[] b, byte[] c) {
        if(a != null) {
            SetKey(a);
        }
        if(b != null) {
            SetIV(b);
        }
        if(c != null) {
            SetAssociatedData(c);
        }

        return new CngEncryptor(this);
    }

    public override IIncrementalCryptoTransform CreateDecryptor(byte[] a, byte[] b, byte[] c, byte[] d) {
        if(a != null) {
            SetKey(a);
        }
        if(b != null) {
            SetIV(b);
        }
        if(c != null) {
            SetAssociatedData(c);
        }
        if(d != null) {
            SetExpectedTag(d);
        }

        return new CngDecryptor(this);
    }

    public override void GenerateKey() {
        SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
    }

    public override void SetKey(byte[] a) {
        base.SetKey(a);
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
        if(!disposed) {
            ReleaseKey();
            BCryptNative.CloseAlgorithmProvider(ref algorithmHandle);
            disposed = true;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each import frees the previous key and allocates a key object of the size the provider
    /// reports.
    /// </summary>
    private void ImportKey() {
        int a = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(algorithmHandle, BCryptNative.ObjectLengthName), 0);
        ReleaseKey();
        keyObject = Marshal.AllocHGlobal(a);

        int b = 4; // sizeof(uint)
        int c = 4;
        // Key data blob: magic, version (4 bytes), key length (4 bytes), then the raw key bytes.
        byte[] d = new byte[BCryptNative.KeyDataMagic.Length + b + c + Key.Length];
        int e = 0;
        SystemUtilities.CopyBytes(BCryptNative.KeyDataMagic, 0, d, e, BCryptNative.KeyDataMagic.Length);
        e += BCryptNative.KeyDataMagic.Length;
        d[e] = 1; // KEY_DATA_BLOB_VERSION1
        e += b;
        SystemUtilities.CopyBytes(BitConverter.GetBytes(Key.Length), 0, d, e, c);
        e += c;
        SystemUtilities.CopyBytes(Key, 0, d, e, Key.Length);

        uint f = BCryptNative.ImportKeyBlob(algorithmHandle, IntPtr.Zero, BCryptNative._kpg, out keyHandle, keyObject, a, d, d.Length, 0);
        if(f != 0) {
            throw new EngineException(1004, string.Format("Cannot import key, status code:{0}", f));
        }
    }

    private class CngTransform : IIncrementalCryptoTransform {
        private CngAesBase owner;
        private BCryptNative.AuthenticatedCipherModeInfo authInfo;
        private byte[] ivBuffer;
		private bool isEncryptor;
        private bool finalCalled;

        public CngTransform(CngAesBase a, bool b) {
            owner = a;
            isEncryptor = b;
            if(b) {
                InitializeAuthInfo(a.IV, a.GetAssociatedData(), PdfConstants.EmptyBytes, a.GetTagSizeInBits());
            }
            else {
                InitializeAuthInfo(a.IV, a.GetAssociatedData(), a.GetExpectedTag(), a.GetTagSizeInBits());
            }
        }

        /// <summary>
        /// d is in bits; when no tag is given, a zero-filled buffer of d/8 bytes is used.
        /// </summary>
        private void InitializeAuthInfo(byte[] a, byte[] b, byte[] c, int d) {
            // The IV buffer passed to CNG must be as large as the algorithm's block length.
            try {
                byte[] e = BCryptNative.GetPropertyBytes(owner.algorithmHandle, BCryptNative.AuthTagLengthProperty);
                // Bytes 4 to 7 of the returned block-length property are read as the length.
                int f = BitConverter.ToInt32(
                    new byte[] { e[4], e[5], e[6], e[7] }, 0);
                ivBuffer = new byte[f];

                if(c == null || c.Length == 0) {
					c = new byte[d/8];
                }

				// The previous auth info is released before it is replaced, so reinitializing does
				// not leak it.
				authInfo.Dispose();
				authInfo = new BCryptNative.AuthenticatedCipherModeInfo(a, b, c, f);

                if(owner.UsesAuthenticatedMode) {
                    authInfo.dwFlags |= CngAesBase.FlagPersistState;
                }
            }
            catch {
                Dispose();
                throw;
            }
        }

        public byte[] FinishTransform() {
            // Copies the tag that CNG produced, as many bytes as the auth info reports.
            byte[] o = new byte[authInfo.cbTag];
            Marshal.Copy(authInfo.pbTag, o, 0, authInfo.cbTag);
            return o;
        }

        public void SetTransformKey(byte[] a) {
            authInfo.SetTag(a);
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
        /// Outside authenticated mode nothing is written and 0 is returned.
        /// </summary>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
            if(owner.UsesAuthenticatedMode) {
                byte[] o = TransformData(inputBuffer, inputOffset, inputCount);
                Array.Copy(o, 0, outputBuffer, outputOffset, o.Length);
                return o.Length;
            }

            return 0;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
            // Repeated final calls return empty, so the tag step and the clearing of the persist
            // flag happen only once.
            if(finalCalled) { // already called
                return PdfConstants.EmptyBytes;
            }
            finalCalled = true;

            if(!isEncryptor && owner.chainingMode == BCryptNative.ChainModeGcm) {
                string o = "Failed to decrypt: invalid cipher/tag.";
                // The expected tag length is compared with the length held in auth info before
                // decrypting.
                if(owner.GetTagSizeInBits()/8 != FinishTransform().Length) {
                    throw new EngineException(2001, o);
                }
            }

            // Clear the flag for mode chaining after the very last block.
            authInfo.dwFlags &= ~CngAesBase.FlagPersistState;

            return TransformData(inputBuffer, inputOffset, inputCount);
        }

        private byte[] TransformData(byte[] a, int b, int c) {
            byte[] o = null;
            try {
                // Copies a subrange into a temporary buffer, which is cleared afterwards; the
                // caller's own array is never cleared.
                if(b > 0 || c != a.Length) {
                    o = new byte[c];
                    Array.Copy(a, b, o, 0, o.Length);
                }
                else {
                    o = a;
                }

                if(isEncryptor) {
                    return BCryptNative.EncryptAuthenticatedPiece(owner.keyHandle, o, ivBuffer, ref authInfo);
                }
                else {
                    return BCryptNative.DecryptAuthenticatedPiece(owner.keyHandle, o, ivBuffer, ref authInfo);
                }
            }
			finally
			{
				if (o != a)
				{
					Array.Clear(o, 0, o.Length);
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

        private void Dispose(bool a) {
            authInfo.Dispose();
        }

        /// <summary>
        /// Puts back the IV, nonce and tag for a new message; the owner's size is set to match d.
        /// </summary>
        public void Reinitialize(byte[] a, byte[] b, byte[] c, int d) {
            finalCalled = false;
            InitializeAuthInfo(a, b, c, d);
            owner.SetTagSizeInBits(d);
        }
    }

    internal class CngEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform {
		private CngAesBase.CngTransform transform;
		/// <summary>
		/// CBC with no padding is given only to the base class; the actual chaining comes from the
		/// CNG transform.
		/// </summary>
		public CngEncryptor(CngAesBase a) : base(a.IV, a.BlockSize/8, a.BlockSize/8, CipherMode.CBC, PaddingMode.None, a.FeedbackSize) {
			transform = new CngAesBase.CngTransform(a, true);
			usesAead = true;
        }

        public override void ProcessAad(byte[] a, byte[] b, int c) {
            transform.Reinitialize(a, b, PdfConstants.EmptyBytes, c);
        }

        protected override void EncryptBlock() {
            transform.TransformBlock(workBlock, 0, workBlock.Length, workBlock, 0);
        }

        public override byte[] TransformFinalBlock(byte[] a, int b, int c) {
            return transform.TransformFinalBlock(a, b, c);
        }

        public byte[] FinishTransform() {
            return transform.FinishTransform();
        }

        public void SetTransformKey(byte[] a) {
        }
    }

    internal class CngDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform {
		private CngAesBase.CngTransform transform;
		public CngDecryptor(CngAesBase a) : base(a.IV, a.BlockSize/8, a.BlockSize/8, CipherMode.CBC, PaddingMode.None, a.FeedbackSize) {
			transform = new CngAesBase.CngTransform(a, false);
			usesAead = true;
        }

        public override void ProcessAad(byte[] a, byte[] b, byte[] c, int d) {
            transform.Reinitialize(a, b, c, d);
        }

        protected override void DecryptBlock() {
            transform.TransformBlock(workBlock, 0, workBlock.Length, workBlock, 0);
        }

        public override byte[] TransformFinalBlock(byte[] a, int b, int c) {
            return transform.TransformFinalBlock(a, b, c);
        }

        public byte[] FinishTransform() {
            throw new NotSupportedException();
        }

        public void SetTransformKey(byte[] a) {
            transform.SetTransformKey(a);
        }
    }
}
}
