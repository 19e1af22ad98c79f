using System;
using App.Core;

namespace PdfSigning
{
	internal partial class PdfImage
	{
		/// <summary>Adds a pair of values.</summary>
		/// <param name="min">The first value of the pair.</param>
		/// <param name="max">The second value of the pair.</param>
		/// <returns>The index of the pair.</returns>
		public int AddDecodePair(int min, int max)
		{
			// The index is the pair count before adding, e.g. 4 stored values give index 2.
			int index = this.decodeValues.Count >> 1;
			this.decodeValues.Add(min);
			this.decodeValues.Add(max);
			return index;
		}

		/// <summary>Removes the specific pair.</summary>
		/// <param name="index">The pair index returned by AddDecodePair.</param>
		public void RemoveDecodePair(int index)
		{
			// Removing a pair shifts later pairs down by one, so indexes returned earlier change.
			if (index >= 0 && (index << 1) < this.decodeValues.Count)
			{
				index <<= 1;
				// Both removals use the same index because the first shifts max into its place.
				this.decodeValues.RemoveAt(index);
				this.decodeValues.RemoveAt(index);
			}
			else
			{
				throw new PdfException(815, "Index out of bounds.");
			}
		}

		/// <summary>Retrieves the count of value pairs.</summary>
		/// <returns>The count of value pairs.</returns>
		public int GetDecodePairCount() { return this.decodeValues.Count >> 1; }

		/// <summary>Retrieves the first value of a pair.</summary>
		/// <returns>The first value of the pair.</returns>
		public int GetDecodeMin(int index) { return this.decodeValues[index << 1]; }

		/// <summary>Retrieves the second value of a pair.</summary>
		/// <returns>The second value of the pair.</returns>
		public int GetDecodeMax(int index) { return this.decodeValues[(index << 1) + 1]; }

		// Sets the type of this image.
		public void SetImageType(ImageType type)
		{
			// Setting the type also resets the color space and bit depth to that type's defaults,
			// so set those afterwards.
			this.imageType = type;
			if (this.imageType == ImageType.pitJPEG || this.imageType == ImageType.pitCustom)
			{ this.colorSpace = ColorSpaceKind.pcstRGB; }
			else { this.colorSpace = ColorSpaceKind.pcstNone; }
			// 0 leaves BitsPerComponent out of the dictionary, as JPEG 2000 data carries its own
			// depth.
			if (this.imageType == ImageType.pitJPEG2000) { this.BitsPerComponent = 0; }
			else if (this.imageType == ImageType.pitMask || this.imageType == ImageType.pitMaskInverted) { this.BitsPerComponent = 1; }
			else { this.BitsPerComponent = 8; }
		}

		// Retrieves the type of this image.
		public ImageType GetImageType() { return this.imageType; }

		// Sets the ImageColorSpace of this image.
		public void SetColorSpaceName(string name)
		{
			// Both short and Device-prefixed names are accepted; anything else throws.
			if (StringUtil.AreEqual(name, "none")) { this.colorSpace = ColorSpaceKind.pcstNone; return; }
			if (StringUtil.AreEqual(name, "RGB") || StringUtil.AreEqual(name, "DeviceRGB")) { this.colorSpace = ColorSpaceKind.pcstRGB; return; }
			if (StringUtil.AreEqual(name, "Gray") || StringUtil.AreEqual(name, "DeviceGray")) { this.colorSpace = ColorSpaceKind.pcstGray; return; }
			if (StringUtil.AreEqual(name, "CMYK") || StringUtil.AreEqual(name, "DeviceCMYK")) { this.colorSpace = ColorSpaceKind.pcstCMYK; return; }
			throw new PdfException(815, "Invalid ImageColorSpace.");
		}

		// Retrieves the ImageColorSpace of this image.
		public string GetColorSpaceName()
		{
			if (this.colorSpace == ColorSpaceKind.pcstRGB) { return "RGB"; }
			if (this.colorSpace == ColorSpaceKind.pcstGray) { return "Gray"; }
			if (this.colorSpace == ColorSpaceKind.pcstCMYK) { return "CMYK"; }
			return "none";
		}
		
		public ByteStream GetMaskStream() { return this.maskStream; }

		public void SetMaskStream(ByteStream value) { this.maskStream = value; }

		public ByteStream GetSoftMaskStream() { return this.softMaskStream; }

		public void SetSoftMaskStream(ByteStream value) { this.softMaskStream = value; }

		/// <summary>
		/// A set mask stream counts as data even when Data is empty.
		/// </summary>
		public bool HasImageData() { return this.Data.GetLength() > 0 || this.maskStream != null; }
	}
}
