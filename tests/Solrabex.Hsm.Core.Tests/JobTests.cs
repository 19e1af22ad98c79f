// One test per job of the library (the secure components are tested in SecurePdfTests), each
// checking the result the job exists for.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using iText.Kernel.Pdf;
using iText.Kernel.XMP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SBPDF;
using SBPDFCore;
using SBX509;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using Solrabex.Hsm.Domain.Models;

namespace Solrabex.Hsm.Core.Tests;

[Collection(nameof(Hsm))]
public class JobTests(HsmServerFixture hsm)
{
    /// <summary>DER prefix of a SHA-512 DigestInfo (PKCS#1 v1.5), before the 64 hash bytes.</summary>
    internal static readonly byte[] Sha512DigestInfo = Convert.FromHexString("3051300d060960864801650304020305000440");

    private const string Sha512Oid = "2.16.840.1.101.3.4.2.3";

    // Both AddHsmCore overloads, AddPdfEncrypter and AddSecurePdfEncrypter.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Registration_provides_every_service_bound_to_the_configured_HSM(bool fromConfiguration)
    {
        var services = new ServiceCollection();
        if (fromConfiguration)
            services.AddHsmCore(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Hsm:ApiUrl"] = hsm.Url }).Build().GetSection("Hsm"));
        else
            services.AddHsmCore(o => o.ApiUrl = hsm.Url);
        services.AddPdfEncrypter(EncryptAlgorithm.ALGORITHM_AES256);
        services.AddSecurePdfEncrypter(EncryptAlgorithm.ALGORITHM_AES256);
        using var provider = services.BuildServiceProvider();

        provider.GetRequiredService<IPdfDocumentSigner>();
        provider.GetRequiredService<IXmlDocumentSigner>();
        provider.GetRequiredService<ISecurePdfDocumentSigner>();
        provider.GetRequiredService<IPdfEncrypter>();
        provider.GetRequiredService<ISecurePdfEncrypter>();
        using var expected = await hsm.Certificate("hsm/certificate/2/signer02");
        Assert.Equal(expected.RawData, (await provider.GetRequiredService<IHsmService>().GetCertificateAsync(2, "signer02")).RawData);
    }

    // Certificate, hash signing, customer lookup and appearance through IHsmService.
    [Fact]
    public async Task Hsm_service_finds_the_customer_certificate_signs_a_hash_and_reads_an_appearance()
    {
        using var provider = hsm.Services();
        var service = provider.GetRequiredService<IHsmService>();

        Certificate info = await service.FindCertificateInfoByCustomerCode("CUST02");
        Assert.Equal((2, "signer02", (int?)2), (info.PartitionNo, info.CertificateLabel, info.DefaultSignatureAppearanceId));
        var cert = await service.GetCertificateAsync(info.PartitionNo, info.CertificateLabel);
        using var expected = await hsm.Certificate("hsm/certificate/2/signer02");
        Assert.Equal(expected.RawData, cert.RawData);
        Assert.Equal(expected.RawData, await service.GetCertificateDataAsync(2, "signer02"));

        byte[] data = "a document"u8.ToArray();
        byte[] signature = await service.SignHash([.. Sha512DigestInfo, .. SHA512.HashData(data)], 2, "signer02");
        Assert.True(expected.GetRSAPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));

        SignatureAppearance sap = await service.GetSignatureAppearanceAsync(info.DefaultSignatureAppearanceId!.Value);
        Assert.Equal(("ALLPAGES", 0), (sap.TemplateCode, sap.PageDisplays.Single().Page));
    }

    public static TheoryData<string> SignOverloads => new()
    {
        "bytes, certificate, password, appearance id", "bytes, certificate, password, appearance",
        "bytes, customer, password, appearance id", "partition, label, bytes", "partition, label, files",
        "partition, label, files, password", "stream, certificate, signing certificate, password, appearance",
        "customer, files, password"
    };

