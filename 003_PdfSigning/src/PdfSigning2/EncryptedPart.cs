namespace PdfSigning2 {
/// <summary>
/// Cipher bytes with checksum and extra content.
/// </summary>
internal class EncryptedPart {
  public byte[] Cipher;
  public ChecksumInfo Checksum;
  public ContentInfo Extra=new ContentInfo();
}
}
