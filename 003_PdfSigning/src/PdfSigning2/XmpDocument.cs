using System;
using System.Collections.Generic;
using System.Text;

namespace PdfSigning2 {
	#region XmpDocument
	/// <summary>
	/// Holds one XMP packet as a small object model. Parse fills it from XML text: the optional
	/// x:xmpmeta attributes, the rdf:RDF attributes and each rdf:Description. Serialize writes that
	/// model back out with the xpacket wrapper. SetMetadataProducer is the only metadata setter
	/// that changes state, and it only reads xpacket attributes.
	/// </summary>
	internal class XmpDocument : IPdfMetadataWriter  {
		// Public constructor and methods.

		public XmpDocument () {
			// Field initializers run before this body, so every collection already exists when
			// Reset clears it. knownNamespaces is filled after Reset and Reset never clears it, so
			// a later Parse keeps these predefined entries.
			Reset ();
			// Initialize known prefixes.
			knownNamespaces.AddNamespace ("xml", "http://www.w3.org/XML/1998/");
			knownNamespaces.AddNamespace ("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
			knownNamespaces.AddNamespace ("pdf", "http://ns.adobe.com/pdf/1.3/");
			knownNamespaces.AddNamespace ("dc", "http://purl.org/dc/elements/1.1/");
			knownNamespaces.AddNamespace ("stRef", "http://ns.adobe.com/xap/1.0/sType/ResourceRef#");
			knownNamespaces.AddNamespace ("xmp", "http://ns.adobe.com/xap/1.0/");
			knownNamespaces.AddNamespace ("xmpRights", "http://ns.adobe.com/xap/1.0/rights/");
			knownNamespaces.AddNamespace ("xmpMM", "http://ns.adobe.com/xap/1.0/mm/");
			knownNamespaces.AddNamespace ("xmpTPg", "http://ns.adobe.com/xap/1.0/t/pg/");
			knownNamespaces.AddNamespace ("xmpidq", "http://ns.adobe.com/xmp/Identifier/qual/1.0/");
			knownNamespaces.AddNamespace ("xe", "http://ns.adobe.com/xmp-example/");
			knownNamespaces.AddNamespace ("stDim", "http://ns.adobe.com/xap/1.0/sType/Dimensions#");
			knownNamespaces.AddNamespace ("adhocwf", "http://ns.adobe.com/AcrobatAdhocWorkflow/1.0/");
		}

		/// <summary>
		/// Clears only the parsed state. knownNamespaces is left alone. The three packet strings
		/// are set to empty rather than null because Serialize reads their Length.
		/// </summary>
		public void Reset () {
			packetId = "";
			packetBegin = "";
			packetEnd = "";
			namespaces.Reset ();
			properties.Clear ();
			rdfDescriptions.Clear ();
			rdfProperties.Clear ();
		}

		public string GetPacketId () {
			return packetId;
		}

		public void SetPacketId (string value) {
			packetId = value;
		}

		public string GetPacketBegin () {
			return packetBegin;
		}

		public void SetPacketBegin (string value) {
			packetBegin = value;
		}

		public string GetPacketEnd () {
			return packetEnd;
		}

		public void SetPacketEnd (string value) {
			packetEnd = value;
		}

		/// <summary>
		/// Returns the live registry, not a copy. It holds only the prefixed declarations found by
		/// the last Parse, plus anything callers add. Serialize looks up every element and
		/// attribute URI here.
		/// </summary>
		public NamespaceRegistry GetNamespaces () {
			return namespaces;
		}

		public NodeList GetProperties () {
			return properties;
		}

		public List<RdfDescription> GetRdfDescriptions () {
			return rdfDescriptions;
		}

		public NodeList GetRdfProperties () {
			return rdfProperties;
		}

		public NamespaceRegistry GetKnownNamespaces () {
			return knownNamespaces;
		}

		/// <summary>
		/// An input that is empty or only whitespace leaves the document in its reset state and
		/// does not throw. Any other input must end up holding an rdf:RDF element, or the method
		/// throws error 1013.
		/// </summary>
		public void Parse (string data) {
			Reset ();
			if (data.Trim ().Length == 0) {
				return;
			}
			// The parser runs in non-strict mode with whitespace kept, and it builds a tree that
			// the code below walks. A parse failure is rethrown with the same error code and a
			// wrapped message.
			XmlTextParser parser = new XmlTextParser (this, this);
			TreeNode rdfNode;
			try {
				parser.SetBuildDom (true);
				parser.SetStrictMode (false);
				parser.Config ("PreserveWhitespace=true");
				parser.Input (data);
			} catch (EngineException ex2) {
				throw new EngineException (ex2.GetErrorCode (), "Failed to parse XMP object data (" + ex2.GetErrorMessage () + ")");
			}
			// Only declarations with a non-empty prefix are registered. A default xmlns
			// declaration is dropped, so Serialize never writes it back. Serialize adds the
			// x:xmpmeta wrapper only if an "x" prefix was declared here.
			for (int i = 0; i < parser.GetNamespaces ().Count; i++) {
				NamespaceDeclaration declaration = (NamespaceDeclaration)parser.GetNamespaces () [i];
				if (declaration.GetPrefixValue ().Length > 0) {
					namespaces.AddNamespace (declaration.GetPrefixValue (), declaration.GetNamespaceUriValue ());
				}
			}
			parser.ValidatePath ("/");
			rdfNode = null;
			// These checks read parser._currentNode after ValidatePath("/"). If that node is
			// x:xmpmeta, its attributes become document properties and its first rdf:RDF child is
			// used. If it is rdf:RDF itself, that node is used. Any other name leaves rdfNode
			// null.
			if (StringHelper.AreEqual (parser._currentNode.GetName (), "x:xmpmeta")) {
				for (int j = 0; j < parser._currentNode.GetAttributes ().Count; j++) {
					XmlAttributeEntry attribute = (XmlAttributeEntry)parser._currentNode.GetAttributes () [j];
					properties.AddSimpleNode (attribute.GetPrefix (), attribute.GetLocalName (), attribute.GetValue ());
				}
				// The loop stops at the first rdf:RDF child, so any later rdf:RDF siblings are
				// ignored. If no child matches, rdfNode stays null and the method throws error
				// 1013 below.
				for (int k = 0; k < parser._currentNode.GetNodeCount (); k++) {
					if (StringHelper.AreEqual (parser._currentNode.GetNodeAt (k).GetName (), "rdf:RDF")) {
						rdfNode = parser._currentNode.GetNodeAt (k);
						break;
					}
				}
			} else if (StringHelper.AreEqual (parser._currentNode.GetName (), "rdf:RDF")) {
				rdfNode = parser._currentNode;
			}
			if (rdfNode != null) {
				for (int l = 0; l < rdfNode.GetAttributes ().Count; l++) {
					XmlAttributeEntry attribute2 = (XmlAttributeEntry)rdfNode.GetAttributes () [l];
					rdfProperties.AddSimpleNode (attribute2.GetPrefix (), attribute2.GetLocalName (), attribute2.GetValue ());
				}
				// Only rdf:Description children are loaded; other children of rdf:RDF are skipped.
				// A description whose Load throws is dropped and the rest still load, so
				// rdfDescriptions can hold fewer entries than the source.
				for (int m = 0; m < rdfNode.GetNodeCount (); m++) {
					TreeNode child = rdfNode.GetNodeAt (m);
					if (StringHelper.AreEqual (child.GetName (), "rdf:Description")) {
						try {
							RdfDescription item = new RdfDescription ();
							item.Load (child);
							rdfDescriptions.Add (item);
						} catch (Exception) {
						}
					}
				}
				return;
			}
			throw new EngineException (1013, "RDF object not found.");
		}

		/// <summary>
		/// Output order is: optional xpacket header, optional x:xmpmeta, then rdf:RDF carrying an
		/// xmlns attribute for every registered namespace, the rdf properties, and each
		/// description. The end tags close in reverse order.
		/// </summary>
		public string Serialize () {
			XmlTextWriter writer = new XmlTextWriter (this, this);
			writer.SetNewLineChars ("\n");
			// The header is written when either the id or the begin value is non-empty. Both
			// attributes are always emitted, so an empty id appears as id="".
			if (packetId.Length > 0 || packetBegin.Length > 0 ) {
				writer.WriteRaw ("<?xpacket begin=\"" + packetBegin + "\" id=\"" + packetId + "\"?>");
			}
			// The x:xmpmeta wrapper, and the document properties written as its attributes, appear
			// only when an "x" prefix is registered. The same xIndex test decides below whether
			// the wrapper's end tag is written.
			int xIndex = namespaces.IndexOfPrefix ("x");
			if (xIndex >= 0) {
				writer.WriteStartElement ("x:xmpmeta", namespaces.GetEntry (xIndex).GetUri ());
				for (int i = 0; i < properties.GetCount (); i++) {
					writer.WriteAttributeString (properties.GetQualifiedNameAt (i), namespaces.GetUriByPrefix (properties.GetPrefixAt (i)), properties.GetValueAt (i));
				}
			}
			writer.WriteStartElement ("rdf:RDF", namespaces.GetUriByPrefix ("rdf"));
			// Every registry entry is written as an xmlns attribute, duplicates included, since
			// AddNamespace does not merge repeated prefixes.
			for (int j = 0; j < namespaces.GetCount (); j++) {
				writer.WriteAttributeString ("xmlns:" + namespaces.GetEntry (j).GetPrefix (), "", namespaces.GetEntry (j).GetUri ());
			}
			for (int k = 0; k < rdfProperties.GetCount (); k++) {
				writer.WriteAttributeString (rdfProperties.GetQualifiedNameAt (k), namespaces.GetUriByPrefix (rdfProperties.GetPrefixAt (k)), rdfProperties.GetValueAt (k));
			}
			for (int l = 0; l < rdfDescriptions.Count; l++) {
				rdfDescriptions [l].Write (writer, namespaces);
			}
			writer.WriteEndElement ();
			if (xIndex >= 0) {
				writer.WriteEndElement ();
			}
			// The end instruction goes on its own line, using the writer's newline ("\n", set
			// above). It is written only when packetEnd is non-empty, regardless of whether a
			// begin header was written.
			if (packetEnd.Length > 0) {
				writer.WriteRaw (writer.GetNewLineChars () + "<?xpacket end=\"" + packetEnd + "\"?>");
			}
			// The writer buffers its output, so it is flushed before its bytes are turned into the
			// returned string.
			writer.FlushStream ();
			return StringHelper.GetString (writer.GetBufferBytes ());
		}

		/// <summary>
		/// Like the other empty setters in this class, this leaves the document unchanged.
		/// </summary>
		public void SetMetadataTitle (string value) {
		}

		public void SetMetadataAuthor (string value) {
		}

		public void SetMetadataEntry (string name, string value, string language, bool replace) {
		}

		public void SetMetadataSubject (string value) {
		}

		public void SetMetadataVersion (int index, string value) {
		}

		public void SetMetadataList (string name, string[] values) {
		}

		public void SetMetadataKeywords (string value) {
		}

		public void SetMetadataCreator (string value) {
		}

		/// <summary>
		/// Accepts an xpacket processing instruction body such as xpacket begin="abc" id='W5'. The
		/// text before the first space must be exactly "xpacket"; anything else is ignored.
		/// </summary>
		public void SetMetadataProducer (string value) {
			// Group 1 is the attribute name and group 2 an optional opening quote. Group 3 is the
			// value: with a double quote, it runs to the next double quote; with a single quote,
			// to the next single quote; with no quote, it is a run of word characters. The \2?
			// consumes the matching closing quote.
			RegexPattern pattern = new RegexPattern ("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");
			int spaceIndex = value.IndexOf (" ", StringComparison.Ordinal);
			if (spaceIndex > -1 && StringHelper.AreEqual (StringHelper.Substring (value, 0, spaceIndex), "xpacket")) {
				string instruction = StringHelper.SubstringFrom (value, spaceIndex + 1);
				RegexMatchCursor cursor = pattern.FindMatches (instruction);
				if (cursor.HasMatchResult ()) {
					// For begin="abc" id='W5' the loop sees begin→abc and then id→W5, setting
					// packetBegin and packetId. Names other than id, begin and end are skipped. A
					// repeated name keeps its last value.
					do {
						string name = cursor.GetGroupValue (1);
						string attributeValue = cursor.GetGroupValue (3);
						if (StringHelper.AreEqual (name, "id")) {
							packetId = attributeValue;
						} else if (StringHelper.AreEqual (name, "begin")) {
							packetBegin = attributeValue;
						} else if (StringHelper.AreEqual (name, "end")) {
							packetEnd = attributeValue;
						}
					}
					while (cursor.MoveNextMatch ());
				}
			}
		}

		public void SetMetadataPair (string name, string value) {
		}

		public void SetMetadataCustom (string name, string value, string namespaceUri, bool replace) {
		}

		public void SetMetadataCustomPair (string name, string value) {
		}

		// Private instance members.

		private string packetId;

		private string packetBegin;

		private string packetEnd;

		private NamespaceRegistry namespaces = new NamespaceRegistry ();

		private NodeList properties = new NodeList ();

		private List<RdfDescription> rdfDescriptions = new List<RdfDescription> ();

		private NodeList rdfProperties = new NodeList ();

		private NamespaceRegistry knownNamespaces = new NamespaceRegistry ();

	}
	#endregion

