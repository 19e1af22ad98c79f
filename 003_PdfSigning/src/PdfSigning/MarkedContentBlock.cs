/*
 * Renders a container's children between an optional "/tag", the opening operator (BDC unless
 * another is given) and EMC, each part ending in CRLF.
 */
namespace PdfSigning
{
	internal class MarkedContentBlock : ContentContainer
	{
		private string _operator = "BDC";
		private string _tag = "";
		public MarkedContentBlock() { }
		public MarkedContentBlock(string operatorName) { _operator = operatorName; }
		public MarkedContentBlock(string operatorName, string tag) { _operator = operatorName; _tag = tag; }
		public override string Render()
		{
			if (_tag.Length == 0)
			{
				return _operator + "\r\n" + base.Render() + "EMC\r\n";
			}
			return "/" + _tag + " " + _operator + "\r\n" + base.Render() + "EMC\r\n";
		}
	}
}
