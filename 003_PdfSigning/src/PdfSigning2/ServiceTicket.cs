namespace PdfSigning2 {
/// <summary>
/// Ticket fields; byte arrays start as the shared empty array.
/// </summary>
internal class ServiceTicket {
  public long Timestamp;
  public int Usec;
  public long Ctime;
  public string Principal="";
  public AddressList Header=new AddressList();
  public byte[] Iv=PdfConstants.EmptyBytes;
  public string Realm="";
  public byte[] Key=PdfConstants.EmptyBytes, Extra=PdfConstants.EmptyBytes;
}
}
