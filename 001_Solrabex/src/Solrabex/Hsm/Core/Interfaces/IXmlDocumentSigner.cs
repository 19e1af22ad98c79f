namespace Solrabex.Hsm.Core.Interfaces
{
    /// <summary>
    /// Signs an XML document with the HSM key named by partition and label and returns the signed
    /// bytes.
    /// </summary>
    public interface IXmlDocumentSigner : IDocumentSigner
    {
        /// <summary>
        /// Sign.
        /// </summary>
        Task<byte[]> SignAsync(byte[] document, int partitionNo, string certLabel);

        /// <summary>
        /// Set timestamp server url
        /// </summary>
        void SetTimestampServer(string url);
    }
}
