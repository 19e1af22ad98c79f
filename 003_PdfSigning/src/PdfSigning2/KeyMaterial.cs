using System;
namespace PdfSigning2 {
/// <summary>
/// Key data with type and version; -1 means unset.
/// </summary>
internal class KeyMaterial {
  public int Type=-1;
  public int Version=-1;
  public TextBuilder Parts=new TextBuilder();
  public byte[] Data=PdfConstants.EmptyBytes;
  public KeyMaterial() {}
  public KeyMaterial(int type,byte[] ticketPackage) {
    Type=type;
    Parts.SetBytes(ticketPackage);
  }
}
}
