using System;
using System.IO;
using System.Security.Cryptography;

namespace PdfSigning2 {
    internal class SymmetricCipherConfigurator : NativeSymmetricTransform {
        /// <summary>
        /// Cipher mode values outside the standard enumeration, passed through to the CNG-backed
        /// implementations.
        /// </summary>
        private const CipherMode ModeXts = (CipherMode)6;
        private const CipherMode ModeGctr = (CipherMode)7;

        public override void InitializeCipher(string algname, byte[] key, byte[] iv, bool fDecrypt, CipherMode mode, PaddingMode padding, string symOptions) {
            _35 = null;
            string name = algname.ToLower();
            if(name.Equals("aes")) {
                // The CNG implementation is chosen only when PdfConstants.RunningOnWindows() holds and the
                // request needs CFB with a feedback size other than 8, CFB8 with no padding, XTS,
                // GCTR or zero padding; every other case uses the platform Aes.
                if(PdfConstants.RunningOnWindows() && ((CipherMode.CFB == mode && !symOptions.Contains("FeedbackSize=8")) ||
                        (CipherMode.CFB == mode && symOptions.Contains("FeedbackSize=8") && PaddingMode.None == padding) ||
                        (ModeXts == mode || ModeGctr == mode || PaddingMode.Zeros == padding)))
                    _35 = new CngAes();
                else _35 = Aes.Create();
            } else if(name.Equals("3des") || name.Equals("tripledes")) {
                if(PdfConstants.RunningOnWindows() && ((CipherMode.CFB == mode && !symOptions.Contains("FeedbackSize=8")) ||
                        (CipherMode.CFB == mode && symOptions.Contains("FeedbackSize=8") && PaddingMode.None == padding)
                        || PaddingMode.Zeros == padding))
                    _35 = new TripleDesAlgorithm();
                else _35 = TripleDES.Create();
            }
            else if(name.Equals("aes-gcm"))
                 if(PdfConstants.RunningOnWindows()) _35 = new CngAesGcm();
            if(_35 == null) throw new CryptographicException("Could not create symmetric algorithm: \""+algname+"\" not supported.");
            long tweak = 0;
            int dunitLen = 0;
            // Options are comma-separated key=value pairs; entries without exactly one '=' are
            // ignored.
            if(symOptions.Length > 0) {
                foreach(string so in StringHelper.SplitUntrimmed(symOptions, ",")) {
                    string[] kv = StringHelper.SplitUntrimmed(so, "=");
                    if(kv.Length == 2) {
                        TextBuilder key1 = new TextBuilder();
                        TextBuilder val = new TextBuilder();
                        key1._YcH(kv[0]);
                        val._YcH(kv[1]);
                        if(key1._jBD("AESXTSInitialTweak")) tweak = val._Nmf();
                        else if(key1._jBD("AESXTSDataUnitLength")) dunitLen = val._09C();
                        else if(key1._jBD("BlockSize")) _35.BlockSize = val._09C();
                        else if(key1._jBD("FeedbackSize")) _35.FeedbackSize = val._09C();
                    }
                }
            }
            if(_35 is ExtendedSymmetricAlgorithm) {
                ((ExtendedSymmetricAlgorithm)_35).SetKey(key);
                // An empty IV leaves the algorithm's own IV in place.
                if(iv.Length > 0) ((ExtendedSymmetricAlgorithm)_35).SetIV(iv);
            } else {
                _35.Key = key;
                if(iv.Length > 0) _35.IV = iv;
            }
            // Zero values of mode and padding keep the algorithm's defaults.
            if(mode > 0) _35.Mode = mode;
            if(padding > 0) _35.Padding = padding;
            decrypting = fDecrypt;
            if(fDecrypt) _crc = _35.CreateDecryptor();
            else _crc = _35.CreateEncryptor();
            if(_crc is CngCryptoTransform) {
                // The XTS tweak and data-unit length can only be applied to the CNG transform, and
                // only after it has been created.
                if(tweak > 0)
                    ((CngCryptoTransform)_crc).SetInitialTweak(tweak);
                if(dunitLen > 0)
                    ((CngCryptoTransform)_crc).SetDataUnitLength(dunitLen);
            }
        }
    }
}
