/*
 * Configures KeccakBase with a 136-byte rate (17 lanes) and a 256-bit digest read from the first
 * four lanes; CloneState keeps the Sha3256Hash type.
 */
namespace PdfSigning2
{

    internal class Sha3256Hash : KeccakBase
    {
        public Sha3256Hash()
        {
            this.HashSizeValue = 0x100;
            this.rateBytes = 0x88;
            this.Initialize();
        }

        public override object CloneState()
        {
            Sha3256Hash clone = new Sha3256Hash();
            this.CopyStateTo(clone);
            return clone;
        }
    }
}
