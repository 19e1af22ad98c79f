/*
 * A DistinguishedName subtype adding nothing; certificate issuers, subjects and directory names
 * use it.
 */
namespace PdfSigning
{
    internal class OrderedName : DistinguishedName
    {
    }
}
