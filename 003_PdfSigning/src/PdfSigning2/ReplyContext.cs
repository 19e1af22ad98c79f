namespace PdfSigning2 {
/// <summary>
/// MaxRetries starts at 5.
/// </summary>
internal class ReplyContext {
  public int Kvno;
  public RequestBody Request;
  public int MaxRetries=5; // default one
  public ElementList Elements=new ElementList();
}
}
