/*
 * Builds an in-memory XML tree of element, comment and processing-instruction nodes and answers
 * simple slash-separated path queries against it. Each node keeps a parent pointer and a doubly
 * linked list of children, bounded by _firstChild and _lastChild. EvaluatePath takes one
 * LineReader token at a time, moves to a child, sibling or parent, and then recurses on that node
 * with the remaining tokens. The insert and remove methods keep the links and _childCount in step,
 * and they clear ChildCache so that GetChildNodes rebuilds it. A node's EntityName may be shared
 * with other nodes, and EnsureNodeData copies it before the first write through a setter.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace PdfSigning2
{
/////////////////////////////////////////////////////////////
//
//  TreeNode : element node
//
/////////////////////////////////////////////////////////////
internal class TreeNode : CloneableBase
{
/// <summary>
/// Sibling links form a doubly linked list; the parent reaches it through _firstChild and
/// _lastChild, and each child points back through _parent.
/// </summary>
private TreeNode   _parent, _previous, _next, _firstChild, _lastChild;
/// <summary>
/// ChildCache holds the list most recently built by GetChildNodes; any change to the children sets
/// it to null.
/// </summary>
internal App.CertificateStorage.ObjectList  Namespaces, Attributes, ChildCache;

/// <summary>
/// Source positions set by the constructors and setters; nothing in this class reads them for tree
/// logic.
/// </summary>
internal int       LineNumber, StartOffset, LinePosition, EndOffset;
/// <summary>
/// Kept by InsertAfter, InsertChildAfter, RemoveChild and ClearChildren; GetNodeCount,
/// GetSiblingCount and positional predicates read it instead of walking the list.
/// </summary>
private int        _childCount;
/// <summary>
/// False while _name may be shared with another node; EnsureNodeData then copies it before any
/// write.
/// </summary>
private bool          _ownsName;
/// <summary>
/// Records which filter built ChildCache, so a request with the other filter rebuilds it.
/// </summary>
private bool          _cacheFiltered;
/// <summary>
/// Stays null until text is set, so GetText returns "" without allocating.
/// </summary>
private StringBuilder _text;
private EntityName  _name;

public TreeNode()
{
    Namespaces = new App.CertificateStorage.ObjectList();
    Attributes = new App.CertificateStorage.ObjectList();

    _name = new EntityName();
    _ownsName = true;
}

/// <summary>
/// The four strings are passed to EntityName in the order d, e, b, c; o becomes Attributes and p
/// becomes Namespaces.
/// </summary>
public TreeNode (
    TreeNode                a, string         b, string         c, string d, string e,
    App.CertificateStorage.ObjectList        o, App.CertificateStorage.ObjectList       p, int        @as, int        by)
{
    _parent = a;
    _name = new EntityName( d, e, b, c);
    _ownsName = true;
    Attributes = o;
    Namespaces = p;
    LineNumber = @as;
    LinePosition = by;
}
//
//  allows object sharing
//  must always set the shared object with a new copy when first writing
//  copy on write semantics 
//
internal TreeNode (TreeNode a, EntityName        b, App.CertificateStorage.ObjectList c, App.CertificateStorage.ObjectList d, int e, int o)
{
    // Because _ownsName is false, the setters that go through EnsureNodeData copy the shared name
    // before changing it.
    _parent = a;
    _name = b;
    _ownsName = false;
    Attributes = c;   Namespaces = d;
    LineNumber = e; LinePosition = o;
}

//
//  ATTRIBUTES
//
public int GetLineNumber()  { return (LineNumber); }
public void SetLineNumber(int a){ LineNumber = a;  }
public int GetStartOffset()  { return (StartOffset); }
public void SetStartOffset(int a){ StartOffset = a;  }
public void SetEndOffset(int a){ EndOffset = a;  }
public int GetEndOffset()  { return (EndOffset); }
public void SetLinePosition(int a){ LinePosition = a;  }
public int GetLinePosition()  { return (LinePosition); }
//
//  namespaces and attributes
public App.CertificateStorage.ObjectList GetNamespaces()  { return (Namespaces); }
public App.CertificateStorage.ObjectList GetAttributes()    { return (Attributes); }

//
//  attribute value with this name
//
public string  GetAttributeValue(string  a)
{
    // Compares local names only, so attributes with different prefixes but the same local name
    // match, and the first one wins; a missing attribute and an empty value both yield "".
    for (int b = 0; b < Attributes.Count; b++)
    {
        XmlAttributeEntry c;

        c = (XmlAttributeEntry)(Attributes[b]);
        if (c.GetLocalName().Equals(a) == true)
        {
            return (c.GetValue());
        }
    }
    return("");
}
//
//  name components
public string GetName()   { return (_name.QualifiedName);}
/// <summary>
/// Each accessor reads the EntityName member it names in its body, not the one its own name
/// suggests; each setter writes through EnsureNodeData, so a shared name is copied first.
/// </summary>
public string GetValue()   { return (_name.Namespace);}
public void SetValue(string a) { EnsureNodeData().Namespace = a;}
public string GetNamespaceUri()   { return (_name.Prefix);}
public void SetNamespaceUri(string a) { EnsureNodeData().SetPrefix(a);}
public string GetPrefix()   { return (_name.ResolvePath());}
public string GetBaseUri()    { return (_name.LocalName);}
public void SetBaseUri(string a) { EnsureNodeData().SetLocalName(a);}

public string GetPath()
{
    // Recurses to the root, so a child "b" under a root "a" gives "/a/b".
    string  a= "";

    if (_parent != null)
    {
        a = _parent.GetPath();
    }
    return (a + "/" + GetName());
} 
public int GetChildCount() { return(_childCount); }
//
//  accessors for chid nodes
public TreeNode  GetFirstChild()   { return (_firstChild);}
public TreeNode        GetLastChild()   { return (_lastChild);}
public TreeNode        GetNextSibling() { return (_next);}
public TreeNode        GetPreviousSibling()  { return (_previous);}
public TreeNode        GetParent()  { return (_parent);}

internal EntityName  EnsureNodeData()
{
    // The copy happens once; after it _ownsName is true and later writes go straight to this
    // node's own name.
    if (_name == null || _ownsName == false)
    {
        _name = new EntityName(_name);
        _ownsName = true;
    }
    return (_name);
}

public void SetNodeData( string a, string b, string c)
{
    // Replaces the name outright, so no copy of a shared name is needed.
    _name = new EntityName( a, b, c);
    _ownsName = true;
}
//
//  accessors for chid nodes
//
public int GetNodeCount()  { return (_childCount);}
public App.CertificateStorage.ObjectList GetChildElements()  { return GetChildNodes(true); }
public App.CertificateStorage.ObjectList GetChildNodes(bool a)
{
    // The cache is filled for the requested filter and returned until a tree change or a request
    // with the other filter rebuilds it.
    if (ChildCache==null || _cacheFiltered != a)
    {
        _cacheFiltered = a;
        ChildCache = new App.CertificateStorage.ObjectList(_childCount);
        // Walks the live sibling list; when a is true, comment and processing-instruction nodes
        // are left out because they report IsElementNode false.
        for (TreeNode b = _firstChild; b != null; b = b._next)
        {
            if (a==true)
            {
                if (b.IsElementNode()==true)
                    { ChildCache.Add(b); }
            }
            else
                { ChildCache.Add(b); }
        }
    }
    return (ChildCache);
}
//
//  count of my siblings
public int GetSiblingCount(string a)
{
    // Counts every child of the parent, this node included; a parent-less node gives 0.
    if (_parent != null)
    {
        return (_parent._childCount);
    }
    return (0);
}

//
//  namespaces
public string ResolveNamespace(string a)
{
    // A declaration matches on either its prefix or its URI, so a URI passed in resolves to
    // itself; with no match the search moves up the parents and gives "" at the root.
    for (int b = 0; b < Namespaces.Count; b++)
    {
        NamespaceDeclaration   c;

        c = (NamespaceDeclaration)Namespaces[b];
        if (c.GetPrefixValue().Equals(a) == true || c.GetNamespaceUriValue().Equals(a) == true)
        {
            return (c.GetNamespaceUriValue());
        }
    }
    if (_parent == null)
    {
        return ("");
    }
    return (_parent.ResolveNamespace(a));
}
//
//      node set retrieval methods
//
//  top level: search self axis
public TreeNode SelectNode(string a)
{
    LineReader   hazyCollection;

    // Empty tokens are skipped, so "/x//y" reads as the tokens x and y; SelectPath is then called
    // with b false, so the first token is looked for among this node's children, not matched
    // against this node.
    hazyCollection = new LineReader( a, "/");
    hazyCollection.SetSkipEmptyTokens(true);
    return (SelectNodeByPath(hazyCollection));
}
//
//  relative path, search self axis, ignore qname prefix
public TreeNode SelectNodeByPath(LineReader a)   { return (SelectPath( a, false)); }

//
//  allow search some or all elements
public TreeNode SelectPath(LineReader a, bool b)
{
    return (EvaluatePath( a, b, true, false));
}

/// <summary>
/// b switches on self mode: the first token must match this node's own name and the result becomes
/// this node; c expands prefixed names; d makes positional predicates count only element children.
/// For "x/y[2]" from a node, x is found among its children, and then the second child named y is
/// found under x.
/// </summary>
public TreeNode EvaluatePath(LineReader a, bool b, bool c, bool d)
{
    TreeNode v= null;
    String     i = a.NextToken();
    
    // Several fixed tokens are read as axis shortcuts; "last()" walks forward from this node to
    // its last sibling.
    if (i.Equals(".")==true)
    {
        v = this;
    }
    else if (i.Equals("..") == true || i.Equals("Parent::") == true || i.Equals("++") == true)
    {
        v = _parent;
    }
    else if (i.Equals("next()") == true || i.Equals("following-sibling::*[1]") == true)
    {
        v = _next;
    }
    else if (i.Equals("prev()") == true || i.Equals("preceding-sibling::*[1]") == true)
    {
        v = _previous;
    }
    else if (i.Equals("last()") == true)
    {
        v = this;
        while (v._next != null)
        {
            v = v._next;
        }
    }
    else if (i.Equals("child::*[1]") == true || i.Equals("--") == true)
    {
        v = _firstChild;
    }
    else
    {
        int         j, k = 0;
        string      p = "";

        // A bracket splits "y[2]" into the name y and the predicate text 2; a name without
        // brackets leaves p empty.
        if ((j = i.IndexOf("[", StringComparison.Ordinal)) > -1)
        {
            k = i.IndexOf("]", j, StringComparison.Ordinal);
            p = StringHelper.Substring(i, j + 1, k).Trim();
            i = StringHelper.Substring(i, 0, j).Trim();
        }
        if (c == true)
        {
            //
            //  The element name's prefix part, if it has any
            //  so look up the namespace URI mapped to that prefix 
            //
            if ((j = i.IndexOf(":", StringComparison.Ordinal)) != -1)
            {
                // "p:Name" becomes the URI mapped to p, then "/", then "Name", and that expanded
                // form is what MatchesName receives; an unmapped prefix ends the search with null.
                string u = ResolveNamespace(StringHelper.Substring(i,0,j).Trim());

                if (u.Length == 0)
                {
                    return (null);
                }
                //
                //  append '/'
                if (u.EndsWith("/", StringComparison.Ordinal) == false)
                {
                    u += "/";
                }
                //
                //  reconstruct name 
                i = u + StringHelper.SubstringFrom(i, j+1).Trim();
            }
        }
        // In self mode a name mismatch fails the whole path at once; an empty name, as in a bare
        // "[2]", passes.
        if (b == true && i.Length > 0)
        {
            if (MatchesName(i)==false)
            {
                return (null);
            }
        }
        //
        //  no need to search for an indexed element if you don't have children
        if (p.Length > 0 && (_firstChild != null || b == true))
        {
            //
            //  position argument -- get nth child with optional cfg name
            if (IsAllDigits(p)==true)
            {
                // For example "[3]" gives j = 3, which must lie between 1 and _childCount or the
                // result is null.
                j = ParseDigits(p);
                if (_firstChild == null && b == true)
                {
                    // A childless node in self mode accepts only position 1, standing for itself.
                    if (j != 1) { return (null); }
                }
                else
                {
                    if (j < 1 || j > _childCount) { return (null); }
                    if (b == false)
                    {
                        if (i.Length == 0)
                        {
                            // Uses the child cache built with the filter d asked for.
                            App.CertificateStorage.ObjectList w = GetChildNodes(d);
                            // A bare "[n]" indexes the cached child list; with d true that list
                            // holds elements only, so n can exceed its size even when it is within
                            // _childCount.
                            if (j > w.Count) { return (null); }
                            v = (TreeNode)(w[j-1]);
                        }
                        else
                        {
                            //  find nth child with this element name
                            v = _firstChild;
                            // Decrements j on each name match and stops when it reaches 0, so
                            // "y[2]" stops on the second y; if there are too few matches the loop
                            // ends with v null.
                            while (v != null)
                            {
                                if (d==true && v.IsElementNode()==false)
                                    { v = v._next; continue; }
                                if (v.MatchesName(i) == true)
                                {
                                    j = j - 1;
                                }
                                if (j == 0)
                                {
                                    break;
                                }
                                v = v._next;
                            }
                        }
                    }
                    else if (j != 1)
                    {
                        return null;
                    }
                }
            }
            //
            //  predicate: [@name=val]
            //
            else if (p.StartsWith("@", StringComparison.Ordinal)==true)
            {
                String     l = "";
                String     u = "";

                // The "=" must come after at least one character of name, so "[@=v]" takes the
                // no-value branch below.
                if ((j = p.IndexOf("=", 1, StringComparison.Ordinal)) > 1)
                {
                    l = StringHelper.Substring(p, 1, j).Trim();
                    j++;
                    k = p.Length - 1;
                    // For "[@Id='v']" the last character is a quote, so j and k move inward past
                    // the repeated quotes and the value becomes v; an unquoted value is taken as
                    // written and trimmed.
                    char quote = p[k];
                    //  strip the quotes around the value
                    if (quote == '"' || quote == '\'')
                    {
                        while (j < k && p[j] == quote)
                        {
                            j++;
                        }
                        while (k >= j && p[k] == quote)
                        {
                            k--;
                        }
                    }
                    u = StringHelper.Substring(p, j, k + 1).Trim();
                }
                else
                {
                    // With no "=", the value stays "", so only an attribute whose value is empty
                    // can match.
                    l = StringHelper.SubstringFrom(p, 1).Trim();
                }
                // Outside self mode the first child matching both the name and the attribute is
                // chosen; in self mode only this node's own attributes are checked.
                if (b == false)
                {
                    v = _firstChild;
                    while (v != null)
                    {
                        if (v.MatchesName(i) == true && v.MatchesAttribute( l, u) == true)
                        {
                            break;
                        }
                        v = v._next;
                    }
                }
                else if (MatchesAttribute(l, u) == false)
                {
                    return null;
                }
            }
            //
            //  predicate: [last()-n]
            //
            else if (p.StartsWith("last()", StringComparison.Ordinal)==true)
            {
                k = 0;
                // "[last()-2]" sets k = 2, which picks the third name match counted from the end;
                // a missing number, or "last()-" with nothing after it, gives k = 0, the last
                // match.
                if ((j = p.IndexOf("-", StringComparison.Ordinal)) > -1)
                {
                    String    q = StringHelper.SubstringFrom(p, j+1).Trim();

                    if (IsAllDigits(q)==true)
                    {
                        k = ParseDigits( q);
                    }
                    else
                    {
                        return null;
                    }
                }
                // Scans backward from the last child, counting only name matches, so other
                // children in between do not use up the offset.
                v = _lastChild;
                while (v != null)
                {
                    if (v.MatchesName(i) == true)
                    {
                        if (k == 0)
                        {
                            break;
                        }
                        k--;
                    }
                    v = v._previous;
                }
            }
            else
            {
                // Any other predicate form is not supported and gives null.
                return (null);
            }
        }
        else if (b == false)
        {
            // Without a predicate, the first child whose name matches is taken; the empty name or
            // "*" takes the first child of any kind.
            v = _firstChild;
            while (v != null)
            {
                if (v.MatchesName(i) == true)
                {
                    break;
                }
                v = v._next;
            }
        }
    }
    //
    //  top-level trivial establishing self axis
    if (b == true)
    {
        // Self mode always yields this node, so any token that moved to a child or sibling is
        // dropped; the checks above could only reject the step.
        v = this;
    }
    // Remaining tokens are resolved from the node just found, always outside self mode; a null
    // step stops the walk and returns null.
    if (a.HasMoreTokens() == true && v != null)
    {
        //
        //  if the found node is an element and has remaining /-delimited 
        //  selectors, recurse with remaining selectors ignoring prefix
        //
        return (v.EvaluatePath( a, false, c, d));
    }
    return (v);
} // EvaluatePath()

public bool MatchesName(string a)
{
    // The empty pattern and "*" match even nameless comment and processing-instruction nodes; any
    // other pattern fails on them because their _name is null.
    if (a.Length == 0 || a.Equals("*") == true)
    {
        return (true);
    }
    if (_name == null)
    {
        return (false);
    }
    return (_name.Matches(a));
}

//  Determine if this string contains only digits
static bool IsAllDigits( string val)
{
    for (int f = 0; f < val.Length; f ++)
    {
        // char.IsDigit is checked per character; an empty string passes and then parses to 0.
        if (char.IsDigit(val[f]) == false)
            { return (false); }
    }
    return (true);
}
//
//  Integer value of this all-digits (IsAllDigits) string
static int    ParseDigits( string val)
{
    int f = 0;

    for (int g=0; g < val.Length; g++)
    {
        // Subtracting 48, the code of '0', turns each character into its digit value, so "12"
        // gives 1*10 + 2 = 12.
        f=f*10 + (((int)val[g]) - 48);
    }
    return(f);
}
//
//  does this element have an attribute with this name and val 
public bool MatchesAttribute( string a, string b)
{
    String              d = "";
    int                 e;

    //  find prefix, strip it off, and set it in temp var
    if ((e = a.IndexOf(":", StringComparison.Ordinal))>=0)
    {
        // For "ns:Id" the prefix ns must equal the attribute's prefix; without a prefix an
        // attribute with any prefix can match.
        d = StringHelper.Substring(a, 0, e);
        a = StringHelper.SubstringFrom(a, e+1);
    }
    for (int f = 0; f < Attributes.Count; f ++)
    {
        XmlAttributeEntry  o;

        o = (XmlAttributeEntry)(Attributes[f]);
        //  this requires either that there is no attr prefix or
        //  the prefixes match
        if (d.Length <= 0 || o.GetPrefix().Equals(d) == true)
        {
            // Name and value are compared exactly and case-sensitively; the first attribute that
            // matches returns true.
            if (o.GetLocalName().Equals(a)==true && o.GetValue().Equals(b)==true)
            {
                return (true);
            }
        }
    }

    return (false);
}   // MatchesAttribute()

//
//      node tree manipulation methods
//
//
//  ORDINAL INSERT
//  insert another node AFTER this one
public void InsertAfter(TreeNode a)
{
    // The new node takes this node's parent and next sibling, so it ends up directly after this
    // node in the same child list.
    a._parent = _parent;
    a._next = _next;
    a._previous = this;
    _next = a;
    if (a._next != null)
    {
        a._next._previous = a;
    }
    if (_parent != null)
    {
        // This node's parent gets the count increase; if this node has no parent, no count
        // changes.
        _parent._childCount++;
        //
        //  if I am the last child, the newly inserted node then becomes the
        //  last child of the parent
        if (_parent._lastChild == this)
        {
            _parent._lastChild = a;
        }
        // The parent's cached list went out of date when its child list changed, so it is cleared.
        _parent.ChildCache = null;
    }
    ChildCache = null;
}
//  push this onto end of my children
public void AppendChild(TreeNode a)
{
    // The parent is set before linking; if there are no children yet, InsertChildAfter falls
    // through to InsertFirstChild.
    a._parent = this;
    InsertChildAfter(_lastChild, a);
}

private void InsertChildAfter(TreeNode a, TreeNode b)
{
    // The count is raised before choosing a branch, so both paths add exactly one.
    _childCount++;
    // A null anchor or an empty list puts the new node at the front of the list.
    if (_firstChild == null || _lastChild == null || a == null)
    {
        InsertFirstChild( b);
        return;
    }
    else
    {
        TreeNode    c;

        // Links the new node between the anchor and the anchor's old next node; if there is no
        // next node, the new node becomes _lastChild.
        c = a._next; a._next = b;
        b._previous = a; b._next = c;
        if (c == null)
            { _lastChild = b; }
        else
            { c._previous = b; }
    }
    ChildCache = null;
}

private void InsertFirstChild(TreeNode a)
{
    if (_firstChild == null)
    {
        _firstChild = _lastChild = a;
        a._next = null;
        a._previous = null;
    }
    else
    {
        // Prepends in front of the current first child; _lastChild does not change.
        a._next = _firstChild;
        _firstChild._previous = a;
        _firstChild = a;
    }
    ChildCache = null;
}
//
//  DELETION
//  remove the node matching the specified path
public void RemoveSelected(string a)
{
    // The path is resolved from this node, but only a direct child of this node is removed,
    // because RemoveChild ignores other nodes.
    TreeNode      b = SelectNode(a);

    if (b != null)
    {
        RemoveChild( b);
    }
}
//
//  remove this child node
public void RemoveChild(TreeNode a)
{
    // Nodes belonging to another parent are ignored, which keeps _childCount correct.
    if (a._parent != this)
        { return; }
    _childCount--;

    TreeNode b = a._previous;
    TreeNode c = a._next;

    // A null neighbour on either side means the removed node was first or last, so the matching
    // end pointer is moved instead.
    if (b == null)
    {
        _firstChild = c;
    }
    else
    {
        b._next = c;
    }
    if (c == null)
    {
        _lastChild = b;
    }
    else
    {
        c._previous = b;
    }
    ChildCache = null;
}
//
//  remove Nth child
public void RemoveAt(int a)
{
    // The index is zero-based; an index past the end finds no node and nothing is removed.
    TreeNode        o = GetNodeAt(a);

    if (o != null)
    {
        RemoveChild(o);
    }
    ChildCache = null;
}

public TreeNode FindFirstNamed(string a)
{
    // Searches direct children only, not deeper descendants.
    for (TreeNode b = _firstChild; b != null; b = b._next)
    {
        if (b.MatchesName(a) == true)
        {
            return (b);
        }
    }
    return (null);
}
//
//  get the node by index
public TreeNode GetNodeAt(int a)
{
    TreeNode b = _firstChild;

    // Takes a steps from the first child, so 0 gives the first child and any index at or past the
    // count gives null.
    while (a-- > 0 && b != null)
    {
        b = b._next;
    }
    return (b);
}

public List<TreeNode> SelectAllNamed(string a)
{
    List<TreeNode>        c = new List<TreeNode>();

    for (TreeNode b = _firstChild; b != null; b = b._next)
    {
        if (b.MatchesName(a) == true)
        {
            c.Add(b);
        }
    }
    return (c);
}
//
//  index setter method
public void InsertAtIndex(TreeNode a, int b)
{
    // The new node goes after the node at index b, so b = 0 puts it second; an index at or past
    // the count finds no anchor and puts it first.
    TreeNode      c = GetNodeAt(b);

    a._parent = this;
    InsertChildAfter(c, a);
}
//
//  index setter synonym
public void InsertNodeAt(TreeNode a, int b)
{
    InsertAtIndex( a, b);
}
//
//  child remove all method
public void ClearChildren()
{
    // Each child's parent pointer is cleared before the list is dropped, so later RemoveChild
    // calls from this node ignore them.
    for (TreeNode a = _firstChild; a != null; a = a._next)
    {
        a._parent = null;
    }
    _firstChild = null; _lastChild = null;
    ChildCache = null;
    _childCount = 0;
}
//
//  save off local text desc not necessarily in DOM for convenience
public string GetText()
{
    if (_text != null)
        { return (_text.ToString()); }
    return ("");
}

public void SetText(string a)
{
    // Null or empty drops the buffer, so GetText then returns "".
    if (a == null || a.Length == 0)
    {
        _text = null;
        return;
    }
    if (_text == null)
        { _text = new StringBuilder(); }
    else { _text.Length = 0; }

    _text.Append(a);
}

public void AppendText(string a)
{
    // Appends to the text already held; the buffer is created on the first call.
    if (_text == null)
        { _text = new StringBuilder(); }
    _text.Append(a);
}


//
//  language support
//
public override Object Clone()
{
    // Shallow copy: the clone shares its links, lists, name and text buffer with this node, so
    // neither owns the shared name any more.
    TreeNode a = (TreeNode)MemberwiseClone();
    // Both nodes lose ownership, so whichever writes through EnsureNodeData first gets its own
    // copy of the name.
    a._ownsName = false;
    _ownsName = false;
    return a;
}

public virtual bool IsComment()
    { return (false); }
public virtual bool IsProcessingInstruction()
    { return (false); }
public virtual bool IsElementNode()
    { return (true); }

}   //  TreeNode

/////////////////////////////////////////////////////////////
//
//  CommentNode  : comment node
//
/////////////////////////////////////////////////////////////
internal class CommentNode : TreeNode
{
/// <summary>
/// Comment nodes pass a null name and null attribute and namespace lists to the base class, and
/// keep their content here instead.
/// </summary>
public string CommentText;

internal CommentNode( TreeNode         a, string b, int         c, int         d):
                base(a, null, null, null, c, d)
{
    CommentText = b;
}

public override bool IsComment()
    { return (true); }

/// <summary>
/// Returning false keeps comments out of GetChildElements and out of positional counts when d is
/// true.
/// </summary>
public override bool IsElementNode()
    { return (false); }

}   //  CommentNode

/////////////////////////////////////////////////////////////
//
//  ProcessingInstructionNode  : processing instruction node
//
/////////////////////////////////////////////////////////////
internal class ProcessingInstructionNode : TreeNode
{
/// <summary>
/// Holds the processing-instruction content; like a comment, the node has no name or lists of its
/// own.
/// </summary>
public string InstructionData;

internal ProcessingInstructionNode( TreeNode a, string b,  int         c, int d):
                    base(a, null, null, null, c, d)
{
    InstructionData = b;
}

public override bool IsProcessingInstruction()
    { return (true); }

public override bool IsElementNode()
    { return (false); }

}   //  ProcessingInstructionNode

//
//  only used for transfer in from SAX XmlReader
//  and output 
/////////////////////////////////////////////////////////////
//
//  NamespaceDeclaration  : Namespace node container
//
/////////////////////////////////////////////////////////////
internal class NamespaceDeclaration : CloneableBase
{
private string _namespaceUri;
private string _prefix;
private bool   _isDefault;

/// <summary>
/// Both the prefix and the URI start as "".
/// </summary>
public NamespaceDeclaration() : this ("", "")
{
}

/// <summary>
/// The first argument is the URI and the second is the prefix.
/// </summary>
public NamespaceDeclaration( string a, string b)
{
    _namespaceUri = a;
    _prefix = b;
}

public string GetNamespaceUriValue()   { return (_namespaceUri); }
public string GetPrefixValue() { return (_prefix); }
 
public bool IsDefaultDeclaration()  { return (_isDefault); }
 
public void SetNamespaceUriValue(string val)   { _namespaceUri = val;}
public void SetPrefixValue(string val)   { _prefix = val;}
public void SetIsDefault(bool val)   { _isDefault = val;}
 
public override Boolean Equals9(Object a)
{
    // Both branches compare the string against the URI; the ":" branch adds the same prefix to
    // each side, so the prefix has no effect on the result.
    if (a is string)
    {
        string b = (string)a;

        if (b.IndexOf(":", StringComparison.Ordinal) > 0)
        {
            return (string.Concat(_prefix, ":", b) == string.Concat(_prefix, ":", _namespaceUri));
        }
        return (b.Equals(_namespaceUri));
    }
    // Objects other than strings are compared by the base class's Equals9.
    return (base.Equals9(a));
}

public override int GetHashCode3()
{
    return (base.GetHashCode3());
}

public override string ToString()
{
    App.CertificateStorage.TextBuilder         orbitSBuilder = new App.CertificateStorage.TextBuilder();

    orbitSBuilder.Append("xmlns");
    // A prefix of "xmlns" gives the default form xmlns="u"; a prefix p gives xmlns:p="u".
    if (!_prefix.Equals("xmlns"))
    {
        orbitSBuilder.Append(":" + _prefix);
    }
    orbitSBuilder.Append("=" + "\"" + _namespaceUri + "\"");
    return (orbitSBuilder.ToText());
}
public override object Clone()
{
    return MemberwiseClone();
}
 
public Boolean MatchesUriPrefix(string a)
{
    // Delegates to StringHelper.StartsWith with the URI as the first argument and the given string
    // as the second.
    return (StringHelper.StartsWith( _namespaceUri, a));
}

}   //  NamespaceDeclaration

}
