/*
 * Parses XML, and loosely formed HTML, incrementally. Text appended to TextBuffer is run through
 * Process from _position up to the new end, and _state survives between calls, so a tag split
 * across two chunks resumes where it stopped. WriteText, WriteBuffer, ReadFile and ReadFromInput
 * all append first and then parse. Each recognised construct is reported through the virtual On*
 * methods to the IDocumentOps handler and, when _buildDom is set, added to a NavNode tree. Finish
 * closes a document with balance and end-state checks, SelectNode and SetXPath then move
 * CurrentNode through the tree, and ResetParser discards the parse state while keeping options
 * such as _flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfSigning
{
    internal class XmlStreamParser : SecurityProviderBase
    {
        /// <summary>
        /// Number of chars ReadFile and ReadFileAsync read per loop pass. Each pass appends its
        /// chunk to TextBuffer and parses it before the next read, so the buffer's growth is
        /// governed by _cacheContent, not by this size.
        /// </summary>
        public const int BufferSize = 10000;
        /// <summary>
        /// Error codes carried by PdfException. 201: an end tag does not match the innermost open
        /// element, or no element is open. 202: an unknown element prefix, or an element or
        /// namespace index out of range. 203: an unknown attribute prefix. 204: malformed markup.
        /// 205: Finish found an unfinished construct or no markup at all. 206: Finish found
        /// elements still open. 207: ValidateXPath selected nothing.
        /// </summary>
        public const int ErrUnbalancedElement = 201;
        public const int ErrInvalidElement = 202;
        public const int ErrInvalidAttribute = 203;
        public const int ErrInvalidXml = 204;
        public const int ErrInvalidEndState = 205;
        public const int ErrUnbalancedDocument = 206;
        public const int ErrInvalidXPath = 207;
        public const int ErrCode208 = 208;
        public const int ErrCode209 = 209;
        /// <summary>
        /// Used wherever the NavNode tree is required: SetDomPosition and BuildDomAsync without
        /// BuildDOM, SetXPath with no document root, and Finish when a DOM was wanted but no
        /// element was parsed.
        /// </summary>
        public const int ErrDomUnavailable = 210;
        /// <summary>
        /// Thrown by the attribute lookups for a missing name, but only when _errorOnEmptyAttr is
        /// set; otherwise they return an empty string.
        /// </summary>
        public const int ErrAttributeMissing = 107;
        public const int MaxInputSize = 10201;

        /// <summary>
        /// Modes for FlushText. ModeText reports the pending span as text and ModeWhitespace
        /// reports it as whitespace. ModeTrailing reports it as text but splits trailing whitespace
        /// off into a separate whitespace event, unless _preserveWhitespace is set. ModeLine
        /// reports the text before the trailing whitespace and leaves that whitespace pending, so
        /// it becomes the start of the next text run.
        /// </summary>
        private const int ModeText = 0;
        private const int ModeWhitespace = 1;
        private const int ModeTrailing = 2;
        private const int ModeLine = 3;
        /// <summary>
        /// States of the Process state machine, stored in _state between calls. The values only
        /// need to be distinct and do not follow the flow: StateEndTagName is 29 and the comment
        /// dash states are 30 and 31. The four entity states each remember where the '&amp;' was
        /// found (content, or an unquoted, single-quoted or double-quoted attribute value), so that
        /// after the entity they return to that same context.
        /// </summary>
        private const int StateText = 0;
        private const int StateTagName = 1;
        private const int StateTagOpen = 2;
        private const int StateInTag = 3;
        private const int StateAttrName = 4;
        private const int StateAfterAttrName = 5;
        private const int StateAttrValueStart = 6;
        private const int StateUnquotedValue = 7;
        private const int StateAfterElement = 8;
        private const int StateReserved1 = 9;
        private const int StateReserved2 = 10;
        private const int StateSingleQuotedValue = 11;
        private const int StateDoubleQuotedValue = 12;
        private const int StateEndTag = 13;
        private const int StateEndTagName = 29;
        private const int StateTextEntity = 14;
        private const int StateUnquotedEntity = 15;
        private const int StateSingleQuotedEntity = 16;
        private const int StateDoubleQuotedEntity = 17;
        private const int StateEndTagTail = 18;
        private const int StateCommentStart = 19;
        private const int StateComment = 20;
        private const int StateCommentDash = 30;
        private const int StateCommentEnd = 31;
        private const int StateProcessingInstruction = 21;
        private const int StateDeclaration = 22;
        private const int StateDoctype = 23;
        private const int StateCData = 24;
        private const int StateCDataStart = 25;
        private const int StateDoctypeSingleQuote = 26;
        private const int StateDoctypeDoubleQuote = 27;
        private const int StateDoctypeSubset = 28;
        /// <summary>
        /// Class bits stored per character in CharClassTable: 1 marks whitespace, 2 a character
        /// that may start a name, and 4 one that may continue a name. Bits combine, so every test
        /// masks with &amp;. Each name-start character set by the static constructor also carries
        /// bit 4.
        /// </summary>
        private const byte CharWhitespace = 1;
        private const byte CharNameStart = 2;
        private const byte CharName = 4;
        /// <summary>
        /// Group numbers of DeclarationPattern: group 1 is the pseudo-attribute name and group 2
        /// the opening quote, if any. HandleDeclaration reads the value from group 3 by number.
        /// </summary>
        private const int GroupName = 1;
        private const int GroupQuote = 2;

        /// <summary>
        /// Equal to ModeText and ModeWhitespace. EmitText is the mode used throughout to report
        /// pending character data as text before markup, a comment or an entity.
        /// </summary>
        protected internal const int EmitText = 0;
        protected internal const int EmitWhitespace = 1;

        /// <summary>
        /// Matches name=value pairs in the body of a processing instruction. The value is read in
        /// one of three ways: after a single quote up to the next single quote, after a double
        /// quote up to the next double quote, or, when unquoted, as a run of word characters. The
        /// trailing \2? then consumes the matching closing quote. For version="1.0", group 1 is
        /// version, group 2 a double quote and group 3 is 1.0.
        /// </summary>
        private static PatternMatcher DeclarationPattern = new PatternMatcher("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");

        /// <summary>
        /// Compared without regard to case. StartElement sets _inScript for an element of this
        /// name, and EndElement clears it when the matching end tag arrives.
        /// </summary>
        private const string ScriptTag = "SCRIPT";
        private const string XmlnsPrefix = "xmlns";
        private const string UnbalancedTagMessage = "Unbalanced element tag: ";
        /// <summary>
        /// Shared class table indexed by UTF-16 code unit and filled once by the static
        /// constructor. Instances read it through _charClasses and copy it before changing anything
        /// (EnsureOwnCharClasses), so the name-character settings of one parser do not reach other
        /// parsers.
        /// </summary>
        public static byte[] CharClassTable = new byte[65536];

        /// <summary>
        /// Current state of the Process state machine. It is kept between calls, so parsing resumes
        /// in the middle of a construct when input arrives in pieces.
        /// </summary>
        private int _state = 0;
        /// <summary>
        /// Set by StartElement for an element named SCRIPT and cleared by its end tag. While it is
        /// set, a '&lt;' followed by a name is handed back to the text state instead of being
        /// parsed as a start tag.
        /// </summary>
        private bool _inScript = false;
        /// <summary>
        /// _elementName is the interned name of the element whose start tag is being read.
        /// _attributeName holds the attribute name that is waiting for its value, and is empty
        /// between attributes.
        /// </summary>
        private string _elementName = "";
        private string _attributeName = "";
        /// <summary>
        /// Index in TextBuffer of the next character Process will read. All the offsets below index
        /// the same buffer, and CompactBuffer shifts them all together.
        /// </summary>
        private int _position = 0;
        /// <summary>
        /// Index of the '&lt;' that opened the current markup, recorded in the tag-open state. It
        /// becomes a node's start offset, the end-tag offset in EndElement, and the
        /// CurrentElementOffset option.
        /// </summary>
        private int _elementOffset = 0;
        /// <summary>
        /// Span of input already turned into events. _rawEnd moves to the end of each markup
        /// construct, and _rawStart catches up with it once the event has been reported.
        /// CompactBuffer may drop everything before _rawStart.
        /// </summary>
        private int _rawStart = 0;
        private int _rawEnd = 0;
        /// <summary>
        /// Running total of characters CompactBuffer has removed from the front of TextBuffer. It
        /// turns buffer offsets back into input offsets.
        /// </summary>
        private int _discardedOffset = 0;
        /// <summary>
        /// Half-open span [_textStart, _textEnd) of character data not yet reported. FlushText
        /// emits it and then closes it by setting _textStart to _textEnd.
        /// </summary>
        private int _textStart = 0;
        private int _textEnd = 0;
        /// <summary>
        /// Half-open span of the current name, attribute value, comment body or declaration body.
        /// GetPendingText reads it, and names are interned from it.
        /// </summary>
        private int _tokenStart = 0;
        private int _tokenEnd = 0;
        /// <summary>
        /// Span of an entity name between the '&amp;' and its terminator, excluding both. For
        /// "&amp;amp;" with the '&amp;' at index 10, _entityStart is 11 and _entityEnd is 14, the
        /// index of the ';'.
        /// </summary>
        private int _entityStart = 0;
        private int _entityEnd = 0;
        /// <summary>
        /// Shares one string object for repeated element and attribute names read from buffer
        /// spans. A new one is created on every ResetState.
        /// </summary>
        private StringInterner _interner = null;
        /// <summary>
        /// All input since the last reset or, when _cacheContent is off, since the last compaction.
        /// </summary>
        protected internal System.Text.StringBuilder TextBuffer = null;
        /// <summary>
        /// When set, names are resolved against the namespace scopes, open elements are tracked for
        /// balance checks, and Finish requires that some markup was seen. SetBuildDom(true) also
        /// turns this on.
        /// </summary>
        private bool _validate = false;
        /// <summary>
        /// When set, StartElement creates a NavNode for each element, and text and CDATA are
        /// appended to the current node.
        /// </summary>
        private bool _buildDom = false;
        /// <summary>
        /// Makes IsLenient true even while validating, so a bare '&amp;', an unescaped '&lt;' and
        /// bad attribute-name characters are accepted.
        /// </summary>
        private bool _allowReservedChars = false;
        /// <summary>
        /// Set at every '&lt;'. Finish rejects a validated document in which it stayed false, then
        /// clears it for the next document.
        /// </summary>
        private bool _markupFound = false;
        /// <summary>
        /// Option HTMLComments: changes what StateCommentEnd accepts after "--".
        /// </summary>
        private bool _htmlComments = false;
        /// <summary>
        /// Names of elements whose start tag has been seen but not their end tag, innermost last.
        /// It is filled only while validating.
        /// </summary>
        protected internal App.Core.ObjectList OpenElements = null;
        /// <summary>
        /// One scope per open element while validating. xmlns attributes add to the innermost
        /// scope, and prefix lookups go through its Find.
        /// </summary>
        private ScopeStack _namespaceScopes = null;
        /// <summary>
        /// Namespaces and attributes of the tag being parsed or, after SetXPath, of the selected
        /// node. Process starts a fresh Attributes list at each '&lt;', so every NavNode keeps the
        /// list it was built with.
        /// </summary>
        protected internal App.Core.ObjectList Namespaces = null;
        protected internal App.Core.ObjectList Attributes = null;
        /// <summary>
        /// RootNode is the first top-level node; with _includeNonElementNodes, later top-level
        /// nodes follow it as siblings. CurrentNode is the open element during parsing, or the node
        /// selected by SetXPath afterwards.
        /// </summary>
        protected internal NavNode RootNode = null;
        protected internal NavNode CurrentNode = null;
        /// <summary>
        /// True once the current attribute value contained an entity. The value is then assembled
        /// piece by piece in _valueBuilder instead of being read as one buffer span.
        /// </summary>
        private bool _attrHasEntities = false;
        /// <summary>
        /// Receives all events. It stays null when the object passed in does not implement
        /// IDocumentOps.
        /// </summary>
        private IDocumentOps _handler = null;

        /// <summary>
        /// When set, digits have also been given the name-start bit in this instance's table.
        /// </summary>
        private bool _allowLeadingDigit = false;
        /// <summary>
        /// The strings last passed to SetNameStartChars and SetNameChars. They are kept only so the
        /// getters can return them; the table changes were already made.
        /// </summary>
        private string _nameStartChars = null;
        private string _nameChars = null;
        /// <summary>
        /// When set, '&amp;' in content and in quoted values is ordinary text and never starts an
        /// entity. A '&amp;' in an unquoted attribute value still starts one.
        /// </summary>
        private bool _treatEntityAsText = false;
        /// <summary>
        /// When false, TextBuffer is compacted before each append. Outer and inner text then return
        /// empty, and buffer offsets stop being input offsets.
        /// </summary>
        private bool _cacheContent = true;
        /// <summary>
        /// With strict parsing, makes a '&lt;' that does not start a tag an error instead of text.
        /// </summary>
        private bool _validateLessThan = true;
        /// <summary>
        /// Controls whether a namespace declaration is also added to the Namespaces list. Scope
        /// registration happens either way.
        /// </summary>
        private bool _allowCustomNamespace = true;
        private bool _disableEvalEntityEvent = false;
        /// <summary>
        /// When set, attributes and declaration pseudo-attributes go to OnProcessingInstruction
        /// instead of into Attributes, and Attributes is not replaced at each '&lt;'. Its accessors
        /// are GetCheckPendingFlag and SetCheckPendingFlag.
        /// </summary>
        private bool _attributesAsEvents = false;
        /// <summary>
        /// Path stored by the last successful SetXPath, either as given or, with
        /// _resolveXPathOnSet, as rebuilt from the node.
        /// </summary>
        private string _currentXPath = "";
        /// <summary>
        /// Single-entry cache for SelectNode: the last path and the node it produced. Every write
        /// clears _lastXPath because new input can change the tree.
        /// </summary>
        private NavNode _lastSelectedNode = null;
        private string _lastXPath = "";
        /// <summary>
        /// When set, SetXPath stores the path rebuilt by the selected node instead of the one
        /// passed in.
        /// </summary>
        private bool _resolveXPathOnSet = true;
        /// <summary>
        /// Bit 1 lets an unknown attribute prefix pass with an OnError call instead of an
        /// exception, and bit 2 does the same for element prefixes. The default 3 sets both.
        /// </summary>
        private int _flags = 3;
        /// <summary>
        /// When set, each newline in content flushes the text before it with ModeLine.
        /// </summary>
        private bool _trimWhitespace = true;
        /// <summary>
        /// ResolveEntity decodes entity names when this equals 1, even when no DOM is built.
        /// </summary>
        private int _stringProcessingOptions = 0;
        /// <summary>
        /// Checked before every character in Process, so a reset asked for from inside a callback
        /// takes effect at the next character.
        /// </summary>
        private bool _resetRequested = false;
        /// <summary>
        /// Accumulates an attribute value that contains entities: each literal run and each decoded
        /// entity is appended in order.
        /// </summary>
        private App.Core.TextBuilder _valueBuilder = new App.Core.TextBuilder();
        /// <summary>
        /// When set, Parse and the read loops call ThrowPendingException after each chunk.
        /// </summary>
        private bool _checkPendingException = true;
        /// <summary>
        /// When false, element names lose their prefix in events and nodes, but only when not
        /// validating.
        /// </summary>
        protected internal bool _keepPrefixes = true;
        /// <summary>
        /// Encoding name set by DetectEncoding from a byte-order mark or a byte guess, and
        /// overwritten by HandleDeclaration when the XML declaration has an encoding
        /// pseudo-attribute.
        /// </summary>
        private string _encoding = "";
        /// <summary>
        /// QualifiedName of each open element while validating. ResolveElementName pushes it at the
        /// start tag and pops it when a matching end tag arrives; AddCustomNamespace patches the
        /// names on it.
        /// </summary>
        private System.Collections.Generic.Stack<QualifiedName> _nameStack = new System.Collections.Generic.Stack<QualifiedName>();
        /// <summary>
        /// Turns on xmlns handling and prefix resolution for attribute names, and is passed to path
        /// evaluation. Its accessors are SetResolveEntitiesFlag and GetResolveEntitiesFlag.
        /// </summary>
        private bool _processNamespaces = true;
        /// <summary>
        /// When set, whitespace after a tag stays part of the following text, trailing whitespace
        /// is not split off, and whitespace-only element content is stored as node text.
        /// </summary>
        private bool _preserveWhitespace = false;
        /// <summary>
        /// When set, the attribute lookups throw ErrAttributeMissing instead of returning an empty
        /// string.
        /// </summary>
        private bool _errorOnEmptyAttr = false;
        /// <summary>
        /// When set, comments and declarations become tree nodes, top-level nodes form a sibling
        /// chain from RootNode, and GetDocumentRoot skips to the first element. It is accessed
        /// through SetBuildDomFlag.
        /// </summary>
        private bool _includeNonElementNodes = false;
        /// <summary>
        /// Serializes WriteBufferAsync calls. A semaphore is used because a lock statement cannot
        /// contain an await.
        /// </summary>
        private System.Threading.SemaphoreSlim _writeLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Builds the default class table once. Five whitespace characters come first, then ranges
        /// of name-start characters (each also gets the name bit), then characters that may only
        /// continue a name, such as '-', '.', the digits and combining marks. For example 'a'
        /// (0x61) ends up as 2|4 = 6, '5' (0x35) as 4, and a space as 1.
        /// </summary>
        static XmlStreamParser()
        {
            CharClassTable[0x20] |= CharWhitespace;
            CharClassTable[0x9] |= CharWhitespace;
            CharClassTable[0xa] |= CharWhitespace;
            CharClassTable[0xd] |= CharWhitespace;
            CharClassTable[0xc] |= CharWhitespace;
            // ':' and '_' may start a name, so a prefixed name such as a:b is read as one token
            // and split at the colon later.
            CharClassTable[0x3a] |= CharNameStart | CharName;
            CharClassTable[0x5f] |= CharNameStart | CharName;
            for (int ch = 0x41; ch <= 0x5a; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x61; ch <= 0x7a; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0xc0; ch <= 0xd6; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0xd8; ch <= 0xf6; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0xf8; ch <= 0x2ff; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x370; ch <= 0x37d; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x37f; ch <= 0x1fff; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x200c; ch <= 0x200d; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x2070; ch <= 0x218f; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x2c00; ch <= 0x2fef; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0x3001; ch <= 0xd7ff; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0xf900; ch <= 0xfdcf; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            for (int ch = 0xfdf0; ch <= 0xfffd; ch++)
            {
                CharClassTable[ch] |= CharNameStart | CharName;
            }
            // Continuation-only characters: a name may contain them but not begin with them, so
            // "<1a>" is not a tag unless SetAllowLeadingDigit is used.
            CharClassTable[0x2d] |= CharName;
            CharClassTable[0x2e] |= CharName;
            CharClassTable[0xb7] |= CharName;
            for (int ch = 0x30; ch <= 0x39; ch++)
            {
                CharClassTable[ch] |= CharName;
            }
            for (int ch = 0x300; ch <= 0x36f; ch++)
            {
                CharClassTable[ch] |= CharName;
            }
            for (int ch = 0x203f; ch <= 0x2040; ch++)
            {
                CharClassTable[ch] |= CharName;
            }
        }

        /// <summary>
        /// Reads the shared table, so characters added to an instance through SetNameStartChars or
        /// SetAllowLeadingDigit are not seen here.
        /// </summary>
        internal static bool IsLetterChar(char ch)
        {
            return (CharClassTable[ch] & CharNameStart) != 0;
        }

        /// <summary>
        /// Tests the name bit (4) in the shared table. It is true for letters, digits, '-', '.',
        /// ':' and '_', among others.
        /// </summary>
        internal static bool IsDigitOrNameChar(char ch)
        {
            return (CharClassTable[ch] & CharName) != 0;
        }

        /// <summary>
        /// Per-instance view of the class table. It starts as the shared array and becomes a
        /// private copy at the first customization.
        /// </summary>
        private byte[] _charClasses = CharClassTable;

        /// <summary>
        /// A handler that does not implement IDocumentOps is ignored, so the On* callbacks do
        /// nothing unless a subclass overrides them. Initialize creates the lists that ResetState
        /// clears, so it must run before any parsing.
        /// </summary>
        public XmlStreamParser(object handler, object owner) : base(owner)
        {
            if (handler is IDocumentOps)
                _handler = (IDocumentOps) handler;
            Initialize();
        }

        /// <summary>
        /// Drops the references to the buffer, the lists and the tree before the base cleanup.
        /// Parsing after this would hit the null lists.
        /// </summary>
        public override void DisposeCore(bool disposing)
        {
            OpenElements = null;
            _namespaceScopes = null;
            Attributes = null;
            Namespaces = null;
            _interner = null;
            RootNode = null;
            CurrentNode = null;
            TextBuffer = null;
            base.DisposeCore(disposing);
        }

        /// <summary>
        /// Replaces the handler only when the new object implements IDocumentOps; any other object
        /// leaves the previous handler in place.
        /// </summary>
        public void SetHandler(object handler)
        {
            if (handler is IDocumentOps)
                _handler = (IDocumentOps) handler;
        }

        /// <summary>
        /// Only sets a flag. The reset itself runs inside Process before the next character, so a
        /// callback can end the parse of the rest of the current chunk.
        /// </summary>
        public void RequestReset()
        {
            _resetRequested = true;
        }

        /// <summary>
        /// With _includeNonElementNodes, the top-level chain can begin with a declaration or
        /// comment node. For "&lt;?xml version='1.0'?&gt;&lt;!--c--&gt;&lt;a/&gt;" the chain is
        /// declaration, comment, a, and this method returns a. It returns null when no element
        /// exists.
        /// </summary>
        public NavNode GetDocumentRoot()
        {
            if (_includeNonElementNodes)
            {
                NavNode node = RootNode;
                while (node != null && !node.IsElement())
                {
                    node = node.GetNextSibling();
                }
                return node;
            }
            else 
                return RootNode;
        }

        public NavNode GetRootNode()
        {
            return RootNode;
        }

        public void SetRootNode(NavNode node)
        {
            RootNode = node;
        }

        public NavNode GetContextNode()
        {
            return CurrentNode;
        }

        public App.Core.ObjectList GetAttributeList()
        {
            return Attributes;
        }

        /// <summary>
        /// Handles the parser's named options. For most names a bare key returns the current value
        /// as text ("True" or "False" for flags), and a key with a value sets it and returns an
        /// empty string. HasXPath works only with a value; XContents, RawText and
        /// CurrentElementOffset only as bare keys; CustomNamespace only as a setter. Names not
        /// matched here go to the base class.
        /// </summary>
        protected internal async override System.Threading.Tasks.Task<string> ProcessConfigAsync(ConfigLine option)
        {
            if (option.HasName("IgnoreBadAttributePrefixes"))
            {
                if (option.IsBareKey()) return GetIgnoreBadAttributePrefixes().ToString() ?? "";
                SetIgnoreBadAttributePrefixes(option.GetBoolValue());
                return "";
            }
            if (option.HasName("IgnoreBadElementPrefixes"))
            {
                if (option.IsBareKey()) return GetIgnoreBadElementPrefixes().ToString() ?? "";
                SetIgnoreBadElementPrefixes(option.GetBoolValue());
                return "";
            }
            if (option.HasName("CacheContent"))
            {
                if (option.IsBareKey()) return GetCacheContent().ToString() ?? "";
                SetCacheContent(option.GetBoolValue());
                return "";
            }
            if (option.HasName("DisableEvalEntityEvent"))
            {
                if (option.IsBareKey()) return GetDisableEvalEntityEventFlag().ToString() ?? "";
                SetDisableEvalEntityEventFlag(option.GetBoolValue());
                return "";
            }
            if (option.HasName("HTMLComments"))
            {
                if (option.IsBareKey()) return _htmlComments.ToString() ?? "";
                _htmlComments = option.GetBoolValue();
                return "";
            }
            if (option.HasName("ResolveXPathOnSet"))
            {
                if (option.IsBareKey()) return _resolveXPathOnSet.ToString() ?? "";
                _resolveXPathOnSet = option.GetBoolValue();
                return "";
            }
            if (option.HasName("CustomNamespace"))
            {
                if (option.IsBareKey()) return "";
                AddCustomNamespace(option.GetValue());
                return "";
            }
            if (option.HasName("PreserveWhitespace"))
            {
                if (option.IsBareKey()) return _preserveWhitespace.ToString() ?? "";
                _preserveWhitespace = option.GetBoolValue();
                return "";
            }
            if (option.HasName("ErrorOnEmptyAttr"))
            {
                if (option.IsBareKey()) return _errorOnEmptyAttr.ToString() ?? "";
                _errorOnEmptyAttr = option.GetBoolValue();
                return "";
            }
            // Tests the path without moving CurrentNode, though it does refresh the SelectNode
            // cache.
            if (option.HasName("HasXPath") && !option.IsBareKey()) return HasXPath(option.GetValue()).ToString() ?? "";
            if (option.HasName("CheckPendingException"))
            {
                if (option.IsBareKey()) return _checkPendingException.ToString() ?? "";
                _checkPendingException = option.GetBoolValue();
                return "";
            }
            if (option.HasName("AllowLeadingDigit"))
            {
                if (option.IsBareKey()) return GetAllowLeadingDigit().ToString() ?? "";
                SetAllowLeadingDigit(option.GetBoolValue());
                return "";
            }
            // XContents returns the inner text of the current node, and RawText the span of input
            // last consumed into an event.
            if (option.HasName("XContents") && option.IsBareKey()) return GetInnerText();
            if (option.HasName("RawText") && option.IsBareKey()) return GetRawText();
            if (option.HasName("StringProcessingOptions"))
            {
                if (option.IsBareKey()) return GetStringProcessingOptions().ToString() ?? "";
                SetStringProcessingOptions(option.GetIntValue());
                return "";
            }
            // With caching on, TextBuffer is never compacted, so _elementOffset is already an
            // input offset. Otherwise the characters removed by CompactBuffer are added back:
            // after 5000 discarded characters, an element whose '<' sits at buffer index 120
            // reports 5120.
            if (option.HasName("CurrentElementOffset") && option.IsBareKey()) return _cacheContent ? (_elementOffset).ToString() ?? "" : (_discardedOffset + _elementOffset).ToString() ?? "";
            if (option.HasName("ValidateLessThanSign"))
            {
                if (option.IsBareKey()) return _validateLessThan.ToString() ?? "";
                _validateLessThan = option.GetBoolValue();
                return "";
            }
            if (option.HasName("AllowReservedCharacters"))
            {
                if (option.IsBareKey()) return _allowReservedChars ? "True" : "False";
                _allowReservedChars = option.GetBoolValue();
                return "";
            }
            if (option.HasName("TreatEntityAsText"))
            {
                if (option.IsBareKey()) return GetTreatEntityAsTextFlag().ToString() ?? "";
                SetTreatEntityAsTextFlag(option.GetBoolValue());
                return "";
            }
            return await base.ProcessConfigAsync(option);
        }

        protected internal bool GetPreserveWhitespaceFlag()
        {
            return _preserveWhitespace;
        }

        protected internal void SetPreserveWhitespaceFlag(bool value)
        {
            _preserveWhitespace = value;
        }

        protected internal bool GetTreatEntityAsTextFlag()
        {
            return _treatEntityAsText;
        }

        protected internal void SetTreatEntityAsTextFlag(bool value)
        {
            _treatEntityAsText = value;
        }

        /// <summary>
        /// These accessors read and write _keepPrefixes. When it is false and the parser is not
        /// validating, StartElement and EndElement pass names without their prefix, so a:b is
        /// reported as b.
        /// </summary>
        protected internal bool GetEntityPrefixFlag()
        {
            return _keepPrefixes;
        }

        protected internal void SetEntityPrefixFlag(bool value)
        {
            _keepPrefixes = value;
        }

        protected internal bool GetDisableEvalEntityEventFlag()
        {
            return _disableEvalEntityEvent;
        }

        protected internal void SetDisableEvalEntityEventFlag(bool value)
        {
            _disableEvalEntityEvent = value;
        }

        /// <summary>
        /// These accessors read and write _attributesAsEvents, not _checkPendingException. When it
        /// is set, attributes and declaration pseudo-attributes are reported through
        /// OnProcessingInstruction and are not collected in Attributes.
        /// </summary>
        protected internal bool GetCheckPendingFlag()
        {
            return _attributesAsEvents;
        }

        protected internal void SetCheckPendingFlag(bool value)
        {
            _attributesAsEvents = value;
        }

        protected internal int GetStringProcessingOptions()
        {
            return _stringProcessingOptions;
        }

        protected internal void SetStringProcessingOptions(int value)
        {
            _stringProcessingOptions = value;
        }

        /// <summary>
        /// Registers a namespace given as "prefix:uri", split at the first colon, so "p:urn:x"
        /// gives prefix p and URI urn:x. A value without a colon changes nothing.
        /// </summary>
        public void AddCustomNamespace(string value)
        {
            int separator = value.IndexOf(":", StringComparison.Ordinal);
            if (separator > -1)
            {
                string prefix = StringUtil.Substring(value, 0, separator);
                string uri = StringUtil.SubstringFrom(value, separator + 1);
                NamespaceDeclaration declaration = new NamespaceDeclaration(uri, prefix);
                if (_allowCustomNamespace)
                {
                    Namespaces.Add(declaration);
                }
                // Inside open validated elements, the names already pushed with this prefix and no
                // URI get the URI, and the declaration is not added to a scope. Outside any
                // element it goes into the current scope, so later prefix lookups find it.
                if (_nameStack.Count > 0)
                {
                    System.Collections.IEnumerator enumerator = _nameStack.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        QualifiedName name = (QualifiedName)enumerator.Current;
                        if (name.Scope.Equals(prefix) && name.BasePath.Equals(""))
                        {
                            name.BasePath = uri;
                        }
                    }
                    return;
                }
                // Adds the declaration to the innermost scope.
                _namespaceScopes.Add2(declaration);
            }
        }

        public bool GetResolveXPathOnSetFlag()
        {
            return _resolveXPathOnSet;
        }

        public void SetResolveXPathOnSetFlag(bool value)
        {
            _resolveXPathOnSet = value;
        }

        public void IgnoreOption(string value)
        {
        }

        /// <summary>
        /// Bit 1 of _flags is set with | and cleared with &amp; -2, which keeps every other bit.
        /// For example, the default 3 becomes 2 when this is called with false.
        /// </summary>
        public void SetIgnoreBadAttributePrefixes(bool value)
        {
            _flags = (value ? (_flags | 1) : (_flags & -2));
        }

        public bool GetIgnoreBadAttributePrefixes()
        {
            return (_flags & 1) != 0;
        }

        public void SetIgnoreBadElementPrefixes(bool value)
        {
            _flags = (value ? (_flags | 2) : (_flags & -3));
        }

        public bool GetIgnoreBadElementPrefixes()
        {
            return (_flags & 2) != 0;
        }

        /// <summary>
        /// These accessors read and write _processNamespaces, which controls xmlns handling,
        /// attribute prefix resolution and the namespace argument of path evaluation.
        /// </summary>
        public void SetResolveEntitiesFlag(bool value)
        {
            _processNamespaces = value;
        }

        public bool GetResolveEntitiesFlag()
        {
            return _processNamespaces;
        }

        /// <summary>
        /// These accessors read and write _includeNonElementNodes, not _buildDom.
        /// </summary>
        public void SetBuildDomFlag(bool value)
        {
            _includeNonElementNodes = value;
        }

        public bool GetBuildDomFlag()
        {
            return _includeNonElementNodes;
        }

        public void SetAllowCustomNamespace(bool value)
        {
            _allowCustomNamespace = value;
        }

        /// <summary>
        /// These spans index the current TextBuffer. When caching is off they are only valid until
        /// the next CompactBuffer.
        /// </summary>
        public string GetRawText()
        {
            return TextBuffer.ToString(_rawStart, _rawEnd - _rawStart);
        }

        public string GetCurrentText()
        {
            return TextBuffer.ToString(_textStart, _textEnd - _textStart);
        }

        public string GetPendingText()
        {
            return TextBuffer.ToString(_tokenStart, _tokenEnd - _tokenStart);
        }

        /// <summary>
        /// Returns the value of the attribute just ended. When it contained entities, _valueBuilder
        /// already holds everything up to the last entity and only the trailing literal run is
        /// appended. For title="a&amp;lt;b" with a DOM, the builder holds "a&lt;" and "b" is added,
        /// giving "a&lt;b". Otherwise the value is the plain token span, or an empty string for a
        /// valueless attribute.
        /// </summary>
        public string GetEntityText()
        {
            if (_attrHasEntities)
            {
                if (_tokenStart < _tokenEnd)
                {
                    _valueBuilder.Append(TextBuffer.ToString(_tokenStart, _tokenEnd - _tokenStart));
                }
                return _valueBuilder.GetString();
            }
            if (_tokenEnd > _tokenStart)
            {
                return TextBuffer.ToString(_tokenStart, _tokenEnd - _tokenStart);
            }
            return "";
        }

        public string GetTextRange(int start, int end)
        {
            return TextBuffer.ToString(start, end - start);
        }

        /// <summary>
        /// Creates the lists first because ResetState clears them instead of creating them.
        /// </summary>
        private void Initialize()
        {
            OpenElements = new App.Core.ObjectList();
            _namespaceScopes = new ScopeStack();
            Attributes = new App.Core.ObjectList();
            Namespaces = new App.Core.ObjectList();
            ResetState();
        }

        /// <summary>
        /// Returns every position, span and list to the empty-document state and drops the tree.
        /// Options such as _flags, _buildDom, _validate and _cacheContent are not touched, so they
        /// carry over to the next document.
        /// </summary>
        private void ResetState()
        {
            _state = StateText;
            _inScript = false;
            _elementName = "";
            _attributeName = "";
            _position = 0;
            _elementOffset = 0;
            _rawStart = 0;
            _rawEnd = 0;
            _discardedOffset = 0;
            _textStart = 0;
            _textEnd = 0;
            _tokenStart = 0;
            _tokenEnd = 0;
            _entityStart = 0;
            _entityEnd = 0;
            OpenElements.Clear();
            _namespaceScopes.Clear3();
            RootNode = null;
            CurrentNode = null;
            Attributes.Clear();
            Namespaces.Clear();
            // A fresh interner and buffer, so no name or text from the previous document remains
            // reachable.
            _interner = new StringInterner();
            TextBuffer = new System.Text.StringBuilder();
            // Restores the default charset; DetectEncoding and ApplyCharset replace it when input
            // comes from bytes.
            ApplyCharset("utf-8");
        }

        internal int GetAttributeCount()
        {
            return Attributes.Count;
        }

        /// <summary>
        /// Returns the local name, so a:x is reported as x.
        /// </summary>
        internal string GetAttributeName(int index)
        {
            NamespaceAttribute attribute = (NamespaceAttribute)Attributes[index];
            return attribute.GetLocalName();
        }

        internal string GetAttributeValue(int index)
        {
            NamespaceAttribute attribute = (NamespaceAttribute)Attributes[index];
            return attribute.GetAttributeValue();
        }

        /// <summary>
        /// Returns the value of the first attribute whose local name matches. The prefix is
        /// ignored, so a:x and b:x both match "x" and the earlier one wins.
        /// </summary>
        internal string GetAttributeByName(string name)
        {
            for (int i = 0; i < Attributes.Count; i++)
            {
                NamespaceAttribute attribute = (NamespaceAttribute)Attributes[i];
                if (attribute.GetLocalName().Equals(name))
                {
                    return attribute.GetAttributeValue();
                }
            }
            if (_errorOnEmptyAttr)
            {
                throw new PdfException(ErrAttributeMissing, "Attribute does not exist.");
            }
            return "";
        }

        /// <summary>
        /// Case-insensitive variant of GetAttributeByName. It uses the same first-match and
        /// missing-name rules.
        /// </summary>
        internal string GetAttributeByNameCase(string name, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                return GetAttributeByName(name);
            }
            for (int i = 0; i < Attributes.Count; i++)
            {
                NamespaceAttribute attribute = (NamespaceAttribute)Attributes[i];
                if (StringUtil.EqualsIgnoreCase(attribute.GetLocalName(), name))
                {
                    return attribute.GetAttributeValue();
                }
            }
            if (_errorOnEmptyAttr)
            {
                throw new PdfException(ErrAttributeMissing, "Attribute does not exist.");
            }
            return "";
        }

        /// <summary>
        /// Edits the tree at the current node and needs _buildDom. With removeCurrent the node is
        /// detached and its parent becomes current; for a node without a parent, CurrentNode only
        /// becomes null and RootNode is kept. Otherwise the node's children are removed.
        /// </summary>
        public void SetDomPosition(bool removeCurrent)
        {
            if (!_buildDom || CurrentNode == null)
            {
                throw new PdfException(ErrDomUnavailable, "BuildDOM must have been enabled when parsing the file");
            }
            // A node without a parent cannot be detached, so only the current position is cleared.
            if (removeCurrent)
            {
                if (CurrentNode.GetParent() == null)
                {
                    CurrentNode = null;
                }
                else
                {
                    NavNode parent = CurrentNode.GetParent();
                    parent.RemoveChild(CurrentNode);
                    CurrentNode = parent;
                }
            }
            else
            {
                CurrentNode.ClearChildren();
            }
            // The tree changed, so a cached path result may point at a removed node.
            _lastSelectedNode = null;
            _lastXPath = "";
        }

        public string GetAttributeByNameOrDefault(string name)
        {
            return GetAttributeByName(name);
        }

        /// <summary>
        /// Finish is called with requireDom true, so with BuildDOM on a document without any
        /// element fails here.
        /// </summary>
        public virtual async System.Threading.Tasks.Task CloseAsync()
        {
            Finish(true);
        }

        public virtual void Close()
        {
            Finish(true);
        }

        public virtual async System.Threading.Tasks.Task WriteStringAsync(string text)
        {
            await WriteTextAsync(text);
        }

        public virtual void WriteString(string text)
        {
            WriteText(text);
        }

        public async System.Threading.Tasks.Task WriteCharsAsync(char[] buffer, int offset, int count)
        {
            await WriteBufferAsync(buffer, offset, count);
        }

        public void WriteChars(char[] buffer, int offset, int count)
        {
            WriteBuffer(buffer, offset, count);
        }

        /// <summary>
        /// Returns the namespace URI bound to prefix as seen from the current node, or from the
        /// root when nothing is current, and an empty string before any tree exists.
        /// </summary>
        public string GetXPathValue(string prefix)
        {
            if (CurrentNode != null)
            {
                return CurrentNode.LookupNamespaceUri(prefix);
            }
            if (RootNode != null)
            {
                return RootNode.LookupNamespaceUri(prefix);
            }
            return "";
        }

        /// <summary>
        /// Reads the first bytes of input to choose _encoding, then decodes and parses the leading
        /// text up to the first '&gt;'. The UTF-8 and UTF-32 marks end detection at once, after
        /// consuming only the mark.
        /// </summary>
        private void DetectEncoding(App.Core.ByteStream input)
        {
            _encoding = "";
            bool enc16Bit = false;
            ByteBuffer declaration = new ByteBuffer();
            var v1 = input.ReadByte() & 255;
            var v2 = input.ReadByte() & 255;
            var v3 = input.ReadByte() & 255;
            // A UTF-8 mark is consumed and nothing else is read. Any declaration is then parsed
            // with the rest of the input after the caller applies the charset.
            if (v1 == 0xef && v2 == 0xbb && v3 == 0xbf)
            {
                _encoding = "UTF-8";
                return;
            }
            // The fourth byte is needed to tell a UTF-32 mark from a UTF-16 one, since FF FE
            // begins both UTF-16LE and UTF-32LE. The UTF-32 tests therefore come first.
            var v4 = input.ReadByte() & 255;
            if (v1 == 0 && v2 == 0 && v3 == 0xfe && v4 == 0xff)
            {
                _encoding = "UTF-32BE";
            }
            else if (v1 == 0xff && v2 == 0xfe && v3 == 0 && v4 == 0)
            {
                _encoding = "UTF-32LE";
            }
            else if (v1 == 0xfe && v2 == 0xff)
            {
                _encoding = "UTF-16BE";
                enc16Bit = true;
            }
            else if (v1 == 0xff && v2 == 0xfe)
            {
                _encoding = "UTF-16LE";
                enc16Bit = true;
            }
            // With a UTF-32 mark, the four bytes read are exactly the mark, so nothing is kept.
            // With a UTF-16 mark only the first two bytes are the mark; bytes three and four are
            // the first character and are kept for decoding.
            if (!StringUtil.IsNullOrEmpty(_encoding))
            {
                if (!enc16Bit)
                {
                    return;
                }
                declaration.Write(new byte[] { (byte)v3, (byte)v4 });
            }
            else
            {
                // Without a mark, the four bytes are compared with "<?" written in 16-bit units:
                // 00 3C 00 3F means big-endian and 3C 00 3F 00 little-endian. Anything else is
                // taken as UTF-8, and all four bytes are content and are kept.
                if (v1 == 0 && v2 == '<' && v3 == 0 && v4 == '?')
                {
                    _encoding = "UTF-16BE";
                }
                else if (v1 == '<' && v2 == 0 && v3 == '?' && v4 == 0)
                {
                    _encoding = "UTF-16LE";
                }
                else
                {
                    _encoding = "UTF-8";
                }
                declaration.Write(new byte[] { (byte)v1, (byte)v2, (byte)v3, (byte)v4 });
            }
            var v5 = (byte)0;
            // Collects bytes up to and including the first '>' byte, usually the end of the XML
            // declaration, or until input runs out. These bytes have already been taken from the
            // stream, so they are decoded and parsed here.
            do
            {
                v5 = (byte)(input.ReadByte() & 0xFF);
                declaration.WriteByte(v5);
            }
            while (v5 != '>' && input.Available() > 0);
            string text = StringUtil.DecodeBytes(declaration.ToArray(), _encoding);
            // In a multi-byte encoding the '>' byte need not be the last byte of its character, so
            // bytes are added one at a time until the decoded text ends with '>' or input runs
            // out.
            while (!text.EndsWith(">", StringComparison.Ordinal) && input.Available() > 0)
            {
                declaration.WriteByte((byte)(input.ReadByte() & 0xFF));
                text = StringUtil.DecodeBytes(declaration.ToArray(), _encoding);
            }
            // Parsing this text before the caller applies the charset lets an encoding
            // pseudo-attribute in the declaration overwrite _encoding through HandleDeclaration.
            // The declared encoding therefore takes precedence over the guess.
            WriteText(text);
        }

        /// <summary>
        /// Same detection as DetectEncoding; only the final parse of the leading text is awaited.
        /// </summary>
        private async System.Threading.Tasks.Task DetectEncodingAsync(App.Core.ByteStream input)
        {
            _encoding = "";
            bool enc16Bit = false;
            ByteBuffer declaration = new ByteBuffer();
            var v1 = input.ReadByte() & 255;
            var v2 = input.ReadByte() & 255;
            var v3 = input.ReadByte() & 255;
            if (v1 == 0xef && v2 == 0xbb && v3 == 0xbf)
            {
                _encoding = "UTF-8";
                return;
            }
            var v4 = input.ReadByte() & 255;
            if (v1 == 0 && v2 == 0 && v3 == 0xfe && v4 == 0xff)
            {
                _encoding = "UTF-32BE";
            }
            else if (v1 == 0xff && v2 == 0xfe && v3 == 0 && v4 == 0)
            {
                _encoding = "UTF-32LE";
            }
            else if (v1 == 0xfe && v2 == 0xff)
            {
                _encoding = "UTF-16BE";
                enc16Bit = true;
            }
            else if (v1 == 0xff && v2 == 0xfe)
            {
                _encoding = "UTF-16LE";
                enc16Bit = true;
            }
            if (!StringUtil.IsNullOrEmpty(_encoding))
            {
                if (!enc16Bit)
                {
                    return;
                }
                declaration.Write(new byte[] { (byte)v3, (byte)v4 });
            }
            else
            {
                if (v1 == 0 && v2 == '<' && v3 == 0 && v4 == '?')
                {
                    _encoding = "UTF-16BE";
                }
                else if (v1 == '<' && v2 == 0 && v3 == '?' && v4 == 0)
                {
                    _encoding = "UTF-16LE";
                }
                else
                {
                    _encoding = "UTF-8";
                }
                declaration.Write(new byte[] { (byte)v1, (byte)v2, (byte)v3, (byte)v4 });
            }
            var v5 = (byte)0;
            do
            {
                v5 = (byte)(input.ReadByte() & 0xFF);
                declaration.WriteByte(v5);
            }
            while (v5 != '>' && input.Available() > 0);
            string text = StringUtil.DecodeBytes(declaration.ToArray(), _encoding);
            while (!text.EndsWith(">", StringComparison.Ordinal) && input.Available() > 0)
            {
                declaration.WriteByte((byte)(input.ReadByte() & 0xFF));
                text = StringUtil.DecodeBytes(declaration.ToArray(), _encoding);
            }
            await WriteTextAsync(text);
        }

        /// <summary>
        /// Detects the encoding and parses the leading text, then applies _encoding, which the
        /// declaration may have changed by then. The rest of the input is read through a reader in
        /// 4096-char pieces and parsed with WriteBufferAsync. An IOException is rethrown as
        /// PdfException.
        /// </summary>
        public async System.Threading.Tasks.Task ReadFromInputAsync(App.Core.ByteStream input)
        {
            try
            {
                await DetectEncodingAsync(input);
                // Must follow detection, because the reader opened next decodes with GetCharset.
                ApplyCharset(_encoding);
                StreamReader reader = App.Core.Clock.CreateReader(App.Core.ByteStream.ToStream(input), GetCharset());
                char[] buffer = new char[0x1000];
                int count = 0;
                while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await WriteBufferAsync(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                throw new PdfException(ex, 305, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Synchronous form of ReadFromInputAsync, with WriteBuffer in place of WriteBufferAsync.
        /// </summary>
        public void ReadFromInput(App.Core.ByteStream input)
        {
            try
            {
                DetectEncoding(input);
                ApplyCharset(_encoding);
                StreamReader reader = App.Core.Clock.CreateReader(App.Core.ByteStream.ToStream(input), GetCharset());
                char[] buffer = new char[0x1000];
                int count = 0;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    WriteBuffer(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                throw new PdfException(ex, ErrorBufferTooSmall, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Parses a whole file in BufferSize chunks after encoding detection, checking for pending
        /// exceptions after each chunk. If any element was parsed, it ends by selecting the
        /// document root, so attribute and node getters refer to the root element. Finish is not
        /// called here.
        /// </summary>
        public virtual async System.Threading.Tasks.Task ReadFileAsync(string path)
        {
            App.Core.ByteStream input = null;
            TextReader reader = null;
            _lastXPath = "";
            try
            {
                input = new App.Core.ByteBuffer(path);
                await DetectEncodingAsync(input);
                ApplyCharset(_encoding);
                reader = CoreUtilities.OpenTextReaderWithEncoding(App.Core.ByteStream.FromStream(new App.Core.ContentWrapper(App.Core.ByteStream.ToStream(input))), GetCharset());
                var buffer = new char[XmlStreamParser.BufferSize];
                int count = 0;
                while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Appends and parses directly instead of going through WriteBuffer, so no lock
                    // is taken.
                    if (_cacheContent)
                    {
                        TextBuffer.Append(buffer, 0, count);
                    }
                    else
                    {
                        // Drops the consumed front of the buffer before appending, so memory stays
                        // near one chunk plus any unfinished construct.
                        CompactBuffer();
                        TextBuffer.Append(buffer, 0, count);
                    }
                    await ParseAsync(_position + count);
                    if (_checkPendingException)
                    {
                        ThrowPendingException();
                    }
                }
                // "/" selects the document root, which makes it current and exposes its attributes
                // and namespaces.
                if (GetDocumentRoot() != null)
                {
                    ValidateXPath("/");
                }
            }
            catch (IOException ex)
            {
                throw new PdfException(ex, 303, "Could not parse XML file: " + PdfException.GetMessage(ex));
            }
            finally
            {
                // Closing the reader is expected to release the input too, so the input is closed
                // directly only when no reader was created.
                if(reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (IOException)
                    { }
                }
                if(reader == null && input != null)
                {
                    try
                    {
                        input.Close();
                    }
                    catch (System.Exception) { }
                }
            }
        }

        /// <summary>
        /// Synchronous form of ReadFileAsync, with the same chunking, root selection and closing
        /// rules.
        /// </summary>
        public virtual void ReadFile(string path)
        {
            App.Core.ByteStream input = null;
            TextReader reader = null;
            _lastXPath = "";
            try
            {
                input = new App.Core.ByteBuffer(path);
                DetectEncoding(input);
                ApplyCharset(_encoding);
                reader = CoreUtilities.OpenTextReaderWithEncoding(App.Core.ByteStream.FromStream(new App.Core.ContentWrapper(App.Core.ByteStream.ToStream(input))), GetCharset());
                var buffer = new char[XmlStreamParser.BufferSize];
                int count = 0;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (_cacheContent)
                    {
                        TextBuffer.Append(buffer, 0, count);
                    }
                    else
                    {
                        CompactBuffer();
                        TextBuffer.Append(buffer, 0, count);
                    }
                    Parse(_position + count);
                    if (_checkPendingException)
                    {
                        ThrowPendingException();
                    }
                }
                if (GetDocumentRoot() != null)
                {
                    ValidateXPath("/");
                }
            }
            catch (IOException ex)
            {
                throw new PdfException(ex, ErrorInvalidPadding, "Could not parse XML file: " + PdfException.GetMessage(ex));
            }
            finally
            {
                if(reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (IOException)
                    { }
                }
                if(reader == null && input != null)
                {
                    try
                    {
                        input.Close();
                    }
                    catch (System.Exception) { }
                }
            }
        }

        public virtual async System.Threading.Tasks.Task ResetAsync()
        {
            ResetParser();
        }

        public virtual void Reset()
        {
            ResetParser();
        }

        public async System.Threading.Tasks.Task ExecuteXPathAsync(string path)
        {
            var reader = new ArchiveReader();
            await reader.LoadFileAsync(this, path);
        }

        public void ExecuteXPath(string path)
        {
            var reader = new ArchiveReader();
            reader.LoadFile(this, path);
        }

        public async System.Threading.Tasks.Task ReadInputAsync(App.Core.ByteStream input)
        {
            var reader = new ArchiveReader();
            await reader.ReadArchiveAsync(this, input, false);
        }

        public void ReadInput(App.Core.ByteStream input)
        {
            var reader = new ArchiveReader();
            reader.ReadArchive(this, input, false);
        }

        public virtual bool HasXPathMatch(string path)
        {
            return HasXPath(path);
        }

        /// <summary>
        /// Unlike HasXPath, this moves CurrentNode on success because it goes through SetXPath. The
        /// root check comes first, so a document without elements yields false instead of
        /// SetXPath's ErrDomUnavailable exception.
        /// </summary>
        public bool IsValidXPath(string path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return false;
            }
            if (GetDocumentRoot() == null)
            {
                return false;
            }
            return SetXPath(path);
        }

        /// <summary>
        /// Needs a document parsed with _buildDom. The tree is then written to path by PageWriter.
        /// </summary>
        public async System.Threading.Tasks.Task BuildDomAsync(string path)
        {
            if (!_buildDom || GetDocumentRoot() == null)
            {
                throw new PdfException(ErrDomUnavailable, "BuildDOM must have been enabled when parsing the file");
            }
            var writer = new PageWriter();
            await writer.SaveAsync(this, path);
        }

        public void SetCacheContent(bool value)
        {
            _cacheContent = value;
        }

        public bool GetCacheContent()
        {
            return _cacheContent;
        }

        public App.Core.ObjectList GetAttributes()
        {
            return Attributes;
        }

        internal void AddAttribute(string name, string namespaceUri, string prefix, string value)
        {
            Attributes.Add(new NamespaceAttribute(name, namespaceUri, prefix, value));
        }

        /// <summary>
        /// The index counts the children of the current node from 0. Values outside that range
        /// throw ErrInvalidElement.
        /// </summary>
        public NavNode GetElementAt(int index)
        {
            ValidateElementIndex(index);
            return CurrentNode.GetChildAt(index);
        }

        internal void ValidateElementIndex(int index)
        {
            if (index < 0 || index >= CurrentNode.GetChildCount())
            {
                throw new PdfException(ErrInvalidElement, "Invalid ElementIndex.");
            }
        }

        /// <summary>
        /// Returns a new empty list when no node is current, so callers can iterate without a null
        /// check.
        /// </summary>
        public App.Core.ObjectList GetChildNodes()
        {
            if (CurrentNode == null)
            {
                return new App.Core.ObjectList();
            }
            return CurrentNode.GetChildNodes();
        }

        public int GetElementCount()
        {
            if (CurrentNode == null)
            {
                return 0;
            }
            return CurrentNode.GetChildCount();
        }

        /// <summary>
        /// The index counts entries of the current Namespaces list, which SetXPath switches to the
        /// selected node's list.
        /// </summary>
        public NamespaceDeclaration GetNamespaceAt(int index)
        {
            ValidateNamespaceIndex(index);
            return (NamespaceDeclaration)Namespaces[index];
        }

        internal void ValidateNamespaceIndex(int index)
        {
            if (index < 0 || index >= Namespaces.Count)
            {
                throw new PdfException(ErrInvalidElement, "Invalid NamespaceIndex.");
            }
        }

        public App.Core.ObjectList GetNamespaces()
        {
            return Namespaces;
        }

        public int GetNamespaceCount()
        {
            return Namespaces.Count;
        }

        public string GetNameStartChars()
        {
            if (_nameStartChars != null)
            {
                return _nameStartChars;
            }
            return "";
        }

        /// <summary>
        /// Marks each character as both name start and name character (6 = 2|4) in this instance's
        /// own table. Earlier additions stay, and a null or empty string changes nothing. For
        /// example, SetNameStartChars("$") lets "&lt;$id&gt;" be read as an element named $id.
        /// </summary>
        public void SetNameStartChars(string chars)
        {
            if (chars == null || chars.Length == 0)
            {
                return;
            }
            EnsureOwnCharClasses();
            for (int i = 0; i < chars.Length; i++)
            {
                _charClasses[chars[i]] |= 6;
            }
            _nameStartChars = chars;
        }

        public string GetNameChars()
        {
            if (_nameChars != null)
            {
                return _nameChars;
            }
            return "";
        }

        /// <summary>
        /// Marks each character as a name continuation only, so it may appear inside a name but not
        /// start one.
        /// </summary>
        public void SetNameChars(string chars)
        {
            if (chars == null || chars.Length == 0)
            {
                return;
            }
            EnsureOwnCharClasses();
            for (int i = 0; i < chars.Length; i++)
            {
                _charClasses[chars[i]] |= CharName;
            }
            _nameChars = chars;
        }

        public bool GetAllowLeadingDigit()
        {
            return _allowLeadingDigit;
        }

        /// <summary>
        /// Gives '0' to '9' (48 to 57) the name-start bit so a name may begin with a digit. Passing
        /// false only clears the flag; digits already marked keep that bit.
        /// </summary>
        public void SetAllowLeadingDigit(bool value)
        {
            if (value)
            {
                EnsureOwnCharClasses();
                for (int i = 48; i < 58; i++)
                {
                    _charClasses[i] |= 2;
                }
            }
            _allowLeadingDigit = value;
        }

        public int GetFlags()
        {
            return _flags;
        }

        /// <summary>
        /// Replaces both prefix bits at once. For example, 0 makes unknown element and attribute
        /// prefixes throw.
        /// </summary>
        public void SetFlags3(int value)
        {
            _flags = value;
        }

        public bool GetTrimWhitespace()
        {
            return _trimWhitespace;
        }

        public void SetTrimWhitespace(bool value)
        {
            _trimWhitespace = value;
        }

        public bool GetBuildDom()
        {
            return _buildDom;
        }

        /// <summary>
        /// Turning the DOM on also turns on validation and caching, since node offsets index an
        /// uncompacted buffer and node names need namespace resolution. Turning it off turns
        /// caching off but leaves _validate as it was.
        /// </summary>
        public void SetBuildDom(bool value)
        {
            _buildDom = value;
            if (value)
            {
                _validate = true;
                _cacheContent = true;
                return;
            }
            _cacheContent = false;
        }

        public bool GetDomEnabled()
        {
            return _validate;
        }

        /// <summary>
        /// These accessors read and write _validate, not _buildDom.
        /// </summary>
        public void SetDomEnabled(bool value)
        {
            _validate = value;
        }

        /// <summary>
        /// Index of the next unread character. It is relative to the compacted buffer when caching
        /// is off.
        /// </summary>
        public int GetPosition()
        {
            return _position;
        }

        public async System.Threading.Tasks.Task AddElementAsync(string text, bool requireDom)
        {
            await AddEmptyElementAsync(text, requireDom, true);
        }

        public void AddElement(string text, bool requireDom)
        {
            AddEmptyElement(text, requireDom, true);
        }

        /// <summary>
        /// Parses text as a complete document with the DOM on. It optionally resets first, turns on
        /// BuildDOM (and with it validation and caching), parses the text, runs Finish, and selects
        /// the document root. Because of Finish, unbalanced or unfinished text throws here.
        /// </summary>
        public async System.Threading.Tasks.Task AddEmptyElementAsync(string text, bool requireDom, bool reset)
        {
            if (reset)
            {
                ResetParser();
            }
            SetBuildDom(true);
            await WriteTextAsync(text);
            Finish(requireDom);
            ValidateXPath("/");
        }

        public void AddEmptyElement(string text, bool requireDom, bool reset)
        {
            if (reset)
            {
                ResetParser();
            }
            SetBuildDom(true);
            WriteText(text);
            Finish(requireDom);
            ValidateXPath("/");
        }

        /// <summary>
        /// Appends text and parses it at once. The XPath cache key is cleared first because the new
        /// input may extend the tree.
        /// </summary>
        public virtual async System.Threading.Tasks.Task WriteTextAsync(string text)
        {
            _lastXPath = "";
            // With caching, the buffer keeps everything, so outer and inner text and offsets stay
            // available.
            if (_cacheContent)
            {
                TextBuffer.Append(text);
            }
            else
            {
                // Without caching, the consumed front of the buffer is dropped before appending.
                CompactBuffer();
                TextBuffer.Append(text);
            }
            int length = text.Length;
            // After a completed Process call, _position equals the buffer length, so _position
            // plus the added length is the new end of the buffer.
            await ParseAsync(_position + length);
        }

        public virtual void WriteText(string text)
        {
            _lastXPath = "";
            if (_cacheContent)
            {
                TextBuffer.Append(text);
            }
            else
            {
                CompactBuffer();
                TextBuffer.Append(text);
            }
            int length = text.Length;
            Parse(_position + length);
        }

        /// <summary>
        /// Appends part of a char array and parses it, one caller at a time. A null buffer or a
        /// negative offset is ignored, and a count running past the array is cut to the end: offset
        /// 8 and count 5 on a 10-char array parse 2 chars.
        /// </summary>
        public virtual async System.Threading.Tasks.Task WriteBufferAsync(char[] buffer, int offset, int count)
        {
            await _writeLock.WaitAsync();
            try
            {
                // Returning inside try still releases the semaphore in finally.
                if (buffer == null || offset < 0)
                {
                    return;
                }
                _lastXPath = "";
                if (offset + count > buffer.Length)
                {
                    count = buffer.Length - offset;
                }
                if (_cacheContent)
                {
                    TextBuffer.Append(buffer, offset, count);
                }
                else
                {
                    CompactBuffer();
                    TextBuffer.Append(buffer, offset, count);
                }
                _lastXPath = "";
                await ParseAsync(_position + count);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Synchronous form of WriteBufferAsync, serialized on SyncRoot instead of the semaphore.
        /// </summary>
        public virtual void WriteBuffer(char[] buffer, int offset, int count)
        {
            lock(SyncRoot)
            {
                if (buffer == null || offset < 0)
                {
                    return;
                }
                _lastXPath = "";
                if (offset + count > buffer.Length)
                {
                    count = buffer.Length - offset;
                }
                if (_cacheContent)
                {
                    TextBuffer.Append(buffer, offset, count);
                }
                else
                {
                    CompactBuffer();
                    TextBuffer.Append(buffer, offset, count);
                }
                _lastXPath = "";
                Parse(_position + count);
            }
        }

        /// <summary>
        /// Reports any pending character data as text; with false it does nothing.
        /// </summary>
        public void Flush(bool emitText)
        {
            if (emitText)
            {
                FlushText(EmitText);
            }
        }

        /// <summary>
        /// Optionally reports pending text, then clears all parse state. Unlike ResetParser, it
        /// leaves the error, the XPath cache and _markupFound as they are.
        /// </summary>
        public void FlushAndReset(bool emitText)
        {
            if (emitText)
            {
                FlushText(EmitText);
            }
            ResetState();
        }

        /// <summary>
        /// Reports trailing text and then discards the document, the XPath state, the error and any
        /// pending reset request, so the parser can take a new document.
        /// </summary>
        public virtual void ResetParser()
        {
            // Text after the last markup has no end yet, since _textEnd moves only at '&', '<' or
            // a newline, so it is closed at _position here. For "<a>hi", _textStart and _textEnd
            // are both 3 and _textEnd becomes 5, so "hi" is reported.
            if (_textStart >= _textEnd && (_state == StateAfterElement || _state == StateText || _state == StateTextEntity))
            {
                _textEnd = _position;
            }
            FlushText(EmitText);
            ResetState();
            _currentXPath = "";
            _lastXPath = "";
            _lastSelectedNode = null;
            // Clears the error kept by the base class for ThrowPendingException, so it does not
            // carry over to the next document.
            SetError(null);
            _markupFound = false;
            _resetRequested = false;
        }

        /// <summary>
        /// Ends the current document. Trailing text is reported first with trailing whitespace
        /// split off, then the result is checked. requireDom decides whether a missing element is
        /// an error when the DOM is on.
        /// </summary>
        internal void Finish(bool requireDom)
        {
            // Marks all remaining input as consumed.
            _rawEnd = _position;
            if (_textStart >= _textEnd && (_state == StateAfterElement || _state == StateText || _state == StateTextEntity))
            {
                _textEnd = _position;
            }
            // ModeTrailing sends "tail  " as text "tail" plus whitespace "  ", unless whitespace
            // is preserved.
            FlushText(ModeTrailing);
            // When validating, an element still open, as in "<a><b></b>", is an error.
            if (_validate && OpenElements.Count > 0)
            {
                throw new PdfException(ErrUnbalancedDocument, "Document contains unbalanced elements.");
            }
            // The DOM was wanted but no element was found, for example for input that is only text
            // or only a comment.
            if (_buildDom && (requireDom && GetDocumentRoot() == null))
            {
                throw new PdfException(ErrDomUnavailable, "DOM tree unavailable: no XML markup was found in input text.");
            }
            // Input that stopped inside a construct, such as "<a" or an unclosed comment, leaves a
            // state other than these two.
            if (_state != StateText && _state != StateAfterElement)
            {
                throw new PdfException(ErrInvalidEndState, "Invalid end state for parser.");
            }
            // When validating, input without any '<' is not accepted as XML.
            if (_validate && !_markupFound)
            {
                throw new PdfException(ErrInvalidEndState, "no XML markup was found in input text.");
            }
            _markupFound = false;
        }

        /// <summary>
        /// Returns the buffer text from the node's startPosition up to lineNumber, which EndElement
        /// sets to the index just past the end tag. It is empty when caching is off, because
        /// compaction would have invalidated these offsets.
        /// </summary>
        public string GetOuterText()
        {
            if (CurrentNode == null || !this._cacheContent)
            {
                return "";
            }
            return GetBufferText(CurrentNode.startPosition, CurrentNode.lineNumber);
        }

        /// <summary>
        /// Returns the buffer text from endPosition up to columnNumber, which EndElement sets to
        /// the end tag's '&lt;', or to endPosition for an empty element. For &lt;a/&gt; it
        /// therefore returns an empty string.
        /// </summary>
        public string GetInnerText()
        {
            if (CurrentNode == null || !_cacheContent)
            {
                return "";
            }
            return GetBufferText(CurrentNode.endPosition, CurrentNode.columnNumber);
        }

        public string GetBufferText(int start, int end)
        {
            return TextBuffer.ToString(start, end - start);
        }

        public string GetCurrentValue()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetValue();
        }

        public string GetCurrentLocalName()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetLocalName();
        }

        public string GetCurrentTextValue()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetTextValue();
        }

        public string GetCurrentPrefix()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetPrefix();
        }

        public string GetParentName()
        {
            if (CurrentNode == null || CurrentNode.GetParent() == null)
            {
                return "";
            }
            return CurrentNode.GetParent().GetLocalName();
        }

        public int GetCurrentChildCount()
        {
            if (CurrentNode == null)
            {
                return 0;
            }
            return CurrentNode.CountChildren();
        }

        public string GetCurrentNamespaceUri()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetNamespaceUri();
        }

        public string GetCurrentNodeText()
        {
            if (CurrentNode == null)
            {
                return "";
            }
            return CurrentNode.GetTextBuffer();
        }

        public string GetCurrentXPath()
        {
            return _currentXPath;
        }

        /// <summary>
        /// A null, empty or "." path and a document without elements both give false. Otherwise the
        /// result comes from SelectNode, which CurrentNode does not change.
        /// </summary>
        public bool HasXPath(string path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return false;
            }
            if (GetDocumentRoot() == null)
            {
                return false;
            }
            return SelectNode(path) != null;
        }

        public NavNode GetCurrentNode()
        {
            return CurrentNode;
        }

        /// <summary>
        /// Finds the node for a slash-separated path. A leading '/' starts from the document root;
        /// otherwise it starts from CurrentNode, or from the root when nothing is current. The
        /// remaining tokens go to NavNode.EvaluatePath. "/" alone has no tokens and returns the
        /// document root itself.
        /// </summary>
        public NavNode SelectNode(string path)
        {
            // Only absolute paths are served from the cache, since a relative path depends on
            // CurrentNode, which may have moved since.
            if (path.Equals(_lastXPath) && _lastXPath.StartsWith("/", StringComparison.Ordinal))
            {
                return _lastSelectedNode;
            }
            _lastXPath = path;
            bool absolute = false;
            if (path.StartsWith("/", StringComparison.Ordinal))
            {
                absolute = true;
                path = StringUtil.SubstringFrom(path, 1);
            }
            NavNode node = null;
            if (absolute || CurrentNode == null)
            {
                node = GetDocumentRoot();
            }
            else
            {
                node = CurrentNode;
            }
            // Quote-aware splitting keeps a '/' inside quotes, as in a predicate value, within one
            // token.
            StringTokenizer tokenizer = new StringTokenizer(path, "/");
            tokenizer.SetQuoteAware(true);
            if (tokenizer.HasMoreTokens() && node != null)
            {
                node = node.EvaluatePath(tokenizer, absolute, _processNamespaces, _includeNonElementNodes);
            }
            _lastSelectedNode = node;
            return node;
        }

        /// <summary>
        /// Like SetXPath but throws ErrInvalidXPath when nothing matches. A null, empty or "." path
        /// is ignored without error.
        /// </summary>
        public virtual void ValidateXPath(string path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return;
            }
            if (!SetXPath(path))
            {
                throw new PdfException(ErrInvalidXPath, "Invalid XPath.");
            }
        }

        /// <summary>
        /// Moves CurrentNode to the node the path selects and returns whether one was found. When
        /// none is found, the current node, the attribute lists and the stored path stay as they
        /// were.
        /// </summary>
        public bool SetXPath(string path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return false;
            }
            if (GetDocumentRoot() == null)
            {
                throw new PdfException(ErrDomUnavailable, "DOM tree unavailable (set BuildDOM to true and reparse).");
            }
            NavNode node = SelectNode(path);
            if (node != null)
            {
                CurrentNode = node;
                // The public attribute and namespace getters now read the selected node's own
                // lists. The next '<' parsed replaces Attributes again.
                Attributes = CurrentNode.Attributes;
                Namespaces = CurrentNode.Namespaces;
                // With _resolveXPathOnSet, the stored path is the one the node rebuilds for
                // itself, so a relative path is stored in that form.
                if (_resolveXPathOnSet)
                {
                    path = node.GetPath();
                }
                _currentXPath = path;
            }
            return node != null;
        }

        public void SetNodeValue(string value)
        {
            if (CurrentNode != null)
            {
                CurrentNode.SetTextBuffer(value);
            }
        }

        /// <summary>
        /// Fills result with an attribute of the node at path, or leaves it empty. Any exception,
        /// from positioning or from a missing attribute under _errorOnEmptyAttr, is swallowed. When
        /// the path matches, CurrentNode stays moved to that node.
        /// </summary>
        public void TryGetAttribute(string path, string name, TextBuilder result)
        {
            try
            {
                result.Clear();
                if (HasXPath(path))
                {
                    ValidateXPath(path);
                    result.Set(GetAttributeByName(name));
                }
            }
            catch (System.Exception)
            { }
        }

        /// <summary>
        /// Same pattern as TryGetAttribute, but copies the selected node's text. Errors leave
        /// result empty, and a match leaves CurrentNode moved.
        /// </summary>
        public void TryGetValue(string path, TextBuilder result)
        {
            try
            {
                result.Clear();
                if (HasXPath(path))
                {
                    ValidateXPath(path);
                    result.Set(GetCurrentNodeText());
                }
            }
            catch (System.Exception)
            { }
        }

        protected internal bool IsNameChar(char ch)
        {
            return (_charClasses[ch] & 1) != 0;
        }

        protected internal bool IsNameStartChar(char ch)
        {
            return (_charClasses[ch] & 4) != 0;
        }

        protected internal bool IsDigitChar(char ch)
        {
            return (_charClasses[ch] & 2) != 0;
        }

        /// <summary>
        /// True unless validating; _allowReservedChars makes it true even while validating. Strict
        /// parsing rejects an '&amp;' with no name after it, an unescaped '&lt;' (with
        /// _validateLessThan) and bad attribute-name characters.
        /// </summary>
        private bool IsLenient()
        {
            return !_validate || _allowReservedChars;
        }

        /// <summary>
        /// Reports a resolved entity as text and adds it to the current node. It then closes both
        /// spans so the entity's source characters are not reported again by the next flush.
        /// </summary>
        private void EmitEntityText(string text)
        {
            if (text.Length <= 0)
            {
                return;
            }
            OnText(text);
            if (_buildDom && CurrentNode != null)
            {
                CurrentNode.AppendText(text);
            }
            _rawStart = _rawEnd;
            _textStart = _textEnd;
        }

        /// <summary>
        /// Reports the pending span [_textStart, _textEnd) in the given mode, then closes it by
        /// moving _textStart to _textEnd and _rawStart to _rawEnd. No character is reported twice,
        /// and CompactBuffer may drop what was reported. ModeLine closes the span differently and
        /// returns early.
        /// </summary>
        private void FlushText(int mode)
        {
            // Nothing is pending, so _textStart moves up to _position and the next text run starts
            // there. In StateAfterElement without whitespace preservation, _textStart is left
            // where the tag code put it.
            if (_textStart >= _textEnd)
            {
                if (_preserveWhitespace || _state != StateAfterElement)
                {
                    _textStart = _position;
                }
                return;
            }
            int num;
            switch (mode)
            {
                case ModeText:
                    {
                        string text = GetCurrentText();
                        OnText(text);
                        if (_buildDom && CurrentNode != null)
                        {
                            CurrentNode.AppendText(text);
                        }
                        break;
                    }
                case ModeWhitespace:
                    OnWhitespace(GetCurrentText());
                    break;
                // For a pending "ab  ", the text event gets "ab" and the whitespace event "  ".
                // With _preserveWhitespace the whole "ab  " is text. Only the text part is added
                // to the DOM.
                case ModeTrailing:
                    {
                        num = _textEnd;
                        if (!_preserveWhitespace)
                        {
                            while (num > _textStart && (_charClasses[TextBuffer[num - 1]] & 1) != 0)
                            {
                                num--;
                            }
                        }
                        if (num > _textStart)
                        {
                            string text = TextBuffer.ToString(_textStart, num - _textStart);
                            OnText(text);
                            if (_buildDom && CurrentNode != null)
                            {
                                CurrentNode.AppendText(text);
                            }
                        }
                        if (num < _textEnd)
                        {
                            OnWhitespace(TextBuffer.ToString(num, _textEnd - num));
                        }
                        break;
                    }
                // Used at each newline when trimming. For "ab\ncd<", the newline reports "ab" and
                // leaves _textStart on the "\n"; the '<' then reports "\ncd" through ModeTrailing.
                // Line breaks therefore lead the next text run instead of ending the previous one.
                case ModeLine:
                    {
                        num = _textEnd;
                        while (num > _textStart && (_charClasses[TextBuffer[num - 1]] & 1) != 0)
                        {
                            num--;
                        }
                        if (num > _textStart)
                        {
                            string text = TextBuffer.ToString(_textStart, num - _textStart);
                            OnText(text);
                            _rawStart = _rawEnd;
                            if (_buildDom && CurrentNode != null)
                            {
                                CurrentNode.AppendText(text);
                            }
                        }
                        // The trailing whitespace stays pending instead of being reported or
                        // dropped.
                        _textStart = num;
                        return;
                    }
                default:
                    break;
            }
            _rawStart = _rawEnd;
            _textStart = _textEnd;
        }

        /// <summary>
        /// Appends the character for the entity name in source[start, end), or nothing when the
        /// name is not recognised. It knows the five predefined names lt, gt, amp, apos and quot
        /// (matched with case) and numeric references. An empty result tells ResolveEntity to keep
        /// the reference as written.
        /// </summary>
        private void DecodeEntity(System.Text.StringBuilder source, int start, int end, App.Core.TextBuilder result)
        {
            int num = end - start;
            if (num == 2 && source[start] == 'l' && source[start + 1] == 't')
            {
                result.AppendChar('<');
                return;
            }
            if (num == 2 && source[start] == 'g' && source[start + 1] == 't')
            {
                result.AppendChar('>');
                return;
            }
            if (num == 3 && source[start] == 'a' && source[start + 1] == 'm' && source[start + 2] == 'p')
            {
                result.AppendChar('&');
                return;
            }
            if (num == 4 && source[start] == 'a' && source[start + 1] == 'p' && source[start + 2] == 'o' && source[start + 3] == 's')
            {
                result.AppendChar('\'');
                return;
            }
            if (num == 4 && source[start] == 'q' && source[start + 1] == 'u' && source[start + 2] == 'o' && source[start + 3] == 't')
            {
                result.AppendChar('"');
                return;
            }
            // A numeric reference: "#x41" is parsed as hexadecimal and "#65" as decimal, both
            // giving 'A'. A parse failure, such as "#" alone or "#abc", is swallowed, so nothing
            // is appended.
            if (num > 0 && source[start] == '#')
            {
                try
                {
                    if (source[start + 1] == 'x')
                    {
                        result.AppendChar((char)StringUtil.ParseHex(source.ToString(start + 2, end - (start + 2))));
                    }
                    else
                    {
                        result.AppendChar((char)int.Parse(source.ToString(start + 1, end - (start + 1))));
                    }
                }
                catch(System.Exception)
                {   }
            }
        }

        /// <summary>
        /// Produces the replacement text for the entity name in [_entityStart, _entityEnd). Names
        /// are decoded only when a DOM is built or _stringProcessingOptions is 1. Otherwise, and
        /// for unknown names, the reference is kept as written: "&amp;amp;" gives "&amp;" with a
        /// DOM and "&amp;amp;" without one. The handler can still rewrite the result through
        /// OnEntity.
        /// </summary>
        private string ResolveEntity(char terminator)
        {
            var result = new App.Core.TextBuilder(16);
            if (_buildDom || _stringProcessingOptions == 1)
            {
                int num = _entityStart;
                int num2 = _entityEnd;
                DecodeEntity(TextBuffer, num, num2, result);
            }
            if (result.Length == 0)
            {
                string text = GetTextRange(_entityStart, _entityEnd);
                // An empty name means a bare '&' followed by a non-name character, as in "a & b".
                // Strict parsing rejects it; the message shows the character before the name,
                // which is the '&' itself.
                if (!IsLenient() && StringUtil.IsNullOrEmpty(text))
                {
                    throw new PdfException(ErrInvalidXml, "Unescaped character " + TextBuffer[_entityStart - 1].ToString() + " in the XML");
                }
                result.AppendChar('&');
                result.Append(text);
                // A ';' is added back only when it ended the reference. Any other terminator stays
                // in the input for the caller to read again, so "&x " gives "&x" followed later by
                // the space.
                if (terminator == ';')
                {
                    result.AppendChar(terminator);
                }
            }
            // The name passed to the handler is the raw text between '&' and the terminator, for
            // example "amp", not the replacement.
            if (!_disableEvalEntityEvent)
            {
                string text2 = GetTextRange(_entityStart, _entityEnd);
                OnEntity(text2, result);
            }
            return result.GetString();
        }

        /// <summary>
        /// Interns the tag name from the token span and restarts the token at _position for the
        /// first attribute. When validating, the namespace scope is pushed here, before any
        /// attribute is read, so xmlns attributes of this tag land in its own scope and leave with
        /// it in EndElement.
        /// </summary>
        private void BeginElement()
        {
            _elementName = _interner.Intern(TextBuffer, _tokenStart, _tokenEnd);
            _tokenStart = _position;
            _attributeName = "";
            if (_validate)
            {
                _namespaceScopes.Push();
                OpenElements.Add(_elementName);
            }
        }

        /// <summary>
        /// Interns the attribute name and starts the value token right after it. The value states
        /// move that start past '=', quotes or whitespace as needed.
        /// </summary>
        private void EndAttributeName()
        {
            _attributeName = _interner.Intern(TextBuffer, _tokenStart, _tokenEnd);
            _tokenStart = _position;
        }

        /// <summary>
        /// Completes one attribute once its value span is known; the span may be empty for a
        /// valueless attribute. Namespace declarations go to the scopes and Namespaces, events mode
        /// goes to OnProcessingInstruction, and everything else becomes a NamespaceAttribute in
        /// Attributes. The name, the token start and the entity flag are then cleared for the next
        /// attribute.
        /// </summary>
        private void EndAttribute()
        {
            if (_validate && _processNamespaces && _attributeName.StartsWith(XmlnsPrefix, StringComparison.Ordinal))
            {
                string prefix = "";
                int num = _attributeName.IndexOf(":", StringComparison.Ordinal);
                if (num > 0)
                {
                    prefix = StringUtil.SubstringFrom(_attributeName, num + 1);
                }
                string uri = GetPendingText();
                NamespaceDeclaration declaration = new NamespaceDeclaration(uri, prefix);
                if (_allowCustomNamespace)
                {
                    Namespaces.Add(declaration);
                }
                _namespaceScopes.Add2(declaration);
                // Attributes of the same tag read before this declaration were resolved without
                // it, so those with a matching prefix get the URI now. In <e p:x="1" xmlns:p="u">,
                // p:x first gets an empty URI (with the default _flags the unknown prefix is only
                // reported through OnError) and then u.
                for (int i = 0; i < Attributes.Count; i++)
                {
                    NamespaceAttribute attribute = (NamespaceAttribute)Attributes[i];
                    if (attribute != null && prefix.Equals(attribute.GetPrefix()))
                    {
                        attribute.SetNamespaceUri(uri);
                    }
                }
                OnNamespace(prefix, uri);
            }
            else if (_attributesAsEvents)
            {
                OnProcessingInstruction(_attributeName, GetEntityText());
            }
            else
            {
                QualifiedName name;
                // With bit 1 of _flags cleared, an unknown prefix makes CreateAttributeName throw.
                // The exception is caught here, and the attribute is kept as a QualifiedName built
                // from its full written name alone.
                try
                {
                    name = (_processNamespaces ? CreateAttributeName(_attributeName) : new QualifiedName(_attributeName));
                }
                catch (PdfException)
                {
                    name = new QualifiedName(_attributeName);
                }
                AddAttribute(name.Path, name.BasePath, name.Scope, GetEntityText());
            }
            _attributeName = "";
            _tokenStart = _position;
            _attrHasEntities = false;
        }

        /// <summary>
        /// A self-closing tag such as &lt;br/&gt; gives a start event followed at once by an end
        /// event, both flagged as empty. EndElement reuses _elementName because there is no end-tag
        /// token.
        /// </summary>
        private void HandleEmptyElement()
        {
            StartElement(true);
            EndElement(true);
        }

        private async System.Threading.Tasks.Task HandleEmptyElementAsync()
        {
            StartElement(true);
            await EndElementAsync(true);
        }

        /// <summary>
        /// Raises the start event for the tag just read and, with a DOM, creates its NavNode and
        /// makes it current. When neither validating nor building a DOM, no namespace is resolved
        /// and the URI passed on is an empty string.
        /// </summary>
        private void StartElement(bool isEmpty)
        {
            // The length test is a cheap filter before the case-insensitive comparison; only
            // SCRIPT in some case sets _inScript.
            if (_elementName.Length == 0x6 && StringUtil.EqualsIgnoreCase(ScriptTag, _elementName))
            {
                _inScript = true;
            }
            if (_buildDom || _validate)
            {
                QualifiedName name;
                if (_validate)
                {
                    name = ResolveElementName(_elementName, true);
                }
                else
                {
                    name = new QualifiedName(_keepPrefixes ? _elementName : StripPrefix(_elementName));
                }
                OnStartElement(name.BasePath, name.Path, _elementName, isEmpty);
                if (_buildDom)
                {
                    // The node receives the current Attributes and Namespaces lists themselves.
                    // Since Process starts a fresh Attributes list at every '<', later tags do not
                    // write into this node's attributes.
                    NavNode node = new NavNode(CurrentNode, name, Attributes, Namespaces, _elementOffset, _position);
                    AttachNode(node);
                    CurrentNode = node;
                    // A cached path that selected nothing may match once this node exists, so the
                    // cache key is cleared. A cached hit is kept.
                    if (_lastSelectedNode == null && _lastXPath != null && _lastXPath.Length > 0)
                    {
                        _lastXPath = "";
                    }
                }
            }
            else
            {
                OnStartElement("", _keepPrefixes ? _elementName : StripPrefix(_elementName), _elementName, isEmpty);
            }
            // Everything up to the end of this tag has been reported, so CompactBuffer may discard
            // it.
            _rawStart = _rawEnd;
        }

        /// <summary>
        /// Closes the innermost element. Pending text is flushed first so it belongs to this
        /// element, the node's end offsets are recorded, and the end event is raised. CurrentNode
        /// then moves to the parent and, when validating, the tag is checked against OpenElements
        /// and the element's namespace scope is ended and popped.
        /// </summary>
        private void EndElement(bool isEmpty)
        {
            FlushText(EmitText);
            string empty = string.Empty;
            // For an end tag the name is the token after "</". For a self-closing tag there is no
            // such token, so the start tag's name is reused.
            if (!isEmpty)
            {
                empty = _interner.Intern(TextBuffer, _tokenStart, _tokenEnd);
            }
            else
            {
                empty = _elementName;
            }
            if (_inScript && StringUtil.EqualsIgnoreCase(empty, ScriptTag))
            {
                _inScript = false;
            }
            if (_buildDom || _validate)
            {
                QualifiedName name;
                if (_validate)
                {
                    name = ResolveElementName(empty, false);
                }
                else
                {
                    name = new QualifiedName(_keepPrefixes ? empty : StripPrefix(empty));
                }
                NavNode parent;
                if (_buildDom && CurrentNode != null)
                {
                    // lineNumber becomes the index just past this end tag. columnNumber becomes
                    // the index of the end tag's '<' (_elementOffset), or endPosition for a
                    // self-closing tag. GetOuterText and GetInnerText read these.
                    CurrentNode.lineNumber = _position;
                    if (isEmpty)
                    {
                        CurrentNode.columnNumber = CurrentNode.endPosition;
                    }
                    else
                    {
                        CurrentNode.columnNumber = _elementOffset;
                    }
                    // Whitespace-only content is skipped in StateAfterElement and never reaches
                    // the node as text. With _preserveWhitespace it is copied in here, so <a>
                    // </a> gets the text "  ". Content with any non-whitespace character is left
                    // alone.
                    if (_preserveWhitespace && CurrentNode.GetTextBuffer().Length == 0 && CurrentNode.columnNumber > CurrentNode.endPosition)
                    {
                        bool flag = true;
                        for (int i = CurrentNode.endPosition; flag && i < CurrentNode.columnNumber; i++)
                        {
                            if ((_charClasses[TextBuffer[i]] & 1) == 0)
                            {
                                flag = false;
                            }
                        }
                        string text = GetBufferText(CurrentNode.endPosition, CurrentNode.columnNumber);
                        if (flag)
                        {
                            CurrentNode.SetTextBuffer(text);
                        }
                    }
                }
                // The parent is captured before the event, so a handler that moves CurrentNode
                // does not change where parsing continues.
                parent = ((CurrentNode == null) ? null : CurrentNode.GetParent());
                OnEndElement(name.BasePath, name.Path, empty, isEmpty);
                if (_buildDom && parent != null)
                {
                    CurrentNode = parent;
                }
                // After a top-level element closes, CurrentNode becomes null, so a following
                // comment or declaration is attached as a top-level sibling by AttachNode.
                if (_buildDom && _includeNonElementNodes && parent == null)
                {
                    CurrentNode = null;
                }
                // The end tag must name the innermost open element. For "<a><b></a>", "a" is
                // compared with "b" and ErrUnbalancedElement is thrown with the message
                // "Unbalanced element tag: a".
                if (_validate)
                {
                    if (OpenElements.Count == 0 || !empty.Equals(App.Core.ArrayHelper.Last(OpenElements)))
                    {
                        throw new PdfException(ErrUnbalancedElement, UnbalancedTagMessage + empty);
                    }
                    OpenElements.RemoveAt(OpenElements.Count - 1);
                    // Each namespace declared on this element is reported as ended before its
                    // scope is dropped.
                    IList<NamespaceDeclaration> list = _namespaceScopes.CurrentList();
                    if (list != null)
                    {
                        NamespaceDeclaration declaration = null;
                        for (int j= 0; j < ((System.Collections.Generic.ICollection<NamespaceDeclaration>) list).Count; j++)
                        {
                            declaration = list[j];
                            OnNamespaceEnd(declaration.GetNamespaceUri());
                        }
                    }
                    _namespaceScopes.Pop();
                }
            }
            else
            {
                OnEndElement("", _keepPrefixes ? empty : StripPrefix(empty), empty, isEmpty);
            }
            _tokenStart = _position;
            _rawStart = _rawEnd;
        }

        /// <summary>
        /// Same steps, in the same order, as EndElement; ProcessAsync and HandleEmptyElementAsync
        /// await it.
        /// </summary>
        private async System.Threading.Tasks.Task EndElementAsync(bool isEmpty)
        {
            FlushText(EmitText);
            string empty = string.Empty;
            if (!isEmpty)
            {
                empty = _interner.Intern(TextBuffer, _tokenStart, _tokenEnd);
            }
            else
            {
                empty = _elementName;
            }
            if (_inScript && StringUtil.EqualsIgnoreCase(empty, ScriptTag))
            {
                _inScript = false;
            }
            if (_buildDom || _validate)
            {
                QualifiedName name;
                if (_validate)
                {
                    name = ResolveElementName(empty, false);
                }
                else
                {
                    name = new QualifiedName(_keepPrefixes ? empty : StripPrefix(empty));
                }
                NavNode parent;
                if (_buildDom && CurrentNode != null)
                {
                    CurrentNode.lineNumber = _position;
                    if (isEmpty)
                    {
                        CurrentNode.columnNumber = CurrentNode.endPosition;
                    }
                    else
                    {
                        CurrentNode.columnNumber = _elementOffset;
                    }
                    if (_preserveWhitespace && CurrentNode.GetTextBuffer().Length == 0 && CurrentNode.columnNumber > CurrentNode.endPosition)
                    {
                        bool flag = true;
                        for (int i = CurrentNode.endPosition; flag && i < CurrentNode.columnNumber; i++)
                        {
                            if ((_charClasses[TextBuffer[i]] & 1) == 0)
                            {
                                flag = false;
                            }
                        }
                        string text = GetBufferText(CurrentNode.endPosition, CurrentNode.columnNumber);
                        if (flag)
                        {
                            CurrentNode.SetTextBuffer(text);
                        }
                    }
                }
                parent = ((CurrentNode == null) ? null : CurrentNode.GetParent());

                await OnStartElementAsync(name.BasePath, name.Path, empty, isEmpty);
                
                if (_buildDom && parent != null)
                {
                    CurrentNode = parent;
                }
                if (_buildDom && _includeNonElementNodes && parent == null)
                {
                    CurrentNode = null;
                }
                if (_validate)
                {
                    if (OpenElements.Count == 0 || !empty.Equals(App.Core.ArrayHelper.Last(OpenElements)))
                    {
                        throw new PdfException(ErrUnbalancedElement, UnbalancedTagMessage + empty);
                    }
                    OpenElements.RemoveAt(OpenElements.Count - 1);
                    IList<NamespaceDeclaration> list = _namespaceScopes.CurrentList();
                    if (list != null)
                    {
                        NamespaceDeclaration declaration = null;
                        for (int j = 0; j < ((System.Collections.Generic.ICollection<NamespaceDeclaration>)list).Count; j++)
                        {
                            declaration = list[j];
                            OnNamespaceEnd(declaration.GetNamespaceUri());
                        }
                    }
                    _namespaceScopes.Pop();
                }
            }
            else
            {
                await OnStartElementAsync("", _keepPrefixes ? empty : StripPrefix(empty), empty, isEmpty);
            }
            _tokenStart = _position;
            _rawStart = _rawEnd;
        }

        /// <summary>
        /// Places a new node as the last child of CurrentNode when there is one, as RootNode when
        /// the tree is empty, and otherwise after the last top-level sibling. The third case arises
        /// when _includeNonElementNodes has left CurrentNode null, for example for a comment after
        /// the root element.
        /// </summary>
        private void AttachNode(NavNode node)
        {
            if (CurrentNode != null)
            {
                CurrentNode.AppendChild(node);
            }
            else if (RootNode == null)
            {
                RootNode = node;
            }
            else
            {
                NavNode last = RootNode;
                while (last.GetNextSibling() != null)
                {
                    last = last.GetNextSibling();
                }
                last.InsertAfter(node);
            }
        }

        /// <summary>
        /// Reports a comment. For "&lt;!-- hi --&gt;" the token runs from just after "&lt;!--" to
        /// the first '-' of "--&gt;", so the text is " hi " with its spaces.
        /// </summary>
        private void HandleComment()
        {
            FlushText(EmitText);
            string text = GetPendingText();
            OnComment(text);
            if (_includeNonElementNodes)
            {
                // A comment becomes a tree node only when non-element nodes are included.
                AttachNode(new CommentNode(CurrentNode, text, _elementOffset, _position));
            }
            _rawStart = _rawEnd;
        }

        /// <summary>
        /// Handles a &lt;?...?&gt; construct. The body without its delimiters is scanned from its
        /// first space with DeclarationPattern. For &lt;?xml version="1.0" encoding="UTF-8"?&gt;,
        /// the body is xml version="1.0" encoding="UTF-8" and the pairs version/1.0 and
        /// encoding/UTF-8 are found. A body without a space yields no pairs.
        /// </summary>
        private void HandleDeclaration()
        {
            FlushText(EmitText);
            string text;
            if (_tokenStart < _tokenEnd)
            {
                text = GetTextRange(_tokenStart, _tokenEnd);
            }
            else
            {
                text = "";
            }
            int num = text.IndexOf(" ", StringComparison.Ordinal);
            if (num > -1)
            {
                string text2 = StringUtil.SubstringFrom(text, num + 1);
                // The loop walks every match in the text after the target name, one pair per pass.
                CipherSpec match = XmlStreamParser.DeclarationPattern.Match(text2);
                if (match.Success())
                {
                    do
                    {
                        string text3 = match.Group(GroupName);
                        string text4 = match.Group(3);
                        // This is how the declared encoding replaces the one DetectEncoding
                        // guessed before the caller applies the charset.
                        if (StringUtil.EqualsIgnoreCase(text3, "encoding"))
                        {
                            _encoding = text4;
                        }
                        if (_attributesAsEvents)
                        {
                            OnProcessingInstruction(text3, text4);
                        }
                        else
                        {
                            // The pairs are stored without a namespace so the handler can read
                            // them with GetAttributeByName during OnDeclaration.
                            Attributes.Add(new NamespaceAttribute(text3, "", "", text4));
                        }
                    }
                    while (match.NextMatch());
                }
            }
            OnDeclaration(text);
            if (_includeNonElementNodes)
            {
                AttachNode(new TextNode(CurrentNode, text, _elementOffset, _position));
            }
            // The pairs belong only to the declaration event and are removed once it has been
            // reported.
            if (!_attributesAsEvents)
            {
                Attributes.Clear();
            }
            _rawStart = _rawEnd;
            _tokenStart = _position;
        }

        /// <summary>
        /// Reports the text between "&lt;!" and the closing '&gt;', e.g. "DOCTYPE x" for
        /// "&lt;!DOCTYPE x&gt;". The Process states skip quoted strings and a [...] subset, so a
        /// '&gt;' inside them does not end it.
        /// </summary>
        private void HandleDoctype()
        {
            FlushText(EmitText);
            OnDoctype(GetPendingText());
            _rawStart = _rawEnd;
        }

        /// <summary>
        /// Reports a "&lt;![name[...]]&gt;" section as the name between "&lt;![" and the second '['
        /// plus its content. For "&lt;![CDATA[x]]&gt;" that is "CDATA" and "x". The text spans are
        /// moved past the section so its content is not reported again as text.
        /// </summary>
        private void HandleCData()
        {
            string text = GetPendingText();
            string text2 = "";
            if (_textEnd > _textStart)
            {
                text2 = GetCurrentText();
            }
            OnCData(text.Trim(), text2);
            // Only a section named exactly CDATA adds its content to the current node.
            if (_buildDom && text.Equals("CDATA") && CurrentNode != null)
            {
                CurrentNode.AppendText(text2);
            }
            _rawStart = _rawEnd;
            _textStart = _position;
            _tokenStart = _position;
        }

        /// <summary>
        /// Resolves an element name while validating. At a start tag the name is created and pushed
        /// on _nameStack. At an end tag the top of the stack is reused; an empty stack, as for
        /// "&lt;/a&gt;" with nothing open, makes Peek throw, and that becomes ErrUnbalancedElement.
        /// </summary>
        private QualifiedName ResolveElementName(string name, bool isStart)
        {
            QualifiedName result = null;
            if (isStart)
            {
                result = CreateElementName(name);
                _nameStack.Push(result);
            }
            else
            {
                try
                {
                    result = _nameStack.Peek();
                }
                catch (System.Exception)
                {
                    throw new PdfException(ErrUnbalancedElement, UnbalancedTagMessage + name);
                }
                // A matching name is popped. A mismatch leaves the stack unchanged and returns a
                // newly resolved name; EndElement's OpenElements check then raises the balance
                // error.
                if (result.FullName.Equals(name))
                {
                    _nameStack.Pop();
                }
                else
                {
                    result = CreateElementName(name);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits at the first colon unless it is the first character, so "a:b:c" gives prefix a
        /// and local name "b:c", while ":x" has no prefix. The namespace is looked up even for the
        /// empty prefix, and a miss is an error unless bit 2 of _flags is set.
        /// </summary>
        private QualifiedName CreateElementName(string name)
        {
            string text = name;
            int num = text.IndexOf(':');
            string prefix;
            string localName;
            if (num > 0)
            {
                localName = StringUtil.SubstringFrom(text, num + 1);
                prefix = StringUtil.Substring(text, 0, num);
            }
            else
            {
                localName = text;
                prefix = "";
            }
            string uri = LookupElementNamespace(prefix);
            return new QualifiedName(prefix, localName, uri, name);
        }

        /// <summary>
        /// On a miss, with bit 2 of _flags set, the problem is reported through OnError and the
        /// name gets an empty URI. Without that bit it throws.
        /// </summary>
        private string LookupElementNamespace(string prefix)
        {
            NamespaceDeclaration declaration = _namespaceScopes.Find(prefix);
            if (declaration == null)
            {
                string text = "Unknown element prefix (can't find namespace).";
                if (!GetIgnoreBadElementPrefixes())
                {
                    throw new PdfException(ErrInvalidElement, text);
                }
                OnError(ErrInvalidElement, text);
                return "";
            }
            else
            {
                return declaration.GetNamespaceUri();
            }
        }

        /// <summary>
        /// An unprefixed attribute gets an empty URI without any lookup, since only element names
        /// are resolved with the empty prefix. An unknown prefix follows bit 1 of _flags.
        /// </summary>
        private string LookupAttributeNamespace(string prefix)
        {
            if (prefix == null || prefix.Length == 0)
            {
                return "";
            }
            NamespaceDeclaration declaration = _namespaceScopes.Find(prefix);
            if (declaration == null)
            {
                string text = "Unknown attribute prefix (can't find namespace).";
                if (!GetIgnoreBadAttributePrefixes())
                {
                    throw new PdfException(ErrInvalidAttribute, text);
                }
                OnError(ErrInvalidAttribute, text);
                return "";
            }
            else
            {
                return declaration.GetNamespaceUri();
            }
        }

        /// <summary>
        /// Drops everything up to the first colon, unless that colon is the first character.
        /// </summary>
        private string StripPrefix(string name)
        {
            int num = name.IndexOf(':');
            if (num > 0)
            {
                return StringUtil.SubstringFrom(name, num + 1);
            }
            return name;
        }

        /// <summary>
        /// Drops consumed input from the front of TextBuffer and shifts every offset by the same
        /// amount. An offset that would fall before the cut becomes 0. It is used only when
        /// _cacheContent is off.
        /// </summary>
        private void CompactBuffer()
        {
            // In the text state, pending text may begin before _rawStart. Only the part before
            // _textStart is removed, and _rawStart is lowered to that amount so the shift below
            // matches: with _textStart 80 and _rawStart 100, 80 characters go and the pending text
            // starts at 0.
            if (_state == StateText && _textStart < _rawStart)
            {
                TextBuffer.Remove(0, _textStart);
                _rawStart = _textStart;
                _discardedOffset += _textStart;
            }
            else if (_rawStart > 0)
            {
                int num = _rawStart < TextBuffer.Length ? _rawStart : TextBuffer.Length;
                TextBuffer.Remove(0, num);
                _discardedOffset += num;
            }
            if (_rawStart <= 0)
            {
                return;
            }
            // For example, with _rawStart 100, _position 130 and _tokenStart 105, the result is
            // _position 30 and _tokenStart 5.
            _tokenStart = ((_tokenStart < _rawStart) ? 0 : (_tokenStart - _rawStart));
            _tokenEnd = ((_tokenEnd < _rawStart) ? 0 : (_tokenEnd - _rawStart));
            _textStart = ((_textStart < _rawStart) ? 0 : (_textStart - _rawStart));
            _textEnd = ((_textEnd < _rawStart) ? 0 : (_textEnd - _rawStart));
            _rawEnd = ((_rawEnd < _rawStart) ? 0 : (_rawEnd - _rawStart));
            _position = ((_position < _rawStart) ? 0 : (_position - _rawStart));
            _elementOffset = ((_elementOffset < _rawStart) ? 0 : (_elementOffset - _rawStart));
            _entityStart = ((_entityStart < _rawStart) ? 0 : (_entityStart - _rawStart));
            _entityEnd = ((_entityEnd < _rawStart) ? 0 : (_entityEnd - _rawStart));
            // EndElement's whitespace check reads the current node's endPosition, so while that
            // node's columnNumber is 0 its endPosition is shifted with the buffer. Other node
            // offsets are left as they are.
            if (_preserveWhitespace && _buildDom && CurrentNode != null && CurrentNode.columnNumber == 0 && CurrentNode.endPosition >= _rawStart)
            {
                CurrentNode.endPosition -= _rawStart;
            }
            _rawStart = 0;
        }

        /// <summary>
        /// Splits an attribute name like CreateElementName and resolves its prefix with the
        /// attribute rules.
        /// </summary>
        private QualifiedName CreateAttributeName(string name)
        {
            string localName = name;
            string uri = "";
            string prefix = "";
            int num = name.IndexOf(':');
            if (num > 0)
            {
                prefix = StringUtil.Substring(name, 0, num);
                // The reserved prefix xml is bound to its fixed namespace name without a scope
                // lookup, so xml:lang is never an unknown prefix.
                if (prefix.Equals("xml"))
                {
                    uri = "http://www.w3.org/XML/1998/namespace";
                }
                localName = StringUtil.SubstringFrom(name, num + 1);
            }
            if (uri.Length == 0)
            {
                uri = LookupAttributeNamespace(prefix);
            }
            return new QualifiedName(prefix, localName, uri, name);
        }

        /// <summary>
        /// Runs the state machine up to end and then, if enabled, lets the base class throw an
        /// error recorded during the run.
        /// </summary>
        private void Parse(int end)
        {
            Process(end);
            if (_checkPendingException)
            {
                ThrowPendingException();
            }
        }

        private async System.Threading.Tasks.Task ParseAsync(int end)
        {
            await ProcessAsync(end);
            if (_checkPendingException)
            {
                ThrowPendingException();
            }
        }

        /// <summary>
        /// Runs the state machine over TextBuffer from _position to end, one character per outer
        /// pass; most states then consume a run of characters in an inner loop. Each inner loop
        /// returns as soon as _position reaches end, leaving _state unchanged, so the next call
        /// continues the same construct with the next appended character. Checks such as
        /// TextBuffer[_position - 2] look back at characters already consumed, like the '?' before
        /// a closing '&gt;'.
        /// </summary>
        private void Process(int end)
        {
            while (true)
            {
                // A reset asked for through RequestReset, for example from inside a callback,
                // takes effect here. The rest of this chunk is discarded along with the buffer.
                if (_resetRequested)
                {
                    ResetParser();
                    return;
                }
                // Returning here is the normal end of a call. _position then equals end, which
                // callers rely on when computing the next end.
                if (_position == end)
                {
                    return;
                }
                // _position already points past c, so _position - 1 is c's own index throughout
                // the cases below.
                char c = TextBuffer[_position];
                _position++;
                switch (_state)
                {
                    // After a tag, leading whitespace is skipped first. Whether it becomes a
                    // whitespace event or part of the text is decided at the first non-whitespace
                    // character.
                    case StateAfterElement:
                    case StateText:
                        if (_state == StateAfterElement)
                        {
                            // A chunk that ends inside this whitespace returns in
                            // StateAfterElement, so the decision is made in a later call.
                            while ((_charClasses[c] & CharWhitespace) != 0)
                            {
                                if (_position == end)
                                {
                                    return;
                                }
                                c = TextBuffer[_position++];
                            }
                            // Before a tag, or when whitespace is not preserved, the skipped run
                            // is reported as whitespace: "<a>  x" gives whitespace "  " and text
                            // starting at x. With preservation and text following, the run stays
                            // in the text, giving "  x".
                            if (c == '<' || !_preserveWhitespace)
                            {
                                _rawEnd = _position - 1;
                                _textEnd = _position - 1;
                                _tokenStart = _position - 1;
                                FlushText(ModeWhitespace);
                            }
                            _state = StateText;
                        }
                        while (true)
                        {
                            // The text before the '&' ends here and is flushed when the entity is
                            // resolved.
                            if (c == '&' && !_treatEntityAsText)
                            {
                                _textEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateTextEntity;
                                break;
                            }
                            // The text before the tag is reported now, with trailing whitespace
                            // split off, and the tag's name token starts after the '<'.
                            if (c == '<')
                            {
                                _rawEnd = _position - 1;
                                _textEnd = _position - 1;
                                _tokenStart = _position;
                                FlushText(ModeTrailing);
                                _state = StateTagOpen;
                                _markupFound = true;
                                // Each tag gets its own list, so a NavNode built earlier keeps its
                                // attributes untouched.
                                if (!_attributesAsEvents)
                                {
                                    Attributes = new App.Core.ObjectList();
                                }
                                break;
                            }
                            // A newline reports the text before it (see ModeLine); the newline
                            // itself stays pending.
                            if (c == '\n' && _trimWhitespace)
                            {
                                _rawEnd = _position;
                                _textEnd = _position;
                                FlushText(ModeLine);
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Reads an entity name in content. Name characters and '#' continue it, and
                    // any other character ends it.
                    case StateTextEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                FlushText(EmitText);
                                string value = ResolveEntity(c);
                                _textEnd = _position;
                                EmitEntityText(value);
                                _state = StateText;
                                // A terminator other than ';' is not part of the reference.
                                // Stepping back makes the text state read it again, and lowering
                                // _textStart puts it back into the pending text. For "x&lt y", the
                                // space after "lt" is read twice.
                                if (c != ';')
                                {
                                    _textStart--;
                                    _position--;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // An entity inside an unquoted attribute value. The literal run before it and
                    // the replacement are appended to _valueBuilder.
                    case StateUnquotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                // Literal text before the entity is appended first, so the order
                                // of the pieces is kept. For example, "a&amp;b" becomes "a", "&",
                                // then "b" at the end.
                                if (_tokenEnd > _tokenStart)
                                {
                                    _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                }
                                _valueBuilder.Append(text);
                                _state = StateUnquotedValue;
                                // With ';' the literal run restarts after it. Any other terminator
                                // is stepped back over, so StateUnquotedValue reads it again and
                                // can end the value on whitespace or '>'.
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // An entity inside a single-quoted value. For 'x&lt;y' with a DOM, the builder
                    // gets "x" and "<" here, the token restarts after the ';', and the closing
                    // quote adds "y". If the quote itself ends the entity, as in 'a&b', it is
                    // stepped back over and then closes the value with an empty trailing run,
                    // giving "a&b".
                    case StateSingleQuotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                _valueBuilder.Append(text);
                                _tokenStart = _tokenEnd = _entityEnd;
                                _state = StateSingleQuotedValue;
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateDoubleQuotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                _valueBuilder.Append(text);
                                _tokenStart = _tokenEnd = _entityEnd;
                                _state = StateDoubleQuotedValue;
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Looks for "?>". The body between "<?" and "?>" goes to HandleDeclaration,
                    // and the parser continues as after a tag.
                    case StateProcessingInstruction:
                        while (true)
                        {
                            if (c == '>' && TextBuffer[_position - 2] == '?')
                            {
                                _rawEnd = _position;
                                _tokenEnd = _position - 2;
                                HandleDeclaration();
                                _state = StateAfterElement;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // After "<!-", a second '-' starts the comment body right after "<!--".
                    // Anything else makes the construct a doctype-like declaration.
                    case StateCommentStart:
                        if (c == '-')
                        {
                            _tokenStart = _position;
                            _state = StateComment;
                        }
                        else
                        {
                            _state = StateDoctype;
                        }
                        break;
                    // Skips comment text up to the next '-'; a lone dash sends the next character
                    // back here through StateCommentDash.
                    case StateComment:
                        while (c != '-')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateCommentDash;
                        break;
                    // "--" ends the body. A single '-' followed by anything else is part of the
                    // comment.
                    case StateCommentDash:
                        _state = c == '-' ? StateCommentEnd : StateComment;
                        break;
                    // After "--", only '>' may follow. With _htmlComments, a third '-' returns to
                    // StateCommentStart, and whitespace directly after "--" reports the comment at
                    // that point instead of being an error.
                    case StateCommentEnd:
                        if (_htmlComments)
                        {
                            if (c == '-')
                            {
                                _state = StateCommentStart;
                                break;
                            }
                            if (char.IsWhiteSpace(c))
                            {
                                if (TextBuffer[_position - 3] == '-' && TextBuffer[_position - 2] == '-')
                                {
                                    _rawEnd = _position;
                                    _tokenEnd = _position - 3;
                                    HandleComment();
                                }
                                break;
                            }
                        }
                        // For example "<!-- a -- b -->" is rejected at the space after the first
                        // "--".
                        if (c != '>')
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid XML: extra characters in comment declaration.");
                        }
                        _rawEnd = _position;
                        _tokenEnd = _position - 3;
                        HandleComment();
                        _textStart = _position;
                        _state = StateAfterElement;
                        break;
                    // After "<![", reads the section name up to the second '['. A "]>" before any
                    // '[' ends the construct with only the name.
                    case StateCDataStart:
                        while (true)
                        {
                            if (c == '[')
                            {
                                _state = StateCData;
                                _textStart = _position;
                                _tokenEnd = _position - 1;
                                break;
                            }
                            if (c == '>' && TextBuffer[_position - 2] == ']')
                            {
                                _rawEnd = _position;
                                _tokenEnd = _position - 2;
                                HandleCData();
                                _state = StateText;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Reads section content up to "]]>". A single ']' or "]>" inside the content
                    // does not end it.
                    case StateCData:
                        while (true)
                        {
                            if (c == '>' && TextBuffer[_position - 2] == ']' && TextBuffer[_position - 3] == ']')
                            {
                                _rawEnd = _position;
                                _textEnd = _position - 3;
                                HandleCData();
                                _state = StateText;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // The character after "<!" chooses the construct: '-' for a comment, '[' for a
                    // CDATA-style section, '>' for an empty "<!>" that is skipped without an
                    // event, and anything else for a doctype.
                    case StateDeclaration:
                        if (c == '-')
                        {
                            _state = StateCommentStart;
                        }
                        else if (c == '>')
                        {
                            _textStart = _position;
                            _state = StateAfterElement;
                        }
                        else if (c == '[')
                        {
                            _tokenStart = _position;
                            _state = StateCDataStart;
                        }
                        else
                        {
                            _state = StateDoctype;
                        }
                        break;
                    // Reads a doctype up to '>'. Quoted strings and a bracketed subset switch to
                    // their own states, so a '>' inside them is not taken as the end.
                    case StateDoctype:
                        while (_state == StateDoctype)
                        {
                            switch (c)
                            {
                                case '>':
                                    _rawEnd = _position;
                                    _tokenEnd = _position - 1;
                                    HandleDoctype();
                                    _state = StateAfterElement;
                                    break;
                                case '[':
                                    _state = StateDoctypeSubset;
                                    break;
                                case '"':
                                    _state = StateDoctypeDoubleQuote;
                                    break;
                                case '\'':
                                    _state = StateDoctypeSingleQuote;
                                    break;
                                default:
                                    if (_position == end)
                                    {
                                        return;
                                    }
                                    c = TextBuffer[_position++];
                                    break;
                            }
                        }
                        break;
                    // Skips the internal subset up to ']', then returns to the doctype state to
                    // find the closing '>'.
                    case StateDoctypeSubset:
                        while (c != ']')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    // Skips a quoted literal so its contents cannot end the doctype.
                    case StateDoctypeSingleQuote:
                        while (c != '\'')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    case StateDoctypeDoubleQuote:
                        while (c != '"')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    // First character after '<', and then the rest of a tag name. Once the name is
                    // complete, the character that follows decides between a start tag, end tag,
                    // declaration or processing instruction.
                    case StateTagOpen:
                    case StateTagName:
                        if (_state == StateTagOpen)
                        {
                            _elementOffset = _position - 2;
                            // A '<' not followed by a name start, '/', '?' or '!' is text. For "a
                            // < b", the '<' becomes the start of the next text run and the space
                            // is read again. Strict parsing with _validateLessThan rejects it.
                            if ((_charClasses[c] & CharNameStart) == 0 && c != '/' && c != '?' && c != '!')
                            {
                                _textStart = _position - 2;
                                _state = StateText;
                                _position--;
                                if (!IsLenient() && _validateLessThan && TextBuffer[_position - 1] == '<')
                                {
                                    throw new PdfException(ErrInvalidXml, "Unescaped character < in the XML");
                                }
                                break;
                            }
                            _state = StateTagName;
                        }
                        // Consumes name characters. If the chunk ends mid-name, the next call
                        // resumes here in StateTagName.
                        while ((_charClasses[c] & CharName) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _rawEnd = _position;
                        // '!' and '?' can only come right after '<', since they are not name
                        // characters. The pending text is flushed before the construct starts.
                        if (c == '!')
                        {
                            _tokenStart = _position;
                            FlushText(EmitText);
                            _state = StateDeclaration;
                            break;
                        }
                        if (c == '?')
                        {
                            _tokenStart = _position;
                            FlushText(EmitText);
                            _state = StateProcessingInstruction;
                            break;
                        }
                        // "</" starts an end tag. A '/' after a name, as in "<br/>", falls through
                        // to the start-tag path below.
                        if (c == '/' && TextBuffer[_position - 2] == '<')
                        {
                            _state = StateEndTag;
                            _tokenStart = _position;
                            break;
                        }
                        // Inside a SCRIPT element, start tags are not parsed, so the '<' and name
                        // go back to text. Only end tags, comments and processing instructions are
                        // recognized there.
                        if (_inScript)
                        {
                            _textStart--;
                            _state = StateText;
                            _position--;
                            break;
                        }
                        // The name ends just before c. For "<br/>", c is '/', the tag continues in
                        // StateInTag, and the '>' there finds the '/' before it and reports an
                        // empty element.
                        _tokenEnd = _position - 1;
                        BeginElement();
                        if (c == '>')
                        {
                            _textStart = _position;
                            if (TextBuffer[_position - 2] == '/')
                            {
                                HandleEmptyElement();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                        }
                        else
                        {
                            _state = StateInTag;
                        }
                        break;
                    // Between attributes: whitespace and '/' are skipped, and _textStart follows
                    // so text after the tag starts right after '>'.
                    case StateInTag:
                        while ((_charClasses[c] & CharWhitespace) != 0 || c == '/')
                        {
                            _textStart = _position;
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        if (c == '>')
                        {
                            _rawEnd = _position;
                            _textStart = _position;
                            if (TextBuffer[_position - 2] == '/')
                            {
                                HandleEmptyElement();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                            break;
                        }
                        // Strict parsing requires an attribute name to begin with a name-start
                        // character.
                        if (!IsLenient() && (_charClasses[c] & CharNameStart) == 0)
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid character " + c.ToString() + " used as the Attribute Name");
                        }
                        _tokenStart = _position - 1;
                        _state = StateAttrName;
                        break;
                    // Reads an attribute name. Whitespace, '>', '=' or '/' ends it, and strict
                    // parsing rejects other non-name characters.
                    case StateAttrName:
                        while (true)
                        {
                            bool isSpace = (_charClasses[c] & CharWhitespace) != 0;
                            bool isEnd = c == '>';
                            bool isEquals = c == '=';
                            bool isSlash = c == '/';
                            if (isSpace | isEnd | isEquals | isSlash)
                            {
                                _tokenEnd = _position - 1;
                                EndAttributeName();
                                if (isSpace)
                                {
                                    _state = StateAfterAttrName;
                                    _tokenStart = _position;
                                }
                                else if (isEquals)
                                {
                                    _state = StateAttrValueStart;
                                }
                                else
                                {
                                    // A name ended by '>' or '/' has no value. EndAttribute sees
                                    // an empty span and stores an empty string, so <input
                                    // disabled> gets disabled with the value "".
                                    _tokenEnd = _position - 1;
                                    EndAttribute();
                                    if (isEnd)
                                    {
                                        _textStart = _position;
                                        if (TextBuffer[_position - 2] == '/')
                                        {
                                            HandleEmptyElement();
                                        }
                                        else
                                        {
                                            StartElement(false);
                                        }
                                        _state = StateAfterElement;
                                    }
                                    else
                                    {
                                        _state = StateAfterAttrName;
                                    }
                                }
                                break;
                            }
                            if (!IsLenient() && (_charClasses[c] & CharName) == 0)
                            {
                                throw new PdfException(ErrInvalidXml, "Invalid character " + c.ToString() + " used as the Attribute Name");
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // After a name and whitespace, '=' still introduces a value. '>' or another
                    // name means the previous attribute had no value.
                    case StateAfterAttrName:
                        while ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _tokenStart = _position - 1;
                        if (c == '=')
                        {
                            _state = StateAttrValueStart;
                        }
                        else if (c == '>')
                        {
                            _rawEnd = _position;
                            _tokenEnd = _position - 1;
                            EndAttribute();
                            if (TextBuffer[_position - 2] == '/')
                            {
                                HandleEmptyElement();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                        }
                        else
                        {
                            // Another attribute begins, as in <a b c="1">: b is stored with an
                            // empty value and c's name starts at this character.
                            _tokenEnd = _position - 1;
                            EndAttribute();
                            _tokenStart = _position - 1;
                            _state = StateAttrName;
                        }
                        break;
                    // Whitespace after '=' is skipped, and the first other character picks how the
                    // value is read.
                    case StateAttrValueStart:
                        while ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        switch (c)
                        {
                            case '>':
                                // "<a b=>" has no value. Validating parsers reject it; otherwise b
                                // is stored with an empty value.
                                if (_validate)
                                {
                                    throw new PdfException(ErrInvalidXml, "Invalid XML markup.");
                                }
                                _rawEnd = _position;
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                if (TextBuffer[_position - 2] == '/')
                                {
                                    HandleEmptyElement();
                                }
                                else
                                {
                                    StartElement(false);
                                }
                                _state = StateAfterElement;
                                break;
                            case '\'':
                                _state = StateSingleQuotedValue;
                                _tokenStart = _position;
                                break;
                            case '"':
                                _state = StateDoubleQuotedValue;
                                _tokenStart = _position;
                                break;
                            // A value that begins with an entity starts with an empty builder,
                            // since there is no literal text before it.
                            case '&':
                                _state = StateUnquotedEntity;
                                _entityStart = _position;
                                _attrHasEntities = true;
                                _valueBuilder.SetLength(0);
                                break;
                            default:
                                _tokenStart = _position - 1;
                                _state = StateUnquotedValue;
                                break;
                        }
                        break;
                    // An unquoted value runs to whitespace or '>'. For <a b=c/>, the '/' before
                    // '>' is excluded, so the value is "c" and the element is reported as empty.
                    case StateUnquotedValue:
                        while (true)
                        {
                            bool isEnd = c == '>';
                            if (c == '&')
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _state = StateUnquotedEntity;
                                _entityStart = _position;
                                break;
                            }
                            if ((_charClasses[c] & CharWhitespace) != 0 | isEnd)
                            {
                                _tokenEnd = _position - 1;
                                // The '/' check is made at the '>' only, so a '/' followed by
                                // whitespace stays part of the value.
                                bool selfClosing = TextBuffer[_position - 2] == '/';
                                if (isEnd & selfClosing)
                                {
                                    _tokenEnd = _position - 2;
                                }
                                _rawEnd = _position;
                                EndAttribute();
                                if (isEnd)
                                {
                                    _textStart = _position;
                                    if (selfClosing)
                                    {
                                        HandleEmptyElement();
                                    }
                                    else
                                    {
                                        StartElement(false);
                                    }
                                    _state = StateAfterElement;
                                }
                                else
                                {
                                    _state = StateInTag;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Reads a single-quoted value up to the closing quote. With
                    // _treatEntityAsText, '&' is kept literally.
                    case StateSingleQuotedValue:
                        while (true)
                        {
                            if (c == '&' && !_treatEntityAsText)
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateSingleQuotedEntity;
                                break;
                            }
                            if (c == '\'')
                            {
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                _state = StateInTag;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Reads a double-quoted value up to the closing quote; it mirrors the
                    // single-quoted state.
                    case StateDoubleQuotedValue:
                        while (true)
                        {
                            if (c == '"')
                            {
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                _state = StateInTag;
                                break;
                            }
                            if (c == '&' && !_treatEntityAsText)
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateDoubleQuotedEntity;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    // Reads the name of an end tag, then waits past whitespace for the first other
                    // character, which closes the element.
                    case StateEndTag:
                    case StateEndTagName:
                        if (_state == StateEndTag)
                        {
                            // A character after "</" that cannot start a name, as in "</ x>",
                            // makes the "</" text again.
                            if (TextBuffer[_position - 2] == '/' && (_charClasses[c] & CharNameStart) == 0)
                            {
                                _textStart--;
                                _state = StateText;
                                _position--;
                                break;
                            }
                            while ((_charClasses[c] & CharName) != 0)
                            {
                                if (_position == end)
                                {
                                    return;
                                }
                                c = TextBuffer[_position++];
                            }
                            _state = StateEndTagName;
                            _tokenEnd = _position - 1;
                        }
                        // Whitespace between the end tag name and '>' is skipped while staying in
                        // StateEndTagName.
                        if ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            break;
                        }
                        _rawEnd = _position;
                        EndElement(false);
                        // The element is closed at the first non-whitespace character. Anything
                        // other than '>' leads to StateEndTagTail.
                        _state = (c != '>') ? StateEndTagTail : StateAfterElement;
                        break;
                    // Reached when an end tag name is followed by something other than whitespace
                    // or '>', as in "</a x>", after the element has been closed. Validating
                    // parsers throw at the next character; otherwise characters are skipped up to
                    // '>'.
                    case StateEndTagTail:
                        if (_validate)
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid XML markup.");
                        }
                        if (c == '>')
                        {
                            _state = StateText;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Same state machine as Process, with identical states, index arithmetic and resumption
        /// rules. Only the self-closing element and end-tag steps are awaited. Any change to one
        /// copy must be made in the other so sync and async parsing stay equal.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessAsync(int end)
        {
            while (true)
            {
                if (_resetRequested)
                {
                    ResetParser();
                    return;
                }
                if (_position == end)
                {
                    return;
                }
                // From here on, each case mirrors the one in Process with the same name. Comments
                // there describe the rules and examples.
                char c = TextBuffer[_position];
                _position++;
                switch (_state)
                {
                    case StateAfterElement:
                    case StateText:
                        if (_state == StateAfterElement)
                        {
                            while ((_charClasses[c] & CharWhitespace) != 0)
                            {
                                if (_position == end)
                                {
                                    return;
                                }
                                c = TextBuffer[_position++];
                            }
                            if (c == '<' || !_preserveWhitespace)
                            {
                                _rawEnd = _position - 1;
                                _textEnd = _position - 1;
                                _tokenStart = _position - 1;
                                FlushText(ModeWhitespace);
                            }
                            _state = StateText;
                        }
                        while (true)
                        {
                            if (c == '&' && !_treatEntityAsText)
                            {
                                _textEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateTextEntity;
                                break;
                            }
                            if (c == '<')
                            {
                                _rawEnd = _position - 1;
                                _textEnd = _position - 1;
                                _tokenStart = _position;
                                FlushText(ModeTrailing);
                                _state = StateTagOpen;
                                _markupFound = true;
                                if (!_attributesAsEvents)
                                {
                                    Attributes = new App.Core.ObjectList();
                                }
                                break;
                            }
                            if (c == '\n' && _trimWhitespace)
                            {
                                _rawEnd = _position;
                                _textEnd = _position;
                                FlushText(ModeLine);
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateTextEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                FlushText(EmitText);
                                string value = ResolveEntity(c);
                                _textEnd = _position;
                                EmitEntityText(value);
                                _state = StateText;
                                if (c != ';')
                                {
                                    _textStart--;
                                    _position--;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateUnquotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                if (_tokenEnd > _tokenStart)
                                {
                                    _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                }
                                _valueBuilder.Append(text);
                                _state = StateUnquotedValue;
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateSingleQuotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                _valueBuilder.Append(text);
                                _tokenStart = _tokenEnd = _entityEnd;
                                _state = StateSingleQuotedValue;
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateDoubleQuotedEntity:
                        while (true)
                        {
                            if ((_charClasses[c] & CharName) == 0 && c != '#')
                            {
                                _rawEnd = _position;
                                _entityEnd = _position - 1;
                                string text = ResolveEntity(c);
                                _valueBuilder.Append(GetTextRange(_tokenStart, _tokenEnd));
                                _valueBuilder.Append(text);
                                _tokenStart = _tokenEnd = _entityEnd;
                                _state = StateDoubleQuotedValue;
                                if (c != ';')
                                {
                                    _position--;
                                }
                                else
                                {
                                    _tokenStart = _position;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateProcessingInstruction:
                        while (true)
                        {
                            if (c == '>' && TextBuffer[_position - 2] == '?')
                            {
                                _rawEnd = _position;
                                _tokenEnd = _position - 2;
                                HandleDeclaration();
                                _state = StateAfterElement;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateCommentStart:
                        if (c == '-')
                        {
                            _tokenStart = _position;
                            _state = StateComment;
                        }
                        else
                        {
                            _state = StateDoctype;
                        }
                        break;
                    case StateComment:
                        while (c != '-')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateCommentDash;
                        break;
                    case StateCommentDash:
                        _state = c == '-' ? StateCommentEnd : StateComment;
                        break;
                    case StateCommentEnd:
                        if (_htmlComments)
                        {
                            if (c == '-')
                            {
                                _state = StateCommentStart;
                                break;
                            }
                            if (char.IsWhiteSpace(c))
                            {
                                if (TextBuffer[_position - 3] == '-' && TextBuffer[_position - 2] == '-')
                                {
                                    _rawEnd = _position;
                                    _tokenEnd = _position - 3;
                                    HandleComment();
                                }
                                break;
                            }
                        }
                        if (c != '>')
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid XML: extra characters in comment declaration.");
                        }
                        _rawEnd = _position;
                        _tokenEnd = _position - 3;
                        HandleComment();
                        _textStart = _position;
                        _state = StateAfterElement;
                        break;
                    case StateCDataStart:
                        while (true)
                        {
                            if (c == '[')
                            {
                                _state = StateCData;
                                _textStart = _position;
                                _tokenEnd = _position - 1;
                                break;
                            }
                            if (c == '>' && TextBuffer[_position - 2] == ']')
                            {
                                _rawEnd = _position;
                                _tokenEnd = _position - 2;
                                HandleCData();
                                _state = StateText;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateCData:
                        while (true)
                        {
                            if (c == '>' && TextBuffer[_position - 2] == ']' && TextBuffer[_position - 3] == ']')
                            {
                                _rawEnd = _position;
                                _textEnd = _position - 3;
                                HandleCData();
                                _state = StateText;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateDeclaration:
                        if (c == '-')
                        {
                            _state = StateCommentStart;
                        }
                        else if (c == '>')
                        {
                            _textStart = _position;
                            _state = StateAfterElement;
                        }
                        else if (c == '[')
                        {
                            _tokenStart = _position;
                            _state = StateCDataStart;
                        }
                        else
                        {
                            _state = StateDoctype;
                        }
                        break;
                    case StateDoctype:
                        while (_state == StateDoctype)
                        {
                            switch (c)
                            {
                                case '>':
                                    _rawEnd = _position;
                                    _tokenEnd = _position - 1;
                                    HandleDoctype();
                                    _state = StateAfterElement;
                                    break;
                                case '[':
                                    _state = StateDoctypeSubset;
                                    break;
                                case '"':
                                    _state = StateDoctypeDoubleQuote;
                                    break;
                                case '\'':
                                    _state = StateDoctypeSingleQuote;
                                    break;
                                default:
                                    if (_position == end)
                                    {
                                        return;
                                    }
                                    c = TextBuffer[_position++];
                                    break;
                            }
                        }
                        break;
                    case StateDoctypeSubset:
                        while (c != ']')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    case StateDoctypeSingleQuote:
                        while (c != '\'')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    case StateDoctypeDoubleQuote:
                        while (c != '"')
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _state = StateDoctype;
                        break;
                    case StateTagOpen:
                    case StateTagName:
                        if (_state == StateTagOpen)
                        {
                            _elementOffset = _position - 2;
                            if ((_charClasses[c] & CharNameStart) == 0 && c != '/' && c != '?' && c != '!')
                            {
                                _textStart = _position - 2;
                                _state = StateText;
                                _position--;
                                if (!IsLenient() && _validateLessThan && TextBuffer[_position - 1] == '<')
                                {
                                    throw new PdfException(ErrInvalidXml, "Unescaped character < in the XML");
                                }
                                break;
                            }
                            _state = StateTagName;
                        }
                        while ((_charClasses[c] & CharName) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _rawEnd = _position;
                        if (c == '!')
                        {
                            _tokenStart = _position;
                            FlushText(EmitText);
                            _state = StateDeclaration;
                            break;
                        }
                        if (c == '?')
                        {
                            _tokenStart = _position;
                            FlushText(EmitText);
                            _state = StateProcessingInstruction;
                            break;
                        }
                        if (c == '/' && TextBuffer[_position - 2] == '<')
                        {
                            _state = StateEndTag;
                            _tokenStart = _position;
                            break;
                        }
                        if (_inScript)
                        {
                            _textStart--;
                            _state = StateText;
                            _position--;
                            break;
                        }
                        _tokenEnd = _position - 1;
                        BeginElement();
                        if (c == '>')
                        {
                            _textStart = _position;
                            if (TextBuffer[_position - 2] == '/')
                            {
                                // Self-closing elements use the awaited variant here, while
                                // ordinary start tags still go through the synchronous
                                // StartElement.
                                await HandleEmptyElementAsync();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                        }
                        else
                        {
                            _state = StateInTag;
                        }
                        break;
                    case StateInTag:
                        while ((_charClasses[c] & CharWhitespace) != 0 || c == '/')
                        {
                            _textStart = _position;
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        if (c == '>')
                        {
                            _rawEnd = _position;
                            _textStart = _position;
                            if (TextBuffer[_position - 2] == '/')
                            {
                                await HandleEmptyElementAsync();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                            break;
                        }
                        if (!IsLenient() && (_charClasses[c] & CharNameStart) == 0)
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid character " + c.ToString() + " used as the Attribute Name");
                        }
                        _tokenStart = _position - 1;
                        _state = StateAttrName;
                        break;
                    case StateAttrName:
                        while (true)
                        {
                            bool isSpace = (_charClasses[c] & CharWhitespace) != 0;
                            bool isEnd = c == '>';
                            bool isEquals = c == '=';
                            bool isSlash = c == '/';
                            if (isSpace | isEnd | isEquals | isSlash)
                            {
                                _tokenEnd = _position - 1;
                                EndAttributeName();
                                if (isSpace)
                                {
                                    _state = StateAfterAttrName;
                                    _tokenStart = _position;
                                }
                                else if (isEquals)
                                {
                                    _state = StateAttrValueStart;
                                }
                                else
                                {
                                    _tokenEnd = _position - 1;
                                    EndAttribute();
                                    if (isEnd)
                                    {
                                        _textStart = _position;
                                        if (TextBuffer[_position - 2] == '/')
                                        {
                                            await HandleEmptyElementAsync();
                                        }
                                        else
                                        {
                                            StartElement(false);
                                        }
                                        _state = StateAfterElement;
                                    }
                                    else
                                    {
                                        _state = StateAfterAttrName;
                                    }
                                }
                                break;
                            }
                            if (!IsLenient() && (_charClasses[c] & CharName) == 0)
                            {
                                throw new PdfException(ErrInvalidXml, "Invalid character " + c.ToString() + " used as the Attribute Name");
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateAfterAttrName:
                        while ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        _tokenStart = _position - 1;
                        if (c == '=')
                        {
                            _state = StateAttrValueStart;
                        }
                        else if (c == '>')
                        {
                            _rawEnd = _position;
                            _tokenEnd = _position - 1;
                            EndAttribute();
                            if (TextBuffer[_position - 2] == '/')
                            {
                                await HandleEmptyElementAsync();
                            }
                            else
                            {
                                StartElement(false);
                            }
                            _state = StateAfterElement;
                        }
                        else
                        {
                            _tokenEnd = _position - 1;
                            EndAttribute();
                            _tokenStart = _position - 1;
                            _state = StateAttrName;
                        }
                        break;
                    case StateAttrValueStart:
                        while ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        switch (c)
                        {
                            case '>':
                                if (_validate)
                                {
                                    throw new PdfException(ErrInvalidXml, "Invalid XML markup.");
                                }
                                _rawEnd = _position;
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                if (TextBuffer[_position - 2] == '/')
                                {
                                    await HandleEmptyElementAsync();
                                }
                                else
                                {
                                    StartElement(false);
                                }
                                _state = StateAfterElement;
                                break;
                            case '\'':
                                _state = StateSingleQuotedValue;
                                _tokenStart = _position;
                                break;
                            case '"':
                                _state = StateDoubleQuotedValue;
                                _tokenStart = _position;
                                break;
                            case '&':
                                _state = StateUnquotedEntity;
                                _entityStart = _position;
                                _attrHasEntities = true;
                                _valueBuilder.SetLength(0);
                                break;
                            default:
                                _tokenStart = _position - 1;
                                _state = StateUnquotedValue;
                                break;
                        }
                        break;
                    case StateUnquotedValue:
                        while (true)
                        {
                            bool isEnd = c == '>';
                            if (c == '&')
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _state = StateUnquotedEntity;
                                _entityStart = _position;
                                break;
                            }
                            if ((_charClasses[c] & CharWhitespace) != 0 | isEnd)
                            {
                                _tokenEnd = _position - 1;
                                bool selfClosing = TextBuffer[_position - 2] == '/';
                                if (isEnd & selfClosing)
                                {
                                    _tokenEnd = _position - 2;
                                }
                                _rawEnd = _position;
                                EndAttribute();
                                if (isEnd)
                                {
                                    _textStart = _position;
                                    if (selfClosing)
                                    {
                                        await HandleEmptyElementAsync();
                                    }
                                    else
                                    {
                                        StartElement(false);
                                    }
                                    _state = StateAfterElement;
                                }
                                else
                                {
                                    _state = StateInTag;
                                }
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateSingleQuotedValue:
                        while (true)
                        {
                            if (c == '&' && !_treatEntityAsText)
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateSingleQuotedEntity;
                                break;
                            }
                            if (c == '\'')
                            {
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                _state = StateInTag;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateDoubleQuotedValue:
                        while (true)
                        {
                            if (c == '"')
                            {
                                _tokenEnd = _position - 1;
                                EndAttribute();
                                _state = StateInTag;
                                break;
                            }
                            if (c == '&' && !_treatEntityAsText)
                            {
                                if (!_attrHasEntities)
                                {
                                    _attrHasEntities = true;
                                    _valueBuilder.SetLength(0);
                                }
                                _tokenEnd = _position - 1;
                                _entityStart = _position;
                                _state = StateDoubleQuotedEntity;
                                break;
                            }
                            if (_position == end)
                            {
                                return;
                            }
                            c = TextBuffer[_position++];
                        }
                        break;
                    case StateEndTag:
                    case StateEndTagName:
                        if (_state == StateEndTag)
                        {
                            if (TextBuffer[_position - 2] == '/' && (_charClasses[c] & CharNameStart) == 0)
                            {
                                _textStart--;
                                _state = StateText;
                                _position--;
                                break;
                            }
                            while ((_charClasses[c] & CharName) != 0)
                            {
                                if (_position == end)
                                {
                                    return;
                                }
                                c = TextBuffer[_position++];
                            }
                            _state = StateEndTagName;
                            _tokenEnd = _position - 1;
                        }
                        if ((_charClasses[c] & CharWhitespace) != 0)
                        {
                            break;
                        }
                        _rawEnd = _position;
                        // The awaited counterpart of EndElement. The element must be closed before
                        // the state changes, as in Process.
                        await EndElementAsync(false);
                        _state = (c != '>') ? StateEndTagTail : StateAfterElement;
                        break;
                    case StateEndTagTail:
                        if (_validate)
                        {
                            throw new PdfException(ErrInvalidXml, "Invalid XML markup.");
                        }
                        if (c == '>')
                        {
                            _state = StateText;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the shared table the first time this instance customizes name characters. Later
        /// calls see that the arrays already differ and do nothing.
        /// </summary>
        private void EnsureOwnCharClasses()
        {
            if (this._charClasses == XmlStreamParser.CharClassTable)
            {
                this._charClasses = new byte[XmlStreamParser.CharClassTable.Length];
                Array.Copy(XmlStreamParser.CharClassTable, 0, this._charClasses, 0, XmlStreamParser.CharClassTable.Length);
            }
        }

        /// <summary>
        /// Receives character data: text runs, resolved entities, and text with trailing whitespace
        /// removed. It is forwarded to the handler's SetTitle when a handler is present.
        /// </summary>
        public virtual void OnText(string text)
        {
            if (_handler != null)
            {
                _handler.SetTitle(text);
            }
        }

        /// <summary>
        /// Called from EndAttribute for each xmlns attribute while validating, with an empty prefix
        /// for a default declaration.
        /// </summary>
        public virtual void OnNamespace(string prefix, string uri)
        {
            if (_handler != null)
            {
                _handler.SetEncryptionKey(prefix, uri);
            }
        }

        /// <summary>
        /// Called once for each declaration in an element's scope when that element closes while
        /// validating.
        /// </summary>
        public virtual void OnNamespaceEnd(string uri)
        {
            if (_handler != null)
            {
                _handler.SetKeywords(uri);
            }
        }

        /// <summary>
        /// Receives whitespace that was skipped after a tag or split off the end of a text run.
        /// </summary>
        public virtual void OnWhitespace(string text)
        {
            if (_handler != null)
            {
                _handler.SetCreator(text);
            }
        }

        /// <summary>
        /// Lets the handler replace an entity's text. The value is passed in a one-element array
        /// that the handler may overwrite, and the builder is refilled from it, so ResolveEntity
        /// returns whatever the handler left there.
        /// </summary>
        public virtual void OnEntity(string name, App.Core.TextBuilder value)
        {
            if (_handler != null)
            {
                string[] array = new string[]
                {
                    value.GetString()
                };
                _handler.SetCategories(name, array);
                value.SetLength(0);
                value.Append(array[0]);
            }
        }

        /// <summary>
        /// Receives the namespace URI (an empty string when neither validating nor building a DOM),
        /// the element name, the name exactly as written, and whether the tag was self-closing.
        /// </summary>
        public virtual void OnStartElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
        {
            if (_handler != null)
            {
                _handler.SetPermissions(namespaceUri, localName, qualifiedName, isEmpty);
            }
        }

        /// <summary>
        /// Receives the same arguments as OnStartElement, for the element being closed.
        /// </summary>
        public virtual void OnEndElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
        {
            if (_handler != null)
            {
                _handler.SetAuthorInfo(namespaceUri, localName, qualifiedName, isEmpty);
            }
        }

        public async virtual System.Threading.Tasks.Task OnStartElementAsync(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
        {
            if (_handler != null)
            {
                 _handler.SetAuthorInfo(namespaceUri, localName, qualifiedName, isEmpty);
            }
        }

        /// <summary>
        /// Receives name/value pairs when _attributesAsEvents is set. This version does nothing
        /// with them, so a subclass must override it to see them.
        /// </summary>
        public virtual void OnProcessingInstruction(string name, string value)
        {
            var _ = _handler;
        }

        /// <summary>
        /// Receives the body of a &lt;?...?&gt; construct without its delimiters. Unless
        /// _attributesAsEvents is set, its pseudo-attributes are in Attributes during the call.
        /// </summary>
        public virtual void OnDeclaration(string text)
        {
            if (_handler != null)
            {
                _handler.SetLanguage(text);
            }
        }

        /// <summary>
        /// Receives the text between "&lt;!--" and "--&gt;", spaces included.
        /// </summary>
        public virtual void OnComment(string text)
        {
            if (_handler != null)
            {
                _handler.SetSubject(text);
            }
        }

        /// <summary>
        /// Receives the section name, "CDATA" for a real CDATA section, and its content.
        /// </summary>
        public virtual void OnCData(string name, string text)
        {
            if (_handler != null)
            {
                _handler.SetCustomProperty(name, text);
            }
        }

        /// <summary>
        /// Receives the text between "&lt;!" and the closing '&gt;', quoted strings and subset
        /// included.
        /// </summary>
        public virtual void OnDoctype(string text)
        {
            if (_handler != null)
            {
                _handler.SetProducer(text);
            }
        }

        /// <summary>
        /// Called instead of throwing when bits in _flags allow an unknown element or attribute
        /// prefix.
        /// </summary>
        public override void OnError(int code, string message)
        {
            if (_handler != null)
            {
                _handler.SetVersion(code, message);
            }
        }
    }
}