	#region XMP object model
	/// <summary>
	/// One rdf:Description. Its attributes are held as simple-node properties and its child
	/// elements as typed property nodes. Write emits the attributes before the children.
	/// </summary>
	internal class RdfDescription {
		public RdfDescription () {
			Reset ();
		}

		public void Reset () {
			childNodes.Clear ();
			properties.Clear ();
		}

		public NodeList GetProperties () {
			return properties;
		}

		public ChildNodeList GetChildNodes () {
			return childNodes;
		}

		/// <summary>
		/// Every attribute is copied, including rdf:about or any xmlns-style attribute that the
		/// parser reports as an attribute. Children are loaded as named properties, not as rdf:li
		/// items.
		/// </summary>
		public void Load (TreeNode node) {
			for (int i = 0; i < node.GetAttributes ().Count; i++) {
				XmlAttributeEntry attribute = (XmlAttributeEntry)node.GetAttributes () [i];
				properties.AddSimpleNode (attribute.GetPrefix (), attribute.GetLocalName (), attribute.GetValue ());
			}
			PropertyNode.LoadChildren (node, childNodes, false);
		}

		public void Write (XmlTextWriter writer, NamespaceRegistry registry) {
			writer.WriteStartElement ("rdf:Description", registry.GetUriByPrefix ("rdf"));
			for (int i = 0; i < properties.GetCount (); i++) {
				writer.WriteAttributeString (properties.GetQualifiedNameAt (i), registry.GetUriByPrefix (properties.GetPrefixAt (i)), properties.GetValueAt (i));
			}
			for (int j = 0; j < childNodes.GetCount (); j++) {
				childNodes.GetNode (j).Write (writer, registry, false);
			}
			writer.WriteEndElement ();
		}

