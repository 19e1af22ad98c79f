// Test support: the stand-in HSM server started in-process, a request log on the library's named
// client, small test PDFs, and readers for what qpdf and the CMS say about a signed or encrypted PDF.
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Solrabex.Hsm.Core.Pdf;

namespace Solrabex.Hsm.Core.Tests;

public sealed class HsmServerFixture : IAsyncLifetime
{
    private WebApplication? app;

    /// <summary>The server's base address, ending in a slash (as HsmSettings.ApiUrl wants it).</summary>
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        app = HsmServer.Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        Url = app.Urls.First() + "/";
    }

    public async Task DisposeAsync()
    {
        if (app != null)
            await app.DisposeAsync();
    }

    /// <summary>The library registered as a host does, optionally with a log on its named client.</summary>
    public ServiceProvider Services(RequestLog? log = null)
    {
        var services = new ServiceCollection();
        services.AddHsmCore(o => o.ApiUrl = Url);
        if (log != null)
            services.AddHttpClient("Solrabex.Hsm.Core").AddHttpMessageHandler(() => new LogHandler(log));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A certificate as the server hands it out, fetched without the library: "ca" (DER) or
    /// "hsm/certificate/{partition}/{label}" (base64).
    /// </summary>
    public async Task<X509Certificate2> Certificate(string path)
    {
        using var http = new HttpClient();
        byte[] body = await http.GetByteArrayAsync(Url + path);
        return X509CertificateLoader.LoadCertificate(path == "ca" ? body : Convert.FromBase64String(Encoding.ASCII.GetString(body)));
    }

    [ModuleInitializer]
    internal static void UseDejaVuFonts() => SignatureExtensions.FontLocation = "/usr/share/fonts/truetype/dejavu/";
}

[CollectionDefinition(nameof(Hsm))]
public class Hsm : ICollectionFixture<HsmServerFixture>
{
}

/// <summary>The paths the library requested; FailNext answers the next request with that status instead.</summary>
public sealed class RequestLog
{
    public readonly List<string> Paths = [];
    public HttpStatusCode? FailNext;

    public int Count(string path) => Paths.Count(p => p == "/" + path);
}

internal sealed class LogHandler(RequestLog log) : DelegatingHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpStatusCode? fail;
        lock (log)
        {
            log.Paths.Add(request.RequestUri!.AbsolutePath);
            (fail, log.FailNext) = (log.FailNext, null);
        }

        return fail is { } status ? Task.FromResult(new HttpResponseMessage(status)) : base.SendAsync(request, cancellationToken);
    }
}

/// <summary>A visible signature widget as qpdf reads it from a signed PDF.</summary>
public sealed record Widget(int Page, bool Visible, string[] Lines, double[] TextX, bool HasImage, JsonElement Font);

public static class Pdfs
{
    /// <summary>A plain PDF with the given number of pages; with pdfA, its catalog has a Metadata stream.</summary>
    public static byte[] Make(int pages = 1, bool pdfA = false)
    {
        const string xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
            + "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" pdfaid:part=\"2\" pdfaid:conformance=\"B\"/>"
            + "</rdf:RDF></x:xmpmeta>";
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R" + (pdfA ? " /Metadata 4 0 R" : "") + " >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{5 + 2 * i} 0 R"))}] /Count {pages} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Type /Metadata /Subtype /XML /Length {xmp.Length} >>\nstream\n{xmp}\nendstream"
        };
        for (int i = 1; i <= pages; i++)
        {
            string content = $"BT /F1 24 Tf 72 720 Td (Page {i}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>qpdf's JSON of the whole file (streams decoded); throws InvalidDataException when qpdf refuses it.</summary>
    public static JsonElement Qpdf(byte[] pdf, string password = "")
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, pdf);
        try
        {
            var start = new ProcessStartInfo("qpdf") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { "--json=2", "--json-stream-data=inline", "--password=" + password, path })
                start.ArgumentList.Add(argument);
            using var qpdf = Process.Start(start)!;
            Task<string> output = qpdf.StandardOutput.ReadToEndAsync();
            string errors = qpdf.StandardError.ReadToEnd();
            qpdf.WaitForExit();
            if (qpdf.ExitCode is not (0 or 3))
                throw new InvalidDataException(errors);
            return JsonDocument.Parse(output.Result).RootElement;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>An object of qpdf's JSON: its value, or its stream (dict and data).</summary>
    public static JsonElement Object(this JsonElement json, string reference)
    {
        JsonElement entry = json.GetProperty("qpdf")[1].GetProperty("obj:" + reference);
        return entry.TryGetProperty("value", out JsonElement value) ? value : entry.GetProperty("stream");
    }

