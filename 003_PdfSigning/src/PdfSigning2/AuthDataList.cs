using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Ordered list of authorization data entries.
/// </summary>
internal class AuthDataList {
  public List<AuthDataEntry> Items=new List<AuthDataEntry>();
}
}
