/*
 * Builds and queries a tree of named nodes, each holding a text value, a node type and a tag.
 * Nodes are linked through a parent, a first and last child and doubly linked siblings, with a
 * cached child count. Children are added through AppendChild, Insert and InsertChildAt, all of
 * which go through _InsertAfter, and are removed through RemoveChild. FindByTokens walks
 * slash-separated tokens with one-based indexes and a few navigation keywords, while
 * FindByJsonPath walks ConfigPathTokenizer tokens with zero-based indexes. Both record the matched
 * index in the found node, and GetXPath and GetJsonPath print it for unnamed segments.
 */
using System;

namespace PdfSigning {

	// a node in a tree of named elements with values.
	internal class JsonElement : DocumentBase {

		private JsonElement _parent;		// our parent
		private JsonElement _prevSibling;		// prev sibling
		private JsonElement _nextSibling;		// next sibling
		private JsonElement _firstChild;		// first child
		private JsonElement _lastChild;		// last child

		internal int NodeType;
		internal int Marker;
		/// <summary>
		/// Set from the same constructor argument as NodeType, so the two differ only after
		/// NodeType is reassigned.
		/// </summary>
		internal int OriginalNodeType;		// original NodeType
		internal bool IsMarked;

		/// <summary>
		/// Kept in step by _InsertAfter, RemoveChild and ClearChildren, so reading the count needs
		/// no walk of the list.
		/// </summary>
		private int _childCount;		// how many children we have
		/// <summary>
		/// Written only when FindByTokens or FindByJsonPath selects this node by an index, so it
		/// stays 0 until then.
		/// </summary>
		private int _index;		// the number of this child, used when it has no name
		private int _tag;
		internal Utilities.StringBuilderLite ValueBuffer = new Utilities.StringBuilderLite();
		private string _name = "";	// the node name

		public JsonElement()
			: base() {
		}

		public JsonElement(JsonElement parent, int nodeType) :
			this(parent, "", nodeType) {
			// just let other constructor do the work.
		}

		/// <summary>
		/// Only records the parent link; the parent's child list does not include this node until
		/// it is passed to AppendChild, Insert or InsertChildAt.
		/// </summary>
		public JsonElement(JsonElement parent, String name, int nodeType) {
			_name = name;
			_parent = parent;
			NodeType = nodeType;
			OriginalNodeType = nodeType;
		}

		public int GetTag() {
			return GetTagValue();
		}

		public int GetTagValue() {
			return _tag;
		}

		public void SetTag(int tag) {
			_tag = tag;
		}

		public string GetName() {
			return _name;
		}

		public void SetName(String name) {
			_name = name;
		}

		private string GetPathSegment() {
			// Unnamed nodes fall back to their last matched index, e.g. "[2]".
			return _name.Length > 0 ? _name : "[" + _index + "]";
		}

		public string GetPath(bool jsonPath) {
			return jsonPath ? GetJsonPath() : GetXPath();
		}

		/// <summary>
		/// Builds the path recursively from the root down, e.g. root "doc", child "items" and an
		/// unnamed grandchild matched at index 2 give "/doc/items/[2]".
		/// </summary>
		public string GetXPath() {
			string path = "";
			if (_parent != null) {
				path = _parent.GetXPath();
			}
			return path + "/" + GetPathSegment();
		}

		// GetJsonPathSegment is for JsonPath
		private string GetJsonPathSegment() {
			string path = "";
			if (_name.Length > 0) {
				// A node named "json" prints as "$", other names print as "['name']" and unnamed
				// nodes as "[index]", so a root json with child a and an unnamed child matched at
				// 2 gives "$['a'][2]".
				if (_name.Equals("json")) {
					return "$";
				}
				path += "['" + _name + "']";
			} else {
				path += "[" + _index + "]";
			}
			return path;
		}

		// GetJsonPath is for JsonPath
		public string GetJsonPath() {
			string path = "";
			if (_parent != null) {
				path = _parent.GetJsonPath();
			}
			return path + GetJsonPathSegment();
		}

