/*
 * Registers the HSM signing services with a dependency-injection container. Each public AddHsmCore
 * overload first binds HsmSettings, from a configuration section or from a delegate, and then
 * calls the private overload. That overload registers a named HttpClient whose base address comes
 * from HsmSettings.ApiUrl, a memory cache, the HSM service and the document signers as singletons.
 * The encrypter methods are separate calls, and each registers one instance built at that moment.
 */
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Models;
using Solrabex.Hsm.Core.Pdf;
using Solrabex.Hsm.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;

namespace Solrabex.Hsm.Core;

public static class DependenciesInjection
{
    public static void AddHsmCore(this IServiceCollection services, IConfigurationSection configurationSection)
    {
        services.Configure<HsmSettings>(configurationSection);
        services.AddHsmCore();
    }

    public static void AddHsmCore(this IServiceCollection services, Action<HsmSettings> configureOption)
    {
        services.Configure<HsmSettings>(configureOption);
        services.AddHsmCore();
    }

    static void AddHsmCore(this IServiceCollection services)
    {
        // Register HttpClient with custom name
        services.AddHttpClient();
        // Settings are read when the named client is first created, not at registration, so ApiUrl
        // must be set and absolute by then or the Uri constructor throws.
        services.AddHttpClient("Solrabex.Hsm.Core", (sp, client) =>
        {
            var option = sp.GetRequiredService<IOptions<HsmSettings>>();
            client.DefaultRequestVersion = new Version(2, 0);
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Solrabex.Hsm.Core", "1.0.0"));
            client.BaseAddress = new Uri(option.Value.ApiUrl, UriKind.Absolute);
        });
        services.AddMemoryCache();

        // Register services
        services.AddSingleton<IHsmService, HsmService>();
        services.AddSingleton<IXmlDocumentSigner, XmlDocumentSigner>();
        services.AddSingleton<IPdfDocumentSigner, PdfDocumentSigner>();
        services.AddSingleton<ISecurePdfDocumentSigner, SecurePdfDocumentSigner>();
    }

    public static void AddPdfEncrypter(this IServiceCollection services,
        EncryptAlgorithm algorithm, PdfPermission permissions = PdfPermission.EnableAll)
    {
        // The instance is built here, so every resolve returns this one encrypter with the
        // algorithm and permissions fixed at registration.
        services.AddSingleton<IPdfEncrypter>(new PdfEncrypter(algorithm, permissions));
    }

    public static void AddSecurePdfEncrypter(this IServiceCollection services,
        EncryptAlgorithm algorithm, PdfPermission permissions = PdfPermission.EnableAll)
    {
        services.AddSingleton<ISecurePdfEncrypter>(new SecurePdfEncrypter(algorithm, permissions));
    }
}
