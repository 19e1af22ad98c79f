// Stand-in for the SBXMLDefs namespace that 001 imports: the XML-DSig and XAdES names and the numbers
// XmlDocumentSigner uses for its methods (see its constants), with their algorithm URIs.
using System.Security.Cryptography.Xml;

namespace SBXMLDefs;

internal static class __Global
{
    internal const string DSigNamespace = SignedXml.XmlDsigNamespaceUrl;
    internal const string DSigPrefix = "ds";
    internal const string XAdESNamespace = "http://uri.etsi.org/01903/v1.3.2#";
    internal const string XAdESPrefix = "xades";
    internal const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

    /// <summary>Signature type of an enveloped signature (AsyncTElXmlSigner sets 4).</summary>
    internal const int SignatureTypeEnveloped = 4;

    internal const short CanonicalizationC14N = 1;
    internal const short CanonicalizationC14NWithComments = 2;
    internal const short CanonicalizationExclusive = 3;
    internal const short CanonicalizationExclusiveWithComments = 4;

    internal const short DigestMethodSha512 = 5;
    internal const short SignatureMethodRsaSha512 = 5;

    internal const short XAdESFormBES = 2;
    internal const short XAdESFormT = 4;
    /// <summary>XAdES 1.3.2 and 1.4.1: both write QualifyingProperties in the 1.3.2 namespace.</summary>
    internal const short XAdESVersion132 = 3;
    internal const short XAdESVersion141 = 4;
    /// <summary>Flag of TElXAdESSigner.Included that writes SigningTime.</summary>
    internal const int XAdESIncludeSigningTime = 1;
    /// <summary>Flag of TElXMLKeyInfoX509Data.IncludeDataParams that writes X509Certificate.</summary>
    internal const short X509IncludeCertificate = 8;

    // (digest method, hash algorithm, URI)
    private static readonly (short Method, int HashAlgorithm, string Uri)[] DigestMethods =
    {
        (DigestMethodSha512, SBUtils.__Global.HashAlgorithmSha512, SBXMLEnc.__Global.XmlEncNamespace + "sha512"),
    };

    // (signature method, digest method, URI)
    private static readonly (short Method, short DigestMethod, string Uri)[] SignatureMethods =
    {
        (SignatureMethodRsaSha512, DigestMethodSha512, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512"),
    };

    internal static (short Method, int HashAlgorithm, string Uri) DigestMethodEntry(short method) =>
        Array.Find(DigestMethods, d => d.Method == method) is { Uri: not null } d ? d : throw Unsupported("Digest method", method);

    internal static (short Method, int HashAlgorithm, string Uri) DigestMethodEntryOfHash(int hashAlgorithm) =>
        Array.Find(DigestMethods, d => d.HashAlgorithm == hashAlgorithm) is { Uri: not null } d ? d : throw Unsupported("Hash algorithm", hashAlgorithm);

    internal static (short Method, short DigestMethod, string Uri) SignatureMethodEntry(short method) =>
        Array.Find(SignatureMethods, s => s.Method == method) is { Uri: not null } s ? s : throw Unsupported("Signature method", method);

    internal static string CanonicalizationUri(short method) => method switch
    {
        CanonicalizationC14N => SignedXml.XmlDsigC14NTransformUrl,
        CanonicalizationC14NWithComments => SignedXml.XmlDsigC14NWithCommentsTransformUrl,
        CanonicalizationExclusive => SignedXml.XmlDsigExcC14NTransformUrl,
        CanonicalizationExclusiveWithComments => SignedXml.XmlDsigExcC14NWithCommentsTransformUrl,
        _ => throw Unsupported("Canonicalization method", method)
    };

    internal static Transform Canonicalizer(short method, string inclusiveNamespacesPrefixList) => method switch
    {
        CanonicalizationC14N => new XmlDsigC14NTransform(false),
        CanonicalizationC14NWithComments => new XmlDsigC14NTransform(true),
        CanonicalizationExclusive => new XmlDsigExcC14NTransform(false, inclusiveNamespacesPrefixList),
        CanonicalizationExclusiveWithComments => new XmlDsigExcC14NTransform(true, inclusiveNamespacesPrefixList),
        _ => throw Unsupported("Canonicalization method", method)
    };

    private static SBXMLSec.EElXMLSecurityError Unsupported(string what, int value) =>
        new SBXMLSec.EElXMLSecurityError(SBXMLSec.EElXMLSecurityError.UnsupportedMethod, $"{what} {value} is not supported.");
}
