/*
 * Models an XML element by prefix, local name and namespace URI, with an ordered list of
 * NamespaceDeclaration attributes and an empty-element flag.
 */
using App.Core;

namespace PdfSigning
{

	internal class XmlElementNode
	{
		public string localName;
		public string prefix;
		public string namespaceUri;
		public ObjectList attributes = new ObjectList();
		public bool IsEmptyElement;

		public XmlElementNode() : this("", "", "")
		{
		}
		public XmlElementNode(string elementPrefix, string elementName, string elementNamespace)
		{
			localName = elementName;
			namespaceUri = elementNamespace;
			prefix = elementPrefix;
		}
		public string GetQualifiedName()
		{
			if (prefix.Length > 0)
			{
				return prefix + ":" + localName;
			}
			return localName;
		}
		public NamespaceDeclaration AddAttribute(string name, string value)
		{
			// The NamespaceDeclaration constructor takes the value first and the name second.
			NamespaceDeclaration declaration = new NamespaceDeclaration(value, name);
			attributes.Add(declaration);
			return declaration;
		}
		public NamespaceDeclaration FindAttribute(string name)
		{
			// Scans from the end, so when several entries share a prefix the one added last is
			// returned; returns null when none matches.
			for (int i = attributes.Count - 1; i >= 0; i--)
			{
				NamespaceDeclaration declaration = (NamespaceDeclaration)attributes[i];
				if (declaration.GetPrefix().Equals(name))
				{
					return declaration;
				}
			}
			return null;
		}
	}
}
