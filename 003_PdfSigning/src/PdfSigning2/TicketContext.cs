using System.Security.Cryptography.X509Certificates;
namespace PdfSigning2 {
/// <summary>
/// Code 0 with empty elements and request.
/// </summary>
internal class TicketContext {
  public int Code=0;
  public ElementList Elements=new ElementList();
  public RequestBody Request=new RequestBody();
}
}
