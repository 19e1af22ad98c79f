/*
 * Holds one XML attribute as a local name, namespace URI, prefix and value, each defaulting to an
 * empty string, and renders it as prefix:name="value" text. Equality works in two ways. Against a
 * string it matches by name. Against another attribute it compares namespace URI and local name
 * and ignores prefix and value.
 */
using System;
using App.Core;

namespace PdfSigning
{

	internal class NamespaceAttribute : DocumentBase
	{
		internal string localName = "";
		internal string namespaceUri = "";
		internal string prefix = "";
		internal string attributeValue = "";
		public NamespaceAttribute(string name, string uri, string namePrefix, string value)
		{
			localName = name;
			namespaceUri = uri;
			prefix = namePrefix;
			attributeValue = value;
		}

		public NamespaceAttribute()
		{
			localName = "";
			namespaceUri = "";
			prefix = "";
			attributeValue = "";
		}
		public string GetLocalName()
		{
			return localName;
		}
		public void SetLocalName(string value)
		{
			localName = value;
		}
		public string GetNamespaceUri()
		{
			return namespaceUri;
		}
		public void SetNamespaceUri(string value)
		{
			namespaceUri = value;
		}
		public string GetPrefix()
		{
			return prefix;
		}
		public string GetAttributeValue()
		{
			return attributeValue;
		}
		public void SetAttributeValue(string value)
		{
			attributeValue = value;
		}
		/// <summary>
		/// A colon after the first character marks a qualified name, so "ds:Id" must equal the
		/// prefix, a colon and the local name. A name with no colon, or with a leading colon such
		/// as ":Id", is compared to the local name alone.
		/// </summary>
		public bool MatchesName(string name)
		{
			if (name.IndexOf(":", StringComparison.Ordinal) > 0)
			{
				return (name.Equals(prefix + ":" + localName));
			}
			else
			{
				return (name.Equals(localName));
			}
		}
		public override bool Equals(object obj)
		{
			if (obj is string)
			{
				return MatchesName((string)(obj));
			}
			if (obj is NamespaceAttribute)
			{
				NamespaceAttribute other = (NamespaceAttribute)obj;
				return (namespaceUri.Equals(other.namespaceUri) && localName.Equals(other.localName));
			}
			return base.Equals(obj);
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		public override string ToString()
		{
			TextBuilder builder = new TextBuilder();
			if (prefix.Length > 0)
			{
				builder.Append(prefix + ":");
			}
			// Switches to single quotes when a double quote appears anywhere
			// in the value.
			char quote = attributeValue.IndexOf("\"", StringComparison.Ordinal) >= 0 ? '\'' : '"';
			builder.Append(localName + "=" + quote + attributeValue + quote);
			return builder.GetText();
		}
		/// <summary>
		/// MemberwiseClone gives a shallow copy, and since all four fields are immutable strings
		/// the copy shares no mutable state with the original.
		/// </summary>
		public override object Clone()
		{
			return MemberwiseClone();
		}
	}
}