    public static byte[] Data(this JsonElement stream) => Convert.FromBase64String(stream.GetProperty("data").GetString()!);

    /// <summary>
    /// The last signature of the file, checked: its ByteRange covers the whole file but the
    /// Contents, and the CMS signature over those bytes verifies (throws otherwise).
    /// </summary>
    public static SignerInfo Signature(byte[] pdf)
    {
        Match range = Regex.Matches(Encoding.Latin1.GetString(pdf), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Last();
        int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value)).ToArray();
        Assert.Equal(0, r[0]);
        Assert.Equal(pdf.Length, r[2] + r[3]);
        byte[] der = Convert.FromHexString(Encoding.ASCII.GetString(pdf, r[1] + 1, r[2] - r[1] - 2));
        AsnDecoder.ReadEncodedValue(der, AsnEncodingRules.BER, out _, out _, out int length);
        var cms = new SignedCms(new ContentInfo([.. pdf.AsSpan(0, r[1]), .. pdf.AsSpan(r[2], r[3])]), detached: true);
        cms.Decode(der.AsSpan(0, length));
        cms.CheckSignature(verifySignatureOnly: true);
        return cms.SignerInfos[0];
    }

    /// <summary>The signature widgets of the file: page, visibility, text lines top to bottom, logo and font.</summary>
    public static List<Widget> Widgets(JsonElement json)
    {
        var widgets = new List<Widget>();
        foreach (JsonElement field in json.GetProperty("acroform").GetProperty("fields").EnumerateArray())
        {
            if (field.GetProperty("fieldtype").GetString() != "/Sig")
                continue;
            JsonElement annotation = json.Object(field.GetProperty("annotation").GetProperty("object").GetString()!);
            bool visible = annotation.GetProperty("/Rect").EnumerateArray().Any(n => n.GetDouble() != 0);
            var lines = new List<(double X, double Y, string Text)>();
            bool image = false;
            JsonElement font = default;
            if (annotation.TryGetProperty("/AP", out JsonElement ap))
            {
                JsonElement form = json.Object(ap.GetProperty("/N").GetString()!);
                string content = Encoding.ASCII.GetString(form.Data());
                foreach (Match m in Regex.Matches(content, @"(-?[\d.]+) (-?[\d.]+) Td <([0-9A-Fa-f]*)> Tj"))
                    lines.Add((double.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value),
                        Encoding.BigEndianUnicode.GetString(Convert.FromHexString(m.Groups[3].Value))));
                JsonElement resources = form.GetProperty("dict").GetProperty("/Resources");
                image = resources.TryGetProperty("/XObject", out _);
                if (resources.TryGetProperty("/Font", out JsonElement fonts))
                    font = json.Object(fonts.EnumerateObject().First().Value.GetString()!);
            }

            lines.Sort((a, b) => b.Y.CompareTo(a.Y));
            widgets.Add(new Widget(field.GetProperty("pageposfrom1").GetInt32(), visible,
                lines.Select(l => l.Text).ToArray(), lines.Select(l => l.X).ToArray(), image, font));
        }

        return widgets;
    }
}
