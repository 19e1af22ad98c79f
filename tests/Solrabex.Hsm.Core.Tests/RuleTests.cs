// The rules, branches and error paths the jobs rest on: permission mapping, the PDF/A rule, the
// choice and placement of the signature appearance, its text, the timestamp server setting, and
// the HSM service's cache, retry and failures.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using Solrabex.Hsm.Domain.Models;

namespace Solrabex.Hsm.Core.Tests;

[Collection(nameof(Hsm))]
public class RuleTests(HsmServerFixture hsm)
{
    // EnableAll grants everything, single flags only themselves, Print both print qualities;
    // SetPdfPermission replaces the signer's rights, AddPdfPermission adds to its DefaultSign; the
    // encrypter maps the permissions it is registered with the same way.
    [Theory]
    [InlineData("set", PdfPermission.EnableAll, "extract modify modifyannotations modifyassembly modifyforms modifyother printhigh printlow")]
    [InlineData("set", PdfPermission.AllowLowQualityPrint | PdfPermission.AllowAssemble, "modifyassembly printlow")]
    [InlineData("add", PdfPermission.AllowAnnotations, "extract modifyannotations printhigh printlow")]
    [InlineData("encrypter", PdfPermission.Print | PdfPermission.AllowFillInForms, "modifyforms printhigh printlow")]
    public async Task Permissions_grant_exactly_their_rights(string how, PdfPermission permissions, string granted)
    {
        byte[] result;
        if (how == "encrypter")
        {
            var services = new ServiceCollection();
            services.AddPdfEncrypter(EncryptAlgorithm.ALGORITHM_AES128, permissions);
            using var provider = services.BuildServiceProvider();
            result = provider.GetRequiredService<IPdfEncrypter>().Encrypt(Pdfs.Make(), "", "owner-pw");
        }
        else
        {
            using var provider = hsm.Services();
            var signer = provider.GetRequiredService<IPdfDocumentSigner>();
            if (how == "set")
                signer.SetPdfPermission(permissions);
            else
                signer.AddPdfPermission(permissions);
            result = await signer.SignAsync(Pdfs.Make(), "CUST03", null, 0);
        }

        // The stand-in PDF writer keeps the accessibility right whatever is asked, so it is left out.
        var rights = Pdfs.Qpdf(result).GetProperty("encrypt").GetProperty("capabilities").EnumerateObject()
            .Where(c => c.Value.GetBoolean() && c.Name != "accessibility").Select(c => c.Name).Order();
        Assert.Equal(granted, string.Join(" ", rights));
    }

    // A catalog with Metadata counts as PDF/A: a password is refused unless
    // IgnorePdfAEncryptionStandard is set; without a password the document is signed, unencrypted.
    [Theory]
    [InlineData(false, "user-pw", "refused")]
    [InlineData(true, "user-pw", "needs the password")]
    [InlineData(false, null, "opens")]
    public async Task A_PDF_A_document_takes_a_password_only_when_the_standard_is_ignored(bool ignore, string? password, string expected)
    {
        using var provider = hsm.Services();
        var signer = provider.GetRequiredService<IPdfDocumentSigner>();
        signer.IgnorePdfAEncryptionStandard = ignore;
        Task<byte[]> sign = signer.SignAsync(Pdfs.Make(pdfA: true), "CUST03", password, 0);
        if (expected == "refused")
        {
            Assert.Contains("PDF/A", (await Assert.ThrowsAsync<InvalidOperationException>(() => sign)).Message);
            return;
        }

        byte[] signed = await sign;
        Pdfs.Signature(signed);
        Assert.Equal(expected == "needs the password", Record.Exception(() => Pdfs.Qpdf(signed)) is InvalidDataException);
        // Without the password, a PDF/A document is left unencrypted.
        Assert.Equal(password != null, Pdfs.Qpdf(signed, password ?? "").GetProperty("encrypt").GetProperty("encrypted").GetBoolean());
    }

    // Appearance id 0 takes the certificate's default (none: id 0 itself); page 0 puts the widget
    // on every page, page 1 on the first, a higher page on that page alone; no page displays make
    // the signature invisible; a logo moves the text to the right of it.
    [Theory]
    [InlineData("CUST01", 0, 1, "1", true)]
    [InlineData("CUST02", 0, 2, "1 2 3", false)]
    [InlineData("CUST03", 0, 0, "", false)]
    [InlineData("CUST01", 3, 3, "2", false)]
    public async Task The_appearance_id_chooses_the_appearance_and_its_page_display_places_the_widget(
        string customer, int id, int fetched, string visibleOnPages, bool logo)
    {
        var log = new RequestLog();
        using var provider = hsm.Services(log);
        byte[] signed = await provider.GetRequiredService<IPdfDocumentSigner>().SignAsync(Pdfs.Make(pages: 3), customer, null, id);

        Assert.Equal(["/certificate/signature/" + fetched], log.Paths.Where(p => p.StartsWith("/certificate/signature/")));
        List<Widget> widgets = Pdfs.Widgets(Pdfs.Qpdf(signed));
        Assert.Equal(visibleOnPages, string.Join(" ", widgets.Where(w => w.Visible).Select(w => w.Page)));
        Assert.All(widgets, w => Assert.Equal(logo, w.HasImage));
        // Appearance 1 is 60 high, so its logo is 54 square and the text starts at 60.
        Assert.All(widgets.SelectMany(w => w.TextX), x => Assert.Equal(logo ? 60 : 2, x));
    }

