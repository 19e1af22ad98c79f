// The secure signer and encrypter, and the PDF engine's sync components. No
// licence is installed, so each ends at the engine's licence check, which stays in force.
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using nsoftware.SecurePDF;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;

namespace Solrabex.Hsm.Core.Tests;

[Collection(nameof(Hsm))]
public class SecurePdfTests(HsmServerFixture hsm)
{
    internal const string LicenceMessage = "A valid license must be installed before using this product.";

    // The secure signer takes its settings, looks up the customer, and its SignAsync ends in
    // the InvalidOperationException that wraps the licence refusal, before the HSM key is used.
    [Fact]
    public async Task Secure_signer_ends_at_the_licence_check()
    {
        var log = new RequestLog();
        using var provider = hsm.Services(log);
        var signer = provider.GetRequiredService<ISecurePdfDocumentSigner>();
        signer.SetPdfPermission(PdfPermission.Print);
        signer.AddPdfPermission(PdfPermission.AllowExtract);
        signer.SetOwnerPassword("owner-pw");
        Assert.Throws<ArgumentNullException>(() => signer.SetTimestampServer(""));
        signer.SetTimestampServer(hsm.Url + "tsa");

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => signer.SignAsync(Pdfs.Make(), "CUST01", "user-pw", 0));
        Assert.Contains(LicenceMessage, refusal.Message);
        Assert.Equal(["/certificate/info/CUST01"], log.Paths);
    }
}

public class SecurePdfComponentTests
{
    // The secure encrypter, as registered, ends in the engine's licence refusal.
    [Fact]
    public void Secure_encrypter_ends_at_the_licence_check()
    {
        var services = new ServiceCollection();
        services.AddSecurePdfEncrypter(EncryptAlgorithm.ALGORITHM_AES128, PdfPermission.Print);
        using var provider = services.BuildServiceProvider();
        var encrypter = provider.GetRequiredService<ISecurePdfEncrypter>();
        Assert.Equal(SecurePdfTests.LicenceMessage, Assert.ThrowsAny<Exception>(() => encrypter.Encrypt(Pdfs.Make(), "user-pw", "owner-pw")).Message);
    }

    public static TheoryData<string> Components => new() { "PDFEncrypt", "PDFDecrypt", "PDFEdit", "PDFForm", "PDFVerify", "PDFSign", "CertMgr" };

    // Each sync component constructs, keeps a property, answers Config("LicenseInfo")
    // without a licence, and stops at the licence check in its methods.
    [Theory]
    [MemberData(nameof(Components))]
    public void Component_takes_its_properties_answers_LicenseInfo_and_stops_at_the_licence_check(string name)
    {
        byte[] pdf = Pdfs.Make();
        Component component;
        Func<string> password;
        Func<string, string> config;
        Action method;
        switch (name)
        {
            case "PDFEncrypt":
            {
                var c = new PDFEncrypt { InputData = pdf, Password = "pw", EncryptionAlgorithm = "AES128" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Encrypt);
                break;
            }
            case "PDFDecrypt":
            {
                var c = new PDFDecrypt { InputData = pdf, Password = "pw" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Decrypt);
                break;
            }
            case "PDFEdit":
            {
                var c = new PDFEdit { InputData = pdf, Password = "pw" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Open);
                break;
            }
            case "PDFForm":
            {
                var c = new PDFForm { InputData = pdf, Password = "pw" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Open);
                break;
            }
            case "PDFVerify":
            {
                var c = new PDFVerify { InputData = pdf, Password = "pw" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Verify);
                break;
            }
            case "PDFSign":
            {
                var c = new PDFSign { InputData = pdf, Password = "pw", SignatureHashAlgorithm = "SHA512" };
                (component, password, config, method) = (c, () => c.Password, c.Config, c.Sign);
                break;
            }
            default:
            {
                var c = new CertMgr { CertStorePassword = "pw" };
                (component, password, config, method) = (c, () => c.CertStorePassword, c.Config, () => c.ListStoreCertificates());
                break;
            }
        }

        using (component)
        {
            Assert.Equal("pw", password());
            Assert.Contains(name, config("LicenseInfo"));
            Assert.Equal(SecurePdfTests.LicenceMessage, Assert.ThrowsAny<Exception>(method).Message);
        }
    }
}
