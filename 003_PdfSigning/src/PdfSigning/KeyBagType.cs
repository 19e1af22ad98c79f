/*
 * SignatureBlock subtype that SafeBagEntry selects for the plain key bag OID.
 */
namespace PdfSigning
{
    class KeyBagType : SignatureBlock
    {
        public KeyBagType()
            : base()
        {
        }
    }
}
