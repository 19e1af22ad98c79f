// Stand-in for iText.IO.Font.FontCache, written for this project from its callers: the process-wide
// cache of parsed font programs, so a font file is read once.
using System.Collections.Concurrent;

namespace iText.IO.Font;

/// <summary>
/// Constructing one creates the shared cache up front; every font loaded through PdfFontFactory
/// goes through it, keyed by full path and face index.
/// </summary>
public class FontCache
{
    private static readonly ConcurrentDictionary<(string Path, int Face), TrueTypeFont> Fonts = new();

    internal static TrueTypeFont Get(string path, int face) =>
        Fonts.GetOrAdd((Path.GetFullPath(path), face), key => new TrueTypeFont(File.ReadAllBytes(key.Path), key.Face));
}