		private NodeList properties = new NodeList ();

		private ChildNodeList childNodes = new ChildNodeList ();
	}

	/// <summary>
	/// Base of the property tree. It holds a prefix, a local name, qualifier attributes and the
	/// list that owns the node. Each subclass overrides Write, and LoadFromXml where the node has
	/// content beyond its attributes.
	/// </summary>
	internal class PropertyNode {
		public PropertyNode (string prefix, string name) {
			namespacePrefix = prefix;
			localName = name;
		}

		public virtual void Reset () {
			namespacePrefix = "";
			localName = "";
			qualifiers.Clear ();
		}

		public string GetNamespacePrefix () {
			return namespacePrefix;
		}

		public void SetNamespacePrefix (string value) {
			namespacePrefix = value;
		}

		public string GetLocalName () {
			return localName;
		}

		public void SetLocalName (string value) {
			localName = value;
		}

		/// <summary>
		/// An empty prefix yields the bare local name. For example, prefix "dc" with name "title"
		/// gives "dc:title", while an rdf:li item built with empty prefix and name gives "".
		/// </summary>
		public string GetQualifiedName () {
			if (namespacePrefix.Length > 0) {
				return namespacePrefix + ":" + localName;
			}
			return localName;
		}

		public NodeList GetQualifiers () {
			return qualifiers;
		}

		public NodeList GetParent () {
			return parent;
		}

		/// <summary>
		/// Set by the NodeList methods that add a node. Moving a node to another list needs a new
		/// SetParent call, since Remove does not clear it.
		/// </summary>
		public void SetParent (NodeList value) {
			parent = value;
		}

		/// <summary>
		/// Attributes become qualifiers, except rdf:parseType="Resource". That one is dropped
		/// because StructNode records it as a flag and Write emits it again from that flag.
		/// </summary>
		public virtual void LoadFromXml (TreeNode node) {
			for (int i = 0; i < node.GetAttributes ().Count; i++) {
				XmlAttributeEntry attribute = (XmlAttributeEntry)node.GetAttributes () [i];
				if ( ! IsParseTypeResource (attribute) ) {
					qualifiers.AddSimpleNode (attribute.GetPrefix (), attribute.GetLocalName (), attribute.GetValue ());
				}
			}
		}

