namespace PdfSigning2
{
    /// <summary>
    /// Base of the key specifications a KeyFactory turns into keys.
    /// </summary>
    internal abstract class AsymmetricKeyParameter
    {
    }
}
