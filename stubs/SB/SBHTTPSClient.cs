// Stand-in for the SBHTTPSClient namespace that 001 imports: the HTTP client that the timestamp
// client sends its requests through, handed on to HttpClient.
namespace SBHTTPSClient;

public partial class TElHTTPSClient : IDisposable
{
    private HttpClient client;

    internal HttpClient Client => client ??= new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    public void Dispose()
    {
        client?.Dispose();
        client = null;
    }
}
