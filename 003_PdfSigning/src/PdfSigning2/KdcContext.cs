namespace PdfSigning2 {
/// <summary>
/// Holds one key context, created empty.
/// </summary>
internal class KdcContext {
  public KeyContext Context=new KeyContext();
}
}
