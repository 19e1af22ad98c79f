namespace PdfSigning2 {
/// <summary>
/// Key and info stay null until set.
/// </summary>
internal class ClientState {
  public EncryptionKey Key=null;
  public ServiceInfo Info=null;
  public int Version=0;
  public ElementList Elements=new ElementList();
}
}
