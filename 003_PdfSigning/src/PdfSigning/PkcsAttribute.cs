/*
 * PrivateKeyAttribute subtype that AttributeSet2 creates for each set element.
 */
namespace PdfSigning
{
    class PkcsAttribute : PrivateKeyAttribute
    {
        public PkcsAttribute()
            : base()
        {
        }
    }
}
