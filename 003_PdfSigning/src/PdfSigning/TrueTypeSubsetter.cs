/*
 * Reads a TrueType font file, keeps the tables it needs in parsed form, and from them builds
 * either a reduced font holding only the requested glyphs or a copy of the whole file, plus the
 * objects that embed it as a two-byte CID font. ParseFontAsync, usually called through
 * OpenFontAsync, must run first. It fills the table fields, character-to-glyph segments, metrics,
 * glyph offsets and DefaultWidth that every later method reads. LoadGlyphsAsync then resolves each
 * CharEntry to a font glyph, reads its outline bytes, and appends any component glyphs it refers
 * to, renumbering those references to positions in the list. WriteFontFileAsync lays the entries
 * out as new tables with fresh checksums. BuildCidFontAsync drives both steps and fills widths, a
 * CID-to-glyph map, a CID set and a fixed ToUnicode program; all multi-byte values go through
 * PdfUtil big-endian helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	/// <summary>
	/// The instance is stateful: parsed tables stay in its fields until Reset or the next
	/// ParseFontAsync. The reader passed to later calls must cover the same font bytes, because
	/// glyph and table reads seek by the offsets stored here.
	/// </summary>
	internal class TrueTypeSubsetter : DocumentBase
	{
		#region Public Fields


		/// <summary>
		/// Set to the path or name handed to ParseFontAsync; IsEmpty treats an empty value together
		/// with a zero Count1 in OffsetTable as nothing loaded.
		/// </summary>
		public string FontName = "";


		/// <summary>
		/// The 12-byte header of the source file. Count1 is the version, which ParseFontAsync
		/// requires to be 65536, and Count2 is the number of 16-byte directory entries that follow.
		/// </summary>
		internal CounterSet OffsetTable = new CounterSet();


		/// <summary>
		/// Value6 is the divisor ToThousandUnits scales by, Value16 picks 16- or 32-bit offsets for
		/// ReadLoca, and Value9 to Value12 become the descriptor bounding box.
		/// </summary>
		internal FullState HeadTable = new FullState();


		/// <summary>
		/// Value17 is how many full metric pairs ParseHmtx reads; the subset copy overwrites it
		/// with the glyph count.
		/// </summary>
		internal ExtendedState HheaTable = new ExtendedState();


		/// <summary>
		/// Copied into the subset with Value2 replaced by the glyph count; the other fields pass
		/// through unchanged.
		/// </summary>
		internal CompactState MaxpTable = new CompactState();


		/// <summary>
		/// Value2 is a 16.16 fixed-point number that BuildCidFontAsync divides by 65536 for the
		/// italic angle.
		/// </summary>
		internal StatusBlock PostTable = new StatusBlock();


		internal LargeBlock Os2Table = new LargeBlock();


		/// <summary>
		/// The selected format 4 subtable, as MapCharToGlyph uses it: Value3 is twice the segment
		/// count, Values9 and Values7 hold the first and last code of each segment, Values10 the
		/// signed deltas, Values11 the range offsets and Values12 the glyph index array.
		/// </summary>
		internal ArrayHolder CmapTable = new ArrayHolder();


		/// <summary>
		/// Filled by ParseName; several matching records append to each other, since the builders
		/// are cleared only once per parse.
		/// </summary>
		public TextBuilder PostScriptNameBuilder = new TextBuilder();


		public TextBuilder FamilyNameBuilder = new TextBuilder();


		public TextBuilder FullNameBuilder = new TextBuilder();
		#endregion

		/// <summary>
		/// One entry per directory record, in file order: Value1 tag, Value2 checksum, Value3 byte
		/// offset from the start of the file, and Value4 length, as the seeks below use them.
		/// </summary>
		internal List<Coordinates> Tables;


		/// <summary>
		/// Pairs read from the metrics table: Second is the advance width (unsigned) and First the
		/// left side bearing (signed).
		/// </summary>
		internal List<Span2> HorizontalMetrics;


		/// <summary>
		/// Bearings for glyphs past the last full pair, taken from whatever 16-bit values remain in
		/// the table after the pairs.
		/// </summary>
		internal int[] LeftSideBearings;


		/// <summary>
		/// Byte offsets of each glyph relative to GlyphDataOffset. Entry n+1 minus entry n is glyph
		/// n's length, so the array holds one more value than there are glyphs.
		/// </summary>
		internal int[] GlyphOffsets;


		/// <summary>
		/// Absolute position and length of the glyph data table in the source file; a zero length
		/// after parsing makes ParseFontAsync reject the font.
		/// </summary>
		internal int GlyphDataOffset;


		internal int GlyphDataLength;


		/// <summary>
		/// Advance width in font units for characters without their own width, chosen at the end of
		/// ParseFontAsync.
		/// </summary>
		public int DefaultWidth;

		#region Public Methods
		public bool IsEmpty()
		{
			// Only the name and the header version are checked; the other tables are not examined.
			return FontName.Length == 0 && OffsetTable.Count1 == 0;
		}


		/// <summary>
		/// Returns the tables to their empty state so the instance can parse another font. Tables,
		/// metrics and glyph offsets become null, so any lookup made before the next parse throws.
		/// </summary>
		public void Reset()
		{
			FontName = "";
			OffsetTable.ResetCounters();
			Tables = null;
			HeadTable.Reset();
			HheaTable.Reset();
			MaxpTable.Reset();
			PostTable.Reset();
			Os2Table.ResetAll();
			CmapTable.ResetAll();
			HorizontalMetrics = null;
			LeftSideBearings = null;
			PostScriptNameBuilder.Clear();
			FamilyNameBuilder.Clear();
			FullNameBuilder.Clear();
			GlyphOffsets = null;
			GlyphDataOffset = 0;
			GlyphDataLength = 0;
			DefaultWidth = 0;
		}


		/// <summary>
		/// Glyphs at or past the last full metric pair share that pair's width. Example: with 3
		/// pairs, glyph 1 reads index 1 while glyph 7 reads index 2. An empty metrics list throws,
		/// because the index becomes -1.
		/// </summary>
		public int GetAdvanceWidth(int glyphId)
		{
			int index = HorizontalMetrics.Count - 1;
			if (glyphId < index)
			{
				index = glyphId;
			}
			return HorizontalMetrics[index].Second;
		}


		/// <summary>
		/// Glyphs past the metric pairs take their bearing from LeftSideBearings, shifted by the
		/// pair count. With 3 pairs, glyph 5 reads LeftSideBearings[2].
		/// </summary>
		public int GetLeftSideBearing(int glyphId)
		{
			if (glyphId < HorizontalMetrics.Count)
			{
				return HorizontalMetrics[glyphId].First;
			}
			return LeftSideBearings[glyphId - HorizontalMetrics.Count];
		}


		/// <summary>
		/// Walks the segments in order and stops at the first whose range holds the code; a code in
		/// no segment gives 0, the missing glyph.
		/// </summary>
		public int MapCharToGlyph(int code)
		{
			int glyphId = 0;
			{
				int index;
				int segCount = CmapTable.Value3 / 2;
				for (int segment = 0; segment <= segCount - 1; segment++)
				{
					if (CmapTable.Values9[segment] <= code && code <= CmapTable.Values7[segment])
					{
						// A zero range offset means the glyph is the code plus the segment delta,
						// brought back into 16 bits below. Example: code 65 with delta -29 gives
						// 36.
						if (CmapTable.Values11[segment] == 0)
						{
							glyphId = code + CmapTable.Values10[segment];
						}
						else
						{
							// Values11 holds a byte offset counted from this segment's own slot in
							// the range offset array, and the glyph array directly follows that
							// array. Halving it and stepping back segCount - segment slots
							// therefore gives an index into Values12. Example: segCount 4, segment
							// 1, range offset 8 and a code two past the segment start give 4 + 1 -
							// 4 + 2 = 3.
							index = CmapTable.Values11[segment] / 2 + segment - segCount + code - CmapTable.Values9[segment];
							glyphId = CmapTable.Values12[index];
							// A zero from the glyph array stays zero, the missing glyph; only
							// non-zero entries get the delta.
							if (glyphId > 0)
							{
								glyphId += CmapTable.Values10[segment];
							}
						}
						// Wraps a delta sum back into 16 bits; for example, 65530 + 10 = 65540
						// becomes 4.
						if (glyphId >= 65536)
						{
							glyphId -= 65536;
						}
						// A negative result, possible with a negative delta, falls back to glyph
						// 0.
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
		/// Returns glyph glyphId's raw outline bytes by seeking to the glyph data table plus its
		/// GlyphOffsets entry. A glyph whose two offsets are equal yields an empty array.
		/// </summary>
		public async Task<byte[]> ReadGlyphAsync(LineReader reader, int glyphId)
		{
			if (glyphId < 0 || glyphId + 1 >= GlyphOffsets.Length)
			{
				throw new PdfException(826, "Invalid Glyph Id.");
			}
			int length = GlyphOffsets[glyphId + 1] - GlyphOffsets[glyphId];
			// Rejects negative offsets, decreasing offsets and glyphs that reach past the table
			// end. The long cast keeps the sum from wrapping before the comparison.
			if (GlyphOffsets[glyphId] < 0 || length < 0 || (long)GlyphOffsets[glyphId] + length > GlyphDataLength)
			{
				throw new PdfException(826, "Invalid Glyph Id.");
			}
			reader.SetPosition(GlyphDataOffset + (long)GlyphOffsets[glyphId]);
			byte[] data = new byte[length];
			await PdfUtil.ReadExactlyAsync(reader, length, data);
			return data;
		}


		/// <summary>
		/// Scales a font-unit value to 1000 units, rounding. Example: with HeadTable.Value6 of
		/// 2048, the value 1024 becomes 500. A non-positive divisor returns 0 for every value, and
		/// 1000 returns the input untouched.
		/// </summary>
		public int ToThousandUnits(int value)
		{
			if (HeadTable.Value6 <= 0)
			{
				return 0;
			}
			if (HeadTable.Value6 == 1000)
			{
				return value;
			}
			return (int)PdfUtil.RoundToLong(value * 1000.0 / HeadTable.Value6);
		}


		/// <summary>
		/// Reads the header, picks an encoding record and loads its format 4 subtable into
		/// CmapTable. Value3 is cleared first, so a font with no suitable record leaves zero there,
		/// which ParseFontAsync turns into an error.
		/// </summary>
		public void ParseCmap(byte[] data)
		{
			CmapTable.Value3 = 0;
			SizePair header = new SizePair();
			int offset = ReadCmapHeader(data, 0, header);
			if (header.Width != 0)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			// A table with no records leaves CmapTable empty.
			if (header.Height == 0)
			{
				return;
			}
			List<TripleValues> records = new List<TripleValues>();
			int selected = -1;
			for (int index = 0; index < header.Height; index++)
			{
				TripleValues record = new TripleValues();
				offset = ReadEncodingRecord(data, offset, record);
				records.Add(record);
				// Records with Value1 3 and Value2 1 or 0 qualify. A later match replaces an
				// earlier one, so the last qualifying record wins.
				if (record.Value1 == 3 && (record.Value2 == 1 || record.Value2 == 0))
				{
					selected = index;
				}
			}
			if (selected < 0)
			{
				return;
			}
			// The record's 32-bit value is an offset from the start of this table's data.
			offset = records[selected].Value3;
			int format = PdfUtil.ReadInt16BE(data, offset) & 0xFFFF;
			offset += 2;
			if (format != 4)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			// ReadFormat4 receives the position after the format word; it steps back two bytes
			// itself to measure the subtable length.
			ReadFormat4(data, offset, CmapTable);
		}


		/// <summary>
		/// Reads HheaTable.Value17 full pairs, then treats every remaining 2-byte word as a
		/// bearing. HheaTable must already be parsed. ParseFontAsync handles tables in directory
		/// order, and the horizontal header's tag value is smaller than this table's, so an
		/// ascending directory gives that order.
		/// </summary>
		public void ParseHmtx(byte[] data)
		{
			HorizontalMetrics = new List<Span2>();
			int offset = 0;
			int remaining;
			for (int index = 0; index < HheaTable.Value17; index++)
			{
				Span2 metric = new Span2();
				offset = ReadMetric(data, offset, metric);
				HorizontalMetrics.Add(metric);
			}
			// An odd trailing byte is dropped by the integer division.
			remaining = (data.Length - offset) / 2;
			LeftSideBearings = new int[remaining];
			for (int index = 0; index < remaining; index++)
			{
				LeftSideBearings[index] = PdfUtil.ReadInt16BE(data, offset);
				offset += 2;
			}
		}


		/// <summary>
		/// Collects three strings, only from records with Value1 3 and Value2 1: Value4 6 goes to
		/// PostScriptNameBuilder, Value4 1 to FamilyNameBuilder, and Value4 4 to FullNameBuilder
		/// only when Value3 is 1033. Value6 is the string's offset from the storage start and
		/// Value5 its byte length, both handed to PdfUtil.AppendUtf16Chars.
		/// </summary>
		public void ParseName(byte[] data)
		{
			PostScriptNameBuilder.Clear();
			FamilyNameBuilder.Clear();
			FullNameBuilder.Clear();
			int count, stringOffset;
			int offset = 0;
			// The first word is read only to move past it.
			PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			count = PdfUtil.ReadInt16BE(data, offset) & 0xFFFF;
			offset += 2;
			stringOffset = PdfUtil.ReadInt16BE(data, offset) & 0xFFFF;
			offset += 2;
			// One record object is reused across iterations; each ReadNameRecord overwrites all
			// six of its fields.
			Measurements record = new Measurements();
			for (int index = 0; index < count; index++)
			{
				offset = ReadNameRecord(data, offset, record);
				if (record.Value4 == 6 && record.Value1 == 3 && record.Value2 == 1)
				{
					PdfUtil.AppendUtf16Chars(data, stringOffset + record.Value6, record.Value5, PostScriptNameBuilder);
				}
				if (record.Value4 == 1 && record.Value1 == 3 && record.Value2 == 1)
				{
					PdfUtil.AppendUtf16Chars(data, stringOffset + record.Value6, record.Value5, FamilyNameBuilder);
				}
				if (record.Value4 == 4 && record.Value1 == 3 && record.Value2 == 1 && record.Value3 == 1033)
				{
					PdfUtil.AppendUtf16Chars(data, stringOffset + record.Value6, record.Value5, FullNameBuilder);
				}
			}
		}


		/// <summary>
		/// Linear search of the directory by tag value that returns the first match or -1. It
		/// throws if no font has been parsed, since Tables is then null.
		/// </summary>
		public int FindTableIndex(int tag)
		{
			for (int index = 0; index < Tables.Count; index++)
			{
				if (Tables[index].Value1 == tag)
				{
					return index;
				}
			}
			return -1;
		}


		/// <summary>
		/// Opens the file through LineReader.FromFile and parses it; the finally block calls Flush
		/// whether or not parsing fails.
		/// </summary>
		public async Task OpenFontAsync(string path)
		{
			LineReader reader = LineReader.FromFile(path, "r");
			try
			{
				await ParseFontAsync(reader, path);
			}
			finally
			{
				reader.Flush();
			}
		}


		/// <summary>
		/// Parses a whole font from the reader's current position, which must be the start of the
		/// file: the 12-byte header, the directory, then each recognised table, read by seeking to
		/// its directory offset. Nine tables must be present and parsed, along with a non-empty
		/// glyph data table and a non-empty character map, or a PdfException is thrown.
		/// </summary>
		public async Task ParseFontAsync(LineReader reader, string name)
		{
			FontName = name;
			GlyphDataOffset = 0;
			GlyphDataLength = 0;
			byte[] data = new byte[12];
			await PdfUtil.ReadExactlyAsync(reader, 12, data);
			ReadOffsetTable(data, 0, OffsetTable);
			if (OffsetTable.Count1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			// Each directory entry is four 32-bit values. Example: 12 tables need 192 bytes.
			int directoryLength = 16 * OffsetTable.Count2;
			data = new byte[directoryLength];
			await PdfUtil.ReadExactlyAsync(reader, directoryLength, data);
			// An existing list is cleared and reused, so references to it held elsewhere see the
			// new directory.
			if (Tables == null)
			{
				Tables = new List<Coordinates>();
			}
			else
			{
				Tables.Clear();
			}
			int offset = 0;
			Coordinates entry;
			for (int index = 0; index < OffsetTable.Count2; index++)
			{
				entry = new Coordinates();
				offset = ReadTableEntry(data, offset, entry);
				Tables.Add(entry);
			}
			bool hasCmap = false;
			bool hasHead = false;
			bool hasHhea = false;
			bool hasHmtx = false;
			bool hasLoca = false;
			bool hasMaxp = false;
			bool hasName = false;
			bool hasOs2 = false;
			bool hasPost = false;
			for (int index = 0; index < OffsetTable.Count2; index++)
			{
				Coordinates table = Tables[index];
				int tag = table.Value1;
				// Only these nine tags are read into memory; the glyph data table is only located,
				// because glyphs are read later one at a time. For other tags, data keeps the
				// previous table's bytes, but no case below reads it.
				if (tag == 1668112752 || tag == 1751474532 || tag == 1751672161 || tag == 1752003704 || tag == 1819239265 || tag == 1835104368 || tag == 1851878757 || tag == 1330851634 || tag == 1886352244)
				{
					data = await ReadTableDataAsync(reader, table.Value3, table.Value4);
				}
				switch (tag)
				{
					case 1668112752:
						ParseCmap(data);
						hasCmap = true;
						break;
					case 1735162214:
						// A negative offset or length is rejected before it is stored, because
						// ReadGlyphAsync adds the offset to its seek positions.
						if (table.Value3 < 0 || table.Value4 < 0)
						{
							throw new PdfException(826, "Unsupported OpenType font file format version.");
						}
						GlyphDataOffset = table.Value3;
						GlyphDataLength = table.Value4;
						break;
					case 1751474532:
						ReadHead(data, 0, HeadTable);
						hasHead = true;
						break;
					case 1751672161:
						ReadHhea(data, 0, HheaTable);
						hasHhea = true;
						break;
					case 1752003704:
						ParseHmtx(data);
						hasHmtx = true;
						break;
					case 1819239265:
						// Uses HeadTable.Value16 as the offset format, which is right only if the
						// head table came earlier in the directory. Ascending tag order provides
						// this, since the head tag value is smaller.
						GlyphOffsets = ReadLoca(data, 0, table.Value4, HeadTable.Value16);
						hasLoca = true;
						break;
					case 1835104368:
						ReadMaxp(data, 0, MaxpTable);
						hasMaxp = true;
						break;
					case 1851878757:
						ParseName(data);
						hasName = true;
						break;
					case 1330851634:
						ReadOs2(data, 0, Os2Table);
						hasOs2 = true;
						break;
					case 1886352244:
						ReadPost(data, 0, PostTable);
						hasPost = true;
						break;
					default:
						break;
				}
			}
			// Also catches a character map whose record was missing or whose segment count was
			// zero.
			if (!hasCmap || !hasHead || !hasHhea || !hasHmtx || !hasLoca || !hasMaxp || !hasName || !hasOs2 || !hasPost || GlyphDataLength == 0 || CmapTable.Value3 == 0)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			// The default width falls back in up to three steps: the width of the OS/2 default
			// character (version 2 or later), then glyph 0's width, then the width of code 32's
			// glyph. The later steps run only while DefaultWidth is still 0.
			if (Os2Table.Version >= 2)
			{
				DefaultWidth = GetAdvanceWidth(MapCharToGlyph(Os2Table.DefaultChar));
			}
			if (DefaultWidth == 0)
			{
				DefaultWidth = GetAdvanceWidth(0);
			}
			if (DefaultWidth == 0)
			{
				DefaultWidth = GetAdvanceWidth(MapCharToGlyph(32));
			}
			// Rejects fonts whose low four FsType bits equal 2 or which have bit 0x200 set. The
			// check runs after every table is parsed, so the fields stay filled even when it
			// throws.
			if ((Os2Table.FsType & 0xF) == 2 || (Os2Table.FsType & 0x200) != 0)
			{
				throw new PdfException(826, "Font license does not allow embedding.");
			}
		}


		/// <summary>
		/// Available holds the font glyph index, GlyphId the advance width and Reserved the left
		/// side bearing, all in font units. The glyph is looked up only when a code point is known,
		/// and the widths are filled only when GlyphId is unset. Outlines are not read here.
		/// </summary>
		public void ResolveGlyphs(IList<CharEntry> glyphs)
		{
			for (int index = 0; index < glyphs.Count; index++)
			{
				CharEntry entry = glyphs[index];
				// A non-zero Available is kept. An entry with code point 0, such as an appended
				// component, keeps the Available it was given.
				if (entry.CodePoint > 0 && entry.Available == 0)
				{
					entry.Available = MapCharToGlyph(entry.CodePoint);
				}
				if (entry.GlyphId == 0)
				{
					entry.GlyphId = GetAdvanceWidth(entry.Available);
					entry.Reserved = GetLeftSideBearing(entry.Available);
				}
			}
		}


		/// <summary>
		/// Besides the ResolveGlyphs work, reads each entry's outline into Buffer. For composite
		/// outlines it makes sure every referenced glyph has its own entry and rewrites the
		/// reference to that entry's list position, which is the glyph index the written subset
		/// uses. Entries appended during the loop are visited too, because glyphs.Count is reread
		/// on every pass, so nested components are handled.
		/// </summary>
		public async Task LoadGlyphsAsync(LineReader reader, IList<CharEntry> glyphs)
		{
			Box header = new Box();
			for (int index = 0; index < glyphs.Count; index++)
			{
				CharEntry entry = glyphs[index];
				if (entry.CodePoint > 0 && entry.Available == 0)
				{
					entry.Available = MapCharToGlyph(entry.CodePoint);
				}
				if (entry.GlyphId == 0)
				{
					entry.GlyphId = GetAdvanceWidth(entry.Available);
					entry.Reserved = GetLeftSideBearing(entry.Available);
				}
				entry.Buffer = await ReadGlyphAsync(reader, entry.Available);
				// Empty glyphs have no header to read and are left as they are.
				if (entry.Buffer.Length == 0)
				{
					continue;
				}
				int offset = ReadGlyphHeader(entry.Buffer, 0, header);
				// A negative first header value marks a composite outline; its component records
				// start right after the 10-byte header.
				if (header.Left < 0)
				{
					entry.Flagged = true;
					int flags = 0;
					do
					{
						flags = PdfUtil.ReadInt16BE(entry.Buffer, offset) & 0xFFFF;
						offset += 2;
						int componentGlyph = PdfUtil.ReadInt16BE(entry.Buffer, offset);
						int componentIndex = -1;
						// Linear search for an entry already holding this font glyph; the first
						// match is used, so duplicates resolve to the lowest position.
						for (int search = 0; search < glyphs.Count; search++)
						{
							if (glyphs[search].Available == componentGlyph)
							{
								componentIndex = search;
								break;
							}
						}
						// A new component entry gets code point 0, so it has no character mapping;
						// its width fields are filled when the loop reaches it.
						if (componentIndex < 0)
						{
							CharEntry component = new CharEntry(0);
							component.Available = componentGlyph;
							glyphs.Add(component);
							componentIndex = glyphs.Count - 1;
						}
						// Replaces the font glyph index in place with the list position, so Buffer
						// no longer refers to source glyph numbers.
						PdfUtil.WriteInt16BE(componentIndex, entry.Buffer, offset);
						offset += 2;
						// Flag 0x1 means the two arguments are 16-bit words (4 bytes); otherwise
						// they take 2 bytes in all.
						if ((flags & 0x1) > 0)
						{
							offset += 4;
						}
						else
						{
							offset += 2;
						}
						// Skips the transform that follows: 2 bytes for flag 0x8, 4 for 0x40 and 8
						// for 0x80, counting only the first set flag in that order. The loop
						// continues while flag 0x20 is set on the record just read.
						if ((flags & 0x8) > 0)
						{
							offset += 2;
						}
						else if ((flags & 0x40) > 0)
						{
							offset += 4;
						}
						else if ((flags & 0x80) > 0)
						{
							offset += 8;
						}
					}
					while ((flags & 0x20) != 0);
				}
			}
		}


		/// <summary>
		/// Builds a TrueType file from the loaded entries and puts it in target, replacing its
		/// content; glyph i of the result is entry i. Entries must have come through
		/// LoadGlyphsAsync, because their Buffer is used. The file holds six generated tables, an
		/// optional generated character map, and up to three tables copied unchanged from the
		/// source when the directory holds them.
		/// </summary>
		public async Task WriteFontFileAsync(LineReader reader, IList<CharEntry> glyphs, bool includeCmap, ByteBuffer2 target)
		{
			int paddedLength = 0;
			// One offset per glyph plus the end offset, filled by WriteGlyf and consumed by
			// WriteLoca.
			int[] glyphOffsets = new int[glyphs.Count + 1];
			int bufferSize = GetGlyphDataSize(glyphs);
			int length = bufferSize;
			int tableCount = 6;
			if (includeCmap)
			{
				tableCount++;
			}
			int index = FindTableIndex(1668707360);
			if (index >= 0)
			{
				tableCount++;
			}
			index = FindTableIndex(1718642541);
			if (index >= 0)
			{
				tableCount++;
			}
			index = FindTableIndex(1886545264);
			if (index >= 0)
			{
				tableCount++;
			}
			// One scratch buffer serves every generated table; it is sized for the glyph data,
			// with 1024 bytes as a floor for the smaller fixed tables.
			byte[] buffer = new byte[PdfUtil.MaxInt(1024, bufferSize)];
			FullState head = new FullState(HeadTable);
			// Value3 of the head copy is zeroed so it adds nothing to the sums; the final value is
			// patched into those same bytes at the end.
			head.Value3 = 0;
			// The short offset format stores each offset halved in 16 bits, reaching at most
			// 131070, so glyph data of 131072 bytes or more needs the long format. WriteLoca later
			// reads the same choice.
			if (length < 131072)
			{
				head.Value16 = 0;
			}
			else
			{
				head.Value16 = 1;
			}
			ExtendedState hhea = new ExtendedState(HheaTable);
			hhea.Value17 = glyphs.Count;
			CompactState maxp = new CompactState(MaxpTable);
			maxp.Value2 = glyphs.Count;
			CounterSet offsetTable = new CounterSet();
			offsetTable.Count1 = 65536;
			offsetTable.Count2 = tableCount;
			// Search fields for the directory. Example: 9 tables gives power 8, so Count3 = 128,
			// Count4 = 3 and Count5 = 144 - 128 = 16.
			index = HighestPowerOfTwo(tableCount);
			offsetTable.Count3 = 16 * index;
			offsetTable.Count4 = Log2(index);
			offsetTable.Count5 = tableCount * 16 - offsetTable.Count3;
			int directoryPos = 12;
			int headerSize = 12 + tableCount * 16;
			// The directory is built in its own array while output reserves headerSize bytes at
			// the front. Tables are appended after that space, each taking its offset from
			// output.GetLength just before the append.
			byte[] directory = new byte[headerSize];
			int checksum = 0;
			ByteBuffer2 output = new ByteBuffer2();
			output.SetLength(headerSize);
			Coordinates entry = new Coordinates();
			if (includeCmap)
			{
				// Each generated table follows the same steps: write it into buffer, zero-pad it
				// to four bytes, and checksum the padded bytes. Then record the tag, checksum,
				// offset and unpadded length, add the checksum to the running total, append the
				// table, and write its directory entry.
				length = WriteCmap(glyphs, buffer);
				paddedLength = Align4(length);
				ZeroFill(buffer, length, paddedLength);
				entry.Value1 = 1668112752;
				entry.Value2 = ComputeChecksum(buffer, paddedLength);
				entry.Value3 = output.GetLength();
				entry.Value4 = length;
				checksum += entry.Value2;
				output.Append(buffer, 0, paddedLength);
				directoryPos = WriteTableEntry(entry, directory, directoryPos);
			}
			index = FindTableIndex(1668707360);
			if (index >= 0)
			{
				// CopyTableAsync returns the table's checksum, which joins the total like a
				// generated table's.
				int previous = checksum;
				length = await CopyTableAsync(index, 1668707360, entry, buffer, reader, output);
				checksum = previous + length;
				directoryPos = WriteTableEntry(entry, directory, directoryPos);
			}
			index = FindTableIndex(1718642541);
			if (index >= 0)
			{
				int previous = checksum;
				length = await CopyTableAsync(index, 1718642541, entry, buffer, reader, output);
				checksum = previous + length;
				directoryPos = WriteTableEntry(entry, directory, directoryPos);
			}
			length = WriteGlyf(glyphs, buffer, glyphOffsets);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1735162214;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			length = WriteHead(head, buffer, 0);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1751474532;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			// Remembered so the final checksum value can be written back into this table after
			// everything else is summed.
			int headOffset = entry.Value3;
			length = WriteHhea(hhea, buffer, 0);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1751672161;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			length = WriteHmtx(glyphs, buffer);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1752003704;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			// glyphOffsets was filled by WriteGlyf above, so the glyph data must be written before
			// this table.
			length = WriteLoca(glyphOffsets, head.Value16, buffer, 0);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1819239265;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			length = WriteMaxp(maxp, buffer, 0);
			paddedLength = Align4(length);
			ZeroFill(buffer, length, paddedLength);
			entry.Value1 = 1835104368;
			entry.Value2 = ComputeChecksum(buffer, paddedLength);
			entry.Value3 = output.GetLength();
			entry.Value4 = length;
			checksum += entry.Value2;
			output.Append(buffer, 0, paddedLength);
			directoryPos = WriteTableEntry(entry, directory, directoryPos);
			index = FindTableIndex(1886545264);
			if (index >= 0)
			{
				int previous = checksum;
				length = await CopyTableAsync(index, 1886545264, entry, buffer, reader, output);
				checksum = previous + length;
				directoryPos = WriteTableEntry(entry, directory, directoryPos);
			}
			// The offset table fills the first 12 bytes of directory, ahead of the entries written
			// from byte 12 on.
			WriteOffsetTable(offsetTable, directory, 0);
			byte[] result = output.GetBuffer();
			// Fills the reserved front of the output with the header and directory.
			Array.Copy(directory, 0, result, 0, headerSize);
			// The directory's own checksum joins the table sums, and subtracting the total from
			// the constant gives the value stored at byte 8 of the written head table. buffer
			// serves only as a 4-byte scratch for its big-endian form.
			checksum += ComputeChecksum(directory, headerSize);
			checksum = (int)(0xB1B0AFBAL - checksum);
			PdfUtil.WriteInt32BE(checksum, buffer, 0);
			Array.Copy(buffer, 0, result, headOffset + 8, 4);
			// target is cleared first so the new file replaces any earlier content.
			target.Clear();
			target.AppendBytes(result);
		}


		/// <summary>
		/// Creates the four objects that describe one embedded font: a Type0Font and its
		/// CidFontWriter added to fonts, and a CidSystemInfo and CidFontWriter2 descriptor added to
		/// objects. With subset true, the embedded data is the reduced font and each entry's
		/// MappedCode is its CID. Otherwise the reader's content is copied unchanged and every code
		/// from 1 to 65535 that maps to a glyph becomes a CID. Glyphs are loaded first in both
		/// cases, so component entries are appended to glyphs.
		/// </summary>
		public async Task BuildCidFontAsync(LineReader reader, IList<FontDictionary> fonts, IList<TransformBase> objects, string fontFileName, int subsetIndex, IList<CharEntry> glyphs, bool subset, bool optionalCidSet, int cidSetMode)
		{
			await LoadGlyphsAsync(reader, glyphs);
			Type0Font type0Font = new Type0Font();
			fonts.Add(type0Font);
			// The object is read back from the list right after adding it, so the reference used
			// below is the one stored there.
			Type0Font font = (Type0Font)(fonts[fonts.Count - 1]);
			CidFontWriter cidFontWriter = new CidFontWriter();
			fonts.Add(cidFontWriter);
			CidFontWriter cidFont = (CidFontWriter)(fonts[fonts.Count - 1]);
			CidSystemInfo cidSystemInfo = new CidSystemInfo();
			objects.Add(cidSystemInfo);
			CidSystemInfo systemInfo = (CidSystemInfo)(objects[objects.Count - 1]);
			CidFontWriter2 descriptorWriter = new CidFontWriter2();
			objects.Add(descriptorWriter);
			CidFontWriter2 descriptor = (CidFontWriter2)(objects[objects.Count - 1]);
			if (subset)
			{
				await WriteFontFileAsync(reader, glyphs, false, descriptor.FontFile2Buffer);
			}
			else
			{
				await PdfUtil.CopyStreamAsync(reader, descriptor.FontFile2Buffer);
			}
			// 32 is the starting flag value; bits 0x40 and 0x1 may be added below from the post
			// table.
			descriptor.Flags = 32;
			// A width that scales to 0, for example when HeadTable.Value6 is not positive, falls
			// back to 600.
			descriptor.MissingWidth = ToThousandUnits(DefaultWidth);
			if (descriptor.MissingWidth == 0)
			{
				descriptor.MissingWidth = 600;
			}
			if (subset)
			{
				// Subset fonts get a prefix from GetSubsetPrefix, so different subsets of one font
				// carry different names.
				descriptor.FontName = GetSubsetPrefix(subsetIndex);
				descriptor.FontName += PostScriptNameBuilder.GetText();
			}
			else
			{
				descriptor.FontName = PostScriptNameBuilder.GetText();
			}
			descriptor.FontFamily = FamilyNameBuilder.GetText();
			// Selection bit 0x20 picks the heavier stem width; no outline is measured.
			if ((Os2Table.Selection & 0x20) != 0)
			{
				descriptor.StemV = 120;
			}
			else
			{
				descriptor.StemV = 70;
			}
			// Selection bit 0x80 selects the typographic ascender and descender. Otherwise the
			// Windows values are used, and the descent is negated because WinDescent is read
			// unsigned.
			if ((Os2Table.Selection & 0x80) > 0)
			{
				descriptor.Ascent = ToThousandUnits(Os2Table.TypoAscender);
				descriptor.Descent = ToThousandUnits(Os2Table.TypoDescender);
			}
			else
			{
				descriptor.Ascent = ToThousandUnits(Os2Table.WinAscent);
				descriptor.Descent = -ToThousandUnits(Os2Table.WinDescent);
			}
			descriptor.Leading = ToThousandUnits(Os2Table.TypoLineGap);
			// Cap height is read only from OS/2 version 2 and later; older tables reuse the
			// ascent.
			if (Os2Table.Version >= 2)
			{
				descriptor.CapHeight = ToThousandUnits(Os2Table.CapHeight);
			}
			else
			{
				descriptor.CapHeight = descriptor.Ascent;
			}
			// Turns the 16.16 fixed-point value into degrees; for example, -786432 / 65536 =
			// -12.0.
			descriptor.ItalicAngle = PostTable.Value2 / 65536.0;
			if (PostTable.Value2 != 0)
			{
				descriptor.Flags = (descriptor.Flags | 0x40);
			}
			if (PostTable.Value5 == 0)
			{
				descriptor.Flags = (descriptor.Flags | 0x1);
			}
			descriptor.BBoxLeft = ToThousandUnits(HeadTable.Value9);
			descriptor.BBoxBottom = ToThousandUnits(HeadTable.Value10);
			descriptor.BBoxRight = ToThousandUnits(HeadTable.Value11);
			descriptor.BBoxTop = ToThousandUnits(HeadTable.Value12);
			// Two bytes per CID for all 65536 CIDs, holding the big-endian glyph index, where zero
			// means no glyph. The CID set has one bit per CID, high bit first.
			byte[] cidToGidMap = new byte[65536 << 1];
			byte[] cidSet = new byte[65536 >> 3];
			ArrayHelper.Fill<byte>(cidToGidMap, 0);
			ArrayHelper.Fill<byte>(cidSet, 0);
			if (subset)
			{
				// In the subset, the glyph index is the position in glyphs, matching the order
				// WriteFontFileAsync wrote them and the renumbered component references. Entries
				// without a code in 1..65535, such as appended components, get no CID. GlyphId
				// holds the advance width, as filled by LoadGlyphsAsync.
				for (int index = 0; index < glyphs.Count; index++)
				{
					CharEntry entry = glyphs[index];
					if (entry.MappedCode > 0 && entry.MappedCode <= 65535)
					{
						cidFont.WidthTable.Add(entry.MappedCode, ToThousandUnits(entry.GlyphId));
						cidToGidMap[entry.MappedCode * 2] = (byte)(index >> 8);
						cidToGidMap[entry.MappedCode * 2 + 1] = (byte)(index & 0xFF);
						// Example: code 65 sets bit 1 << 6 (0x40) in byte 8.
						cidSet[entry.MappedCode >> 3] |= (byte)(1 << (7 - entry.MappedCode % 8));
					}
				}
			}
			else
			{
				// Scans every code through MapCharToGlyph, so the widths and the map cover the
				// whole character map; code 0 is never mapped.
				for (int code = 1; code <= 65535; code++)
				{
					int glyphId = MapCharToGlyph(code);
					if (glyphId > 0)
					{
						cidFont.WidthTable.Add(code, ToThousandUnits(GetAdvanceWidth(glyphId)));
						cidToGidMap[code * 2] = (byte)(glyphId >> 8);
						cidToGidMap[code * 2 + 1] = (byte)(glyphId & 0xFF);
						cidSet[code >> 3] |= (byte)(1 << (7 - code % 8));
					}
				}
			}
			cidFont.CidToGidMapBytes = cidToGidMap;
			cidFont.DefaultWidth = descriptor.MissingWidth;
			// The CID set is attached when it is not optional or when cidSetMode is 1; otherwise
			// an empty byte array is stored.
			if (!optionalCidSet || cidSetMode == 1)
			{
				descriptor.CidSet = cidSet;
			}
			else
			{
				descriptor.CidSet = SecurityProviderBase.EmptyBytes;
			}
			font.BaseFont = descriptor.FontName;
			font.EncodingName = "Identity-H";
			font.FontFileName = fontFileName;
			// The ToUnicode CMap maps the whole range 0000 to FFFF onto itself, which fits because
			// CIDs here are the character codes. Only the CMap name differs between subset and
			// full embedding.
			TextBuilder cmapName = new TextBuilder();
			if (subset)
			{
				cmapName.Assign("Adobe-Identity-UCS");
			}
			else
			{
				cmapName.Assign(descriptor.FontName);
				cmapName.Append("-Map-Name");
			}
			font.ToUnicodeData = "";
			font.ToUnicodeData += "/CIDInit /ProcSet findresource begin\r\n12 dict begin\r\nbegincmap\r\n/CIDSystemInfo 3 dict dup begin\r\n/Registry (Adobe) def\r\n/Ordering (UCS) def\r\n/Supplement 0 def\r\nend def\r\n/CMapName /" + cmapName + " def\r\n/CMapVersion 1 def\r\n/CMapType 0 def\r\n/WMode 0 def\r\n1 begincodespacerange\r\n<0000> <FFFF>\r\nendcodespacerange\r\n1 beginbfrange\r\n<0000> <FFFF> <0000>\r\nendbfrange\r\nendcmap\r\nCMapName currentdict /CMap defineresource pop\r\nend\r\nend\r\n%%EndResource\r\n%%EOF";
			font.DescendantFont = cidFont;
			// Registry Adobe with ordering Identity, matching the Identity-H encoding set above.
			systemInfo.Registry = "Adobe";
			systemInfo.Ordering = "Identity";
			cidFont.Subtype = "CIDFontType2";
			cidFont.BaseFont = descriptor.FontName;
			cidFont.CidSystemInfo = systemInfo;
			cidFont.FontDescriptor = descriptor;
		}
		#endregion
		#region Private Methods


		/// <summary>
		/// Copies a source table into output, changed only by zero padding to four bytes. It fills
		/// entry with the tag, new offset, original length and checksum, and returns the checksum.
		/// The checksum covers only the unpadded length, which sums the same as the padded bytes
		/// since the padding is zero.
		/// </summary>
		private async Task<int> CopyTableAsync(int index, int tag, Coordinates entry, byte[] buffer, LineReader reader, ByteBuffer2 output)
		{
			entry.Value1 = tag;
			entry.Value3 = output.GetLength();
			entry.Value4 = Tables[index].Value4;
			byte[] data = await ReadTableDataAsync(reader, Tables[index].Value3, entry.Value4);
			int paddedLength = Align4(entry.Value4);
			// When the table does not fit, a larger array is made for this call only; the caller's
			// buffer keeps its size.
			if (buffer.Length < paddedLength)
			{
				byte[] larger = new byte[paddedLength];
				buffer = larger;
			}
			Array.Copy(data, 0, buffer, 0, entry.Value4);
			ZeroFill(buffer, entry.Value4, paddedLength);
			output.Append(buffer, 0, paddedLength);
			int checksum = ComputeChecksum(buffer, entry.Value4);
			entry.Value2 = checksum;
			return checksum;
		}


		/// <summary>
		/// Seeks to offset and reads exactly length bytes, starting with at most 65536 bytes and
		/// doubling the array up to length. Example: 200000 bytes are read as 65536, then 65536
		/// more after growing to 131072, then 68928 after growing to 200000. A length of 0 returns
		/// an empty array; negative values throw before any seek.
		/// </summary>
		private static async Task<byte[]> ReadTableDataAsync(LineReader reader, int offset, int length)
		{
			if (offset < 0 || length < 0)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			reader.SetPosition(offset);
			byte[] data = new byte[Math.Min(length, 65536)];
			int read = 0;
			while (read < length)
			{
				if (read == data.Length)
				{
					Array.Resize(ref data, (int)Math.Min(length, 2L * data.Length));
				}
				int count = data.Length - read;
				byte[] part = new byte[count];
				await PdfUtil.ReadExactlyAsync(reader, count, part);
				Array.Copy(part, 0, data, read, count);
				read += count;
			}
			return data;
		}


		/// <summary>
		/// Gives the glyph data size as WriteGlyf will lay it out: each outline padded to an even
		/// length, then the sum padded to four. Example: lengths 5 and 10 give 6 + 10 = 16.
		/// </summary>
		private int GetGlyphDataSize(IList<CharEntry> glyphs)
		{
			int size = 0;
			for (int index = 0; index < glyphs.Count; index++)
			{
				CharEntry entry = glyphs[index];
				size += Align2(entry.Buffer.Length);
			}
			return Align4(size);
		}


		/// <summary>
		/// Concatenates the outlines in list order, padding each to an even length. It records
		/// every start offset and the final end offset in glyphOffsets; even offsets let the short
		/// offset format store them halved exactly.
		/// </summary>
		private int WriteGlyf(IList<CharEntry> glyphs, byte[] buffer, int[] glyphOffsets)
		{
			int offset = 0;
			for (int index = 0; index < glyphs.Count; index++)
			{
				glyphOffsets[index] = offset;
				CharEntry entry = glyphs[index];
				int length = entry.Buffer.Length;
				int paddedLength = Align2(length);
				Array.Copy(entry.Buffer, 0, buffer, offset, length);
				ZeroFill(buffer, offset + length, offset + paddedLength);
				offset += paddedLength;
			}
			glyphOffsets[glyphs.Count] = offset;
			return offset;
		}


		/// <summary>
		/// Writes a character map with one subtable (Value1 3, Value2 1, format 4). Each entry with
		/// a code becomes a one-code segment whose delta is the entry's position minus the code, so
		/// code + delta gives its position in the written font. Example: entry 5 with code 65 gets
		/// delta -60. A final 0xFFFF segment with delta 1 closes the table. Codes above 65535
		/// throw.
		/// </summary>
		private int WriteCmap(IList<CharEntry> glyphs, byte[] buffer)
		{
			int offset = 0;
			offset = WriteCmapHeader(new SizePair {Width = 0, Height = 1}, buffer, 0);
			// The subtable starts after the 4-byte header and this 8-byte record, hence offset + 8
			// with offset at 4.
			offset = WriteEncodingRecord(new TripleValues {Value1 = 3, Value2 = 1, Value3 = offset + 8}, buffer, offset);
			PdfUtil.WriteInt16BE(4, buffer, offset);
			offset += 2;
			ArrayHolder table = new ArrayHolder();
			int count = glyphs.Count;
			table.Values9 = new int[count + 1];
			table.Values7 = new int[count + 1];
			table.Values10 = new int[count + 1];
			table.Values11 = new int[count + 1];
			int segCount = 0;
			for (int index = 0; index < count; index++)
			{
				CharEntry entry = glyphs[index];
				if (entry.MappedCode > 65535)
				{
					throw new PdfException(826, "Non-BMP Unicode character.");
				}
				if (entry.MappedCode > 0)
				{
					table.Values9[segCount] = entry.MappedCode;
					table.Values7[segCount] = entry.MappedCode;
					table.Values10[segCount] = index - entry.MappedCode;
					segCount++;
				}
			}
			table.Values9[segCount] = 0xFFFF;
			table.Values7[segCount] = 0xFFFF;
			table.Values10[segCount] = 1;
			segCount++;
			// The length is 14 header bytes plus 2 reserved, and four arrays of 2 bytes per
			// segment. Example: 3 segments give 40 bytes.
			table.Value1 = 16 + 8 * segCount;
			table.Value2 = 0;
			table.Value3 = segCount * 2;
			// Search fields in bytes, as for the directory: 3 segments give power 2, so Value4 =
			// 4, Value5 = 1 and Value6 = 6 - 4 = 2.
			int power = HighestPowerOfTwo(segCount);
			table.Value4 = 2 * power;
			table.Value5 = Log2(power);
			table.Value6 = segCount * 2 - table.Value4;
			offset = WriteFormat4(table, buffer, offset);
			return offset;
		}


		/// <summary>
		/// Writes one full metric pair per entry, the advance width from GlyphId and the bearing
		/// from Reserved. The horizontal header's pair count must therefore equal glyphs.Count,
		/// which WriteFontFileAsync sets.
		/// </summary>
		private int WriteHmtx(IList<CharEntry> glyphs, byte[] buffer)
		{
			int offset = 0;
			int count = glyphs.Count;
			Span2 metric = new Span2();
			for (int index = 0; index < count; index++)
			{
				CharEntry entry = glyphs[index];
				metric.Second = entry.GlyphId;
				metric.First = entry.Reserved;
				offset = WriteMetric(metric, buffer, offset);
			}
			return offset;
		}


		/// <summary>
		/// Zeroes buffer[start..end). It does nothing when the range leaves the array or when start
		/// is not below end.
		/// </summary>
		private void ZeroFill(byte[] buffer, int start, int end)
		{
			if (start >= 0 && end <= buffer.Length)
			{
				for (int index = start; index < end; index++)
				{
					buffer[index] = 0;
				}
			}
		}


		/// <summary>
		/// Sums the bytes as big-endian 32-bit words, shifting byte i left by 24, 16, 8 or 0 by its
		/// place in the word. Example: bytes 00 01 00 00 add 65536. Overflow wraps, since C# int
		/// arithmetic is unchecked by default, and a length that is not a multiple of four sums as
		/// if zero-padded.
		/// </summary>
		private int ComputeChecksum(byte[] buffer, int length)
		{
			int sum = 0;
			for (int index = 0; index < length; index++)
			{
				sum += (buffer[index] & 0xFF) << (3 - (index & 3)) * 8;
			}
			return sum;
		}


		/// <summary>
		/// Builds three letters from the base-26 digits of subsetIndex, most significant first.
		/// Example: 27 gives digits 0, 1, 1 and the prefix SBXABB+. The letters repeat after 17576
		/// indexes.
		/// </summary>
		private static string GetSubsetPrefix(int subsetIndex)
		{
			char first = (char)((subsetIndex / 676) % 26 + 65);
			char second = (char)((subsetIndex / 26) % 26 + 65);
			char third = (char)(subsetIndex % 26 + 65);
			return "SBX" + first + second + third + "+";
		}


		/// <summary>
		/// Reads the head table, accepting only version 65536. Value5, Value6, Value13 and Value14
		/// are read unsigned; the rest are signed 16-bit, 32-bit or 64-bit values. Returns the
		/// offset past the last field.
		/// </summary>
		private int ReadHead(byte[] data, int offset, FullState head)
		{
			head.Value1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			if (head.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			head.Value2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			head.Value3 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			head.Value4 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			head.Value5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			head.Value6 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			head.Ticks = PdfUtil.ReadInt64BE(data, offset);
			offset += 8;
			head.Duration = PdfUtil.ReadInt64BE(data, offset);
			offset += 8;
			head.Value9 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value10 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value11 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value12 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value13 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			head.Value14 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			head.Value15 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value16 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			head.Value17 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Inverse of ReadHead, with the same field order, sizes and version check.
		/// </summary>
		private int WriteHead(FullState head, byte[] buffer, int offset)
		{
			if (head.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			PdfUtil.WriteInt32BE(head.Value1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(head.Value2, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(head.Value3, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(head.Value4, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(head.Value5, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value6, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt64BE(head.Ticks, buffer, offset);
			offset += 8;
			PdfUtil.WriteInt64BE(head.Duration, buffer, offset);
			offset += 8;
			PdfUtil.WriteInt16BE(head.Value9, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value10, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value11, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value12, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value13, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value14, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value15, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value16, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(head.Value17, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads the horizontal header, accepting only version 65536. Only Value5 and Value17 are
		/// read unsigned, and Value17, the pair count ParseHmtx uses, is the last field.
		/// </summary>
		private int ReadHhea(byte[] data, int offset, ExtendedState hhea)
		{
			hhea.Value1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			if (hhea.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			hhea.Value2 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value3 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value4 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			hhea.Value6 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value7 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value8 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value9 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value10 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value11 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value12 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value13 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value14 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value15 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value16 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			hhea.Value17 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Mirror of ReadHhea with the same version check.
		/// </summary>
		private int WriteHhea(ExtendedState hhea, byte[] buffer, int offset)
		{
			if (hhea.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			PdfUtil.WriteInt32BE(hhea.Value1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(hhea.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value5, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value6, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value7, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value8, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value9, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value10, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value11, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value12, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value13, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value14, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value15, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value16, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(hhea.Value17, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads the maximum profile, accepting only version 65536; every field after the version
		/// is read unsigned.
		/// </summary>
		private int ReadMaxp(byte[] data, int offset, CompactState maxp)
		{
			maxp.Value1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			if (maxp.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			maxp.Value2 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value3 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value4 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value6 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value7 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value8 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value9 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value10 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value11 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value12 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value13 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value14 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			maxp.Value15 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Mirror of ReadMaxp with the same version check.
		/// </summary>
		private int WriteMaxp(CompactState maxp, byte[] buffer, int offset)
		{
			if (maxp.Value1 != 65536)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			PdfUtil.WriteInt32BE(maxp.Value1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(maxp.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value5, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value6, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value7, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value8, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value9, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value10, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value11, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value12, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value13, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value14, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(maxp.Value15, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Accepts four version values, and two of them carry one extra unsigned 16-bit field read
		/// into Value10. Value2 is the 32-bit angle BuildCidFontAsync converts, and Value5 the
		/// 32-bit value it tests before adding flag 0x1.
		/// </summary>
		private int ReadPost(byte[] data, int offset, StatusBlock post)
		{
			post.Value1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			if (post.Value1 != 65536 && post.Value1 != 131072 && post.Value1 != 151552 && post.Value1 != 196608)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			post.Value2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			post.Value3 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			post.Value4 = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			post.Value5 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			post.Value6 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			post.Value7 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			post.Value8 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			post.Value9 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			if (post.Value1 == 131072 || post.Value1 == 151552)
			{
				post.Value10 = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			return offset;
		}


		private int WritePost(StatusBlock post, byte[] buffer, int offset)
		{
			if (post.Value1 != 65536 && post.Value1 != 131072 && post.Value1 != 151552 && post.Value1 != 196608)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			PdfUtil.WriteInt32BE(post.Value1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(post.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(post.Value3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(post.Value4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt32BE(post.Value5, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(post.Value6, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(post.Value7, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(post.Value8, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(post.Value9, buffer, offset);
			offset += 4;
			if (post.Value1 == 131072 || post.Value1 == 151552)
			{
				PdfUtil.WriteInt16BE(post.Value10, buffer, offset);
				offset += 2;
			}
			return offset;
		}


		/// <summary>
		/// Reads the 10-byte outline header as five signed values. LoadGlyphsAsync uses only the
		/// first, whose sign separates composite from simple outlines.
		/// </summary>
		private static int ReadGlyphHeader(byte[] data, int offset, Box header)
		{
			header.Left = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			header.Top = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			header.Right = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			header.Bottom = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			header.Depth = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads one 16-byte directory record in the field order Tables documents.
		/// </summary>
		private static int ReadTableEntry(byte[] data, int offset, Coordinates entry)
		{
			entry.Value1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			entry.Value2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			entry.Value3 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			entry.Value4 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			return offset;
		}


		private static int WriteTableEntry(Coordinates entry, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt32BE(entry.Value1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(entry.Value2, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(entry.Value3, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(entry.Value4, buffer, offset);
			offset += 4;
			return offset;
		}


		/// <summary>
		/// Reads the 12-byte header: a 32-bit version followed by four unsigned 16-bit counts.
		/// </summary>
		private static int ReadOffsetTable(byte[] data, int offset, CounterSet table)
		{
			table.Count1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			table.Count2 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Count3 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Count4 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Count5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		private static int WriteOffsetTable(CounterSet table, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt32BE(table.Count1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(table.Count2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Count3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Count4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Count5, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads two unsigned 16-bit values: Width is the version ParseCmap requires to be 0, and
		/// Height the number of encoding records.
		/// </summary>
		private static int ReadCmapHeader(byte[] data, int offset, SizePair header)
		{
			header.Width = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			header.Height = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		private static int WriteCmapHeader(SizePair header, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(header.Width, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(header.Height, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads an encoding record: two unsigned 16-bit ids and a 32-bit subtable offset.
		/// </summary>
		private static int ReadEncodingRecord(byte[] data, int offset, TripleValues record)
		{
			record.Value1 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value2 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value3 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			return offset;
		}


		private static int WriteEncodingRecord(TripleValues record, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(record.Value1, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt32BE(record.Value3, buffer, offset);
			offset += 4;
			return offset;
		}


		/// <summary>
		/// Reads a format 4 subtable whose format word the caller has already consumed. The four
		/// per-segment arrays each hold segCount entries, with one padding word (Value8) after the
		/// first. The glyph array takes the bytes left up to the length in Value1, measured from
		/// two bytes before offset. Example: with 3 segments the fixed part ends 40 bytes in, so a
		/// length of 44 leaves 2 glyph entries.
		/// </summary>
		private static int ReadFormat4(byte[] data, int offset, ArrayHolder table)
		{
			int start = offset - 2;
			table.Value1 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Value2 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Value3 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Value4 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Value5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Value6 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			int index;
			int segCount = table.Value3 / 2;
			table.Values7 = new int[segCount];
			for (index = 0; index < segCount; index++)
			{
				table.Values7[index] = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			table.Value8 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			table.Values9 = new int[segCount];
			for (index = 0; index < segCount; index++)
			{
				table.Values9[index] = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			table.Values10 = new int[segCount];
			for (index = 0; index < segCount; index++)
			{
				// Deltas are read signed; the other arrays are read unsigned.
				table.Values10[index] = PdfUtil.ReadInt16BE(data, offset);
				offset += 2;
			}
			table.Values11 = new int[segCount];
			for (index = 0; index < segCount; index++)
			{
				table.Values11[index] = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			int glyphCount = (table.Value1 - offset + start) / 2;
			table.Values12 = new int[glyphCount];
			for (index = 0; index < glyphCount; index++)
			{
				table.Values12[index] = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			return offset;
		}


		/// <summary>
		/// Mirror of ReadFormat4 without the format word, which the caller writes. The glyph
		/// array's size comes from Values12.Length rather than from Value1.
		/// </summary>
		private static int WriteFormat4(ArrayHolder table, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(table.Value1, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Value3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Value4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Value5, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(table.Value6, buffer, offset);
			offset += 2;
			int segCount = table.Value3 / 2;
			for (int index = 0; index < segCount; index++)
			{
				PdfUtil.WriteInt16BE(table.Values7[index], buffer, offset);
				offset += 2;
			}
			PdfUtil.WriteInt16BE(table.Value8, buffer, offset);
			offset += 2;
			for (int index = 0; index < segCount; index++)
			{
				PdfUtil.WriteInt16BE(table.Values9[index], buffer, offset);
				offset += 2;
			}
			for (int index = 0; index < segCount; index++)
			{
				PdfUtil.WriteInt16BE(table.Values10[index], buffer, offset);
				offset += 2;
			}
			for (int index = 0; index < segCount; index++)
			{
				PdfUtil.WriteInt16BE(table.Values11[index], buffer, offset);
				offset += 2;
			}
			for (int index = 0; index < table.Values12.Length; index++)
			{
				PdfUtil.WriteInt16BE(table.Values12[index], buffer, offset);
				offset += 2;
			}
			return offset;
		}


		/// <summary>
		/// Reads a zero 16-bit version, then three 32-bit values, the third giving how many 12-byte
		/// items follow.
		/// </summary>
		private static int ReadItemList(byte[] data, int offset, ItemList list)
		{
			list.Value1 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			if (list.Value1 != 0)
			{
				throw new PdfException(826, "Unsupported OpenType font file format version.");
			}
			list.Value2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			list.Value3 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			list.Value4 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			list.Items = new List<Triplet>();
			for (int index = 0; index < list.Value4; index++)
			{
				Triplet item = new Triplet();
				item.Value1 = PdfUtil.ReadInt32BE(data, offset);
				offset += 4;
				item.Value2 = PdfUtil.ReadInt32BE(data, offset);
				offset += 4;
				item.Value3 = PdfUtil.ReadInt32BE(data, offset);
				offset += 4;
				list.Items.Add(item);
			}
			return offset;
		}


		/// <summary>
		/// Turns the offset table into byte offsets. Format 0 stores 16-bit words holding half the
		/// offset, so each is doubled (0x0100 gives 512); any other format stores 32-bit offsets as
		/// they are. The entry count is the table length divided by the word size.
		/// </summary>
		private static int[] ReadLoca(byte[] data, int offset, int length, int format)
		{
			int[] offsets;
			if (format == 0)
			{
				offsets = new int[length >> 1];
				for (int index = 0; index < offsets.Length; index++)
				{
					offsets[index] = (PdfUtil.ReadInt16BE(data, offset) & 65535) << 1;
					offset += 2;
				}
			}
			else
			{
				offsets = new int[length >> 2];
				for (int index = 0; index < offsets.Length; index++)
				{
					offsets[index] = PdfUtil.ReadInt32BE(data, offset);
					offset += 4;
				}
			}
			return offsets;
		}


		/// <summary>
		/// Mirror of ReadLoca. Format 0 halves each offset, which is exact because WriteGlyf keeps
		/// offsets even.
		/// </summary>
		private static int WriteLoca(int[] offsets, int format, byte[] buffer, int offset)
		{
			if (format == 0)
			{
				for (int index = 0; index < offsets.Length; index++)
				{
					PdfUtil.WriteInt16BE(offsets[index] >> 1, buffer, offset);
					offset += 2;
				}
			}
			else
			{
				for (int index = 0; index < offsets.Length; index++)
				{
					PdfUtil.WriteInt32BE(offsets[index], buffer, offset);
					offset += 4;
				}
			}
			return offset;
		}


		/// <summary>
		/// Reads the advance width unsigned into Second and the bearing signed into First.
		/// </summary>
		private static int ReadMetric(byte[] data, int offset, Span2 metric)
		{
			metric.Second = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			metric.First = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			return offset;
		}


		private static int WriteMetric(Span2 metric, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(metric.Second, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(metric.First, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads a 12-byte name record as six unsigned 16-bit values.
		/// </summary>
		private static int ReadNameRecord(byte[] data, int offset, Measurements record)
		{
			record.Value1 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value2 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value3 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value4 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value5 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			record.Value6 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		private static int WriteNameRecord(Measurements record, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(record.Value1, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value2, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value4, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value5, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(record.Value6, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Reads the OS/2 table with a version-dependent tail. Version 1 adds two 32-bit code page
		/// fields, version 2 adds five 16-bit fields including CapHeight and DefaultChar, and
		/// version 5 adds two more. Fields beyond the stored version keep their old values, so
		/// callers check Version before using them. The ten panose bytes are read as two 32-bit
		/// words and one 16-bit word.
		/// </summary>
		private static int ReadOs2(byte[] data, int offset, LargeBlock os2)
		{
			os2.Version = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.AvgCharWidth = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.WeightClass = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.WidthClass = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.FsType = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.SubscriptXSize = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SubscriptYSize = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SubscriptXOffset = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SubscriptYOffset = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SuperscriptXSize = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SuperscriptYSize = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SuperscriptXOffset = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.SuperscriptYOffset = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.StrikeoutSize = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.StrikeoutPosition = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.FamilyClass = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.Panose1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.Panose2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.Panose3 = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.UnicodeRange1 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.UnicodeRange2 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.UnicodeRange3 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.UnicodeRange4 = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.VendorId = PdfUtil.ReadInt32BE(data, offset);
			offset += 4;
			os2.Selection = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.FirstCharIndex = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.LastCharIndex = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.TypoAscender = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.TypoDescender = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.TypoLineGap = PdfUtil.ReadInt16BE(data, offset);
			offset += 2;
			os2.WinAscent = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			os2.WinDescent = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			if (os2.Version >= 1)
			{
				os2.CodePageRange1 = PdfUtil.ReadInt32BE(data, offset);
				offset += 4;
				os2.CodePageRange2 = PdfUtil.ReadInt32BE(data, offset);
				offset += 4;
			}
			if (os2.Version >= 2)
			{
				os2.XHeight = PdfUtil.ReadInt16BE(data, offset);
				offset += 2;
				os2.CapHeight = PdfUtil.ReadInt16BE(data, offset);
				offset += 2;
				os2.DefaultChar = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
				os2.BreakChar = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
				os2.MaxContext = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			if (os2.Version >= 5)
			{
				os2.LowerOpticalPointSize = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
				os2.UpperOpticalPointSize = PdfUtil.ReadInt16BE(data, offset) & 65535;
				offset += 2;
			}
			return offset;
		}


		/// <summary>
		/// Mirror of ReadOs2, following the same version steps.
		/// </summary>
		private static int WriteOs2(LargeBlock os2, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(os2.Version, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.AvgCharWidth, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.WeightClass, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.WidthClass, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.FsType, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SubscriptXSize, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SubscriptYSize, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SubscriptXOffset, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SubscriptYOffset, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SuperscriptXSize, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SuperscriptYSize, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SuperscriptXOffset, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.SuperscriptYOffset, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.StrikeoutSize, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.StrikeoutPosition, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.FamilyClass, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt32BE(os2.Panose1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(os2.Panose2, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(os2.Panose3, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt32BE(os2.UnicodeRange1, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(os2.UnicodeRange2, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(os2.UnicodeRange3, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(os2.UnicodeRange4, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt32BE(os2.VendorId, buffer, offset);
			offset += 4;
			PdfUtil.WriteInt16BE(os2.Selection, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.FirstCharIndex, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.LastCharIndex, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.TypoAscender, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.TypoDescender, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.TypoLineGap, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.WinAscent, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(os2.WinDescent, buffer, offset);
			offset += 2;
			if (os2.Version >= 1)
			{
				PdfUtil.WriteInt32BE(os2.CodePageRange1, buffer, offset);
				offset += 4;
				PdfUtil.WriteInt32BE(os2.CodePageRange2, buffer, offset);
				offset += 4;
			}
			if (os2.Version >= 2)
			{
				PdfUtil.WriteInt16BE(os2.XHeight, buffer, offset);
				offset += 2;
				PdfUtil.WriteInt16BE(os2.CapHeight, buffer, offset);
				offset += 2;
				PdfUtil.WriteInt16BE(os2.DefaultChar, buffer, offset);
				offset += 2;
				PdfUtil.WriteInt16BE(os2.BreakChar, buffer, offset);
				offset += 2;
				PdfUtil.WriteInt16BE(os2.MaxContext, buffer, offset);
				offset += 2;
			}
			if (os2.Version >= 5)
			{
				PdfUtil.WriteInt16BE(os2.LowerOpticalPointSize, buffer, offset);
				offset += 2;
				PdfUtil.WriteInt16BE(os2.UpperOpticalPointSize, buffer, offset);
				offset += 2;
			}
			return offset;
		}


		/// <summary>
		/// Reads two unsigned 16-bit bounds.
		/// </summary>
		private static int ReadRange(byte[] data, int offset, RangeBounds range)
		{
			range.Minimum = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			range.Maximum = PdfUtil.ReadInt16BE(data, offset) & 65535;
			offset += 2;
			return offset;
		}


		private static int WriteRange(RangeBounds range, byte[] buffer, int offset)
		{
			PdfUtil.WriteInt16BE(range.Minimum, buffer, offset);
			offset += 2;
			PdfUtil.WriteInt16BE(range.Maximum, buffer, offset);
			offset += 2;
			return offset;
		}


		/// <summary>
		/// Rounds up to a multiple of 4: 5 becomes 8 and 8 stays 8.
		/// </summary>
		private static int Align4(int value)
		{
			return (value + 3) >> 2 << 2;
		}


		/// <summary>
		/// Rounds up to an even number: 5 becomes 6.
		/// </summary>
		private static int Align2(int value)
		{
			return (value + 1) >> 1 << 1;
		}


		/// <summary>
		/// Returns the largest power of two not above value by copying the top set bit into every
		/// lower bit, then keeping only the top one. Example: 9 becomes 15, then 8. Zero gives 0.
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
		/// Floor of the base-2 logarithm: 8 and 9 both give 3, while 1 and 0 give 0.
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
		#endregion
	}
}
