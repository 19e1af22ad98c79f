/*
 * Configures KeccakBase with a 104-byte rate (13 lanes) and a 384-bit digest read from the first
 * six lanes; CloneState keeps the Sha3384Hash type.
 */
namespace PdfSigning2
{

    internal class Sha3384Hash : KeccakBase
    {
        public Sha3384Hash()
        {
            this.HashSizeValue = 0x180;
            this.rateBytes = 0x68;
            this.Initialize();
        }

        public override object CloneState()
        {
            Sha3384Hash clone = new Sha3384Hash();
            this.CopyStateTo(clone);
            return clone;
        }
    }
}
