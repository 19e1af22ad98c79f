/*
 * Writes its text verbatim followed by a space, with no line end.
 */
namespace PdfSigning2 {
internal class RawContent : ContentNode{
	private string content;
	internal RawContent(string text) {
		content = text;
	}
	public override string Serialize() {
	    return content + " ";
	}
}
}
