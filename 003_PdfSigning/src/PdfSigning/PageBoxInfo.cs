/*
 * Reads a page's size and rotation from its dictionary. LoadAsync must be called before the
 * getters; until then width, height and rotation are 0. Width and height come from MediaBox and
 * rotation from Rotate, both looked up through PdfUtil.FindPageAttributeAsync.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class PageBoxInfo : DocumentBase
    {
        public ConfigNode Document;

        private double width;

        private double height;

        private int rotation;

        public string Name = "";

        public PageBoxInfo(ConfigNode document, string name)
        {
            Document = document;
            Name = name;
        }

        public PageBoxInfo()
        {
            Document = null;
            Name = "";
        }

        public async Task LoadAsync()
        {
            PdfArray mediaBox = await GetMediaBoxAsync();
            // A missing or malformed box leaves width and height at their previous values rather
            // than resetting them.
            if (mediaBox != null)
            {
                NumericField left = (NumericField)mediaBox.GetItem(0);
                NumericField right = (NumericField)mediaBox.GetItem(2);
                NumericField bottom = (NumericField)mediaBox.GetItem(1);
                NumericField top = (NumericField)mediaBox.GetItem(3);
                // For a box [0 0 612 792], width = 612 - 0 = 612 and height = 792 - 0 = 792; no
                // absolute value is taken, so a reversed box gives a negative size.
                width = right.AsDouble() - left.AsDouble();
                height = top.AsDouble() - bottom.AsDouble();
            }

            PdfObject value = await PdfUtil.FindPageAttributeAsync(Document, "Rotate", true);
            if (value is NumericField)
            {
                rotation = ((NumericField)value).AsInt();
            }
            else
            {
                rotation = 0;
            }
        }

        public string GetWidthText()
        {
            return PdfUtil.DoubleToText(width);
        }

        public string GetHeightText()
        {
            return PdfUtil.DoubleToText(height);
        }

        public int GetRotation()
        {
            return rotation;
        }

        private async Task<PdfArray> GetMediaBoxAsync()
        {
            PdfObject value = await PdfUtil.FindPageAttributeAsync(Document, "MediaBox", true);
            if (value is PdfArray)
            {
                PdfArray box = (PdfArray)value;
                // Accepted only with exactly four entries, all NumericField, so the casts in
                // LoadAsync cannot fail.
                if (box.Count() == 4 && box.GetItem(0) is NumericField && box.GetItem(1) is NumericField && box.GetItem(2) is NumericField && box.GetItem(3) is NumericField)
                {
                    return box;
                }
            }

            return null;
        }
    }
}
