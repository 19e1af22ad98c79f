namespace PdfSigning {
	using System;
	using System.Threading.Tasks;
	/// <summary>
	/// Class for working with images on PDF page.
	/// </summary>
	internal class ImageXObject : PdfImage {
		private PdfStream2 stream;

		/// <summary>
		/// Reads only the dictionary entries that are present and of the expected type. Any other
		/// entry leaves the default value.
		/// </summary>
		public ImageXObject(PdfStream2 source) {
			stream = source;
			if (source != null) {
				var value = source.GetDictionary().FindValue("Width");
				if (value != null && value is NumericField) {
					Width = ((NumericField)value).AsInt();
				}
				value = source.GetDictionary().FindValue("Height");
				if (value != null && value is NumericField) {
					Height = ((NumericField)value).AsInt();
				}
				var filter = "";
				value = source.GetDictionary().FindValue("Filter");
				if (value != null) {
					filter = ContentStreamParser.BytesToString(value.data);
				}
				// The filter is matched as a substring, so a filter array that contains JPXDecode
				// or DCTDecode is still detected.
				if (filter.IndexOf("JPXDecode", StringComparison.Ordinal) >= 0) {
					SetImageType(ImageType.pitJPEG2000);
				} else if (filter.IndexOf("DCTDecode", StringComparison.Ordinal) >= 0) {
					SetImageType(ImageType.pitJPEG);
				}
				value = source.GetDictionary().FindValue("BitsPerComponent");
				if (value != null && value is NumericField) {
					BitsPerComponent = ((NumericField)value).AsInt();
				}
				value = source.GetDictionary().FindValue("ColorSpace");
				if (value != null && value is RoutePath) {
					SetColorSpaceName(((RoutePath)value).Path());
				}
				value = source.GetDictionary().FindValue("Interpolate");
				if (value != null && value is PdfBoolean) {
					Interpolate = ((PdfBoolean)value).IsTrue();
				}
				value = source.GetDictionary().FindValue("ImageMask");
				if (value != null && value is PdfBoolean && ((PdfBoolean)value).IsTrue()) {
					value = source.GetDictionary().FindValue("Decode");
					// An image mask whose Decode array starts with 0, or that has no Decode array,
					// counts as a normal mask. Any other Decode array counts as inverted.
					if (value == null || (value is PdfArray && ((PdfArray)value).GetCount() == 2 && ((PdfArray)value).GetItem(0) is NumericField && ((NumericField)((PdfArray)value).GetItem(0)).AsInt() == 0)) {
						SetImageType(ImageType.pitMask);
					} else {
						SetImageType(ImageType.pitMaskInverted);
					}
				}
			}
		}

		public ImageXObject(FormFieldData field) {
			Width = field.GetFlags();
			Height = field.GetPageNumber();
		}

		public PdfStream2 GetStream() => stream;

		/// <summary>
		/// Asynchronous method. Writes raw data of image to the stream should be
		/// started with await. User is responsible for closing stream after using.
		/// </summary>
		/// <param name="output">stream where to write raw image</param>
		public async Task WriteImageAsync(StreamAdapter output) {
			if (stream != null) {
				byte[] data;
				// Masks and custom images are flate-decoded before writing. JPEG and JPEG 2000
				// data is written as stored, because those bytes already form a complete image
				// file.
				if (GetImageType() == ImageType.pitCustom || GetImageType() == ImageType.pitMask || GetImageType() == ImageType.pitMaskInverted) {
					data = PdfUtil.DecodeFlateStream(await stream.ExtractStreamContentAsync(), stream.GetDictionary());
				} else {
					data = await stream.ExtractStreamContentAsync();
				}

				output.Write(data, 0, data.Length);
			}
		}
	}
}
