namespace PdfSigning2 {
/// <summary>
/// Holds one client context, null until set.
/// </summary>
internal class ContextRef {
  public ClientContext Context;
}
}
