// Stand-in for the SBXMLCore namespace that 001 imports: a DOM over System.Xml, canonical forms from
// System.Security.Cryptography.Xml, and the base of the signature's elements.
using System.Text;
using System.Xml;
using static SBXMLDefs.__Global;

namespace SBXMLCore;

public class TElXMLDOMNode
{
    internal TElXMLDOMNode(XmlNode node)
    {
        Node = node;
    }

    internal XmlNode Node { get; }

    public TElXMLDOMDocument OwnerDocument => new TElXMLDOMDocument(Node as XmlDocument ?? Node.OwnerDocument);

    /// <summary>Puts newChild where oldChild stands and returns oldChild.</summary>
    public TElXMLDOMNode ReplaceChild(TElXMLDOMNode newChild, TElXMLDOMNode oldChild)
    {
        Node.ReplaceChild(newChild.Node, oldChild.Node);
        return oldChild;
    }
}

public class TElXMLDOMElement : TElXMLDOMNode
{
    internal TElXMLDOMElement(XmlElement element) : base(element)
    {
    }

    internal XmlElement Element => (XmlElement)Node;

    /// <summary>
    /// The element and its content in the canonical form the method names (see SBXMLDefs), taken
    /// where it stands in its document, so that the namespaces in scope count.
    /// </summary>
    public string GetOuterXMLCanonical(short method, string inclNSPrefixList)
    {
        return Encoding.UTF8.GetString(Canonical.Canonicalize(Canonical.Detach(Element), method, inclNSPrefixList));
    }
}

public class TElXMLDOMDocument : TElXMLDOMNode
{
    /// <summary>An empty document; whitespace is kept on load so that the saved form is the loaded one.</summary>
    public TElXMLDOMDocument() : base(new XmlDocument { PreserveWhitespace = true })
    {
    }

    internal TElXMLDOMDocument(XmlDocument document) : base(document)
    {
    }

    internal XmlDocument Document => (XmlDocument)Node;

    public TElXMLDOMElement DocumentElement => Document.DocumentElement is { } element ? new TElXMLDOMElement(element) : null;

    /// <summary>Loads with line ends normalized, as an XML parser must; a DTD is read, no external resource is.</summary>
    public void LoadFromStream(Stream stream)
    {
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null });
        Document.Load(reader);
    }

    /// <summary>
    /// Saves as loaded: the declaration (or none) as it was, in the encoding it names (UTF-8 when
    /// none) without a byte order mark; line breaks a parser would change are written as character
    /// references, so that the saved document reads back to the one that was signed.
    /// </summary>
    public void SaveToStream(Stream stream)
    {
        Encoding encoding = Document.FirstChild is XmlDeclaration { Encoding.Length: > 0 } declaration
            ? Encoding.GetEncoding(declaration.Encoding) : null;
        var settings = new XmlWriterSettings
        {
            Encoding = encoding is null or UTF8Encoding ? new UTF8Encoding(false) : encoding,
            ConformanceLevel = ConformanceLevel.Auto,
            NewLineHandling = NewLineHandling.Entitize
        };
        using XmlWriter writer = XmlWriter.Create(stream, settings);
        Document.WriteTo(writer);
    }
}

/// <summary>
/// Keeps the elements being written into; an element saved with a formatter takes the XML-DSig
/// prefix in force in the top one.
/// </summary>
public class TElXMLCustomFormatter
{
    private readonly Stack<TElXMLDOMNode> FParents = new Stack<TElXMLDOMNode>();

    public void Push(TElXMLDOMNode parent)
    {
        FParents.Push(parent);
    }

    public void Clear()
    {
        FParents.Clear();
    }

    internal string DSigPrefix =>
        FParents.Count > 0 && (FParents.Peek()?.Node as XmlElement)?.GetPrefixOfNamespace(DSigNamespace) is { Length: > 0 } prefix
            ? prefix : SBXMLDefs.__Global.DSigPrefix;
}

/// <summary>
/// An element of the signature: it writes itself into a document and keeps what it wrote in XMLElement.
/// </summary>
public abstract class TElXMLCustomElement
{
    public TElXMLDOMElement XMLElement { get; private set; }

    public TElXMLDOMElement SaveToXML(TElXMLDOMDocument document)
    {
        return SaveToXML(document, null);
    }

    public TElXMLDOMElement SaveToXML(TElXMLDOMDocument document, TElXMLCustomFormatter formatter)
    {
        Save(document.Document, formatter?.DSigPrefix ?? SBXMLDefs.__Global.DSigPrefix);
        return XMLElement;
    }

    internal XmlElement Save(XmlDocument document, string prefix)
    {
        XmlElement element = Write(document, prefix);
        XMLElement = new TElXMLDOMElement(element);
        return element;
    }

    internal abstract XmlElement Write(XmlDocument document, string prefix);

    internal static XmlElement NewElement(XmlDocument document, string prefix, string localName, string text = null)
    {
        XmlElement element = document.CreateElement(prefix, localName, DSigNamespace);
        if (text != null)
            element.InnerText = text;
        return element;
    }

    internal static XmlElement NewElement(XmlDocument document, string prefix, string localName, string algorithmAttribute, string algorithm)
    {
        XmlElement element = NewElement(document, prefix, localName);
        element.SetAttribute(algorithmAttribute, algorithm);
        return element;
    }
}

internal static class Canonical
{
    /// <summary>
    /// A document holding a copy of the element, with the namespace declarations that are in scope
    /// at the element carried onto the copy, as canonicalizing a part of a document asks.
    /// </summary>
    internal static XmlDocument Detach(XmlElement element)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        var copy = (XmlElement)document.ImportNode(element, true);
        document.AppendChild(copy);
        for (XmlNode ancestor = element.ParentNode; ancestor is XmlElement parent; ancestor = parent.ParentNode)
        {
            foreach (XmlAttribute attribute in parent.Attributes)
            {
                if (attribute.NamespaceURI == "http://www.w3.org/2000/xmlns/" && !copy.HasAttribute(attribute.Name))
                    copy.SetAttributeNode((XmlAttribute)document.ImportNode(attribute, true));
            }
        }
        return document;
    }

    internal static byte[] Canonicalize(XmlDocument document, short method, string inclusiveNamespacesPrefixList)
    {
        var transform = Canonicalizer(method, inclusiveNamespacesPrefixList);
        transform.LoadInput(document);
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var bytes = new MemoryStream();
        output.CopyTo(bytes);
        return bytes.ToArray();
    }
}
