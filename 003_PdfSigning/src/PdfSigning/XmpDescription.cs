/*
 * Holds one rdf:Description element of an XMP packet. LoadFromNode turns each attribute of the
 * element into a simple property entry and copies its child nodes into the qualifier list;
 * WriteAsync writes them back as one rdf:Description element with the attributes first and the
 * child nodes after. Reset empties both lists. LoadFromNode adds entries without clearing first,
 * so loading twice into one instance keeps the entries from both loads.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning {
    class XmpDescription {
        private NodeContainer properties = new NodeContainer();
        private ChildNodes qualifiers = new ChildNodes();

        public XmpDescription() { Reset(); }

        public void Reset() {
            qualifiers.Clear();
            properties.Clear();
        }

        public NodeContainer GetProperties() { return properties; }

        public ChildNodes GetQualifierList() { return qualifiers; }

        public void LoadFromNode(NavNode node) { // "rdf:Description"
            for (int i = 0; i < node.GetAttributes().Count; i++) {
                NamespaceAttribute Attribute = (NamespaceAttribute)node.GetAttributes()[i];
                properties.AddSimpleNode(Attribute.GetPrefix(), Attribute.GetLocalName(), Attribute.GetAttributeValue());
            }

            XmpNode.CopyChildNodes(node, qualifiers, false);
        }

        /// <summary>
        /// Each attribute's namespace URI is looked up from its stored prefix in the map passed in,
        /// not in a map held by this class.
        /// </summary>
        public async Task WriteAsync(TextXmlWriter writer, NamespaceMap namespaces) {
            await writer.WriteStartElementAsync("rdf:Description", namespaces.GetUriByPrefix("rdf"));
            for (int i = 0; i < properties.GetCount(); i++) {
                await writer.WriteAttributeStringAsync(properties.GetName(i), namespaces.GetUriByPrefix(properties.GetPrefixAt(i)), properties.GetValueAt(i));
            }

            for (int i = 0; i < qualifiers.GetCount(); i++) {
                await qualifiers.GetNode(i).WriteAsync(writer, namespaces, false);
            }

            await writer.WriteEndElementAsync();
        }
    }
}
