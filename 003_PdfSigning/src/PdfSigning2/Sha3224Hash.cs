/*
 * Configures KeccakBase with a 144-byte rate and a 224-bit digest, running Initialize again after
 * the change; CloneState keeps the Sha3224Hash type.
 */
namespace PdfSigning2
{

    internal class Sha3224Hash : KeccakBase
    {
        public Sha3224Hash()
        {
            this.HashSizeValue = 0xe0;
            this.rateBytes = 0x90;
            this.Initialize();
        }

        public override object CloneState()
        {
            Sha3224Hash clone = new Sha3224Hash();
            this.CopyStateTo(clone);
            return clone;
        }
    }
}
