using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>capaths section for one client-realm</summary>
internal class CapathEntry {
  /// <summary>
  /// Empty until set from the config file.
  /// </summary>
  public string Name="";
  public List<string> Intermediates=new List<string>();
  public List<string> Targets=new List<string>();
}
}
