/*
 * Models an editable document tree in which each node keeps links to its parent, its siblings and
 * its first and last child, along with a running child count, attribute and namespace lists,
 * source positions and a text buffer. Name data sits in a QualifiedName that several nodes may
 * share, and setters copy it before writing. A slash-separated path query is split into steps, and
 * EvaluatePath resolves one step per call, recursing from each node it finds. Insert and remove
 * methods relink neighbours, adjust the count and drop the cached child list.
 */
using System;
namespace PdfSigning{
using App.Core;
using System.Text;
internal class NavNode : DocumentBase {
private NavNode parent,previousSibling,nextSibling,firstChild,lastChild;
internal ObjectList Namespaces;
internal ObjectList Attributes;
/// <summary>
/// Child list returned by GetFilteredChildNodes; the tree-changing methods null it so the next
/// request rebuilds it.
/// </summary>
internal ObjectList cachedChildren;
private bool cachedFiltered;
StringBuilder textBuffer;
internal int startPosition;
internal int lineNumber;
internal int endPosition;
internal int columnNumber;
private int childCount;
/// <summary>
/// False while nodeInfo may be shared with another node, as after the internal constructor or
/// Clone; setters then copy it before writing.
/// </summary>
private bool ownsNodeInfo;
private QualifiedName nodeInfo;
public NavNode(){
Namespaces=new ObjectList();
Attributes=new ObjectList();
nodeInfo=new QualifiedName();
ownsNodeInfo=true;
}
/// <summary>
/// Name parts reach QualifiedName in the order d, e, b, c; the attribute and namespace lists are
/// kept exactly as the caller passes them.
/// </summary>
public  NavNode(NavNode a,String b,String c,String d,String e,
ObjectList  o, ObjectList p,
int q,int r){
parent=a;
nodeInfo=new QualifiedName(d,e,b,c);
ownsNodeInfo=true;
Attributes=o;
Namespaces=p;
startPosition=q;
endPosition=r;
}
internal NavNode(NavNode  a,
QualifiedName b,
 ObjectList  c, ObjectList d,
int  e,int  o){
parent=a;
nodeInfo=b;
ownsNodeInfo=false;
Attributes=c;
Namespaces=d;
startPosition=e;
endPosition=o;
}
public int GetStartPosition(){
return startPosition;
}
public void SetStartPosition(int  a){
startPosition=a;
}
public int GetLineNumber(){
return lineNumber;
}
public void SetLineNumber(int  a){
lineNumber=a;
}
public void SetColumnNumber(int  a){
columnNumber=a;
}
public int GetColumnNumber(){
return columnNumber;
}
public void SetEndPosition(int  a){
endPosition=a;
}
public int GetEndPosition(){
return endPosition;
}
public ObjectList GetNamespaces(){
return Namespaces;
}
public ObjectList GetAttributes(){
return Attributes;
}
/// <summary>
/// Matches on local name only and ignores prefixes; the first match wins, and "" means no such
/// attribute.
/// </summary>
public String GetAttributeValue(String a){
for(int b=0;b<Attributes.Count;b++){
NamespaceAttribute c=(NamespaceAttribute)Attributes[b];
if(c.GetLocalName().Equals(a)){
return c.GetAttributeValue();
}
}
return "";
}
public String GetLocalName(){
return nodeInfo.FullName;
}
public String GetPrefix(){
return nodeInfo.BasePath;
}
public void SetPrefix(String  a){
EnsureOwnNodeInfo().BasePath=a;
}
public String GetNamespaceUri(){
return nodeInfo.Scope;
}
public void SetNamespaceUri(String  a){
EnsureOwnNodeInfo().SetScope(a);
}
public String GetValue(){
return nodeInfo.BuildPath();
}
public String GetTextValue(){
return nodeInfo.Path;
}
public void SetTextValue(String  a){
EnsureOwnNodeInfo().SetPath(a);
}
/// <summary>
/// Built recursively from the root down, so a node "a" under root "doc" yields "/doc/a".
/// </summary>
public String GetPath(){
String a="";
if(parent!=null)a=parent.GetPath();
return a+"/"+GetLocalName();
}
public int GetChildCount(){
return childCount;
}
public NavNode GetFirstChild(){
return firstChild;
}
public NavNode GetLastChild(){
return lastChild;
}
public NavNode GetNextSibling(){
return nextSibling;
}
public NavNode GetPreviousSibling(){
return previousSibling;
}
public NavNode GetParent(){
return parent;
}
/// <summary>
/// Copy-on-write: shared or missing name data is replaced by a fresh copy, so an edit never reaches
/// another node.
/// </summary>
internal QualifiedName EnsureOwnNodeInfo(){
if(nodeInfo==null || !ownsNodeInfo){
nodeInfo=new QualifiedName( nodeInfo);
ownsNodeInfo=true;
}
return nodeInfo;
}
public void SetNodeInfo(String a,String b,String c){
nodeInfo=new QualifiedName(a,b,c);
ownsNodeInfo=true;
}
public int CountChildren(){
return childCount;
}
public ObjectList GetChildNodes(){
return GetFilteredChildNodes( true);
}
/// <summary>
/// The list is built for the requested filter and reused until a tree change or a request with
/// the other filter rebuilds it.
/// </summary>
public ObjectList GetFilteredChildNodes(bool a){
// Only one filter's list is kept, so alternating calls with true and false rebuild it each time;
// the cached list itself is returned, not a copy.
if(cachedChildren==null || cachedFiltered!=a){
cachedFiltered=a;
cachedChildren=new ObjectList( childCount);
for(NavNode b=firstChild;b!=null;b=b.nextSibling){
if(a){
if(b.IsElement()){
cachedChildren.Add(b);
}
}else cachedChildren.Add(b);
}
}
return cachedChildren;
}
public int GetParentChildCount(String a){
if(parent!=null)return parent.childCount;
return 0;
}
public String LookupNamespaceUri(String a){
for(int b=0;b<Namespaces.Count;b++){
NamespaceDeclaration c=(NamespaceDeclaration)Namespaces[b];
// An entry matches by prefix or by URI, and this node's declarations are searched before each
// ancestor's; "" means nothing matched up to the root.
if(c.GetPrefix().Equals(a) || c.GetNamespaceUri().Equals(a))return c.GetNamespaceUri();
}
if(parent==null)return "";
return parent.LookupNamespaceUri(a);
}
public NavNode SelectNodes(String a){
StringTokenizer b=new StringTokenizer(a,"/");
b.SetQuoteAware( true);
return SelectNodesByPath(b);
}
public NavNode SelectNodesByPath(StringTokenizer a){
return SelectNodesByPathFiltered(a,false);
}
public NavNode SelectNodesByPathFiltered( StringTokenizer a,  bool b){
return EvaluatePath(a,b,true,false);
}
/// <summary>
/// Each call consumes one token. b tests this node itself instead of its children, c resolves
/// prefixes, and d makes positional selection count elements only. A step that cannot be satisfied
/// returns null; otherwise evaluation continues from the found node with b cleared.
/// </summary>
public NavNode EvaluatePath(StringTokenizer a,bool b,bool c,bool d){
NavNode e=null;
String o=a.ReadToken();
// ".", "..", the sibling tokens, last() and the first-child tokens follow links directly, with no
// name matching.
if(o.Equals("."))e=this;
else if(o.Equals("..") || o.Equals("Parent::") || o.Equals("++"))e=parent;
else if(o.Equals("next()") || o.Equals("following-sibling::*[1]"))e=nextSibling;
else if(o.Equals("prev()") || o.Equals("preceding-sibling::*[1]"))e=previousSibling;
else if(o.Equals("last()")){
e=this;
for(;e.nextSibling!=null;e=e.nextSibling);
}
else if(o.Equals("child::*[1]") || o.Equals("--"))e=firstChild;
else {
int p=0;
int ax=0;
String by="";
// Splits a step such as "item[2]" into the name "item" and the predicate "2".
if((p=o.IndexOf("[",StringComparison.Ordinal))>-1){
ax=o.IndexOf("]",p,StringComparison.Ordinal);
by=StringUtil.SubstringRange(o,p+1,ax).Trim();
o=StringUtil.SubstringRange(o,0,p).Trim();
}
if(c){
// If "ds" is declared as URI "u", then "ds:Sig" becomes "u/Sig"; an undeclared prefix fails the
// step.
if((p=o.IndexOf( ":",StringComparison.Ordinal))!=-1){
String cd=LookupNamespaceUri(StringUtil.SubstringRange(o,0,p).Trim());
if(cd.Length==0)return null;
if(!cd.EndsWith("/", StringComparison.Ordinal))cd+="/";
o=cd+StringUtil.SubstringFrom(o,p+1).Trim();
}
}
// In self-test mode this node's own name must match the step.
if(b && o.Length>0 && !MatchesName( o))return null;
// When there are no children, a predicate is checked only in self-test mode; otherwise the step
// yields null.
if(by.Length>0 && ( firstChild!=null|b)){
// Positions start at 1. For "item[2]", each child named item decrements p and the walk stops at
// the second one; with fewer matches it runs past the end and returns null.
if(IsNumeric(by)){
p=ParseNumber(by);
if(firstChild==null& b){
if(p!=1)return null;
}
else{
if(p<1|| p>childCount)return null;
if(!b){
// A bare position such as "[3]" takes the third entry of the child list built for filter d.
if(o.Length==0){
ObjectList fl=GetFilteredChildNodes(d);
if(p>fl.Count)return null;
e=(NavNode)fl[p-1];
}
else {
e=firstChild;
while(e != null){
if(d && !e.IsElement())e=e.nextSibling;
else {
if(e.MatchesName(o))p--;
if(p==0)break;
e=e.nextSibling;
}
}
}
}else if(p!=1)return null;
}
}else if(by.StartsWith("@", StringComparison.Ordinal)){
String @do="";
String ep="";
if((p=by.IndexOf("=",1, StringComparison.Ordinal))>1){
@do=StringUtil.SubstringRange(by,1,p).Trim();
p++;
ax=by.Length-1;
char @if=by[ax];
if(@if=='\"'|| @if=='\''){
while(p<ax && by[p]==@if)p++;
}
@if=by[ax];
if(@if=='\"'|| @if=='\''){
while(ax>=p && by[ax]==@if)ax--;
}
ep=StringUtil.SubstringRange( by, p,ax+1).Trim();
}
else {
@do=StringUtil.SubstringFrom(by,1).Trim();
}
if(!b){
e=firstChild;
for(;e!=null;e=e.nextSibling){
if(e.MatchesName(o) && e.HasAttribute(@do,ep))break;
}
}
else if(!HasAttribute( @do,ep))return null;
}
else if(by.StartsWith("last()", StringComparison.Ordinal)){
ax=0;
if((p=by.IndexOf("-", StringComparison.Ordinal))>-1){
String @in= StringUtil.SubstringFrom(by,p+1).Trim();
if(IsNumeric(@in))ax=ParseNumber(@in);
else return null;
}
e=lastChild;
for(;e!=null;e=e.previousSibling)if(e.MatchesName(o)){
if(ax==0)break;
ax--;
}
}else return null;
}else if(!b){
e=firstChild;
for(;e!=null;e=e.nextSibling){
if(e.MatchesName(o))break;
}
}
}
// In self-test mode the walk always continues from this node, whatever was selected above.
if(b)e=this;
if(a.HasMoreTokens() && e!=null)
return e.EvaluatePath(a,false,c,d);
return e;
}
public bool MatchesName(String a){
// An empty name or "*" matches any node, including one with no name data.
if(a.Length==0||a.Equals("*"))return true;
if(nodeInfo==null)return false;
return nodeInfo.Matches(a);
}
static bool IsNumeric(String a){
for(int b=0;b<a.Length;b++)if(!char.IsDigit(a[b]))return false;
return true;
}
static int ParseNumber(String a){
int i=0;
// Callers check IsNumeric first; "12" gives 1*10+2 = 12.
for(int j=0;j<a.Length;j++)i=i*10+(a[j]-48);
return i;
}
public bool HasAttribute(String a,String b){
String c="";
// A name such as "ds:Id" also requires the prefix "ds", while an unprefixed name accepts any
// prefix; the value must match exactly.
int d=a.IndexOf( ":", StringComparison.Ordinal);
if(d>=0){
c=StringUtil.SubstringRange(a,0,d);
a= StringUtil.SubstringFrom(a, d+ 1);
}
for(int e=0;e<Attributes.Count;e++){
NamespaceAttribute o=(NamespaceAttribute)Attributes[e];
if(c.Length>0 && !o.GetPrefix().Equals(c))continue;
if(o.GetLocalName().Equals(a) && o.GetAttributeValue().Equals(b))return true;
}
return false;
}
//// ========== TREE MANIPULATION =========
//insert sibling after this element
public void InsertAfter( NavNode a){
a.parent=parent;
a.nextSibling=nextSibling;
a.previousSibling=this;
nextSibling=a;
// The parent's count and lastChild are updated here; a node with no parent only has its sibling
// links set.
if(a.nextSibling!=null)a.nextSibling.previousSibling=a;
if(parent!=null){
parent.childCount++;
if(parent.lastChild==this)parent.lastChild=a;
parent.cachedChildren=null;
}
// Clears this node's cache as well as the parent's.
cachedChildren=null;
}
//add the element to the list of children
public void AppendChild(NavNode a){
a.parent=this;
InsertAfterChild(lastChild,a);
}
//insert a child after the specified child
void InsertAfterChild(NavNode a,NavNode b){
// The count goes up before the branch, so insertion at the front is counted too; a null anchor
// puts the new node first.
childCount++;
if(firstChild==null || lastChild==null || a==null){
InsertFirst(b);
return;
}
NavNode z = a.nextSibling;
a.nextSibling=b;
b.previousSibling=a;
b.nextSibling=z;
if(z==null)lastChild=b;
else z.previousSibling=b;
cachedChildren=null;
}
void InsertFirst(NavNode e){
if(firstChild==null){
firstChild=lastChild=e;
e.nextSibling=null;
e.previousSibling=null;
}
else{
e.nextSibling=firstChild;
firstChild.previousSibling=e;
firstChild=e;
}
cachedChildren=null;
}
///// ========= REMOVE=======
// removes the child selected by the path
public void RemoveMatchingNodes(String a){
// The path is evaluated from this node, and the result is removed only if it is a direct child,
// because RemoveChild ignores any other node.
NavNode b=SelectNodes(a);
if(b!=null)RemoveChild( b);
}
//removes child based on the object reference
public void RemoveChild(NavNode a){
if(a.parent!=this)return;
childCount--;
NavNode b=a.previousSibling;
NavNode c=a.nextSibling;
if(b==null)firstChild=c;
else b.nextSibling=c;
if(c==null)lastChild=b;
else c.previousSibling=b;
cachedChildren=null;
}
public void RemoveChildAt(int a){
NavNode b=GetChildAt(a);
if(b!=null)RemoveChild(b);
cachedChildren=null;
}
public NavNode FindFirstChild(String a){
for(NavNode b=firstChild;b!=null;b=b.nextSibling){
if(b.MatchesName(a))return b;
}
return null;
}
public NavNode GetChildAt(int a){
NavNode b= firstChild;
// The index starts at 0, so 1 gives the second child; an index past the end gives null.
for(;a-->0 && b!=null;b=b.nextSibling);
return b;
}
public System.Collections.Generic.List<NavNode> GetMatchingChildren(String a){
System.Collections.Generic.List<NavNode> b=new System.Collections.Generic.List<NavNode>();
for(NavNode c=firstChild;c!=null;c =c.nextSibling){
if(c.MatchesName(a))b.Add(c);
}
return b;
}
public void InsertChildAt(NavNode  a,int b){
// The new node goes after the child at index b, so 0 places it second; an index past the end, or
// an empty child list, places it first.
NavNode c=GetChildAt(b);
a.parent=this;
InsertAfterChild(c,a);
}
public void InsertNodeAt(NavNode a,int b){
InsertChildAt(a,b);
}
public void ClearChildren(){
// Only the parent links are cleared; the links among the detached children stay in place.
for(NavNode a=firstChild;a != null;a=a.nextSibling)a.parent=null;
firstChild=null;
lastChild=null;
cachedChildren=null;
childCount=0;
}
public String GetTextBuffer(){
if(textBuffer!=null)return textBuffer.ToString();
return "";
}
public void SetTextBuffer(String a){
if(a==null || a.Length==0){
textBuffer=null;
return;
}
if(textBuffer==null)textBuffer=new StringBuilder();
else textBuffer.Length=0;
textBuffer.Append(a);
}
public void AppendText(String a){
if(textBuffer==null)textBuffer=new StringBuilder();
textBuffer.Append(a);
}
public override Object Clone(){
// Shallow copy: links, lists and name data are shared, so both nodes are marked as not owning the
// name data, and either one copies it before its first name edit.
NavNode a=(NavNode)MemberwiseClone();
a.ownsNodeInfo=false;
ownsNodeInfo=false;
return a;
}
//and virtual methods. there are overridden by specialized nodes for comments and text
public virtual bool IsComment(){
return false;
}
public virtual bool IsText(){
return false;
}
public  virtual bool IsElement(){
return true;
}
}
/// <summary>
/// Comment nodes are given null name data and null lists, so MatchesName accepts them only for an
/// empty or "*" step; IsElement returning false keeps them out of filtered child lists.
/// </summary>
internal class CommentNode : NavNode {
public String CommentText;
//Comment constructor
internal CommentNode( NavNode a,String b,int c,int d):base(a,
null,
null,null,
c,d){
CommentText=b;
}
public override bool IsComment(){
return true;
}
public  override bool  IsElement(){
return false;
}
}
internal class TextNode : NavNode {
public String TextContent;
//text constructor
internal TextNode(NavNode a,String b,int c,int d):base(a,
null,
null,null,
c,d){
TextContent=b;
}
public override bool IsText(){
return true;
}
public override bool  IsElement(){
return false;
}
}
}
