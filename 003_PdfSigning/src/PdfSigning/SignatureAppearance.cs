/*
 * Holds the settings and resources for drawing a visible signature: display flags, labels, font
 * sizes, margins, rotation and lists of fonts, annotations, image resources, content streams and
 * pages. The constructor and ResetToDefaults set the defaults, CopyFrom takes over another
 * instance's fields, and the Add methods fill the lists. AddImage both stores an image and writes
 * the PDF operators that draw it. SetRotation and SetAllPages normalize rotation and page
 * selection, and SetAllPages reads the page count from the document given to SetDocument.
 */
namespace PdfSigning {
  /// <summary>
  /// Visible-signature settings plus the fonts, annotations, image resources, content
  /// streams and target page indices used to draw it. ResetToDefaults mirrors the field
  /// initializers, so a default must be changed in both places.
  /// </summary>
  internal class SignatureAppearance : DocumentBase {
    /// <summary>
    /// Set by SetDocument and copied by CopyFrom; ResetToDefaults leaves it and Reason as they are.
    /// Only GetDocumentPageCount reads it, so SetAllPages(true) yields an empty page list while it
    /// is null.
    /// </summary>
    private PdfSigner signer;

    public bool IsVisible = true;

    public bool ShowGraphic = true;

    public bool IsSigned;

    public bool ShowSignerName;

    public bool IsInvisible;

    public bool HasCustomAppearance;

    public bool ShowDate;

    public bool LockFields;

    public bool AllowAnySigner = true;

    public string WidthMode = "#auto";

    public string HeightMode = "#auto";

    public string PositionMode = "#auto";

    public bool ShowCertificate = true;

    public bool ShowDistinguishedName = true;

    public bool ShowReason = true;

    public bool ShowLocation = true;

    public bool ShowContactInfo = true;

    public bool ShowText = true;

    public double LabelFontSize = 70d;

    public double TextFontSize = 70d;

    public double OffsetX;

    public double OffsetY;

    public PageAnchor PageAlignment = PageAnchor.ppaDefault;

    public double MarginLeft = 0d;

    public double MarginTop = 0d;

    public double MarginRight = 0d;

    public double MarginBottom = 0d;

    public BackgroundStyle BackgroundScaling = BackgroundStyle.pbsDefault;

    public double SignerFontSize = 66d;

    public double PublicKeyFontSize = 66d;

    public PdfImage Graphics = new PdfImage();

    public BitmapPosition ContentAlignment = BitmapPosition.pbpCenter;

    public double Width = 0d;

    public double Height = 0d;

    public int Rotation = 0;

    public bool ShowLogo = false;

    public bool ShowBorder = false;

    public bool HasTextFonts = false;

    public bool HasImage = false;

    public bool HasText = false;

    public bool ShowPageNumber = false;

    public bool IsLocked = false;

    public string SignerLabel = "Signer:";

    public string PublicKeyLabel = "Public key:";

    public string SignerName = "";

    /// <summary>
    /// Starts as SecurityProviderBase.EmptyBytes. CopyFrom stores a clone made by
    /// StringUtil.CloneBytes rather than the source's own array.
    /// </summary>
    public byte[] ImageBytes = SecurityProviderBase.EmptyBytes;

    /// <summary>
    /// Fonts, Annotations and ImageResources keep their list objects; ResetToDefaults and CopyFrom
    /// clear them and refill them in place.
    /// </summary>
    public System.Collections.Generic.List<FontDictionary> Fonts = new System.Collections.Generic.List<FontDictionary>();

    public System.Collections.Generic.List<TransformBase> Annotations = new System.Collections.Generic.List<TransformBase>();

    public System.Collections.Generic.List<PdfImage> ImageResources = new System.Collections.Generic.List<PdfImage>();

    /// <summary>
    /// Gets one entry per AddImage call, each drawing one image. ClearImageResources leaves it as
    /// is; ResetToDefaults clears it and CopyFrom replaces it.
    /// </summary>
    public System.Collections.Generic.IList<TextFontInfo> ContentStreams = new System.Collections.Generic.List<TextFontInfo>();

    /// <summary>
    /// Holds zero-based page indices: SetAllPages fills 0 to count minus 1 and falls back to 0.
    /// AddPage allows duplicates, and HasMultiplePages counts them.
    /// </summary>
    public System.Collections.Generic.IList<int> Pages = new System.Collections.Generic.List<int>();

    public string ContentTag = "";

    public string FieldName = "";

    public LayoutSession Signer = null;

    public TextMeasurer Timestamp = null;

    public string FieldValue = "";

    public StandardFontKind FieldType = StandardFontKind.psfUnknown;

    public IFilterable Reason = null;
    /// <summary>
    /// Calls ResetToDefaults after the field initializers have run, so a new instance goes through
    /// both.
    /// </summary>
    public SignatureAppearance() {
      ResetToDefaults();
    }

