/*
 * Wraps a JsonEngine for two jobs: feeding it JSON text from a file, a caller stream or a string,
 * and writing JSON token by token. The write methods all end in WriteToken. It checks each token
 * against the current nesting scope held in containers, adds commas and optional indentation,
 * formats the value and updates the scope. Once the top-level value is complete, it closes the
 * output. Output goes to a file, a caller stream or the in-memory outputBuffer. Each piece is also
 * passed to the optional ITextSink through EmitText. ProcessOption exposes engine and writer
 * settings by name.
 */
using System;
using System.IO;
using System.Text;

namespace PdfSigning2 {
    class JsonWriter : RecordingSession, IBookmarkTree {
        private JsonEngine engine;

        private bool flushPending;
        /// <summary>
        /// Decided for each read or write. True when this class opened the stream itself from a
        /// file name, otherwise copied from the matching close-after setting.
        /// </summary>
        private bool closeInput;
        private bool closeOutput;
        private string inputText = "";
        private StringBuilder outputBuffer = new StringBuilder();
        private string inputFile = "";
        private string outputFile = "";
		/// <summary>
		/// Whether a caller-supplied stream is closed after a read or after a completed document.
		/// Streams opened here from a file name are closed regardless.
		/// </summary>
		private bool closeInputAfter = true,
			   closeOutputAfter = true;
        private App.CertificateStorage.StreamAdapter inputStream;
        private App.CertificateStorage.StreamAdapter outputStream;
		private string endDelimiter = "";
		private bool ignoreExtraChars = true,
				     escape8Bit = true;
		private bool prettyPrint;
		private bool escapeForwardSlashes = true;
		private ITextSink textSink;
        public const int InputSingle = 0;
        public const int InputMultiple = 1;
        public const int InputLines = 2;
        public const int ProcessNone = 0;
        public const int ProcessTrim = 1;
        public const int ProcessEscape = 2;
        public const int ProcessLower = 3;
        public const int ProcessAll = 4;
		/// <summary>
		/// Token kinds passed to WriteToken. TokenString through TokenRaw (5 to 9) count as values.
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
        private const int TokenRaw = 9;
        /// <summary>
        /// Value types accepted by WriteTokenValue, which maps them onto token kinds.
        /// </summary>
        private const int ValueObject = 0;
        private const int ValueArray = 1;
        private const int ValueString = 2;
        private const int ValueNumber = 3;
        private const int ValueBool = 4;
        private const int ValueNull = 5;
        private const int ValueRaw = 6;
        /// <summary>
        /// Writer state of the current container. ScopeNone means nothing written yet,
        /// ScopeProperty means a name is waiting for its value, and ScopeDone means a complete
        /// top-level value.
        /// </summary>
        private const int ScopeNone = 0;
        private const int ScopeObject = 1;
        private const int ScopeProperty = 2;
        private const int ScopeArray = 3;
        private const int ScopeDone = 4;
        private const int KindObject = 0;
        private const int KindArray = 1;
        public const int StateNone = 0;
        public const int StateObject = 1;
        public const int StateArray = 2;
        public const int StateProperty = 3;
        public const int StateValue = 4;
        public const int StateName = 5;
        public const int StateEnd = 6;
        /// <summary>
        /// Stack of open objects and arrays. Each keeps its scope and a count of items written, and
        /// that count decides where commas go.
        /// </summary>
        private ContainerStack containers = new ContainerStack();

        /// <summary>
        /// The first argument becomes the text sink only if it implements ITextSink; otherwise the
        /// sink methods do nothing. Errors from the initial reset are swallowed so construction
        /// itself does not throw them.
        /// </summary>
        public JsonWriter(object other, object connection)
            : base(connection)
        {
			if (other is ITextSink)
				textSink = (ITextSink)other;
            engine = new JsonEngine(this, SyncRoot);
            Encodings.SetCharset("UTF-8");
            try {
                ResetState5();
            }
            catch (EngineException) {
            }
        }

		public bool GetCacheContent()
		{
			return engine.GetBuildDom();
		}

        public void SetCacheContentLocked(bool buildDOM)
        {
            engine.SetBuildDom(buildDOM);
        }

        public string GetInputText()
        {
            return inputText;
        }

        public void SetInputText(string data)
        {
            inputText = data;
        }

        public string GetOutput()
        {
            return outputBuffer.ToString();
        }

