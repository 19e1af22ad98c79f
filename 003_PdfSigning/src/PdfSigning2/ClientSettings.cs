using System;
namespace PdfSigning2 {
/// <summary>
/// Defaults of 5 attempts and 30 seconds.
/// </summary>
internal class ClientSettings {
  public int Id;
  public int Flags;
  public int Version;
  public AddressList Kdc;
  public AddressList Admin;
  public byte[] Key;
  /// <summary>
  /// Looks the tag up in Elements.
  /// </summary>
  public bool ContainsTag(int tag) {
    return Elements.Contains(tag);
  }
  public TlvElement GetElement(int tag) {
    return Elements.Find(tag);
  }
  public int Attempts=5;
  public int TimeoutSeconds=30;
  public string Realm="";
  public string Hostname="";
  public string Kdc2="";
  public string Domain="";
  public string Language="";
  public ElementList Elements=new ElementList();
}
}