    /// <summary>
    /// Lists are emptied rather than replaced, so references held to Fonts, Pages or ContentStreams
    /// stay valid and see the cleared state.
    /// </summary>
    public void ResetToDefaults() {
      IsVisible = true;
      ShowGraphic = true;
      IsSigned = false;
      ShowSignerName = false;
      IsInvisible = false;
      HasCustomAppearance = false;
      ShowDate = false;
      LockFields = false;
      AllowAnySigner = true;
      WidthMode = "#auto";
      HeightMode = "#auto";
      PositionMode = "#auto";
      ShowCertificate = true;
      ShowDistinguishedName = true;
      ShowReason = true;
      ShowLocation = true;
      ShowContactInfo = true;
      ShowText = true;
      LabelFontSize = 70d;
      TextFontSize = 70d;
      OffsetX = 0d;
      OffsetY = 0d;
      PageAlignment = PageAnchor.ppaDefault;
      MarginLeft = 0d;
      MarginTop = 0d;
      MarginRight = 0d;
      MarginBottom = 0d;
      BackgroundScaling = BackgroundStyle.pbsDefault;
      SignerFontSize = 66d;
      PublicKeyFontSize = 66d;
      // Graphics is reset in place, not replaced, so anything holding the same instance sees the
      // reset too.
      Graphics.Reset();
      ContentAlignment = BitmapPosition.pbpCenter;
      Width = 0d;
      Height = 0d;
      Rotation = 0;
      SignerLabel = "Signer:";
      PublicKeyLabel = "Public key:";
      SignerName = "";
      ImageBytes = SecurityProviderBase.EmptyBytes;
      ShowLogo = false;
      ShowBorder = false;
      ClearFonts();
      ClearAnnotations();
      ClearImageResources();
      Pages.Clear();
      HasTextFonts = false;
      ContentStreams.Clear();
      HasImage = false;
      HasText = false;
      ContentTag = "";
      ShowPageNumber = false;
      FieldName = "";
      FieldValue = "";
      IsLocked = false;
      Signer = null;
      Timestamp = null;
      FieldType = StandardFontKind.psfUnknown;
    }

    public void SetDocument(PdfSigner pdfSigner) {
      signer = pdfSigner;
    }

    /// <summary>
    /// Value fields and strings are assigned, ImageBytes is cloned and the list fields are refilled
    /// from the source. Signer, Timestamp, Reason and the document link are assigned directly, so
    /// both instances refer to the same objects the source referred to.
    /// </summary>
    public void CopyFrom(SignatureAppearance source) {
      signer = source.signer;
      IsVisible = source.IsVisible;
      IsSigned = source.IsSigned;
      ShowSignerName = source.ShowSignerName;
      IsInvisible = source.IsInvisible;
      HasCustomAppearance = source.HasCustomAppearance;
      ShowGraphic = source.ShowGraphic;
      ShowDate = source.ShowDate;
      LockFields = source.LockFields;
      ShowText = source.ShowText;
      AllowAnySigner = source.AllowAnySigner;
      ShowCertificate = source.ShowCertificate;
      ShowDistinguishedName = source.ShowDistinguishedName;
      ShowReason = source.ShowReason;
      ShowLocation = source.ShowLocation;
      ShowContactInfo = source.ShowContactInfo;
      LabelFontSize = source.LabelFontSize;
      TextFontSize = source.TextFontSize;
      OffsetX = source.OffsetX;
      OffsetY = source.OffsetY;
      MarginLeft = source.MarginLeft;
      MarginTop = source.MarginTop;
      MarginRight = source.MarginRight;
      MarginBottom = source.MarginBottom;
      SignerFontSize = source.SignerFontSize;
      PublicKeyFontSize = source.PublicKeyFontSize;
      Width = source.Width;
      Height = source.Height;
      Rotation = source.Rotation;
      ShowLogo = source.ShowLogo;
      ShowBorder = source.ShowBorder;
      HasTextFonts = source.HasTextFonts;
      HasImage = source.HasImage;
      HasText = source.HasText;
      ShowPageNumber = source.ShowPageNumber;
      IsLocked = source.IsLocked;
      WidthMode = source.WidthMode;
      HeightMode = source.HeightMode;
      PositionMode = source.PositionMode;
      SignerLabel = source.SignerLabel;
      PublicKeyLabel = source.PublicKeyLabel;
      SignerName = source.SignerName;
      ImageBytes = StringUtil.CloneBytes(source.ImageBytes);
      ContentTag = source.ContentTag;
      FieldName = source.FieldName;
      FieldValue = source.FieldValue;
      Pages.Clear();
      StringUtil.AddAll<int>(Pages, source.Pages);
      PageAlignment = source.PageAlignment;
      BackgroundScaling = source.BackgroundScaling;
      ContentAlignment = source.ContentAlignment;
      FieldType = source.FieldType;
      Reason = source.Reason;
      Fonts.Clear();
      StringUtil.AddAll<FontDictionary>(Fonts, source.Fonts);
      Annotations.Clear();
      StringUtil.AddAll<TransformBase>(Annotations, source.Annotations);
      ImageResources.Clear();
      StringUtil.AddAll<PdfImage>(ImageResources, source.ImageResources);
      // ContentStreams is a new list holding the source's entries, so AddImage on one appearance
      // leaves the other unchanged.
      ContentStreams = new System.Collections.Generic.List<TextFontInfo>(source.ContentStreams);
      // Graphics is copied into this object's own instance rather than shared.
      source.Graphics.CopyTo(Graphics);
      Signer = source.Signer;
      Timestamp = source.Timestamp;
    }

