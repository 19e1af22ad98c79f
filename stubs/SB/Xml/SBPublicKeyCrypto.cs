// Stand-in for the SBPublicKeyCrypto namespace that 001 imports: the base of key materials and the
// data encoding of public-key operations.
namespace SBPublicKeyCrypto;

/// <summary>A key for a public-key operation; the concrete kinds hold a .NET key.</summary>
public abstract class TElPublicKeyMaterial : IDisposable
{
    public abstract void Dispose();
}

public enum TSBPublicKeyCryptoEncoding
{
    /// <summary>Input and output are raw bytes.</summary>
    pkeBinary
}