    // Every IPdfDocumentSigner.SignAsync overload gives a PDF signature that verifies with
    // the HSM key of the certificate (SHA-512), and encrypts with its user password and the owner
    // password set.
    [Theory]
    [MemberData(nameof(SignOverloads))]
    public async Task Pdf_signer_signs_with_the_HSM_key_through_every_overload(string overload)
    {
        using var provider = hsm.Services();
        var signer = provider.GetRequiredService<IPdfDocumentSigner>();
        signer.SetOwnerPassword("owner-pw");
        byte[] pdf = Pdfs.Make();
        var cert = new Certificate { PartitionNo = 2, CertificateLabel = "signer02" };
        var invisible = new SignatureAppearance { PageDisplays = [] };
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        File.WriteAllBytes(input, pdf);
        string? password = overload.Contains("password") ? "user-pw" : null;

        byte[] signed;
        switch (overload)
        {
            case "bytes, certificate, password, appearance id": signed = await signer.SignAsync(pdf, cert, password, 0); break;
            case "bytes, certificate, password, appearance": signed = await signer.SignAsync(pdf, cert, password, invisible); break;
            case "bytes, customer, password, appearance id": signed = await signer.SignAsync(pdf, "CUST02", password, 0); break;
            case "partition, label, bytes": signed = await signer.SignAsync(2, "signer02", pdf); break;
            case "stream, certificate, signing certificate, password, appearance":
                using (var io = new MemoryStream())
                {
                    io.Write(pdf);
                    var signing = new TElX509Certificate();
                    signing.LoadFromBuffer(await provider.GetRequiredService<IHsmService>().GetCertificateDataAsync(2, "signer02"));
                    await signer.SignAsync(io, cert, signing, password, invisible);
                    signed = io.ToArray();
                }

                break;
            default:
                Assert.True(overload switch
                {
                    "partition, label, files" => await signer.SignAsync(2, "signer02", input, output),
                    "partition, label, files, password" => await signer.SignAsync(2, "signer02", input, output, password),
                    _ => await signer.SignAsync("CUST02", input, output, password)
                });
                signed = File.ReadAllBytes(output);
                break;
        }

        File.Delete(input);
        File.Delete(output);
        SignerInfo signature = Pdfs.Signature(signed);
        using var expected = await hsm.Certificate("hsm/certificate/2/signer02");
        Assert.Equal(expected.RawData, signature.Certificate!.RawData);
        Assert.Equal(Sha512Oid, signature.DigestAlgorithm.Value);
        if (password != null)
        {
            Assert.Throws<InvalidDataException>(() => Pdfs.Qpdf(signed));
            Assert.True(Pdfs.Qpdf(signed, password).GetProperty("encrypt").GetProperty("userpasswordmatched").GetBoolean());
        }

        Assert.True(Pdfs.Qpdf(signed, "owner-pw").GetProperty("encrypt").GetProperty("ownerpasswordmatched").GetBoolean());
    }

