/*
 * Holds the settings for a signature widget's visible appearance (flags for what is drawn,
 * geometry, margins, labels, rotation, target pages) together with the fonts, resources, images
 * and drawing operations collected for it. ResetToDefaults restores defaults and empties the
 * collections, and CopyFrom takes over another instance's values. AddImageLayer pairs each
 * registered image with a content-stream snippet that draws it, while SelectPages and SetRotation
 * normalize the page list and the angle. The page count behind SelectPages(true) comes from the
 * document given to SetDocument, so that call has to come first.
 */
using System;
using System.Collections.Generic;
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class SignatureAppearance : CloneableBase
	{
		#region Fields

		/// <summary>
		/// Set by SetDocument or CopyFrom and read only by GetPageCount, which returns 0 while it
		/// is null.
		/// </summary>
		private PdfSignature _document;
		public bool HideDrawing;
		public bool ShowSignerName;
		public bool ShowReason;
		public bool ShowLocation;
		public bool ShowContact;
		public bool ShowDate;
		public double Left;
		public double Top;
		public PopupPlacement Scaling;
		public double MarginLeft;
		public double MarginTop;
		public double MarginRight;
		public double MarginBottom;
		public PageBackgroundStyle Border;
		public bool ShowLabels = true;
		public bool ShowPublicKey = true;
		public bool ShowBorder = true;
		public string LayerName = "#auto";
		public string TextLayerName = "#auto";
		public string BackgroundLayerName = "#auto";
		public bool ShowText = true;
		public bool ShowTitle = true;
		public bool ShowPublicKeyLabel = true;
		public bool ShowBackground = true;
		public bool ShowCheckmark = true;
		public bool ShowFrame = true;

		public double WidgetWidth = 70;
		public double WidgetHeight = 70;
		public BackgroundPosition Position;
		public double OffsetX, OffsetY;
		public int Rotation = 0;
		public bool IsTextOnly;
		public bool UseRotation;
		public bool HasTextFonts;
		public bool UseDefaultImage;
		public bool UseLayerSeparation;
		public bool HasDigestSettings = false;
		public bool IsCertified;
		public ImageXObject Graphics = new ImageXObject();
		public double PreviewWidth = 66;
		public double PreviewHeight = 66;
		public string SignerLabel = "Signer:";
		public string PublicKeyLabel = "Public key:";
		public string Note = "";
		public byte[] ImageData = PdfConstants.EmptyBytes;
		public List<FontDictionary> Fonts = new List<FontDictionary>();
		public List<ObjectWriterBase> Resources = new List<ObjectWriterBase>();
		public List<ImageXObject> Images = new List<ImageXObject>();
		public System.Collections.Generic.IList<AppearanceContent> Operations = new System.Collections.Generic.List<AppearanceContent>();
		public System.Collections.Generic.IList<int> PageIndexes = new System.Collections.Generic.List<int>();
		public FontLoader Certificate;
		public TextShaper SigningKey;
		public StandardFontKind FieldKind = StandardFontKind.psfUnknown;
		public IStateFlags Layout;
		public string Location = "";
		public string ContactInfo = "";
		public string SignatureReason = "";
		// Appearance-stream options read by WritePageForms: the extra n1/n3 layers and the matrix
		// they are drawn with ("" = quarter scale), fonts taken from the field items only, and a
		// forced custom encoding for the first Type1 font.
		public bool UseLayers;
		public string LayerMatrix = "";
		public bool FieldFontsOnly;
		public bool ForceEncoding;

		#endregion

		#region Constructors

		public SignatureAppearance()
		{
			ResetToDefaults();
		}

		#endregion

		#region Methods
		
		/// <summary>
		/// Collections are emptied in place rather than replaced, and Graphics is reset through its
		/// own Reset. _document, Layout and the layer options UseLayers, LayerMatrix,
		/// FieldFontsOnly and ForceEncoding keep their values.
		/// </summary>
		public void ResetToDefaults()
		{
			ShowLabels = true;
			ShowPublicKey = true;

			HideDrawing = false;
			ShowSignerName = false;
			ShowReason = false;
			ShowLocation = false;
			ShowContact = false;
			ShowDate = false;
			 
			ShowText = true;
			LayerName = "#auto";
			TextLayerName = "#auto";
			BackgroundLayerName = "#auto";
			ShowTitle = true;
			ShowPublicKeyLabel = true;
			ShowBackground = true;
			ShowCheckmark = true;
			ShowFrame = true;
			ShowBorder = true;

			WidgetWidth = 70;
			WidgetHeight = 70;

			Left = 0;
			Top = 0;
			Scaling = PopupPlacement.ppaDefault;

			MarginLeft = 0;
			MarginTop = 0;
			MarginRight = 0;
			MarginBottom = 0;

			Border = PageBackgroundStyle.pbsDefault;

			PreviewWidth = 66;
			PreviewHeight = 66;
			Graphics.Reset();
			Position = BackgroundPosition.pbpCenter;
			OffsetX = 0;
			OffsetY = 0;

			Rotation = 0;

			SignerLabel = "Signer:";
			PublicKeyLabel = "Public key:";
			Note = "";
			ImageData = PdfConstants.EmptyBytes;

			IsTextOnly = false;
			UseRotation = false;

			ClearFonts();
			ClearResources();
			ClearImages();
			PageIndexes.Clear();

			HasTextFonts = false;
			Operations.Clear();
			UseDefaultImage = false;
			UseLayerSeparation = false;
			Location = "";
			HasDigestSettings = false;
			ContactInfo = "";
			SignatureReason = "";
			IsCertified = false;

			Certificate = null;
			SigningKey = null;

			FieldKind = StandardFontKind.psfUnknown;
		}

		public void SetDocument(PdfSignature document)
		{
			_document = document;
		}

		public void CopyFrom(SignatureAppearance other)
		{
			// Copies everything; the Operations list is a new container holding the source's
			// entries.
			_document = other._document;

			ShowLabels = other.ShowLabels;
			HideDrawing = other.HideDrawing;
			ShowSignerName = other.ShowSignerName;
			ShowReason = other.ShowReason;
			ShowLocation = other.ShowLocation;
			ShowPublicKey = other.ShowPublicKey;
			ShowContact = other.ShowContact;
			ShowDate = other.ShowDate;
			ShowBorder = other.ShowBorder;

			ShowText = other.ShowText;

			ShowTitle = other.ShowTitle;
			ShowPublicKeyLabel = other.ShowPublicKeyLabel;
			ShowBackground = other.ShowBackground;
			ShowCheckmark = other.ShowCheckmark;
			ShowFrame = other.ShowFrame;

			WidgetWidth = other.WidgetWidth;
			WidgetHeight = other.WidgetHeight;

			Left = other.Left;
			Top = other.Top;

			MarginLeft = other.MarginLeft;
			MarginTop = other.MarginTop;

			MarginRight = other.MarginRight;
			MarginBottom = other.MarginBottom;

			PreviewWidth = other.PreviewWidth;
			PreviewHeight = other.PreviewHeight;

			OffsetX = other.OffsetX;
			OffsetY = other.OffsetY;

			Rotation = other.Rotation;

			IsTextOnly = other.IsTextOnly;
			UseRotation = other.UseRotation;

			HasTextFonts = other.HasTextFonts;
			UseDefaultImage = other.UseDefaultImage;
			UseLayerSeparation = other.UseLayerSeparation;
			HasDigestSettings = other.HasDigestSettings;

			IsCertified = other.IsCertified;

			LayerName = other.LayerName;
			TextLayerName = other.TextLayerName;
			BackgroundLayerName = other.BackgroundLayerName;

			SignerLabel = other.SignerLabel;
			PublicKeyLabel = other.PublicKeyLabel;
			Note = other.Note;

			// ImageData goes through StringHelper.CloneBytes, while Fonts, Resources, Images and
			// PageIndexes keep their own list objects and are refilled from the source lists
			// through StringHelper.AddRange.
			ImageData = StringHelper.CloneBytes(other.ImageData);

			Location = other.Location;
			ContactInfo = other.ContactInfo;
			SignatureReason = other.SignatureReason;

			PageIndexes.Clear();
			 StringHelper.AddRange<int>(PageIndexes, other.PageIndexes);

			Scaling = other.Scaling;
			Border = other.Border;
			Position = other.Position;
			FieldKind = other.FieldKind;
			Layout = other.Layout;

			Fonts.Clear();
			StringHelper.AddRange<FontDictionary>(Fonts, other.Fonts);

			Resources.Clear();
			StringHelper.AddRange<ObjectWriterBase>(Resources, other.Resources);

			Images.Clear();
			StringHelper.AddRange<ImageXObject>(Images, other.Images);

			Operations = new System.Collections.Generic.List<AppearanceContent>(other.Operations);

			// Graphics keeps its own object; the source's state is copied into it by CopyTo.
			other.Graphics.CopyTo(Graphics);

			Certificate = other.Certificate;
			SigningKey = other.SigningKey;
		}

		public void AddFont(FontDictionary font)
		{
			Fonts.Add(font);

			// A CID font marks the appearance as having text fonts and turns ShowText off. Other
			// font kinds leave both flags alone, and ClearFonts does not restore ShowText.
			if (font.GetKind() == FontKind.CidFont)
			{
				HasTextFonts = true;
				ShowText = false;
			}
		}

		public int FontCount()
		{
			return Fonts.Count;
		}

		public FontDictionary GetFont(int index)
		{
			return Fonts[index];
		}

		public void AddResource(ObjectWriterBase resource)
		{
			Resources.Add(resource);
		}

		public int ResourceCount()
		{
			return Resources.Count;
		}

		public ObjectWriterBase GetResource(int index)
		{
			return Resources[index];
		}

		public void AddImage(ImageXObject image)
		{
			Images.Add(image);
		}

		public void AddImageLayer(ImageXObject image, double x, double y, double width, double height)
		{
			Images.Add(image);
			ImageXObject added = Images[Images.Count - 1];

			// An unnamed image gets ImgRes plus a random id, so the Do operator below has a
			// resource name to refer to; a Comment the caller already set is kept.
			if (added.Comment.Length == 0)
			{
				added.Comment = "ImgRes";
				added.Comment += PdfHelper.GenerateRandomId();
			}

			AppearanceContent layer = new AppearanceContent();
			// The snippet saves the graphics state (q), sets the transformation matrix (cm) with
			// operands written by PdfHelper.WriteRectangle from width, height, x and y, paints the
			// named image with Do and restores the state (Q).
			layer.Content.Set("q ");
			PdfHelper.WriteRectangle(width, height, x, y, layer.Content);
			layer.Content.Append(" cm /");

			layer.Content.Append(added.Comment);
			layer.Content.Append(" Do Q\r\n");

			Operations.Add(layer);
		}

		public void ClearFonts()
		{
			Fonts.Clear();
		}

		public void ClearResources()
		{
			Resources.Clear();
		}
        public void ClearImages()
        {
            Images.Clear();
        }

        public int GetPageIndex(int index)
        {
            return PageIndexes[index];
        }

        public void AddPageIndex(int pageIndex)
        {
            PageIndexes.Add(pageIndex);
        }

        /// <summary>
        /// Linear scan; AddPageIndex accepts duplicates, so a match only means at least one entry
        /// holds the index.
        /// </summary>
        public bool ContainsPageIndex(int pageIndex)
        {
            for (int i = PageIndexes.Count, g = 0; g < i; ++g)
            {
                if (PageIndexes[g] == pageIndex)
                {
                    return true;
                }
            }

            return false;
        }

		public void SetRotation(int degrees)
		{
			// C# % keeps the sign of the dividend, so negative results are shifted up: -90 % 360
			// is -90, plus 360 gives 270; 450 becomes 90.
			degrees = degrees % 360;

			if (degrees < 0)
			{
				degrees += 360;
			}

			switch (degrees)
			{
				case 0:
				case 90:
				case 180:
				case 270:
					Rotation = degrees;
					break;
				// A remainder that is not a quarter turn, such as 45, raises EngineException 815
				// and leaves Rotation unchanged.
				default:
					throw new EngineException(815, "The number of degrees must be a multiple of 90.");
			}
		}

        /// <summary>
        /// True only when more than one page index is stored, duplicates included.
        /// </summary>
        public bool HasMultiplePages() {
		    return PageIndexes.Count > 1;
		}

		/// <summary>
		/// With allPages true the list becomes 0 through GetPageCount() - 1, which is empty when no
		/// document is set. Otherwise only the first stored index survives: [3, 5] becomes [3].
		/// </summary>
		public void SelectPages(bool allPages)
		{
			int g, i;

			if (allPages)
			{
				PageIndexes.Clear();

				g = GetPageCount();
				for (i = 0; i < g; ++i)
				{
					PageIndexes.Add(i);
				}
			}
			else
			{
				int first = -1;

				if (PageIndexes.Count > 0)
				{
					first = PageIndexes[0];
				}

				PageIndexes.Clear();

				// An empty list, or a negative first index, yields [0].
				if (first >= 0)
				{
					PageIndexes.Add(first);
				}
				else
				{
					PageIndexes.Add(0);
				}
			}
		}

		/// <summary>
		/// The count is taken from GetAttachmentCount on the signature's underlying document, and
		/// is 0 when either object is missing.
		/// </summary>
		private int GetPageCount()
		{
            if (null != _document && null != _document.Document) {
                return _document.Document.GetAttachmentCount();
            }
            else
            {
			    return 0;
            }
        }

        #endregion
    }
}
