// Stand-in for iText.Kernel.Font.PdfFontFactory, written for this project from its callers: makes
// fonts from TrueType files, by path or by the name of a font installed on the machine.
using System.Collections.Concurrent;
using iText.IO.Font;

namespace iText.Kernel.Font;

public static class PdfFontFactory
{
    /// <summary>
    /// Family, full and PostScript names (any case) to the file and face that holds them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Path, int Face, int Rank)> RegisteredFonts =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] FontExtensions = { ".ttf", ".ttc", ".otf" };

    /// <summary>
    /// Reads the TrueType file at the path (the first face of a collection). The encoding is the one
    /// the caller gives the PDF font it writes; the font program is read the same way for all.
    /// </summary>
    public static PdfFont CreateFont(string fontProgram, string encoding) => new PdfFont(FontCache.Get(fontProgram, 0));

    /// <summary>
    /// The registered font with this family, full or PostScript name; null when none is registered
    /// under it.
    /// </summary>
    public static PdfFont CreateRegisteredFont(string fontName) =>
        RegisteredFonts.TryGetValue(fontName.Trim(), out var font) ? new PdfFont(FontCache.Get(font.Path, font.Face)) : null;

    /// <summary>
    /// Registers every TrueType font under the platform's font folders and returns how many faces
    /// were registered. A family name goes to its regular face where it has one.
    /// </summary>
    public static int RegisterSystemDirectories()
    {
        int count = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var directory in SystemFontDirectories().Where(Directory.Exists))
        {
            foreach (var path in Directory.EnumerateFiles(directory, "*", options))
            {
                if (!FontExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    continue;
                try
                {
                    foreach (var (face, names) in TrueTypeFont.ReadFaceNames(path))
                    {
                        Register(names, path, face);
                        count++;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                              or IndexOutOfRangeException or NotSupportedException)
                {
                    // A damaged or unreadable file is left out; the other fonts are still registered.
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Full and PostScript names name one face. A family name goes to the face whose style reads as
    /// regular, and the legacy family (name id 1) wins over the typographic one (16).
    /// </summary>
    private static void Register(FontNames names, string path, int face)
    {
        foreach (var id in new[] { FontNames.FullName, FontNames.PostScriptName })
            Add(names.Get(id), path, face, 0);
        var regular = new[] { "Regular", "Book", "Normal", "Roman" };
        foreach (var (familyId, styleId, rank) in new[]
                 {
                     (FontNames.FamilyName, FontNames.SubfamilyName, 1),
                     (FontNames.TypographicFamilyName, FontNames.TypographicSubfamilyName, 3)
                 })
            Add(names.Get(familyId), path, face, rank + (regular.Contains(names.Get(styleId), StringComparer.OrdinalIgnoreCase) ? 0 : 1));
    }

    private static void Add(string name, string path, int face, int rank)
    {
        if (name != null)
            RegisteredFonts.AddOrUpdate(name, (path, face, rank), (_, old) => rank < old.Rank ? (path, face, rank) : old);
    }

    private static IEnumerable<string> SystemFontDirectories()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")
            };
        if (OperatingSystem.IsMacOS())
            return new[] { "/System/Library/Fonts", "/Library/Fonts", Path.Combine(home, "Library", "Fonts") };
        return new[]
        {
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts")
        };
    }
}
