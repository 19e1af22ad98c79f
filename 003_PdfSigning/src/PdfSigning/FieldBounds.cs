/*
 * Holds a field's width, height and integer index, all zero after construction or Reset, and
 * renders the two sizes as text through PdfUtil.DoubleToText.
 */
namespace PdfSigning
{
    internal class FieldBounds : DocumentBase
    {
        private double width;

        private double height;

        private int index;

        /// <summary>
        /// Delegates to Reset so the starting state and a later reset stay identical.
        /// </summary>
        public FieldBounds()
        {
            Reset();
        }

        public void Reset()
        {
            width = 0.0;
            height = 0.0;
            index = 0;
        }

        /// <summary>
        /// Formats only; the stored double is left unchanged, so GetWidth still returns the exact
        /// value.
        /// </summary>
        public string GetWidthText()
        {
            return PdfUtil.DoubleToText(width);
        }

        public double GetWidth()
        {
            return width;
        }

        public void SetWidth(double value)
        {
            width = value;
        }

        public string GetHeightText()
        {
            return PdfUtil.DoubleToText(height);
        }

        public double GetHeight()
        {
            return height;
        }

        public void SetHeight(double value)
        {
            height = value;
        }

        public int GetIndex()
        {
            return index;
        }

        public void SetIndex(int value)
        {
            index = value;
        }
    }
}
