/*
 * ICryptoTransform over an AesCngCipher. The constructor keys the cipher with key, IV, direction,
 * mode, padding and feedback size. TransformBlock passes data through without finalizing, and
 * TransformFinalBlock finalizes and returns a trimmed array. In CFB without padding, a final piece
 * that is not a whole number of blocks is zero-filled to full blocks, processed, and cut back to
 * the input length.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {

internal class CngCryptoTransform : ICryptoTransform {

    public int InputBlockSize {
    get {
      return 128;
    }
}

    public int OutputBlockSize {
    get {
      return 128;
    }
}

    public bool CanTransformMultipleBlocks {
    get {
      return true;
    }
}

    public bool CanReuseTransform {
    get {
      return false;
    }
}

    private AesCngCipher cipher = new AesCngCipher();
    private bool encrypting;

    public CngCryptoTransform(byte[] a, byte[] b, bool c, CipherMode d, PaddingMode e, int o) {
        encrypting = c;
        cipher.InitializeKey(a, b, c, d, e, o);
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        if(encrypting) {
            return cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount,
                outputBuffer, outputOffset, false);
        }
        else {
            return cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount,
                outputBuffer, outputOffset, false);
        }
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
        int a = 0;
        byte[] b;
        byte[] c;

        if(cipher.GetCipherMode() == CipherMode.CFB && cipher.GetPaddingMode() == PaddingMode.None) {
            // Do manual padding for CFB.
            int d = cipher.GetInputBlockSize(); // block size in bytes
            // Example: block size 16 and 20 input bytes give a 32-byte buffer, and 20 result bytes
            // are returned.
            if(inputCount % d != 0) {
                byte[] e = new byte[ (inputCount/d + 1) * d ];
                Array.Copy(inputBuffer, inputOffset, e, 0, inputCount);

                b = new byte[e.Length];
                if(encrypting) {
                    a = cipher.EncryptBlocks(e, 0, e.Length, b, 0, true);
                }
                else {
                    a = cipher.DecryptBlocks(e, 0, e.Length, b, 0, true);
                }

                c = new byte[inputCount];
                Array.Copy(b, 0, c, 0, inputCount);
                return c;
            }
        }

        if(encrypting) {
            // The encrypt buffer has 16 spare bytes for a padding block; both branches trim the
            // result to the count the cipher returns, which can be shorter after padding is
            // removed on decrypt.
            b = new byte[inputCount + 16];
            a = cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount, b, 0, true);
        }
        else {
            b = new byte[inputCount];
            a = cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount, b, 0, true);
        }

        c = new byte[a];
        Array.Copy(b, 0, c, 0, a);
        return c;
    }

    public void SetDataUnitLength(int a) {
        cipher.SetMessageBlockLength(a);
    }

    public void SetInitialTweak(long a) {
        cipher.SetPosition(a);
    }

    public void Dispose() {
        cipher.Dispose();
        GC.SuppressFinalize(this);
    }
}
}
