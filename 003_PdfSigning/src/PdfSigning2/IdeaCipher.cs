/*
 * Provides the IDEA block cipher (128-bit key, 64-bit block, CBC with no padding by default)
 * through the engine's symmetric-algorithm and transform base classes. IdeaCipher creates an
 * encryptor or decryptor carrying its current mode, padding and feedback size. Each transform
 * expands the key into a 52-entry subkey schedule once and then runs every 8-byte work block
 * through IdeaTransform.CipherBlock. The same routine serves both directions, and only the
 * schedule differs: the decryptor uses the inverted schedule except in CFB and OFB.
 */
using System.Security.Cryptography;

namespace PdfSigning2 {
    /// <summary>
    /// Internal object. Part of the core cryptographic engine.
    /// </summary>
    internal class IdeaCipher : ExtendedSymmetricAlgorithm {
        public IdeaCipher() {
            LegalKeySizesValue = new KeySizes[]{ new KeySizes(128, 128, 0)};
            LegalBlockSizesValue = new KeySizes[]{ new KeySizes(64, 64, 0)};
            BlockSizeValue = FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }
        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
            return new IdeaDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }
        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
            return new IdeaEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }
        public override void GenerateKey() { SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue/8)); }
        public override void GenerateIV() { SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue/8)); }
        public override void SetKey(byte[] key) {
            base.SetKey(key);
        }
    }

    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class IdeaEncryptor : EncryptionTransformBase {
        private ushort[] keySchedule = new ushort[52];

        internal IdeaEncryptor(byte[] key, byte[] iv, CipherMode _mode, PaddingMode _padding, int feedback) :
        base(iv, 8, 8, _mode, _padding, feedback) {
            IdeaTransform.ExpandKey(key, keySchedule);
            reuseTransform = true;
            multipleBlocks = true;
        }
        protected override void EncryptBlock() {
            IdeaTransform.CipherBlock(workBlock, keySchedule);
        }
    }

    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class IdeaDecryptor : DecryptionTransformBase {
        private ushort[] keySchedule = new ushort[52];

        internal IdeaDecryptor(byte[] key, byte[] iv, CipherMode _mode, PaddingMode _padding, int feedback) :
        base(iv, 8, 8, _mode, _padding, feedback) {
            // CFB and OFB only ever run the cipher forward, so decryption there needs the
            // encryption schedule; the other modes need the inverse.
            if(mode == CipherMode.CFB || mode == CipherMode.OFB)
                IdeaTransform.ExpandKey(key, keySchedule);
            else IdeaTransform.InvertKey(key, keySchedule);
            reuseTransform = true;
            multipleBlocks = true;
        }
        protected override void DecryptBlock() {
            IdeaTransform.CipherBlock(workBlock, keySchedule);
        }
    }

    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class IdeaTransform : IdeaCipher {
        private static ushort ReadUInt16(byte[] a, int b) {
            return (ushort)((ushort)(a[b] << 8) & 0xFF00 | (a[b+1] & 0xFF));
        }
        private static void WriteUInt16(ushort a, byte[] b, int c) {
            b[c] = (byte)(a >> 8);
            b[c+1] = (byte)a;
        }
        /// <summary>
        /// The first eight subkeys are the key read as big-endian 16-bit words; every later one
        /// joins the low 7 bits of one earlier subkey with the high 9 bits of another from the
        /// preceding group of eight. Example: subkey 8 = (k1 &lt;&lt; 9 | k2 &gt;&gt; 7) &amp;
        /// 0xFFFF, subkey 14 uses k7 and k0, and subkey 15 uses k0 and k1.
        /// </summary>
        internal static void ExpandKey(byte[] key, ushort[] subkeys) {
            for (int i = 0; i < subkeys.Length; i++) {
                if (i < (key.Length / 2))
                    subkeys[i] = ReadUInt16(key, i*2);
                else {
                    uint u = subkeys[((i+1) % 8 != 0 ? i - 7 : i - 15)] & 0xffffu;
                    uint v = subkeys[((i+2) % 8 < 2 ? i - 14 : i - 6)] & 0xffffu;
                    subkeys[i] = (ushort)((u << 9 | v >> 7) & 0xffffu);
                }
            }
        }
        /// <summary>
        /// Walks the encryption subkeys forward and stores them from the end backwards:
        /// multiplicative keys become inverses mod 65537, additive keys become negatives mod 65536,
        /// and each round's two middle keys are copied unchanged.
        /// </summary>
        internal static void InvertKey(byte[] key, ushort[] subkeys) {
            ushort[] kk = new ushort[52];
            ExpandKey(key, kk);
            int j = 0;
            subkeys[48] = MultiplicativeInverse(kk[j++]);
            subkeys[49] = (ushort)-kk[j++];
            subkeys[50] = (ushort)-kk[j++];
            subkeys[51] = MultiplicativeInverse(kk[j++]);
            for (int i = 42; i >= 0; i -= 6) {
                subkeys[i + 4] = kk[j++];
                subkeys[i + 5] = kk[j++];
                subkeys[i] = MultiplicativeInverse(kk[j++]);
                // Inner rounds swap the two additive keys to match the x2/x3 swap in CipherBlock,
                // while the first round (i = 0) keeps them in order.
                if (i > 0) {
                    subkeys[i + 2] = (ushort)-kk[j++];
                    subkeys[i + 1] = (ushort)-kk[j++];
                } else {
                    subkeys[1] = (ushort)-kk[j++];
                    subkeys[2] = (ushort)-kk[j++];
                }
                subkeys[i + 3] = MultiplicativeInverse(kk[j++]);
            }
        }
        /// <summary>
        /// Works in place on 8 bytes as four big-endian words; eight rounds use six subkeys each
        /// (48), and the output step uses the last four, 52 in all.
        /// </summary>
        internal static void CipherBlock(byte[] data, ushort[] subkeys) {
            ushort x1 = ReadUInt16(data, 0);
            ushort x2 = ReadUInt16(data, 2);
            ushort x3 = ReadUInt16(data, 4);
            ushort x4 = ReadUInt16(data, 6);
            int j = 0;
            for (int round = 8; round > 0; --round) {
                ushort a, b;

                x1 = Multiply(x1, subkeys[j++]);
                x2 += subkeys[j++];
                x3 += subkeys[j++];
                x4 = Multiply(x4, subkeys[j++]);

                b = (ushort)(x1 ^ x3);
                b = Multiply(b, subkeys[j++]);
                a = (ushort)(b + (x2 ^ x4));
                a = Multiply(a, subkeys[j++]);
                b = (ushort)(a + b);

                x1 ^= a;
                x4 ^= b;
                b ^= x2;
                x2 = (ushort)(x3 ^ a);
                x3 = b;
            }
            // Writing x3 to the second word and x2 to the third undoes the swap made at the end of
            // the last round.
            x1 = Multiply(x1, subkeys[j++]);
            WriteUInt16(x1, data, 0);
            x3 += subkeys[j++];
            WriteUInt16(x3, data, 2);
            x2 += subkeys[j++];
            WriteUInt16(x2, data, 4);
            x4 = Multiply(x4, subkeys[j]);
            WriteUInt16(x4, data, 6);
        }
        /// <summary>
        /// Multiplies modulo 65537 with 0 standing for 65536: after 1 is subtracted from each value
        /// (so 0 wraps to 65535), p is the true product, and since 65536 is -1 modulo 65537 the
        /// result is low half minus high half, plus 1 when the low half does not exceed the high.
        /// Example: 2*3 gives low 6, high 0, result 6; 0*0 is 65536*65536, whose halves are both 0,
        /// giving 1.
        /// </summary>
        private static ushort Multiply(ushort x, ushort y) {
            x -= 1;
            y -= 1;
            int p = x * y + x + y + 1;
            x = (ushort)(p & 0xffff); /* low-order 16 bits */
            // The uint cast keeps the shift logical when p has wrapped past the int range.
            y = (ushort)(((uint)p >> 16) & 0xffffu); /* high-order 16 bits */
            p = x - y;
            int q;
            if (x > y)
                q = 0;
            else
                q = 1;
            x = (ushort)(p + q);
            return x;
        }
        /// <summary>
        /// Extended Euclid against 65537; 0 and 1 are returned as they are, since each is its own
        /// inverse when 0 stands for 65536, and a negative coefficient is brought into range by
        /// adding 65537.
        /// </summary>
        private static ushort MultiplicativeInverse(ushort value) {
            int a = 65537;
            int b = value & 0xffff;
            int c = 0;
            int d = 1;
            if (b <= 1) return value;
            for (;;) {
                int q = a % b;
                int w = a / b;
                if (q == 0) {
                    if (d < 0) d += 65537;
                    return (ushort)(d & 0xffffu);
                }
                a = b; b = q;
                int bb = d;
                d = c - w * d;
                c = bb;
            }
        }
    }
}
