/*
 * Describes a simple Type1 font, defaulting to base font Helvetica, and builds its PDF dictionary
 * from the base FontDictionary output plus optional Name, Encoding, FontDescriptor, FirstChar,
 * LastChar and Widths entries. Referenced encoding and descriptor objects are written on demand,
 * so their object numbers exist before references to them are added.
 */
using System.Text;
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class Type1Font : FontDictionary
	{
		#region Fields

		public EncodingDictionary EncodingRef;
		internal FontDescriptor DescriptorRef;
		public int FirstChar;
		public int LastChar;
		public int[] Widths;
		internal string EncodingName = "";
		internal string FontName = "";

		#endregion

		#region Constructors

		public Type1Font() : base(FontKind.Type1)
		{
			Subtype = "Type1";
			BaseFontName = "Helvetica";
		}

		#endregion

		#region Methods

		public override PdfDictionary BuildDictionary(AcroFormSigner signer)
		{
			PdfDictionary dict = base.BuildDictionary(signer);

			if (FontName.Length > 0)
			{
				dict.SetName("Name", FontName, false);
			}

			// An EncodingDictionary object wins over EncodingName; the name is written only when
			// EncodingRef is null.
			if (null != EncodingRef)
			{
				// Object number 0 means the encoding has not been written yet, so it is written
				// first to get a number for the reference.
				if (EncodingRef.ObjectNumber == 0)
				{
					EncodingRef.WriteObject(signer);
				}

				PdfHelper.AddReferenceEntry(dict, signer, EncodingRef.ObjectNumber, EncodingRef.Generation, "Encoding");
			}
			else if (EncodingName.Length > 0)
			{
				dict.SetName("Encoding", EncodingName, false);
			}

			if (null != DescriptorRef)
			{
				if (DescriptorRef.ObjectNumber == 0)
				{
					DescriptorRef.WriteObject(signer);
				}

				PdfHelper.AddReferenceEntry(dict, signer, DescriptorRef.ObjectNumber, DescriptorRef.Generation, "FontDescriptor");
			}

			// Both bounds are written together once either is positive; FirstChar 0 with LastChar
			// 0 writes neither.
			if (FirstChar > 0 || LastChar > 0)
			{
				dict.SetInteger("FirstChar", FirstChar, false);
				dict.SetInteger("LastChar", LastChar, false);
			}

			// Each width becomes one number in array order; a null or empty Widths array omits the
			// entry.
			if (Widths != null && Widths.Length > 0)
			{
				PdfArray widthArray = PdfArray.Create(signer.Document);
				widthArray.SetFormatted(false);
				widthArray.SetSeparator(' ');

				widthArray.SetPrefix(PdfConstants.ArrayPrefixBytes);
				widthArray.SetValueBytes(PdfConstants.EmptyBytes);

				for (int i = 0; i < Widths.Length; ++i)
				{
					PdfReal width = PdfReal.Create(signer.Document);
					width.SetInt(Widths[i]);
					width.SetPrefix(PdfConstants.EmptyBytes);

					widthArray.Add(width);
				}

				widthArray.SetFormatted(true);

				dict.AddEntry("Widths", widthArray);
			}

			return dict;
		}

		#endregion
	}
}
