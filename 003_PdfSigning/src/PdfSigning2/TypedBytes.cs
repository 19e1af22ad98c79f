namespace PdfSigning2 {
/// <summary>
/// A type code with a raw byte value.
/// </summary>
internal class TypedBytes {
  public int Type=0;
  public byte[] Value=null;
}
}
