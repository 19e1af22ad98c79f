/*
 * Collects per-glyph metric records in five parallel lists and turns them into the array that
 * CidFontWriter writes as W2. Each record is either a single code followed by a bracketed
 * three-number group, or a code range followed by its three numbers written flat. Records are
 * written in the order they were added.
 */
namespace PdfSigning {
    internal class GlyphRecords : DocumentBase {
        public int GetCount() {
            return this._firstCodes.Count;
        }

        /// <summary>
        /// Passing 0 as the last code marks this as a single-code record, so WriteGlyphsAsync
        /// writes it in the bracketed form.
        /// </summary>
        public void AddGlyphRecord(int code, int width, int originX, int originY) {
            this.AddRecord(code, 0, width, originX, originY);
        }

        /// <summary>
        /// Every record appends to all five lists, so the lists always have equal length and
        /// GetCount can read only the first-code list. A lastCode of 0 is treated as a single code,
        /// so a range ending at code 0 is written in single-code form.
        /// </summary>
        public void AddRecord(int firstCode, int lastCode, int width, int originX, int originY) {
            this._firstCodes.Add(firstCode);
            this._lastCodes.Add(lastCode);
            this._widths.Add(width);
            this._originsX.Add(originX);
            this._originsY.Add(originY);
        }

        public async System.Threading.Tasks.Task<PdfArray> WriteGlyphsAsync(PdfDocument2 document) {
            PdfArray result = PdfArray.Create(document.Document);
            // The outer array is marked not closed while entries are appended and closed after the
            // loop, whereas each nested metrics array is closed when it is created.
            await result.SetClosedAsync(false);
            for (int i = 0; i < this.GetCount(); i++) {
                NumericField field;
                // Example: record (10, 0, -1000, 500, 880) writes 10 [-1000 500 880], while record
                // (10, 20, -1000, 500, 880) writes 10 20 -1000 500 880 as five plain numbers.
                if (this._lastCodes[i] == 0) {
                    field = NumericField.Create(document.Document);
                    await field.SetIntAsync(this._firstCodes[i]);
                    await result.AddAsync(field);
                    PdfArray metrics = PdfArray.Create(document.Document);
                    await metrics.SetClosedAsync(true);
                    await PdfUtil.WriteIntegerObjectAsync(metrics, this._widths[i]);
                    await PdfUtil.WriteIntegerObjectAsync(metrics, this._originsX[i]);
                    await PdfUtil.WriteIntegerObjectAsync(metrics, this._originsY[i]);
                    await result.AddAsync(metrics);
                    continue;
                }
                field = NumericField.Create(document.Document);
                await field.SetIntAsync(this._firstCodes[i]);
                await result.AddAsync(field);
                field = NumericField.Create(document.Document);
                await field.SetIntAsync(this._lastCodes[i]);
                await result.AddAsync(field);
                field = NumericField.Create(document.Document);
                await field.SetIntAsync(this._widths[i]);
                await result.AddAsync(field);
                field = NumericField.Create(document.Document);
                await field.SetIntAsync(this._originsX[i]);
                await result.AddAsync(field);
                field = NumericField.Create(document.Document);
                await field.SetIntAsync(this._originsY[i]);
                await result.AddAsync(field);
            }
            await result.SetClosedAsync(true);
            return result;
        }

        /// <summary>
        /// Entry i of each list belongs to the same record, so all five must be changed together.
        /// </summary>
        private System.Collections.Generic.IList<int> _firstCodes = new System.Collections.Generic.List<int>();
        private System.Collections.Generic.IList<int> _lastCodes = new System.Collections.Generic.List<int>();
        private System.Collections.Generic.IList<int> _widths = new System.Collections.Generic.List<int>();
        private System.Collections.Generic.IList<int> _originsX = new System.Collections.Generic.List<int>();
        private System.Collections.Generic.IList<int> _originsY = new System.Collections.Generic.List<int>();

        public GlyphRecords() {
        }
    }
}
