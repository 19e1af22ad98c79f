namespace PdfSigning2 {
/// <summary>
/// Cipher bytes; Format starts at 1.
/// </summary>
internal class CipherState {
  public byte[] Bytes;
  public int Format=1;
}
}
