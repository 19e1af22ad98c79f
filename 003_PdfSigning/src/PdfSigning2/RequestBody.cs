using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Request fields; Addresses, Payload and Data stay null until set.
/// </summary>
internal class RequestBody {
  public string Realm="", Principal="", Service="",Hostname="";
  public int Kind;
  public AddressList Names;
  public AddressList Addresses=null;
  public int Kvno;
  public object Payload=null;
  public byte[] Data=null;
  public List<int> Indices=new List<int>();
  public List<byte[]> Chunks=new List<byte[]>();
}
}
