/*
 * Mutable record of an index, line, column, depth and label.
 */
namespace PdfSigning {
	internal class LexerPosition {
		public int Index;
		public int Line;

		public int Column;

		public int Depth;

		public string Label = "";
	}
}
