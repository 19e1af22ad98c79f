/*
 * Fetches certificate revocation lists over HTTP for the certificate validation library. GetCRL
 * redirects directory-name locations under one named root authority to a fixed HTTPS URL. It
 * downloads URI locations with a blocking GET on a shared static HttpClient and loads any bytes it
 * gets into a new revocation list. Supports accepts the same two name types that GetCRL handles.
 */
using SBCRL;
using SBCRLStorage;
using SBX509;
using SBX509Ext;
using System.Net.Http;

namespace Solrabex.Hsm.Core.Services;

class SolrabexCrlRetriever : TElCustomCRLRetriever
{
    private static readonly HttpClient client = new();
    private static TElCustomCRLRetriever instance;
    internal static TElCustomCRLRetriever Instance
    {
        get
        {
            // The instance is created on first access and reused afterwards.
            if (instance is null) instance = new SolrabexCrlRetriever();

            return instance;
        }
    }

    public override TElAbstractCRL GetCRL(TElX509Certificate ACertificate, TElX509Certificate CACertificate, TSBGeneralName NameType, string Location)
    {
        var result = new TElCertificateRevocationList();
        byte[] buffer = null;

        if (NameType == TSBGeneralName.gnDirectoryName && CACertificate?.SubjectName.CommonName == "Thailand National Root Certification Authority - G1")
        {
            // บางใบระบุ URI ผิด และมี HTTP method ผิด บังคับเป็น URI ที่ถูกต้อง และใช้ HTTP GET
            Location = "https://www.nrca.go.th/crl/THNRCA_arlfile.crl";
            NameType = TSBGeneralName.gnUniformResourceIdentifier;
        }

        if (NameType == TSBGeneralName.gnUniformResourceIdentifier)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Location);
            // Blocks on the request because the overridden method is synchronous; the response
            // status is checked before reading.
            using var res = client.SendAsync(req).Result;
            // A non-success status throws out of GetCRL instead of returning an empty list.
            res.EnsureSuccessStatusCode();
            buffer = res.Content.ReadAsByteArrayAsync().Result;
        }

        // A directory name from any other issuer leaves buffer null, so an empty revocation list
        // is returned rather than an error.
        if (buffer != null)
        {
            result.LoadFromBuffer(buffer);
        }

        return result;
    }

    public override bool Supports(TSBGeneralName NameType, string Location)
    {
        return NameType == TSBGeneralName.gnDirectoryName || NameType == TSBGeneralName.gnUniformResourceIdentifier;
    }
}
