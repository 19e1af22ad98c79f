/*
 * Derives from Sha512Hash and changes only the 256-bit HashSizeValue and the eight starting
 * hashState words. Clone builds a new Sha512256Hash and fills it through CopyStateTo.
 */
namespace PdfSigning2
{

    internal class Sha512256Hash : Sha512Hash
    {
        public Sha512256Hash()
        {
            this.HashSizeValue = 0x100;
            this.Initialize();
        }

        public override object Clone()
        {
            Sha512256Hash clone = new Sha512256Hash();
            this.CopyStateTo(clone);
            return clone;
        }

        public override void Initialize()
        {
            // base.Initialize runs first; then all eight hashState entries are overwritten with
            // this variant's values.
            base.Initialize();
            base.hashState[0] = 0x22312194fc2bf72cL;
            base.hashState[1] = 0x9f555fa3c84c64c2L;
            base.hashState[2] = 0x2393b86b6f53b151L;
            base.hashState[3] = 0x963877195940eabdL;
            base.hashState[4] = 0x96283ee2a88effe3L;
            base.hashState[5] = 0xbe5e1e2553863992L;
            base.hashState[6] = 0x2b0199fc2c85b8aaL;
            base.hashState[7] = 0xeb72ddc81c52ca2L;
        }
    }
}
