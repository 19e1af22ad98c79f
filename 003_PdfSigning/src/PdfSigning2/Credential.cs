using System;
namespace PdfSigning2 {
/// <summary>
/// One credential with client, server, session key, times, flags and ticket bytes.
/// </summary>
internal class Credential : CloneableBase {
  public PrincipalName Client=new PrincipalName();
  public PrincipalName Server=new PrincipalName();
  public EncryptionKey SessionKey=new EncryptionKey();
  public App.CertificateStorage.ObjectList Addresses=new App.CertificateStorage.ObjectList();
  public long StartTime,EndTime,RenewTill,AuthTime;
  public App.CertificateStorage.ObjectList AuthData=new App.CertificateStorage.ObjectList();
  public byte[] Ticket=PlatformInfo.EmptyByteArray,Authenticator=PlatformInfo.EmptyByteArray;
  public bool IsForwarded;
  public int Flags;
  /// <summary>
  /// Shallow copy: the clone shares the key, principals, lists and byte arrays with the source.
  /// </summary>
  public override object Clone() {
    return base.MemberwiseClone();
  }
}
}
