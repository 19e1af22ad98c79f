namespace PdfSigning {
	using System.Collections.Generic;
	/// <summary>
	/// class is used for extracting from pages
	/// stores groups of characters which is combining in text strings and position of these string
	/// </summary>
	internal class PageTextCollector {
		private PageRewriter page;

		private List<List<TextRegion>> lines = new List<List<TextRegion>>();

		public PageTextCollector(PageRewriter page) {
			this.page = page;
		}

		public void AddLine(List<TextRegion> line) {
			lines.Add(line);
		}

		public List<List<TextRegion>> GetLines() {
			return lines;
		}

		public PageRewriter GetPage() {
			return page;
		}

		public TextRegion CreateRegion() {
			return new TextRegion(this);
		}
	}
}
