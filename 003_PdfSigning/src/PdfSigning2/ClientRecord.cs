namespace PdfSigning2 {
/// <summary>
/// All references stay null until set.
/// </summary>
internal class ClientRecord {
  public EncryptionKey Key=null;
  public byte[] Data=null;
  public int Kvno;
  public byte[] Nonce=null;
  public AddressList Names=null;
  public byte[] Checksum=null;
  public string Realm="", Principal="", Service="", Host="", Domain="", Label="";
}
}
