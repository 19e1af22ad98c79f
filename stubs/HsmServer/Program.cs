// Stand-in HSM API server, timestamp authority and CRL source for development and tests; not the real HSM service.
using System.Text.Json;
using Solrabex.Hsm.Domain.Models;

namespace HsmServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the app without starting it; after StartAsync, app.Urls holds the bound address
    /// (also for "--urls http://127.0.0.1:0").
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = JsonSerializer.Deserialize<HsmData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));

        // Keys and certificates are made once the server listens, so that the CRL address they
        // carry is this server's own.
        var pki = new Lazy<Pki>(() => new Pki(BaseAddress(app),
            data.Certificates.Select(c => (c.PartitionNo, c.CertificateLabel)).Distinct()));
        app.Lifetime.ApplicationStarted.Register(() => _ = pki.Value);

        app.MapGet("hsm/certificate/{partitionNo:int}/{certLabel}", (int partitionNo, string certLabel) =>
            pki.Value.Certificate(partitionNo, certLabel) is { } der ? Results.Text(Convert.ToBase64String(der)) : Results.NotFound());

        app.MapPost("hsm/sign-hash", (HttpSignHashRequest request) =>
            request.Mechanism != 1 ? Results.BadRequest("Only mechanism 1 (RSA PKCS#1 v1.5) is supported.")
            : pki.Value.SignHash(request.PartitionNo, request.CertLabel, request.Hash) is { } signature
                ? Results.Text(Convert.ToBase64String(signature)) : Results.NotFound());

        app.MapGet("certificate/info/{customerCode}", (string customerCode) =>
            data.Certificates.FirstOrDefault(c => c.CustomerCode == customerCode) is { } cert ? Results.Ok(cert) : Results.NotFound());

        app.MapGet("certificate/signature/{id:int}", (int id) =>
            data.SignatureAppearances.FirstOrDefault(s => s.SignatureAppearanceId == id) is { } sap ? Results.Ok(sap) : Results.NotFound());

        app.MapGet("ca", () => Results.Bytes(pki.Value.CaCertificate, "application/pkix-cert"));
        app.MapGet("crl", () => Results.Bytes(pki.Value.Crl(), "application/pkix-crl"));
        app.MapPost("tsa", async (HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return Results.Bytes(pki.Value.Timestamp(body.ToArray()), "application/timestamp-reply");
        });

        return app;
    }

    /// <summary>
    /// The first address the server listens on; a wildcard host is replaced by localhost.
    /// </summary>
    private static string BaseAddress(WebApplication app)
    {
        var uri = new UriBuilder(app.Urls.First());
        if (uri.Host is "0.0.0.0" or "[::]")
            uri.Host = "localhost";
        return uri.Uri.ToString().TrimEnd('/');
    }
}

/// <summary>
/// The data file: customers (Certificate rows) and signature appearances.
/// </summary>
public sealed class HsmData
{
    public List<Certificate> Certificates { get; set; } = [];
    public List<SignatureAppearance> SignatureAppearances { get; set; } = [];
}
