/*
 * AES in GCM chaining mode: sets the chaining-mode property on the BCrypt provider handle and
 * generates 12-byte random IVs.
 */
using System.Text;
using System.Security.Cryptography;

namespace PdfSigning2 {
internal class CngAesGcm : CngAesBase {

    public CngAesGcm() {
        byte[] chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainModeGcm);
        BCryptNative.SetProperty(algorithmHandle, BCryptNative.ChainingModeName, chainingMode);
    }

    public override void GenerateIV() {
        SetIV(CryptoHelpers.GenerateRandomBytes(12));
    }
}
}
