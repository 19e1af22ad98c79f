/*
 * Collects per-code and per-range glyph widths in three parallel lists and writes them as a PDF W
 * array. Entries keep their insertion order; BuildWidthArray walks them once, turning runs of
 * single codes into first [w1 w2 ...] groups and ranges into first last width triples.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class CidWidthArray : CloneableBase
	{
		#region Fields

		System.Collections.Generic.IList<int> _firstCodes = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _lastCodes = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _widths = new System.Collections.Generic.List<int>();

		#endregion

		#region Methods

		public PdfArray BuildWidthArray(AcroFormSigner signer)
		{
			PdfArray array = PdfArray.Create(signer.Document);
			array.SetValueBytes(PdfConstants.EmptyBytes);
			array.SetPrefix(signer.Document.LineEnding);
			array.SetSeparator(' ');
			array.SetFormatted(false);

			int count = WidthEntryCount();
			for (int i = 0; i < count; ++i)
			{
				// A last code of 0 is the marker AddCharWidth stores for a single code.
				if (_lastCodes[i] == 0)
				{
					PdfReal code = PdfReal.Create(signer.Document);
					code.SetInt(_firstCodes[i]);
					code.SetPrefix(PdfConstants.EmptyBytes);

					array.Add(code);

					PdfArray widths = PdfArray.Create(signer.Document);
					widths.SetFormatted(true);
					widths.SetSeparator(' ');
					widths.SetValueBytes(PdfConstants.EmptyBytes);
					widths.SetPrefix(PdfConstants.EmptyBytes);

					PdfHelper.WriteIntegerObject(widths, _widths[i]);

					// Single codes merge into one group only while each code is one higher than
					// the previous entry's, so call order matters: codes 10, 11, 12 with widths
					// 500, 600, 700 give 10 [500 600 700], while 10, 12, 11 give three separate
					// groups.
					while (i + 1 < count && _lastCodes[i + 1] == 0 && _firstCodes[i + 1] == (_firstCodes[i] + 1))
					{
						i++;
						PdfHelper.WriteIntegerObject(widths, _widths[i]);
					}

					for (int g = 0; g < widths.GetCount(); ++g)
					{
						widths.Get(g).SetPrefix(PdfConstants.EmptyBytes);
					}

					array.Add(widths);
				}
				else
				{
					PdfReal value = PdfReal.Create(signer.Document);
					value.SetInt(_firstCodes[i]);
					value.SetPrefix(PdfConstants.EmptyBytes);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_lastCodes[i]);
					value.SetPrefix(PdfConstants.EmptyBytes);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_widths[i]);
					value.SetPrefix(PdfConstants.EmptyBytes);
					array.Add(value);
				}
			}

			array.SetFormatted(true);

			return array;
		}

		public int WidthEntryCount()
		{
			return _firstCodes.Count;
		}

		public void AddCharWidth(int code, int width)
		{
			_firstCodes.Add(code);
			_lastCodes.Add(0);
			_widths.Add(width);
		}

		/// <summary>
		/// lastCode must be nonzero, since 0 makes BuildWidthArray treat the entry as a single
		/// code.
		/// </summary>
		public void AddRangeWidth(int firstCode, int lastCode, int width)
		{
			_firstCodes.Add(firstCode);
			_lastCodes.Add(lastCode);
			_widths.Add(width);
		}
		#endregion
	}
}
