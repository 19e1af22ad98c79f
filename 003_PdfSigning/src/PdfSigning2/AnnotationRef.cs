namespace PdfSigning2
{
	/// <summary>
	/// One page of the document: its page dictionary and the MediaBox, CropBox, rotation and user
	/// unit read from it (or inherited by it). Width and height are the MediaBox size; the CropBox
	/// fields stay 0 when the page has no valid CropBox.
	/// </summary>
	internal class AnnotationRef
	{
		public PdfDictionary Dictionary;
		public double UserUnit = 1;
		public double MediaLeft, MediaBottom, MediaRight, MediaTop;
		public double CropLeft, CropBottom, CropRight, CropTop;
		public double Width, Height;
		public int Rotation;

		public double MediaWidth { get { return System.Math.Abs(MediaRight - MediaLeft); } }
		public double MediaHeight { get { return System.Math.Abs(MediaTop - MediaBottom); } }
		public double CropWidth { get { return System.Math.Abs(CropRight - CropLeft); } }
		public double CropHeight { get { return System.Math.Abs(CropTop - CropBottom); } }

		public bool HasCropBox()
		{
			return CropWidth > 0 && CropHeight > 0;
		}

		/// <summary>
		/// Object number of the page dictionary's indirect object; 0 for a direct dictionary.
		/// </summary>
		public int Reference
		{
			get
			{
				PdfIndirectObject holder = Dictionary == null ? null : Dictionary.GetParent() as PdfIndirectObject;
				return holder == null ? 0 : holder.ObjectNumber;
			}
		}
	}
}
