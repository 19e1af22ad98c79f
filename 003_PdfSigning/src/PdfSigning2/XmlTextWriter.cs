/*
 * Holds the XML writing and PKCS#12 structure code for the signing library. XmlTextWriter writes
 * XML as a stream of calls: each public write method first calls EnterState, which opens the
 * output on first use, closes any start tag still open and checks that the call is allowed, and
 * then sends text through Emit to the stream or to an in-memory buffer. Namespace declarations are
 * gathered on the element at the top of elementStack and are written only when its start tag
 * closes. The ASN.1 classes encode their fields in a fixed order into a fresh BerCodec and wrap
 * the result in their expected tag. Decoding reads the fields in the same order, stops early when
 * a field is incomplete, and looks at the next byte to decide whether an optional trailing field
 * is present. EntityName, ScopedAttributeList and NameTable are small helpers for names, namespace
 * scopes and string interning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace PdfSigning2 {
/// <summary>
/// Name parts of an XML entity. QualifiedName is kept in step with Prefix and LocalName by
/// SetPrefix and SetLocalName, but not when the fields are assigned directly.
/// </summary>
internal class EntityName {
  public string LocalName;
  public string Prefix;
  public string Namespace;
  public string QualifiedName;
  public EntityName() {
    LocalName = "";
    Prefix = "";
    Namespace = "";
    QualifiedName = "";
  }
  public EntityName(string localName) {
    LocalName = localName;
    Prefix = "";
    Namespace = "";
    QualifiedName = localName;
  }
  /// <summary>
  /// Derives QualifiedName through SetPrefix, so ("p", "a", ns) gives "p:a" and ("", "a", ns) gives
  /// "a".
  /// </summary>
  public EntityName(string prefix, string localName, string ns) {
    this.LocalName = localName;
    this.Namespace = ns;
    SetPrefix(prefix);
  }
  /// <summary>
  /// Stores qualifiedName exactly as given, without checking it against prefix and localName.
  /// </summary>
  public EntityName(string prefix, string localName, string ns, string qualifiedName) {
    this.LocalName = localName;
    this.Prefix = prefix;
    this.Namespace = ns;
    this.QualifiedName = qualifiedName;
  }
  public EntityName(EntityName other) {
    LocalName = other.LocalName;
    Prefix = other.Prefix;
    Namespace = other.Namespace;
    QualifiedName = other.QualifiedName;
  }
  /// <summary>
  /// Joins Namespace and LocalName with a single "/". Namespace "ns" with LocalName "a" gives
  /// "ns/a", and "ns/" gives "ns/a" too. An empty Namespace returns LocalName alone.
  /// </summary>
  public string ResolvePath() {
    string path = LocalName;
    if (Namespace.Length > 0 && !Namespace.EndsWith("/", StringComparison.Ordinal)) {
      path = "/" + path;
    }
    path = Namespace + path;
    return path;
  }
  public void SetPrefix(string prefix) {
    Prefix = prefix;
    if (Prefix.Length > 0) {
      QualifiedName = Prefix + ":" + LocalName;
    } else {
      QualifiedName = LocalName;
    }
  }
  /// <summary>
  /// Calls SetPrefix again so that QualifiedName picks up the new local name.
  /// </summary>
  public void SetLocalName(string localName) {
    LocalName = localName;
    SetPrefix(Prefix);
  }
  /// <summary>
  /// A name matches if it equals the qualified name, the bare local name, or the joined namespace
  /// path.
  /// </summary>
  public bool Matches(string name) {
    return StringHelper.AreEqual(QualifiedName,name) || StringHelper.AreEqual(LocalName,name) || StringHelper.AreEqual(name,ResolvePath());
  }
}
/// <summary>
/// Stack of namespace-declaration scopes that allocates a list only when a scope actually receives
/// a declaration. Push only counts pending scopes, and Add3 turns them into real entries.
/// </summary>
internal class ScopedAttributeList {
  public ScopedAttributeList() {
  }
  public IList<NamespaceDeclaration> GetCurrentList() {
    return currentList;
  }
  public void Reset() {
    scopes.Clear();
    currentList = null;
    pendingScopes = 0;
  }
  /// <summary>
  /// When no list is current, any pending pushes are materialised first. If three pushes are
  /// pending, two null placeholders are added and then the new list is added for the innermost
  /// scope, so scopes grows by three. fillSlot covers the case where Pop has left a null
  /// placeholder on top: the new list takes that slot instead of adding a new one.
  /// </summary>
  public void Add3(NamespaceDeclaration declaration) {
    if (currentList == null) {
      bool fillSlot = pendingScopes == 0 && scopes.Count > 0 && scopes[scopes.Count - 1] == null;
      if (pendingScopes > 0) {
        for (int i = 0; i < pendingScopes - 1; i++) {
          scopes.Add(null);
        }

        pendingScopes = 0;
      }

      currentList = new List<NamespaceDeclaration>();
      if (fillSlot) {
        scopes[scopes.Count - 1] = currentList;
      } else {
        scopes.Add(currentList);
      }
    }

    currentList.Add(declaration);
  }
  /// <summary>
  /// Nothing is allocated here; the scope becomes real only if Add3 is called before the matching
  /// Pop.
  /// </summary>
  public void Push() {
    currentList = null;
    pendingScopes++;
  }
  /// <summary>
  /// Pops that only undo pending pushes remove nothing from scopes. When the last pending push is
  /// undone, currentList goes back to the enclosing scope. Otherwise the top real scope is removed,
  /// and the one below it, which may be a null placeholder, becomes current.
  /// </summary>
  public void Pop() {
    bool pendingCleared = false;
    if (pendingScopes > 0) {
      pendingScopes--;
      if (pendingScopes != 0) {
        return;
      }

      pendingCleared = true;
    }

    int count = scopes.Count;
    if (!pendingCleared) {
      if (count > 0) {
        count--;
        scopes.RemoveAt(count);
      }
    }

    currentList = count > 0 ? scopes[count - 1] : null;
  }
  /// <summary>
  /// Searches from the innermost scope outward, skipping null placeholders, so an inner declaration
  /// hides an outer one for the same prefix. A null prefix is looked up as "".
  /// </summary>
  public NamespaceDeclaration FindByName(string prefix) {
    if (prefix == null) {
      prefix = "";
    }

    for (int scopeIndex = scopes.Count - 1; scopeIndex >= 0; scopeIndex--) {
      IList<NamespaceDeclaration> scope = scopes[scopeIndex];
      if (scope != null) {
        for (int i = 0; i < scope.Count; i++) {
          NamespaceDeclaration declaration = scope[i];
          if (prefix.Equals(declaration.GetPrefixValue())) {
            return declaration;
          }
        }
      }
    }

    return null;
  }
  /// <summary>
  /// One entry per materialised scope, innermost last. An entry is null for scopes that were pushed
  /// over but never given declarations.
  /// </summary>
  private IList<IList<NamespaceDeclaration>> scopes = new List<IList<NamespaceDeclaration>>();
  private IList<NamespaceDeclaration> currentList;
  /// <summary>
  /// Count of pushes not yet backed by an entry in scopes.
  /// </summary>
  private int pendingScopes;
};
/// <summary>
/// Interns substrings of a StringBuilder, so equal text always comes back as the same string
/// instance. It uses a chained hash table whose bucket count is always mask + 1, a power of two.
/// </summary>
internal class NameTable {
  public NameTable() {
    mask = 31;
    entries = new HashEntry[mask + 1];
    // The seed changes with the system tick count, so hash values differ between instances.
    seed = Environment.TickCount;
  }
  /// <summary>
  /// Hashes the characters between start and end, and returns the stored string when the same
  /// characters are already present. Otherwise it stores a new string and returns it. An empty or
  /// reversed range returns "" without touching the table.
  /// </summary>
  public string GetAtom(StringBuilder text, int start, int end) {
    int length = end - start;
    if (length <= 0) {
      return "";
    }

    int hash = seed + length;
    hash += text[start] ^ hash << 7;
    for (int i = start + 1; i < end; i++) {
      hash += text[i] ^ hash << 7;
    }

    // Mixes high bits down into the low bits, because the bucket index keeps only the low bits
    // (hash & mask).
    hash -= hash >> 17;
    hash -= hash >> 11;
    hash -= hash >> 5;
    // The stored HashCode is compared first, so the character-by-character comparison runs only on
    // likely matches.
    for (HashEntry entry = entries[hash & mask]; entry != null; entry = entry.Next) {
      if (entry.HashCode == hash && EqualsAt(entry.Value,text,start,end)) {
        return entry.Value;
      }
    }

    return AddEntry(text.ToString(start,length),hash);
  }
  /// <summary>
  /// Prepends the entry to its bucket chain. The table grows when count reaches mask + 1. With the
  /// initial mask of 31, the 32nd entry triggers growth to 64 buckets with mask 63.
  /// </summary>
  private string AddEntry(string value, int hash) {
    int index = hash & mask;
    HashEntry entry = new HashEntry(value,hash,entries[index]);
    entries[index] = entry;
    if (count++ == mask) {
      Grow();
    }

    return value;
  }
  /// <summary>
  /// Moves every existing entry into the doubled table by its saved HashCode, without hashing
  /// again. Entries keep their identity, so strings already returned stay valid.
  /// </summary>
  private void Grow() {
    int newMask = (mask << 1) + 1;
    HashEntry[] newEntries = new HashEntry[newMask + 1];
    foreach (HashEntry head in entries) {
      HashEntry entry = head;
      while (entry != null) {
        int index = entry.HashCode & newMask;
        HashEntry next = entry.Next;
        entry.Next = newEntries[index];
        newEntries[index] = entry;
        entry = next;
      }
    }

    entries = newEntries;
    mask = newMask;
  }
  /// <summary>
  /// True only when the range has the same length as value and every character matches.
  /// </summary>
  public static bool EqualsAt(string value, StringBuilder text, int start, int end) {
    int length = end - start;
    if (length != value.Length) {
      return false;
    }

    for (int i = 0; i < length; i++) {
      if (value[i] != text[start + i]) {
        return false;
      }
    }

    return true;
  }
  internal class HashEntry {
    public HashEntry(string value,int hashCode,
                      HashEntry next) {
      Value = value;
      HashCode = hashCode;
      Next = next;
    }

    public string Value;

    public int HashCode;

    public HashEntry Next;
  }
  private HashEntry[] entries;
  private int count;
  private int mask;
  private int seed;
};
/// <summary>
/// Streaming XML writer. Output goes to a file named by SetOutputPath, to a stream given by
/// SetOutputStream, or, when neither is set, to an internal buffer that GetBufferBytes reads. State
/// records the last kind of item written, so a start tag can be left open for attributes and closed
/// later.
/// </summary>
internal class XmlTextWriter : RecordingSession {
  public XmlTextWriter(object logger,
              object config)
    : base(config) {
    // Only an IMessageLogger is kept; any other object leaves logger unset, and NotifyError then
    // does nothing.
    if (logger is IMessageLogger) {
      this.logger = (IMessageLogger)logger;
    }

    SetCharset("utf-8");
  }
  public void SetErrorSink(object sink) {
    if (sink is IMessageLogger) {
      logger = (IMessageLogger)sink;
    }
  }
  public string GetOutputPath() {
    return outputPath;
  }
  /// <summary>
  /// Setting a non-empty path drops any stream given earlier, so only one destination is active.
  /// The change takes effect the next time EnterState finds no active stream.
  /// </summary>
  public void SetOutputPath(string path) {
    outputPath = path != null ? path : "";
    if (outputPath.Length > 0) {
      outputStream = null;
    }
  }
  public string GetIndentChars() {
    return indentChars;
  }
  public void SetIndentChars(string chars) {
    indentChars = chars != null ? chars : "";
  }
  public string GetNewLineChars() {
    return newLineChars;
  }
  public void SetNewLineChars(string chars) {
    newLineChars = chars != null ? chars : "";
  }
  public bool GetCloseOutput() {
    return closeOutput;
  }
  public void SetCloseOutput(bool value) {
    closeOutput = value;
  }
  public bool GetNamespaces() {
    return namespaces;
  }
  public void SetNamespaces(bool value) {
    namespaces = value;
  }
  public char GetQuoteChar() {
    return quoteChar;
  }
  public void SetQuoteChar(char value) {
    quoteChar = value;
  }
  public byte[] GetBufferBytes() {
    return buffer.ToArray();
  }
  public int GetElementDepth() {
    return elementStack.GetSize();
  }
  /// <summary>
  /// Handles the CloseStream and QuoteChar options. A query returns the current value as text, and
  /// setting a value returns "". QuoteChar takes the first character of the given value. Every
  /// other option is passed to the base class.
  /// </summary>
  protected internal override string ProcessOption(SettingsReader option) {
    if (option.IsOption("CloseStream")) {
      if (option.IsQuery()) {
        return "" + GetCloseOutput();
      }

      SetCloseOutput(option.GetBoolValue());
    } else
     if (option.IsOption("QuoteChar")) {
      if (option.IsQuery()) {
        return "" + GetQuoteChar();
      }

      SetQuoteChar(option.GetValue()[0]);
    } else {
      return base.ProcessOption(option);
    }

    return "";
  }
  /// <summary>
  /// Drops the output, buffer and open elements without writing end tags, and ignores any error
  /// from closing the stream. Indent, newline, quote and namespace settings are kept.
  /// </summary>
  public void Reset() {
    try {
      CloseOutput();
    } catch (EngineException) {
    }

    buffer.Clear();
    elementStack.Clear();
    state = 0;
    depth = 0;
    hasOutput = false;
  }
  /// <summary>
  /// Writes end tags for every element still open, then closes the output. The writer state is
  /// cleared even if either step fails. Only the first error is rethrown, after the cleanup. The
  /// buffer is not cleared, so GetBufferBytes still returns the document afterwards.
  /// </summary>
  public void Finish() {
    EngineException pending = null;
    try {
      while (elementStack.GetSize() > 0) {
        WriteEndElement();
      }
    } catch (EngineException e) {
      pending = e;
    }

    try {
      CloseOutput();
    } catch (EngineException e) {
      if (pending == null) {
        pending = e;
      }
    }
    elementStack.Clear();
    state = 0;
    depth = 0;
    if (pending != null) {
      throw pending;
    }
  }
  /// <summary>
  /// Passing a non-null stream clears any file path, so the stream becomes the destination the next
  /// time output is opened.
  /// </summary>
  public void SetOutputStream(App.CertificateStorage.StreamAdapter stream) {
    outputStream = stream;
    if (outputStream != null) {
      outputPath = "";
    }
  }
  public void FlushStream() {
    if (outputStream != null) {
      try {
        outputStream.Flush();
      } catch (IOException e) {
        throw new EngineException(e);
      }
    }
  }
  /// <summary>
  /// The text goes out unescaped between "&lt;?" and "?&gt;". Null or empty text writes nothing and
  /// does not change state.
  /// </summary>
  public void WriteProcessingInstruction(string text) {
    if (text != null && text.Length > 0) {
      EnterState(9);
      WriteText("<?" + text + "?>");
    }
  }
  /// <summary>
  /// Only "&lt;" and the name are written here. Attributes and namespace declarations can still be
  /// added, and CloseStartTag writes the "&gt;" later. The first element of a document gets an
  /// empty-prefix declaration for the empty namespace, already marked as written. An unprefixed
  /// element without a namespace then finds it and emits no xmlns attribute.
  /// </summary>
  public void WriteStartElement(string name, string namespaceUri) {
    string[] localName = new string[1];
    string[] prefix = new string[1];
    SplitName(name,prefix,localName);
    EnterState(1);
    XmlElementName element = new XmlElementName(prefix[0],localName[0],namespaceUri);
    if (elementStack.IsEmpty()) {
      element.AddNamespaceDeclaration("","").SetIsDefault(true);
    }

    elementStack.Push(element);
    // The lookup runs after the push, so the new element's own declarations are searched too. When
    // no declaration in scope matches, the prefix is declared on this element and written when its
    // start tag closes.
    if (namespaces && FindNamespace(prefix[0],namespaceUri,true) == null) {
      element.AddNamespaceDeclaration(prefix[0],namespaceUri);
    }

    WriteText("<" + name);
  }
  /// <summary>
  /// EnterState writes either " /&gt;" or the full end tag before the element is popped, because it
  /// needs the element's name.
  /// </summary>
  public void WriteEndElement() {
    EnterState(2);
    elementStack.Pop();
  }
  public void WriteElementString(string name, string namespaceUri, string text) {
    WriteStartElement(name,namespaceUri);
    WriteString(text);
    WriteEndElement();
  }
  /// <summary>
  /// With namespaces turned off, the name and quoted value are written straight out, with no name
  /// split and no state change.
  /// </summary>
  public void WriteAttributeString(string name, string namespaceUri, string value) {
    if (!namespaces) {
      WriteText(" " + name + "=");
      WriteQuoted(value);
      return;
    }

    string[] localName = new string[1];
    string[] prefix = new string[1];
    SplitName(name,prefix,localName);
    EnterState(3);
    // Attributes with the xml prefix are written as given, with no namespace bookkeeping.
    if (IsReservedPrefix(prefix[0],localName[0])) {
      WriteText(" " + name + "=");
      WriteQuoted(value);
      return;
    }

    // xmlns and xmlns:p attributes are not written here. They become declarations on the current
    // element, which CloseStartTag writes, unless a declaration in scope already matches. For a
    // bare xmlns, localName has been set to "", which declares the default prefix.
    if (IsNamespaceDeclaration(prefix,localName)) {
      if (FindNamespace(localName[0],value,true) == null) {
        ((XmlElementName)elementStack.Peek()).AddNamespaceDeclaration(localName[0],value);
      }
    } else {
      WriteText(" " + name + "=");
      WriteQuoted(value);
      // A namespaced attribute without a prefix takes the element's prefix. Passing false makes
      // the search throw if the nearest binding of that prefix points to a different namespace.
      if (!IsNullOrEmpty(prefix[0]) || !IsNullOrEmpty(namespaceUri)) {
        if (IsNullOrEmpty(prefix[0])) {
          prefix[0] = ((XmlElementName)elementStack.Peek()).Prefix;
        }

        if (FindNamespace(prefix[0],namespaceUri,false) == null) {
          ((XmlElementName)elementStack.Peek()).AddNamespaceDeclaration(prefix[0],namespaceUri);
        }
      }
    }
  }
  /// <summary>
  /// Content is escaped. Null or empty text is ignored, so it neither closes the open start tag nor
  /// marks the element as having content.
  /// </summary>
  public void WriteString(string text) {
    if (text != null && text.Length > 0) {
      EnterState(4);
      Emit(text,true);
    }
  }
  public void WriteRaw(string text) {
    if (text != null && text.Length > 0) {
      EnterState(8);
      Emit(text,false);
    }
  }
  /// <summary>
  /// Only the comment text is escaped; the delimiters are written as they are.
  /// </summary>
  public void WriteComment(string text) {
    if (text != null && text.Length > 0) {
      EnterState(5);
      WriteText("<!-- ");
      Emit(text,true);
      WriteText(" -->");
    }
  }
  /// <summary>
  /// The CDATA body is written unescaped.
  /// </summary>
  public void WriteCData(string text) {
    if (text != null && text.Length > 0) {
      EnterState(6);
      Emit("<![CDATA[" + text + "]]>",false);
    }
  }
  /// <summary>
  /// Valid only before anything else has been written or right after an end tag (EnterState 7). The
  /// encoding name comes from Encodings, which the constructor set to utf-8.
  /// </summary>
  public void WriteStartDocument(string version,
                   bool includeEncoding,
                   bool standalone) {
    EnterState(7);
    WriteText("<?xml version=");
    WriteQuoted(version);
    if (includeEncoding) {
      WriteText(" encoding=");
      WriteQuoted(Encodings.GetEncodingName());
    }

    if (standalone) {
      WriteText(" standalone=");
      WriteQuoted("yes");
    }

    WriteText("?>");
  }
  private bool IsNullOrEmpty(string value) {
    return value == null || value.Length == 0;
  }
  /// <summary>
  /// Returns the two parts through one-element arrays. "p:a" gives prefix "p" and local name "a";
  /// "a" gives prefix "" and local name "a". A name that starts with a colon never sets valid, so
  /// it throws like any other invalid name.
  /// </summary>
  private void SplitName(string name, string[] prefix, string[] localName) {
    prefix[0] = "";
    localName[0] = name;
    bool valid = false;
    int colon = name.IndexOf(':');
    if (colon > 0) {
      prefix[0] = StringHelper.Substring(name,0,colon);
      localName[0] = StringHelper.SubstringFrom(name,colon + 1);
      valid = IsValidName(prefix[0]);
      valid = valid && IsValidName(localName[0]);
    } else
     if (colon < 0) {
      valid = IsValidName(localName[0]);
    }

    if (!valid) {
      throw new EngineException(ErrorBadName,"Invalid XML name: \"" + name + "\".");
    }
  }
  /// <summary>
  /// Checks the first character with XmlTextParser.IsNameStartChar and the others with IsNameChar.
  /// An empty name is invalid.
  /// </summary>
  private bool IsValidName(string name) {
    if (name.Length == 0) {
      return false;
    }

    if (!XmlTextParser.IsNameStartChar(name[0])) {
      return false;
    }

    for (int i = 1; i < name.Length; i++) {
      if (!XmlTextParser.IsNameChar(name[i])) {
        return false;
      }
    }

    return true;
  }
  /// <summary>
  /// Can change localName[0]: for a bare "xmlns" it becomes "", so the caller declares the default
  /// prefix.
  /// </summary>
  private bool IsNamespaceDeclaration(string[] prefix, string[] localName) {
    if (prefix[0].Equals("xmlns")) {
      return true;
    }

    if (prefix[0].Length == 0 && localName[0].Equals("xmlns")) {
      localName[0] = "";
      return true;
    }

    return false;
  }
  private bool IsReservedPrefix(string prefix, string localName) {
    return prefix.Equals("xml");
  }
  /// <summary>
  /// Runs before every write. If no stream is active it opens the destination: the file path, with
  /// the stream closed later, or the given stream, closed only if closeOutput is set. If neither is
  /// set, writes go to the buffer. Then it applies the rules of the new item against the previous
  /// state, and finally records the new state.
  /// </summary>
  private void EnterState(int newState) {
    XmlElementName current = null;
    if (activeStream == null) {
      if (outputPath.Length > 0) {
        try {
          activeStream = App.CertificateStorage.StreamAdapter.Wrap(new App.CertificateStorage.FileWriteStream(App.CertificateStorage.StreamAdapter.Open(new App.CertificateStorage.FileHandleStream(outputPath))));

          closeActiveStream = true;
          hasOutput = false;
        } catch (IOException) {
          string message = "Cannot open file \"" + outputPath + "\".";
          throw new EngineException(ErrorFileOpen,message);
        }
      } else
       if (outputStream != null) {
        activeStream = outputStream;
        closeActiveStream = closeOutput;
        hasOutput = false;
      }
    }

    current = elementStack.IsEmpty() ? null : (XmlElementName)elementStack.Peek();
    switch (newState) {
    // A new element closes the parent's open start tag with ">" first, then indents at the
    // parent's depth.
    case 1:
      if (state == 1 || state == 3) {
        CloseStartTag(false);
      }

      WriteIndent();
      depth++;
      break;
    case 2:
      if (elementStack.IsEmpty()) {
        throw new EngineException(ErrorBadState,"No elements are currently open.");
      }

      // An element with no content yet is closed as " />"; otherwise the end tag goes on its own
      // indented line.
      if (state == 1 || state == 3) {
        CloseStartTag(true);
        depth--;
      } else {
        depth--;
        WriteIndent();
        WriteText("</" + current.GetQualifiedName() + ">");
      }

      break;
    case 4:
      if (elementStack.IsEmpty()) {
        throw new EngineException(ErrorBadState,"Can't write content text here.");
      }

      if (state == 1 || state == 3) {
        CloseStartTag(false);
      }

      // Marking the element stops WriteIndent from adding newlines or indentation inside it, so
      // mixed content is kept as written.
      current.IsDeclared = true;

      break;
    case 3:
      // Attributes are allowed only while a start tag is still open, right after the element or
      // another attribute.
      if (state != 1 && state != 3) {
        throw new EngineException(ErrorBadState,"Attributes cannot be written at this time.");
      }

      break;
    case 5:
    case 9:
      if (state == 1 || state == 3) {
        CloseStartTag(false);
      }

      WriteIndent();
      break;
    case 6:
      if (state == 1 || state == 3) {
        CloseStartTag(false);
      }

      current.IsDeclared = true;

      break;
    case 7:
      if (state != 0 && state != 2) {
        throw new EngineException(ErrorBadState,"Cannot write an XML declaration at this time.");
      }

      break;
    case 8:
      if (state == 1 || state == 3) {
        CloseStartTag(false);
      }

      if (current != null) {
        current.IsDeclared = true;
      }

      break;
    }

    state = newState;
  }
  /// <summary>
  /// With namespaces on, every declaration on the top element that is not yet marked is written as
  /// xmlns or xmlns:prefix and then marked, so it is written only once. A declaration of prefix "p"
  /// for "u" becomes ` xmlns:p="u"` (with the default quote). With empty set, the tag ends as "
  /// /&gt;".
  /// </summary>
  private void CloseStartTag(bool empty) {
    XmlElementName element = (XmlElementName)elementStack.Peek();
    if (!namespaces) {
      WriteText(empty ? " />" : ">");
      return;
    }

    for (int i = 0; i < element.NamespaceDeclarations.Count; i++) {
      NamespaceDeclaration declaration = (NamespaceDeclaration)element.NamespaceDeclarations[i];
      if (!declaration.IsDefaultDeclaration()) {
        declaration.SetIsDefault(true);
        WriteText(" xmlns");
        if (declaration.GetPrefixValue().Length > 0) {
          WriteText(":" + declaration.GetPrefixValue());
        }

        WriteText("=");
        WriteQuoted(declaration.GetNamespaceUriValue());
      }
    }

    WriteText(empty ? " />" : ">");
  }
  /// <summary>
  /// Walks the element stack and stops at the first element that declares the prefix. It returns
  /// that declaration if it matches namespaceUri. If it does not match, it throws when i is 0 and
  /// remapping is not allowed, and otherwise returns null so the caller adds a new declaration that
  /// hides the old one.
  /// </summary>
  private NamespaceDeclaration FindNamespace(string prefix, string namespaceUri, bool allowRemap) {
    for (int i = 0; i < elementStack.GetSize(); i++) {
      NamespaceDeclaration declaration = ((XmlElementName)elementStack.PeekAt(i)).FindNamespaceDeclaration(prefix);
      if (declaration != null) {
        if (declaration.MatchesUriPrefix(namespaceUri)) {
          return declaration;
        }

        if (i == 0 && !allowRemap) {
          string message = "The prefix \"" + prefix + "\" cannot be mapped to "
                        + "namespace \"" + namespaceUri + "\" because it has already "
                        + "been mapped to \"" + declaration.GetNamespaceUriValue() + "\".";
          throw new EngineException(ErrorBadState,message);
        }

        return null;
      }
    }

    return null;
  }
  /// <summary>
  /// Nothing is added before the first output, so a document does not start with a newline. Nothing
  /// is added inside an element marked by text, CDATA or raw content. Otherwise it writes the
  /// newline and one indentChars per level: at depth 2 with the defaults that is "\r\n\t\t".
  /// </summary>
  private void WriteIndent() {
    if (!hasOutput) {
      return;
    }

    if (!elementStack.IsEmpty() && ((XmlElementName)elementStack.Peek()).IsDeclared) {
      return;
    }

    if (newLineChars.Length > 0) {
      WriteText(newLineChars);
    }

    if (indentChars.Length > 0) {
      for (int i = 0; i < depth; i++) {
        WriteText(indentChars);
      }
    }
  }
  /// <summary>
  /// The value is escaped, so a quote character inside it never ends the attribute early.
  /// </summary>
  private void WriteQuoted(string value) {
    WriteText(quoteChar + Escape(value) + quoteChar);
  }
  private void WriteText(string text) {
    Emit(text,false);
  }
  /// <summary>
  /// The text is turned into bytes with Encodings, so the characters in the output follow the
  /// charset set in the constructor.
  /// </summary>
  private void Emit(string text, bool escape) {
    if (text != null && text.Length > 0) {
      string output = escape ? Escape(text) : text;
      WriteBytes(Encodings.GetBytes(output));
    }
  }
  /// <summary>
  /// hasOutput is set even when writing to the buffer, so WriteIndent starts adding line breaks
  /// after the first item.
  /// </summary>
  private void WriteBytes(byte[] data) {
    hasOutput = true;
    if (activeStream != null) {
      try {
        activeStream.Write(data,0,data.Length);
      } catch (IOException e) {
        throw new EngineException(e);
      }
    } else {
      buffer.Write(data);
    }
  }
  /// <summary>
  /// Closes the stream only when this writer owns it, then forgets both streams. A stream given by
  /// SetOutputStream must be given again for the next document, while a file path is kept and
  /// reopened. A close error is thrown only after the fields are cleared.
  /// </summary>
  private void CloseOutput() {
    EngineException error = null;
    if (closeActiveStream && activeStream != null) {
      try {
        activeStream.Close();
      } catch (IOException e) {
        error = new EngineException(e);
      }
    }

    outputStream = activeStream = null;
    hasOutput = false;
    if (error != null) {
      throw error;
    }
  }
  /// <summary>
  /// "&amp;" is replaced first so that the entities added by the later replacements are not escaped
  /// a second time. "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
  /// </summary>
  private string Escape(string text) {
    text = text.Replace("&","&amp;");
    text = text.Replace("<","&lt;");
    text = text.Replace(">","&gt;");
    text = text.Replace("\"","&quot;");
    text = text.Replace("'","&apos;");
    return text;
  }
  public override void NotifyError(int code, string message) {
    if (logger != null) {
      logger.LogMessage(code,message);
    }
  }
  public const int ErrorBadArgument = 400;
  public const int ErrorBadState = 401;
  public const int ErrorBadName = 402;
  private IMessageLogger logger;
  /// <summary>
  /// Stream set by the caller; it becomes activeStream when output is opened.
  /// </summary>
  private App.CertificateStorage.StreamAdapter outputStream;
  /// <summary>
  /// Stream in use for the current document. While null, WriteBytes writes to buffer.
  /// </summary>
  private App.CertificateStorage.StreamAdapter activeStream;
  private string outputPath = "";
  private string indentChars = "\t";
  private string newLineChars = "\r\n";
  private const int StateNone = 0;
  /// <summary>
  /// Holds one of the State constants and starts at StateNone (0).
  /// </summary>
  private int state;
  private const int StateStartElement = 1;
  private const int StateEndElement = 2;
  private const int StateAttribute = 3;
  private const int StateText = 4;
  private const int StateComment = 5;
  private const int StateCData = 6;
  private const int StateDeclaration = 7;
  private const int StateRaw = 8;
  private const int StateProcessingInstruction = 9;
  /// <summary>
  /// Nesting level used by WriteIndent; raised for each start tag and lowered in EnterState for
  /// each end.
  /// </summary>
  private int depth;
  /// <summary>
  /// False until something is written since output was opened.
  /// </summary>
  private bool hasOutput;
  private bool closeOutput = true;
  /// <summary>
  /// Whether CloseOutput closes activeStream. Set when output is opened: true for a file,
  /// closeOutput for a given stream.
  /// </summary>
  private bool closeActiveStream = true;
  private ByteBuffer2 buffer = new ByteBuffer2();
  private ObjectStack elementStack = new ObjectStack();
  private char quoteChar = '"';
  private bool namespaces = true;
}
/// <summary>
/// Holds certificate details as plain values. Each getter returns the field and each setter stores
/// the given value, so nothing is checked here.
/// </summary>
internal class Pkcs12Options {
  internal Pkcs12Options() {
  }
  // The version number, as text, of the request the data was read from.
  private string version = "";
  public void SetVersion(string value) {
    version = value;
  }
  public string GetSubjectAsn() {
    return subjectAsn;
  }
  public void SetSubjectAsn(string value) {
    subjectAsn = value;
  }
  public string GetIssuerAsn() {
    return issuerAsn;
  }
  public void SetIssuerAsn(string value) {
    issuerAsn = value;
  }
  public byte[] GetPayload() {
    return payload;
  }
  public void SetPayload(byte[] value) {
    // The value is passed through StringHelper.CopyBytes before it is stored.
    payload = StringHelper.CopyBytes(value);
  }
  public string GetEffectiveDate() {
    return effectiveDate;
  }
  public void SetEffectiveDate(string value) {
    effectiveDate = value;
  }
  public string GetExpirationDate() {
    return expirationDate;
  }
  public void SetExpirationDate(string value) {
    expirationDate = value;
  }
  public App.CertificateStorage.ObjectList GetExtensions() {
    return extensions;
  }
  public void SetExtensions(App.CertificateStorage.ObjectList value) {
    extensions = value;
  }
  public string GetIssuer() {
    return issuer;
  }
  public void SetIssuer(string value) {
    issuer = value;
  }
  public string GetCertificateName() {
    return certificateName;
  }
  public void SetCertificateName(string value) {
    certificateName = value;
  }
  public string GetPublicKeyAlgorithm() {
    return publicKeyAlgorithm;
  }
  public void SetPublicKeyAlgorithm(string value) {
    publicKeyAlgorithm = value;
  }
  public int GetPublicKeyLength() {
    return publicKeyLength;
  }
  public void SetPublicKeyLength(int value) {
    publicKeyLength = value;
  }
  public string GetSerialNumber() {
    return serialNumber;
  }
  public void SetSerialNumber(string value) {
    serialNumber = value;
  }
  public string GetSignatureAlgorithm() {
    return signatureAlgorithm;
  }
  public void SetSignatureAlgorithm(string value) {
    signatureAlgorithm = value;
  }
  public string GetSubject() {
    return subject;
  }
  public void SetSubject(string value) {
    subject = value;
  }
  public string GetMd5Thumbprint() {
    return md5Thumbprint;
  }
  public void SetMd5Thumbprint(string value) {
    md5Thumbprint = value;
  }
  public string GetSha1Thumbprint() {
    return sha1Thumbprint;
  }
  public void SetSha1Thumbprint(string value) {
    sha1Thumbprint = value;
  }
  public string GetSha256Thumbprint() {
    return sha256Thumbprint;
  }
  public void SetSha256Thumbprint(string value) {
    sha256Thumbprint = value;
  }
  public string GetFriendlyName() {
    return friendlyName;
  }
  public void SetFriendlyName(string value) {
    friendlyName = value;
  }
  public string GetCertificateVersion() {
    return certificateVersion;
  }
  public void SetCertificateVersion(string value) {
    certificateVersion = value;
  }
  public bool GetIsEnabled() {
    return isEnabled;
  }
  public void SetIsEnabled(bool value) {
    isEnabled = value;
  }
  private int publicKeyLength;
  private bool isEnabled;
  /// <summary>
  /// Defaults to PdfConstants.EmptyBytes; every string field defaults to "".
  /// </summary>
  private byte[] payload = PdfConstants.EmptyBytes;
  private string effectiveDate = "";
  private string expirationDate = "";
  private string issuer = "";
  private string certificateName = "";
  private string publicKeyAlgorithm = "";
  private string serialNumber = "";
  private string signatureAlgorithm = "";
  private string subject = "";
  private string md5Thumbprint = "";
  private string sha1Thumbprint = "";
  private string sha256Thumbprint = "";
  private string certificateVersion = "";
  private string friendlyName = "";
  private string subjectAsn = "";
  private string issuerAsn = "";
  private App.CertificateStorage.ObjectList extensions = new App.CertificateStorage.ObjectList();
}
/// <summary>
/// ASN.1 element made of a version, a content info and an optional safe-contents part, always in
/// that order.
/// </summary>
internal class Pkcs12Pfx : Asn1Element {
  public Pkcs12Pfx() {
    expectedTag = 48;
  }
  /// <summary>
  /// The optional part is encoded only when its constructed flag is set, as set by decoding or by
  /// the caller.
  /// </summary>
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    version.EncodeTo(encoder);
    contentInfo.EncodeTo(encoder);
    if (safeContents.IsConstructed()) {
      safeContents.EncodeTo(encoder);
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  /// <summary>
  /// Returns early with the offset reached when a field is not complete. The optional part is
  /// looked for only once. At the end of the data it is marked absent; otherwise it is present only
  /// if the next byte is 48.
  /// </summary>
  protected internal override int DecodeContent(byte[] data, int offset) {
    offset = version.Decode(data,offset);
    if (!version.complete) {
      return offset;
    }

    offset = contentInfo.Decode(data,offset);
    if (!contentInfo.complete) {
      return offset;
    }

    if (!safeContentsChecked) {
      if (offset >= data.Length) {
        safeContents.SetConstructed(false);
      } else {
        CheckSafeContents(data,offset);
      }
    }

    if (safeContents.IsConstructed()) {
      offset = safeContents.Decode(data,offset);
    }

    offset = ReadEndOfContents(data,offset);
    return offset;
  }
  /// <summary>
  /// Sets the flag only when the byte matches and otherwise leaves it as it was, but always marks
  /// the check as done.
  /// </summary>
  private void CheckSafeContents(byte[] data, int offset) {
    if (ReadByte(data,offset) == 48) {
      safeContents.SetConstructed(true);
    }

    safeContentsChecked = true;
  }
  private bool safeContentsChecked;
  internal VersionNumber version = new VersionNumber();
  internal ContentInfo2 contentInfo = new ContentInfo2();
  internal EncryptedContentInfo2 safeContents = new EncryptedContentInfo2();
}
/// <summary>
/// Sequence of an algorithm identifier, an octet-string parameter and an optional integer field.
/// </summary>
internal class EncryptedContentInfo2 : Asn1Element {
  public EncryptedContentInfo2() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    algorithmId.EncodeTo(encoder);
    parameters.EncodeTo(encoder);
    if (data.IsConstructed()) {
      data.EncodeTo(encoder);
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  /// <summary>
  /// If the input ends before the optional field, this returns before marking the check as done and
  /// without reading the end of contents, so a later call checks again.
  /// </summary>
  protected internal override int DecodeContent(byte[] input, int offset) {
    offset = algorithmId.Decode(input,offset);
    if (!algorithmId.complete) {
      return offset;
    }

    offset = parameters.Decode(input,offset);
    if (!parameters.complete) {
      return offset;
    }

    if (!dataChecked) {
      if (offset >= input.Length) {
        return offset;
      }

      CheckData(input,offset);
    }

    if (data.IsConstructed()) {
      offset = data.Decode(input,offset);
    }

    offset = ReadEndOfContents(input,offset);
    return offset;
  }
  /// <summary>
  /// The optional field is present only when the next byte is 2.
  /// </summary>
  private void CheckData(byte[] input, int offset) {
    data.SetConstructed(ReadByte(input,offset) == 2);
    dataChecked = true;
  }
  private bool dataChecked;
  internal AlgorithmIdentifier3 algorithmId = new AlgorithmIdentifier3();
  internal Asn1OctetStringElement parameters = new Asn1OctetStringElement();
  internal Asn1IntegerElement data = new Asn1IntegerElement();
}
/// <summary>
/// Sequence whose children must all be ContentInfo2. EncodeTo throws with TypeMismatchErrorCode at
/// the first child of another type, and decoding creates ContentInfo2 children.
/// </summary>
internal class ContentInfoSequence : Asn1ConstructedElement {
  public ContentInfoSequence() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    {
      for (int i = 0; i < children.Count; i++) {
        if (!(children[i] is ContentInfo2)) {
          throw new EngineException(TypeMismatchErrorCode,"Type validation error in ContentInfos.");
        }

        ((ContentInfo2)children[i]).EncodeTo(encoder);
      }
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override Asn1Element CreateChildElement() {
    return new ContentInfo2();
  }
}
/// <summary>
/// Sequence whose children must all be SafeContents, checked and created the same way as in
/// ContentInfoSequence.
/// </summary>
internal class SafeContentsSequence : Asn1ConstructedElement {
  public SafeContentsSequence() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    {
      for (int i = 0; i < children.Count; i++) {
        if (!(children[i] is SafeContents)) {
          throw new EngineException(TypeMismatchErrorCode,"Type validation error in SafeContents.");
        }

        ((SafeContents)children[i]).EncodeTo(encoder);
      }
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override Asn1Element CreateChildElement() {
    return new SafeContents();
  }
}
/// <summary>
/// One bag: an identifier, a value under tag 160, and an optional attribute set. The identifier
/// decides how the value is decoded.
/// </summary>
internal class SafeContents : Asn1Element {
  public SafeContents() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    bagId.EncodeTo(encoder);
    bagValue.EncodeTo(encoder);
    // Tag 49 is set before encoding, the same tag the attribute set expects when it is decoded.
    if (bagAttributes.IsConstructed()) {
      bagAttributes.SetTag(49);
      bagAttributes.EncodeTo(encoder);
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override int DecodeContent(byte[] data,
                                      int offset) {
    offset = bagId.Decode(data,offset);
    if (!bagId.complete) {
      return offset;
    }

    // Each known identifier picks the bag type that DecodeWith fills: ShroudedKeyBag, CertBag or
    // KeyBag. Any other identifier throws error 224.
    if (bagId.oidString.Equals("1.2.840.113549.1.12.10.1.2")) {
      offset = bagValue.DecodeWith(data,offset,new ShroudedKeyBag());
      if (!bagValue.complete) {
        return offset;
      }
    } else
     if (bagId.oidString.Equals("1.2.840.113549.1.12.10.1.3")) {
      offset = bagValue.DecodeWith(data,offset,new CertBag());
      if (!bagValue.complete) {
        return offset;
      }
    } else
     if (bagId.oidString.Equals("1.2.840.113549.1.12.10.1.1")) {
      offset = bagValue.DecodeWith(data,offset,new KeyBag());
      if (!bagValue.complete) {
        return offset;
      }
    } else {
      throw new EngineException(224,
               "Unrecognized Content-Type object identifier "
               + bagId.oidString);
    }

    // Attributes are looked for only while bytes remain. They are present when the next byte is 49
    // and absent otherwise, and the check runs only once.
    if (offset < data.Length) {
      if (!attributesChecked) {
        CheckAttributes(data,offset);
      }

      if (bagAttributes.IsConstructed()) {
        offset = bagAttributes.Decode(data,offset);
      }
    }

    offset = ReadEndOfContents(data,offset);
    return offset;
  }
  private void CheckAttributes(byte[] data, int offset) {
    if (ReadByte(data,offset) == 49) {
      bagAttributes.SetConstructed(true);
    } else {
      bagAttributes.SetConstructed(false);
    }

    attributesChecked = true;
  }
  private bool attributesChecked;
  internal BagIdentifier bagId = new BagIdentifier();
  internal TaggedElement bagValue = new TaggedElement(160);
  internal AttributeSet2 bagAttributes = new AttributeSet2();
}
internal class BagIdentifier : Asn1ObjectIdentifierElement {
  public BagIdentifier() {
  }
}
/// <summary>
/// The only child type that AttributeSet2 accepts when encoding and creates when decoding.
/// </summary>
internal class PkcsAttribute : Attribute2 {
  public PkcsAttribute() {
  }
}
/// <summary>
/// Set whose children must all be PkcsAttribute. EncodeTo throws with TypeMismatchErrorCode at the
/// first other child.
/// </summary>
internal class AttributeSet2 : Asn1ConstructedElement {
  public AttributeSet2() {
    expectedTag = 49;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    {
      for (int i = 0; i < children.Count; i++) {
        if (!(children[i] is PkcsAttribute)) {
          throw new EngineException(TypeMismatchErrorCode,"Type validation error in PKCS12AttrSet.");
        }

        ((PkcsAttribute)children[i]).EncodeTo(encoder);
      }
    }

    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override Asn1Element CreateChildElement() {
    return new PkcsAttribute();
  }
}
/// <summary>
/// Adds nothing to its base; SafeContents creates one as the bag value for its matching identifier.
/// </summary>
internal class KeyBag : CertificateRequestInfo {
  public KeyBag() {
  }
}
internal class ShroudedKeyBag : OidWithParameters {
  public ShroudedKeyBag() {
  }
}
/// <summary>
/// Two fields, encoded and decoded in fixed order. Decoding returns early if either is incomplete.
/// </summary>
internal class EncryptedData : Asn1Element {
  public EncryptedData() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    algorithm.EncodeTo(encoder);
    encryptedValue.EncodeTo(encoder);
    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override int DecodeContent(byte[] data,
                                      int offset) {
    offset = algorithm.Decode(data,offset);
    if (!algorithm.complete) {
      return offset;
    }

    offset = encryptedValue.Decode(data,offset);
    if (!encryptedValue.complete) {
      return offset;
    }

    offset = ReadEndOfContents(data,offset);
    return offset;
  }
  internal Asn1OctetStringElement algorithm = new Asn1OctetStringElement();
  internal Asn1IntegerElement encryptedValue = new Asn1IntegerElement();
}
/// <summary>
/// Pair of an identifier and a value under tag 160. Only one identifier is accepted; it decodes the
/// value as an X509CertificateBag, and any other throws error 224.
/// </summary>
internal class CertBag : Asn1Element {
  public CertBag() {
    expectedTag = 48;
  }
  public override void EncodeTo(BerCodec output) {
    BerCodec encoder = new BerCodec();
    certBagId.EncodeTo(encoder);
    certValue.EncodeTo(encoder);
    encoder.SetExplicitTag(expectedTag);
    output.WriteEncoded(encoder.EncodeToResult());
  }
  protected internal override int DecodeContent(byte[] data,
                                      int offset) {
    offset = certBagId.Decode(data,offset);
    if (!certBagId.complete) {
      return offset;
    }

    if (certBagId.oidString.Equals("1.2.840.113549.1.9.22.1")) {
      offset = certValue.DecodeWith(data,offset,new X509CertificateBag());
      if (!certValue.complete) {
        return offset;
      }
    } else {
      throw new EngineException(224,"Unrecognized Content-Type object identifier " + certBagId.oidString);
    }

    offset = ReadEndOfContents(data,offset);
    return offset;
  }
  internal CertBagIdentifier certBagId = new CertBagIdentifier();
  internal TaggedElement certValue = new TaggedElement(160);
}
internal class CertBagIdentifier : Asn1ObjectIdentifierElement {
  public CertBagIdentifier() {
  }
}
/// <summary>
/// Octet-string element used as the decoding target of CertBag's value.
/// </summary>
internal class X509CertificateBag : Asn1OctetStringElement {
  public X509CertificateBag() {
  }
}
}
