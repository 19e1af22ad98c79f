/*
 * Builds and configures the cipher behind a NativeSymmetricTransform from an algorithm name, key,
 * IV, mode, padding and an options string, then stores the resulting encryptor or decryptor in
 * Transform. The algorithm is chosen first, the options are applied to it, then the key, IV, mode
 * and padding, and the transform is created last because it is built from those settings.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PdfSigning2 {
    internal class SymmetricCipherConfigurator : NativeSymmetricTransform {
        /// <summary>
        /// These are mode codes beyond the CipherMode enum's named members and are matched here to
        /// pick the CNG implementation.
        /// </summary>
        private const CipherMode ModeXts = (CipherMode)6;
        private const CipherMode ModeGctr = (CipherMode)7;

        public override void InitializeCipher(string algname, byte[] key, byte[] iv, bool fDecrypt, CipherMode mode, PaddingMode padding, string symOptions) {
            Algorithm = null;
            string name = algname.ToLower();
            if(name.Equals("aes")) {
                // The CNG implementation is chosen only when PdfConstants.RunningOnWindows() holds and the
                // request needs CFB with a feedback size other than 8, CFB8 with no padding, XTS,
                // GCTR or zero padding; every other case uses the platform Aes.
                if(PdfConstants.RunningOnWindows() && ((CipherMode.CFB == mode && !symOptions.Contains("FeedbackSize=8")) ||
                        (CipherMode.CFB == mode && symOptions.Contains("FeedbackSize=8") && PaddingMode.None == padding) ||
                        (ModeXts == mode || ModeGctr == mode || PaddingMode.Zeros == padding)))
                    Algorithm = new CngAes();
                else Algorithm = Aes.Create();
            } else if(name.Equals("3des") || name.Equals("tripledes")) {
                // Triple DES uses the same rule as AES, without the XTS and GCTR cases.
                if(PdfConstants.RunningOnWindows() && ((CipherMode.CFB == mode && !symOptions.Contains("FeedbackSize=8")) ||
                        (CipherMode.CFB == mode && symOptions.Contains("FeedbackSize=8") && PaddingMode.None == padding)
                        || PaddingMode.Zeros == padding))
                    Algorithm = new TripleDesAlgorithm();
                else Algorithm = TripleDES.Create();
            }
            else if(name.Equals("aes-gcm"))
                 if(PdfConstants.RunningOnWindows()) Algorithm = new CngAesGcm();
            // aes-gcm has an implementation only when RunningOnWindows holds; otherwise, like any
            // unknown name, it ends here with an exception.
            if(Algorithm == null) throw new CryptographicException("Could not create symmetric algorithm: \""+algname+"\" not supported.");
            long tweak = 0;
            int dunitLen = 0;
            if(symOptions.Length > 0) {
                // Options are comma-separated key=value pairs with case-insensitive keys, for
                // example "FeedbackSize=8,BlockSize=128"; entries without exactly one '=' and
                // unknown keys are ignored, while the earlier FeedbackSize=8 test is a plain
                // Contains on the raw string.
                foreach(string so in StringHelper.SplitUntrimmed(symOptions, ",")) {
                    string[] kv = StringHelper.SplitUntrimmed(so, "=");
                    if(kv.Length == 2) {
                        TextBuilder key1 = new TextBuilder();
                        TextBuilder val = new TextBuilder();
                        key1.AssignText(kv[0]);
                        val.AssignText(kv[1]);
                        if(key1.EqualsIgnoringCase("AESXTSInitialTweak")) tweak = val.LongValue();
                        else if(key1.EqualsIgnoringCase("AESXTSDataUnitLength")) dunitLen = val.IntValue();
                        else if(key1.EqualsIgnoringCase("BlockSize")) Algorithm.BlockSize = val.IntValue();
                        else if(key1.EqualsIgnoringCase("FeedbackSize")) Algorithm.FeedbackSize = val.IntValue();
                    }
                }
            }
            if(Algorithm is ExtendedSymmetricAlgorithm) {
                ((ExtendedSymmetricAlgorithm)Algorithm).SetKey(key);
                // An empty IV leaves the algorithm's own IV in place.
                if(iv.Length > 0) ((ExtendedSymmetricAlgorithm)Algorithm).SetIV(iv);
            } else {
                Algorithm.Key = key;
                if(iv.Length > 0) Algorithm.IV = iv;
            }
            // A zero mode or padding value keeps the algorithm's defaults.
            if(mode > 0) Algorithm.Mode = mode;
            if(padding > 0) Algorithm.Padding = padding;
            decrypting = fDecrypt;
            if(fDecrypt) Transform = Algorithm.CreateDecryptor();
            else Transform = Algorithm.CreateEncryptor();
            // The tweak and data-unit length reach only CNG transforms, and only when they are
            // positive.
            if(Transform is CngCryptoTransform) {
                if(tweak > 0)
                    ((CngCryptoTransform)Transform).SetInitialTweak(tweak);
                if(dunitLen > 0)
                    ((CngCryptoTransform)Transform).SetDataUnitLength(dunitLen);
            }
        }
    }
}
