/*
 * Writes JSON token by token and also reads JSON through a JsonReader it owns. The writer keeps a
 * WriterStateStack that decides which token may come next. It inserts commas and pretty-print
 * indentation, and sends text either to a byte stream or file or to an in-memory StringBuilder.
 * Input is read from a file, a caller-supplied stream or a text string, in chunks passed to the
 * reader. Most query and option members forward to that reader. Event-style members forward to an
 * owner that implements IPageLabelOps, and do nothing when there is none. Config lines are handled
 * by ProcessConfigAsync, which reads or sets options by name.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PdfSigning {
    /// <summary>
    /// Each public operation comes as a synchronous and an asynchronous twin with the same steps.
    /// Several async members contain no await, so they run synchronously and return an already
    /// completed task.
    /// </summary>
    internal class JsonStreamWriter : ExpectSession, IAsyncFileOps {
        /// <summary>
        /// The state values below are what WriterStateStack.CurrentState returns. ValidateToken and
        /// WriteToken compare against the same numbers written as literals. 0 is the start, before
        /// any token of a document has been written.
        /// </summary>
        public const int StateStart = 0;


        /// <summary>
        /// In state 1 an object is open and waiting for a property name or its closing brace. It is
        /// set right after a StartObject, and set again after each property value completes.
        /// </summary>
        public const int StateProperty = 1;


        /// <summary>
        /// In state 2 a property name has been written and its value is awaited. WriteToken
        /// prefixes the value with a single space instead of a newline and indentation.
        /// </summary>
        public const int StatePropertyValue = 2;


        /// <summary>
        /// In state 3 an array is open. Values and nested objects or arrays may follow, and a comma
        /// is written before each once the scope's item count is above zero.
        /// </summary>
        public const int StateArray = 3;


        /// <summary>
        /// WriteToken sets value 4 when the outermost scope closes or a top-level value is written,
        /// and then closes the output. ValidateToken rejects every token in this state. Flush only
        /// passes in this state, unless the stack is empty.
        /// </summary>
        public const int StateObject = 4;


        public const int StateArrayValue = 5;


        public const int StateEnd = 6;


        /// <summary>
        /// Token kinds are passed to WriteToken and ValidateToken as these literal numbers. Kinds 5
        /// to 9 count as values, which decides comma placement, item counting and state changes.
        /// </summary>
        private const int TokenStartObject = 0;


        private const int TokenEndObject = 1;


        private const int TokenStartArray = 2;


        private const int TokenEndArray = 3;


        private const int TokenProperty = 4;


        private const int TokenString = 5;


        private const int TokenNumber = 6;


        private const int TokenBool = 7;


        private const int TokenNull = 8;


        /// <summary>
        /// A raw token is written exactly as given, with no quoting, escaping or validation.
        /// WriteValue also maps value types 0, 1, 6 and any unknown type to this kind.
        /// </summary>
        private const int TokenRaw = 9;


        /// <summary>
        /// The reader's InputFormat is compared with 0 in ReadInput. Only format 0 may be combined
        /// with BuildDom.
        /// </summary>
        public const int FormatSingle = 0;


        public const int FormatLines = 1;


        public const int FormatSequence = 2;


        /// <summary>
        /// WriteToken pushes scope 0 for an object and scope 1 for an array onto the state stack.
        /// </summary>
        public const int ScopeObject = 0;


        public const int ScopeArray = 1;


        public const int ScopeProperty = 2;


        public const int ScopeValue = 3;


        public const int ScopeClosed = 4;

        /// <summary>
        /// Parser and document model that every reading, querying and XPath member delegates to. It
        /// is created in the constructor with this instance and SyncRoot, and disposed in
        /// DisposeCore.
        /// </summary>
        private JsonReader _reader;

        private bool _finished;

        /// <summary>
        /// Decided per read in ReadInput: true for a file opened here, otherwise the
        /// CloseInputStreamAfterProcess setting. The finally block reads it to decide whether to
        /// close the input stream.
        /// </summary>
        private bool _closeInput;

        /// <summary>
        /// Decided in OpenOutput the same way as _closeInput. CloseOutput and CloseOutputAsync read
        /// it to decide whether to close the stream and clear the field.
        /// </summary>
        private bool _closeOutput;

        private App.Core.ByteStream _inputStream;

        /// <summary>
        /// When null, written text goes to _output instead. CloseOutput sets it back to null after
        /// closing, so later documents fall back to the buffer unless a stream or file is supplied
        /// again.
        /// </summary>
        private App.Core.ByteStream _outputStream;

        /// <summary>
        /// Set only through the PrettyPrint config line. It selects indented writing in WriteToken
        /// and the indented text in FinishOutput.
        /// </summary>
        private bool _prettyPrint;

        /// <summary>
        /// Target of OnError and the event-style members. It stays null when the owner does not
        /// implement IPageLabelOps, and those members then do nothing.
        /// </summary>
        private IPageLabelOps _listener;

        private string _inputText = "";

        /// <summary>
        /// In-memory destination used when no output stream is set. OpenOutput empties it at the
        /// start of each written document, so it holds one document at a time.
        /// </summary>
        private System.Text.StringBuilder _output = new System.Text.StringBuilder();

        private string _inputFile = "";

        private string _outputFile = "";

        private bool _closeInputStreamAfterProcess = true;

        private bool _closeOutputStreamAfterProcess = true;

        private string _xPath = "";

        private bool _emitDeclaration = true;

        /// <summary>
        /// Both escape flags are passed to JsonReader.EscapeString for every property name and
        /// string value that WriteToken writes.
        /// </summary>
        private bool _escape8BitAscii = true;

        private bool _escapeForwardSlashes = true;

        /// <summary>
        /// Tracks open scopes, the current writer state and per-scope item counts. Reset and
        /// ResetAsync clear it, which lets a new document start after state 4.
        /// </summary>
        private WriterStateStack _stateStack = new WriterStateStack();
        /// <summary>
        /// The constructor fixes the charset to UTF-8 before Reset. Any PdfException from that
        /// first Reset is swallowed, so construction does not fail on it.
        /// </summary>
        public JsonStreamWriter(object owner, object config) : base(config) {
            if (owner is IPageLabelOps) {
                _listener = (IPageLabelOps)owner;
            }

            _reader = new JsonReader(this, SyncRoot);
            CharsetState.SetCharset("UTF-8");
            try {
                Reset();
            } catch (PdfException) {
            }
        }
        public bool IsBuildDom() {
            return _reader.IsBuildDom();
        }

        public void SetBuildDom(bool value) {
            _reader.SetBuildDom(value);
        }

        public string GetInputText() {
            return _inputText;
        }

        public void SetInputText(string value) {
            _inputText = value;
        }

        /// <summary>
        /// Returns the text written so far without clearing it. It is only meaningful when no
        /// output stream or output file is in use.
        /// </summary>
        public string GetOutput() {
            return _output.ToString();
        }

        /// <summary>
        /// Returns the buffered output and, when clear is true, empties the same builder by setting
        /// its length to zero. The next write then starts from empty.
        /// </summary>
        public string ReadOutput(bool clear) {
            string result = _output.ToString();
            if (clear) {
                _output.Length = 0;
            }


            return result;
        }

        /// <summary>
        /// Replaces the builder rather than clearing it. Any later write at state 0 goes through
        /// OpenOutput, which empties it again when no stream or file is set.
        /// </summary>
        public void SetOutput(string value) {
            _output = new System.Text.StringBuilder();
            _output.Append(value);
        }

        public string GetInputFile() {
            return _inputFile;
        }

        public void SetInputFile(string value) {
            _inputFile = value;
        }

        public string GetOutputFile() {
            return _outputFile;
        }

        public void SetOutputFile(string value) {
            _outputFile = value;
        }

        public bool IsFinished() {
            return _finished;
        }

        public void SetFinished(bool value) {
            _finished = value;
        }

        public bool GetEmitDeclaration() {
            return _emitDeclaration;
        }

        public void SetEmitDeclaration(bool value) {
            _emitDeclaration = value;
        }

        public App.Core.ObjectList GetPosition() {
            return _reader.GetPosition();
        }

        public int GetLineNumber() {
            return _reader.GetLineNumber();
        }

        public string GetElementName() {
            return _reader.GetElementName();
        }

        /// <summary>
        /// Throws when StringUtil does not recognize the name. Otherwise it has no effect; it
        /// neither stores nor applies the encoding.
        /// </summary>
        public void EnsureSupportedEncoding(string encoding) {

            if (!StringUtil.IsSupportedCharset(encoding)) {
                throw new PdfException(ErrorPlatformUnavailable, "Not yet implemented.");
            }
        }

        public JsonElement GetSettings() {
            return _reader.Settings;
        }

        public int GetStackSize() {
            return _reader.GetStackSize();
        }

        public string GetXPath() {
            return _xPath;
        }

        public void SetXPath(string value) {
            _xPath = value;
        }



        public string GetXPathResult() {
            return _reader.GetXPathResult();
        }

        public string GetStatusText() {
            return _reader.GetStatusText();
        }

        public void SetStatusText(string value) {
            _reader.SetStatusText(value);
        }


        public string GetPendingText() {
            return _reader.GetPendingText();
        }

        public string GetErrorMessage() {
            return _reader.GetErrorMessage();
        }


        public void EnsureSupportedCharset(string charset) {
            if (!StringUtil.IsSupportedCharset(charset)) {
                throw new PdfException(ErrorPlatformUnavailable, "Not yet implemented.");
            }
        }

        public int GetStringOptions() {
            return _reader.GetStringOptions();
        }

        public bool GetShowXText() {
            return _reader.GetShowXText();
        }

        public void SetStringOptions(int value) {
            _reader.SetStringOptions(value);
        }

        public void SetShowXText(bool value) {
            _reader.SetShowXText(value);
        }

        public void SetEscape8BitAscii(bool value) {
            _escape8BitAscii = value;
        }

        /// <summary>
        /// Stored here for EscapeString calls in WriteToken, and passed to the reader so
        /// parsing-side output uses the same setting.
        /// </summary>
        public void SetEscapeForwardSlashes(bool value) {
            _escapeForwardSlashes = value;
            _reader.SetEscapeForwardSlashes(value);
        }

        public void SetFireEvents(bool value) {
            _reader.SetFireEvents(value);
        }

        public void SetCloseInputStreamOnProcess(bool value) {
            _closeInputStreamAfterProcess = value;
        }

        public void SetCacheContent(bool value) {
            _reader.SetCacheContent(value);
        }
        /// <summary>
        /// Clears paths, text, output buffer and state stack and resets the reader. It leaves
        /// _prettyPrint, the escape flags, the close-after-process flags and any streams set
        /// through SetInputStream or SetOutputStream untouched.
        /// </summary>
        public async Task ResetAsync() {
            _xPath = "";
            _inputText = "";
            _output = new System.Text.StringBuilder();
            _inputFile = "";
            _outputFile = "";
            _finished = false;
            _emitDeclaration = true;
            _closeInput = false;
            _closeOutput = false;
            _reader.Reset();
            _stateStack.Clear();
        }
        /// <summary>
        /// Same steps as ResetAsync. The constructor calls it once the reader exists, because
        /// _reader.Reset would fail on a null reader.
        /// </summary>
        public void Reset() {
            _xPath = "";
            _inputText = "";
            _output = new System.Text.StringBuilder();
            _inputFile = "";
            _outputFile = "";
            _finished = false;
            _emitDeclaration = true;
            _closeInput = false;
            _closeOutput = false;
            _reader.Reset();
            _stateStack.Clear();
        }
        /// <summary>
        /// Async twin of ReadInput. It uses ReadAsync and InputCharsAsync, and reports a read
        /// IOException with code 305.
        /// </summary>
        public async Task ReadInputAsync() {
            if (_reader.GetInputFormat() != 0 && IsBuildDom()) {
                throw new PdfException(202, "When InputFormat is not SINGLE(0), BuildDOM should be set to false.");
            }

            if (_inputStream != null || GetLength(_inputFile) > 0) {
                try {
                    _reader.Reset();
                    if (GetLength(_inputFile) > 0) {
                        _inputStream = new App.Core.ByteBuffer(_inputFile);
                        _closeInput = true;
                    } else {
                        _closeInput = _closeInputStreamAfterProcess;
                    }

                    var textReader = CoreUtilities.OpenTextReaderWithEncoding(_inputStream, CharsetState.GetInputCharset());
                    var buffer = new char[131072];
                    int count = 0;
                    while ((count = await textReader.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                        await _reader.InputCharsAsync(buffer, 0, count);
                    }
                    textReader = null;
                    buffer = null;
                } catch (IOException ex) {
                    throw new PdfException(305, "Can't read file \"" + _inputFile + "\": " + PdfException.GetMessage(ex));
                } finally {
                    if (_closeInput && _inputStream != null) {
                        try {
                            _inputStream.Close();
                        } catch (IOException) {
                        }

                        _inputStream = null;
                    }
                }
            } else {
                await _reader.InputTextAsync(_inputText);
            }
            if (_xPath.Length > 0 && _reader.MatchesElement(_xPath)) {
                _reader.SetStatusText(_xPath);
                throw new PdfException(0, _reader.GetErrorMessage());
            }
        }
        /// <summary>
        /// A file name takes precedence over a stream set earlier, and the reader is reset only on
        /// this file or stream path. The text path feeds _inputText to the reader without resetting
        /// it.
        /// </summary>
        public void ReadInput() {
            // Non-zero input formats cannot build a DOM, so the combination is refused before any
            // input is touched.
            if (_reader.GetInputFormat() != 0 && IsBuildDom()) {
                throw new PdfException(202, "When InputFormat is not SINGLE(0), BuildDOM should be set to false.");
            }

            if (_inputStream != null || GetLength(_inputFile) > 0) {
                try {
                    _reader.Reset();
                    if (GetLength(_inputFile) > 0) {
                        _inputStream = new App.Core.ByteBuffer(_inputFile);
                        _closeInput = true;
                    } else {
                        _closeInput = _closeInputStreamAfterProcess;
                    }

                    // Decodes with the input charset held in CharsetState and feeds the reader in
                    // chunks of up to 131072 chars. For example, 300000 chars arrive as 131072,
                    // 131072 and 37856.
                    var textReader = CoreUtilities.OpenTextReaderWithEncoding(_inputStream, CharsetState.GetInputCharset());
                    var buffer = new char[131072];
                    int count = 0;
                    while ((count = textReader.Read(buffer, 0, buffer.Length)) > 0) {
                        _reader.InputChars(buffer, 0, count);
                    }
                } catch (IOException ex) {
                    throw new PdfException(ErrorBufferTooSmall, "Can't read file \"" + _inputFile + "\": " + PdfException.GetMessage(ex));
                } finally {
                    // Runs after success and after failure. A stream opened from _inputFile is
                    // always closed here, while a caller's stream is closed only when
                    // CloseInputStreamAfterProcess is true. Either way the field is set to null
                    // once closed.
                    if (_closeInput && _inputStream != null) {
                        try {
                            _inputStream.Close();
                        } catch (IOException) {
                        }

                        _inputStream = null;
                    }
                }
            } else {
                _reader.InputText(_inputText);
            }
            // A non-empty XPath that the reader matches after parsing is reported by throwing
            // PdfException with code 0. Before throwing, the XPath is stored as the reader's
            // status text.
            if (_xPath.Length > 0 && _reader.MatchesElement(_xPath)) {
                _reader.SetStatusText(_xPath);
                throw new PdfException(0, _reader.GetErrorMessage());
            }
        }
        /// <summary>
        /// Flushes the reader's buffer first and only then checks the state. It refuses
        /// mid-document, while scopes remain open and state 4 has not been reached, and flushes the
        /// output stream only if one is still set.
        /// </summary>
        public async Task FlushAsync() {
            _reader.FlushBuffer();
            if (!_stateStack.IsEmpty() && _stateStack.CurrentState() != 4) {
                throw new PdfException(10232, "Invalid Action: Flush operation is not permitted in the current state.");
            }

            if (_outputStream != null) {
                try {
                    await _outputStream.FlushAsync();
                } catch (IOException ex) {
                    throw new PdfException(304, PdfException.GetMessage(ex));
                }
            }
        }
        /// <summary>
        /// Synchronous twin of FlushAsync. It differs from the listener-facing Flush, which only
        /// calls Commit on the listener.
        /// </summary>
        public void Flush2() {
            _reader.FlushBuffer();
            if (!_stateStack.IsEmpty() && _stateStack.CurrentState() != 4) {
                throw new PdfException(10232, "Invalid Action: Flush operation is not permitted in the current state.");
            }

            if (_outputStream != null) {
                try {
                    _outputStream.Flush();
                } catch (IOException ex) {
                    throw new PdfException(ErrorAuthenticationFailed, PdfException.GetMessage(ex));
                }
            }
        }
        public async Task WriteCharsAsync(char[] buffer, int index, int count) {
            await _reader.InputCharsAsync(buffer, index, count);
        }
        public void FlushBuffer() {
            _reader.FlushBuffer();
        }

        /// <summary>
        /// Writes the reader's whole document in one piece, indented or compact according to
        /// _prettyPrint. It opens and closes output without touching the writer's state stack.
        /// </summary>
        public async Task FinishOutputAsync() {
            OpenOutput();
            await WriteTextAsync(_prettyPrint ? _reader.GetIndentedText() : _reader.GetCompactText());
            await CloseOutputAsync();
        }
        public void FinishOutput() {
            OpenOutput();
            WriteText(_prettyPrint ? _reader.GetIndentedText() : _reader.GetCompactText());
            CloseOutput();
        }

        public async Task WriteStartObjectAsync() {
            await WriteTokenAsync("{", 0);
        }

        public void WriteStartObject() {
            WriteToken("{", 0);
        }

        public async Task WriteEndObjectAsync() {
            await WriteTokenAsync("}", 1);
        }
        public void WriteEndObject() {
            WriteToken("}", 1);
        }

        public async Task WriteStartArrayAsync() {
            await WriteTokenAsync("[", 2);
        }
        public void WriteStartArray() {
            WriteToken("[", 2);
        }

        public async Task WriteEndArrayAsync() {
            await WriteTokenAsync("]", 3);
        }
        public void WriteEndArray() {
            WriteToken("]", 3);
        }

        public async Task WritePropertyNameAsync(string name) {
            await WriteTokenAsync(name, 4);

        }

        public void WritePropertyName(string name) {
            WriteToken(name, 4);
        }

        /// <summary>
        /// Maps the caller's value type to a token kind: 2 gives string, 3 number, 4 bool and 5
        /// null. 0, 1, 6 and any other number give raw. Bool text is lowercased and trimmed first,
        /// so " True " becomes "true" and passes the check in WriteToken.
        /// </summary>
        public async Task WriteValueAsync(string value, int valueType) {
            var tokenKind = 9;
            switch (valueType) {
                case 0:
                    tokenKind = 9;
                    break;
                case 1:
                    tokenKind = 9;
                    break;
                case 2:
                    tokenKind = 5;
                    break;
                case 3:
                    tokenKind = 6;
                    break;
                case 4:
                    tokenKind = 7;
                    value = value.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                    break;
                case 5:
                    tokenKind = 8;
                    break;
                case 6:
                    tokenKind = 9;
                    break;
            }

            await WriteTokenAsync(value, tokenKind);
        }

        public void WriteValue(string value, int valueType) {
            int tokenKind = 9;
            switch (valueType) {
                case 0:
                    tokenKind = 9;
                    break;
                case 1:
                    tokenKind = 9;
                    break;
                case 2:
                    tokenKind = 5;
                    break;
                case 3:
                    tokenKind = 6;
                    break;
                case 4:
                    tokenKind = 7;
                    value = value.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                    break;
                case 5:
                    tokenKind = 8;
                    break;
                case 6:
                    tokenKind = 9;
                    break;
            }

            WriteToken(value, tokenKind);
        }

        /// <summary>
        /// Two tokens in sequence, so both must be allowed. Calling this while an array is open
        /// fails, because ValidateToken rejects a property name in state 3.
        /// </summary>
        public async Task WritePropertyAsync(string name, string value, int valueType) {
            await WritePropertyNameAsync(name);
            await WriteValueAsync(value, valueType);
        }

        public void WriteProperty(string name, string value, int valueType) {
            WritePropertyName(name);
            WriteValue(value, valueType);
        }

        /// <summary>
        /// Value type 6 maps to token kind 9, so the text is written without quoting or escaping.
        /// </summary>
        public async Task WriteRawValueAsync(string value) {
            await WriteValueAsync(value, 6);
        }

        public void WriteRawValue(string value) {
            WriteValue(value, 6);
        }

        public async Task ResetEngineAsync() {
            _reader.ResetEngine();
        }

        public void ResetEngine() {
            _reader.ResetEngine();
        }

        public async Task WriteRawTextAsync(string text) {
            _reader.WriteRawText(text);
        }

        public void WriteRawText(string text) {
            _reader.WriteRawText(text);
        }

        public async Task WriteTextSegmentAsync(string text, int kind) {
            _reader.WriteTextSegment(text, kind);
        }

        public void WriteTextSegment(string text, int kind) {
            _reader.WriteTextSegment(text, kind);
        }

        public async Task WriteSegmentAsync(string text, int offset, int length) {
            _reader.WriteSegment(text, offset, length);
        }

        public void WriteSegment(string text, int offset, int length) {
            _reader.WriteSegment(text, offset, length);
        }

        public async Task WriteNamedValueAsync(string key, string value, int offset, int length) {
            _reader.WriteNamedValue(key, value, offset, length);
        }

        public void WriteNamedValue(string key, string value, int offset, int length) {
            _reader.WriteNamedValue(key, value, offset, length);
        }

        public async Task SetInputStreamAsync(App.Core.ByteStream stream) {
            _inputStream = stream;
        }

        public void SetInputStream(App.Core.ByteStream stream) {
            _inputStream = stream;
        }

        public async Task SetOutputStreamAsync(App.Core.ByteStream stream) {
            _outputStream = stream;
        }

        public void SetOutputStream(App.Core.ByteStream stream) {
            _outputStream = stream;
        }

        public async Task<bool> MatchesElementAsync(string name) {
            return _reader.MatchesElement(name);
        }

        public bool MatchesElement(string name) {
            return _reader.MatchesElement(name);
        }

        public async Task<bool> HasPropertyAsync(string name) {
            return _reader.HasProperty(name);
        }

        public bool HasProperty(string name) {
            return _reader.HasProperty(name);
        }

        /// <summary>
        /// Reads from the reader's current value list by position. The reader decides the index
        /// range and what happens when an index is out of it.
        /// </summary>
        public async Task<int> ReadIntAsync(int index) {
            return _reader.GetValues().GetInt(index);
        }

        public int ReadInt(int index) {
            return _reader.GetValues().GetInt(index);
        }

        public async Task<string> ReadStringAsync(int index) {
            return _reader.GetValues().GetString(index);
        }

        public string ReadString(int index) {
            return _reader.GetValues().GetString(index);
        }

        public async Task<int> CountAsync() {
            return _reader.GetValues().GetCount();
        }

        public int Count() {
            return _reader.GetValues().GetCount();
        }

        public async Task<int> CurrentDepthAsync() {
            return _reader.CurrentDepth();
        }

        public int CurrentDepth() {
            return _reader.CurrentDepth();
        }

        /// <summary>
        /// For each known name, a bare key returns the current value as text. A key with a value
        /// sets the option and the method returns an empty string. ElementXPath can only be read;
        /// given a value it changes nothing. Unknown names go to the base class, and its non-null
        /// result is returned.
        /// </summary>
        protected internal override async Task<string> ProcessConfigAsync(ConfigLine config) {
            if (config.HasName("CacheContent")) {
                if (config.IsBareKey()) {
                    return _reader.GetCacheContent().ToString() ?? "";
                }
                _reader.SetCacheContent(config.GetBoolValue());
            } else if (config.HasName("ReturnRawString")) {
                // ReturnRawString is the inverse of the reader's UnescapeStrings: reading negates
                // it and setting stores the negated value.
                if (config.IsBareKey()) {
                    return (
                               ! _reader.GetUnescapeStrings()).ToString() ?? "";
                }
                _reader.SetUnescapeStrings(!config.GetBoolValue());
            } else if (config.HasName("IgnoreExtraChars")) {
                if (config.IsBareKey()) {
                    return _reader.GetIgnoreExtraChars().ToString() ?? "";
                }
                _reader.SetIgnoreExtraChars(config.GetBoolValue());
            } else if (config.HasName("FireEventsOnBrackets")) {
                if (config.IsBareKey()) {
                    return _reader.GetFireEventsOnBrackets().ToString() ?? "";
                }
                _reader.SetFireEvents(config.GetBoolValue());
            } else if (config.HasName("XPathZeroBased")) {
                if (config.IsBareKey()) {
                    return _reader.GetXPathZeroBased().ToString() ?? "";
                }
                _reader.SetXPathZeroBased(config.GetBoolValue());
            } else if (config.HasName("TrackNameStackIndexes")) {
                if (config.IsBareKey()) {
                    return _reader.GetTrackNameStackIndexes().ToString() ?? "";
                }
                _reader.SetTrackNameStackIndexes(config.GetBoolValue());
            } else if (config.HasName("FireEndElementBeforeStackUpdate")) {
                if (config.IsBareKey()) {
                    return _reader.GetFireEndElementBeforeStackUpdate().ToString() ?? "";
                }
                _reader.SetFireEndElementBeforeStackUpdate(config.GetBoolValue());
            } else if (config.HasName("StringProcessingOptions")) {
                if (config.IsBareKey()) {
                    return GetStringOptions().ToString() ?? "";
                }
                SetStringOptions(config.GetIntValue());
            } else if (config.HasName("XpathNotation")) {
                if (config.IsBareKey()) {
                    return _reader.GetXPathNotation().ToString() ?? "";
                }
                _reader.SetXPathNotation(config.GetIntValue());
            } else if (config.HasName("CloseInputStreamAfterProcess")) {
                if (config.IsBareKey()) {
                    return _closeInputStreamAfterProcess.ToString() ?? "";
                }
                _closeInputStreamAfterProcess = config.GetBoolValue();
            } else if (config.HasName("CloseOutputStreamAfterProcess")) {
                if (config.IsBareKey()) {
                    return _closeOutputStreamAfterProcess.ToString() ?? "";
                }
                _closeOutputStreamAfterProcess = config.GetBoolValue();
            } else if (config.HasName("Escape8BitASCII")) {
                if (config.IsBareKey()) {
                    return _escape8BitAscii.ToString() ?? "";
                }
                _escape8BitAscii = config.GetBoolValue();
            } else if (config.HasName("ShowXTextForComplexElement")) {
                if (config.IsBareKey()) {
                    return _reader.GetShowXText().ToString() ?? "";
                }
                _reader.SetShowXText(config.GetBoolValue());
            } else if (config.HasName("RecordStartDelimiter")) {
                if (config.IsBareKey()) {
                    return _reader.GetRecordStartDelimiter();
                }
                _reader.SetRecordStartDelimiter(config.GetRawValue());
            } else if (config.HasName("RecordEndDelimiter")) {
                if (config.IsBareKey()) {
                    return _reader.GetRecordEndDelimiter();
                }
                _reader.SetRecordEndDelimiter(config.GetRawValue());
            } else if (config.HasName("InputFormat")) {
                if (config.IsBareKey()) {
                    return _reader.GetInputFormat().ToString() ?? "";
                }
                _reader.SetInputFormat(config.GetIntValue());
            } else if (config.HasName("PrettyPrint")) {
                if (config.IsBareKey()) {
                    return _prettyPrint.ToString() ?? "";
                }
                _prettyPrint = config.GetBoolValue();
            } else if (config.HasName("EscapeForwardSlashes")) {
                if (config.IsBareKey()) {
                    return _escapeForwardSlashes.ToString() ?? "";
                }
                SetEscapeForwardSlashes(config.GetBoolValue());
            } else if (config.HasName("ElementXPath")) {
                if (config.IsBareKey()) {
                    return _reader.GetElementXPath();
                }
            } else if (config.HasName("FireEventsForXML")) {
                // Setting FireEventsForXML also turns the reader's general event firing on or off
                // with the same value.
                if (config.IsBareKey()) {
                    return _reader.GetFireEventsForXml().ToString() ?? "";
                }
                _reader.SetFireEvents(config.GetBoolValue());
                _reader.SetFireEventsForXml(config.GetBoolValue());
            } else {
                string result = await base.ProcessConfigAsync(config);
                if (result != null) {
                    return result;
                }
            }
            return "";
        }

        /// <summary>
        /// Disposes the reader before the base class so reader cleanup runs while this object's
        /// base state is still intact.
        /// </summary>
        public override void DisposeCore(bool disposing) {
            if (_reader != null) {
                _reader.Dispose();
            }

            base.DisposeCore(disposing);
        }

        /// <summary>
        /// Forwards the code and message to the listener's SetLabel. The explicit
        /// IAsyncFileOps.Write below routes to the same place.
        /// </summary>
        public override void OnError(int code, string message) {
            if (_listener != null) {
                _listener.SetLabel(code, message);
            }
        }

        void IAsyncFileOps.Write(int code, string message) {
            OnError(code, message);
        }

        /// <summary>
        /// This and the following event-style members each forward their text to one listener
        /// setter. Delete goes to SetTitleText2, Open to SetAuthor, Rename to SetSubjectText2 and
        /// CreateDirectory to SetKeywordsText.
        /// </summary>
        public virtual void Delete(string text) {
            if (_listener != null) {
                _listener.SetTitleText2(text);
            }
        }

        public virtual async Task DeleteAsync(string text) {
            if (_listener != null) {
                _listener.SetTitleText2(text);
            }
        }

        public virtual void Open(string text) {
            if (_listener != null) {
                _listener.SetAuthor(text);
            }
        }

        public virtual async Task OpenAsync(string text) {
            if (_listener != null) {
                _listener.SetAuthor(text);
            }
        }

        public virtual void Rename(string text) {
            if (_listener != null) {
                _listener.SetSubjectText2(text);
            }
        }

        public virtual void CreateDirectory(string text) {
            if (_listener != null) {
                _listener.SetKeywordsText(text);
            }
        }

        /// <summary>
        /// Called by WriteText and WriteTextAsync before every piece of text is written, so the
        /// listener's SetCreatorText receives each comma, token and indentation chunk.
        /// </summary>
        public virtual void RaiseWriteEvent(string text) {
            if (_listener != null) {
                _listener.SetCreatorText(text);
            }
        }

        /// <summary>
        /// Commits the listener only. It does not flush the output stream; Flush2 and FlushAsync do
        /// that.
        /// </summary>
        public virtual void Flush() {
            if (_listener != null) {
                _listener.Commit();
            }
        }

        /// <summary>
        /// Resets the listener only; the writer's own streams and state are untouched.
        /// </summary>
        public virtual void Close() {
            if (_listener != null) {
                _listener.Reset();
            }
        }

        public virtual async Task CloseAsync() {
            if (_listener != null) {
                _listener.Reset();
            }
        }
        /// <summary>
        /// Async twin of WriteToken with the same steps. Its pretty-print line break is the literal
        /// "\r\n" rather than the inherited NewLine.
        /// </summary>
        private async Task WriteTokenAsync(string text, int kind) {
            bool isValue = kind >= 5 && kind <= 9;
            int state = _stateStack.CurrentState();
            ValidateToken(state, kind);
            if (state == 0) {
                OpenOutput();
            }

            if (state == 1 && kind == 4 && _stateStack.ItemCount() > 0 || (state == 3 && (isValue || kind == 0 || kind == 2) && _stateStack.ItemCount() > 0)) {
                await WriteTextAsync(",");
            }

            switch (kind) {
                case 0:
                    if (_stateStack.HasScope()) {
                        _stateStack.IncrementCount();
                    }
                    _stateStack.PushScope(0);
                    _stateStack.SetState(1);
                    break;
                case 1:
                    _stateStack.PopScope();
                    break;
                case 2:
                    if (_stateStack.HasScope()) {
                        _stateStack.IncrementCount();
                    }
                    _stateStack.PushScope(1);
                    break;
                case 3:
                    _stateStack.PopScope();
                    break;
                case 4:
                    text = "\"" + JsonReader.EscapeString(text, _escape8BitAscii, _escapeForwardSlashes) + "\":";
                    break;
                case 5:
                    if (text == null) {
                        text = "";
                    }
                    text = "\"" + JsonReader.EscapeString(text, _escape8BitAscii, _escapeForwardSlashes) + "\"";
                    break;
                case 6:
                    text = JsonReader.FormatNumber(text);
                    break;
                case 7:
                    if (!text.Equals("true") && !text.Equals("false")) {
                        throw new PdfException(10232, "Bool values must be either 'true' or 'false'.");
                    }
                    break;
                case 8:
                    text = "null";
                    break;
                case 9:
                    break;
            }
            if (_prettyPrint) {
                if (state != 2) {
                    var indent = "";
                    int depth = _stateStack.Depth();
                    if (kind == 0 || kind == 2) {
                        depth--;
                    }
                    for (int i = 0; i < depth; i++) {
                        indent += "  ";
                    }
                    text = indent + text;
                } else {
                    text = " " + text;
                }
                if (state != 0 && state != 2) {
                    text = "\r\n" + text;
                }
            }
            await WriteTextAsync(text);
            if (isValue || kind == 1 || kind == 3) {
                if (!_stateStack.HasScope()) {
                    _stateStack.SetState(4);
                } else if (_stateStack.CurrentState() == 2) {
                    _stateStack.SetState(1);
                }
            }
            if (kind == 4) {
                _stateStack.SetState(2);
            }
            if (_stateStack.HasScope() & isValue) {
                _stateStack.IncrementCount();
            }
            if (_stateStack.CurrentState() == 4) {
                await CloseOutputAsync();
            }
        }
        /// <summary>
        /// Validates the token against the current state and opens output at state 0. It writes a
        /// separating comma when needed and converts the text for its kind, with optional
        /// indentation. After writing it updates state and counts. Trace for {"a":1}: StartObject
        /// pushes scope 0 and sets state 1. Property "a" writes "\"a\":" and sets state 2. Value 1
        /// returns the state to 1 and raises the count. EndObject pops the last scope, sets state 4
        /// and closes output.
        /// </summary>
        private void WriteToken(string text, int kind) {
            bool isValue = kind >= 5 && kind <= 9;
            // The state is read once before any change. The pretty-print decisions below depend on
            // this earlier state, not on the state after the token.
            int state = _stateStack.CurrentState();
            ValidateToken(state, kind);
            if (state == 0) {
                OpenOutput();
            }
            // A comma is needed before a property in an object, or before a value or nested
            // container in an array, once that scope already holds an item according to ItemCount.
            if (state == 1 && kind == 4 && _stateStack.ItemCount() > 0 || (state == 3 && (isValue || kind == 0 || kind == 2) && _stateStack.ItemCount() > 0)) {
                WriteText(",");
            }

            switch (kind) {
                case 0:
                    // A nested container counts as one item of the enclosing scope, so the next
                    // sibling gets a comma.
                    if (_stateStack.HasScope()) {
                        _stateStack.IncrementCount();
                    }
                    _stateStack.PushScope(0);
                    _stateStack.SetState(1);
                    break;
                case 1:
                    _stateStack.PopScope();
                    break;
                case 2:
                    if (_stateStack.HasScope()) {
                        _stateStack.IncrementCount();
                    }
                    _stateStack.PushScope(1);
                    break;
                case 3:
                    _stateStack.PopScope();
                    break;
                case 4:
                    text = "\"" + JsonReader.EscapeString(text, _escape8BitAscii, _escapeForwardSlashes) + "\":";
                    break;
                case 5:
                    if (text == null) {
                        text = "";
                    }
                    text = "\"" + JsonReader.EscapeString(text, _escape8BitAscii, _escapeForwardSlashes) + "\"";
                    break;
                case 6:
                    text = JsonReader.FormatNumber(text);
                    break;
                case 7:
                    if (!text.Equals("true") && !text.Equals("false")) {
                        throw new PdfException(10232, "Bool values must be either 'true' or 'false'.");
                    }
                    break;
                case 8:
                    text = "null";
                    break;
                case 9:
                    break;
            }
            if (_prettyPrint) {
                if (state != 2) {
                    var indent = "";
                    // Indentation is two spaces per open scope. A start token has already pushed
                    // its own scope, so one level is taken off to align the brace with its parent.
                    // At depth 2, "{" gets 2 spaces.
                    int depth = _stateStack.Depth();
                    if (kind == 0 || kind == 2) {
                        depth--;
                    }
                    for (int i = 0; i < depth; i++) {
                        indent += "  ";
                    }
                    text = indent + text;
                } else {
                    text = " " + text;
                }
                // No line break before the first token of a document (state 0) or before a
                // property value (state 2). In state 2 the value follows the colon on the same
                // line after one space.
                switch (state) {
                    case 0:
                    case 2:
                        break;

                    default:
                        text = NewLine + text;
                        break;
                }
            }
            WriteText(text);
            // A completed value or closed container either finishes the document, when no scope is
            // left, or returns an object from awaiting a value back to awaiting a property.
            if (isValue || kind == 1 || kind == 3) {
                if (!_stateStack.HasScope()) {
                    _stateStack.SetState(4);
                } else if (_stateStack.CurrentState() == 2) {
                    _stateStack.SetState(1);
                }
            }
            if (kind == 4) {
                _stateStack.SetState(2);
            }
            // Uses a non-short-circuit &, so both operands are evaluated. Only value tokens raise
            // the count here; containers were counted when pushed.
            if (_stateStack.HasScope() & isValue) {
                _stateStack.IncrementCount();
            }
            // Reaching state 4 ends the document, so output is flushed and possibly closed right
            // away. Further writes then fail until Reset clears the stack.
            if (_stateStack.CurrentState() == 4) {
                CloseOutput();
            }
        }
        /// <summary>
        /// Rejects tokens that would produce malformed JSON for the current state, each with code
        /// 10232. States not listed in the switch, such as 5 or 6, pass without any check.
        /// </summary>
        private void ValidateToken(int state, int kind) {
            switch (state) {
                default:
                    return;
                case 0:
                    if (kind == 1 || kind == 3 || kind == 4) {
                        throw new PdfException(10232, "Invalid Action: EndObject, EndArray and Property operations are not permitted in the current state.");
                    }
                    break;

                case 1:
                    // Inside an object only a property name or the object's closing brace is
                    // allowed. A value without a name, or "]", is refused here.
                    if (kind != 4 && kind != 1) {
                        throw new PdfException(10232, "Invalid Action: Only properties may be written in the current state.");
                    }
                    break;

                case 2:
                    if (kind == 1 || kind == 3 || kind == 4) {
                        throw new PdfException(10232, "Invalid Action: EndObject, EndArray and Property operations are not allowed in the current state.");
                    }
                    break;

                case 3:
                    if (kind == 1 || kind == 4) {
                        throw new PdfException(10232, "Invalid Action: EndObject and Property operations are not allowed in the current state.");
                    }
                    break;

                case 4:
                    throw new PdfException(10232, "Invalid Action: Data cannot be written in the current state.");
            }
        }
        /// <summary>
        /// Runs when a document starts. An output file takes precedence and is always closed at the
        /// end, while a caller's stream is closed only if CloseOutputStreamAfterProcess is true.
        /// With neither, the in-memory buffer is emptied.
        /// </summary>
        private void OpenOutput() {
            if (_outputStream != null || GetLength(_outputFile) > 0) {
                try {
                    if (GetLength(_outputFile) > 0) {
                        _outputStream = new App.Core.CertFileWriter(_outputFile);
                        _closeOutput = true;
                    } else {
                        _closeOutput = _closeOutputStreamAfterProcess;
                    }
                } catch (IOException ex) {
                    throw new PdfException(ErrorBufferTooSmall, "Cannot write file \"" + _outputFile + "\": " + PdfException.GetMessage(ex));
                }
            } else {
                _output.Length = 0;
            }
        }
        private async Task WriteTextAsync(string text) {
            RaiseWriteEvent(text);
            if (_outputStream != null) {
                try {
                    var bytes = StringUtil.GetBytes(text, CharsetState.GetOutputCharset());
                    await _outputStream.WriteAsync(bytes, 0, bytes.Length);
                } catch (IOException ex) {
                    throw new PdfException(305, "Cannot write file \"" + _outputFile + "\": " + PdfException.GetMessage(ex));
                }
            } else {
                _output.Append(text);
            }
        }
        /// <summary>
        /// Encodes with the current output charset and writes to the stream. If the write fails
        /// with an IOException, it is rethrown as PdfException naming _outputFile.
        /// </summary>
        private void WriteText(string text) {
            RaiseWriteEvent(text);
            if (_outputStream != null) {
                try {
                    var bytes = StringUtil.GetBytes(text, CharsetState.GetOutputCharset());
                    _outputStream.Write(bytes, 0, bytes.Length);
                } catch (IOException ex) {
                    throw new PdfException(ErrorBufferTooSmall, "Cannot write file \"" + _outputFile + "\": " + PdfException.GetMessage(ex));
                }
            } else {
                _output.Append(text);
            }
        }

        /// <summary>
        /// A flush failure is ignored so that closing is still attempted. After closing, the field
        /// is cleared so the next document does not write to a closed stream.
        /// </summary>
        private void CloseOutput() {
            if (_outputStream != null) {
                try {
                    _outputStream.Flush();
                } catch (IOException) {
                }
            }

            if (_closeOutput && _outputStream != null) {
                try {
                    _outputStream.Close();
                } catch (IOException) {
                }

                _outputStream = null;
            }
        }

        /// <summary>
        /// Async twin of CloseOutput. Only the flush is awaited; closing stays synchronous.
        /// </summary>
        private async Task CloseOutputAsync() {
            if (_outputStream != null) {
                try {
                    await _outputStream.FlushAsync();
                } catch (IOException) {
                }
            }
            if (_closeOutput && _outputStream != null) {
                try {
                    _outputStream.Close();
                } catch (IOException) {
                }
                _outputStream = null;
            }
        }
    }
}