        /// <summary>
        /// Returns the buffered output and empties the buffer only when flag is true.
        /// </summary>
        public string ReadOutput(bool flag)
        {
            string data = outputBuffer.ToString();
            if (flag)
                outputBuffer.Length = 0;
            return data;
        }

        /// <summary>
        /// Replaces the buffer rather than appending to it.
        /// </summary>
        public void SetOutput(string data)
        {
            outputBuffer = new StringBuilder();
            outputBuffer.Append(data);
        }

        public string GetInputFile()
        {
            return inputFile;
        }

        public void SetInputFile(string file)
        {
            inputFile = file;
        }

        public string GetOutputFile()
        {
            return outputFile;
        }

        public void SetOutputFile(string file)
        {
            outputFile = file;
        }

        public bool GetFlushPending()
        {
            return flushPending;
        }

        public void SetFlushPending(bool complete)
        {
            flushPending = complete;
        }

		public bool GetIgnoreExtraChars()
		{
			return ignoreExtraChars;
		}

		public void SetIgnoreExtraChars(bool escape)
		{
			ignoreExtraChars = escape;
		}

        public App.CertificateStorage.ObjectList GetTokenInfo()
        {
            return engine.GetTokenInfo();
        }

        public int GetLevel()
        {
			return engine.GetLevel();
        }

        public string GetPath()
        {
            return engine.GetPath();
        }

        /// <summary>
        /// Throws for any non-empty argument. Null or "" is accepted and does nothing.
        /// </summary>
        public void RequireNoPath(string cs)
        {
            if (!StringHelper.IsNullOrEmpty(cs))
                throw new EngineException(ErrorNotImplemented, "Not yet implemented.");
        }

		public NavigableNode GetOptions()
		{
			return engine.Options;
		}

		public int GetLineNumber()
		{
			return engine.GetLineNumber();
		}

		public string GetEndDelimiter()
		{
			return endDelimiter;
		}

		public void SetEndDelimiter(string localFile)
		{
			endDelimiter = localFile;
		}

		public string ReadCurrentText()
		{
			return engine.ReadCurrentText();
		}

		public string GetCurrentValue()
		{
			return engine.GetCurrentValue();
		}

		public void PushBack(string data)
		{
			engine.PushBack(data);
		}

		public string GetLastToken()
		{
            return engine.GetLastToken();
		}

		public string GetRecordText()
		{
            return engine.GetRecordText();
		}

        public void RequireNoIndex(string cs)
        {
            if (!StringHelper.IsNullOrEmpty(cs))
                throw new EngineException(ErrorNotImplemented, "Not yet implemented.");
        }

        public int GetStringOptions()
        {
            return engine.GetStringOptions();
        }

        public bool GetShowXTextForComplex()
        {
            return engine.GetShowXTextForComplex();
        }

		public void SetStringOptions(int mode)
		{
			engine.SetStringOptions(mode);
		}

		public void SetShowXTextForComplexFlag(bool showExtraText)
		{
			engine.SetShowXTextForComplex(showExtraText);
		}

		public void SetEscape8Bit(bool escape)
		{
			escape8Bit = escape;
		}

		/// <summary>
		/// Kept locally for WriteToken's escaping and also passed to the engine, so parsing and
		/// writing share the setting.
		/// </summary>
		public void SetEscapeForwardSlashes(bool trueFalse)
		{
			escapeForwardSlashes = trueFalse;
			engine.SetEscapeForwardSlashes(trueFalse);
		}

		public void SetFireEventsOnBrackets(bool fireEvents)
		{
			engine.SetFireEventsOnBrackets(fireEvents);
		}

		public void SetCloseInputAfter(bool closeInput)
		{
			closeInputAfter = closeInput;
		}

		public void SetCacheContent(bool makeElement)
		{
            engine.SetCacheContent(makeElement);
		}

        /// <summary>
        /// Clears input, output, file names, end delimiter and writer nesting, and resets the
        /// engine. prettyPrint, escape8Bit, escapeForwardSlashes and the close-after flags keep
        /// their values.
        /// </summary>
        public void ResetState5()
        {
            endDelimiter = "";
            inputText = "";
            outputBuffer = new StringBuilder();
            inputFile = "";
            outputFile = "";
            flushPending = false;
			ignoreExtraChars = true;
			closeInput = false;
			closeOutput = false;
			engine.Reset();
            containers.Reset();
        }

