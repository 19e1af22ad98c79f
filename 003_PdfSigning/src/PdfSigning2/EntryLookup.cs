namespace PdfSigning2 {
/// <summary>
/// Loads key table records from a file and picks one matching a requested type.
/// </summary>
internal class EntryLookup {
  public int protocolVersion,format;
  public App.CertificateStorage.ObjectList entries=new App.CertificateStorage.ObjectList();
  public TextBuilder sourcePath=new TextBuilder();
  public TextBuilder serviceName=new TextBuilder();
  public TextBuilder realmName=new TextBuilder();
  public TextBuilder output=new TextBuilder();
  public void Load() {
    PacketBuffer buffer=new PacketBuffer(CertificateHelper.ReadFileBytes(sourcePath.AsString()));
    // File starts with two bytes; the second is the record format passed to each record.
    protocolVersion=buffer.ReadByte();
    format=buffer.ReadByte();
    // Records are read until no bytes remain, so a truncated tail makes a read fail.
    while (buffer.GetRemainingLength()>0) {
      EntryRecord entryRecord=new EntryRecord();
      entryRecord.Read(format,buffer);
      entries.Add(entryRecord);
    }
  }
  public bool FindEntry(int krb5ReturnServerType, string authenticationType, int kerberosOptions) {
    // With no source path nothing was loaded, so no entry can match.
    if (sourcePath.TextLength()>0) {
      App.CertificateStorage.ObjectList idx=new App.CertificateStorage.ObjectList();
      for (int i=0;i<entries.Count;i++) {
        EntryRecord entryRecord=(EntryRecord)entries[i];
        if (krb5ReturnServerType==entryRecord.ServiceType)
         idx.Add(i); // candidates for each KDC server type
      }
      // Filters only narrow a list of more than one candidate and stop once one is left, so a
      // single match is never dropped.
      if (idx.Count>1&&!StringHelper.IsNullOrEmptyText(authenticationType)) {
        for (int j=idx.Count-1;j>=0&&idx.Count>1;j--) {
          if (!((EntryRecord)entries.ItemAt((int)idx[j])).Principal.EqualsIgnoringCase(authenticationType))
           idx.RemoveAt(j); // candidate not supporting this authenticationType can be removed
        }
      }
      if (idx.Count>1&&kerberosOptions>0) {
        for (int k=idx.Count-1;k>=0&&idx.Count>1;k--) {
          EntryRecord candidateRecord=(EntryRecord)entries.ItemAt((int)idx[k]); // decreasing order
          // The trailing value, when set, takes precedence over the byte read before it.
          int ki=candidateRecord.Extra>0 ? candidateRecord.Extra : candidateRecord.Lifetime;
          if (ki<=0||ki!=kerberosOptions)
            idx.RemoveAt(k);
        }
      }
      if (idx.Count>0) {
        // With several survivors the earliest record in the file wins.
        EntryRecord matchRecord=(EntryRecord)entries.ItemAt((int)idx[0]);
        serviceName.SetFromBytes(matchRecord.Service.ToByteArray(),matchRecord.Service.ByteCount());
        realmName.CopyFrom(matchRecord.Principal);
        output.ClearText();
        // Components are joined with '/', e.g. HTTP and host give "HTTP/host".
        for (int j2=0;j2<matchRecord.ComponentCount;j2++) {
          if (j2!=0)
            output.AppendPart("/");
          output.AppendPart(matchRecord.Arguments.GetString(j2));
        }
        return true;
      }
    }
    return false;
  }
  public void Reset() {
    protocolVersion=0;
    format=0;
    entries.Clear();
    sourcePath.ClearText();
    serviceName.ClearText();
    realmName.ClearText();
    output.ClearText();
  }
}
}
