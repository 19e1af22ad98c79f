namespace PdfSigning2 {
/// <summary>
/// Name, sequence and usec values with payload.
/// </summary>
internal class PrincipalInfo {
  public string Name="";
  public int Sequence;
  public int Usec;
  public byte[] Payload;
}
}