        /// <summary>
        /// Parses all available input in one call. A file name takes precedence over a stream set
        /// by SetInputSource; with neither, inputText is parsed. Input formats other than single
        /// are refused while GetCacheContent is true.
        /// </summary>
        public void ReadInput()
        {
            if (engine.GetInputFormat() != InputSingle && GetCacheContent())
                throw new EngineException(202, "When InputFormat is not " +
                                         "SINGLE(0), BuildDOM should be set to false.");

            if (inputStream != null || StringLength(inputFile) > 0) {
                try {
                    engine.Reset();
                    // A file opened here is always closed afterwards. A caller's stream is closed
                    // only when closeInputAfter is set.
                    if (StringLength(inputFile) > 0) {
                        inputStream = new App.CertificateStorage.FileSource(inputFile);
                        closeInput = true;
                    }
                    else
                        closeInput = closeInputAfter;
                    TextReader reader = SystemUtilities.CreateTextReaderWithEncoding(inputStream, Encodings.GetInputCharset());
                    // Reads in chunks of 128*1024 = 131072 chars and hands each to the engine as
                    // it arrives, so the whole input never has to sit in one string.
                    char[] parseData = new char[128*1024];
                    int count = 0;
                    while ((count = reader.Read(parseData, 0, parseData.Length)) > 0) {
                        engine.ParseChars(parseData, 0, count);
                    }
                }
                catch (IOException e) {
                    throw new EngineException(ErrorFileAccess, "Can't read file \"" + inputFile + "\": " + EngineException.GetMessage(e));
                }
				finally {
                    // Close errors are ignored so they do not replace the read result or the error
                    // above. Once closed, inputStream is null, and a later read needs a new
                    // SetInputSource or a file name.
                    if (closeInput && inputStream != null) {
						try  {
	                        inputStream.Close();
						}
						catch (IOException) {}
                        inputStream = null;
                    }
				}
            }
			else {
                engine.ParseText(inputText);
            }

			// When an end delimiter is set and the engine matches it, the delimiter is pushed back
			// into the engine. The record text so far is then thrown as an EngineException with
			// code 0.
			if (endDelimiter.Length > 0 && engine.MatchesEndDelimiter(endDelimiter)) {
                engine.PushBack(endDelimiter);
				throw new EngineException(0, engine.GetRecordText());
			}
		}

        /// <summary>
        /// Flushes the engine first, then refuses while a written object or array is still open.
        /// Only after that does it flush the caller's output stream, wrapping any I/O error.
        /// </summary>
        public void Flush()
        {
            engine.Flush();
            if (!containers.IsEmpty() && containers.GetCurrentValue() != ScopeDone)
                throw new EngineException(10232, "Invalid Action: Flush operation is not permitted in the current state.");
            if (outputStream != null) {
                try {
                    outputStream.Flush();
                }
                catch (IOException e) {
                    throw new EngineException(ErrorFlush, EngineException.GetMessage(e));
                }
            }
        }

        public void WriteChars(char[] charArray, int startIndex, int count)
        {
            engine.ParseChars(charArray, startIndex, count);
        }

        public void FlushEngine()
        {
            engine.Flush();
        }

        /// <summary>
        /// Writes the engine's whole output in one piece, pretty or compact according to
        /// PrettyPrint, opening and closing the output around it.
        /// </summary>
        public void EmitResult()
        {
            OpenOutput();
            Write(prettyPrint ? engine.GetPrettyOutput() : engine.GetOutput());
            CloseOutput();
        }

        public void WriteStartObject()
        {
            WriteToken("{", TokenStartObject);
        }

        public void WriteEndObject()
        {
            WriteToken("}", TokenEndObject);
        }

        public void WriteStartArray()
        {
            WriteToken("[", TokenStartArray);
        }

        public void WriteEndArray()
        {
            WriteToken("]", TokenEndArray);
        }

        public void WritePropertyName(string name)
        {
            WriteToken(name, TokenProperty);
        }

