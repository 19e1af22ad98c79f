/*
 * Reads and writes an XMP metadata packet as text. ParseAsync clears all parsed state and runs the
 * XML stream parser over the string with DOM building on. It records the prefixed namespace
 * declarations, then finds rdf:RDF either as the root or as a child of an x:xmpmeta root. The root
 * and RDF attributes go into separate property lists, and each rdf:Description child becomes an
 * XmpDescription. SerializeAsync writes these back in the same nesting, wrapped in xpacket
 * instructions whose values SetLanguage reads from xpacket instruction text.
 */
using System;

namespace PdfSigning {
    class XmpDocument : IDocumentOps {
        /// <summary>
        /// These hold the id, begin and end values of the xpacket instruction; an empty string
        /// means the value was not present and is not written.
        /// </summary>
        private string packetId;
        private string packetBegin;
        private string packetEnd;
        /// <summary>
        /// Holds the prefix-to-URI declarations from the parsed text; SerializeAsync writes each
        /// entry as an xmlns attribute on rdf:RDF.
        /// </summary>
        private NamespaceMap namespaces = new NamespaceMap();
        /// <summary>
        /// Holds the attributes of the x:xmpmeta root element.
        /// </summary>
        private NodeContainer propertyList = new NodeContainer();
        private System.Collections.Generic.List<XmpDescription> descriptions = new System.Collections.Generic.List<XmpDescription>();
        /// <summary>
        /// Holds the attributes of the rdf:RDF element itself, kept apart from the descriptions.
        /// </summary>
        private NodeContainer rdfPropertyList = new NodeContainer();
        /// <summary>
        /// A fixed table of standard XMP prefixes filled by the constructor; Reset does not clear
        /// it, so it survives reparsing.
        /// </summary>
        private NamespaceMap knownNamespaces = new NamespaceMap();

