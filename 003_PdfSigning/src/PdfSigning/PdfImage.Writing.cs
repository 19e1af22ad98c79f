/*
 * Clears, copies and serializes an image. Reset empties the fields but keeps the Mask object,
 * clearing it in place. CopyTo builds on Reset, then deep-copies the mask image, decode list and
 * pixel bytes while sharing the two streams. WriteAsync checks the type combination and builds an
 * image XObject dictionary. It writes any mask image first as its own object, then sets the stream
 * data, registers the stream with the document and keeps the returned numbers in OffsetX and
 * OffsetY.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfImage
	{
		// Resets this instance.
		public void Reset()
		{
			OffsetX = 0;
			OffsetY = 0;
			// The type is assigned directly instead of through SetImageType, so the color space
			// and BitsPerComponent are not derived from it and stay at none and 0.
			imageType = ImageType.pitJPEG2000;
			colorSpace = ColorSpaceKind.pcstNone;
			BitsPerComponent = 0;
			Label = "";
			Interpolate = false;
			decodeValues.Clear();
			if (Mask != null)
			{
				Mask.Reset();
			}
			Data.Clear();
			Width = 0;
			Height = 0;
			maskStream = null;
			softMaskStream = null;
		}

		// Copies all properties to image target. target's previous value is replaced.
		public void CopyTo(PdfImage target)
		{
			// The target's old Mask is detached first so that Reset does not clear it in place
			// for any other image sharing that mask.
			target.Mask = null;
			target.Reset();
			target.imageType = this.imageType;
			target.colorSpace = this.colorSpace;
			target.BitsPerComponent = this.BitsPerComponent;
			target.Label = this.Label;
			target.Interpolate = this.Interpolate;
			StringUtil.CopyList<int>(target.decodeValues, this.decodeValues);
			// The mask image is copied; both streams are shared with the source.
			if (this.Mask != null)
			{
				target.Mask = new PdfImage();
				this.Mask.CopyTo(target.Mask);
			}
			target.Data.Write(this.Data.ToArray());
			target.Width = this.Width;
			target.Height = this.Height;
			target.maskStream = this.maskStream;
			target.softMaskStream = this.softMaskStream;
		}

		// Writes the image as an image XObject into the document and returns its object reference.
		public async Task<PdfStream4> WriteAsync(PdfDocument2 document)
		{
			// Only these five types can be written; anything else fails before any object is
			// created.
			if (imageType != ImageType.pitJPEG2000 && imageType != ImageType.pitJPEG && imageType != ImageType.pitCustom &&
				imageType != ImageType.pitMask && imageType != ImageType.pitMaskInverted)
			{
				throw new PdfException(810, "Unsupported image type.");
			}
			// A mask image or decode pairs are allowed only on a JPEG 2000, JPEG or custom base
			// image, and a mask with data must itself be a mask type. For example, a pitMask image
			// with one decode pair throws 810.
			if ((Mask != null && Mask.HasImageData()) || (decodeValues != null && decodeValues.Count > 0))
			{
				if ((imageType != ImageType.pitJPEG2000 && imageType != ImageType.pitJPEG && imageType != ImageType.pitCustom) ||
					(Mask != null && Mask.HasImageData() && Mask.imageType != ImageType.pitMask && Mask.imageType != ImageType.pitMaskInverted))
				{
					throw new PdfException(810, "Unsupported mask image type.");
				}
			}
			
			var stream = PdfStream2.CreateFor(document.Document);
			PdfUtil.WriteStreamHeader(document.Document, stream);
			var dict = stream.GetDictionary();
			await dict.SetTextAsync("Type", "XObject", false);
			await dict.SetTextAsync("Subtype", "Image", false);
			await dict.SetIntAsync("Width", Width, false);
			await dict.SetIntAsync("Height", Height, false);
			
			if (imageType == ImageType.pitJPEG2000)
			{
				await dict.SetTextAsync("Filter", "JPXDecode", false);
			}
			else if (imageType == ImageType.pitJPEG)
			{
				await dict.SetTextAsync("Filter", "DCTDecode", false);
				// After a Reset a JPEG has BitsPerComponent 0, so 8 is written here. A positive
				// value is written once, further down, instead.
				if (BitsPerComponent <= 0)
				{
					await dict.SetIntAsync("BitsPerComponent", 8, false);
				}
			}

			if (colorSpace != ColorSpaceKind.pcstNone)
			{
				string colorSpaceName;
				if (colorSpace == ColorSpaceKind.pcstRGB) { colorSpaceName = "DeviceRGB"; }
				else if (colorSpace == ColorSpaceKind.pcstCMYK) { colorSpaceName = "DeviceCMYK"; }
				else if (colorSpace == ColorSpaceKind.pcstGray) { colorSpaceName = "DeviceGray"; }
				else { 
					// Only reached for a ColorSpaceKind other than the three handled above.
					throw new PdfException(811, "Unsupported color space type."); }
				await dict.SetTextAsync("ColorSpace", colorSpaceName, false);
			}

			if (BitsPerComponent > 0)
			{
				await dict.SetIntAsync("BitsPerComponent", BitsPerComponent, false);
			}

			if (Interpolate)
			{
				await dict.SetBoolAsync("Interpolate", true, false);
			}

			// Mask images get a fixed Decode array, [0 1] for pitMask and [1 0] for
			// pitMaskInverted, which swaps which sample value is painted.
			if (imageType == ImageType.pitMask || imageType == ImageType.pitMaskInverted)
			{
				await dict.SetBoolAsync("ImageMask", true, false);
				var array = PdfArray.Create(document.Document);
				if (imageType == ImageType.pitMask)
				{
					await PdfUtil.WriteIntegerObjectAsync(array, 0);
					await PdfUtil.WriteIntegerObjectAsync(array, 1);
				}
				else
				{
					await PdfUtil.WriteIntegerObjectAsync(array, 1);
					await PdfUtil.WriteIntegerObjectAsync(array, 0);
				}
				await array.CompleteAsync(true);
				await dict.AddEntryAsync("Decode", array);
			}

			// A mask image with data takes precedence; the decode pairs are then ignored.
			// Otherwise the pairs are written flat as a Mask array, e.g. pairs (0,10) and
			// (200,255) give [0 10 200 255].
			if (Mask != null && Mask.HasImageData())
			{
				var maskReference = await Mask.WriteAsync(document);
				await PdfUtil.WriteNamedRefAsync(dict, document, maskReference.ObjectNumber, maskReference.GenerationNumber, "Mask");
			}
			else if (decodeValues.Count > 0)
			{
				var array = PdfArray.Create(document.Document);
				for (var i = 0; i < decodeValues.Count; ++i)	{ await PdfUtil.WriteIntegerObjectAsync(array, decodeValues[i]); }
				await array.CompleteAsync(true);
				await dict.AddEntryAsync("Mask", array);
			}

			if (maskStream != null)
			{
				// The maskStream bytes are appended to Data before the stream data is set, so they
				// go out after the pixel bytes.
				var data = Data;
				var bytes = await PdfUtil.ReadAllBytesAsync(maskStream);
				data.Write(bytes);
			}
			await stream.SetStreamDataAsync(Data.ToArray());

			// Only raw sample data is Flate-compressed; JPEG and JPEG 2000 data already carry
			// their own filter.
			if (imageType == ImageType.pitCustom || imageType == ImageType.pitMask || imageType == ImageType.pitMaskInverted)
			{
				await PdfUtil.ApplyFlateFilterAsync(stream, false);
			}

			await dict.SetEnabledAsync(true);
			// The current OffsetX and OffsetY are passed in, then replaced with the new object and
			// generation numbers so a later call hands those back.
			var reference = await document.CreateSignatureAsync(stream, OffsetX, OffsetY);
			OffsetX = reference.ObjectNumber;
			OffsetY = reference.GenerationNumber;
			return reference;
		}
	}
}