        /// <summary>
        /// Maps a value type to a token kind. Objects, arrays, raw and unknown types are written
        /// verbatim. Booleans are lower-cased and trimmed, so " TRUE " becomes true; anything else
        /// is rejected later in WriteToken.
        /// </summary>
        public void WriteTokenValue(string data, int dataarea)
        {
            int type = TokenRaw;
            switch (dataarea) {
                case ValueObject: type = TokenRaw;
                    break;
                case ValueArray: type = TokenRaw;
                    break;
                case ValueString: type = TokenString;
                    break;
                case ValueNumber: type = TokenNumber;
                    break;
                case ValueBool: 
                    type = TokenBool;
                    data = data.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                    break;
                case ValueNull: type = TokenNull;
					break;
                case ValueRaw: type = TokenRaw;
                    break;
            }
            WriteToken(data, type);
        }

        public void WriteProperty(string name, string value, int atype)
        {
            WritePropertyName(name);
            WriteTokenValue(value, atype);
        }

        public void WriteRawValue(string data)
        {
            WriteTokenValue(data, ValueRaw);
        }

        public void ClearInput()
        {
            engine.ClearInput();
        }

        public void AppendText(string data)
        {
            engine.AppendText(data);
        }

        public void AppendRange(string name, int length)
        {
            engine.AppendRange(name, length);
        }

        public void InsertValue(string value, int type, int position)
        {
            engine.InsertValue(value, type, position);
        }

        public void InsertNamedValue(string name, string value, int type, int position)
        {
            engine.InsertNamedValue(name, value, type, position);
        }

        public void SetInputSource(App.CertificateStorage.StreamAdapter stream)
        {
            inputStream = stream;
        }

        public void SetOutputSink(App.CertificateStorage.StreamAdapter output)
        {
            outputStream = output;
        }

        public bool MatchesEndDelimiter(string filter) 
        {
            return engine.MatchesEndDelimiter(filter);
        }

        public bool IsStartDelimiter(string name) 
        {
            return engine.IsStartDelimiter(name);
        }

        public int GetIntAt(int level) 
        {
            return engine.GetStack().GetIntAt(level);
        }

        public string GetStringAt(int level) 
        {
            return engine.GetStack().GetStringAt(level);
        }

        public int GetCount() 
        {
            return engine.GetStack().GetCount();
        }

        public int GetPosition() 
        {
            return engine.GetPosition();
        }