    // Signing with a timestamp server: a timestamp over the signature value, and the CA's CRL
    // (fetched from the certificate's distribution point) as revocation data.
    [Fact]
    public async Task Pdf_signer_with_a_timestamp_server_adds_a_timestamp_and_revocation_data()
    {
        using var provider = hsm.Services();
        var signer = provider.GetRequiredService<IPdfDocumentSigner>();
        signer.SetTimestampServer(hsm.Url + "tsa");
        SignerInfo signature = Pdfs.Signature(await signer.SignAsync(Pdfs.Make(), "CUST01", null, 0));

        byte[] token = signature.UnsignedAttributes.Cast<CryptographicAttributeObject>()
            .Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14").Values[0].RawData;
        Assert.True(Rfc3161TimestampToken.TryDecode(token, out var timestamp, out _));
        Assert.True(timestamp!.VerifySignatureForSignerInfo(signature, out var tsa));
        Assert.Equal("Stand-in timestamp authority", tsa!.GetNameInfo(X509NameType.SimpleName, false));

        byte[] archive = signature.SignedAttributes.Cast<CryptographicAttributeObject>()
            .Single(a => a.Oid.Value == "1.2.840.113583.1.1.8").Values[0].RawData;
        // RevocationInfoArchival: SEQUENCE { [0] EXPLICIT SEQUENCE OF CertificateList, ... }
        AsnReader crl = new AsnReader(archive, AsnEncodingRules.DER).ReadSequence()
            .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence().ReadSequence();
        byte[] tbs = crl.ReadEncodedValue().ToArray();
        crl.ReadSequence();
        byte[] crlSignature = crl.ReadBitString(out _);
        using var ca = await hsm.Certificate("ca");
        Assert.True(ca.GetRSAPublicKey()!.VerifyData(tbs, crlSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    // IPdfEncrypter (each Encrypt overload) encrypts with the registered algorithm so that
    // only the user or owner password opens the file; without an owner password the user password
    // is both.
    [Theory]
    [InlineData("bytes", EncryptAlgorithm.ALGORITHM_AES256, "owner-pw", "AESv3")]
    [InlineData("stream", EncryptAlgorithm.ALGORITHM_AES128, null, "AESv2")]
    [InlineData("file", EncryptAlgorithm.ALGORITHM_AES256, "owner-pw", "AESv3")]
    public void Pdf_encrypter_encrypts_so_that_only_its_passwords_open_the_file(string overload, EncryptAlgorithm algorithm, string? ownerPassword, string method)
    {
        var services = new ServiceCollection();
        services.AddPdfEncrypter(algorithm);
        using var provider = services.BuildServiceProvider();
        var encrypter = provider.GetRequiredService<IPdfEncrypter>();
        byte[] pdf = Pdfs.Make();
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);

        byte[] encrypted = overload switch
        {
            "bytes" => encrypter.Encrypt(pdf, "user-pw", ownerPassword),
            // A seekable stream is read from its start, wherever it stands.
            "stream" => encrypter.Encrypt(new MemoryStream(pdf) { Position = pdf.Length }, "user-pw", ownerPassword),
            _ => encrypter.Encrypt(file, "user-pw", ownerPassword)
        };
        File.Delete(file);

        Assert.Throws<InvalidDataException>(() => Pdfs.Qpdf(encrypted, "wrong"));
        JsonElement user = Pdfs.Qpdf(encrypted, "user-pw");
        JsonElement encrypt = user.GetProperty("encrypt");
        Assert.True(encrypt.GetProperty("userpasswordmatched").GetBoolean());
        Assert.Equal(ownerPassword == null, encrypt.GetProperty("ownerpasswordmatched").GetBoolean());
        Assert.Equal(method, encrypt.GetProperty("parameters").GetProperty("method").GetString());
        Assert.All(encrypt.GetProperty("capabilities").EnumerateObject(), c => Assert.True(c.Value.GetBoolean(), c.Name));
        Assert.Single(user.GetProperty("pages").EnumerateArray());
        if (ownerPassword != null)
            Assert.True(Pdfs.Qpdf(encrypted, ownerPassword).GetProperty("encrypt").GetProperty("ownerpasswordmatched").GetBoolean());
    }

    // An enveloped XAdES-BES signature that verifies with the HSM certificate; with a
    // timestamp server, XAdES-T with a timestamp over the SignatureValue.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Xml_signer_makes_an_enveloped_XAdES_signature(bool timestamp)
    {
        using var provider = hsm.Services();
        var signer = provider.GetRequiredService<IXmlDocumentSigner>();
        if (timestamp)
            signer.SetTimestampServer(hsm.Url + "tsa");
        byte[] signed = await signer.SignAsync("<invoice id=\"INV-1\"><amount>1250.00</amount></invoice>"u8.ToArray(), 1, "signer01");

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(new MemoryStream(signed));
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        ns.AddNamespace("xa", "http://uri.etsi.org/01903/v1.3.2#");
        var element = (XmlElement)doc.SelectSingleNode("/invoice/ds:Signature", ns)!;
        var signature = new SignedXml(doc);
        signature.LoadXml(element);
        using var cert = await hsm.Certificate("hsm/certificate/1/signer01");
        Assert.True(signature.CheckSignature(cert, verifySignatureOnly: true));
        Assert.Equal(SignedXml.XmlDsigRSASHA512Url, signature.SignatureMethod);
        Assert.Contains(signature.SignedInfo!.References.Cast<Reference>(), r => r.Type == "http://uri.etsi.org/01903#SignedProperties");

        const string properties = "ds:Object/xa:QualifyingProperties/xa:SignedProperties/xa:SignedSignatureProperties/";
        Assert.Equal(Convert.ToBase64String(SHA512.HashData(cert.RawData)),
            element.SelectSingleNode(properties + "xa:SigningCertificate/xa:Cert/xa:CertDigest/ds:DigestValue", ns)!.InnerText);
        var signingTime = DateTime.Parse(element.SelectSingleNode(properties + "xa:SigningTime", ns)!.InnerText).ToUniversalTime();
        Assert.InRange(signingTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));

        XmlNode? stamp = element.SelectSingleNode("ds:Object/xa:QualifyingProperties/xa:UnsignedProperties/"
            + "xa:UnsignedSignatureProperties/xa:SignatureTimeStamp/xa:EncapsulatedTimeStamp", ns);
        Assert.Equal(timestamp, stamp != null);
        if (stamp == null)
            return;
        Assert.True(Rfc3161TimestampToken.TryDecode(Convert.FromBase64String(stamp.InnerText), out var token, out _));
        var value = new XmlDocument { PreserveWhitespace = true };
        value.LoadXml(element.SelectSingleNode("ds:SignatureValue", ns)!.OuterXml);
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(value);
        Assert.True(token!.VerifySignatureForData(((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray(), out _));
    }

    // ToSsb and Put turn iText objects into SB objects of the owner file.
    [Fact]
    public void ToSsb_and_Put_convert_names_strings_and_numbers()
    {
        var owner = new TElPDFFile();
        Assert.Equal("Type", new PdfName("Type").ToSsb(owner).Name);
        Assert.Equal("Sig", Assert.IsType<TElPDFName>(((PdfObject)new PdfName("Sig")).ToSsb(owner)).Name);
        Assert.Equal("text", Assert.IsType<TElPDFString>(((PdfObject)new PdfString("text")).ToSsb(owner)).Str);
        Assert.Equal(2.5, Assert.IsType<TElPDFReal>(((PdfObject)new PdfNumber(2.5)).ToSsb(owner)).RealValue);
        Assert.Throws<NotSupportedException>(() => new PdfArray().ToSsb(owner));

        var stream = new TElPDFStream(owner);
        stream.Put(new PdfName("Subtype"), new PdfName("XML"), owner);
        stream.Dict.Put(new PdfName("Title"), new PdfString("T"), owner);
        Assert.Equal("XML", ((TElPDFName)stream.Dict.GetItemByName("Subtype")).Name);
        Assert.Equal("T", ((TElPDFString)stream.Dict.GetItemByName("Title")).Str);
    }

    // The pdfaid part and conformance of a level; NONE writes nothing.
    [Theory]
    [InlineData(PdfAConformanceLevel.PDF_A_2U, "2", "U")]
    [InlineData(PdfAConformanceLevel.NONE, null, null)]
    public void SetPdfAConformanceLevel_writes_the_pdfaid_properties(PdfAConformanceLevel level, string? part, string? conformance)
    {
        XMPMeta xmp = XMPMetaFactory.Create();
        xmp.SetPdfAConformanceLevel(level);
        Assert.Equal(part, xmp.GetProperty(XMPConst.NS_PDFA_ID, XMPConst.PART)?.GetValue());
        Assert.Equal(conformance, xmp.GetProperty(XMPConst.NS_PDFA_ID, XMPConst.CONFORMANCE)?.GetValue());
    }

    // A line feed after the data, outside the stated Length; an empty stream stays empty.
    [Fact]
    public void AppendLineFeed_ends_the_data_with_a_line_feed_outside_its_length()
    {
        var owner = new TElPDFFile();
        var stream = new CustomPdfStream(owner) { Stream = "BT ET"u8.ToArray() };
        stream.AppendLineFeed();
        Assert.Equal("BT ET\n"u8.ToArray(), stream.Stream);
        Assert.Equal(5, ((TElPDFReal)stream.Dict.GetItemByName("Length")).IntValue);

        var empty = new CustomPdfStream(owner) { Stream = [] };
        empty.AppendLineFeed();
        Assert.Empty(empty.Stream);
        Assert.Null(empty.Dict.GetItemByName("Length"));
    }

    // DisableAutoProperties leaves the widget layout to the caller.
    [Fact]
    public void DisableAutoProperties_turns_off_automatic_text_layout_and_background()
    {
        var widget = new TElPDFSignatureWidgetProps
        {
            AutoText = true, AutoSize = true, AutoPos = true, AutoStretchBackground = true, AutoFontSize = true,
            BackgroundStyle = TSBPDFWidgetBackgroundStyle.pbsDefault
        };
        widget.DisableAutoProperties();
        Assert.False(widget.AutoText || widget.AutoSize || widget.AutoPos || widget.AutoStretchBackground || widget.AutoFontSize);
        Assert.True(widget.HideDefaultText && widget.AutoAdjustEncoding);
        Assert.Equal(TSBPDFWidgetBackgroundStyle.pbsNoBackground, widget.BackgroundStyle);
    }

    // AddTrueTypeFont, as the signer uses it, embeds a subset of the TrueType font as an
    // Identity-H composite font whose CID map reaches a glyph for every character of the text.
    [Fact]
    public async Task AddTrueTypeFont_embeds_a_composite_font_covering_the_text()
    {
        using var provider = hsm.Services();
        const string text = "Ab\u00e9 {subject}";
        var sap = new SignatureAppearance
        {
            FontName = "DejaVuSans",
            PageDisplays = [new SignatureAppearancePage { Page = 1, PosX = 10, PosY = 10, Width = 210, Height = 70, DisplayTextFormat = text }]
        };
        byte[] signed = await provider.GetRequiredService<IPdfDocumentSigner>()
            .SignAsync(Pdfs.Make(), new Certificate { PartitionNo = 1, CertificateLabel = "signer01" }, null, sap);

        JsonElement json = Pdfs.Qpdf(signed);
        JsonElement font = Assert.Single(Pdfs.Widgets(json)).Font;
        Assert.Equal(("/Type0", "/DejaVuSans", "/Identity-H"),
            (font.GetProperty("/Subtype").GetString(), font.GetProperty("/BaseFont").GetString(), font.GetProperty("/Encoding").GetString()));
        JsonElement cidFont = json.Object(font.GetProperty("/DescendantFonts")[0].GetString()!);
        Assert.Equal("/CIDFontType2", cidFont.GetProperty("/Subtype").GetString());
        byte[] program = json.Object(json.Object(cidFont.GetProperty("/FontDescriptor").GetString()!).GetProperty("/FontFile2").GetString()!).Data();
        Assert.Equal(0x00010000, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(program));
        Assert.InRange(program.Length, 1, new FileInfo(SignatureExtensions.FontLocation + "DejaVuSans.ttf").Length / 2);
        byte[] cidToGid = json.Object(cidFont.GetProperty("/CIDToGIDMap").GetString()!).Data();
        Assert.All("Ab\u00e9 signer01".Distinct(), c => Assert.NotEqual(0, cidToGid[2 * c] << 8 | cidToGid[2 * c + 1]));
        // The codes are the characters themselves, so ToUnicode maps each of them to itself.
        string toUnicode = System.Text.Encoding.ASCII.GetString(json.Object(font.GetProperty("/ToUnicode").GetString()!).Data());
        Assert.All("Ab\u00e9 signer01".Distinct(), c => Assert.Contains($"<{(int)c:x4}><{(int)c:x4}><{(int)c:x4}>", toUnicode));
    }
}
