// Stand-in for iText.IO.Font.FontNames, written for this project from its callers: the strings of a
// font's 'name' table.
using System.Text;

namespace iText.IO.Font;

public class FontNames
{
    internal const int FamilyName = 1;
    internal const int SubfamilyName = 2;
    internal const int FullName = 4;
    internal const int PostScriptName = 6;
    internal const int TypographicFamilyName = 16;
    internal const int TypographicSubfamilyName = 17;

    private readonly Dictionary<int, string> names;

    private FontNames(Dictionary<int, string> names)
    {
        this.names = names;
    }

    /// <summary>
    /// The PostScript name, or the full name without spaces when the font has none.
    /// </summary>
    public string GetFontName() => Get(PostScriptName) ?? Get(FullName)?.Replace(" ", "") ?? "Unnamed";

    internal string Get(int nameId) => names.TryGetValue(nameId, out var name) ? name : null;

    /// <summary>
    /// Reads the 'name' table at offset off, taking for each name id the Windows English string
    /// first, then any Windows string, then Unicode, then Macintosh Roman.
    /// </summary>
    internal static FontNames Read(byte[] d, int off)
    {
        int count = TrueTypeFont.U16(d, off + 2);
        int strings = off + TrueTypeFont.U16(d, off + 4);
        var best = new Dictionary<int, (int Rank, string Value)>();
        for (int i = 0; i < count; i++)
        {
            int r = off + 6 + 12 * i;
            int platform = TrueTypeFont.U16(d, r), encoding = TrueTypeFont.U16(d, r + 2);
            int language = TrueTypeFont.U16(d, r + 4), nameId = TrueTypeFont.U16(d, r + 6);
            int length = TrueTypeFont.U16(d, r + 8), start = strings + TrueTypeFont.U16(d, r + 10);
            int rank = platform == 3 && language == 0x409 ? 0 : platform == 3 ? 1 : platform == 0 ? 2
                : platform == 1 && encoding == 0 ? 3 : -1;
            if (rank < 0 || start + length > d.Length || (best.TryGetValue(nameId, out var b) && b.Rank <= rank))
                continue;
            var text = platform == 1 ? Encoding.Latin1.GetString(d, start, length)
                : Encoding.BigEndianUnicode.GetString(d, start, length);
            best[nameId] = (rank, text);
        }
        return new FontNames(best.ToDictionary(e => e.Key, e => e.Value.Value));
    }
}