        /// <summary>
        /// Gets or sets one named option. A query returns the current value as text, with booleans
        /// given as True or False by bool.ToString. A set returns "". Unrecognized names go to the
        /// base class.
        /// </summary>
        protected internal override string ProcessOption(SettingsReader tag)
        {
            if (tag.HasName("CacheContent")) {
                if (tag.IsQuery()) {
                    return engine.GetCacheContent() + "";
                }
                engine.SetCacheContent(tag.GetBool());
			}
			else if (tag.HasName("ReturnRawString")) {
				if (tag.IsQuery()) {
					// ReturnRawString is the inverse of the engine's string decoding, so setting
					// it true turns decoding off.
					return !engine.GetDecodeStrings() + "";
				}
				engine.SetDecodeStrings(!tag.GetBool());
			}
            else if (tag.HasName("IgnoreExtraChars")) {
                if (tag.IsQuery()) {
                    return engine.GetIgnoreExtraChars() + "";
                }
                engine.SetIgnoreExtraChars(tag.GetBool());
            }
            else if (tag.HasName("FireEventsOnBrackets")) {
                if (tag.IsQuery()) {
                    return engine.GetFireEventsOnBrackets() + "";
                }
                engine.SetFireEventsOnBrackets(tag.GetBool());
            }
            else if (tag.HasName("XPathZeroBased")) {
                if (tag.IsQuery()) {
                    return engine.GetXPathZeroBased() + "";
                }
                engine.SetXPathZeroBased(tag.GetBool());
			}
			else if (tag.HasName("TrackNameStackIndexes")) {
				if (tag.IsQuery()) {
					return engine.GetTrackNameStackIndexes() + "";
				}
				engine.SetTrackNameStackIndexes(tag.GetBool());
			}
			else if (tag.HasName("FireEndElementBeforeStackUpdate")) {
				if (tag.IsQuery()) {
					return engine.GetFireEndElementBeforeStackUpdate() + "";
				}
				engine.SetFireEndElementBeforeStackUpdate(tag.GetBool());
			}
			else if (tag.HasName("StringProcessingOptions")) {
				if (tag.IsQuery()) {
					return GetStringOptions() + "";
				}
				SetStringOptions(tag.GetInt());
			}
			else if (tag.HasName("XpathNotation")) {
				if (tag.IsQuery()) {
					return engine.GetXPathNotation() + "";
				}
				engine.SetXPathNotation(tag.GetInt());
			}
            else if (tag.HasName("CloseInputStreamAfterProcess")) {
                if (tag.IsQuery()) {
                    return closeInputAfter + "";
                }
                closeInputAfter = tag.GetBool();
			}
			else if (tag.HasName("CloseOutputStreamAfterProcess")) {
				if (tag.IsQuery()) {
					return closeOutputAfter + "";
				}
				closeOutputAfter = tag.GetBool();
			}
            else if (tag.HasName("Escape8BitASCII")) {
                if (tag.IsQuery()) {
                    return escape8Bit + "";
                }
                escape8Bit = tag.GetBool();
			}
            else if (tag.HasName("ShowXTextForComplexElement")) {
                if (tag.IsQuery()) {
                    return engine.GetShowXTextForComplex() + "";
                }
                engine.SetShowXTextForComplex(tag.GetBool());
			}
            else if (tag.HasName("RecordStartDelimiter")) {
                if (tag.IsQuery()) {
                    return engine.GetRecordStartDelimiter();
                }
                engine.SetRecordStartDelimiter(tag.GetValue());
			}
            else if (tag.HasName("RecordEndDelimiter")) {
                if (tag.IsQuery()) {
                    return engine.GetRecordEndDelimiter();
                }
                engine.SetRecordEndDelimiter(tag.GetValue());
			}
            else if (tag.HasName("InputFormat")) {
                if (tag.IsQuery()) {
                    return engine.GetInputFormat() + "";
                }
                engine.SetInputFormat(tag.GetInt());
            }
			else if (tag.HasName("PrettyPrint")) {
				if (tag.IsQuery()) {
					return prettyPrint + "";
				}
				prettyPrint = tag.GetBool();
			}
			else if (tag.HasName("EscapeForwardSlashes")) {
				if (tag.IsQuery()) {
					return escapeForwardSlashes + "";
				}
				SetEscapeForwardSlashes(tag.GetBool());
			}
            else if (tag.HasName("ElementXPath") && tag.IsQuery()) {
                return engine.GetElementXPath();
            }
			else if (tag.HasName("FireEventsForXML")) {
				if (tag.IsQuery()) {
					return engine.GetFireEventsForXml() + "";
				}
				// FireEventsForXML also switches bracket events, but its query reports only the
				// XML flag.
				engine.SetFireEventsOnBrackets(tag.GetBool());
				engine.SetFireEventsForXml(tag.GetBool());
			}
            else
                return base.ProcessOption(tag);
            return "";
        }

        /// <summary>
        /// Disposes the engine before the base interrupt handling. The null check covers the case
        /// where the engine does not exist yet.
        /// </summary>
        public override void SetInterrupt(bool warning)
        {
			if (engine != null)
				engine.Dispose();
            base.SetInterrupt(warning);
        }

        public override void RaiseError(int len, string buf)
        {
			if (textSink != null)
				textSink.SetTextAt(len, buf);
        }

        /// <summary>
        /// Explicit interface member that routes to RaiseError, which forwards to the sink's
        /// SetTextAt.
        /// </summary>
        void IBookmarkTree.SetBookmarkLevel(int p0, string p1)
        {
            this.RaiseError(p0, p1);
        }

        /// <summary>
        /// Each of these sink methods forwards its argument to one ITextSink method and does
        /// nothing when no sink was given.
        /// </summary>
        public virtual void AddBookmark(string doc)
        {
			if (textSink != null)
				textSink.AppendText(doc);
        }

        public virtual void RemoveBookmark(string name)
        {
			if (textSink != null)
				textSink.InsertText(name);
        }

        public virtual void SelectBookmark(string data)
        {
			if (textSink != null)
				textSink.ReplaceText(data);
        }

        public virtual void RenameBookmark(string data)
        {
			if (textSink != null)
				textSink.FindText(data);
        }

        /// <summary>
        /// Write calls this with every piece of output, so the sink sees the same text as the file,
        /// stream or buffer.
        /// </summary>
        public virtual void EmitText(string data)
        {
			if (textSink != null)
				textSink.RemoveText(data);
        }

        public virtual void ExpandAll()
        {
			if (textSink != null)
				textSink.ClearText();
        }

