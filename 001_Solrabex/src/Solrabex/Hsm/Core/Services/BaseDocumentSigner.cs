/*
 * Base for the document signers. It holds the shared HSM service and builds the DER-encoded
 * DigestInfo that wraps a precomputed digest before it is signed.
 */
using Solrabex.Hsm.Core.Interfaces;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Solrabex.Hsm.Core.Services;

abstract class BaseDocumentSigner : IDocumentSigner
{
    protected IHsmService hsmService;

    protected BaseDocumentSigner(IHsmService hsmService)
    {
        this.hsmService = hsmService;
    }
    
    /// <summary>
    /// The digest passed in must come from the same hash algorithm as the fixed identifier below,
    /// because the method does not check its length.
    /// </summary>
    protected static byte[] CreateDigestInfo(byte[] digest)
    {
        var digestIdentifier = new DerObjectIdentifier("2.16.840.1.101.3.4.2.3");
        // PKCS#1 v1.5 DigestInfo carries NULL parameters; verifiers compare the encoding byte for
        // byte.
        var algorithmIdentifier = new AlgorithmIdentifier(digestIdentifier, DerNull.Instance);
        var digestInfo = new DigestInfo(algorithmIdentifier, digest);
        return digestInfo.GetDerEncoded();
    }
}
