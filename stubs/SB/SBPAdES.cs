// Stand-in for the SBPAdES namespace that 001 imports: the PAdES signature handler. It builds the
// detached CMS of a PDF signature (BouncyCastle), with the signed attributes, the signature value
// from OnRemoteSign (or the certificate's own key), the timestamp from TSPClient and the revocation
// data collected through a TElX509CertificateValidator.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SBCertValidator;
using SBCustomCertStorage;
using SBHTTPTSPClient;
using SBPDF;
using SBPDFSecurity;
using SBX509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using Time = Org.BouncyCastle.Asn1.Cms.Time;

namespace SBPAdES;

public static class __Global
{
    /// <summary>Registers the PAdES handler class with the PDF document.</summary>
    public static void Initialize()
    {
        SBPDF.__Global.Initialize();
        SBPDF.__Global.EnsureRegistered(TElPDFAdvancedPublicKeySecurityHandler.MetaClass.Instance);
    }
}

public enum TSBPAdESSignatureType
{
    /// <summary>adbe.pkcs7.detached, with the signing time in the CMS.</summary>
    pastBasic,

    /// <summary>ETSI.CAdES.detached, with the signing-certificate-v2 attribute.</summary>
    pastEnhanced
}

/// <summary>Returns the signature value for the hash of the signed attributes.</summary>
public delegate Task<byte[]> TSBPDFRemoteSignEvent(object Sender, byte[] Hash);

public delegate void TSBPDFCertValidatorPreparedEvent(object Sender, ref TElX509CertificateValidator CertValidator,
    TElX509Certificate Cert);

/// <summary>Certificates (and revocation data) the caller adds to what the signature carries.</summary>
public partial class TElPDFCustomRevocationInfo
{
    public TElMemoryCertStorage Certificates { get; } = new();
}

public partial class TElPDFAdvancedPublicKeySecurityHandler : TElPDFPublicKeySecurityHandler
{
    public new class MetaClass : TElPDFSecurityHandlerClass
    {
        public static readonly MetaClass Instance = new();

        private MetaClass() : base(typeof(TElPDFAdvancedPublicKeySecurityHandler))
        {
        }
    }

    private const string RevocationInfoArchivalOid = "1.2.840.113583.1.1.8";

    private ValidationResult collected;

    public int HashAlgorithm { get; set; } = SBUtils.__Global.HashAlgorithmSha512;

    /// <summary>The signing certificate is the first one.</summary>
    public TElMemoryCertStorage CertStorage { get; set; }

    /// <summary>When set, the signature value comes from OnRemoteSign instead of the certificate's key.</summary>
    public bool RemoteSigningMode { get; set; }

    public event TSBPDFRemoteSignEvent OnRemoteSign;

    public TSBPAdESSignatureType PAdESSignatureType { get; set; }

    public TElPDFCustomRevocationInfo CustomRevocationInfo { get; } = new();

    public bool AutoCollectRevocationInfo { get; set; }

    /// <summary>A chain that does not end in a trusted root stops the signing (unless errors are ignored).</summary>
    public bool ForceCompleteChainValidation { get; set; }

    public bool IncludeRevocationInfoToAdbeAttribute { get; set; }

    public bool IgnoreChainValidationErrors { get; set; }

    /// <summary>Keeps the revocation data collected for one signature for the next ones.</summary>
    public bool ReuseCollectedRevocationInfo { get; set; }

    /// <summary>The Filter of the signature dictionary.</summary>
    public string CustomName { get; set; } = "Adobe.PPKLite";

    public TElHTTPTSPClient TSPClient { get; set; }

    public event TSBPDFCertValidatorPreparedEvent OnCertValidatorPrepared;

    internal string SubFilter =>
        PAdESSignatureType == TSBPAdESSignatureType.pastEnhanced ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";

    private TElX509Certificate SigningCertificate =>
        CertStorage is { Count: > 0 } ? CertStorage.GetCertificates(0)
            : throw new InvalidOperationException("The signature handler has no signing certificate.");

    /// <summary>
    /// Collects the revocation data (when asked) before the document is written, and returns the
    /// number of bytes to reserve for the CMS.
    /// </summary>
    internal int Prepare()
    {
        TElX509Certificate signer = SigningCertificate;
        if (AutoCollectRevocationInfo && !(ReuseCollectedRevocationInfo && collected != null))
        {
            var validator = new TElX509CertificateValidator();
            OnCertValidatorPrepared?.Invoke(this, ref validator, signer);
            ValidationResult result = validator.Validate(signer, KnownCertificates());
            if (!IgnoreChainValidationErrors)
            {
                if (result.Revoked.Count > 0)
                    throw new InvalidOperationException($"The certificate '{result.Revoked[0]}' is revoked.");
                if (ForceCompleteChainValidation && result.Errors.Count > 0)
                    throw new InvalidOperationException("Chain validation failed: " + string.Join(" ", result.Errors));
            }

            collected = result;
        }

        int size = 8192 + CmsCertificates().Sum(c => c.Certificate.GetEncoded().Length);
        if (collected != null)
            size += collected.Crls.Sum(c => c.Length) + collected.OcspResponses.Sum(o => o.Length);
        if (TSPClient != null)
            size += 16384;
        return size;
    }