		/// <summary>
		/// When asListItem is true the element is written as rdf:li and the node's own name is
		/// ignored. This is why list items can be built with empty prefix and name.
		/// </summary>
		public virtual void Write (XmlTextWriter writer, NamespaceRegistry registry, bool asListItem) {
			if (asListItem) {
				writer.WriteStartElement ("rdf:li", registry.GetUriByPrefix ("rdf"));
			}
			else {
				writer.WriteStartElement (GetQualifiedName (), registry.GetUriByPrefix (namespacePrefix));
			}
			for (int i = 0; i < qualifiers.GetCount (); i++) {
				writer.WriteAttributeString (qualifiers.GetQualifiedNameAt (i), registry.GetUriByPrefix (qualifiers.GetPrefixAt (i)), qualifiers.GetValueAt (i));
			}
			writer.WriteEndElement ();
		}

		/// <summary>
		/// Matches only the exact prefix "rdf", local name "parseType" and value "Resource". Other
		/// parseType values, or a different prefix bound to the same URI, return false.
		/// </summary>
		internal static bool IsParseTypeResource (XmlAttributeEntry attribute) {
			if (StringHelper.AreEqual (attribute.GetPrefix (), "rdf") && StringHelper.AreEqual (attribute.GetLocalName (), "parseType")) {
				return StringHelper.AreEqual (attribute.GetValue (), "Resource");
			}
			return false;
		}

		/// <summary>
		/// Each child element goes through AddFromXml. When asListItems is true, non-rdf:li
		/// children are skipped there, and children whose kind resolves to Unknown are always
		/// skipped.
		/// </summary>
		internal static void LoadChildren (TreeNode node, ChildNodeList list, bool asListItems) {
			for (int i = 0; i < node.GetNodeCount (); i++) {
				list.AddFromXml (node.GetNodeAt (i), asListItems);
			}
		}

		private string namespacePrefix;

		private string localName;

		private NodeList parent;

		private NodeList qualifiers = new NodeList ();
	}

	/// <summary>
	/// A leaf property whose element content is a text value.
	/// </summary>
	internal class SimplePropertyNode : PropertyNode {
		public SimplePropertyNode (string prefix, string name, string value) : base(prefix, name) {
			this.value = value;
		}

		public override void Reset () {
			base.Reset ();
			value = "";
		}

		public string GetValue () {
			return value;
		}

		public void SetValue (string newValue) {
			value = newValue;
		}

		public override void LoadFromXml (TreeNode node) {
			base.LoadFromXml (node);
		}

		/// <summary>
		/// A node whose local name is exactly "CDATA" is written as a CDATA section. Any other node
		/// is written with WriteString.
		/// </summary>
		public override void Write (XmlTextWriter writer, NamespaceRegistry registry, bool asListItem) {
			if (asListItem) {
				writer.WriteStartElement ("rdf:li", registry.GetUriByPrefix ("rdf"));
			}
			else {
				writer.WriteStartElement (GetQualifiedName (), registry.GetUriByPrefix (GetNamespacePrefix ()));
			}
			for (int i = 0; i < GetQualifiers ().GetCount (); i++) {
				writer.WriteAttributeString (GetQualifiers ().GetQualifiedNameAt (i), registry.GetUriByPrefix (GetQualifiers ().GetPrefixAt (i)), GetQualifiers ().GetValueAt (i));
			}
			if (StringHelper.AreEqual (GetLocalName (), "CDATA")) {
				writer.WriteCData (value);
			}
			else {
				writer.WriteString (value);
			}
			writer.WriteEndElement ();
		}

		private string value;
	}

	/// <summary>
	/// A property whose value is a nested set of properties. The parseTypeResource flag chooses how
	/// it is written: as an rdf:parseType="Resource" attribute on the element, or with the children
	/// wrapped in an inner rdf:Description element.
	/// </summary>
	internal class StructNode : PropertyNode {
		public StructNode (string prefix, string name, bool parseTypeResource) : base(prefix, name) {
			this.parseTypeResource = parseTypeResource;
		}

		public override void Reset () {
			base.Reset ();
			childNodes.Clear ();
		}

		public bool GetParseTypeResource () {
			return parseTypeResource;
		}

		public ChildNodeList GetChildNodes () {
			return childNodes;
		}

		/// <summary>
		/// There are three input shapes. With parseType="Resource", qualifiers and children come
		/// from the node itself. If the first child is rdf:Description, they come from that
		/// description. Otherwise the first child is treated as a typed node.
		/// </summary>
		public override void LoadFromXml (TreeNode node) {
			bool typedNode = false;
			TreeNode source = node;
			parseTypeResource = false;
			int i;
			for (i = 0; i < node.GetAttributes ().Count; i++) {
				if (IsParseTypeResource ((XmlAttributeEntry)node.GetAttributes ()[i])) {
					parseTypeResource = true;
					break;
				}
			}
			// GetNodeAt(0) assumes at least one child. AddFromXml only creates a StructNode when
			// GetValueKind saw exactly one child or a parseType attribute.
			if (!parseTypeResource) {
				if (StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Description")) {
					source = node.GetNodeAt (0);
				}
				else {
					typedNode = true;
				}
			}
			// For a typed node, source is still the outer element, so its attributes become this
			// node's qualifiers.
			base.LoadFromXml (source);
			if (!typedNode) {
				LoadChildren (source, childNodes, false);
				return;
			}
			// The typed child is rewritten as two children: an rdf:value struct flagged
			// parseTypeResource, holding the typed element's children, and an rdf:type node. So
			// Write later emits an rdf:Description with these two properties instead of the
			// original typed element.
			TreeNode child = node.GetNodeAt (0);
			StructNode valueNode = childNodes.AddStruct ("rdf", "value", true);
			LoadChildren (child, valueNode.GetChildNodes (), false);
			SimplePropertyNode typeNode = childNodes.AddSimpleNode ("rdf", "type", "");
			string namespaceUri = "";
			// Looks for the namespace declared on the typed element whose prefix equals the value
			// child.GetNamespaceUri() returns. That value is the same one AddFromXml uses as a
			// node prefix. If nothing matches, the rdf:resource value is just child.GetBaseUri().
			for (i = 0; i < child.GetNamespaces ().Count; i++) {
				NamespaceDeclaration declaration = (NamespaceDeclaration)child.GetNamespaces () [i];
				if (StringHelper.AreEqual (declaration.GetPrefixValue (), child.GetNamespaceUri ())) {
					namespaceUri = declaration.GetNamespaceUriValue ();
					break;
				}
			}
			typeNode.GetQualifiers ().AddSimpleNode ("rdf", "resource", namespaceUri + child.GetBaseUri ());
		}

