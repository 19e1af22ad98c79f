/*
 * Switches the AES provider handle that the base constructor opened to GCM chaining, and generates
 * 12-byte random IVs.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class CngAesGcm : CngBlockCipher
    {
        public CngAesGcm()
        {
            // The mode name is passed as UTF-16 bytes.
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(BCryptNative2.ChainModeGcm);
            BCryptNative2.SetProperty(algorithmHandle, BCryptNative2.ChainingModeProperty, bytes);
        }

        public override void GenerateIv()
        {
            SetIV(CryptoHelper2.GenerateRandomBytes(12));
        }
    }
}
