using System.Security.Cryptography.X509Certificates;
namespace PdfSigning2 {
/// <summary>
/// Checksum text, kind and bytes.
/// </summary>
internal class ChecksumInfo {
  public string Text="";
  public int Kind;
  public byte[] Bytes;
}
}
