namespace PdfSigning2 {
/// <summary>
/// Holds one EncryptionKey, null until set.
/// </summary>
internal class KeyWrapper {
  public EncryptionKey Key;
}
}
