namespace PdfSigning {
	using System.Globalization;
	/// <summary>
	/// Class for indicating that a font should be used for the following textual
	/// content on a page. Should not be considered as legal (or as a complete) operator.
	/// </summary>
	internal class FontOperator : ContentElement {
		private string fontName;

		private double fontSize;

		private string operatorName;

		public FontOperator(string fontName, double fontSize, string operatorName) {
			this.fontName = fontName;
			this.fontSize = fontSize;
			this.operatorName = operatorName;
		}

		public override string Render() {
			return "/" + fontName + " " + fontSize.ToString(CultureInfo.InvariantCulture) + " " + operatorName + " ";
		}

		public string GetFontName() => fontName;

		public void SetFontName(string name) {
			fontName = name;
		}

		public double GetFontSize() => fontSize;
	}
}
