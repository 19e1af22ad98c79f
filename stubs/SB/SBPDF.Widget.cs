// Stand-in for the SBPDF namespace that 001 imports: a signature's widget (rectangle, pages, custom
// text lines, images) and the font objects a caller hands it, written into the appearance stream.
using System.Text;

namespace SBPDF;

public enum TSBPDFImageType
{
    /// <summary>JPEG data, written with the DCTDecode filter.</summary>
    itCompressed
}

public enum TSBPDFWidgetBackgroundStyle
{
    pbsDefault,
    pbsNoBackground
}

public partial class TElPDFImage
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] Data { get; set; }
    public TSBPDFImageType ImageType { get; set; }

    /// <summary>The colour components of the JPEG data (from its frame header); 3 when none is found.</summary>
    internal int Components
    {
        get
        {
            for (int i = 2; Data != null && i + 9 < Data.Length;)
            {
                if (Data[i] != 0xFF)
                    break;
                byte marker = Data[i + 1];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return Data[i + 9];
                i += 2 + (Data[i + 2] << 8 | Data[i + 3]);
            }

            return 3;
        }
    }
}

/// <summary>A line of text drawn in the widget at (X, Y) in the given size.</summary>
public partial class TElPDFCustomTextItem
{
    public string Text { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double FontSize { get; set; }
}

public partial class TElPDFCustomText
{
    internal readonly List<TElPDFCustomTextItem> Items = new();

    public void Add(string Text, double X, double Y, double FontSize)
    {
        Items.Add(new TElPDFCustomTextItem { Text = Text, X = X, Y = Y, FontSize = FontSize });
    }
}

/// <summary>A font object written into the file as given.</summary>
public abstract partial class TElPDFFontObject
{
    internal abstract object ToPdf(Func<TElPDFFontObject, PdfRef> refOf);
}

public abstract partial class TElPDFCustomFont : TElPDFFontObject
{
    public string BaseFont { get; set; }
}

/// <summary>A Type0 font.</summary>
public partial class TElPDFCompositeFont : TElPDFCustomFont
{
    public byte[] ToUnicode { get; set; }
    public string Encoding { get; set; }
    public string ResourceName { get; set; }
    public TElPDFCIDFont DescendantFonts { get; set; }

    internal override object ToPdf(Func<TElPDFFontObject, PdfRef> refOf)
    {
        var dict = new Dictionary<string, object>
        {
            ["Type"] = new PdfNameValue("Font"),
            ["Subtype"] = new PdfNameValue("Type0"),
            ["BaseFont"] = new PdfNameValue(BaseFont),
            ["Encoding"] = new PdfNameValue(Encoding ?? "Identity-H"),
            ["DescendantFonts"] = new List<object> { refOf(DescendantFonts) }
        };
        if (ToUnicode != null)
            dict["ToUnicode"] = new PdfStreamData(ToUnicode);
        return dict;
    }
}

/// <summary>The widths of a CID font: code and width pairs.</summary>
public partial class TElPDFCIDFontWidths
{
    internal readonly SortedDictionary<int, double> Widths = new();

    public void Add(int Code, double Width)
    {
        Widths[Code] = Width;
    }

    /// <summary>The W array, consecutive codes grouped as "first [w1 w2 ...]".</summary>
    internal List<object> ToPdf()
    {
        var result = new List<object>();
        List<object> run = null;
        int last = int.MinValue;
        foreach (var (code, width) in Widths)
        {
            if (run == null || code != last + 1)
            {
                run = new List<object>();
                result.Add((double)code);
                result.Add(run);
            }

            run.Add(width);
            last = code;
        }

        return result;
    }
}

public partial class TElPDFCIDFont : TElPDFCustomFont
{
    public string Subtype { get; set; } = "CIDFontType2";
    public int DW { get; set; } = 1000;
    public TElPDFCIDFontWidths W { get; } = new();
    /// <summary>Two bytes (big-endian glyph id) per CID.</summary>
    public byte[] CIDToGIDMapData { get; set; }
    public TElPDFCIDSystemInfo CIDSystemInfo { get; set; }
    public TElPDFCIDFontDescriptor FontDescriptor { get; set; }

    internal override object ToPdf(Func<TElPDFFontObject, PdfRef> refOf)
    {
        var dict = new Dictionary<string, object>
        {
            ["Type"] = new PdfNameValue("Font"),
            ["Subtype"] = new PdfNameValue(Subtype),
            ["BaseFont"] = new PdfNameValue(BaseFont),
            ["CIDSystemInfo"] = refOf(CIDSystemInfo),
            ["FontDescriptor"] = refOf(FontDescriptor),
            ["DW"] = (double)DW,
            ["W"] = W.ToPdf()
        };
        dict["CIDToGIDMap"] = CIDToGIDMapData != null ? new PdfStreamData(CIDToGIDMapData) : new PdfNameValue("Identity");
        return dict;
    }
}

public partial class TElPDFCIDSystemInfo : TElPDFFontObject
{
    public string Registry { get; set; }
    public string Ordering { get; set; }
    public int Supplement { get; set; }