    /// <summary>
    /// Only a font whose GetKind returns 1 marks the appearance as having text fonts and
    /// turns off AllowAnySigner; other kinds are stored without changing either flag.
    /// </summary>
    public void AddFont(FontDictionary font) {
      Fonts.Add(font);
      if (font.GetKind() == 1) {
        HasTextFonts = true;
        AllowAnySigner = false;
      }
    }

    public int GetFontCount() {
      return Fonts.Count;
    }

    public FontDictionary GetFont(int index) {
      return Fonts[index];
    }

    public void AddAnnotation(TransformBase annotation) {
      Annotations.Add(annotation);
    }

    public int GetAnnotationCount() {
      return Annotations.Count;
    }

    public TransformBase GetAnnotation(int index) {
      return Annotations[index];
    }

    public void AddImageResource(PdfImage image) {
      ImageResources.Add(image);
    }

    public void AddImage(PdfImage image, double x, double y, double width, double height) {
      // The image is appended before its label is checked, so the label assigned below is set on
      // the stored entry read back on the next line.
      ImageResources.Add(image);
      PdfImage added = ImageResources[ImageResources.Count - 1];
      // An empty label becomes ImgRes plus text from PdfUtil.RandomIdText, and this gives the name
      // the content stream refers to. A label set by the caller is used unchanged.
      if (added.Label.Length == 0) {
        added.Label = "ImgRes";
        added.Label += PdfUtil.RandomIdText();
      }

      // Builds a PDF content stream fragment. q saves the graphics state, cm applies the matrix
      // that AppendImageMatrix builds from width, height, x and y, Do paints the named image
      // resource and Q restores the state. For an image labelled Logo the text is q, the matrix,
      // then cm /Logo Do Q and CRLF.
      TextFontInfo content = new TextFontInfo();
      content.Metrics.SetText("q ");
      PdfUtil.AppendImageMatrix(width, height, x, y, content.Metrics);
      content.Metrics.Append(" cm /");
      content.Metrics.Append(added.Label);
      content.Metrics.Append(" Do Q\r\n");
      ContentStreams.Add(content);
    }

    public void ClearFonts() {
      Fonts.Clear();
    }

    public void ClearAnnotations() {
      Annotations.Clear();
    }

    public void ClearImageResources() {
      ImageResources.Clear();
    }

    public int GetPage(int index) {
      return Pages[index];
    }

    public void AddPage(int page) {
      Pages.Add(page);
    }

    public bool ContainsPage(int page) {
      for (int count = Pages.Count, i = 0; i < count; i++) {
        if (Pages[i] == page) {
          return true;
        }
      }

      return false;
    }

    public void SetRotation(int degrees) {
      // The C# remainder keeps the sign of the dividend, so negative values are shifted up: -90
      // stays -90 after the remainder and becomes 270, and 450 becomes 90. Any result that is not
      // a right angle, such as 45, throws PdfException 815 and leaves Rotation unchanged.
      degrees %= 360;
      if (degrees < 0) {
        degrees += 360;
      }

      switch (degrees) {
        case 0:
        case 90:
        case 180:
        case 270:
          Rotation = degrees;
          break;
        default:
          throw new PdfException(815, "The number of degrees must be a multiple of 90.");
      }
    }

    public bool HasMultiplePages() {
      return Pages.Count > 1;
    }

    public void SetAllPages(bool allPages) {
      // True replaces the list with every page index of the attached document. With no signer or
      // document the count is 0 and the list ends empty.
      if (allPages) {
        Pages.Clear();
        int count = GetDocumentPageCount();
        for (int i = 0; i < count; i++) {
          Pages.Add(i);
        }
      } else {
        // False keeps only the first listed page, or 0 when the list is empty or its first entry
        // is negative: [3, 5] becomes [3] and [] becomes [0].
        int first = -1;
        if (Pages.Count > 0) {
          first = Pages[0];
        }

        Pages.Clear();
        if (first >= 0) {
          Pages.Add(first);
        } else {
          Pages.Add(0);
        }
      }
    }

    private int GetDocumentPageCount() {
      if (signer != null && signer.Document != null) {
        return signer.Document.GetPageCount();
      }

      return 0;
    }
  }
}
