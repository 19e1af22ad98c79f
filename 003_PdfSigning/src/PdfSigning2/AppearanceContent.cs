/*
 * Holds one piece of appearance drawing: a label, a content-stream text buffer, text, font-related
 * references and a placement rectangle made of X, Y, Width and Height.
 * SignatureAppearance.AddImageLayer fills Content with image-drawing operators and appends the
 * instance to its Operations list.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class AppearanceContent : CloneableBase
	{
		#region Fields

		public FontLoader Outline;
		public TextShaper Brush;
		public StandardFontKind Alignment;
		public string Label = "";
		public TextBuilder Content = new TextBuilder();
		public string Text = "";
		public double X;
		public double Y;
		public double Width;
		public double Height;

		#endregion

		#region Constructors

		/// <summary>
		/// Calls ResetState even though the field initializers already give most of the same
		/// values, so a default instance also starts with Alignment set to psfUnknown.
		/// </summary>
		public AppearanceContent()
		{
			ResetState();
		}

		public AppearanceContent(string label, double x, double y, double width)
		{
			Label = label;
			X = x;
			Y = y;
			Width = 0;
			Height = 0;
		}

		public AppearanceContent(string label, double x, double y, double width, double height)
		{
			Label = label;
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Clears the existing Content builder in place rather than replacing it, so any holder of
		/// that TextBuilder sees it emptied.
		/// </summary>
		public void ResetState()
		{
			Label = "";
			Content.Clear();
			Text = "";
			Outline = null;
			Brush = null;
			Alignment = StandardFontKind.psfUnknown;
			X = 0;
			Y = 0;
			Width = 0;
			Height = 0;
		}

		#endregion
	}
}
