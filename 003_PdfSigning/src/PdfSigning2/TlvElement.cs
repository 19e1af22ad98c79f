namespace PdfSigning2 {
/// <summary>generic structure to hold pre-auth data</summary>
internal class TlvElement {
  public int Tag;
  public byte[] Value=null;
  public AuthDataList AuthData;
  public ListHolder Results;
  public FlagHolder Flag;
  public KeyMaterial Key;
  public PreAuthState Preauth;
  public TicketWrapper Encrypted;
  public KeyMaterial SessionKey;
  public KdcContext Context;
  public ContextRef ClientRef;
  public ClientSettings Settings;
  public HostPort HostPort;
  public ProtocolSettings ProtocolSettings;
  public TlvElement() {}
  public TlvElement(int tag,byte[] value) {
    Tag=tag;
    Value=value;
  }
  /// <summary>
  /// Adds "[Empty]" when the value is null or has no bytes.
  /// </summary>
  public override string ToString() {
    string text=ChannelHost.PreAuthTypeName(Tag);
    if (Value==null||Value.Length==0)
      text+="[Empty]";
    return text;
  }
}
}
