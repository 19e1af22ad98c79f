namespace PdfSigning2.Core
{
	/// <summary>
	/// The kind numbers that FontDictionary.GetKind returns for each font class.
	/// </summary>
	internal static class FontKind
	{
		/// <summary>CID-keyed descendant font (CidFont); its use raises the document to PDF 1.3.</summary>
		public const int CidFont = 1;
		/// <summary>Composite font (Type0Font).</summary>
		public const int Type0 = 2;
		/// <summary>Simple font (Type1Font), the only kind that takes a custom encoding.</summary>
		public const int Type1 = 3;
	}
}
