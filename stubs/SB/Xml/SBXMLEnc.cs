// Stand-in for the SBXMLEnc namespace that 001 imports: the XML Encryption namespace, which names the SHA-512 digest.
namespace SBXMLEnc;

internal static class __Global
{
    internal const string XmlEncNamespace = "http://www.w3.org/2001/04/xmlenc#";
}
