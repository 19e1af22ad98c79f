/*
 * Builds the symmetric algorithm and transform for a SymmetricTransformBase from an algorithm
 * name, key, IV, direction, mode, padding and an option string. It also provides static helpers
 * that add or strip block padding. InitializeCipher runs only on Windows and picks AES, AES-GCM or
 * Triple DES by lower-cased name. It applies the BlockSize and FeedbackSize options before keying
 * and then creates the transform. The XTS tweak and data-unit options reach the transform only
 * when it is a CngCryptoTransform.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace PdfSigning2 {
internal class CngSymmetricProvider : SymmetricTransformBase {

    public override void InitializeCipher(string a, byte[] b, byte[] c, bool d, System.Security.Cryptography.CipherMode e, System.Security.Cryptography.PaddingMode o, string p) {
        if(!PdfConstants.RunningOnWindows()) {
            throw new System.Security.Cryptography.CryptographicException("CNG implementation is only applicable on Windows.");
        }

        Algorithm = null;
        string q = a.ToLower();
        if(q.Equals("aes")) {
            Algorithm = new CngAes();
        }
        else if(q.Equals("aes-gcm")) {
            Algorithm = new CngAesGcm();
        }
        else if(q.Equals("3des") || q.Equals("tripledes")) {
            Algorithm = new TripleDesAlgorithm();
        }
        else {
            throw new System.Security.Cryptography.CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported.");
        }

        long r = 0;
        int s = 0;
        // Options are comma-separated Name=Value pairs, such as "BlockSize=128,FeedbackSize=8",
        // with names matched ignoring case. Entries that do not split into exactly two parts, and
        // unknown names, are skipped.
        if(p.Length > 0) {
            string[] t = StringHelper.SplitUntrimmed(p, ",");
            foreach(string u in t) {
                string[] v = StringHelper.SplitUntrimmed(u, "=");
                if(v.Length == 2) {
                    TextBuilder w = new TextBuilder();
                    TextBuilder x = new TextBuilder();
                    w.AssignText(v[0]);
                    x.AssignText(v[1]);

                    if(w.EqualsIgnoringCase("AESXTSInitialTweak")) {
                        r = x.LongValue();
                    }
                    else if(w.EqualsIgnoringCase("AESXTSDataUnitLength")) {
                        s = x.IntValue();
                    }
                    else if(w.EqualsIgnoringCase("BlockSize")) {
                        Algorithm.BlockSize = x.IntValue();
                    }
                    else if(w.EqualsIgnoringCase("FeedbackSize")) {
                        Algorithm.FeedbackSize = x.IntValue();
                    }
                }
            }
        }

        ((ExtendedSymmetricAlgorithm)Algorithm).SetKey(b);

        // An empty IV keeps the IV the algorithm already has.
        if(c.Length != 0) {
            ((ExtendedSymmetricAlgorithm)Algorithm).SetIV(c);
        }

        // A value of 0 keeps the algorithm's own default mode or padding.
        if(e > 0) {
            Algorithm.Mode = e;
        }
        if(o > 0) {
            Algorithm.Padding = o;
        }

        decrypting = d;
        if(d) {
            Transform = Algorithm.CreateDecryptor();
        }
        else {
            Transform = Algorithm.CreateEncryptor();
        }

        if(Transform is CngCryptoTransform) {
            // Zero leaves the transform's own tweak and data-unit length unchanged.
            if(r > 0) {
                ((CngCryptoTransform)Transform).SetInitialTweak(r);
            }
            if(s > 0) {
                ((CngCryptoTransform)Transform).SetDataUnitLength(s);
            }
        }
    }

    /// <summary>
    /// Writes c padding bytes starting at a[b], so the buffer must already have room. For example,
    /// c = 3 gives 03 03 03 for PKCS7, 00 00 03 for ANSIX923 and 00 00 00 for Zeros; ISO10126
    /// writes two random bytes then 03. With c of 0 or below, nothing is written.
    /// </summary>
    public static void ApplyPadding(byte[] a, int b, int c, System.Security.Cryptography.PaddingMode d) {
        if(c > 0) {
            switch(d) {
                case System.Security.Cryptography.PaddingMode.PKCS7:
                    for(int p = 0; p < c; p++) {
                        a[b + p] = (byte)(c & 0xFF);
                    }
                    break;
                case System.Security.Cryptography.PaddingMode.ANSIX923:
                    for(int e = 0; e < c - 1; e++) {
                        a[b + e] = 0;
                    }
                    a[b + c - 1] = (byte)(c & 0xFF);
                    break;
                case System.Security.Cryptography.PaddingMode.Zeros:
                    for(int o = 0; o < c; o++) {
                        a[b + o] = 0;
                    }
                    break;
                case System.Security.Cryptography.PaddingMode.ISO10126:
					CryptoHelpers.FillRandomBytesDefault(a, b, c - 1);
					a[b + c - 1] = (byte)(c & 0xFF);
					break;
            }
        }
    }

    /// <summary>
    /// Returns a copy of the first c minus e bytes of a[b..b+c), where e is the padding count.
    /// PKCS7, ANSIX923 and ISO10126 take e from the last byte, for example 16 bytes ending in 04
    /// give 12 bytes. Zeros counts trailing zero bytes, so an all-zero block gives an empty array.
    /// A count larger than c throws error 1002; c = 0 returns an empty array.
    /// </summary>
    public static byte[] RemovePadding(byte[] a, int b, int c, System.Security.Cryptography.PaddingMode d) {
        int e = 0;
        if(c > 0) {
            switch(d) {
                case System.Security.Cryptography.PaddingMode.PKCS7:
					e = a[b + c - 1];
					break;
                case System.Security.Cryptography.PaddingMode.ANSIX923:
                    e = a[b + c - 1];
                    break;
				case System.Security.Cryptography.PaddingMode.Zeros:
					while (c > e && a[b + c - e - 1] == 0)
					{
						e++;
					}
					break;
				case System.Security.Cryptography.PaddingMode.ISO10126:
                    e = a[b + c - 1];
                    break;
            }

            if(e > c) {
                throw new EngineException(1002, "Invalid padding. This may be an indication that the key is incorrect.");
            }
        }

        byte[] o = new byte[c - e];
        Array.Copy(a, b, o, 0, o.Length);

        return o;
    }
}
}