		public int GetChildCount() {
			return _childCount;
		}

		public JsonElement GetFirstChild() {
			return _firstChild;
		}

		public JsonElement GetLastChild() {
			return _lastChild;
		}

		public JsonElement GetNextSibling() {
			return _nextSibling;
		}

		public JsonElement GetPrevSibling() {
			return _prevSibling;
		}

		public JsonElement GetParent() {
			return _parent;
		}

		public int CountChildren() {
			return _childCount;
		}

		public Utilities.ByteArrayList CopyChildren() {
			// Makes detached copies: each has no parent, siblings or children and carries only the
			// name, NodeType, value text and tag of the original child, which stays in this node.
			Utilities.ByteArrayList copies = new Utilities.ByteArrayList(_childCount);
			JsonElement child = _firstChild;
			while (child != null) {
				JsonElement copy = new JsonElement(null, child._name, child.NodeType);
				copy.SetValue(child.GetValue());
				copy.SetTag(child.GetTag());
				copies.Add(copy);
				child = child._nextSibling;
			}
			return copies;
		}

		public int GetParentChildCount(string path) {
			return (_parent != null ? _parent._childCount : 0);
		}

		public JsonElement FindByPath(string path) {
			return FindByTokens(new Utilities.StringTokenizer(path, "/"));
		}

		public JsonElement FindByTokens(Utilities.StringTokenizer tokens) {
			return FindByTokens(tokens, false, false);
		}

		public JsonElement FindByTokens(Utilities.StringTokenizer tokens, bool matchSelf) {
			return FindByTokens(tokens, matchSelf, false);
		}


