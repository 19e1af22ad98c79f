/*
 * Reuses the block processing from Sha256Base with its own eight starting words and a 224-bit
 * HashSizeValue, so HashFinal emits 28 bytes taken from the first seven state words.
 */
namespace PdfSigning2
{

    internal class Sha224Hash : Sha256Base
    {
        public Sha224Hash()
        {
            this.HashSizeValue = 0xe0;
            this.Initialize();
        }

        public override object CloneState()
        {
            Sha224Hash clone = new Sha224Hash();
            // CopyStateTo does not copy HashSizeValue; the new Sha224Hash supplies it from its own
            // constructor.
            this.CopyStateTo(clone);
            return clone;
        }

        public override void Initialize()
        {
            base.Initialize();
            this.hashState[0] = 0xc1059ed8;
            this.hashState[1] = 0x367cd507;
            this.hashState[2] = 0x3070dd17;
            this.hashState[3] = 0xf70e5939;
            this.hashState[4] = 0xffc00b31;
            this.hashState[5] = 0x68581511;
            this.hashState[6] = 0x64f98fa7;
            this.hashState[7] = 0xbefa4fa4;
        }
    }
}
