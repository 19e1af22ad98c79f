// Stand-in for the SBHTTPTSPClient namespace that 001 imports: an RFC 3161 timestamp client that
// posts its request to URL through the TElHTTPSClient, handed on to BouncyCastle's TSP classes.
using System.Net.Http.Headers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using SBHTTPSClient;

namespace SBHTTPTSPClient;

public partial class TElHTTPTSPClient : IDisposable
{
    public TElHTTPSClient HTTPClient { get; set; }

    /// <summary>The address of the timestamp authority.</summary>
    public string URL { get; set; }

    /// <summary>The hash algorithm of the message imprint sent to the authority.</summary>
    public int HashAlgorithm { get; set; } = SBUtils.__Global.HashAlgorithmSha512;

    /// <summary>The hash algorithm the caller signs its CMS with; the token itself is signed by the authority.</summary>
    public int CMSSignHashAlgorithm { get; set; } = SBUtils.__Global.HashAlgorithmSha512;

    /// <summary>
    /// Asks the authority for a timestamp over data (hashed with HashAlgorithm) and returns the DER
    /// TimeStampToken, a CMS ContentInfo.
    /// </summary>
    internal byte[] GetTimestampToken(byte[] data)
    {
        if (string.IsNullOrEmpty(URL))
            throw new InvalidOperationException("The timestamp client has no URL.");

        byte[] imprint = SBUtils.__Global.Hash(HashAlgorithm, data);
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        BigInteger nonce = BigInteger.ValueOf(Random.Shared.NextInt64(1, long.MaxValue));
        TimeStampRequest request = generator.Generate(SBUtils.__Global.HashAlgorithmOid(HashAlgorithm), imprint, nonce);

        using var content = new ByteArrayContent(request.GetEncoded());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
        using var message = new HttpRequestMessage(HttpMethod.Post, URL) { Content = content };
        HttpClient client = (HTTPClient ??= new TElHTTPSClient()).Client;
        using HttpResponseMessage httpResponse = client.Send(message);
        if (!httpResponse.IsSuccessStatusCode)
            throw new InvalidOperationException($"The timestamp authority answered HTTP {(int)httpResponse.StatusCode}.");

        using var body = new MemoryStream();
        httpResponse.Content.ReadAsStream().CopyTo(body);
        var response = new TimeStampResponse(body.ToArray());
        // Checks the status (granted or granted with modifications), the nonce and the imprint.
        response.Validate(request);
        return response.TimeStampToken.GetEncoded();
    }

    public void Dispose()
    {
        HTTPClient = null;
    }
}
