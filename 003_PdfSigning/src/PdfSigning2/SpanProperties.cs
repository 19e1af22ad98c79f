/*
 * Writes a Span tag with its property text inside << >>; null properties give "/Span <<>>".
 */
using System;
namespace PdfSigning2 {
internal class SpanProperties : ContentNode{
	private string properties;

	public override string Serialize() {
	    return "/Span <<" + properties + ">>\r\n";
	}

	internal string GetProperties() {
		return properties;
	}

	internal void SetProperties(string value) {
		properties = value;
	}
}
}
