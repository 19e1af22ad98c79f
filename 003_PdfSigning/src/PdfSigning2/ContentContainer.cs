/*
 * Holds an ordered list of content nodes and serializes them by concatenating each child's output
 * in order. Adds, inserts and removals made through AddChild, InsertChild and RemoveChild keep
 * each child's parent link in step and flag the PageContentBuilder above this container as
 * modified. The typed helpers each build one operator or nested container, attach it, and return
 * it, so nested structure is built by calling these helpers again on the returned containers.
 */
using System.Collections.Generic;
using System.Text;
namespace PdfSigning2 {
internal class ContentContainer : ContentNode{
	/// <summary>
	/// Children in content-stream order; Serialize writes them in exactly this order.
	/// </summary>
	protected internal List<ContentNode> children = new List<ContentNode>();

	public override string Serialize() {
	    StringBuilder buf = new StringBuilder();
	    foreach (ContentNode node in children) {
	        buf.Append(node.Serialize());
	    }
	    return buf.ToString();
	}

	internal
	List<ContentNode> GetChildren() {
		return children;
	}

	/// <summary>
	/// Walks up from this container; when it isn't under a PageContentBuilder yet, nothing is
	/// flagged, so nodes added before the container is attached leave no mark.
	/// </summary>
	protected internal void MarkOwnerDirty() {
		PageContentBuilder page = GetOwnerBlock();
		if (page != null) {
			page.SetModified(true);
		}
	}
	internal void AddChild(ContentNode token) {
    	children.Add(token);
    	token.SetParent(this);
    	MarkOwnerDirty();
	}
	/// <summary>
	/// Index follows List.Insert: 0..Count is valid, Count appends, anything else throws
	/// ArgumentOutOfRangeException.
	/// </summary>
	internal void InsertChild(int i, ContentNode token) {
    	children.Insert(i, token);
    	token.SetParent(this);
    	MarkOwnerDirty();
	}
	internal void RemoveChild(int i) {
		// The node is read before removal so its parent link can be cleared afterwards; a detached
		// node then reports no owner page.
		ContentNode token = children[i];
	    children.RemoveAt(i);
	    token.SetParent(null);
	    MarkOwnerDirty();
	}
	internal RawContent AddText(string text) {
	    RawContent token = new RawContent(text);
	    AddChild(token);
	    return token;
	}
	internal SpanProperties AddSpanProperties() {
	    SpanProperties token = new SpanProperties();
	    AddChild(token);
	    return token;
	}
	internal SetTextMatrix AddTextMatrix(string[] operands) {
	    SetTextMatrix token = new SetTextMatrix(operands);
	    AddChild(token);
	    return token;
	}
	internal SetTextMatrix AddTextMatrix(double[] operands) {
	    SetTextMatrix token = new SetTextMatrix(operands);
	    AddChild(token);
	    return token;
	}

	internal ConcatMatrix AddConcatMatrix(string[] operands) {
	    ConcatMatrix token = new ConcatMatrix(operands);
	    AddChild(token);
	    return token;
	}

	/// <summary>
	/// Places the cm at the given child position; index 0 puts it before every existing child, so
	/// it is serialized first.
	/// </summary>
	internal ConcatMatrix InsertConcatMatrix(int index, string[] operands) {
	    ConcatMatrix token = new ConcatMatrix(operands);
	    InsertChild(index, token);
	    return token;
	}

	internal ConcatMatrix AddConcatMatrix(double[] operands) {
	    ConcatMatrix token = new ConcatMatrix(operands);
	    AddChild(token);
	    return token;
	}
	internal ConcatMatrix InsertConcatMatrix(int index, double[] operands) {
	    ConcatMatrix token = new ConcatMatrix(operands);
	    InsertChild(index, token);
	    return token;
	}
	internal NamedOperator AddNamedOperator(string name, string[] operands) {
	   NamedOperator token = new NamedOperator(name, operands);
	   AddChild(token);
	    return token;
	}

	/// <summary>
	/// Takes the name before the index, unlike the other Insert helpers.
	/// </summary>
	internal NamedOperator InsertNamedOperator(string name, int index, string[] operands) {
	   NamedOperator token = new NamedOperator(name, operands);
	   InsertChild(index, token);
	    return token;
	}

	internal NamedOperator AddNamedOperator(string name, double[] operands) {
	   NamedOperator token = new NamedOperator(name, operands);
	   AddChild(token);
	    return token;
	}

	internal NamedOperator InsertNamedOperator(string name, int index, double[] operands) {
	   NamedOperator token = new NamedOperator(name, operands);
	   InsertChild(index, token);
	    return token;
	}
	internal RectangleOperator AddRectangle(string[] operands) {
	    RectangleOperator token = new RectangleOperator(operands);
	    AddChild(token);
	    return token;
	}
	internal RectangleOperator InsertRectangle(int index, string[] operands) {
	    RectangleOperator token = new RectangleOperator(operands);
	    InsertChild(index, token);
	    return token;
	}
	internal RectangleOperator AddRectangle(double x, double y, double w, double h) {
	    RectangleOperator token = new RectangleOperator(x, y, w, h);
	    AddChild(token);
	    return token;
	}
	internal RectangleOperator InsertRectangle(int index, double x, double y, double w, double h) {
	    RectangleOperator token = new RectangleOperator(x, y, w, h);
	    InsertChild(index, token);
	    return token;
	}
	/// <summary>
	/// Unlike the other helpers, operands stay as strings and a TextOperand can be attached;
	/// PageContentProcessor picks out Tj and TJ nodes of this type for font substitution.
	/// </summary>
	internal ContentOperator AddOperator(string name, string[] operands, TextOperand text) {
	    ContentOperator token = new ContentOperator(name, operands, text);
	    AddChild(token);
	    return token;
	}
	internal ContentContainer AddContentContainer() {
	    ContentContainer token = new ContentContainer();
	    AddChild(token);
	    return token;
	}
	internal TextObject AddTextObject() {
	    TextObject token = new TextObject();
	    AddChild(token);
	    return token;
	}
	internal ContentContainer2 AddGraphicsState() {
	    ContentContainer2 token = new ContentContainer2();
	    AddChild(token);
	    return token;
	}
	internal MarkedContentSection AddMarkedContent() {
	    MarkedContentSection token = new MarkedContentSection();
	    AddChild(token);
	    return token;
	}
	internal MarkedContentSection AddMarkedContent(string tag) {
	    MarkedContentSection token = new MarkedContentSection(tag);
	    AddChild(token);
	    return token;
	}
	internal MarkedContentSection AddMarkedContent(string tag, string properties) {
	    MarkedContentSection token = new MarkedContentSection(tag, properties);
	    AddChild(token);
	    return token;
	}
	internal SetFontOperator AddFontSelector(string fontName, double fontSize, string name) {
	    SetFontOperator token = new SetFontOperator(fontName, fontSize, name);
	    AddChild(token);
	    return token;
	}
	internal XObjectOperator AddXObjectInvoke(string resourceName) {
	    XObjectOperator token = new XObjectOperator(resourceName);
	    AddChild(token);
	    return token;
	}
}
}
