// Stand-in for iText.IO.Font.TrueTypeFont, written for this project from its callers: reads a TrueType
// file (or one face of a collection) and builds glyph subsets of it that a PDF can embed.
using System.Buffers.Binary;
using System.Text;
using iText.IO.Font.Otf;

namespace iText.IO.Font;

/// <summary>
/// A font with TrueType outlines: metrics from head, hhea, OS/2 and post, names from 'name', the
/// Unicode cmap, advance widths from hmtx, and outlines from loca/glyf.
/// </summary>
public class TrueTypeFont : FontProgram
{
    private readonly byte[] data;
    private readonly Dictionary<string, (int Offset, int Length)> tables;
    private readonly int unitsPerEm;
    private readonly int numGlyphs;
    private readonly int[] advances;
    /// <summary>
    /// numGlyphs + 1 offsets into glyf, from loca.
    /// </summary>
    private readonly int[] glyphOffsets;
    private readonly SortedDictionary<int, int> cmap = new();
    private readonly bool symbolic;
    private readonly int pdfFontFlags;

    internal TrueTypeFont(byte[] data, int face)
    {
        this.data = data;
        tables = ReadTableDirectory(data, FaceOffset(data, face));
        int head = Table("head"), hhea = Table("hhea"), maxp = Table("maxp"), hmtx = Table("hmtx");
        int loca = Table("loca");
        int os2 = tables.TryGetValue("OS/2", out var t) ? t.Offset : -1;
        int post = tables.TryGetValue("post", out t) ? t.Offset : -1;

        unitsPerEm = U16(data, head + 18);
        numGlyphs = U16(data, maxp + 4);
        int hMetrics = Math.Max(1, U16(data, hhea + 34));
        advances = new int[numGlyphs];
        for (int g = 0; g < numGlyphs; g++)
            advances[g] = U16(data, hmtx + 4 * Math.Min(g, hMetrics - 1));
        bool longLoca = S16(data, head + 50) == 1;
        glyphOffsets = new int[numGlyphs + 1];
        for (int g = 0; g <= numGlyphs; g++)
            glyphOffsets[g] = longLoca ? (int)U32(data, loca + 4 * g) : 2 * U16(data, loca + 2 * g);
        symbolic = ReadCmap(Table("cmap"));
        fontNames = FontNames.Read(data, Table("name"));

        int weight = os2 >= 0 ? U16(data, os2 + 4) : 400;
        float italicAngle = post >= 0 ? (int)U32(data, post + 4) / 65536f : 0;
        int capHeight = os2 >= 0 && U16(data, os2) >= 2 && tables["OS/2"].Length >= 90
            ? S16(data, os2 + 88)
            : cmap.TryGetValue('H', out int h) && GlyphLength(h) >= 10 ? S16(data, GlyfStart(h) + 8) : S16(data, hhea + 4);
        // TrueType has no stem width; it is estimated from the weight class (400 gives about 95).
        int stemV = 10 + 220 * (Math.Clamp(weight, 50, 950) - 50) / 900;
        fontMetrics = new FontMetrics(
            new[] { Scale(S16(data, head + 36)), Scale(S16(data, head + 38)), Scale(S16(data, head + 40)), Scale(S16(data, head + 42)) },
            Scale(S16(data, hhea + 4)), Scale(S16(data, hhea + 6)), Scale(capHeight), italicAngle, stemV);

        // PDF font descriptor flags: FixedPitch 1, Serif 2, Symbolic 4, Script 8, Nonsymbolic 32, Italic 64.
        int flags = symbolic ? 4 : 32;
        if (post >= 0 && U32(data, post + 12) != 0)
            flags |= 1;
        if (os2 >= 0 && data[os2 + 32] == 2 && data[os2 + 33] is >= 2 and <= 10)
            flags |= 2;
        if (os2 >= 0 && data[os2 + 32] == 3)
            flags |= 8;
        if (italicAngle != 0 || (U16(data, head + 44) & 2) != 0)
            flags |= 64;
        pdfFontFlags = flags;
    }

    /// <summary>
    /// Code point to glyph id, in code point order; only mapped, existing glyphs other than .notdef.
    /// </summary>
    public IReadOnlyDictionary<int, int> GetActiveCmap() => cmap;

    /// <summary>
    /// The glyph the cmap gives for a code point, or null when the font doesn't map it.
    /// </summary>
    public Glyph GetGlyph(int unicode) =>
        cmap.TryGetValue(unicode, out int gid) ? new Glyph(gid, Scale(advances[gid]), unicode) : null;

