/*
 * Base of the content tree: each node serializes itself to content-stream text and keeps a link to
 * its containing ContentContainer, used to find the PageContentBuilder that owns it.
 */
namespace PdfSigning2 {
internal abstract class ContentNode{
	protected internal ContentContainer parent;

	public abstract string Serialize();
	internal virtual PageContentBuilder GetOwnerBlock() {
		// Starts at the node itself, so a PageContentBuilder returns itself; null means the parent
		// chain ended without one.
		ContentNode container = this;
		while (container != null && !(container is PageContentBuilder)) {
			container = container.parent;
		}
		if (!(container is PageContentBuilder)) {
			return null;
		}
		return (PageContentBuilder)container;
	}
	public ContentContainer GetParent() {
    	return parent;
	}

	internal void SetParent(ContentContainer container) {
    	parent = container;
	}
}
}
