// Stand-in for the SBCRLStorage namespace that 001 imports: the base of the retrievers that fetch a
// CRL from the location a certificate names.
using SBCRL;
using SBX509;
using SBX509Ext;

namespace SBCRLStorage;

public abstract partial class TElCustomCRLRetriever
{
    /// <summary>Fetches the CRL at Location for ACertificate, issued by CACertificate (which may be null).</summary>
    public abstract TElAbstractCRL GetCRL(TElX509Certificate ACertificate, TElX509Certificate CACertificate,
        TSBGeneralName NameType, string Location);

    /// <summary>Whether this retriever can fetch from a location of that kind.</summary>
    public abstract bool Supports(TSBGeneralName NameType, string Location);
}
