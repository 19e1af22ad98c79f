using System;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	/// <summary>
	/// Element name plus the namespace declarations made on that element.
	/// </summary>
	internal class XmlElementName
	{
        /// <returns> the name
        /// </returns>
        public string LocalName;
        public string Prefix;
        public string NamespaceUri;
		public bool IsDeclared;
		/// <returns> The pairs.
		/// </returns>
		public ObjectList NamespaceDeclarations = new ObjectList();
		
		/// <summary> Constructor
		/// 
		/// </summary>
		public XmlElementName():this("", "", "")
		{
		}

        public XmlElementName(string prefix, string localName, string namespaceUri)
		{
			LocalName = localName;
			NamespaceUri = namespaceUri;
			Prefix = prefix;
		}

        /// <summary>
        /// Gives "prefix:local" when there is a prefix, otherwise just the local name.
        /// </summary>
        public string GetQualifiedName()
		{
			if (Prefix.Length > 0)
			{
				return Prefix + ":" + LocalName;
			}
			return LocalName;
		}
		
		/// <summary> Creates a namespace declaration and adds it to the declaration collection.
		/// 
		/// </summary>
		/// <param name="prefix">The prefix.
		/// </param>
		/// <param name="namespaceUri">The namespace URI.
		/// </param>
		/// <returns> The declaration instance.
		/// </returns>
		public NamespaceDeclaration AddNamespaceDeclaration(System.String prefix, System.String namespaceUri)
		{
			NamespaceDeclaration declaration = new NamespaceDeclaration(namespaceUri, prefix);
			NamespaceDeclarations.Add(declaration);
			return declaration;
		}
		
		/// <summary> Returns the last declaration with the specified prefix, or null if none is found.
		/// 
		/// </summary>
		/// <param name="prefix">The prefix to search for.
		/// </param>
		/// <returns> The declaration matching the prefix, or null if not found.
		/// </returns>
		public NamespaceDeclaration FindNamespaceDeclaration(System.String prefix)
		{
			for (int i = NamespaceDeclarations.Count - 1; i >= 0; i--)
			{
				NamespaceDeclaration declaration = (NamespaceDeclaration) NamespaceDeclarations[i];
				if (declaration.GetPrefixValue().Equals(prefix))
				{
					return declaration;
				}
			}
			return null;
		}
	}
}
