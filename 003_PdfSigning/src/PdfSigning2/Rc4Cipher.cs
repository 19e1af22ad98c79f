/*
 * Implements a byte-wise stream cipher behind the symmetric algorithm interface. Rc4Cipher fixes
 * the size limits and creates transforms only when PdfConstants.AllowRc4 is set. Each transform
 * seeds its own Rc4KeyStream from the key, and each block in workBlock is XORed in place with the
 * next keystream bytes. Because the keystream state advances with every call, the output depends
 * on the order in which blocks pass through one transform.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
    internal class Rc4Cipher : PdfSigning2.ExtendedSymmetricAlgorithm
    {
        public Rc4Cipher() : base()
        {
            // Keys run from 112 bits (8 with AllowShortKeys) to 2048 bits in byte steps; neither
            // the IV nor the 64-bit block size feeds the keystream.
            LegalKeySizesValue = new KeySizes[]{
                new KeySizes(PdfSigning2.PdfConstants.AllowShortKeys ? 8 : 112, 2048, 8)};
            LegalBlockSizesValue = new KeySizes[]{
                new KeySizes(8, 2048, 8)};
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            if (!PdfSigning2.PdfConstants.AllowRc4)
            {
                throw new CryptographicException("RC4 is deprecated.");
            }
            return new PdfSigning2.Rc4Decryptor(key, iv, ModeValue, PaddingValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            if (!PdfSigning2.PdfConstants.AllowRc4)
            {
                throw new CryptographicException("RC4 is deprecated.");
            }
            return new PdfSigning2.Rc4Encryptor(key, iv, ModeValue, PaddingValue);
        }
    }

    internal class Rc4Encryptor : PdfSigning2.EncryptionTransformBase
    {
        /// <summary>
        /// Holds the stream position across calls, so a fresh transform restarts the stream from
        /// the key.
        /// </summary>
        private PdfSigning2.Rc4KeyStream keyStream = new PdfSigning2.Rc4KeyStream();
        internal Rc4Encryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode) : base(iv, 8, 8, cipherMode, paddingMode, 8)
        {
            keyStream.SetKey(key);

            usesAead = true;
            reuseTransform = true;
            multipleBlocks = true;

            return;
        }

        protected override void EncryptBlock()
        {
            PdfSigning2.Rc4Helper.XorWithKeyStream(workBlock, keyStream);
        }
    }

    internal class Rc4Decryptor : PdfSigning2.DecryptionTransformBase
    {
        private PdfSigning2.Rc4KeyStream keyStream = new PdfSigning2.Rc4KeyStream();
        internal Rc4Decryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode) : base(iv, 8, 8, cipherMode, paddingMode, 8)
        {
            keyStream.SetKey(key);

            usesAead = true;
            reuseTransform = true;
            multipleBlocks = true;

            return;
        }

        protected override void DecryptBlock()
        {
            PdfSigning2.Rc4Helper.ApplyKeyStream(workBlock, keyStream);
        }
    }

    internal class Rc4Helper : Rc4Cipher
    {
        /// <summary>
        /// The keystream advances by data.Length bytes, so two 8-byte calls yield bytes 0 to 7 and
        /// then 8 to 15 of one stream; since XOR is its own inverse, the same call both encrypts
        /// and decrypts.
        /// </summary>
        internal static void XorWithKeyStream(byte[] data, PdfSigning2.Rc4KeyStream keyStream)
        {
            int i;
            byte[] stream = new byte[data.Length];

            keyStream.GetBytes(stream);

            for (i = 0; i < data.Length; i++)
                data[i] ^= stream[i];
            return;
        }

        internal static void ApplyKeyStream(byte[] data, PdfSigning2.Rc4KeyStream keyStream)
        {
            XorWithKeyStream(data, keyStream);
        }
    }

    internal class Rc4KeyStream : RandomNumberGenerator
    {
        /// <summary>
        /// state is the 256-entry permutation, and indices keeps positions i and j between calls.
        /// </summary>
        private int[] state = new int[256];
        private int[] indices = new int[2];

        public Rc4KeyStream()
        {
            indices[0] = indices[1] = 0;
        }

        public void SetKey(byte[] key)
        {
            int i, j, t;

            // A null or empty key resets only the indices and leaves the permutation as it was.
            indices[0] = indices[1] = 0;

            if (key == null || key.Length == 0)
                return;

            for (i = 0; i < 256; i++)
                state[i] = i;

            i = 0; j = 0;
            for (i = 0; i < 256; i++)
            {
                // Example: with a 5-byte key, step i = 7 mixes in key[7 % 5] = key[2].
                j = (j + state[i] + key[i % key.Length]) & 0xFF;

                t = state[i];
                state[i] = state[j];
                state[j] = t;
            }

            return;
        }

        public int[] GetSBox()
        {
            return state;
        }

        public override void GetBytes(byte[] data)
        {
            GetNonZeroBytes(data);
        }

        public override void GetNonZeroBytes(byte[] data)
        {
            int i, a_i, a_j, a_t;

            if (data == null || data.Length == 0)
                return;

            a_i = indices[0];
            a_j = indices[1];
            a_t = 0;

            // Each byte advances i, moves j by state[i], swaps both entries and emits
            // state[(state[i] + state[j]) & 0xFF]; the first call after SetKey gives i = 1 and j =
            // state[1].
            for (i = 0; i < data.Length; i++)
            {
                a_i = (a_i + 1) & 0xFF;
                a_j = (a_j + state[a_i]) & 0xFF;

                a_t = state[a_i];
                state[a_i] = state[a_j];
                state[a_j] = a_t;

                data[i] = (byte)(state[(state[a_i] + state[a_j]) & 0xFF] & 0xFF);
            }

            // Saving i and j lets the next call continue the same stream.
            indices[0] = a_i;
            indices[1] = a_j;

            return;
        }
    }
}
