/*
 * AES algorithm object whose encryptor and decryptor are CngCryptoTransform instances, built from
 * the key, IV, mode, padding and feedback size current when they are created. Defaults are a
 * 256-bit key, 128-bit block, CBC and no padding; keys of 128, 192 or 256 bits are allowed.
 */
using System.Security.Cryptography;

namespace PdfSigning2 {
internal class CngAes : ExtendedSymmetricAlgorithm {

    public CngAes() {
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        BlockSizeValue = 128;
        FeedbackSizeValue = 128;
        KeySizeValue = 256;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] a, byte[] b) {
        return new CngCryptoTransform(a, b, false, ModeValue, PaddingValue, FeedbackSize);
    }

    public override ICryptoTransform CreateEncryptor(byte[] a, byte[] b) {
        return new CngCryptoTransform(a, b, true, ModeValue, PaddingValue, FeedbackSize);
    }

    public override void GenerateIV() {
        // The IV is one block long: 128 / 8 = 16 random bytes.
        SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
    }

    public override void GenerateKey() {
        SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
    }
}
}
