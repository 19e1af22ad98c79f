// Stand-in for the SBCustomCertStorage namespace that 001 imports: an in-memory list of certificates.
using SBX509;

namespace SBCustomCertStorage;

public partial class TElMemoryCertStorage : IDisposable
{
    private readonly List<TElX509Certificate> certificates = new();

    public int Count
    {
        get
        {
            lock (certificates)
                return certificates.Count;
        }
    }

    /// <summary>
    /// Adds the certificate; with copyPrivateKey false the stored copy carries no private key.
    /// Returns its index.
    /// </summary>
    public int Add(TElX509Certificate certificate, bool copyPrivateKey)
    {
        TElX509Certificate stored = copyPrivateKey ? certificate : certificate.WithoutPrivateKey();
        lock (certificates)
        {
            certificates.Add(stored);
            return certificates.Count - 1;
        }
    }

    /// <summary>The index of the certificate (the same one, or one with the same encoding), or -1.</summary>
    public int IndexOf(TElX509Certificate certificate)
    {
        lock (certificates)
        {
            int index = certificates.IndexOf(certificate);
            return index >= 0 ? index : certificates.FindIndex(c => c.SameAs(certificate));
        }
    }

    public TElX509Certificate GetCertificates(int index)
    {
        lock (certificates)
            return certificates[index];
    }

    public void Dispose()
    {
        lock (certificates)
            certificates.Clear();
    }
}
