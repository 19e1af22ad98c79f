/*
 * Wraps an HSM HTTP API to fetch raw certificate bytes, parsed X509 certificates, certificate info
 * by customer code and signature appearances, and to sign hashes. Each read method first checks
 * the shared memory cache under a prefixed key; on a miss it sends a request through the named
 * client inside the retry policy, decodes the base64 or JSON body and caches the result.
 * GetCertificateAsync builds on GetCertificateDataAsync, so raw bytes and parsed certificates are
 * cached under separate keys. SignHash is not cached.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Solrabex.Hsm.Core.Contacts.HsmApi;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Models;
using Solrabex.Hsm.Domain.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;

namespace Solrabex.Hsm.Core.Services;

internal class HsmService(IHttpClientFactory httpClientFactory, IOptions<HsmSettings> options, IMemoryCache memoryCache) : IHsmService
{
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
    private readonly IOptions<HsmSettings> options = options;
    private readonly IMemoryCache memoryCache = memoryCache;

    private HsmSettings HsmSettings => options.Value;

    /// <summary>
    /// Retries only HttpRequestExceptions whose status is 502 or higher; a 4xx, a 500 or an error
    /// with no status code fails at once. Waits are 2^attempt seconds capped at 30 (2, 4, 8, 16,
    /// then 30), for at most 10 retries.
    /// </summary>
    private readonly AsyncRetryPolicy retryIfServiceUnavailableAsync = Policy
        .Handle<HttpRequestException>(it => it.StatusCode >= HttpStatusCode.BadGateway)
        .WaitAndRetryAsync(retryCount: 10, retryAttempt => TimeSpan.FromSeconds(
            Math.Min(Math.Pow(2, retryAttempt), 30)));

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON bodies bind to PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions jsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private HttpClient CreateHttpClient()
    {
        // Request URIs below are relative, so they resolve only against a BaseAddress set on this
        // named client.
        return httpClientFactory.CreateClient("Solrabex.Hsm.Core");
    }

    /// <summary>
    /// Get raw Certificate data from HSM by partition no and cert label
    /// </summary>
    public async Task<byte[]> GetCertificateDataAsync(int partitionNo,
        string certLabel)
    {
        // For partition 3 and label "SIGN" the key is "certbytes3-SIGN".
        var cacheKey = CreateCacheKey("certbytes", partitionNo, certLabel);

        if (memoryCache.TryGetValue(cacheKey, out byte[]? certBytes))
        {
            return certBytes!;
        }

        var client = CreateHttpClient();

        using var response = await retryIfServiceUnavailableAsync.ExecuteAsync(async () =>
        {
            // The request is built inside the lambda because an HttpRequestMessage cannot be sent
            // twice, so each retry needs a new one.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"hsm/certificate/{partitionNo}/{certLabel}");

            var response = await client.SendAsync(req);
            // Throws an HttpRequestException carrying the status code, which the retry policy's
            // filter inspects.
            response.EnsureSuccessStatusCode();
            return response;
        });

        var contentString = await response.Content.ReadAsStringAsync();
        // The body must be bare base64 text, otherwise a FormatException is thrown and nothing is
        // cached.
        certBytes = Convert.FromBase64String(contentString);

        memoryCache.Set(cacheKey, certBytes, CreateCacheEntryOptions(HsmSettings));

        return certBytes;
    }

    /// <summary>
    /// Get X509Certificate2 Object from HSM by partition no and cert label
    /// </summary>
    public async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificateAsync(int partitionNo, string certLabel)
    {
        var cacheKey = CreateCacheKey("cert", partitionNo, certLabel);

        if (memoryCache.TryGetValue(cacheKey, out System.Security.Cryptography.X509Certificates.X509Certificate2? cert))
        {
            return cert!;
        }

        // fetch certificate bytes and create X509Certificate2 object
        var certBytes = await GetCertificateDataAsync(partitionNo, certLabel);

        // Built from the bytes cached under "certbytes…", so a later call that misses this cache
        // may skip the HTTP call.
        cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certBytes);

        // cache certificate; an evicted instance is not disposed because callers may still hold it,
        // so it is released by the garbage collector once unreferenced
        memoryCache.Set(cacheKey, cert, CreateCacheEntryOptions(HsmSettings));

        return cert;
    }

    /// <summary>
    /// Sign hash with Certificate in HSM
    /// </summary>
    public async Task<byte[]> SignHash(byte[] hash, int partitionNo, string certLabel, int mechanism = 1)
    {
        var client = CreateHttpClient();

        using var response = await retryIfServiceUnavailableAsync.ExecuteAsync(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "hsm/sign-hash");

            // Serialized with default options, so property names stay PascalCase and the Hash byte
            // array is written as a base64 string.
            req.Content = CreateJsonStringContent(new SignHashRequest
            {
                PartitionNo = partitionNo,
                CertLabel = certLabel,
                Hash = hash,
                Mechanism = mechanism
            });

            var response = await client.SendAsync(req);
            response.EnsureSuccessStatusCode();
            return response;
        });

        var contentString = await response.Content.ReadAsStringAsync();

        // The signature comes back as base64 text and is decoded but not cached, since each hash
        // differs.
        return Convert.FromBase64String(contentString);
    }

    protected static StringContent CreateJsonStringContent<T>(T payload)
    {
        return new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
    }

    public async Task<Certificate> FindCertificateInfoByCustomerCode(string customerCode)
    {
        var cacheKey = CreateCacheKey("certinfo", customerCode);

        if (memoryCache.TryGetValue(cacheKey, out Certificate? cert)) {
            return cert!;
        }

        var client = CreateHttpClient();

        using var response = await retryIfServiceUnavailableAsync.ExecuteAsync(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"certificate/info/{customerCode}");

            var response = await client.SendAsync(req);
            // EnsureSuccessStatusCode returns the same response, so this matches the other
            // methods.
            return response.EnsureSuccessStatusCode();
        });

        var contentString = await response.Content.ReadAsStringAsync();

        cert = JsonSerializer.Deserialize<Certificate>(contentString, jsonSerializerOptions)!;

        memoryCache.Set(cacheKey, cert, CreateCacheEntryOptions(HsmSettings));

        return cert;
    }

    /// <summary>
    /// Get SignatureAppearance from HSM by Id
    /// </summary>
    public async Task<SignatureAppearance> GetSignatureAppearanceAsync(int id)
    {
        // Id 7 gives the key "sap7".
        var cacheKey = CreateCacheKey("sap", id);

        if (memoryCache.TryGetValue(cacheKey, out SignatureAppearance? result))
        {
            return result!;
        }

        var client = CreateHttpClient();

        // get signature appearance data from hsm api
        using var response = await retryIfServiceUnavailableAsync.ExecuteAsync(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"certificate/signature/{id}");

            var response = await client.SendAsync(req);
            response.EnsureSuccessStatusCode();
            return response;
        });

        var contentString = await response.Content.ReadAsStringAsync();

        result = JsonSerializer.Deserialize<SignatureAppearance>(contentString, jsonSerializerOptions)!;

        memoryCache.Set(cacheKey, result, CreateCacheEntryOptions(HsmSettings));

        return result;
    }

    private static MemoryCacheEntryOptions CreateCacheEntryOptions(HsmSettings hsmSettings)
    {
        // Both expirations use the same duration, so the absolute limit always fires no later than
        // the sliding one and entries live a fixed CacheDuration seconds. A CacheDuration of zero
        // or less makes these setters throw ArgumentOutOfRangeException.
        return new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(hsmSettings.CacheDuration),
            SlidingExpiration = TimeSpan.FromSeconds(hsmSettings.CacheDuration)
        };
    }

    private static string CreateCacheKey(string prefix, params object?[] args)
    {
        // Arguments are joined with '-' directly after the prefix, and a null argument becomes an
        // empty segment, so ("cert", 1, "a") gives "cert1-a".
        return prefix + string.Join('-', args);
    }
}
