/*
 * Stores edge coordinates; GetTextAsync returns the owning page's text inside exactly these four
 * bounds.
 */
namespace PdfSigning {
	using System;
	using System.Threading.Tasks;
	internal class TextRegion {
		private PageTextCollector collector;

		public double Left;

		public double Bottom;

		public double Right;

		public double Top;

		public TextRegion(PageTextCollector collector) {
			this.collector = collector;
		}

		public async Task<string> GetTextAsync() => await collector.GetPage().ExtractTextInRect(Left, Bottom, Right, Top);
	}
}