        public virtual void CollapseAll()
        {
			if (textSink != null)
				textSink.FlushText();
        }

        /// <summary>
        /// Writes one token and advances the state. Trace for {"a":1}: StartObject at ScopeNone
        /// opens the output, pushes an object and writes {. Property a at ScopeObject with count 0
        /// writes "a": with no comma and moves to ScopeProperty. Number 1 is formatted and written,
        /// the scope returns to ScopeObject and the count becomes 1, so a further property would
        /// get a comma. EndObject pops, no container is left, the scope becomes ScopeDone and the
        /// output is closed.
        /// </summary>
        private void WriteToken(string data, int pair)
        {
		    bool isDataArea = (pair >= TokenString && pair <= TokenRaw);
            // Scope captured before any push or pop. ValidateAction, the comma test and the
            // pretty-print layout all use this earlier scope.
            int otype = containers.GetCurrentValue();

            ValidateAction(otype, pair);

            if (otype == ScopeNone)
                OpenOutput();
            // A comma goes before a property in an object, or before a value or nested container
            // in an array, once the container already holds an item.
            if (otype == ScopeObject && pair == TokenProperty && containers.GetCurrentCount() > 0 ||
                otype == ScopeArray &&
                (isDataArea || pair == TokenStartObject || pair == TokenStartArray) &&
                containers.GetCurrentCount() > 0)
                Write(",");

            switch (pair) {
                case TokenStartObject:
                    // A nested object or array counts as an item of its parent, so its next
                    // sibling gets a comma.
                    if (containers.HasContainer())
                        containers.IncrementCurrentCount();
                    containers.PushContainer(KindObject);
                    containers.SetCurrentValue(ScopeObject);
                    break;
                case TokenEndObject:
                    containers.PopContainer();
                    break;
                case TokenStartArray:
                    if (containers.HasContainer())
                        containers.IncrementCurrentCount();
                    // Unlike StartObject, no scope is set here. The array's scope is whatever
                    // PushContainer gives a new KindArray container.
                    containers.PushContainer(KindArray);
                    break;
                case TokenEndArray:
                    containers.PopContainer();
                    break;
                case TokenProperty:
                    // Names and strings are escaped with the writer's own escape8Bit and
                    // escapeForwardSlashes settings.
                    data = "\"" + JsonEngine.Escape(data, escape8Bit, escapeForwardSlashes) + "\":";
                    break;
                case TokenString:
                    if (data == null)
                        data = "";
                    data = "\"" + JsonEngine.Escape(data, escape8Bit, escapeForwardSlashes) + "\"";
                    break;
                case TokenNumber:
                    data = JsonEngine.FormatNumber(data);
                    break;
                case TokenBool:
                    // Only an exact lower-case true or false passes. WriteTokenValue has already
                    // lower-cased and trimmed bool input.
                    if (!data.Equals("true") && !data.Equals("false"))
                        throw new EngineException(10232, "Bool values must be either 'true' or 'false'.");
                    break;
                case TokenNull:
                    data = "null";
                    break;
                case TokenRaw:
                    break;
            }

            // Indent is two spaces per open container. Start tokens subtract one because their
            // container was already pushed, and End tokens were already popped, so brackets line
            // up with the parent. A value after a property gets one space instead. Every token
            // except the first and a property's value starts on a new line. For {"a":1} this gives
            // {, then a new line with two spaces and "a":, then a space and 1, then a new line and
            // }.
            if (prettyPrint) {
                if (otype != ScopeProperty) {
                    String ind = "";
                    int len = containers.Depth();
                    if (pair == TokenStartObject ||
                        pair == TokenStartArray)
                        len--;
                    for (int i = 0; i < len; i++)
                        ind += "  ";
                    data = ind + data;
                }
                else
                    data = " " + data;
                switch (otype) {
                    case ScopeNone:
                    case ScopeProperty:
                        break;
                    default:
                        data = LineEnding + data;
                        break;
                }
            }

            Write(data);

            // A finished value or a closed container completes a pending property. A parent still
            // in ScopeProperty since its name was written returns to ScopeObject. With no
            // container left, the top-level value is done, which also covers a single top-level
            // scalar.
            if (isDataArea ||
                pair == TokenEndObject ||
                pair == TokenEndArray) {
                if (!containers.HasContainer())
                    containers.SetCurrentValue(ScopeDone);
                else if (containers.GetCurrentValue() == ScopeProperty)
                    containers.SetCurrentValue(ScopeObject);
            }

            // Set after the check above so that the name itself does not count as completing the
            // property.
            if (pair == TokenProperty)
                containers.SetCurrentValue(ScopeProperty);

            // Only plain values are counted here. Nested containers were counted when they
            // started.
            if (containers.HasContainer() && isDataArea)
                containers.IncrementCurrentCount();

            // Closing here ends the document. Further writes fail in ValidateAction until
            // ResetState5 clears the stack.
            if (containers.GetCurrentValue() == ScopeDone)
                CloseOutput();
        }
        /// <summary>
        /// Throws EngineException 10232 when a token kind is not allowed in the scope. At the top
        /// level, end tokens and properties are refused. An object accepts only properties or its
        /// closing brace. After a property name, end tokens and another property are refused. An
        /// array refuses properties and a closing brace. Once the document is done, nothing is
        /// accepted.
        /// </summary>
        private void ValidateAction(int state, int val)
        {
            switch (state) {
                case ScopeNone:
                    if (val == TokenEndObject ||
                        val == TokenEndArray ||
                        val == TokenProperty)
                        throw new EngineException(10232, "Invalid Action: " +
                                            "EndObject, EndArray and " +
                                            "Property operations are not " +
                                            "permitted in the current " +
                                            "state.");
                    break;
                case ScopeObject:
                    if (val != TokenProperty && val != TokenEndObject)
                        throw new EngineException(10232, "Invalid Action: Only " +
                                    "properties may be written in the " +
                                    "current state.");
                    break;
                case ScopeProperty:
                    if (val == TokenEndObject ||
                        val == TokenEndArray ||
                        val == TokenProperty)
                        throw new EngineException(10232, "Invalid Action: " +
                                            "EndObject, EndArray and " +
                                            "Property operations are not " +
                                            "allowed in the current state.");
                    break;
                case ScopeArray:
                    if (val == TokenEndObject ||
                        val == TokenProperty)
                        throw new EngineException(10232, "Invalid Action: " +
                                    "EndObject and Property operations are " +
                                    "not allowed in the current state.");
                    break;
                case ScopeDone:
                    throw new EngineException(10232, "Invalid Action: Data cannot " +
                                         "be written in the current state.");
                default:
                    break;
            }
        }

