// Stand-in for the SBCertValidator namespace that 001 imports: builds a certificate's chain and
// collects its revocation data (CRLs from the distribution points, OCSP answers), through the
// retrievers registered by SBHTTPCRL, SBHTTPCertRetriever and SBHTTPOCSPClient or the one an
// OnBeforeCRLRetrieverUse handler hands back.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using SBCRL;
using SBCRLStorage;
using SBHTTPCertRetriever;
using SBHTTPOCSPClient;
using SBX509;
using SBX509Ext;

namespace SBCertValidator;

public delegate void TSBCRLRetrieverNeededEvent(object Sender, TElX509Certificate Certificate,
    TElX509Certificate CACertificate, TSBGeneralName NameType, string Location, ref TElCustomCRLRetriever Retriever);

public partial class TElX509CertificateValidator
{
    public event TSBCRLRetrieverNeededEvent OnBeforeCRLRetrieverUse;

    /// <summary>A self-signed root ends the chain as trusted; otherwise the chain has no trusted root.</summary>
    public bool ImplicitlyTrustSelfSignedCertificates { get; set; }

    /// <summary>
    /// Builds the chain of certificate from the known certificates (fetching missing issuers from
    /// their caIssuers address) and collects revocation data for each certificate below the root.
    /// </summary>
    internal ValidationResult Validate(TElX509Certificate certificate, IEnumerable<TElX509Certificate> known)
    {
        var result = new ValidationResult();
        var pool = known.Where(c => c?.Certificate != null).ToList();
        result.Chain.Add(certificate);
        TElX509Certificate current = certificate;
        while (!current.IsSelfSigned && result.Chain.Count < 10)
        {
            TElX509Certificate issuer = pool.FirstOrDefault(current.IsIssuedBy) ?? FetchIssuer(current);
            if (issuer == null)
                break;
            pool.Add(issuer);
            result.Chain.Add(issuer);
            current = issuer;
        }

        if (!current.IsSelfSigned)
            result.Errors.Add($"The chain of '{certificate.SubjectName.CommonName}' ends without a root.");
        else if (!ImplicitlyTrustSelfSignedCertificates)
            result.Errors.Add($"The root '{current.SubjectName.CommonName}' is not trusted.");

        for (int i = 0; i < result.Chain.Count; i++)
        {
            TElX509Certificate cert = result.Chain[i];
            if (cert.IsSelfSigned)
                continue;
            TElX509Certificate ca = i + 1 < result.Chain.Count ? result.Chain[i + 1] : null;
            if (!CollectCrl(cert, ca, result) && ca != null)
                CollectOcsp(cert, ca, result);
        }

        return result;
    }

    private static TElX509Certificate FetchIssuer(TElX509Certificate certificate)
    {
        foreach (Func<object> factory in RetrieverFactories.Snapshot(RetrieverFactories.CertificateRetrievers))
        {
            if (factory() is not TElHTTPCertificateRetriever retriever)
                continue;
            foreach (string uri in certificate.CaIssuerUris())
            {
                try
                {
                    TElX509Certificate issuer = retriever.Retrieve(uri).FirstOrDefault(certificate.IsIssuedBy);
                    if (issuer != null)
                        return issuer;
                }
                catch (HttpRequestException)
                {
                }
            }
        }

        return null;
    }

    private bool CollectCrl(TElX509Certificate cert, TElX509Certificate ca, ValidationResult result)
    {
        foreach (GeneralName name in cert.CrlDistributionPoints())
        {
            TSBGeneralName nameType;
            string location;
            if (name.TagNo == GeneralName.UniformResourceIdentifier)
            {
                nameType = TSBGeneralName.gnUniformResourceIdentifier;
                location = DerIA5String.GetInstance(name.Name).GetString();
            }
            else if (name.TagNo == GeneralName.DirectoryName)
            {
                nameType = TSBGeneralName.gnDirectoryName;
                location = X509Name.GetInstance(name.Name).ToString();
            }
            else
            {
                continue;
            }

            TElCustomCRLRetriever retriever = RetrieverFactories.Snapshot(RetrieverFactories.CrlRetrievers)
                .Select(f => f() as TElCustomCRLRetriever)
                .FirstOrDefault(r => r != null && r.Supports(nameType, location));
            OnBeforeCRLRetrieverUse?.Invoke(this, cert, ca, nameType, location, ref retriever);
            if (retriever == null || !retriever.Supports(nameType, location))
                continue;

            if (retriever.GetCRL(cert, ca, nameType, location) is not TElCertificateRevocationList { Crl: not null } crl)
                continue;
            if (ca != null)
            {
                try
                {
                    crl.Crl.Verify(ca.Certificate.GetPublicKey());
                }
                catch (Exception)
                {
                    result.Errors.Add($"The CRL at {location} is not signed by '{ca.SubjectName.CommonName}'.");
                    continue;
                }
            }

            if (crl.Crl.IsRevoked(cert.Certificate))
                result.Revoked.Add(cert.SubjectName.CommonName);
            result.Crls.Add(crl.Crl.GetEncoded());
            return true;
        }

        return false;
    }

    private static void CollectOcsp(TElX509Certificate cert, TElX509Certificate ca, ValidationResult result)
    {
        foreach (Func<object> factory in RetrieverFactories.Snapshot(RetrieverFactories.OcspClients))
        {
            if (factory() is not TElHTTPOCSPClient client)
                continue;
            foreach (string uri in TElHTTPOCSPClient.ResponderUris(cert))
            {
                var answer = client.Check(cert, ca, uri);
                if (answer == null)
                    continue;
                if (answer.Value.Revoked)
                    result.Revoked.Add(cert.SubjectName.CommonName);
                result.OcspResponses.Add(answer.Value.Response);
                return;
            }
        }
    }
}

/// <summary>What a validation found: the chain from the certificate up, and its revocation data.</summary>
internal class ValidationResult
{
    public List<TElX509Certificate> Chain { get; } = new();
    public List<byte[]> Crls { get; } = new();
    public List<byte[]> OcspResponses { get; } = new();
    public List<string> Revoked { get; } = new();
    public List<string> Errors { get; } = new();
}

/// <summary>The retriever factories that the SBHTTP* registrations add, and the HTTP client they share.</summary>
internal static class RetrieverFactories
{
    internal static readonly List<Func<object>> CrlRetrievers = new();
    internal static readonly List<Func<object>> CertificateRetrievers = new();
    internal static readonly List<Func<object>> OcspClients = new();

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Adds the factory unless one making the same type is registered already.</summary>
    internal static void Register(List<Func<object>> list, Func<object> factory)
    {
        lock (list)
        {
            Type type = factory().GetType();
            if (!list.Any(f => f().GetType() == type))
                list.Add(factory);
        }
    }

    internal static List<Func<object>> Snapshot(List<Func<object>> list)
    {
        lock (list)
            return list.ToList();
    }

    internal static byte[] HttpGet(string location)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, location);
        using HttpResponseMessage response = Http.Send(message);
        response.EnsureSuccessStatusCode();
        using var body = new MemoryStream();
        response.Content.ReadAsStream().CopyTo(body);
        return body.ToArray();
    }
}
