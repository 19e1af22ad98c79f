// Stand-in for the SBXMLAdESIntf namespace that 001 imports: the XAdES properties (BES and T) of an
// XML signature, in the XAdES 1.3.2 namespace.
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SBCustomCertStorage;
using SBHTTPTSPClient;
using SBXMLCore;
using SBXMLSec;
using static SBXMLDefs.__Global;

namespace SBXMLAdESIntf;

public class TElXAdESSigner : IDisposable
{
    private readonly List<TElHTTPTSPClient> FTimestampClients = new List<TElHTTPTSPClient>();
    private readonly List<X509Certificate2> FCertificates = new List<X509Certificate2>();
    private int FForm;
    private string FSignedPropertiesId;
    private XmlElement FQualifyingProperties;

    /// <summary>The canonicalization of ds:SignatureValue before it is timestamped.</summary>
    public short TimestampCanonicalizationMethod { get; set; } = CanonicalizationC14N;

    /// <summary>3 = XAdES 1.3.2, 4 = XAdES 1.4.1.</summary>
    public short XAdESVersion { get; set; } = XAdESVersion141;

    public short SigningCertificatesDigestMethod { get; set; } = DigestMethodSha512;

    /// <summary>Optional properties to write; 1 = SigningTime.</summary>
    public int Included { get; set; }

    public TElMemoryCertStorage SigningCertificates { get; set; }

    /// <summary>UTC; a local time is converted.</summary>
    public DateTime SigningTime { get; set; }

    public short SignedPropertiesReferenceDigestMethod { get; set; } = DigestMethodSha512;

    /// <summary>The reference that SignedInfo carries to SignedProperties; set by Generate.</summary>
    internal TElXMLReference SignedPropertiesReference { get; private set; }

    /// <summary>Adds a timestamp authority whose token over the SignatureValue form T carries.</summary>
    public void AddSignatureTimestamp(TElHTTPTSPClient client)
    {
        FTimestampClients.Add(client);
    }

    /// <summary>Prepares the properties of form 2 (BES) or 4 (T) for the signer to write.</summary>
    public void Generate(int form)
    {
        if (XAdESVersion != XAdESVersion132 && XAdESVersion != XAdESVersion141)
            throw new EElXMLSecurityError(EElXMLSecurityError.UnsupportedMethod, $"XAdES version {XAdESVersion} is not supported.");
        if (form != XAdESFormBES && form != XAdESFormT)
            throw new EElXMLSecurityError(EElXMLSecurityError.UnsupportedMethod, $"XAdES form {form} is not supported.");
        if (form == XAdESFormT && FTimestampClients.Count == 0)
            throw new EElXMLSecurityError(EElXMLSecurityError.InternalError, "XAdES-T needs a signature timestamp client.");

        FForm = form;
        DisposeCertificates();
        for (int i = 0; i < (SigningCertificates?.Count ?? 0); i++)
            FCertificates.Add(X509CertificateLoader.LoadCertificate(SBXMLSec.__Global.CertificateDer(SigningCertificates.GetCertificates(i))));
        FSignedPropertiesId = "SignedProperties-" + Guid.NewGuid().ToString("N");
        SignedPropertiesReference = new TElXMLReference
        {
            URI = "#" + FSignedPropertiesId,
            DigestMethod = SignedPropertiesReferenceDigestMethod,
            Type = SignedPropertiesType
        };
    }

    /// <summary>ds:Object holding QualifyingProperties with the SignedProperties.</summary>
    internal XmlElement Write(XmlDocument document, string prefix, string signatureId)
    {
        XmlElement qualifyingProperties = document.CreateElement(XAdESPrefix, "QualifyingProperties", XAdESNamespace);
        qualifyingProperties.SetAttribute("xmlns:" + XAdESPrefix, XAdESNamespace);
        qualifyingProperties.SetAttribute("Target", "#" + signatureId);
        XmlElement signedProperties = Append(qualifyingProperties, "SignedProperties");
        signedProperties.SetAttribute("Id", FSignedPropertiesId);
        XmlElement properties = Append(signedProperties, "SignedSignatureProperties");
        if ((Included & XAdESIncludeSigningTime) != 0)
        {
            DateTime time = SigningTime.Kind == DateTimeKind.Local ? SigningTime.ToUniversalTime() : SigningTime;
            Append(properties, "SigningTime", time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
        if (FCertificates.Count > 0)
        {
            XmlElement signingCertificate = Append(properties, "SigningCertificate");
            foreach (X509Certificate2 certificate in FCertificates)
            {
                XmlElement cert = Append(signingCertificate, "Cert");
                XmlElement digest = Append(cert, "CertDigest");
                digest.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "DigestMethod", "Algorithm",
                    DigestMethodEntry(SigningCertificatesDigestMethod).Uri));
                digest.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "DigestValue", Convert.ToBase64String(
                    SBXMLSec.__Global.CalculateDigest(certificate.RawData, SigningCertificatesDigestMethod, null, null))));
                XmlElement issuerSerial = Append(cert, "IssuerSerial");
                issuerSerial.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "X509IssuerName", certificate.IssuerName.Name));
                issuerSerial.AppendChild(TElXMLCustomElement.NewElement(document, prefix, "X509SerialNumber",
                    new BigInteger(certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture)));
            }
        }
        SignedPropertiesReference.URINode = new TElXMLDOMElement(signedProperties);
        FQualifyingProperties = qualifyingProperties;

        XmlElement dsObject = TElXMLCustomElement.NewElement(document, prefix, "Object");
        dsObject.AppendChild(qualifyingProperties);
        return dsObject;
    }

    /// <summary>
    /// For form T: a SignatureTimeStamp from each timestamp client over the canonical
    /// ds:SignatureValue, in UnsignedProperties.
    /// </summary>
    internal void Timestamp(XmlElement signatureValue, string prefix)
    {
        if (FForm != XAdESFormT)
            return;
        byte[] data = Canonical.Canonicalize(Canonical.Detach(signatureValue), TimestampCanonicalizationMethod, null);
        XmlElement properties = Append(Append(FQualifyingProperties, "UnsignedProperties"), "UnsignedSignatureProperties");
        foreach (TElHTTPTSPClient client in FTimestampClients)
        {
            XmlElement timestamp = Append(properties, "SignatureTimeStamp");
            timestamp.SetAttribute("Id", "SignatureTimeStamp-" + Guid.NewGuid().ToString("N"));
            timestamp.AppendChild(TElXMLCustomElement.NewElement(signatureValue.OwnerDocument, prefix, "CanonicalizationMethod", "Algorithm",
                CanonicalizationUri(TimestampCanonicalizationMethod)));
            Append(timestamp, "EncapsulatedTimeStamp", Convert.ToBase64String(client.GetTimestampToken(data)));
        }
    }

    public void Dispose()
    {
        DisposeCertificates();
        FTimestampClients.Clear();
    }

    private void DisposeCertificates()
    {
        foreach (X509Certificate2 certificate in FCertificates)
            certificate.Dispose();
        FCertificates.Clear();
    }

    private static XmlElement Append(XmlElement parent, string localName, string text = null)
    {
        XmlElement element = parent.OwnerDocument.CreateElement(XAdESPrefix, localName, XAdESNamespace);
        if (text != null)
            element.InnerText = text;
        parent.AppendChild(element);
        return element;
    }
}
