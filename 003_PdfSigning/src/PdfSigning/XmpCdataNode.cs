/*
 * Holds an XMP leaf property whose value is text and writes it as one element: the start tag, its
 * attributes from the inherited property list, then the text and the closing tag. The text comes
 * from the constructor or SetText, because Populate adds only attributes.
 */
using System;

namespace PdfSigning
{
    internal class XmpCdataNode : XmpNode
    {
        String _text = "";
        public XmpCdataNode(string prefix, string localName, string text) : base(prefix, localName)
        {
            _text = text;
        }
        public override void Reset()
        {
            base.Reset();
            // Resets to empty text rather than null, the same value the field starts with, after
            // the base clears the name and attributes.
            _text = "";
        }
        public String GetText()
        {
            return _text;
        }
        public void SetText(String text)
        {
            _text = text;
        }
        public override void Populate(NavNode element)
        {
            base.Populate(element);
        }
        public override async System.Threading.Tasks.Task WriteAsync(TextXmlWriter writer, NamespaceMap namespaces, bool asListItem)
        {
            // With asListItem true the element is named rdf:li instead of the node's own qualified
            // name.
            if (asListItem)
            {
                await writer.WriteStartElementAsync("rdf:li", namespaces.GetUriByPrefix("rdf"));
            }
            else
            {
                await writer.WriteStartElementAsync(GetQualifiedName(), namespaces.GetUriByPrefix(GetPrefix()));
            }
            for (int i = 0; i < GetProperties().GetCount(); i++)
            {
                await writer.WriteAttributeStringAsync(GetProperties().GetName(i), namespaces.GetUriByPrefix(GetProperties().GetPrefixAt(i)), GetProperties().GetValueAt(i));
            }
            // A node whose local name is exactly CDATA writes its text as a CDATA section; any
            // other name writes it as ordinary element text.
            if (StringUtil.AreEqual(GetLocalName(), "CDATA"))
            {
                await writer.WriteCDataAsync(_text);
            }
            else
            {
                await writer.WriteStringAsync(_text);
            }
            await writer.WriteEndElementAsync();
        }
    }
}
