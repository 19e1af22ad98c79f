// Stand-in CA, HSM keys, CRL and RFC 3161 timestamp authority of the stand-in HSM server; keys live in memory only.
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace HsmServer;

public sealed class Pki
{
    private const string TsaPolicy = "1.2.3.4.1";

    private readonly string baseAddress;
    private readonly AsymmetricCipherKeyPair caKey;
    private readonly X509Certificate caCert;
    private readonly AsymmetricCipherKeyPair tsaKey;
    private readonly X509Certificate tsaCert;
    private readonly Dictionary<(int, string), (AsymmetricCipherKeyPair Key, X509Certificate Cert)> labels = [];
    // One counter for certificate serials, CRL numbers and timestamp serials.
    private long serial;

    public Pki(string baseAddress, IEnumerable<(int PartitionNo, string Label)> partitionLabels)
    {
        this.baseAddress = baseAddress;
        caKey = NewKey();
        caCert = Issue("CN=Stand-in HSM CA,O=Stand-in HSM server", caKey.Public,
            KeyUsage.KeyCertSign | KeyUsage.CrlSign);
        tsaKey = NewKey();
        tsaCert = Issue("CN=Stand-in timestamp authority,O=Stand-in HSM server", tsaKey.Public,
            KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, KeyPurposeID.id_kp_timeStamping);
        foreach (var (partitionNo, label) in partitionLabels)
        {
            var key = NewKey();
            labels[(partitionNo, label)] = (key, Issue($"CN={label},OU=Partition {partitionNo},O=Stand-in HSM server",
                key.Public, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        }
    }

    public byte[] CaCertificate => caCert.GetEncoded();

    public byte[] Certificate(int partitionNo, string label) =>
        labels.TryGetValue((partitionNo, label), out var entry) ? entry.Cert.GetEncoded() : null;

    /// <summary>
    /// RSA PKCS#1 v1.5 (block type 1) over the bytes as sent, which the caller has made a DigestInfo.
    /// </summary>
    public byte[] SignHash(int partitionNo, string label, byte[] data)
    {
        if (!labels.TryGetValue((partitionNo, label), out var entry))
            return null;
        var rsa = new Pkcs1Encoding(new RsaBlindedEngine());
        rsa.Init(true, entry.Key.Private);
        return rsa.ProcessBlock(data, 0, data.Length);
    }

    /// <summary>
    /// A fresh CRL signed by the CA; nothing has been revoked, so it lists no entries.
    /// </summary>
    public byte[] Crl()
    {
        var now = DateTime.UtcNow;
        var generator = new X509V2CrlGenerator();
        generator.SetIssuerDN(caCert.SubjectDN);
        generator.SetThisUpdate(now);
        generator.SetNextUpdate(now.AddDays(1));
        generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
            X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caCert));
        generator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(Interlocked.Increment(ref serial))));
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private)).GetEncoded();
    }

    /// <summary>
    /// Answers a DER TimeStampReq with a DER TimeStampResp whose token the timestamping
    /// certificate signs.
    /// </summary>
    public byte[] Timestamp(byte[] query)
    {
        var tokenGenerator = new TimeStampTokenGenerator(tsaKey.Private, tsaCert, NistObjectIdentifiers.IdSha256.Id, TsaPolicy);
        tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert, caCert }));
        var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
        TimeStampRequest request;
        try
        {
            request = new TimeStampRequest(query);
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidCastException)
        {
            return responseGenerator.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, e.Message).GetEncoded();
        }
        return responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
    }

    private static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return generator.GenerateKeyPair();
    }

    /// <summary>
    /// Issues a certificate signed by the CA key; the first call (caCert still null) makes the
    /// self-signed CA. Issued certificates name this server's CRL and CA addresses.
    /// </summary>
    private X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, int keyUsage, KeyPurposeID purpose = null)
    {
        bool isCa = caCert is null;
        var name = new X509Name(subject);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(Interlocked.Increment(ref serial)));
        generator.SetIssuerDN(isCa ? name : caCert.SubjectDN);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddHours(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(2));
        generator.SetPublicKey(publicKey);
        generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
        generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
        generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
            X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
        if (!isCa)
        {
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
                X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caCert));
            var crlName = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, baseAddress + "/crl"));
            generator.AddExtension(X509Extensions.CrlDistributionPoints, false,
                new CrlDistPoint([new DistributionPoint(new DistributionPointName(crlName), null, null)]));
            generator.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                X509ObjectIdentifiers.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, baseAddress + "/ca")));
        }
        if (purpose is not null)
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(purpose));
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private));
    }
}
