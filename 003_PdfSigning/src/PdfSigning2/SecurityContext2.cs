namespace PdfSigning2 {
/// <summary>
/// Holds fields of one protocol message; KeyVersion -1 means unset.
/// </summary>
internal class SecurityContext2 {
  public byte[] Nonce,Ciphertext,Mac=null; public string Realm=""; public AddressList Addresses=new AddressList(); public byte[] Checksum=new byte[0]; public int KeyVersion=-1; public byte[] Salt=new byte[0]; public string Hostname=""; public AddressList AuthData=new AddressList(); public string ServiceName="", ClientName="", Message="", ErrorText="";
}
}
