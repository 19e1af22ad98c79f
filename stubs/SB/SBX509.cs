// Stand-in for the SBX509 namespace that 001 imports: an X.509 certificate (with its private key when
// one is loaded) and a certificate chain, handed on to BouncyCastle.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace SBX509;

/// <summary>A distinguished name, read from the certificate.</summary>
public partial class TElX509Name
{
    internal TElX509Name(X509Name name)
    {
        Name = name;
    }

    internal X509Name Name { get; }

    /// <summary>The first CN of the name, or an empty string when it has none.</summary>
    public string CommonName
    {
        get
        {
            var values = Name.GetValueList(X509Name.CN);
            return values.Count > 0 ? values[0] : string.Empty;
        }
    }
}

public partial class TElX509Certificate : IDisposable
{
    internal X509Certificate Certificate { get; private set; }

    /// <summary>The private key, when the certificate was loaded from a PFX that holds one.</summary>
    internal AsymmetricKeyParameter PrivateKey { get; private set; }

    public TElX509CertificateChain Chain { get; set; }

    /// <summary>The label of the key in the HSM that this certificate belongs to.</summary>
    public string PKCS11Label { get; set; }

    public TElX509Name SubjectName => new(Certificate.SubjectDN);

    public TElX509Name IssuerName => new(Certificate.IssuerDN);

    /// <summary>Loads a DER or PEM certificate.</summary>
    public void LoadFromBuffer(byte[] buffer)
    {
        X509Certificate cert = new X509CertificateParser().ReadCertificate(buffer)
                               ?? throw new ArgumentException("The buffer holds no certificate.", nameof(buffer));
        Certificate = cert;
        PrivateKey = null;
    }

    /// <summary>
    /// Loads the certificate (and its private key, when the PFX carries one) from PKCS#12 data;
    /// returns 0 on success.
    /// </summary>
    public int LoadFromBufferPFX(byte[] buffer, string password)
    {
        using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(buffer, password, X509KeyStorageFlags.Exportable);
        Certificate = new X509CertificateParser().ReadCertificate(cert.RawData);
        PrivateKey = null;
        if (cert.HasPrivateKey)
        {
            using RSA rsa = cert.GetRSAPrivateKey();
            if (rsa != null)
            {
                PrivateKey = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private;
            }
            else
            {
                using ECDsa ec = cert.GetECDsaPrivateKey();
                if (ec != null)
                    PrivateKey = PrivateKeyFactory.CreateKey(ec.ExportPkcs8PrivateKey());
            }
        }

        return 0;
    }

    /// <summary>Writes the DER encoding of the certificate.</summary>
    public void SaveToBuffer(out byte[] buffer)
    {
        buffer = Certificate.GetEncoded();
    }

    internal bool IsSelfSigned => Certificate.SubjectDN.Equivalent(Certificate.IssuerDN);

    internal bool IsIssuedBy(TElX509Certificate ca)
    {
        if (!Certificate.IssuerDN.Equivalent(ca.Certificate.SubjectDN))
            return false;
        try
        {
            Certificate.Verify(ca.Certificate.GetPublicKey());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal bool SameAs(TElX509Certificate other) => other?.Certificate != null && Certificate.Equals(other.Certificate);

    /// <summary>The URIs (and directory names) of the certificate's CRL distribution points.</summary>
    internal IEnumerable<GeneralName> CrlDistributionPoints()
    {
        Asn1OctetString ext = Certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
        if (ext == null)
            yield break;
        CrlDistPoint points = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.GetOctets()));
        foreach (DistributionPoint point in points.GetDistributionPoints())
        {
            if (point.DistributionPointName?.Type == DistributionPointName.FullName)
            {
                foreach (GeneralName name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
                    yield return name;
            }
        }
    }

    /// <summary>The caIssuers URIs of the certificate's authority information access.</summary>
    internal IEnumerable<string> CaIssuerUris()
    {
        Asn1OctetString ext = Certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
        if (ext == null)
            yield break;
        var aia = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(ext.GetOctets()));
        foreach (AccessDescription description in aia.GetAccessDescriptions())
        {
            if (description.AccessMethod.Equals(AccessDescription.IdADCAIssuers)
                && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                yield return DerIA5String.GetInstance(description.AccessLocation.Name).GetString();
        }
    }

    internal static TElX509Certificate From(X509Certificate certificate) => new() { Certificate = certificate };

    internal TElX509Certificate WithoutPrivateKey() =>
        new() { Certificate = Certificate, Chain = Chain, PKCS11Label = PKCS11Label };

    public void Dispose()
    {
        PrivateKey = null;
    }
}

public partial class TElX509CertificateChain
{
    private readonly List<TElX509Certificate> certificates = new();

    public int Count => certificates.Count;

    public void Add(TElX509Certificate certificate)
    {
        certificates.Add(certificate);
    }

    public TElX509Certificate GetCertificate(int index) => certificates[index];
}
