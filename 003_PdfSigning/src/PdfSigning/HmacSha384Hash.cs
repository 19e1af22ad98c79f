/*
 * Keyed SHA384 hash via BCryptKeyedHashBase; the parameterless constructor passes a null key.
 */
namespace PdfSigning
{
    internal class HmacSha384Hash : BCryptKeyedHashBase
    {
        public HmacSha384Hash() : this(null)
        {
        }

        public HmacSha384Hash(byte[] a) : base("SHA384", a)
        {
        }
    }
}
