/*
 * Describes a Type0 composite font and builds its PDF dictionary from the base FontDictionary
 * output plus an Encoding entry and a one-element DescendantFonts array referencing the descendant
 * font.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class Type0Font : FontDictionary
	{
		#region Fields

		public FontDictionary DescendantFont;
		public string EncodingName = "";
		public byte[] CMapData = PdfConstants.EmptyBytes;

		#endregion

		#region Constructors

		public Type0Font() : base(FontKind.Type0)
		{
			Subtype = "Type0";
		}

		#endregion

		#region Methods

		public override PdfDictionary BuildDictionary(AcroFormSigner signer)
		{
			PdfDictionary dict = base.BuildDictionary(signer);

			// Embedded CMap bytes take precedence; EncodingName is written only when CMapData is
			// empty.
			if (CMapData.Length > 0)
			{
				PdfHelper.AddFlateStreamEntry(dict, signer, CMapData, "Encoding");
			}
			else if (EncodingName.Length > 0)
			{
				dict.SetName("Encoding", EncodingName, false);
			}

			if (null != DescendantFont)
			{
				// Object number 0 means the descendant has not been written yet, so it is written
				// first to get the number the reference needs.
				if (DescendantFont.ObjectNumber == 0)
				{
					DescendantFont.WriteObject(signer);
				}

				PdfArray fonts = PdfArray.Create(signer.Document);
				fonts.SetFormatted(true);

				PdfReference reference = PdfReference.Create(signer.Document);
				PdfHelper.WriteObjectNumbers(signer, DescendantFont.ObjectNumber, DescendantFont.Generation, reference);
				fonts.Add(reference);

				dict.AddEntry("DescendantFonts", fonts);
			}

			return dict;
		}	

		#endregion
	}
}
