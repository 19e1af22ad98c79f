namespace PdfSigning2 {
/// <summary>
/// Checksum, session key and cipher state.
/// </summary>
internal class KeyContext {
  public TypedBytes Checksum=new TypedBytes();
  public KeyMaterial SessionKey=new KeyMaterial();
  public CipherState Key;
}
}
