/*
 * Builds XML text as bytes, using a stack of open elements and a small state machine so that a
 * start tag stays open for attributes and is closed only when the next node, or the element's end,
 * is written. Each public writer has a synchronous and an asynchronous twin with the same logic,
 * and each first calls PrepareWrite or PrepareWriteAsync. That call picks the destination on first
 * use, checks that the new node is allowed in the current state, finishes any open start tag,
 * indents and then records the new state. Output goes to a file path, to a supplied stream or, if
 * neither is set, to an in-memory buffer. With namespaces enabled, xmlns declarations are
 * collected on the element stack and written out when the start tag closes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {
  internal class TextXmlWriter : ExpectSession {
    /// <summary>
    /// Codes carried by PdfException: ErrorInvalidState for a node written in the wrong state or
    /// for a prefix clash, ErrorInvalidName for names that SplitQualifiedName rejects.
    /// </summary>
    public const int ErrorGeneric2 = 400;
    public const int ErrorInvalidState = 401;
    public const int ErrorInvalidName = 402;

    /// <summary>
    /// Set only when the object given implements IErrorEvent; if it is never set, OnError reports
    /// nothing.
    /// </summary>
    private IErrorEvent _listener;
    /// <summary>
    /// Stream supplied by SetStream. SetFilePath clears it when given a non-empty path, and
    /// CloseStream clears it.
    /// </summary>
    private ByteStream _outputStream;
    /// <summary>
    /// Destination actually written to, chosen lazily by PrepareWrite when none is active; while it
    /// is null, bytes accumulate in _buffer.
    /// </summary>
    private ByteStream _activeStream;
    /// <summary>
    /// PrepareWrite and its callers use the literal numbers 0 to 9, so these values must stay in
    /// step with those switch cases.
    /// </summary>
    private const int StateNone = 0;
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
    /// Last node kind written. States 1 (start tag written) and 3 (attribute written) both mean the
    /// "&lt;name" text has no closing bracket yet.
    /// </summary>
    private int _state;
    /// <summary>
    /// Indent level. A start element raises it after its indent, and an end element lowers it
    /// before its indent, so a child sits one level deeper than its parent.
    /// </summary>
    private int _depth;
    /// <summary>
    /// False until the first bytes are written; WriteIndent checks it so the document never begins
    /// with a newline.
    /// </summary>
    private bool _hasOutput;
    private string _filePath = "";
    private string _indentChars = "\t";
    private string _newLineChars = "\r\n";
    private bool _closeOutput = true;
    /// <summary>
    /// Whether CloseStream closes _activeStream. It is true for a file opened here, and for a
    /// supplied stream it follows CloseOutput as it stood when that stream was first used.
    /// </summary>
    private bool _closeActiveStream = true;
    /// <summary>
    /// Holds output while neither a file path nor a stream is active; GetBufferedBytes returns its
    /// contents and Reset clears it.
    /// </summary>
    private ByteBuffer _buffer = new ByteBuffer();
    /// <summary>
    /// Open elements as XmlElementNode objects, each carrying its namespace declarations; start
    /// element pushes and end element pops.
    /// </summary>
    private ObjectStack _elements = new ObjectStack();
    private char _quoteChar = '"';
    private bool _namespacesEnabled = true;

    /// <summary>
    /// Sets the charset to UTF-8, which encodes all written text and is the name WriteStartDocument
    /// reports.
    /// </summary>
    public TextXmlWriter(object listener, object owner) : base(owner) {
      if (listener is IErrorEvent) {
        _listener = (IErrorEvent) listener;
      }
      ApplyCharset("utf-8");
    }

    public void SetListener(object listener) {
      if (listener is IErrorEvent) {
        _listener = (IErrorEvent) listener;
      }
    }

    public string GetFilePath() {
      return _filePath;
    }

    /// <summary>
    /// A non-empty path drops any supplied stream. Null is stored as "" and leaves the stream in
    /// place. PrepareWrite opens a destination only when none is active, so a new path is used only
    /// after CloseStream.
    /// </summary>
    public void SetFilePath(string path) {
      _filePath = (path != null) ? path : "";
      if (_filePath.Length > 0) {
        _outputStream = null;
      }
    }

    public string GetIndentChars() {
      return _indentChars;
    }

    public void SetIndentChars(string chars) {
      _indentChars = (chars != null) ? chars : "";
    }

    public string GetNewLineChars() {
      return _newLineChars;
    }

    public void SetNewLineChars(string chars) {
      _newLineChars = (chars != null) ? chars : "";
    }

    public bool GetCloseOutput() {
      return _closeOutput;
    }

    public void SetCloseOutput(bool close) {
      _closeOutput = close;
    }

    public bool GetNamespacesEnabled() {
      return _namespacesEnabled;
    }

    public void SetNamespacesEnabled(bool enabled) {
      _namespacesEnabled = enabled;
    }

    public char GetQuoteChar() {
      return _quoteChar;
    }

    public void SetQuoteChar(char quote) {
      _quoteChar = quote;
    }

    /// <summary>
    /// Contains only the bytes written while no file or stream was active.
    /// </summary>
    public byte[] GetBufferedBytes() {
      return _buffer.ToArray();
    }

    /// <summary>
    /// Counts open elements, which can differ from the indent level kept in _depth.
    /// </summary>
    public int GetElementDepth() {
      return _elements.GetCount();
    }

    /// <summary>
    /// Handles the keys "CloseStream" and "QuoteChar". A bare key returns the current value as
    /// text, and a key with a value sets it; QuoteChar takes only the first character of the value.
    /// Any other key goes to the base class.
    /// </summary>
    protected internal override async Task<string> ProcessConfigAsync(ConfigLine line) {
      string result;
      if (line.HasName("CloseStream")) {
        if (line.IsBareKey()) {
          result = GetCloseOutput().ToString() + "";
        }
        else {
          SetCloseOutput(line.GetBoolValue());
          result = "";
        }
      }
      else if (line.HasName("QuoteChar")) {
        if (line.IsBareKey()) {
          result = GetQuoteChar().ToString() + "";
        }
        else {
          SetQuoteChar(line.GetValue() [0]);
          result = "";
        }
      }
      else {
        result = await base.ProcessConfigAsync(line);
      }
      return result;
    }

    /// <summary>
    /// Unlike Close, writes no end tags for open elements. It drops them, ignores errors from
    /// closing the stream and empties the buffer, so a new document can be started.
    /// </summary>
    public void Reset() {
      try {
        CloseStream();
      }
      catch (PdfException) {
      }
      _buffer.Clear();
      _elements.Clear();
      _state = 0;
      _depth = 0;
      _hasOutput = false;
    }

    /// <summary>
    /// Writes an end tag for each open element and then closes the stream. The first error is kept,
    /// the state is reset in any case, and that error is rethrown at the end, so a failed end tag
    /// still lets the stream be closed.
    /// </summary>
    public async Task CloseAsync() {
      PdfException error = null;
      try {
        while (_elements.GetCount() > 0) {
          await WriteEndElementAsync();
        }
      }
      catch (PdfException ex) {
        error = ex;
      }
      try {
        CloseStream();
      }
      catch (PdfException ex) {
        if (error == null) {
          error = ex;
        }
      }
      _elements.Clear();
      _state = 0;
      _depth = 0;
      if (error != null) {
        throw error;
      }
    }

    /// <summary>
    /// Synchronous twin of CloseAsync, with the same order for end tags, closing and error
    /// handling.
    /// </summary>
    public void Close() {
      PdfException error = null;
      try {
        while (_elements.GetCount() > 0) {
          WriteEndElement();
        }
      }
      catch (PdfException ex) {
        error = ex;
      }
      try {
        CloseStream();
      }
      catch (PdfException ex) {
        if (error == null) {
          error = ex;
        }
      }
      _elements.Clear();
      _state = 0;
      _depth = 0;
      if (error != null) {
        throw error;
      }
    }

    /// <summary>
    /// A non-null stream clears the file path so that the stream is used instead of a file. Like a
    /// new path, it is picked up only when no destination is active.
    /// </summary>
    public async Task SetStreamAsync(ByteStream stream) {
      _outputStream = stream;
      if (_outputStream != null) {
        _filePath = "";
      }
    }

    public void SetStream(ByteStream stream) {
      _outputStream = stream;
      if (_outputStream != null) {
        _filePath = "";
      }
    }

    /// <summary>
    /// Flushes only a supplied stream, not a file opened from the path and not the buffer; IO
    /// errors are wrapped in PdfException.
    /// </summary>
    public async Task FlushAsync() {
      if (_outputStream != null) {
        try {
          await _outputStream.FlushAsync();
        }
        catch (IOException ex) {
          throw new PdfException(ex);
        }
      }
    }

    public void Flush() {
      if (_outputStream != null) {
        try {
          _outputStream.Flush();
        }
        catch (IOException ex) {
          throw new PdfException(ex);
        }
      }
    }

    /// <summary>
    /// Null or empty text writes nothing. Otherwise the text goes unescaped between "&lt;?" and
    /// "?&gt;", on its own indented line.
    /// </summary>
    public async Task WriteProcessingInstructionAsync(string text) {
      if ((text != null) && (text.Length > 0)) {
        await PrepareWriteAsync(9);
        await WriteTextAsync("<?" + text + "?>");
      }
    }

    public void WriteProcessingInstruction(string text) {
      if ((text != null) && (text.Length > 0)) {
        PrepareWrite(9);
        WriteText("<?" + text + "?>");
      }
    }

    /// <summary>
    /// The name is checked and split before anything is written. The element is pushed before the
    /// namespace lookup so that the lookup also searches its own declarations. The first element on
    /// an empty stack gets an entry binding the empty prefix to the empty URI, marked implicit so
    /// it is never written as an attribute. If no declaration in scope matches the prefix and URI,
    /// one is added to the new element and written when the tag closes.
    /// </summary>
    public async Task WriteStartElementAsync(string qualifiedName, string namespaceUri) {
      string[] localNames = new string[1];
      string[] prefixes = new string[1];
      SplitQualifiedName(qualifiedName, prefixes, localNames);
      await PrepareWriteAsync(1);
      XmlElementNode element = new XmlElementNode(prefixes[0], localNames[0], namespaceUri);
      if (_elements.IsEmpty()) {
        element.AddAttribute("", "").SetImplicit(true);
      }
      _elements.Push(element);
      if (_namespacesEnabled && (FindNamespace(prefixes[0], namespaceUri, true) == null)) {
        element.AddAttribute(prefixes[0], namespaceUri);
      }
      // The start tag is left open here, so attributes can follow until the next write closes it.
      await WriteTextAsync("<" + qualifiedName);
    }

    public void WriteStartElement(string qualifiedName, string namespaceUri) {
      string[] localNames = new string[1];
      string[] prefixes = new string[1];
      SplitQualifiedName(qualifiedName, prefixes, localNames);
      PrepareWrite(1);
      XmlElementNode element = new XmlElementNode(prefixes[0], localNames[0], namespaceUri);
      if (_elements.IsEmpty()) {
        element.AddAttribute("", "").SetImplicit(true);
      }
      _elements.Push(element);
      if (_namespacesEnabled && (FindNamespace(prefixes[0], namespaceUri, true) == null)) {
        element.AddAttribute(prefixes[0], namespaceUri);
      }
      WriteText("<" + qualifiedName);
    }

    /// <summary>
    /// PrepareWrite writes the end tag, or " /&gt;" while the start tag is still open, using the
    /// top element, so the pop has to come after it. Example with a tab indent: start "a", start
    /// "b", end, end gives "&lt;a&gt;", newline, tab, "&lt;b /&gt;", newline, "&lt;/a&gt;".
    /// </summary>
    public async Task WriteEndElementAsync() {
      await PrepareWriteAsync(2);
      _elements.Pop();
    }

    public void WriteEndElement() {
      PrepareWrite(2);
      _elements.Pop();
    }

    /// <summary>
    /// If the text is null or empty, WriteString writes nothing and the element self-closes.
    /// </summary>
    public async Task WriteElementStringAsync(string qualifiedName, string namespaceUri, string text) {
      await WriteStartElementAsync(qualifiedName, namespaceUri);
      await WriteStringAsync(text);
      await WriteEndElementAsync();
    }

    public void WriteElementString(string qualifiedName, string namespaceUri, string text) {
      WriteStartElement(qualifiedName, namespaceUri);
      WriteString(text);
      WriteEndElement();
    }

    /// <summary>
    /// With namespaces disabled, the attribute is written straight away, without PrepareWrite or
    /// its state check. Otherwise "xml:" attributes are written without namespace bookkeeping.
    /// "xmlns" and "xmlns:p" are not written here; they are recorded on the current element, unless
    /// the same mapping is already in scope, and written when the tag closes. Other attributes are
    /// written at once. One with a prefix or a URI then gets a strict mapping check: an unprefixed
    /// one borrows the element's prefix, and a clashing mapping on the current element throws.
    /// </summary>
    public async Task WriteAttributeStringAsync(string name, string namespaceUri, string value) {
      if (!_namespacesEnabled) {
        await WriteTextAsync(" " + name + "=");
        await WriteQuotedAsync(value);
        return;
      }
      string[] localNames = new string[1];
      string[] prefixes = new string[1];
      SplitQualifiedName(name, prefixes, localNames);
      await PrepareWriteAsync(3);
      if (IsXmlPrefix(prefixes[0], localNames[0])) {
        await WriteTextAsync(" " + name + "=");
        await WriteQuotedAsync(value);
        return;
      }
      if (IsNamespaceDeclaration(prefixes, localNames)) {
        if (FindNamespace(localNames[0], value, true) == null) {
          ((XmlElementNode) _elements.Peek()).AddAttribute(localNames[0], value);
        }
      }
      else {
        await WriteTextAsync(" " + name + "=");
        await WriteQuotedAsync(value);
        if (!IsNullOrEmpty(prefixes[0]) || !IsNullOrEmpty(namespaceUri)) {
          if (IsNullOrEmpty(prefixes[0])) {
            prefixes[0] = ((XmlElementNode) _elements.Peek()).prefix;
          }
          if (FindNamespace(prefixes[0], namespaceUri, false) == null) {
            ((XmlElementNode) _elements.Peek()).AddAttribute(prefixes[0], namespaceUri);
          }
        }
      }
    }

    /// <summary>
    /// Synchronous twin of WriteAttributeStringAsync, with the same branch order.
    /// </summary>
    public void WriteAttributeString(string name, string namespaceUri, string value) {
      if (!_namespacesEnabled) {
        WriteText(" " + name + "=");
        WriteQuoted(value);
        return;
      }
      string[] localNames = new string[1];
      string[] prefixes = new string[1];
      SplitQualifiedName(name, prefixes, localNames);
      PrepareWrite(3);
      if (IsXmlPrefix(prefixes[0], localNames[0])) {
        WriteText(" " + name + "=");
        WriteQuoted(value);
        return;
      }
      if (IsNamespaceDeclaration(prefixes, localNames)) {
        if (FindNamespace(localNames[0], value, true) == null) {
          ((XmlElementNode) _elements.Peek()).AddAttribute(localNames[0], value);
        }
      }
      else {
        WriteText(" " + name + "=");
        WriteQuoted(value);
        if (!IsNullOrEmpty(prefixes[0]) || !IsNullOrEmpty(namespaceUri)) {
          if (IsNullOrEmpty(prefixes[0])) {
            prefixes[0] = ((XmlElementNode) _elements.Peek()).prefix;
          }
          if (FindNamespace(prefixes[0], namespaceUri, false) == null) {
            ((XmlElementNode) _elements.Peek()).AddAttribute(prefixes[0], namespaceUri);
          }
        }
      }
    }

    /// <summary>
    /// Escapes the content. State 4 flags the element so that its later children and its end tag
    /// get no indent, which keeps mixed content on one line.
    /// </summary>
    public async Task WriteStringAsync(string text) {
      if ((text != null) && (text.Length > 0)) {
        await PrepareWriteAsync(4);
        await WriteChunkAsync(text, true);
      }
    }

    public void WriteString(string text) {
      if ((text != null) && (text.Length > 0)) {
        PrepareWrite(4);
        WriteChunk(text, true);
      }
    }

    /// <summary>
    /// Writes the text unescaped. Inside an element it turns off indenting, as text content does.
    /// </summary>
    public async Task WriteRawAsync(string text) {
      if ((text != null) && (text.Length > 0)) {
        await PrepareWriteAsync(8);
        await WriteChunkAsync(text, false);
      }
    }

    public void WriteRaw(string text) {
      if ((text != null) && (text.Length > 0)) {
        PrepareWrite(8);
        WriteChunk(text, false);
      }
    }

    /// <summary>
    /// Escapes the comment text and writes it between "&lt;!-- " and " --&gt;" on its own indented
    /// line.
    /// </summary>
    public async Task WriteCommentAsync(string text) {
      if ((text != null) && (text.Length > 0)) {
        await PrepareWriteAsync(5);
        await WriteTextAsync("<!-- ");
        await WriteChunkAsync(text, true);
        await WriteTextAsync(" -->");
      }
    }

    public void WriteComment(string text) {
      if ((text != null) && (text.Length > 0)) {
        PrepareWrite(5);
        WriteText("<!-- ");
        WriteChunk(text, true);
        WriteText(" -->");
      }
    }

    /// <summary>
    /// Writes the text unescaped inside a CDATA section. Like text content, it turns off indenting
    /// for the rest of the element.
    /// </summary>
    public async Task WriteCDataAsync(string text) {
      if ((text != null) && (text.Length > 0)) {
        await PrepareWriteAsync(6);
        await WriteChunkAsync("<![CDATA[" + text + "]]>", false);
      }
    }

    public void WriteCData(string text) {
      if ((text != null) && (text.Length > 0)) {
        PrepareWrite(6);
        WriteChunk("<![CDATA[" + text + "]]>", false);
      }
    }

    /// <summary>
    /// Allowed only before any node (state 0) or after an end element (state 2). The encoding
    /// attribute gives the current charset name, and standalone is always "yes" when requested.
    /// </summary>
    public async Task WriteStartDocumentAsync(string version, bool hasEncoding, bool hasStandalone) {
      await PrepareWriteAsync(7);
      await WriteTextAsync("<?xml version=");
      await WriteQuotedAsync(version);
      if (hasEncoding) {
        await WriteTextAsync(" encoding=");
        await WriteQuotedAsync(CharsetState.GetCharsetName());
      }
      if (hasStandalone) {
        await WriteTextAsync(" standalone=");
        await WriteQuotedAsync("yes");
      }
      await WriteTextAsync("?>");
    }

    public void WriteStartDocument(string version, bool hasEncoding, bool hasStandalone) {
      PrepareWrite(7);
      WriteText("<?xml version=");
      WriteQuoted(version);
      if (hasEncoding) {
        WriteText(" encoding=");
        WriteQuoted(CharsetState.GetCharsetName());
      }
      if (hasStandalone) {
        WriteText(" standalone=");
        WriteQuoted("yes");
      }
      WriteText("?>");
    }

    private bool IsNullOrEmpty(string value) {
      return (value == null) || (value.Length == 0);
    }

    /// <summary>
    /// Results come back through the one-element arrays. The name is split at its first colon, and
    /// both parts must be valid names. Example: "ds:Signature" gives prefix "ds" and local name
    /// "Signature", while ":x" (colon at position 0) and "a:" (empty local part) throw
    /// ErrorInvalidName.
    /// </summary>
    private void SplitQualifiedName(string name, string[] prefixes, string[] localNames) {
      prefixes[0] = "";
      localNames[0] = name;
      bool valid = false;
      int colon = name.IndexOf(':');
      if (colon > 0) {
        prefixes[0] = StringUtil.Substring(name, 0, colon);
        localNames[0] = StringUtil.SubstringFrom(name, colon + 1);
        valid = IsValidName(prefixes[0]);
        valid = valid && IsValidName(localNames[0]);
      }
      else if (colon < 0) {
        valid = IsValidName(localNames[0]);
      }
      if (!valid) {
        throw new PdfException(ErrorInvalidName, "Invalid XML name: \"" + name + "\".");
      }
    }

    /// <summary>
    /// A valid name starts with a letter, as judged by XmlStreamParser, and goes on with digits or
    /// name characters; an empty name is rejected.
    /// </summary>
    private bool IsValidName(string name) {
      if (name.Length == 0) {
        return false;
      }
      if (!XmlStreamParser.IsLetterChar(name[0])) {
        return false;
      }
      for (int i = 1; i < name.Length; i++) {
        if (!XmlStreamParser.IsDigitOrNameChar(name[i])) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// "xmlns:p" declares prefix p. A bare "xmlns" declares the default namespace, so the local
    /// name is rewritten to "" and the caller then uses it as the prefix.
    /// </summary>
    private bool IsNamespaceDeclaration(string[] prefixes, string[] localNames) {
      if (prefixes[0].Equals("xmlns")) {
        return true;
      }
      if ((prefixes[0].Length == 0) && localNames[0].Equals("xmlns")) {
        localNames[0] = "";
        return true;
      }
      return false;
    }

    /// <summary>
    /// Only the prefix is checked; the local name is ignored.
    /// </summary>
    private bool IsXmlPrefix(string prefix, string localName) {
      return prefix.Equals("xml");
    }

    /// <summary>
    /// Picks the destination on first use: a file path is opened through a buffered writer and is
    /// always closed later; otherwise a supplied stream is used and closed only if CloseOutput
    /// allows; otherwise nothing is opened and bytes go to the buffer. An open start tag is then
    /// closed with "&gt;" for states 1, 4, 5, 6, 8 and 9, while an end element self-closes it
    /// instead. The state is recorded last, so a throw keeps the old state.
    /// </summary>
    private void PrepareWrite(int newState) {
      if (_activeStream == null) {
        if (_filePath.Length > 0) {
          try {
            _activeStream = ByteStream.Wrap(new BufferedByteSink(ByteStream.FromWriter(new CertFileWriter(_filePath))));
            _closeActiveStream = true;
            _hasOutput = false;
          }
          catch (IOException) {
            string message = "Cannot open file \"" + _filePath + "\".";
            throw new PdfException(ErrorOutOfMemory, message);
          }
        }
        else if (_outputStream != null) {
          _activeStream = _outputStream;
          _closeActiveStream = _closeOutput;
          _hasOutput = false;
        }
      }
      // Read before any push or pop, so for an end element this is the element being closed.
      var current = _elements.IsEmpty() ? null : (XmlElementNode) _elements.Peek();
      switch (newState) {
      case 1:
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(false);
        }
        WriteIndent();
        _depth++;
        break;
      case 2:
        if (_elements.IsEmpty()) {
          throw new PdfException(ErrorInvalidState, "No elements are currently open.");
        }
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(true);
          _depth--;
        }
        else {
          _depth--;
          WriteIndent();
          WriteText("</" + current.GetQualifiedName() + ">");
        }
        break;
      case 4:
        if (_elements.IsEmpty()) {
          throw new PdfException(ErrorInvalidState, "Can't write content text here.");
        }
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(false);
        }
        // The flag stops WriteIndent for this element's later children and its end tag, so no
        // whitespace is added to text content.
        current.IsEmptyElement = true;
        break;
      case 3:
        if ((_state != 1) && (_state != 3)) {
          throw new PdfException(ErrorInvalidState, "Attributes cannot be written at this time.");
        }
        break;
      case 5:
      case 9:
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(false);
        }
        WriteIndent();
        break;
      case 6:
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(false);
        }
        current.IsEmptyElement = true;
        break;
      case 7:
        if ((_state != 0) && (_state != 2)) {
          throw new PdfException(ErrorInvalidState, "Cannot write an XML declaration at this time.");
        }
        break;
      case 8:
        if ((_state == 1) || (_state == 3)) {
          CloseStartTag(false);
        }
        if (current != null) {
          current.IsEmptyElement = true;
        }
        break;
      }
      _state = newState;
    }

    /// <summary>
    /// Asynchronous twin of PrepareWrite, with the same checks in the same order.
    /// </summary>
    private async Task PrepareWriteAsync(int newState) {
      if (_activeStream == null) {
        if (_filePath.Length > 0) {
          try {
            _activeStream = ByteStream.Wrap(new BufferedByteSink(ByteStream.FromWriter(new CertFileWriter(_filePath))));
            _closeActiveStream = true;
            _hasOutput = false;
          }
          catch (IOException) {
            string message = "Cannot open file \"" + _filePath + "\".";
            throw new PdfException(ErrorOutOfMemory, message);
          }
        }
        else if (_outputStream != null) {
          _activeStream = _outputStream;
          _closeActiveStream = _closeOutput;
          _hasOutput = false;
        }
      }
      var current = _elements.IsEmpty() ? null : (XmlElementNode) _elements.Peek();
      switch (newState) {
      case 1:
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(false);
        }
        await WriteIndentAsync();
        _depth++;
        break;
      case 2:
        if (_elements.IsEmpty()) {
          throw new PdfException(ErrorInvalidState, "No elements are currently open.");
        }
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(true);
          _depth--;
        }
        else {
          _depth--;
          await WriteIndentAsync();
          await WriteTextAsync("</" + current.GetQualifiedName() + ">");
        }
        break;
      case 4:
        if (_elements.IsEmpty()) {
          throw new PdfException(ErrorInvalidState, "Can't write content text here.");
        }
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(false);
        }
        current.IsEmptyElement = true;
        break;
      case 3:
        if ((_state != 1) && (_state != 3)) {
          throw new PdfException(ErrorInvalidState, "Attributes cannot be written at this time.");
        }
        break;
      case 5:
      case 9:
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(false);
        }
        await WriteIndentAsync();
        break;
      case 6:
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(false);
        }
        current.IsEmptyElement = true;
        break;
      case 7:
        if ((_state != 0) && (_state != 2)) {
          throw new PdfException(ErrorInvalidState, "Cannot write an XML declaration at this time.");
        }
        break;
      case 8:
        if ((_state == 1) || (_state == 3)) {
          await CloseStartTagAsync(false);
        }
        if (current != null) {
          current.IsEmptyElement = true;
        }
        break;
      }
      _state = newState;
    }

    /// <summary>
    /// Writes each pending namespace declaration of the top element as xmlns or xmlns:p and then
    /// marks it implicit, so it is never written twice. With namespaces disabled, only the closing
    /// bracket is written. selfClosing chooses " /&gt;" over "&gt;".
    /// </summary>
    private void CloseStartTag(bool selfClosing) {
      XmlElementNode element = (XmlElementNode) _elements.Peek();
      if (!_namespacesEnabled) {
        WriteText(selfClosing ? " />" : ">");
        return;
      }
      for (int i = 0; i < element.attributes.Count; i++) {
        NamespaceDeclaration declaration = (NamespaceDeclaration) element.attributes[i];
        if (!declaration.IsImplicit()) {
          declaration.SetImplicit(true);
          WriteText(" xmlns");
          if (declaration.GetPrefix().Length > 0) {
            WriteText(":" + declaration.GetPrefix());
          }
          WriteText("=");
          WriteQuoted(declaration.GetNamespaceUri());
        }
      }
      WriteText(selfClosing ? " />" : ">");
    }

    private async Task CloseStartTagAsync(bool selfClosing) {
      XmlElementNode element = (XmlElementNode) _elements.Peek();
      if (!_namespacesEnabled) {
        await WriteTextAsync(selfClosing ? " />" : ">");
        return;
      }
      for (int i = 0; i < element.attributes.Count; i++) {
        NamespaceDeclaration declaration = (NamespaceDeclaration) element.attributes[i];
        if (!declaration.IsImplicit()) {
          declaration.SetImplicit(true);
          await WriteTextAsync(" xmlns");
          if (declaration.GetPrefix().Length > 0) {
            await WriteTextAsync(":" + declaration.GetPrefix());
          }
          await WriteTextAsync("=");
          await WriteQuotedAsync(declaration.GetNamespaceUri());
        }
      }
      await WriteTextAsync(selfClosing ? " />" : ">");
    }

    /// <summary>
    /// Walks the open elements in PeekAt order and stops at the first one that declares the prefix.
    /// If its URI matches, that declaration is returned. If the URI differs, null is returned so
    /// the caller adds a new mapping, except that strict mode throws when the clash is at index 0.
    /// If no element declares the prefix, the result is also null.
    /// </summary>
    private NamespaceDeclaration FindNamespace(string prefix, string namespaceUri, bool lenient) {
      for (int i = 0; i < _elements.GetCount(); i++) {
        NamespaceDeclaration declaration = ((XmlElementNode) _elements.PeekAt(i)).FindAttribute(prefix);
        if (declaration != null) {
          if (declaration.MatchesNamespaceUri(namespaceUri)) {
            return declaration;
          }
          if ((i == 0) && !lenient) {
            string message = "The prefix \"" + prefix + "\" cannot be mapped to namespace \"" + namespaceUri + "\" because it has already been mapped to \"" + declaration.GetNamespaceUri() + "\".";
            throw new PdfException(ErrorInvalidState, message);
          }
          return null;
        }
      }
      return null;
    }

    /// <summary>
    /// Writes the newline and then one indent string per level of _depth. Nothing is written before
    /// the first output, or inside an element flagged by text, CDATA or raw content.
    /// </summary>
    private void WriteIndent() {
      if (!_hasOutput) {
        return;
      }
      if (!_elements.IsEmpty() && ((XmlElementNode) _elements.Peek()).IsEmptyElement) {
        return;
      }
      if (_newLineChars.Length > 0) {
        WriteText(_newLineChars);
      }
      if (_indentChars.Length > 0) {
        for (int i = 0; i < _depth; i++) {
          WriteText(_indentChars);
        }
      }
    }

    /// <summary>
    /// Applies the same rule as WriteIndent, with its two skip tests joined into one condition.
    /// </summary>
    private async Task WriteIndentAsync() {
      if (_hasOutput && (_elements.IsEmpty() || !((XmlElementNode) _elements.Peek()).IsEmptyElement)) {
        if (_newLineChars.Length > 0) {
          await WriteTextAsync(_newLineChars);
        }
        if (_indentChars.Length > 0) {
          for (int i = 0; i < _depth; i++) {
            await WriteTextAsync(_indentChars);
          }
        }
      }
    }

    /// <summary>
    /// The value is escaped for both kinds of quote, so with ' or " as the quote character the
    /// value cannot end the attribute early.
    /// </summary>
    private void WriteQuoted(string value) {
      WriteText(_quoteChar.ToString() + Escape(value) + _quoteChar.ToString());
    }

    private async Task WriteQuotedAsync(string value) {
      await WriteTextAsync(_quoteChar.ToString() + Escape(value) + _quoteChar.ToString());
    }

    private void WriteText(string text) {
      WriteChunk(text, false);
    }

    private async Task WriteTextAsync(string text) {
      await WriteChunkAsync(text, false);
    }

    /// <summary>
    /// Encodes the text with the current charset. Null or empty text writes nothing and leaves
    /// _hasOutput unchanged.
    /// </summary>
    private void WriteChunk(string text, bool escape) {
      if ((text != null) && (text.Length > 0)) {
        string output = escape ? Escape(text) : text;
        WriteBytes(CharsetState.GetBytes(output));
      }
    }

    private async Task WriteChunkAsync(string text, bool escape) {
      if ((text != null) && (text.Length > 0)) {
        string output = escape ? Escape(text) : text;
        await WriteBytesAsync(CharsetState.GetBytes(output));
      }
    }

    /// <summary>
    /// Marks output as started even when buffering, so buffered text is indented too. IO failures
    /// are raised as PdfException.
    /// </summary>
    private void WriteBytes(byte[] bytes) {
      _hasOutput = true;
      if (_activeStream != null) {
        try {
          _activeStream.Write(bytes, 0, bytes.Length);
        }
        catch (IOException ex) {
          throw new PdfException(ex);
        }
      }
      else {
        _buffer.Append(bytes);
      }
    }

    private async Task WriteBytesAsync(byte[] bytes) {
      _hasOutput = true;
      if (_activeStream != null) {
        try {
          await _activeStream.WriteAsync(bytes, 0, bytes.Length);
        }
        catch (IOException ex) {
          throw new PdfException(ex);
        }
      }
      else {
        _buffer.Append(bytes);
      }
    }

    /// <summary>
    /// Closes the stream only if _closeActiveStream allows. Both stream fields are cleared in any
    /// case, so a supplied stream has to be set again, while a file path stays set and PrepareWrite
    /// reopens it on the next write. A close failure is thrown only after the fields are cleared.
    /// </summary>
    private void CloseStream() {
      PdfException error = null;
      if (_closeActiveStream && (_activeStream != null)) {
        try {
          _activeStream.Close();
        }
        catch (IOException ex) {
          error = new PdfException(ex);
        }
      }
      _outputStream = _activeStream = null;
      _hasOutput = false;
      if (error != null) {
        throw error;
      }
    }

    private string Escape(string text) {
      // Ampersands are replaced first; doing it later would turn the "&" of "&lt;" and the other
      // entities into "&amp;lt;". Example: "a<b&c" becomes "a&lt;b&amp;c".
      text = text.Replace("&", "&amp;");
      text = text.Replace("<", "&lt;");
      text = text.Replace(">", "&gt;");
      text = text.Replace("\"", "&quot;");
      text = text.Replace("'", "&apos;");
      return text;
    }

    /// <summary>
    /// Passes the error to the listener if one was set; without one, nothing is reported.
    /// </summary>
    public override void OnError(int code, string message) {
      if (_listener != null) {
        _listener.ReportFault(code, message);
      }
    }
  }
}
