/*
 * Holds a font's name, ascent, descent and width and height values for text layout, along with a
 * layout session and a text measurer. Each constructor fills a different subset of these fields,
 * and Reset returns every field to empty, null or zero.
 */
namespace PdfSigning {
    internal class TextFontInfo : DocumentBase {
        public LayoutSession Document;
        public TextMeasurer Page;
        public StandardFontKind FontFormat;

        public double Ascent;

        public double Descent;

        public double Width;

        public double Height;

        public string Name = "";

        public TextBuilder Metrics = new TextBuilder();

        public string Description = "";


        public TextFontInfo() {

            this.Reset();
        }

        /// <summary>
        /// The rotation argument is not stored. The width and height arguments go into Ascent and
        /// Descent, and Width and Height are set to zero.
        /// </summary>
        public TextFontInfo(string value, double width, double height, double rotation) {
         

            this.Name = value;
            this.Ascent = width;
            this.Descent = height;
     

            this.Width = 0f;
            this.Height = 0f;
        }

        public TextFontInfo(string value, double width, double height, double scaleX, double scaleY) {

            this.Name = value;
            this.Ascent = width;
            this.Descent = height;
    

            this.Width = scaleX;
            this.Height = scaleY;
        }

        public void Reset() {
            this.Name = "";
            this.Metrics.Clear();
            this.Description = "";
            this.Document = null;
            this.Page = null;
            this.FontFormat = StandardFontKind.psfUnknown;
            this.Ascent = 0;
            this.Descent = 0;

            this.Width = 0;

            this.Height = 0;
        }
    }
}