		public override void Write (XmlTextWriter writer, NamespaceRegistry registry, bool asListItem) {
			if (asListItem) {
				writer.WriteStartElement ("rdf:li", registry.GetUriByPrefix ("rdf"));
			}
			else {
				writer.WriteStartElement (GetQualifiedName (), registry.GetUriByPrefix (GetNamespacePrefix ()));
			}
			// With the flag set, the parseType attribute is written and the children sit directly
			// in the element. Otherwise an inner rdf:Description opens here, and the extra end tag
			// below closes it before the outer one.
			if (parseTypeResource) {
				writer.WriteAttributeString ("rdf:parseType", registry.GetUriByPrefix ("rdf"), "Resource");
			} else {
				writer.WriteStartElement ("rdf:Description", registry.GetUriByPrefix ("rdf"));
			}
			for (int i = 0; i < GetQualifiers ().GetCount (); i++) {
				writer.WriteAttributeString (GetQualifiers ().GetQualifiedNameAt (i), registry.GetUriByPrefix (GetQualifiers ().GetPrefixAt (i)), GetQualifiers ().GetValueAt (i));
			}
			for (int j = 0; j < childNodes.GetCount (); j++) {
				childNodes.GetNode (j).Write (writer, registry, false);
			}
			if (!parseTypeResource ) {
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();
		}

		private bool parseTypeResource;

		private ChildNodeList childNodes = new ChildNodeList ();
	}

	/// <summary>
	/// A property whose value is an RDF container. The container kind defaults to Bag, both in the
	/// constructor and after Reset.
	/// </summary>
	internal class ArrayNode : PropertyNode {
		public ArrayNode (string prefix, string name) : base(prefix, name) {
			arrayKind = ContainerKind.Bag;
		}

		public override void Reset () {
			base.Reset ();
			arrayKind = ContainerKind.Bag;
			items.Clear ();
		}

		public ContainerKind GetArrayKind () {
			return arrayKind;
		}

		public void SetArrayKind (ContainerKind value) {
			arrayKind = value;
		}

		public ChildNodeList GetChildNodes () {
			return items;
		}

		/// <summary>
		/// The kind comes from the first child's name. Any name other than rdf:Bag, rdf:Seq or
		/// rdf:Alt leaves the previous kind, which is Bag for a new node. Items are loaded only
		/// from that first child's rdf:li children.
		/// </summary>
		public override void LoadFromXml (TreeNode node) {
			base.LoadFromXml (node);
			if (StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Bag")) {
				arrayKind = ContainerKind.Bag;
			}
			else if (StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Seq")) {
				arrayKind = ContainerKind.Seq;
			} else if (StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Alt")) {
				arrayKind = ContainerKind.Alt;
			}
			PropertyNode.LoadChildren (node.GetNodeAt (0), items, true);
		}

		public override void Write (XmlTextWriter writer, NamespaceRegistry registry, bool asListItem) {
			if (asListItem) {
				writer.WriteStartElement ("rdf:li", registry.GetUriByPrefix ("rdf"));
			}
			else {
				writer.WriteStartElement (GetQualifiedName (), registry.GetUriByPrefix (GetNamespacePrefix ()));
			}
			for (int i = 0; i < GetQualifiers ().GetCount (); i++) {
				writer.WriteAttributeString (GetQualifiers ().GetQualifiedNameAt (i), registry.GetUriByPrefix (GetQualifiers ().GetPrefixAt (i)), GetQualifiers ().GetValueAt (i));
			}
			// Any kind other than Seq or Alt is written as rdf:Bag. The two end tags below close
			// the container and then the property element.
			switch (arrayKind) {
			case ContainerKind.Seq:
				writer.WriteStartElement ("rdf:Seq", registry.GetUriByPrefix ("rdf"));
				break;
			case ContainerKind.Alt:
				writer.WriteStartElement ("rdf:Alt", registry.GetUriByPrefix ("rdf"));
				break;
			default:
				writer.WriteStartElement ("rdf:Bag", registry.GetUriByPrefix ("rdf"));
				break;
			}
			for (int j = 0; j < items.GetCount (); j++) {
				items.GetNode (j).Write (writer, registry, true);
			}
			writer.WriteEndElement ();
			writer.WriteEndElement ();
		}

		private ContainerKind arrayKind;

		private ChildNodeList items = new ChildNodeList ();
	}

	/// <summary>
	/// Ordered list of property nodes. The by-index getters throw ArgumentOutOfRangeException for a
	/// bad index. The shared nodes list is protected internal so that ChildNodeList can append
	/// nodes it builds itself.
	/// </summary>
	internal class NodeList {
		protected internal List<PropertyNode> nodes = new List<PropertyNode> ();

		public NodeList () {
	}

		public void Clear () {
			nodes.Clear ();
	}

		public int GetCount () {
			return nodes.Count;
		}

		public PropertyNode GetNode (int index) {
			return nodes [index];
		}

		public List<PropertyNode> GetNodes () {
			return nodes;
		}

		public string GetPrefixAt (int index) {
			return nodes [index].GetNamespacePrefix ();
		}

		public string GetLocalNameAt (int index) {
			return nodes [index].GetLocalName ();
		}

		public string GetQualifiedNameAt (int index) {
			return nodes [index].GetQualifiedName ();
		}

		/// <summary>
		/// Non-simple nodes (structs and arrays) give "". So writing such a node as an attribute
		/// through these getters produces an empty value.
		/// </summary>
		public string GetValueAt (int index) {
			if (nodes [index] is SimplePropertyNode) {
				return ((SimplePropertyNode)nodes [index]).GetValue ();
			}
			return "";
		}