    public static TheoryData<string?, string, Func<DateTime, string[]>> Texts => new()
    {
        // {subject}, a line break, and a timestamp in a culture, shifted to ICT (UTC+7).
        {
            "Signed by {subject}\\r\\n{timestamp:[dd MMMM yyyy HH](th-TH)}", "ICT",
            t => ["Signed by signer01", t.AddHours(7).ToString("dd MMMM yyyy HH", CultureInfo.GetCultureInfo("th-TH"))]
        },
        // No culture, and any zone but ICT prints UTC.
        { "{timestamp:[yyyy-MM-dd HH:mm]} UTC", "UTC", t => [t.ToString("yyyy-MM-dd HH:mm") + " UTC"] },
        // No text format: the certificate's common name.
        { null, "ICT", _ => ["signer01"] }
    };

    [Theory]
    [MemberData(nameof(Texts))]
    public async Task The_appearance_text_fills_in_subject_and_timestamp(string? format, string timeZone, Func<DateTime, string[]> expected)
    {
        using var provider = hsm.Services();
        var sap = new SignatureAppearance
        {
            FontName = "DejaVuSans",
            PageDisplays = [new SignatureAppearancePage { Page = 1, PosX = 20, PosY = 20, Width = 320, Height = 80, DisplayTextFormat = format, TimeZone = timeZone }]
        };
        DateTime before = DateTime.UtcNow;
        byte[] signed = await provider.GetRequiredService<IPdfDocumentSigner>()
            .SignAsync(Pdfs.Make(), new Certificate { PartitionNo = 1, CertificateLabel = "signer01" }, null, sap);
        DateTime after = DateTime.UtcNow;

        string[] lines = Assert.Single(Pdfs.Widgets(Pdfs.Qpdf(signed))).Lines;
        Assert.True(lines.SequenceEqual(expected(before)) || lines.SequenceEqual(expected(after)), string.Join(" | ", lines));
    }

    // An empty URL is refused and timestamping stays off.
    [Theory]
    [InlineData("pdf")]
    [InlineData("xml")]
    public async Task SetTimestampServer_refuses_an_empty_url(string signerKind)
    {
        using var provider = hsm.Services();
        if (signerKind == "pdf")
        {
            var signer = provider.GetRequiredService<IPdfDocumentSigner>();
            Assert.Throws<ArgumentNullException>(() => signer.SetTimestampServer(""));
            Assert.Empty(Pdfs.Signature(await signer.SignAsync(Pdfs.Make(), "CUST03", null, 0)).UnsignedAttributes);
        }
        else
        {
            var signer = provider.GetRequiredService<IXmlDocumentSigner>();
            Assert.Throws<ArgumentNullException>(() => signer.SetTimestampServer(""));
            Assert.DoesNotContain("SignatureTimeStamp", Encoding.UTF8.GetString(await signer.SignAsync("<a/>"u8.ToArray(), 1, "signer01")));
        }
    }

    // Certificates (bytes and X509), customer info and appearances are cached: a second call gives
    // the same object without reaching the server.
    [Theory]
    [InlineData("certificate bytes", "hsm/certificate/1/signer01")]
    [InlineData("certificate", "hsm/certificate/1/signer01")]
    [InlineData("customer", "certificate/info/CUST01")]
    [InlineData("appearance", "certificate/signature/1")]
    public async Task A_second_call_is_answered_from_the_cache(string call, string path)
    {
        var log = new RequestLog();
        using var provider = hsm.Services(log);
        var service = provider.GetRequiredService<IHsmService>();
        Func<Task<object>> get = call switch
        {
            "certificate bytes" => async () => await service.GetCertificateDataAsync(1, "signer01"),
            "certificate" => async () => await service.GetCertificateAsync(1, "signer01"),
            "customer" => async () => await service.FindCertificateInfoByCustomerCode("CUST01"),
            _ => async () => await service.GetSignatureAppearanceAsync(1)
        };

        Assert.Same(await get(), await get());
        Assert.Equal(1, log.Count(path));
    }

    // HTTP 502 and above is retried (one retry, after 2 s).
    [Fact]
    public async Task Sign_hash_is_retried_after_a_bad_gateway()
    {
        var log = new RequestLog { FailNext = HttpStatusCode.BadGateway };
        using var provider = hsm.Services(log);
        byte[] hash = SHA512.HashData("a document"u8);
        byte[] signature = await provider.GetRequiredService<IHsmService>().SignHash([.. JobTests.Sha512DigestInfo, .. hash], 1, "signer01");

        Assert.Equal(2, log.Count("hsm/sign-hash"));
        using var cert = await hsm.Certificate("hsm/certificate/1/signer01");
        Assert.True(cert.GetRSAPublicKey()!.VerifyHash(hash, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
    }

    // An unknown label, customer or appearance is a 404, which fails at once without a retry.
    [Theory]
    [InlineData("certificate", "hsm/certificate/1/nobody")]
    [InlineData("sign", "hsm/sign-hash")]
    [InlineData("customer", "certificate/info/NOBODY")]
    [InlineData("appearance", "certificate/signature/99")]
    public async Task An_unknown_label_customer_or_appearance_fails_at_once(string call, string path)
    {
        var log = new RequestLog();
        using var provider = hsm.Services(log);
        var service = provider.GetRequiredService<IHsmService>();
        Func<Task> get = call switch
        {
            "certificate" => () => service.GetCertificateAsync(1, "nobody"),
            "sign" => () => service.SignHash(new byte[83], 1, "nobody"),
            "customer" => () => service.FindCertificateInfoByCustomerCode("NOBODY"),
            _ => () => service.GetSignatureAppearanceAsync(99)
        };

        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(get)).StatusCode);
        Assert.Equal(1, log.Count(path));
    }
}
