/*
 * Builds a composite TrueType font for a signature widget's appearance and attaches its parts to
 * the widget. AddTrueTypeFont calls CreateSignatureFont. That method loads the font program
 * through iText, from FontLocation, from a fallback file or from a registered system font, and
 * caches it by name. It then walks the font's cmap to build widths, a CID-to-glyph map and a
 * ToUnicode CMap in which each character code equals its Unicode value. Only glyphs for the text's
 * characters, plus code point 0x005C, go into the embedded subset, and that subset is cached per
 * font name and text. SignatureFont carries the four resulting objects back.
 */
using iText.IO.Font;
using iText.IO.Font.Otf;
using iText.Kernel.Font;
using SBPDF;
using SBUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solrabex.Hsm.Core.Pdf
{
    public static class SignatureExtensions
    {
        /// <summary>
        /// Folder that the font file name is joined to, and the folder searched for the fallback
        /// file when that file is missing. It is read only when a font name is not yet cached, so
        /// changing it does not affect fonts already in FontCaches.
        /// </summary>
        public static string FontLocation { get; set; } = @"C:\Windows\Fonts\";

        /// <summary>
        /// Replaces a missing font file, unless one of the two special names below resolves to a
        /// registered system font.
        /// </summary>
        private const string FallbackFontName = "tahoma.ttf";
        /// <summary>
        /// CMap text for the ToUnicode stream. CreateSignatureFont replaces {bfrangesize} with the
        /// entry count and {bfrange} with one line per used glyph.
        /// </summary>
        internal static readonly Lazy<string> ttfUnicodeTemplate = new Lazy<string>(() => @"%!PS-Adobe-3.0 Resource-CMap
%%BeginResource: CMap Test-Map-Name
%%Title: (Test-Map-Name Adobe UCS 0)
%%Version: 1
/CIDInit /ProcSet findresource begin
12 dict begin
begincmap
/CIDSystemInfo 3 dict dup begin
/Registry (Adobe) def
/Ordering (UCS) def
/Supplement 0 def
end def
/CMapName /Test-Map-Name def
/CMapVersion 1 def
/CMapType 0 def
/WMode 0 def
1 begincodespacerange
<0000> <FFFF>
endcodespacerange
{bfrangesize} beginbfrange
{bfrange}
endbfrange
endcmap
CMapName currentdict /CMap defineresource pop
end
end
%%EndResource
%%EOF");
        // --- FONT CONSTANTS ---
        private const string PDF_FONT_ENCODING = "Identity-H";
        /// <summary>
        /// Every font built here gets this same resource name.
        /// </summary>
        private const string PDF_FONT_RESOURCE_NAME = "T1_0";
        private const string PDF_FONT_REGISTRY = "Adobe";
        private const string PDF_FONT_ORDERING = "UCS";
        private const string PDF_FONT_SUBTYPE = "CIDFontType2";
        private const string PLACEHOLDER_BFRANGE = "{bfrange}";
        private const string PLACEHOLDER_BFRANGESIZE = "{bfrangesize}";
        /// <summary>
        /// Index 1, the Unicode value, fills both range ends and the target: the stamp's codes are
        /// Unicode values (the CID map is indexed by them), so each line maps one code to itself.
        /// </summary>
        private const string BFRANGE_FORMAT = "<{1}><{1}><{1}>";
        private const string GRYPT_TOSTRING_FORMAT = "x";


        /// <summary>
        /// Font programs keyed by the name exactly as passed in, before any extension is added. A
        /// font loaded from the fallback file is stored under the requested name, so later calls
        /// with that name reuse it without checking the disk again.
        /// </summary>
        internal static readonly Lazy<IDictionary<string, TrueTypeFont>> FontCaches = new Lazy<IDictionary<string, TrueTypeFont>>(() => new ConcurrentDictionary<string, TrueTypeFont>());

        /// <summary>
        /// Subset bytes keyed by font name and exact text, so any change in the text, even in order
        /// or repeats, builds a new subset.
        /// </summary>
        internal static readonly Lazy<IDictionary<string, byte[]>> GlyphCaches =
            new Lazy<IDictionary<string, byte[]>>(() => new ConcurrentDictionary<string, byte[]>());

        /// <summary>
        /// Guards the font lookup and the load together, so concurrent calls for one name load that
        /// font only once.
        /// </summary>
        internal static readonly object _syncLock = new object();
        /// <summary>
        /// Guards the check-then-create step for glyph subsets in GlyphCaches.
        /// </summary>
        internal static readonly object _syncLock2 = new object();

        /// <summary>
        /// Builds the font for the given text. It adds the composite and CID fonts as fonts, and
        /// the system info and descriptor as font objects, so all four parts are attached to the
        /// widget.
        /// </summary>
        public static void AddTrueTypeFont(this TElPDFSignatureWidgetProps sigWidget, string fontName, string text)
        {
            SignatureFont signatureFont = CreateSignatureFont(fontName, text);

            sigWidget.AddFont(signatureFont.Font0);
            sigWidget.AddFont(signatureFont.CidFont);
            sigWidget.AddFontObject(signatureFont.SystemInfo);
            sigWidget.AddFontObject(signatureFont.FontDescriptor);
        }

        private static SignatureFont CreateSignatureFont(string fontName, string text)
        {
            var font = new TElPDFCompositeFont();
            var descendantFont = new TElPDFCIDFont();
            var cidSystemInfo = new TElPDFCIDSystemInfo();
            var fontDescriptor = new TElPDFCIDFontDescriptor();

            TrueTypeFont? trueTypeFont = null;
            byte[]? cachedGlyph = null;
            bool hasCachedGlyph = false;
            // Joins font and text with a separator; for example, font "tahoma" and text "AB" give
            // the key "tahoma|AB".
            var glyphCacheKey = fontName + "|" + text;

            lock (_syncLock)
            {
                // A cached subset is looked up here only when the font is already cached. On a
                // first load hasCachedGlyph stays false, and the check is repeated under
                // _syncLock2.
                if (FontCaches.Value.TryGetValue(fontName, out var cachedFont))
                {
                    trueTypeFont = cachedFont;

                    if (GlyphCaches.Value.TryGetValue(glyphCacheKey, out var cachedData))
                    {
                        cachedGlyph = cachedData;
                        hasCachedGlyph = true;
                    }
                }
                else
                {
                    var fontLocation = FontLocation;
                    var fontNameWithExtension = fontName;
                    // Adds .ttf to a name without a dot: "tahoma" becomes tahoma.ttf, while
                    // "arial.otf" is used as it is.
                    if (!fontNameWithExtension.Contains("."))
                        fontNameWithExtension += ".ttf";

                    var fontPath = Path.Combine(fontLocation, fontNameWithExtension);
                    PdfFont ttfFont = null;

                    if (!File.Exists(fontPath))
                    {
                        fontPath = Path.Combine(fontLocation, FallbackFontName);

                        // Try system directories for Thai-specific fonts
                        string systemFontName = null;
                        // Only these two names try a registered system font first. Any other
                        // missing name goes straight to the fallback file.
                        if (fontName.Equals("ANGSAU", StringComparison.OrdinalIgnoreCase))
                            systemFontName = "AngsanaUPC";
                        else if (fontName.Equals("CORDIAB", StringComparison.OrdinalIgnoreCase))
                            systemFontName = "Cordia New Bold";

                        if (systemFontName != null)
                        {
                            // Registers the system font folders with iText so that the family name
                            // below can be resolved.
                            PdfFontFactory.RegisterSystemDirectories();
                            ttfFont = PdfFontFactory.CreateRegisteredFont(systemFontName);
                        }
                    }

                    // Reached when the file exists, when the name is not one of the two special
                    // ones, or when the registered lookup gave null. The path then points at the
                    // requested file or the fallback file.
                    if (ttfFont == null)
                        ttfFont = PdfFontFactory.CreateFont(fontPath, PDF_FONT_ENCODING);

                    trueTypeFont = ttfFont.GetFontProgram() as TrueTypeFont;

                    FontCaches.Value.TryAdd(fontName, trueTypeFont);
                }
            }

            FontMetrics fontMetrics = trueTypeFont.GetFontMetrics();
            var cmap = trueTypeFont.GetActiveCmap();

            int[] bbox = fontMetrics.GetBbox();

            fontDescriptor.FontName = trueTypeFont.GetFontNames().GetFontName();
            fontDescriptor.Ascent = fontMetrics.GetAscender();
            fontDescriptor.Descent = fontMetrics.GetDescender();
            fontDescriptor.CapHeight = fontMetrics.GetCapHeight();
            fontDescriptor.Flags = trueTypeFont.GetPdfFontFlags();
            fontDescriptor.FontBBoxX1 = bbox[0];
            fontDescriptor.FontBBoxY1 = bbox[1];
            fontDescriptor.FontBBoxX2 = bbox[2];
            fontDescriptor.FontBBoxY2 = bbox[3];
            fontDescriptor.ItalicAngle = fontMetrics.GetItalicAngle();
            fontDescriptor.StemV = fontMetrics.GetStemV();
            // Codes with no W entry use this default width, set in both the descriptor and the CID
            // font.
            fontDescriptor.MissingWidth = 700;
            descendantFont.DW = 700;

            // Two bytes per code for all 65536 codes (65536 × 2 = 131072). The entry for code n
            // sits at bytes 2n and 2n+1 and stays zero when no glyph is set.
            byte[] cidMap = new byte[131072];

            var bFRangeDefs = new Dictionary<string, string>();
            var glyphsUsed = new List<int>();

            // Visits every Unicode value in the font's active cmap. Each one gets a width and a
            // map entry, but only those used by the text enter the subset and the ToUnicode map.
            foreach (var unicode in cmap.Select(it => it.Key))
            {
                var glyphObj = trueTypeFont.GetGlyph(unicode);

                if (glyphObj == null)
                    continue;

                var gid = 0;
                var width = 0;
                // Code point 0x005C is pinned to glyph 1 with zero width instead of its own glyph.
                // The test below adds it to the subset whenever it appears in the cmap.
                if (unicode == 0x005C)
                {
                    gid = 1;
                    width = 0;
                }
                else
                {
                    gid = glyphObj.GetCode();
                    width = glyphObj.GetWidth();
                }

                // Glyph 0 and code 0xFFFF are skipped, so their map bytes stay zero and they get
                // no W entry.
                if (unicode >= 0 && unicode < 65535 && gid > 0)
                {
                    descendantFont.W.Add(unicode, width);
                    // Stored big-endian: code 0x41 with glyph 36 sets bytes 130 and 131 to 0 and
                    // 36.
                    cidMap[unicode * 2] = (byte)(gid >> 8);
                    cidMap[(unicode * 2) + 1] = (byte)(gid & 0xFF);
                }

                // Matches on any Unicode character of the glyph, so text characters that the font
                // lacks add nothing.
                if (glyphObj.GetUnicodeChars().Intersect(text).Any() || (unicode == 0x005C))
                {
                    glyphsUsed.Add(gid);
                    // Hex digits without padding; each value is padded to four digits only when
                    // the lines are written, so 41 becomes 0041.
                    var strhexCode = gid.ToString(GRYPT_TOSTRING_FORMAT);
                    var strUnicode = glyphObj.GetUnicode().ToString(GRYPT_TOSTRING_FORMAT);

                    // Keyed by glyph id, so when two code points share a glyph, only the first one
                    // seen is written to the ToUnicode map.
                    if (bFRangeDefs.ContainsKey(strhexCode))
                        continue;

                    bFRangeDefs.TryAdd(strhexCode, strUnicode);
                }
            }

            // The check and the insert share one lock, so concurrent calls with the same key build
            // the subset once and then reuse it.
            lock (_syncLock2)
            {
                // Covers both a hit found under _syncLock and an entry that another call has added
                // since then.
                if (hasCachedGlyph || GlyphCaches.Value.ContainsKey(glyphCacheKey))
                {
                    // Reuse cached glyph subset
                    fontDescriptor.FontFile2 = cachedGlyph ?? GlyphCaches.Value[glyphCacheKey];
                }
                else
                {
                    // Create new glyph subset
                    fontDescriptor.FontFile2 = trueTypeFont.GetSubset(glyphsUsed, true);
                    GlyphCaches.Value.TryAdd(glyphCacheKey, fontDescriptor.FontFile2.ToArray());
                }
            }

            descendantFont.CIDToGIDMapData = cidMap;
            // Each bFRangeDefs entry becomes one line, such as <0041><0041><0041> for code 0x41,
            // and the lines are joined by newlines in place of {bfrange}.
            var unicodeMapData = ttfUnicodeTemplate.Value.Replace(PLACEHOLDER_BFRANGE, string.Join(Environment.NewLine,
                bFRangeDefs.Select(s => string.Format(BFRANGE_FORMAT, s.Key.PadLeft(4, '0'), s.Value.PadLeft(4, '0')))));

            // The count placeholder gets the number of lines. For example, text "AB" in a font
            // that maps both letters and 0x005C gives 3.
            font.ToUnicode = (unicodeMapData.Replace(PLACEHOLDER_BFRANGESIZE, bFRangeDefs.Count().ToString())).BytesOfString();
            font.BaseFont = fontDescriptor.FontName;
            font.Encoding = PDF_FONT_ENCODING;
            font.ResourceName = PDF_FONT_RESOURCE_NAME;
            font.DescendantFonts = descendantFont;

            cidSystemInfo.Registry = PDF_FONT_REGISTRY;
            cidSystemInfo.Ordering = PDF_FONT_ORDERING;
            descendantFont.Subtype = PDF_FONT_SUBTYPE;
            descendantFont.BaseFont = fontDescriptor.FontName;
            descendantFont.CIDSystemInfo = cidSystemInfo;
            descendantFont.FontDescriptor = fontDescriptor;

            return new SignatureFont(font, descendantFont, cidSystemInfo, fontDescriptor);
        }

        /// <summary>
        /// Turns off the widget's automatic text, size, position, font size and background
        /// stretching, hides the default text and removes the background. Encoding adjustment is
        /// left switched on.
        /// </summary>
        public static void DisableAutoProperties(this TElPDFSignatureWidgetProps sigWidget)
        {
            sigWidget.AutoAdjustEncoding = true;
            sigWidget.AutoText = false;
            sigWidget.AutoSize = false;
            sigWidget.AutoPos = false;
            sigWidget.AutoStretchBackground = false;
            sigWidget.AutoFontSize = false;
            sigWidget.HideDefaultText = true;
            sigWidget.BackgroundStyle = TSBPDFWidgetBackgroundStyle.pbsNoBackground;
        }
    }

    /// <summary>
    /// Bundles the four font objects that CreateSignatureFont builds and AddTrueTypeFont attaches;
    /// the constructor sets each field once.
    /// </summary>
    [Serializable]
    internal class SignatureFont
    {
        public readonly TElPDFCompositeFont Font0;
        public readonly TElPDFCIDFont CidFont;
        public readonly TElPDFCIDSystemInfo SystemInfo;
        public readonly TElPDFCIDFontDescriptor FontDescriptor;
        public SignatureFont(TElPDFCompositeFont font0, TElPDFCIDFont cIDFont, TElPDFCIDSystemInfo systemInfo, TElPDFCIDFontDescriptor fontDescriptor)
        {
            Font0 = font0;
            CidFont = cIDFont;
            SystemInfo = systemInfo;
            FontDescriptor = fontDescriptor;
        }
    }
}
