/*
 * Collects glyph widths and code ranges in three parallel lists and writes them as one bracketed
 * array shaped like a PDF CID font W array. AddGlyph and AddEntry append in call order, and
 * BuildAsync reads the lists in that same order, so entries must be added sorted by code for runs
 * to merge. Single glyphs with consecutive codes are merged into one sub-array, and each range is
 * written as three numbers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class CidWidthArray : DocumentBase
    {

        /// <summary>
        /// Index i in all three lists describes one entry. A last code of 0 marks a single glyph,
        /// so a range ending at code 0 cannot be told apart from a glyph.
        /// </summary>
        private IList<int> _firstCodes = new List<int>();
        private IList<int> _lastCodes = new List<int>();
        private IList<int> _widths = new List<int>();

        public async Task<PdfArray> BuildAsync(PdfDocument2 a)
        {
            PdfArray array = PdfArray.Create(a.Document);
            array.SetStreamData(SecurityProviderBase.EmptyBytes);
            array.SetEncodedData(a.Document.Separator);
            array.SetPrefixChar(' ');
            await array.WriteBracketAsync(false);
            // count is read once, and the inner while moves i past merged glyphs. Example: glyphs
            // (10,500) and (11,600), then range (20,30,1000), give 10 [500 600] 20 30 1000.
            for (int i = 0, count = Count(); i < count; i++)
            {
                if (_lastCodes[i] == 0)
                {
                    NumericField field = NumericField.Create(a.Document);
                    await field.SetIntAsync(_firstCodes[i]);
                    field.SetEncodedData(SecurityProviderBase.EmptyBytes);
                    await array.AddAsync(field);
                    PdfArray widths = PdfArray.Create(a.Document);
                    await widths.WriteBracketAsync(true);
                    widths.SetPrefixChar(' ');
                    widths.SetStreamData(SecurityProviderBase.EmptyBytes);
                    widths.SetEncodedData(SecurityProviderBase.EmptyBytes);
                    await PdfUtil.WriteIntegerObjectAsync(widths, _widths[i]);
                    // Merging continues only while the next entry is also a single glyph whose
                    // code is exactly one higher. A gap or a range ends the run.
                    while (i + 1 < count && _lastCodes[i + 1] == 0 && _firstCodes[i + 1] == _firstCodes[i] + 1)
                    {
                        i++;
                        await PdfUtil.WriteIntegerObjectAsync(widths, _widths[i]);
                    }
                    for (int k = 0; k < widths.ItemCount(); k++)
                    {
                        widths.GetItem(k).SetEncodedData(SecurityProviderBase.EmptyBytes);
                    }
                    await array.AddAsync(widths);
                    continue;
                }
                // A range entry becomes three plain numbers: the first code, the last code and the
                // one width shared by every code in between.
                NumericField rangeField = NumericField.Create(a.Document);
                await rangeField.SetIntAsync(_firstCodes[i]);
                rangeField.SetEncodedData(SecurityProviderBase.EmptyBytes);
                await array.AddAsync(rangeField);
                rangeField = NumericField.Create(a.Document);
                await rangeField.SetIntAsync(_lastCodes[i]);
                rangeField.SetEncodedData(SecurityProviderBase.EmptyBytes);
                await array.AddAsync(rangeField);
                rangeField = NumericField.Create(a.Document);
                await rangeField.SetIntAsync(_widths[i]);
                rangeField.SetEncodedData(SecurityProviderBase.EmptyBytes);
                await array.AddAsync(rangeField);
            }
            // Closes the bracket opened before the loop. With no entries, only the two brackets
            // are written.
            await array.WriteBracketAsync(true);
            return array;
        }

        public int Count()
        {
            return _firstCodes.Count;
        }

        public void AddGlyph(int a, int b)
        {
            _firstCodes.Add(a);
            _lastCodes.Add(0);
            _widths.Add(b);
        }

        public void AddEntry(int a, int b, int c)
        {
            _firstCodes.Add(a);
            _lastCodes.Add(b);
            _widths.Add(c);
        }
    }
}
