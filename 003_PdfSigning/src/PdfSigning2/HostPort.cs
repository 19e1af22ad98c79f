namespace PdfSigning2 {
/// <summary>
/// Host and port both kept as text.
/// </summary>
internal class HostPort {
  public string Host="";
  public string Port="";
}
}
