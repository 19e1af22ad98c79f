/*
 * Describes a CID-keyed descendant font and turns it into a PDF font dictionary. BuildDictionary
 * starts from the base FontDictionary output and adds each optional entry only when its field is
 * set or differs from its default: CIDSystemInfo and FontDescriptor references, DW, the W and W2
 * arrays built by CidWidthArray and VerticalMetricsArray, DW2, and CIDToGIDMap.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class CidFont : FontDictionary
	{
		#region Fields

		public CidSystemInfo SystemInfoRef;
		public CidFontDescriptor DescriptorRef;
		public int DefaultWidth;
		public CidWidthArray WidthArray = new CidWidthArray();
		public VerticalMetricsArray VerticalWidths = new VerticalMetricsArray();
		public int[] VerticalDefaults;
		public string CidToGidName = "";
		public byte[] CidToGidMap = PdfConstants.EmptyBytes;

		#endregion

		#region Constructors

		public CidFont() : base(FontKind.CidFont)
		{
			// The pair 880, -1000 is the default that BuildDictionary compares against; DW2 is
			// written only when either value has been changed.
			VerticalDefaults = new int[2];
			VerticalDefaults[0] = 880;
			VerticalDefaults[1] = -1000;
		}

		#endregion

		#region Methods

		public override PdfDictionary BuildDictionary(AcroFormSigner signer)
		{
			PdfArray defaultsArray = null;

			PdfDictionary dict = base.BuildDictionary(signer);

			if (null != SystemInfoRef)
			{
				PdfHelper.AddReferenceEntry(dict, signer, SystemInfoRef.ObjectNumber, SystemInfoRef.Generation, "CIDSystemInfo");
			}

			if (null != DescriptorRef)
			{
				PdfHelper.AddReferenceEntry(dict, signer, DescriptorRef.ObjectNumber, DescriptorRef.Generation, "FontDescriptor");
			}

			if (DefaultWidth > 0)
			{
				dict.SetInteger("DW", DefaultWidth, false);
			}

			if (WidthArray.WidthEntryCount() > 0)
			{
				PdfArray widths = WidthArray.BuildWidthArray(signer);
				dict.AddEntry("W", widths);
			}

			if (VerticalDefaults[0] != 880 || VerticalDefaults[1] != -1000)
			{
				defaultsArray = PdfArray.Create(signer.Document);
				defaultsArray.SetFormatted(true);
				PdfHelper.WriteIntegerObject(defaultsArray, VerticalDefaults[0]);
				PdfHelper.WriteIntegerObject(defaultsArray, VerticalDefaults[1]);
				dict.AddEntry("DW2", defaultsArray);
			}

			if (VerticalWidths.VerticalEntryCount() > 0)
			{
				PdfArray verticalArray = VerticalWidths.BuildVerticalArray(signer);
				dict.AddEntry("W2", verticalArray);
			}

			// Embedded map bytes win over a name: with both set, only the flate stream is written
			// and CidToGidName is ignored.
			if (CidToGidMap.Length != 0)
			{
				PdfHelper.AddFlateStreamEntry(dict, signer, CidToGidMap, "CIDToGIDMap");
			}
			else if (CidToGidName.Length > 0)
			{
				dict.SetName("CIDToGIDMap", CidToGidName, false);
			}

			return dict;
		}

		#endregion
	}
}
