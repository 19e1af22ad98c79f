// Stand-in for the SBHTTPOCSPClient namespace that 001 imports: registers the client that asks a
// certificate's OCSP responder for its status, which the certificate validator uses for a
// certificate that names a responder.
using System.Net.Http.Headers;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using SBCertValidator;
using SBX509;

namespace SBHTTPOCSPClient;

public static class __Global
{
    public static void RegisterHTTPOCSPClientFactory()
    {
        RetrieverFactories.Register(RetrieverFactories.OcspClients, () => new TElHTTPOCSPClient());
    }
}

public class TElHTTPOCSPClient
{
    /// <summary>The responder addresses named in the certificate's authority information access.</summary>
    internal static IEnumerable<string> ResponderUris(TElX509Certificate certificate)
    {
        Asn1OctetString ext = certificate.Certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
        if (ext == null)
            yield break;
        var aia = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(ext.GetOctets()));
        foreach (AccessDescription description in aia.GetAccessDescriptions())
        {
            if (description.AccessMethod.Equals(AccessDescription.IdADOcsp)
                && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                yield return DerIA5String.GetInstance(description.AccessLocation.Name).GetString();
        }
    }

    /// <summary>
    /// Asks the responder for the certificate's status; returns the encoded OCSPResponse and whether
    /// the certificate is revoked, or null when the responder gave no usable answer.
    /// </summary>
    internal (byte[] Response, bool Revoked)? Check(TElX509Certificate certificate, TElX509Certificate issuer, string location)
    {
        var id = new CertificateID(CertificateID.DigestSha1, issuer.Certificate, certificate.Certificate.SerialNumber);
        var generator = new OcspReqGenerator();
        generator.AddRequest(id);
        OcspReq request = generator.Generate();

        using var content = new ByteArrayContent(request.GetEncoded());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");
        using var message = new HttpRequestMessage(HttpMethod.Post, location) { Content = content };
        using HttpResponseMessage answer = RetrieverFactories.Http.Send(message);
        if (!answer.IsSuccessStatusCode)
            return null;
        using var body = new MemoryStream();
        answer.Content.ReadAsStream().CopyTo(body);
        var response = new OcspResp(body.ToArray());
        if (response.Status != OcspRespStatus.Successful || response.GetResponseObject() is not BasicOcspResp basic)
            return null;
        SingleResp single = basic.Responses.FirstOrDefault(r => r.GetCertID().Equals(id));
        if (single == null)
            return null;
        return (response.GetEncoded(), single.GetCertStatus() is RevokedStatus);
    }
}
