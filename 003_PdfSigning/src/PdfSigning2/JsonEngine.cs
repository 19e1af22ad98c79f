using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// The JSON parser behind JsonWriter and the JWK reader. Input is tokenized by
	/// System.Text.Json's Utf8JsonReader as it arrives (ParseChars, then Flush), and turned into
	/// events for the owner and, when BuildDom is set, into a tree of NavigableNode elements under
	/// a root named "json". Object members are named elements; array items are unnamed, reached by
	/// position ("/json/list/[2]"). An element's Rank holds its value type: 0 object, 1 array,
	/// 2 string, 3 number, 4 boolean, 5 null. Paths are XPath-like ("/json/a/b", relative ones
	/// from the current element) or JSONPath ("$.a.b[0]"), as XPathNotation says. The tree can be
	/// edited at the current element and written back out (GetOutput, GetPrettyOutput).
	/// Events go to an owner that is an IBookmarkTree: ExpandAll and CollapseAll start and end a
	/// document, AddBookmark and RemoveBookmark start and end an element (by name),
	/// SelectBookmark passes an element's text, SetBookmarkLevel an error.
	/// </summary>
	internal class JsonEngine
	{
		// The value types, as JsonWriter numbers them.
		internal const int TypeObject = 0;
		internal const int TypeArray = 1;
		internal const int TypeString = 2;
		internal const int TypeNumber = 3;
		internal const int TypeBool = 4;
		internal const int TypeNull = 5;
		internal const int TypeRaw = 6;

		private const int InvalidJsonCode = 203;
		private const int InvalidPathCode = 202;

		/// <summary>
		/// The elements open while parsing: name (an array item's is "[n]" when indexes are
		/// tracked) and value type of each level.
		/// </summary>
		internal class NameStack
		{
			internal readonly List<string> Names = new List<string>();
			internal readonly List<int> Types = new List<int>();
			internal readonly List<int> Items = new List<int>();

			public int GetCount() { return Names.Count; }
			public string GetStringAt(int level) { return Names[level]; }
			public int GetIntAt(int level) { return Types[level]; }
		}

		private readonly IBookmarkTree owner;
		private readonly object syncRoot;

		private bool buildDom = true;
		private bool cacheContent = true;
		private bool decodeStrings = true;
		private bool ignoreExtraChars = true;
		private bool fireEventsOnBrackets;
		private bool fireEventsForXml;
		private bool xpathZeroBased;
		private bool trackNameStackIndexes;
		private bool fireEndElementBeforeStackUpdate;
		private bool showXTextForComplex = true;
		private bool escapeForwardSlashes = true;
		private bool relaxedParsing;
		private int stringOptions;
		private int xpathNotation;
		private int inputFormat;
		private string recordStartDelimiter = "";
		private string recordEndDelimiter = "";

		// Parse state.
		private Encoder encoder = Encoding.UTF8.GetEncoder();
		private byte[] pending = new byte[0];
		private JsonReaderState readerState;
		private bool started;
		private bool finished;
		private long consumed;
		private string pendingName;
		private readonly NameStack stack = new NameStack();
		private readonly List<NavigableNode> openNodes = new List<NavigableNode>();

		private NavigableNode root;
		private NavigableNode current;

		public JsonEngine(object owner, object syncRoot)
		{
			this.owner = owner as IBookmarkTree;
			this.syncRoot = syncRoot ?? new object();
		}

		#region Options

		public bool GetBuildDom() { return buildDom; }
		public void SetBuildDom(bool value) { buildDom = value; }

		/// <summary>With CacheContent off the tree keeps its structure but not the values.</summary>
		public bool GetCacheContent() { return cacheContent; }
		public void SetCacheContent(bool value) { cacheContent = value; }

		/// <summary>Whether string escapes are decoded; otherwise strings keep them as written.</summary>
		public bool GetDecodeStrings() { return decodeStrings; }
		public void SetDecodeStrings(bool value) { decodeStrings = value; }

		/// <summary>Whether text after a complete single document is ignored rather than an error.</summary>
		public bool GetIgnoreExtraChars() { return ignoreExtraChars; }
		public void SetIgnoreExtraChars(bool value) { ignoreExtraChars = value; }

		/// <summary>Relaxed parsing accepts comments and trailing commas.</summary>
		public void SetRelaxedParsing(bool value) { relaxedParsing = value; }

		/// <summary>With this set, the brackets of objects and arrays are passed as text events.</summary>
		public bool GetFireEventsOnBrackets() { return fireEventsOnBrackets; }
		public void SetFireEventsOnBrackets(bool value) { fireEventsOnBrackets = value; }

		/// <summary>With this set, array items are reported under their array's name, as repeated XML elements are.</summary>
		public bool GetFireEventsForXml() { return fireEventsForXml; }
		public void SetFireEventsForXml(bool value) { fireEventsForXml = value; }

		public bool GetXPathZeroBased() { return xpathZeroBased; }
		public void SetXPathZeroBased(bool value) { xpathZeroBased = value; }

		public bool GetTrackNameStackIndexes() { return trackNameStackIndexes; }
		public void SetTrackNameStackIndexes(bool value) { trackNameStackIndexes = value; }

		/// <summary>With this set, an element's end event comes before it leaves the name stack.</summary>
		public bool GetFireEndElementBeforeStackUpdate() { return fireEndElementBeforeStackUpdate; }
		public void SetFireEndElementBeforeStackUpdate(bool value) { fireEndElementBeforeStackUpdate = value; }

		/// <summary>Whether the text of an object or array element is its JSON text (else empty).</summary>
		public bool GetShowXTextForComplex() { return showXTextForComplex; }
		public void SetShowXTextForComplex(bool value) { showXTextForComplex = value; }

		public void SetEscapeForwardSlashes(bool value) { escapeForwardSlashes = value; }

		/// <summary>0 gives a string element's text as written, with its quotes; any other value its content.</summary>
		public int GetStringOptions() { return stringOptions; }
		public void SetStringOptions(int value) { stringOptions = value; }
		public void SetMode(int value) { SetStringOptions(value); }

		/// <summary>0 takes a path starting with "$" (or holding ['...']) as JSONPath and any other as XPath; 1 always XPath; 2 always JSONPath.</summary>
		public int GetXPathNotation() { return xpathNotation; }
		public void SetXPathNotation(int value) { xpathNotation = value; }

		/// <summary>0 one document, 1 a sequence of documents, 2 one document per line.</summary>
		public int GetInputFormat() { return inputFormat; }
		public void SetInputFormat(int value) { inputFormat = value; }

		/// <summary>Text around each record of a sequence (such as RFC 7464's RS); it is skipped.</summary>
		public string GetRecordStartDelimiter() { return recordStartDelimiter; }
		public void SetRecordStartDelimiter(string value) { recordStartDelimiter = value ?? ""; }
		public string GetRecordEndDelimiter() { return recordEndDelimiter; }
		public void SetRecordEndDelimiter(string value) { recordEndDelimiter = value ?? ""; }

		#endregion

		#region Parsing

		/// <summary>Clears the parse state, the tree and the current element; options stay.</summary>
		public void Reset()
		{
			lock (syncRoot)
			{
				encoder = Encoding.UTF8.GetEncoder();
				pending = new byte[0];
				readerState = default(JsonReaderState);
				started = false;
				finished = false;
				consumed = 0;
				pendingName = null;
				stack.Names.Clear();
				stack.Types.Clear();
				stack.Items.Clear();
				openNodes.Clear();
				root = null;
				current = null;
			}
		}

		public void Dispose()
		{
			Reset();
		}

		/// <summary>Parses a whole document (or sequence) given as text.</summary>
		public void ParseText(string text)
		{
			Reset();
			char[] chars = (text ?? "").ToCharArray();
			ParseChars(chars, 0, chars.Length);
			Flush();
		}

		public void Parse(string text)
		{
			ParseText(text);
		}

		/// <summary>Parses the next piece of input; what is not complete yet waits for more.</summary>
		public void ParseChars(char[] chars, int offset, int count)
		{
			lock (syncRoot)
			{
				if (inputFormat != 0)
				{
					string text = StripRecordDelimiters(new string(chars, offset, count));
					chars = text.ToCharArray();
					offset = 0;
					count = chars.Length;
				}
				byte[] bytes = new byte[encoder.GetByteCount(chars, offset, count, false)];
				encoder.GetBytes(chars, offset, count, bytes, 0, false);
				Append(bytes);
				Read(false);
			}
		}

		/// <summary>Parses what is left of the input as its end.</summary>
		public void Flush()
		{
			lock (syncRoot)
			{
				byte[] bytes = new byte[encoder.GetByteCount(new char[0], 0, 0, true)];
				encoder.GetBytes(new char[0], 0, 0, bytes, 0, true);
				Append(bytes);
				Read(true);
				if (started && stack.GetCount() > 0)
				{
					Fail("Unexpected end of JSON data.");
				}
				if (started)
				{
					if (owner != null) owner.CollapseAll();
					started = false;
				}
				if (root != null && current == null)
				{
					current = root;
				}
			}
		}

		/// <summary>The number of input bytes taken so far.</summary>
		public int GetPosition()
		{
			return (int)consumed;
		}

		public NameStack GetStack()
		{
			return stack;
		}

		/// <summary>The XPath of the element being parsed.</summary>
		public string GetElementXPath()
		{
			StringBuilder path = new StringBuilder();
			for (int i = 0; i < stack.GetCount(); i++)
			{
				string name = stack.Names[i];
				if (i > 0 && stack.Types[i - 1] == TypeArray)
				{
					name = "[" + stack.Items[i - 1] + "]";
				}
				path.Append('/').Append(name);
			}
			return path.ToString();
		}

		private string StripRecordDelimiters(string text)
		{
			if (recordStartDelimiter.Length > 0)
			{
				text = text.Replace(recordStartDelimiter, " ");
			}
			if (recordEndDelimiter.Length > 0)
			{
				text = text.Replace(recordEndDelimiter, " ");
			}
			return text;
		}

		private void Append(byte[] bytes)
		{
			if (bytes.Length == 0 || finished)
			{
				return;
			}
			byte[] joined = new byte[pending.Length + bytes.Length];
			Buffer.BlockCopy(pending, 0, joined, 0, pending.Length);
			Buffer.BlockCopy(bytes, 0, joined, pending.Length, bytes.Length);
			pending = joined;
		}

		private void Read(bool final)
		{
			if (finished)
			{
				pending = new byte[0];
				return;
			}
			if (!started)
			{
				readerState = new JsonReaderState(new JsonReaderOptions {
					CommentHandling = relaxedParsing ? JsonCommentHandling.Skip : JsonCommentHandling.Disallow,
					AllowTrailingCommas = relaxedParsing,
					AllowMultipleValues = inputFormat != 0
				});
			}
			Utf8JsonReader reader = new Utf8JsonReader(pending, final, readerState);
			try
			{
				while (reader.Read())
				{
					if (!started)
					{
						started = true;
						if (owner != null) owner.ExpandAll();
					}
					Handle(ref reader);
					// A single document ends with its root; what follows is ignored when asked.
					if (inputFormat == 0 && stack.GetCount() == 0 && ignoreExtraChars)
					{
						finished = true;
						break;
					}
				}
			}
			catch (JsonException ex)
			{
				Fail(ex.Message);
			}
			int used = (int)reader.BytesConsumed;
			consumed += used;
			readerState = reader.CurrentState;
			byte[] rest = new byte[finished ? 0 : pending.Length - used];
			Buffer.BlockCopy(pending, used, rest, 0, rest.Length);
			pending = rest;
		}

		private void Fail(string message)
		{
			if (owner != null) owner.SetBookmarkLevel(InvalidJsonCode, message);
			throw new EngineException(InvalidJsonCode, "Invalid JSON data: " + message);
		}

		private void Handle(ref Utf8JsonReader reader)
		{
			switch (reader.TokenType)
			{
				case JsonTokenType.PropertyName:
					pendingName = reader.GetString();
					break;
				case JsonTokenType.StartObject:
					Open(TypeObject, "", "{");
					break;
				case JsonTokenType.StartArray:
					Open(TypeArray, "", "[");
					break;
				case JsonTokenType.EndObject:
					Close("}");
					break;
				case JsonTokenType.EndArray:
					Close("]");
					break;
				case JsonTokenType.String:
					{
						string value = decodeStrings ? reader.GetString() : Encoding.UTF8.GetString(reader.ValueSpan);
						NavigableNode node = Open(TypeString, value, null);
						if (node != null) node.Flagged = !decodeStrings;
						Close(null);
						break;
					}
				case JsonTokenType.Number:
					Open(TypeNumber, Encoding.UTF8.GetString(reader.ValueSpan), null);
					Close(null);
					break;
				case JsonTokenType.True:
					Open(TypeBool, "true", null);
					Close(null);
					break;
				case JsonTokenType.False:
					Open(TypeBool, "false", null);
					Close(null);
					break;
				case JsonTokenType.Null:
					Open(TypeNull, "null", null);
					Close(null);
					break;
			}
		}

		/// <summary>Starts an element: it joins the stack and, with a tree, its parent.</summary>
		private NavigableNode Open(int type, string value, string bracket)
		{
			string name;
			bool inArray = stack.GetCount() > 0 && stack.Types[stack.GetCount() - 1] == TypeArray;
			if (stack.GetCount() == 0)
			{
				name = "json";
			}
			else if (inArray)
			{
				int item = ++stack.Items[stack.GetCount() - 1];
				name = trackNameStackIndexes ? "[" + item + "]" : "";
			}
			else
			{
				name = pendingName ?? "";
			}
			pendingName = null;
			stack.Names.Add(name);
			stack.Types.Add(type);
			stack.Items.Add(0);

			NavigableNode node = null;
			if (buildDom && inputFormat == 0)
			{
				NavigableNode parent = openNodes.Count > 0 ? openNodes[openNodes.Count - 1] : null;
				node = new NavigableNode(parent, inArray ? "" : name, parent == null ? 0 : parent.GetChildCount());
				node.Rank = type;
				node.SetDepth(stack.GetCount() - 1);
				if (cacheContent && type >= TypeString)
				{
					node.SetValue(value);
				}
				if (parent == null)
				{
					root = node;
				}
				else
				{
					parent.AppendChild(node);
				}
			}
			openNodes.Add(node);

			if (owner != null)
			{
				string eventName = inArray && fireEventsForXml ? stack.Names[stack.GetCount() - 2] : name;
				owner.AddBookmark(eventName);
				if (type >= TypeString)
				{
					owner.SelectBookmark(value);
				}
				else if (fireEventsOnBrackets)
				{
					owner.SelectBookmark(bracket);
				}
			}
			return node;
		}

		/// <summary>Ends the innermost element.</summary>
		private void Close(string bracket)
		{
			int level = stack.GetCount() - 1;
			if (level < 0)
			{
				return;
			}
			string name = stack.Names[level];
			if (level > 0 && fireEventsForXml && stack.Types[level - 1] == TypeArray)
			{
				name = stack.Names[level - 1];
			}
			if (owner != null && bracket != null && fireEventsOnBrackets)
			{
				owner.SelectBookmark(bracket);
			}
			if (owner != null && fireEndElementBeforeStackUpdate)
			{
				owner.RemoveBookmark(name);
			}
			stack.Names.RemoveAt(level);
			stack.Types.RemoveAt(level);
			stack.Items.RemoveAt(level);
			openNodes.RemoveAt(level);
			if (owner != null && !fireEndElementBeforeStackUpdate)
			{
				owner.RemoveBookmark(name);
			}
		}

		#endregion

		#region Navigation

		/// <summary>The current element of the tree.</summary>
		public NavigableNode Options
		{
			get { return current; }
		}

		private NavigableNode Resolve(string path)
		{
			if (root == null || StringHelper.IsNullOrEmpty(path))
			{
				return null;
			}
			try
			{
				bool jsonPath = xpathNotation == 2 || (xpathNotation == 0 && PathParser.IsPathExpression(path));
				if (jsonPath)
				{
					PathParser parser = new PathParser();
					parser.SetPath(path);
					return parser.HasNext() ? root.ResolveJsonPath(parser) : null;
				}
				PathSplitter tokens = new PathSplitter(path, "/");
				if (!tokens.HasMoreTokens())
				{
					return null;
				}
				if (path.StartsWith("/", StringComparison.Ordinal))
				{
					return root.ResolvePath(tokens, true, xpathZeroBased);
				}
				return current == null ? null : current.ResolvePath(tokens, false, xpathZeroBased);
			}
			catch (Exception ex) when (!(ex is EngineException))
			{
				return null;
			}
		}

		/// <summary>Makes the element at path the current one; a missing element is an error.</summary>
		public void PushBack(string path)
		{
			NavigableNode node = Resolve(path);
			if (node == null)
			{
				throw new EngineException(InvalidPathCode, "XPath does not exist: " + path);
			}
			current = node;
		}

		public void SetPath(string path)
		{
			PushBack(path);
		}

		/// <summary>Makes the element at path the current one when there is one, and tells whether there was.</summary>
		public bool IsStartDelimiter(string path)
		{
			NavigableNode node = Resolve(path);
			if (node == null)
			{
				return false;
			}
			current = node;
			return true;
		}

		public bool HasPath(string path)
		{
			return IsStartDelimiter(path);
		}

		/// <summary>Whether there is an element at path; the current element stays.</summary>
		public bool MatchesEndDelimiter(string path)
		{
			return Resolve(path) != null;
		}

		private NavigableNode Current()
		{
			if (current == null)
			{
				throw new EngineException(InvalidPathCode, "No current element.");
			}
			return current;
		}

		/// <summary>The path of the current element, in the notation in use.</summary>
		public string GetCurrentValue()
		{
			return PathOf(Current(), xpathNotation == 2);
		}

		/// <summary>The path of the current element's parent ("" at the root).</summary>
		public string GetLastToken()
		{
			NavigableNode parent = Current().GetParent();
			return parent == null ? "" : PathOf(parent, xpathNotation == 2);
		}

		/// <summary>The name of the current element ("" for an array item).</summary>
		public string GetPath()
		{
			return Current().GetName();
		}

		/// <summary>The depth of the current element; the root is 0.</summary>
		public int GetLevel()
		{
			return Current().GetDepth();
		}

		/// <summary>The value type of the current element.</summary>
		public int GetLineNumber()
		{
			return Current().Rank;
		}

		public int GetValueType()
		{
			return GetLineNumber();
		}

		/// <summary>Copies of the current element's children (name, value, depth).</summary>
		public ObjectList GetTokenInfo()
		{
			return Current().CloneChildren();
		}

		public ObjectList GetChildren()
		{
			return GetTokenInfo();
		}

		/// <summary>
		/// The text of the current element: a string's content (with its quotes and escapes when
		/// StringOptions is 0), a number or literal as written, or the JSON text of an object or
		/// array (empty when ShowXTextForComplex is off).
		/// </summary>
		public string GetRecordText()
		{
			NavigableNode node = Current();
			switch (node.Rank)
			{
				case TypeObject:
				case TypeArray:
					return showXTextForComplex ? Serialize(node, false) : "";
				case TypeString:
					return stringOptions == 0 ? Quote(node) : node.GetValue();
				default:
					return node.GetValue();
			}
		}

		public string GetText()
		{
			return GetRecordText();
		}

		/// <summary>The JSON text of the current element.</summary>
		public string ReadCurrentText()
		{
			return Serialize(Current(), false);
		}

		private string PathOf(NavigableNode node, bool jsonPath)
		{
			List<string> steps = new List<string>();
			for (NavigableNode n = node; n != null; n = n.GetParent())
			{
				NavigableNode parent = n.GetParent();
				if (parent == null)
				{
					steps.Insert(0, jsonPath ? "$" : "/" + n.GetName());
					break;
				}
				if (parent.Rank == TypeArray)
				{
					int index = 0;
					for (NavigableNode s = parent.GetFirstChild(); s != null && s != n; s = s.GetNextSibling())
					{
						index++;
					}
					steps.Insert(0, jsonPath ? "[" + index + "]" : "/[" + (xpathZeroBased ? index : index + 1) + "]");
				}
				else
				{
					steps.Insert(0, jsonPath ? "['" + n.GetName() + "']" : "/" + n.GetName());
				}
			}
			return string.Concat(steps);
		}

		#endregion

		#region Editing

		/// <summary>Removes the current element; its parent becomes current. The root is emptied instead.</summary>
		public void ClearInput()
		{
			NavigableNode node = Current();
			NavigableNode parent = node.GetParent();
			if (parent == null)
			{
				node.ClearChildren();
				node.SetValue("");
				return;
			}
			parent.RemoveChild(node);
			current = parent;
		}

		/// <summary>Renames the current element.</summary>
		public void AppendText(string name)
		{
			Current().SetName(name ?? "");
		}

		/// <summary>Replaces the current element's value with one of the given type.</summary>
		public void AppendRange(string value, int type)
		{
			NavigableNode node = Current();
			NavigableNode built = Build(node.GetName(), value, type);
			node.ClearChildren();
			node.Rank = built.Rank;
			node.Flagged = false;
			node.SetValue(built.GetValue());
			for (NavigableNode child = built.GetFirstChild(); child != null; )
			{
				NavigableNode next = child.GetNextSibling();
				built.RemoveChild(child);
				node.AppendChild(child);
				child = next;
			}
		}

		/// <summary>Inserts an unnamed value at position (0 before, 1 after, 2 first child, 3 last child of the current element).</summary>
		public void InsertValue(string value, int type, int position)
		{
			Insert(Build("", value, type), position);
		}

		/// <summary>Inserts a named value at position, as InsertValue.</summary>
		public void InsertNamedValue(string name, string value, int type, int position)
		{
			Insert(Build(name ?? "", value, type), position);
		}

		private void Insert(NavigableNode node, int position)
		{
			NavigableNode anchor = Current();
			if (!anchor.InsertRelative(node, position))
			{
				throw new EngineException(InvalidPathCode, "Cannot insert next to the root element.");
			}
			current = node;
		}

		/// <summary>An element holding value as the type says; objects, arrays and raw values are parsed.</summary>
		private NavigableNode Build(string name, string value, int type)
		{
			value = value ?? "";
			NavigableNode node = new NavigableNode(null, name, 0);
			switch (type)
			{
				case TypeString:
					node.Rank = TypeString;
					node.SetValue(value);
					return node;
				case TypeNumber:
					node.Rank = TypeNumber;
					node.SetValue(FormatNumber(value));
					return node;
				case TypeBool:
					node.Rank = TypeBool;
					node.SetValue(value.Trim().ToLowerInvariant());
					return node;
				case TypeNull:
					node.Rank = TypeNull;
					node.SetValue("null");
					return node;
			}
			if (value.Trim().Length == 0)
			{
				node.Rank = type == TypeArray ? TypeArray : TypeObject;
				return node;
			}
			JsonEngine parser = new JsonEngine(null, new object());
			parser.decodeStrings = decodeStrings;
			parser.relaxedParsing = relaxedParsing;
			parser.ParseText(value);
			NavigableNode parsed = parser.root;
			parsed.SetName(name);
			return parsed;
		}

		#endregion

		#region Output

		/// <summary>The tree as compact JSON text.</summary>
		public string GetOutput()
		{
			return root == null ? "" : Serialize(root, false);
		}

		/// <summary>The tree as indented JSON text.</summary>
		public string GetPrettyOutput()
		{
			return root == null ? "" : Serialize(root, true);
		}

		private string Serialize(NavigableNode node, bool pretty)
		{
			StringBuilder output = new StringBuilder();
			Write(node, output, pretty, 0);
			return output.ToString();
		}

		private string Quote(NavigableNode node)
		{
			// A string kept with its escapes is written as it is.
			return "\"" + (node.Flagged ? node.GetValue() : Escape(node.GetValue(), false, escapeForwardSlashes)) + "\"";
		}

		private void Write(NavigableNode node, StringBuilder output, bool pretty, int indent)
		{
			if (node.Rank == TypeString)
			{
				output.Append(Quote(node));
				return;
			}
			if (node.Rank != TypeObject && node.Rank != TypeArray)
			{
				output.Append(node.GetValue());
				return;
			}
			bool isObject = node.Rank == TypeObject;
			output.Append(isObject ? '{' : '[');
			bool first = true;
			for (NavigableNode child = node.GetFirstChild(); child != null; child = child.GetNextSibling())
			{
				if (!first)
				{
					output.Append(',');
				}
				first = false;
				if (pretty)
				{
					output.Append("\r\n").Append(' ', (indent + 1) * 2);
				}
				if (isObject)
				{
					output.Append('"').Append(Escape(child.GetName(), false, escapeForwardSlashes)).Append(pretty ? "\": " : "\":");
				}
				Write(child, output, pretty, indent + 1);
			}
			if (pretty && !first)
			{
				output.Append("\r\n").Append(' ', indent * 2);
			}
			output.Append(isObject ? '}' : ']');
		}

		/// <summary>
		/// The text as the content of a JSON string: quotes, backslashes and control characters
		/// escaped, "/" as well when escapeSlashes is set, and characters above 0x7F as \uXXXX
		/// when escape8Bit is set.
		/// </summary>
		public static string Escape(string text, bool escape8Bit, bool escapeSlashes)
		{
			if (text == null)
			{
				return "";
			}
			StringBuilder output = new StringBuilder(text.Length + 8);
			foreach (char c in text)
			{
				switch (c)
				{
					case '"': output.Append("\\\""); break;
					case '\\': output.Append("\\\\"); break;
					case '\b': output.Append("\\b"); break;
					case '\f': output.Append("\\f"); break;
					case '\n': output.Append("\\n"); break;
					case '\r': output.Append("\\r"); break;
					case '\t': output.Append("\\t"); break;
					case '/':
						output.Append(escapeSlashes ? "\\/" : "/");
						break;
					default:
						if (c < 0x20 || (escape8Bit && c > 0x7F))
						{
							output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							output.Append(c);
						}
						break;
				}
			}
			return output.ToString();
		}

		/// <summary>
		/// A number as JSON writes it: a valid JSON number is kept as given, another numeric text
		/// (such as "+5" or ".5") is rewritten, and anything else is an error.
		/// </summary>
		public static string FormatNumber(string text)
		{
			string number = (text ?? "").Trim();
			if (System.Text.RegularExpressions.Regex.IsMatch(number, @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$"))
			{
				return number;
			}
			double value;
			if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsInfinity(value) && !double.IsNaN(value))
			{
				return value.ToString("R", CultureInfo.InvariantCulture);
			}
			throw new EngineException(InvalidJsonCode, "Invalid number: " + text);
		}

		#endregion
	}
}
