/*
 * Parses XML-like markup incrementally with a character-driven state machine, reports what it
 * finds to an IPdfMetadataWriter handler, and can build a TreeNode tree that paths then navigate.
 * WriteText, WriteChars, ParseStream and ParseFile append to _buffer and call ParseTo, which feeds
 * each new character to the method for the current _state. Those methods record offsets into
 * _buffer and fire the On* events when a text run, tag, attribute, comment or declaration
 * completes. Strict mode adds open-tag and namespace-scope checks, and FinishDocument must run
 * after the last input to flush trailing text and check the end state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{

		/// <summary>
		/// Relies on PdfConstants (built with the owner) for charset handling, option fallback,
		/// pending exceptions, error codes and disposal; the members below override or call those.
		/// </summary>
		internal class XmlTextParser : PdfConstants
		{
		#region Constants and Types

        #region Public Constants
		/// <summary>
		/// Used as the size of each character chunk ParseFile reads before running the state
		/// machine over it.
		/// </summary>
		public const int MaxBufferSize = 10000;

		// error codes
		public const int 
		ErrorUnbalancedTag = 201, ErrorInvalidReference = 202, ErrorAttributePrefix = 203, ErrorInvalidXml = 204, ErrorInvalidState = 205, ErrorUnbalancedDocument = 206, ErrorInvalidXPath = 207, ErrorReserved = 208, ErrorInvalidAttribute = 209, ErrorDomUnavailable = 210, AttributeMissingCode = 107;

        public const int ExtendedErrorCode = 10201;

        #endregion

        #region Private Constants
		// text processing modes
		const int 
		TextAll = 0,
		TextPreceding = 1,
		TextTrimmed = 2,
		TextLine = 3;

		// parser states
		const int 
		StateText = 0, StateElementName = 1, StateTagOpen = 2, StateBeforeAttribute = 3,
		StateAttributeName = 4, StateAfterAttributeName = 5, StateBeforeAttributeValue = 6, StateUnquotedValue = 7,
		StateAfterMarkup = 8, StateReserved1 = 9, StateReserved2 = 10, StateSingleQuotedValue = 11,
		StateDoubleQuotedValue = 12, StateEndTagOpen = 13,
		StateEndTagName = 29, StateTextEntity = 14, StateUnquotedValueEntity = 15, StateSingleQuotedEntity = 16,
		StateDoubleQuotedEntity = 17, StateAfterEndTag = 18, StateCommentStart = 19, StateComment = 20, StateCommentDash = 30, StateCommentEnd = 31,
		StateProcessingInstruction = 21, StateDeclarationOpen = 22, StateDeclaration = 23,
		StateCData = 24, StateSectionOpen = 25, StateDeclSingleQuoted = 26, StateDeclDoubleQuoted = 27, StateDeclSubset = 28;

		// character class flags
		const byte 
		CharWhitespace = 1,
		CharNameStart = 2,
		CharNameChar = 4;

		/// <summary>
		/// Bits of _prefixFlags. When a bit is set, an unknown prefix of that kind goes to
		/// ReportError and resolves to an empty namespace instead of throwing; both bits start set.
		/// </summary>
		private const int PrefixFlagAttribute = 1;
		private const int PrefixFlagElement = 2;

		/// <summary>
		/// Compared case-insensitively, so "&lt;script&gt;" and "&lt;Script&gt;" both switch on
		/// _inScript. While it is on, start-tag-looking markup is re-read as text, though "&lt;/"
		/// still opens an end tag.
		/// </summary>
		private const string ScriptTagName = "SCRIPT";
		/// <summary>
		/// In strict mode with namespace processing on, any attribute whose name starts with this
		/// text is taken as a namespace declaration rather than an ordinary attribute.
		/// </summary>
		private const string XmlnsPrefix = "xmlns";
		private const string UnbalancedTagMessage = "Unbalanced element tag: ";

		#endregion

        #region Protected Internal Constants
		/// <summary>
		/// Values for _stringProcessingOptions. With DecodeEntities, ProcessEntity decodes the
		/// standard entities even when no tree is being built.
		/// </summary>
		protected internal const int StringProcessingDefault = 0;
		protected internal const int StringProcessingDecodeEntities = 1;
        #endregion

		#endregion

		#region Static Fields

		/// <summary>
		/// Pulls name=value pairs out of a header such as version="1.0" encoding="UTF-8": group 1
		/// is the name, group 2 the optional opening quote, and group 3 the value up to the
		/// matching quote, or a run of word characters when unquoted; the trailing \2? consumes the
		/// closing quote.
		/// </summary>
		private static RegexPattern AttributeRegex = new RegexPattern("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");

		// valid character lookup table
		public static byte[] CharClassTable = new byte[65536];

		#endregion

		#region Non Static Fields

		/// <summary>
		/// Starts out as the shared static table; EnsureOwnCharClasses copies it before any
		/// per-instance change, so extra name, whitespace or digit settings on one parser do not
		/// alter the table other instances read.
		/// </summary>
		private byte[] _charClasses = CharClassTable;

		// current parser state
		private int _state;

		/// <summary>
		/// Turns buffer ranges into name strings for elements and attributes; ResetState replaces
		/// it with a fresh table.
		/// </summary>
		private NameTable _nameTable;

		/// <summary>
		/// Names of the element and attribute being parsed, filled when their name ranges end and
		/// read by HandleStartElement, HandleEndElement and HandleAttribute.
		/// </summary>
		private string _elementName;
		private string _attributeName;

		// buffer holding the unparsed part of the text; also holds the
		// accumulated text if CacheContent is true.
		protected internal System.Text.StringBuilder _buffer;

		/// <summary>
		/// Enables open-tag and namespace-scope tracking, namespace resolution of names, and most
		/// of the errors for malformed input; SetBuildDom(true) turns it on.
		/// </summary>
		private bool _strictMode;

		// build the XML tree?
		private bool _buildDom;

        /// <summary>
        /// When true, IsLenient returns true even in strict mode, which turns off the
        /// invalid-character and unescaped-character checks.
        /// </summary>
        private bool _allowReservedCharacters;

        /// <summary>
        /// Set at every '&lt;' in text. FinishDocument in strict mode throws when no markup was
        /// seen, then clears it for the next document.
        /// </summary>
        private bool _markupFound;

        /// <summary>
        /// Changes how HandleCommentEndChar treats what follows "--" inside a comment; see there.
        /// </summary>
        private bool _htmlComments;

		// names of the open elements
		protected internal App.CertificateStorage.ObjectList _openTags;

		/// <summary>
		/// One scope is pushed per start tag and popped at its end tag in strict mode; prefix
		/// lookups search it for the nearest declaration.
		/// </summary>
		private ScopedAttributeList _namespaceScopes;

		// namespace declarations in current element
		protected internal App.CertificateStorage.ObjectList _namespaces;

		// attribute values in current element
		protected internal App.CertificateStorage.ObjectList _attributes;

		// the DOM tree root - valid after the document has been parsed, if BuildDOM is true
		protected internal TreeNode _rootNode;

		// current element
		protected internal TreeNode _currentNode;

		/// <summary>
		/// Kept only so the getters can report the last value set; the character classes themselves
		/// live in _charClasses.
		/// </summary>
		private string _extraNameChars;

		private string _extraWhitespaceChars;

		// result of the last evaluated path
		private TreeNode _lastPathResult;

		// last evaluated path - used to avoid evaluating the same path again
		private string _lastPath;

		// true while inside a script element
		private bool _inScript;

		/// <summary>
		/// Keeps whitespace as content: trailing whitespace stays in text, whitespace after markup
		/// stays with following text, and whitespace-only elements get their raw content as text.
		/// </summary>
		private bool _preserveWhitespace;

        /// <summary>
        /// Makes the attribute lookups throw code AttributeMissingCode instead of returning an
        /// empty string when no attribute matches.
        /// </summary>
        private bool _errorOnEmptyAttr;

		// the following fields hold positions in _buffer
		private int _position;  // current position of the parser
		/// <summary>
		/// Text before this offset has been handed on; CompactBuffer may discard it and shifts
		/// every other offset by it.
		/// </summary>
		private int _rawStart;  // start position of the unprocessed text
		private int _rawEnd;  // end position of the unprocessed text (+1)
		/// <summary>
		/// Lets CurrentElementOffset report an offset into the whole input even after CompactBuffer
		/// has removed the front of the buffer.
		/// </summary>
		private int _discardedLength;  // length of the text removed from the buffer

		private int _textStart;   // start position of current text content
		private int _textEnd;   // end position of current text content (+1)

		private int _nameStart;   // start position of current attribute name, value or element name
		private int _nameEnd;   // end position of current attribute name, value or element name (+1)

		private int _entityStart;   // start position of an entity reference
		private int _entityEnd;   // end position of the entity reference (+1)

		// true if the current attribute value holds entity references
		private bool _valueHasEntities;

		// start position of the current element
		private int _elementStart;

		// external object that receives the parse events
		private IPdfMetadataWriter _handler;

		/// <summary>
		/// Only records the setting; SetAllowLeadingDigit does the table change, and only when set
		/// to true.
		/// </summary>
		private bool _allowLeadingDigit;

		/// <summary>
		/// When true, '&amp;' in text and in quoted attribute values is kept as an ordinary
		/// character instead of starting an entity reference.
		/// </summary>
		private bool _treatEntityAsText;

		/// <summary>
		/// When true, ProcessEntity does not call OnEntity, so the handler cannot replace entity
		/// text.
		/// </summary>
		private bool _disableEntityEvent;

		/// <summary>
		/// When true, attributes go to OnAttributeSkipped instead of being stored, and _attributes
		/// is neither replaced at each '&lt;' nor cleared after a header.
		/// </summary>
		private bool _skipAttributeEvaluation;

		/// <summary>
		/// Holds one of the StringProcessing values; only DecodeEntities changes behaviour in
		/// ProcessEntity.
		/// </summary>
		private int _stringProcessingOptions;

		/// <summary>
		/// Checked before every character in ParseBuffer; when set, the parser resets itself and
		/// stops consuming the current input.
		/// </summary>
		private bool _abortRequested;

		/// <summary>
		/// When true, comments and headers become nodes in the tree, so the first top-level node
		/// may not be an element; GetRootNode skips to the first element.
		/// </summary>
		private bool _includeMarkupNodes;

		/// <summary>
		/// When true, the buffer keeps all input, so the offsets stored in nodes stay valid for
		/// GetOuterText and GetInnerText. When false, each write compacts the buffer first.
		/// </summary>
		private bool _cacheContent = true;

		/// <summary>
		/// Together with strict, non-lenient mode, makes a '&lt;' not followed by a tag-start
		/// character throw.
		/// </summary>
		private bool _validateLessThan = true;

		/// <summary>
		/// When false, namespace declarations still enter the scopes but are not added to
		/// _namespaces.
		/// </summary>
		private bool _collectNamespaces = true;

		/// <summary>
		/// Set by SelectNode to the path given, or to the node's own path when _resolvePathOnSet is
		/// true.
		/// </summary>
		private string _currentPath = "";

		// resolve the xpath when using move, moveto, etc.
		private bool _resolvePathOnSet = true;

		/// <summary>
		/// Both bits set by default, so unknown prefixes are reported rather than thrown.
		/// </summary>
		private int _prefixFlags = PrefixFlagAttribute | PrefixFlagElement;

		/// <summary>
		/// When true, each newline in text delivers the text so far as a separate OnContent call.
		/// </summary>
		private bool _splitLines = true;

		/// <summary>
		/// Collects attribute value pieces between entity references. It is emptied only when the
		/// first '&amp;' of a value is seen, and GetAttributeValue appends the final piece.
		/// </summary>
		App.CertificateStorage.TextBuilder _valueBuilder = new App.CertificateStorage.TextBuilder();

		/// <summary>
		/// When true, ParseTo (and ParseFile per chunk) calls ThrowPendingException after each
		/// parse run.
		/// </summary>
		private bool _checkPendingException = true;

        /// <summary>
        /// In non-strict mode, false strips "prefix:" from names passed to events and used in tree
        /// nodes.
        /// </summary>
        protected internal bool _keepPrefixes = true;

		/// <summary>
		/// Set by DetectEncoding from the first bytes of a stream or file, and overwritten by any
		/// encoding attribute in a parsed header.
		/// </summary>
		string _detectedEncoding = "";

		/// <summary>
		/// Resolved names of open elements in strict mode, pushed at start tags and popped at
		/// matching end tags. AddNamespaceDeclaration patches entries whose prefix had no namespace
		/// yet.
		/// </summary>
		Stack<EntityName> _elementNames = new Stack<EntityName>();

		/// <summary>
		/// When false, attribute names are kept whole without prefix resolution and path evaluation
		/// is told not to use namespaces.
		/// </summary>
		private bool _processNamespaces = true;

		#endregion

		/// <summary>
		/// Fills the shared table once: 1 marks whitespace, 6 marks both name-start and name
		/// character, 4 marks name character only. For example '-' gets only 4, so "a-b" is a name
		/// but "-ab" does not start one. Digits 48-57 get 4 here and name-start only through
		/// SetAllowLeadingDigit.
		/// </summary>
		static XmlTextParser()
		{
			CharClassTable[' '] |= CharWhitespace;
			CharClassTable['\t'] |= CharWhitespace;
			CharClassTable['\n'] |= CharWhitespace;
			CharClassTable['\r'] |= CharWhitespace;
			CharClassTable['\f'] |= CharWhitespace;
			CharClassTable[':'] |= 6;
			CharClassTable['_'] |= 6;
			int index;
			for (index = 65; index <= 90; index++)
			{  // A-Z
				CharClassTable[index] |= 6;
			}
			for (index = 97; index <= 122; index++)
			{  // a-z
				CharClassTable[index] |= 6;
			}
			for (index = 192; index <= 214; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 216; index <= 246; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 248; index <= 767; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 880; index <= 893; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 895; index <= 8191; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 8204; index <= 8205; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 8304; index <= 8591; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 11264; index <= 12271; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 12289; index <= 55295; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 63744; index <= 64975; index++)
			{
				CharClassTable[index] |= 6;
			}
			for (index = 65008; index <= 65533; index++)
			{
				CharClassTable[index] |= 6;
			}
			CharClassTable['-'] |= 4;
			CharClassTable['.'] |= 4;
			CharClassTable['\u00b7'] |= 4;
			for (index = 48; index <= 57; index++)
			{
				CharClassTable[index] |= 4;
			}
			for (index = 768; index <= 879; index++)
			{
				CharClassTable[index] |= 4;
			}
			for (index = 8255; index <= 8256; index++)
			{
				CharClassTable[index] |= 4;
			}
		}

		/// <summary>
		/// Both static checks read the shared table, so characters added to one instance through
		/// SetExtraNameChars or SetAllowLeadingDigit do not affect them.
		/// </summary>
		internal static bool IsNameStartChar(char ch)
		{
			return (CharClassTable[(int)ch] & 2) != 0;
		}

		internal static bool IsNameChar(char ch)
		{
			return (CharClassTable[(int)ch] & 4) != 0;
		}

		#region Constructor
		/// <summary>
		/// A handler that is not an IPdfMetadataWriter is ignored, and every On* event then does
		/// nothing. Initialize creates the lists and resets all parse state.
		/// </summary>
		public XmlTextParser(object handler, object owner) : base(owner)
		{
			if (handler is IPdfMetadataWriter)
			{
				_handler = (IPdfMetadataWriter)handler;
			}
			Initialize();
		}
		#endregion

		/// <summary>
		/// Drops references to the lists, tree and buffer before the base dispose; any later parse
		/// call would dereference the nulled fields.
		/// </summary>
		public override void Dispose(bool disposing)
		{
			_openTags = null;
			_namespaceScopes = null;
			_attributes = null;
			_namespaces = null;
			_nameTable = null;
			_rootNode = null;
			_currentNode = null;
			_buffer = null;
			base.Dispose(disposing);
		}

		/// <summary>
		/// Passing an object of another type leaves the previous handler in place.
		/// </summary>
		public void SetHandler(object handler)
		{
			if (handler is IPdfMetadataWriter)
			{
				_handler = (IPdfMetadataWriter)handler;
			}
		}

		// Interface methods

		public void RequestAbort()
		{
			_abortRequested = true;
		}

		/// <summary>
		/// With markup nodes included, the first top-level node may be a comment or header, so this
		/// walks siblings to the first element and returns null if none exists; GetFirstNode
		/// returns the raw first node.
		/// </summary>
		public TreeNode GetRootNode()
		{
			if (_includeMarkupNodes)
			{
				TreeNode node = _rootNode;
				while (node != null && !node.IsElementNode())
				{
					node = node.GetNextSibling();
				}
				return node;
			}
			return _rootNode;
		}

		public TreeNode GetFirstNode()
		{
			return _rootNode;
		}

		public void SetRootNode(TreeNode node)
		{
			_rootNode = node;
		}

		public TreeNode GetCurrentNode()
		{
			return _currentNode;
		}

		/// <summary>
		/// Returns the live attribute list of the current element; SelectNode and each new start
		/// tag replace which list that is.
		/// </summary>
		public App.CertificateStorage.ObjectList GetNodeList()
		{
			return _attributes;
		}

		/// <summary>
		/// Each named option either answers a query with its current value as text or sets it from
		/// the option and returns an empty string; names not matched here go to the base class.
		/// HasXPath works only as a set call and returns whether the path exists; XContents and
		/// RawText work only as queries.
		/// </summary>
		protected internal override string ProcessOption(SettingsReader option)
		{
			if (option.IsName(@"IgnoreBadAttributePrefixes"))
			{
				if (option.IsQuery())
				{
					return GetIgnoreBadAttributePrefixes().ToString() ?? "";
				}
				else
				{
					SetIgnoreBadAttributePrefixes(option.GetBool());
				}
			}
			else if (option.IsName(@"IgnoreBadElementPrefixes"))
			{
				if (option.IsQuery())
				{
					return GetIgnoreBadElementPrefixes().ToString() ?? "";
				}
				else
				{
					SetIgnoreBadElementPrefixes(option.GetBool());
				}
			}
			else if (option.IsName(@"CacheContent"))
			{
				if (option.IsQuery())
				{
					return GetCacheContent().ToString() ?? "";
				}
				else
				{
					SetCacheContent(option.GetBool());
				}
			}
			else if (option.IsName(@"DisableEvalEntityEvent"))
			{
				if (option.IsQuery())
				{
					return GetDisableEntityEvent().ToString() ?? "";
				}
				else
				{
					SetDisableEntityEvent(option.GetBool());
				}
			}
			else if (option.IsName(@"HTMLComments"))
			{
				if (option.IsQuery())
				{
					return _htmlComments.ToString() ?? "";
				}
				else
				{
					_htmlComments = option.GetBool();
				}
			}
			else if (option.IsName(@"ResolveXPathOnSet"))
			{
				if (option.IsQuery())
				{
					return _resolvePathOnSet.ToString() ?? "";
				}
				else
				{
					_resolvePathOnSet = option.GetBool();
				}
			}
			else if (option.IsName(@"CustomNamespace"))
			{
				if (option.IsQuery())
				{
					return "";
				}
				else
				{
					// Expects "prefix:uri"; see AddNamespaceDeclaration.
					AddNamespaceDeclaration(option.GetString());
				}
			}
			else if (option.IsName(@"PreserveWhitespace"))
			{
				if (option.IsQuery())
				{
					return _preserveWhitespace.ToString() ?? "";
				}
				else
				{
					_preserveWhitespace = option.GetBool();
				}
			}
			else if (option.IsName(@"ErrorOnEmptyAttr"))
			{
				if (option.IsQuery())
				{
					return _errorOnEmptyAttr.ToString() ?? "";
				}
				else
				{
					_errorOnEmptyAttr = option.GetBool();
				}
			}
			else if (option.IsName(@"HasXPath") && !option.IsQuery())
			{
				return PathExists(option.GetString()).ToString() ?? "";
			}
			else if (option.IsName(@"CheckPendingException"))
			{
				if (option.IsQuery())
				{
					return _checkPendingException.ToString() ?? "";
				}
				else
				{
					_checkPendingException = option.GetBool();
				}
			}
			else if (option.IsName(@"AllowLeadingDigit"))
			{
				if (option.IsQuery())
				{
					return GetAllowLeadingDigit().ToString() ?? "";
				}
				else
				{
					SetAllowLeadingDigit(option.GetBool());
				}
			}
			else if (option.IsName(@"XContents") && option.IsQuery())
			{
				return GetInnerText();
			}
			else if (option.IsName(@"RawText") && option.IsQuery())
			{
				return GetRawText();
			}
			else if (option.IsName(@"StringProcessingOptions"))
			{
				if (option.IsQuery())
				{
					return GetStringProcessingOptions().ToString() ?? "";
				}
				else
				{
					SetStringProcessingOptions(option.GetInt());
				}
			}
			else if (option.IsName(@"CurrentElementOffset") && option.IsQuery())
			{
				// Without caching, the buffer no longer starts at the beginning of the input, so
				// the discarded length is added back: 5000 discarded plus an element at 120
				// reports 5120.
				if (!_cacheContent)
				{
					return (_discardedLength + _elementStart).ToString() ?? "";
				}
				else
				{
					return _elementStart.ToString() ?? "";
				}
			}
			else if (option.IsName(@"ValidateLessThanSign"))
			{
				if (option.IsQuery())
				{
					return _validateLessThan.ToString() ?? "";
				}
				else
				{
					_validateLessThan = option.GetBool();
				}
			}
			else if (option.IsName(@"AllowReservedCharacters"))
			{
				if (option.IsQuery())
				{
					if (!_allowReservedCharacters)
					{
						return "False";
					}
					else
					{
						return "True";
					}
				}
				else
				{
					_allowReservedCharacters = option.GetBool();
				}
			}
			else if (option.IsName(@"TreatEntityAsText"))
			{
				if (option.IsQuery())
				{
					return GetTreatEntityAsText().ToString() ?? "";
				}
				else
				{
					SetTreatEntityAsText(option.GetBool());
				}
			}
			else
			{
				return base.ProcessOption(option);
			}
			return "";
		}

		protected internal bool GetPreserveWhitespace()
		{
			return _preserveWhitespace;
		}

		protected internal void SetPreserveWhitespace(bool value)
		{
			_preserveWhitespace = value;
		}

		protected internal bool GetTreatEntityAsText()
		{
			return _treatEntityAsText;
		}

		protected internal void SetTreatEntityAsText(bool value)
		{
			_treatEntityAsText = value;
		}

		protected internal bool GetKeepPrefixes()
		{
			return _keepPrefixes;
		}

		protected internal void SetKeepPrefixes(bool value)
		{
			_keepPrefixes = value;
		}

		protected internal bool GetDisableEntityEvent()
		{
			return _disableEntityEvent;
		}

		protected internal void SetDisableEntityEvent(bool value)
		{
			_disableEntityEvent = value;
		}

		protected internal bool GetSkipAttributeEvaluation()
		{
			return _skipAttributeEvaluation;
		}

		protected internal void SetSkipAttributeEvaluation(bool value)
		{
			_skipAttributeEvaluation = value;
		}

		protected internal int GetStringProcessingOptions()
		{
			return _stringProcessingOptions;
		}

		protected internal void SetStringProcessingOptions(int value)
		{
			_stringProcessingOptions = value;
		}

		// expects "prefix:uri"
		public void AddNamespaceDeclaration(string declaration)
		{
			int colon = declaration.IndexOf(":", StringComparison.Ordinal);
			if (colon > -1)
			{
				string prefix = StringHelper.Substring(declaration, 0, colon);
				string uri = StringHelper.SubstringFrom(declaration, colon + 1);
				NamespaceDeclaration namespaceDeclaration;
				namespaceDeclaration = new NamespaceDeclaration(uri, prefix);
				if (_collectNamespaces)
				{
					_namespaces.Add(namespaceDeclaration);
				}
				// assign the namespace to open elements that use the prefix
				if (_elementNames.Count > 0)
				{
					IEnumerator names = _elementNames.GetEnumerator();
					while (names.MoveNext())
					{
						EntityName name = (EntityName)names.Current;
						if (name.Prefix.Equals(prefix) && name.Namespace.Equals(""))
						{
							name.Namespace = uri;
						}
					}
				}
				else
				{
					_namespaceScopes.Add3(namespaceDeclaration);
				}
			}
		}

		public bool GetResolvePathOnSet()
		{
			return _resolvePathOnSet;
		}

		public void SetResolvePathOnSet(bool value)
		{
			_resolvePathOnSet = value;
		}

		public void CheckName(string name)
		{
		}

		// ignore unknown attribute prefixes
		public void SetIgnoreBadAttributePrefixes(bool value)
		{
			// Sets or clears one bit without touching the other: flags 3 with false gives 3 & ~1 =
			// 2.
			_prefixFlags = value ? _prefixFlags | PrefixFlagAttribute : _prefixFlags & ~PrefixFlagAttribute;
		}

		public bool GetIgnoreBadAttributePrefixes()
		{
			return (_prefixFlags & PrefixFlagAttribute) != 0;
		}

		// ignore unknown element prefixes
		public void SetIgnoreBadElementPrefixes(bool value)
		{
			_prefixFlags = value ? _prefixFlags | PrefixFlagElement : _prefixFlags & ~PrefixFlagElement;
		}

		public bool GetIgnoreBadElementPrefixes()
		{
			return (_prefixFlags & PrefixFlagElement) != 0;
		}

		public void SetProcessNamespaces(bool value)
		{
			_processNamespaces = value;
		}

		public bool GetProcessNamespaces()
		{
			return _processNamespaces;
		}

		public void SetIncludeMarkupNodes(bool value)
		{
			_includeMarkupNodes = value;
		}

		public bool GetIncludeMarkupNodes()
		{
			return _includeMarkupNodes;
		}

		public void SetCollectNamespaces(bool value)
		{
			_collectNamespaces = value;
		}

		// returns current element raw text
		public string GetRawText()
		{
			return _buffer.ToString(_rawStart, _rawEnd - _rawStart);
		}

		// returns current text content
		public string GetCurrentText()
		{
			return _buffer.ToString(_textStart, _textEnd - _textStart);
		}

		// returns current name (or value) range
		public string GetNameText()
		{
			return _buffer.ToString(_nameStart, _nameEnd - _nameStart);
		}

		// returns current attribute value
		public string GetAttributeValue()
		{
			if (_valueHasEntities)
			{
				if (_nameStart < _nameEnd)
				{
					_valueBuilder.Append(_buffer.ToString(_nameStart, _nameEnd - _nameStart));
				}
				return _valueBuilder.GetString();
			}
			else if (_nameEnd > _nameStart)
			{
				return _buffer.ToString(_nameStart, _nameEnd - _nameStart);
			}
			else
			{
				return "";
			}
		}

		public string GetRange(int start, int end)
		{
			return _buffer.ToString(start, end - start);
		}

		private void Initialize()
		{
			_openTags = new App.CertificateStorage.ObjectList();
			_namespaceScopes = new ScopedAttributeList();
			_attributes = new App.CertificateStorage.ObjectList();
			_namespaces = new App.CertificateStorage.ObjectList();
			ResetState();
		}

		/// <summary>
		/// Clears the parse position, offsets, lists, tree and buffer and sets the charset back to
		/// utf-8, but leaves the path cache, current path, pending exception and flags alone;
		/// ResetParser clears those as well.
		/// </summary>
		private void ResetState()
		{
			_state = 0;
			_inScript = false;
			_elementName = "";
			_attributeName = "";

			_position = 0;
			_elementStart = 0;
			_rawStart = 0;
			_rawEnd = 0;

			_discardedLength = 0;

			_textStart = 0;
			_textEnd = 0;
			_nameStart = 0;
			_nameEnd = 0;

			_entityStart = 0;
			_entityEnd = 0;

			_openTags.Clear();
			_namespaceScopes.Reset();
			_rootNode = null;
			_currentNode = null;
			_attributes.Clear();
			_namespaces.Clear();

			_nameTable = new NameTable();
			_buffer = new System.Text.StringBuilder();

			// set the encoding to the default encoding utf-8; a header may override it
			SetCharset("utf-8");
		}

		internal int GetAttributeCount()
		{
			return _attributes.Count;
		}
        internal string GetAttributeName(int index)
        {
            return ((XmlAttributeEntry)_attributes[index]).GetLocalName();
        }
        internal string GetAttributeValueAt(int index)
        {
            return ((XmlAttributeEntry)_attributes[index]).GetValue();
        }

        /// <summary>
        /// Matches on the local name with ordinal, case-sensitive comparison and ignores prefixes,
        /// so with "a:id" and "b:id" present, "id" returns the first in list order.
        /// </summary>
        internal string FindAttributeValue(string name)
        { //value given the prefixless name
            for (int i = 0; i < _attributes.Count; i++)
            {
                XmlAttributeEntry attribute = (XmlAttributeEntry)_attributes[i];
                if (attribute.GetLocalName().Equals(name))
                {
                    return attribute.GetValue();
                }
            }
            if (_errorOnEmptyAttr)
            {
                throw new EngineException(AttributeMissingCode, "Attribute does not exist.");
            }
            return "";
        }
        /// <summary>
        /// The case-insensitive branch repeats FindAttributeValue's loop using EqualsIgnoreCase,
        /// with the same first-match and missing-attribute rules.
        /// </summary>
        internal string FindAttributeValueWithCase(string name, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                return FindAttributeValue(name);
            }
            // caseless search
            for (int i = 0; i < _attributes.Count; i++)
            {
                XmlAttributeEntry attribute = (XmlAttributeEntry)_attributes[i];
                if (StringHelper.EqualsIgnoreCase(attribute.GetLocalName(), name))
                {
                    return attribute.GetValue();
                }
            }
            if (_errorOnEmptyAttr)
            {
                throw new EngineException(AttributeMissingCode, "Attribute does not exist.");
            }
            return "";
        }

		// element/xpath specific methods
		public void RemoveCurrentNode(bool removeElement)
		{
			if (!_buildDom || _currentNode == null)
			{
				throw new EngineException(ErrorDomUnavailable, @"BuildDOM must have been enabled when parsing the file");
			}
			if (removeElement)
			{
				if (_currentNode.GetParent() == null)
				{
					_currentNode = null;
				}
				else
				{
					TreeNode parent = _currentNode.GetParent();
					parent.RemoveChild(_currentNode);
					_currentNode = parent;
				}
			}
			else
			{
				_currentNode.ClearChildren();
			}
			_lastPathResult = null;
			_lastPath = "";
		}

		public string GetAttribute(string name)
		{
			return FindAttributeValue(name);
		}

		/// <summary>
		/// Finishes the document requiring a tree, so with DOM building on it throws when no
		/// element was found.
		/// </summary>
		public virtual void EndInput()
		{
			FinishDocument(true);
		}

		public virtual void Input(string text)
		{
			WriteText(text);
		}

		public void Input(char[] chars, int offset, int count)
		{
			WriteChars(chars, offset, count);
		}

		/// <summary>
		/// Resolves through the current node when there is one, otherwise through the root; returns
		/// an empty string when no tree exists.
		/// </summary>
		public string LookupNamespace(string prefix)
		{
			if (_currentNode != null)
			{
				return _currentNode.ResolveNamespace(prefix);
			}
			if (_rootNode != null)
			{
				return _rootNode.ResolveNamespace(prefix);
			}
			return "";
		}

		// the start of the input must be parsed up front to determine the encoding
		private void DetectEncoding(App.CertificateStorage.StreamAdapter source)
		{
			_detectedEncoding = "";
			bool skipBom = false;
			ByteBuffer2 header = new ByteBuffer2();
			// look for BOM (byte order mark)
			int first = source.ReadByte() & 0xff;
			int second = source.ReadByte() & 0xff;
			int third = source.ReadByte() & 0xff;
			if ((first == 0xef) && (second == 0xbb) && (third == 0xbf))
			{
				_detectedEncoding = "UTF-8";
				return;
			}
			int fourth = source.ReadByte() & 0xff;
			if ((first == 0x00) && (second == 0x00) && (third == 0xfe) && (fourth == 0xff))
			{
				_detectedEncoding = "UTF-32BE";
			}
			else if ((first == 0xff) && (second == 0xfe) && (third == 0x00) && (fourth == 0x00))
			{
				_detectedEncoding = "UTF-32LE";
			}
			else if ((first == 0xfe) && (second == 0xff))
			{
				_detectedEncoding = "UTF-16BE";
				skipBom = true;
			}
			else if ((first == 0xff) && (second == 0xfe))
			{
				_detectedEncoding = "UTF-16LE";
				skipBom = true;
			}
			if (!StringHelper.IsNullOrEmpty(_detectedEncoding))
			{
				if (!skipBom)
				{
					return;
				}
				header.AppendBytes(new byte[] { (byte)third, (byte)fourth });
			}
			else
			{
				// look for the '<' character indicating the start of a tag
				if ((first == 0x00) && (second == 0x3c) && (third == 0x00) && (fourth == 0x3f))
				{
					_detectedEncoding = "UTF-16BE";
				}
				else if ((first == 0x3c) && (second == 0x00) && (third == 0x3f) && (fourth == 0x00))
				{
					_detectedEncoding = "UTF-16LE";
				}
				else
				{
					_detectedEncoding = "UTF-8";
				}
				header.AppendBytes(new byte[] { (byte)first, (byte)second, (byte)third, (byte)fourth });
			}
			// read up to the end of the header tag
			byte current = 0;
			// Reads up to the first 0x3E byte and decodes. In UTF-16LE the '>' byte is followed by
			// a zero, so the next loop keeps adding bytes until the decoded text really ends with
			// '>'. The decoded header is then parsed before the caller reads the rest with the
			// detected charset.
			do
			{
				current = (byte)(source.ReadByte() & 0xff);
				header.AppendByte(current);
			} while (current != 0x3e && source.Available() > 0);
			string text = StringHelper.DecodeBytes(header.ToArray(), _detectedEncoding);
			while (!text.EndsWith(">", StringComparison.Ordinal) && source.Available() > 0)
			{
				header.AppendByte((byte)(source.ReadByte() & 0xff));
				text = StringHelper.DecodeBytes(header.ToArray(), _detectedEncoding);
			}
			WriteText(text);
		}

		/// <summary>
		/// Parses the header through DetectEncoding, then reads the rest of the stream in
		/// 4096-character chunks with the detected charset. It does not finish the document; the
		/// caller must call EndInput afterwards. I/O failures are rethrown as EngineException with
		/// IoErrorCode.
		/// </summary>
		public void ParseStream(App.CertificateStorage.StreamAdapter source)
		{
			try
			{
				DetectEncoding(source);
				SetCharset(_detectedEncoding);

                StreamReader reader = App.CertificateStorage.ArrayUtil.CreateStreamReader(App.CertificateStorage.StreamAdapter.GetStream(source), GetCharset());
				char[] chunk = new char[4096];
				int count = 0;
				while ((count = reader.Read(chunk, 0, chunk.Length)) > 0)
				{
					WriteChars(chunk, 0, count);
				}
			}
			catch (IOException ex)
			{
				throw new EngineException(ex, IoErrorCode, EngineException.GetErrorText(ex));
			}
		}

		// Parse through a file path
		public virtual void ParseFile(string path)
		{
			App.CertificateStorage.StreamAdapter source = null;
            TextReader reader = null;
			_lastPath = "";
			try
			{
                source = new App.CertificateStorage.FileSource(path);
				DetectEncoding(source);
				SetCharset(_detectedEncoding);
                reader = SystemUtilities.CreateTextReaderWithEncoding(App.CertificateStorage.StreamAdapter.FromStream(new App.CertificateStorage.StreamWrapper(App.CertificateStorage.StreamAdapter.GetStream(source))), GetCharset());
				char[] chunk = new char[MaxBufferSize];
				int count = 0;
				while ((count = reader.Read(chunk, 0, chunk.Length)) > 0)
				{
					if (_cacheContent)
					{
						_buffer.Append(chunk, 0, count);
					}
					else
					{
						CompactBuffer();
						_buffer.Append(chunk, 0, count);
					}
					ParseTo(_position + count);
					if (_checkPendingException)
					{
						ThrowPendingException();
					}
				}
				if (GetRootNode() != null)
				{
					ValidatePath("/");
				}
			}
			catch (IOException ex)
			{
				throw new EngineException(ex, FileErrorCode, "Could not parse XML file: " + EngineException.GetErrorText(ex));
			}
			finally
			{
				// The reader is closed when one was created; the source is closed directly only
				// when creating the reader never succeeded. Close errors are ignored so they
				// cannot hide the original exception.
				if (reader != null)
				{
					try
					{
						reader.Close();
					}
					catch (IOException)
					{
					}
				}
				if (reader == null && source != null)
				{
					try
					{
						source.Close();
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public virtual void Reset()
		{
			ResetParser();
		}

		/// <summary>
		/// Both loaders hand this parser to SignatureFileReader, which does the loading.
		/// </summary>
		public void LoadFile(string path)
		{
			SignatureFileReader loader = new SignatureFileReader();
			loader.Load(this, path);
		}

		public void LoadStream(App.CertificateStorage.StreamAdapter source)
		{
			SignatureFileReader loader = new SignatureFileReader();
			loader.LoadFromStream(this, source, false);
		}

		// return true if the xpath exists in the tree
		public virtual bool HasPath(string path)
		{
			return PathExists(path);
		}

		// returns false if the xpath is empty or there is no tree
		public bool TrySelectNode(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return false;
			}
			if (GetRootNode() == null)
			{
				return false;
			}
			return SelectNode(path);
		}

		/// <summary>
		/// Requires DOM building and a tree, then hands this parser and the path to
		/// SignatureFileWriter.Save.
		/// </summary>
		public void BuildDomFor(string path)
		{
			if (!_buildDom || GetRootNode() == null)
			{
				throw new EngineException(ErrorDomUnavailable, @"BuildDOM must have been enabled when parsing the file");
			}
			SignatureFileWriter writer = new SignatureFileWriter();
			writer.Save(this, path);
		}

		public void SetCacheContent(bool value)
		{
			_cacheContent = value;
		}

		// is content caching enabled?
		public bool GetCacheContent()
		{
			return _cacheContent;
		}

		public App.CertificateStorage.ObjectList GetAttributes()
		{ // attribute collection
			return _attributes;
		}

		internal void AddAttribute(string localName, string namespaceUri, string prefix, string value)
		{
			_attributes.Add(new XmlAttributeEntry(localName, namespaceUri, prefix, value));
		}

		public TreeNode GetChildAt(int index)
		{
			CheckChildIndex(index);
			return _currentNode.GetNodeAt(index);
		}

		/// <summary>
		/// Valid indexes run from 0 to child count minus one; anything else throws
		/// ErrorInvalidReference.
		/// </summary>
		internal void CheckChildIndex(int index)
		{
			if (index < 0 || index >= _currentNode.GetChildCount())
			{
				throw new EngineException(ErrorInvalidReference, "Invalid ElementIndex.");
			}
		}

		/// <summary>
		/// Returns a new empty list when there is no current element, so callers can iterate
		/// without a null check.
		/// </summary>
		public App.CertificateStorage.ObjectList GetChildren()
		{
			if (_currentNode == null)
			{
				return new App.CertificateStorage.ObjectList();
			}
			return _currentNode.GetChildElements();
		}

		public int GetChildCount()
		{
			if (_currentNode == null)
			{
				return 0;
			}
			return _currentNode.GetChildCount();
		}

		public NamespaceDeclaration GetNamespaceAt(int index)
		{
			CheckNamespaceIndex(index);
			return (NamespaceDeclaration)_namespaces[index];
		}

		internal void CheckNamespaceIndex(int index)
		{
			if (index < 0 || index >= _namespaces.Count)
			{
				throw new EngineException(ErrorInvalidReference, "Invalid NamespaceIndex.");
			}
		}

		public App.CertificateStorage.ObjectList GetNamespaces()
		{
			return _namespaces;
		}

		public int GetNamespaceCount()
		{
			return _namespaces.Count;
		}

		public string GetExtraNameChars()
		{
			if (_extraNameChars != null)
			{
				return _extraNameChars;
			}
			return "";
		}

		// adds characters that may start and continue names
		public void SetExtraNameChars(string chars)
		{
			if (chars == null || chars.Length == 0)
			{
				return;
			}
			EnsureOwnCharClasses();
			for (int i = 0; i < chars.Length; i++)
			{
				_charClasses[(int)chars[i]] |= CharNameStart | CharNameChar;
			}
			_extraNameChars = chars;
		}

		public string GetExtraWhitespaceChars()
		{
			if (_extraWhitespaceChars != null)
			{
				return _extraWhitespaceChars;
			}
			return "";
		}

		// adds characters that are treated as whitespace
		public void SetExtraWhitespaceChars(string chars)
		{
			if (chars == null || chars.Length == 0)
			{
				return;
			}
			EnsureOwnCharClasses();
			for (int i = 0; i < chars.Length; i++)
			{
				_charClasses[(int)chars[i]] |= CharWhitespace;
			}
			_extraWhitespaceChars = chars;
		}

		// allow names that start with a digit
		public bool GetAllowLeadingDigit()
		{
			return _allowLeadingDigit;
		}

		/// <summary>
		/// True copies the table if needed and marks the digits as name-start characters; false
		/// only records the flag.
		/// </summary>
		public void SetAllowLeadingDigit(bool value)
		{
			if (value)
			{
				EnsureOwnCharClasses();
				for (int digit = 48; digit < 58; digit++)
				{
					_charClasses[digit] |= CharNameStart;
				}
			}
			_allowLeadingDigit = value;
		}

		public int GetPrefixFlags()
		{
			return _prefixFlags;
		}

		public void SetPrefixFlags(int value)
		{
			_prefixFlags = value;
		}

		public bool GetSplitLines()
		{
			return _splitLines;
		}

		public void SetSplitLines(bool value)
		{
			_splitLines = value;
		}

		public bool GetBuildDom()
		{
			return _buildDom;
		}

		/// <summary>
		/// Turning DOM building on also forces strict mode and caching, because the tree's offsets
		/// and balance checks depend on them; turning it off disables caching but leaves strict
		/// mode as it was. A later SetCacheContent call overrides this.
		/// </summary>
		public void SetBuildDom(bool value)
		{
			_buildDom = value;
			if (value)
			{
				_strictMode = true;
				_cacheContent = true;
			}
			else
			{
				_cacheContent = false;
			}
		}

		public bool GetStrictMode()
		{
			return _strictMode;
		}

		public void SetStrictMode(bool value)
		{
			_strictMode = value;
		}

		public int GetPosition()
		{
			return _position;
		}

		public void ParseText(string text, bool requireDom)
		{
			ParseText(text, requireDom, true);
		}

		/// <summary>
		/// Always enables DOM building, which also enables strict mode, so input with no markup
		/// throws from FinishDocument even when requireDom is false. On success, the root becomes
		/// the current element.
		/// </summary>
		public void ParseText(string text, bool requireDom, bool reset)
		{
			if (reset)
			{
				ResetParser();
			}
			SetBuildDom(true);
			WriteText(text);
			FinishDocument(requireDom);
			ValidatePath("/");
		}

		/// <summary>
		/// Any write clears the path cache because the tree may grow. Without caching, the buffer
		/// is compacted before appending, which shifts _position; parsing then resumes at
		/// _position, which the previous run left at the old end of the buffer, so only the new
		/// text is scanned.
		/// </summary>
		public virtual void WriteText(string text)
		{
			_lastPath = "";
			if (_cacheContent)
			{
				_buffer.Append(text);
			}
			else
			{
				CompactBuffer();
				_buffer.Append(text);
			}
			int length = text.Length;
			ParseTo(_position + length);
		}

		/// <summary>
		/// Null arrays or negative offsets are ignored, and the count is clipped to the array end:
		/// offset 8, count 10 on a 12-element array parses 4 characters.
		/// </summary>
		public virtual void WriteChars(char[] chars, int offset, int count)
		{
			// return if the content is null or if there is no valid offset
			if (chars == null || offset < 0)
			{
				return;
			}
			_lastPath = "";
			// make sure the count is bounded within the array bounds
			if (offset + count > chars.Length)
			{
				count = chars.Length - offset;
			}
			if (_cacheContent)
			{
				_buffer.Append(chars, offset, count);
			}
			else
			{
				CompactBuffer();
				_buffer.Append(chars, offset, count);
			}
			_lastPath = "";
			ParseTo(_position + count);
		}

		// process pending text without resetting the parser
		public void FlushText(bool processText)
		{
			if (processText)
			{
				ProcessText(TextAll);
			}
		}

		// reset all variables used for parsing and empty the dom tree
		public void Clear(bool processText)
		{
			if (processText)
			{
				ProcessText(TextAll);
			}
			ResetState();
		}

		/// <summary>
		/// If the parser is in a text state with no closed text range, the range is extended to
		/// _position so pending trailing text is delivered before the state is wiped. The abort
		/// flag is also cleared here, which ParseBuffer depends on.
		/// </summary>
		public virtual void ResetParser()
		{
			if (_textStart >= _textEnd)
			{
				if (_state == StateAfterMarkup || _state == StateText || _state == StateTextEntity)
				{
					_textEnd = _position;
				}
			}
			ProcessText(TextAll);
			ResetState();
			_currentPath = "";
			_lastPath = "";
			_lastPathResult = null;
			SetPendingException(null);
			_markupFound = false;
			_abortRequested = false;
		}

		/// <summary>
		/// Order matters: trailing text is closed and delivered first (trailing whitespace as
		/// ignorable text), then the checks run. These are open tags left in strict mode, a missing
		/// tree when one is required, an end state other than text or after-markup (input ending
		/// inside a tag, comment or value), and no markup at all in strict mode.
		/// </summary>
		internal void FinishDocument(bool requireDom)
		{
			_rawEnd = _position;

			if (_textStart >= _textEnd)
			{
				if (_state == StateAfterMarkup || _state == StateText || _state == StateTextEntity)
				{
					_textEnd = _position;
				}
			}

			ProcessText(TextTrimmed);

			if (_strictMode && _openTags.Count > 0)
			{
				throw new EngineException(ErrorUnbalancedDocument, "Document contains unbalanced elements.");
			}

			if (_buildDom)
			{
				if (requireDom && GetRootNode() == null)
				{
					throw new EngineException(ErrorDomUnavailable, @"DOM tree unavailable: no XML markup was found in input text.");
				}
			}

			if ((_state != StateText) && (_state != StateAfterMarkup))
			{
				throw new EngineException(ErrorInvalidState, "Invalid end state for parser.");
			}

			if (_strictMode && !_markupFound)
			{
				throw new EngineException(ErrorInvalidState, @"no XML markup was found in input text.");
			}

			_markupFound = false;
		}

		/// <summary>
		/// Uses the offsets HandleEndElement stores, which are only valid while the buffer holds
		/// all input. For "&lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;/a&gt;", node b gets StartOffset 11
		/// (after its end tag) and EndOffset 7 (at "&lt;/b&gt;"), so the outer text runs from its
		/// start tag to 11 and the inner text is "x".
		/// </summary>
		public string GetOuterText()
		{
			if (_currentNode == null || !_cacheContent)
			{
				return "";
			}
			return GetBufferText(_currentNode.LineNumber, _currentNode.StartOffset);
		}

		public string GetInnerText()
		{
			if (_currentNode == null || !_cacheContent)
			{
				return "";
			}
			return GetBufferText(_currentNode.LinePosition, _currentNode.EndOffset);
		}

		public string GetBufferText(int start, int end)
		{
			return _buffer.ToString(start, end - start);
		}

		public string GetCurrentPrefix()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetPrefix();
		}

		public string GetElementName()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetName();
		}

		public string GetElementBaseUri()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetBaseUri();
		}

		public string GetElementValue()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetValue();
		}

		public string GetParentName()
		{
			if (_currentNode == null || _currentNode.GetParent() == null)
			{
				return "";
			}
			return _currentNode.GetParent().GetName();
		}

		public int GetElementNodeCount()
		{
			if (_currentNode == null)
			{
				return 0;
			}
			return _currentNode.GetNodeCount();
		}

		public string GetElementNamespaceUri()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetNamespaceUri();
		}

		public string GetText()
		{
			if (_currentNode == null)
			{
				return "";
			}
			return _currentNode.GetText();
		}

		public string GetCurrentPath()
		{
			return _currentPath;
		}

		// return true if the xpath exists without moving the current element
		public bool PathExists(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return false;
			}
			if (GetRootNode() == null)
			{
				return false;
			}
			return EvaluatePath(path) != null;
		}

		public TreeNode GetCurrentElement()
		{
			return _currentNode;
		}

		// return the node referenced by the xpath
		public TreeNode EvaluatePath(string path)
		{
			// if the absolute xpath is the same as the last one, reuse the last result
			if (path.Equals(_lastPath) && _lastPath.StartsWith("/", StringComparison.Ordinal))
			{
				return _lastPathResult;
			}
			else
			{
				_lastPath = path;
			}
			bool absolute = false;
			// if absolute xpath, use the root
			if (path.StartsWith("/", StringComparison.Ordinal))
			{
				absolute = true;
				path = StringHelper.SubstringFrom(path, 1);
			}
			TreeNode node = null;
			if (absolute || _currentNode == null)
			{
				node = GetRootNode();
			}
			else
			{
				node = _currentNode;
			}
			LineReader tokens = new LineReader(path, "/");
			tokens.SetSkipEmptyTokens(false);
			if (tokens.HasMoreTokens() && node != null)
			{
				node = node.EvaluatePath(tokens, absolute, _processNamespaces, _includeMarkupNodes);
			}
			_lastPathResult = node;
			return node;
		}

		/// <summary>
		/// An empty path or "." is accepted without moving; any path that selects nothing throws
		/// ErrorInvalidXPath.
		/// </summary>
		public virtual void ValidatePath(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return;
			}
			if (!SelectNode(path))
			{
				throw new EngineException(ErrorInvalidXPath, "Invalid XPath.");
			}
		}

		/// <summary>
		/// On a match, the current node, attribute list and namespace list all switch to the
		/// matched node. The stored current path is the node's own path when _resolvePathOnSet is
		/// true, otherwise the text given. With no tree, it throws instead of returning false.
		/// </summary>
		public bool SelectNode(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return false;
			}
			if (GetRootNode() == null)
			{
				throw new EngineException(ErrorDomUnavailable, @"DOM tree unavailable (set BuildDOM to true and reparse).");
			}
			TreeNode node = EvaluatePath(path);
			if (node != null)
			{
				_currentNode = node;
				_attributes = _currentNode.Attributes;
				_namespaces = _currentNode.Namespaces;
				if (_resolvePathOnSet)
				{
					path = node.GetPath();
				}
				_currentPath = path;
			}
			return node != null;
		}

		public void SetElementText(string text)
		{
			if (_currentNode != null)
			{
				_currentNode.SetText(text);
			}
		}

		// read an attribute value at an xpath
		public void ReadAttribute(string path, string name, TextBuilder result)
		{
			try
			{
				result.Clear();
				if (PathExists(path))
				{
					ValidatePath(path);
					result.Set(FindAttributeValue(name));
				}
			}
			catch (Exception) { }
		}

		public void ReadText(string path, TextBuilder result)
		{
			try
			{
				result.Clear();
				if (PathExists(path))
				{
					ValidatePath(path);
					result.Set(GetText());
				}
			}
			catch (Exception) { }
		}

		#region Non-Public Methods

		/// <summary>
		/// These instance checks read _charClasses, so they include any extra characters configured
		/// on this parser.
		/// </summary>
		protected internal bool IsWhitespace(char ch)
		{
			return (_charClasses[(int)ch] & CharWhitespace) != 0;
		}

		protected internal bool IsNameCharacter(char ch)
		{
			return (_charClasses[(int)ch] & CharNameChar) != 0;
		}

		protected internal bool IsNameStartCharacter(char ch)
		{
			return (_charClasses[(int)ch] & CharNameStart) != 0;
		}

		private bool IsLenient()
		{
			return (!_strictMode) || _allowReservedCharacters;
		}

		// passes the text produced by an entity to the content handlers
		private void HandleEntityText(string text)
		{
			if (text.Length > 0)
			{
				OnContent(text);
				if (_buildDom && _currentNode != null)
				{
					_currentNode.AppendText(text);
				}
				_rawStart = _rawEnd;
				_textStart = _textEnd;
			}
		}

		/// <summary>
		/// When the text range is empty, the start moves to the current position, except after
		/// markup without whitespace preservation, where it stays so HandleAfterMarkupChar can hand
		/// the skipped whitespace on as ignorable. Otherwise the mode decides how the range
		/// [_textStart, _textEnd) is delivered.
		/// </summary>
		private void ProcessText(int mode)
		{
			if (_textStart >= _textEnd)
			{
				if (_preserveWhitespace || _state != StateAfterMarkup)
				{
					_textStart = _position;
				}
				return;
			}
			string text;
			int end = _textEnd;
			switch (mode)
			{
				case TextAll: // process all text
					text = GetCurrentText();
					OnContent(text);
					if (_buildDom && _currentNode != null)
					{
						_currentNode.AppendText(text);
					}
					break;
				case TextPreceding: // pass the text as ignorable text
					OnIgnorableText(GetCurrentText());
					break;
				case TextTrimmed: // process text without trailing whitespace, then the whitespace
					if (!_preserveWhitespace)
					{
						while (end > _textStart && (_charClasses[_buffer[end - 1]] & CharWhitespace) != 0)
						{
							end--;
						}
					}
					if (end > _textStart)
					{
						text = _buffer.ToString(_textStart, end - _textStart);
						OnContent(text);
						if (_buildDom && _currentNode != null)
						{
							_currentNode.AppendText(text);
						}
					}
					if (end < _textEnd)
					{
						OnIgnorableText(_buffer.ToString(end, _textEnd - end));
					}
					break;
				// For newline splitting, trailing whitespace including the newline is not
				// delivered, and _textStart stops at the trim point, so that whitespace begins the
				// next range: "ab \ncd<" delivers "ab" and then " \ncd". Trimming here ignores
				// _preserveWhitespace.
				case TextLine:
					while (end > _textStart && (_charClasses[_buffer[end - 1]] & CharWhitespace) != 0)
					{
						end--;
					}
					if (end > _textStart)
					{
						text = _buffer.ToString(_textStart, end - _textStart);
						OnContent(text);
						_rawStart = _rawEnd;
						if (_buildDom && _currentNode != null)
						{
							_currentNode.AppendText(text);
						}
					}
					_textStart = end;
					return;
			}
			_rawStart = _rawEnd;
			_textStart = _textEnd;
		}

		/// <summary>
		/// check for standard entities and numeric entities
		/// </summary>
		private void DecodeStandardEntity(StringBuilder source, int start, int end, App.CertificateStorage.TextBuilder result)
		{
			int length = end - start;
			if ((length == 2) && (source[start] == 'l') && (source[start + 1] == 't'))
			{
				// &lt;
				result.AppendChar('<');
				return;
			}
			if ((length == 2) && (source[start] == 'g') && (source[start + 1] == 't'))
			{
				// &gt;
				result.AppendChar('>');
				return;
			}
			if ((length == 3) && (source[start] == 'a') && (source[start + 1] == 'm') && (source[start + 2] == 'p'))
			{
				// &amp;
				result.AppendChar('&');
				return;
			}
			if ((length == 4) && (source[start] == 'a') && (source[start + 1] == 'p') && (source[start + 2] == 'o') && (source[start + 3] == 's'))
			{
				// &apos;
				result.AppendChar('\'');
				return;
			}
			if ((length == 4) && (source[start] == 'q') && (source[start + 1] == 'u') && (source[start + 2] == 'o') && (source[start + 3] == 't'))
			{
				// &quot;
				result.AppendChar('"');
				return;
			}
			if ((length > 0) && (source[start] == '#'))
			{
				// this is a numeric entity, like &#65; or &#x41;
				try
				{
					if (source[start + 1] == 'x')
					{
						result.AppendChar((char)StringHelper.ParseHex(source.ToString(start + 2, end - (start + 2))));
					}
					else
					{
						result.AppendChar((char)int.Parse(source.ToString(start + 1, end - (start + 1))));
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// check for standard entities and numeric entities
		/// </summary>
		/// <returns>the text that replaces the entity reference</returns>
		private string ProcessEntity(char terminator)
		{
			App.CertificateStorage.TextBuilder result = new App.CertificateStorage.TextBuilder(16);
			if ((_buildDom) || (_stringProcessingOptions == StringProcessingDecodeEntities))
			{
				DecodeStandardEntity(_buffer, _entityStart, _entityEnd, result);
			}
			if (result.Length() == 0)
			{
				// not a standard entity
				string name = GetRange(_entityStart, _entityEnd);
				if (!IsLenient() && StringHelper.IsNullOrEmpty(name))
				{
					throw new EngineException(ErrorInvalidXml, "Unescaped character " + _buffer[_entityStart - 1] + " in the XML");
				}
				result.AppendChar('&');
				result.Append(name);
				if (terminator == ';') result.AppendChar(terminator);
			}
			if (!_disableEntityEvent)
			{
				string entity = GetRange(_entityStart, _entityEnd);
				OnEntity(entity, result);
			}
			return result.GetString();
		}

		// Name parsing
		private void HandleElementName()
		{
			_elementName = _nameTable.GetAtom(_buffer, _nameStart, _nameEnd);
			_nameStart = _position;
			_attributeName = "";
			if (_strictMode)
			{ // add element name to stack
				_namespaceScopes.Push();
				_openTags.Add(_elementName);
			}
		}

		private void HandleAttributeName()
		{
			_attributeName = _nameTable.GetAtom(_buffer, _nameStart, _nameEnd);
			_nameStart = _position;
		}

		/// <summary>
		/// For a declaration, "xmlns" alone gives the default prefix and "xmlns:p" gives "p".
		/// Attributes already stored with that prefix get the URI, so a declaration also applies to
		/// attributes written before it. Declarations are not stored as attributes. If prefix
		/// resolution throws, the attribute keeps its unresolved name instead of failing the
		/// element.
		/// </summary>
		private void HandleAttribute()
		{
			if (_strictMode && _processNamespaces && _attributeName.StartsWith(XmlnsPrefix, StringComparison.Ordinal))
			{ // store the defined namespace with its prefix
				string prefix = "";
				int colon = _attributeName.IndexOf(":", StringComparison.Ordinal);
				if (colon > 0)
				{
					prefix = StringHelper.SubstringFrom(_attributeName, colon + 1);
				}
				string uri = GetNameText();
				NamespaceDeclaration declaration = new NamespaceDeclaration(uri, prefix);
				if (_collectNamespaces)
				{
					_namespaces.Add(declaration);
				}
				_namespaceScopes.Add3(declaration);
				for (int i = 0; i < _attributes.Count; i++)
				{ // for each attribute with this prefix
					XmlAttributeEntry attribute = (XmlAttributeEntry)_attributes[i];
					if (attribute != null && prefix.Equals(attribute.GetPrefix()))
					{
						attribute.SetNamespaceUri(uri);
					}
				}
				OnNamespaceDeclared(prefix, uri);
			}
			else if (_skipAttributeEvaluation)
			{
				OnAttributeSkipped(_attributeName, GetAttributeValue());
			}
			else
			{
				EntityName name;
				try
				{
					name = _processNamespaces ? CreateAttributeName(_attributeName) : new EntityName(_attributeName);
				}
				catch (EngineException)
				{ // thrown if namespace for prefix doesn't exist
					name = new EntityName(_attributeName);
				}
				AddAttribute(name.LocalName, name.Namespace, name.Prefix, GetAttributeValue());
			}
			_attributeName = "";
			_nameStart = _position; // next attribute (if any)
			_valueHasEntities = false;
		}

		/// <summary>
		/// A self-closing tag is reported as a start followed at once by an end, both flagged
		/// empty.
		/// </summary>
		private void HandleEmptyElement()
		{
			HandleStartElement(true);
			HandleEndElement(true);
		}

		/// <summary>
		/// The node is built with the current attribute list, which HandleTextChar replaces with a
		/// new list at the next '&lt;', so each node keeps its own attributes. A cached path that
		/// found nothing is dropped, because the new node might now match it.
		/// </summary>
		private void HandleStartElement(bool isEmpty)
		{
			if (_elementName.Length == 6 && StringHelper.EqualsIgnoreCase(ScriptTagName, _elementName))
			{ // <script
				_inScript = true;
			}
			if (_buildDom || _strictMode)
			{
				EntityName name;
				if (_strictMode)
				{
					name = ResolveElementName(_elementName, true);
				}
				else
				{
					name = new EntityName(_keepPrefixes ? _elementName : StripPrefix(_elementName));
				}
				OnStartElement(name.Namespace, name.LocalName, _elementName, isEmpty);
				// add the element to the tree below its parent
				if (_buildDom)
				{
					TreeNode node = new TreeNode(_currentNode, name, _attributes, _namespaces, _elementStart, _position);
					AddNode(node);
					_currentNode = node;
					if (_lastPathResult == null)
					{
						if (_lastPath != null && _lastPath.Length > 0)
						{
							_lastPath = "";
						}
					}
				}
			}
			else
			{
				OnStartElement("", _keepPrefixes ? _elementName : StripPrefix(_elementName), _elementName, isEmpty);
			}
			_rawStart = _rawEnd;
		}

		// either </xxx> or /> causes this to be entered
		private void HandleEndElement(bool isEmpty)
		{
			ProcessText(TextAll);

			string qualifiedName = isEmpty ? _elementName : _nameTable.GetAtom(_buffer, _nameStart, _nameEnd);

			if (_inScript && StringHelper.EqualsIgnoreCase(qualifiedName, ScriptTagName))
			{
				_inScript = false;
			}

			if (_buildDom || _strictMode)
			{
				EntityName name;
				if (_strictMode)
				{
					name = ResolveElementName(qualifiedName, false);
				}
				else
				{
					name = new EntityName(_keepPrefixes ? qualifiedName : StripPrefix(qualifiedName));
				}

				if (_buildDom && _currentNode != null)
				{
					_currentNode.StartOffset = _position; // includes this end tag
					if (isEmpty)
					{
						_currentNode.EndOffset = _currentNode.LinePosition; // empty element
					}
					else
					{
						_currentNode.EndOffset = _elementStart;
					}
					// keep whitespace-only content when preserving whitespace
					if (_preserveWhitespace && _currentNode.GetText().Length == 0 && _currentNode.EndOffset > _currentNode.LinePosition)
					{
						bool whitespaceOnly = true;
						for (int i = _currentNode.LinePosition; whitespaceOnly && i < _currentNode.EndOffset; i++)
						{
							if ((_charClasses[(int)_buffer[i]] & CharWhitespace) == 0)
							{
								whitespaceOnly = false;
							}
						}
						string content = GetBufferText(_currentNode.LinePosition, _currentNode.EndOffset);
						if (whitespaceOnly)
						{
							_currentNode.SetText(content);
						}
					}
				}

				TreeNode parent;
				if (_currentNode != null)
				{
					parent = _currentNode.GetParent();
				}
				else
				{
					parent = null;
				}
				// The end event fires before the balance check, so the handler sees an end tag
				// even when strict mode then rejects it. Without markup nodes, the root stays
				// current after its end tag; with them, the current node becomes null so later
				// top-level nodes are added as siblings.
				OnEndElement(name.Namespace, name.LocalName, qualifiedName, isEmpty);
				// the parent becomes the current element
				if (_buildDom && parent != null)
				{
					_currentNode = parent;
				}
				if (_buildDom && _includeMarkupNodes && parent == null)
				{
					_currentNode = null;
				}
				// In strict mode the name must equal the most recently opened tag, otherwise
				// ErrorUnbalancedTag is thrown. Every declaration of the closing scope is reported
				// through OnNamespaceRemoved before the scope is popped.
				if (_strictMode)
				{ // this element should match the last pushed element
					if (_openTags.Count == 0 || !qualifiedName.Equals(App.CertificateStorage.ListUtil.GetLast(_openTags)))
					{
						throw new EngineException(ErrorUnbalancedTag, UnbalancedTagMessage + qualifiedName);
					}
					_openTags.RemoveAt(_openTags.Count - 1);
					IList<NamespaceDeclaration> scope = _namespaceScopes.GetCurrentList();
					if (scope != null)
					{
						NamespaceDeclaration declaration = null;
						for (int i = 0; i < scope.Count; i++)
						{
							declaration = scope[i];
							OnNamespaceRemoved(declaration.GetNamespaceUriValue());
						}
					}
					_namespaceScopes.Pop();
				}
			}
			else
			{
				OnEndElement("", _keepPrefixes ? qualifiedName : StripPrefix(qualifiedName), qualifiedName, isEmpty);
			}
			_nameStart = _position;
			_rawStart = _rawEnd;
		}

		/// <summary>
		/// New nodes become children of the current node. With no current node, the first becomes
		/// the root and later ones are appended after the last top-level sibling.
		/// </summary>
		private void AddNode(TreeNode node)
		{
			if (_currentNode != null)
			{
				_currentNode.AppendChild(node);
				return;
			}
			if (_rootNode == null)
			{
				_rootNode = node;
				return;
			}
			TreeNode last = _rootNode;
			while (last.GetNextSibling() != null)
			{
				last = last.GetNextSibling();
			}
			last.InsertAfter(node);
		}

		private void HandleComment()
		{
			ProcessText(TextAll);
			string comment = GetNameText();
			OnComment(comment);
			if (_includeMarkupNodes)
			{
				AddNode(new CommentNode(_currentNode, comment, _elementStart, _position));
			}
			_rawStart = _rawEnd;
		}

		// an XML header is in the form: <?xml attb1="value" attb2="value" ... ?>
		private void HandleHeader()
		{
			ProcessText(TextAll);
			string header;
			if (_nameStart < _nameEnd)
			{
				header = GetRange(_nameStart, _nameEnd);
			}
			else
			{
				header = "";
			}
			int space = header.IndexOf(" ", StringComparison.Ordinal);
			if (space > -1)
			{
				string pairs = StringHelper.SubstringFrom(header, space + 1);
				RegexMatchCursor match = AttributeRegex.FindMatches(pairs);
				if (match.HasMatchResult())
				{
					do
					{
						string name = match.GetGroupValue(1);
						string value = match.GetGroupValue(3);
						if (StringHelper.EqualsIgnoreCase(name, @"encoding"))
						{
							_detectedEncoding = value;
						}
						if (_skipAttributeEvaluation)
						{
							OnAttributeSkipped(name, value);
						}
						else
						{
							_attributes.Add(new XmlAttributeEntry(name, "", "", value));
						}
					} while (match.MoveNextMatch());
				}
			}
			OnHeader(header);
			if (_includeMarkupNodes)
			{
				AddNode(new ProcessingInstructionNode(_currentNode, header, _elementStart, _position));
			}
			if (!_skipAttributeEvaluation)
			{
				_attributes.Clear();
			}
			_rawStart = _rawEnd;
			_nameStart = _position;
		}

		private void HandleDoctype()
		{
			ProcessText(TextAll);
			OnDoctype(GetNameText());
			_rawStart = _rawEnd;
		}

		/// <summary>
		/// For "&lt;![CDATA[x]]&gt;" the name range is "CDATA" and the text range is "x". The name
		/// is trimmed for the event, but only an exact "CDATA" is appended to the current node's
		/// text.
		/// </summary>
		private void HandleSection()
		{
			string name = GetNameText();
			string content = "";
			if (_textEnd > _textStart)
			{
				content = GetCurrentText();
			}
			OnSection(name.Trim(), content);
			if (_buildDom && name.Equals("CDATA") && _currentNode != null)
			{
				_currentNode.AppendText(content);
			}
			_rawStart = _rawEnd;
			_textStart = _position;
			_nameStart = _position;
		}

		/// <summary>
		/// At a start tag the resolved name is pushed. At an end tag, an empty stack makes Peek
		/// throw, which becomes ErrorUnbalancedTag; a matching name is popped; a mismatched name is
		/// resolved afresh without popping, and the open-tag check in HandleEndElement then rejects
		/// it.
		/// </summary>
		private EntityName ResolveElementName(string qualifiedName, bool isStart)
		{
			EntityName name = null;
			if (isStart)
			{
				name = CreateElementName(qualifiedName);
				_elementNames.Push(name);
			}
			else
			{
				try
				{
					name = _elementNames.Peek();
				}
				catch (Exception)
				{
					throw new EngineException(ErrorUnbalancedTag, UnbalancedTagMessage + qualifiedName);
				}
				if (name.QualifiedName.Equals(qualifiedName))
				{
					_elementNames.Pop();
				}
				else
				{
					name = CreateElementName(qualifiedName);
				}
			}
			return name;
		}
		
		/// <summary>
		/// Splits at the first colon when it is not the first character, so ":a" keeps no prefix.
		/// The empty prefix is also looked up, so unprefixed names take any declared default
		/// namespace.
		/// </summary>
		private EntityName CreateElementName(string qualifiedName)
		{
			string text = qualifiedName;
			int colon = text.IndexOf(':');
			string localName, prefix;
			if (colon > 0)
			{
				localName = StringHelper.SubstringFrom(text, colon + 1);
				prefix = StringHelper.Substring(text, 0, colon);
			}
			else
			{
				localName = text;
				prefix = "";
			}
			string namespaceUri = ResolveElementPrefix(prefix);
			return new EntityName(prefix, localName, namespaceUri, qualifiedName);
		}

		private string ResolveElementPrefix(string prefix)
		{
			NamespaceDeclaration declaration = _namespaceScopes.FindByName(prefix);
			if (declaration == null)
			{
				string message = "Unknown element prefix (can't find namespace).";
				if (!GetIgnoreBadElementPrefixes())
				{
					throw new EngineException(ErrorInvalidReference, message);
				}
				else
				{
					ReportError(ErrorInvalidReference, message);
					return "";
				}
			}
			return declaration.GetNamespaceUriValue();
		}

		// returns the namespace of an attribute prefix
		private string ResolveAttributePrefix(string prefix)
		{
			if (prefix == null || prefix.Length == 0)
			{
				return "";
			}

			NamespaceDeclaration declaration = _namespaceScopes.FindByName(prefix);
			if (declaration == null)
			{
				string message = "Unknown attribute prefix (can't find namespace).";
				if (!GetIgnoreBadAttributePrefixes())
				{
					throw new EngineException(ErrorAttributePrefix, message);
				}
				else
				{
					ReportError(ErrorAttributePrefix, message);
					return "";
				}
			}
			return declaration.GetNamespaceUriValue();
		}

		private string StripPrefix(string qualifiedName)
		{
			int colon = qualifiedName.IndexOf(':');
			if (colon > 0)
			{
				return StringHelper.SubstringFrom(qualifiedName, colon + 1);
			}
			return qualifiedName;
		}

		// reduce memory when content is not cached by not growing _buffer
		private void CompactBuffer()
		{
			if ((_state == StateText && _textStart < _rawStart))
			{
				_buffer.Remove(0, _textStart);
				_rawStart = _textStart;
				_discardedLength += _textStart;
			}
			else if (_rawStart > 0)
			{
				int removed = _rawStart < _buffer.Length ? _rawStart : _buffer.Length;
				_buffer.Remove(0, removed);
				_discardedLength += removed;
			}

			if (_rawStart > 0)
			{ // shift all positions by the removed length
				_nameStart = _nameStart < _rawStart ? 0 : _nameStart - _rawStart;
				_nameEnd = _nameEnd < _rawStart ? 0 : _nameEnd - _rawStart;
				_textStart = _textStart < _rawStart ? 0 : _textStart - _rawStart;
				_textEnd = _textEnd < _rawStart ? 0 : _textEnd - _rawStart;
				_rawEnd = _rawEnd < _rawStart ? 0 : _rawEnd - _rawStart;
				_position = _position < _rawStart ? 0 : _position - _rawStart;
				_elementStart = _elementStart < _rawStart ? 0 : _elementStart - _rawStart;
				_entityStart = _entityStart < _rawStart ? 0 : _entityStart - _rawStart;
				_entityEnd = _entityEnd < _rawStart ? 0 : _entityEnd - _rawStart;
				if (_preserveWhitespace && _buildDom)
				{
					if (_currentNode != null && _currentNode.EndOffset == 0 && _currentNode.LinePosition >= _rawStart)
					{
						_currentNode.LinePosition -= _rawStart;
					}
				}
				_rawStart = 0;
			}
		}

		// handle namespace qualified attributes
		private EntityName CreateAttributeName(string qualifiedName)
		{
			string localName = qualifiedName;
			string namespaceUri = "";
			string prefix = "";
			int colon = qualifiedName.IndexOf(':');
			if (colon > 0)
			{
				prefix = StringHelper.Substring(qualifiedName, 0, colon);
				// The "xml" prefix is bound to its fixed namespace without a scope lookup.
				if (prefix.Equals("xml"))
				{
					namespaceUri = "http://www.w3.org/XML/1998/namespace";
				}
				localName = StringHelper.SubstringFrom(qualifiedName, colon + 1);
			}
			if (namespaceUri.Length == 0)
			{
				namespaceUri = ResolveAttributePrefix(prefix);
			}
			return new EntityName(prefix, localName, namespaceUri, qualifiedName);
		}

		private void ParseTo(int end)
		{
			ParseBuffer(end);
			if (_checkPendingException)
			{
				ThrowPendingException();
			}
		}

		// runs the state machine over the buffered text up to the given position
		private void ParseBuffer(int end)
		{
			while (true)
			{
				// if an abort is scheduled, stop processing the input
				if (_abortRequested)
				{
					ResetParser();
					return;
				}
				if (_position == end)
				{
					return;
				}
				char ch = _buffer[_position];
				_position++;
				switch (_state)
				{
					case StateText: HandleTextChar(ch); break;
					case StateElementName: HandleElementNameChar(ch); break;
					case StateTagOpen: HandleTagOpenChar(ch); break;
					case StateBeforeAttribute: HandleBeforeAttributeChar(ch); break;
					case StateAttributeName: HandleAttributeNameChar(ch); break;
					case StateAfterAttributeName: HandleAfterAttributeNameChar(ch); break;
					case StateBeforeAttributeValue: HandleBeforeAttributeValueChar(ch); break;
					case StateUnquotedValue: HandleUnquotedValueChar(ch); break;
					case StateAfterMarkup: HandleAfterMarkupChar(ch); break;
					case StateSingleQuotedValue: HandleQuotedValueChar(ch, '\'', StateSingleQuotedEntity); break;
					case StateDoubleQuotedValue: HandleQuotedValueChar(ch, '"', StateDoubleQuotedEntity); break;
					case StateEndTagOpen: HandleEndTagOpenChar(ch); break;
					case StateTextEntity: HandleTextEntityChar(ch); break;
					case StateUnquotedValueEntity: HandleUnquotedValueEntityChar(ch); break;
					case StateSingleQuotedEntity: HandleQuotedValueEntityChar(ch, StateSingleQuotedValue); break;
					case StateDoubleQuotedEntity: HandleQuotedValueEntityChar(ch, StateDoubleQuotedValue); break;
					case StateAfterEndTag: HandleAfterEndTagChar(ch); break;
					case StateCommentStart: HandleCommentStartChar(ch); break;
					case StateComment: HandleCommentChar(ch); break;
					case StateCommentDash: HandleCommentDashChar(ch); break;
					case StateCommentEnd: HandleCommentEndChar(ch); break;
					case StateProcessingInstruction: HandleProcessingInstructionChar(ch); break;
					case StateDeclarationOpen: HandleDeclarationOpenChar(ch); break;
					case StateDeclaration: HandleDeclarationChar(ch); break;
					case StateCData: HandleCDataChar(ch); break;
					case StateSectionOpen: HandleSectionOpenChar(ch); break;
					// Inside quoted strings and the bracketed subset of a declaration, characters
					// are skipped until the closing quote or ']', so a '>' there does not end the
					// declaration.
					case StateDeclSingleQuoted:
						if (ch == '\'')
						{
							_state = StateDeclaration;
						}
						break;
					case StateDeclDoubleQuoted:
						if (ch == '"')
						{
							_state = StateDeclaration;
						}
						break;
					case StateDeclSubset:
						if (ch == ']')
						{
							_state = StateDeclaration;
						}
						break;
					case StateEndTagName: HandleEndTagNameChar(ch); break;
				}
			}
		}

		// whitespace after markup
		private void HandleAfterMarkupChar(char ch)
		{
			if (IsWhitespace(ch))
			{
				return;
			}
			// whitespace belongs with the text preceding it unless it is preserved
			if (ch == '<' || !_preserveWhitespace)
			{
				_rawEnd = _position - 1;
				_textEnd = _position - 1;
				_nameStart = _position - 1;
				// process preceding text
				ProcessText(TextPreceding);
			}
			_state = StateText;
			HandleTextChar(ch);
		}

		private void HandleTextChar(char ch)
		{
			switch (ch)
			{
				// The text before '&' is closed and the entity name starts after it.
				case '&':
					if (!_treatEntityAsText)
					{
						// found an entity ref
						_textEnd = _position - 1;
						// start of entity ref
						_entityStart = _position;
						_state = StateTextEntity;
					}
					break;
				// Text before a tag is delivered with trailing whitespace split off as ignorable.
				// A new attribute list is started so a node built for the previous element keeps
				// its own list.
				case '<':
					_rawEnd = _position - 1;
					_textEnd = _position - 1;
					// new name starts past the '<' character
					_nameStart = _position;
					ProcessText(TextTrimmed);
					_state = StateTagOpen;
					_markupFound = true;
					if (!_skipAttributeEvaluation)
					{
						_attributes = new App.CertificateStorage.ObjectList();
					}
					break;
				case '\n':
					if (_splitLines)
					{
						_rawEnd = _position;
						_textEnd = _position;
						ProcessText(TextLine);
					}
					break;
			}
		}

		/// <summary>
		/// An entity name ends at the first character that is neither a name character nor '#'. For
		/// "&amp;lt;b" the name is "lt"; the text before it is delivered, then the entity text, and
		/// text resumes after ';'. With another terminator, as in "&amp;lt b", the position and
		/// text start step back so the terminator is read again as text.
		/// </summary>
		private void HandleTextEntityChar(char ch)
		{
			if (!IsNameCharacter(ch) && ch != '#')
			{
				_rawEnd = _position;
				_entityEnd = _position - 1;
				// process the text found before the entity
				ProcessText(TextAll);
				string text = ProcessEntity(ch);
				// start new text after entity ref
				_textEnd = _position;
				HandleEntityText(text);
				_state = StateText;
				if (ch != ';')
				{
					// the terminating character is parsed again as text
					_textStart--;
					_position--;
				}
			}
		}

		/// <summary>
		/// The guard skips the value range when the value starts with '&amp;', because the offsets
		/// then still belong to the attribute name. With ';' the next value piece starts after it;
		/// any other terminator is read again as a value character.
		/// </summary>
		private void HandleUnquotedValueEntityChar(char ch)
		{
			if (!IsNameCharacter(ch) && ch != '#')
			{
				_rawEnd = _position;
				_entityEnd = _position - 1;
				string text = ProcessEntity(ch);
				if (_nameEnd > _nameStart) { _valueBuilder.Append(GetRange(_nameStart, _nameEnd)); }
				_valueBuilder.Append(text);
				_state = StateUnquotedValue;
				if (ch != ';')
				{
					_position--;
					return;
				}
				_nameStart = _position;
			}
		}

		/// <summary>
		/// Both offsets collapse onto the terminator's position, so with ';' the next piece starts
		/// right after it, and any other terminator is read again and becomes the first character
		/// of the next piece.
		/// </summary>
		private void HandleQuotedValueEntityChar(char ch, int valueState)
		{
			if (!IsNameCharacter(ch) && ch != '#')
			{
				_rawEnd = _position;
				_entityEnd = _position - 1;
				string text = ProcessEntity(ch);
				// save the value text before the entity, then the entity text
				_valueBuilder.Append(GetRange(_nameStart, _nameEnd));
				_valueBuilder.Append(text);
				_nameEnd = _entityEnd;
				_nameStart = _entityEnd;
				_state = valueState;
				if (ch != ';')
				{
					_position--;
					return;
				}
				_nameStart = _position;
			}
		}

		/// <summary>
		/// Only "?&gt;" ends the instruction; the header range stops before the '?'.
		/// </summary>
		private void HandleProcessingInstructionChar(char ch)
		{
			if (ch == '>' && _buffer[_position - 2] == '?')
			{ // <?xml ... ?>
				_rawEnd = _position;
				_nameEnd = _position - 2;
				HandleHeader();
				_state = StateAfterMarkup;
			}
		}

		/// <summary>
		/// After "&lt;!-" a second '-' opens a comment whose text starts after it; any other
		/// character makes this a general declaration, as in "&lt;!-x&gt;".
		/// </summary>
		private void HandleCommentStartChar(char ch)
		{
			if (ch == '-')
			{
				_nameStart = _position;
				_state = StateComment;
				return;
			}
			_state = StateDeclaration;
		}

		private void HandleCommentChar(char ch)
		{
			if (ch == '-')
			{
				_state = StateCommentDash;
			}
		}

		private void HandleCommentDashChar(char ch)
		{
			if (ch == '-')
			{
				_state = StateCommentEnd;
				return;
			}
			_state = StateComment;
		}

		/// <summary>
		/// After "--" inside a comment, only '&gt;' is accepted and the comment text excludes
		/// "--&gt;"; anything else throws. In HTML comment mode a further '-' goes back to the
		/// comment-start state, and whitespace right after "--" reports the comment without
		/// throwing.
		/// </summary>
		private void HandleCommentEndChar(char ch)
		{
			if (_htmlComments)
			{
				if (ch == '-')
				{
					_state = StateCommentStart;
					return;
				}
				if (Char.IsWhiteSpace(ch))
				{
					// only "--" followed by whitespace ends the comment here
					if (_buffer[_position - 3] != '-') { return; }
					if (_buffer[_position - 2] != '-') { return; }
					_rawEnd = _position;
					_nameEnd = _position - 3;
					HandleComment();
					return;
				}
			}
			if (ch != '>')
			{
				throw new EngineException(ErrorInvalidXml, @"Invalid XML: extra characters in comment declaration.");
			}
			_rawEnd = _position;
			_nameEnd = _position - 3;
			HandleComment();
			_textStart = _position;
			_state = StateAfterMarkup;
		}

		/// <summary>
		/// "&lt;![" followed by a name and '[' opens a section whose content starts after the
		/// second '['; a "]&gt;" before that ends a section that has no content.
		/// </summary>
		private void HandleSectionOpenChar(char ch)
		{
			if (ch == '[')
			{
				_state = StateCData;
				// capture section contents
				_textStart = _position;
				_nameEnd = _position - 1;
				return;
			}
			if (ch == '>' && _buffer[_position - 2] == ']')
			{
				_rawEnd = _position;
				_nameEnd = _position - 2;
				HandleSection();
				_state = StateText;
			}
		}

		/// <summary>
		/// Only "]]&gt;" ends the section, so single ']' or '&gt;' characters inside are kept as
		/// content; the content range stops before the "]]".
		/// </summary>
		private void HandleCDataChar(char ch)
		{
			if (ch == '>' && _buffer[_position - 2] == ']' && _buffer[_position - 3] == ']')
			{
				_rawEnd = _position;
				_textEnd = _position - 3;
				HandleSection();
				_state = StateText;
			}
		}

		/// <summary>
		/// "&lt;!&gt;" ends at once; "&lt;!-" may start a comment, "&lt;![" a section, and anything
		/// else is skipped as a declaration until its closing '&gt;'.
		/// </summary>
		private void HandleDeclarationOpenChar(char ch)
		{
			switch (ch)
			{
				case '-':
					_state = StateCommentStart;
					return;

				case '>':
					_textStart = _position;
					_state = StateAfterMarkup;
					return;
			}
			if (ch == '[')
			{
				_nameStart = _position;
				_state = StateSectionOpen;
				return;
			}
			// could be anything, so skip it
			_state = StateDeclaration;
		}

		private void HandleDeclarationChar(char ch)
		{
			switch (ch)
			{
				case '>':
					_rawEnd = _position;
					_nameEnd = _position - 1;
					HandleDoctype();
					_state = StateAfterMarkup;
					break;

				case '[':
					_state = StateDeclSubset;
					break;

				case '"':
					_state = StateDeclDoubleQuoted;
					break;

				case '\'':
					_state = StateDeclSingleQuoted;
					break;
			}
		}

		// first character after '<'
		private void HandleTagOpenChar(char ch)
		{
			_elementStart = _position - 2;
			if (!IsNameStartCharacter(ch) && (ch != '/' && ch != '?' && ch != '!'))
			{
				// not a tag start char, so treat the '<' as text
				_textStart = _position - 2;
				_state = StateText;
				_position--;
				if (IsLenient())
				{
					return;
				}
				if (!_validateLessThan)
				{
					return;
				}
				if (_buffer[_position - 1] != '<')
				{
					return;
				}
				throw new EngineException(ErrorInvalidXml, @"Unescaped character < in the XML");
			}
			_state = StateElementName;
			HandleElementNameChar(ch);
		}

		/// <summary>
		/// A '/' right after '&lt;' opens an end tag. A '/' after a name, as in "&lt;br/&gt;", ends
		/// the name and leads to the attribute state, where the following '&gt;' sees the '/' and
		/// reports an empty element.
		/// </summary>
		private void HandleElementNameChar(char ch)
		{
			if (IsNameCharacter(ch))
			{
				return;
			}

			_rawEnd = _position;
			switch (ch)
			{
				case '!':
					_nameStart = _position;
					ProcessText(TextAll);
					_state = StateDeclarationOpen;
					return;

				case '?':
					_nameStart = _position;
					ProcessText(TextAll);
					// header: <?xml version="1.0" encoding=".."?>
					_state = StateProcessingInstruction;
					return;

				case '/':
					if (_buffer[_position - 2] == '<')
					{
						_state = StateEndTagOpen;
						_nameStart = _position;
						return;
					}
					break;
			}
			if (_inScript)
			{
				// inside a script element the markup is kept as text
				_textStart--;
				_state = StateText;
				_position--;
				return;
			}
			_nameEnd = _position - 1;
			HandleElementName();
			if (ch == '>')
			{
				_textStart = _position;
				if (_buffer[_position - 2] == '/')
				{
					HandleEmptyElement();
				}
				else
				{
					HandleStartElement(false);
				}
				_state = StateAfterMarkup;
				return;
			}
			// look for attributes
			_state = StateBeforeAttribute;
		}

		/// <summary>
		/// Whitespace and '/' between attributes are skipped; a '&gt;' preceded by '/' closes an
		/// empty element. In strict, non-lenient mode an attribute must begin with a name-start
		/// character.
		/// </summary>
		private void HandleBeforeAttributeChar(char ch)
		{
			if (IsWhitespace(ch) || ch == '/')
			{
				_textStart = _position;
				return;
			}
			if (ch == '>')
			{
				_rawEnd = _position;
				_textStart = _position;
				if (_buffer[_position - 2] == '/')
				{
					HandleEmptyElement();
				}
				else
				{
					HandleStartElement(false);
				}
				_state = StateAfterMarkup;
				return;
			}
			if (!IsLenient() && !IsNameStartCharacter(ch))
			{
				throw new EngineException(ErrorInvalidXml, "Invalid character " + ch + " used as the Attribute Name");
			}
			_nameStart = _position - 1;
			_state = StateAttributeName;
		}

		/// <summary>
		/// A name ends at whitespace, '=', '&gt;' or '/'. For "&lt;input disabled&gt;" the '&gt;'
		/// ends the name, and the value range ends before it starts, so the stored value is empty.
		/// </summary>
		private void HandleAttributeNameChar(char ch)
		{
			bool whitespace = IsWhitespace(ch);
			bool close = ch == '>';
			bool equals = ch == '=';
			bool slash = ch == '/';
			if (whitespace || close || equals || slash)
			{
				_nameEnd = _position - 1;
				HandleAttributeName();

				if (whitespace)
				{
					_state = StateAfterAttributeName;
					_nameStart = _position;
					return;
				}

				if (equals)
				{
					_state = StateBeforeAttributeValue;
					return;
				}

				// attribute without a value
				_nameEnd = _position - 1;
				HandleAttribute();

				if (close)
				{
					_textStart = _position;
					if (_buffer[_position - 2] == '/')
					{
						HandleEmptyElement();
					}
					else
					{
						HandleStartElement(false);
					}
					_state = StateAfterMarkup;
					return;
				}
				_state = StateAfterAttributeName;
				return;
			}
			if (!IsLenient() && !IsNameCharacter(ch))
			{
				throw new EngineException(ErrorInvalidXml, "Invalid character " + ch + " used as the Attribute Name");
			}
		}

		/// <summary>
		/// Whitespace before '=' is allowed, as in "a = 'x'". Any other character means the
		/// previous attribute had no value and starts the next name.
		/// </summary>
		private void HandleAfterAttributeNameChar(char ch)
		{
			if (IsWhitespace(ch))
			{
				return;
			}

			_nameStart = _position - 1;

			if (ch == '=')
			{
				_state = StateBeforeAttributeValue;
				return;
			}

			if (ch == '>')
			{
				_rawEnd = _position;
				_nameEnd = _position - 1;
				HandleAttribute();
				if (_buffer[_position - 2] == '/')
				{
					HandleEmptyElement();
				}
				else
				{
					HandleStartElement(false);
				}
				_state = StateAfterMarkup;
				return;
			}

			// attribute without a value, followed by the next attribute
			_nameEnd = _position - 1;
			HandleAttribute();
			_nameStart = _position - 1;
			_state = StateAttributeName;
		}

		/// <summary>
		/// In strict mode "a=&gt;" throws. A quote starts a quoted value after it, '&amp;' starts a
		/// value with an entity at once, and anything else starts an unquoted value.
		/// </summary>
		private void HandleBeforeAttributeValueChar(char ch)
		{
			if (IsWhitespace(ch))
			{
				return;
			}

			switch (ch)
			{
				case '>':
					if (_strictMode)
					{
						throw new EngineException(ErrorInvalidXml, "Invalid XML markup.");
					}
					_rawEnd = _position;
					_nameEnd = _position - 1;
					HandleAttribute();
					if (_buffer[_position - 2] == '/')
					{
						HandleEmptyElement();
					}
					else
					{
						HandleStartElement(false);
					}
					_state = StateAfterMarkup;
					break;

				case '\'':
					_state = StateSingleQuotedValue;
					_nameStart = _position;
					break;
				
				case '"':
					_state = StateDoubleQuotedValue;
					_nameStart = _position;
					break;
				
				case '&':
					_state = StateUnquotedValueEntity;
					_entityStart = _position;
					_valueHasEntities = true;
					_valueBuilder.SetLength(0);
					break;
				
				default:
					_nameStart = _position - 1;
					_state = StateUnquotedValue;
					break;
			}
		}

		/// <summary>
		/// An unquoted value ends at whitespace or '&gt;'. In "a=b/&gt;" the '/' is cut from the
		/// value, giving "b", and the element is reported as empty.
		/// </summary>
		private void HandleUnquotedValueChar(char ch)
		{
			bool close = ch == '>';
			if (ch == '&')
			{
				if (!_valueHasEntities)
				{
					_valueHasEntities = true;
					_valueBuilder.SetLength(0);
				}
				_nameEnd = _position - 1;
				_state = StateUnquotedValueEntity;
				_entityStart = _position;
				return;
			}

			if (IsWhitespace(ch) || close)
			{
				_nameEnd = _position - 1;

				bool selfClosing = _buffer[_position - 2] == '/';
				if (close && selfClosing)
				{
					_nameEnd = _position - 2;
				}
				_rawEnd = _position;
				HandleAttribute();

				if (close)
				{
					_textStart = _position;
					if (selfClosing)
					{
						HandleEmptyElement();
					}
					else
					{
						HandleStartElement(false);
					}
					_state = StateAfterMarkup;
					return;
				}
				_state = StateBeforeAttribute;
			}
		}

		/// <summary>
		/// Only the quote that opened the value ends it, so a="it's" keeps the apostrophe.
		/// </summary>
		private void HandleQuotedValueChar(char ch, char quote, int entityState)
		{
			if (ch == quote)
			{
				_nameEnd = _position - 1;
				HandleAttribute();
				_state = StateBeforeAttribute;
				return;
			}
			if (ch == '&' && !_treatEntityAsText)
			{
				// found an entity ref
				if (!_valueHasEntities)
				{
					_valueHasEntities = true;
					_valueBuilder.SetLength(0);
				}
				// end of the value text before the entity
				_nameEnd = _position - 1;

				_entityStart = _position; // start of entity ref
				_state = entityState;
			}
		}

		/// <summary>
		/// "&lt;/" not followed by a name-start character is put back as text. Otherwise name
		/// characters continue, and the first other character ends the name and is handled by the
		/// end-name state.
		/// </summary>
		private void HandleEndTagOpenChar(char ch)
		{
			if (_buffer[_position - 2] == '/' && !IsNameStartCharacter(ch))
			{
				// "</" not followed by a name is text
				_textStart--;
				_state = StateText;
				_position--;
				return;
			}
			if (IsNameCharacter(ch))
			{
				return;
			}
			_state = StateEndTagName;
			_nameEnd = _position - 1;
			HandleEndTagNameChar(ch);
		}

		/// <summary>
		/// Whitespace after the end-tag name is skipped, and the next character ends the tag. If it
		/// is not '&gt;', strict mode throws in HandleAfterEndTagChar; otherwise characters are
		/// skipped up to '&gt;'.
		/// </summary>
		private void HandleEndTagNameChar(char ch)
		{
			if (IsWhitespace(ch))
			{
				return;
			}
			_rawEnd = _position;
			HandleEndElement(false);
			_state = ch != '>' ? StateAfterEndTag : StateAfterMarkup;
		}

		private void HandleAfterEndTagChar(char ch)
		{
			if (_strictMode)
			{
				throw new EngineException(ErrorInvalidXml, "Invalid XML markup.");
			}
			if (ch == '>')
			{
				_state = StateText;
			}
		}
		#endregion

		#region Parser Callback Methods

		/// <summary>
		/// Copies the shared table the first time this instance changes a character class; later
		/// calls reuse the copy.
		/// </summary>
		private void EnsureOwnCharClasses()
		{
			if (_charClasses == CharClassTable)
			{
				_charClasses = new byte[CharClassTable.Length];
				App.CertificateStorage.ArrayUtil.Copy(CharClassTable, 0, _charClasses, 0, CharClassTable.Length);
			}
		}

		/// <summary>
		/// Each On* event forwards to one handler method, and all of them are virtual so a subclass
		/// can intercept events; with no handler they do nothing.
		/// </summary>
		public virtual void OnContent(string text)
		{
			if (_handler != null)
			{
				_handler.SetMetadataTitle(text);
			}
		}

		public virtual void OnNamespaceDeclared(string prefix, string uri)
		{
			if (_handler != null)
			{
				_handler.SetMetadataCustomPair(prefix, uri);
			}
		}

		public virtual void OnNamespaceRemoved(string uri)
		{
			if (_handler != null)
			{
				_handler.SetMetadataSubject(uri);
			}
		}

		public virtual void OnIgnorableText(string text)
		{
			if (_handler != null)
			{
				_handler.SetMetadataKeywords(text);
			}
		}

		// lets the handler substitute an entity with some other text
		public virtual void OnEntity(string entity, App.CertificateStorage.TextBuilder value)
		{
			if (_handler != null)
			{
				string[] replacement = new string[] { value.GetString() };
				_handler.SetMetadataList(entity, replacement);
				value.SetLength(0);
				value.Append(replacement[0]);
			}
		}

		public virtual void OnStartElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			if (_handler != null)
			{
				_handler.SetMetadataCustom(namespaceUri, localName, qualifiedName, isEmpty);
			}
		}

		public virtual void OnEndElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			if (_handler != null)
			{
				_handler.SetMetadataEntry(namespaceUri, localName, qualifiedName, isEmpty);
			}
		}

		/// <summary>
		/// Does nothing here; a subclass override receives the attributes that
		/// _skipAttributeEvaluation diverts.
		/// </summary>
		public virtual void OnAttributeSkipped(string name, string value)
		{
		}

		public virtual void OnHeader(string header)
		{
			if (_handler != null)
			{
				_handler.SetMetadataProducer(header);
			}
		}

		public virtual void OnComment(string comment)
		{
			if (_handler != null)
			{
				_handler.SetMetadataAuthor(comment);
			}
		}

		public virtual void OnSection(string name, string content)
		{
			if (_handler != null)
			{
				_handler.SetMetadataPair(name, content);
			}
		}

		public virtual void OnDoctype(string doctype)
		{
			if (_handler != null)
			{
				_handler.SetMetadataCreator(doctype);
			}
		}

		/// <summary>
		/// Reports through the handler instead of throwing; the ignored unknown-prefix paths depend
		/// on this so parsing can continue.
		/// </summary>
		public override void ReportError(int code, string message)
		{
			if (_handler != null)
			{
				_handler.SetMetadataVersion(code, message);
			}
		}

		#endregion
	}
}
