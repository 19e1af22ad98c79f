namespace PdfSigning2 {
/// <summary>
/// Addresses and key stay null until set.
/// </summary>
internal class ServiceInfo {
  public int Kvno=0;
  public AddressList Addresses=null;
  public TypedBytes Key=null;
  public string Realm="", Name="";
}
}
