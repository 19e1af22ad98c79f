/*
 * Holds one XML attribute as local name, namespace URI, prefix and value. It compares either
 * against a qualified name string or against another attribute by namespace URI and local name.
 * SignatureFileReader creates these entries, and SignatureFileWriter writes them back.
 */
using System;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	internal class XmlAttributeEntry:CloneableBase
	{
        public XmlAttributeEntry(System.String localName, System.String namespaceUri, System.String prefix, System.String value)
		{
			this.LocalName = localName;
			this.NamespaceUri = namespaceUri;
			this.Prefix = prefix;
			this.Value = value;
		}

		/// <summary>
		/// All four fields start as "" so MatchesQualifiedName, Equals9 and ToString don't meet
		/// null on a default entry.
		/// </summary>
		public XmlAttributeEntry()
		{
			this.LocalName = "";
			this.NamespaceUri = "";
			this.Prefix = "";
			this.Value = "";
		}

        /// <returns> the name
        /// </returns>
        public System.String GetLocalName()
		{
			return LocalName;
		}

        public void SetLocalName(System.String localName)
		{
			this.LocalName = localName;
		}

        /// <returns> the namespace URI
        /// </returns>
        public System.String GetNamespaceUri()
		{
			return NamespaceUri;
		}

        public void SetNamespaceUri(System.String namespaceUri)
		{
			this.NamespaceUri = namespaceUri;
		}
		
		internal System.String LocalName;
		internal System.String NamespaceUri;
        /// <returns> the prefix
        /// </returns>
        public System.String GetPrefix()
		{
			return Prefix;
		}
		
		public System.String GetValue()
		{
			return Value;
		}

        public void SetValue(System.String value)
		{
			this.Value = value;
		}
		
		internal System.String Prefix;
		internal System.String Value;
		
		/// <summary>
		/// A name with a colon after its first character must equal "Prefix:LocalName"; otherwise
		/// only the local name is compared. So for prefix "ds" and local name "Id", "Id" matches
		/// while "xs:Id" does not.
		/// </summary>
		public bool MatchesQualifiedName(System.String name)
		{
			if (name.IndexOf(":", System.StringComparison.OrdinalIgnoreCase) > 0)
			{
				return name.Equals(Prefix + ":" + LocalName);
			}
			return name.Equals(LocalName);
		}
		
		public override bool Equals9(System.Object other)
		{
			if (other is System.String)
			{
				return MatchesQualifiedName((System.String) other);
			}
			else if (other is XmlAttributeEntry)
			{
				XmlAttributeEntry entry = (XmlAttributeEntry) other;
				// Prefix and value are ignored, so two attributes with different prefixes bound to
				// the same URI and local name are equal.
				return NamespaceUri.Equals(entry.NamespaceUri) && LocalName.Equals(entry.LocalName);
			}
			return base.Equals9(other);
		}
		
		public override int GetHashCode3()
		{
			return base.GetHashCode3();
		}

        public override System.String ToString()
		{
			TextBuilder sb = new TextBuilder();
			if (Prefix.Length > 0)
			{
				sb.Append(Prefix + ":");
			}
			// Single quotes are used when the value contains a double quote anywhere.
			char quote = Value.IndexOf("\"", System.StringComparison.OrdinalIgnoreCase) >= 0?'\'':'"';
			// Example: prefix "ds", local name "Id" and value a"b give ds:Id='a"b'.
			sb.Append(LocalName + "=" + quote + Value + quote);
			return sb.GetText();
		}
		
		public override System.Object Clone()
		{
			// A memberwise copy; all four fields are immutable strings, so changing one entry's
			// fields later doesn't affect the other.
			return base.MemberwiseClone();
		}
	}
}
