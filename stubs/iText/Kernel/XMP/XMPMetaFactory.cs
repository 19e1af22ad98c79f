// Stand-in for iText.Kernel.XMP.XMPMetaFactory, written for this project from its callers: creates
// XMP metadata, writes it as an RDF/XML packet and reads such a packet back.
using System.Text;
using System.Xml.Linq;

namespace iText.Kernel.XMP;

public static class XMPMetaFactory
{
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    /// <summary>
    /// Usual prefixes for well-known schemas; any other namespace gets ns1, ns2, ...
    /// </summary>
    private static readonly Dictionary<string, string> Prefixes = new()
    {
        [XMPConst.NS_PDFA_ID] = "pdfaid",
        ["http://purl.org/dc/elements/1.1/"] = "dc",
        ["http://ns.adobe.com/xap/1.0/"] = "xmp",
        ["http://ns.adobe.com/pdf/1.3/"] = "pdf",
        ["http://ns.adobe.com/xap/1.0/mm/"] = "xmpMM"
    };

    public static XMPMeta Create() => new();

    /// <summary>
    /// The metadata as a UTF-8 xpacket: one rdf:Description per namespace, each property an element.
    /// </summary>
    public static byte[] SerializeToBuffer(XMPMeta xmp)
    {
        var rdf = new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName));
        int unknown = 0;
        foreach (var schema in xmp.Properties().GroupBy(p => p.GetNamespace()))
        {
            XNamespace ns = schema.Key;
            var prefix = Prefixes.TryGetValue(schema.Key, out var known) ? known : "ns" + ++unknown;
            rdf.Add(new XElement(Rdf + "Description",
                new XAttribute(Rdf + "about", ""),
                new XAttribute(XNamespace.Xmlns + prefix, schema.Key),
                schema.Select(p => new XElement(ns + p.GetPath(), p.GetValue()))));
        }
        var meta = new XElement(X + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName), rdf);
        var packet = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" + meta + "\n<?xpacket end=\"w\"?>";
        return Encoding.UTF8.GetBytes(packet);
    }

    /// <summary>
    /// Reads the simple properties of every rdf:Description in a packet, given as elements or as
    /// attributes.
    /// </summary>
    public static XMPMeta ParseFromBuffer(byte[] buffer)
    {
        var xmp = new XMPMeta();
        var document = XDocument.Parse(Encoding.UTF8.GetString(buffer).TrimStart('\uFEFF'));
        foreach (var description in document.Descendants(Rdf + "Description"))
        {
            foreach (var attribute in description.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != Rdf && a.Name.Namespace != XNamespace.None))
                xmp.SetProperty(attribute.Name.NamespaceName, attribute.Name.LocalName, attribute.Value);
            foreach (var element in description.Elements())
                xmp.SetProperty(element.Name.NamespaceName, element.Name.LocalName, element.Value);
        }
        return xmp;
    }
}
