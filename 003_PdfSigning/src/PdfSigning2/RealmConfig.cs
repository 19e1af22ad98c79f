using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>Parsed realms section just one realm</summary>
internal class RealmConfig {
  /// <summary>
  /// Empty until set from the config file.
  /// </summary>
  public string Name="";
  public string DefaultDomain="";
  public string AdminServer="";
  public List<string> KdcServers=new List<string>();
}
}
