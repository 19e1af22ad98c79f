namespace PdfSigning2 {
/// <summary>
/// Byte data with its length and signature.
/// </summary>
internal class ByteBlock {
  public int Length;
  public byte[] Data;
  public byte[] Signature;
}
}
