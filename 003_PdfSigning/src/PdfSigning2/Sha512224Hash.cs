/*
 * Derives from Sha512Hash and changes only the 224-bit HashSizeValue and the eight starting
 * hashState words. Clone builds a new Sha512224Hash and fills it through CopyStateTo.
 */
namespace PdfSigning2
{

    internal class Sha512224Hash : Sha512Hash
    {
        public Sha512224Hash()
        {
            this.HashSizeValue = 0xe0;
            this.Initialize();
        }

        public override object Clone()
        {
            Sha512224Hash clone = new Sha512224Hash();
            this.CopyStateTo(clone);
            return clone;
        }

        public override void Initialize()
        {
            // base.Initialize runs first; then all eight hashState entries are overwritten with
            // this variant's values.
            base.Initialize();
            base.hashState[0] = 0x8c3d37c819544da2L;
            base.hashState[1] = 0x73e1996689dcd4d6L;
            base.hashState[2] = 0x1dfab7ae32ff9c82L;
            base.hashState[3] = 0x679dd514582f9fcfL;
            base.hashState[4] = 0xf6d2b697bd44da8L;
            base.hashState[5] = 0x77e36f7304c48942L;
            base.hashState[6] = 0x3f9d85a86a1d36c8L;
            base.hashState[7] = 0x1112e6ad91d692a1L;
        }
    }
}