    private IEnumerable<TElX509Certificate> KnownCertificates()
    {
        IEnumerable<TElX509Certificate> Of(TElMemoryCertStorage storage) =>
            storage == null ? [] : Enumerable.Range(0, storage.Count).Select(storage.GetCertificates);

        TElX509Certificate signer = SigningCertificate;
        IEnumerable<TElX509Certificate> chain = signer.Chain == null
            ? []
            : Enumerable.Range(0, signer.Chain.Count).Select(signer.Chain.GetCertificate);
        return Of(CertStorage).Concat(Of(CustomRevocationInfo.Certificates)).Concat(chain);
    }

    /// <summary>The certificates the CMS carries: the signer's first, without repeats.</summary>
    private List<TElX509Certificate> CmsCertificates()
    {
        var all = KnownCertificates().Concat(collected?.Chain ?? []);
        var result = new List<TElX509Certificate>();
        foreach (TElX509Certificate certificate in all)
        {
            if (certificate?.Certificate != null && !result.Any(c => c.SameAs(certificate)))
                result.Add(certificate);
        }

        return result;
    }

    /// <summary>Builds the DER ContentInfo of the detached CMS over the document digest.</summary>
    internal async Task<byte[]> CreateSignatureAsync(byte[] documentDigest, DateTime signingTime)
    {
        TElX509Certificate signer = SigningCertificate;
        var digestAlgorithm = new AlgorithmIdentifier(
            new DerObjectIdentifier(SBUtils.__Global.HashAlgorithmOid(HashAlgorithm)), DerNull.Instance);

        var signed = new List<Asn1Encodable>
        {
            new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
            new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(documentDigest)))
        };
        if (PAdESSignatureType == TSBPAdESSignatureType.pastEnhanced)
        {
            byte[] certHash = SBUtils.__Global.Hash(HashAlgorithm, signer.Certificate.GetEncoded());
            var issuerSerial = new IssuerSerial(
                new GeneralNames(new GeneralName(signer.Certificate.IssuerDN)),
                new DerInteger(signer.Certificate.SerialNumber));
            var certId = new EssCertIDv2(digestAlgorithm, certHash, issuerSerial);
            signed.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(new SigningCertificateV2(new[] { certId }))));
        }
        else
        {
            signed.Add(new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(signingTime.ToUniversalTime()))));
        }

        if (IncludeRevocationInfoToAdbeAttribute && collected != null
            && (collected.Crls.Count > 0 || collected.OcspResponses.Count > 0))
        {
            var archival = new Asn1EncodableVector();
            if (collected.Crls.Count > 0)
                archival.Add(new DerTaggedObject(true, 0,
                    new DerSequence(collected.Crls.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c)).ToArray())));
            if (collected.OcspResponses.Count > 0)
                archival.Add(new DerTaggedObject(true, 1,
                    new DerSequence(collected.OcspResponses.Select(o => (Asn1Encodable)Asn1Object.FromByteArray(o)).ToArray())));
            signed.Add(new Attribute(new DerObjectIdentifier(RevocationInfoArchivalOid), new DerSet(new DerSequence(archival))));
        }

        var signedAttributes = new DerSet(signed.ToArray());
        byte[] toSign = signedAttributes.GetEncoded(Asn1Encodable.Der);
        byte[] signatureValue = await SignAsync(toSign, signer);

        Asn1Set unsigned = null;
        if (TSPClient != null)
        {
            byte[] token = TSPClient.GetTimestampToken(signatureValue);
            unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                new DerSet(Asn1Object.FromByteArray(token))));
        }

        AsymmetricKeyParameter publicKey = signer.Certificate.GetPublicKey();
        AlgorithmIdentifier signatureAlgorithm = publicKey is ECPublicKeyParameters
            ? new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha512)
            : new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(signer.Certificate.IssuerDN, signer.Certificate.SerialNumber)),
            digestAlgorithm, signedAttributes, signatureAlgorithm, new DerOctetString(signatureValue), unsigned);

        var certificates = new DerSet(CmsCertificates()
            .Select(c => (Asn1Encodable)X509CertificateStructure.GetInstance(c.Certificate.GetEncoded())).ToArray());
        var signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(CmsObjectIdentifiers.Data, null),
            certificates, null, new DerSet(signerInfo));
        return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
    }

    /// <summary>The signature value over the DER signed attributes.</summary>
    private async Task<byte[]> SignAsync(byte[] toSign, TElX509Certificate signer)
    {
        if (RemoteSigningMode)
        {
            if (OnRemoteSign == null)
                throw new InvalidOperationException("Remote signing mode needs an OnRemoteSign handler.");
            byte[] hash = SBUtils.__Global.Hash(HashAlgorithm, toSign);
            byte[] result = null;
            foreach (TSBPDFRemoteSignEvent handler in OnRemoteSign.GetInvocationList().Cast<TSBPDFRemoteSignEvent>())
                result = await handler(this, hash);
            if (result == null || result.Length == 0)
                throw new InvalidOperationException("The remote signer returned no signature.");
            return result;
        }

        if (signer.PrivateKey == null)
            throw new InvalidOperationException("The signing certificate has no private key.");
        string algorithm = HashAlgorithm == SBUtils.__Global.HashAlgorithmSha512
            ? signer.PrivateKey is ECPrivateKeyParameters ? "SHA512WITHECDSA" : "SHA512WITHRSA"
            : throw new NotSupportedException($"Hash algorithm {HashAlgorithm} is not supported.");
        ISigner local = SignerUtilities.GetSigner(algorithm);
        local.Init(true, signer.PrivateKey);
        local.BlockUpdate(toSign, 0, toSign.Length);
        return local.GenerateSignature();
    }
}
