/*
 * Parses multipart MIME messages into a top-level MimePart plus a list of parts, and writes such
 * messages back out. Work goes through numbered actions that RunAction runs under a busy flag.
 * Parse actions take the top-level content as text, as bytes, or from a seekable caller stream,
 * split it at boundary lines and record each part's header and body offsets without decoding any
 * body. Write actions emit headers, boundary lines and each part's encoded body to a file, a byte
 * array or a caller stream. LoadFromInput and WritePartAsync later decode one part by reopening
 * the source the last action used and reading its recorded range. A shared codec is wired up per
 * operation and detached in finally blocks, while _lastAction, _rawInput and _pendingHeaders carry
 * state from a parse to those later calls.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
#pragma warning disable CS8632, CS0105, CS0436, CS0108
#nullable enable
	internal class MimeMessage : ExpectSession
	{
		// file actions
		public const int ActionWriteFile = 3;
		/// <summary>
		/// Action codes passed to RunAction: 3 writes the message to the file named by the
		/// top-level content, 4 writes it into the top-level content bytes, 5 clears the parts, and
		/// 6 parses the stream given to LoadStream.
		/// </summary>
		public const int ActionWriteBytes = 4;
		public const int ActionReset = 5;
		public const int ActionParseStream = 6;
		// errors
		/// <summary>
		/// Invalid Part Index.
		/// </summary>
		public const int ErrorInvalidPartIndex = 280;
		/// <summary>
		/// Unknown MIME Version.
		/// </summary>
		public const int ErrorUnknownMimeVersion = 281;
		/// <summary>
		/// No MIME-boundary found.
		/// </summary>
		public const int ErrorNoBoundary = 282;
		public const int ErrorNonAsciiString = 283;
		/// <summary>
		/// Busy performing current action.
		/// </summary>
		public const int ErrorBusy = 284;
		public const int ErrorStreamConversion = 286;
		public const int ErrorStreamNotSeekable = 287;
		public const int ErrorInvalidPath = 289;
		/// <summary>
		/// InputStream must have seeking enabled.
		/// </summary>
		public const int ErrorInputStreamNotSeekable = 290;

		// source designators
		protected internal const int SourceNone = 0;
		/// <summary>
		/// These designators share their numbers with the action codes, and the RunActionCore
		/// switch mixes both sets: 1 parses the content as decoded text, 2 parses it as raw bytes,
		/// and 7 writes to the stream given to SetStream. _lastAction holds one of these values
		/// after every action.
		/// </summary>
		protected internal const int SourceFile = 1;
		protected internal const int SourceBytes = 2;
		protected internal const int TargetFile = 3;
		protected internal const int TargetBytes = 4;
		protected internal const int SourceReset = 5;
		protected internal const int SourceStream = 6;
		protected internal const int TargetStream = 7;

		// enums
		public const int Encoding7Bit = 0;
		/// <summary>
		/// Codes compared against a part's transfer encoding. On read, quoted-printable, base64 and
		/// uuencode are decoded. On write, only quoted-printable and base64 are encoded. Every
		/// other code is copied byte for byte.
		/// </summary>
		public const int EncodingQuotedPrintable = 1;
		public const int EncodingBase64 = 2;
		public const int Encoding8Bit = 3;
		public const int EncodingBinary = 4;
		public const int EncodingUuencode = 5;

		private const int MaxEncodedLineLength = 76;

		private const int ModeFile = 1;
		private const int ModeMemory = 2;

		private const int FlagFirst = 1;
		private const int FlagSecond = 2;

		/// <summary>
		/// Single codec shared by every read and write path. Each path sets Input and Output, runs
		/// one operation and sets both back to null in finally, so only one codec operation can run
		/// at a time.
		/// </summary>
		private DigestWriter _codec;
		/// <summary>
		/// Non-zero while an action runs; RunActionCore refuses to start a second action until this
		/// is back to 0.
		/// </summary>
		private int _currentAction;
		/// <summary>
		/// Code of the most recently finished action, recorded even when it failed. LoadFromInput
		/// and WritePartAsync use it to decide how to reopen the parsed source.
		/// </summary>
		private int _lastAction;

		/// <summary>
		/// Prefix for the boundary that BuildHeaders generates when the top-level message has none;
		/// changed through SetBoundaryValue.
		/// </summary>
		private string _boundaryPrefix = "boundary";
		/// <summary>
		/// Upper bound on parsed parts; -1 removes the limit in both the parse loop and
		/// SetMaxParts.
		/// </summary>
		private int _maxParts = 100;
		private bool _dontQuoteBoundary;
		/// <summary>
		/// When false, WriteBody still builds the top-level headers (for their side effects) but
		/// does not write them.
		/// </summary>
		private bool _includeHeaders;
		/// <summary>
		/// Lets the parse loop skip one empty header block after a boundary and read the next block
		/// instead.
		/// </summary>
		private bool _allowBlankLine;
		/// <summary>
		/// Header block that ApplyPendingHeaders applies to the next part it is given. The parse
		/// actions fill it from the top-level header text; when it is empty, ParseMessage reads the
		/// top-level headers from the input itself.
		/// </summary>
		private byte[] _pendingHeaders = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Top-level content as it was when the last parse started. It is kept because ClearParts
		/// replaces _message, and later part reads must rebuild the same source.
		/// </summary>
		private byte[] _rawInput = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Sum of part lengths plus one. WritePartData divides by it to give each part a share of
		/// the 0–100 progress range.
		/// </summary>
		private long _totalLength;
		/// <summary>
		/// Progress already assigned to parts written earlier in the current WriteBody call.
		/// </summary>
		private int _progress;
		private bool _dontFoldHeaders;
		/// <summary>
		/// When true, WriteBody writes a CRLF before the first boundary line.
		/// </summary>
		private bool _useCrLf = true;
		/// <summary>
		/// Passed to the quoted-printable decoder on read.
		/// </summary>
		private bool _ignoreInvalidQp;

		/// <summary>
		/// Directory where LoadFromInput and WritePartAsync create a file when asked to decode a
		/// part to disk.
		/// </summary>
		private string _tempFilePath = "";
		/// <summary>
		/// Top-level part. It holds the message headers, boundary and content, and its Content
		/// doubles as input for parse actions and output for action 4.
		/// </summary>
		private MimePart _message;
		/// <summary>
		/// Parsed or added parts in order; their index is the one every part accessor takes.
		/// </summary>
		private ObjectList _parts = new ObjectList();
		/// <summary>
		/// Caller stream that action 6 parses. It is never closed here, and reads from it are
		/// followed by a seek back to where it was.
		/// </summary>
		private ByteStream _inputStream;
		/// <summary>
		/// Caller stream that action 7 writes to; RunActionCore closes it when that action ends.
		/// </summary>
		private ByteStream _outputStream;
		/// <summary>
		/// Owner that receives header and part-count notifications, or null when the owner does not
		/// implement IPageOps.
		/// </summary>
		private IPageOps? _pageOps;
		/// <summary>
		/// When true, ParseMessage rejects a message whose MIME-Version header, after comments are
		/// removed, is not exactly "1.0", including one with no such header.
		/// </summary>
		private bool _requireVersionHeader;
		private bool _autoJapaneseCharset;
		private bool _allowMissingBoundary;
		/// <summary>
		/// List of "charset:alternate" pairs separated by semicolons, matched without regard to
		/// case against a part's charset in ApplyPendingHeaders.
		/// </summary>
		private string _alternateCharsetNames = "";
		private bool _sanitizeFilename;

		/// <summary>Initializes an instance of MimeMessage class.</summary>
		public MimeMessage(object owner, object context) : base(context)
		{
			// Any other owner type leaves _pageOps null, so the header and part-count
			// notifications become no-ops.
			if ((owner is IPageOps)) { _pageOps = (IPageOps)owner; }
			// Brings every field to its default and creates the initial top-level part.
			Reset();
		}

		/// <summary>Initializes an instance of MimeMessage class.</summary>
		private void Reset()
		{
			// A new codec per reset drops any Input or Output left attached by an earlier
			// operation.
			_codec = new DigestWriter(null, new object());
			_currentAction = 0;
			_lastAction = 0;
			_boundaryPrefix = "boundary";
			_maxParts = 100;
			_dontQuoteBoundary = false;
			_includeHeaders = false;
			_allowBlankLine = false;
			_pendingHeaders = SecurityProviderBase.EmptyBytes;
			_rawInput = SecurityProviderBase.EmptyBytes;
			_totalLength = 0L;
			_progress = 0;
			_dontFoldHeaders = false;
			_ignoreInvalidQp = false;
			_useCrLf = true;
			_tempFilePath = "";
			_parts = new ObjectList();
			_inputStream = null;
			_outputStream = null;
			_requireVersionHeader = false;
			_autoJapaneseCharset = false;
			_allowMissingBoundary = false;
			_sanitizeFilename = false;
			// Created last through the overridable factory, so a subclass can supply its own
			// top-level part type. _alternateCharsetNames and _pageOps are not touched here, so
			// they keep their values across a reset.
			_message = CreateMessagePart();
		}

		/// <summary>Resets the message to its initial state.</summary>
		/// <returns>Task for awaiting InitAsync()</returns>
		public async Task InitAsync()
		{
			// Runs the reset synchronously; the returned task is already complete.
			Reset();
		}

		// Config 
		public void SetDontFoldHeaders(bool value)
		{
			_dontFoldHeaders = value;
		}
		public bool GetDontFoldHeaders()
		{
			return _dontFoldHeaders;
		}

		public bool GetAutoJapaneseCharset()
		{
			return _autoJapaneseCharset;
		}

		public void SetAutoJapaneseCharset(bool value)
		{
			_autoJapaneseCharset = value;
		}

		public bool GetAllowMissingBoundary()
		{
			return _allowMissingBoundary;
		}

		public void SetAllowMissingBoundary(bool value)
		{
			_allowMissingBoundary = value;
		}

		public bool GetSanitizeFilename()
		{
			return _sanitizeFilename;
		}

		public void SetSanitizeFilename(bool value)
		{
			_sanitizeFilename = value;
		}

		/// <summary>
		/// Each named key works in two ways. A bare key returns the current value as text, and a
		/// key with a value stores it and returns "". Offsets and lengths are read-only and answer
		/// only bare keys. Unknown keys go to the base class.
		/// </summary>
		protected internal override async Task<string> ProcessConfigAsync(ConfigLine config)
		{
			string? result;

			if (config.HasName("TempFilePath")) {
				if (config.IsBareKey()) {
					result = GetTempFilePath();
				} else {
					SetTempFilePath(config.GetValue());
					result = "";
				}
			} else if (config.HasName("MaxParts")) {
				if (config.IsBareKey()) {
					result = GetMaxParts().ToString() ?? "";
				} else {
					SetMaxParts(config.GetIntValue());
					result = "";
				}
			} else if (config.HasName("IncludeHeaders")) {
				if (config.IsBareKey()) {
					result = _includeHeaders.ToString() ?? "";
				} else {
					_includeHeaders = config.GetBoolValue();
					result = "";
				}
			} else if (config.HasName("RequireVersionHeader")) {
				if (config.IsBareKey()) {
					result = _requireVersionHeader.ToString() ?? "";
				} else {
					_requireVersionHeader = config.GetBoolValue();
					result = "";
				}
			} else if (config.HasName("DontFoldHeaders")) {
				if (config.IsBareKey()) {
					bool value = GetDontFoldHeaders();
					result = value.ToString() ?? "";
				} else {
					SetDontFoldHeaders(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("FoldHeaders")) {
				if (config.IsBareKey()) {
					// semantic reversal
					bool value = !(GetDontFoldHeaders());
					result = value.ToString() ?? "";
				} else {
					// Stores the inverse, so setting FoldHeaders=true stores DontFoldHeaders=false
					// and BuildHeaders then folds at 70 characters.
					SetDontFoldHeaders(!(config.GetBoolValue()));
					result = "";
				}
			} else if (config.HasName("DontQuoteBoundary")) {
				if (config.IsBareKey()) {
					bool value = GetDontQuoteBoundary();
					result = value.ToString() ?? "";
				} else {
					SetDontQuoteBoundary(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("AllowBlankLineBeforeHeaders")) {
				if (config.IsBareKey()) {
					bool value = GetAllowBlankLineBeforeHeaders();
					result = value.ToString() ?? "";
				} else {
					SetAllowBlankLineBeforeHeaders(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("IgnoreInvalidQPEncoding")) {
				if (config.IsBareKey()) {
					result = _ignoreInvalidQp.ToString() ?? "";
				} else {
					_ignoreInvalidQp = config.GetBoolValue();
					result = "";
				}
			} else if (config.HasName("AutoJapaneseCharset")) {
				if (config.IsBareKey()) {
					bool value = GetAutoJapaneseCharset();
					result = value.ToString() ?? "";
				} else {
					SetAutoJapaneseCharset(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("AllowMissingBoundary")) {
				if (config.IsBareKey()) {
					bool value = GetAllowMissingBoundary();
					result = value.ToString() ?? "";
				} else {
					SetAllowMissingBoundary(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("SanitizeFilename")) {
				if (config.IsBareKey()) {
					bool value = GetSanitizeFilename();
					result = value.ToString() ?? "";
				} else {
					SetSanitizeFilename(config.GetBoolValue());
					result = "";
				}
			} else if (config.HasName("AlternateCharsetNames")) {
				if (config.IsBareKey()) {
					result = _alternateCharsetNames;
				} else {
					// Example value "shift_jis:cp932;euc-jp:x-euc". See ApplyPendingHeaders for
					// how an entry is matched.
					_alternateCharsetNames = config.GetRawValue();
					result = "";
				}
			// read-only properties
			} else if (config.HasName("BodyOffset") && config.IsBareKey()) {
				// Position just past the top-level header block in the parsed input.
				result = _message == null ? "" : _message.BodyOffset.ToString() ?? "";
			} else if (config.HasName("PartsOffset") && config.IsBareKey()) {
				// The subscript chooses the part; GetPart throws for an index outside the
				// collection, so the null check is not what handles a bad index.
				MimePart part = GetPart(config.GetSubscriptAsInt());
				result = part == null ? "" : part.LineOffset.ToString() ?? "";
			} else if (config.HasName("PartsLength") && config.IsBareKey()) {
				MimePart part = GetPart(config.GetSubscriptAsInt());
				result = part == null ? "" : part.LineCount.ToString() ?? "";
			} else {
				// Keys not listed above are handled by ExpectSession.
				result = await base.ProcessConfigAsync(config);
			}
			return result;
		}

		// Misc 
		public void SetMaxParts(int value)
		{
			// Parts already held beyond the new limit are cut off. For example, 5 parts and
			// SetMaxParts(3) keep parts 0–2, and -1 keeps them all.
			_maxParts = value;
			if (_parts.Count > value && value != -1) { _parts.SetSize(value); }
		}
		public int GetMaxParts()
		{
			return _maxParts;
		}
		/// <summary>
		/// Also replaces _message with a fresh part, which drops its headers, boundary and content.
		/// Callers that need them afterwards must read them first, as RunActionCore does.
		/// </summary>
		public void ClearParts()
		{
			_parts.Clear();
			_message = CreateMessagePart();  //  clear in-memory message also.
		}

		public async Task<byte[]> GetPartBytesAsync(int index)
		{
			// Returns whatever MimePart.GetContentAsync yields for the part at index; GetPart
			// throws on a bad index.
			return await GetPart(index).GetContentAsync();
		}

		public byte[] GetPartBytes(int index)
		{
			return GetPart(index).GetContent();
		}

		public async Task<string> GetPartStringAsync(int index)
		{
			return await GetPartTextAsync(index);
		}

		public string GetPartString(int index)
		{
			return GetPartText(index);
		}

		public async Task SetPartStreamAsync(int index, ByteStream stream)
		{
			await GetPart(index).WriteToStreamAsync(stream);
		}

		public void SetPartStream(int index, ByteStream stream)
		{
			GetPart(index).WriteToStream(stream);
		}

		public async Task ResetAsync()
		{
			// Runs action 1, which parses the top-level content after decoding it to text.
			await RunActionAsync(1);
		}

		public void ResetToRaw()
		{
			// Runs action 1, which decodes the top-level content to text (with the charset when
			// one is set, otherwise Latin-1) and parses it into parts.
			RunAction(1);
		}

		public async Task SaveRawAsync()
		{
			await RunActionAsync(2);
		}

		public void SaveRaw()
		{
			// Runs action 2, which parses the top-level content as raw bytes into parts.
			RunAction(2);
		}

		public async Task LoadStreamAsync(ByteStream stream)
		{
			try {
				// Seeking is needed because both parsing and later part reads move the stream back
				// to where it was. IsSeekable may itself throw, so that case is reported with the
				// same error code.
				if (!stream.IsSeekable()) {
					throw new PdfException(ErrorInputStreamNotSeekable, "InputStream must have seeking enabled.");
				}
			} catch (IOException e) {
				throw new PdfException(e, ErrorInputStreamNotSeekable, "InputStream must have seeking enabled.");
			}
			// Stored before the action runs, because RunActionCore reads _inputStream rather than
			// taking the stream as an argument.
			_inputStream = stream;
			await RunActionAsync(6);
		}

		public void LoadStream(ByteStream stream)
		{
			try {
				if (!stream.IsSeekable()) {
					throw new PdfException(ErrorInputStreamNotSeekable, "InputStream must have seeking enabled.");
				}
			} catch (IOException e) {
				throw new PdfException(e, ErrorInputStreamNotSeekable, "InputStream must have seeking enabled.");
			}
			_inputStream = stream;
			RunAction(6);
		}

		public async Task SaveBodyAsync()
		{
			await RunActionAsync(3);
		}

		public void SaveBody()
		{
			// Runs action 3, which writes the whole message to the file whose name is the Latin-1
			// text of the top-level content.
			RunAction(3);
		}

		public async Task SaveFileAsync()
		{
			await RunActionAsync(4);
		}

		public void SaveFile()
		{
			// Runs action 4, which writes the whole message into memory and then replaces the
			// top-level content with those bytes.
			RunAction(4);
		}

		public async Task SetStreamAsync(ByteStream stream)
		{
			_outputStream = stream;
			await RunActionAsync(7);
		}

		public void SetStream(ByteStream stream)
		{
			// Runs action 7, which writes the whole message to this stream and closes it when
			// done.
			_outputStream = stream;
			RunAction(7);
		}

		public async Task ResetBodyAsync()
		{
			await RunActionAsync(5);
		}

		public void ResetBody()
		{
			// Runs action 5, which only clears the parts and the top-level part.
			RunAction(5);
		}

		public void SetTempFilePath(string value)
		{
			// Stored after StringUtil.Normalize; the value is used as the directory for files made
			// by part decoding.
			_tempFilePath = StringUtil.Normalize(value);
		}
		public string GetTempFilePath()
		{
			return _tempFilePath;
		}

		public int GetCurrentAction()
		{
			return _currentAction;
		}

		// Top-level message properties 
		public string GetBoundary()
		{
			return _message.GetBoundary();
		}
		public void SetBoundary(string value)
		{
			_message.SetBoundary(value);
		}

		public string GetContentType()
		{
			return _message.GetContentType();
		}
		public void SetContentType(string value)
		{
			// Leaves the part untouched when the type is unchanged.
			if (value.Equals(_message.GetContentType())) { return; }
			_message.SetContentType(value);
		}

		public string GetContentId()
		{
			// Returns the top-level content-type parameters; the setter below parses a full
			// Content-Type value into the part.
			return _message.GetContentTypeParams();
		}
		public void SetContentId(string value)
		{
			if (value.Equals(_message.GetContentTypeParams())) { return; }
			_message.ParseContentType(value);
		}

		public byte[] GetRawBytes()
		{
			// When the last action parsed the top-level content as text or bytes, the raw content
			// is decoded first. LoadFromInput reads the top-level part's recorded range (the
			// preamble when there is a boundary, the whole body otherwise) and overwrites Content
			// with the result.
			if (_lastAction != SourceBytes && _lastAction != SourceFile) {
				return _message.Content;
			} else {
				try {
					LoadFromInput(_message, false);
					return _message.Content;
				} catch (PdfException) {
					// A failure while decoding yields an empty array instead of an exception.
					return SecurityProviderBase.EmptyBytes;
				}
			}
		}
		public void SetRawBytesRange(byte[] data, int offset, int length)
		{
			SetRawBytes(StringUtil.CopyRange(data, offset, length));
		}
		public void SetRawBytes(byte[] data)
		{
			// A null array is stored as an empty one.
			_message.Content = data ?? SecurityProviderBase.EmptyBytes;
		}

		public void SetPartRawBytesRange(int index, byte[] data, int offset, int length)
		{
			SetPartRawBytes(index, StringUtil.CopyRange(data, offset, length));
		}
		public void SetPartBytes(int index, byte[] data)
		{
			// Routes the whole array through StringUtil.CopyRange and stores the result as the
			// part's content.
			SetPartRawBytes(index, StringUtil.CopyRange(data, 0, data.Length));
		}

		public ObjectList GetHeaders()
		{
			return _message.GetHeaders();
		}
		public void SetHeaders(ObjectList headers)
		{
			_message.SetHeaders(headers);
		}

		// Multipart-specific message properties 
		public string GetOriginalName()
		{
			// Returns the top-level headers as text. The parse actions read this text as the
			// header block, so headers set here replace the ones at the start of the input.
			return _message.GetHeadersText();
		}
		public void SetOriginalName(string value)
		{
			// Parses header text into the top-level part; a later parse action treats it as the
			// message's header block.
			_message.ParseHeaders(value);
		}

		public bool GetDontQuoteBoundary()
		{
			return _dontQuoteBoundary;
		}
		public void SetDontQuoteBoundary(bool value)
		{
			_dontQuoteBoundary = value;
		}

		public bool GetAllowBlankLineBeforeHeaders()
		{
			return _allowBlankLine;
		}
		public void SetAllowBlankLineBeforeHeaders(bool value)
		{
			_allowBlankLine = value;
		}

		public ObjectList GetParts()
		{
			return _parts;
		}

		// Helpers 
		/// <summary>
		/// Checks that the index lies within the parts collection.
		/// </summary>
		/// <param name="index">The index to look up and validate.</param>
		/// <returns>A reference to the MIME part at the specified index.</returns>
		public MimePart GetPart(int index)
		{
			// Every per-part accessor goes through this check, so any index below 0 or at or above
			// the part count throws error 202.
			if (index < 0 || index >= _parts.Count) {
				throw new PdfException(202, "MIMEPart index was outside the bounds of the array.");
			}
			return (MimePart)_parts[index];
		}

		public string GetPartHeaders(int index)
		{
			// Returns the part's Content-ID value.
			return GetPart(index).GetContentId();
		}

		public void SetPartContentType(int index, string value)
		{
			// Stores the value as the part's Content-ID.
			GetPart(index).SetContentId(value);
		}

		/// <summary>Get the Content-Type of the MIME part at the specified index.</summary>
		/// <param name="index">The index of the desired part.</param>
		/// <returns>Returns/Throws: A string.</returns>
		public string GetPartContentType(int index)
		{
			return GetPart(index).GetContentType();
		}

		/// <summary>Set the Content-Type of the MIME part at the specified index.</summary>
		/// <param name="index">The index of the desired part.</param>
		/// <returns>Returns/Throws: Nothing.</returns>
		public void SetPartContentTypeValue(int index, string value)
		{
			GetPart(index).SetContentType(value);
		}

		public string GetPartContentId(int index)
		{
			// Returns the part's content-type parameters.
			return GetPart(index).GetContentTypeParams();
		}

		public void SetPartContentId(int index, string value)
		{
			// Parses a full Content-Type value into the part.
			GetPart(index).ParseContentType(value);
		}

		public string GetPartDispositionType(int index)
		{
			return GetPart(index).GetContentDispositionType();
		}

		public void SetPartDisposition(int index, string value)
		{
			GetPart(index).SetContentDisposition(value);
		}

		public string GetPartDispositionParams(int index)
		{
			return GetPart(index).GetDispositionParams();
		}

		public void SetPartDispositionParams(int index, string value)
		{
			GetPart(index).ParseDisposition(value);
		}

		public int GetPartTransferEncoding(int index)
		{
			return GetPart(index).GetTransferEncoding();
		}

		public void SetPartOffset(int index, int value)
		{
			// Stores the value as the part's transfer-encoding code (see the Encoding constants).
			GetPart(index).SetTransferEncoding(value);
		}

		// Methods 
		public void LoadFromInput(MimePart part, bool toFile)
		{
			// Decodes one part's body from the source the last action parsed, reading only the
			// part's recorded range. With toFile the result goes to a new file under _tempFilePath
			// and the part records that file's path. Otherwise the decoded bytes become the part's
			// Content. Offsets recorded by ParseMessage must still match the source for the result
			// to be meaningful.
			ByteStream? source = null;
			int startPosition = 0;
			try {
				bool readToEnd = true;

				// Rebuilds the same source the parse used, so BodyOffset and ContentLength point
				// at the same bytes. For any other last action, source stays null.
				switch (_lastAction) {
					case SourceFile:
						try {
							string s;
							// Decoded the same way as in action 1: with the configured charset if
							// one is set, otherwise as Latin-1.
							if (CharsetState.GetCharset().Length > 0) {
								s = StringUtil.DecodeString(_rawInput, CharsetState.GetCharset());
							} else {
								s = StringUtil.ToLatin1Text(_rawInput);
							}
							source = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(s))));
						} catch (IOException) {
							throw new PdfException(ErrorInvalidPadding, "Could not open file \"" + StringUtil.ToLatin1Text(_message.Content) + "\".");
						}
						break;
					case SourceBytes:
						source = new ByteArrayContent(_rawInput);
						break;
					case ActionParseStream:
						// The caller's stream is read in place. Its remaining count is noted so
						// the finally block can restore its position, and readToEnd is false for
						// this source only.
						source = _inputStream!;
						try {
							startPosition = _inputStream!.Available();
						} catch (IOException) { }
						readToEnd = false;
						break;
				}

				// The codec reads through a wrapper given the part's BodyOffset and ContentLength,
				// so only that range of the source is decoded.
				_codec.Input = new LimitedStream(source, part.BodyOffset, part.ContentLength, readToEnd);
				FileInfoWrapper? outFile = null;

				if (toFile) {
					try {
						// A new file is made in the temp directory, and its path is handed to the
						// part after a successful decode.
						outFile = FileInfoWrapper.CreateInDirectory(_tempFilePath);
						_codec.Output = ByteStream.FromStream(new BufferedByteSink(ByteStream.ToSystemStream(new CertFileWriter(outFile))));
					} catch (IOException) {
						throw new PdfException(ErrorOutOfMemory, "Could not create temporary file.");
					}
				} else {
					// In-memory buffer; its bytes are taken before the finally block closes it.
					_codec.Output = new ByteBuffer2();
				}

				try {
					switch (part.GetTransferEncoding()) {
						case EncodingQuotedPrintable:
							_codec.DecodeQuotedPrintable(_ignoreInvalidQp);
							break;
						case EncodingBase64:
							_codec.DecodeBase64();
							break;
						case EncodingUuencode:
							// A zero-length uuencoded part is left undecoded, so the output stays
							// empty.
							if (part.ContentLength > 0) {
								_codec.SetUuencodeFormat();
								_codec.DecodeStream();
							}
							break;
						default:
							int count;
							// Any other encoding is copied unchanged in 64 KiB chunks until Read
							// returns 0.
							byte[] buffer = new byte[65536];
							while (((count = _codec.Input.Read(buffer)) > 0)) {
								_codec.Output._rf(buffer, 0, count);
							}
							break;
					}
				} catch (IOException) {
					throw new PdfException(ErrorAuthenticationFailed, "Could not write to file.");
				}

				if (toFile) {
					part.SetSourceFile(outFile!.GetAbsolutePath());
				} else {
					part.Content = ((ByteBuffer2)_codec.Output!).ToArray();
				}
			} finally {
				// The caller's stream (action 6) is never closed here; the sources built in this
				// method are.
				if ((_codec.Input != null) && (ActionParseStream != _lastAction)) {
					try {
						_codec.Input.Close();
					} catch (IOException) { }
				}
				if (_codec.Output != null) {
					try {
						_codec.Output.Close();
					} catch (IOException) { }
				}
				// Moves the caller's stream by the change in its remaining count since entry, so
				// it ends up where it was before this read.
				if ((ActionParseStream == _lastAction) && (_inputStream != null)) {
					try {
						_inputStream.Seek(_inputStream.Available() - startPosition);
					} catch (IOException) { }
				}

				// Detaching both streams leaves the shared codec free for the next operation.
				_codec.Input = null;
				_codec.Output = null;
			}
		}
		/// <summary>
		/// Async counterpart of LoadFromInput with the same source choice, decoding and cleanup. It
		/// differs in using literal error codes 303, 304 and 306.
		/// </summary>
		public async Task WritePartAsync(MimePart part, bool toFile)
		{
			ByteStream source;
			FileInfoWrapper? outFile = null;
			int startPos = 0;

			try {
				bool readToEnd = true;

				if (_lastAction == SourceFile) {
					try {
						string s;
						if (CharsetState.GetCharset().Length > 0) {
							s = StringUtil.DecodeString(_rawInput, CharsetState.GetCharset());
						} else {
							s = StringUtil.ToLatin1Text(_rawInput);
						}
						source = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(s))));
					} catch (IOException) {
						throw new PdfException(303, "Could not open file \"" + StringUtil.ToLatin1Text(_message.Content) + "\".");
					}
				} else if (_lastAction == SourceBytes) {
					source = new ByteArrayContent(_rawInput);
				} else if (_lastAction == ActionParseStream) {
					source = _inputStream!;
					try {
						startPos = _inputStream!.Available();
					} catch (IOException) { }
					readToEnd = false;
				} else {
					// No parsed source applies, so the codec is given a null source.
					source = null!;
				}

				_codec.Input = new LimitedStream(source, part.BodyOffset, part.ContentLength, readToEnd);

				if (toFile) {
					try {
						outFile = FileInfoWrapper.CreateInDirectory(_tempFilePath);
						_codec.Output = ByteStream.FromStream(new BufferedByteSink(ByteStream.ToSystemStream(new CertFileWriter(outFile))));
					} catch (IOException) {
						throw new PdfException(306, "Could not create temporary file.");
					}
				} else {
					_codec.Output = new ByteBuffer2();
				}

				try {
					switch (part.GetTransferEncoding()) {
						case EncodingQuotedPrintable:
							await _codec.DecodeQuotedPrintableAsync(_ignoreInvalidQp);
							break;
						case EncodingBase64:
							await _codec.DecodeBase64Async();
							break;
						case EncodingUuencode:
							if (part.ContentLength > 0) {
								await _codec.SetUuencodeFormatAsync();
								await _codec.DecodeStreamAsync();
							}
							break;
						default:
							int count;
							byte[] buffer = new byte[65536];
							while (((count = await _codec.Input.ReadAsync(buffer)) > 0)) {
								await _codec.Output.WriteRangeAsync(buffer, 0, count);
							}
							break;
					}
				} catch (IOException) {
					throw new PdfException(304, "Could not write to file.");
				}

				if (toFile) {
					part.SetSourceFile(outFile!.GetAbsolutePath());
				} else {
					part.Content = ((ByteBuffer2)_codec.Output!).ToArray();
				}
			} finally {
				if ((_codec.Input != null) && (ActionParseStream != _lastAction)) {
					try {
						_codec.Input.Close();
					} catch (IOException) { }
				}
				if (_codec.Output != null) {
					try {
						_codec.Output.Close();
					} catch (IOException) { }
				}
				if ((ActionParseStream == _lastAction) && (_inputStream != null)) {
					try {
						_inputStream.Seek(_inputStream.Available() - startPos);
					} catch (IOException) { }
				}
				_codec.Input = null;
				_codec.Output = null;
			}
		}

		public string GetPartText(int index)
		{
			// Returns the part's source-file path, which GetPartText and the async form report as
			// the part's text.
			return GetPart(index).GetSourceFile();
		}
		public async Task<string> GetPartTextAsync(int index)
		{
			return GetPart(index).GetSourceFile();
		}
		public void SetPartText(int index, string value)
		{
			GetPart(index).SetSourceFile(value);
		}

		public byte[] GetPartRawSlice(int index)
		{
			MimePart part = GetPart(index);
			// Cuts the part's recorded range straight out of the top-level content without
			// decoding. The offsets line up only when that content is the exact input that was
			// parsed.
			return StringUtil.CopyRange(_message.Content, (int)part.BodyOffset, (int)part.ContentLength);
		}

		public byte[] GetPartRawBytes(int index)
		{
			// Returns whatever the part holds now without triggering any decode.
			return GetPart(index).PeekContent();
		}
		public void SetPartRawBytes(int index, byte[] data)
		{
			GetPart(index).SetContent(data);
		}
		public string GetPartFileName(int index)
		{
			return GetPart(index).GetFileName();
		}
		public void SetPartFileName(int index, string value)
		{
			GetPart(index).SetFileName(value);
		}

		public string GetPartEncoding(int index)
		{
			return GetPart(index).GetContentName();
		}
		public void SetPartEncoding(int index, string value)
		{
			GetPart(index).SetContentName(value);
		}

		public string GetPartHeaderText(int index)
		{
			return GetPart(index).GetHeadersText();
		}
		public void SetPartHeaderText(int index, string value)
		{
			GetPart(index).ParseHeaders(value);
		}

		public int GetPartLength(int index)
		{
			return GetPart(index).GetContentLength();
		}

		public int GetPartCount()
		{
			return _parts.Count;
		}

		internal void SetBoundaryValue(string value)
		{
			_boundaryPrefix = value;
		}

		public void RemovePart(int index)
		{
			// Valid indexes run from 0 to count - 1; anything else throws ErrorInvalidPartIndex.
			if (index < 0 || index >= _parts.Count) {
				throw new PdfException(ErrorInvalidPartIndex, "Invalid PartIdx index.");
			}
			// Cuts the list to length index, so the part at index and every part after it are
			// dropped. For example, RemovePart(1) on 4 parts leaves only part 0.
			_parts.SetSize(index);
		}

		/// <summary>
		/// Parse the MIME message.
		/// </summary>
		/// <param name="input">The input data to parse.</param>
		/// <param name="size">The size of <b>input</b> in bytes.</param>
		internal void ParseMessage(ByteStream input, long size)
		{
			// The reader reads up to its current boundary, which starts as a blank line (double
			// CRLF) so the first read returns the header block. Progress runs from 0 to 100 over
			// size bytes.
			BoundaryStream reader = new BoundaryStream(new ProgressStream(input, size, 0, 100, this, SyncRoot), SecurityProviderBase.DoubleCrLfBytes);

			// Headers are read from the input only when no header block was supplied. A CRLF is
			// appended so the last header line is terminated for parsing.
			if (_pendingHeaders.Length == 0) {
				ByteBuffer headerBuffer = new ByteBuffer();
				headerBuffer.AppendBytes(reader.ReadAllBytes());
				headerBuffer.AppendAll(SecurityProviderBase.CrLfBytes);
				_pendingHeaders = headerBuffer.ToByteArray();
			}

			// Header notifications for the top-level message carry index -1.
			ApplyPendingHeaders(_message);

			// Only the first MIME-Version header is checked. Example: "1.0 (produced by x)"
			// becomes "1.0" and passes, while a missing header leaves "" and throws.
			if (_requireVersionHeader) {
				ObjectList headers = _message.GetHeaders();
				string version = "";
				for (int i = 0; i < headers.Count; i++) {
					NameWithText header = (NameWithText)headers[i];
					if (header.MatchesLabel("MIME-Version")) {
						version = header.GetValue();
						// remove any comment
						version = PatternMatcher.ReplacePattern(version, "(\\([^\\)]*\\))", "").Trim();
						break;
					}
				}
				if (!(version.Equals("1.0"))) {
					throw new PdfException(ErrorUnknownMimeVersion, "Unknown MIME Version.");
				}
			}

			// When the headers came from _pendingHeaders rather than the input, this position is 0
			// and the whole input counts as body.
			_message.BodyOffset = reader.GetPosition();
			_message.LineOffset = reader.GetPosition();
			// Without a boundary the message is a single part: the top-level part itself covers
			// everything after the headers and is added directly, bypassing AddPart.
			if (GetBoundary().Length == 0) {
				_message.ContentLength = size - _message.BodyOffset;
				_message.LineCount = size - _message.LineOffset;
				_parts.Add(_message);
			} else {
				// The text before the first delimiter is the preamble. Requiring a terminator
				// means the reader must actually find "--boundary".
				reader.SetRequireTerminator(true);
				string boundary1 = "--" + GetBoundary();

				reader.ChangeBoundary(StringUtil.ToBytes(boundary1));
				reader.ReadToString(CharsetState);
				// The preamble length excludes the "--boundary" delimiter. With boundary "abc",
				// body starting at 40 and the reader at 60, it is 60 - 40 - 3 - 2 = 15.
				_message.ContentLength = reader.GetPosition() - _message.BodyOffset - GetBoundary().Length - 2;

				string boundary2 = "--" + GetBoundary();
				// Delimiter length plus 2 for the CRLF that precedes each delimiter. With boundary
				// "abc", "--abc" is 5 bytes and this is 7.
				int boundary2Length = boundary2.Length + 2;

				// Each pass reads one part's header block and then its body up to the next
				// delimiter, stopping at the closing delimiter or once _maxParts parts are held.
				while (((_maxParts == -1) || (_parts.Count < _maxParts))) {
					reader.SetRequireTerminator(false);
					reader.ChangeBoundary(SecurityProviderBase.DoubleCrLfBytes);

					// Position right after the delimiter; it becomes the part's LineOffset and is
					// moved past the delimiter's trailing CRLF below.
					long step = reader.GetPosition();
					byte[] begs = reader.ReadAllBytes();

					// An empty block here means a blank line came right after the delimiter. With
					// the option on, the next block is read instead, and the CRLF the later check
					// expects is put back in front of it.
					if (((begs.Length == 0) && (GetAllowBlankLineBeforeHeaders()))) {

						begs = reader.ReadAllBytes();

						if (((begs.Length != 0) && (!ByteBuffer.StartsWithBytes(begs, StringUtil.ToBytes("--"))) && (!ByteBuffer.StartsWithBytes(begs, SecurityProviderBase.CrLfBytes)))) {
							// Try to fix a CRLF that did not make it before the boundary

							ByteBuffer temp = new ByteBuffer(SecurityProviderBase.CrLfBytes);
							temp.AppendAll(begs);
							begs = temp.ToByteArray();
						}
					}

					// A block starting with "--" means the delimiter just read was the closing
					// "--boundary--", so parsing ends.
					if (ByteBuffer.StartsWithBytes(begs, StringUtil.ToBytes("--"))) {
						break;
					}
					MimePart lastPart = CreatePart();

					// The block begins with the CRLF that ends the delimiter line. Those 2 bytes
					// are dropped from the headers and skipped in LineOffset, and a CRLF is
					// appended to end the last header line.
					if (ByteBuffer.StartsWithBytes(begs, SecurityProviderBase.CrLfBytes)) {
						ByteBuffer temp = new ByteBuffer();
						temp.Append(begs, 2, begs.Length - 2);
						temp.AppendAll(SecurityProviderBase.CrLfBytes);
						step = step + 2;
						_pendingHeaders = temp.ToByteArray();
					} else {
						// A block without that leading CRLF is not treated as headers; the part
						// gets no headers.
						_pendingHeaders = SecurityProviderBase.EmptyBytes;
					}

					ApplyPendingHeaders(lastPart);

					// LineOffset marks the start of the part's headers, BodyOffset the start of
					// its body.
					lastPart.LineOffset = step;
					lastPart.BodyOffset = reader.GetPosition();
					reader.SetRequireTerminator(true);
					reader.ChangeBoundary(StringUtil.ToBytes(boundary2));

					// A body with no following delimiter either ends the parse with the part
					// running to the current position (when missing boundaries are allowed) or
					// throws ErrorNoBoundary.
					if (!(reader.ReachedBoundary())) {

						if (GetAllowMissingBoundary()) {
							lastPart.ContentLength = reader.GetPosition() - lastPart.BodyOffset;
							lastPart.LineCount = reader.GetPosition() - lastPart.LineOffset;
							AddPart(lastPart);
							break;
						} else {
							throw new PdfException(ErrorNoBoundary, "No MIME-boundary found.");
						}

					}

					// Excludes the delimiter and its leading CRLF. Example: boundary "abc", body
					// at 100, reader at 112 after "hello\r\n--abc" gives 112 - 100 - 7 = 5, the
					// length of "hello".
					lastPart.ContentLength = reader.GetPosition() - lastPart.BodyOffset - boundary2Length;
					lastPart.LineCount = reader.GetPosition() - lastPart.LineOffset - boundary2Length;
					AddPart(lastPart);

				}
			}

			// The caller's stream is moved back by everything the reader consumed, so it ends at
			// the position it had before parsing.
			if (_currentAction == ActionParseStream) {
				try {
					input.Seek(-reader.GetTotalRead());
				} catch (IOException e) {
					throw new PdfException(e);
				}
			}
		}

		/// <summary>Parse the MIME message asynchronously.</summary>
		/// <param name="input">A MIME message.</param>
		/// <param name="size">Size of the input stream.</param>
		internal async Task ParseMessageAsync(ByteStream input, long size)
		{
			// Async counterpart of ParseMessage with the same steps, offsets and limits. It builds
			// the first delimiter inline instead of in a local.
			BoundaryStream reader = new BoundaryStream(new ProgressStream(input, size, 0, 100, this, SyncRoot), SecurityProviderBase.DoubleCrLfBytes);

			if (_pendingHeaders.Length == 0) {
				ByteBuffer headerBuffer = new ByteBuffer();
				headerBuffer.AppendBytes(await reader.ReadAllBytesAsync());
				headerBuffer.AppendAll(SecurityProviderBase.CrLfBytes);
				_pendingHeaders = headerBuffer.ToByteArray();
			}

			ApplyPendingHeaders(_message);

			if (_requireVersionHeader) {
				ObjectList headers = _message.GetHeaders();
				string version = "";
				for (int i = 0; i < headers.Count; i++) {
					NameWithText header = (NameWithText)headers[i];
					if (header.MatchesLabel("MIME-Version")) {
						version = header.GetValue();
						// remove any comment
						version = PatternMatcher.ReplacePattern(version, "(\\([^\\)]*\\))", "").Trim();
						break;
					}
				}
				if (!(version.Equals("1.0"))) {
					throw new PdfException(ErrorUnknownMimeVersion, "Unknown MIME Version.");
				}
			}

			_message.BodyOffset = reader.GetPosition();
			_message.LineOffset = reader.GetPosition();
			if (GetBoundary().Length == 0) {
				_message.ContentLength = size - _message.BodyOffset;
				_message.LineCount = size - _message.LineOffset;
				_parts.Add(_message);
			} else {
				reader.SetRequireTerminator(true);
				await reader.ChangeBoundaryAsync(StringUtil.ToBytes("--" + GetBoundary()));
				await reader.ReadToStringAsync(CharsetState);
				_message.ContentLength = reader.GetPosition() - _message.BodyOffset - GetBoundary().Length - 2;

				string boundary2 = "--" + GetBoundary();
				int boundary2Length = boundary2.Length + 2;

				while (((_maxParts == -1) || (_parts.Count < _maxParts))) {
					reader.SetRequireTerminator(false);
					await reader.ChangeBoundaryAsync(SecurityProviderBase.DoubleCrLfBytes);

					long step = reader.GetPosition();
					byte[] begs = await reader.ReadAllBytesAsync();

					if (((begs.Length == 0) && (GetAllowBlankLineBeforeHeaders()))) {

						begs = await reader.ReadAllBytesAsync();

						if (((begs.Length != 0) && (!ByteBuffer.StartsWithBytes(begs, StringUtil.ToBytes("--"))) && (!ByteBuffer.StartsWithBytes(begs, SecurityProviderBase.CrLfBytes)))) {
							// Try to fix a CRLF that did not make it before the boundary

							ByteBuffer temp = new ByteBuffer(SecurityProviderBase.CrLfBytes);
							temp.AppendAll(begs);
							begs = temp.ToByteArray();
						}
					}

					if (ByteBuffer.StartsWithBytes(begs, StringUtil.ToBytes("--"))) {
						break;
					}
					MimePart lastPart = CreatePart();

					if (ByteBuffer.StartsWithBytes(begs, SecurityProviderBase.CrLfBytes)) {
						ByteBuffer temp = new ByteBuffer();
						temp.Append(begs, 2, begs.Length - 2);
						temp.AppendAll(SecurityProviderBase.CrLfBytes);
						step = step + 2;
						_pendingHeaders = temp.ToByteArray();
					} else {
						_pendingHeaders = SecurityProviderBase.EmptyBytes;
					}

					ApplyPendingHeaders(lastPart);

					lastPart.LineOffset = step;
					lastPart.BodyOffset = reader.GetPosition();
					reader.SetRequireTerminator(true);
					await reader.ChangeBoundaryAsync(StringUtil.ToBytes(boundary2));

					if (!(await reader.ReachedBoundaryAsync())) {

						if (GetAllowMissingBoundary()) {
							lastPart.ContentLength = reader.GetPosition() - lastPart.BodyOffset;
							lastPart.LineCount = reader.GetPosition() - lastPart.LineOffset;
							AddPart(lastPart);
							break;
						} else {
							throw new PdfException(ErrorNoBoundary, "No MIME-boundary found.");
						}

					}

					lastPart.ContentLength = reader.GetPosition() - lastPart.BodyOffset - boundary2Length;
					lastPart.LineCount = reader.GetPosition() - lastPart.LineOffset - boundary2Length;
					AddPart(lastPart);

				}
			}

			if (_currentAction == ActionParseStream) {
				try {
					input.Seek(-reader.GetTotalRead());
				} catch (IOException e) {
					throw new PdfException(e);
				}
			}
		}

		// Protected 
		protected internal virtual MimePart CreateMessagePart()
		{
			// Overridable so a subclass can supply its own part type for the top-level message.
			return new MimePart(false, this);
		}
		protected internal virtual MimePart CreatePart()
		{
			// Overridable factory for each part found by the parse loop.
			return new MimePart(false, this);
		}

		/// <summary>
		/// Builds the header text for one part. For the top-level part it first supplies what a
		/// multipart message needs: a generated boundary when none is set, "multipart/mixed" when
		/// the content type is empty, and a leading "MIME-Version: 1.0" header when none exists.
		/// </summary>
		private string BuildHeaders(MimePart part)
		{
			if (ReferenceEquals(part, _message) && GetBoundary().Length == 0) {
				// Boundary = _boundaryPrefix followed by a random int turned into text by
				// StringUtil.Encode and BytesAsText. It is stored on the message, so later calls
				// reuse the same boundary.
				SetBoundary(_boundaryPrefix + StringUtil.BytesAsText(StringUtil.Encode(1, StringUtil.IntToBytes(CryptoEngine.NextRandomInt()))));
			}

			if (ReferenceEquals(part, _message) && part.GetContentType().Equals("")) {
				part.SetContentType("multipart/mixed");
			}

			TextBuilder builder = new TextBuilder();
			ObjectList headers = part.GetHeaders();

			// add the MIME Version header (1.0) - but only to the top-level MIME part
			if (ReferenceEquals(part, _message)) {
				ObjectList topHeaders = part.GetHeaders();

				// make sure there's not already a MIME-Version header - prevents doubles
				if (!(MessageHeaders.ContainsHeader(topHeaders, "MIME-Version"))) {
					// Inserted at position 0 only when the header is absent, so repeated writes do
					// not add it again.
					topHeaders.InsertAt(new NameWithText("MIME-Version", "1.0"), 0);
				}
			}

			for (int i = 0; i < headers.Count; i++) {
				NameWithText header = (NameWithText)headers[i];

				string label = header.GetLabel() + ": ";
				// Headers are folded at 70 characters unless folding is off, in which case
				// int.MaxValue keeps each header on one line. Every header is followed by NewLine.
				if (!(_dontFoldHeaders)) {
					builder.Append(CharsetState.FoldHeader(label, header.GetValue(), 70));
				} else {
					builder.Append(CharsetState.FoldHeader(label, header.GetValue(), int.MaxValue));
				}
				builder.Append(NewLine);
			}

			return builder.GetText();
		}

		/// <summary>
		/// Turns _pendingHeaders into header objects for the given part. It decodes each value,
		/// reports each header to OnHeaderWritten, applies the headers to the part, and then swaps
		/// the part's charset if _alternateCharsetNames has an entry for it.
		/// </summary>
		private void ApplyPendingHeaders(MimePart part)
		{
			// Bytes become text through CharsetState before header parsing.
			string s = CharsetState.GetString(_pendingHeaders);
			ObjectList headers = new ObjectList();
			MessageHeaders.ParseInto(headers, s);

			for (int i = 0; i < headers.Count; i++) {
				NameWithText header = (NameWithText)headers[i];
				// Each value goes through CharsetState.DecodeHeaderValue before being reported or
				// stored.
				header.SetValue(CharsetState.DecodeHeaderValue(header.GetValue()));
			}
			// Parts are added only after their headers are applied, so Count is the index this
			// part will take; the top-level message reports -1.
			int index = _parts.Count;
			if (ReferenceEquals(part, _message)) { index = -1; }
			for (int i = 0; i < headers.Count; i++) {
				NameWithText header = (NameWithText)(headers[i]);
				// Values are reported as bytes converted back from the decoded text.
				OnHeaderWritten(index, header.GetLabel(), StringUtil.ToBytes(header.GetValue()));
			}

			// The last argument tells the part whether it is the top-level message.
			part.ApplyHeaders(headers, true, ReferenceEquals(part, _message));

			// try alternate encodings
			string charset = part.GetTextContent();
			// Example: charset "Shift_JIS" with names "shift_jis:cp932". The lowercase list
			// contains "shift_jis:", and the matching entry yields SubstringFrom(entry, 9 + 1) =
			// "cp932" as the new charset.
			if (_alternateCharsetNames.Length > 0 && charset.Length > 0 && _alternateCharsetNames.ToLower(CultureInfo.InvariantCulture).Contains(charset.ToLower(CultureInfo.InvariantCulture) + ":")) {
				string[] f = StringUtil.Split(_alternateCharsetNames, ";", true);
				for (int i = 0; i < f.Length; i++) {
					// The per-entry StartsWith check limits replacement to entries whose name is
					// exactly the charset. If several entries match, the last one wins.
					if (f[i].ToLower(CultureInfo.InvariantCulture).StartsWith(charset.ToLower(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal)) {
						part.SetCharset(StringUtil.SubstringFrom(f[i], charset.Length + 1));
					}
				}
			}
		}

		private void WritePartAt(ByteStream output, int index)
		{
			WritePartData(output, GetPart(index));
		}

		private async Task WritePartAtAsync(ByteStream output, int index)
		{
			await WritePartDataAsync(output, GetPart(index));
		}

		/// <summary>
		/// Writes one part's body to output, encoded by its transfer-encoding code. The body comes
		/// from the part's content stream if it has one. Otherwise it comes from a buffer built on
		/// its GetSourceFile() text when that is non-empty, or else from its Content bytes.
		/// </summary>
		private void WritePartData(ByteStream output, MimePart part)
		{
			try {
				ByteStream? inputStream;

				if (part.GetContentStream() != null) {

					inputStream = part.GetContentStream();

				} else {
					if (!StringUtil.IsNullOrEmptyText(part.GetSourceFile())) {

						try {
							inputStream = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(part.GetSourceFile()))));
						} catch (IOException) {
							throw new PdfException(4, "Could not open file \"" + part.GetSourceFile() + "\" for read.");
						}

					} else {
						inputStream = new ByteArrayContent(part.Content);
					}
				}

				int length = part.GetContentLength();
				// The part's share of 0–100 progress. Example: part lengths 300 and 700 give
				// _totalLength 1001, so the first part gets 300*100/1001 = 29 and spans 0–29, and
				// the second gets 69 and spans 29–98.
				int percent = (int)((length * 100) / _totalLength);
				_codec.Input = new ProgressStream(inputStream!, length, _progress, (_progress + percent), this, SyncRoot);
				_codec.Output = output;
				_progress = _progress + percent;

				try {
					// Only quoted-printable and base64 are encoded; every other code, uuencode
					// included, is copied unchanged in 20000-byte chunks.
					switch (part.GetTransferEncoding()) {
						case EncodingQuotedPrintable:
							_codec.EncodeQuotedPrintable();
							break;
						case EncodingBase64:
							_codec.EncodeBase64();
							break;
						default:
							int count;
							byte[] buffer = new byte[20000];
							while (((count = _codec.Input.Read(buffer)) > 0)) {
								_codec.Output._rf(buffer, 0, count);
							}
							break;
					}
				} catch (IOException) {
					throw new PdfException(ErrorAuthenticationFailed, "Could not write to file.");
				}
			} finally {
				// Only the input is closed. The output belongs to WriteBody, which keeps writing
				// boundaries after this part.
				if (_codec.Input != null) {
					try {
						_codec.Input.Close();
					} catch (IOException) { }
				}
				_codec.Input = null;
				_codec.Output = null;
			}
		}

		/// <summary>
		/// Async counterpart of WritePartData with the same source choice and progress share. It
		/// uses literal error code 304 for write failures.
		/// </summary>
		private async Task WritePartDataAsync(ByteStream output, MimePart part)
		{
			try {
				ByteStream inputStream;

				if (part.GetContentStream() != null) {

					inputStream = part.GetContentStream()!;

				} else {
					if (!StringUtil.IsNullOrEmptyText(part.GetSourceFile())) {

						try {
							inputStream = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(part.GetSourceFile()))));
						} catch (IOException) {
							throw new PdfException(4, "Could not open file \"" + part.GetSourceFile() + "\" for read.");
						}

					} else {
						inputStream = new ByteArrayContent(part.Content);
					}
				}

				int length = part.GetContentLength();
				int percent = (int)((length * 100) / _totalLength);
				_codec.Input = new ProgressStream(inputStream, length, _progress, (_progress + percent), this, SyncRoot);
				_codec.Output = output;
				_progress = _progress + percent;

				try {
					switch (part.GetTransferEncoding()) {
						case EncodingQuotedPrintable:
							await _codec.EncodeQuotedPrintableAsync();
							break;
						case EncodingBase64:
							await _codec.EncodeBase64Async();
							break;
						default:
							int count;
							byte[] buffer = new byte[20000];
							while (((count = await _codec.Input.ReadAsync(buffer)) > 0)) {
								await _codec.Output.WriteRangeAsync(buffer, 0, count);
							}
							break;
					}
				} catch (IOException) {
					throw new PdfException(304, "Could not write to file.");
				}
			} finally {
				if (_codec.Input != null) {
					try {
						_codec.Input.Close();
					} catch (IOException) { }
				}
				_codec.Input = null;
				_codec.Output = null;
			}
		}

		internal void SetUseCrLf(bool value)
		{
			// Controls only the CRLF written before the first boundary line.
			_useCrLf = value;
		}

		private static void WriteBytes(ByteStream output, byte[] data)
		{
			WriteChunk(output, data, 0, data.Length);
		}

		private static async Task WriteBytesAsync(ByteStream output, byte[] data)
		{
			await WriteChunkAsync(output, data, 0, data.Length);
		}

		/// <summary>
		/// Any exception from the write, not only IOException, is wrapped in a PdfException with
		/// the write error code.
		/// </summary>
		private static void WriteChunk(ByteStream output, byte[] data, int offset, int length)
		{
			try {
				output._rf(data, offset, length);
			} catch (Exception ex) {
				throw new PdfException(ex, ErrorAuthenticationFailed, "Could not write to file.");
			}
		}

		private static async Task WriteChunkAsync(ByteStream output, byte[] data, int offset, int length)
		{
			try {
				await output.WriteRangeAsync(data, offset, length);
			} catch (Exception ex) {
				throw new PdfException(ex, 304, "Could not write to file.");
			}
		}

		/// <summary>
		/// Writes the whole message. Layout: optional headers, optional CRLF, then "--boundary".
		/// Each part follows as CRLF, headers, CRLF, body, CRLF and "--boundary", and the output
		/// ends with "--\r\n", which turns the last delimiter into the closing one.
		/// </summary>
		private void WriteBody(ByteStream outFile)
		{
			// Built even when not written, because BuildHeaders sets the boundary, content type
			// and version header that the lines below depend on.
			string hds = BuildHeaders(_message);
			if (_includeHeaders) {
				WriteBytes(outFile, StringUtil.ToBytes(hds));
			}

			// With no parts, nothing follows the optional headers: no boundary lines and no
			// closing delimiter.
			if (_parts.Count > 0) {
				if (_useCrLf) {
					WriteBytes(outFile, SecurityProviderBase.CrLfBytes);
				}
				byte[] boundaryLine = StringUtil.ToBytes("--" + GetBoundary());

				WriteBytes(outFile, boundaryLine);

				_progress = 0;

				// Starting at 1 also keeps the division in WritePartData defined when every part
				// has zero length.
				_totalLength = 1; // in case there are no parts

				for (int i = 0; i < _parts.Count; i++) {
					_totalLength = _totalLength + GetPartLength(i);
				}

				for (int i = 0; i < _parts.Count; i++) {
					MimePart part = GetPart(i);

					WriteBytes(outFile, SecurityProviderBase.CrLfBytes);

					// Each header line already ends with NewLine, so the CRLF after it leaves the
					// blank line that separates headers from body.
					WriteBytes(outFile, StringUtil.ToBytes(BuildHeaders(part)));

					WriteBytes(outFile, SecurityProviderBase.CrLfBytes);

					WritePartAt(outFile, i);

					WriteBytes(outFile, SecurityProviderBase.CrLfBytes);

					WriteBytes(outFile, boundaryLine);
				}

				// Appended to the last "--boundary" to form "--boundary--" followed by CRLF.
				WriteBytes(outFile, StringUtil.ToBytes("--\r\n"));
			}
		}

		/// <summary>
		/// Async counterpart of WriteBody with the same layout and progress setup.
		/// </summary>
		private async Task WriteBodyAsync(ByteStream output)
		{
			string hds = BuildHeaders(_message);
			if (_includeHeaders) {
				await WriteBytesAsync(output, StringUtil.ToBytes(hds));
			}

			if (_parts.Count > 0) {
				if (_useCrLf) {
					await WriteBytesAsync(output, SecurityProviderBase.CrLfBytes);
				}
				byte[] boundaryLine = StringUtil.ToBytes("--" + GetBoundary());
				await WriteBytesAsync(output, boundaryLine);

				_progress = 0;
				_totalLength = 1; // in case there are no parts
				for (int i = 0; i < _parts.Count; i++) {
					_totalLength = _totalLength + GetPartLength(i);
				}

				for (int i = 0; i < _parts.Count; i++) {
					MimePart part = GetPart(i);
					await WriteBytesAsync(output, SecurityProviderBase.CrLfBytes);
					await WriteBytesAsync(output, StringUtil.ToBytes(BuildHeaders(part)));
					await WriteBytesAsync(output, SecurityProviderBase.CrLfBytes);
					await WritePartAtAsync(output, i);
					await WriteBytesAsync(output, SecurityProviderBase.CrLfBytes);
					await WriteBytesAsync(output, boundaryLine);
				}

				await WriteBytesAsync(output, StringUtil.ToBytes("--\r\n"));
			}
		}

		/// <summary>Check if parser is idle.</summary>
		/// <returns>A value of type bool.</returns>
		public bool IsIdle()
		{
			// True when no action is running; it shares its flag with the busy check in
			// RunActionCore.
			return _currentAction == 0;
		}

		/// <summary>Runs the given action on the message.</summary>
		public void RunAction(int action)
		{
			RunActionCore(action);
		}

		/// <summary>Runs the given action on the message.</summary>
		/// <returns>Task for awaiting RunActionAsync()</returns>
		public async Task RunActionAsync(int action)
		{
			await RunActionCoreAsync(action);
		}

		/// <summary>
		/// Runs one action. The busy check and the claim on _currentAction happen together under
		/// SyncRoot, so a second caller gets ErrorBusy rather than interleaving with the shared
		/// codec and part list. The finally block closes what the action opened, records
		/// _lastAction and clears the busy flag.
		/// </summary>
		private void RunActionCore(int action)
		{
			lock (SyncRoot) {
				if (_currentAction != 0) { throw new PdfException(ErrorBusy, "Busy performing current action."); }
				_currentAction = action;
			}

			ByteStream? inpFile = null;
			ByteStream? outFile = null;

			try {
				switch (action) {
					case SourceFile:
						_rawInput = _message.Content;
						// The header text is captured before ClearParts discards the top-level
						// part. It becomes _pendingHeaders, so ParseMessage applies it instead of
						// reading headers from the input.
						string fName = GetOriginalName();
						string file2;

						// The content is decoded to text with the configured charset, or as
						// Latin-1 when none is set; LoadFromInput must decode it the same way
						// later so the offsets still match.
						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(fName, CharsetState.GetCharset());
							file2 = StringUtil.DecodeString(_rawInput, CharsetState.GetCharset());
							inpFile = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(file2))));
						} else {
							_pendingHeaders = StringUtil.ToBytes(fName);
							file2 = StringUtil.ToLatin1Text(_rawInput);
							inpFile = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(file2))));
						}
						ClearParts();
						// ClearParts replaced _message, so the raw content is put back on the new
						// top-level part; GetPartRawSlice and GetRawBytes read it from there.
						_message.Content = _rawInput;
						// The size comes from a FileInfoWrapper built on the decoded text.
						ParseMessage(inpFile, new FileInfoWrapper(file2).FileLength);
						break;
					case SourceBytes:
						_rawInput = _message.Content;

						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(GetOriginalName(), CharsetState.GetCharset());
						} else {
							_pendingHeaders = StringUtil.ToBytes(GetOriginalName());
						}

						// The stream wraps _message.Content before ClearParts replaces _message,
						// so parsing still reads the old bytes.
						inpFile = new ByteArrayContent(_message.Content);
						ClearParts();
						_message.Content = _rawInput;
						ParseMessage(inpFile, _rawInput.Length);
						break;
					case ActionParseStream:
						_rawInput = _message.Content;

						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(GetOriginalName(), CharsetState.GetCharset());
						} else {
							_pendingHeaders = StringUtil.ToBytes(GetOriginalName());
						}

						inpFile = _inputStream!;
						ClearParts();
						_message.Content = _rawInput;

						// The stream's remaining count at this point serves as the message size.
						ParseMessage(inpFile, inpFile.Available());
						break;
					case ActionWriteFile:
						// The target file name is the top-level content read as Latin-1 text.
						outFile = ByteStream.FromStream(new BufferedByteSink(ByteStream.ToSystemStream(new CertFileWriter(StringUtil.ToLatin1Text(_message.Content)))));
						WriteBody(outFile);
						break;
					case ActionWriteBytes:
						outFile = new ByteBuffer2();
						WriteBody(outFile);
						// The output buffer is read before the finally block closes it, and its
						// bytes replace the top-level content.
						_message.Content = ((ByteBuffer2)outFile).ToArray();
						break;
					case TargetStream:
						// The caller's stream is written to and then closed in finally like any
						// other output.
						outFile = _outputStream!;
						WriteBody(outFile);
						break;
					case ActionReset:
						ClearParts();
						break;
				 }
			} catch (IOException) {
				throw new PdfException(ErrorInvalidPadding, "Could not open file.");
			} finally {
				// Every input opened here is closed except the caller's stream from LoadStream,
				// which stays open for later part reads.
				if (inpFile != null && (ActionParseStream != action)) {
					try {
						inpFile.Close();
					} catch (IOException) { }
				}
				if (outFile != null) {
					try {
						outFile.Close();
					} catch (IOException) { }
				}
				inpFile = null;
				outFile = null;

				// Recorded on success and failure alike, so the next part read chooses its source
				// from the last attempted action.
				_lastAction = action;
				_currentAction = 0;
			}
		}

		/// <summary>
		/// Async counterpart of RunActionCore with the same locking, cases and cleanup. It uses
		/// literal error code 303 for IO failures.
		/// </summary>
		private async Task RunActionCoreAsync(int action)
		{
			lock (SyncRoot) {
				if (_currentAction != 0) {
					throw new PdfException(ErrorBusy, "Busy performing current action.");
				}
				_currentAction = action;
			}

			ByteStream? inpFile = null;
			ByteStream? outFile = null;

			try {
				switch (action) {
					case SourceFile:
						_rawInput = _message.Content;
						string fName = GetOriginalName();
						string file2;

						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(fName, CharsetState.GetCharset());
							file2 = StringUtil.DecodeString(_rawInput, CharsetState.GetCharset());
							inpFile = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(file2))));
						} else {
							_pendingHeaders = StringUtil.ToBytes(fName);
							file2 = StringUtil.ToLatin1Text(_rawInput);
							inpFile = ByteStream.FromStream(new ContentWrapper(ByteStream.ToSystemStream(new App.Core.ByteBuffer(file2))));
						}
						ClearParts();
						_message.Content = _rawInput;
						await ParseMessageAsync(inpFile, new FileInfoWrapper(file2).FileLength);
						break;
					case SourceBytes:
						_rawInput = _message.Content;
						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(GetOriginalName(), CharsetState.GetCharset());
						} else {
							_pendingHeaders = StringUtil.ToBytes(GetOriginalName());
						}
						inpFile = new ByteArrayContent(_message.Content);
						ClearParts();
						_message.Content = _rawInput;
						await ParseMessageAsync(inpFile, _rawInput.Length);
						break;
					case ActionParseStream:
						_rawInput = _message.Content;
						if (CharsetState.GetCharset().Length > 0) {
							_pendingHeaders = StringUtil.EncodeString(GetOriginalName(), CharsetState.GetCharset());
						} else {
							_pendingHeaders = StringUtil.ToBytes(GetOriginalName());
						}
						inpFile = _inputStream!;
						ClearParts();
						_message.Content = _rawInput;
						await ParseMessageAsync(inpFile, inpFile.Available());
						break;
					case ActionWriteFile:
						outFile = ByteStream.FromStream(new BufferedByteSink(ByteStream.ToSystemStream(new CertFileWriter(StringUtil.ToLatin1Text(_message.Content)))));
						await WriteBodyAsync(outFile);
						break;
					case ActionWriteBytes:
						outFile = new ByteBuffer2();
						await WriteBodyAsync(outFile);
						_message.Content = ((ByteBuffer2)outFile).ToArray();
						break;
					case TargetStream:
						outFile = _outputStream!;
						await WriteBodyAsync(outFile);
						break;
					case ActionReset:
						ClearParts();
						break;
			 }
			} catch (IOException) {
				throw new PdfException(303, "Could not open file.");
			} finally {
				if (inpFile != null && (ActionParseStream != action)) {
					try {
						inpFile.Close();
					} catch (IOException) { }
				}
				if (outFile != null) {
					try {
						outFile.Close();
					} catch (IOException) { }
				}
				inpFile = null;
				outFile = null;

				_lastAction = action;
				_currentAction = 0;
			}
		}

		/// <summary>
		/// Fires when a new header field is found in the input message.
		/// </summary>
		/// <param name="partIndex">-1, or the zero-based index of the part.</param>
		/// <param name="fieldName">The name of the header field.</param>
		/// <param name="fieldValue">The value of the header field.</param>
		public virtual void OnHeaderWritten(int partIndex, string fieldName, byte[] fieldValue)
		{
			// Forwards each parsed header to the owner when it implements IPageOps; partIndex is
			// -1 for top-level headers.
			_pageOps?.SetPageData(partIndex, fieldName, fieldValue);
		}

		/// <summary>
		/// Fires when a MIME part has been completely handled.
		/// </summary>
		/// <param name="partCount">The number of parts.</param>
		public virtual void OnPartWritten(int partCount)
		{
			// Forwards the count to the owner when it implements IPageOps.
			_pageOps?.SetPageCount(partCount);
		}

		/// <summary>
		/// Adds a part to the collection; can be overridden to customize how parts are added.
		/// </summary>
		/// <param name="part">A reference to a new MIME part that must be added to the collection.</param>
		public virtual void AddPart(MimePart part)
		{
			// Called by the parse loop for each boundary-delimited part. A message without a
			// boundary adds the top-level part directly, so an override does not see that case.
			_parts.Add(part);
		}
	}
#pragma warning restore CS8632, CS0105, CS0436, CS0108
#nullable disable
}
