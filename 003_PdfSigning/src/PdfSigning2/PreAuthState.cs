using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Pre-auth content with the key sets tried.
/// </summary>
internal class PreAuthState {
  public ContentInfo Preauth=new ContentInfo();
  public List<KeySet> Keys=new List<KeySet>();
}
}
