using System;
namespace PdfSigning2 {
/// <summary>
/// Session and Record stay null until set.
/// </summary>
internal class ServerSettings {
  public int Mode;
  public AddressList Realms;
  public byte[] Ticket;
  public KeyMaterial Session=null;
  public string Server="";
  public ClientRecord Record=null;
  public int Attempts=5;
  public ElementList Elements=new ElementList();
  /// <summary>
  /// Looks the tag up in Elements.
  /// </summary>
  public bool ContainsTag(int tag) {
    return Elements.Contains(tag);
  }
  public TlvElement GetElement(int tag) {
    return Elements.Find(tag);
  }
}
}
