// Stand-in for the SBHTTPCertRetriever namespace that 001 imports: registers the retriever that
// downloads a missing issuer certificate from a certificate's caIssuers address, which the
// certificate validator uses to complete a chain.
using Org.BouncyCastle.X509;
using SBCertValidator;
using SBX509;

namespace SBHTTPCertRetriever;

public static class __Global
{
    public static void RegisterHTTPCertificateRetrieverFactory()
    {
        RetrieverFactories.Register(RetrieverFactories.CertificateRetrievers, () => new TElHTTPCertificateRetriever());
    }
}

public class TElHTTPCertificateRetriever
{
    /// <summary>The certificates found at the address (a DER or PEM certificate, or a PKCS#7 bundle).</summary>
    internal IEnumerable<TElX509Certificate> Retrieve(string location)
    {
        if (!location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return [];
        return new X509CertificateParser().ReadCertificates(RetrieverFactories.HttpGet(location))
            .Select(TElX509Certificate.From);
    }
}
