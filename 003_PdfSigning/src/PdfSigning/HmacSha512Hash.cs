/*
 * Keyed SHA512 hash via BCryptKeyedHashBase; the parameterless constructor passes a null key.
 */
namespace PdfSigning
{
    internal class HmacSha512Hash : BCryptKeyedHashBase
    {
        public HmacSha512Hash() : this(null)
        {
        }

        public HmacSha512Hash(byte[] a) : base("SHA512", a)
        {
        }
    }
}
