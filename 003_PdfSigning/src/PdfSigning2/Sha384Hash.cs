/*
 * Derives from Sha512Hash and changes only the 384-bit HashSizeValue and the eight starting
 * hashState words. Clone builds a new Sha384Hash and fills it through CopyStateTo.
 */
namespace PdfSigning2
{

    internal class Sha384Hash : Sha512Hash
    {
        public Sha384Hash()
        {
            this.HashSizeValue = 0x180;
            this.Initialize();
        }

        public override object Clone()
        {
            Sha384Hash clone = new Sha384Hash();
            this.CopyStateTo(clone);
            return clone;
        }

        public override void Initialize()
        {
            // base.Initialize runs first; then all eight hashState entries are overwritten with
            // this variant's values.
            base.Initialize();
            base.hashState[0] = 0xcbbb9d5dc1059ed8L;
            base.hashState[1] = 0x629a292a367cd507L;
            base.hashState[2] = 0x9159015a3070dd17L;
            base.hashState[3] = 0x152fecd8f70e5939L;
            base.hashState[4] = 0x67332667ffc00b31L;
            base.hashState[5] = 0x8eb44a8768581511L;
            base.hashState[6] = 0xdb0c2e0d64f98fa7L;
            base.hashState[7] = 0x47b5481dbefa4fa4L;
        }
    }
}
