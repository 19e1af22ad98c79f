// Stand-in for the SBHTTPCRL namespace that 001 imports: registers the retriever that downloads a
// CRL over HTTP(S), which the certificate validator uses when no handler hands it another one.
using SBCertValidator;
using SBCRL;
using SBCRLStorage;
using SBX509;
using SBX509Ext;

namespace SBHTTPCRL;

public static class __Global
{
    public static void RegisterHTTPCRLRetrieverFactory()
    {
        RetrieverFactories.Register(RetrieverFactories.CrlRetrievers, () => new TElHTTPCRLRetriever());
    }
}

public class TElHTTPCRLRetriever : TElCustomCRLRetriever
{
    public override TElAbstractCRL GetCRL(TElX509Certificate ACertificate, TElX509Certificate CACertificate,
        TSBGeneralName NameType, string Location)
    {
        var crl = new TElCertificateRevocationList();
        crl.LoadFromBuffer(RetrieverFactories.HttpGet(Location));
        return crl;
    }

    public override bool Supports(TSBGeneralName NameType, string Location)
    {
        return NameType == TSBGeneralName.gnUniformResourceIdentifier
               && (Location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || Location.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }
}
