// Stand-in for the SBCRL namespace that 001 imports: a certificate revocation list, handed on to
// BouncyCastle.
using Org.BouncyCastle.X509;

namespace SBCRL;

public abstract partial class TElAbstractCRL
{
}

public partial class TElCertificateRevocationList : TElAbstractCRL
{
    /// <summary>The loaded CRL; null while nothing has been loaded.</summary>
    internal X509Crl Crl { get; private set; }

    /// <summary>Loads a DER or PEM CRL.</summary>
    public void LoadFromBuffer(byte[] buffer)
    {
        Crl = new X509CrlParser().ReadCrl(buffer)
              ?? throw new ArgumentException("The buffer holds no CRL.", nameof(buffer));
    }
}
