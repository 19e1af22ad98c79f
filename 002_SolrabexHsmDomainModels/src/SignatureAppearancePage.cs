namespace Solrabex.Hsm.Domain.Models
{
    /// <summary>
    /// Where and how a signature appearance is drawn on a page; PosX/PosY and Width/Height are the
    /// two corners of the widget.
    /// </summary>
    public class SignatureAppearancePage
    {
        public int Page { get; set; }
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string DisplayTextFormat { get; set; }
        public string TimeZone { get; set; }
        /// <summary>
        /// Logo image bytes; null or empty when there is no logo.
        /// </summary>
        public byte[] Picture { get; set; }
    }
}
