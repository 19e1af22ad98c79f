// Stand-in for iText.Kernel.XMP.XMPConst, written for this project from its callers: the namespace
// and property names of the PDF/A identification schema (ISO 19005).
namespace iText.Kernel.XMP;

public static class XMPConst
{
    public const string NS_PDFA_ID = "http://www.aiim.org/pdfa/ns/id/";

    public const string PART = "part";

    public const string CONFORMANCE = "conformance";
}