		/// <summary>
		/// Duplicate names are allowed. FindByQualifiedName returns the first match, so a later
		/// duplicate is reachable only by index.
		/// </summary>
		public SimplePropertyNode AddSimpleNode (string prefix, string name, string value) {
			SimplePropertyNode node = new SimplePropertyNode (prefix, name, value);
			node.SetParent (this);
			nodes.Add (node);
			return node;
		}

		public void Remove (PropertyNode node) {
			nodes.Remove (node);
		}

		public void RemoveAt (int index) {
			nodes.RemoveAt (index);
		}

		/// <summary>
		/// Compares the full prefix:name form. A node with an empty prefix matches only its bare
		/// local name.
		/// </summary>
		public PropertyNode FindByQualifiedName (string qualifiedName) {
			for (int i = 0; i < nodes.Count; i++) {
				if (StringHelper.AreEqual (nodes [i].GetQualifiedName (), qualifiedName)) {
					return nodes [i];
				}
			}
			return null;
		}

	}

	internal class ChildNodeList : NodeList {
		public ChildNodeList () {
	}

		/// <summary>
		/// In list mode only rdf:li elements are kept, and each becomes a node with empty prefix
		/// and name. Otherwise GetNamespaceUri() and GetBaseUri() supply the prefix and local name.
		/// An Unknown kind yields null, and the element is dropped.
		/// </summary>
		public void AddFromXml (TreeNode node, bool asListItem) {
			if (asListItem && !StringHelper.AreEqual (node.GetName (), "rdf:li")) {
				return;
			}
			PropertyNode child = null;
			switch (GetValueKind (node)) {
			case ValueKind.Simple:
				if (asListItem) {
					child = new SimplePropertyNode ("", "", node.GetText ());
				}
				else {
					child = new SimplePropertyNode (node.GetNamespaceUri (), node.GetBaseUri (), node.GetText ());
				}
				break;
			case ValueKind.Struct:
				if (asListItem) {
					child = new StructNode ("", "", false);
				}
				else {
					child = new StructNode (node.GetNamespaceUri (), node.GetBaseUri (), false);
				}
				break;
			case ValueKind.Array:
				if (asListItem) {
					child = new ArrayNode ("", "");
				}
				else {
					child = new ArrayNode (node.GetNamespaceUri (), node.GetBaseUri ());
				}
				break;
			}
			// LoadFromXml runs before the node is added, so a load that throws leaves this list
			// unchanged.
			if (child != null) {
				child.LoadFromXml (node);
				child.SetParent (this);
				nodes.Add (child);
			}
		}

		public StructNode AddStruct (string prefix, string name, bool parseTypeResource) {
			StructNode node = new StructNode (prefix, name, parseTypeResource);
			node.SetParent (this);
			nodes.Add (node);
			return node;
		}

		public ArrayNode AddArray (string prefix, string name) {
			ArrayNode node = new ArrayNode (prefix, name);
			node.SetParent (this);
			nodes.Add (node);
			return node;
		}


		/// <summary>
		/// The rules, in order: no child elements gives Simple; an rdf:parseType="Resource"
		/// attribute gives Struct; exactly one child named rdf:Bag, rdf:Seq or rdf:Alt gives Array;
		/// exactly one other child gives Struct. For example, two child elements without parseType
		/// gives Unknown.
		/// </summary>
		private ValueKind GetValueKind (TreeNode node) {
			if (node.GetNodeCount () == 0) {
				return ValueKind.Simple;
			}
			bool parseTypeResource = false;
			for (int i = 0; i < node.GetAttributes ().Count; i++) {
				if (PropertyNode.IsParseTypeResource ((XmlAttributeEntry)node.GetAttributes () [i])) {
					parseTypeResource = true;
					break;
				}
			}
			if (parseTypeResource) {
				return ValueKind.Struct;
			}
			if (node.GetNodeCount () == 1) {
				if (StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Bag") || StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Seq") || StringHelper.AreEqual (node.GetNodeAt (0).GetName (), "rdf:Alt")) {
					return ValueKind.Array;
				}
				return ValueKind.Struct;
			}
			return ValueKind.Unknown;
		}
	}
	#endregion

	#region XMP namespace Uri and prefix. 
	internal class NamespaceEntry {
		public NamespaceEntry (string prefix, string uri) {
			this.prefix = prefix;
			this.uri = uri;
		}

		public void Reset () {
			prefix = "";
			uri = "";
		}

		public string GetPrefix () {
			return prefix;
		}

		public void SetPrefix (string value) {
			prefix = value;
		}

		public string GetUri () {
			return uri;
		}

		public void SetUri (string value) {
			uri = value;
		}

		private string prefix;
		private string uri;
	}

	/// <summary>
	/// Ordered prefix-to-URI list. AddNamespace never checks for duplicates, so lookups by prefix
	/// or by URI return the first entry that was added.
	/// </summary>
	internal class NamespaceRegistry {
		public NamespaceRegistry () {
	}

		public void Reset () {
			entries.Clear ();
		}

		public int GetCount () {
			return entries.Count;
		}

		public NamespaceEntry GetEntry (int index) {
			return entries [index];
		}

		public List<NamespaceEntry> GetEntries () {
			return entries;
		}