		/// <summary>
		/// Consumes one token per tree level and recurses on the result, passing matchSelf false to
		/// later levels; once a level yields null the search returns null.
		/// </summary>
		public JsonElement FindByTokens(Utilities.StringTokenizer tokens, bool matchSelf, bool offsetByOne) {
			// start off at *this.

			JsonElement result = null;
			string name = tokens.NextToken();

			if (name.Equals(".")) {
				result = this;
			} else {
				if (name.Equals("..") || name.Equals("Parent::") || name.Equals("++")) {
					result = _parent;
				} else {
					if (name.Equals("next()") || name.Equals("following-sibling::*[1]")) {
						result = _nextSibling;
					} else {
						if (name.Equals("prev()") || name.Equals("preceding-sibling::*[1]")) {
							result = _prevSibling;
						} else {
							// "last()" walks this node's own siblings, not its children, and ends
							// on the last of them.
							if (name.Equals("last()")) {
								result = this;
								while (result._nextSibling != null) {
									result = result._nextSibling;
								}
							} else {
								if (name.Equals("child::*[1]") || name.Equals("--")) {
									result = _firstChild;
								} else {	// must be normal name[num], or name only.
									int position = 0;
									int back = 0;
									string[] indexHolder = { "" };
									// Splits off any bracketed index, so for "b[2]" the name
									// becomes "b" and indexText becomes "2".
									name = SplitIndex(name, indexHolder);
									string indexText = indexHolder[0];
									if (indexText.Length > 0 && _firstChild != null) {
										if (IsNumeric(indexText)) {
											// Indexes here are one-based; offsetByOne adds one so
											// callers can pass zero-based ones, e.g. "b[0]" then
											// selects the first child named b.
											position = ParseNumber(indexText);
											if (offsetByOne) {
												++position;
											}
											// The bound is the total child count, not the count of
											// children with this name, so an index inside it can
											// still find no match and return null below.
											if (position < 1 || position > _childCount) {
												return null;
											}
											// Counts only children matching the name and stops on
											// the position-th match; for "b[2]" with children a,
											// b, c, b it stops on the fourth child.
											if (!matchSelf) {
												result = _firstChild;
												while (result != null && position > 0) {
													if (result.IsNamed(name)) {
														--position;
													}
													if (position == 0) {
														break;
													}
													result = result._nextSibling;
												}
												if (result == null) {
													return null;
												}
												result._index = ParseNumber(indexText);
											} else {
												// With matchSelf an index is accepted only as
												// position 1, and the match is then decided by the
												// self check after the branches.
												if (position != 1) {
													return null;
												}
											}

										} else {
											// "last()" with an optional "-N" selects the (N+1)-th
											// matching child counted from the end; a non-digit N
											// gives null.
											if (indexText.StartsWith("last()", StringComparison.Ordinal)) {
												back = 0;
												if ((position = indexText.IndexOf('-')) > -1) {
													string numberText = StringUtil.SubstringFrom(indexText, position + 1).Trim();
													if (IsNumeric(numberText)) {
														back = ParseNumber(numberText);
													} else {
														return null;
													}
												}
												result = _lastChild;
												// The recorded index is the total child count minus
												// N, so with 5 children "x[last()-1]" records 4.
												int lastIndex = result._parent._childCount - back;
												while (result != null) {
													if (result.IsNamed(name)) {
														if (back == 0) {
															break;
														}
														--back;
													}
													result = result._prevSibling;
												}
												if (result == null) {
													return null;
												}
												result._index = lastIndex;
											} else {
												return null;
											}
										}
									} else {
										// A bare name picks the first matching child; an empty
										// name or "*" picks the first child.
										if (!matchSelf) {
											result = _firstChild;
											while (result != null) {
												if (result.IsNamed(name)) {
													break;
												}
												result = result._nextSibling;
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// now do this nodetype check:
			if (matchSelf && IsNamed(name)) {
				// With matchSelf the first token may name this node itself, and a match here
				// overrides whatever the branches above found.
				result = this;
			}
			// Remaining tokens are resolved from the node just found.
			if (tokens.HasMoreTokens() && result != null) {
				return result.FindByTokens(tokens, false, offsetByOne);
			}
			return result;
		}

		// for JsonPath
		public JsonElement FindByJsonPath(ConfigPathTokenizer tokens) {
			// start off at *this.
			JsonElement result = null;
			// Handles JsonPath tokens the same way as FindByTokens, but indexes are zero-based and
			// the only navigation tokens are "@" and "$", which both stay on this node.
			string name = tokens.Next();
			if (name.Equals("@") || name.Equals("$")) {
				result = this;
			} else {
				// A ".." token ends the search with no match instead of descending.
				if (name.Equals("..")) {
					return null;
				}
				// else  must be normal name[num], or name only.
				int position = 0;
				int back = 0;
				string[] indexHolder = { "" };
				name = SplitIndex(name, indexHolder);
				string indexText = indexHolder[0];
				if (indexText.Length > 0 && _firstChild != null) {
					if (IsNumeric(indexText)) {
						position = ParseNumber(indexText);
						// Valid positions run from 0 to _childCount - 1, again bounded by all
						// children rather than by the matching ones.
						if (position < 0 || position >= _childCount) {
							return null;
						}
						result = _firstChild;
						// The walk stops once position drops below zero, so "b[0]" stops on the
						// first child named b and "b[1]" on the second.
						while (result != null && position >= 0) {
							if (result.IsNamed(name)) {
								--position;
							}
							if (position < 0) {
								break;
							}
							result = result._nextSibling;
						}
						if (result == null) {
							return null;
						}
						result._index = ParseNumber(indexText);
					} else {
						if (indexText.StartsWith("last()", StringComparison.Ordinal)) {
							back = 0;
							int lastIndex;
							if ((position = indexText.IndexOf("-", StringComparison.Ordinal)) > -1) {
								string numberText = StringUtil.SubstringFrom(indexText, position + 1).Trim();
								if (IsNumeric(numberText)) {
									back = ParseNumber(numberText);
								} else {
									return null;
								}
							}
							result = _lastChild;
							// The recorded index is the total child count minus N, e.g. 3 for
							// "x[last()]" with 3 children.
							lastIndex = result._parent._childCount - back;
							while (result != null) {
								if (result.IsNamed(name)) {
									if (back == 0) {
										break;
									}
									--back;
								}
								result = result._prevSibling;
							}
							if (result == null) {
								return null;
							}
							result._index = lastIndex;
						} else {
							return null;
						}
					}
				} else {
					// Without an index the first child matching the name is chosen.
					result = _firstChild;
					while (result != null) {
						if (result.IsNamed(name)) {
							break;
						}
						result = result._nextSibling;
					}
				}
			}
			// now do this nodetype check:
			if (tokens.HasMore() && result != null) {
				// Each further token is resolved from the node just found.
				return result.FindByJsonPath(tokens);
			}
			return result;
		}




		// is this node the one we're looking for?
		public bool IsNamed(string name) {
			// An empty name or "*" matches any node; otherwise the result comes from
			// StringUtil._H5A.
			return name.Length == 0 || name.Equals("*") || StringUtil._H5A(_name, name);
		}

		// splits "name[index]" into the name and the index, handling escaped brackets.
		private static string SplitIndex(string text, string[] indexHolder) {
			// In escaped text a backslash before [, ] or \ emits that character literally, and the
			// first unescaped [ with a later ] ends the name, dropping any text after the ]. For
			// example, "a\[x\][3]" gives the name "a[x]" and the index "3".
			if (text.Contains("\\")) {
				Utilities.StringBuilderLite builder = new Utilities.StringBuilderLite();
				int i = 0;
				while (i < text.Length) {
					char c = text[i];
					if (c == '\\' && i + 1 < text.Length) {
						char next = text[i + 1];
						if (next == '[' || next == ']' || next == '\\') {
							++i;
							builder.AppendChar(text[i]);
							++i;
							continue;
						}
					}
					if (c == '[') {
						int close = text.IndexOf("]", i, StringComparison.Ordinal);
						if (close > i) {
							indexHolder[0] = StringUtil.SubstringRange(text, i + 1, close);
							break;
						}
					}
					builder.AppendChar(c);
					++i;
				}
				return builder.GetText();
			}
			// Plain text uses the first [ and the next ] after it, so "a[3]" gives "a" and "3";
			// text with no closing bracket comes back whole with no index.
			if (text.Contains("[")) {
				int open = text.IndexOf("[", StringComparison.Ordinal);
				int close = text.IndexOf("]", open, StringComparison.Ordinal);
				if (close > open) {
					indexHolder[0] = StringUtil.SubstringRange(text, open + 1, close);
					return StringUtil.SubstringRange(text, 0, open);
				}
				return text;
			}
			return text;
		}

		// determine if it is all digits.
		private static bool IsNumeric(string text) {
			// An empty string counts as numeric, so "last()-" parses with back 0.
			for (int i = 0; i < text.Length; ++i) {
				if (!Char.IsDigit(text[i])) {
					return false;
				}
			}
			return true;
		}

		// assumes its a digit.
		private static int ParseNumber(string text) {
			int number = 0;
			for (int i = 0; i < text.Length; ++i) {
				// Accumulates decimal digits left to right: "42" gives 4, then 42.
				number = number * 10 + (text[i] - '0');
			}
			return number;
		}

		public void AppendChild(JsonElement child) {
			// insert as the last child.
			child._parent = this;
			// Inserting after the current last child appends at the end, or makes the node the
			// only child when the list is empty.
			_InsertAfter(_lastChild, child);
		}

		public bool Insert(JsonElement node, int position) {
			// For the sibling cases the parent is set to this node's parent, which is the node's
			// actual new parent.
			node._parent = (position == 0 || position == 1) ? _parent : this;

			switch (position) {
				case 0:
					//PREVSIBLING
					if (_parent == null) {
						return false;
					}
					// Inserting after the previous sibling places the node just before this one;
					// if this is the first child, prev is null and the node becomes the parent's
					// first child.
					_parent._InsertAfter(_prevSibling, node);
					break;
				case 1:
					//NEXTSIBLING
					if (_parent == null) {
						return false;
					}
					_parent._InsertAfter(this, node);
					break;
				case 2:
					//FIRSTCHILD
					_InsertAfter(null, node);
					break;
				case 3:
					//LASTCHILD
					_InsertAfter(_lastChild, node);
					break;
			}
			return true;
		}

		// Insert the node into our list of children after prev.
		private void _InsertAfter(JsonElement prev, JsonElement node) {
			// The count grows before the branch so that both insertion paths below count the new
			// node.
			++_childCount;
			// A null prev or an empty list means the node goes to the front.
			if (_firstChild == null || _lastChild == null || prev == null) {
				_InsertFirst(node);
				return;
			}

			JsonElement next = prev._nextSibling;
			prev._nextSibling = node;
			node._prevSibling = prev;
			node._nextSibling = next;
			// Appending after the current last child moves _lastChild to the new node.
			if (next == null) {
				_lastChild = node;
			} else {
				next._prevSibling = node;
			}
		}

		private void _InsertFirst(JsonElement node) {
			// An empty list makes the node both first and last child; otherwise it is linked in
			// front of the old first child.
			if (_firstChild == null) {
				_firstChild = _lastChild = node;
				node._nextSibling = null;
				node._prevSibling = null;
			} else {
				node._nextSibling = _firstChild;
				_firstChild._prevSibling = node;
				_firstChild = node;
			}
		}

		// remove the children (shallow)
		public void ClearChildren() {
			_childCount = 0;
			_firstChild = null;
			_lastChild = null;
		}

		public void RemoveByPath(string path) {
			JsonElement node = FindByPath(path);
			if (node != null) {
				RemoveChild(node);
			}
		}

		public void RemoveChild(JsonElement node) {
			// make sure this guy _is_ a child
			if (node._parent != this) {
				return;
			}
			--_childCount;
			JsonElement prev = node._prevSibling;
			JsonElement next = node._nextSibling;

			// Unlinks the node by joining its neighbours; removing the only child sets both
			// _firstChild and _lastChild to null.
			if (prev == null) {
				_firstChild = next;
			} else {
				prev._nextSibling = next;
			}
			if (next == null) {
				_lastChild = prev;
			} else {
				next._prevSibling = prev;
			}
		}

		public void RemoveChildAt(int index) {
			// index needs to be in the range 0 to _childCount - 1
			JsonElement node = GetChild(index);
			if (node != null) {
				RemoveChild(node);
			}
		}

		// find the first child that has name as its name
		public JsonElement FindChild(string name) {
			JsonElement child = _firstChild;
			while (child != null) {
				if (child.IsNamed(name)) {
					return child;
				}
				child = child._nextSibling;
			}
			return null;
		}

		//	**Zero based.
		public JsonElement GetChild(int index) {
			// A negative index leaves the loop at once and returns the first child; an index at or
			// past the count returns null.
			JsonElement child = _firstChild;
			while (index-- > 0 && child != null) {
				child = child._nextSibling;
			}
			return child;
		}

		// insert a child after the child at index
		public void InsertChildAt(JsonElement node, int index) {
			// If index is past the end, prev is null and the node is inserted as the first child.
			JsonElement prev = GetChild(index);
			node._parent = this;
			_InsertAfter(prev, node);
		}

		public void InsertChildBefore(JsonElement node, int index) {
			InsertChildAt(node, index);
		}

		// returns the value of the node.
		public String GetValue() {
			return ValueBuffer.GetText();
		}

		public void SetValue(string value) {
			// The buffer is reused, and clearing its length first makes this replace the old text
			// instead of appending to it.
			ValueBuffer.SetLength(0);
			ValueBuffer.Append(value);
		}

		public override Object Clone() {
			// MemberwiseClone is shallow, so the copy shares ValueBuffer and the parent, sibling
			// and child references with the original.
			return MemberwiseClone();
		}
	}
}