        /// <summary>
        /// Chooses where a new document goes. A file name wins, and CloseOutput always closes that
        /// file stream. Otherwise a caller stream is kept and closed per closeOutputAfter. With
        /// neither, the in-memory buffer is emptied, so each document replaces the previously
        /// buffered one.
        /// </summary>
        private void OpenOutput()
        {
             if (outputStream != null || StringLength(outputFile) > 0) {
                try {
                    if (StringLength(outputFile) > 0) {
                        outputStream = new App.CertificateStorage.FileHandleStream(outputFile);
                        closeOutput = true;
                    }
                    else
                        closeOutput = closeOutputAfter;
                }
                catch (IOException e) {
                    throw new EngineException(ErrorFileAccess, "Cannot write file \"" +
                        outputFile + "\": " + EngineException.GetMessage(e));
                }
            }
            else
                outputBuffer.Length = 0;
        }

        private void Write(string ouput)
        {
			EmitText(ouput);
            if (outputStream != null) {
                try {
                    // Stream output is encoded with the output charset; buffered output stays as
                    // text.
                    byte [] outputAsBytes = StringHelper.GetBytes(
                        ouput, Encodings.GetOutputCharset());
                    outputStream.Write(outputAsBytes, 0, outputAsBytes.Length);
                }
                catch (IOException e) {
                    throw new EngineException(ErrorFileAccess, "Cannot write file \"" +
                        outputFile + "\": " + EngineException.GetMessage(e));
                }
            }
            else
                outputBuffer.Append(ouput);
        }

        /// <summary>
        /// Flush and close errors are ignored. Once closed, outputStream is null, so the next
        /// document goes to the buffer unless a file name or a new stream is set.
        /// </summary>
        private void CloseOutput()
        {
            if (outputStream != null) {
                try {
                    outputStream.Flush();
                }
                catch (IOException) {
                }
            }
            if (closeOutput && outputStream != null) {
                try {
                    outputStream.Close();
                }
                catch (IOException) {
                }
                outputStream = null;
            }
        }
    }
}