    internal override object ToPdf(Func<TElPDFFontObject, PdfRef> refOf) => new Dictionary<string, object>
    {
        ["Registry"] = new PdfBytes(System.Text.Encoding.Latin1.GetBytes(Registry ?? "Adobe")),
        ["Ordering"] = new PdfBytes(System.Text.Encoding.Latin1.GetBytes(Ordering ?? "Identity")),
        ["Supplement"] = (double)Supplement
    };
}

public partial class TElPDFCIDFontDescriptor : TElPDFFontObject
{
    public string FontName { get; set; }
    public double Ascent { get; set; }
    public double Descent { get; set; }
    public double CapHeight { get; set; }
    public int Flags { get; set; }
    public double FontBBoxX1 { get; set; }
    public double FontBBoxY1 { get; set; }
    public double FontBBoxX2 { get; set; }
    public double FontBBoxY2 { get; set; }
    public double ItalicAngle { get; set; }
    public double StemV { get; set; }
    public double MissingWidth { get; set; }
    /// <summary>The TrueType font program.</summary>
    public byte[] FontFile2 { get; set; }

    internal override object ToPdf(Func<TElPDFFontObject, PdfRef> refOf)
    {
        var dict = new Dictionary<string, object>
        {
            ["Type"] = new PdfNameValue("FontDescriptor"),
            ["FontName"] = new PdfNameValue(FontName),
            ["Flags"] = (double)Flags,
            ["FontBBox"] = new List<object> { FontBBoxX1, FontBBoxY1, FontBBoxX2, FontBBoxY2 },
            ["ItalicAngle"] = ItalicAngle,
            ["Ascent"] = Ascent,
            ["Descent"] = Descent,
            ["CapHeight"] = CapHeight,
            ["StemV"] = StemV,
            ["MissingWidth"] = MissingWidth
        };
        if (FontFile2 != null)
            dict["FontFile2"] = new PdfStreamData(FontFile2, new() { ["Length1"] = (double)FontFile2.Length });
        return dict;
    }
}

/// <summary>A stream an object refers to, written as its own object.</summary>
internal sealed record PdfStreamData(byte[] Data, Dictionary<string, object> Dict = null);

public partial class TElPDFSignatureWidgetProps
{
    private readonly SortedSet<int> pages = new() { 0 };
    internal readonly List<TElPDFCustomFont> Fonts = new();
    internal readonly List<TElPDFFontObject> FontObjects = new();
    internal readonly List<(TElPDFImage Image, double X, double Y, double Width, double Height)> Images = new();

    public bool AutoAdjustEncoding { get; set; }
    public bool ShowOnAllPages { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int Width { get; set; } = 200;
    public int Height { get; set; } = 60;
    /// <summary>Strings go into the appearance as two-byte codes of the composite font.</summary>
    public bool SaveStringsInUnicodeEncoding { get; set; }
    /// <summary>Any appearance the field had before is replaced by this one.</summary>
    public bool IgnoreExistingAppearance { get; set; }

    // The stand-in adds no text, layout or background of its own, so these switches hold only what
    // the caller sets.
    public bool AutoText { get; set; }
    public bool AutoSize { get; set; }
    public bool AutoPos { get; set; }
    public bool AutoStretchBackground { get; set; }
    public bool AutoFontSize { get; set; }
    public bool HideDefaultText { get; set; }
    public TSBPDFWidgetBackgroundStyle BackgroundStyle { get; set; } = TSBPDFWidgetBackgroundStyle.pbsNoBackground;

    public TElPDFCustomText CustomText { get; } = new();

    /// <summary>Places the widget on the zero-based page, or takes it off.</summary>
    public void SetPagesToPlaceOn(int Page, bool Place)
    {
        if (Place)
            pages.Add(Page);
        else
            pages.Remove(Page);
    }

    public void AddImage(TElPDFImage Image, double X, double Y, double Width, double Height)
    {
        Images.Add((Image, X, Y, Width, Height));
    }

    /// <summary>Adds a font; a composite font is the one the custom text is drawn in.</summary>
    public void AddFont(TElPDFCustomFont Font)
    {
        Fonts.Add(Font);
    }

    /// <summary>Adds a font's supporting object (system info, descriptor).</summary>
    public void AddFontObject(TElPDFFontObject FontObject)
    {
        FontObjects.Add(FontObject);
    }

    /// <summary>The zero-based pages the widget goes on, among pageCount pages.</summary>
    internal IEnumerable<int> Pages(int pageCount) =>
        ShowOnAllPages ? Enumerable.Range(0, pageCount) : pages.Where(p => p >= 0 && p < pageCount);

    /// <summary>The appearance content: the images, then each custom text line in the composite font.</summary>
    internal byte[] Content(TElPDFCompositeFont font)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Images.Count; i++)
        {
            var (_, x, y, w, h) = Images[i];
            sb.Append($"q {N(w)} 0 0 {N(h)} {N(x)} {N(y)} cm /Im{i} Do Q\n");
        }

        foreach (TElPDFCustomTextItem item in CustomText.Items)
        {
            string code = font != null
                ? string.Concat(item.Text.Select(c => ((int)c).ToString("X4")))
                : Convert.ToHexString(System.Text.Encoding.Latin1.GetBytes(item.Text.Select(c => c > 255 ? '?' : c).ToArray()));
            string name = font?.ResourceName ?? "Helv";
            sb.Append($"BT 0 g /{name} {N(item.FontSize)} Tf {N(item.X)} {N(item.Y)} Td <{code}> Tj ET\n");
        }

        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static string N(double d) => PdfSyntaxWriter.FormatNumber(d);
}