		public int IndexOfPrefix (string prefix) {
			for (int i = 0; i < entries.Count; i++) {
				if (StringHelper.AreEqual (entries [i].GetPrefix (), prefix)) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A missing prefix yields "" rather than an error. The writers then receive an empty URI
		/// for that element or attribute.
		/// </summary>
		public string GetUriByPrefix (string prefix) {
			int index = IndexOfPrefix (prefix);
			if (index >= 0) {
				return entries [index].GetUri ();
			}
			return "";
		}

		public string GetPrefixByUri (string uri) {
			for (int i = 0; i < entries.Count; i++) {
				if (StringHelper.AreEqual (entries [i].GetUri (), uri)) {
					return entries [i].GetPrefix ();
				}
			}
			return "";
		}

		public void AddNamespace (string prefix, string uri) {
			entries.Add (new NamespaceEntry (prefix, uri));
		}

		private List<NamespaceEntry> entries = new List<NamespaceEntry> ();

	}
	#endregion

	#region Input stream handling

	/// <summary>
	/// Reads bytes from a stream, a file or a byte range through one InputSource. ReadNext keeps
	/// CurrentByte and the eof flag as a one-byte cursor. IOExceptions raised by the file and
	/// stream calls become EngineException 812.
	/// </summary>
	internal class ByteStreamReader : CloneableBase {
		/// <summary>
		/// Only this constructor keeps the outer stream. So it alone makes Flush also flush source,
		/// and makes IsDisposed depend on source.
		/// </summary>
		private ByteStreamReader (App.CertificateStorage.StreamAdapter stream) {
			source = stream;
			try {
				input = new InputSource (stream);
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		private ByteStreamReader (string fileName, string mode) {
			try {
				input = new InputSource (fileName, mode);
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		/// <summary>
		/// This constructor has no IOException mapping, unlike the stream and file constructors.
		/// </summary>
		private ByteStreamReader (byte[] data, int offset, int count) {
			input = new InputSource (data, offset, count);
		}

		/// <summary>
		/// Returns true only when both input and source are null. A reader built from a file or
		/// from bytes has a null source but a non-null input, so it reports false.
		/// </summary>
		public bool IsDisposed () {
			if (input == null ) {
				return (source == null);
			}
			return false;
		}

		public int GetLastByte () {
			return CurrentByte;
		}

		public bool IsEof () {
			return eof;
		}

		public void CheckNotEof () {
			if (eof) {
				throw new EngineException (1011, "Unexpected EOF.");
			}
		}

		/// <summary>
		/// Throws if the end was already reached before this call. If this read itself reaches the
		/// end, it does not throw; it only sets eof.
		/// </summary>
		public void ReadNextRequired () {
			if (!eof) {
				ReadNext ();
				return;
			}
			throw new EngineException (1011, "Unexpected EOF.");
		}

		/// <summary>
		/// Unlike ReadNextRequired, this always reads first and then throws if this read reached
		/// the end.
		/// </summary>
		public void ReadNextAndCheckEof () {
			ReadNext ();
			if (eof) {
				throw new EngineException (1011, "Unexpected EOF.");
			}
		}

		/// <summary>
		/// Reads only while GetPosition(), which returns input.Length, is greater than
		/// GetStreamOffset(), the current position. At the end, or when ReadByte returns -1, eof is
		/// set and CurrentByte keeps its last value.
		/// </summary>
		public void ReadNext () {
			if (GetPosition () > GetStreamOffset ()) {
				int value = ReadByte ();
				if (value >= 0) {
					CurrentByte = value;
					eof = false;
					return;
				}
			}
			eof = true;
		}

		public void Unread (int count) {
			// After end of file has been reached, Unread does nothing. It seeks back relative to
			// the current offset and does not restore CurrentByte.
			if (!eof) {
				Rewind (GetStreamOffset () - (long)count);
			}
		}

		public int ReadByte () {
			try {
				return input.ReadByte ();
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		public int ReadBytes (byte[] buffer, int offset, int count) {
			try {
				return input.Read (buffer, offset, count);
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		/// <summary>
		/// Reads up to LF, CR or CRLF, and consumes the terminator without storing it. Each byte
		/// becomes one char, with no decoding. This uses ReadByte directly, so CurrentByte and eof
		/// are not updated.
		/// </summary>
		public bool ReadLine (TextBuilder line) {
			int value = -1;
			bool done = false;
			line.Clear ();
			while (!done) {
				value = ReadByte ();
				if (value != -1 && value != 10) {
					if (value == (int)'\r') {
						done = true;
						// A CR not followed by LF seeks back to just after the CR, so the next
						// read starts with the following byte. For the bytes "a\rb", the first
						// call returns "a" and the next call returns "b".
						long position = GetStreamOffset ();
						value = ReadByte ();
						if (value != 10) {
							Rewind (position);
						}
					}
					else {
						line.Append ((char)value);
					}
				}
				else {
					done = true;
				}
			}
			// Returns false only when the end was hit with nothing collected. For "ab\n", the
			// first call gives "ab" and true, and the second gives "" and false.
			return ( value != -1 || line.GetLength () != 0 );
		}

		public long GetPosition () {
			try {
				return input.Length;
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		public void Flush () {
			try {
				input.Flush ();
				if (source != null) {
					source.Flush ();
				}
			} catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		public void SeekTo (long position) {
			try {
				input.Seek (position);
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		public long GetStreamOffset () {
			try {
				return input.GetPosition ();
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		public void Rewind (long position) {
			SeekTo (position);
		}

		public static ByteStreamReader FromStream (App.CertificateStorage.StreamAdapter stream) {
			return new ByteStreamReader (stream);
		}

		public static ByteStreamReader FromFile (string fileName, string mode) {
			return new ByteStreamReader (fileName, mode);
		}

		public static ByteStreamReader FromBytes (byte[] data, int offset, int count) {
			return new ByteStreamReader (data, offset, count);
		}

		public int CurrentByte;

		private bool eof;

		private InputSource input;

		private App.CertificateStorage.StreamAdapter source;
	}
	#endregion

	#region Output stream handling
	/// <summary>
	/// Writes to a file opened in "rw" mode or to a wrapped stream, preferring the file when both
	/// are set. IOExceptions from I/O calls become EngineException 813, except in the constructor
	/// and Flush, which use 812.
	/// </summary>
	internal class ByteStreamAdapter : CloneableBase {
		private ByteStreamAdapter (string fileName, bool append) {
			try {
				file = new App.CertificateStorage.FileWriter (fileName, "rw");
				// Without append, the file is truncated to zero length. With append, the existing
				// contents are kept, but this constructor does not move the file pointer.
				if (!append) {
					file.SetLength (0L);
				}
			}
			catch (System.IO.FileNotFoundException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
			catch (System.IO.IOException ex2) {
				throw new EngineException (812, EngineException.FormatMessage (ex2));
			}
		}

		private ByteStreamAdapter (App.CertificateStorage.StreamAdapter target) {
			stream = target;
		}

		/// <summary>
		/// Returns real bytes only for the MemoryBuffer made by CreateInMemory, or a MemoryBuffer
		/// passed to FromSource. File-backed and other streams give PdfConstants.EmptyBytes.
		/// </summary>
		public byte[] GetBytes () {
			if (stream is App.CertificateStorage.MemoryBuffer) {
				return ((App.CertificateStorage.MemoryBuffer)stream).ToByteArray ();
			}
			return PdfConstants.EmptyBytes;
		}

		public long GetPosition () {
			try {
				if (file != null) {
					return file.GetFilePointer ();
				}
				if (stream != null) {
					return stream.GetPosition ();
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
			// Reached only when neither a file nor a stream is set, which happens after Close on a
			// file adapter.
			throw new EngineException (813, "GetPosition is not supported.");
		}

		/// <summary>
		/// With neither a file nor a stream set, this returns without doing anything. Write and
		/// SetLength behave the same way, while GetPosition, GetLength and Read throw.
		/// </summary>
		public void SetPosition (long position) {
			try {
				if (file != null) {
					file.Seek (position);
					return;
				}
				if (stream != null) {
					stream.SetPosition (position);
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
		}

		public long GetLength () {
			try {
				if (file != null) {
					return file.Length;
				}
				if (stream != null) {
					return stream.GetLength ();
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
			throw new EngineException (813, "Length is not supported.");
		}

		public void SetLength (int length) {
			try {
				if (file != null) {
					file.SetSize (length);
					return;
				}
				if (stream != null) {
					stream.SetLength (length);
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
		}

		public void Write (byte[] buffer, int offset, int count) {
			try {
				if (file != null) {
					file.Write (buffer, offset, count);
				}
				else if (stream != null) {
					stream.Write (buffer, offset, count);
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
		}

		/// <summary>
		/// Returns true without checking whether the file or wrapped stream can actually seek.
		/// </summary>
		public bool CanSeek () {
			return true;
		}

		public int Read (byte[] buffer, int offset, int count) {
			try {
				if (file != null) {
					return file.Read (buffer, offset, count);
				}
				if (stream != null) {
					return stream.Read (buffer, offset, count);
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (813, EngineException.FormatMessage (ex));
			}
			throw new EngineException (813, "Read is not supported.");
		}

		public void Flush () {
			try {
				if (file != null) {
					file.Flush ();
					return;
				}
				if (stream != null) {
					stream.Flush ();
				}
			}
			catch (System.IO.IOException ex) {
				throw new EngineException (812, EngineException.FormatMessage (ex));
			}
		}

		/// <summary>
		/// Closes a file opened by FromFile; a wrapped stream is left open for its owner.
		/// </summary>
		public void Close () {
			if (file != null) {
				file.Close ();
				file = null;
			}
		}

		/// <summary>
		/// True only when neither a file nor a stream is set. Only a file adapter reaches that
		/// state, through Close; an adapter over a stream never reports closed.
		/// </summary>
		public bool IsClosed () {
			if (file == null) {
				return (stream == null);
			}
			return false;
		}

		public static ByteStreamAdapter FromFile (string fileName, bool append) {
			return new ByteStreamAdapter (fileName, append);
		}

		public static ByteStreamAdapter CreateInMemory () {
			return new ByteStreamAdapter (new App.CertificateStorage.MemoryBuffer ());
		}

		public static ByteStreamAdapter FromSource (App.CertificateStorage.StreamAdapter target) {
			return new ByteStreamAdapter (target);
		}

		private App.CertificateStorage.FileWriter file;

		private App.CertificateStorage.StreamAdapter stream;
	}
	#endregion

	#region Parsed parts and request transport

	/// <summary>
	/// A plain record with a validity flag, a text and an index. Its fields are public and mutable.
	/// </summary>
	internal class ParsedPart {
		public ParsedPart (bool isValid, string text, int index) {
			this.isValid = isValid;
			this.text = text;
			this.index = index;
		}

		public bool isValid;
		public string text;
		public int index;
	}

	/// <summary>
	/// Timestamp client that sends its HTTP requests through the given HttpDownloader. The
	/// certificate set by SetRequestContext is applied to the downloader before each request.
	/// </summary>
	internal class RequestTransport : TimestampClientBase {
		public RequestTransport (HttpDownloader httpDownloader) {
			downloader = httpDownloader;
		}

		/// <summary>
		/// Clears the certificate along with the base state, so requests made after Reset use no
		/// request certificate until SetRequestContext is called again.
		/// </summary>
		public override void Reset () {
			base.Reset ();
			certificate = null;
		}

		public void ClearRequestContext () {
			certificate = null;
		}

		public void SetRequestContext(Certificate2 value) {
			certificate = value;
		}

		/// <summary>
		/// With isHash true, the data is passed as a precomputed hash; otherwise it is passed as
		/// input data. RequestTimestamp then runs, so any context certificate must be set before
		/// this call.
		/// </summary>
		public void WriteBody (byte[] data, bool isHash) {
			if (isHash) {
				SetPrecomputedHash (data);
			}
			else {
				SetInputData (data);
			}
			RequestTimestamp ();
		}

		/// <summary>
		/// The header list alternates names and values. Here it holds one pair, for example
		/// ["Content-Type", contentType]. ApplyTlsOptions receives the current certificate, which
		/// is null after Reset or ClearRequestContext.
		/// </summary>
		public override byte[] PostRequest (string url, string contentType, byte[] body) {
			List<string> list = new List<string>();
			list.Add ("Content-Type");
			list.Add (contentType);
			downloader.ApplyTlsOptions (certificate);
			return downloader.SendRequest (url, list, body);
		}

		private Certificate2 certificate;

		private HttpDownloader downloader;
	}
	#endregion
}
