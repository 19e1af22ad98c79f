/*
 * Holds the state of one image: its size, pixel buffer, optional mask image, decode pairs, streams
 * and color settings, which the other partial files read, copy and write out.
 */
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
	////////////////////////////////////////////////////////////////////////////////
	// Represents an image object.
	////////////////////////////////////////////////////////////////////////////////
	internal partial class PdfImage : DocumentBase
	{
		public int OffsetX, OffsetY;
		private ImageType imageType;
		public int Width, Height;
		public string Label;
		private ByteStream maskStream, softMaskStream;
		public ByteBuffer2 Data;
		public PdfImage Mask;
		/// <summary>
		/// Flat list in which pair i sits at indexes 2i and 2i+1.
		/// </summary>
		private IList<int> decodeValues;
		public int BitsPerComponent;
		private ColorSpaceKind colorSpace;
		public bool Interpolate;

		// Constructor.
		public PdfImage()
		{
			this.Data = new ByteBuffer2();
			this.Label = "";
			this.decodeValues = new List<int>();
		}
	}
}