        public XmpDocument() {
            Reset();
            knownNamespaces.Add("xml", "http://www.w3.org/XML/1998/");
            knownNamespaces.Add("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
            knownNamespaces.Add("pdf", "http://ns.adobe.com/pdf/1.3/");
            knownNamespaces.Add("dc", "http://purl.org/dc/elements/1.1/");
            knownNamespaces.Add("stRef", "http://ns.adobe.com/xap/1.0/sType/ResourceRef#");
            knownNamespaces.Add("xmp", "http://ns.adobe.com/xap/1.0/");
            knownNamespaces.Add("xmpRights", "http://ns.adobe.com/xap/1.0/rights/");
            knownNamespaces.Add("xmpMM", "http://ns.adobe.com/xap/1.0/mm/");
            knownNamespaces.Add("xmpTPg", "http://ns.adobe.com/xap/1.0/t/pg/");
            knownNamespaces.Add("xmpidq", "http://ns.adobe.com/xmp/Identifier/qual/1.0/");
            knownNamespaces.Add("xe", "http://ns.adobe.com/xmp-example/");
            knownNamespaces.Add("stDim", "http://ns.adobe.com/xap/1.0/sType/Dimensions#");
            knownNamespaces.Add("adhocwf", "http://ns.adobe.com/AcrobatAdhocWorkflow/1.0/");
        }

        public void Reset() {
            packetId = "";
            packetBegin = "";
            packetEnd = "";
            namespaces.Clear();
            propertyList.Clear();
            descriptions.Clear();
            rdfPropertyList.Clear();
        }

        public string GetPacketId() { return packetId; }

        public void SetPacketId(string value) { packetId = value; }

        public string GetPacketBegin() { return packetBegin; }

        public void SetPacketBegin(string value) { packetBegin = value; }

        public string GetPacketEnd() { return packetEnd; }

        public void SetPacketEnd(string value) { packetEnd = value; }

        public NamespaceMap GetNamespaceMap() { return namespaces; }

        public NodeContainer GetPropertyList() { return propertyList; }

        public System.Collections.Generic.List<XmpDescription> GetDescriptions() { return descriptions; }

        public NodeContainer GetRdfPropertyList() { return rdfPropertyList; }

        public NamespaceMap GetKnownNamespaces() { return knownNamespaces; }

        public async System.Threading.Tasks.Task ParseAsync(string xmpData) {
            // Clearing first makes a parse replace earlier content; input that is empty or only
            // whitespace returns with every list empty and no error.
            Reset();
            if (xmpData.Trim().Length == 0)
                return;

            XmlStreamParser eMMParser = new XmlStreamParser(this, this);
            try {
                eMMParser.SetBuildDom(true);
                eMMParser.SetCheckPendingFlag(false);
                // The parser is told to keep whitespace, and then the whole string is fed to it in
                // one call.
                await eMMParser.ProcessConfigNameAsync("PreserveWhitespace=true");
                await eMMParser.WriteStringAsync(xmpData);
            } catch (PdfException err) {
                throw new PdfException(err.GetCode(), "Failed to parse XMP object data (" + err.GetDescription() + ")");
            }

            for (int i = 0; i < eMMParser.GetNamespaces().Count; i++) {
                NamespaceDeclaration ns = (NamespaceDeclaration)eMMParser.GetNamespaces()[i];
                // Unprefixed default declarations are skipped, because serialization writes each
                // entry as xmlns:prefix.
                if (ns.GetPrefix().Length > 0)
                    namespaces.Add(ns.GetPrefix(), ns.GetNamespaceUri());
            }

            // Selects the root path, so CurrentNode below is read as the top element.
            eMMParser.ValidateXPath("/");

            NavNode RDFNode = null;
            // Two layouts are accepted: x:xmpmeta wrapping rdf:RDF, where only the first rdf:RDF
            // child is used, or rdf:RDF as the root. Names are compared with their prefix, so a
            // root written as meta:xmpmeta matches neither layout.
            if (StringUtil.AreEqual(eMMParser.CurrentNode.GetLocalName(), "x:xmpmeta")) {
                for (int i = 0; i < eMMParser.CurrentNode.GetAttributes().Count; i++) {
                    NamespaceAttribute Attribute = (NamespaceAttribute)eMMParser.CurrentNode.GetAttributes()[i];
                    propertyList.AddSimpleNode(Attribute.GetPrefix(), Attribute.GetLocalName(), Attribute.GetAttributeValue());
                }

                for (int i = 0; i < eMMParser.CurrentNode.CountChildren(); i++) {
                    if (StringUtil.AreEqual(eMMParser.CurrentNode.GetChildAt(i).GetLocalName(), "rdf:RDF")) {
                        RDFNode = eMMParser.CurrentNode.GetChildAt(i);
                        break;
                    }
                }
            } else if (StringUtil.AreEqual(eMMParser.CurrentNode.GetLocalName(), "rdf:RDF")) {
                RDFNode = eMMParser.CurrentNode;
            }

            // Any other root, or an x:xmpmeta root with no rdf:RDF child, ends in error 1013
            // below; the namespaces and x:xmpmeta attributes read before that stay in the fields.
            if (RDFNode != null) {
                for (int i = 0; i < RDFNode.GetAttributes().Count; i++) {
                    NamespaceAttribute Attribute = (NamespaceAttribute)RDFNode.GetAttributes()[i];
                    rdfPropertyList.AddSimpleNode(Attribute.GetPrefix(), Attribute.GetLocalName(), Attribute.GetAttributeValue());
                }

                for (int i = 0; i < RDFNode.CountChildren(); i++) {
                    NavNode DescriptionNode = RDFNode.GetChildAt(i);
                    // Only rdf:Description children are loaded; other children of rdf:RDF are
                    // dropped and so are not written back.
                    if (StringUtil.AreEqual(DescriptionNode.GetLocalName(), "rdf:Description")) {
                        // If loading a description throws, that description is left out and the
                        // loop goes on with the next child.
                        try {
                            XmpDescription description = new XmpDescription();
                            description.LoadFromNode(DescriptionNode); // "rdf:Description"
                            descriptions.Add(description);
                        } catch (Exception) {}
                    }
                }
            } else {
                throw new PdfException(1013, "RDF object not found.");
            }
        }

        public async System.Threading.Tasks.Task<string> SerializeAsync() {
            // Output collects in the writer's buffer and is read back at the end; new lines are a
            // single LF.
            TextXmlWriter xMLWriter = new TextXmlWriter(this, this);
            xMLWriter.SetNewLineChars("\n");

            // The opening instruction is written when either id or begin is set. For example, with
            // only id set it comes out as begin="" followed by the id.
            if ((packetId.Length > 0) || (packetBegin.Length > 0)) {
                await xMLWriter.WriteRawAsync("<?xpacket begin=\"" + packetBegin + "\" id=\"" + packetId + "\"?>");
            }

            int iNode;
            // The x:xmpmeta wrapper is written only when prefix x was declared in the parsed text;
            // iNode is checked again later to close it.
            iNode = namespaces.IndexOfPrefix("x");
            if (iNode >= 0) {
                await xMLWriter.WriteStartElementAsync("x:xmpmeta", namespaces.GetEntry(iNode).GetUri());
                for (int i = 0; i < propertyList.GetCount(); i++) {
                    await xMLWriter.WriteAttributeStringAsync(propertyList.GetName(i), namespaces.GetUriByPrefix(propertyList.GetPrefixAt(i)), propertyList.GetValueAt(i));
                }
            }

            await xMLWriter.WriteStartElementAsync("rdf:RDF", namespaces.GetUriByPrefix("rdf"));
            // Every stored namespace is declared here on rdf:RDF, including x and rdf, wherever
            // the source declared it.
            for (int i = 0; i < namespaces.GetCount(); i++) {
                await xMLWriter.WriteAttributeStringAsync("xmlns:" + namespaces.GetEntry(i).GetPrefix(), "", namespaces.GetEntry(i).GetUri());
            }

            for (int i = 0; i < rdfPropertyList.GetCount(); i++) {
                await xMLWriter.WriteAttributeStringAsync(rdfPropertyList.GetName(i), namespaces.GetUriByPrefix(rdfPropertyList.GetPrefixAt(i)), rdfPropertyList.GetValueAt(i));
            }

            for (int i = 0; i < descriptions.Count; i++)
                await descriptions[i].WriteAsync(xMLWriter, namespaces);

            // This closes rdf:RDF first, then x:xmpmeta if it was opened, which keeps the nesting
            // balanced.
            await xMLWriter.WriteEndElementAsync();
            if (iNode >= 0)
                await xMLWriter.WriteEndElementAsync();

            // The closing instruction goes on its own line and depends only on packetEnd,
            // independent of the opening one.
            if (packetEnd.Length > 0)
                await xMLWriter.WriteRawAsync(xMLWriter.GetNewLineChars() + "<?xpacket end=\"" + packetEnd + "\"?>");

            // The writer is flushed before its buffer is read so that all output is included.
            await xMLWriter.FlushAsync();

            string str2 = StringUtil.BytesToString(xMLWriter.GetBufferedBytes());

            return str2;
        }

        public void SetTitle(string title) { }

        public void SetSubject(string subject) { }

        public void SetAuthorInfo(string first, string second, string third, bool flag) { }

        public void SetKeywords(string keywords) { }

        public void SetVersion(int version, string value) { }

        public void SetCategories(string name, string[] values) { }

        public void SetCreator(string creator) { }

        public void SetProducer(string producer) { }

        public void SetLanguage(string data) {
            // Matches name=value pairs. Group 1 is the name, group 2 an optional opening quote,
            // and group 3 the value up to the matching quote, or a run of word characters when
            // unquoted; the trailing \2? consumes the closing quote.
            PatternMatcher regExp = new PatternMatcher("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");
            int posSpace = data.IndexOf(" ", StringComparison.Ordinal);
            // Only text that starts with xpacket followed by a space is handled. For example,
            // "xpacket id='abc' end='w'" gives the pairs id=abc and end=w, so packetId becomes abc
            // and packetEnd becomes w.
            if (posSpace > -1 && StringUtil.AreEqual(StringUtil.Substring(data, 0, posSpace), "xpacket")) {
                string str = StringUtil.SubstringFrom(data, posSpace + 1);

                CipherSpec match = regExp.Match(str);
                if (match.IsSuccess()) {
                    do {
                        string name = match.GetGroup(1);
                        string val = match.GetGroup(3);
                        // Unknown names are ignored, and a repeated name overwrites the earlier
                        // value, so the last occurrence wins.
                        if (StringUtil.AreEqual(name, "id")) {
                            this.packetId = val;
                        } else if (StringUtil.AreEqual(name, "begin")) {
                            this.packetBegin = val;
                        } else if (StringUtil.AreEqual(name, "end")) {
                            this.packetEnd = val;
                        }
                    } while (match.FindNext());
                }
            }
        }

        public void SetCustomProperty(string name, string value) { }

        public void SetPermissions(string first, string second, string third, bool flag) { }

        public void SetEncryptionKey(string key, string value) { }
    }
}
