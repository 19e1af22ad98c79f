/*
 * Keyed SHA256 hash via BCryptKeyedHashBase; the parameterless constructor passes a null key.
 */
namespace PdfSigning
{
    internal class HmacSha256Hash : BCryptKeyedHashBase
    {
        public HmacSha256Hash() : this(null)
        {
        }

        public HmacSha256Hash(byte[] a) : base("SHA256", a)
        {
        }
    }
}
