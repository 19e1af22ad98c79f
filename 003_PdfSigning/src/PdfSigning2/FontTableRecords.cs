namespace PdfSigning2
{
	// The TrueType/OpenType table records that FontSubsetter reads from a font file and writes into
	// the subset. ValueN is the N-th field of the record in file order.

	/// <summary>Base of the records: Reset clears every field, CopyFrom copies every field.</summary>
	internal abstract class TableRecord
	{
		public void Reset()
		{
			foreach (System.Reflection.FieldInfo field in GetType().GetFields())
			{
				field.SetValue(this, field.FieldType.IsValueType ? System.Activator.CreateInstance(field.FieldType) : null);
			}
		}

		protected void CopyFrom(TableRecord other)
		{
			foreach (System.Reflection.FieldInfo field in GetType().GetFields())
			{
				field.SetValue(this, field.GetValue(other));
			}
		}
	}

	/// <summary>Offset table: sfnt version, numTables, searchRange, entrySelector, rangeShift.</summary>
	internal class CounterSet : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5;
	}

	/// <summary>Table record: tag, checksum, offset, length.</summary>
	internal class QuadStats : TableRecord
	{
		public int Value1, Value2, Value3, Value4;
	}

	/// <summary>Long horizontal metric: Value1 is the left side bearing, Value2 the advance width.</summary>
	internal class PairValues : TableRecord
	{
		public int Value1, Value2;
	}

	/// <summary>cmap header: version, number of encoding records.</summary>
	internal class DualStats : TableRecord
	{
		public int Value1, Value2;
	}

	/// <summary>cmap encoding record: platform id, encoding id, subtable offset.</summary>
	internal class TripleStats : TableRecord
	{
		public int Value1, Value2, Value3;
	}

	/// <summary>name record: platform, encoding, language, name id, length, string offset.</summary>
	internal class SixStats : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6;
	}

	/// <summary>
	/// head table: version, font revision, checksum adjustment, magic number, flags, unitsPerEm,
	/// created and modified (64-bit), xMin, yMin, xMax, yMax, macStyle, lowestRecPPEM,
	/// fontDirectionHint, indexToLocFormat, glyphDataFormat.
	/// </summary>
	internal class RecordSnapshot : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6;
		public long Value7, Value8;
		public int Value9, Value10, Value11, Value12, Value13, Value14, Value15, Value16, Value17;

		public RecordSnapshot()
		{
		}

		public RecordSnapshot(RecordSnapshot other)
		{
			CopyFrom(other);
		}
	}

	/// <summary>
	/// hhea table: version, ascender, descender, lineGap, advanceWidthMax, minLeftSideBearing,
	/// minRightSideBearing, xMaxExtent, caretSlopeRise, caretSlopeRun, caretOffset, four reserved
	/// fields, metricDataFormat, numberOfHMetrics.
	/// </summary>
	internal class MetricSnapshot : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9;
		public int Value10, Value11, Value12, Value13, Value14, Value15, Value16, Value17;

		public MetricSnapshot()
		{
		}

		public MetricSnapshot(MetricSnapshot other)
		{
			CopyFrom(other);
		}
	}

	/// <summary>maxp table (version 1.0): version, numGlyphs and the thirteen maximum values.</summary>
	internal class StatSnapshot : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6, Value7, Value8;
		public int Value9, Value10, Value11, Value12, Value13, Value14, Value15;

		public StatSnapshot()
		{
		}

		public StatSnapshot(StatSnapshot other)
		{
			CopyFrom(other);
		}
	}

	/// <summary>
	/// post table: version, italicAngle (two halves), underlinePosition, underlineThickness,
	/// isFixedPitch, the four memory fields, and numGlyphs for versions 2.0 and 2.5.
	/// </summary>
	internal class TenCounters : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10;
	}

	/// <summary>OS/2 table, versions 0 to 5, fields in file order (Value1 is the version).</summary>
	internal class LargeCounterSet : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10;
		public int Value11, Value12, Value13, Value14, Value15, Value16, Value17, Value18, Value19, Value20;
		public int Value21, Value22, Value23, Value24, Value25, Value26, Value27, Value28, Value29, Value30;
		public int Value31, Value32, Value33, Value34, Value35, Value36, Value37, Value38, Value39, Value40;
		public int Value41;
	}

	/// <summary>
	/// cmap format 4 subtable: length, language, segCountX2, searchRange, entrySelector, rangeShift,
	/// reservedPad (Value7); Buffer1..Buffer4 are endCode, startCode, idDelta and idRangeOffset, and
	/// Buffer5 the glyph id array.
	/// </summary>
	internal class BufferGroup : TableRecord
	{
		public int Value1, Value2, Value3, Value4, Value5, Value6, Value7;
		public int[] Buffer1, Buffer2, Buffer3, Buffer4, Buffer5;
	}
}