    public int GetPdfFontFlags() => pdfFontFlags;

    /// <summary>
    /// A standalone TrueType file holding the given glyphs, the components of composite ones and
    /// .notdef under their own glyph ids (the others are left empty), with hinting tables, metrics,
    /// names and a cmap for the kept glyphs. With subset false every glyph is kept.
    /// </summary>
    public byte[] GetSubset(ICollection<int> glyphs, bool subset)
    {
        var keep = new SortedSet<int> { 0 };
        foreach (int g in subset ? glyphs : Enumerable.Range(0, numGlyphs))
            if (g >= 0 && g < numGlyphs)
                keep.Add(g);
        var pending = new Stack<int>(keep);
        while (pending.Count > 0)
            foreach (int component in Components(pending.Pop()))
                if (keep.Add(component))
                    pending.Push(component);

        var glyf = new MemoryStream();
        var offsets = new int[numGlyphs + 1];
        for (int g = 0; g < numGlyphs; g++)
        {
            offsets[g] = (int)glyf.Length;
            if (!keep.Contains(g) || GlyphLength(g) == 0)
                continue;
            glyf.Write(data, GlyfStart(g), GlyphLength(g));
            while (glyf.Length % 4 != 0)
                glyf.WriteByte(0);
        }
        offsets[numGlyphs] = (int)glyf.Length;
        // Short loca (offsets / 2) while the outlines fit in it, else long.
        bool shortLoca = glyf.Length < 0x20000;
        var loca = new byte[(shortLoca ? 2 : 4) * (numGlyphs + 1)];
        for (int g = 0; g <= numGlyphs; g++)
        {
            if (shortLoca)
                BinaryPrimitives.WriteUInt16BigEndian(loca.AsSpan(2 * g), (ushort)(offsets[g] / 2));
            else
                BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * g), (uint)offsets[g]);
        }

        var output = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in new[] { "cvt ", "fpgm", "prep", "gasp", "hhea", "hmtx", "maxp", "name", "OS/2" })
            if (tables.ContainsKey(tag))
                output[tag] = TableBytes(tag);
        var headTable = TableBytes("head");
        BinaryPrimitives.WriteUInt32BigEndian(headTable.AsSpan(8), 0);
        BinaryPrimitives.WriteInt16BigEndian(headTable.AsSpan(50), (short)(shortLoca ? 0 : 1));
        output["head"] = headTable;
        if (tables.TryGetValue("post", out var post) && post.Length >= 32)
        {
            // Version 3: the same header without glyph names.
            var postTable = data.AsSpan(post.Offset, 32).ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(postTable, 0x00030000);
            output["post"] = postTable;
        }
        output["cmap"] = (subset ? BuildCmap(keep) : null) ?? TableBytes("cmap");
        output["glyf"] = glyf.ToArray();
        output["loca"] = loca;
        return Assemble(output);
    }

    /// <summary>
    /// Reads the names of every face of a font file without loading the rest of it; faces without
    /// TrueType outlines are skipped.
    /// </summary>
    internal static List<(int Face, FontNames Names)> ReadFaceNames(string path)
    {
        using var stream = File.OpenRead(path);
        var header = ReadAt(stream, 0, 12);
        var faceOffsets = new List<int> { 0 };
        if (Tag(header, 0) == "ttcf")
        {
            var offsets = ReadAt(stream, 12, 4 * (int)U32(header, 8));
            faceOffsets = Enumerable.Range(0, offsets.Length / 4).Select(i => (int)U32(offsets, 4 * i)).ToList();
        }
        var faces = new List<(int, FontNames)>();
        for (int face = 0; face < faceOffsets.Count; face++)
        {
            var directory = ReadAt(stream, faceOffsets[face], 12);
            if (!IsTrueType(U32(directory, 0)))
                continue;
            directory = ReadAt(stream, faceOffsets[face], 12 + 16 * U16(directory, 4));
            if (ReadTableDirectory(directory, 0).TryGetValue("name", out var name))
                faces.Add((face, FontNames.Read(ReadAt(stream, name.Offset, name.Length), 0)));
        }
        return faces;
    }

    private int Scale(int fontUnits) => (int)Math.Round(fontUnits * 1000.0 / unitsPerEm);

    private int Table(string tag) =>
        tables.TryGetValue(tag, out var t) ? t.Offset : throw new InvalidDataException($"The font has no '{tag}' table.");

    private byte[] TableBytes(string tag) => data.AsSpan(tables[tag].Offset, tables[tag].Length).ToArray();

    private int GlyfStart(int gid) => tables["glyf"].Offset + glyphOffsets[gid];

    private int GlyphLength(int gid) => Math.Max(0, glyphOffsets[gid + 1] - glyphOffsets[gid]);

    /// <summary>
    /// The glyph ids a composite glyph is built from; none for a simple or empty glyph.
    /// </summary>
    private IEnumerable<int> Components(int gid)
    {
        int start = GlyfStart(gid), end = start + GlyphLength(gid);
        if (GlyphLength(gid) < 10 || S16(data, start) >= 0)
            yield break;
        int p = start + 10, flags;
        do
        {
            flags = U16(data, p);
            int component = U16(data, p + 2);
            if (component < numGlyphs)
                yield return component;
            // Arguments are words (flag 1) or bytes; then one scale, an x and y scale, or a 2x2 matrix.
            p += 4 + ((flags & 1) != 0 ? 4 : 2) + ((flags & 8) != 0 ? 2 : (flags & 0x40) != 0 ? 4 : (flags & 0x80) != 0 ? 8 : 0);
        } while ((flags & 0x20) != 0 && p + 4 <= end);
    }

    /// <summary>
    /// Fills the cmap from the best Unicode subtable (full Unicode, then BMP, then symbol, then
    /// Macintosh Roman); returns whether it is the symbol one.
    /// </summary>
    private bool ReadCmap(int off)
    {
        int best = -1, bestRank = int.MaxValue, bestPlatform = 0, bestEncoding = 0;
        for (int i = 0; i < U16(data, off + 2); i++)
        {
            int r = off + 4 + 8 * i;
            int platform = U16(data, r), encoding = U16(data, r + 2), sub = off + (int)U32(data, r + 4);
            int rank = (platform, encoding) switch
            {
                (3, 10) or (0, 4) or (0, 6) => 0,
                (3, 1) or (0, _) => 1,
                (3, 0) => 2,
                (1, 0) => 3,
                _ => int.MaxValue
            };
            if (rank < bestRank && U16(data, sub) is 0 or 4 or 6 or 12)
                (best, bestRank, bestPlatform, bestEncoding) = (sub, rank, platform, encoding);
        }
        if (best < 0)
            throw new InvalidDataException("The font has no usable cmap subtable.");

        switch (U16(data, best))
        {
            case 0:
                for (int c = 0; c < 256; c++)
                    AddCmap(c, data[best + 6 + c]);
                break;
            case 6:
                for (int i = 0, first = U16(data, best + 6); i < U16(data, best + 8); i++)
                    AddCmap(first + i, U16(data, best + 10 + 2 * i));
                break;
            case 12:
                for (uint i = 0, n = U32(data, best + 12); i < n; i++)
                {
                    int g = best + 16 + 12 * (int)i;
                    uint first = U32(data, g), last = Math.Min(U32(data, g + 4), 0x10FFFF), glyph = U32(data, g + 8);
                    for (uint c = first; c <= last; c++)
                        AddCmap((int)c, (int)(glyph + c - first));
                }
                break;
            default:
                int segX2 = U16(data, best + 6);
                int ends = best + 14, starts = ends + segX2 + 2, deltas = starts + segX2, ranges = deltas + segX2;
                for (int s = 0; s < segX2; s += 2)
                {
                    int last = U16(data, ends + s), first = U16(data, starts + s);
                    int delta = U16(data, deltas + s), rangeOffset = U16(data, ranges + s);
                    for (int c = first; c <= last && c != 0xFFFF; c++)
                    {
                        int g = (c + delta) & 0xFFFF;
                        if (rangeOffset != 0)
                        {
                            int at = ranges + s + rangeOffset + 2 * (c - first);
                            g = at + 2 <= data.Length ? U16(data, at) : 0;
                            if (g != 0)
                                g = (g + delta) & 0xFFFF;
                        }
                        AddCmap(c, g);
                    }
                }
                break;
        }
        return bestPlatform == 3 && bestEncoding == 0;
    }

    private void AddCmap(int codePoint, int gid)
    {
        if (gid > 0 && gid < numGlyphs)
            cmap.TryAdd(codePoint, gid);
    }

    /// <summary>
    /// A format 4 cmap (Windows Unicode, or Windows symbol for a symbol font) for the BMP code
    /// points whose glyphs are kept; null when it would not fit in one subtable.
    /// </summary>
    private byte[] BuildCmap(ISet<int> keep)
    {
        var segments = new List<(int First, int Last, int Gid)>();
        foreach (var (code, gid) in cmap)
        {
            if (code > 0xFFFE || !keep.Contains(gid))
                continue;
            var last = segments.Count > 0 ? segments[^1] : (First: -2, Last: -2, Gid: -2);
            if (code == last.Last + 1 && gid == last.Gid + code - last.First)
                segments[^1] = (last.First, code, last.Gid);
            else
                segments.Add((code, code, gid));
        }
        segments.Add((0xFFFF, 0xFFFF, 0));
        int count = segments.Count, length = 16 + 8 * count;
        if (length > 0xFFFF)
            return null;

        var table = new byte[12 + length];
        var w = new BigEndianWriter(table);
        w.U16(0).U16(1).U16(3).U16(symbolic ? 0 : 1).U32(12);
        int selector = (int)Math.Log2(count), searchRange = 2 << selector;
        w.U16(4).U16(length).U16(0).U16(2 * count).U16(searchRange).U16(selector).U16(2 * count - searchRange);
        segments.ForEach(s => w.U16(s.Last));
        w.U16(0);
        segments.ForEach(s => w.U16(s.First));
        segments.ForEach(s => w.U16((s.Gid - s.First) & 0xFFFF));
        segments.ForEach(_ => w.U16(0));
        return table;
    }

    /// <summary>
    /// Lays the tables out after a sorted table directory, each padded to four bytes, and sets
    /// head's checkSumAdjustment so the whole file sums to 0xB1B0AFBA.
    /// </summary>
    private static byte[] Assemble(SortedDictionary<string, byte[]> output)
    {
        int n = output.Count, position = 12 + 16 * n, headAt = 0;
        var file = new byte[position + output.Values.Sum(t => (t.Length + 3) & ~3)];
        int selector = (int)Math.Log2(n), searchRange = 16 << selector;
        var w = new BigEndianWriter(file);
        w.U32(0x00010000).U16(n).U16(searchRange).U16(selector).U16(16 * n - searchRange);
        foreach (var (tag, bytes) in output)
        {
            Encoding.ASCII.GetBytes(tag, file.AsSpan(w.Position));
            w.Skip(4).U32(Checksum(bytes)).U32((uint)position).U32((uint)bytes.Length);
            bytes.CopyTo(file, position);
            if (tag == "head")
                headAt = position;
            position += (bytes.Length + 3) & ~3;
        }
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(headAt + 8), unchecked(0xB1B0AFBA - Checksum(file)));
        return file;
    }

    private static uint Checksum(byte[] bytes)
    {
        uint sum = 0;
        Span<byte> word = stackalloc byte[4];
        for (int i = 0; i < bytes.Length; i += 4)
        {
            word.Clear();
            bytes.AsSpan(i, Math.Min(4, bytes.Length - i)).CopyTo(word);
            sum = unchecked(sum + BinaryPrimitives.ReadUInt32BigEndian(word));
        }
        return sum;
    }

    private static int FaceOffset(byte[] d, int face)
    {
        if (Tag(d, 0) != "ttcf")
            return 0;
        if (face < 0 || face >= U32(d, 8))
            throw new ArgumentOutOfRangeException(nameof(face));
        return (int)U32(d, 12 + 4 * face);
    }

    private static Dictionary<string, (int Offset, int Length)> ReadTableDirectory(byte[] d, int off)
    {
        if (!IsTrueType(U32(d, off)))
            throw new NotSupportedException("Only fonts with TrueType outlines can be read.");
        var directory = new Dictionary<string, (int, int)>();
        for (int i = 0; i < U16(d, off + 4); i++)
        {
            int r = off + 12 + 16 * i;
            directory[Tag(d, r)] = ((int)U32(d, r + 8), (int)U32(d, r + 12));
        }
        return directory;
    }

    private static bool IsTrueType(uint version) => version is 0x00010000 or 0x74727565;

    private static byte[] ReadAt(Stream stream, long position, int length)
    {
        var bytes = new byte[length];
        stream.Position = position;
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static string Tag(byte[] d, int off) => Encoding.ASCII.GetString(d, off, 4);

    internal static int U16(byte[] d, int off) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(off));

    internal static int S16(byte[] d, int off) => BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(off));

    internal static uint U32(byte[] d, int off) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(off));

    private sealed class BigEndianWriter(byte[] target)
    {
        public int Position { get; private set; }

        public BigEndianWriter U16(int value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(target.AsSpan(Position), (ushort)value);
            Position += 2;
            return this;
        }

        public BigEndianWriter U32(uint value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(target.AsSpan(Position), value);
            Position += 4;
            return this;
        }

        public BigEndianWriter Skip(int count)
        {
            Position += count;
            return this;
        }
    }
}
