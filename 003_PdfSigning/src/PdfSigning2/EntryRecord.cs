using System;
namespace PdfSigning2 {
/// <summary>
/// One key table record: principal components, key version, type and key bytes.
/// </summary>
internal class EntryRecord {
  public int TotalLength,ComponentCount,Version,KeyVersion,Lifetime,Extra,ServiceType;
  public TextBuilder Principal=new TextBuilder();
  public ArgumentList Arguments=new ArgumentList();
  public ByteBuffer Service=new ByteBuffer();
  public EntryRecord() {
    TotalLength=0;
    ComponentCount=0;
    Version=0;
    KeyVersion=0;
    Lifetime=0;
    Extra=0;
    ServiceType=0;
  }
  /// <summary>
  /// Fields are read in fixed order; format 1 records have no Version field.
  /// </summary>
  public void Read(int dummyPvno,PacketBuffer buffer) {
    TotalLength=buffer.ReadInt32();
    // Position after the length word, used to find how much of the record is left.
    int startPos=buffer.GetPosition();
    ComponentCount=buffer.ReadInt16();
    Principal.SetBytes(buffer.ReadBytes(buffer.ReadInt16()));
    for (int i=0;i<ComponentCount;i++)
      Arguments.AddText(StringHelper.ToLatin1Text(buffer.ReadBytes(buffer.ReadInt16())));
    if (dummyPvno!=1)
      Version=buffer.ReadInt32();
    KeyVersion=buffer.ReadInt32();
    Lifetime=buffer.ReadByte();
    ServiceType=buffer.ReadInt16();
    int len=buffer.ReadInt16();
    Service.AssignFirstBytes(buffer.ReadBytes(len),len);
    // A trailing 32-bit value is read only when at least 4 bytes of the record remain.
    if (TotalLength-buffer.GetPosition()+startPos>=4)
       Extra=buffer.ReadInt32();
  }
}
}
