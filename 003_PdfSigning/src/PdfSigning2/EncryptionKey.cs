namespace PdfSigning2 {
/// <summary>EncryptionKey (aka. session key/subkey)</summary>
internal class EncryptionKey {
  /// <summary>
  /// KeyType -1 means unset.
  /// </summary>
  public int KeyType=-1;
  public byte[] KeyValue=PdfConstants.EmptyBytes;
  public EncryptionKey() {}
  /// <summary>
  /// Keeps the caller's array rather than copying it.
  /// </summary>
  public EncryptionKey(int keyType,byte[] keyValue) {
    KeyType=keyType;
    KeyValue=keyValue;
  }
}
}
