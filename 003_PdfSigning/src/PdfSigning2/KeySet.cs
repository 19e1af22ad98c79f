namespace PdfSigning2 {
/// <summary>
/// Key, IV and data bytes, null until set.
/// </summary>
internal class KeySet {
  public byte[] Key,Iv,Data;
}
}
