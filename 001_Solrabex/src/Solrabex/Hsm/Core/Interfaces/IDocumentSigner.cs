namespace Solrabex.Hsm.Core.Interfaces
{
    /// <summary>
    /// Common contract of the document signers.
    /// </summary>
    public interface IDocumentSigner
    {
    }
}
