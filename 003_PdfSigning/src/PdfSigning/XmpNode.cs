/*
 * Base for XMP metadata nodes: it keeps a prefix, a local name and a list of simple properties
 * that become XML attributes, fills them from a parsed element and writes them back out. Populate
 * reads the attributes of a NavNode, and WriteAsync writes the node as an element carrying them.
 * Subclasses override both methods to add text or child nodes. WriteAsync looks up every prefix it
 * writes, rdf included, in the namespace map it is given.
 */
using System;
namespace PdfSigning
{
    internal class XmpNode
    {
        string _prefix = "";
        string _localName = "";
        /// <summary>
        /// Stays null unless SetQualifiers is called, and Reset leaves it as it is.
        /// </summary>
        NodeContainer _qualifiers = null;
        NodeContainer _properties = new NodeContainer();
        public XmpNode(string prefix, string localName)
        {
            _prefix = prefix;
            _localName = localName;
        }
        public virtual void Reset()
        {
            _prefix = "";
            _localName = "";
            _properties.Clear();
        }
        public String GetPrefix()
        {
            return _prefix;
        }
        public void SetPrefix(String prefix)
        {
            _prefix = prefix;
        }
        public String GetLocalName()
        {
            return _localName;
        }
        public void SetLocalName(String localName)
        {
            _localName = localName;
        }
        /// <summary>
        /// For example, prefix dc and local name title give dc:title, while an empty prefix gives
        /// just title.
        /// </summary>
        public String GetQualifiedName()
        {
            if (_prefix.Length > 0)
            {
                return _prefix + ":" + _localName;
            }
            return _localName;
        }
        public NodeContainer GetProperties()
        {
            return _properties;
        }
        public NodeContainer GetQualifiers()
        {
            return _qualifiers;
        }
        public void SetQualifiers(NodeContainer qualifiers)
        {
            _qualifiers = qualifiers;
        }
        /// <summary>
        /// Each attribute except rdf:parseType="Resource" becomes a simple property, in attribute
        /// order. The marker is left out because XmpResourceNode writes it itself, so keeping it
        /// would write it twice. Every attribute must be a NamespaceAttribute for the cast to
        /// succeed.
        /// </summary>
        public virtual void Populate(NavNode element)
        {
            for (int i = 0; i < element.GetAttributes().Count; i++)
            {
                NamespaceAttribute attribute = (NamespaceAttribute)element.GetAttributes()[i];
                if (!IsParseTypeResource(attribute))
                {
                    _properties.AddSimpleNode(attribute.GetPrefix(), attribute.GetLocalName(), attribute.GetAttributeValue());
                }
            }
        }
        /// <summary>
        /// Writes an empty element whose attributes are the properties. With asListItem true the
        /// element is named rdf:li, the RDF name for an item in an array.
        /// </summary>
        public virtual async System.Threading.Tasks.Task WriteAsync(TextXmlWriter writer, NamespaceMap namespaces, bool asListItem)
        {
            if (asListItem)
            {
                await writer.WriteStartElementAsync("rdf:li", namespaces.GetUriByPrefix("rdf"));
            }
            else
            {
                await writer.WriteStartElementAsync(GetQualifiedName(), namespaces.GetUriByPrefix(_prefix));
            }
            // Attributes must follow the start element and come before any content, so this loop
            // runs first.
            for (int i = 0; i < _properties.GetCount(); i++)
            {
                await writer.WriteAttributeStringAsync(_properties.GetName(i), namespaces.GetUriByPrefix(_properties.GetPrefixAt(i)), _properties.GetValueAt(i));
            }
            await writer.WriteEndElementAsync();
        }
        /// <summary>
        /// True only when all three parts match exactly: prefix rdf, local name parseType and value
        /// Resource.
        /// </summary>
        internal static bool IsParseTypeResource(NamespaceAttribute attribute)
        {
            return StringUtil.AreEqual(attribute.GetPrefix(), "rdf") && StringUtil.AreEqual(attribute.GetLocalName(), "parseType") && StringUtil.AreEqual(attribute.GetAttributeValue(), "Resource");
        }
        /// <summary>
        /// Appends each child of element to target in document order and passes flag through
        /// unchanged to AppendFromElement.
        /// </summary>
        internal static void CopyChildNodes(NavNode element, ChildNodes target, bool flag)
        {
            for (int i = 0; i < element.CountChildren(); i++)
            {
                target.AppendFromElement(element.GetChildAt(i), flag);
            }
        }
    }
}
