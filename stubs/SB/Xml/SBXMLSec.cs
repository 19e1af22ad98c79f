// Stand-in for the SBXMLSec namespace that 001 imports: references, X.509 key info, the error type and
// the method conversions and digest the XML signer calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SBXMLCore;
using SBXMLTransform;
using static SBXMLDefs.__Global;

namespace SBXMLSec;

public class EElXMLSecurityError : Exception
{
    internal const int InternalError = 0xB1001;
    internal const int UnsupportedMethod = 0xB1313;

    /// <summary>The error code is kept as the exception's HResult.</summary>
    public EElXMLSecurityError(int errorCode, string message) : base(message)
    {
        HResult = errorCode;
    }
}

public static partial class __Global
{
    public static short GetDigestMethodFromSignatureMethod(short signatureMethod)
    {
        return SignatureMethodEntry(signatureMethod).DigestMethod;
    }

    public static int DigestMethodToHashAlgorithm(short digestMethod)
    {
        return DigestMethodEntry(digestMethod).HashAlgorithm;
    }

    public static short HashAlgorithmToDigestMethod(int hashAlgorithm)
    {
        return DigestMethodEntryOfHash(hashAlgorithm).Method;
    }

    /// <summary>
    /// The digest of buffer; .NET serves every digest method, so no crypto provider is chosen and
    /// the two provider arguments are not read.
    /// </summary>
    public static byte[] CalculateDigest(byte[] buffer, short digestMethod, object cryptoProviderManager, object cryptoProvider)
    {
        return SBUtils.__Global.Hash(DigestMethodToHashAlgorithm(digestMethod), buffer);
    }

    internal static byte[] CertificateDer(SBX509.TElX509Certificate certificate)
    {
        certificate.SaveToBuffer(out byte[] der);
        return der;
    }
}

/// <summary>A ds:Reference: what URI/URINode point at, passed through TransformChain and digested.</summary>
public class TElXMLReference : TElXMLCustomElement
{
    private XmlElement FDigestValueElement;

    public List<TElXMLTransform> TransformChain { get; } = new List<TElXMLTransform>();

    public string URI { get; set; } = "";

    public short DigestMethod { get; set; } = DigestMethodSha512;

    /// <summary>The referenced node; for the URI "" any node of the document.</summary>
    public TElXMLDOMNode URINode { get; set; }

    internal string Type { get; set; }

    internal byte[] DigestValue { get; private set; }

    /// <summary>
    /// Digests the referenced data as it stands now, after the transforms and the C14N that turns
    /// the node set into octets; a ds:Reference already written gets the new value.
    /// </summary>
    internal void UpdateDigest(string signatureId)
    {
        XmlNode node = URINode?.Node ?? throw new EElXMLSecurityError(EElXMLSecurityError.InternalError, $"Reference \"{URI}\" has no node.");
        XmlDocument data = URI == ""
            ? (XmlDocument)(node as XmlDocument ?? node.OwnerDocument).CloneNode(true)
            : Canonical.Detach((XmlElement)node);
        foreach (TElXMLTransform transform in TransformChain)
            data = transform.Transform(data, signatureId);
        DigestValue = __Global.CalculateDigest(Canonical.Canonicalize(data, CanonicalizationC14N, null), DigestMethod, null, null);
        if (FDigestValueElement != null)
            FDigestValueElement.InnerText = Convert.ToBase64String(DigestValue);
    }

    internal override XmlElement Write(XmlDocument document, string prefix)
    {
        XmlElement reference = NewElement(document, prefix, "Reference");
        if (Type != null)
            reference.SetAttribute("Type", Type);
        reference.SetAttribute("URI", URI);
        if (TransformChain.Count > 0)
        {
            XmlElement transforms = NewElement(document, prefix, "Transforms");
            foreach (TElXMLTransform transform in TransformChain)
                transforms.AppendChild(NewElement(document, prefix, "Transform", "Algorithm", transform.Algorithm));
            reference.AppendChild(transforms);
        }
        reference.AppendChild(NewElement(document, prefix, "DigestMethod", "Algorithm", DigestMethodEntry(DigestMethod).Uri));
        FDigestValueElement = NewElement(document, prefix, "DigestValue", DigestValue == null ? "" : Convert.ToBase64String(DigestValue));
        reference.AppendChild(FDigestValueElement);
        return reference;
    }
}

/// <summary>Key information from an X.509 certificate: ds:X509Data and, when asked, ds:KeyValue.</summary>
public class TElXMLKeyInfoX509Data
{
    private readonly bool FCopyPrivateKey;
    private SBX509.TElX509Certificate FCertificate;

    /// <summary>
    /// With copyPrivateKey false, Certificate keeps a copy without the private key (as
    /// TElMemoryCertStorage.Add does); with true, the certificate as given, so that its key can sign.
    /// </summary>
    public TElXMLKeyInfoX509Data(bool copyPrivateKey)
    {
        FCopyPrivateKey = copyPrivateKey;
    }

    public SBX509.TElX509Certificate Certificate
    {
        get => FCertificate;
        set => FCertificate = FCopyPrivateKey || value == null ? value : value.WithoutPrivateKey();
    }

    public bool IncludeKeyValue { get; set; } = true;

    /// <summary>Flags of the X509Data children to write; 8 writes X509Certificate.</summary>
    public short IncludeDataParams { get; set; } = X509IncludeCertificate;

    /// <summary>Writes the key information into the ds:KeyInfo element.</summary>
    internal void Write(XmlElement keyInfo, string prefix)
    {
        XmlDocument document = keyInfo.OwnerDocument;
        byte[] der = __Global.CertificateDer(FCertificate);
        if (IncludeKeyValue)
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(der);
            using RSA rsa = certificate.GetRSAPublicKey()
                ?? throw new EElXMLSecurityError(EElXMLSecurityError.UnsupportedMethod, "Only an RSA key value can be written.");
            RSAParameters key = rsa.ExportParameters(false);
            XmlElement rsaKeyValue = TElXMLCustomElement.NewElement(document, prefix, "RSAKeyValue");
            rsaKeyValue.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "Modulus", Convert.ToBase64String(key.Modulus)));
            rsaKeyValue.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "Exponent", Convert.ToBase64String(key.Exponent)));
            keyInfo.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "KeyValue")).AppendChild(rsaKeyValue);
        }
        if ((IncludeDataParams & X509IncludeCertificate) != 0)
        {
            XmlElement x509Data = TElXMLCustomElement.NewElement(document, prefix, "X509Data");
            x509Data.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "X509Certificate", Convert.ToBase64String(der)));
            keyInfo.AppendChild(x509Data);
        }
    }
}
