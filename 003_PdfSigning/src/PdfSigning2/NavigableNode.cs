/*
 * Builds a tree of named nodes with text values, where each node keeps its children in a doubly
 * linked list along with parent and sibling links. It turns a node's place in the tree into an
 * XPath-style or JSON-path-style string by recursing up to the root. It also resolves path
 * expressions one token per call, recursing into the matched node for the rest. A numeric or
 * last() predicate writes its index into the chosen node's position field, which unnamed nodes
 * then print in their path segment.
 */
using System;
using Storage = App.CertificateStorage;
namespace PdfSigning2
{

	internal class NavigableNode : CloneableBase
	{
		private NavigableNode parent;
		private NavigableNode previous;
		private NavigableNode next;
		private NavigableNode firstChild;
		private NavigableNode lastChild;
		internal int Index;
		internal int Rank;
		internal int OriginalIndex;
		internal bool Flagged;
		private int childCount;
		/// <summary>
		/// Set only when a path predicate selects this node; it is read when building path segments
		/// for unnamed nodes.
		/// </summary>
		private int position;
		private int depth;
		internal Storage.TextBuilder valueBuilder = new Storage.TextBuilder();
		private string name = "";
		public NavigableNode()
		{
		}
		public NavigableNode(NavigableNode parent, int index) : this(parent, "", index)
		{
		}
		public NavigableNode(NavigableNode parent, string name, int index)
		{
			this.name = name;
			this.parent = parent;
			Index = index;
			OriginalIndex = index;
		}
		public int GetDepth()
		{
			return ReadDepth();
		}
		public int ReadDepth()
		{
			return depth;
		}
		public void SetDepth(int value)
		{
			depth = value;
		}
		public string GetName()
		{
			return name;
		}
		public void SetName(string value)
		{
			name = value;
		}
		/// <summary>
		/// A named node gives its name; an unnamed node gives "[position]".
		/// </summary>
		private string GetXPathSegment()
		{
			string empty = "";
			if (name.Length > 0)
			{
				empty = name;
			}
			else
			{
				empty = "[" + position + "]";
			}
			return empty;
		}
		public string BuildPath(bool json)
		{
			if (json)
			{
				return BuildJsonPath();
			}
			return BuildXPath();
		}
		/// <summary>
		/// Recurses to the root, so a root "a" with a child "b" yields "/a/b".
		/// </summary>
		public string BuildXPath()
		{
			string str = "";
			if (parent != null)
			{
				str = parent.BuildXPath();
			}
			str = str + "/" + GetXPathSegment();
			return str;
		}
		private string GetJsonPathSegment()
		{
			string str = "";
			if (name.Length > 0)
			{
				// A node named "json" stands for the root "$"; under it, a child "x" gives
				// "$['x']".
				str = (!name.Equals("json") ? "['" + name + "']" : "$");
			}
			else
			{
				str = "[" + position + "]";
			}
			return str;
		}
		public string BuildJsonPath()
		{
			string str = "";
			if (parent != null)
			{
				str = parent.BuildJsonPath();
			}
			str = str + GetJsonPathSegment();
			return str;
		}
		public int GetChildCount()
		{
			return childCount;
		}
		public NavigableNode GetFirstChild()
		{
			return firstChild;
		}
		public NavigableNode GetLastChild()
		{
			return lastChild;
		}
		public NavigableNode GetNextSibling()
		{
			return next;
		}
		public NavigableNode GetPreviousSibling()
		{
			return previous;
		}
		public NavigableNode GetParent()
		{
			return parent;
		}
		public int CountChildren()
		{
			return childCount;
		}
		/// <summary>
		/// Each copy has a new value builder, no parent and no sibling links, and only its name,
		/// Index, value and depth are carried over.
		/// </summary>
		public Storage.ObjectList CloneChildren()
		{
			Storage.ObjectList list = new Storage.ObjectList(childCount);
			for (NavigableNode child = firstChild; child != null; child = child.next)
			{
				NavigableNode copy = new NavigableNode(null, child.name, child.Index);
				copy.SetValue(child.GetValue());
				copy.SetDepth(child.GetDepth());
				list.Add(copy);
			}
			return list;
		}
		public int GetParentChildCount(string path)
		{
			if (parent != null)
			{
				return parent.childCount;
			}
			return 0;
		}
		public NavigableNode SelectPath(string path)
		{
			return SelectFirst(new Storage.PathSplitter(path, "/"));
		}
		public NavigableNode SelectFirst(Storage.PathSplitter tokens)
		{
			return ResolvePath(tokens, false, false);
		}
		public NavigableNode SelectMatching(Storage.PathSplitter tokens, bool includeSelf)
		{
			return ResolvePath(tokens, includeSelf, false);
		}
		/// <summary>
		/// The tokens ".", "..", "next()", "prev()", "last()" and "--" move relative to this node.
		/// Any other token is a name pattern with an optional [predicate]. When zeroBased is true,
		/// a numeric predicate counts from 0 instead of 1.
		/// </summary>
		public NavigableNode ResolvePath(Storage.PathSplitter tokens, bool includeSelf, bool zeroBased)
		{
			NavigableNode node = null;
			string str = tokens.NextToken();
			if (str.Equals("."))
			{
				node = this;
			}
			else if (str.Equals("..") || str.Equals("Parent::") || str.Equals("++"))
			{
				node = parent;
			}
			else if (str.Equals("next()") || str.Equals("following-sibling::*[1]"))
			{
				node = next;
			}
			else if (str.Equals("prev()") || str.Equals("preceding-sibling::*[1]"))
			{
				node = previous;
			}
			else if (str.Equals("last()"))
			{
				// Walks forward to the last sibling of this node, not to its last child.
				node = this;
				while (node.next != null)
				{
					node = node.next;
				}
			}
			else if (str.Equals("child::*[1]") || str.Equals("--"))
			{
				node = firstChild;
			}
			else
			{
				int count = 0;
				int offset = 0;
				string[] predicateHolder = new string[] { "" };
				str = SplitPredicate(str, predicateHolder);
				string predicate = predicateHolder[0];
				if (predicate.Length > 0 && firstChild != null)
				{
					if (IsNumeric(predicate))
					{
						count = ParseNumber(predicate);
						if (zeroBased)
						{
							count++;
						}
						// The bound is the total child count, not the number of children matching
						// the name.
						if (count < 1 || count > childCount)
						{
							return null;
						}
						// With includeSelf, only [1] passes, and the node is then set only by the
						// own-name check further down.
						if (includeSelf)
						{
							if (count != 1)
							{
								return null;
							}
						}
						else
						{
							// Counts down once per name match. For example, with children a, b, a
							// and "a[2]", count goes 2→1→1→0 and selects the third child.
							node = firstChild;
							while (node != null)
							{
								if (node.MatchesName(str))
								{
									count--;
								}
								if (count == 0)
								{
									break;
								}
								node = node.next;
							}
							if (node != null)
							{
								node.position = ParseNumber(predicate);
							}
						}
					}
					else if (predicate.StartsWith("last()", StringComparison.Ordinal))
					{
						offset = 0;
						// Handles "last()-N". For example, with children a, b, a and
						// "a[last()-1]", the backward walk uses up the offset on the third child,
						// skips b and stops on the first child.
						if ((count = predicate.IndexOf('-')) > -1)
						{
							string offsetText = StringHelper.SubstringFrom(predicate, count + 1).Trim();
							if (IsNumeric(offsetText))
							{
								offset = ParseNumber(offsetText);
							}
							else
							{
								return null;
							}
						}
						node = lastChild;
						// The position is counted over all children, so in the example above it
						// becomes 3-1=2.
						int lastPosition = node.parent.childCount - offset;
						while (node != null)
						{
							if (node.MatchesName(str))
							{
								if (offset == 0)
								{
									break;
								}
								offset--;
							}
							node = node.previous;
						}
						if (node != null)
						{
							node.position = lastPosition;
						}
					}
					else
					{
						return null;
					}
				}
				else if (!includeSelf)
				{
					node = firstChild;
					while (node != null)
					{
						if (node.MatchesName(str))
						{
							break;
						}
						node = node.next;
					}
				}
			}
			// With includeSelf, a match on this node's own name replaces any child found above.
			if (includeSelf && MatchesName(str))
			{
				node = this;
			}
			// Later tokens resolve from the matched node with includeSelf off. A null result at
			// any step ends the walk with null.
			if (tokens.HasMoreTokens() && node != null)
			{
				return node.ResolvePath(tokens, false, zeroBased);
			}
			return node;
		}
		/// <summary>
		/// Indexes here are zero-based. Both "@" and "$" select this node, and ".." yields null.
		/// </summary>
		public NavigableNode ResolveJsonPath(PathParser parser)
		{
			NavigableNode node = null;
			string str = parser.Next();
			if (str.Equals("@") || str.Equals("$"))
			{
				node = this;
			}
			else
			{
				if (str.Equals(".."))
				{
					return null;
				}
				int count = 0;
				int offset = 0;
				string[] predicateHolder = new string[] { "" };
				str = SplitPredicate(str, predicateHolder);
				string predicate = predicateHolder[0];
				if (predicate.Length > 0 && firstChild != null)
				{
					if (IsNumeric(predicate))
					{
						count = ParseNumber(predicate);
						// The loop stops when count drops below zero, so [0] picks the first
						// matching child.
						if (count < 0 || count >= childCount)
						{
							return null;
						}
						node = firstChild;
						while (node != null)
						{
							if (node.MatchesName(str))
							{
								count--;
							}
							if (count < 0)
							{
								break;
							}
							node = node.next;
						}
						if (node != null)
						{
							node.position = ParseNumber(predicate);
						}
					}
					else if (predicate.StartsWith("last()", StringComparison.Ordinal))
					{
						offset = 0;
						if ((count = predicate.IndexOf("-", StringComparison.Ordinal)) > -1)
						{
							string offsetText = StringHelper.SubstringFrom(predicate, count + 1).Trim();
							if (IsNumeric(offsetText))
							{
								offset = ParseNumber(offsetText);
							}
							else
							{
								return null;
							}
						}
						node = lastChild;
						int lastPosition = node.parent.childCount - offset;
						while (node != null)
						{
							if (node.MatchesName(str))
							{
								if (offset == 0)
								{
									break;
								}
								offset--;
							}
							node = node.previous;
						}
						if (node != null)
						{
							node.position = lastPosition;
						}
					}
					else
					{
						return null;
					}
				}
				else
				{
					node = firstChild;
					while (node != null)
					{
						if (node.MatchesName(str))
						{
							break;
						}
						node = node.next;
					}
				}
			}
			if (parser.HasNext() && node != null)
			{
				return node.ResolveJsonPath(parser);
			}
			return node;
		}
		/// <summary>
		/// An empty pattern or "*" matches any name.
		/// </summary>
		public bool MatchesName(string pattern)
		{
			if (pattern.Length == 0 || pattern.Equals("*"))
			{
				return true;
			}
			return StringHelper.MatchesPattern(name, pattern);
		}
		/// <summary>
		/// Returns the name part and writes the text inside the first bracket pair into
		/// predicate[0]. When the text has backslashes, "\[", "\]" and "\\" become literal
		/// characters, and the first unescaped "[" ends the scan. For example, "a\[b[2]" gives the
		/// name "a[b".
		/// </summary>
		private static string SplitPredicate(string text, string[] predicate)
		{
			if (text.Contains("\\"))
			{
				Storage.TextBuilder builder = new Storage.TextBuilder();
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '[' || text[i + 1] == ']' || text[i + 1] == '\\'))
					{
						i++;
						builder.Append(text[i]);
					}
					else
					{
						if (c == '[')
						{
							int num = text.IndexOf("]", i, StringComparison.Ordinal);
							if (num > i)
							{
								predicate[0] = StringHelper.Substring(text, i + 1, num);
								break;
							}
						}
						builder.Append(c);
					}
				}
				return builder.GetText();
			}
			if (!text.Contains("["))
			{
				return text;
			}
			int num2 = text.IndexOf("[", StringComparison.Ordinal);
			int num3 = text.IndexOf("]", num2, StringComparison.Ordinal);
			if (num3 > num2)
			{
				predicate[0] = StringHelper.Substring(text, num2 + 1, num3);
				return StringHelper.Substring(text, 0, num2);
			}
			return text;
		}
		/// <summary>
		/// An empty string passes, so "last()-" is read as an offset of 0.
		/// </summary>
		private static bool IsNumeric(string text)
		{
			for (int i = 0; i < text.Length; i++)
			{
				if (!char.IsDigit(text[i]))
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Builds the value digit by digit; for example, "42" gives 4*10+2.
		/// </summary>
		private static int ParseNumber(string text)
		{
			int result = 0;
			for (int i = 0; i < text.Length; i++)
			{
				result = result * 10 + (text[i] - 48);
			}
			return result;
		}
		public void AppendChild(NavigableNode child)
		{
			child.parent = this;
			InsertAfter(lastChild, child);
		}
		/// <summary>
		/// The where argument picks the placement: 0 puts the node before this one as a sibling, 1
		/// after it, 2 as first child and 3 as last child. Placing a sibling fails at the root.
		/// </summary>
		public bool InsertRelative(NavigableNode node, int where)
		{
			node.parent = this;
			switch (where)
			{
				case 0:
					if (parent == null)
					{
						return false;
					}
					// A sibling belongs to this node's parent.
					node.parent = parent;
					// When this node is first, previous is null, so InsertAfter puts the new node
					// at the front, which is still before this node.
					parent.InsertAfter(previous, node);
					break;

				case 1:
					if (parent == null)
					{
						return false;
					}
					node.parent = parent;
					parent.InsertAfter(this, node);
					break;

				case 2:
					InsertAfter(null, node);
					break;

				case 3:
					InsertAfter(lastChild, node);
					break;
			}
			return true;
		}
		private void InsertAfter(NavigableNode after, NavigableNode node)
		{
			// The count grows before the links are set, and it includes the insert-first path.
			childCount++;
			// A null anchor or an empty list means the node goes to the front.
			if (firstChild == null || lastChild == null || after == null)
			{
				InsertFirst(node);
				return;
			}
			NavigableNode following = after.next;
			after.next = node;
			node.previous = after;
			node.next = following;
			if (following == null)
			{
				lastChild = node;
			}
			else
			{
				following.previous = node;
			}
		}
		private void InsertFirst(NavigableNode node)
		{
			if (firstChild == null)
			{
				firstChild = lastChild = node;
				node.previous = node.next = null;
				return;
			}
			node.next = firstChild;
			firstChild.previous = node;
			firstChild = node;
		}
		/// <summary>
		/// Only this node's list is dropped; the children keep their parent and sibling references.
		/// </summary>
		public void ClearChildren()
		{
			childCount = 0;
			firstChild = null;
			lastChild = null;
		}
		public void RemovePath(string path)
		{
			NavigableNode node = SelectPath(path);
			if (node == null)
			{
				return;
			}
			RemoveChild(node);
		}
		/// <summary>
		/// Nodes of another parent are ignored. The removed child keeps its own parent and sibling
		/// fields.
		/// </summary>
		public void RemoveChild(NavigableNode child)
		{
			if ((object)child.parent != this)
			{
				return;
			}
			childCount--;
			NavigableNode before = child.previous;
			NavigableNode following = child.next;
			if (before == null)
			{
				firstChild = following;
			}
			else
			{
				before.next = following;
			}
			if (following == null)
			{
				lastChild = before;
			}
			else
			{
				following.previous = before;
			}
		}
		public void RemoveAt(int index)
		{
			NavigableNode child = GetChildAt(index);
			if (child != null)
			{
				RemoveChild(child);
			}
		}
		public NavigableNode FindChild(string pattern)
		{
			for (NavigableNode child = firstChild; child != null; child = child.next)
			{
				if (child.MatchesName(pattern))
				{
					return child;
				}
			}
			return null;
		}
		/// <summary>
		/// Index is zero-based. Past the end it returns null, and a negative index gives the first
		/// child.
		/// </summary>
		public NavigableNode GetChildAt(int index)
		{
			NavigableNode child = firstChild;
			while (index-- > 0 && child != null)
			{
				child = child.next;
			}
			return child;
		}
		/// <summary>
		/// Inserts after the child at index, so index 0 makes the node second. Past the end the
		/// anchor is null and the node goes first.
		/// </summary>
		public void InsertChildAt(NavigableNode node, int index)
		{
			NavigableNode child = GetChildAt(index);
			node.parent = this;
			InsertAfter(child, node);
		}
		public void PlaceChildAt(NavigableNode node, int index)
		{
			InsertChildAt(node, index);
		}
		public string GetValue()
		{
			return valueBuilder.GetText();
		}
		public void SetValue(string value)
		{
			valueBuilder.SetLength(0);
			valueBuilder.AppendText(value);
		}
		/// <summary>
		/// Makes a shallow copy, so the copy shares its links and its valueBuilder with the source.
		/// </summary>
		public override object Clone()
		{
			return base.MemberwiseClone();
		}
	}
}
