namespace PdfSigning2 {
// For internal use
internal class FontBounds {

    // fields
    public int Ascender;
    /// <summary>
    /// Only plain integers are held here; no unit conversion happens in this class.
    /// </summary>
    public int Descender;
    public int LineGap;
    public int CapHeight;
    public int XHeight;
}
}
