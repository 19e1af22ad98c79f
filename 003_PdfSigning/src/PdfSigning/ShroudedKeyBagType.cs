/*
 * ParameterPair subtype that SafeBagEntry uses as the body of a shrouded key bag.
 */
namespace PdfSigning
{
    class ShroudedKeyBagType : ParameterPair
    {
        public ShroudedKeyBagType()
            : base()
        {
        }
    }
}
