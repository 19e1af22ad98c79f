namespace PdfSigning2 {
/// <summary>
/// Session key with client state, both created empty.
/// </summary>
internal class ClientContext {
  public KeyMaterial SessionKey=new KeyMaterial();
  public ClientState State=new ClientState();
}
}
