// The library's short example: registers Solrabex.Hsm.Core as a host program would and runs one
// command per job against the HSM API named in appsettings.json.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Solrabex.Hsm.Core;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;

const string Usage = """
    usage:
      sign-pdf <customerCode> <in.pdf> <out.pdf> [password] [--tsa URL]
      encrypt-pdf <in.pdf> <out.pdf> <password> [ownerPassword]
      sign-xml <partitionNo> <certLabel> <in.xml> <out.xml> [--tsa URL]
      secure-sign-pdf <customerCode> <in.pdf> <out.pdf> [password]
      secure-encrypt-pdf <in.pdf> <out.pdf> <password>
    """;

var configuration = new ConfigurationBuilder()
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("appsettings.json")
    .Build();
SignatureExtensions.FontLocation = configuration["FontLocation"] ?? SignatureExtensions.FontLocation;

var services = new ServiceCollection();
services.AddHsmCore(configuration.GetSection("Hsm"));
services.AddPdfEncrypter(EncryptAlgorithm.ALGORITHM_AES256);
services.AddSecurePdfEncrypter(EncryptAlgorithm.ALGORITHM_AES256);
using var provider = services.BuildServiceProvider();

// "--tsa URL" may stand anywhere after the command; the other arguments are positional.
var positional = args.ToList();
string tsa = null;
int tsaAt = positional.IndexOf("--tsa");
if (tsaAt >= 0 && tsaAt + 1 < positional.Count)
{
    tsa = positional[tsaAt + 1];
    positional.RemoveRange(tsaAt, 2);
}
string Arg(int i) => i < positional.Count ? positional[i] : null;

try
{
    switch (Arg(0))
    {
        case "sign-pdf" when positional.Count is 4 or 5:
        {
            var signer = provider.GetRequiredService<IPdfDocumentSigner>();
            if (tsa != null)
                signer.SetTimestampServer(tsa);
            await signer.SignAsync(positional[1], positional[2], positional[3], Arg(4));
            Console.WriteLine($"signed {positional[2]} for {positional[1]} -> {positional[3]}");
            break;
        }
        case "encrypt-pdf" when positional.Count is 4 or 5:
        {
            var encrypter = provider.GetRequiredService<IPdfEncrypter>();
            File.WriteAllBytes(positional[2], encrypter.Encrypt(positional[1], positional[3], Arg(4)));
            Console.WriteLine($"encrypted {positional[1]} -> {positional[2]}");
            break;
        }
        case "sign-xml" when positional.Count == 5:
        {
            var signer = provider.GetRequiredService<IXmlDocumentSigner>();
            if (tsa != null)
                signer.SetTimestampServer(tsa);
            byte[] signed = await signer.SignAsync(File.ReadAllBytes(positional[3]), int.Parse(positional[1]), positional[2]);
            File.WriteAllBytes(positional[4], signed);
            Console.WriteLine($"signed {positional[3]} with {positional[1]}/{positional[2]} -> {positional[4]}");
            break;
        }
        case "secure-sign-pdf" when positional.Count is 4 or 5:
        {
            var signer = provider.GetRequiredService<ISecurePdfDocumentSigner>();
            await signer.SignAsync(positional[1], positional[2], positional[3], Arg(4));
            Console.WriteLine($"signed {positional[2]} for {positional[1]} -> {positional[3]}");
            break;
        }
        case "secure-encrypt-pdf" when positional.Count == 4:
        {
            var encrypter = provider.GetRequiredService<ISecurePdfEncrypter>();
            File.WriteAllBytes(positional[2], encrypter.Encrypt(positional[1], positional[3]));
            Console.WriteLine($"encrypted {positional[1]} -> {positional[2]}");
            break;
        }
        default:
            Console.Error.WriteLine(Usage);
            return 1;
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
    return 1;
}
