/*
 * Holds nested content and serializes it between its operator line and EMC; the operator defaults
 * to BDC with no tag.
 */
#pragma warning disable CS0168, CS0219, CS1591

namespace PdfSigning2
{
    // content container used to hold tagged content, in particular start/end Marked Content and Start/End Marked Content Artifact
	internal class MarkedContentSection : ContentContainer2
	{
		private string operatorName = "BDC";
		private string tagName = "";
		
		public MarkedContentSection() {
        }
		
		public MarkedContentSection(string operatorName) {
            this.operatorName = operatorName;
        }
		
		public MarkedContentSection(string operatorName, string tagName) {
            this.operatorName = operatorName;
            this.tagName = tagName;
        }
		
		/// <summary>
		/// With tag Artifact and operator BMC the output is "/Artifact BMC", a line break, the
		/// children, then "EMC".
		/// </summary>
		public override string Serialize() {
			if (tagName.Length == 0) {
                return operatorName + "\r\n" + base.Serialize() + "EMC\r\n";
            }
            else {
                return "/" + tagName + " " + operatorName + "\r\n" + base.Serialize() + "EMC\r\n";
            }
        }
	}
}
