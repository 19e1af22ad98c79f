/*
 * Represents an XMP structure value, a property whose content is a set of child properties.
 * Populate accepts three RDF shapes: an element marked rdf:parseType="Resource", an element that
 * wraps an rdf:Description child, or an element that wraps a typed node. It turns the typed form
 * into an rdf:value structure plus an rdf:type property. WriteAsync then writes either the
 * parseType form or the rdf:Description form, and each child node writes itself through its own
 * WriteAsync.
 */
using System;
namespace PdfSigning
{
    internal class XmpResourceNode : XmpNode
    {
        /// <summary>
        /// Chooses the output form in WriteAsync; Populate overwrites the value the constructor
        /// sets.
        /// </summary>
        bool _isResource = false;
        ChildNodes _nodes = new ChildNodes();
        public XmpResourceNode(string prefix, string localName, bool isResource) : base(prefix, localName)
        {
            _isResource = isResource;
        }
        /// <summary>
        /// Clears the child list along with the base fields, while _isResource keeps its value.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            _nodes.Clear();
        }
        public bool IsResource()
        {
            return _isResource;
        }
        public ChildNodes GetNodes()
        {
            return _nodes;
        }
        public override void Populate(NavNode element)
        {
            bool isTypedNode = false;
            NavNode source = element;
            _isResource = false;
            {
                int i;
                // The first rdf:parseType="Resource" attribute found selects the resource form,
                // and the loop checks no attributes after it.
                for (i = 0; i < element.GetAttributes().Count; i++)
                {
                    if (XmpNode.IsParseTypeResource((NamespaceAttribute)element.GetAttributes()[i]))
                    {
                        _isResource = true;
                        break;
                    }
                }
            }
            if (!_isResource)
            {
                // Without the parseType marker the first child decides the shape: an
                // rdf:Description child supplies the attributes and children, and any other
                // element is treated as a typed node.
                if (StringUtil.AreEqual(element.GetChildAt(0).GetLocalName(), "rdf:Description"))
                {
                    source = element.GetChildAt(0);
                }
                else
                {
                    isTypedNode = true;
                }
            }
            // Attributes come from the rdf:Description child when there is one and otherwise from
            // the element itself; the base skips the parseType marker.
            base.Populate(source);
            if (!isTypedNode)
            {
                XmpNode.CopyChildNodes(source, _nodes, false);
            }
            else
            {
                NavNode typedElement = element.GetChildAt(0);
                // The typed node's children go into an rdf:value structure created in resource
                // form, so it is written back with rdf:parseType="Resource".
                XmpResourceNode valueNode = _nodes.AddStructNode("rdf", "value", true);
                XmpNode.CopyChildNodes(typedElement, valueNode.GetNodes(), false);
                XmpCdataNode typeNode = _nodes.AddSimpleNode("rdf", "type", "");
                String namespaceUri = "";
                // Searches the typed element's namespace declarations for one whose prefix equals
                // the value GetNamespaceUri returns. The first match supplies the URI; with no
                // match the URI stays empty and rdf:resource holds only the text value.
                for (int i = 0; i < typedElement.GetNamespaces().Count; i++)
                {
                    NamespaceDeclaration declaration = (NamespaceDeclaration)typedElement.GetNamespaces()[i];
                    if (StringUtil.AreEqual(declaration.GetPrefix(), typedElement.GetNamespaceUri()))
                    {
                        namespaceUri = declaration.GetNamespaceUri();
                        break;
                    }
                }
                // rdf:resource is stored as a property of the rdf:type node, so that node writes
                // it as an attribute with empty text.
                typeNode.GetProperties().AddSimpleNode("rdf", "resource", namespaceUri + typedElement.GetTextValue());
            }
        }
        public override async System.Threading.Tasks.Task WriteAsync(TextXmlWriter writer, NamespaceMap namespaces, bool asListItem)
        {
            if (asListItem)
            {
                await writer.WriteStartElementAsync("rdf:li", namespaces.GetUriByPrefix("rdf"));
            }
            else
            {
                await writer.WriteStartElementAsync(GetQualifiedName(), namespaces.GetUriByPrefix(GetPrefix()));
            }
            // The resource form puts the marker attribute on the node's own element. The other
            // form opens a nested rdf:Description, which then carries the attributes and children.
            if (_isResource)
            {
                await writer.WriteAttributeStringAsync("rdf:parseType", namespaces.GetUriByPrefix("rdf"), "Resource");
            }
            else
            {
                await writer.WriteStartElementAsync("rdf:Description", namespaces.GetUriByPrefix("rdf"));
            }
            for (int i = 0; i < GetProperties().GetCount(); i++)
            {
                await writer.WriteAttributeStringAsync(GetProperties().GetName(i), namespaces.GetUriByPrefix(GetProperties().GetPrefixAt(i)), GetProperties().GetValueAt(i));
            }
            for (int i = 0; i < _nodes.GetCount(); i++)
            {
                await _nodes.GetNode(i).WriteAsync(writer, namespaces, false);
            }
            // The rdf:Description opened above has to close before the node's own element, so a
            // non-resource node ends two elements and a resource node ends one.
            if (!_isResource)
            {
                await writer.WriteEndElementAsync();
            }
            await writer.WriteEndElementAsync();
        }
    }
}
