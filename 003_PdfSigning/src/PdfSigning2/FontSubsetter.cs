/*
 * Parses a font file's table directory and a fixed set of tables into snapshots, then answers
 * character-to-glyph, width and bearing queries and turns selected glyphs into PDF Type0 and
 * CIDFontType2 objects. LoadFromFile or LoadFromStream must run first: the table parsers fill
 * Head, Hhea, Maxp, Post, Os2, Cmap, the metric lists and the glyph offsets. BuildPdfFontObjects
 * then calls ResolveCompositeGlyphs, which maps codes, fills metrics, pulls glyph bytes and
 * appends component glyphs to the list. After that it either rebuilds a smaller font with
 * BuildSubsetFont or copies the source bytes. Glyph bytes and copied tables are read back through
 * a reader by absolute position, so that reader must cover the same file that was loaded.
 */
using System;
using System.Collections.Generic;
namespace PdfSigning2
{
internal class FontSubsetter : CloneableBase
{
public string SourcePath = "";
/// <summary>
/// Offset table as read by ReadOffsetTable; Value1 is the version checked against 65536 and Value2
/// the number of 16-byte directory records that follow.
/// </summary>
internal CounterSet Header = new CounterSet();
internal RecordSnapshot Head = new RecordSnapshot();
internal MetricSnapshot Hhea = new MetricSnapshot();
internal StatSnapshot Maxp = new StatSnapshot();
internal TenCounters Post = new TenCounters();
/// <summary>
/// One entry per directory record in file order. By use, Value1 is the tag FindTableIndex matches,
/// Value3 the absolute file offset and Value4 the byte length.
/// </summary>
internal List<QuadStats> TableDirectory;
/// <summary>
/// Metric pairs from ReadHorizontalMetrics, one per count in Hhea.Value17: Value2 is the unsigned
/// advance width and Value1 the signed left-side bearing.
/// </summary>
internal List<PairValues> HorizontalMetrics;
/// <summary>
/// Bearings for glyph ids at or past the end of HorizontalMetrics; entry k belongs to glyph
/// HorizontalMetrics.Count + k.
/// </summary>
internal int[] LeftSideBearings;
internal LargeCounterSet Os2 = new LargeCounterSet();
internal BufferGroup Cmap = new BufferGroup();
public TextBuilder PostScriptName = new TextBuilder();
public TextBuilder FamilyName = new TextBuilder();
public TextBuilder FullName = new TextBuilder();
/// <summary>
/// Byte offsets into the glyph data block, already doubled when read from the 16-bit form; glyph g
/// spans GlyphOffsets[g] up to GlyphOffsets[g + 1].
/// </summary>
internal int[] GlyphOffsets;
/// <summary>
/// Absolute position and size of the glyph data block, taken from its directory record; a zero
/// length after loading makes LoadFromStream reject the font.
/// </summary>
internal int GlyphDataOffset;
internal int GlyphDataLength;
/// <summary>
/// Advance width in font units, chosen by the fallback chain near the end of LoadFromStream and
/// later scaled into the descriptor's MissingWidth.
/// </summary>
public int MissingGlyphWidth;
/// <summary>
/// True only when no path has been recorded and the header version is zero, i.e. before a load or
/// after Reset.
/// </summary>
public bool IsEmpty()
{
return SourcePath.Length == 0 && Header.Value1 == 0;
}
/// <summary>
/// Returns every parsed field to its unloaded state so the instance can load another font. Lists
/// and arrays are dropped to null, so metric and glyph queries need a fresh load before use.
/// </summary>
public void Reset()
{
SourcePath = "";
Header.Reset();
TableDirectory = null;
Head.Reset();
Hhea.Reset();
Maxp.Reset();
Post.Reset();
Os2.Reset();
Cmap.Reset();
HorizontalMetrics = null;
LeftSideBearings = null;
PostScriptName.Clear();
FamilyName.Clear();
FullName.Clear();
GlyphOffsets = null;
GlyphDataOffset = 0;
GlyphDataLength = 0;
MissingGlyphWidth = 0;
}
/// <summary>
/// Negative ids and ids past the last metric pair share the last pair's width. With three pairs,
/// glyph 7 reads index 2 and glyph 1 reads index 1; an empty list gives 0. HorizontalMetrics must
/// already be built.
/// </summary>
public int GetAdvanceWidth(int glyphId)
{
int index = HorizontalMetrics.Count - 1;
if (index < 0)
{
return 0;
}
if (glyphId >= 0 && glyphId < index)
{
index = glyphId;
}
return HorizontalMetrics[index].Value2;
}
/// <summary>
/// Ids below the metric count read the pair's bearing; higher ids read LeftSideBearings. With three
/// pairs, glyph 5 reads LeftSideBearings[2]; negative ids, ids past that array, or a missing array
/// give 0.
/// </summary>
public int GetLeftSideBearing(int glyphId)
{
if (glyphId < 0)
{
return 0;
}
if (glyphId < HorizontalMetrics.Count)
{
return HorizontalMetrics[glyphId].Value1;
}
int index = glyphId - HorizontalMetrics.Count;
if (LeftSideBearings == null || index >= LeftSideBearings.Length)
{
return 0;
}
return LeftSideBearings[index];
}
/// <summary>
/// Scans the parsed format-4 segments linearly and returns from the first segment whose start
/// (Buffer2) and end (Buffer1) enclose the code; no matching segment gives glyph 0. Cmap.Value3
/// holds twice the segment count.
/// </summary>
public int MapCharToGlyph(int charCode)
{
int glyphId = 0;
{
int index;
int segCount = Cmap.Value3 / 2;
int seg = 0;
for (; seg <= segCount - 1; seg++)
{
if (Cmap.Buffer2[seg] <= charCode && charCode <= Cmap.Buffer1[seg])
{
// A zero range offset means the glyph is the code plus the signed delta from Buffer3; a segment
// starting at 65 with delta -29 maps code 65 to 36.
if (Cmap.Buffer4[seg] == 0)
{
glyphId = charCode + Cmap.Buffer3[seg];
}
else
{
// A range offset is a byte distance from this segment's slot in the offset array, so halving it
// and stepping back segCount - seg words lands in Buffer5, which was read right after that array.
// With segCount 2, seg 0, offset 4 and the code equal to the start, the index is 2 + 0 - 2 + 0 =
// 0.
index = Cmap.Buffer4[seg] / 2 + seg - segCount + charCode - Cmap.Buffer2[seg];
glyphId = (index >= 0 && index < Cmap.Buffer5.Length) ? Cmap.Buffer5[index] : 0;
// The delta is added only to a nonzero looked-up id; an index outside Buffer5 or a zero entry
// stays 0.
if (glyphId > 0)
{
glyphId += Cmap.Buffer3[seg];
}
}
// Results are taken modulo 65536, so 65535 plus a delta of 1 gives 0; a value still negative is
// clamped to 0.
if (glyphId >= 65536)
{
glyphId -= 65536;
}
if (glyphId < 0)
{
glyphId = 0;
}
return glyphId;
}
}
}
return glyphId;
}
/// <summary>
/// Rewinds the reader to GlyphDataOffset plus the glyph's offset and reads up to the next glyph's
/// offset: for offsets 100 and 160 it returns 60 bytes, and equal offsets return an empty array. An
/// id with no following entry, a negative span or a span past GlyphDataLength throws.
/// </summary>
public byte[] ReadGlyphData(ByteStreamReader reader, int glyphId)
{
if (glyphId < 0 || glyphId + 1 >= GlyphOffsets.Length)
{
throw new EngineException(826, "Invalid Glyph Id.");
}
int length = GlyphOffsets[glyphId + 1] - GlyphOffsets[glyphId];
// The sum is widened to long so a large offset plus length cannot wrap and slip past the
// GlyphDataLength check.
if (GlyphOffsets[glyphId] < 0 || length < 0 || (long)GlyphOffsets[glyphId] + length > GlyphDataLength)
{
throw new EngineException(826, "Invalid Glyph Id.");
}
reader.Rewind((long)GlyphDataOffset + (long)GlyphOffsets[glyphId]);
byte[] data = new byte[length];
PdfHelper.ReadExactly(reader, length, data);
return data;
}
/// <summary>
/// Scales a font-unit value to a 1000-unit space by dividing by Head.Value6; a nonpositive divisor
/// gives 0 and a divisor of 1000 returns the value unchanged. With a divisor of 2048, 1024 becomes
/// 500.
/// </summary>
public int ToPdfUnits(int value)
{
if (Head.Value6 <= 0)
{
return 0;
}
if (Head.Value6 == 1000)
{
return value;
}
return (int)PdfHelper.RoundToLong(value * 1000.0 / Head.Value6);
}
/// <summary>
/// Reads the cmap header and every encoding record, then decodes only a format-4 subtable from the
/// chosen record into Cmap. Value3 is cleared first, so a table with no records or no qualifying
/// record leaves it 0, which LoadFromStream treats as fatal.
/// </summary>
public void ReadCmapTable(byte[] data)
{
Cmap.Value3 = 0;
DualStats header = new DualStats();
int offset = ReadCmapHeader(data, 0, header);
if (header.Value1 != 0)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
if (header.Value2 == 0)
{
return;
}
List<TripleStats> records = new List<TripleStats>();
int selected = -1;
for (int i = 0; i < header.Value2; i++)
{
TripleStats record = new TripleStats();
offset = ReadEncodingRecord(data, offset, record);
records.Add(record);
// Records whose first value is 3 and second is 1 or 0 qualify; a later qualifying record replaces
// an earlier one, so the last match wins.
if (record.Value1 == 3)
{
if (record.Value2 == 1 || record.Value2 == 0)
{
selected = i;
}
}
}
if (selected < 0)
{
return;
}
// The record offset is relative to the start of the cmap bytes; 14 bytes must remain for the
// 2-byte format and the six 16-bit header fields ReadCmapFormat4 reads before its own size check.
offset = records[selected].Value3;
if (offset < 0 || offset > data.Length - 14)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
int format = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
// Any other subtable format rejects the whole font rather than being skipped.
if (format != 4)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
ReadCmapFormat4(data, offset, Cmap);
}
/// <summary>
/// Splits the table into Hhea.Value17 four-byte pairs and treats the remaining bytes as plain
/// 16-bit bearings. For 20 bytes and 3 pairs, 12 bytes give pairs and 8 give four bearings; an odd
/// trailing byte is ignored. Hhea must already be parsed, which in LoadFromStream holds only when
/// its directory entry comes first.
/// </summary>
public void ReadHorizontalMetrics(byte[] data)
{
HorizontalMetrics = new List<PairValues>();
int offset = 0;
int count;
// Checked in long so the multiply cannot overflow; too few bytes for the declared pairs rejects
// the font.
if ((long)Hhea.Value17 * 4 > data.Length)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
for (int i = 0; i < Hhea.Value17; i++)
{
PairValues metric = new PairValues();
offset = ReadMetric(data, offset, metric);
HorizontalMetrics.Add(metric);
}
count = (data.Length - offset) / 2;
LeftSideBearings = new int[count];
for (int i = 0; i < count; i++)
{
LeftSideBearings[i] = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
}
}
/// <summary>
/// Rebuilds the three name strings from records whose first two values are 3 and 1: Value4 of 6
/// feeds PostScriptName, 1 feeds FamilyName, and 4 feeds FullName only when Value3 is 1033. Text is
/// decoded as UTF-16 from the storage offset plus Value6, with Value5 as its length.
/// </summary>
public void ReadNameTable(byte[] data)
{
PostScriptName.Clear();
FamilyName.Clear();
FullName.Clear();
int count, stringOffset;
int offset = 0;
// The first 16-bit field is read and not kept; only the record count and storage offset that
// follow are used.
PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
count = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
stringOffset = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
// One record object is reused for every row, since each row is consumed before the next one is
// read into it.
SixStats record = new SixStats();
for (int i = 0; i < count; i++)
{
offset = ReadNameRecord(data, offset, record);
if (record.Value4 == 6 && record.Value1 == 3 && record.Value2 == 1)
{
PdfHelper.AppendUtf16Bytes(data, stringOffset + record.Value6, record.Value5, PostScriptName);
}
if (record.Value4 == 1 && record.Value1 == 3 && record.Value2 == 1)
{
PdfHelper.AppendUtf16Bytes(data, stringOffset + record.Value6, record.Value5, FamilyName);
}
if (record.Value4 == 4 && record.Value1 == 3 && record.Value2 == 1 && record.Value3 == 1033)
{
PdfHelper.AppendUtf16Bytes(data, stringOffset + record.Value6, record.Value5, FullName);
}
}
}
/// <summary>
/// Returns the position of the first directory entry with the given tag, or -1 when none matches;
/// TableDirectory must be loaded.
/// </summary>
public int FindTableIndex(int tag)
{
for (int i = 0; i < TableDirectory.Count; i++)
{
if (TableDirectory[i].Value1 == tag)
{
return i;
}
}
return -1;
}
/// <summary>
/// Opens the file and parses it; Flush is called on the reader whether or not parsing throws.
/// </summary>
public void LoadFromFile(string path)
{
ByteStreamReader reader = ByteStreamReader.FromFile(path, "r");
try
{
LoadFromStream(reader, path);
}
finally
{
reader.Flush();
}
}
/// <summary>
/// Reads the offset table and directory from the reader's current position, then visits the entries
/// in file order, loading each recognised table's bytes and handing them to its parser. It then
/// requires all nine parsed tables, a nonempty glyph data block and a usable format-4 cmap, derives
/// MissingGlyphWidth, and finally refuses fonts whose embedding bits forbid it.
/// </summary>
public void LoadFromStream(ByteStreamReader reader, string path)
{
SourcePath = path;
GlyphDataOffset = 0;
GlyphDataLength = 0;
byte[] buffer = new byte[12];
PdfHelper.ReadExactly(reader, 12, buffer);
ReadOffsetTable(buffer, 0, Header);
if (Header.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
// Each directory record is 16 bytes, so 9 tables need 144 bytes after the 12-byte header.
int directorySize = 16 * Header.Value2;
buffer = new byte[directorySize];
PdfHelper.ReadExactly(reader, directorySize, buffer);
// An existing list is cleared and reused so a second load does not keep entries from the first.
if (TableDirectory == null)
{
TableDirectory = new List<QuadStats>();
}
else
{
TableDirectory.Clear();
}
int offset = 0;
int i = 0;
bool hasCmap, hasHead, hasHhea, hasHmtx, hasLoca, hasMaxp, hasName, hasOs2, hasPost;
for (; i < Header.Value2; i++)
{
QuadStats entry = new QuadStats();
offset = ReadTableRecord(buffer, offset, entry);
TableDirectory.Add(entry);
}
hasCmap = false;
hasHead = false;
hasHhea = false;
hasHmtx = false;
hasLoca = false;
hasMaxp = false;
hasName = false;
hasOs2 = false;
hasPost = false;
i = 0;
for (; i < Header.Value2; i++)
{
QuadStats record = TableDirectory[i];
int tag = record.Value1;
// Offsets or lengths of 2^31 and above read back negative as signed 32-bit values; they are
// rejected before any seek or allocation.
if (record.Value3 < 0 || record.Value4 < 0)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
// This first switch only loads bytes for tags that have a parser; the glyph data tag is not read
// here, only its position and length are recorded below.
switch (tag)
{
case 1668112752:
case 1751474532:
case 1751672161:
case 1752003704:
case 1819239265:
case 1835104368:
case 1851878757:
case 1330851634:
case 1886352244:
buffer = new byte[record.Value4];
reader.Rewind(record.Value3);
PdfHelper.ReadExactly(reader, record.Value4, buffer);
break;
}
// Parsers run in directory order, so dependent ones need their source parsed earlier: the case for
// 1819239265 reads Head.Value16, which is correct only when the entry for 1751474532 came before
// it.
switch (tag)
{
case 1668112752:
{
ReadCmapTable(buffer);
hasCmap = true;
break;
}

case 1735162214:
{
GlyphDataOffset = record.Value3;
GlyphDataLength = record.Value4;
break;
}

case 1751474532:
{
ReadHeadTable(buffer, 0, Head);
hasHead = true;
break;
}

case 1751672161:
{
ReadHheaTable(buffer, 0, Hhea);
hasHhea = true;
break;
}

case 1752003704:
{
ReadHorizontalMetrics(buffer);
hasHmtx = true;
break;
}

case 1819239265:
{
// Head.Value16 selects halved 16-bit offsets when 0 and 32-bit offsets otherwise.
GlyphOffsets = ReadLocaTable(buffer, 0, record.Value4, Head.Value16);
hasLoca = true;
break;
}

case 1835104368:
{
ReadMaxpTable(buffer, 0, Maxp);
hasMaxp = true;
break;
}

case 1851878757:
{
ReadNameTable(buffer);
hasName = true;
break;
}

case 1330851634:
{
ReadOs2Table(buffer, 0, Os2);
hasOs2 = true;
break;
}

case 1886352244:
{
ReadPostTable(buffer, 0, Post);
hasPost = true;
break;
}

}
}
// A missing table, empty glyph data or a cmap without a usable format-4 subtable all fail the load
// with the same exception.
if (!hasCmap || !hasHead || !hasHhea || !hasHmtx || !hasLoca || !hasMaxp || !hasName || !hasOs2 || !hasPost || GlyphDataLength == 0 || Cmap.Value3 == 0)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
// Fallback chain: with an Os2 version of 2 or more, the width of the glyph mapped from
// Os2.Value37; if that is 0, glyph 0's width; if still 0, the width of the glyph for code 32.
if (Os2.Value1 >= 2)
{
MissingGlyphWidth = GetAdvanceWidth(MapCharToGlyph(Os2.Value37));
}
if (MissingGlyphWidth == 0)
{
MissingGlyphWidth = GetAdvanceWidth(0);
}
if (MissingGlyphWidth == 0)
{
MissingGlyphWidth = GetAdvanceWidth(MapCharToGlyph(32));
}
// Checked only after everything is parsed: low four bits of Os2.Value5 equal to 2, or bit 512 set,
// stops the load with the license exception.
if ((Os2.Value5 & 15) == 2 || (Os2.Value5 & 512) != 0)
{
throw new EngineException(826, "Font license does not allow embedding.");
}
}
/// <summary>
/// For each entry, maps CharCode to a glyph id stored in Status when no id is set yet, then fills
/// WidthIndex with that glyph's advance width and Offset with its left-side bearing when WidthIndex
/// is still 0. Entries that already carry an id or width keep them.
/// </summary>
public void FillGlyphMetrics(IList<GlyphEntry> glyphs)
{
for (int i = 0; i < glyphs.Count; i++)
{
GlyphEntry entry = glyphs[i];
if (entry.CharCode > 0 && entry.Status == 0)
{
entry.Status = MapCharToGlyph(entry.CharCode);
}
if (entry.WidthIndex == 0)
{
entry.WidthIndex = GetAdvanceWidth(entry.Status);
entry.Offset = GetLeftSideBearing(entry.Status);
}
}
}
/// <summary>
/// Repeats FillGlyphMetrics' mapping and metric fill, then loads each glyph's bytes into Payload. A
/// glyph whose first 16-bit value is negative is walked as component records, and each component id
/// is replaced inside the payload by that component's position in the list, appending a new entry
/// when the id is absent. The loop bound is re-read each pass, so appended components are
/// themselves loaded, measured and walked.
/// </summary>
public void ResolveCompositeGlyphs(ByteStreamReader reader, IList<GlyphEntry> glyphs)
{
int i = 0;
FontBounds bounds = new FontBounds();
for (; i < glyphs.Count; i++)
{
GlyphEntry entry = glyphs[i];
if (entry.CharCode > 0 && entry.Status == 0)
{
entry.Status = MapCharToGlyph(entry.CharCode);
}
if (entry.WidthIndex == 0)
{
entry.WidthIndex = GetAdvanceWidth(entry.Status);
entry.Offset = GetLeftSideBearing(entry.Status);
}
entry.Payload = ReadGlyphData(reader, entry.Status);
if (entry.Payload.Length != 0)
{
int offset = ReadGlyphHeader(entry.Payload, 0, bounds);
// FontBounds is used only to read the leading 16-bit values; Ascender receives the first one,
// whose sign selects this branch, and offset lands just past the first five values.
if (bounds.Ascender < 0)
{
entry.IsSubstituted = true;
int flags = 0;
do
{
// Each record needs the 2-byte flags and 2-byte id inside the payload; a truncated record rejects
// the font.
if (offset < 0 || offset + 4 > entry.Payload.Length)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
flags = PdfHelper.ReadInt16BigEndian(entry.Payload, offset) & 65535;
offset += 2;
int componentId = PdfHelper.ReadInt16BigEndian(entry.Payload, offset) & 65535;
int index = -1;
// Matching is by Status, so the first entry already carrying this glyph id is reused rather than
// duplicated.
for (int j = 0; j < glyphs.Count; j++)
{
if (glyphs[j].Status == componentId)
{
index = j;
break;
}
}
if (index < 0)
{
GlyphEntry added = new GlyphEntry(0);
added.Status = componentId;
glyphs.Add(added);
index = glyphs.Count - 1;
}
// The id is overwritten in place, so the payload BuildSubsetFont later copies points at list
// positions, which become the glyph ids of the rebuilt font.
PdfHelper.WriteInt16BigEndian(index, entry.Payload, offset);
offset += 2;
// Skips the arguments: flag bit 1 means two 16-bit words (4 bytes), otherwise 2 bytes. Then the
// scale part: bit 8 adds 2 bytes, else bit 64 adds 4, else bit 128 adds 8. Bit 32 keeps the loop
// going to the next component.
if ((flags & 1) > 0)
{
offset += 4;
}
else
{
offset += 2;
}
if ((flags & 8) > 0)
{
offset += 2;
}
else
{
if ((flags & 64) > 0)
{
offset += 4;
}
else
{
if ((flags & 128) > 0)
{
offset += 8;
}
}
}
}
while ((flags & 32) != 0);
}
}
}
}
/// <summary>
/// Writes a new font holding the list's glyphs in list order: an optional generated cmap, up to
/// three tables copied verbatim when the source has them, then the rebuilt glyph data, head, hhea,
/// metrics, loca and maxp. Each table is zero-padded to four bytes and checksummed into a directory
/// record. Payloads must already be filled by ResolveCompositeGlyphs.
/// </summary>
public void BuildSubsetFont(ByteStreamReader reader, IList<GlyphEntry> glyphs, bool includeCmap, ByteBuffer output)
{
int checksumSum;
int paddedLength = 0;
// One loca entry per glyph plus a final end offset.
int[] locaOffsets = new int[glyphs.Count + 1];
int maxSize = GetGlyphDataSize(glyphs);
int length = maxSize;
// Six tables are always written; the cmap and each copied table present add one. maxSize grows to
// the largest copied table so one scratch buffer serves every table.
int tableCount = 6;
if (includeCmap)
{
tableCount++;
}
int index = FindTableIndex(1668707360);
if (index >= 0)
{
tableCount++;
maxSize = PdfHelper.MaxInt(maxSize, TableDirectory[index].Value4);
}
index = FindTableIndex(1718642541);
if (index >= 0)
{
tableCount++;
maxSize = PdfHelper.MaxInt(maxSize, TableDirectory[index].Value4);
}
index = FindTableIndex(1886545264);
if (index >= 0)
{
tableCount++;
maxSize = PdfHelper.MaxInt(maxSize, TableDirectory[index].Value4);
}
// The scratch buffer is never smaller than 1024 bytes.
byte[] buffer = new byte[PdfHelper.MaxInt(1024, maxSize)];
// The source head is copied so that clearing Value3, the 32-bit field at byte 8, leaves the loaded
// font untouched; it must be zero while checksums are summed and is filled in at the end.
RecordSnapshot head = new RecordSnapshot(Head);
head.Value3 = 0;
// Glyph data under 131072 bytes fits the 16-bit form, which stores half of each offset; larger
// data uses 32-bit offsets. Every glyph is padded to even length, so halving is exact.
if (length < 131072)
{
head.Value16 = 0;
}
else
{
head.Value16 = 1;
}
// The copies of hhea and maxp take the new glyph count, since every list entry gets one metric
// pair and one loca span.
MetricSnapshot hhea = new MetricSnapshot(Hhea);
hhea.Value17 = glyphs.Count;
StatSnapshot maxp = new StatSnapshot(Maxp);
maxp.Value2 = glyphs.Count;
CounterSet header = new CounterSet();
header.Value1 = 65536;
header.Value2 = tableCount;
// Directory search fields from the table count: for 9 tables the largest power of two is 8, so
// Value3 = 128, Value4 = 3 and Value5 = 144 - 128 = 16.
index = HighestPowerOfTwo(tableCount);
header.Value3 = 16 * index;
header.Value4 = Log2(index);
header.Value5 = tableCount * 16 - header.Value3;
int recordOffset = 12;
int directorySize = 12 + tableCount * 16;
byte[] directory = new byte[directorySize];
checksumSum = 0;
ByteBuffer stream = new ByteBuffer();
// Offsets taken from stream.GetLength are stored as absolute file positions, and the first
// directorySize bytes of the final array are overwritten by the directory, so this reservation has
// to be the first write.
stream.Reserve(directorySize);
QuadStats record = new QuadStats();
// Each block below follows one pattern: write the table, zero-pad to four, checksum the padded
// bytes, record offset and unpadded length, append to the stream, then emit the directory record.
// The same record object is reused, so each record is written before the next table changes it.
if (includeCmap)
{
length = WriteCmapTable(glyphs, buffer);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1668112752;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
}
index = FindTableIndex(1668707360);
if (index >= 0)
{
checksumSum += CopyTable(index, 1668707360, record, buffer, reader, stream);
recordOffset = WriteTableRecord(record, directory, recordOffset);
}
index = FindTableIndex(1718642541);
if (index >= 0)
{
checksumSum += CopyTable(index, 1718642541, record, buffer, reader, stream);
recordOffset = WriteTableRecord(record, directory, recordOffset);
}
// WriteGlyphData fills locaOffsets as it writes, which the loca block further down needs.
length = WriteGlyphData(glyphs, buffer, locaOffsets);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1735162214;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
length = WriteHeadTable(head, buffer, 0);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1751474532;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
// Remembered so the checksum fix-up can be patched into this table's byte 8 once all sums are
// known.
int headOffset = record.Value3;
length = WriteHheaTable(hhea, buffer, 0);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1751672161;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
length = WriteHorizontalMetrics(glyphs, buffer);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1752003704;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
length = WriteLocaTable(locaOffsets, head.Value16, buffer, 0);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1819239265;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
length = WriteMaxpTable(maxp, buffer, 0);
paddedLength = Align4(length);
ZeroFill(buffer, length, paddedLength);
record.Value1 = 1835104368;
record.Value2 = ComputeChecksum(buffer, paddedLength);
record.Value3 = stream.GetLength();
record.Value4 = length;
checksumSum += record.Value2;
stream.Write(buffer, 0, paddedLength);
recordOffset = WriteTableRecord(record, directory, recordOffset);
index = FindTableIndex(1886545264);
if (index >= 0)
{
checksumSum += CopyTable(index, 1886545264, record, buffer, reader, stream);
recordOffset = WriteTableRecord(record, directory, recordOffset);
}
// The directory is checksummed too; the fix-up is the constant minus the running sum, with int
// arithmetic wrapping on overflow.
WriteOffsetTable(header, directory, 0);
byte[] fontData = stream.ToArray();
App.CertificateStorage.ArrayUtil.Copy(directory, 0, fontData, 0, directorySize);
checksumSum += ComputeChecksum(directory, directorySize);
checksumSum = (int)(2981146554L - checksumSum);
// buffer serves as 4-byte scratch to encode the fix-up big-endian before it is copied into the
// head table.
PdfHelper.WriteInt32BigEndian(checksumSum, buffer, 0);
App.CertificateStorage.ArrayUtil.Copy(buffer, 0, fontData, headOffset + 8, 4);
// output is cleared first, so it holds only the new font.
output.Clear();
output.Append(fontData);
}
/// <summary>
/// Appends a Type0 font and its descendant CID font to fonts, and a CID system info and a font
/// descriptor to objects. Composite glyphs are resolved first so the list is complete before
/// subsetting or width output. With subset set, CIDs are the entries' GlyphId values and glyphs are
/// renumbered by list position; otherwise the source bytes are copied and CIDs are character codes
/// 1 to 65535 mapped through the font's cmap.
/// </summary>
public void BuildPdfFontObjects(ByteStreamReader reader, IList<FontDictionary> fonts, IList<ObjectWriterBase> objects, string alias, int subsetIndex, IList<GlyphEntry> glyphs, bool subset, bool limitCidSet, int level)
{
ResolveCompositeGlyphs(reader, glyphs);
Type0Font newType0 = new Type0Font();
fonts.Add(newType0);
// Each new object is read back from its list after adding it, and the references used below are
// those list elements.
Type0Font type0 = (Type0Font)fonts[fonts.Count - 1];
CidFont newCidFont = new CidFont();
fonts.Add(newCidFont);
CidFont cidFont = (CidFont)fonts[fonts.Count - 1];
CidSystemInfo newSystemInfo = new CidSystemInfo();
objects.Add(newSystemInfo);
CidSystemInfo systemInfo = (CidSystemInfo)objects[objects.Count - 1];
CidFontDescriptor newDescriptor = new CidFontDescriptor();
objects.Add(newDescriptor);
CidFontDescriptor descriptor = (CidFontDescriptor)objects[objects.Count - 1];
if (subset)
{
// The subset is built without its own cmap table; CIDs reach glyphs through CidToGidMap instead.
BuildSubsetFont(reader, glyphs, false, descriptor.FontFile2Data);
}
else
{
PdfHelper.CopyStreamTo(reader, descriptor.FontFile2Data);
}
// Flag 32 is always set; 64 is added below for a nonzero italic angle and 1 when Post.Value5 is 0.
descriptor.Flags = 32;
descriptor.MissingWidth = ToPdfUnits(MissingGlyphWidth);
// A font whose missing width scales to 0 gets 600.
if (descriptor.MissingWidth == 0)
{
descriptor.MissingWidth = 600;
}
if (subset)
{
// Subset fonts get a six-letter tag plus '+' before the PostScript name; index 0 gives 'SBXAAA+'.
descriptor.FontName = MakeSubsetTag(subsetIndex);
descriptor.FontName += PostScriptName.GetString();
}
else
{
descriptor.FontName = PostScriptName.GetString();
}
descriptor.FontFamily = FamilyName.GetString();
// Bit 32 of Os2.Value25 picks a StemV of 120, otherwise 70.
if ((Os2.Value25 & 32) != 0)
{
descriptor.StemV = 120;
}
else
{
descriptor.StemV = 70;
}
// With bit 128 of Os2.Value25 set, ascent and descent come from the signed Value28 and Value29;
// otherwise from the unsigned Value31 and Value32, with descent negated.
if ((Os2.Value25 & 128) > 0)
{
descriptor.Ascent = ToPdfUnits(Os2.Value28);
descriptor.Descent = ToPdfUnits(Os2.Value29);
}
else
{
descriptor.Ascent = ToPdfUnits(Os2.Value31);
descriptor.Descent = -ToPdfUnits(Os2.Value32);
}
descriptor.Leading = ToPdfUnits(Os2.Value30);
if (Os2.Value1 >= 2)
{
descriptor.CapHeight = ToPdfUnits(Os2.Value36);
}
else
{
descriptor.CapHeight = descriptor.Ascent;
}
// Post.Value2 is a 16.16 fixed-point value, so -786432 gives -12.0.
descriptor.ItalicAngle = Post.Value2 / 65536.0;
if (Post.Value2 != 0)
{
descriptor.Flags = descriptor.Flags | 64;
}
if (Post.Value5 == 0)
{
descriptor.Flags = descriptor.Flags | 1;
}
// The bounding box comes from Head.Value9 through Value12, scaled like every other metric.
descriptor.BBoxLeft = ToPdfUnits(Head.Value9);
descriptor.BBoxBottom = ToPdfUnits(Head.Value10);
descriptor.BBoxRight = ToPdfUnits(Head.Value11);
descriptor.BBoxTop = ToPdfUnits(Head.Value12);
// cidToGid holds 65536 two-byte big-endian glyph ids indexed by CID; cidSet holds one bit per CID,
// most significant bit first, so CID 10 sets value 32 in byte 1.
byte[] cidToGid = new byte[131072];
byte[] cidSet = new byte[8192];
App.CertificateStorage.ListUtil.Fill(cidToGid, 0);
App.CertificateStorage.ListUtil.Fill(cidSet, 0);
TextBuilder cmapName;
if (subset)
{
for (int i = 0; i < glyphs.Count; i++)
{
GlyphEntry entry = glyphs[i];
// Only CIDs 1 to 65535 are recorded, and the glyph id written is the entry's list position i,
// matching the renumbering done by ResolveCompositeGlyphs and BuildSubsetFont; entries with
// GlyphId 0 get no CID.
if (entry.GlyphId > 0 && entry.GlyphId <= 65535)
{
cidFont.WidthArray.AddCharWidth(entry.GlyphId, ToPdfUnits(entry.WidthIndex));
cidToGid[entry.GlyphId * 2] = (byte)(i >> 8);
cidToGid[entry.GlyphId * 2 + 1] = (byte)(i & 255);
cidSet[entry.GlyphId / 8] |= (byte)(1 << (7 - entry.GlyphId % 8));
}
}
}
else
{
// Every nonzero 16-bit code is tried; codes mapping to glyph 0 are left out of widths, map and
// set.
for (int code = 1; code <= 65535; code++)
{
int glyph = MapCharToGlyph(code);
if (glyph > 0)
{
cidFont.WidthArray.AddCharWidth(code, ToPdfUnits(GetAdvanceWidth(glyph)));
cidToGid[code * 2] = (byte)(glyph >> 8);
cidToGid[code * 2 + 1] = (byte)(glyph & 255);
cidSet[code / 8] |= (byte)(1 << (7 - code % 8));
}
}
}
cidFont.CidToGidMap = cidToGid;
cidFont.DefaultWidth = descriptor.MissingWidth;
// The CID set is attached unless limitCidSet is on and level is not 1, in which case an empty byte
// array is stored.
if (!limitCidSet || level == 1)
{
descriptor.CidSetData = cidSet;
}
else
{
descriptor.CidSetData = PdfConstants.EmptyBytes;
}
type0.BaseFontName = descriptor.FontName;
type0.EncodingName = "Identity-H";
type0.Alias = alias;
cmapName = new TextBuilder();
// The ToUnicode CMap name is fixed for subsets and built from the font name otherwise.
if (subset)
{
cmapName.Assign("Adobe-Identity-UCS");
}
else
{
cmapName.Assign(descriptor.FontName);
cmapName.Append("-Map-Name");
}
type0.ToUnicodeCMap = "";
// The CMap text declares the whole two-byte code space and one range mapping it onto the same
// values, so each CID is reported as the Unicode code point with the same number.
type0.ToUnicodeCMap = string.Concat(type0.ToUnicodeCMap, "/CIDInit /ProcSet findresource begin\r\n12 dict begin\r\nbegincmap\r\n/CIDSystemInfo 3 dict dup begin\r\n/Registry (Adobe) def\r\n/Ordering (UCS) def\r\n/Supplement 0 def\r\nend def\r\n/CMapName /", (cmapName == null) ? null : cmapName.ToString(), " def\r\n/CMapVersion 1 def\r\n/CMapType 0 def\r\n/WMode 0 def\r\n1 begincodespacerange\r\n<0000> <FFFF>\r\nendcodespacerange\r\n1 beginbfrange\r\n<0000> <FFFF> <0000>\r\nendbfrange\r\nendcmap\r\nCMapName currentdict /CMap defineresource pop\r\nend\r\nend\r\n%%EndResource\r\n%%EOF");
type0.DescendantFont = cidFont;
// The descendant font declares the Adobe/Identity ordering that goes with the Identity-H encoding
// set on the Type0 font.
systemInfo.Registry = "Adobe";
systemInfo.Ordering = "Identity";
cidFont.Subtype = "CIDFontType2";
cidFont.BaseFontName = descriptor.FontName;
cidFont.SystemInfoRef = systemInfo;
cidFont.DescriptorRef = descriptor;
}
/// <summary>
/// Sums each payload rounded up to even and rounds the total up to four; payloads of 3 and 6 bytes
/// give 4 + 6 = 10, rounded to 12. Every entry needs Payload set.
/// </summary>
private int GetGlyphDataSize(IList<GlyphEntry> glyphs)
{
int size = 0;
for (int i = 0; i < glyphs.Count; i++)
{
GlyphEntry entry = glyphs[i];
size += Align2(entry.Payload.Length);
}
return Align4(size);
}
/// <summary>
/// Copies a source table verbatim, zero-padded to four bytes, fills record with the tag, new
/// offset, original length and checksum, and returns that checksum. A larger buffer is allocated
/// for this call only when the caller's is too small. Summing the unpadded length gives the same
/// checksum as the padded one because padding is zero.
/// </summary>
private int CopyTable(int index, int tag, QuadStats record, byte[] buffer, ByteStreamReader reader, ByteBuffer stream)
{
record.Value1 = tag;
record.Value3 = stream.GetLength();
record.Value4 = TableDirectory[index].Value4;
int paddedLength = Align4(record.Value4);
if (buffer.Length < paddedLength)
{
buffer = new byte[paddedLength];
}
reader.Rewind(TableDirectory[index].Value3);
PdfHelper.ReadExactly(reader, record.Value4, buffer);
ZeroFill(buffer, record.Value4, paddedLength);
stream.Write(buffer, 0, paddedLength);
int checksum = ComputeChecksum(buffer, record.Value4);
record.Value2 = checksum;
return checksum;
}
/// <summary>
/// Packs payloads back to back, each padded to even length, storing every start in locaOffsets and
/// the total as the last entry; payloads of 3 and 6 bytes give offsets 0, 4, 10. The buffer must
/// hold the total.
/// </summary>
private int WriteGlyphData(IList<GlyphEntry> glyphs, byte[] buffer, int[] locaOffsets)
{
int offset = 0;
for (int i = 0; i < glyphs.Count; i++)
{
locaOffsets[i] = offset;
GlyphEntry entry = glyphs[i];
int length = entry.Payload.Length;
int paddedLength = Align2(length);
App.CertificateStorage.ArrayUtil.Copy(entry.Payload, 0, buffer, offset, length);
ZeroFill(buffer, offset + length, offset + paddedLength);
offset += paddedLength;
}
locaOffsets[glyphs.Count] = offset;
return offset;
}
/// <summary>
/// Builds a format-4 cmap with one encoding record and one single-code segment per entry with a
/// nonzero GlyphId, whose delta maps that code to the entry's list position: GlyphId 65 at position
/// 3 gets delta -62. A closing segment at 65535 with delta 1 follows; range offsets stay 0 from the
/// fresh arrays. Codes above 65535 throw.
/// </summary>
private int WriteCmapTable(IList<GlyphEntry> glyphs, byte[] buffer)
{
int offset = 0;
offset = WriteCmapHeader(new DualStats(){Value1 = 0, Value2 = 1}, buffer, 0);
// The subtable offset is 12: the 4-byte header plus this single 8-byte record.
offset = WriteEncodingRecord(new TripleStats(){Value1 = 3, Value2 = 1, Value3 = offset + 8}, buffer, offset);
PdfHelper.WriteInt16BigEndian(4, buffer, offset);
offset += 2;
BufferGroup cmap = new BufferGroup();
int count = glyphs.Count;
cmap.Buffer2 = new int[count + 1];
cmap.Buffer1 = new int[count + 1];
cmap.Buffer3 = new int[count + 1];
cmap.Buffer4 = new int[count + 1];
int segCount = 0;
int searchPower;
for (int i = 0; i < count; i++)
{
GlyphEntry entry = glyphs[i];
if (entry.GlyphId > 65535)
{
throw new EngineException(826, "Non-BMP Unicode character.");
}
if (entry.GlyphId > 0)
{
cmap.Buffer2[segCount] = entry.GlyphId;
cmap.Buffer1[segCount] = entry.GlyphId;
cmap.Buffer3[segCount] = i - entry.GlyphId;
segCount++;
}
}
cmap.Buffer2[segCount] = 65535;
cmap.Buffer1[segCount] = 65535;
cmap.Buffer3[segCount] = 1;
segCount++;
// For 3 coded glyphs segCount is 4, so Value3 is 8, the power of two is 4, Value4 is 8, Value5 is
// 2 and Value6 is 0.
cmap.Value1 = 4 + 8 * segCount;
cmap.Value2 = 0;
cmap.Value3 = segCount * 2;
searchPower = HighestPowerOfTwo(segCount);
cmap.Value4 = 2 * searchPower;
cmap.Value5 = Log2(searchPower);
cmap.Value6 = segCount * 2 - cmap.Value4;
offset = WriteCmapFormat4(cmap, buffer, offset);
return offset;
}
/// <summary>
/// Writes one pair per glyph in list order, width from WidthIndex then bearing from Offset; no
/// bearing-only tail is written.
/// </summary>
private int WriteHorizontalMetrics(IList<GlyphEntry> glyphs, byte[] buffer)
{
int offset = 0;
int count = glyphs.Count;
PairValues metric = new PairValues();
for (int i = 0; i < count; i++)
{
GlyphEntry entry = glyphs[i];
metric.Value2 = entry.WidthIndex;
metric.Value1 = entry.Offset;
offset = WriteMetric(metric, buffer, offset);
}
return offset;
}
/// <summary>
/// Clears the range from start up to but not including end; a range starting below zero or ending
/// past the buffer is skipped entirely.
/// </summary>
private void ZeroFill(byte[] buffer, int start, int end)
{
if (start >= 0 && end <= buffer.Length)
{
for (int i = start; i < end; i++)
{
buffer[i] = 0;
}
}
}
/// <summary>
/// Adds the bytes as big-endian 32-bit words with wrapping int overflow; bytes 00 01 02 03
/// contribute 66051. A length not a multiple of four counts the missing bytes as zero.
/// </summary>
private int ComputeChecksum(byte[] buffer, int length)
{
int sum = 0;
for (int i = 0; i < length; i++)
{
sum += (buffer[i] & 255) << (3 - (i & 3)) * 8;
}
return sum;
}
/// <summary>
/// Three base-26 letters from the index: 0 gives 'SBXAAA+', 27 gives 'SBXABB+', and 17576 wraps
/// back to 'SBXAAA+'.
/// </summary>
private static string MakeSubsetTag(int index)
{
char first = (char)(index / 676 % 26 + 65);
char second = (char)(index / 26 % 26 + 65);
char third = (char)(index % 26 + 65);
return string.Concat("SBX", first.ToString(), second.ToString(), third.ToString(), "+");
}
/// <summary>
/// Reads the fields in order into head, rejecting any version other than 65536; fields masked with
/// 65535 are kept unsigned, the rest signed. Returns the offset after the last field.
/// </summary>
private int ReadHeadTable(byte[] data, int offset, RecordSnapshot head)
{
head.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
if (head.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
head.Value2 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
head.Value3 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
head.Value4 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
head.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
head.Value6 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
head.Value7 = PdfHelper.ReadInt64BigEndian(data, offset);
offset += 8;
head.Value8 = PdfHelper.ReadInt64BigEndian(data, offset);
offset += 8;
head.Value9 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value10 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value11 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value12 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value13 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
head.Value14 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
head.Value15 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value16 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
head.Value17 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
return offset;
}
/// <summary>
/// Writes the same fields in the same order and widths as ReadHeadTable reads them, after the same
/// version check.
/// </summary>
private int WriteHeadTable(RecordSnapshot head, byte[] buffer, int offset)
{
if (head.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
PdfHelper.WriteInt32BigEndian(head.Value1, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(head.Value2, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(head.Value3, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(head.Value4, buffer, offset);
offset += 4;
PdfHelper.WriteInt16BigEndian(head.Value5, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value6, buffer, offset);
offset += 2;
PdfHelper.WriteInt64BigEndian(head.Value7, buffer, offset);
offset += 8;
PdfHelper.WriteInt64BigEndian(head.Value8, buffer, offset);
offset += 8;
PdfHelper.WriteInt16BigEndian(head.Value9, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value10, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value11, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value12, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value13, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value14, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value15, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value16, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(head.Value17, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads hhea with its version check; the last field, Value17, is kept unsigned and becomes the
/// pair count for ReadHorizontalMetrics.
/// </summary>
private int ReadHheaTable(byte[] data, int offset, MetricSnapshot hhea)
{
hhea.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
if (hhea.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
hhea.Value2 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value3 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value4 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
hhea.Value6 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value7 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value8 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value9 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value10 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value11 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value12 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value13 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value14 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value15 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value16 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
hhea.Value17 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
return offset;
}
/// <summary>
/// Writes the fields in ReadHheaTable's order, so BuildSubsetFont's new pair count in Value17 lands
/// in the last slot.
/// </summary>
private int WriteHheaTable(MetricSnapshot hhea, byte[] buffer, int offset)
{
if (hhea.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
PdfHelper.WriteInt32BigEndian(hhea.Value1, buffer, offset);
offset += 4;
PdfHelper.WriteInt16BigEndian(hhea.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value3, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value4, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value5, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value6, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value7, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value8, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value9, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value10, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value11, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value12, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value13, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value14, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value15, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value16, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(hhea.Value17, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads maxp with its version check; every field after the version is kept unsigned. Value2 is the
/// field BuildSubsetFont replaces with the new glyph count.
/// </summary>
private int ReadMaxpTable(byte[] data, int offset, StatSnapshot maxp)
{
maxp.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
if (maxp.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
maxp.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value3 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value4 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value6 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value7 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value8 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value9 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value10 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value11 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value12 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value13 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value14 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
maxp.Value15 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
return offset;
}
/// <summary>
/// Writes maxp field for field in the order ReadMaxpTable reads it.
/// </summary>
private int WriteMaxpTable(StatSnapshot maxp, byte[] buffer, int offset)
{
if (maxp.Value1 != 65536)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
PdfHelper.WriteInt32BigEndian(maxp.Value1, buffer, offset);
offset += 4;
PdfHelper.WriteInt16BigEndian(maxp.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value3, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value4, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value5, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value6, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value7, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value8, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value9, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value10, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value11, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value12, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value13, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value14, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(maxp.Value15, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Accepts four version values, and only two of them carry the extra 16-bit Value10. Value2 feeds
/// the italic angle and Value5 the flag test in BuildPdfFontObjects.
/// </summary>
private int ReadPostTable(byte[] data, int offset, TenCounters post)
{
post.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
if (post.Value1 != 65536 && post.Value1 != 131072 && post.Value1 != 151552 && post.Value1 != 196608)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
post.Value2 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
post.Value3 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
post.Value4 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
post.Value5 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
post.Value6 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
post.Value7 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
post.Value8 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
post.Value9 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
if (post.Value1 == 131072 || post.Value1 == 151552)
{
post.Value10 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
return offset;
}
/// <summary>
/// Reads five signed 16-bit values from the start of a glyph; ResolveCompositeGlyphs inspects only
/// the first, and the returned offset 10 is where its component walk begins.
/// </summary>
private static int ReadGlyphHeader(byte[] data, int offset, FontBounds bounds)
{
bounds.Ascender = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
bounds.Descender = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
bounds.LineGap = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
bounds.CapHeight = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
bounds.XHeight = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads one 16-byte directory record as four big-endian 32-bit values and returns the next
/// record's position.
/// </summary>
private static int ReadTableRecord(byte[] data, int offset, QuadStats record)
{
record.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
record.Value2 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
record.Value3 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
record.Value4 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
return offset;
}
/// <summary>
/// Writes a record in the same 16-byte layout; BuildSubsetFont chains the returned offset into the
/// next call.
/// </summary>
private static int WriteTableRecord(QuadStats record, byte[] buffer, int offset)
{
PdfHelper.WriteInt32BigEndian(record.Value1, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(record.Value2, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(record.Value3, buffer, offset);
offset += 4;
PdfHelper.WriteInt32BigEndian(record.Value4, buffer, offset);
offset += 4;
return offset;
}
/// <summary>
/// Reads the 12-byte offset table: a 32-bit version followed by four unsigned 16-bit fields.
/// </summary>
private static int ReadOffsetTable(byte[] data, int offset, CounterSet header)
{
header.Value1 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
header.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
header.Value3 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
header.Value4 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
header.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
return offset;
}
/// <summary>
/// Writes the offset table in the layout ReadOffsetTable reads.
/// </summary>
private static int WriteOffsetTable(CounterSet header, byte[] buffer, int offset)
{
PdfHelper.WriteInt32BigEndian(header.Value1, buffer, offset);
offset += 4;
PdfHelper.WriteInt16BigEndian(header.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(header.Value3, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(header.Value4, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(header.Value5, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads two unsigned 16-bit values: the value ReadCmapTable requires to be 0 and the encoding
/// record count.
/// </summary>
private static int ReadCmapHeader(byte[] data, int offset, DualStats header)
{
header.Value1 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
header.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
return offset;
}
private static int WriteCmapHeader(DualStats header, byte[] buffer, int offset)
{
PdfHelper.WriteInt16BigEndian(header.Value1, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(header.Value2, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads two unsigned 16-bit values and the 32-bit subtable offset that ReadCmapTable seeks to.
/// </summary>
private static int ReadEncodingRecord(byte[] data, int offset, TripleStats record)
{
record.Value1 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value3 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
return offset;
}
private static int WriteEncodingRecord(TripleStats record, byte[] buffer, int offset)
{
PdfHelper.WriteInt16BigEndian(record.Value1, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(record.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt32BigEndian(record.Value3, buffer, offset);
offset += 4;
return offset;
}
/// <summary>
/// Expects offset just past the format field, hence start = offset - 2. Reads six header values,
/// then segCount end codes into Buffer1, a pad value, start codes into Buffer2, signed deltas into
/// Buffer3 and range offsets into Buffer4, then the rest of the subtable into Buffer5.
/// </summary>
private static int ReadCmapFormat4(byte[] data, int offset, BufferGroup cmap)
{
int start = offset - 2;
cmap.Value1 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Value3 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Value4 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Value6 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
int i;
int segCount = cmap.Value3 / 2;
// The four segment arrays plus the 2-byte pad need 8 * segCount + 2 bytes; long arithmetic keeps a
// large count from wrapping.
if ((long)offset + (long)segCount * 8 + 2 > data.Length)
{
throw new EngineException(826, "Unsupported OpenType font file format version.");
}
cmap.Buffer1 = new int[segCount];
i = 0;
for (; i < segCount; i++)
{
cmap.Buffer1[i] = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
cmap.Value7 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
cmap.Buffer2 = new int[segCount];
i = 0;
for (; i < segCount; i++)
{
cmap.Buffer2[i] = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
cmap.Buffer3 = new int[segCount];
i = 0;
for (; i < segCount; i++)
{
cmap.Buffer3[i] = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
}
cmap.Buffer4 = new int[segCount];
i = 0;
for (; i < segCount; i++)
{
cmap.Buffer4[i] = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
// Buffer5 takes whatever Value1, measured from start, says remains of the subtable, clamped to 0
// and to the bytes actually present.
int glyphCount = (cmap.Value1 - offset + start) / 2;
if (glyphCount < 0)
{
glyphCount = 0;
}
if (glyphCount > (data.Length - offset) / 2)
{
glyphCount = (data.Length - offset) / 2;
}
cmap.Buffer5 = new int[glyphCount];
i = 0;
for (; i < glyphCount; i++)
{
cmap.Buffer5[i] = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
return offset;
}
/// <summary>
/// Writes the header and arrays in the order ReadCmapFormat4 reads them, then all of Buffer5.
/// </summary>
private static int WriteCmapFormat4(BufferGroup cmap, byte[] buffer, int offset)
{
PdfHelper.WriteInt16BigEndian(cmap.Value1, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(cmap.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(cmap.Value3, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(cmap.Value4, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(cmap.Value5, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(cmap.Value6, buffer, offset);
offset += 2;
int segCount = cmap.Value3 / 2;
int i = 0;
for (; i < segCount; i++)
{
PdfHelper.WriteInt16BigEndian(cmap.Buffer1[i], buffer, offset);
offset += 2;
}
PdfHelper.WriteInt16BigEndian(cmap.Value7, buffer, offset);
offset += 2;
i = 0;
for (; i < segCount; i++)
{
PdfHelper.WriteInt16BigEndian(cmap.Buffer2[i], buffer, offset);
offset += 2;
}
i = 0;
for (; i < segCount; i++)
{
PdfHelper.WriteInt16BigEndian(cmap.Buffer3[i], buffer, offset);
offset += 2;
}
i = 0;
for (; i < segCount; i++)
{
PdfHelper.WriteInt16BigEndian(cmap.Buffer4[i], buffer, offset);
offset += 2;
}
i = 0;
for (; i < cmap.Buffer5.Length; i++)
{
PdfHelper.WriteInt16BigEndian(cmap.Buffer5[i], buffer, offset);
offset += 2;
}
return offset;
}
/// <summary>
/// Format 0 reads length/2 unsigned halves and doubles them, so a stored 50 becomes 100; any other
/// format reads length/4 32-bit offsets.
/// </summary>
private static int[] ReadLocaTable(byte[] data, int offset, int length, int format)
{
int[] offsets;
if (format == 0)
{
offsets = new int[length >> 1];
for (int i = 0; i < offsets.Length; i++)
{
offsets[i] = 2 * (PdfHelper.ReadInt16BigEndian(data, offset) & 65535);
offset += 2;
}
}
else
{
offsets = new int[length >> 2];
for (int i = 0; i < offsets.Length; i++)
{
offsets[i] = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
}
}
return offsets;
}
/// <summary>
/// Inverse of ReadLocaTable: format 0 halves each offset, exact only for even offsets such as those
/// WriteGlyphData produces.
/// </summary>
private static int WriteLocaTable(int[] offsets, int format, byte[] buffer, int offset)
{
if (format == 0)
{
for (int i = 0; i < offsets.Length; i++)
{
PdfHelper.WriteInt16BigEndian(offsets[i] >> 1, buffer, offset);
offset += 2;
}
}
else
{
for (int i = 0; i < offsets.Length; i++)
{
PdfHelper.WriteInt32BigEndian(offsets[i], buffer, offset);
offset += 4;
}
}
return offset;
}
/// <summary>
/// Reads one pair: unsigned advance into Value2, then signed bearing into Value1.
/// </summary>
private static int ReadMetric(byte[] data, int offset, PairValues metric)
{
metric.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
metric.Value1 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
return offset;
}
/// <summary>
/// Writes a pair in ReadMetric's order, advance first.
/// </summary>
private static int WriteMetric(PairValues metric, byte[] buffer, int offset)
{
PdfHelper.WriteInt16BigEndian(metric.Value2, buffer, offset);
offset += 2;
PdfHelper.WriteInt16BigEndian(metric.Value1, buffer, offset);
offset += 2;
return offset;
}
/// <summary>
/// Reads the six unsigned 16-bit fields of one name record.
/// </summary>
private static int ReadNameRecord(byte[] data, int offset, SixStats record)
{
record.Value1 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value2 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value3 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value4 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
record.Value6 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
return offset;
}
/// <summary>
/// Reads the fixed part, then extra fields when the version in Value1 is at least 1, 2 or 5. A
/// lower version leaves those fields as they were, which is why Value36 and Value37 are only read
/// elsewhere under a version check.
/// </summary>
private static int ReadOs2Table(byte[] data, int offset, LargeCounterSet os2)
{
os2.Value1 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value2 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value3 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value4 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value5 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value6 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value7 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value8 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value9 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value10 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value11 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value12 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value13 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value14 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value15 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value16 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value17 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value18 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value19 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value20 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value21 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value22 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value23 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value24 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value25 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value26 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value27 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value28 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value29 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value30 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value31 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value32 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
if (os2.Value1 >= 1)
{
os2.Value33 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
os2.Value34 = PdfHelper.ReadInt32BigEndian(data, offset);
offset += 4;
}
if (os2.Value1 >= 2)
{
os2.Value35 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value36 = PdfHelper.ReadInt16BigEndian(data, offset);
offset += 2;
os2.Value37 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value38 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value39 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
if (os2.Value1 >= 5)
{
os2.Value40 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
os2.Value41 = PdfHelper.ReadInt16BigEndian(data, offset) & 65535;
offset += 2;
}
return offset;
}
/// <summary>
/// Rounds up to a multiple of four: 5 gives 8 and 8 stays 8.
/// </summary>
private static int Align4(int value)
{
return value + 3 >> 2 << 2;
}
/// <summary>
/// Rounds up to even: 3 gives 4.
/// </summary>
private static int Align2(int value)
{
return value + 1 >> 1 << 1;
}
/// <summary>
/// Copies the top set bit into every lower bit, then keeps only the top one: 9 becomes 15, and 15 ^
/// 7 = 8. Zero gives 0.
/// </summary>
private static int HighestPowerOfTwo(int value)
{
value |= value >> 1;
value |= value >> 2;
value |= value >> 4;
value |= value >> 8;
value |= value >> 16;
return value ^ value >> 1;
}
/// <summary>
/// Floor of log base two for positive input: 8 gives 3 and 1 gives 0; zero and negative input give
/// 0.
/// </summary>
private static int Log2(int value)
{
int result = 0;
value >>= 1;
while (value > 0)
{
value >>= 1;
result++;
}
return result;
}
}
}
